/*
 * The identity rules shared by the server, the client and storage. TextPolicy checks and cleans every
 * name, colour, rule id and prefab that enters from a command, a file or the network. Resolver picks
 * what a character shows: a worn rule item first, then the stored alias, then the character's own
 * name, and it checks a rename before it is stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace HideName.Domain;

public static class TextPolicy
{
    /// <summary>
    /// Strict UTF-8 without a byte order mark: invalid text throws instead of being replaced.
    /// </summary>
    public static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    private static readonly Regex RuleIdPattern = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$");
    private static readonly Regex PrefabPattern = new("^[A-Za-z0-9_.()-]{1,128}$");
    private static readonly Regex ColorPattern = new("^#[0-9A-Fa-f]{6}$");

    /// <summary>
    /// A name is trimmed and must hold 1 to 32 characters, none of them a control character.
    /// </summary>
    public static string Name(string value)
    {
        var name = value?.Trim();
        if (string.IsNullOrEmpty(name) || name.Length > 32 || name.Any(char.IsControl)) throw new FormatException("Names need 1 to 32 characters without control characters.");
        return name;
    }

    /// <summary>
    /// Null stays null; "#rrggbb" comes back as "#RRGGBB".
    /// </summary>
    public static string Color(string value)
    {
        if (value == null) return null;
        if (!ColorPattern.IsMatch(value)) throw new FormatException("Colours use the form \"#RRGGBB\".");
        return value.ToUpperInvariant();
    }

    public static string RuleId(string value) => value != null && RuleIdPattern.IsMatch(value) ? value : throw new FormatException("Rule ids use up to 64 letters, digits, dots, dashes or underscores.");

    public static string Prefab(string value) => value != null && PrefabPattern.IsMatch(value) ? value : throw new FormatException("Invalid prefab name.");

    /// <summary>
    /// A zero-width space after each '&lt;' keeps rich text from reading a tag in the text.
    /// </summary>
    public static string Safe(string value) => (value ?? "").Replace("<", "<\u200B");

    public static string Render(string name, string color) => color == null ? Safe(name) : "<color=" + Color(color) + ">" + Safe(name) + "</color>";
}

public sealed class EquipmentRule
{
    public string Id, Name, Color;
    public int Priority;
    public HashSet<string> Items { get; } = new(StringComparer.Ordinal);
}

/// <summary>
/// A stored alias for one character of one account; Display and Color are null when none is set.
/// </summary>
public sealed class PlayerRecord
{
    public string Account, Original, Display, Color;
    public long Character;
    public string Key => Account + ":" + Character.ToString(CultureInfo.InvariantCulture);
    public PlayerRecord Copy() => (PlayerRecord)MemberwiseClone();
}

/// <summary>
/// What a character shows. Rule holds the id of the equipment rule that gave it, or null.
/// </summary>
public sealed class Appearance
{
    public string Name, Color, Rule;
    public bool Same(Appearance other) => other != null && Name == other.Name && Color == other.Color && Rule == other.Rule;
}

public static class Resolver
{
    /// <summary>
    /// Among rules with a worn item the highest priority wins, and equal priorities go to the
    /// ordinally smallest id. A rule without a colour keeps the personal colour.
    /// </summary>
    public static Appearance Resolve(string original, PlayerRecord stored, IReadOnlyList<EquipmentRule> rules, HashSet<string> active)
    {
        var rule = rules.Where(r => r.Items.Overlaps(active)).OrderByDescending(r => r.Priority).ThenBy(r => r.Id, StringComparer.Ordinal).FirstOrDefault();
        if (rule != null) return new Appearance { Name = rule.Name, Color = rule.Color ?? stored?.Color, Rule = rule.Id };
        if (stored?.Display != null) return new Appearance { Name = stored.Display, Color = stored.Color };
        return new Appearance { Name = original };
    }

    /// <summary>
    /// Only admins may rename, and the original name must name exactly one live character.
    /// </summary>
    public static PlayerRecord Change(bool admin, string original, string name, string color, IEnumerable<PlayerRecord> live)
    {
        if (!admin) throw new UnauthorizedAccessException("Only server administrators may use /hidename.");
        var matches = live.Where(r => r.Original == original).Take(2).ToList();
        if (matches.Count != 1) throw new FormatException(matches.Count == 0 ? "No online character has that original name." : "More than one online character has that original name.");
        var record = matches[0].Copy();
        record.Display = TextPolicy.Name(name);
        record.Color = TextPolicy.Color(color);
        return record;
    }
}
