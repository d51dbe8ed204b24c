// Stand-in for the Unity engine (UnityEngine): the frame loop a host drives (PlayerLoop), Time,
// Debug, the clipboard, key codes, Unity's serialization rules and JsonUtility.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine;

// The host's frame loop: each Step is one frame of the given length.
public static class PlayerLoop
{
    internal static readonly List<GameObject> all = new();
    internal static readonly List<Object> pending = new();
    internal static readonly List<(Object Target, float Due)> delayed = new();
    internal static bool stepping;

    // Every live GameObject, inactive ones and prefabs included.
    public static IEnumerable<GameObject> Objects => all.Where(g => !g.destroyed).ToArray();

    /// <summary>
    /// Each step sends FixedUpdate exactly once and moves rigidbodies by the whole frame length.
    /// Unity instead runs zero or more fixed steps of fixedDeltaTime per frame and simulates
    /// physics inside those steps.
    /// </summary>
    public static void Step(float seconds)
    {
        Time.Advance(seconds);
        var parts = all.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.components.ToArray()).ToArray();
        var behaviours = parts.OfType<MonoBehaviour>().ToArray();
        bool Live(MonoBehaviour m) => !m.destroyed && !m.dying && m.enabled && m.go.activeInHierarchy;
        stepping = true;
        try
        {
            foreach (var m in behaviours)
                if (!m.started && Live(m)) { m.started = true; Lifecycle.Send(m, "Start"); }
            foreach (var m in behaviours) if (m.started && Live(m)) Lifecycle.Send(m, "FixedUpdate");
            foreach (var body in parts.OfType<Rigidbody>())
                if (!body.destroyed && body.go.activeInHierarchy) body.Simulate(Time.deltaTime);
            foreach (var m in behaviours) if (m.started && Live(m)) Lifecycle.Send(m, "Update");
            foreach (var m in behaviours) if (m.started && Live(m)) Lifecycle.Send(m, "LateUpdate");
        }
        finally { stepping = false; }
        var now = pending.ToArray();
        pending.Clear();
        var due = delayed.Where(d => d.Due <= Time.time).ToArray();
        delayed.RemoveAll(d => d.Due <= Time.time);
        foreach (var target in now.Concat(due.Select(d => d.Target))) Object.DestroyImmediate(target);
    }

    // Destroys every object and sets the clock back to zero (between tests).
    public static void Reset()
    {
        stepping = false;
        pending.Clear();
        delayed.Clear();
        foreach (var g in all.ToArray())
            if (!g.destroyed && g.transform.parentT is null) Object.DestroyImmediate(g);
        all.Clear();
        Time.Restart();
    }
}

public static class Time
{
    private static double clock, real;
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledTime => (float)real;
    public static float unscaledDeltaTime { get; private set; }
    public static float realtimeSinceStartup => (float)real;
    public static double realtimeSinceStartupAsDouble => real;
    /// <summary>
    /// This is fixed at 0.02 seconds and has no setter. Unity's fixedDeltaTime defaults to 0.02 but
    /// can be changed, and Step never reads this value.
    /// </summary>
    public static float fixedDeltaTime => 0.02f;
    /// <summary>
    /// This is always 1 and has no setter, whereas Unity lets timeScale be changed. As a result,
    /// time and deltaTime here always equal the unscaled values.
    /// </summary>
    public static float timeScale => 1f;

    internal static void Restart()
    {
        clock = real = 0;
        time = deltaTime = unscaledDeltaTime = 0f;
    }

    internal static void Advance(float seconds)
    {
        clock += seconds * timeScale;
        real += seconds;
        time = (float)clock;
        deltaTime = seconds * timeScale;
        unscaledDeltaTime = seconds;
    }
}

public static class Debug
{
    /// <summary>
    /// These write to standard output rather than to Unity's log and console, and warnings and
    /// errors differ only by a text prefix.
    /// </summary>
    public static void Log(object message) => System.Console.WriteLine(message);
    public static void LogWarning(object message) => System.Console.WriteLine("Warning: " + message);
    public static void LogError(object message) => System.Console.WriteLine("Error: " + message);
}

public static class GUIUtility
{
    /// <summary>
    /// This is a plain in-memory string that starts empty, unlike Unity, which reads and writes the
    /// system clipboard.
    /// </summary>
    public static string systemCopyBuffer { get; set; } = "";
}

/// <summary>
/// Only a handful of keys are defined here, each with the same number Unity gives it.
/// </summary>
public enum KeyCode
{
    None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    E = 101, F5 = 286
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

// Unity's serialization rules, used by Instantiate and JsonUtility.
internal static class Serialized
{
    private static readonly Dictionary<Type, FieldInfo[]> Cache = new();

    private static bool Engine(Type t) => t.Namespace != null && (t.Namespace == "UnityEngine" || t.Namespace.StartsWith("UnityEngine.") || t.Namespace == "TMPro");

