/*
 * Checks Encounter's Encode and Decode in four ways. A round trip with every field at its limit
 * must give the same encoding back, and Decode must return null for each single broken rule. Wave
 * checks must drop out when a record has no wave sizes. Records in older format versions must read
 * with later fields at their defaults and tiers judged by that version's rules. Valid is the
 * baseline, Changed and Bytes break it through its fields or its raw bytes, and Old writes older
 * records byte by byte.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static PovStrongboxes.Tests.Fixtures;

namespace PovStrongboxes.Tests;

public class EncounterTests
{
    /// <summary>A record every later check accepts; each rejected case breaks one rule of it.</summary>
    private static Encounter Valid()
    {
        // Wave 1 of 2 with two sizes, BaseWaves 1 and a 4 second delay pass every wave rule, and
        // participants 11 and 12 are distinct and nonzero.
        var e = new Encounter { Phase = Phase.Fighting, Grade = Grade.Magic, Type = BoxType.Weapons, Level = 12, Seed = 5, Revision = 1,
            LootCount = 4, Guardians = ["g1", "g2"], Wave = 1, Waves = 2, WaveSizes = [3, 4], BaseWaves = 1, WaveDelaySeconds = 4,
            PartySize = 2, PartyRadius = 40, TrackParticipants = true };
        e.Affixes.Add(A(AffixKind.Fury, 40, 3));
        e.Participants.AddRange([11, 12]);
        return e;
    }

    [Fact]
    public void RoundTripKeepsEveryFieldAtTheLimits()
    {
        // Each count sits on its accepted maximum: LootCount 18, 32 guardians, 32 participants, 8
        // wave sizes with Wave and Waves both 8, PartySize 4, PartyRadius 150 and a 30 second
        // delay; the rejection cases go one past each.
        var e = new Encounter { Phase = Phase.Ready, Grade = Grade.Rare, Type = BoxType.Treasury, Level = 1, Seed = -5, Revision = 0, Biome = 512,
            Identified = true, Elite = true, Final = true, Currency = true, Opener = long.MaxValue, Rating = 17, LootCount = 18, LootRarity = 300,
            SideReward = 1, LastRune = "Fate", Defeated = uint.MaxValue, Guardians = Enumerable.Range(0, 32).Select(i => "g" + i).ToArray(),
            Mixed = true, Wave = 8, Waves = 8, WaveCount = 32, WaveStars = 4, WaveModifiers = 1, WaveEliteStars = 1, WaveLife = 2.5f,
            WaveDamage = 1.75f, BossLife = .65f, PartySize = 4, PartyRadius = 150, TrackParticipants = true, FixedDifficulty = true,
            WaveSizes = [1, 32, 5, 6, 7, 8, 9, 10], BaseWaves = 8, WaveDelaySeconds = 30, NextWaveAt = 123456789 };
        // Six affixes is the most a record may hold, and the legacy Fury at tier 4 is the top
        // legacy tier.
        e.Affixes.AddRange([A(AffixKind.Mob, 4, 1), A(AffixKind.Vigour, 100, 8), A(AffixKind.Fury, 40, 4, legacy: true),
            A(AffixKind.Veteran, 2), A(AffixKind.Vanguard, 1), A(AffixKind.Cache, 1)]);
        e.Participants.AddRange(Enumerable.Range(1, 32).Select(i => (long)i));

        var copy = Encounter.Decode(e.Encode());

        Assert.NotNull(copy);
        // Equal encodings prove every field came back; the tuple then spot-checks the negative
        // seed, biome 512 and a long.MaxValue opener.
        Assert.Equal(e.Encode(), copy.Encode());
        Assert.Equal((Phase.Ready, Grade.Rare, BoxType.Treasury, -5, 512, long.MaxValue), (copy.Phase, copy.Grade, copy.Type, copy.Seed, copy.Biome, copy.Opener));
        Assert.NotNull(Encounter.Decode(Valid().Encode()));
    }

    private static string Changed(Action<Encounter> change) { var e = Valid(); change(e); return e.Encode(); }
    /// <summary>
    /// Bytes decodes the valid record's base64, lets the change edit or resize the raw array and
    /// encodes it again, so faults no field can express, such as a bad version byte or a stray
    /// trailing byte, reach Decode; Set returns the array so it fits inside that lambda.
    /// </summary>
    private static string Bytes(Func<byte[], byte[]> change) => Convert.ToBase64String(change(Convert.FromBase64String(Valid().Encode())));
    private static byte[] Set(byte[] bytes, int index, byte value) { bytes[index] = value; return bytes; }

    [Fact]
    public void DecodeRejectsEachKindOfBadRecord()
    {
        var faults = new (string Fault, string Record)[]
        {
            ("null", null), ("empty", ""), ("not base64", "@@@@"),
            ("over 4096 characters", Changed(x => x.LastRune = new string('r', 3100))),
            ("truncated", Bytes(b => b[..^1])), ("trailing byte", Bytes(b => [.. b, 0])),
            ("version 0", Bytes(b => Set(b, 0, 0))), ("version 6", Bytes(b => Set(b, 0, 6))),
            ("phase 5", Bytes(b => Set(b, 1, 5))), ("grade 4", Bytes(b => Set(b, 2, 4))), ("type 5", Bytes(b => Set(b, 3, 5))),
            ("level 0", Changed(x => x.Level = 0)), ("revision -1", Changed(x => x.Revision = -1)),
            ("loot count 19", Changed(x => x.LootCount = 19)), ("loot count -1", Changed(x => x.LootCount = -1)),
            ("seven affixes", Changed(x => x.Affixes.AddRange(new[] { AffixKind.Mob, AffixKind.Vigour, AffixKind.Veteran, AffixKind.Ambush, AffixKind.Champion, AffixKind.Greed }.Select(k => A(k, 1, 8))))),
            ("affix kind 10", Changed(x => x.Affixes[0].Kind = (AffixKind)10)), ("affix value 101", Changed(x => x.Affixes[0].Value = 101)),
            ("repeated kind", Changed(x => x.Affixes.Add(A(AffixKind.Fury, 10, 8)))), ("tier 9", Changed(x => x.Affixes[0].Tier = 9)),
            ("legacy tier 5", Changed(x => { x.Affixes[0].Tier = 5; x.Affixes[0].LegacyTier = true; })),
            ("33 guardians", Changed(x => x.Guardians = Enumerable.Range(0, 33).Select(i => "g" + i).ToArray())),
            ("party size 5", Changed(x => x.PartySize = 5)), ("party radius 151", Changed(x => x.PartyRadius = 151)), ("party radius -1", Changed(x => x.PartyRadius = -1)),
            ("33 participants", Changed(x => x.Participants.AddRange(Enumerable.Range(100, 31).Select(i => (long)i)))),
            ("zero participant", Changed(x => x.Participants.Add(0))), ("repeated participant", Changed(x => x.Participants.Add(11))),
            ("nine wave sizes", Changed(x => { x.Waves = 9; x.WaveSizes = Enumerable.Repeat(3, 9).ToArray(); })),
            ("sizes differ from waves", Changed(x => x.Waves = 3)), ("wave 0", Changed(x => x.Wave = 0)), ("wave past sizes", Changed(x => x.Wave = 3)),
            ("base waves 0", Changed(x => x.BaseWaves = 0)), ("base waves past sizes", Changed(x => x.BaseWaves = 3)),
            ("delay 0", Changed(x => x.WaveDelaySeconds = 0)), ("delay 31", Changed(x => x.WaveDelaySeconds = 31)),
            ("wave size 0", Changed(x => x.WaveSizes = [0, 4])), ("wave size 33", Changed(x => x.WaveSizes = [3, 33])),
            ("next wave negative", Changed(x => x.NextWaveAt = -1)),
        };
        Assert.All(faults, f => Assert.True(Encounter.Decode(f.Record) is null, f.Fault));
    }

    [Fact]
    public void WithoutWaveSizesTheWaveChecksAreSkipped()
    {
        var e = Valid();
        // A zero Wave, zero BaseWaves, a zero delay and Waves 2 against no sizes each pass here,
        // though each is rejected above when sizes exist.
        e.WaveSizes = []; e.Wave = 0; e.BaseWaves = 0; e.WaveDelaySeconds = 0;
        Assert.NotNull(Encounter.Decode(e.Encode()));
    }

    /// <summary>A record as an older version wrote it: affix (kind, value, tier, legacy flag) bytes per version, then the blocks each version added.</summary>
    private static string Old(byte version, params (AffixKind Kind, byte Value, byte Tier, bool Legacy)[] affixes)
    {
        using var buffer = new MemoryStream();
        using var w = new BinaryWriter(buffer);
        w.Write(version); w.Write((byte)Phase.Fighting); w.Write((byte)Grade.Rare); w.Write((byte)BoxType.Gems);
        // Read back as Level 30, Seed 77 and Revision 2; "Fate" and 1u below come back as LastRune
        // and Defeated.
        w.Write(30); w.Write(77); w.Write(2); w.Write(4);
        w.Write(true); w.Write(false); w.Write(false); w.Write(false);
        w.Write(9L); w.Write(6); w.Write(5); w.Write(40); w.Write(0); w.Write("Fate"); w.Write(1u);
        w.Write((byte)affixes.Length);
        foreach (var a in affixes)
        {
            w.Write((byte)a.Kind); w.Write(a.Value);
            // Version 1 writes no tier byte, so its tiers read as 0, and only version 4 and later
            // carry the legacy flag.
            if (version >= 2) w.Write(a.Tier);
            if (version >= 4) w.Write(a.Legacy);
        }
        w.Write((byte)1); w.Write("g1");
        // Read as Mixed true, Wave 1, Waves 2, WaveCount 3, WaveLife 1.5 and BossLife .8.
        if (version >= 2) { w.Write(true); w.Write(1); w.Write(2); w.Write(3); w.Write(1); w.Write(1); w.Write(0); w.Write(1.5f); w.Write(1.25f); w.Write(.8f); }
        // Party size 2, radius 40, flags read as TrackParticipants and FixedDifficulty, then one
        // participant, 9; no version here writes wave sizes, so those fields stay at defaults.
        if (version >= 3) { w.Write((byte)2); w.Write(40); w.Write(true); w.Write(true); w.Write((byte)1); w.Write(9L); }
        w.Flush();
        return Convert.ToBase64String(buffer.ToArray());
    }

    [Fact]
    public void OlderVersionsDecodeWithDefaultsForLaterFields()
    {
        var v1 = Encounter.Decode(Old(1, (AffixKind.Fury, 40, 0, false)));
        var v2 = Encounter.Decode(Old(2, (AffixKind.Fury, 40, 0, false)));
        var v3 = Encounter.Decode(Old(3, (AffixKind.Fury, 40, 0, false)));
        var v4 = Encounter.Decode(Old(4, (AffixKind.Fury, 40, 0, false)));

        Assert.Equal((Grade.Rare, BoxType.Gems, 30, 77, 2, "Fate", 1u), (v1.Grade, v1.Type, v1.Level, v1.Seed, v1.Revision, v1.LastRune, v1.Defeated));
        Assert.Equal(("g1", false, 0, 0, 0f), (v1.Guardians.Single(), v1.Mixed, v1.Wave, v1.Waves, v1.WaveLife));
        Assert.Equal((0, false), (v1.Affixes[0].Tier, v1.Affixes[0].LegacyTier));
        // Version 2 ends before the party block, so PartySize stays 0 and Participants empty.
        Assert.Equal((true, 1, 2, 3, 1.5f, .8f, 0), (v2.Mixed, v2.Wave, v2.Waves, v2.WaveCount, v2.WaveLife, v2.BossLife, v2.PartySize));
        Assert.Empty(v2.Participants);
        Assert.Equal((2, 40, true, true, 9L), (v3.PartySize, v3.PartyRadius, v3.TrackParticipants, v3.FixedDifficulty, v3.Participants.Single()));
        // Wave 1 of 2 is accepted here only because these records carry no wave sizes.
        foreach (var old in new[] { v3, v4 }) Assert.Equal((0, 0, 0, 0L), (old.WaveSizes.Length, old.BaseWaves, old.WaveDelaySeconds, old.NextWaveAt));
    }

    [Fact]
    public void TiersFollowEachVersionsRules()
    {
        // Before version 4 a nonzero tier on an ordinary kind is legacy.
        var v2 = Encounter.Decode(Old(2, (AffixKind.Fury, 40, 3, false), (AffixKind.Vanguard, 1, 2, false))).Affixes;
        // At version 4 the stored flag decides: Fury keeps tier 3 as a new tier, Veteran keeps 8,
        // and Cache, like Vanguard at version 2, has its tier zeroed while its legacy flag stays.
        var v4 = Encounter.Decode(Old(4, (AffixKind.Fury, 40, 3, false), (AffixKind.Veteran, 2, 8, false), (AffixKind.Cache, 1, 3, true))).Affixes;

        Assert.Equal([(3, true), (0, false)], v2.Select(a => (a.Tier, a.LegacyTier)));
        Assert.Equal([(3, false), (8, false), (0, true)], v4.Select(a => (a.Tier, a.LegacyTier)));
        // Legacy tiers stop at 4, newer ones at 8; the range is checked before a special kind's tier is zeroed.
        Assert.Null(Encounter.Decode(Old(2, (AffixKind.Fury, 40, 5, false))));
        Assert.NotNull(Encounter.Decode(Old(2, (AffixKind.Fury, 40, 4, false))));
        Assert.NotNull(Encounter.Decode(Old(4, (AffixKind.Fury, 40, 5, false))));
        Assert.Null(Encounter.Decode(Old(4, (AffixKind.Vanguard, 1, 9, false))));
    }
}
