// Stand-in for the Unity engine (UnityEngine): objects with Unity's null, GameObjects, components,
// behaviours with their messages, transforms, Instantiate and Destroy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public enum FindObjectsSortMode { None, InstanceID }

public class Object
{
    private static int lastId;
    [NonSerialized] internal int id = ++lastId;
    [NonSerialized] internal bool destroyed, dying;
    [NonSerialized] private string objectName = "";

    public string name
    {
        get => this is Component c && c.go is not null ? c.go.objectName : objectName;
        set { if (this is Component c && c.go is not null) c.go.objectName = value; else objectName = value; }
    }

    // Unity's null: a destroyed object equals null.
    private static bool Dead(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object exists) => !Dead(exists);
    public override bool Equals(object other) => ReferenceEquals(this, other) || other is null && destroyed;
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    public override string ToString() => name + " (" + GetType().FullName + ")";

    public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        (T)Copy(original, (position, rotation));
    public static Object Instantiate(Object original) => Copy(original, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, null, parent);

    // Assets (sprites, materials, textures) are copied member by member.
    internal virtual Object CopyAsset() => (Object)MemberwiseClone();

    private static Object Copy(Object original, (Vector3, Quaternion)? place, Transform parent = null)
    {
        if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original is GameObject || original is Component)
        {
            var source = original as GameObject ?? ((Component)original).go;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CopyTree(source, parent, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from) Serialized.CopyFields(from, pair.Value, map);
            if (place is (Vector3 position, Quaternion rotation))
            {
                root.transform.position = position;
                root.transform.rotation = rotation;
            }
            Lifecycle.RefreshTree(root);
            return map[original];
        }
        var copy = original.CopyAsset();
        copy.id = ++lastId;
        copy.dying = false;
        copy.name = original.name + "(Clone)";
        return copy;
    }

    private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(source.name, source.transform is RectTransform) { activeSelf = source.activeSelf, layer = source.layer };
        map[source] = copy;
        map[source.transform] = copy.transform;
        if (parent is not null) copy.transform.Attach(parent);
        foreach (var part in source.components.Skip(1))
        {
            var made = (Component)Activator.CreateInstance(part.GetType(), true);
            made.go = copy;
            copy.components.Add(made);
            map[part] = made;
        }
        foreach (var child in source.transform.children) CopyTree(child.go, copy.transform, map);
        return copy;
    }

    public static void Destroy(Object obj) => Destroy(obj, 0f);
    /// <summary>
    /// With a delay the object is queued on the player loop. With no delay it is queued only while
    /// the loop is stepping, and is otherwise destroyed at once. Unity, by contrast, always defers
    /// Destroy to the end of the current frame.
    /// </summary>
    public static void Destroy(Object obj, float t)
    {
        if (Dead(obj)) return;
        if (t > 0f) PlayerLoop.delayed.Add((obj, Time.time + t));
        else if (PlayerLoop.stepping) PlayerLoop.pending.Add(obj);
        else DestroyImmediate(obj);
    }

    public static void DestroyImmediate(Object obj)
    {
        if (Dead(obj) || obj.dying) return;
        if (obj is GameObject g) { Lifecycle.Kill(g); g.transform.Attach(null); }
        else if (obj is Transform) Debug.LogWarning("Destroying the transform component is not allowed: " + obj.name);
        else if (obj is Component c) { Lifecycle.End(c); c.go.components.Remove(c); }
        else obj.destroyed = true;
    }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
    {
        List<T> found = new();
        foreach (var g in PlayerLoop.all.ToArray())
        {
            if (g.destroyed || !g.activeInHierarchy) continue;
            if (g is T self) found.Add(self);
            found.AddRange(g.components.OfType<T>());
        }
        return sortMode == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.id).ToArray() : found.ToArray();
    }
}

