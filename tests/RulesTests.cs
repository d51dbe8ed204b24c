/*
 * Exercises the strongbox rules from generation to claim. A seeded box is generated, runes reshape
 * it through Craft, Activate turns it into a Plan of waves and rewards, and ScaleParty adjusts
 * that plan for the players present. Begin starts the fight, Defeat, WaveCleared, ScheduleNextWave
 * and NextWave advance it, and Refresh, Release and Claim close it. Craft, Begin, NextWave and
 * Release return a copy with Revision raised and leave the input's Encode text unchanged, which
 * the tests compare before and after. Defeat, ScheduleNextWave, Refresh and Claim change the box
 * in place.
 */
using System;
using System.Linq;
using Xunit;
using static PovStrongboxes.Tests.Fixtures;

namespace PovStrongboxes.Tests;

public class RulesTests
{
    /// <summary>
    /// Generate's weight arrays: the grade weights cover four grades (OnlyRare weights the third,
    /// OnlyNormal the first), and the type weights cover five types (OnlyGems weights the fourth).
    /// </summary>
    private static readonly int[] OnlyRare = [0, 0, 1, 0], OnlyNormal = [1, 0, 0, 0], OnlyGems = [0, 0, 0, 1, 0];

    [Fact]
    public void GenerateFollowsTheSeedForcedGradeAndIdentification()
    {
        // The same seed gives the same Encode text twice. The box is Sealed at revision 0 and
        // carries three to six affixes of distinct kinds.
        var box = Rules.Generate(4242, 300, 3, OnlyRare, OnlyGems, 0);
        Assert.Equal(box.Encode(), Rules.Generate(4242, 300, 3, OnlyRare, OnlyGems, 0).Encode());
        Assert.Equal((Phase.Sealed, Grade.Rare, BoxType.Gems, 300, 3, 0, true), (box.Phase, box.Grade, box.Type, box.Level, box.Biome, box.Revision, box.Identified));
        Assert.InRange(box.Affixes.Count, 3, 6);
        Assert.Equal(box.Affixes.Count, box.Affixes.Select(a => a.Kind).Distinct().Count());
        // Unknown 100 hides a drawn Rare box; Normal and forced grades are always known.
        Assert.False(Rules.Generate(4242, 300, 3, OnlyRare, OnlyGems, 100).Identified);
        // A Normal box at level 0 carries no affixes, and its level is raised to 1.
        var normal = Rules.Generate(4242, 0, 3, OnlyNormal, OnlyGems, 100);
        Assert.Equal((true, 0, 1), (normal.Identified, normal.Affixes.Count, normal.Level));
        // A forced Unique carries four to six affixes and is identified even with unknown at 100.
        // An explicit identified argument overrides the roll both ways: false hides a forced
        // Magic, and true reveals a drawn Rare.
        var forced = Rules.Generate(7, 300, 1, OnlyNormal, OnlyGems, 100, forcedGrade: Grade.Unique);
        Assert.Equal((Grade.Unique, true), (forced.Grade, forced.Identified));
        Assert.InRange(forced.Affixes.Count, 4, 6);
        Assert.False(Rules.Generate(7, 300, 1, OnlyNormal, OnlyGems, 0, forcedGrade: Grade.Magic, identified: false).Identified);
        Assert.True(Rules.Generate(7, 300, 1, OnlyRare, OnlyGems, 100, identified: true).Identified);
    }

