// Stand-in for the Unity engine (UnityEngine): shaders, materials, renderers, meshes, lights,
// textures with PNG loading, and sprites, holding the values a host reads back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum LineAlignment { View, TransformZ }
public enum LightType { Spot, Directional, Point }
public enum LightShadows { None, Hard, Soft }
public enum TextureFormat { RGBA32, ARGB32, RGB24 }
public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum SpriteMeshType { FullRect, Tight }

public class Shader : Object
{
    private static readonly Dictionary<string, Shader> Shaders = new();
    private static readonly Dictionary<string, int> Ids = new();

    /// <summary>
    /// Any non-empty name gives a shader, made on the first request and reused after that. Unity
    /// returns null for a shader it cannot find.
    /// </summary>
    public static Shader Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (!Shaders.TryGetValue(name, out var shader) || shader == null) Shaders[name] = shader = new Shader { name = name };
        return shader;
    }

    public static int PropertyToID(string name)
    {
        if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
        return id;
    }
}

// A material keeps its colour properties by id; one made from a shader starts with _Color white.
public class Material : Object
{
    private Dictionary<int, Color> colors = new();
    public Shader shader { get; set; }

    public Material(Shader shader)
    {
        this.shader = shader;
        colors[Shader.PropertyToID("_Color")] = Color.white;
    }

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        colors = new Dictionary<int, Color>(source.colors);
    }

    internal override Object CopyAsset() => new Material(this);

    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    /// <summary>
    /// A property exists here only once a colour has been set under it, or for _Color from the
    /// shader constructor. Unity answers from the properties its shader declares.
    /// </summary>
    public bool HasProperty(int nameID) => colors.ContainsKey(nameID);
    public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
    public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var c) ? c : default;
    public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    public void SetColor(int nameID, Color value) => colors[nameID] = value;
    public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
}

public class MaterialPropertyBlock
{
    internal readonly Dictionary<int, Color> colors = new();
    public bool HasColor(int nameID) => colors.ContainsKey(nameID);
    public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var c) ? c : default;
    public void SetColor(int nameID, Color value) => colors[nameID] = value;
    public void Clear() => colors.Clear();
}

public class Renderer : Component
{
    private Material[] slots = new Material[0];
    [NonSerialized] private bool ownMaterials;
    [NonSerialized] private Dictionary<int, Dictionary<int, Color>> blocks = new();

    public bool enabled { get; set; } = true;
    public Material[] sharedMaterials
    {
        get => (Material[])slots.Clone();
        set { slots = value == null ? new Material[0] : (Material[])value.Clone(); ownMaterials = false; }
    }
    public Material sharedMaterial
    {
        get => slots.Length > 0 ? slots[0] : null;
        set
        {
            if (slots.Length == 0) slots = new Material[1];
            slots[0] = value;
            ownMaterials = false;
        }
    }

    // Reading material(s) gives this renderer its own copies, as Unity does.
    public Material[] materials
    {
        get
        {
            if (!ownMaterials)
            {
                slots = slots.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                ownMaterials = true;
            }
            return (Material[])slots.Clone();
        }
        set => sharedMaterials = value;
    }
    public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }

    // World bounds of the mesh on the same object, or a point at the transform.
    public Bounds bounds
    {
        get
        {
            var filter = GetComponent<MeshFilter>();
            var mesh = filter == null ? null : filter.sharedMesh;
            return transform.ToWorld(mesh == null ? new Bounds(Vector3.zero, Vector3.zero) : mesh.bounds);
        }
    }

    public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
    {
        properties.Clear();
        if (blocks.TryGetValue(materialIndex, out var stored))
            foreach (var pair in stored) properties.colors[pair.Key] = pair.Value;
    }

    public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
        blocks[materialIndex] = new Dictionary<int, Color>(properties.colors);

    // For hosts: the colour a material slot shows, its property block over its material
    // (_BaseColor, then _Color); null when the slot has neither.
    public Color? ShownColor(int materialIndex = 0)
    {
        var material = materialIndex < slots.Length ? slots[materialIndex] : null;
        blocks.TryGetValue(materialIndex, out var block);
        foreach (var property in new[] { "_BaseColor", "_Color" })
        {
            int id = Shader.PropertyToID(property);
            if (block != null && block.TryGetValue(id, out var shown)) return shown;
            if (material != null && material.HasProperty(id)) return material.GetColor(id);
        }
        return null;
    }
}

public class MeshRenderer : Renderer { }
public class SkinnedMeshRenderer : Renderer { }

public class LineRenderer : Renderer
{
    private Vector3[] points = new Vector3[0];
    public bool useWorldSpace { get; set; } = true;
    public float widthMultiplier { get; set; } = 1f;
    public int numCornerVertices { get; set; }
    public LineAlignment alignment { get; set; }
    public bool loop { get; set; }
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public int positionCount
    {
        get => points.Length;
        set => Array.Resize(ref points, Math.Max(0, value));
    }
    public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
    public Vector3 GetPosition(int index) => points[index];
}

public class Mesh : Object
{
    public Bounds bounds { get; set; }
}

public class MeshFilter : Component
{
    [NonSerialized] private bool ownMesh;
    private Mesh shared;
    public Mesh sharedMesh { get => shared; set { shared = value; ownMesh = false; } }
    // Reading mesh gives this filter its own copy, as Unity does.
    public Mesh mesh
    {
        get
        {
            if (!ownMesh && shared != null) { shared = Instantiate(shared); ownMesh = true; }
            return shared;
        }
        set => sharedMesh = value;
    }
}

public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public LightShadows shadows { get; set; }
    public float range { get; set; } = 10f;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
}

public class Texture : Object
{
    public int width { get; internal set; }
    public int height { get; internal set; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
}

public class Texture2D : Texture
{
    public TextureFormat format { get; }
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
        format = textureFormat;
    }
}

public static class ImageConversion
{
    private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

    // Reads a PNG's size from its signature and IHDR chunk (length 13, checked CRC) and
    // resizes the texture to it; false for anything else.
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
    {
        // markNonReadable is ignored, and neither pixels nor format are stored. Only a PNG header
        // is accepted, whereas Unity also decodes JPG and loads the image data into the texture.
        if (tex == null || data == null || data.Length < 33 || !data.Take(8).SequenceEqual(Signature)) return false;
        if (Int(data, 8) != 13 || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
        if (Int(data, 29) != Crc(data, 12, 17)) return false;
        uint width = Int(data, 16), height = Int(data, 20);
        if (width == 0 || height == 0 || width > int.MaxValue || height > int.MaxValue) return false;
        tex.width = (int)width;
        tex.height = (int)height;
        return true;
    }

    private static uint Int(byte[] data, int at) => (uint)(data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3]);

    private static uint Crc(byte[] data, int start, int count)
    {
        uint crc = 0xFFFFFFFF;
        for (int i = start; i < start + count; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}

public class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    // In pixels from the rect's corner, as Unity reports it.
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; }
    public Vector4 border { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
        Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
        SpriteMeshType meshType, Vector4 border)
    {
        if (texture == null) return null;
        return new Sprite
        {
            texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border,
            pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height)
        };
    }
}
