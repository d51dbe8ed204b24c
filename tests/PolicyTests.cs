/*
 * Covers the stateless helpers around a strongbox event: the map countdown text, spawn offsets and
 * ring checks, chance rolls, grouping of nearby origins, slot counting, and expiry and abandonment
 * deadlines. It also tests the journal of completed sites and its books, the reply handshake for
 * box activation, atlas selection sums, reward item filtering and biome gear draws. Positions use
 * Unity's Vector3 with y as height. Random sources are either scripted Draws or System.Random,
 * written in full because UnityEngine also defines a Random type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PovStrongboxes.Tests;

public class PolicyTests
{
    /// <summary>
    /// Places a point at height zero, for tests that work in the horizontal plane.
    /// </summary>
    private static Vector3 At(float x, float z) => new(x, 0f, z);

    /// <summary>
    /// The countdown shows mm:ss of the time left while 180 seconds or less remain, and partial
    /// seconds round up: 0.2 s left shows 00:01 and 75.5 s shows 01:16. With 181 s or no time left
    /// it is empty, and an expiry of 0 shows nothing even when now lies before it.
    /// </summary>
    [Theory]
    [InlineData(1000L, 999.8, "00:01")]
    [InlineData(1000L, 820.0, "03:00")]
    [InlineData(1000L, 924.5, "01:16")]
    [InlineData(1000L, 819.0, "")]
    [InlineData(1000L, 1000.0, "")]
    [InlineData(0L, -10.0, "")]
    public void MapCountdownShowsTheLastThreeMinutes(long expiry, double now, string expected)
        => Assert.Equal(expected, EventPolicy.MapCountdown(expiry, now));

    [Fact]
    public void OffsetFallsInTheRing()
    {
        // Five hundred offsets from one seeded source must all lie between the inner radius 20 and
        // the outer radius 40, allowing 0.001 for float rounding.
        var random = new System.Random(5);
        for (int i = 0; i < 500; i++)
        {
            var (x, z) = EventPolicy.Offset(random, 20f, 40f);
            Assert.InRange(Math.Sqrt(x * x + z * z), 20 - 1e-3, 40 + 1e-3);
        }
    }

    /// <summary>
    /// A draw passes only when it is strictly below the chance: 99 passes at chance 100 but fails
    /// at 99, and 0 fails at chance 0.
    /// </summary>
    [Theory]
    [InlineData(0, 0, false)]
    [InlineData(99, 100, true)]
    [InlineData(98, 99, true)]
    [InlineData(99, 99, false)]
    public void RollPassesBelowTheChance(int draw, int chance, bool expected)
        => Assert.Equal(expected, EventPolicy.Roll(new Draws(draw), chance));

    [Fact]
    public void InRingIsInclusiveAndIgnoresHeight()
    {
        // The candidate is 5 away horizontally (a 3-4-5 triangle) but 50 up. Both radius bounds
        // are inclusive, so a ring from 5 to 5 contains it, while a minimum of 5.01 or a maximum
        // of 4.99 excludes it.
        var candidate = new Vector3(3f, 50f, 4f);
        Assert.True(EventPolicy.InRing(Vector3.zero, candidate, 5f, 5f));
        Assert.False(EventPolicy.InRing(Vector3.zero, candidate, 5.01f, 10f));
        Assert.False(EventPolicy.InRing(Vector3.zero, candidate, 0f, 4.99f));
    }

    [Fact]
    public void GroupsJoinOriginsWithinTwoRadiiTransitively()
    {
        // With radius 1, origins within distance 2 join a group: 0, 2 and 4 chain into one group
        // even though 0 and 4 are 4 apart. 6.01 is just over 2 from 4, and 10 stands alone. Each
        // group lists indices into the input, and the groups come out ordered by their lowest
        // index.
        var origins = new[] { At(0, 0), At(10, 0), At(2, 0), At(4, 0), At(6.01f, 0) };
        var groups = EventPolicy.Groups(origins, 1f).ToArray();
        Assert.Equal(3, groups.Length);
        Assert.Equal([0, 2, 3], groups[0]);
        Assert.Equal([1], groups[1]);
        Assert.Equal([4], groups[2]);
    }

    [Fact]
    public void CountSlotsCountsOwnedOrNearbySlots()
    {
        // Slot 1 counts because its id matches a group entry, even though it lies far away. Slot 2
        // is exactly 10 from the group point at 100,0, which counts because the distance check is
        // inclusive. Slot 4 is 10.5 away and slot 3 is far off, so the total is two.
        var slots = new (long, Vector3)[] { (1, At(500, 500)), (2, At(110, 0)), (3, At(-200, 0)), (4, At(100, 10.5f)) };
        var group = new (long, Vector3)[] { (1, At(0, 0)), (5, At(100, 0)) };
        Assert.Equal(2, EventPolicy.CountSlots(slots, group, 10f));
    }

    /// <summary>
    /// A sealed box expires once now reaches the deadline, but a deadline of 0 never expires, and a
    /// Fighting box is not expired here even past its deadline.
    /// </summary>
    [Theory]
    [InlineData(Phase.Sealed, 100L, 100L, true)]
    [InlineData(Phase.Sealed, 99L, 100L, false)]
    [InlineData(Phase.Sealed, 100L, 0L, false)]
    [InlineData(Phase.Fighting, 200L, 100L, false)]
    public void SealedExpiredAtTheDeadline(Phase phase, long now, long deadline, bool expected)
        => Assert.Equal(expected, EventPolicy.SealedExpired(phase, now, deadline));

    /// <summary>
    /// The fight limit is 60 and the reward wait 300, both counted from the last visit. A Fighting
    /// box is abandoned at 160 but not at 159, and a Ready box at 400 but not at 399. A present
    /// player keeps a fight alive, and the legacy flag keeps a Ready box but not a fight. A Claimed
    /// box times out only while pending, a Sealed box does not time out here, and a last visit of 0
    /// stops it.
    /// </summary>
    [Theory]
    [InlineData(Phase.Fighting, false, false, false, 160L, 100L, true)]
    [InlineData(Phase.Fighting, false, false, false, 159L, 100L, false)]
    [InlineData(Phase.Fighting, false, true, false, 160L, 100L, true)]
    [InlineData(Phase.Fighting, false, false, true, 999L, 100L, false)]
    [InlineData(Phase.Fighting, false, false, false, 999L, 0L, false)]
    [InlineData(Phase.Ready, false, false, false, 400L, 100L, true)]
    [InlineData(Phase.Ready, false, false, false, 399L, 100L, false)]
    [InlineData(Phase.Ready, false, true, false, 999L, 100L, false)]
    [InlineData(Phase.Claimed, true, false, false, 400L, 100L, true)]
    [InlineData(Phase.Claimed, false, false, false, 999L, 100L, false)]
    [InlineData(Phase.Sealed, true, false, false, 999L, 100L, false)]
    public void AbandonedAfterTheFightOrRewardWait(Phase phase, bool pending, bool legacy, bool present, long now, long lastVisit, bool expected)
        => Assert.Equal(expected, EventPolicy.Abandoned(phase, pending, legacy, present, now, lastVisit, 60, 300));

    [Fact]
    public void JournalUnlocksMilestonesAndChallenges()
    {
        var journal = new Journal();
        Assert.False(journal.Complete("test-1", new Encounter()));
        // Records the unlocked mask after each of ninety distinct sites. Milestones set bit 1 at 5
        // completions, 2 at 15, 4 at 30, 64 at 45, 128 at 60 and 256 at 90, which gives 455.
        var unlocked = Enumerable.Range(1, 90).Select(i => journal.Complete("site" + i, new Encounter()) ? journal.Unlocked : -1).ToArray();
        Assert.False(journal.Complete("site1", new Encounter()));
        Assert.Equal((0, 1, 1, 3, 7, 71, 199, 455), (unlocked[3], unlocked[4], unlocked[13], unlocked[14], unlocked[29], unlocked[44], unlocked[59], unlocked[89]));

        var boxes = new Journal();
        // Rating 11 with finalEligible false unlocks nothing. Rating 12 on an elite box then adds
        // 8 and 16, for a mask of 24, and a final box adds 32, for 56.
        boxes.Complete("a", new Encounter { Rating = 11, Final = true }, finalEligible: false);
        int first = boxes.Unlocked;
        boxes.Complete("b", new Encounter { Rating = 12, Elite = true });
        int second = boxes.Unlocked;
        boxes.Complete("c", new Encounter { Final = true });
        Assert.Equal((0, 24, 56), (first, second, boxes.Unlocked));
        // CanStartFinal needs the five low bits: 31 qualifies, 15 lacks bit 16, and 63 is refused
        // once bit 32 is also set.
        Assert.Equal((true, false, false), (new Journal { Unlocked = 31 }.CanStartFinal, new Journal { Unlocked = 15 }.CanStartFinal, new Journal { Unlocked = 63 }.CanStartFinal));
    }

    [Fact]
    public void JournalReadsTheLowestBookFirst()
    {
        // Mask 773 holds three books in bits 1, 4 and 256, and no points yet; bit 512 is not
        // counted as a book.
        var journal = new Journal { Unlocked = 1 | 4 | 256 | 512 };
        Assert.Equal((3, 0), (journal.Books, journal.Points));
        // Reading moves the lowest unread book bit into Read and grants 2 points, so three reads
        // leave Read at 261 and Points at 6.
        Assert.True(journal.ReadBook());
        Assert.Equal((1, 2, 2), (journal.Read, journal.Books, journal.Points));
        Assert.True(journal.ReadBook() && journal.ReadBook());
        // With every book read, a fourth read fails.
        Assert.Equal((261, 0, 6, false), (journal.Read, journal.Books, journal.Points, journal.ReadBook()));
    }

    [Fact]
    public void BoxActivationFinishesOnItsOwnReplyAndExpiresOnce()
    {
        // The second Begin supersedes the first, so only the latest token can finish the wait.
        var activation = new BoxActivation();
        string first = activation.Begin("site", 10f), token = activation.Begin("site", 10f);
        // All of these are refused: the wrong site, the superseded token, an empty result, a bare
        // token with no separator, a result that itself contains the separator, and a null token.
        foreach (var (site, wire) in new[] { ("other", BoxActivation.Reply("ok", token)), ("site", BoxActivation.Reply("ok", first)), ("site", "|" + token),
            ("site", token), ("site", BoxActivation.Reply("a|b", token)), ("site", BoxActivation.Reply("ok", null)) })
            Assert.False(activation.TryFinish(site, wire, out _), wire);
        Assert.True(activation.Waiting);
        // The matching reply finishes the wait, returns its result text and clears Waiting;
        // replaying the same reply is refused.
        Assert.True(activation.TryFinish("site", BoxActivation.Reply("ok", token), out string result));
        Assert.Equal(("ok", false), (result, activation.Waiting));
        Assert.False(activation.TryFinish("site", BoxActivation.Reply("ok", token), out _));

        // The second argument of Begin acts as the deadline: Expire is false before 10, true at
        // 10, and false afterwards because the wait has already ended.
        activation.Begin("site", 10f);
        Assert.Equal((false, true, false, false), (activation.Expire(9.9f), activation.Expire(10f), activation.Expire(11f), activation.Waiting));
    }

    /// <summary>
    /// A selection is a comma-separated list of node ids, and it must be connected, fit the point
    /// budget, and hold no repeats, no blanks, no unknown ids and no start node; otherwise every
    /// key sums to 0. s1 alone gives search 14, adding s2 gives 26, and s1, s5 and s4 give 52.
    /// </summary>
    [Theory]
    [InlineData("s1", 1, "search", 14f)]
    [InlineData("s1,s2", 2, "search", 26f)]
    [InlineData("s1,s5,s4", 3, "search", 52f)]
    [InlineData("s1,s5,s6", 3, "scout", 1f)]
    [InlineData("s1,t1", 2, "rarity", .1f)]
    [InlineData("l1,l2", 2, "quantity", .11f)]
    [InlineData("d1,d2,d3,d4", 4, "group", 3f)]
    [InlineData("s1,s2", 1, "search", 0f)]
    [InlineData("s1,s1", 2, "search", 0f)]
    [InlineData("start,s1", 2, "search", 0f)]
    [InlineData("s1,x9", 2, "search", 0f)]
    [InlineData("s1,", 2, "search", 0f)]
    [InlineData("s2", 1, "search", 0f)]
    [InlineData(null, 5, "search", 0f)]
    public void AuthorizedSumsOnlyAValidConnectedSelection(string selection, int points, string key, float expected)
        => Assert.Equal(expected, StrongboxAtlas.Authorized(selection, points)(key), 4);

    /// <summary>
    /// Empty ids, items tied to a DLC, quest items and the reserved names listed are refused.
    /// Latest_Sword passes even though it contains test, so the check is narrower than a plain
    /// substring match.
    /// </summary>
    [Theory]
    [InlineData("Wood", null, false, true)]
    [InlineData("Latest_Sword", null, false, true)]
    [InlineData("", null, false, false)]
    [InlineData("Wood", "ashlands", false, false)]
    [InlineData("Wood", null, true, false)]
    [InlineData("capeodin", null, false, false)]
    [InlineData("swordcheat", null, false, false)]
    [InlineData("Item_test", null, false, false)]
    [InlineData("Sword-Beta-2", null, false, false)]
    public void RewardEligibilityRejectsReservedItems(string id, string dlc, bool quest, bool expected)
        => Assert.Equal(expected, RewardEligibility.Allows(id, dlc, quest));

    /// <summary>
    /// Keeps every row at the highest tier at or below the biome. Biome 5 keeps d, biome 4 falls
    /// back to tier 3 and keeps both b and c, and biome 0 keeps nothing because no tier is that
    /// low.
    /// </summary>
    [Theory]
    [InlineData(5, "d")]
    [InlineData(4, "bc")]
    [InlineData(0, "")]
    public void InBiomeKeepsTheNearestTierAtOrBelow(int biome, string expected)
    {
        var rows = new[] { ("a", 1), ("b", 3), ("c", 3), ("d", 5), ("e", 7) };
        Assert.Equal(expected, string.Concat(BiomeGearRules.InBiome(rows, row => row.Item2, biome).Select(row => row.Item1)));
    }

    [Fact]
    public void DrawDistinctAvoidsRepeatsUntilThePoolIsUsedUp()
    {
        // The drawn set already holds z, which is not in the pool, so three draws must still yield
        // each row exactly once.
        string[] rows = ["a", "b", "c"];
        (string, string)[] shared = [("x1", "k"), ("x2", "k"), ("y", "m")];
        for (int seed = 0; seed < 20; seed++)
        {
            var random = new System.Random(seed);
            var drawn = new HashSet<string> { "z" };
            Assert.Equal(rows, Enumerable.Range(0, 3).Select(_ => BiomeGearRules.DrawDistinct(rows, row => row, drawn, random)).Order());
            // Once every row has been drawn, the pool's ids are cleared from the set while the
            // foreign z stays, and the fourth draw is recorded afresh.
            string fourth = BiomeGearRules.DrawDistinct(rows, row => row, drawn, random);
            Assert.Equal(new[] { fourth, "z" }.Order(), drawn.Order());
            // Rows sharing an id count as drawn together.
            var ids = new HashSet<string>();
            // Repeats are judged by the key selector: x1 and x2 share key k, so two draws cover
            // both k and m.
            Assert.NotEqual(BiomeGearRules.DrawDistinct(shared, row => row.Item2, ids, random).Item2, BiomeGearRules.DrawDistinct(shared, row => row.Item2, ids, random).Item2);
        }
        var untouched = new HashSet<string> { "z" };
        // An empty pool yields null and leaves the drawn set untouched.
        Assert.Null(BiomeGearRules.DrawDistinct(Array.Empty<string>(), row => row, untouched, new System.Random(1)));
        Assert.Equal(["z"], untouched);
    }
}