    [Fact]
    public void GenerateKeepsGuardianRoomAndTheExtraWaveRule()
    {
        // Across 300 seeds, room 0 for every grade keeps out Mob, Ambush and Legion, room 3 caps
        // the extra guardians at 3, and forbidding the extra wave keeps Vanguard off a Unique.
        var awards = Enumerable.Range(0, 300).SelectMany(seed =>
        {
            Assert.DoesNotContain(Rules.Generate(seed, 300, 1, OnlyRare, OnlyGems, 0, roomByGrade: _ => 0).Affixes, a => a.Kind is AffixKind.Mob or AffixKind.Ambush or AffixKind.Legion);
            Assert.InRange(Rules.Generate(seed, 300, 1, OnlyRare, OnlyGems, 0, guardianRoom: 3).Affixes.Sum(a => a.ExtraGuardians), 0, 3);
            Assert.DoesNotContain(Rules.Generate(seed, 300, 1, OnlyRare, OnlyGems, 0, Grade.Unique, extraWaveAllowed: _ => false).Affixes, a => a.Kind == AffixKind.Vanguard);
            return Rules.Generate(seed, 300, 1, OnlyRare, OnlyGems, 0, Grade.Unique).Affixes.Where(a => AffixTiers.Special(a.Kind)).Select(a => a.Kind);
        }).ToArray();
        // Over those seeds, Unique boxes receive exactly two special kinds, Vanguard and Cache.
        Assert.Equal([AffixKind.Vanguard, AffixKind.Cache], awards.Distinct().Order());
    }

    /// <summary>
    /// The room argument limits guardian-adding runes: crowded loses Fate when the room drops from
    /// 3 to 2, and rareNoGroup loses Ascent at room 0. Unidentified boxes accept only Insight, and
    /// Unique or Fighting boxes accept none.
    /// </summary>
    [Theory]
    // One digit per rune in Rune order (Spark, Weaving, Change, Jarl, Ascent, Oblivion, Fate, Insight): 1 when accepted.
    [InlineData("normal", 32, "10000000")]
    [InlineData("magic1", 32, "01110110")]
    [InlineData("crowded", 3, "00110110")]
    [InlineData("crowded", 2, "00110100")]
    [InlineData("rareNoGroup", 32, "00001110")]
    [InlineData("rareNoGroup", 0, "00000110")]
    [InlineData("rare6", 32, "00000110")]
    [InlineData("rareSpecial", 32, "00001000")]
    [InlineData("unidentified", 32, "00000001")]
    [InlineData("uniqueUnidentified", 32, "00000001")]
    [InlineData("unique", 32, "00000000")]
    [InlineData("fighting", 32, "00000000")]
    [InlineData("fightingUnidentified", 32, "00000000")]
    public void AcceptsRunesByBox(string box, int room, string expected)
        => Assert.Equal(expected, string.Concat(Enum.GetValues<Rune>().Select(rune => Rules.Accepts(Named(box), rune, room) ? '1' : '0')));

    /// <summary>
    /// least and most bound the affix count after the craft. For example, Change leaves magic1 with
    /// one or two affixes, while Oblivion strips magic1 down to a Normal box with none and leaves
    /// rareMixed with its one special.
    /// </summary>
    [Theory]
    [InlineData(Rune.Spark, "normal", 1, 1, Grade.Magic)]
    [InlineData(Rune.Weaving, "magic1", 2, 2, Grade.Magic)]
    [InlineData(Rune.Change, "magic1", 1, 2, Grade.Magic)]
    [InlineData(Rune.Jarl, "magic1", 3, 3, Grade.Rare)]
    [InlineData(Rune.Ascent, "rare3", 4, 4, Grade.Rare)]
    [InlineData(Rune.Oblivion, "magic1", 0, 0, Grade.Normal)]
    [InlineData(Rune.Oblivion, "rareMixed", 1, 1, Grade.Rare)]
    [InlineData(Rune.Fate, "rare3", 3, 3, Grade.Rare)]
    [InlineData(Rune.Insight, "uniqueUnidentified", 4, 4, Grade.Unique)]
    public void CraftReshapesTheBox(Rune rune, string name, int least, int most, Grade grade)
    {
        var box = Named(name);
        string before = box.Encode();
        int spent = 0;

        // The spend callback counts how often it is asked and always agrees.
        var next = Rules.Craft(box, rune, box.Revision, () => ++spent > 0);

        Assert.Equal(1, spent);
        // The input box is unchanged, and a second craft from the same revision produces the same
        // Encode text.
        Assert.Equal(before, box.Encode());
        Assert.Equal(next.Encode(), Rules.Craft(box, rune, box.Revision, () => true).Encode());
        Assert.Equal((grade, box.Revision + 1, true), (next.Grade, next.Revision, next.Identified));
        Assert.InRange(next.Affixes.Count, least, most);
        Assert.Equal(next.Affixes.Count, next.Affixes.Select(a => a.Kind).Distinct().Count());
        var kinds = box.Affixes.Select(a => a.Kind).ToArray();
        // For these runes the old affix kinds survive, in order, as a prefix of the new list;
        // Change is left out of this check.
        if (rune is Rune.Spark or Rune.Weaving or Rune.Jarl or Rune.Ascent or Rune.Fate or Rune.Insight)
            Assert.Equal(kinds, next.Affixes.Select(a => a.Kind).Take(kinds.Length));
        // Oblivion keeps exactly the special affixes, in their order.
        if (rune == Rune.Oblivion) Assert.Equal(kinds.Where(AffixTiers.Special), next.Affixes.Select(a => a.Kind));
    }

