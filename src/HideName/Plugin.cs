/*
 * Plugin entry point that checks the game API, creates the session, applies every Harmony patch
 * and ticks the session each frame. Verify runs before patching, so a missing target disables the
 * mod before any patch lands, and a failure after patching removes the patches again.
 */
using System;
using BepInEx;
using HarmonyLib;
using HideName.Commands;
using HideName.Equipment;
using HideName.Networking;
using HideName.Patches;

namespace HideName;

[BepInPlugin(Guid, "HideName", Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "org.braterix.hidename";
    public const string Version = "0.3.0";
    internal static Plugin Instance;
    internal Session Session;
    private Harmony harmony;
    private bool failed;

    private void Awake()
    {
        Instance = this;
        try
        {
            GamePatches.Verify();
            // The session exists before PatchAll because the patches call into it.
            Session = new Session(message => Logger.LogWarning(message));
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            ConsoleRegistration.Register();
            Logger.LogInfo("HideName " + Version + " - protocol 2, Steam transport.");
        }
        catch (Exception exception)
        {
            failed = true;
            if (harmony != null) harmony.UnpatchSelf();
            Logger.LogError("HideName disabled: incompatible API (" + exception.GetType().Name + ").");
        }
    }

    private void Update()
    {
        if (failed) return;
        // Tick errors are reported through WarnOnce under a key built from the exception type
        // name.
        try { Session?.Tick(); }
        catch (Exception exception) { Session?.WarnOnce("tick-" + exception.GetType().Name, "HideName: reconciliation failed (" + exception.GetType().Name + ")."); }
    }

    private void OnDestroy()
    {
        // A failed Awake never registered the command, and the registration fields may be missing.
        if (!failed) ConsoleRegistration.Remove();
        Session?.Dispose();
        EquipmentIntegration.Clear();
        if (harmony != null) harmony.UnpatchSelf();
        Instance = null;
    }
}
