using System;
using System.Collections.Generic;
using Xunit;

namespace PovStrongboxes.Tests;

/// <summary>Boxes and affixes the rule tests start from.</summary>
internal static class Fixtures
{
    internal static Affix A(AffixKind kind, int value, int tier = 0, bool legacy = false)
        => new() { Kind = kind, Value = value, Tier = tier, LegacyTier = legacy };

    /// <summary>A sealed box at level 300, where every tier can roll.</summary>
    internal static Encounter Box(Grade grade, bool identified, params Affix[] affixes)
    {
        var box = new Encounter { Grade = grade, Identified = identified, Level = 300, Seed = 99, Revision = 4, Type = BoxType.Runes };
        box.Affixes.AddRange(affixes);
        return box;
    }

    /// <summary>A box in its first fight: wave 1 of <paramref name="waves"/>.</summary>
    internal static Encounter Fight(int waves, int delay, params string[] guardians)
        => new() { Phase = Phase.Fighting, Level = 10, Wave = 1, Waves = waves, WaveDelaySeconds = delay, Guardians = guardians, Revision = 2 };

    private static Affix Fury => A(AffixKind.Fury, 40, 3);
    private static Affix Vigour => A(AffixKind.Vigour, 20, 8);
    private static Affix Greed => A(AffixKind.Greed, 40, 5);
    private static Affix Veteran => A(AffixKind.Veteran, 1, 8);
    private static Affix Champion => A(AffixKind.Champion, 30, 7);

    internal static Encounter Named(string name) => name switch
    {
        "normal" => Box(Grade.Normal, true),
        "magic1" => Box(Grade.Magic, true, Fury),
        "magic2" => Box(Grade.Magic, true, Fury, Vigour),
        "crowded" => Box(Grade.Magic, true, A(AffixKind.Mob, 1, 7), A(AffixKind.Ambush, 2, 7)),
        "rare3" => Box(Grade.Rare, true, Fury, Vigour, Greed),
        "rareNoGroup" => Box(Grade.Rare, true, Vigour, Fury, Veteran, Champion, Greed),
        "rare6" => Box(Grade.Rare, true, Vigour, Fury, Veteran, Champion, Greed, A(AffixKind.Mob, 1, 8)),
        "rareSpecial" => Box(Grade.Rare, true, A(AffixKind.Vanguard, 1)),
        "rareMixed" => Box(Grade.Rare, true, Fury, A(AffixKind.Vanguard, 1)),
        "unidentified" => Box(Grade.Rare, false, Fury, Vigour, Greed),
        "uniqueUnidentified" => Box(Grade.Unique, false, Fury, Vigour, Greed, Veteran),
        "unique" => Box(Grade.Unique, true, Fury, Vigour, Greed, Veteran),
        "fighting" => Fighting(Box(Grade.Magic, true, Fury)),
        "fightingUnidentified" => Fighting(Box(Grade.Rare, false, Fury)),
        _ => throw new ArgumentException(name)
    };

    private static Encounter Fighting(Encounter box) { box.Phase = Phase.Fighting; return box; }
}

/// <summary>
/// A Random that answers with scripted values, so a test can steer each draw. Each integer draw
/// must fall within the bounds the caller asked for; running out of values fails the test.
/// </summary>
internal sealed class Draws(params double[] values) : Random
{
    private readonly Queue<double> queue = new(values);
    public int Left => queue.Count;
    public override int Next(int maxValue) => Next(0, maxValue);
    public override int Next(int minValue, int maxValue)
    {
        int value = (int)queue.Dequeue();
        Assert.InRange(value, minValue, maxValue - 1);
        return value;
    }
    public override double NextDouble() => queue.Dequeue();
}
