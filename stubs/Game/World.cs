// Stand-in for the game's own classes that HideName calls or patches: the network manager, players,
// chat and console, HUD, player list, item database and input. Patched methods keep the signatures
// HideName names and are never inlined, so Harmony can patch them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;

/// <summary>
/// The body is empty in this stub, so equip and unequip only change the world object's slot values;
/// the game's Humanoid uses this method to set up the character's visible equipment.
/// </summary>
public sealed class ZNetPeer
{
    public ZNetPeer(ISocket socket) { m_socket = socket; m_rpc = new ZRpc(socket); }
    public readonly ISocket m_socket;
    public readonly ZRpc m_rpc;
    public long m_uid, m_playerID;
    public string m_playerName = "";
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    /// <summary>Ready once the peer's info has arrived.</summary>
    public bool IsReady() => m_uid != 0;
}

/// <summary>
/// The network manager: a listen server on 127.0.0.1 or a client of one. Peers exchange their info,
/// the server replicates every world object and the player list to its peers, clients send their own.
/// </summary>
public sealed class ZNet
{
    public struct NetworkUserInfo { public PlatformUserID m_id; }
    public struct PlayerInfo { public string m_name; public ZDOID m_characterID; public NetworkUserInfo m_userInfo; }

    public static ZNet instance;
    private static readonly long uid = Random.Shared.NextInt64(1, long.MaxValue);
    private readonly bool server;
    private readonly string account;
    private readonly List<ZNetPeer> peers = new();
    private readonly List<string> m_adminList;
    private List<PlayerInfo> playerList = new();
    private TcpListener listener;

    /// <summary>account is this machine's platform account; admins are the accounts read from the admin list.</summary>
    public ZNet(bool server, string account, IEnumerable<string> admins)
    {
        this.server = server; this.account = account; m_adminList = admins.ToList();
        instance = this;
    }

    public static long GetUID() => uid;
    public bool IsServer() => server;
    public List<ZNetPeer> GetPeers() => peers;
    public ZRpc GetServerRPC() => server ? null : peers.FirstOrDefault()?.m_rpc;
    public bool LocalPlayerIsAdminOrHost() => server || IsAdmin(account);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    public void StartServer(int port) { listener = new TcpListener(IPAddress.Loopback, port); listener.Start(); }

    public void Connect(string host, int port)
    {
        var client = new TcpClient();
        client.Connect(host, port);
        var peer = AddPeer(new ZSteamSocket(client, account));
        peer.m_rpc.Invoke("PeerInfo", OwnInfo());
    }

    /// <summary>Adds a peer on a connected socket: accepted and outgoing connections both come here.</summary>
    public ZNetPeer AddPeer(ISocket socket)
    {
        var peer = new ZNetPeer(socket);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
        peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
        peers.Add(peer);
        return peer;
    }

    public void Update()
    {
        while (listener != null && listener.Pending()) AddPeer(new ZSteamSocket(listener.AcceptTcpClient(), account));
        foreach (var peer in peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_socket.IsConnected()) Disconnect(peer);
        }
        foreach (var peer in peers.Where(p => p.IsReady()).ToArray())
        {
            var data = new ZPackage();
            var sent = ZDOMan.instance.GetAll().Where(z => server || z.GetOwner() == uid).ToList();
            data.Write(sent.Count);
            foreach (var zdo in sent) zdo.Serialize(data);
            peer.m_rpc.Invoke("ZDOData", data);
            if (!server) continue;
            var list = new ZPackage();
            var players = GetPlayerList();
            list.Write(players.Count);
            foreach (var p in players) { list.Write(p.m_name); list.Write(p.m_characterID); list.Write(p.m_userInfo.m_id.m_platform); list.Write(p.m_userInfo.m_id.m_userID); }
            peer.m_rpc.Invoke("PlayerList", list);
        }
    }

    public void Disconnect(ZNetPeer peer)
    {
        peer.m_socket.Close();
        peers.Remove(peer);
        // A server drops the objects that peer owned; a client that lost its server drops every object it did not own.
        foreach (var zdo in ZDOMan.instance.GetAll().Where(z => z.GetOwner() != uid && (!server || z.GetOwner() == peer.m_uid)).ToArray()) ZDOMan.instance.Remove(zdo.m_uid);
        System.Console.WriteLine("[net] disconnected " + (peer.m_playerName.Length > 0 ? peer.m_playerName : "peer"));
    }

    public List<PlayerInfo> GetPlayerList()
    {
        if (!server) return playerList;
        var list = new List<PlayerInfo>();
        if (Player.m_localPlayer != null) list.Add(Info(Game.instance.GetPlayerProfile().GetName(), Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().m_uid, account));
        foreach (var peer in peers.Where(p => p.IsReady())) list.Add(Info(peer.m_playerName, peer.m_characterID, peer.m_socket.GetHostName()));
        return list;
    }

    private static PlayerInfo Info(string name, ZDOID character, string account) => new() { m_name = name, m_characterID = character, m_userInfo = new NetworkUserInfo { m_id = new PlatformUserID("Steam", account) } };

    private ZPackage OwnInfo()
    {
        var p = new ZPackage();
        p.Write(uid); p.Write(Game.instance.GetPlayerProfile().GetName()); p.Write(Player.m_localPlayer?.GetPlayerID() ?? 0L);
        return p;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = peers.First(p => p.m_rpc == rpc);
        peer.m_uid = pkg.ReadLong(); peer.m_playerName = pkg.ReadString(); peer.m_playerID = pkg.ReadLong();
        if (server) rpc.Invoke("PeerInfo", OwnInfo());
        System.Console.WriteLine("[net] connected " + peer.m_playerName);
    }

    private void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        var peer = peers.First(p => p.m_rpc == rpc);
        var received = new List<ZDO>();
        for (int i = pkg.ReadInt(); i > 0; i--) received.Add(ZDO.Deserialize(pkg));
        if (!server)
            foreach (var old in ZDOMan.instance.GetAll().Where(z => z.GetOwner() != uid && !received.Any(r => r.m_uid == z.m_uid)).ToArray()) ZDOMan.instance.Remove(old.m_uid);
        foreach (var zdo in received)
        {
            if (zdo.GetOwner() == uid || server && zdo.GetOwner() != peer.m_uid) continue;
            ZDOMan.instance.Put(zdo);
            if (server && zdo.GetPrefab() == Game.instance.m_playerPrefab.name.GetStableHashCode()) { peer.m_characterID = zdo.m_uid; peer.m_refPos = zdo.GetPosition(); }
        }
    }

    private void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        var list = new List<PlayerInfo>();
        for (int i = pkg.ReadInt(); i > 0; i--) { var name = pkg.ReadString(); var id = pkg.ReadZDOID(); var platform = pkg.ReadString(); list.Add(new PlayerInfo { m_name = name, m_characterID = id, m_userInfo = new NetworkUserInfo { m_id = new PlatformUserID(platform, pkg.ReadString()) } }); }
        playerList = list;
    }
}

