// Stand-in for the game's text screens (console, chat), the HUD labels and the connect panel's player
// list. What the game would display is printed to the standard output, tagged by where it shows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public sealed class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context) { FullLine = line; Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries); Context = context; }
        public string FullLine { get; }
        public string[] Args { get; }
        public Terminal Context { get; }
    }

    public sealed class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false) { Command = command; Description = description; Action = action; IsCheat = isCheat; }
        public string Command { get; }
        public string Description { get; }
        public ConsoleEvent Action { get; }
        public bool IsCheat { get; }
    }

    private static readonly Dictionary<string, ConsoleCommand> commands = new()
    {
        ["devcommands"] = new("devcommands", "toggles cheats", args => { Console.instance.m_cheat = !Console.instance.m_cheat; args.Context.AddString("Dev commands: " + Console.instance.m_cheat); }),
        ["debugmode"] = new("debugmode", "toggles debug mode", args => { Player.m_debugMode = !Player.m_debugMode; args.Context.AddString("Debugmode " + Player.m_debugMode); }, true),
    };
    private List<string> m_commandList = new();
    public TMP_InputField m_input;
    public readonly List<string> m_chatBuffer = new();
    protected virtual string Screen => "console";

    protected virtual void Awake()
    {
        m_input = gameObject.AddComponent<TMP_InputField>();
        InitTerminal();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal() => m_commandList = commands.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();

    /// <summary>Runs the command named by the first word of the line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var words = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out var command)) { if (!silentFail) AddString("Unknown command " + words[0]); return; }
        if (command.IsCheat && !skipAllowedCheck && !Console.instance.IsCheatsEnabled()) { AddString("'" + command.Command + "' is not allowed; enable devcommands"); return; }
        command.Action(new ConsoleEventArgs(text.Trim(), this));
    }

    /// <summary>Each frame: Tab completes the last word of the input, a command word first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInput()
    {
        if (!m_input.isFocused || !ZInput.GetKeyDown(KeyCode.Tab)) return;
        var first = m_input.text.IndexOf(' ') < 0;
        tabCycle(m_input.text[(m_input.text.LastIndexOf(' ') + 1)..], first ? m_commandList : new List<string>(), first);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void tabCycle(string word, List<string> options, bool usePrefix)
    {
        var match = options.FirstOrDefault(o => o.StartsWith(word, StringComparison.OrdinalIgnoreCase));
        if (match != null) m_input.text = m_input.text[..^word.Length] + match;
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine("[" + Screen + "] " + text);
    }

    /// <summary>A chat line under the sender's name from the player list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(PlatformUserID user, string text, Talker.Type type, bool timestamp)
    {
        var name = ZNet.instance?.GetPlayerList().FirstOrDefault(p => p.m_userInfo.m_id == user).m_name ?? user.ToString();
        AddString(name + ": " + (type == Talker.Type.Shout ? text.ToUpper() : text));
    }
}

public sealed class Console : Terminal
{
    public static Console instance;
    public bool m_cheat;
    protected override void Awake() { instance = this; base.Awake(); }
    public bool IsCheatsEnabled() => m_cheat;
}

public sealed class Chat : Terminal
{
    public static Chat instance;
    protected override string Screen => "chat";
    protected override void Awake() { instance = this; base.Awake(); }

    /// <summary>Enter in the chat box: "/s " shouts, "/w " whispers, another slash runs a command, else normal chat.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InputText()
    {
        var text = m_input.text;
        if (text.StartsWith("/s ", StringComparison.OrdinalIgnoreCase)) SendText(Talker.Type.Shout, text[3..]);
        else if (text.StartsWith("/w ", StringComparison.OrdinalIgnoreCase)) SendText(Talker.Type.Whisper, text[3..]);
        else if (text.StartsWith('/')) TryRunCommand(text[1..]);
        else SendText(Talker.Type.Normal, text);
    }

    /// <summary>The game's own send shows the line as the local user's; it reaches others only through the game's routing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(Talker.Type type, string text) => OnNewChatMessage(Player.m_localPlayer?.gameObject, ZNet.GetUID(), Player.m_localPlayer?.transform.position ?? default, type, UserInfo.GetLocalUser(), text);

    /// <summary>Shows the speech bubble and the chat line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, UserInfo user, string text)
    {
        if (type != Talker.Type.Ping) System.Console.WriteLine("[bubble] " + user.GetDisplayName() + ": " + text);
        AddString(user.UserId, text, type, false);
    }
}

public sealed class EnemyHud : MonoBehaviour
{
    private sealed class HudData { public Character m_character; public TMP_Text m_name; }
    public static EnemyHud instance;
    private readonly Dictionary<Character, HudData> m_huds = new();
    private void Awake() => instance = this;

    /// <summary>Shows a label over every other player; labels of players that left are dropped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        foreach (var gone in m_huds.Keys.Where(c => !Player.s_players.Contains(c)).ToArray()) m_huds.Remove(gone);
        // Every other player gets a label at any distance and no other creature gets one, while
        // the game's enemy HUD also labels creatures and limits labels by range.
        foreach (var other in Player.s_players.Where(p => p != player)) ShowHud(other, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c)) return;
        var label = new GameObject("name").AddComponent<TMP_Text>();
        label.text = c.m_name;
        m_huds.Add(c, new HudData { m_character = c, m_name = label });
    }

    public IEnumerable<TMP_Text> Labels() => m_huds.Values.Select(h => h.m_name);
}

public sealed class ConnectPanel : MonoBehaviour
{
    public static ConnectPanel instance;
    private Transform m_root;
    private readonly List<GameObject> m_playerListElements = new();
    private void Awake() { instance = this; m_root = new GameObject("root").transform; }

    /// <summary>While shown, keeps one row per player, its "name" label holding the player's name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!m_root.gameObject.activeInHierarchy || ZNet.instance == null) return;
        var players = ZNet.instance.GetPlayerList();
        while (m_playerListElements.Count > players.Count) m_playerListElements.RemoveAt(m_playerListElements.Count - 1);
        while (m_playerListElements.Count < players.Count)
        {
            var row = new GameObject("player");
            row.transform.SetParent(m_root);
            var name = new GameObject("name");
            name.transform.SetParent(row.transform);
            name.AddComponent<TMP_Text>();
            m_playerListElements.Add(row);
        }
        for (int i = 0; i < players.Count; i++) m_playerListElements[i].transform.Find("name").GetComponent<TMP_Text>().text = players[i].m_name;
    }

    public IEnumerable<TMP_Text> Labels() => m_playerListElements.Select(r => r.transform.Find("name").GetComponent<TMP_Text>());
}
