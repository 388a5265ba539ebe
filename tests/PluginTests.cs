using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace HideName.Tests;

public class PluginTests
{
    [Fact]
    public void PluginLoadsPatchesAndRegistersTheCommandThenUnloads()
    {
        var target = AccessTools.Method(typeof(Terminal), nameof(Terminal.TryRunCommand));
        using (var world = new World())
        {
            Assert.NotNull(world.Session);
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(target).Owners);
            Assert.Contains("hidename", (System.Collections.Generic.List<string>)AccessTools.Field(typeof(Terminal), "m_commandList").GetValue(Console.instance));
            world.Loader.SendMessage("OnDestroy");
            Assert.Empty(Harmony.GetPatchInfo(target).Owners);
            Console.instance.TryRunCommand("hidename status");
            Assert.StartsWith("Unknown command", Console.instance.m_chatBuffer.Last());
        }
    }
}
