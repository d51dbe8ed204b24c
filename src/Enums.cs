namespace PovStrongboxes;

/// <summary>Sealed is the state of a new encounter; Ready means the loot waits; Claimed means it was released.</summary>
public enum Phase { Sealed, Scanning, Fighting, Ready, Claimed }

/// <summary>Order of the grade arrays.</summary>
public enum Grade { Normal, Magic, Rare, Unique }

/// <summary>Settings binds one weight per name, so there are exactly five.</summary>
public enum BoxType { Weapons, Armour, Runes, Gems, Treasury }

/// <summary>Rows of AffixTiers.Values; Summoning, Conquest and Treasurer name the same rows as Mob, Vanguard and Cache.</summary>
public enum AffixKind { Mob, Vigour, Fury, Veteran, Ambush, Champion, Greed, Legion, Vanguard, Cache, Summoning = Mob, Conquest = Vanguard, Treasurer = Cache }

/// <summary>Order of Rules.RuneItems.</summary>
public enum Rune { Spark, Weaving, Change, Jarl, Ascent, Oblivion, Fate, Insight }

/// <summary>Slots of the category weights; Unique has weight 0 and comes only from the bonus roll.</summary>
public enum Prize { Gear, Armour, Runes, Gems, Currency, Coins, Unique, Supplies }

internal enum Skin { Inherit, Custom, Vanilla }

public readonly struct WaveSetup(int minimum, int maximum, int baseWaves, int waveCap, int delaySeconds)
{
    public int Minimum { get; } = minimum;
    public int Maximum { get; } = maximum;
    public int BaseWaves { get; } = baseWaves;
    public int WaveCap { get; } = waveCap;
    public int DelaySeconds { get; } = delaySeconds;

    /// <summary>Guardians per wave and base waves rise with the grade; Maximum stays below the guardian cap of 16.</summary>
    public static WaveSetup Default(Grade grade) => grade switch
    {
        Grade.Magic => new WaveSetup(3, 5, 1, 5, 4),
        Grade.Rare => new WaveSetup(4, 7, 2, 5, 4),
        Grade.Unique => new WaveSetup(5, 9, 3, 5, 4),
        _ => new WaveSetup(2, 4, 1, 5, 4)
    };
}
