// Stand-in for Path of Valheiman's PassiveTree namespaces: biome and craft levels, identification, gems, craft quests and the loot system.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree
{
    public static class BiomeLevels
    {
        private static readonly (Heightmap.Biome Biome, int Level)[] Levels =
        {
            (Heightmap.Biome.Meadows, 1), (Heightmap.Biome.BlackForest, 12), (Heightmap.Biome.Swamp, 25), (Heightmap.Biome.Mountain, 38),
            (Heightmap.Biome.Plains, 50), (Heightmap.Biome.Mistlands, 65), (Heightmap.Biome.AshLands, 80), (Heightmap.Biome.DeepNorth, 95)
        };
        public static int Of(Heightmap.Biome biome) => Levels.Where(row => row.Biome == biome).Select(row => row.Level).DefaultIfEmpty(1).First();
        /// <summary>The highest biome whose level the given level reaches.</summary>
        public static Heightmap.Biome BiomeAt(int level) => Levels.Where(row => row.Level <= level).Select(row => row.Biome).DefaultIfEmpty(Heightmap.Biome.Meadows).Last();
    }

    public static class Identify
    {
        /// <summary>Marks a freshly made item as born unidentified-free: PoV's rolls are fixed from here on.</summary>
        public static void Birth(ItemDrop.ItemData item)
        {
            if (item != null) item.m_customData["pt.born"] = "1";
        }
    }

    /// <summary>Craft quests count kills and drop contexts of creatures.</summary>
    public static class CraftQuestItemAdapters
    {
        public static int Kills, DropContexts;

        public static class Died
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Prefix(Character __instance) { if (__instance != null) Kills++; }
        }

        public static class DropContext
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Prefix(CharacterDrop __instance) { if (__instance != null) DropContexts++; }
        }
    }
}

namespace PassiveTree.Gems
{
    public static class GemItems
    {
        public static int RankForLevel(int level) => Math.Max(1, Math.Min(20, 1 + level / 15));
    }
}

namespace PassiveTree.Loot
{
    public static class CraftLevel
    {
        /// <summary>The level at which PoV lets an item be crafted: the level of the biome its recipe needs.</summary>
        public static int OfPrefab(string name)
        {
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(name);
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            return drop == null ? 1 : BiomeLevels.Of(drop.m_itemData.m_shared.m_biome);
        }
    }

    public static class LootSystem
    {
        public enum Group { Gear, Consumables, Currency, Uniques }
        public sealed class Gate { public Group Group; public bool Open; }
        public static bool Disabled;
        /// <summary>Groups an admin closed, per loot source ("chest", "creature"...).</summary>
        public static readonly HashSet<(Group, string)> Closed = new HashSet<(Group, string)>();
        public static bool Allows(Group group, string source) => !Disabled && !Closed.Contains((group, source ?? ""));
        private static Gate GateOf(Group group) => new Gate { Group = group, Open = !Disabled && !Closed.Any(c => c.Item1 == group) };
    }

    public static class LootCatalog
    {
        public sealed class EntryDef { public string Id; public int MinLevel, StackMin = 1, StackMax = 1; public float Weight = 1f; }
        public sealed class CurrencyDef
        {
            public string Id, Family = "", WorldKey = "";
            public int MinLevel, FromLevel, Tier, StackMin = 1, StackMax = 1;
            public float Weight = 1f;
            public string[] Kinds = Array.Empty<string>(), Sources = Array.Empty<string>();
            public bool Corrupted;
        }
        public sealed class RarityRow { public int Level; public float Common, Magic, Rare; }

        public static readonly List<CurrencyDef> Currency = new List<CurrencyDef>();
        public static readonly List<EntryDef> Uniques = new List<EntryDef>();
        public static readonly Dictionary<string, Func<ItemDrop.ItemData>> CurrencyMakers = new Dictionary<string, Func<ItemDrop.ItemData>>(StringComparer.Ordinal);
        public static readonly List<RarityRow> RarityByLevel = new List<RarityRow>();

