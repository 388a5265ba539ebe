// Test helper: builds the stand-in game around the plug-in as the host does, and plays remote ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using HideName;
using HideName.Networking;
using Splatform;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HideName.Tests;

/// <summary>
/// Every World writes process-wide state such as paths, singleton instances, the clock and console
/// output, which is why the assembly turns off parallel test runs.
/// </summary>
internal sealed class World : IDisposable
{
    /// <summary>
    /// Used both as the local user's platform id and as the host account on peer sockets.
    /// </summary>
    public const string HostId = "76561198000000001";
    public readonly string Dir = Directory.CreateTempSubdirectory("hidename").FullName;
    public readonly ZNet Net;
    public readonly GameObject Loader = new("loader"), Gui = new("gui");
    public readonly Player Local;
    private readonly List<Remote> remotes = new();
    /// <summary>
    /// Kept so that Dispose can restore console output after redirecting it into Output.
    /// </summary>
    private readonly TextWriter stdout = System.Console.Out;
    /// <summary>What the plug-in and the stand-ins printed: log lines, chat, console.</summary>
    public readonly StringWriter Output = new();

    public World(bool server = true, params string[] admins)
    {
        System.Console.SetOut(Output);
        Paths.BepInExRootPath = Path.Combine(Dir, "BepInEx");
        Paths.ConfigPath = Path.Combine(Dir, "BepInEx", "config");
        // Each Tick adds 0.3 seconds to this clock.
        Time.unscaledTime = 100;
        PlatformManager.DistributionPlatform = new DistributionPlatform();
        UserInfo.s_localUser = new UserInfo { Name = "Alice", UserId = new PlatformUserID("Steam", HostId) };
        ZDOMan.instance = new ZDOMan();
        new Game("Alice");
        var items = new ObjectDB();
        // These are the item names the rule tests wear and list in their rules.
        foreach (var item in new[] { "Helmet1", "Helmet2", "SwordIron" }) items.m_items.Add(new GameObject(item));
        new ZNetScene();
        // Created after the scene and before the plug-in component; server and the admin list are
        // passed straight through.
        Net = new ZNet(server, HostId, admins);
        Loader.AddComponent<Plugin>();
        Gui.AddComponent<Console>();
        Gui.AddComponent<Chat>();
        Gui.AddComponent<EnemyHud>();
        Gui.AddComponent<ConnectPanel>();
        // Character id 11 matches the characterId used in the legacy database test.
        Local = Game.instance.SpawnPlayer(default, 11);
    }

    public Session Session => Plugin.Instance.Session;
    public string Data(string file) => Path.Combine(Paths.ConfigPath, "HideNameData", file);
    public ZDOID LocalId => Local.GetComponent<ZNetView>().GetZDO().m_uid;
    /// <summary>
    /// Returns null when the terminal has printed nothing.
    /// </summary>
    public string Last(Terminal terminal) => terminal.m_chatBuffer.LastOrDefault();
    public void Cheats() { Console.instance.m_cheat = true; Player.m_debugMode = true; }

    public void Tick()
    {
        Time.unscaledTime += 0.3f;
        Net.Update();
        ZNetScene.instance.Update();
        Loader.SendMessage("Update");
        // Polls each remote connection so the calls it has received are dispatched into Received.
        foreach (var remote in remotes) remote.Rpc.Update();
    }

    /// <summary>Ticks until the condition holds, failing after five seconds.</summary>
    public void Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(5);
        // The deadline uses wall-clock time, and the short sleep gives real-time work a chance to
        // progress between ticks.
        while (!condition()) { Assert.True(DateTime.UtcNow < end, "timed out"); Tick(); Thread.Sleep(10); }
    }

    /// <summary>A remote end joined to this world's network manager over TCP.</summary>
    public Remote Join(string account)
    {
        // Port 0 lets the system pick a free port; the accepted socket, tagged with the remote
        // account, becomes the Remote.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var accepted = Task.Run(() => new ZSteamSocket(listener.AcceptTcpClient(), account));
        // A server world dials the listener itself and adds that socket as a peer under the host
        // id; a client world connects through ZNet.
        if (Net.IsServer())
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            Net.AddPeer(new ZSteamSocket(client, HostId));
        }
        else Net.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        // Blocks until the listener has accepted the connection.
        var remote = new Remote(accepted.Result);
        listener.Stop();
        remotes.Add(remote);
        return remote;
    }

    public void Dispose()
    {
        // The plug-in is unloaded first, then sockets and players are torn down, shared statics
        // are reset and the temporary folder is deleted.
        Loader.SendMessage("OnDestroy");
        foreach (var remote in remotes) remote.Rpc.m_socket.Close();
        foreach (var player in Player.s_players.ToArray()) player.SendMessage("OnDestroy");
        Player.m_debugMode = false;
        ZNet.instance = null;
        System.Console.SetOut(stdout);
        Directory.Delete(Dir, true);
    }
}

