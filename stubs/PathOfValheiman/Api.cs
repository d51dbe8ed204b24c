// Stand-in for Path of Valheiman (treextr.pathofvalheiman): its public API in Valheiman.Api and Valheiman.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;

namespace Valheiman
{
    /// <summary>One adjustment that content gives a creature.</summary>
    public sealed class ContentRow
    {
        public string Kind;
        public float Value;
        public bool Relative;
        private static ContentRow Of(string kind, float value, bool relative = false) => new ContentRow { Kind = kind, Value = value, Relative = relative };
        public static ContentRow LevelSet(int level) => Of("level", level);
        public static ContentRow EnemyLife(float bonus, bool relative) => Of("life", bonus, relative);
        public static ContentRow EnemyDamage(float bonus, bool relative) => Of("damage", bonus, relative);
        public static ContentRow StarChanceSet(float chance) => Of("starChance", chance);
        public static ContentRow MaxStarsSet(int stars) => Of("maxStars", stars);
        public static ContentRow Stars(int stars) => Of("stars", stars);
        public static ContentRow Modifiers(int count) => Of("modifiers", count);
    }

    /// <summary>Loads the mod's patches, as the chainloader does.</summary>
    public static class PovPlugin
    {
        public const string Guid = "treextr.pathofvalheiman";
        private static HarmonyLib.Harmony harmony;
        public static void Load()
        {
            if (harmony != null) return;
            harmony = new HarmonyLib.Harmony(Guid);
            harmony.Patch(AccessTools(typeof(Character), "OnDeath"), new HarmonyLib.HarmonyMethod(typeof(CraftQuestItemAdapters.Died), "Prefix"));
            harmony.Patch(AccessTools(typeof(CharacterDrop), "GenerateDropList"), new HarmonyLib.HarmonyMethod(typeof(CraftQuestItemAdapters.DropContext), "Prefix"));
        }
        public static void Unload() { harmony?.UnpatchAll(Guid); harmony = null; }
        private static System.Reflection.MethodInfo AccessTools(Type type, string name) => HarmonyLib.AccessTools.DeclaredMethod(type, name);
    }
}

namespace Valheiman.Api
{
    public sealed class ContentDef { public string Id, Name; }

    public static class Content
    {
        private static readonly Dictionary<string, ContentDef> registered = new Dictionary<string, ContentDef>(StringComparer.Ordinal);
        /// <summary>The world's star cap.</summary>
        public static int WorldMaxStars { get; set; } = 2;
        public static bool Register(ContentDef def)
        {
            if (def == null || string.IsNullOrEmpty(def.Id) || registered.ContainsKey(def.Id)) return false;
            registered.Add(def.Id, def);
            return true;
        }
        public static void Reset() => registered.Clear();
        public static string NameOf(string id) => id != null && registered.TryGetValue(id, out ContentDef def) ? def.Name : null;

        /// <summary>Applies the rows to a creature and records them on its ZDO under "pov.content.*".</summary>
        public static bool Give(Character character, string id, ContentRow[] rows)
        {
            ZDO zdo = character == null ? null : character.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null || NameOf(id) == null || rows == null) return false;
            zdo.Set("pov.content", id);
            foreach (ContentRow row in rows) zdo.Set("pov.content." + row.Kind, row.Value);
            int maxStars = (int)zdo.GetFloat("pov.content.maxStars", WorldMaxStars);
            int stars = Math.Max(0, Math.Min(maxStars, (int)zdo.GetFloat("pov.content.stars", 0)));
            character.m_level = stars + 1;
            character.SetMaxHealth(character.m_health * (1f + zdo.GetFloat("pov.content.life", 0f)) * (1f + 0.5f * stars));
            character.m_damageMultiplier = 1f + zdo.GetFloat("pov.content.damage", 0f);
            return true;
        }

