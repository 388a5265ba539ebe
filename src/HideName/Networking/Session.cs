/*
 * Runs both the server and the client side of alias synchronization in one object, driven by a
 * periodic Tick. On the server it does several things. It sets up storage and rules once. It
 * admits each peer by handshake and gives it a session token. It rebuilds a roster of live
 * characters from world objects on every reconcile. It then pushes revision-numbered deltas or
 * full snapshots to ready peers, and it checks rename requests and chat before relaying them with
 * the resolved appearance. On the client it repeats a hello until a welcome arrives, then applies
 * incoming state through a revision gate and asks for a full snapshot when a gap shows. Any change
 * of network instance resets everything, because handlers and sessions belong to that instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HideName.Authorization;
using HideName.Commands;
using HideName.Configuration;
using HideName.Domain;
using HideName.Equipment;
using HideName.Identity;
using HideName.Persistence;
using HideName.Presentation;
using Splatform;
using UnityEngine;

namespace HideName.Networking;

/// <summary>
/// Disposal runs Clear, which removes every RPC handler that Register added.
/// </summary>
internal sealed class Session : IDisposable
{
    /// <summary>
    /// Written as the first int of every package header and of the hello; receivers drop any
    /// package whose first int differs.
    /// </summary>
    private const int Protocol = 2;
    /// <summary>
    /// Caps the projections in one state packet on both ends, and also the client's merged table; a
    /// larger batch is simply not sent.
    /// </summary>
    private const int MaxProjections = 128;
    private const string Hello = "HideName_v2_Hello", Welcome = "HideName_v2_Welcome", Request = "HideName_v2_Rename", Reply = "HideName_v2_Reply", State = "HideName_v2_State", ChatSend = "HideName_v2_ChatSend", ChatReceive = "HideName_v2_ChatReceive", Resync = "HideName_v2_Resync";
    /// <summary>
    /// Unregister walks this array, so it must name every method that Register adds.
    /// </summary>
    private static readonly string[] methods = [Hello, Welcome, Request, Reply, State, ChatSend, ChatReceive, Resync];

    /// <summary>
    /// Per-peer state used by the server; on a client the server's entry only serves the readiness
    /// check before a hello.
    /// </summary>
    private sealed class Connection
    {
        public ZNetPeer Peer;
        public string Session;
        /// <summary>
        /// Started stays -1 until the first tick that sees the peer ready; RejectAt stays 0 until
        /// Reject sets a disconnect time 3 seconds ahead.
        /// </summary>
        public float Started = -1, RejectAt;
        /// <summary>
        /// Ready is set when a hello is accepted. SendState drops deltas while SnapshotSent is
        /// false, so a client never gets a delta without a base snapshot.
        /// </summary>
        public bool Ready, SnapshotSent;
        public float RetrySnapshot;
        /// <summary>
        /// Throttles in unscaled seconds: chat every 0.25 s, resync and repeated hello every 2 s.
        /// </summary>
        public float NextChat, NextResync;
        /// <summary>
        /// Per-peer window keyed by request id; when it refuses an id, the message it returns is
        /// sent as the reply instead of running the rename again.
        /// </summary>
        public readonly RequestWindow Requests = new();
    }
    /// <summary>
    /// A chat line whose speaker is not yet in the player list; Tick retries it until Until, which
    /// is 10 s after queueing.
    /// </summary>
    private sealed class DeferredChat { public ZDOID Id; public long Sender; public Vector3 Position; public Talker.Type Type; public string Text; public Appearance Appearance; public float Until; }

    private readonly Action<string> warning;
    private readonly List<DeferredChat> deferred = [];
    private readonly Dictionary<ZRpc, Connection> connections = [];
    /// <summary>
    /// Server-side live characters keyed by peer UID, replaced as a whole on each Reconcile.
    /// </summary>
    private readonly Dictionary<long, LiveCharacter> roster = [];
    /// <summary>
    /// Peer UID to published object and appearance: on the server, what was last broadcast; on a
    /// client, what has been received.
    /// </summary>
    private readonly Dictionary<long, Projection> projections = [];
    /// <summary>
    /// Keys already reported; past 512 entries new keys stay silent until a reload or Clear empties
    /// the set.
    /// </summary>
    private readonly HashSet<string> warned = new(StringComparer.Ordinal);
    private readonly RuleConfiguration configuration = new();
    private readonly RevisionGate revisionGate = new();
    /// <summary>
    /// Client request id to send time; at most 4 may be outstanding, and entries older than 12 s
    /// are reported as unconfirmed.
    /// </summary>
    private readonly Dictionary<int, float> pending = [];
    private readonly Dictionary<int, Terminal> pendingContexts = [];
    private PlayerDatabase database;
    private StableReload reload;
    private ZNet net;
    private ZRpc serverRpc;
    private string clientSession;
    /// <summary>
    /// Request window for commands typed on the hosting machine, which have no Connection.
    /// </summary>
    private RequestWindow localRequests = new();
    /// <summary>
    /// Timers in unscaled seconds; 0 means due at once, and helloStarted is -1 until the first
    /// hello of a session attempt.
    /// </summary>
    private float nextTick, nextReload, nextHello, nextPrefabCheck, helloStarted = -1, localNextChat, nextResync;
    /// <summary>
    /// Last published appearance and object per peer, compared in Reconcile to detect changes.
    /// </summary>
    private readonly Dictionary<long, Appearance> publicAppearances = [];
    private readonly Dictionary<long, ZDOID> publicObjects = [];
    /// <summary>
    /// Object id to appearance, rebuilt from projections for lookups by ForObject.
    /// </summary>
    private readonly Dictionary<ZDOID, Appearance> objectAppearances = [];
    private int helloAttempts, recoveryAttempts;
    private bool recoveryPending, serverStarted;
    /// <summary>
    /// revision rises once per reconcile that publishes a change; chatSequence numbers relayed
    /// chat, and a client drops ids not above lastChat.
    /// </summary>
    private long revision, chatSequence, lastChat, sentStates, sentBytes;
    private int requestId;

    public Session(Action<string> warning) => this.warning = warning;

    public void Status(Terminal context)
    {
        // The handshake field reads "authoritative" on a server, and "accepted" on a client once
        // it holds a session token.
        string role = net == null ? "offline" : net.IsServer() ? "server" : "client";
        Feedback(context, $"Version 0.3.0; protocol {Protocol}; role {role}; handshake {(net != null && net.IsServer() ? "authoritative" : string.IsNullOrEmpty(clientSession) ? "pending" : "accepted")}; revision {(net != null && net.IsServer() ? revision : revisionGate.Revision)}; projections {projections.Count}; ready peers {connections.Values.Count(c => c.Ready)}; state packets {sentStates}; state payload bytes {sentBytes}; database revision {database?.Revision ?? 0}; writable {database?.Writable ?? false}");
    }

    /// <summary>
    /// Clearing the throttle makes the next Tick run a full pass instead of waiting up to 0.25 s.
    /// </summary>
    public void EquipmentChanged() => nextTick = 0;

    public void WarnOnce(string key, string message)
    {
        if (warned.Count < 512 && warned.Add(key)) warning(message);
    }

    public void Tick()
    {
        // A new network instance means every session, handler and roster belongs to the old one,
        // so everything is reset before use.
        if (net != ZNet.instance) { Clear(); net = ZNet.instance; }
        if (net == null) return;
        float now = Time.unscaledTime;
        // Full passes run at most four times per second, for example at 10.00, 10.25, 10.50.
        if (now < nextTick) return;
        nextTick = now + 0.25f;
        if (net.IsServer() && !serverStarted) StartServer();
        // Register ignores connections it already knows, so calling it every pass only picks up
        // new peers.
        ZNetPeer[] peers = net.GetPeers().ToArray();
        foreach (ZNetPeer peer in peers)
            if (peer.m_rpc != null) Register(peer.m_rpc);
        // Iterates a copy because entries are removed inside the loop.
        foreach (DeferredChat chat in deferred.ToArray())
        {
            // Example: queued at 100 s gives Until 110; the first pass after 110 drops it with one
            // warning.
            if (chat.Until < now)
            {
                deferred.Remove(chat);
                WarnOnce("chat-expired", "Chat omitted: player list did not synchronize within 10 seconds.");
            }
            else if (RenderChat(chat.Id, chat.Sender, chat.Position, chat.Type, chat.Text, chat.Appearance, false)) deferred.Remove(chat);
        }
        foreach (KeyValuePair<ZRpc, Connection> item in connections.ToArray())
        {
            // A connection whose peer left the peer list loses its handlers and its entry.
            if (!peers.Contains(item.Value.Peer)) { Unregister(item.Key); connections.Remove(item.Key); }
            else if (net.IsServer() && item.Value.Peer.IsReady())
            {
                if (item.Value.Started < 0) item.Value.Started = now;
                // Reject returns early after its first call, so repeating this each pass sends the
                // message only once.
                if (item.Value.Peer.m_socket is not ZSteamSocket) Reject(item.Value, "HideName does not support crossplay/PlayFab; use Steam transport.");
                // Disconnection waits for RejectAt, 3 s after Reject, so the rejection welcome can
                // reach the client first.
                if (item.Value.RejectAt > 0 && now >= item.Value.RejectAt) net.Disconnect(item.Value.Peer);
                else if (!item.Value.Ready && now - item.Value.Started > 20 && item.Value.RejectAt == 0) Reject(item.Value, "HideName is required: install version 0.3.0 on every participant.");
            }
        }
        if (net.IsServer())
        {
            if (now >= nextReload)
            {
                // Configuration is polled every 0.5 s. A successful reload clears warnings, so
                // prefab and priority warnings are raised again against the new rules.
                nextReload = now + 0.5f;
                try { if (reload?.Poll() == true) { warned.Clear(); CheckPriorities(); WarnOnce("reload", "HideName: valid configuration reloaded."); } }
                catch (Exception ex) { WarnOnce("config-" + ex.GetType().Name, "Configuration rejected; the last valid configuration was preserved (" + ex.GetType().Name + ")."); }
            }
            // Reconciling every pass is what publishes equipment and alias changes without any
            // explicit trigger.
            Reconcile();
            // Retries snapshots whose delivery threw, at the earliest at the RetrySnapshot time
            // set by SendState.
            foreach (Connection retry in connections.Values.Where(c => c.Ready && c.Peer.IsReady() && !c.SnapshotSent && now >= c.RetrySnapshot)) SendSnapshot(retry, true);
            // Prefab availability needs the object database and the scene; it is rechecked every
            // 10 s, and each missing prefab warns once per rule.
            if (ObjectDB.instance != null && ZNetScene.instance != null && now >= nextPrefabCheck)
            {
                nextPrefabCheck = now + 10;
                foreach (EquipmentRule rule in configuration.Rules) foreach (string prefab in rule.Items) if (!EquipmentObserver.Available(prefab)) WarnOnce("missing-" + rule.Id + "-" + prefab, "Rule " + rule.Id + ": unregistered prefab: " + prefab);
            }
        }
        else
        {
            ZRpc server = net.GetServerRPC();
            // A different server RPC means a new server connection, so all client state from the
            // old one is discarded.
            if (!ReferenceEquals(serverRpc, server)) { ClearClient(); serverRpc = server; }
            // Hellos go out only while there is no session and the server peer is ready.
            if (serverRpc != null && connections.TryGetValue(serverRpc, out Connection connection) && connection.Peer.IsReady() && string.IsNullOrEmpty(clientSession) && now >= nextHello)
            {
                if (helloStarted < 0) helloStarted = now;
                if (now - helloStarted >= 20) { nextHello = float.PositiveInfinity; Private("HideName server handshake timed out. Verify the server version, then reconnect."); }
                else { nextHello = now + Math.Min(4, 1 << Math.Min(helloAttempts++, 2)); serverRpc.Invoke(Hello, Protocol, Plugin.Version); }
            }
            // Runs while the gate reports a negative revision or a recovery is pending;
            // RequestSnapshot applies its own throttle.
            if (!string.IsNullOrEmpty(clientSession) && (revisionGate.Revision < 0 || recoveryPending)) RequestSnapshot();
            foreach (KeyValuePair<int, float> item in pending.ToArray())
                if (now - item.Value >= 12) { pending.Remove(item.Key); pendingContexts.TryGetValue(item.Key, out Terminal ctx); pendingContexts.Remove(item.Key); Feedback(ctx, "Request not confirmed; do not assume success. Check the server."); }
        }
    }

    /// <summary>
    /// Sets up storage once per server session. The database and the rules each have their own try,
    /// so a failing database does not stop rules from loading.
    /// </summary>
    private void StartServer()
    {
        serverStarted = true;
        // Delays the first prefab check by 10 s.
        nextPrefabCheck = Time.unscaledTime + 10;
        string directory = Path.Combine(Paths.ConfigPath, "HideNameData");
        string legacyDirectory = Path.Combine(Paths.BepInExRootPath, "HideNameData");
        AtomicFile files = new();
        string dbPath = Path.Combine(directory, "players.yaml"), configPath = Path.Combine(directory, "config.yaml");
        // The database object exists before loading, so later code that reads it still has an
        // object when loading throws.
        database = new(dbPath, files);
        try
        {
            Directory.CreateDirectory(directory);
            if (LegacyData.CopyDatabase(Path.Combine(legacyDirectory, "players.yaml"), dbPath, files)) WarnOnce("migration-db", "HideName database copied to config/HideNameData; the original was preserved.");
            database.Load(File.Exists(dbPath));
        }
        catch (Exception ex) { WarnOnce("database", "Database unavailable; file preserved and writes blocked (" + ex.GetType().Name + ")."); }
        try
        {
            if (LegacyData.CopyConfiguration(Path.Combine(legacyDirectory, "config.yaml"), configPath, files)) WarnOnce("migration-config", "HideName rules copied to config/HideNameData; the original was preserved.");
            // Creates an empty rule file when none exists, so the upgrade and apply below always
            // have input.
            if (!File.Exists(configPath)) files.Write(configPath, RuleConfiguration.Empty);
            string original = files.Read(configPath), upgraded = RuleConfiguration.Upgrade(original);
            // The file is rewritten only when the upgrade changed its text.
            if (upgraded != original) files.Write(configPath, upgraded);
            configuration.Apply(upgraded);
            CheckPriorities();
        }
        catch (Exception ex) { WarnOnce("config-start", "Equipment rules disabled until configuration is valid (" + ex.GetType().Name + ")."); }
        // Created even when the start-up load failed, so polling in Tick can still pick up a
        // corrected file.
        reload = new(configPath, files, configuration);
        try
        {
            string examplePath = Path.Combine(directory, "config.example.yaml");
            // Written only when absent, so edits to the example are kept.
            if (!File.Exists(examplePath)) files.Write(examplePath, RuleConfiguration.Example);
        }
        catch (Exception ex) { WarnOnce("example-write", "Could not generate the equipment example: " + ex.GetType().Name); }
    }

    private void CheckPriorities()
    {
        // Warns once for each priority value that more than one rule shares.
        foreach (IGrouping<int, EquipmentRule> group in configuration.Rules.GroupBy(r => r.Priority).Where(g => g.Count() > 1))
            WarnOnce("priority-" + group.Key, "Rules share priority " + group.Key + ": stable ordinal ID tie-break applies. Review overlaps.");
    }

    public void Register(ZRpc rpc)
    {
        // Register can run from an RPC callback before Tick, so it applies the same instance
        // check.
        if (net != ZNet.instance) { Clear(); net = ZNet.instance; }
        if (net == null || rpc == null || connections.ContainsKey(rpc)) return;
        ZNetPeer peer = net.GetPeers().FirstOrDefault(p => ReferenceEquals(p.m_rpc, rpc));
        // A connection whose peer is not yet in the peer list is skipped; Tick retries it on the
        // next pass.
        if (peer == null) return;
        connections.Add(rpc, new() { Peer = peer, Started = -1 });
        rpc.Register<int, string>(Hello, ReceiveHello);
        rpc.Register<ZPackage>(Welcome, ReceiveWelcome);
        rpc.Register<ZPackage>(Request, ReceiveRequest);
        rpc.Register<ZPackage>(Reply, ReceiveReply);
        rpc.Register<ZPackage>(State, ReceiveState);
        rpc.Register<ZPackage>(ChatSend, ReceiveChat);
        rpc.Register<ZPackage>(ChatReceive, ReceiveChatProjection);
        rpc.Register<ZPackage>(Resync, ReceiveResync);
    }

    /// <summary>
    /// Server side of the handshake; the connection must already be registered and its peer ready.
    /// </summary>
    private void ReceiveHello(ZRpc rpc, int protocol, string version)
    {
        if (net == null || !net.IsServer() || !connections.TryGetValue(rpc, out Connection connection) || !connection.Peer.IsReady()) return;
        // A hello can arrive before Tick has started the server, so storage and rules are set up
        // here first.
        if (!serverStarted) StartServer();
        if (protocol != Protocol || version != Plugin.Version || connection.Peer.m_socket is not ZSteamSocket)
        { Reject(connection, "Incompatible HideName: requires 0.3.0, protocol 2 and Steam transport without crossplay."); return; }
        // A repeated hello from a Ready peer gets the same session and a full snapshot again, at
        // most every 2 s. This lets a client that missed its welcome recover.
        if (connection.Ready)
        {
            if (Time.unscaledTime < connection.NextResync) return;
            connection.NextResync = Time.unscaledTime + 2;
            ZPackage resent = Header(connection.Session);
            resent.Write(true); resent.Write("HideName connected.");
            rpc.Invoke(Welcome, resent); SendSnapshot(connection, true);
            return;
        }
        // Only peers already Ready count toward the 127 limit.
        if (connections.Values.Count(other => other.Ready) >= 127) { Reject(connection, "HideName: the limit of 127 remote peers was reached."); return; }
        // Account throws when the peer's identity cannot be read, and that becomes a rejection.
        try { ServerAuthorization.Account(connection.Peer); }
        catch { Reject(connection, "HideName: invalid Steam transport identity."); return; }
        connection.Ready = true;
        // The "N" format gives 32 hex digits, the length a client requires before it accepts a
        // welcome.
        connection.Session = Guid.NewGuid().ToString("N");
        ZPackage response = Header(connection.Session);
        response.Write(true); response.Write("HideName connected.");
        rpc.Invoke(Welcome, response);
        // Reconcile first so the newcomer's snapshot includes the current roster.
        Reconcile(); SendSnapshot(connection, true);
    }

    private void Reject(Connection connection, string message)
    {
        // Rejects each connection once; later calls would otherwise resend the message and push
        // back the disconnect time.
        if (connection.RejectAt != 0) return;
        // An empty session marks a rejection welcome.
        ZPackage response = Header(string.Empty);
        response.Write(false);
        response.Write(message);
        connection.Peer.m_rpc.Invoke(Welcome, response);
        connection.RejectAt = Time.unscaledTime + 3;
        WarnOnce("reject-" + connection.Peer.m_uid, message);
    }

    private void ReceiveWelcome(ZRpc rpc, ZPackage p)
    {
        // Client side; only the current server may send it, and at most 1024 bytes.
        if (!FromServer(rpc) || !Bounded(p, 1024)) return;
        try
        {
            if (p.ReadInt() != Protocol) return;
            string session = p.ReadString();
            bool accepted = p.ReadBool();
            string message = p.ReadString();
            // An accepted welcome must carry a 32-character session; a message over 512 characters
            // drops the whole package.
            if (message.Length > 512 || accepted && session.Length != 32) return;
            // On rejection the message is shown, client state is reset, and hellos stop for good
            // by making nextHello infinite.
            if (!accepted) { Private(message); ClearClient(); serverRpc = rpc; nextHello = float.PositiveInfinity; return; }
            // The same session again is a re-sent welcome; ignoring it keeps the projections
            // already received.
            if (clientSession == session) return;
            // A new session resets all client state and binds the revision gate to it.
            ClearClient(); serverRpc = rpc; clientSession = session; revisionGate.Reset(session);
        }
        catch { WarnOnce("welcome", "Invalid HideName handshake."); }
    }

    private static bool Bounded(ZPackage p, int max) => p != null && p.Size() <= max;
    private bool FromServer(ZRpc rpc) => net != null && net == ZNet.instance && !net.IsServer() && rpc != null && ReferenceEquals(rpc, net.GetServerRPC());
    /// <summary>
    /// Reads the protocol and session from p, which advances its position, so callers read their
    /// payload right after. Short-circuit order means p is only read once the connection checks
    /// pass.
    /// </summary>
    private bool RequestHeader(ZRpc rpc, ZPackage p, out Connection c)
    {
        c = null;
        return net != null && net == ZNet.instance && net.IsServer() && connections.TryGetValue(rpc, out c) && c.Ready && c.Peer.IsReady() && Bounded(p, 4096) && p.ReadInt() == Protocol && p.ReadString() == c.Session;
    }
    private static ZPackage Header(string session) { ZPackage p = new(); p.Write(Protocol); p.Write(session); return p; }

    private void Reconcile()
    {
        // Server only; it also needs StartServer to have run so the database and rules exist.
        if (net == null || !net.IsServer() || !serverStarted) return;
        Dictionary<long, LiveCharacter> fresh = new();
        foreach (Connection connection in connections.Values.Where(c => c.Ready && c.Peer.IsReady()))
        {
            ZNetPeer peer = connection.Peer;
            TryCharacter(fresh, peer.m_uid, peer.m_characterID, peer.m_playerID, peer.m_playerName, () => ServerAuthorization.Account(peer));
        }
        // The host's own character joins the roster under the local account.
        if (Player.m_localPlayer != null)
        {
            Player local = Player.m_localPlayer;
            ZNetView view = local.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
                TryCharacter(fresh, ZNet.GetUID(), view.GetZDO().m_uid, local.GetPlayerID(), Game.instance.GetPlayerProfile().GetName(), ServerAuthorization.LocalAccount);
        }
        // The roster is replaced as a whole, so a peer whose character fails validation drops out
        // of it.
        roster.Clear();
        foreach (KeyValuePair<long, LiveCharacter> item in fresh) roster.Add(item.Key, item.Value);
        List<Projection> changed = [];
        // Removals are computed before the loop below updates publicAppearances.
        long[] removed = [.. publicAppearances.Keys.Where(id => !fresh.ContainsKey(id))];
        foreach (LiveCharacter character in fresh.Values)
        {
            // Skips a character only if both its appearance and its object id are unchanged; a new
            // object id, for example after a respawn, is published again. publicObjects always has
            // the key here, because both maps are written together.
            if (publicAppearances.TryGetValue(character.PeerId, out Appearance current) && character.Appearance.Same(current) && publicObjects[character.PeerId].Equals(character.ObjectId)) continue;
            Projection projection = new() { PeerId = character.PeerId, ObjectId = character.ObjectId, Appearance = character.Appearance };
            changed.Add(projection); publicAppearances[character.PeerId] = character.Appearance; publicObjects[character.PeerId] = character.ObjectId; projections[character.PeerId] = projection;
        }
        foreach (long id in removed) { publicAppearances.Remove(id); publicObjects.Remove(id); projections.Remove(id); }
        // Nothing changed, so the revision stays the same and nothing is sent.
        if (changed.Count == 0 && removed.Length == 0) return;
        // Example: A and B are published at revision 5; B leaves and A equips a rule item. Then
        // changed=[A], removed=[B], the revision becomes 6, and each ready peer gets one delta.
        revision++;
        foreach (Connection peer in connections.Values.Where(c => c.Ready && c.Peer.IsReady()))
            SendState(peer, false, changed, removed);
        IndexAppearances();
        HudPresentation.Refresh();
    }

    private void TryCharacter(Dictionary<long, LiveCharacter> fresh, long peerId, ZDOID id, long characterId, string original, Func<string> account)
    {
        // Validates the object before any lookup. Its owner must be the peer, its stored player id
        // must match, and its prefab must be the player prefab; any mismatch leaves the peer out
        // of this pass's roster.
        if (characterId == 0 || id.Equals(ZDOID.None) || ZDOMan.instance == null) return;
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        if (zdo == null || !zdo.IsValid() || zdo.GetOwner() != peerId || zdo.GetLong(ZDOVars.s_playerID, 0) != characterId) return;
        if (Game.instance == null || Game.instance.m_playerPrefab == null || zdo.GetPrefab() != Game.instance.m_playerPrefab.name.GetStableHashCode()) return;
        try
        {
            // account() may throw; the catch below turns that into a warning, and this peer is
            // left out of the roster.
            PlayerRecord current = new() { Account = account(), Character = characterId, Original = TextPolicy.Name(original) };
            PlayerRecord stored = database?.Get(current.Key);
            // The stored alias and colour are copied onto the record, so the roster's Identity
            // carries them.
            current.Display = stored?.Display; current.Color = stored?.Color;
            HashSet<string> active = EquipmentObserver.Read(zdo, message => WarnOnce("provider", message));
            Appearance appearance = Resolver.Resolve(current.Original, stored, configuration.Rules, active);
            fresh[peerId] = new LiveCharacter { PeerId = peerId, ObjectId = id, Zdo = zdo, Identity = current, Appearance = appearance };
        }
        catch (Exception ex) { WarnOnce("identity-" + peerId, "Character could not be associated with the peer: " + ex.GetType().Name); }
    }

    private void ReceiveResync(ZRpc rpc, ZPackage p)
    {
        try
        {
            // Shares the 2 s throttle with repeated hellos.
            if (!RequestHeader(rpc, p, out Connection connection) || Time.unscaledTime < connection.NextResync) return;
            connection.NextResync = Time.unscaledTime + 2;
            SendSnapshot(connection, true);
        }
        catch { WarnOnce("resync", "Invalid synchronization request rejected."); }
    }

    private void RequestSnapshot()
    {
        // Throttled to one request every 2 s.
        if (serverRpc == null || string.IsNullOrEmpty(clientSession) || Time.unscaledTime < nextResync) return;
        recoveryPending = true;
        // The 11th attempt gives up; with 2 s spacing that is about 20 s. A full state or
        // ClearClient resets the count.
        if (++recoveryAttempts > 10) { nextResync = float.PositiveInfinity; WarnOnce("sync-timeout", "Synchronization recovery timed out; reconnect to the server."); return; }
        nextResync = Time.unscaledTime + 2;
        serverRpc.Invoke(Resync, Header(clientSession));
    }

    private void IndexAppearances()
    {
        objectAppearances.Clear();
        foreach (Projection projection in projections.Values) objectAppearances[projection.ObjectId] = projection.Appearance;
    }

    /// <summary>
    /// A snapshot is the whole projection table with no removals.
    /// </summary>
    private void SendSnapshot(Connection connection, bool full) => SendState(connection, full, projections.Values, Array.Empty<long>());

    private void SendState(Connection connection, bool full, IEnumerable<Projection> changed, long[] removed)
    {
        // Deltas are held back until a full snapshot has succeeded for this connection.
        if (!full && !connection.SnapshotSent) return;
        Projection[] batch = changed.ToArray();
        if (batch.Length > MaxProjections || removed.Length > MaxProjections) return;
        ZPackage p = Header(connection.Session);
        // Layout after the header: revision, full flag, count, entries of (peer, object, name,
        // colour), then the removal count and ids.
        p.Write(revision); p.Write(full); p.Write(batch.Length);
        foreach (Projection item in batch)
        {
            // A null colour is written as "", which the receiver turns back into null.
            p.Write(item.PeerId); p.Write(item.ObjectId); p.Write(item.Appearance.Name); p.Write(item.Appearance.Color ?? "");
        }
        p.Write(removed.Length);
        foreach (long id in removed) p.Write(id);
        // SnapshotSent is set only after a full send that did not throw; a throw clears it and
        // schedules a retry 1 s later.
        try { connection.Peer.m_rpc.Invoke(State, p); sentStates++; sentBytes += p.Size(); if (full) connection.SnapshotSent = true; }
        catch { connection.SnapshotSent = false; connection.RetrySnapshot = Time.unscaledTime + 1; WarnOnce("state-send", "Projection delivery failed; the snapshot will be retried."); }
    }

    /// <summary>
    /// Client side. Everything is parsed and checked before any state changes, so any bad entry
    /// discards the whole packet.
    /// </summary>
    private void ReceiveState(ZRpc rpc, ZPackage p)
    {
        if (!FromServer(rpc) || !Bounded(p, 65536)) return;
        try
        {
            if (p.ReadInt() != Protocol) return;
            string session = p.ReadString();
            long receivedRevision = p.ReadLong();
            bool full = p.ReadBool();
            int count = p.ReadInt();
            if (count < 0 || count > MaxProjections) return;
            Dictionary<long, Projection> next = new();
            HashSet<ZDOID> objects = new();
            for (int i = 0; i < count; i++)
            {
                long peerId = p.ReadLong(); ZDOID objectId = p.ReadZDOID(); string name = TextPolicy.Name(p.ReadString()); string color = p.ReadString();
                // Rejects zero peer ids, duplicate peers, duplicate objects and empty object ids.
                if (peerId == 0 || next.ContainsKey(peerId) || !objects.Add(objectId) || objectId.Equals(ZDOID.None)) return;
                next.Add(peerId, new Projection { PeerId = peerId, ObjectId = objectId, Appearance = new Appearance { Name = name, Color = color == "" ? null : TextPolicy.Color(color) } });
            }
            int removedCount = p.ReadInt();
            if (removedCount < 0 || removedCount > MaxProjections) return;
            long[] removed = new long[removedCount]; for (int i = 0; i < removedCount; i++) removed[i] = p.ReadLong();
            // The packet must be consumed exactly and match the current session.
            if (p.GetPos() != p.Size() || session != clientSession || receivedRevision < 0) return;
            // Builds the merged table first, so size and unique objects are checked without
            // touching projections.
            Dictionary<long, Projection> candidate = full ? new() : new(projections);
            foreach (KeyValuePair<long, Projection> item in next) candidate[item.Key] = item.Value;
            foreach (long id in removed) candidate.Remove(id);
            if (candidate.Count > MaxProjections || candidate.Values.Select(v => v.ObjectId).Distinct().Count() != candidate.Count) return;
            // When the gate refuses a delta whose revision is above the gate's own, a revision was
            // missed and a snapshot is requested. Example: gate at 7, a refused delta 9 triggers a
            // request, while a refused delta 6 is just ignored.
            if (!revisionGate.AcceptState(session, receivedRevision, full)) { if (!full && receivedRevision > revisionGate.Revision) RequestSnapshot(); return; }
            // A full snapshot ends any recovery and resets its attempt count and timer.
            if (full) { recoveryAttempts = 0; nextResync = 0; recoveryPending = false; }
            if (full) projections.Clear();
            foreach (KeyValuePair<long, Projection> item in next) projections[item.Key] = item.Value;
            foreach (long id in removed) projections.Remove(id);
            IndexAppearances(); HudPresentation.Refresh();
        }
        catch { WarnOnce("projection", "HideName projection rejected: invalid format."); }
    }

    /// <summary>
    /// Returns null for objects without a published appearance.
    /// </summary>
    public Appearance ForObject(ZDOID id) => objectAppearances.TryGetValue(id, out Appearance appearance) ? appearance : null;
    public Appearance ForPlatform(PlatformUserID platform)
    {
        if (net == null) return null;
        ZNet.PlayerInfo player = net.GetPlayerList().FirstOrDefault(p => p.m_userInfo.m_id == platform);
        // Returns null when the matched entry has no character object.
        return !player.m_characterID.Equals(ZDOID.None) ? ForObject(player.m_characterID) : null;
    }

    public void Command(string text, Terminal feedback = null)
    {
        // Renaming requires both devcommands and debug mode on the issuing machine.
        if (Console.instance == null || !Console.instance.IsCheatsEnabled() || !Player.m_debugMode)
        { Feedback(feedback, "/hidename requires devcommands and debugmode to be enabled."); return; }
        try
        {
            // Parsing runs before the session checks, so syntax errors are reported even when
            // offline.
            RenameCommand command = CommandParser.Parse(text);
            if (net == null || net != ZNet.instance) throw new FormatException("Enter a world and wait for the session before using /hidename.");
            int id = ++requestId;
            // The host reconciles and applies its own request at once, with no RPC.
            if (net.IsServer()) { Reconcile(); HandleRename(null, id, command, true, feedback); }
            else
            {
                if (string.IsNullOrEmpty(clientSession) || serverRpc == null) throw new FormatException("HideName has not been confirmed by the server yet.");
                if (pending.Count >= 4) throw new FormatException("Please wait for pending requests.");
                // Layout after the header: id, original, name, colour ("" when none), which
                // ReceiveRequest reads in the same order.
                ZPackage p = Header(clientSession); p.Write(id); p.Write(command.Original); p.Write(command.Name); p.Write(command.Color ?? "");
                pending[id] = Time.unscaledTime;
                if (feedback != null) pendingContexts[id] = feedback;
                serverRpc.Invoke(Request, p);
            }
        }
        catch (Exception ex) when (ex is FormatException or System.Text.EncoderFallbackException) { Feedback(feedback, ex.Message); }
    }

    private void ReceiveRequest(ZRpc rpc, ZPackage p)
    {
        try
        {
            if (!RequestHeader(rpc, p, out Connection connection)) return;
            int id = p.ReadInt(); string original = p.ReadString(), name = p.ReadString(), color = p.ReadString();
            RenameCommand command = new() { Original = original, Name = name, Color = color == "" ? null : color };
            // The server does not wait on any rate limit here; duplicates are handled by the
            // window in HandleRename.
            HandleRename(connection, id, command, false);
        }
        catch { WarnOnce("request", "Invalid HideName request rejected."); }
    }

    private void HandleRename(Connection connection, int id, RenameCommand command, bool local, Terminal feedback = null)
    {
        // Host commands and each peer keep separate windows, so ids from different sources never
        // collide.
        RequestWindow window = local ? localRequests : connection.Requests;
        if (!window.Begin(id, Time.unscaledTime, out string prior)) { SendReply(connection, id, prior, local, feedback); return; }
        string message;
        try
        {
            // Reconcile before checking, so the roster reflects the current characters.
            Reconcile();
            // A remote requester must have a validated character before it may rename anyone.
            if (!local && !roster.ContainsKey(connection.Peer.m_uid)) throw new UnauthorizedAccessException("Your character has not been associated with the connection yet.");
            // The administrator check gets the peer, or null with the local flag for the host. The
            // candidate is resolved against every live identity.
            PlayerRecord candidate = Resolver.Change(ServerAuthorization.Administrator(net, local ? null : connection.Peer, local), command.Original, command.Name, command.Color, roster.Values.Select(p => p.Identity));
            database.Commit(candidate);
            // A second reconcile publishes the committed alias to all ready peers.
            Reconcile();
            LiveCharacter changed = roster.Values.First(p => p.Identity.Key == candidate.Key);
            message = changed.Appearance.Rule == null ? "Alias saved and synchronized." : "Personal alias saved; an equipment rule still overrides its display.";
        }
        catch (Exception ex) when (ex is FormatException or UnauthorizedAccessException or System.Text.EncoderFallbackException) { message = ex.Message; }
        catch (Exception ex) { message = "Could not confirm the operation; check the server."; WarnOnce("commit-" + ex.GetType().Name, "HideName persistence/service failure: " + ex.GetType().Name); }
        // The window stores the outcome, so a repeated id gets the same reply.
        window.Complete(id, message);
        SendReply(connection, id, message, local, feedback);
    }

    private void SendReply(Connection connection, int id, string message, bool local, Terminal feedback = null)
    {
        if (local) { Feedback(feedback, message); return; }
        // The reply also carries the database revision; the client reads and discards it.
        ZPackage p = Header(connection.Session); p.Write(id); p.Write(database?.Revision ?? 0L); p.Write(message);
        connection.Peer.m_rpc.Invoke(Reply, p);
    }

    private void ReceiveReply(ZRpc rpc, ZPackage p)
    {
        if (!FromServer(rpc) || !Bounded(p, 2048)) return;
        try
        {
            if (p.ReadInt() != Protocol || p.ReadString() != clientSession) return;
            int id = p.ReadInt(); p.ReadLong(); string message = p.ReadString();
            // Only ids still pending are shown, so a reply arriving after the 12 s expiry is
            // dropped.
            if (message.Length <= 512 && pending.Remove(id)) { pendingContexts.TryGetValue(id, out Terminal ctx); pendingContexts.Remove(id); Feedback(ctx, message); }
        }
        catch { WarnOnce("reply", "Invalid HideName confirmation."); }
    }

    public bool SendChat(Talker.Type type, string text)
    {
        // False is returned only when offline or for chat types other than normal, shout and
        // whisper. True means this method took the message, even when it refused to send it.
        if (net == null || type is not (Talker.Type.Normal or Talker.Type.Shout or Talker.Type.Whisper)) return false;
        var privilege = PlatformManager.DistributionPlatform?.PrivilegeProvider;
        // Without the multiplayer privilege the message is taken but not sent.
        if (privilege == null || !privilege.CheckPrivilege(Privilege.Multiplayer).IsGranted()) return true;
        if (!ValidChat(text)) { Private("Message exceeds limits or contains invalid control characters."); return true; }
        if (net.IsServer())
        {
            // Host chat has its own 0.25 s throttle, since it does not pass through a Connection.
            if (Time.unscaledTime < localNextChat) { Private("Please wait before sending another message."); return true; }
            localNextChat = Time.unscaledTime + 0.25f;
            Relay(ZNet.GetUID(), type, text);
        }
        else
        {
            if (serverRpc == null || string.IsNullOrEmpty(clientSession)) { Private("Chat is waiting for a compatible HideName server."); return true; }
            ZPackage p = Header(clientSession); p.Write((int)type); p.Write(text); serverRpc.Invoke(ChatSend, p);
        }
        return true;
    }

    /// <summary>
    /// Limits are 1024 characters and 2048 UTF-8 bytes; for example, 1000 three-byte characters
    /// make 3000 bytes and fail. Control characters are refused as well.
    /// </summary>
    private static bool ValidChat(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > 1024) return false;
        try { if (TextPolicy.Utf8.GetByteCount(text) > 2048) return false; } catch { return false; }
        return !text.Any(char.IsControl);
    }

    private void ReceiveChat(ZRpc rpc, ZPackage p)
    {
        try
        {
            if (!RequestHeader(rpc, p, out Connection connection)) return;
            int wire = p.ReadInt(); string text = p.ReadString();
            // Only wire values 0 to 2 are accepted; command text and messages inside the 0.25 s
            // throttle are dropped silently.
            if (wire is < 0 or > 2 || !ValidChat(text) || CommandParser.IsCommand(text) || Time.unscaledTime < connection.NextChat) return;
            connection.NextChat = Time.unscaledTime + 0.25f;
            Relay(connection.Peer.m_uid, (Talker.Type)wire, text);
        }
        catch { WarnOnce("chat-send", "Invalid chat message rejected."); }
    }

    private void Relay(long sender, Talker.Type type, string text)
    {
        // Speakers must be in the freshly reconciled roster; only the host is told when it is not.
        Reconcile(); if (!roster.TryGetValue(sender, out LiveCharacter speaker)) { if (sender == ZNet.GetUID()) Private("Character is not registered for chat yet."); return; }
        Vector3 position = speaker.Zdo.GetPosition();
        // The id rises for every relayed message, so clients can drop repeats and older ones.
        long serverChatId = ++chatSequence;
        foreach (Connection connection in connections.Values.Where(c => c.Ready && c.Peer.IsReady()))
        {
            // Range is measured from the speaker's object to each peer's reference position.
            if (!InRange(type, position, connection.Peer.m_refPos)) continue;
            ZPackage p = Header(connection.Session); p.Write(serverChatId); p.Write(revision); p.Write(sender); p.Write(speaker.ObjectId); p.Write(position); p.Write((int)type); p.Write(text); p.Write(speaker.Appearance.Name); p.Write(speaker.Appearance.Color ?? "");
            connection.Peer.m_rpc.Invoke(ChatReceive, p);
        }
        // The host sees relayed chat only if its own player is in range.
        if (Player.m_localPlayer != null && InRange(type, position, Player.m_localPlayer.transform.position))
            RenderChat(speaker.ObjectId, sender, position, type, text, speaker.Appearance);
    }

    private static bool InRange(Talker.Type type, Vector3 source, Vector3 target)
    {
        // Shouts reach everyone. Whisper and normal ranges come from the player prefab's Talker,
        // falling back to 4 and 15; the comparison is strict.
        if (type == Talker.Type.Shout) return true;
        Talker talker = Game.instance?.m_playerPrefab?.GetComponent<Talker>();
        float range = type == Talker.Type.Whisper ? talker?.m_visperDistance ?? 4 : talker?.m_normalDistance ?? 15;
        return Vector3.Distance(source, target) < range;
    }

    private void ReceiveChatProjection(ZRpc rpc, ZPackage p)
    {
        if (!FromServer(rpc) || !Bounded(p, 4096)) return;
        try
        {
            if (p.ReadInt() != Protocol || p.ReadString() != clientSession) return;
            long serverChatId = p.ReadLong(), speakerRevision = p.ReadLong(), sender = p.ReadLong(); ZDOID id = p.ReadZDOID(); Vector3 position = p.ReadVector3(); int wire = p.ReadInt(); string text = p.ReadString(); string name = TextPolicy.Name(p.ReadString()); string color = p.ReadString();
            Appearance appearance = new() { Name = name, Color = color == "" ? null : TextPolicy.Color(color) };
            // The message is dropped unless its id is above lastChat. Wire type, text and object
            // id are checked again, because this data arrives over the network.
            if (serverChatId <= lastChat || speakerRevision < 0 || wire is < 0 or > 2 || !ValidChat(text) || id.Equals(ZDOID.None)) return;
            lastChat = serverChatId;
            RenderChat(id, sender, position, (Talker.Type)wire, text, appearance);
        }
        catch { WarnOnce("chat-receive", "Invalid chat projection rejected."); }
    }

    private bool RenderChat(ZDOID id, long sender, Vector3 pos, Talker.Type type, string text, Appearance appearance, bool queue = true)
    {
        // Returns false without queueing when chat or the network is unavailable.
        if (Chat.instance == null || net == null) return false;
        ZNet.PlayerInfo player = net.GetPlayerList().FirstOrDefault(p => p.m_characterID.Equals(id));
        // The speaker's character must be in the player list to get a user id; until then the line
        // waits in the queue, at most 64 entries for 10 s.
        if (player.m_characterID.Equals(ZDOID.None))
        {
            if (queue && deferred.Count < 64) deferred.Add(new DeferredChat { Id = id, Sender = sender, Position = pos, Type = type, Text = text, Appearance = appearance, Until = Time.unscaledTime + 10 });
            return false;
        }
        UserInfo info = new UserInfo { Name = TextPolicy.Render(appearance.Name, appearance.Color), UserId = player.m_userInfo.m_id };
        ChatPresentation.Mark(info);
        // Current is set only for this call and cleared in finally, so the alias cannot carry over
        // to later messages.
        ChatPresentation.Current = appearance;
        try { Chat.instance.OnNewChatMessage(null, sender, pos, type, info, text); }
        finally { ChatPresentation.Current = null; }
        return true;
    }

    public static void Private(string message)
    {
        // Writes to chat when it exists, else to the console; the text passes through
        // TextPolicy.Safe first.
        if (Chat.instance != null) ((Terminal)Chat.instance).AddString("[HideName] " + TextPolicy.Safe(message));
        else Console.instance?.AddString("[HideName] " + TextPolicy.Safe(message));
    }

    private static void Feedback(Terminal context, string message)
    {
        // Answers in the terminal that issued the command, falling back to the player's chat.
        if (context != null) context.AddString("[HideName] " + TextPolicy.Safe(message));
        else Private(message);
    }

    private void ClearClient()
    {
        // Clears the session, projections, timers and queues; nextHello=0 lets Tick send a hello
        // on its next pass.
        clientSession = null; revisionGate.Reset(null); projections.Clear(); objectAppearances.Clear(); helloStarted = -1; helloAttempts = recoveryAttempts = 0; recoveryPending = false; nextResync = 0;
        pending.Clear(); pendingContexts.Clear(); deferred.Clear(); lastChat = 0; nextHello = 0;
        // Also restores the HUD, player list and chat presentation.
        HudPresentation.Restore(); PlayerListPresentation.Restore(); ChatPresentation.Clear();
    }

    private void Clear()
    {
        EquipmentObserver.Reset();
        foreach (ZRpc rpc in connections.Keys.ToArray()) Unregister(rpc);
        // The warned set is emptied too, so a new session reports its problems again.
        connections.Clear(); roster.Clear(); publicAppearances.Clear(); publicObjects.Clear(); warned.Clear();
        // Rules fall back to an empty list, and every server and client field returns to its
        // starting value for the next instance.
        ClearClient(); database = null; reload = null; configuration.Apply(RuleConfiguration.Empty); net = null; serverRpc = null; serverStarted = false; revision = chatSequence = sentStates = sentBytes = 0; nextTick = nextReload = nextPrefabCheck = 0; localRequests = new(); requestId = 0; localNextChat = 0;
    }

    private static void Unregister(ZRpc rpc) { foreach (string method in methods) rpc.Unregister(method); }
    public void Dispose() => Clear();
}
