/*
 * Filters and formats chat for aliased players. Incoming messages survive only for marked UserInfo
 * objects, pings and non-player speakers, and Format rewrites each accepted line with the alias in
 * its colour.
 */
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using HideName.Domain;

namespace HideName.Presentation;

internal static class ChatPresentation
{
    internal static Appearance Current;
    /// <summary>
    /// Weak keys let marked UserInfo objects be collected. Add throws if the same object is marked
    /// twice, and Clear swaps in a new table rather than removing entries.
    /// </summary>
    private static ConditionalWeakTable<UserInfo, object> accepted = new ConditionalWeakTable<UserInfo, object>();
    public static void Mark(UserInfo user) => accepted.Add(user, new object());
    public static bool IsMarked(UserInfo user) => user != null && accepted.TryGetValue(user, out _);
    public static void Clear() => accepted = new ConditionalWeakTable<UserInfo, object>();

    public static bool Allow(GameObject go, UserInfo user, Talker.Type type)
    {
        if (type == Talker.Type.Ping) return true;
        var character = go == null ? null : go.GetComponent<Character>();
        return IsMarked(user) || (character != null && !character.IsPlayer());
    }

    public static bool Format(Terminal terminal, Splatform.PlatformUserID user, string text, Talker.Type type, bool timestamp)
    {
        if (!(terminal is Chat) || type == Talker.Type.Ping) return false;
        // A non-null Current is used for every message, whoever sent it.
        var appearance = Current ?? Plugin.Instance?.Session?.ForPlatform(user);
        if (appearance == null) return false; // Non-HideName peers keep Valheim formatting.
        // E.g. a shout "hi" becomes "HI" in yellow, and a whisper is lower-cased in white at alpha
        // BF, about 75%.
        var message = type == Talker.Type.Shout ? text.ToUpper() : type == Talker.Type.Whisper ? text.ToLowerInvariant() : text;
        var messageColor = type == Talker.Type.Shout ? "#FFFF00FF" : type == Talker.Type.Whisper ? "#FFFFFFBF" : "#FFFFFFFF";
        var prefix = timestamp ? "[" + DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss") + "] " : "";
        terminal.AddString(prefix + "<color=" + (appearance.Color ?? "orange") + ">" + TextPolicy.Safe(appearance.Name) + "</color>: <color=" + messageColor + ">" + message + "</color>");
        return true;
    }
}
