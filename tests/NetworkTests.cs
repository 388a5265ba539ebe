/*
 * Runs the plug-in as the server, with scripted remote peers that join, announce a character and
 * send HideName packages. The tests read the server's State, Reply, Welcome and ChatReceive
 * packages field by field. They check the full snapshot a new peer gets and admin-only renames
 * whose request ids repeat or go stale. They also check that a peer on another protocol version is
 * rejected and disconnected, that chat is relayed under an alias within talk range, and that the
 * HUD and player list show the alias until the session goes.
 */
using System.Collections.Generic;
using System.Linq;
using HideName.Networking;
using UnityEngine;
using Xunit;

namespace HideName.Tests;

public class NetworkTests
{
    private const string BobId = "76561198000000002";

    /// <summary>Reads a state package into peer id and name, with its revision and full flag.</summary>
    private static (long Revision, bool Full, Dictionary<long, string> Names) State(ZPackage p)
    {
        // Every package starts with a header of an int and the session id, and both are skipped,
        // as are each entry's character id and colour.
        p.SetPos(0); p.ReadInt(); p.ReadString();
        var revision = p.ReadLong(); var full = p.ReadBool(); var names = new Dictionary<long, string>();
        for (int i = p.ReadInt(); i > 0; i--) { var peer = p.ReadLong(); p.ReadZDOID(); names[peer] = p.ReadString(); p.ReadString(); }
        return (revision, full, names);
    }

    [Fact]
    public void ClientJoinsGetsSnapshotAndAdminRenameIsSynchronized()
    {
        // Bob's account id is passed to the world here, and unlike in the next test his rename of
        // the host is accepted.
        using var world = new World(true, BobId);
        world.Tick();
        var bob = world.Join(BobId);
        bob.Enter(world, "Bob", 22);
        world.Until(() => bob.Packages("HideName_v2_State").Count > 0);
        var snapshot = State(bob.Packages("HideName_v2_State")[0]);
        Assert.True(snapshot.Full);
        // Names are keyed by peer uid, so the host's own uid maps to its profile name Alice and
        // Bob's uid maps to the name he entered with.
        Assert.Equal("Alice", snapshot.Names[ZNet.GetUID()]);
        Assert.Equal("Bob", snapshot.Names[bob.Uid]);

        var request = bob.Header(); request.Write(1); request.Write("Alice"); request.Write("Queen"); request.Write("#112233");
        bob.Rpc.Invoke("HideName_v2_Rename", request);
        world.Until(() => bob.Packages("HideName_v2_Reply").Count > 0);
        var reply = bob.Packages("HideName_v2_Reply")[0];
        reply.ReadInt(); reply.ReadString(); Assert.Equal(1, reply.ReadInt()); reply.ReadLong();
        Assert.Equal("Alias saved and synchronized.", reply.ReadString());
        world.Until(() => bob.Packages("HideName_v2_State").Any(p => State(p).Names.GetValueOrDefault(ZNet.GetUID()) == "Queen"));
        var delta = State(bob.Packages("HideName_v2_State").Last());
        Assert.False(delta.Full);
        // The rename goes out as a delta numbered one past the snapshot's revision.
        Assert.Equal(snapshot.Revision + 1, delta.Revision);

        // The same id again gets the same answer; an older id is stale.
        bob.Rpc.Invoke("HideName_v2_Rename", request);
        // Id 0 is lower than the id 1 already answered, so it is refused as stale instead of
        // renaming Alice to X.
        var stale = bob.Header(); stale.Write(0); stale.Write("Alice"); stale.Write("X"); stale.Write("");
        bob.Rpc.Invoke("HideName_v2_Rename", stale);
        world.Until(() => bob.Packages("HideName_v2_Reply").Count == 3);
        string Message(ZPackage p) { p.SetPos(0); p.ReadInt(); p.ReadString(); p.ReadInt(); p.ReadLong(); return p.ReadString(); }
        Assert.Equal("Alias saved and synchronized.", Message(bob.Packages("HideName_v2_Reply")[1]));
        Assert.Equal("Stale request rejected.", Message(bob.Packages("HideName_v2_Reply")[2]));
    }

