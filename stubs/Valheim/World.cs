// Stand-in for Valheim's world: biomes by distance from the centre, terrain height, zones and global keys, paths, bases, pieces, the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public readonly struct Vector2s : IEquatable<Vector2s>
{
    public readonly short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => x * 65536 + y;
}

/// <summary>Biomes lie in rings around the world centre; the land rolls gently 40 m above the water.</summary>
public sealed class WorldGenerator
{
    public static WorldGenerator instance;
    private static readonly Heightmap.Biome[] Rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands
    };
    public WorldGenerator() => instance = this;

    /// <summary>
    /// Biomes here depend only on distance from the centre and the sign of z, unlike the game's
    /// generator, which shapes them with noise.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        float distance = Mathf.Sqrt(point.x * point.x + point.z * point.z);
        int ring = (int)(distance / 1000f);
        if (ring < Rings.Length) return Rings[ring];
        if (distance < 10000f) return point.z >= 0 ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
        return Heightmap.Biome.Ocean;
    }

    public float GetHeight(Vector3 point)
        => GetBiome(point) == Heightmap.Biome.Ocean ? 10f : 40f + 3f * Mathf.Sin(point.x / 50f) * Mathf.Cos(point.z / 60f);
}

public sealed class ZoneSystem : MonoBehaviour
{
    public sealed class ZoneLocation { public float m_exteriorRadius = 10f; }
    public struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; }

    public static ZoneSystem instance;
    public const float ZoneSize = 64f;
    public float m_waterLevel = 30f;
    /// <summary>Zones around the player that are loaded.</summary>
    public int m_loadedArea = 3;
    public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new();
    private readonly HashSet<string> globalKeys = new(StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;

    public static Vector2s GetZone(Vector3 point) => new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2) / ZoneSize));

    public bool IsZoneLoaded(Vector3 point)
    {
        if (Player.m_localPlayer == null) return false;
        Vector2s here = GetZone(Player.m_localPlayer.transform.position), zone = GetZone(point);
        return Math.Abs(here.x - zone.x) <= m_loadedArea && Math.Abs(here.y - zone.y) <= m_loadedArea;
    }

    /// <summary>
    /// Always true in this stub; the game casts a ray down onto the terrain and returns false when
    /// it hits none.
    /// </summary>
    public bool GetGroundHeight(Vector3 point, out float height)
    {
        height = WorldGenerator.instance.GetHeight(point);
        return true;
    }

    /// <summary>Ground or the top of a solid collider above the point, whichever is higher.</summary>
    public bool GetSolidHeight(Vector3 point, out float height, int groundLayer)
    {
        GetGroundHeight(point, out height);
        foreach (Collider collider in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (!collider.enabled || collider.isTrigger) continue;
            Bounds bounds = collider.bounds;
            if (point.x >= bounds.min.x && point.x <= bounds.max.x && point.z >= bounds.min.z && point.z <= bounds.max.z) height = Mathf.Max(height, bounds.max.y);
        }
        return true;
    }

    public bool GetGlobalKey(string key) => globalKeys.Contains(key);
    public void SetGlobalKey(string key) => globalKeys.Add(key);
}

public sealed class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid, HumanoidNoSwim, Troll, Wolf }
    public static Pathfinding instance;
    public float m_tileSize = 64f;
    private void Awake() => instance = this;

    /// <summary>
    /// range and agent are ignored in this stub, which only tests the centre's height against the
    /// water; the game searches its navigation mesh within range for the agent's type.
    /// </summary>
    public bool FindValidPoint(out Vector3 point, Vector3 center, float range, AgentType agent)
    {
        point = center;
        return ZoneSystem.instance.GetGroundHeight(center, out float ground) && ground >= ZoneSystem.instance.m_waterLevel;
    }

    /// <summary>A walker that cannot swim has a path when no point of the straight line lies under water.</summary>
    public bool HavePath(Vector3 from, Vector3 to, AgentType agent)
    {
        // agent is ignored in this stub, which samples the straight line every 2 m; the game plans
        // a path on its navigation mesh.
        int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / 2f));
        for (int step = 0; step <= steps; step++)
            if (WorldGenerator.instance.GetHeight(Vector3.Lerp(from, to, step / (float)steps)) < ZoneSystem.instance.m_waterLevel) return false;
        return true;
    }
}

/// <summary>An area such as a player base, counted by GetBaseValue.</summary>
public sealed class EffectArea : MonoBehaviour
{
    public float m_radius = 10f;
    public bool m_playerBase = true;
    public static int GetBaseValue(Vector3 point, float range)
        => UnityEngine.Object.FindObjectsByType<EffectArea>(FindObjectsSortMode.None).Count(area => area.m_playerBase && Vector3.Distance(area.transform.position, point) < area.m_radius + range);
}

public sealed class Container : MonoBehaviour { public string m_name = ""; }
public sealed class WearNTear : MonoBehaviour { public float m_health = 100f; }
public sealed class Piece : MonoBehaviour { public string m_name = ""; }
public sealed class PrivateArea : MonoBehaviour { public float m_radius = 32f; public bool m_enabledByDefault; }

public static class RandEventSystem
{
    public static bool Active;
    public static bool InEvent() => Active;
}

public static class LootSpawner
{
    public static bool IsMonsterInRange(Vector3 point, float range)
        => UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Any(c => !(c is Player) && !c.IsDead() && Vector3.Distance(c.transform.position, point) <= range);
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public PlayerProfile m_profile;
    public bool m_shuttingDown;
    private void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_profile;

    private static int PlayersNear(Vector3 point)
        => Math.Max(1, ZNet.instance == null ? 1 : ZNet.instance.GetPeers().Count(peer => peer.IsReady() && ZDOMan.instance.GetZDO(peer.m_characterID) is ZDO zdo
            && Vector3.Distance(zdo.GetPosition(), point) <= 200f) + (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, point) <= 200f ? 1 : 0));

    /// <summary>Creatures take less damage from players the more players are near.</summary>
    public float GetDifficultyDamageScaleEnemy(Vector3 point) => 1f / (1f + 0.3f * (PlayersNear(point) - 1));
    /// <summary>Creatures deal more damage to players the more players are near.</summary>
    public float GetDifficultyDamageScalePlayer(Vector3 point) => 1f + 0.04f * (PlayersNear(point) - 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        System.Console.WriteLine("Game shut down.");
    }
}

public sealed class Localization
{
    public static Localization instance;
    private readonly string language;
    private readonly Dictionary<string, string> words = new(StringComparer.Ordinal) { ["KEY_Use"] = "E" };
    public Localization(string language) { this.language = language; instance = this; }
    public string GetSelectedLanguage() => language;
    public void AddWord(string key, string text) => words[key] = text;

    /// <summary>Replaces each $token with its word; unknown tokens stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$([A-Za-z0-9_]+)", match => words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }
}

/// <summary>Keys pressed in this frame, set by the host.</summary>
public sealed class ZInput
{
    public static ZInput instance;
    public static readonly HashSet<KeyCode> Pressed = new();
    public static readonly HashSet<string> Buttons = new();
    public ZInput() => instance = this;
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Pressed.Contains(key);
    public static bool GetButtonDown(string name) => Buttons.Contains(name);
}
