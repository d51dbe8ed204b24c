/*
 * Checks the loot side of a strongbox: affix tier rolls, the special affixes added on top of a
 * box, prize category weights, reward counts, and the drop loop that offers prizes to a delivery
 * callback. Randomness comes either from seeded System.Random instances, so each seed replays the
 * same sequence, or from a Draws object holding scripted values. A test that uses Draws ends by
 * requiring Left to be zero, which shows the code consumed exactly the draws scripted.
 * LootModel.Draw is driven through a callback that records each prize offered and returns whether
 * it was accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static PovStrongboxes.Tests.Fixtures;

namespace PovStrongboxes.Tests;

public class LootTests
{
    [Fact]
    public void RollStaysWithinLevelAndGuardianRoom()
    {
        // Collects the tier of every level 19 Greed roll, so the set of tiers seen across all
        // seeds can be compared at the end.
        var low = new List<int>();
        for (int seed = 0; seed < 200; seed++)
        {
            // At level 300 a Mob roll lands in tiers 5 to 8, but with guardian room 2 its value is
            // at most 2, so the room caps the value.
            var mob = AffixTiers.Roll(new Random(seed), AffixKind.Mob, 300, 2);
            Assert.InRange(mob.Tier, 5, 8);
            Assert.InRange(mob.Value, 1, 2);
            // With room 5 the Legion value stays inside its own tier's range and also never
            // exceeds the room, whichever limit is smaller.
            var legion = AffixTiers.Roll(new Random(seed), AffixKind.Legion, 300, 5);
            var (min, max) = AffixTiers.Range(AffixKind.Legion, legion.Tier);
            Assert.InRange(legion.Value, min, Math.Min(5, max));
            // At level 18 Fury always comes out at tier 8 with a value from 6 to 11, and room 0
            // does not stop it.
            var fury = AffixTiers.Roll(new Random(seed), AffixKind.Fury, 18, 0);
            Assert.Equal(8, fury.Tier);
            Assert.InRange(fury.Value, 6, 11);
            low.Add(AffixTiers.Roll(new Random(seed), AffixKind.Greed, 19, 0).Tier);
        }
        // Across 200 seeds, level 19 Greed yields tiers 7 and 8 and nothing else.
        Assert.Equal([7, 8], low.Distinct().Order());
        // Null means no affix is rolled: Ambush gives null even at level 300 with room, and Fury
        // gives null at level 0 even with room 32.
        Assert.Null(AffixTiers.Roll(new Random(1), AffixKind.Ambush, 300, 1));
        Assert.Null(AffixTiers.Roll(new Random(1), AffixKind.Fury, 0, 32));
    }

    /// <summary>
    /// The first draw decides whether an award comes: Rare awards on 2 but not on 3, Unique on 11
    /// but not on 12, and a failed first draw consumes no second one. The second draw picks the
    /// kind: with an extra wave allowed, 5 gives Vanguard and 6 gives Cache, while without one even
    /// 0 gives Cache. A Unique box below level 19 and a Magic box at any level consume no draws at
    /// all.
    /// </summary>
    [Theory]
    [InlineData(Grade.Rare, 19, true, new double[] { 2, 5 }, AffixKind.Vanguard)]
    [InlineData(Grade.Rare, 19, true, new double[] { 2, 6 }, AffixKind.Cache)]
    [InlineData(Grade.Rare, 19, false, new double[] { 0, 0 }, AffixKind.Cache)]
    [InlineData(Grade.Rare, 19, true, new double[] { 3 }, null)]
    [InlineData(Grade.Unique, 19, true, new double[] { 11, 0 }, AffixKind.Vanguard)]
    [InlineData(Grade.Unique, 19, true, new double[] { 12 }, null)]
    [InlineData(Grade.Unique, 18, true, new double[0], null)]
    [InlineData(Grade.Magic, 300, true, new double[0], null)]
    public void RollSpecialAwardsByGradeAndLevel(Grade grade, int level, bool extraWave, double[] draws, AffixKind? award)
    {
        // The box starts with one Fury affix, so an award shows up as a second affix appended
        // after it.
        var box = Box(grade, true, A(AffixKind.Fury, 40, 3));
        box.Level = level;
        var random = new Draws(draws);

        AffixTiers.RollSpecial(box, random, extraWave);

        // Left of zero shows RollSpecial consumed exactly the scripted draws, no more and no
        // fewer.
        Assert.Equal(0, random.Left);
        Assert.Equal(award is null ? [AffixKind.Fury] : new[] { AffixKind.Fury, award.Value }, box.Affixes.Select(a => a.Kind));
        // An awarded special always carries value 1.
        if (award is not null) Assert.Equal(1, box.Affixes[1].Value);
    }

    [Fact]
    public void RollSpecialDropsTheLastAffixOfAFullBox()
    {
        // A full box cannot grow, so the award drops its last affix and appends Vanguard, keeping
        // the first five kinds in their order.
        var box = Named("rare6");
        var kinds = box.Affixes.Select(a => a.Kind).ToArray();
        AffixTiers.RollSpecial(box, new Draws(0, 0), true);
        Assert.Equal(kinds.Take(5).Append(AffixKind.Vanguard), box.Affixes.Select(a => a.Kind));
    }

    /// <summary>
    /// Each row lists one weight per category. The box type's own category is raised (Weapons from
    /// 22 to 50, Armour from 22 to 50, Runes from 24 to 52, Gems from 1 to 2), and a Treasury box
    /// with the treasurer flag raises the fifth and sixth slots to 34 and 43. The seventh slot
    /// stays 0 in every row.
    /// </summary>
    [Theory]
    [InlineData(BoxType.Weapons, false, new[] { 50, 22, 24, 1, 16, 15, 0, 18 })]
    [InlineData(BoxType.Armour, false, new[] { 22, 50, 24, 1, 16, 15, 0, 18 })]
    [InlineData(BoxType.Runes, false, new[] { 22, 22, 52, 1, 16, 15, 0, 18 })]
    [InlineData(BoxType.Gems, false, new[] { 22, 22, 24, 2, 16, 15, 0, 18 })]
    [InlineData(BoxType.Treasury, true, new[] { 22, 22, 24, 1, 34, 43, 0, 18 })]
    public void CategoryWeightsFavourTheBoxType(BoxType type, bool treasurer, int[] expected)
        => Assert.Equal(expected, LootModel.CategoryWeights(type, treasurer));

    [Theory]
    // Bad base weights fall back to the default [10,24,36,22,7,1]: draw 99 of 100 is its last slot, base 6.
    [InlineData(null, Grade.Normal, 1f, new double[] { 99, .5 }, 6)]
    [InlineData(new[] { 1, 1, 1, 1, 1 }, Grade.Normal, 1f, new double[] { 99, .5 }, 6)]
    [InlineData(new[] { 0, 0, 0, 0, 0, 0 }, Grade.Normal, 1f, new double[] { 99, .5 }, 6)]
    [InlineData(new[] { -1, -1, -1, -1, -1, -1 }, Grade.Normal, 1f, new double[] { 99, .5 }, 6)]
    // Base 3 × Rare 2.05 is 6.15: it rounds up when the draw falls under the fraction.
    [InlineData(new[] { 0, 0, 1, 0, 0, 0 }, Grade.Rare, 1f, new double[] { 0, .1 }, 7)]
    [InlineData(new[] { 0, 0, 1, 0, 0, 0 }, Grade.Rare, 1f, new double[] { 0, .2 }, 6)]
    [InlineData(new[] { 0, 0, 0, 0, 0, 1 }, Grade.Unique, 2f, new double[] { 0, .9 }, 18)]
    [InlineData(new[] { 0, 0, 0, 0, 0, 1 }, Grade.Unique, 0f, new double[] { 0, .9 }, 1)]
    public void CountScalesTheBaseAndClamps(int[] weights, Grade grade, float multiplier, double[] draws, int expected)
    {
        // A zero multiplier still gives 1, so the count is clamped up to at least one.
        var random = new Draws(draws);
        Assert.Equal(expected, LootModel.Count(random, grade, weights, multiplier));
        Assert.Equal(0, random.Left);
    }

    /// <summary>
    /// Builds a Ready box at level 10 with the given type, loot count and grade for the Draw tests.
    /// </summary>
    private static Encounter Loot(BoxType type, int count, Grade grade = Grade.Normal)
        => new() { Phase = Phase.Ready, Type = type, LootCount = count, Grade = grade, Level = 10 };

    [Fact]
    public void DrawRetriesRefusedCategoriesOncePerDrop()
    {
        var asked = new List<Prize>();
        // A callback that refuses everything leaves zero prizes delivered, while still recording
        // every category offered.
        Assert.Equal(0, LootModel.Draw(new Random(3), Loot(BoxType.Weapons, 3), prize => { asked.Add(prize); return false; }));
        // Seven categories carry weight; each drop tries each of them once, and the next drop starts afresh.
        Assert.Equal(21, asked.Count);
        foreach (var drop in asked.Chunk(7)) Assert.Equal(new[] { Prize.Gear, Prize.Armour, Prize.Runes, Prize.Gems, Prize.Currency, Prize.Coins, Prize.Supplies }, drop.Order());

        var supplies = new List<Prize>();
        // Accepting only Supplies still delivers all three drops, because each drop keeps retrying
        // other categories until it reaches Supplies.
        Assert.Equal(3, LootModel.Draw(new Random(3), Loot(BoxType.Weapons, 3), prize => { supplies.Add(prize); return prize == Prize.Supplies; }));
        Assert.Equal(3, supplies.Count(p => p == Prize.Supplies));
    }

    [Fact]
    public void DrawDeliversAtMostTwoGems()
    {
        var asked = new List<Prize>();
        // Five drops from a Gems box, with only gems accepted, deliver just two.
        Assert.Equal(2, LootModel.Draw(new Random(8), Loot(BoxType.Gems, 5), prize => { asked.Add(prize); return prize == Prize.Gems; }));
        // After the second gem is delivered, each of the three remaining drops tries the six other
        // categories and never offers Gems again.
        int second = asked.IndexOf(Prize.Gems, asked.IndexOf(Prize.Gems) + 1);
        Assert.DoesNotContain(Prize.Gems, asked.Skip(second + 1));
        Assert.Equal(3 * 6, asked.Count - second - 1);
    }

    /// <summary>
    /// The rows bracket the bonus chance: with draw 1 a Rare box gets the Unique prize but with 2
    /// it does not, and a Unique box gets it with 23 but not with 24.
    /// </summary>
    [Theory]
    [InlineData(Grade.Rare, 1, true)]
    [InlineData(Grade.Rare, 2, false)]
    [InlineData(Grade.Unique, 23, true)]
    [InlineData(Grade.Unique, 24, false)]
    public void DrawAddsTheBonusPrizesBeyondTheLootCount(Grade grade, int draw, bool unique)
    {
        // A loot count of zero means every prize offered here comes beyond the regular drops.
        var box = Loot(BoxType.Runes, 0, grade);
        box.SideReward = 1;
        box.Affixes.Add(A(AffixKind.Cache, 1));
        var asked = new List<Prize>();

        int delivered = LootModel.Draw(new Draws(draw), box, prize => { asked.Add(prize); return true; });

        Assert.Equal(unique ? [Prize.Runes, Prize.Currency, Prize.Unique] : new[] { Prize.Runes, Prize.Currency }, asked);
        Assert.Equal(asked.Count, delivered);
        // When the callback refuses, nothing is delivered, so bonus prizes count only when
        // accepted.
        Assert.Equal(0, LootModel.Draw(new Draws(draw), box, _ => false));
    }
}