    [Fact]
    public void FateRerollsWithinTheGuardianRoom()
    {
        // Forty revisions vary the Fate reroll. The kinds stay in place, the Mob and Legion extra
        // guardians stay between 3 and 4 within room 4, and Vanguard keeps value 1 at tier 0.
        for (int revision = 0; revision < 40; revision++)
        {
            var box = Box(Grade.Rare, true, A(AffixKind.Mob, 1, 8), A(AffixKind.Legion, 2, 8), A(AffixKind.Fury, 40, 3), A(AffixKind.Vanguard, 1));
            box.Revision = revision;
            var next = Rules.Craft(box, Rune.Fate, revision, () => true, guardianRoom: 4);
            Assert.Equal([AffixKind.Mob, AffixKind.Legion, AffixKind.Fury, AffixKind.Vanguard], next.Affixes.Select(a => a.Kind));
            Assert.InRange(next.Affixes.Sum(a => a.ExtraGuardians), 3, 4);
            Assert.Equal((1, 0), (next.Affixes[3].Value, next.Affixes[3].Tier));
        }
    }

    [Fact]
    public void CraftRefusesStaleRevisionsUnacceptedRunesAndRefusedSpends()
    {
        var box = Named("magic1");
        string before = box.Encode();
        int asked = 0;

        // A stale revision and a rune the box does not accept are both refused before the spend
        // callback runs. A refused spend returns null after one call, and the box stays as it was.
        Assert.Null(Rules.Craft(box, Rune.Change, box.Revision - 1, () => ++asked > 0));
        Assert.Null(Rules.Craft(box, Rune.Spark, box.Revision, () => ++asked > 0));
        Assert.Equal(0, asked);
        Assert.Null(Rules.Craft(box, Rune.Change, box.Revision, () => ++asked < 0));
        Assert.Equal(1, asked);
        Assert.Equal(before, box.Encode());
    }

    /// <summary>
    /// Builds an atlas effect lookup that sums every value given for a key and returns 0 for keys
    /// not listed.
    /// </summary>
    private static Func<string, float> Effects(params (string Key, float Value)[] values)
        => key => values.Where(v => v.Key == key).Sum(v => v.Value);
    /// <summary>
    /// With this setup the plain activation gets two base waves of 3 guardians each and a 7 s
    /// delay.
    /// </summary>
    private static readonly WaveSetup TwoWaves = new(3, 3, 2, 5, 7);
    /// <summary>
    /// Calls Activate with a guardian range of 3 to 3, a quantity of 1, no base weights and the
    /// two-wave setup unless the test overrides them.
    /// </summary>
    private static Plan Act(Encounter box, Func<string, float> effect = null, WaveSetup? setup = null, int cap = 32, float rarity = 1f, bool final = false)
        => Rules.Activate(box, 3, 3, cap, 1f, rarity, effect ?? Effects(), final, null, setup ?? TwoWaves);
    /// <summary>
    /// Rounds to four places so float results can be compared with decimal literals.
    /// </summary>
    private static double R(float value) => Math.Round(value, 4);
    /// <summary>
    /// Joins array values with commas for compact comparison.
    /// </summary>
    private static string J<T>(T[] values) => string.Join(",", values);

