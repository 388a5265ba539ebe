/*
 * Adds the hidename command to the game console and completes it with Tab. The command hands its
 * line to the session with the console as the place for feedback; "hidename status" prints the
 * session status instead. Tab completes the command word, then the quoted name of an online
 * character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace HideName.Commands;

internal static class ConsoleRegistration
{
    private const string Word = "hidename";
    private static readonly FieldInfo Commands = AccessTools.Field(typeof(Terminal), "commands");
    private static readonly FieldInfo CommandList = AccessTools.Field(typeof(Terminal), "m_commandList");

    /// <summary>
    /// Safe to call again: the command and its list entries are written only when missing.
    /// </summary>
    public static void Register()
    {
        var table = (Dictionary<string, Terminal.ConsoleCommand>)Commands.GetValue(null);
        if (!table.ContainsKey(Word)) table[Word] = new Terminal.ConsoleCommand(Word, "\"Original\" \"New\" [\"#RRGGBB\"] renames a character; status shows the session", Run);
        foreach (var terminal in Terminals())
            if (CommandList.GetValue(terminal) is List<string> list && !list.Contains(Word)) list.Add(Word);
    }

    public static void Remove()
    {
        ((Dictionary<string, Terminal.ConsoleCommand>)Commands.GetValue(null)).Remove(Word);
        foreach (var terminal in Terminals()) (CommandList.GetValue(terminal) as List<string>)?.Remove(Word);
    }

    private static IEnumerable<Terminal> Terminals() => new Terminal[] { Console.instance, Chat.instance }.Where(t => t != null);

    private static void Run(Terminal.ConsoleEventArgs args)
    {
        var session = Plugin.Instance?.Session;
        if (session == null) return;
        if (args.Args.Length == 2 && args.Args[1].Equals("status", StringComparison.OrdinalIgnoreCase)) session.Status(args.Context);
        else session.Command("/" + args.FullLine, args.Context);
    }

    /// <summary>
    /// Returns true when the line was a hidename line and was handled here, false to leave the line
    /// to the game's own completion.
    /// </summary>
    public static bool Tab(Terminal terminal, bool first)
    {
        var input = terminal?.m_input;
        if (input == null) return false;
        var text = input.text.TrimStart();
        if (first)
        {
            // Only the slash form needs this; without the slash the game completes from its list.
            if (text.Length < 2 || !text.StartsWith("/", StringComparison.Ordinal) || !("/" + Word).StartsWith(text, StringComparison.OrdinalIgnoreCase)) return false;
            input.text = "/" + Word + " ";
            return true;
        }
        if (CommandParser.FromConsole(text) == null) return false;
        // The part being typed starts after the last opening quote, or after the last space when
        // every quote is closed.
        var quotes = text.Count(c => c == '"');
        var start = quotes % 2 == 1 ? text.LastIndexOf('"') : text.LastIndexOf(' ') + 1;
        var partial = text.Substring(start).TrimStart('"');
        var names = ZNet.instance?.GetPlayerList().Select(p => p.m_name).Where(n => !string.IsNullOrEmpty(n)) ?? Enumerable.Empty<string>();
        var match = names.Where(n => n.StartsWith(partial, StringComparison.OrdinalIgnoreCase)).OrderBy(n => n, StringComparer.Ordinal).FirstOrDefault();
        if (match != null) input.text = text.Substring(0, start) + "\"" + match.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" ";
        return true;
    }
}
