/*
 * Loads PNG sprites embedded in the assembly and caches them by folder and id, so each image is
 * decoded only once. Get, MapIcon and Window differ only in the folder they choose.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PovStrongboxes;

internal static class StrongboxSprites
{
    private static readonly Dictionary<string, Sprite> Sprites = new();

    internal static Sprite Get(string id) => Load("Atlas", id);
    internal static Sprite MapIcon() => Load("Map", "chest");
    internal static Sprite Window(string id, float border = 0f) => Load("Window", id, border);

    private static Sprite Load(string folder, string id, float border = 0f)
    {
        string full = folder + "." + id;
        if (Sprites.TryGetValue(full, out var sprite)) return sprite;
        // For folder Atlas and id gem, the resource name is PovStrongboxes.Atlas.gem.png.
        using var stream = typeof(StrongboxSprites).Assembly.GetManifestResourceStream("PovStrongboxes." + full + ".png");
        if (stream == null) throw new System.InvalidOperationException("Missing Strongbox sprite: " + id);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
        {
            name = "PovStrongboxes_" + id, wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear
        };
        // The final true makes the texture non-readable after upload. If decoding fails, the
        // texture is destroyed and nothing is cached, so the next call tries again.
        if (!ImageConversion.LoadImage(texture, copy.ToArray(), true))
        {
            Object.Destroy(texture);
            throw new System.InvalidOperationException("Invalid Strongbox sprite: " + id);
        }
        // The pivot is centred at 100 pixels per unit. Border applies the same nine-slice inset to
        // all four sides.
        sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
            Vector2.one * 0.5f, 100f, 0, SpriteMeshType.FullRect, Vector4.one * border);
        Sprites.Add(full, sprite);
        return sprite;
    }
}
