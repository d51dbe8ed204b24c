/*
 * Holds the saved state of a strongbox encounter and converts it to and from a compact Base64
 * binary record. Encode always writes version 5. Decode accepts versions 1 to 5 and reads fields
 * in the same fixed order. Blocks newer than the stored version are skipped, so those fields keep
 * their defaults. Malformed, out-of-range or trailing input makes Decode return null instead of
 * throwing. Plan is a plain bag of similar numbers with no logic of its own. Affix turns a kind,
 * value and tier into guardian, star, damage and rating contributions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;

namespace PovStrongboxes
{
    /// <summary>
    /// Fields are public and unchecked here; the range rules live only in Decode, which rejects any
    /// record whose values fall outside them.
    /// </summary>
    public sealed class Encounter
    {
        public Phase Phase;
        public Grade Grade;
        public BoxType Type;
        public int Level;
        public int Seed, Revision, Biome;
        public bool Identified, Elite, Final, Currency;
        public long Opener;
        public int Rating;
        public int LootCount, LootRarity, SideReward;
        public string LastRune = "";
        public uint Defeated;
        public List<Affix> Affixes = new List<Affix>();
        public string[] Guardians = Array.Empty<string>();
        public bool Mixed;
        public int Wave, Waves, WaveCount, WaveStars, WaveModifiers, WaveEliteStars;
        public int PartySize, PartyRadius;
        public int BaseWaves, WaveDelaySeconds;
        public long NextWaveAt;
        public int[] WaveSizes = Array.Empty<int>();
        /// <summary>
        /// The list reference is read-only, so Decode fills it with Add rather than replacing it;
        /// decoded entries are nonzero and unique.
        /// </summary>
        public readonly List<long> Participants = new List<long>();
        public bool TrackParticipants;
        public bool FixedDifficulty;
        public float WaveLife, WaveDamage, BossLife;
        /// <summary>
        /// Field order here is the wire format, and Decode reads in exactly this order, so adding,
        /// moving or resizing a field means changing both methods and the version byte together.
        /// Counts, affix parts, party size, wave sizes, base waves and delay are each written as a
        /// single byte.
        /// </summary>
        public string Encode()
        {
            using (var buffer = new MemoryStream()) using (var writer = new BinaryWriter(buffer))
            {
                // The leading byte 5 is the format version that Decode branches on.
                writer.Write((byte)5); writer.Write((byte)Phase); writer.Write((byte)Grade); writer.Write((byte)Type);
                writer.Write(Level); writer.Write(Seed); writer.Write(Revision); writer.Write(Biome);
                writer.Write(Identified); writer.Write(Elite); writer.Write(Final); writer.Write(Currency);
                writer.Write(Opener); writer.Write(Rating); writer.Write(LootCount); writer.Write(LootRarity);
                writer.Write(SideReward); writer.Write(LastRune); writer.Write(Defeated);
                writer.Write((byte)Affixes.Count);
                foreach (Affix affix in Affixes) { writer.Write((byte)affix.Kind); writer.Write((byte)affix.Value); writer.Write((byte)affix.Tier); writer.Write(affix.LegacyTier); }
                writer.Write((byte)Guardians.Length);
                foreach (string prefab in Guardians) writer.Write(prefab);
                writer.Write(Mixed); writer.Write(Wave); writer.Write(Waves); writer.Write(WaveCount);
                writer.Write(WaveStars); writer.Write(WaveModifiers); writer.Write(WaveEliteStars); writer.Write(WaveLife);
                writer.Write(WaveDamage); writer.Write(BossLife);
                writer.Write((byte)PartySize); writer.Write(PartyRadius); writer.Write(TrackParticipants); writer.Write(FixedDifficulty);
                writer.Write((byte)Participants.Count);
                foreach (long participant in Participants) writer.Write(participant);
                writer.Write((byte)WaveSizes.Length); foreach (int size in WaveSizes) writer.Write((byte)size);
                writer.Write((byte)BaseWaves); writer.Write((byte)WaveDelaySeconds); writer.Write(NextWaveAt);
                return Convert.ToBase64String(buffer.ToArray());
            }
        }
        public static Encounter Decode(string data)
        {
            // Null, empty or over-long text is rejected before any Base64 decoding is attempted.
            if (string.IsNullOrEmpty(data) || data.Length > 4096) return null;
            // Convert.FromBase64String throws FormatException on bad text, and reading past the
            // end throws EndOfStreamException, which is an IOException. Both are caught below, so
            // truncated records become null.
            try { using (var buffer = new MemoryStream(Convert.FromBase64String(data))) using (var reader = new BinaryReader(buffer))
            {
                byte version = reader.ReadByte();
                // Version 1 has no tier bytes; 2 adds tiers and wave fields; 3 adds party data; 4
                // stores the legacy-tier flag; 5 adds per-wave sizes and the wave timer.
                if (version < 1 || version > 5) return null;
                var encounter = new Encounter { Phase = (Phase)reader.ReadByte(), Grade = (Grade)reader.ReadByte(), Type = (BoxType)reader.ReadByte(), Level = reader.ReadInt32(), Seed = reader.ReadInt32(), Revision = reader.ReadInt32(), Biome = reader.ReadInt32(), Identified = reader.ReadBoolean(), Elite = reader.ReadBoolean(), Final = reader.ReadBoolean(), Currency = reader.ReadBoolean(), Opener = reader.ReadInt64(), Rating = reader.ReadInt32(), LootCount = reader.ReadInt32(), LootRarity = reader.ReadInt32(), SideReward = reader.ReadInt32(), LastRune = reader.ReadString(), Defeated = reader.ReadUInt32() };
                int affixes = reader.ReadByte();
                // Enum values come from raw bytes, so each cast is checked with Enum.IsDefined.
                // Level must be at least 1 and the loot count must lie between 0 and
                // Rules.MaxRewards.
                if (affixes > Rules.MaxAffixes || !Enum.IsDefined(typeof(Phase), encounter.Phase) || !Enum.IsDefined(typeof(Grade), encounter.Grade) || !Enum.IsDefined(typeof(BoxType), encounter.Type) || encounter.Level < 1 || encounter.Revision < 0 || encounter.LootCount < 0 || encounter.LootCount > Rules.MaxRewards) return null;
                for (int i = 0; i < affixes; i++)
                {
                    AffixKind kind = (AffixKind)reader.ReadByte();
                    byte value = reader.ReadByte();
                    int tier = version >= 2 ? reader.ReadByte() : 0;
                    // Before version 4 the flag is inferred: any nonzero tier on a non-special
                    // kind counts as legacy, so tier 3 on an ordinary kind in a version 2 record
                    // becomes legacy tier 3.
                    bool legacyTier = version >= 4 ? reader.ReadBoolean() : tier > 0 && !AffixTiers.Special(kind);
                    // Legacy tiers may reach 4 and newer tiers 8. This check runs before special
                    // kinds are reset to tier 0, so a special kind with an out-of-range stored
                    // tier still fails.
                    if (tier > (legacyTier ? 4 : 8)) return null;
                    if (AffixTiers.Special(kind)) tier = 0;
                    // A value above 100 or a second affix of the same kind rejects the whole
                    // record.
                    if (!Enum.IsDefined(typeof(AffixKind), kind) || value > 100 || encounter.Affixes.Any(a => a.Kind == kind)) return null;
                    encounter.Affixes.Add(new Affix { Kind = kind, Value = value, Tier = tier, LegacyTier = legacyTier });
                }
                int guardians = reader.ReadByte();
                if (guardians > Rules.MaxGuardians) return null;
                encounter.Guardians = Enumerable.Range(0, guardians).Select(_ => reader.ReadString()).ToArray();
                if (version >= 2)
                {
                    encounter.Mixed = reader.ReadBoolean();
                    encounter.Wave = reader.ReadInt32(); encounter.Waves = reader.ReadInt32(); encounter.WaveCount = reader.ReadInt32();
                    encounter.WaveStars = reader.ReadInt32(); encounter.WaveModifiers = reader.ReadInt32();
                    encounter.WaveEliteStars = reader.ReadInt32(); encounter.WaveLife = reader.ReadSingle();
                    encounter.WaveDamage = reader.ReadSingle(); encounter.BossLife = reader.ReadSingle();
                }
                if (version >= 3)
                {
                    encounter.PartySize = reader.ReadByte(); encounter.PartyRadius = reader.ReadInt32();
                    encounter.TrackParticipants = reader.ReadBoolean(); encounter.FixedDifficulty = reader.ReadBoolean();
                    int participants = reader.ReadByte();
                    // Party size is capped at 4 and radius must lie in 0..150; each participant id
                    // must be nonzero and not repeated.
                    if (encounter.PartySize > 4 || encounter.PartyRadius < 0 || encounter.PartyRadius > 150 || participants > Rules.MaxParticipants) return null;
                    while (participants-- > 0) { long participant = reader.ReadInt64(); if (participant == 0 || encounter.Participants.Contains(participant)) return null; encounter.Participants.Add(participant); }
                }
                if (version >= 5)
                {
                    int sizes = reader.ReadByte();
                    if (sizes > Rules.MaxWaves) return null;
                    encounter.WaveSizes = Enumerable.Range(0, sizes).Select(_ => (int)reader.ReadByte()).ToArray();
                    encounter.BaseWaves = reader.ReadByte(); encounter.WaveDelaySeconds = reader.ReadByte(); encounter.NextWaveAt = reader.ReadInt64();
                    // Wave rules apply only when per-wave sizes are present. There must be one
                    // size per wave, Wave and BaseWaves must lie in 1..sizes, the delay in 1..30
                    // seconds, and each size in 1..Rules.MaxGuardians. With no sizes, only a
                    // non-negative NextWaveAt is required.
                    if (encounter.NextWaveAt < 0 || (sizes > 0 && (sizes != encounter.Waves || encounter.Wave < 1 || encounter.Wave > sizes || encounter.BaseWaves < 1 || encounter.BaseWaves > sizes || encounter.WaveDelaySeconds < 1 || encounter.WaveDelaySeconds > 30 || encounter.WaveSizes.Any(size => size < 1 || size > Rules.MaxGuardians)))) return null;
                }
                // Bytes left over after the last field expected for this version mean the record
                // doesn't match its version, so it is rejected.
                return reader.BaseStream.Position == reader.BaseStream.Length ? encounter : null;
            } } catch (FormatException) { return null; } catch (IOException) { return null; }
        }
    }
    public sealed class Plan
    {
        public int Count;
        public int Stars;
        public int Level;
        public int Modifiers;
        public int Rating;
        public int Rewards;
        public int RewardRarity;
        public int SideReward;
        public int EliteExtraStars;
        public float Life;
        public float Damage;
        public float BossLife;
        public int Waves;
        public int BaseWaves;
        public int WaveDelaySeconds;
        public int[] WaveSizes = Array.Empty<int>();
        public bool Elite;
        public bool Final;
        public bool Currency;
        public List<Affix> Affixes;
    }
    public sealed class Affix
    {
        public AffixKind Kind;
        public int Value;
        public int Tier;
        public bool LegacyTier;
        /// <summary>
        /// Untiered affixes (Tier 0 or less) scale from Value: Summoning gives Value/35 and Legion
        /// Value/40, each at least 1, and Ambush a flat 2. So Summoning at 80 adds 2 guardians and
        /// at 20 still adds 1. Tiered affixes of those three kinds add Value itself; every other
        /// kind adds none.
        /// </summary>
        public int ExtraGuardians
        {
            get
            {
                if (Tier <= 0) return Kind == AffixKind.Summoning ? Math.Max(1, Value / 35) : Kind == AffixKind.Legion ? Math.Max(1, Value / 40) : (Kind == AffixKind.Ambush ? 2 : 0);
                return Kind == AffixKind.Summoning || Kind == AffixKind.Legion || Kind == AffixKind.Ambush ? Value : 0;
            }
        }
        /// <summary>
        /// Only Veteran adds stars: untiered gives Value/40 with a minimum of 1 (Value 100 gives
        /// 2), tiered gives the raw Value.
        /// </summary>
        public int ExtraStars => Kind != AffixKind.Veteran ? 0 : Tier <= 0 ? Math.Max(1, Value / 40) : Value;
        /// <summary>
        /// Untiered values are scaled by 0.625, so 80 means 50 percent; tiered values are used as
        /// the percentage directly.
        /// </summary>
        public decimal DamagePercent => Tier <= 0 ? Value * 0.625m : Value;
        /// <summary>
        /// Special kinds always rate 5. Untiered kinds whose enum value is below 5 rate 1 +
        /// Value/50 and the rest 2 + Value/40, so Value 100 gives 3 or 4. Legacy tiers rate 5 -
        /// Tier. Newer tiers pair up: tiers 1-2 rate 4, 3-4 rate 3, 5-6 rate 2 and 7-8 rate 1.
        /// </summary>
        public int Rating => AffixTiers.Special(Kind) ? 5 : Tier <= 0 ? (int)Kind < 5 ? 1 + Value / 50 : 2 + Value / 40 : LegacyTier ? 5 - Tier : 5 - ((Tier + 1) / 2);
    }
}
