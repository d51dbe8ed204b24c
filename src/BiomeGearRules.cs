using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;

namespace PovStrongboxes
{
    public static class BiomeGearRules
    {
        // Rows at or below the biome level, narrowed to the highest tier present among them.
        public static T[] InBiome<T>(IEnumerable<T> rows, Func<T, int> tier, int biome)
        {
            // Rows whose tier exceeds the biome level are dropped here; the tier delegate runs
            // again in the narrowing pass.
            T[] eligible = rows.Where(row => tier(row) <= biome).ToArray();
            // Returning early keeps Max from throwing on an empty sequence.
            if (eligible.Length == 0) return eligible;
            int nearest = eligible.Max(tier);
            return eligible.Where(row => tier(row) == nearest).ToArray();
        }

        // Draws a row not drawn before; once every row has been drawn, the rows are recycled.
        public static T DrawDistinct<T>(IReadOnlyList<T> rows, Func<T, string> id, HashSet<string> drawn, System.Random rng)
        {
            // An empty pool yields default (null for GameObject) and leaves the drawn set
            // untouched.
            if (rows.Count == 0) return default(T);
            T[] fresh = rows.Where(row => !drawn.Contains(id(row))).ToArray();
            // Only this pool's ids are forgotten, so ids drawn from other pools stay excluded.
            // Rows sharing an id count as drawn together.
            if (fresh.Length == 0)
            {
                foreach (T row in rows) drawn.Remove(id(row));
                fresh = rows.ToArray();
            }
            T pick = fresh[rng.Next(fresh.Length)];
            drawn.Add(id(pick));
            return pick;
        }
    }

    internal sealed class EncounterGear
    {
        // Supported biomes in progression order; the next entry's level bounds a biome's ceiling.
        internal static readonly Heightmap.Biome[] Biomes =
        {
            Heightmap.Biome.Meadows,
            Heightmap.Biome.BlackForest,
            Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains,
            Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands,
            Heightmap.Biome.DeepNorth
        };

        // Ceiling of the biome itself: everything strictly below the next biome's floor. There is
        // deliberately no cross-biome fallback into a harsher one.
        internal static int BiomeCeiling(Heightmap.Biome biome)
        {
            int index = Array.IndexOf(Biomes, biome);
            // A biome missing from the list gets ceiling 1.
            if (index < 0) return 1; // unknown location: early-biome gear only
            if (index + 1 >= Biomes.Length)
                return BiomeLevels.Of(biome) + 40; // terminal biome: open above
            // One below the next biome's level, so gear from the next biome is never reached.
            return BiomeLevels.Of(Biomes[index + 1]) - 1;
        }

        // Filtered rows at or below the box's biome level, narrowed to the nearest tier present.
        internal GameObject[] Pool(Func<GameObject, bool> filter)
        {
            // A null filter admits every catalog row.
            return BiomeGearRules.InBiome(catalog
                    .Where(row => filter == null || filter(row.Prefab)), row => row.Level, BiomeLevels.Of(biome))
                .Select(row => row.Prefab).ToArray();
        }

        // Nearest-tier distinct draw with stock reward generation. Null means the filtered pool is empty.
        internal LootDrops.Reward Draw(LootDrops.Context ctx, Func<GameObject, bool> filter, System.Random rng)
        {
            // The drawn set lives on this instance and is shared by every filter, so repeated
            // draws avoid repeats until the filtered pool is used up.
            GameObject prefab = BiomeGearRules.DrawDistinct(Pool(filter), row => row.name, drawn, rng);
            // A null prefab means the pool was empty; no reward is generated.
            return prefab == null ? null : GroundLootRoll.PickGear(ctx, prefab, rng);
        }

        private readonly Heightmap.Biome biome;
        private readonly (GameObject Prefab, int Level)[] catalog;
        private readonly HashSet<string> drawn = new HashSet<string>(StringComparer.Ordinal);

        internal EncounterGear(Heightmap.Biome biome, IEnumerable<GameObject> candidates)
        {
            this.biome = biome;
            // Ordinal pre-sort keeps the pool (and therefore the seeded draw) independent of the
            // candidates' enumeration order.
            catalog = (candidates ?? Enumerable.Empty<GameObject>())
                .Where(SupplyLoot.ValidDrop)
                .OrderBy(prefab => prefab.name, StringComparer.Ordinal)
                .Select(prefab => (prefab, BiomeLevels.Of(BiomeLevels.BiomeAt(CraftLevel.OfPrefab(prefab.name)))))
                .ToArray();
        }
    }
}
