/*
 * Keeps a list of extra equipment providers and merges the prefab names they report into a
 * caller's set. Register skips duplicates. Append loops over a snapshot of the list, so a provider
 * that throws or reports too many names adds nothing.
 */
using System;
using System.Collections.Generic;
using HideName.Domain;
namespace HideName.Equipment;
/// <summary>
/// Reports prefabs worn in slots the game's own equipment does not hold.
/// </summary>
public interface IServerEquipmentProvider { IEnumerable<string> GetEquippedPrefabs(ZDO zdo); }
public static class EquipmentIntegration
{
    static readonly List<IServerEquipmentProvider> providers = new();
    public static void Register(IServerEquipmentProvider provider)
    {
        if (provider == null) throw new ArgumentNullException(nameof(provider));
        if (!providers.Contains(provider)) providers.Add(provider);
    }
    public static void Unregister(IServerEquipmentProvider provider) => providers.Remove(provider);
    internal static void Clear() => providers.Clear();
    /// <summary>
    /// Each provider fills its own set first, so a failure partway through discards all of its
    /// names. Once 256 distinct names are held, any further entry throws.
    /// </summary>
    internal static void Append(ZDO zdo, HashSet<string> items, Action<string> warning)
    {
        foreach (IServerEquipmentProvider provider in providers.ToArray())
        {
            try
            {
                HashSet<string> local = new(StringComparer.Ordinal);
                foreach (string raw in provider.GetEquippedPrefabs(zdo))
                {
                    if (local.Count >= 256) throw new FormatException("Equipment provider exceeds the limit.");
                    local.Add(TextPolicy.Prefab(raw));
                }
                items.UnionWith(local);
            }
            catch { warning("Additional-slot provider failed; its results were ignored."); }
        }
    }
}