public class GameObject : Object
{
    [NonSerialized] internal readonly List<Component> components = new();
    [NonSerialized] private Transform ownTransform;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, false) { }
    public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)))
    {
        foreach (var type in components) AddComponent(type);
    }
    internal GameObject(string name, bool rect)
    {
        this.name = name;
        ownTransform = rect ? new RectTransform() : new Transform();
        ownTransform.go = this;
        components.Add(ownTransform);
        PlayerLoop.all.Add(this);
    }

    public Transform transform => ownTransform;
    /// <summary>
    /// Any integer is stored here. Unity's layer setter accepts only 0 to 31 and logs an error for
    /// other values.
    /// </summary>
    public int layer { get; set; }
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (ownTransform.parentT is null || ownTransform.parentT.go.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (activeSelf == value || destroyed) return;
        bool was = activeInHierarchy;
        activeSelf = value;
        if (was != activeInHierarchy) Lifecycle.RefreshTree(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            throw new ArgumentException("AddComponent needs a concrete Component type, not " + componentType);
        if (typeof(Transform).IsAssignableFrom(componentType)) return componentType.IsInstanceOfType(ownTransform) ? ownTransform : null;
        var made = (Component)Activator.CreateInstance(componentType, true);
        made.go = this;
        components.Add(made);
        if (activeInHierarchy) Lifecycle.Refresh(made);
        return made;
    }

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
    public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        List<T> found = new();
        Collect(this, includeInactive, found);
        return found.ToArray();
    }
    private static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !g.activeInHierarchy) return;
        found.AddRange(g.components.Where(c => !c.destroyed).OfType<T>());
        foreach (var child in g.ownTransform.children) Collect(child.go, includeInactive, found);
    }
}

public class Component : Object
{
    [NonSerialized] internal GameObject go;
    public GameObject gameObject => go;
    public Transform transform => go?.transform;
    public T GetComponent<T>() => go.GetComponent<T>();
    public Component GetComponent(Type type) => go.GetComponent(type);
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component
{
    private bool isEnabled = true;
    public bool enabled
    {
        get => isEnabled;
        set
        {
            if (isEnabled == value) return;
            isEnabled = value;
            if (go is not null && go.activeInHierarchy) Lifecycle.Refresh(this);
        }
    }
}

public class MonoBehaviour : Behaviour
{
    [NonSerialized] internal bool awoken, started, live;
}

// Runs the message methods (Awake, OnEnable, Start, ...) that a MonoBehaviour declares,
// found by name at any visibility on its class or a base class.
internal static class Lifecycle
{
    private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