        /// <summary>Rolls extra stars by the given star chance; a chance of 0 keeps the given stars.</summary>
        public static void RollStars(Character character)
        {
            ZDO zdo = character == null ? null : character.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            float chance = zdo.GetFloat("pov.content.starChance", 0f);
            int maxStars = (int)zdo.GetFloat("pov.content.maxStars", WorldMaxStars);
            var random = new System.Random(zdo.m_uid.GetHashCode());
            while (character.m_level - 1 < maxStars && random.NextDouble() < chance) character.m_level++;
            zdo.Set("pov.level", character.m_level);
        }
    }

    public static class Progression
    {
        /// <summary>The local character's PoV level.</summary>
        public static int Level { get; set; } = 1;
    }

    public static class Creatures
    {
        public static int BiomeLevel(Heightmap.Biome biome) => BiomeLevels.Of(biome);
    }

    /// <summary>Passive trees: taken node ids live in the local player's custom data "pov.tree.&lt;tree&gt;", comma-separated.</summary>
    public static class Trees
    {
        private static string Key(string tree) => "pov.tree." + tree;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IReadOnlyCollection<string> Taken(string tree)
        {
            Player player = Player.m_localPlayer;
            return player != null && player.m_customData.TryGetValue(Key(tree), out string value)
                ? value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Save(string tree, List<string> nodes)
        {
            if (Player.m_localPlayer != null) Player.m_localPlayer.m_customData[Key(tree)] = string.Join(",", nodes);
        }

        public static bool CanGiveBack(string tree, string node) => Taken(tree).Contains(node);

        public static bool GiveBack(string tree, string node)
        {
            List<string> nodes = Taken(tree).ToList();
            if (!nodes.Remove(node)) return false;
            Save(tree, nodes);
            return true;
        }
    }

    public sealed class LootEntry
    {
        public string Type;
        public int Weight, Min, Max;
        public static LootEntry OfType(string type, int weight, int min, int max) => new LootEntry { Type = type, Weight = weight, Min = min, Max = max };
    }

    public sealed class LootTable
    {
        public string Id;
        public int Attempts;
        public float Chance;
        public bool QuantityAttempts, RarityChance;
        public readonly List<LootEntry> Entries = new List<LootEntry>();
    }

    public sealed class LootRequest
    {
        public string Id, Source, Chest;
        public Vector3? Position;
        public int Level;
        public bool PlayerBonuses, Standard, Zones;
        public float IncreasedRarity;
        public readonly List<string> Tables = new List<string>();
        internal readonly List<(string Type, int Count)> Rewards = new List<(string, int)>();
        public void Reward(string type, int count) => Rewards.Add((type, count));
    }

    public static class Loot
    {
        internal static readonly Dictionary<string, LootTable> Tables = new Dictionary<string, LootTable>(StringComparer.Ordinal);

        public static bool AddTable(LootTable table)
        {
            if (table == null || string.IsNullOrEmpty(table.Id) || table.Entries.Count == 0 || Tables.ContainsKey(table.Id)) return false;
            Tables.Add(table.Id, table);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LootDrops.Context Context(LootRequest q, out System.Random rng)
        {
            rng = new System.Random(LootDrops.SeedOfPublic(q.Id));
            Vector3 position = q.Position ?? Vector3.zero;
            return new LootDrops.Context { Source = q.Source, EventId = q.Id, Chest = q.Chest, Pos = position, Level = q.Level, Rarity = q.IncreasedRarity,
                Biome = (WorldGenerator.instance?.GetBiome(position) ?? Heightmap.Biome.Meadows).ToString() };
        }

        /// <summary>Rolls the request's tables and direct rewards into item stacks.</summary>
        public static List<ItemDrop.ItemData> Roll(LootRequest q)
        {
            LootDrops.Context ctx = Context(q, out System.Random rng);
            var rewards = new List<LootDrops.Reward>();
            if (ctx == null || LootSystem.Disabled) return new List<ItemDrop.ItemData>();
            foreach (string id in q.Tables)
            {
                if (!Tables.TryGetValue(id, out LootTable table)) continue;
                for (int attempt = 0; attempt < Math.Max(1, table.Attempts); attempt++)
                {
                    if (rng.NextDouble() >= table.Chance) continue;
                    int total = table.Entries.Sum(e => e.Weight), pick = rng.Next(Math.Max(1, total));
                    LootEntry entry = table.Entries.FirstOrDefault(e => (pick -= e.Weight) < 0) ?? table.Entries[0];
                    LootDrops.Reward reward = LootExt.OfType(entry.Type, ctx, rng);
                    if (reward == null) continue;
                    if (reward.Stack <= 0) reward.Stack = rng.Next(entry.Min, entry.Max + 1);
                    rewards.Add(reward);
                }
            }
            foreach (var (type, count) in q.Rewards)
            {
                LootDrops.Reward reward = LootExt.OfType(type, ctx, rng);
                if (reward == null) continue;
                reward.Stack = count;
                rewards.Add(reward);
            }
            return LootDrops.Materialize(ctx, rewards, rng);
        }
    }
}