/// <summary>Creates the objects of other players from the world objects that arrive, and removes them when they go.</summary>
public sealed class ZNetScene
{
    public static ZNetScene instance;
    private readonly Dictionary<ZDOID, Player> spawned = new();
    public ZNetScene() => instance = this;
    public void Update()
    {
        int prefab = Game.instance.m_playerPrefab.name.GetStableHashCode();
        var live = ZDOMan.instance.GetAll().Where(z => z.GetPrefab() == prefab && z.GetOwner() != ZNet.GetUID()).ToList();
        foreach (var gone in spawned.Keys.Where(id => !live.Any(z => z.m_uid == id)).ToArray()) { spawned[gone].SendMessage("OnDestroy"); spawned.Remove(gone); }
        foreach (var zdo in live)
        {
            if (!spawned.TryGetValue(zdo.m_uid, out var player)) spawned[zdo.m_uid] = player = Game.instance.Instantiate(zdo);
            player.m_name = zdo.GetString(ZDOVars.s_playerName);
            player.transform.position = zdo.GetPosition();
        }
    }
}

public sealed class ZNetView : Component
{
    public ZDO m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
}

public sealed class PlayerProfile
{
    private readonly string name;
    public PlayerProfile(string name) => this.name = name;
    public string GetName() => name;
}

public sealed class Game
{
    public static Game instance;
    public GameObject m_playerPrefab;
    private readonly PlayerProfile profile;
    public Game(string playerName)
    {
        instance = this; profile = new PlayerProfile(playerName);
        m_playerPrefab = new GameObject("Player");
        m_playerPrefab.AddComponent<Talker>();
    }
    public PlayerProfile GetPlayerProfile() => profile;

    /// <summary>Spawns the local player with a world object owned by this machine.</summary>
    public Player SpawnPlayer(Vector3 position, long playerID)
    {
        var zdo = ZDOMan.instance.CreateNewZDO(position, m_playerPrefab.name.GetStableHashCode());
        zdo.Set(ZDOVars.s_playerID, playerID);
        zdo.Set(ZDOVars.s_playerName, profile.GetName());
        var player = Instantiate(zdo);
        player.m_name = profile.GetName(); player.m_playerID = playerID;
        return Player.m_localPlayer = player;
    }

    public Player Instantiate(ZDO zdo)
    {
        var go = new GameObject("Player(Clone)");
        go.AddComponent<ZNetView>().m_zdo = zdo;
        var player = go.AddComponent<Player>();
        player.transform.position = zdo.GetPosition();
        return player;
    }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public virtual bool IsPlayer() => false;
}

public class Humanoid : Character
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(bool isRagdoll) { }
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_debugMode;
    public static readonly List<Player> s_players = new();
    public long m_playerID;
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    private void Awake() => s_players.Add(this);
    private void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
}

public sealed class Sadle { }

public sealed class Talker : Component
{
    public enum Type { Whisper, Normal, Shout, Ping }
    public float m_visperDistance = 4, m_normalDistance = 15;
}

public sealed class UserInfo
{
    public static UserInfo s_localUser;
    public string Name;
    public PlatformUserID UserId;
    public static UserInfo GetLocalUser() => s_localUser;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetDisplayName() => Name;
}

public static class ZInput
{
    /// <summary>The key pressed in this frame.</summary>
    public static KeyCode s_pressed;
    /// <summary>
    /// This is true only when the host has set this exact key for the current frame, whereas the
    /// game's ZInput reads the real keyboard and other input devices.
    /// </summary>
    public static bool GetKeyDown(KeyCode key) => s_pressed == key;
}

public sealed class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public ObjectDB() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}