    [Fact]
    public void ActivateAppliesAffixesAndAtlasEffects()
    {
        var box = Named("magic2");
        var plain = Act(box);
        var boosted = Act(box, Effects(("life", .25f), ("damage", .5f), ("stars", 1), ("group", 2), ("last", 1),
            ("eliteSpoils", 1), ("extra", 1), ("currency", 1), ("gambit", 1), ("rarity", .1f), ("rare", 1)));

        // Fury tier 3 rates 3, Vigour tier 8 rates 1; quality 1.35 × (1 + 4 × 0.045), × 1.3 with rarity and the two-affix bonus.
        Assert.Equal((4, 2, 2, 7, false, false, 0, 0, false, 0, 59), (plain.Rating, plain.Waves, plain.BaseWaves, plain.WaveDelaySeconds, plain.Elite, plain.Final, plain.Stars, plain.EliteExtraStars, plain.Currency, plain.SideReward, plain.RewardRarity));
        Assert.Equal(("3,3", 1.2, 1.4, .65), (J(plain.WaveSizes), R(plain.Life), R(plain.Damage), R(plain.BossLife)));
        Assert.Equal((true, 1, 1, 1, true, 107, 5), (boosted.Elite, boosted.Stars, boosted.EliteExtraStars, boosted.SideReward, boosted.Currency, boosted.RewardRarity, boosted.Count));
        Assert.Equal(("5,5", 1.65, 1.9), (J(boosted.WaveSizes), R(boosted.Life), R(boosted.Damage)));
        // group 2 grows each wave from 3 to 5 guardians, and a cap of 4 clips both waves to 4.
        Assert.Equal([4, 4], Act(box, Effects(("group", 2)), cap: 4).WaveSizes);
        // Without a setup the grade's base waves apply with the given guardian range and a 4 s delay.
        var defaulted = Rules.Activate(box, 3, 3, 32, 1f, 1f, Effects(), false);
        Assert.Equal((1, 1, 4, 3), (defaulted.Waves, defaulted.BaseWaves, defaulted.WaveDelaySeconds, defaulted.Count));
        // A box that is already fighting cannot be activated.
        Assert.Null(Act(Named("fighting")));
    }

    [Fact]
    public void ActivateScalesTheRewardCount()
    {
        // Base weight slot 1 gives base 2; Normal quantity is 1, so 2 × quantity × Greed × Atlas is whole.
        int[] two = [0, 1, 0, 0, 0, 0];
        var normal = Box(Grade.Normal, true);
        Assert.Equal(2, Rules.Activate(normal, 3, 3, 32, 1f, 1f, Effects(), false, two).Rewards);
        Assert.Equal(4, Rules.Activate(normal, 3, 3, 32, 2f, 1f, Effects(), false, two).Rewards);
        // With weight slot 1 the base is 2, and 2 × 2 × 1.25 = 5 matches Greed 100 doubling it and
        // atlas quantity .25 adding a quarter.
        Assert.Equal(5, Rules.Activate(Box(Grade.Normal, true, A(AffixKind.Greed, 100)), 3, 3, 32, 1f, 1f, Effects(("quantity", .25f)), false, two).Rewards);
    }

