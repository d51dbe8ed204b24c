// Stand-in for Jotunn: network compatibility attribute, config-manager attributes, PrefabManager and GUIManager.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        /// <summary>Raised by the host once ZNetScene holds the vanilla prefabs.</summary>
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, GameObject> added = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private GameObject container;

        /// <summary>Inactive parent that keeps the prefabs made here from waking.</summary>
        private Transform Container
        {
            get
            {
                if (container == null) { container = new GameObject("PrefabContainer"); container.SetActive(false); }
                return container.transform;
            }
        }

        /// <summary>
        /// Jotunn raises OnVanillaPrefabsAvailable by itself once the vanilla prefabs are in
        /// ZNetScene; in this stub the event never fires unless this raiser is called.
        /// </summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name)
        {
            if (added.TryGetValue(name, out GameObject prefab) && prefab != null) return prefab;
            return ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(name);
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = Cache.GetPrefab<GameObject>(baseName);
            if (source == null) return null;
            GameObject clone = UnityEngine.Object.Instantiate(source, Container);
            clone.name = name;
            return clone;
        }

        public GameObject CreateEmptyPrefab(string name, bool addMonoBehaviour = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Container, false);
            if (addMonoBehaviour) prefab.AddComponent<ZNetView>();
            prefab.AddComponent<BoxCollider>();
            prefab.AddComponent<MeshRenderer>();
            return prefab;
        }

        public void AddPrefab(GameObject prefab)
        {
            added[prefab.name] = prefab;
            ZNetScene.instance?.AddPrefab(prefab);
        }

        public static class Cache
        {
            /// <summary>Game assets by name: ZNetScene's prefabs, then any live object of that type with that name.</summary>
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                // Jotunn's cache searches all loaded objects of the type; this stub looks only in
                // ZNetScene and the host-filled Assets dictionary.
                if (typeof(T) == typeof(GameObject) && ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) is T prefab) return prefab;
                return Assets.TryGetValue(name, out UnityEngine.Object asset) ? asset as T : null;
            }

            /// <summary>Assets the host lends by name (materials, sprites).</summary>
            public static readonly Dictionary<string, UnityEngine.Object> Assets = new Dictionary<string, UnityEngine.Object>(StringComparer.Ordinal);
        }
    }

    public sealed class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        /// <summary>The GUI root that windows are built under; set by the host.</summary>
        public static GameObject CustomGUIFront { get; set; }
        /// <summary>True on a dedicated server without graphics.</summary>
        public static bool Headless { get; set; }
        public static bool InputBlocked { get; private set; }
        private static int blocks;

        public TMP_FontAsset TMP_AveriaSansLibre { get; } = new TMP_FontAsset { name = "Averia Sans Libre" };

        /// <summary>
        /// Jotunn works this out from the absence of a graphics device; this stub just returns the
        /// flag the host sets.
        /// </summary>
        public static bool IsHeadless() => Headless;

        public static void BlockInput(bool block)
        {
            blocks = Math.Max(0, blocks + (block ? 1 : -1));
            InputBlocked = blocks > 0;
        }

        public Sprite GetSprite(string name) => PrefabManager.Cache.GetPrefab<Sprite>(name);
    }
}