    internal static bool Supported(Type t)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
        if (t.IsArray) return t.GetArrayRank() == 1 && Supported(t.GetElementType());
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Supported(t.GetGenericArguments()[0]);
        return !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly &&
               t.IsDefined(typeof(SerializableAttribute), false);
    }

    // The serialized fields of a type, bases first, in declaration order: public or
    // [SerializeField], never [NonSerialized], static or readonly. The engine's own types keep
    // their data in private fields, which all count unless [NonSerialized].
    internal static FieldInfo[] Fields(Type type)
    {
        if (Cache.TryGetValue(type, out var known)) return known;
        List<FieldInfo> fields = new();
        for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            fields.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(f => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (Engine(t) || f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Supported(f.FieldType))
                .OrderBy(f => f.MetadataToken));
        return Cache[type] = fields.ToArray();
    }

    internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
    {
        foreach (var field in Fields(from.GetType())) field.SetValue(to, Copy(field.GetValue(from), map, 0));
    }

    internal static object New(Type t)
    {
        try { return Activator.CreateInstance(t, true); }
        catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
    }

    // A copy by the rules: objects inside the copied hierarchy are swapped for their copies,
    // other objects kept; arrays, lists and serializable classes copied deeply.
    private static object Copy(object value, Dictionary<Object, Object> map, int depth)
    {
        switch (value)
        {
            case null: return null;
            case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
            case string: return value;
            case Array array:
                var items = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) items.SetValue(Copy(array.GetValue(i), map, depth + 1), i);
                return items;
            case IList list when value.GetType().IsGenericType:
                var made = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) made.Add(Copy(item, map, depth + 1));
                return made;
        }
        var type = value.GetType();
        if (type.IsPrimitive || type.IsEnum) return value;
        if (depth > 10) return type.IsValueType ? value : null;
        // A boxed struct is already a copy; a class starts from a fresh instance.
        var result = type.IsValueType ? value : New(type);
        foreach (var field in Fields(type)) field.SetValue(result, Copy(field.GetValue(value), map, depth + 1));
        return result;
    }
}

public static class JsonUtility
{
    public static string ToJson(object obj) => ToJson(obj, false);
    public static string ToJson(object obj, bool prettyPrint)
    {
        if (obj == null) return "";
        var json = new StringBuilder();
        Write(json, obj, obj.GetType(), prettyPrint, 0);
        return json.ToString();
    }

    private static void Write(StringBuilder json, object value, Type type, bool pretty, int depth)
    {
        if (type == typeof(string)) Text(json, (string)value ?? "");
        else if (type == typeof(bool)) json.Append((bool)value ? "true" : "false");
        else if (type.IsEnum || type == typeof(char)) json.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture));
        else if (type == typeof(float) || type == typeof(double))
        {
            // Whole numbers keep a decimal point, as Unity writes them.
            var number = Convert.ToString(value, CultureInfo.InvariantCulture);
            json.Append(number).Append(number.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0 ? ".0" : "");
        }
        else if (type.IsPrimitive) json.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
        else if (typeof(Object).IsAssignableFrom(type))
            json.Append("{\"instanceID\":").Append(value is Object o && o != null ? o.id : 0).Append('}');
        else if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
            var items = ((IEnumerable)value)?.Cast<object>().ToArray() ?? new object[0];
            Block(json, '[', ']', items.Length, pretty, depth, i => Write(json, items[i], element, pretty, depth + 1));
        }
        else
        {
            // A missing nested object is written with its default values, as Unity does.
            if (value == null && depth < 10) value = Serialized.New(type);
            var fields = value == null ? new FieldInfo[0] : Serialized.Fields(value.GetType());
            Block(json, '{', '}', fields.Length, pretty, depth, i =>
            {
                Text(json, fields[i].Name);
                json.Append(pretty ? ": " : ":");
                Write(json, fields[i].GetValue(value), fields[i].FieldType, pretty, depth + 1);
            });
        }
    }

    private static void Block(StringBuilder json, char open, char close, int count, bool pretty, int depth, Action<int> item)
    {
        json.Append(open);
        for (int i = 0; i < count; i++)
        {
            if (i > 0) json.Append(',');
            if (pretty) json.Append('\n').Append(' ', 4 * (depth + 1));
            item(i);
        }
        if (pretty && count > 0) json.Append('\n').Append(' ', 4 * depth);
        json.Append(close);
    }

    private static void Text(StringBuilder json, string text)
    {
        json.Append('"');
        foreach (char c in text)
            json.Append(c switch
            {
                '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", '\b' => "\\b", '\f' => "\\f",
                < ' ' => "\\u" + ((int)c).ToString("x4"), _ => c.ToString()
            });
        json.Append('"');
    }
}
