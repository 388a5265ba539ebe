/*
 * Hooks the game's chat, console, peer-info, HUD, player-list and equipment methods into the mod's
 * session and presentation classes. Verify runs before any patching and throws
 * MissingMethodException or MissingFieldException when a target lookup fails, which lets the
 * plugin abort. Chat and console text goes through CommandParser first: commands are handed to the
 * session and the game's own handling is skipped. HUD and player-list postfixes reapply aliases
 * after the game redraws.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using HarmonyLib;
using HideName.Authorization;
using HideName.Commands;
using HideName.Presentation;

namespace HideName.Patches;

internal static class GamePatches
{
    /// <summary>
    /// Methods are matched by exact parameter types, so a changed signature fails here even when a
    /// method of the same name still exists.
    /// </summary>
    public static void Verify()
    {
        Require(typeof(Chat), nameof(Chat.InputText), Type.EmptyTypes);
        Require(typeof(Terminal), nameof(Terminal.TryRunCommand), new[] { typeof(string), typeof(bool), typeof(bool) });
        Require(typeof(Terminal), nameof(Terminal.InitTerminal), Type.EmptyTypes);
        Require(typeof(Terminal), nameof(Terminal.UpdateInput), Type.EmptyTypes);
        Require(typeof(Terminal), "tabCycle", new[] { typeof(string), typeof(List<string>), typeof(bool) });
        if (AccessTools.Field(typeof(Terminal), "commands") == null || AccessTools.Field(typeof(Terminal), "m_commandList") == null) throw new MissingFieldException("Terminal command registration fields");
        Require(typeof(Chat), nameof(Chat.SendText), new[] { typeof(Talker.Type), typeof(string) });
        Require(typeof(Chat), nameof(Chat.OnNewChatMessage), new[]{typeof(GameObject),typeof(long),typeof(Vector3),typeof(Talker.Type),typeof(UserInfo),typeof(string)});
        Require(typeof(ZNet), "RPC_PeerInfo", new[]{typeof(ZRpc),typeof(ZPackage)});
        Require(typeof(ZNet), "IsAdmin", new[] { typeof(string) });
        Require(typeof(EnemyHud), nameof(EnemyHud.ShowHud), new[] { typeof(Character), typeof(bool) });
        Require(typeof(ConnectPanel), "Update", Type.EmptyTypes);
        if (AccessTools.Field(typeof(ConnectPanel), "m_root") == null || AccessTools.Field(typeof(ConnectPanel), "m_playerListElements") == null) throw new MissingFieldException("ConnectPanel player-list fields");
        Require(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds), new[] { typeof(Player), typeof(Sadle), typeof(float) });
        Require(typeof(Terminal), nameof(Terminal.AddString), new[] { typeof(Splatform.PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool) });
        if (AccessTools.Field(typeof(EnemyHud), "m_huds") == null || AccessTools.Field(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_name") == null) throw new MissingFieldException("EnemyHud label");
    }

    private static void Require(Type type, string name, Type[] parameters)
    {
        if (AccessTools.Method(type, name, parameters) == null) throw new MissingMethodException(type.Name, name);
    }
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.TryRunCommand), new[] { typeof(string), typeof(bool), typeof(bool) })]
internal static class ConsoleInputPatch
{
    // Runs ahead of other prefixes and always returns true, so the original executes with either
    // the normalized command or the unchanged input when FromConsole returns null.
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Terminal __instance, ref string __0)
    {
        // Chat also derives from Terminal, so only the console instance is rewritten.
        if (!(__instance is Console)) return true;
        var normalized = CommandParser.FromConsole(__0);
        if (normalized == null) return true;
        // Valheim executes the text after its hard-coded slash separator.
        __0 = normalized.Substring(1);
        return true;
    }
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
internal static class ConsoleRegistrationPatch { private static void Postfix() => ConsoleRegistration.Register(); }

[HarmonyPatch(typeof(Terminal), "tabCycle", new[] { typeof(string), typeof(List<string>), typeof(bool) })]
internal static class NameCompletionPatch
{
    // A true result from Tab means the completion was handled, so false is returned and the game's
    // own cycling is skipped.
    private static bool Prefix(Terminal __instance, bool __2) => !ConsoleRegistration.Tab(__instance, __2);
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.UpdateInput))]
internal static class SlashCompletionPatch
{
    private static bool Prefix(Terminal __instance)
    {
        if (!(__instance is Console) || __instance.m_input == null || !__instance.m_input.isFocused) return true;
        var text = __instance.m_input.text.TrimStart();
        if (!text.StartsWith("/", StringComparison.Ordinal) || !ZInput.GetKeyDown(KeyCode.Tab)) return true;
        // True when no space or tab follows the command, e.g. /hid completes the command word
        // while /hidename "Bo completes an argument.
        var first = text.IndexOfAny(new[] { ' ', '\t' }) < 0;
        return !ConsoleRegistration.Tab(__instance, first);
    }
}

[HarmonyPatch(typeof(Chat), nameof(Chat.InputText))]
internal static class ChatInputPatch
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Chat __instance)
    {
        var text = ((Terminal)__instance).m_input?.text;
        // Returning false means the typed command is never processed as chat, even when no session
        // exists to receive it.
        if (!CommandParser.IsCommand(text)) return true;
        Plugin.Instance?.Session?.Command(text);
        return false;
    }
}

[HarmonyPatch(typeof(Chat), nameof(Chat.SendText))]
internal static class ChatSendPatch
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Talker.Type __0, string __1)
    {
        if (CommandParser.IsCommand(__1)) { Plugin.Instance?.Session?.Command(__1); return false; }
        // With no plugin or session the lifted bool is null, !null stays null and ?? yields true,
        // so the game sends the text; otherwise SendChat returning true suppresses it.
        return !Plugin.Instance?.Session?.SendChat(__0, __1) ?? true;
    }
}

[HarmonyPatch(typeof(Chat), nameof(Chat.OnNewChatMessage))]
internal static class ChatIncomingPatch
{
    /// <summary>
    /// Returning false drops the incoming message before the game shows it.
    /// </summary>
    private static bool Prefix(GameObject __0, Talker.Type __3, UserInfo __4) => ChatPresentation.Allow(__0, __4, __3);
}

[HarmonyPatch(typeof(UserInfo), nameof(UserInfo.GetDisplayName))]
internal static class BubbleNamePatch
{
    private static bool Prefix(UserInfo __instance, ref string __result)
    {
        // Marked users report their Name field directly, bypassing the game's display-name logic.
        if (!ChatPresentation.IsMarked(__instance)) return true;
        __result = __instance.Name;
        return false;
    }
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), new[] { typeof(Splatform.PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool) })]
internal static class ChatLabelPatch
{
    // Format returns true once it has written its own line, which skips the game's formatting of
    // the same message.
    private static bool Prefix(Terminal __instance, Splatform.PlatformUserID __0, string __1, Talker.Type __2, bool __3)
        => !ChatPresentation.Format(__instance, __0, __1, __2, __3);
}

/// <summary>
/// Runs after the game has processed a peer's info, so the session registers that connection.
/// </summary>
[HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
internal static class PeerPatch { private static void Postfix(ZRpc __0) => Plugin.Instance?.Session?.Register(__0); }
/// <summary>
/// Both HUD creation and the per-frame HUD update refresh the labels, so new HUDs and rewritten
/// labels get the alias again.
/// </summary>
[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.ShowHud))]
internal static class HudCreatePatch { private static void Postfix() => HudPresentation.Refresh(); }
[HarmonyPatch(typeof(ConnectPanel), "Update")]
internal static class PlayerListPatch { private static void Postfix(ConnectPanel __instance) => PlayerListPresentation.Refresh(__instance); }
[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
internal static class HudUpdatePatch { private static void Postfix() => HudPresentation.Refresh(); }

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
internal static class EquipmentChangePatch
{
    private static void Postfix(Humanoid __instance)
    {
        if (__instance is Player) Plugin.Instance?.Session?.EquipmentChanged();
    }
}
