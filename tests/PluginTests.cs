/*
 * Runs xUnit tests that drive the plug-in through the World helper: loading and unloading,
 * first-tick creation and migration of the data files, and the hidename command typed in chat or
 * the console, including tab completion. Each test builds its own World, which gets a fresh
 * temporary directory that is deleted on disposal. Most assertions read the last line a terminal
 * printed, or the name and colour the session resolves for the local player's object.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace HideName.Tests;

public class PluginTests
{
    [Fact]
    public void PluginLoadsPatchesAndRegistersTheCommandThenUnloads()
    {
        // The patched method is looked up once so its patch owners can be compared before and
        // after the plug-in unloads.
        var target = AccessTools.Method(typeof(Terminal), nameof(Terminal.TryRunCommand));
        using (var world = new World())
        {
            Assert.NotNull(world.Session);
            // While the plug-in is loaded, Harmony lists the plug-in's id among the owners of the
            // patch on TryRunCommand.
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(target).Owners);
            // Reads the terminal's command list by reflection; the command is registered as the
            // bare word, without a slash.
            Assert.Contains("hidename", (System.Collections.Generic.List<string>)AccessTools.Field(typeof(Terminal), "m_commandList").GetValue(Console.instance));
            // Sending OnDestroy by hand unloads the plug-in mid-test, so the following lines can
            // check that the patch and the command are both gone.
            world.Loader.SendMessage("OnDestroy");
            Assert.Empty(Harmony.GetPatchInfo(target).Owners);
            Console.instance.TryRunCommand("hidename status");
            // The game's own reply shows that the console no longer handles hidename.
            Assert.StartsWith("Unknown command", Console.instance.m_chatBuffer.Last());
        }
    }
}

public class CommandTests
{
    [Fact]
    public void ServerStartCreatesDataAndMigratesLegacyDatabase()
    {
        using var world = new World();
        // The legacy folder sits under the BepInEx root, while current data lives under the config
        // folder returned by World.Data.
        var legacy = Path.Combine(world.Dir, "BepInEx", "HideNameData");
        Directory.CreateDirectory(legacy);
        // Writes a schema 1 database with an alias for the host's character 11, the id World gives
        // the spawned local player, so the migrated alias applies to it.
        File.WriteAllText(Path.Combine(legacy, "players.yaml"), "schemaVersion: 1\nrevision: 4\nplayers:\n  - steamId: \"" + World.HostId + "\"\n    characterId: \"11\"\n    originalName: \"Alice\"\n    displayName: \"Legacy\"\n");
        world.Tick();
        Assert.True(File.Exists(world.Data("config.yaml")) && File.Exists(world.Data("config.example.yaml")));
        Assert.Contains("Legacy", File.ReadAllText(world.Data("players.yaml")));
        // Migration copies the legacy database and leaves the original file in place.
        Assert.True(File.Exists(Path.Combine(legacy, "players.yaml")));
        Assert.Equal("Legacy", world.Session.ForObject(world.LocalId).Name);
    }

    [Fact]
    public void ChatRenameNeedsCheatsReportsSyntaxAndSavesAlias()
    {
        using var world = new World();
        world.Tick();
        // Sets the chat input and submits it, as pressing Enter would.
        void Type(string text) { Chat.instance.m_input.text = text; Chat.instance.InputText(); }
        Type("/hidename \"Alice\" \"Queen\"");
        Assert.Equal("[HideName] /hidename requires devcommands and debugmode to be enabled.", world.Last(Chat.instance));
        // Cheats turns on both devcommands and debug mode; the first attempt above ran with
        // neither and was refused.
        world.Cheats();
        Type("/hidename \"Alice\"");
        Assert.StartsWith("[HideName] Usage:", world.Last(Chat.instance));
        Type("/hidename Alice \"Queen\"");
        Assert.Equal("[HideName] All arguments must be enclosed in double quotes.", world.Last(Chat.instance));
        Type("/hidename \"Nobody\" \"Queen\"");
        Assert.Equal("[HideName] No online character has that original name.", world.Last(Chat.instance));
        // Four ticks move the unscaled clock on by 1.2 seconds (4 × 0.3) before the rename that is
        // expected to succeed.
        world.Tick(); world.Tick(); world.Tick(); world.Tick();
        Type("/hidename \"Alice\" \"Queen\" \"#66ccff\"");
        Assert.Equal("[HideName] Alias saved and synchronized.", world.Last(Chat.instance));
        var shown = world.Session.ForObject(world.LocalId);
        // The colour argument comes back upper-cased: #66ccff becomes #66CCFF.
        Assert.Equal(("Queen", "#66CCFF"), (shown.Name, shown.Color));
        Assert.Contains("displayName: \"Queen\"", File.ReadAllText(world.Data("players.yaml")));
    }

    [Fact]
    public void ConsoleRenamesWithOrWithoutSlashAndPrintsStatus()
    {
        using var world = new World();
        world.Cheats();
        world.Tick();
        Console.instance.TryRunCommand("hidename \"Alice\" \"Queen\"");
        Assert.Equal("[HideName] Alias saved and synchronized.", world.Last(Console.instance));
        // Another 1.2 seconds pass between the two successful renames.
        world.Tick(); world.Tick(); world.Tick(); world.Tick();
        Console.instance.TryRunCommand("/hidename \"Alice\" \"Ghost\"");
        Assert.Equal("[HideName] Alias saved and synchronized.", world.Last(Console.instance));
        Assert.Equal("Ghost", world.Session.ForObject(world.LocalId).Name);
        Console.instance.TryRunCommand("hidename status");
        Assert.Contains("role server; handshake authoritative", world.Last(Console.instance));
        // After two saved aliases, Queen and then Ghost, status reports database revision 2.
        Assert.Contains("database revision 2", world.Last(Console.instance));
    }

    [Fact]
    public void TabCompletesCommandWordThenOnlineNameAndLeavesOtherLinesToTheGame()
    {
        using var world = new World();
        // Presses Tab against the given console text and returns the text afterwards; the finally
        // block clears the pressed key so later input isn't read as Tab.
        string Tab(string text)
        {
            Console.instance.m_input.text = text;
            Console.instance.m_input.isFocused = true;
            ZInput.s_pressed = UnityEngine.KeyCode.Tab;
            try { Console.instance.UpdateInput(); } finally { ZInput.s_pressed = UnityEngine.KeyCode.None; }
            return Console.instance.m_input.text;
        }
        Assert.Equal("/hidename ", Tab("/hid"));
        // The original name is matched without regard to case, quoted and followed by a space,
        // whether or not the user typed the opening quote.
        Assert.Equal("/hidename \"Alice\" ", Tab("/hidename \"al"));
        Assert.Equal("hidename \"Alice\" ", Tab("hidename AL"));
        // The second argument is the new alias, so it is left as typed.
        Assert.Equal("hidename \"Alice\" \"Q", Tab("hidename \"Alice\" \"Q"));
        // Lines that are not hidename go to the game's own completion: dev completes to
        // devcommands, and a quoted argument to say is left unchanged.
        Assert.Equal("devcommands", Tab("dev"));
        Assert.Equal("say \"al", Tab("say \"al"));
    }
}