    [Fact]
    public void VanguardFinalAndChampionShapeTheFight()
    {
        // Vanguard adds one wave to the base two and makes the fight elite, and each wave size
        // stays inside the setup's range of 2 to 6.
        var vanguard = Box(Grade.Magic, true, A(AffixKind.Fury, 40, 3), A(AffixKind.Vanguard, 1));
        var plan = Act(vanguard, setup: new WaveSetup(2, 6, 2, 5, 4));
        Assert.Equal((3, true), (plan.Waves, plan.Elite));
        Assert.All(plan.WaveSizes, size => Assert.InRange(size, 2, 6));
        // Base 5 plus Vanguard would be 6 waves, but the setup's limit of 5 holds it there.
        Assert.Equal(5, Act(vanguard, setup: new WaveSetup(2, 6, 5, 5, 4)).Waves);
        // Base waves above the cap are capped too, so the fight's record reads back.
        var capped = Act(vanguard, setup: new WaveSetup(2, 6, 6, 5, 4));
        Assert.Equal((5, 5), (capped.Waves, capped.BaseWaves));
        Assert.NotNull(Encounter.Decode(Rules.Begin(vanguard, capped, 1, ["a"]).Encode()));

        var rare = Box(Grade.Rare, true, A(AffixKind.Veteran, 4, 1), A(AffixKind.Fury, 40, 3), A(AffixKind.Vigour, 20, 8));
        // A final fight on a Rare box is elite with 6 guardians, and its reward rarity stops at
        // 300 even with rarity 5. A Magic box asked for a final stays an ordinary fight with 3.
        var final = Act(rare, Effects(("stars", 1)), rarity: 5f, final: true);
        Assert.Equal((true, true, 6, 4, 1, 300, 1.7), (final.Final, final.Elite, final.Count, final.Stars, final.Modifiers, final.RewardRarity, R(final.Life)));
        var magic = Act(Named("magic1"), final: true);
        Assert.Equal((false, false, 3), (magic.Final, magic.Elite, magic.Count));

        // Champion at tier 2 makes the fight elite and raises boss life from .65 to 1.29; without
        // a tier it is still elite, but boss life stays at .65.
        var champion = Act(Box(Grade.Magic, true, A(AffixKind.Champion, 64, 2)));
        var untiered = Act(Box(Grade.Magic, true, A(AffixKind.Champion, 64)));
        Assert.Equal((true, 1.29, true, .65), (champion.Elite, R(champion.BossLife), untiered.Elite, R(untiered.BossLife)));
    }

    [Fact]
    public void ScalePartyGrowsTheFightForUpToFourPlayers()
    {
        // Each player beyond the first adds 50% life, 25% damage and 2 guardians, counting at most
        // four players. Three players turn life 2 into 4, damage 1 into 1.5, and count 3 into 7,
        // with waves 3,30 becoming 7,32 at cap 32. Six players count as four: life 5, damage 1.75,
        // and count and waves clipped to the cap of 5. Alone, empty counts and waves are raised to
        // 1.
        Plan Scaled(int players, int cap, int count, params int[] sizes)
        {
            var plan = new Plan { Life = 2f, Damage = 1f, Count = count, WaveSizes = sizes };
            Rules.ScaleParty(plan, players, 50, 25, 2, cap);
            return plan;
        }
        var three = Scaled(3, 32, 3, 3, 30);
        var six = Scaled(6, 5, 3, 3, 30);
        var alone = Scaled(1, 32, 0, 0, 4);
        Assert.Equal((4f, 1.5f, 7, "7,32"), (three.Life, three.Damage, three.Count, J(three.WaveSizes)));
        Assert.Equal((5f, 1.75f, 5, "5,5"), (six.Life, six.Damage, six.Count, J(six.WaveSizes)));
        Assert.Equal((2f, 1f, 1, "1,4"), (alone.Life, alone.Damage, alone.Count, J(alone.WaveSizes)));
    }

