/*
 * Rolls strongbox loot in two ways. Roll passes a request to Valheiman.Api.Loot.Roll while
 * thread-static fields mark that request as active. Harmony patches on Loot.Context,
 * LootDrops.GearFor, LootDrops.Prefab and LootDrops.CurrencyHere then supply a neutral context, a
 * seeded Random and a biome gear catalog, and filter prefabs and currencies. Mixed drives
 * LootModel.Draw with its own per-category callback instead. Non-public LootDrops and LootExt
 * methods are bound into delegates by reflection when the class initializes. Both paths discard
 * items that fail ValidReward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;
using Random = System.Random;

namespace PovStrongboxes {
  static class GroundLootRoll {
    /// <summary>
    /// Request that Roll is processing on this thread; while it is non-null, the prefab filter and
    /// the context substitution apply. ThreadStatic keeps concurrent rolls apart.
    /// </summary>
    [ThreadStatic] static Valheiman.Api.LootRequest current;
    /// <summary>
    /// Context built by ContextPatch for the current request; GearFor and CurrencyHere recognize it
    /// by reference equality.
    /// </summary>
    [ThreadStatic] static LootDrops.Context sharedContext;
    [ThreadStatic] static Heightmap.Biome currentBiome;
    /// <summary>
    /// Built lazily on the first GearFor call within a Roll and cleared when Roll ends.
    /// </summary>
    [ThreadStatic] static EncounterGear legacyGear;
    /// <summary>
    /// Non-null only while SelectCategory runs OfType.
    /// </summary>
    [ThreadStatic] static LootDrops.Context selecting;

    static readonly Func<LootDrops.Context, List<LootCatalog.EntryDef>> UniquePool =
      Bind<Func<LootDrops.Context, List<LootCatalog.EntryDef>>>("UniquePool");
    static readonly Func<List<LootCatalog.EntryDef>, Random, LootDrops.Reward> UniqueOf =
      Bind<Func<List<LootCatalog.EntryDef>, Random, LootDrops.Reward>>("UniqueOf");
    /// <summary>
    /// OfType lives on LootExt in the assembly that holds Loot; if GetType returns null, the
    /// GetMethod call in Bind throws NullReferenceException during type initialization.
    /// </summary>
    static readonly Func<string, LootDrops.Context, Random, LootDrops.Reward> OfType =
      Bind<Func<string, LootDrops.Context, Random, LootDrops.Reward>>(
        typeof(Valheiman.Api.Loot).Assembly.GetType("PassiveTree.Loot.LootExt"), "OfType");
    static readonly Func<List<ItemDrop.ItemData>, int> Unfiltered =
      Bind<Func<List<ItemDrop.ItemData>, int>>("Unfiltered");

    static T Bind<T>(string method) where T : Delegate {
      return Bind<T>(typeof(LootDrops), method);
    }
    static T Bind<T>(Type type, string method) where T : Delegate {
      // Searches public and non-public static methods; a missing name throws, and CreateDelegate
      // throws if the signature does not match the delegate type.
      MethodInfo m = type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
        ?? throw new MissingMethodException(type.FullName, method);
      return (T)m.CreateDelegate(typeof(T));
    }

    internal static List<ItemDrop.ItemData> Roll(Valheiman.Api.LootRequest request, Heightmap.Biome biome) {
      // Must be set before Loot.Roll so the patches see this request.
      current = request;
      currentBiome = biome;
      try {
        List<ItemDrop.ItemData> items = Valheiman.Api.Loot.Roll(request);
        items.RemoveAll(item => !ValidReward(item));
        return items;
      } finally {
        current = null;
        sharedContext = null;
        legacyGear = null;
      }
    }

    internal static List<ItemDrop.ItemData> Mixed(
        Valheiman.Api.LootRequest request, Heightmap.Biome biome, Encounter encounter,
        string additions, int plainGearPercent, Action<string> trace) {
      List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
      if (LootSystem.Disabled) return items;
      LootCatalog.Ensure();
      // Two contexts: ctx keeps the request level for gear and materializing, while eligibility
      // uses the biome cap. With level 12 and a ceiling of 8, uniques and currency are chosen at
      // level 8.
      LootDrops.Context ctx = NeutralContext(request, biome, request.Level);
      int itemLevel = Math.Min(request.Level, EncounterGear.BiomeCeiling(biome));
      LootDrops.Context eligibility = NeutralContext(request, biome, itemLevel);
      // Item picks are seeded from the request id, separately from the category draw, which is
      // seeded from the encounter seed.
      Random itemRandom = new Random(Seed(request.Id));
      EncounterGear gear = Catalog(biome);
      if (trace != null) {
        foreach (string kind in new[] { "weapons", "armour" }) {
          trace("Strongbox gear " + biome + "/" + kind + ": " +
            string.Join(",", gear.Pool(item => IsGearCategory(item, kind)).Select(item => item.name)));
        }
      }
      (SupplyLoot.Entry, GameObject)[] supplies = SupplyLoot.Pool(biome, itemLevel, additions);
      // The callback returns true only when it added at least one item for the drawn category.
      LootModel.Draw(new Random(Rules.Seed(encounter.Seed, 41, 79)), encounter, category => {
        LootDrops.Reward reward;
        if (category == Prize.Supplies) reward = SupplyLoot.Roll(supplies, itemRandom);
        else if (category == Prize.Unique) reward = UniqueOf(EligibleUniques(eligibility), itemRandom);
        else if (category == Prize.Gear || category == Prize.Armour) {
          if (!LootSystem.Allows(LootSystem.Group.Gear, ctx.Source)) return false;
          // Indexing Categories by (int)category requires Prize's numeric values to match that
          // array's order.
          reward = gear.Draw(ctx, prefab => IsGearCategory(prefab, Categories[(int)category]), itemRandom);
        } else {
          LootSystem.Group group = category == Prize.Gems ? LootSystem.Group.Consumables
            : LootSystem.Group.Currency;
          // Coins skip the group check; Gems are gated as Consumables and every other category as
          // Currency.
          if (category != Prize.Coins && !LootSystem.Allows(group, ctx.Source)) return false;
          reward = SelectCategory(Categories[(int)category], eligibility, itemRandom);
        }
        if (reward == null || !SupplyLoot.AllowedPrefab(reward.Prefab)) return false;
        // Next(100) yields 0 to 99, so a plainGearPercent of 30 makes plain gear 30% likely; 0
        // never does and 100 always does.
        if ((category == Prize.Gear || category == Prize.Armour)
            && SupplyLoot.ValidDrop(reward.Prefab) && itemRandom.Next(100) < plainGearPercent) {
          // Cloning the prefab's item data keeps the shared template unmodified.
          ItemDrop.ItemData plain = reward.Prefab.GetComponent<ItemDrop>().m_itemData.Clone();
          plain.m_dropPrefab = reward.Prefab;
          plain.m_stack = 1;
          plain.m_worldLevel = (byte)Game.m_worldLevel;
          items.Add(plain);
          return true;
        }
        if (category == Prize.Gems) reward.Stack = 1;
        // Next's upper bound is exclusive, so coin stacks range from 8 to 16.
        if (category == Prize.Coins) reward.Stack = itemRandom.Next(8, 17);
        List<ItemDrop.ItemData> materialized = LootDrops.Materialize(ctx, new List<LootDrops.Reward> { reward }, itemRandom);
        Unfiltered(materialized);
        materialized.RemoveAll(item => !ValidReward(item));
        // A reward whose materialized items were all filtered out counts as a failed draw.
        if (materialized.Count == 0) return false;
        items.AddRange(materialized);
        return true;
      });
      return items;
    }

    /// <summary>
    /// Rejects a null item, missing shared data, an empty stack, an invalid drop prefab, or an id
    /// refused by RewardEligibility.
    /// </summary>
    internal static bool ValidReward(ItemDrop.ItemData item) {
      return item?.m_shared != null && item.m_stack > 0
        && SupplyLoot.ValidDrop(item.m_dropPrefab)
        && RewardEligibility.Allows(item.m_dropPrefab.name, item.m_shared.m_dlc, item.m_shared.m_questItem);
    }

    static LootDrops.Reward SelectCategory(string kind, LootDrops.Context context, Random rng) {
      // Marks the context so that CurrencyHere filtering and the Prefab patch apply during OfType.
      selecting = context;
      try { return OfType(kind, context, rng); }
      finally { selecting = null; }
    }

    internal static bool EligibleCurrency(string id, GameObject prefab, bool generated) {
      // A currency with a prefab must pass AllowedPrefab; one without a prefab is allowed only if
      // a currency maker generates it.
      return RewardEligibility.Allows(id, null, false)
        && (prefab != null ? SupplyLoot.AllowedPrefab(prefab) : generated);
    }
    static LootDrops.Context NeutralContext(Valheiman.Api.LootRequest request, Heightmap.Biome biome, int level) {
      return new LootDrops.Context {
        Source = request.Source,
        EventId = request.Id,
        Chest = request.Chest,
        Biome = biome.ToString(),
        Pos = request.Position.Value,
        Level = level,
        Rarity = request.IncreasedRarity
      };
    }

    internal static bool IsGearCategory(GameObject prefab, string kind) {
      // Reuses LootDrops.Kept on a throwaway Reward flagged as gear to test a prefab against a
      // category name.
      return LootDrops.Kept(kind, new LootDrops.Reward { Prefab = prefab, Gear = true });
    }

    internal static EncounterGear Catalog(Heightmap.Biome biome) {
      LootCatalog.Ensure();
      // The candidate list is requested with a null player.
      return new EncounterGear(biome, GearCandidates(null, true));
    }

    internal static List<LootCatalog.EntryDef> EligibleUniques(LootDrops.Context ctx) {
      if (LootSystem.Disabled || !LootSystem.Allows(LootSystem.Group.Uniques, ctx.Source)) {
        return new List<LootCatalog.EntryDef>();
      }
      LootCatalog.Ensure();
      // An entry is kept only if both its minimum level and its craft level are within ctx.Level
      // and its prefab resolves to a valid drop.
      return UniquePool(ctx).Where(entry =>
        entry.MinLevel <= ctx.Level
        && CraftLevel.OfPrefab(entry.Id) <= ctx.Level
        && SupplyLoot.ValidDrop(ObjectDB.instance?.GetItemPrefab(entry.Id))).ToList();
    }

    internal static LootDrops.Reward PickGear(LootDrops.Context ctx, GameObject prefab, Random rng) {
      return RollGear(ctx, new List<GameObject> { prefab }, rng);
    }

    /// <summary>
    /// Order must follow Prize, since Mixed indexes this array by the enum value.
    /// </summary>
    static readonly string[] Categories = { "weapons", "armour", "runes", "gems", "currency", "coins" };
    static readonly Func<string, int> Seed = Bind<Func<string, int>>("SeedOf");
    static readonly Func<Player, bool, List<GameObject>> GearCandidates =
      Bind<Func<Player, bool, List<GameObject>>>("GearCandidates");
    static readonly Func<LootDrops.Context, List<GameObject>, Random, LootDrops.Reward> RollGear =
      Bind<Func<LootDrops.Context, List<GameObject>, Random, LootDrops.Reward>>("GearReward");

    [HarmonyPatch(typeof(LootDrops), nameof(LootDrops.Prefab))]
    static class RewardPrefabPatch {
      static void Postfix(ref GameObject __result) {
        // Nulls any disallowed prefab while either Roll or SelectCategory is active.
        if ((current != null || selecting != null) && !SupplyLoot.AllowedPrefab(__result)) __result = null;
      }
    }

    [HarmonyPatch(typeof(LootDrops), nameof(LootDrops.CurrencyHere))]
    static class RewardCurrencyPatch {
      static void Postfix(LootDrops.Context ctx, LootCatalog.CurrencyDef c, ref bool __result) {
        // Only turns a true result false; other contexts are untouched.
        if (__result && (ctx == selecting || ctx == sharedContext)) {
          __result = EligibleCurrency(c.Id, ObjectDB.instance?.GetItemPrefab(c.Id),
            LootCatalog.CurrencyMakers.ContainsKey(c.Id));
        }
      }
    }

    // Shared-context output is recognized only inside the strongbox request.
    [HarmonyPatch(typeof(Valheiman.Api.Loot), nameof(Valheiman.Api.Loot.Context))]
    static class ContextPatch {
      static bool Prefix(Valheiman.Api.LootRequest q, out Random rng, ref LootDrops.Context __result) {
        rng = null;
        // Returning true runs the original method for any request other than the one Roll is
        // processing.
        if (current != q || current == null) return true;
        // Returning false skips the original; with loot disabled, the caller receives a null
        // context.
        if (LootSystem.Disabled) { __result = null; return false; }
        __result = sharedContext = NeutralContext(q, currentBiome, q.Level);
        // Seeding from the request id makes repeated rolls of the same id reproducible.
        rng = new Random(Seed(q.Id));
        return false;
      }
    }

    [HarmonyPatch(typeof(LootDrops), nameof(LootDrops.GearFor))]
    static class SharedGearPatch {
      static bool Prefix(LootDrops.Context ctx, Func<GameObject, bool> filter, Random rng, ref LootDrops.Reward __result) {
        // Only the context built by ContextPatch is redirected to the biome catalog; other GearFor
        // calls run unchanged.
        if (sharedContext != ctx || sharedContext == null) return true;
        if (legacyGear == null) legacyGear = Catalog(currentBiome);
        __result = legacyGear.Draw(ctx, filter, rng);
        return false;
      }
    }
  }
}
