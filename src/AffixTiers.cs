/*
 * Rolls encounter affixes from level-gated tiers and distributes loot for an encounter. AffixTiers
 * keeps the tiers the level allows, and for group kinds the ones that fit the remaining room, then
 * picks one by weight and rolls a value in its range. LootModel turns a grade into a loot count,
 * then Draw pulls prizes by category through the caller's materialize callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PovStrongboxes;

/// <summary>Affix tiers, value ranges, and special awards.</summary>
public static class AffixTiers
{
    /// <summary>
    /// Minimum level for RollSpecial awards; the two chances below are percentages for Rare and
    /// Unique grades.
    /// </summary>
    public const int UniqueLevel = 19;
    public const int RareUniqueChance = 3;
    public const int UniqueUniqueChance = 12;
    /// <summary>
    /// Indexed by tier minus one: tier 1 needs level 246 with weight 2, tier 8 needs level 1 with
    /// weight 54.
    /// </summary>
    public static readonly int[] Levels = { 246, 181, 130, 97, 77, 43, 19, 1 };
    public static readonly int[] Weights = { 2, 4, 7, 11, 16, 24, 36, 54 };

    /// <summary>
    /// One row per AffixKind by numeric value, one inclusive range per tier.
    /// </summary>
    private static readonly (int Min, int Max)[][] Values =
    {
        new[] { (4,4), (4,4), (3,3), (3,3), (2,2), (2,2), (1,1), (1,1) },
        new[] { (82,95), (70,81), (60,69), (49,59), (39,48), (29,38), (20,28), (10,19) },
        new[] { (51,60), (44,50), (37,43), (30,36), (24,29), (18,23), (12,17), (6,11) },
        new[] { (4,4), (4,4), (3,3), (3,3), (2,2), (2,2), (1,1), (1,1) },
        new[] { (5,5), (5,5), (4,4), (4,4), (3,3), (3,3), (2,2), (2,2) },
        new[] { (72,80), (64,71), (56,63), (48,55), (40,47), (33,39), (26,32), (20,25) },
        new[] { (76,90), (65,75), (54,64), (44,53), (35,43), (26,34), (18,25), (10,17) },
        new[] { (5,6), (5,5), (4,4), (4,4), (3,3), (3,3), (2,2), (2,2) },
    };

    public static bool Special(AffixKind kind) => kind is AffixKind.Vanguard or AffixKind.Cache;
    public static (int Min, int Max) Range(AffixKind kind, int tier) => Values[(int)kind][tier - 1];
    private static bool Group(AffixKind kind) => kind is AffixKind.Mob or AffixKind.Ambush or AffixKind.Legion;
    internal static int MinimumGuardians(AffixKind kind) => Group(kind) ? Range(kind, Levels.Length).Min : 0;
    /// <summary>
    /// At level 100 only tiers 4 to 8 pass; group kinds also drop tiers whose minimum exceeds room.
    /// </summary>
    private static int[] Options(AffixKind kind, int level, int room) =>
        Enumerable.Range(1, Levels.Length)
            .Where(tier => level >= Levels[tier - 1] && (!Group(kind) || Range(kind, tier).Min <= room)).ToArray();
    /// <summary>Kinds that can occupy a given slot.</summary>
    internal static IEnumerable<AffixKind> Pool(Encounter encounter, int room) =>
        Enumerable.Range(0, Values.Length).Select(i => (AffixKind)i)
            .Where(kind => encounter.Affixes.All(a => a.Kind != kind) && Options(kind, encounter.Level, room).Length > 0);
    internal static Affix? Roll(Random random, AffixKind kind, int level, int room)
    {
        var options = Options(kind, level, room);
        if (options.Length == 0) return null;
        // Rules.Pick's index maps back through options, so tiers 4 to 8 are weighted 11, 16, 24,
        // 36, 54.
        int tier = options[Rules.Pick(random, options.Select(t => Weights[t - 1]).ToArray())];
        var (min, max) = Range(kind, tier);
        // Next's upper bound is exclusive, hence +1; group values are capped at room, and Options
        // already ensures the minimum fits.
        return new Affix { Kind = kind, Tier = tier, Value = random.Next(min, (Group(kind) ? Math.Min(room, max) : max) + 1) };
    }
    internal static void RollSpecial(Encounter encounter, Random random, bool extraWaveAllowed)
    {
        int chance = encounter.Grade == Grade.Unique ? UniqueUniqueChance
            : encounter.Grade == Grade.Rare ? RareUniqueChance : 0;
        // Example: a Unique encounter at level 19 or above passes when random.Next(100) is below
        // 12.
        if (encounter.Level < UniqueLevel || chance == 0 || random.Next(100) >= chance) return;
        // 60% Conquest when an extra wave is allowed, otherwise Treasurer.
        var award = random.Next(10) < 6 && extraWaveAllowed ? AffixKind.Conquest : AffixKind.Treasurer;
        // A full list loses its last affix so the award still fits.
        if (encounter.Affixes.Count == Rules.MaxAffixes) encounter.Affixes.RemoveAt(encounter.Affixes.Count - 1);
        encounter.Affixes.Add(new Affix { Kind = award, Value = 1 });
    }
}

/// <summary>Pure prize distribution and extraction contents.</summary>
public static class LootModel
{
    public static readonly int[] DefaultBase = { 10, 24, 36, 22, 7, 1 };
    public static readonly float[] Quantity = { 1f, 1.4f, 2.05f, 3.05f };
    public static readonly float[] Quality = { 1f, 1.35f, 1.9f, 2.85f };
    public static readonly int[] Unique = { 0, 0, 2, 24 };
    public static int[] CategoryWeights(BoxType type, bool treasurer)
    {
        var weights = new[] { 22, 22, 24, 1, 16, 15, 0, 18 };
        // Weights are indexed by Prize, so BoxType values must match Prize slots; Treasury boosts
        // the Coins slot, and Gems gains 1 instead of 28.
        weights[type == BoxType.Treasury ? (int)Prize.Coins : (int)type] += type == BoxType.Gems ? 1 : 28;
        if (treasurer) weights[(int)Prize.Currency] += 18;
        return weights;
    }
    public static int Count(Random random, Grade grade, IReadOnlyList<int> baseWeights, float multiplier)
    {
        // Falls back to DefaultBase when weights are missing, the wrong length, or none are
        // positive.
        if (baseWeights == null || baseWeights.Count != DefaultBase.Length || baseWeights.All(value => value <= 0))
            baseWeights = DefaultBase;
        // Example: picked index 2 gives 3, times 2.05 for grade value 2, gives 6.15.
        double quantity = (1 + Rules.Pick(random, baseWeights)) * Quantity[(int)grade] * multiplier;
        int floor = (int)Math.Floor(quantity);
        // The fraction becomes the chance of one more, so 6.15 yields 7 with 15% odds, else 6,
        // then clamps to 1 through Rules.MaxRewards.
        return Math.Max(1, Math.Min(Rules.MaxRewards, floor + (random.NextDouble() < quantity - floor ? 1 : 0)));
    }
    public static int Draw(Random random, Encounter encounter, Func<Prize, bool> materialize)
    {
        int gems = 0, delivered = 0, maximum = encounter.LootCount;
        int[] categories = CategoryWeights(encounter.Type, encounter.Currency);
        for (int drop = 0; drop < maximum; drop++)
        {
            var weights = (int[])categories.Clone();
            // Only two regular drops may be gems.
            if (gems >= 2) weights[(int)Prize.Gems] = 0;
            for (int attempt = 0; attempt < weights.Length && weights.Any(value => value > 0); attempt++)
            {
                var prize = (Prize)Rules.Pick(random, weights);
                if (materialize(prize))
                {
                    if (prize == Prize.Gems) gems++;
                    delivered++;
                    break;
                }
                // A refused category is zeroed so the next attempt picks another; a drop where all
                // are refused delivers nothing.
                weights[(int)prize] = 0;
            }
        }
        // These bonus prizes come after the LootCount drops: runes for a side reward, currency for
        // Cache, a unique by grade percentage.
        if (encounter.SideReward > 0 && materialize(Prize.Runes)) delivered++;
        if (encounter.Affixes.Any(a => a.Kind == AffixKind.Cache) && materialize(Prize.Currency)) delivered++;
        if (random.Next(100) < Unique[(int)encounter.Grade] && materialize(Prize.Unique)) delivered++;
        return delivered;
    }
}