    [Fact]
    public void BeginStartsTheFightOnACopy()
    {
        var box = Named("magic1");
        string before = box.Encode();
        var plan = new Plan { Count = 3, WaveSizes = [3, 4], Waves = 2, BaseWaves = 1, WaveDelaySeconds = 6, Stars = 2, Modifiers = 1, EliteExtraStars = 1,
            Life = 1.5f, Damage = 1.25f, BossLife = .8f, Elite = true, Currency = true, Rating = 7, Rewards = 9, RewardRarity = 40, SideReward = 1 };

        // Begin copies the plan onto a Fighting copy that starts at wave 1. Count becomes
        // WaveCount, Rewards becomes LootCount, RewardRarity becomes LootRarity, and Stars,
        // Modifiers, EliteExtraStars, Life and Damage fill the Wave fields.
        var next = Rules.Begin(box, plan, 77, ["a", "b", "c"]);

        Assert.Equal(before, box.Encode());
        Assert.Equal((Phase.Fighting, 77L, 1, 2, 3, 1, 6, 5), (next.Phase, next.Opener, next.Wave, next.Waves, next.WaveCount, next.BaseWaves, next.WaveDelaySeconds, next.Revision));
        Assert.Equal((true, false, true, 7, 9, 40, 1, true), (next.Elite, next.Final, next.Currency, next.Rating, next.LootCount, next.LootRarity, next.SideReward, next.Mixed));
        Assert.Equal((2, 1, 1, 1.5f, 1.25f, .8f), (next.WaveStars, next.WaveModifiers, next.WaveEliteStars, next.WaveLife, next.WaveDamage, next.BossLife));
        Assert.Equal(("a,b,c", "3,4"), (J(next.Guardians), J(next.WaveSizes)));
        Assert.NotNull(Encounter.Decode(next.Encode()));
        // A box already fighting, a null plan, or a guardian list that is empty, holds an empty id
        // or repeats an id is refused.
        Assert.Null(Rules.Begin(Named("fighting"), plan, 77, ["a"]));
        Assert.Null(Rules.Begin(box, null, 77, ["a"]));
        foreach (string[] bad in new[] { [], new[] { "a", "" }, ["a", "a"] }) Assert.Null(Rules.Begin(box, plan, 77, bad));
    }

    [Fact]
    public void DefeatMarksEachGuardianOnce()
    {
        var state = Fight(2, 4, "a", "b");
        // Defeat is true only for the first hit on a listed guardian, and the wave clears once
        // every guardian's bit is set: after a and b, Defeated is 3.
        Assert.Equal((true, false, false, false), (Rules.Defeat(state, "a"), Rules.Defeat(state, "a"), Rules.Defeat(state, "x"), Rules.WaveCleared(state)));
        Assert.Equal((true, 3u, true), (Rules.Defeat(state, "b"), state.Defeated, Rules.WaveCleared(state)));
        // Only a Fighting box can clear a wave, and a wave with no guardians never counts as
        // cleared.
        state.Phase = Phase.Ready;
        Assert.False(Rules.WaveCleared(state));
        Assert.False(Rules.Defeat(Named("magic1"), "a"));
        Assert.False(Rules.WaveCleared(Fight(1, 4)));

        // Thirty-two guardians use every bit of the uint mask, and the wave clears only when the
        // last one brings it to uint.MaxValue.
        var full = Fight(1, 4, Enumerable.Range(0, 32).Select(i => "g" + i).ToArray());
        Assert.All(full.Guardians.Take(31), guardian => Assert.True(Rules.Defeat(full, guardian)));
        Assert.False(Rules.WaveCleared(full));
        Assert.Equal((true, uint.MaxValue, true), (Rules.Defeat(full, "g31"), full.Defeated, Rules.WaveCleared(full)));
    }