        /// <summary>Builds the catalog from ObjectDB's items once: PT_ runes and orbs are currency, PT_Unique items are uniques.</summary>
        public static void Ensure()
        {
            if (Currency.Count > 0 || ObjectDB.instance == null) return;
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                string id = prefab.name;
                ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                if (id.StartsWith("PT_Unique", StringComparison.Ordinal)) Uniques.Add(new EntryDef { Id = id, MinLevel = BiomeLevels.Of(shared.m_biome), Weight = 1f });
                else if (id.StartsWith("PT_", StringComparison.Ordinal) && !id.StartsWith("PT_Gem", StringComparison.Ordinal))
                    Currency.Add(new CurrencyDef { Id = id, Family = id.Contains("Rune") ? "rune" : "orb", MinLevel = BiomeLevels.Of(shared.m_biome), FromLevel = 1, Tier = 1,
                        StackMin = 1, StackMax = id.Contains("Great") ? 1 : 2, Weight = 1f, Kinds = new[] { id.Contains("Rune") ? "runes" : "currency" }, Sources = new[] { "chest", "creature" } });
            }
            for (int level = 0; level <= 100; level += 25) RarityByLevel.Add(new RarityRow { Level = level, Common = 1f - level / 200f, Magic = 0.3f + level / 400f, Rare = level / 500f });
        }
    }

    public static class LootDrops
    {
        public sealed class Context { public string Source, EventId, Chest, Biome; public Vector3 Pos; public int Level; public float Rarity; }
        public sealed class Reward { public GameObject Prefab; public bool Gear; public int Stack; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject Prefab(string id) => ObjectDB.instance?.GetItemPrefab(id);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CurrencyHere(Context ctx, LootCatalog.CurrencyDef c)
            => c.MinLevel <= Math.Max(ctx.Level, 1) && (c.WorldKey.Length == 0 || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(c.WorldKey))
               && CurrencyOpen(ctx, new LootSystem.Gate { Group = LootSystem.Group.Currency, Open = LootSystem.Allows(LootSystem.Group.Currency, ctx.Source) }, c);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Reward GearFor(Context ctx, Func<GameObject, bool> filter, System.Random rng)
            => GearReward(ctx, GearCandidates(null, true).Where(prefab => filter == null || filter(prefab)).ToList(), rng);

        /// <summary>Whether a reward belongs to a loot kind: weapons, armour, runes, currency, gems or coins.</summary>
        public static bool Kept(string kind, Reward reward)
        {
            ItemDrop drop = reward?.Prefab == null ? null : reward.Prefab.GetComponent<ItemDrop>();
            if (drop == null) return false;
            var type = drop.m_itemData.m_shared.m_itemType;
            string id = reward.Prefab.name;
            return kind switch
            {
                "weapons" => reward.Gear && Weapon(type),
                "armour" => reward.Gear && Armour(type),
                "runes" => LootCatalog.Currency.Any(c => c.Id == id && c.Kinds.Contains("runes")),
                "currency" => LootCatalog.Currency.Any(c => c.Id == id && c.Kinds.Contains("currency")),
                "gems" => id.StartsWith("PT_Gem", StringComparison.Ordinal),
                "coins" => id == "Coins",
                _ => false
            };
        }

        public static List<ItemDrop.ItemData> Materialize(Context ctx, List<Reward> rewards, System.Random rng)
        {
            var items = new List<ItemDrop.ItemData>();
            foreach (Reward reward in rewards)
            {
                ItemDrop drop = reward?.Prefab == null ? null : reward.Prefab.GetComponent<ItemDrop>();
                if (drop == null) continue;
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = reward.Prefab;
                item.m_stack = Math.Max(1, Math.Min(reward.Stack <= 0 ? 1 : reward.Stack, item.m_shared.m_maxStackSize));
                if (reward.Gear && rng.NextDouble() < 0.25 + ctx.Rarity) item.m_customData["pt.rarity"] = rng.NextDouble() < 0.2 + ctx.Rarity / 2 ? "rare" : "magic";
                items.Add(item);
            }
            return items;
        }

        internal static int SeedOfPublic(string id) => SeedOf(id);
        internal static bool Weapon(ItemDrop.ItemData.ItemType type) => type is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Bow;
        internal static bool Armour(ItemDrop.ItemData.ItemType type) => type is ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shield;

        private static List<LootCatalog.EntryDef> UniquePool(Context ctx) { LootCatalog.Ensure(); return LootCatalog.Uniques.ToList(); }

        private static Reward UniqueOf(List<LootCatalog.EntryDef> pool, System.Random rng)
        {
            if (pool == null || pool.Count == 0) return null;
            double pick = rng.NextDouble() * pool.Sum(e => e.Weight);
            LootCatalog.EntryDef entry = pool.FirstOrDefault(e => (pick -= e.Weight) < 0) ?? pool[pool.Count - 1];
            return new Reward { Prefab = Prefab(entry.Id), Gear = true, Stack = 1 };
        }

        /// <summary>Marks items as exempt from PoV's later drop filters; returns how many were marked.</summary>
        private static int Unfiltered(List<ItemDrop.ItemData> items)
        {
            foreach (ItemDrop.ItemData item in items) item.m_customData["pt.unfiltered"] = "1";
            return items.Count;
        }

        private static int SeedOf(string id) => (id ?? "").GetStableHashCode();

        private static List<GameObject> GearCandidates(Player player, bool all)
            => ObjectDB.instance == null ? new List<GameObject>() : ObjectDB.instance.m_items.Where(prefab =>
            {
                var type = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType;
                return (Weapon(type) || Armour(type)) && (all || player == null) && !prefab.name.StartsWith("PT_", StringComparison.Ordinal);
            }).ToList();

        private static Reward GearReward(Context ctx, List<GameObject> candidates, System.Random rng)
            => candidates == null || candidates.Count == 0 ? null : new Reward { Prefab = candidates[rng.Next(candidates.Count)], Gear = true, Stack = 1 };

        private static bool CurrencyOpen(Context ctx, LootSystem.Gate gate, LootCatalog.CurrencyDef c)
            => gate != null && gate.Open && (c.Sources.Length == 0 || c.Sources.Contains(ctx.Source));
    }

    public static class LootExt
    {
        /// <summary>One reward of a loot kind for the context, or null when none is open.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LootDrops.Reward OfType(string kind, LootDrops.Context ctx, System.Random rng)
        {
            LootCatalog.Ensure();
            if (kind == "weapons" || kind == "armour") return LootDrops.GearFor(ctx, prefab => LootDrops.Kept(kind, new LootDrops.Reward { Prefab = prefab, Gear = true }), rng);
            if (kind == "coins") return LootDrops.Prefab("Coins") is GameObject coins ? new LootDrops.Reward { Prefab = coins, Stack = rng.Next(5, 21) } : null;
            if (kind == "gems")
            {
                GameObject[] gems = ObjectDB.instance == null ? Array.Empty<GameObject>() : ObjectDB.instance.m_items.Where(p => p.name.StartsWith("PT_Gem", StringComparison.Ordinal)).ToArray();
                GameObject gem = gems.Length == 0 ? null : LootDrops.Prefab(gems[rng.Next(gems.Length)].name);
                return gem == null ? null : new LootDrops.Reward { Prefab = gem, Stack = 1 };
            }
            var open = LootCatalog.Currency.Where(c => c.Kinds.Contains(kind) && LootDrops.CurrencyHere(ctx, c)).ToList();
            while (open.Count > 0)
            {
                LootCatalog.CurrencyDef pick = open[rng.Next(open.Count)];
                GameObject prefab = LootDrops.Prefab(pick.Id);
                if (prefab != null) return new LootDrops.Reward { Prefab = prefab, Stack = rng.Next(pick.StackMin, pick.StackMax + 1) };
                open.Remove(pick);
            }
            return null;
        }
    }
}
