// Stand-in for the Unity engine (UnityEngine): colliders, rigidbodies that fall onto a ground the
// host gives, box overlap checks and layers.
using System;
using System.Linq;

namespace UnityEngine;

public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    // The world-space box around the collider.
    public Bounds bounds => transform.ToWorld(LocalBounds());
    internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override Bounds LocalBounds() => new Bounds(center, size);
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    internal override Bounds LocalBounds() =>
        new Bounds(center, new Vector3(2f * radius, Math.Max(height, 2f * radius), 2f * radius));
}

public class Rigidbody : Component
{
    [NonSerialized] private Vector3 speed;
    [NonSerialized] private bool sleeping;
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public bool detectCollisions { get; set; } = true;
    public float mass { get; set; } = 1f;
    public Vector3 velocity { get => speed; set { speed = value; sleeping = false; } }
    public void WakeUp() => sleeping = false;

    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    {
        if (isKinematic) return;
        float m = mass > 0f ? mass : 1f;
        velocity += mode switch
        {
            ForceMode.VelocityChange => force,
            ForceMode.Impulse => force / m,
            ForceMode.Acceleration => force * Time.fixedDeltaTime,
            _ => force / m * Time.fixedDeltaTime
        };
    }

    // One frame of flight: gravity, then the move; on reaching the host's ground the body
    // stops there and rests until something moves it again.
    internal void Simulate(float seconds)
    {
        if (isKinematic || sleeping || seconds <= 0f) return;
        if (useGravity) speed += Vector3.down * (Physics.Gravity * seconds);
        var at = transform.position + speed * seconds;
        var ground = Physics.GroundHeight;
        if (ground != null)
        {
            float height = ground(at);
            if (at.y <= height)
            {
                at.y = height;
                speed = Vector3.zero;
                sleeping = true;
            }
        }
        transform.position = at;
    }
}

public static class Physics
{
    /// <summary>
    /// Gravity here is a fixed downward 9.81. Unity's Physics.gravity is a vector that can be set.
    /// </summary>
    internal const float Gravity = 9.81f;

    // The host's ground: the height under a point, or null for no ground at all.
    public static Func<Vector3, float> GroundHeight;

    public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default,
        int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
        // Each collider's world box is tested only against the axis-aligned box around the
        // oriented query box. Rotated boxes and capsules can therefore report overlaps here that
        // Unity's exact shape test would not.
        var box = new Bounds(center, Vector3.zero);
        for (int corner = 0; corner < 8; corner++)
            box.Encapsulate(center + orientation * new Vector3((corner & 1) == 0 ? -halfExtents.x : halfExtents.x,
                (corner & 2) == 0 ? -halfExtents.y : halfExtents.y, (corner & 4) == 0 ? -halfExtents.z : halfExtents.z));
        bool triggers = queryTriggerInteraction != QueryTriggerInteraction.Ignore;
        return PlayerLoop.all.ToArray().Any(g => !g.destroyed && (layerMask & (1 << g.layer)) != 0 && g.activeInHierarchy &&
            g.components.OfType<Collider>().Any(c => !c.destroyed && c.enabled && (triggers || !c.isTrigger) && c.bounds.Intersects(box)));
    }
}

public static class LayerMask
{
    private static readonly string[] Names =
    {
        "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece",
        "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox",
        "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net",
        "character_noenv", "vehicle", "smoke"
    };

    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (var layerName in layerNames)
        {
            int layer = NameToLayer(layerName);
            if (layer >= 0) mask |= 1 << layer;
        }
        return mask;
    }
}
