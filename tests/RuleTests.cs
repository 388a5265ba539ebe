/*
 * Tests equipment rules, configuration parsing and migration, and the lower-level record, database
 * and request-throttling types. The rule tests write config.yaml into the data folder, tick the
 * World so the plug-in reads it, and change what the local player wears through its ZDO slots. The
 * record tests call TextPolicy, Resolver, PlayerDatabase and RequestWindow directly, with no
 * World. Failures are expected as specific exception types, mostly FormatException for bad input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HideName.Configuration;
using HideName.Domain;
using HideName.Equipment;
using HideName.Networking;
using HideName.Persistence;
using Xunit;

namespace HideName.Tests;

public class RuleTests
{
    /// <summary>
    /// Two rules that share priority 100: wearing Helmet1 gives Masked with a red colour, and
    /// wearing SwordIron gives Blade with no colour.
    /// </summary>
    private const string Rules = "schemaVersion: 2\nequipmentRules:\n  - id: \"b-helmets\"\n    displayName: \"Masked\"\n    equippedItems:\n      - \"Helmet1\"\n    priority: 100\n    color: \"#ff0000\"\n  - id: \"a-swords\"\n    displayName: \"Blade\"\n    equippedItems:\n      - \"SwordIron\"\n    priority: 100\n";

    /// <summary>
    /// Stores the item's stable hash in the given ZDO slot (0 when item is null, which clears the
    /// slot), refreshes the visible equipment, then ticks so the plug-in re-evaluates the rules.
    /// </summary>
    private static void Wear(World world, int slot, string item)
    {
        world.Local.GetComponent<ZNetView>().GetZDO().Set(slot, item == null ? 0 : item.GetStableHashCode());
        world.Local.SetupVisEquipment(false);
        world.Tick();
    }

    [Fact]
    public void WornRuleItemGivesRuleNameAndEditedFileIsReloaded()
    {
        using var world = new World();
        world.Cheats();
        Directory.CreateDirectory(Path.GetDirectoryName(world.Data("config.yaml")));
        File.WriteAllText(world.Data("config.yaml"), Rules);
        world.Tick();
        // Loading rules with equal priority logs a warning rather than rejecting the file.
        Assert.Contains("Rules share priority 100", world.Output.ToString());
        Wear(world, ZDOVars.s_helmetItem, "Helmet1");
        Wear(world, ZDOVars.s_rightItem, "SwordIron");
        // With both rule items worn, the a-swords rule's name is shown.
        Assert.Equal("Blade", world.Session.ForObject(world.LocalId).Name);
        Wear(world, ZDOVars.s_rightItem, null);
        var shown = world.Session.ForObject(world.LocalId);
        // Once the sword is removed, only the helmet rule matches: the colour is upper-cased and
        // the rule id is exposed.
        Assert.Equal(("Masked", "#FF0000", "b-helmets"), (shown.Name, shown.Color, shown.Rule));
        Console.instance.TryRunCommand("hidename \"Alice\" \"Queen\"");
        // The personal alias is still saved while a rule applies, and the reply says the rule wins
        // on display.
        Assert.Equal("[HideName] Personal alias saved; an equipment rule still overrides its display.", world.Last(Console.instance));

        File.WriteAllText(world.Data("config.yaml"), Rules.Replace("Masked", "Hidden one"));
        // The edited file is picked up only after ticks and real time pass, so the test polls with
        // Until instead of ticking once.
        world.Until(() => world.Session.ForObject(world.LocalId).Name == "Hidden one");
        File.WriteAllText(world.Data("config.yaml"), Rules.Replace("priority: 100", "priority: 2000000"));
        // A priority of 2000000 is rejected as out of range, and the rejection is logged with the
        // exception type.
        world.Until(() => world.Output.ToString().Contains("Configuration rejected; the last valid configuration was preserved (FormatException)."));
        // The rejected edit leaves the previous valid rules in force, so the renamed Hidden one
        // rule still shows.
        Assert.Equal("Hidden one", world.Session.ForObject(world.LocalId).Name);
        Wear(world, ZDOVars.s_helmetItem, null);
        // With no rule item worn, the personal alias Queen set earlier appears.
        Assert.Equal("Queen", world.Session.ForObject(world.LocalId).Name);
    }

    [Fact]
    public void LegacySchemaOneConfigurationIsCopiedAndUpgraded()
    {
        using var world = new World();
        var legacy = Path.Combine(world.Dir, "BepInEx", "HideNameData", "config.yaml");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy));
        // A schema 1 file uses other key names and gives the priority as a quoted string.
        File.WriteAllText(legacy, "schemaVersion: 1\nregrasEquipamento:\n  - Id: \"old\"\n    NovoNome: \"Old rule\"\n    ItemEquipado:\n      - \"Helmet2\"\n    Prioridade: \"5\"\n    Cor: \"#00ff00\"\n");
        world.Tick();
        // The upgraded file uses schema 2 keys, turns the priority into the number 5 and
        // upper-cases the colour.
        Assert.Equal("schemaVersion: 2\nequipmentRules:\n  - id: \"old\"\n    displayName: \"Old rule\"\n    equippedItems:\n      - \"Helmet2\"\n    priority: 5\n    color: \"#00FF00\"\n", File.ReadAllText(world.Data("config.yaml")));
        Assert.StartsWith("schemaVersion: 1", File.ReadAllText(legacy));
        // Helmet2 worn in the chest slot still activates the rule, so the test expects matching by
        // item name regardless of slot.
        Wear(world, ZDOVars.s_chestItem, "Helmet2");
        Assert.Equal("Old rule", world.Session.ForObject(world.LocalId).Name);
    }

    /// <summary>
    /// Each case must be refused: schema version 3, an unknown top-level key, an empty item list, a
    /// repeated item, a repeated rule id, a colour that is not #RRGGBB, an id containing a space,
    /// and tab indentation.
    /// </summary>
    [Theory]
    [InlineData("schemaVersion: 3\nequipmentRules: []\n")]
    [InlineData("schemaVersion: 2\nequipmentRules: []\nextra: \"x\"\n")]
    [InlineData("schemaVersion: 2\nequipmentRules:\n  - id: \"a\"\n    displayName: \"A\"\n    equippedItems: []\n    priority: 1\n")]
    [InlineData("schemaVersion: 2\nequipmentRules:\n  - id: \"a\"\n    displayName: \"A\"\n    equippedItems:\n      - \"X\"\n      - \"X\"\n    priority: 1\n")]
    [InlineData("schemaVersion: 2\nequipmentRules:\n  - id: \"a\"\n    displayName: \"A\"\n    equippedItems:\n      - \"X\"\n    priority: 1\n  - id: \"a\"\n    displayName: \"B\"\n    equippedItems:\n      - \"Y\"\n    priority: 2\n")]
    [InlineData("schemaVersion: 2\nequipmentRules:\n  - id: \"a\"\n    displayName: \"A\"\n    equippedItems:\n      - \"X\"\n    priority: 1\n    color: \"red\"\n")]
    [InlineData("schemaVersion: 2\nequipmentRules:\n  - id: \"a b\"\n    displayName: \"A\"\n    equippedItems:\n      - \"X\"\n    priority: 1\n")]
    [InlineData("schemaVersion: 2\nequipmentRules:\n\t- id: \"a\"\n")]
    public void InvalidConfigurationIsRefused(string yaml) => Assert.Throws<FormatException>(() => RuleConfiguration.Parse(yaml));

    /// <summary>
    /// An equipment provider whose items come from a delegate, so a test can make it throw or
    /// return bad names.
    /// </summary>
    private sealed class Provider : IServerEquipmentProvider
    {
        public Func<IEnumerable<string>> Items;
        public IEnumerable<string> GetEquippedPrefabs(ZDO zdo) => Items();
    }

    [Fact]
    public void ProviderItemsActivateRulesAndFailingProvidersAreIgnored()
    {
        using var world = new World();
        Directory.CreateDirectory(Path.GetDirectoryName(world.Data("config.yaml")));
        File.WriteAllText(world.Data("config.yaml"), Rules);
        var failing = new Provider { Items = () => throw new InvalidOperationException() };
        // One returned name contains a space.
        var invalid = new Provider { Items = () => new[] { "SwordIron", "bad name" } };
        EquipmentIntegration.Register(failing);
        EquipmentIntegration.Register(invalid);
        EquipmentIntegration.Register(new Provider { Items = () => new[] { "Helmet1" } });
        world.Tick();
        // Masked rather than Blade: the throwing provider is ignored, and so is the provider whose
        // list holds an invalid name, taking its valid SwordIron with it.
        Assert.Equal("Masked", world.Session.ForObject(world.LocalId).Name);
        Assert.Contains("Additional-slot provider failed; its results were ignored.", world.Output.ToString());
    }
}

public class RecordTests
{
    [Fact]
    public void TextPolicyChecksNamesAndColoursAndEscapesTags()
    {
        // Names are trimmed; blank input, 33 characters and an embedded newline are all refused.
        Assert.Equal("Bob", TextPolicy.Name("  Bob "));
        Assert.Throws<FormatException>(() => TextPolicy.Name(" "));
        Assert.Throws<FormatException>(() => TextPolicy.Name(new string('a', 33)));
        Assert.Throws<FormatException>(() => TextPolicy.Name("a\nb"));
        // A missing colour is allowed and stays null, while a five-digit hex colour is refused.
        Assert.Null(TextPolicy.Color(null));
        Assert.Throws<FormatException>(() => TextPolicy.Color("#12345"));
        // Tags typed into a name must not survive rendering, and the colour tag wrapping it is
        // upper-cased.
        Assert.DoesNotContain("<b>", TextPolicy.Render("<b>x", "#abcdef"), StringComparison.Ordinal);
        Assert.StartsWith("<color=#ABCDEF>", TextPolicy.Render("<b>x", "#abcdef"));
        // TextPolicy.Utf8 throws on an invalid byte instead of substituting a replacement
        // character.
        Assert.Throws<System.Text.DecoderFallbackException>(() => TextPolicy.Utf8.GetString(new byte[] { 0xFF }));
    }

    [Fact]
    public void ChangeNeedsOneMatchingLiveCharacter()
    {
        // Two characters are named Bob and one is named bob.
        var live = new[] { new PlayerRecord { Account = "76561198000000001", Character = 1, Original = "Bob" }, new PlayerRecord { Account = "76561198000000002", Character = 2, Original = "Bob" }, new PlayerRecord { Account = "76561198000000003", Character = 3, Original = "bob" } };
        // With the first argument false, the change is refused before any name is matched.
        Assert.Throws<UnauthorizedAccessException>(() => Resolver.Change(false, "bob", "X", null, live));
        // Bob matches two live characters, so the request is refused as ambiguous.
        Assert.Throws<FormatException>(() => Resolver.Change(true, "Bob", "X", null, live));
        var changed = Resolver.Change(true, "bob", "X", "#010203", live);
        // bob matches only the third character, so the match is case-sensitive; its key joins
        // account and character id as 76561198000000003:3.
        Assert.Equal(("76561198000000003:3", "X", "#010203"), (changed.Key, changed.Display, changed.Color));
        // Change returns a new record and leaves the live record's display unset.
        Assert.Null(live[2].Display);
    }

    [Fact]
    public void DatabaseRefusesCommitsAfterAnOutsideEdit()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("hidename").FullName, "players.yaml");
        var database = new PlayerDatabase(path, new AtomicFile());
        // The first load runs before the file exists.
        database.Load(false);
        var record = new PlayerRecord { Account = "76561198000000001", Character = 7, Original = "Bob", Display = "Shadow" };
        database.Commit(record);
        database.Commit(record.Copy());
        // Committing an equal copy leaves the revision at 1.
        Assert.Equal(1, database.Revision);
        var reloaded = new PlayerDatabase(path, new AtomicFile());
        reloaded.Load(true);
        Assert.Equal("Shadow", reloaded.Get(record.Key).Display);
        // An account of 123 is refused as malformed.
        Assert.Throws<FormatException>(() => database.Commit(new PlayerRecord { Account = "123", Character = 7, Original = "Bob", Display = "X" }));
        File.AppendAllText(path, "# edited\n");
        record.Display = "Other";
        // After the file is edited outside the database, commits fail with IOException, and the
        // second attempt shows the refusal lasts.
        Assert.Throws<IOException>(() => database.Commit(record));
        Assert.Throws<IOException>(() => database.Commit(record));
        // Inserts a second entry for account 76561198000000001 and character 7, which duplicates
        // the Shadow record, so loading must fail.
        File.WriteAllText(path, File.ReadAllText(path).Replace("players:\n", "players:\n  - steamId: \"76561198000000001\"\n    characterId: \"7\"\n    originalName: \"Bob\"\n    displayName: \"Twin\"\n"));
        Assert.Throws<FormatException>(() => new PlayerDatabase(path, new AtomicFile()).Load(true));
    }

    [Fact]
    public void RequestWindowThrottlesAndRemembersAnswers()
    {
        var window = new RequestWindow();
        // Begin takes a request id and a time in seconds; request 1 starts at 10.
        Assert.True(window.Begin(1, 10, out _));
        window.Complete(1, "done");
        // A new request 0.5 seconds later is throttled with a wait message.
        Assert.False(window.Begin(2, 10.5, out var wait));
        Assert.Equal("Please wait before submitting another request.", wait);
        // Repeating request 1 returns its stored answer instead of running again.
        Assert.False(window.Begin(1, 20, out var prior));
        Assert.Equal("done", prior);
        Assert.True(window.Begin(3, 20, out _));
        // Completing ids 4 to 39 (36 answers) pushes request 1 out, so asking for it again is
        // rejected as stale.
        for (int id = 4; id < 40; id++) window.Complete(id, "x");
        Assert.False(window.Begin(1, 30, out prior));
        Assert.Equal("Stale request rejected.", prior);
    }
}