    internal static void Send(MonoBehaviour m, string message)
    {
        var key = (m.GetType(), message);
        if (!Methods.TryGetValue(key, out var method))
        {
            for (var type = m.GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Methods[key] = method;
        }
        if (method == null) return;
        try { method.Invoke(m, null); }
        catch (TargetInvocationException error) { Debug.LogError(error.InnerException); }
    }

    // Brings a behaviour in line with its object's state: Awake once when first active,
    // OnEnable or OnDisable when it starts or stops being both active and enabled.
    internal static void Refresh(Component c)
    {
        if (c is not MonoBehaviour m || m.destroyed || m.dying) return;
        bool active = m.go.activeInHierarchy;
        if (active && !m.awoken) { m.awoken = true; Send(m, "Awake"); }
        if (m.destroyed || m.dying) return;
        bool on = active && m.enabled && !m.go.dying;
        if (on == m.live) return;
        m.live = on;
        Send(m, on ? "OnEnable" : "OnDisable");
    }

    internal static void RefreshTree(GameObject g)
    {
        foreach (var c in g.components.ToArray()) Refresh(c);
        foreach (var child in g.transform.children.ToArray()) RefreshTree(child.go);
    }

    internal static void End(Component c)
    {
        c.dying = true;
        if (c is MonoBehaviour m)
        {
            if (m.live) { m.live = false; Send(m, "OnDisable"); }
            if (m.awoken) Send(m, "OnDestroy");
        }
        c.destroyed = true;
    }

    internal static void Kill(GameObject g)
    {
        g.dying = true;
        foreach (var c in g.components.ToArray()) End(c);
        foreach (var child in g.transform.children.ToArray()) Kill(child.go);
        g.destroyed = true;
        PlayerLoop.all.Remove(g);
    }
}

public class Transform : Component
{
    [NonSerialized] internal Transform parentT;
    [NonSerialized] internal List<Transform> children = new();
    internal Transform() { }

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Vector3 position
    {
        get => parentT is null ? localPosition : parentT.TransformPoint(localPosition);
        set => localPosition = parentT is null ? value : parentT.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parentT is null ? localRotation : parentT.rotation * localRotation;
        set => localRotation = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => parentT is null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    public Vector3 TransformPoint(Vector3 point)
    {
        var local = localPosition + localRotation * Vector3.Scale(localScale, point);
        return parentT is null ? local : parentT.TransformPoint(local);
    }
    public Vector3 InverseTransformPoint(Vector3 point)
    {
        var local = Quaternion.Inverse(localRotation) * ((parentT is null ? point : parentT.InverseTransformPoint(point)) - localPosition);
        return Divide(local, localScale);
    }

    private static float Divide(float a, float b) => b == 0f ? 0f : a / b;
    private static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(Divide(a.x, b.x), Divide(a.y, b.y), Divide(a.z, b.z));

    // The world-space box around a box given in this transform's space.
    internal Bounds ToWorld(Bounds local)
    {
        Vector3 lo = local.min, hi = local.max;
        var world = new Bounds(TransformPoint(lo), Vector3.zero);
        for (int corner = 1; corner < 8; corner++)
            world.Encapsulate(TransformPoint(new Vector3((corner & 1) == 0 ? lo.x : hi.x, (corner & 2) == 0 ? lo.y : hi.y, (corner & 4) == 0 ? lo.z : hi.z)));
        return world;
    }

    public Transform parent { get => parentT; set => SetParent(value, true); }
    public Transform root => parentT is null ? this : parentT.root;
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public Transform Find(string n)
    {
        var found = this;
        foreach (var part in n.Split('/'))
            if ((found = found.children.FirstOrDefault(child => child.name == part)) is null) return null;
        return found;
    }

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == null) p = null;
        for (var step = p; step is not null; step = step.parentT)
            if (step == this) { Debug.LogError("A transform cannot be its own ancestor: " + name); return; }
        if (p == parentT) return;
        bool was = go.activeInHierarchy;
        Vector3 worldPosition = position, worldScale = lossyScale;
        Quaternion worldRotation = rotation;
        Attach(p);
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
            localScale = p is null ? worldScale : Divide(worldScale, p.lossyScale);
        }
        if (was != go.activeInHierarchy) Lifecycle.RefreshTree(go);
    }

    internal void Attach(Transform p)
    {
        parentT?.children.Remove(this);
        parentT = p;
        p?.children.Add(this);
    }
}

public class RectTransform : Transform
{
    internal RectTransform() { }
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new(100f, 100f);

    // With a RectTransform parent the anchors stretch over the parent's rect.
    public Rect rect
    {
        get
        {
            var size = sizeDelta;
            if (parentT is RectTransform p)
            {
                var outer = p.rect;
                size += new Vector2(outer.width * (anchorMax.x - anchorMin.x), outer.height * (anchorMax.y - anchorMin.y));
            }
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    // The anchored position is measured from the anchor point (between the anchors, at the
    // pivot's fraction) inside the parent's rect.
    public Vector2 anchoredPosition
    {
        get { var anchor = Anchor(); return new Vector2(localPosition.x - anchor.x, localPosition.y - anchor.y); }
        set { var anchor = Anchor(); localPosition = new Vector3(anchor.x + value.x, anchor.y + value.y, localPosition.z); }
    }
    private Vector2 Anchor()
    {
        if (parentT is not RectTransform p) return Vector2.zero;
        var outer = p.rect;
        return new Vector2(outer.x + outer.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
            outer.y + outer.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
    }
}
