/*
 * Rules for a box's life cycle, written as functions over Encounter and Plan. Generate rolls a box
 * from a seed, and Accepts and Craft apply runes while it is sealed. Activate turns a sealed box
 * into a Plan, and Begin copies that plan into a Fighting state. Defeat, ScheduleNextWave,
 * NextWave and Refresh then step through the waves until the box is Ready, and Release claims it.
 * Craft, Begin, NextWave and Release work on an encoded-then-decoded copy, while Defeat,
 * ScheduleNextWave, Refresh and Claim change the state they are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PovStrongboxes;

public static partial class Rules
{
    public const float BasicDiscovery = 12f;
    public const float FarSight = 120f;
    public const int MaxAffixes = 6, MaxGuardians = 32, MaxWaves = 8, MaxRewards = 18, SiteIdLimit = 40;
    public const float GamblerQuantity = 0.10f, AtlasQuantityCap = .75f;
    public const int MaxParticipants = 32;
    public static bool IsTestEnvironment(string world, string player) => HasTestPrefix(world) && HasTestPrefix(player);

    public static bool IsDiagnosticSite(string key) => key?.StartsWith("test-", StringComparison.Ordinal) == true;

    public static float DiscoveryRadius(float atlasRange) => Math.Max(BasicDiscovery, atlasRange);

    public static bool LootDelivered(Phase phase, bool pending) => phase == Phase.Claimed && !pending;

    /// <summary>
    /// Multiplication binds before XOR, so this is (world*397) ^ (x*73856093) ^ (y*19349663).
    /// Unchecked lets each product wrap instead of throwing in a checked context.
    /// </summary>
    public static int Seed(int world, int x, int y) => unchecked(world * 397 ^ x * 73856093 ^ y * 19349663);

    private const float AtlasFullRateThreshold = .45f;

    /// <summary>
    /// Draws a weighted index: with weights [3, 1] the total is 4, so a pick of 0 to 2 returns 0
    /// and a pick of 3 returns 1. A non-positive total returns 0 without drawing.
    /// </summary>
    public static int Pick(Random random, IReadOnlyList<int> weights)
    {
        var total = weights.Sum();
        if (total <= 0) return 0;
        var pick = random.Next(total);
        for (int i = 0; i < weights.Count; i++) if ((pick -= weights[i]) < 0) return i;
        return 0;
    }

    public static Encounter Generate(int seed, int level, int biome, int[] grades, int[] types, int unknown,
        Grade? forcedGrade = null, bool? identified = null, int guardianRoom = MaxGuardians, Func<Grade, int> roomByGrade = null,
        Func<Grade, bool> extraWaveAllowed = null)
    {
        // All later draws come from this one Random, so a seed reproduces a box only while the
        // order and number of draws stay the same. The identification roll is skipped when
        // identified is passed, the grade is forced or the grade is Normal.
        var random = new Random(seed);
        Encounter encounter = new() { Seed = seed, Level = Math.Max(1, level), Biome = biome, Grade = forcedGrade ?? (Grade)Pick(random, grades), Type = (BoxType)Pick(random, types) };
        // With unknown 30, rolls 0 to 29 leave the box unidentified.
        encounter.Identified = identified ?? (forcedGrade is not null || encounter.Grade == Grade.Normal || random.Next(100) >= unknown);
        // The upper bound of Next is exclusive, so Magic asks for 1 or 2 affixes, Rare for 3 to 6,
        // Unique for 4 to 6 and Normal for none.
        Add(encounter, random, encounter.Grade == Grade.Magic ? random.Next(1, 3) : encounter.Grade == Grade.Rare ? random.Next(3, 7) : encounter.Grade == Grade.Unique ? random.Next(4, 7) : 0,
            roomByGrade?.Invoke(encounter.Grade) ?? guardianRoom);
        AffixTiers.RollSpecial(encounter, random, extraWaveAllowed?.Invoke(encounter.Grade) ?? true);
        return encounter;
    }

    /// <summary>
    /// The player's level times percentage is floored at the biome level and capped at biome level
    /// plus bonus, and that cap is itself limited by the ceiling. Biome 10, ceiling 20 and bonus 5
    /// give a cap of 15, so player 30 at 50 percent yields 15, and player 60 at 50 percent also
    /// yields 15.
    /// </summary>
    public static int EncounterLevel(int biomeLevel, int biomeCeiling, int playerLevel, int percentage, int bonus)
    {
        long multiplied = Math.Min(Math.Max(0, playerLevel), 10000L) * percentage / 100;
        int raised = Math.Max(biomeLevel, Math.Min(biomeCeiling, biomeLevel + bonus));
        return Math.Max(biomeLevel, Math.Min(raised, (int)multiplied));
    }

    private static void Add(Encounter encounter, Random random, int count, int guardianRoom)
    {
        // Pool and Roll receive the guardian room left after existing affixes, and that room
        // shrinks by each added affix's ExtraGuardians. The loop stops at count, at MaxAffixes or
        // when the pool is empty.
        var guardians = Math.Max(0, guardianRoom - encounter.Affixes.Sum(affix => affix.ExtraGuardians));
        while (count-- > 0 && encounter.Affixes.Count < MaxAffixes)
        {
            var pool = AffixTiers.Pool(encounter, guardians).ToArray();
            if (pool.Length == 0) break;
            var kind = pool[random.Next(pool.Length)];
            var affix = AffixTiers.Roll(random, kind, encounter.Level, guardians);
            encounter.Affixes.Add(affix);
            guardians -= affix.ExtraGuardians;
        }
    }

    public static readonly string[] RuneItems = ["PT_RuneOfSpark", "PT_RuneOfWeaving", "PT_RuneOfChange", "PT_RuneOfJarl", "PT_RuneOfAscent", "PT_GreatRuneOfOblivion", "PT_GreatRuneOfFate", "PT_RuneOfInsight"];

    /// <summary>
    /// Here space means Pool still offers a kind for the room left after existing affixes. Fate
    /// instead checks that the minimum guardians of every current affix fit the whole room, because
    /// it rerolls them all against that room.
    /// </summary>
    public static bool Accepts(Encounter e, Rune rune, int guardianRoom = MaxGuardians)
    {
        if (e is null || e.Phase != Phase.Sealed) return false;
        if (!e.Identified) return rune == Rune.Insight;
        if (e.Grade == Grade.Unique) return false;
        var ordinary = e.Affixes.Count(a => !AffixTiers.Special(a.Kind));
        var space = AffixTiers.Pool(e, Math.Max(0, guardianRoom - e.Affixes.Sum(a => a.ExtraGuardians))).Any();
        return rune switch
        {
            Rune.Spark => e.Grade == Grade.Normal && space,
            Rune.Weaving => e.Grade == Grade.Magic && ordinary == 1 && space,
            Rune.Change or Rune.Jarl => e.Grade == Grade.Magic,
            Rune.Ascent => e.Grade == Grade.Rare && e.Affixes.Count < MaxAffixes && space,
            Rune.Oblivion => ordinary > 0,
            Rune.Fate => ordinary > 0 && e.Affixes.Sum(a => AffixTiers.MinimumGuardians(a.Kind)) <= guardianRoom,
            _ => false
        };
    }

    public static Encounter Craft(Encounter current, Rune rune, int revision, Func<bool> spend, int guardianRoom = MaxGuardians)
    {
        // A revision that is out of date returns null, so a craft built against an older state
        // cannot apply. Seeding the Random from the box seed, revision and rune makes a repeated
        // craft on the same revision give the same result.
        if (current is null || current.Revision != revision || !Accepts(current, rune, guardianRoom)) return null;
        var next = Encounter.Decode(current.Encode());
        var random = new Random(Seed(current.Seed, revision, (int)rune));
        switch (rune)
        {
            case Rune.Spark:
            case Rune.Weaving:
            case Rune.Ascent:
                Add(next, random, 1, guardianRoom); break;
            case Rune.Jarl:
                // Tops the box up to three affixes; if the pool runs out first, the craft returns
                // null.
                Add(next, random, 3 - next.Affixes.Count, guardianRoom);
                if (next.Affixes.Count < 3) return null;
                break;
            case Rune.Change:
                next.Affixes.Clear();
                Add(next, random, random.Next(1, 3), guardianRoom);
                break;
            case Rune.Oblivion:
                var candidates = next.Affixes.Where(a => !AffixTiers.Special(a.Kind)).ToArray();
                next.Affixes.Remove(candidates[random.Next(candidates.Length)]);
                break;
            case Rune.Fate:
                var previous = next.Affixes.ToArray();
                next.Affixes.Clear();
                var remaining = Math.Max(0, guardianRoom);
                foreach (var affix in previous)
                {
                    // Each ordinary affix is rerolled with the remaining room minus the minimum
                    // guardians of the affixes after it. With room 10 and B, which comes later,
                    // needing 3, A rolls within 7; if A takes 5, B rolls within 5. Special affixes
                    // are kept as they are but still use up room.
                    var replacement = AffixTiers.Special(affix.Kind) ? affix : AffixTiers.Roll(random, affix.Kind, next.Level, Math.Max(0, remaining - previous.SkipWhile(a => a != affix).Skip(1).Sum(a => AffixTiers.MinimumGuardians(a.Kind))));
                    if (replacement is null) return null;
                    next.Affixes.Add(replacement);
                    remaining -= replacement.ExtraGuardians;
                }
                break;
            case Rune.Insight:
                next.Identified = true;
                break;
        }
        // the table reflects only common affixes; upgrade/downgrade must not erase a visible special
        var rolls = next.Affixes.Count(a => !AffixTiers.Special(a.Kind));
        // Two ordinary affixes give Magic, three give Rare, and none gives Normal unless a special
        // affix is present.
        if (rune != Rune.Insight) next.Grade = rolls >= 3 ? Grade.Rare : next.Affixes.Any(a => AffixTiers.Special(a.Kind)) ? Grade.Rare : rolls <= 0 ? Grade.Normal : Grade.Magic;
        next.Revision++;
        // spend runs only after the craft has succeeded, and if it returns false the result is
        // discarded.
        return spend() ? next : null;
    }

    public static float AtlasQuantity(Func<string, float> effect, bool elite)
    {
        var raw = effect("quantity") + (effect("gambit") > 0 ? GamblerQuantity : 0) + (elite && effect("eliteSpoils") > 0 ? .25f : 0);
        // Up to 0.45 counts in full and the excess at one fifth, capped at 0.75. A raw value of
        // 0.95 gives 0.45 + 0.5 × 0.2 = 0.55, and the cap is reached at a raw value of 1.95.
        return Math.Min(AtlasQuantityCap, Math.Min(raw, AtlasFullRateThreshold) + Math.Max(0, raw - AtlasFullRateThreshold) * .2f);
    }

    public static void ScaleParty(Plan plan, int players, int lifePercent, int damagePercent, int extraGuardians, int cap)
    {
        // At most three extra players count, so four or more players with lifePercent 50 multiply
        // Life by 2.5. Sizes grow by extraGuardians per extra player and are clamped to 1 through
        // min(cap, 32).
        var additional = Math.Max(0, Math.Min(4, players) - 1);
        plan.Life *= 1 + additional * lifePercent / 100f;
        plan.Damage *= 1 + additional * damagePercent / 100f;
        int Size(int count) => Math.Max(1, Math.Min(Math.Min(cap, MaxGuardians), count + additional * extraGuardians));
        plan.WaveSizes = plan.WaveSizes.Select(Size).ToArray();
        plan.Count = Size(plan.Count);
    }

    /// <summary>
    /// Adds a player only once, only while Fighting with tracking on, never player 0, and at most
    /// 32 players in all.
    /// </summary>
    public static bool RecordParticipation(Encounter state, long player)
    { if (state is null || state.Phase != Phase.Fighting || !state.TrackParticipants || player == 0 || state.Participants.Count >= MaxParticipants || state.Participants.Contains(player)) return false; state.Participants.Add(player); return true; }

    // if an old multiplayer-era id is somehow missing, only its recorded opener remains fail-open
    public static bool EligibleToClaim(Encounter state, long player) => !state.TrackParticipants || (state.Participants.Count > 0 ? state.Participants.Contains(player) : player == state.Opener);

    public static IEnumerable<long> ProgressRecipients(Encounter state) => !state.TrackParticipants ? [state.Opener] : state.Participants;

    public static Plan Activate(Encounter e, int min, int max, int cap, float quantity, float rarity,
        Func<string, float> effect, bool finalAvailable, IReadOnlyList<int> baseWeights = null, WaveSetup? setup = null)
    {
        if (e is null || e.Phase != Phase.Sealed) return null;
        // The fixed seed offsets make the plan repeat for the same box. Wave 1's size and then the
        // reward count come from this Random, while each later wave seeds its own Random from its
        // wave number.
        var random = new Random(Seed(e.Seed, 0, 19));
        // The final challenge applies only to Rare boxes. It makes the box elite and adds 3
        // guardians, 0.35 quantity and 0.5 life.
        bool final = finalAvailable && e.Grade == Grade.Rare;
        var affixes = e.Affixes.ToList();
        var rating = affixes.Sum(a => a.Rating);
        bool gamble = effect("gambit") > 0;
        var champion = affixes.FirstOrDefault(a => a.Kind == AffixKind.Champion);
        bool elite = e.Grade == Grade.Unique || final || champion is not null || effect("last") > 0 || affixes.Any(a => a.Kind == AffixKind.Vanguard), eliteSpoils = elite && effect("eliteSpoils") > 0;
        var waveSetup = setup ?? new WaveSetup(min, max, WaveSetup.Default(e.Grade).BaseWaves, MaxWaves, 4);
        int waves = Math.Min(waveSetup.WaveCap, waveSetup.BaseWaves + (affixes.Any(a => a.Kind == AffixKind.Vanguard) ? 1 : 0));
        int additional = affixes.Sum(a => a.ExtraGuardians) + (int)effect("group") + (final ? 3 : 0);
        // A wave draws Minimum to Maximum inclusive, adds the extra guardians and clamps: min 2,
        // max 4, additional 3 and cap 6 give 5 or 6.
        int Draw(Random draw) => Math.Max(1, Math.Min(Math.Min(cap, MaxGuardians), draw.Next(waveSetup.Minimum, waveSetup.Maximum + 1) + additional));
        var sizes = new int[waves];
        sizes[0] = Draw(random);
        for (int wave = 1; wave < waves; wave++) sizes[wave] = Draw(new Random(Seed(e.Seed, wave + 1, 23)));
        var boxQuantity = quantity * (1 + Value(AffixKind.Greed) / 100f) * (1 + AtlasQuantity(effect, elite) + (final ? .35f : 0));
        var quality = LootModel.Quality[(int)e.Grade] * (1 + rating * .045f) * (1 + effect("rarity") + (effect("rare") > 0 && e.Grade == Grade.Magic && affixes.Count == 2 ? .2f : 0));
        int rewards = LootModel.Count(random, e.Grade, baseWeights, boxQuantity);
        // RewardRarity is (quality - 1) × rarity × 100, held between 0 and 300, so quality 1.5
        // with rarity 2 gives 100. Value sums the values of the affixes of one kind.
        return new Plan { Count = sizes[0], WaveSizes = sizes, BaseWaves = Math.Min(waves, waveSetup.BaseWaves), WaveDelaySeconds = waveSetup.DelaySeconds, Level = e.Level, Stars = Math.Min(4, affixes.Sum(a => a.ExtraStars) + (int)effect("stars")),
            Life = 1 + Value(AffixKind.Vigour) / 100f + effect("life") + (final ? .5f : 0) + (gamble ? .2f : 0),
            Damage = 1 + (float)affixes.Where(a => a.Kind == AffixKind.Fury).Sum(a => a.DamagePercent) / 100f + effect("damage"),
            Modifiers = affixes.Any(a => a.Kind == AffixKind.Veteran) ? 1 : 0, Rating = rating, Rewards = rewards,
            RewardRarity = Math.Min(300, (int)Math.Round(Math.Max(0, quality - 1) * rarity * 100)), Elite = elite, Final = final, Currency = effect("currency") > 0,
            EliteExtraStars = eliteSpoils ? 1 : 0, SideReward = effect("extra") > 0 ? 1 : 0, Affixes = affixes, Waves = waves,
            BossLife = .65f + (champion is { Tier: > 0 } ? champion.Value / 100f : 0) }; int Value(AffixKind kind) => affixes.Where(a => a.Kind == kind).Sum(a => a.Value); }

    public static Encounter Begin(Encounter current, Plan plan, long opener, string[] guardians)
    {
        // Names must be non-empty and distinct, because Defeat marks a guardian by its position in
        // this array.
        if (current is null || current.Phase != Phase.Sealed || plan is null || guardians.Length == 0 ||
            guardians.Any(string.IsNullOrEmpty) || guardians.Distinct().Count() != guardians.Length) return null;
        var next = Encounter.Decode(current.Encode());
        next.Phase = Phase.Fighting; next.Opener = opener;
        next.Elite = plan.Elite; next.Final = plan.Final; next.Currency = plan.Currency;
        next.Rating = plan.Rating; next.LootCount = plan.Rewards; next.LootRarity = plan.RewardRarity; next.SideReward = plan.SideReward;
        next.Guardians = guardians; next.Mixed = true;
        next.Wave = 1; next.Waves = plan.Waves; next.WaveCount = plan.Count; next.WaveSizes = plan.WaveSizes; next.BaseWaves = plan.BaseWaves; next.WaveDelaySeconds = plan.WaveDelaySeconds; next.WaveStars = plan.Stars; next.WaveModifiers = plan.Modifiers;
        next.WaveEliteStars = plan.EliteExtraStars; next.WaveLife = plan.Life; next.WaveDamage = plan.Damage; next.BossLife = plan.BossLife;
        next.Revision++;
        return next;
    }

    /// <summary>
    /// Bit i of Defeated stands for guardian i. Defeating an unknown name, or the same guardian
    /// twice, returns false and leaves Revision unchanged.
    /// </summary>
    public static bool Defeat(Encounter state, string guardian)
    {
        if (state.Phase != Phase.Fighting) return false;
        int index = Array.IndexOf(state.Guardians, guardian);
        if (index < 0 || (state.Defeated & (1u << index)) != 0) return false;
        state.Defeated |= 1u << index;
        return true;
    }

    public static bool WaveCleared(Encounter state)
    {
        // In C#, 1u << 32 shifts by 0, so subtracting 1 would give 0; that is why 32 guardians use
        // all ones. Three guardians need mask 7.
        int count = state.Guardians.Length; uint complete = count == 32 ? uint.MaxValue : (1u << count) - 1;
        return state.Phase == Phase.Fighting && count > 0 && state.Defeated == complete;
    }

    public static bool ConfirmedDeath(bool recordExists, bool sameGuardian, bool deathReceipt)
        => recordExists && sameGuardian && deathReceipt;

    /// <summary>
    /// Without stored sizes, wave w gets WaveCount - (w - 1) guardians, but never fewer than min(2,
    /// WaveCount): WaveCount 5 gives 5, 4, 3, 2, 2.
    /// </summary>
    public static int GuardiansInWave(Encounter state, int wave) => state.WaveSizes.Length > 0 ? state.WaveSizes[wave - 1] : Math.Max(Math.Min(2, state.WaveCount), state.WaveCount - (wave - 1));
    /// <summary>
    /// Applies only to Unique boxes: every wave when baseWaves is 0, wave 1 alone when it is 1,
    /// otherwise waves 2 through baseWaves.
    /// </summary>
    public static bool HasMiniBoss(Grade grade, int wave, int baseWaves) => grade == Grade.Unique && (baseWaves == 0 || wave <= baseWaves && (wave > 1 || baseWaves == 1));

    public static bool ScheduleNextWave(Encounter state, long now)
    {
        // Schedules once per cleared wave, because NextWaveAt must still be 0; a delay of zero or
        // less falls back to 4 seconds.
        if (!WaveCleared(state) || state.Wave >= state.Waves || state.NextWaveAt != 0) return false;
        state.NextWaveAt = now + (state.WaveDelaySeconds > 0 ? state.WaveDelaySeconds : 4);
        return true;
    }

    public static bool NextWaveDue(Encounter state, long now) => WaveCleared(state) && state.Wave < state.Waves && state.NextWaveAt > 0 && now >= state.NextWaveAt;

    public static Encounter NextWave(Encounter state, string[] guardians, long now)
    {
        // The new names must also differ from the cleared wave's names. Resetting Defeated and
        // NextWaveAt lets the new wave be cleared and scheduled again.
        if (!NextWaveDue(state, now) || guardians.Length == 0 || guardians.Any(string.IsNullOrEmpty) || guardians.Distinct().Count() != guardians.Length || guardians.Intersect(state.Guardians!).Any()) return null;
        var next = Encounter.Decode(state.Encode());
        next.Wave++; next.Guardians = guardians; next.Defeated = 0; next.NextWaveAt = 0; next.Revision++;
        return next;
    }

    public static bool Refresh(Encounter state)
    {
        if (!WaveCleared(state) || state.Wave < state.Waves) return false;
        // After the last wave, the box becomes Ready so Release can claim it.
        state.Phase = Phase.Ready; state.Revision++;
        return true;
    }

    public static bool Release(Encounter state, Func<Encounter, bool> store, out Encounter completed)
    {
        completed = null;
        if (state is null || state.Phase != Phase.Ready) return false;
        var copy = Encounter.Decode(state.Encode());
        // Claim and store act on a copy, so when store returns false the given state stays Ready
        // and completed stays null.
        if (!Claim(copy) || !store(copy)) return false;
        completed = copy;
        return true;
    }

    public static bool Claim(Encounter state)
    {
        if (state.Phase != Phase.Ready) return false;
        state.Phase = Phase.Claimed; state.Revision++;
        return true;
    }

}