    [Fact]
    public void NextWaveIsScheduledAfterAClearedWaveAndComesWhenDue()
    {
        var state = Fight(2, 7, "a");
        // Nothing is scheduled before the wave clears. Once it clears, the first call schedules
        // the next wave at now plus the delay (100 + 7 = 107), and repeat calls return false. A
        // delay of 0 falls back to 4 s, and the last wave schedules nothing.
        Assert.False(Rules.ScheduleNextWave(state, 100));
        Rules.Defeat(state, "a");
        Assert.Equal((true, false, 107L), (Rules.ScheduleNextWave(state, 100), Rules.ScheduleNextWave(state, 105), state.NextWaveAt));
        var undelayed = Fight(2, 0, "a"); Rules.Defeat(undelayed, "a");
        Assert.Equal((true, 104L), (Rules.ScheduleNextWave(undelayed, 100), undelayed.NextWaveAt));
        var last = Fight(1, 7, "a"); Rules.Defeat(last, "a");
        Assert.False(Rules.ScheduleNextWave(last, 100));

        string before = state.Encode();
        // NextWave refuses before the due time, and refuses guardian lists that reuse a current
        // guardian, repeat an id, hold an empty id or are empty.
        Assert.Null(Rules.NextWave(state, ["b"], 106));
        foreach (string[] bad in new[] { ["a", "b"], ["b", "b"], new[] { "b", "" }, [] }) Assert.Null(Rules.NextWave(state, bad, 107));
        // The next wave comes as a copy at wave 2, with Defeated cleared, no scheduled time and
        // Revision raised.
        var next = Rules.NextWave(state, ["b", "c"], 107);
        Assert.Equal((2, 0u, 0L, 3, "b,c"), (next.Wave, next.Defeated, next.NextWaveAt, next.Revision, J(next.Guardians)));
        Assert.Equal(before, state.Encode());
        // A cleared wave that was never scheduled cannot advance.
        var unscheduled = Fight(2, 7, "a"); Rules.Defeat(unscheduled, "a");
        Assert.Null(Rules.NextWave(unscheduled, ["b"], 1000));
    }

    [Fact]
    public void RefreshReleaseAndClaimEndTheFight()
    {
        var early = Fight(2, 4, "a"); Rules.Defeat(early, "a");
        var done = Fight(1, 4, "a"); Rules.Defeat(done, "a");
        // Refresh ends the fight only once the last wave is cleared, turning the box Ready and
        // raising Revision; an earlier wave or an uncleared last wave stays Fighting.
        Assert.Equal((false, false, true), (Rules.Refresh(early), Rules.Refresh(Fight(1, 4, "a")), Rules.Refresh(done)));
        Assert.Equal((Phase.Ready, 3, Phase.Fighting), (done.Phase, done.Revision, early.Phase));
        // A cleared box is no longer sealed: it cannot be fought or reshaped again.
        Assert.Null(Rules.Begin(done, new Plan { WaveSizes = [1], Waves = 1 }, 77, ["b"]));
        Assert.Null(Rules.Craft(done, Rune.Insight, done.Revision, () => true));

        Encounter stored = null;
        // Release passes a Claimed copy to the store callback. When the callback returns false,
        // Release fails with a null result and the box is unchanged.
        Assert.False(Rules.Release(done, _ => false, out var refused));
        Assert.Null(refused);
        Assert.True(Rules.Release(done, copy => (stored = copy) != null, out var completed));
        Assert.Same(stored, completed);
        Assert.Equal((Phase.Claimed, 4, Phase.Ready, 3), (completed.Phase, completed.Revision, done.Phase, done.Revision));
        // A box still fighting is refused without calling the callback, which would throw here,
        // and a null box is refused.
        Assert.False(Rules.Release(early, _ => throw new InvalidOperationException(), out _));
        Assert.False(Rules.Release(null, _ => true, out _));

        // Claim sets the box to Claimed in place at revision 4 and succeeds only once, and a box
        // still fighting cannot be claimed.
        Assert.Equal((true, Phase.Claimed, 4, false), (Rules.Claim(done), done.Phase, done.Revision, Rules.Claim(done)));
        Assert.False(Rules.Claim(early));
    }

