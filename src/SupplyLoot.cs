/*
 * Builds the Supplies reward pool for one biome and level, then draws a single stacked reward from
 * it. Pool merges the fixed per-biome table with rows parsed from a semicolon-separated string. It
 * keeps the entries that pass the biome, level, world key and prefab checks, and pairs each with
 * its item prefab from ObjectDB. Roll picks one pair uniformly and draws its stack size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Loot;
using UnityEngine;

namespace PovStrongboxes;

/// <summary>The Supplies prize: vanilla materials of the box's biome plus the entries of Rewards.ModSupplies.</summary>
internal static class SupplyLoot
{
    internal sealed class Entry
    {
        internal string Id, Name, WorldKey = "";
        internal Heightmap.Biome Biome;
        internal int Level, Min, Max;
    }

    /// <summary>
    /// Each biome has two or three entries, all available from level 1; DeepNorth repeats the
    /// Mountain items.
    /// </summary>
    private static readonly Entry[] BuiltIn =
    {
        Make(Heightmap.Biome.Meadows, "Wood", 1, 10, 20), Make(Heightmap.Biome.Meadows, "Flint", 1, 5, 10), Make(Heightmap.Biome.Meadows, "LeatherScraps", 1, 5, 10),
        Make(Heightmap.Biome.BlackForest, "FineWood", 1, 10, 20), Make(Heightmap.Biome.BlackForest, "CopperOre", 1, 5, 10), Make(Heightmap.Biome.BlackForest, "TinOre", 1, 5, 10),
        Make(Heightmap.Biome.Swamp, "IronScrap", 1, 5, 10), Make(Heightmap.Biome.Swamp, "Guck", 1, 3, 8),
        Make(Heightmap.Biome.Mountain, "SilverOre", 1, 5, 10), Make(Heightmap.Biome.Mountain, "WolfPelt", 1, 2, 5),
        Make(Heightmap.Biome.Plains, "BlackMetalScrap", 1, 5, 10), Make(Heightmap.Biome.Plains, "Flax", 1, 5, 15),
        Make(Heightmap.Biome.Mistlands, "Carapace", 1, 3, 8), Make(Heightmap.Biome.Mistlands, "Eitr", 1, 2, 6),
        Make(Heightmap.Biome.AshLands, "FlametalOreNew", 1, 3, 8), Make(Heightmap.Biome.AshLands, "CharredBone", 1, 3, 8),
        Make(Heightmap.Biome.DeepNorth, "SilverOre", 1, 5, 10), Make(Heightmap.Biome.DeepNorth, "WolfPelt", 1, 2, 5)
    };

    private static Entry Make(Heightmap.Biome biome, string id, int level, int min, int max, string worldKey = "")
        => new Entry { Id = id, Name = id, Biome = biome, Level = level, Min = min, Max = max, WorldKey = worldKey };

    /// <summary>An item prefab that can lie in the world: ItemDrop with item and shared data, and a ZNetView.</summary>
    internal static bool ValidDrop(GameObject prefab)
    {
        if (prefab == null || prefab.GetComponent<ZNetView>() == null) return false;
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        return drop != null && drop.m_itemData?.m_shared != null;
    }

    internal static bool AllowedPrefab(GameObject prefab)
    {
        if (!ValidDrop(prefab)) return false;
        // ValidDrop has already confirmed that ItemDrop and its shared data exist, so this chain
        // cannot be null.
        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        return RewardEligibility.Allows(prefab.name, shared.m_dlc, shared.m_questItem);
    }

    /// <summary>
    /// Built-in entries plus the "Biome@Prefab@MinLevel@WorldKey;..." additions, kept where the biome
    /// matches, the level is reached, the world key is set and the prefab is an allowed drop.
    /// </summary>
    internal static (Entry Entry, GameObject Prefab)[] Pool(Heightmap.Biome biome, int level, string additions)
    {
        var entries = new List<Entry>(BuiltIn);
        foreach (string row in (additions ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = row.Trim().Split('@');
            // A row needs two to four fields and a biome name, matched case-insensitively; any
            // other row is skipped silently. For example, "Swamp@Guck@5" adds Guck for the Swamp
            // from level 5, with no world key.
            if (parts.Length < 2 || parts.Length > 4 || !Enum.TryParse(parts[0], true, out Heightmap.Biome rowBiome)) continue;
            int minimum = 1;
            // NumberStyles.None rejects signs and spaces, so "-3" or " 5" drops the row, while a
            // missing level field keeps the minimum at 1.
            if (parts.Length > 2 && !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out minimum)) continue;
            // Rows added this way always stack 1 to 5.
            entries.Add(Make(rowBiome, parts[1], minimum, 1, 5, parts.Length > 3 ? parts[3] : ""));
        }
        // Duplicate entries are kept, so an item listed twice is twice as likely to be drawn.
        // Without an ObjectDB the prefab is null, and AllowedPrefab then drops the entry.
        return entries
            .Where(entry => entry.Biome == biome && entry.Level <= level
                && (entry.WorldKey.Length == 0 || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(entry.WorldKey)))
            .Select(entry => (Entry: entry, Prefab: ObjectDB.instance?.GetItemPrefab(entry.Id)))
            .Where(row => AllowedPrefab(row.Prefab))
            .ToArray();
    }

    /// <summary>One entry as a reward with a stack in its range; null for an empty pool.</summary>
    internal static LootDrops.Reward Roll((Entry, GameObject)[] pool, System.Random random)
    {
        if (pool == null || pool.Length == 0) return null;
        var (entry, prefab) = pool[random.Next(pool.Length)];
        // The pick is drawn before the stack, and Next's upper bound is exclusive, so the +1 makes
        // Max reachable: a 5..10 entry yields 5 to 10.
        return new LootDrops.Reward { Prefab = prefab, Stack = random.Next(entry.Min, entry.Max + 1) };
    }
}
