/*
 * Runs the plug-in as a client against a scripted server. A remote peer introduces itself with
 * PeerInfo and waits for the client's Hello, then answers with hand-built Welcome, State,
 * PlayerList, ChatReceive and Reply packages. The tests check that the client applies numbered
 * state in order and asks for a resync when a revision is skipped. They also check that it keeps
 * one copy of a repeated chat message, refuses renames until the server has accepted it, and stops
 * sending Hello after a rejection or reports a timeout when no Welcome comes.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace HideName.Tests;

public class ClientTests
{
    private static Remote Server(World world)
    {
        var server = world.Join("76561198000000009");
        var info = new ZPackage(); info.Write(server.Uid); info.Write("Host"); info.Write(0L);
        server.Rpc.Invoke("PeerInfo", info);
        world.Until(() => server.Packages("HideName_v2_Hello").Count > 0);
        return server;
    }

    private static void Welcome(Remote server, bool accepted, string message)
    {
        // An accepted Welcome sets a 32-character session id that later headers carry, while a
        // rejected one carries an empty id.
        server.SessionId = accepted ? new string('a', 32) : "";
        var p = server.Header(); p.Write(accepted); p.Write(message);
        server.Rpc.Invoke("HideName_v2_Welcome", p);
    }

    private static void State(Remote server, long revision, bool full, string name)
    {
        // This is one entry, for peer id 99 with character ZDOID(99,1), which the tests then look
        // up through the session.
        var p = server.Header(); p.Write(revision); p.Write(full); p.Write(1);
        p.Write(99L); p.Write(new ZDOID(99, 1)); p.Write(name); p.Write("#FF0000"); p.Write(0);
        server.Rpc.Invoke("HideName_v2_State", p);
    }

    [Fact]
    public void ClientAppliesStateAsksForResyncOnGapAndShowsAliasInChat()
    {
        using var world = new World(false);
        var server = Server(world);
        Welcome(server, true, "HideName connected.");
        State(server, 5, true, "Masked");
        world.Until(() => world.Session.ForObject(new ZDOID(99, 1))?.Name == "Masked");
        State(server, 6, false, "Veiled");
        world.Until(() => world.Session.ForObject(new ZDOID(99, 1))?.Name == "Veiled");
        // Revision 8 after 6 leaves a gap at 7, so the client must not apply the name Skipped and
        // must send a Resync instead.
        State(server, 8, false, "Skipped");
        world.Until(() => server.Packages("HideName_v2_Resync").Count > 0);
        Assert.Equal("Veiled", world.Session.ForObject(new ZDOID(99, 1)).Name);

        var list = new ZPackage(); list.Write(1); list.Write("Bob"); list.Write(new ZDOID(99, 1)); list.Write("Steam"); list.Write("76561198000000002");
        server.Rpc.Invoke("PlayerList", list);
        // The same chat package is sent twice, and the single buffered line asserted below shows
        // that the repeat is dropped.
        for (int i = 0; i < 2; i++)
        {
            var chat = server.Header(); chat.Write(1L); chat.Write(6L); chat.Write(99L); chat.Write(new ZDOID(99, 1)); chat.Write(default(Vector3)); chat.Write(1); chat.Write("hi"); chat.Write("Veiled"); chat.Write("#FF0000");
            server.Rpc.Invoke("HideName_v2_ChatReceive", chat);
        }
        world.Until(() => Chat.instance.m_chatBuffer.Count > 0);
        for (int i = 0; i < 5; i++) world.Tick();
        Assert.Equal("<color=#FF0000>Veiled</color>: <color=#FFFFFFFF>hi</color>", Assert.Single(Chat.instance.m_chatBuffer));
        Assert.Contains("[bubble] <color=#FF0000>Veiled</color>: hi", world.Output.ToString());
    }

    [Fact]
    public void ClientRenameRequestShowsTheServerReply()
    {
        using var world = new World(false);
        var server = Server(world);
        world.Cheats();
        // Before any Welcome has arrived, the console answers with a refusal.
        Console.instance.TryRunCommand("hidename \"Bob\" \"Shadow\"");
        Assert.Equal("[HideName] HideName has not been confirmed by the server yet.", world.Last(Console.instance));
        Welcome(server, true, "HideName connected.");
        // The command is repeated inside the wait because the Welcome reaches the client over the
        // connection only after some ticks.
        world.Until(() => { Console.instance.TryRunCommand("hidename \"Bob\" \"Shadow\""); return server.Packages("HideName_v2_Rename").Count > 0; });
        var request = server.Packages("HideName_v2_Rename")[0];
        request.ReadInt(); Assert.Equal(server.SessionId, request.ReadString());
        var id = request.ReadInt();
        // No colour argument was given, so the request carries an empty colour.
        Assert.Equal(("Bob", "Shadow", ""), (request.ReadString(), request.ReadString(), request.ReadString()));
        var reply = server.Header(); reply.Write(id); reply.Write(1L); reply.Write("Alias saved and synchronized.");
        server.Rpc.Invoke("HideName_v2_Reply", reply);
        world.Until(() => world.Last(Console.instance) == "[HideName] Alias saved and synchronized.");
    }

    [Fact]
    public void ClientShowsRejectionAndStopsHello()
    {
        using var world = new World(false);
        var server = Server(world);
        Welcome(server, false, "HideName is required: install version 0.3.0 on every participant.");
        world.Until(() => world.Last(Chat.instance) == "[HideName] HideName is required: install version 0.3.0 on every participant.");
        var hellos = server.Packages("HideName_v2_Hello").Count;
        for (int i = 0; i < 20; i++) world.Tick();
        Assert.Equal(hellos, server.Packages("HideName_v2_Hello").Count);
    }

    [Fact]
    public void ClientHandshakeTimesOutWithoutWelcome()
    {
        using var world = new World(false);
        Server(world);
        // No Welcome is ever sent, so after 80 ticks the client has given up and reports the
        // timeout in chat.
        for (int i = 0; i < 80; i++) world.Tick();
        Assert.Equal("[HideName] HideName server handshake timed out. Verify the server version, then reconnect.", world.Last(Chat.instance));
    }
}
