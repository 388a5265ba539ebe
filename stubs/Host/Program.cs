// Stand-in host: plays the plug-in loader and the game around HideName on this machine. It loads the
// plug-in, ticks it each frame, runs a listen server or a client over TCP, and turns typed lines into
// what a player would do. Everything the game would show is printed.
//   --server --port P --name N --id STEAMID [--dir D]       (admins: D/adminlist.txt, one id a line)
//   --connect 127.0.0.1:P --name N --id STEAMID [--dir D]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using Splatform;
using UnityEngine;

var options = new Dictionary<string, string>();
for (int i = 0; i < args.Length; i++) options[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";
bool server = options.ContainsKey("--server");
if (!options.TryGetValue("--name", out var name) || !options.TryGetValue("--id", out var id) || (server ? !options.ContainsKey("--port") : !options.ContainsKey("--connect")))
{
    System.Console.Error.WriteLine("usage: --server --port P --name N --id STEAMID [--dir D] | --connect HOST:P --name N --id STEAMID [--dir D]");
    return 2;
}
string dir = Path.GetFullPath(options.GetValueOrDefault("--dir") is { Length: > 0 } d ? d : ".");
Paths.BepInExRootPath = Path.Combine(dir, "BepInEx");
Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
string adminFile = Path.Combine(dir, "adminlist.txt");
var admins = File.Exists(adminFile) ? File.ReadAllLines(adminFile).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")) : Enumerable.Empty<string>();

var clock = Stopwatch.StartNew();
PlatformManager.DistributionPlatform = new DistributionPlatform();
UserInfo.s_localUser = new UserInfo { Name = name, UserId = new PlatformUserID("Steam", id) };
ZDOMan.instance = new ZDOMan();
new Game(name);
var items = new ObjectDB();
foreach (var item in new[] { "Helmet1", "Helmet2", "Helmet3", "HelmetTrollLeather", "CapeDeerHide", "SwordIron", "ShieldWood" }) items.m_items.Add(new GameObject(item));
new ZNetScene();
var net = new ZNet(server, id, admins);

// The loader adds the plug-in before the game builds its screens.
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<HideName.Plugin>();
var gui = new GameObject("GUI");
gui.AddComponent<Console>();
gui.AddComponent<Chat>();
gui.AddComponent<EnemyHud>();
gui.AddComponent<ConnectPanel>();
var local = Game.instance.SpawnPlayer(default, Math.Abs((long)(id + "/" + name).GetStableHashCode()) + 1);
if (server) net.StartServer(int.Parse(options["--port"]));
else { var target = options["--connect"].Split(':'); net.Connect(target[0], int.Parse(target[1])); }

int[] slots = { ZDOVars.s_helmetItem, ZDOVars.s_chestItem, ZDOVars.s_legItem, ZDOVars.s_shoulderItem, ZDOVars.s_utilityItem, ZDOVars.s_rightItem, ZDOVars.s_leftItem, ZDOVars.s_trinketItem };
var lines = new BlockingCollection<string>();
new Thread(() => { while (System.Console.ReadLine() is string line) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
System.Console.WriteLine($"[host] {(server ? "server" : "client")} {name} ready");
while (!lines.IsCompleted)
{
    // Unity advances Time.unscaledTime itself and does not let code set it; here the host writes
    // the stopwatch's seconds before each pass.
    Time.unscaledTime = (float)clock.Elapsed.TotalSeconds;
    net.Update();
    ZNetScene.instance.Update();
    // Unity calls Update on every component once per frame, but here the host sends it, and a pass
    // runs only after each input line or after a 50 ms wait for one.
    loader.SendMessage("Update");
    gui.SendMessage("Update");
    EnemyHud.instance.UpdateHuds(Player.m_localPlayer, null, 0.05f);
    if (!lines.TryTake(out var line, 50)) continue;
    var command = line.Split(' ', 2);
    var rest = command.Length > 1 ? command[1].Trim() : "";
    var zdo = local.GetComponent<ZNetView>().GetZDO();
    switch (command[0])
    {
        case "quit": lines.CompleteAdding(); break;
        case "devcommands": case "debugmode": Console.instance.TryRunCommand(command[0]); break;
        case "console": Console.instance.TryRunCommand(rest); break;
        case "tab":
            Console.instance.m_input.text = rest;
            Console.instance.m_input.isFocused = true;
            ZInput.s_pressed = KeyCode.Tab;
            Console.instance.UpdateInput();
            ZInput.s_pressed = KeyCode.None;
            System.Console.WriteLine("[console input] " + Console.instance.m_input.text);
            break;
        case "equip" or "unequip":
            if (items.GetItemPrefab(rest) == null) { System.Console.WriteLine("[host] no item " + rest); break; }
            int hash = command[0] == "equip" ? rest.GetStableHashCode() : 0;
            int slot = slots.FirstOrDefault(s => zdo.GetInt(s) == (command[0] == "equip" ? 0 : rest.GetStableHashCode()));
            if (slot != 0) zdo.Set(slot, hash);
            local.SetupVisEquipment(false);
            break;
        case "hud":
            foreach (var label in EnemyHud.instance.Labels()) System.Console.WriteLine("[hud] " + label.text + " #" + ColorUtility.ToHtmlStringRGB(label.color));
            break;
        case "players":
            ConnectPanel.instance.SendMessage("Update");
            foreach (var label in ConnectPanel.instance.Labels()) System.Console.WriteLine("[players] " + label.text + " #" + ColorUtility.ToHtmlStringRGB(label.color));
            break;
        default:
            Chat.instance.m_input.text = line;
            Chat.instance.InputText();
            break;
    }
}
// Unity calls OnDestroy when an object is destroyed; here the host sends it by hand before closing
// the connections.
loader.SendMessage("OnDestroy");
foreach (var peer in net.GetPeers().ToArray()) net.Disconnect(peer);
return 0;
