/*
 * Replaces the name labels on player HUDs with aliases and puts the game's label back when a
 * player no longer has one. Refresh walks the HUD dictionary on each call and looks up the
 * appearance by the player's network object id. It records each label's first text, colour and
 * rich-text flag in originals, so Restore or a later refresh can undo the change.
 */
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using Splatform;
using TMPro;
using UnityEngine;
using HarmonyLib;
using HideName.Domain;

namespace HideName.Presentation;

// Presentation only: Valheim's existing username label is replaced after
// the HUD is refreshed. No appearance state is mutated by this layer.
internal static class HudPresentation
{
    private static readonly FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
    private static readonly FieldInfo Name = AccessTools.Field(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_name");
    private static readonly Dictionary<TMP_Text, Original> originals = new Dictionary<TMP_Text, Original>();
    private sealed class Original { public string Text; public Color Color; public bool Rich; }
    public static void Refresh()
    {
        if (EnemyHud.instance == null || Huds == null || Name == null) return;
        if (!(Huds.GetValue(EnemyHud.instance) is IDictionary dictionary)) return;
        foreach (DictionaryEntry entry in dictionary)
        {
            if (!(entry.Key is Player player)) continue;
            var text = Name.GetValue(entry.Value) as TMP_Text;
            var view = player.GetComponent<ZNetView>();
            // Labels that aren't TMP_Text, and players without a valid network view, are left
            // untouched.
            if (text == null || view == null || !view.IsValid()) continue;
            var appearance = Plugin.Instance?.Session?.ForObject(view.GetZDO().m_uid);
            if (appearance == null)
            {
                if (originals.TryGetValue(text, out var prior)) { text.text = prior.Text; text.color = prior.Color; text.richText = prior.Rich; originals.Remove(text); }
                continue;
            }
            // The state is captured only on the first change, so later refreshes don't save the
            // alias as the original.
            if (!originals.TryGetValue(text, out var state))
            {
                state = new Original { Text = text.text, Color = text.color, Rich = text.richText };
                originals.Add(text, state);
            }
            // Rich text is turned off so markup inside an alias shows literally instead of styling
            // the label.
            text.richText = false;
            text.text = TextPolicy.Safe(appearance.Name);
            // An alias colour that is missing or fails to parse falls back to the label's saved
            // colour.
            text.color = appearance.Color != null && ColorUtility.TryParseHtmlString(appearance.Color, out var parsed) ? parsed : state.Color;
        }
        // Destroyed huds can remain until the panel prunes them; drop only dead references.
        var dead = new List<TMP_Text>();
        foreach (var pair in originals) if (pair.Key == null) dead.Add(pair.Key);
        foreach (var text in dead) originals.Remove(text);
    }
    public static void Restore()
    {
        foreach (var pair in originals) if (pair.Key != null) { pair.Key.text = pair.Value.Text; pair.Key.color = pair.Value.Color; pair.Key.richText = pair.Value.Rich; }
        originals.Clear();
    }
}