/// <summary>The other end of a connection: records every call it receives, by name.</summary>
internal sealed class Remote
{
    public readonly ZRpc Rpc;
    public readonly Dictionary<string, List<ZPackage>> Received = new();
    /// <summary>
    /// Random and at least 1.
    /// </summary>
    public readonly long Uid = Random.Shared.NextInt64(1, long.MaxValue);
    public string SessionId = "";

    public Remote(ISocket socket)
    {
        Rpc = new ZRpc(socket);
        // Each of these calls carries one package and is recorded under its name.
        foreach (var name in new[] { "PeerInfo", "ZDOData", "PlayerList", "HideName_v2_Welcome", "HideName_v2_State", "HideName_v2_Reply", "HideName_v2_ChatReceive", "HideName_v2_Rename", "HideName_v2_ChatSend", "HideName_v2_Resync" })
            Rpc.Register<ZPackage>(name, (_, p) => Packages(name).Add(p));
        // Hello carries an int and a string instead of a package, so only its arrival is recorded,
        // as a null entry.
        Rpc.Register<int, string>("HideName_v2_Hello", (_, protocol, version) => Packages("HideName_v2_Hello").Add(null));
    }

    /// <summary>
    /// Creates the list on first use, so a count can be read before any call arrives.
    /// </summary>
    public List<ZPackage> Packages(string name) => Received.TryGetValue(name, out var list) ? list : Received[name] = new();

    /// <summary>Joins a server as a client with a character: peer info, its player object, the hello.</summary>
    public ZDO Enter(World world, string name, long playerId, Vector3 position = default)
    {
        var info = new ZPackage(); info.Write(Uid); info.Write(name); info.Write(playerId);
        Rpc.Invoke("PeerInfo", info);
        // The character's ZDO takes the remote's uid with id 1 and is owned by the remote.
        var zdo = new ZDO { m_uid = new ZDOID(Uid, 1) };
        zdo.SetOwner(Uid); zdo.SetPrefab("Player".GetStableHashCode()); zdo.SetPosition(position);
        zdo.Set(ZDOVars.s_playerID, playerId); zdo.Set(ZDOVars.s_playerName, name);
        Send(zdo);
        // Waits until the server has tied this peer to the character's ZDO before sending the
        // hello.
        world.Until(() => world.Net.GetPeers().Any(p => p.m_uid == Uid && p.m_characterID.Equals(zdo.m_uid)));
        Rpc.Invoke("HideName_v2_Hello", 2, "0.3.0");
        world.Until(() => Packages("HideName_v2_Welcome").Count > 0);
        var welcome = Packages("HideName_v2_Welcome")[0];
        // The welcome holds the protocol number, a session id kept for later headers, and a flag
        // expected to be true.
        Assert.Equal(2, welcome.ReadInt());
        SessionId = welcome.ReadString();
        Assert.True(welcome.ReadBool());
        return zdo;
    }

    /// <summary>
    /// A ZDOData package starting with a count of 1, followed by the serialized ZDO.
    /// </summary>
    public void Send(ZDO zdo) { var data = new ZPackage(); data.Write(1); zdo.Serialize(data); Rpc.Invoke("ZDOData", data); }

    /// <summary>
    /// Starts a request package with protocol 2 and the session id from the welcome.
    /// </summary>
    public ZPackage Header() { var p = new ZPackage(); p.Write(2); p.Write(SessionId); return p; }
}
