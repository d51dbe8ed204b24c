// Stand-in for Atlas core (povmodding.atlascore): cluster registry, taken nodes read from PoV's tree "povmodding.atlas", node effects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PovAtlas
{
    public enum NodeKind { Central, Small, Notable, Keystone }

    public sealed class Node
    {
        public string Id, English, Russian, Description, RussianDescription;
        public NodeKind Kind;
        public string[] Links = Array.Empty<string>();
        public Dictionary<string, float> Effects = new Dictionary<string, float>();
        public float X, Y;
        public Sprite Icon;
    }

    public sealed class EffectDisplay
    {
        public string Key, English, Russian;
        public bool Difficulty;
        public Func<float, bool, string> Format;
    }

    public sealed class Cluster
    {
        public string Id, English, Russian;
        public int Maximum;
        public Func<int> Earned;
        public Func<bool, string> Progress;
        public EffectDisplay[] EffectDisplays = Array.Empty<EffectDisplay>();
        public Node[] Nodes = Array.Empty<Node>();
    }

    public static class Plugin
    {
        public const string Guid = "povmodding.atlascore";
        private static readonly Version[] Supported = { new Version(7, 2, 1), new Version(7, 3, 0) };
        public static bool SupportsPovVersion(Version version) => version != null && Supported.Any(v => v.Major == version.Major && v.Minor == version.Minor && v.Build == version.Build);
    }

    public static class Atlas
    {
        public const string Tree = "povmodding.atlas";
        private static readonly Dictionary<string, Cluster> clusters = new Dictionary<string, Cluster>(StringComparer.Ordinal);

        public static IReadOnlyCollection<Cluster> Clusters => clusters.Values;
        public static void Register(Cluster cluster) => clusters[cluster.Id] = cluster;
        public static void Unregister(string id) => clusters.Remove(id);
        public static Cluster Get(string id) => clusters.TryGetValue(id, out Cluster cluster) ? cluster : null;

        public static bool IsTaken(string cluster, string node) => Valheiman.Api.Trees.Taken(Tree).Contains(cluster + "/" + node);

        /// <summary>Sum of a key over the cluster's taken nodes.</summary>
        public static float Effect(string cluster, string key)
        {
            Cluster found = Get(cluster);
            return found == null ? 0f : found.Nodes.Where(n => IsTaken(cluster, n.Id)).Sum(n => n.Effects.TryGetValue(key, out float value) ? value : 0f);
        }

        /// <summary>The Atlas screen's part: takes nodes while the cluster's earned points allow. Returns what it refused, if anything.</summary>
        public static string Take(string cluster, IEnumerable<string> nodes)
        {
            Cluster found = Get(cluster);
            if (found == null) return "unknown cluster " + cluster;
            var taken = Valheiman.Api.Trees.Taken(Tree).ToList();
            foreach (string node in nodes)
            {
                if (!found.Nodes.Any(n => n.Id == node && n.Kind != NodeKind.Central)) return "unknown node " + node;
                if (taken.Contains(cluster + "/" + node)) continue;
                if (taken.Count(id => id.StartsWith(cluster + "/", StringComparison.Ordinal)) >= found.Earned()) return "not enough points for " + node;
                taken.Add(cluster + "/" + node);
            }
            Valheiman.Api.Trees.Save(Tree, taken);
            return null;
        }
    }
}
