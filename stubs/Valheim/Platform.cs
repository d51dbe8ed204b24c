// Stand-in for Valheim's Splatform user ids and SoftReferenceableAssets loader.
using System;
using System.Collections.Generic;

namespace Splatform
{
    public readonly struct PlatformUserID
    {
        public PlatformUserID(string id) => Id = id;
        public string Id { get; }
    }
}

namespace SoftReferenceableAssets
{
    public enum LoadResult { Success, Failed }

    public readonly struct AssetID : IEquatable<AssetID>
    {
        private readonly Guid value;
        private AssetID(Guid value) => this.value = value;
        public static bool TryParse(string text, out AssetID id)
        {
            bool parsed = Guid.TryParseExact(text, "N", out Guid guid);
            id = new AssetID(guid);
            return parsed;
        }
        public bool Equals(AssetID other) => value == other.value;
        public override bool Equals(object obj) => obj is AssetID other && Equals(other);
        public override int GetHashCode() => value.GetHashCode();
    }

    /// <summary>Assets the host has in its bundles, by id.</summary>
    public static class AssetBundles
    {
        public static readonly Dictionary<AssetID, UnityEngine.Object> Loaded = new();
    }

    public sealed class SoftReference<T> where T : UnityEngine.Object
    {
        private readonly AssetID id;
        public SoftReference(AssetID id) => this.id = id;
        public T Asset { get; private set; }
        public LoadResult Load()
        {
            Asset = AssetBundles.Loaded.TryGetValue(id, out UnityEngine.Object asset) ? asset as T : null;
            return Asset != null ? LoadResult.Success : LoadResult.Failed;
        }
        public void Release() => Asset = null;
    }
}
