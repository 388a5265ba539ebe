/*
 * Shows aliases in the connect panel's player list. Refresh runs after each panel update while the
 * panel is visible. It pairs each row's "name" label with the player-list entry at the same index
 * and swaps in the alias and colour of the appearance found by character id, keeping the label's
 * prior colour and rich-text flag in originals.
 */
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using HarmonyLib;
using HideName.Domain;

namespace HideName.Presentation;

internal static class PlayerListPresentation
{
    private static readonly FieldInfo Root = AccessTools.Field(typeof(ConnectPanel), "m_root");
    private static readonly FieldInfo Rows = AccessTools.Field(typeof(ConnectPanel), "m_playerListElements");
    private static readonly Dictionary<TMP_Text, Original> originals = new Dictionary<TMP_Text, Original>();
    private sealed class Original { public string Text; public Color Color; public bool Rich; }
    public static void Refresh(ConnectPanel panel)
    {
        if (panel == null || ZNet.instance == null) return;
        if (!(Root.GetValue(panel) is Transform root) || root == null || !root.gameObject.activeInHierarchy) return;
        if (!(Rows.GetValue(panel) is List<GameObject> rows)) return;
        var players = ZNet.instance.GetPlayerList();
        // Rows and players are matched by position, so only the first min(rows, players) rows are
        // touched, e.g. 5 rows and 3 players update rows 0 to 2.
        for (var i = 0; i < rows.Count && i < players.Count; i++)
        {
            if (rows[i] == null) continue;
            var child = rows[i].transform.Find("name");
            var text = child == null ? null : child.GetComponent<TMP_Text>();
            if (text == null) continue;
            var appearance = Plugin.Instance?.Session?.ForObject(players[i].m_characterID);
            if (appearance == null)
            {
                // When the alias goes away, only colour and rich text are put back here, not the
                // text.
                if (originals.TryGetValue(text, out var prior)) { text.color = prior.Color; text.richText = prior.Rich; originals.Remove(text); }
                continue;
            }
            if (!originals.TryGetValue(text, out var state))
            {
                state = new Original { Color = text.color, Rich = text.richText };
                originals.Add(text, state);
            }
            state.Text = text.text;
            text.richText = false;
            text.text = TextPolicy.Safe(appearance.Name);
            text.color = appearance.Color != null && ColorUtility.TryParseHtmlString(appearance.Color, out var parsed) ? parsed : state.Color;
        }
        var dead = new List<TMP_Text>();
        foreach (var pair in originals) if (pair.Key == null) dead.Add(pair.Key);
        foreach (var text in dead) originals.Remove(text);
    }
    public static void Restore()
    {
        // Restore also writes back the saved text, then forgets every label.
        foreach (var pair in originals) if (pair.Key != null) { pair.Key.text = pair.Value.Text; pair.Key.color = pair.Value.Color; pair.Key.richText = pair.Value.Rich; }
        originals.Clear();
    }
}