    [Fact]
    public void ParticipantsAreRecordedOnceAndDecideWhoMayClaim()
    {
        var state = Fight(1, 4, "a"); state.TrackParticipants = true; state.Opener = 9;
        // Each player id is recorded once, and id 0 is refused. With participants recorded only
        // they may claim, so the opener 9, who never took part, is refused.
        Assert.Equal((true, false, false), (Rules.RecordParticipation(state, 5), Rules.RecordParticipation(state, 5), Rules.RecordParticipation(state, 0)));
        Assert.Equal((true, false, false), (Rules.EligibleToClaim(state, 5), Rules.EligibleToClaim(state, 6), Rules.EligibleToClaim(state, 9)));
        // Thirty-one more players fill the limit of 32, and any further player is refused.
        for (long player = 6; player < 37; player++) Assert.True(Rules.RecordParticipation(state, player));
        Assert.Equal((false, 32), (Rules.RecordParticipation(state, 99), state.Participants.Count));
        // Boxes that do not track participants, or are no longer fighting, record nobody.
        Assert.False(Rules.RecordParticipation(Fight(1, 4, "a"), 5));
        state.Phase = Phase.Ready;
        Assert.False(Rules.RecordParticipation(state, 100));

        // Untracked boxes let anyone claim; a tracked box with no participants falls back to the opener.
        var nobody = new Encounter { Opener = 9, TrackParticipants = true };
        Assert.Equal((true, true, false), (Rules.EligibleToClaim(new Encounter { Opener = 9 }, 1), Rules.EligibleToClaim(nobody, 9), Rules.EligibleToClaim(nobody, 5)));
    }

    /// <summary>
    /// The level is player × percentage / 100, held to at most biome + bonus and the ceiling and at
    /// least the biome, with the biome winning when the ceiling is lower. Worked examples: 60 × 50%
    /// = 30 is held to 10 + 5 = 15; 24 gives 12; 4 is raised to 10; 100 stops at the ceiling 12; a
    /// ceiling of 8 yields to biome 10. A player level of int.MaxValue still gives a bounded 10000.
    /// </summary>
    [Theory]
    [InlineData(10, 20, 60, 50, 5, 15)]
    [InlineData(10, 20, 24, 50, 5, 12)]
    [InlineData(10, 20, 4, 100, 5, 10)]
    [InlineData(10, 12, 100, 100, 5, 12)]
    [InlineData(10, 8, 100, 100, 5, 10)]
    [InlineData(1, 100000, int.MaxValue, 100, 50000, 10000)]
    public void EncounterLevelLiesBetweenBiomeAndRaisedLevel(int biome, int ceiling, int player, int percentage, int bonus, int expected)
        => Assert.Equal(expected, Rules.EncounterLevel(biome, ceiling, player, percentage, bonus));

    /// <summary>
    /// Quantity .95 yields .55, so the part above .45 counts at a fifth (.45 + .5 × .2), and 3
    /// stops at .75. Gambit 1 adds .1, and eliteSpoils adds .17 only when the fight is elite.
    /// </summary>
    [Theory]
    [InlineData(.3f, 1f, 0f, false, .4f)]
    [InlineData(.3f, 0f, 1f, false, .3f)]
    [InlineData(.3f, 0f, 1f, true, .47f)]
    [InlineData(.95f, 0f, 0f, false, .55f)]
    [InlineData(3f, 0f, 0f, false, .75f)]
    public void AtlasQuantitySlowsAboveFortyFivePercent(float quantity, float gambit, float spoils, bool elite, float expected)
        => Assert.Equal(expected, Rules.AtlasQuantity(Effects(("quantity", quantity), ("gambit", gambit), ("eliteSpoils", spoils)), elite), 4);
}