    [Fact]
    public void NonAdminRenameIsRefusedAndWrongVersionIsRejectedThenDisconnected()
    {
        using var world = new World();
        world.Tick();
        var bob = world.Join(BobId);
        bob.Enter(world, "Bob", 22);
        // This is the same request as above, but World() gets no account ids, so Bob is not an
        // administrator and the host keeps the name Alice.
        var request = bob.Header(); request.Write(1); request.Write("Alice"); request.Write("Queen"); request.Write("");
        bob.Rpc.Invoke("HideName_v2_Rename", request);
        world.Until(() => bob.Packages("HideName_v2_Reply").Count > 0);
        var reply = bob.Packages("HideName_v2_Reply")[0];
        reply.ReadInt(); reply.ReadString(); reply.ReadInt(); reply.ReadLong();
        Assert.Equal("Only server administrators may use /hidename.", reply.ReadString());
        Assert.Equal("Alice", world.Session.ForObject(world.LocalId).Name);

        var old = world.Join("76561198000000003");
        var info = new ZPackage(); info.Write(old.Uid); info.Write("Old"); info.Write(33L);
        old.Rpc.Invoke("PeerInfo", info);
        world.Until(() => world.Net.GetPeers().Count(p => p.IsReady()) == 2);
        // Protocol 2 and version 0.2.0 are passed as plain arguments, not in a header package, and
        // the server answers with an empty session id and accepted set to false before dropping
        // this peer.
        old.Rpc.Invoke("HideName_v2_Hello", 2, "0.2.0");
        world.Until(() => old.Packages("HideName_v2_Welcome").Count > 0);
        var welcome = old.Packages("HideName_v2_Welcome")[0];
        welcome.ReadInt();
        Assert.Equal("", welcome.ReadString());
        Assert.False(welcome.ReadBool());
        Assert.StartsWith("Incompatible HideName", welcome.ReadString());
        world.Until(() => world.Net.GetPeers().Count == 1);
    }

    [Fact]
    public void ChatIsRelayedUnderTheAliasWithinRange()
    {
        using var world = new World(true);
        world.Cheats();
        world.Tick();
        var bob = world.Join(BobId);
        // Bob's character stands 10 m along x, and with the stub Talker's 4 m whisper and 15 m
        // normal distances that is outside whisper range but inside normal range.
        var zdo = bob.Enter(world, "Bob", 22, new Vector3(10, 0, 0));
        Console.instance.TryRunCommand("hidename \"Bob\" \"Shadow\" \"#66CCFF\"");
        void Say(int type, string text) { var p = bob.Header(); p.Write(type); p.Write(text); bob.Rpc.Invoke("HideName_v2_ChatSend", p); }
        Say(1, "hello");
        // The speaker gets his own message back, so each Say raises Bob's ChatReceive count by
        // one; type 1 is Normal and type 0 below is Whisper, by the enum's order.
        world.Until(() => bob.Packages("HideName_v2_ChatReceive").Count == 1);
        Assert.Equal("<color=#66CCFF>Shadow</color>: <color=#FFFFFFFF>hello</color>", world.Last(Chat.instance));
        Assert.Contains("[bubble] <color=#66CCFF>Shadow</color>: hello", world.Output.ToString());

        // A whisper from 10 m away does not reach the host, but reaches the speaker.
        for (int i = 0; i < 2; i++) world.Tick();
        Say(0, "secret");
        world.Until(() => bob.Packages("HideName_v2_ChatReceive").Count == 2);
        Assert.DoesNotContain(Chat.instance.m_chatBuffer, line => line.Contains("secret"));

        // The host's own chat goes to the peer with the host's appearance.
        Chat.instance.m_input.text = "/s loud";
        Chat.instance.InputText();
        world.Until(() => bob.Packages("HideName_v2_ChatReceive").Count == 3);
        var relayed = bob.Packages("HideName_v2_ChatReceive")[2];
        // This skips the header and two longs to reach the sender's uid, which must be the host's.
        relayed.ReadInt(); relayed.ReadString(); relayed.ReadLong(); relayed.ReadLong();
        Assert.Equal(ZNet.GetUID(), relayed.ReadLong());
        relayed.ReadZDOID(); relayed.ReadVector3();
        Assert.Equal((int)Talker.Type.Shout, relayed.ReadInt());
        Assert.Equal(("loud", "Alice"), (relayed.ReadString(), relayed.ReadString()));
    }

    [Fact]
    public void HudAndPlayerListShowTheAliasAndRestoreTheName()
    {
        using var world = new World();
        world.Cheats();
        world.Tick();
        var bob = world.Join(BobId);
        bob.Enter(world, "Bob", 22);
        Console.instance.TryRunCommand("hidename \"Bob\" \"Shadow\" \"#FF0000\"");
        EnemyHud.instance.UpdateHuds(world.Local, null, 0.1f);
        var label = Assert.Single(EnemyHud.instance.Labels());
        Assert.Equal(("Shadow", new Color(1, 0, 0)), (label.text, label.color));
        // Rich text is off while the alias is shown, and it comes back on with the name below.
        Assert.False(label.richText);
        ConnectPanel.instance.SendMessage("Update");
        Assert.Equal(new[] { "Alice", "Shadow" }, ConnectPanel.instance.Labels().Select(l => l.text));

        // When the session goes, the HUD label gets the game's name back.
        world.Session.Dispose();
        world.Loader.SendMessage("OnDestroy");
        Assert.Equal(("Bob", true), (label.text, label.richText));
    }
}
