// Stand-in for Valheim's creatures and items: Character, Humanoid, Player, MonsterAI, CharacterDrop, HitData, Inventory, ItemDrop, ObjectDB.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }
    public float m_damage;
    public Vector3 m_point;
    public ZDOID m_attacker;
    public Character GetAttacker()
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(m_attacker);
        GameObject go = zdo == null ? null : ZNetScene.instance?.FindInstance(zdo);
        return go == null ? null : go.GetComponent<Character>();
    }
    public void SetAttacker(Character attacker) => m_attacker = attacker == null ? ZDOID.None : attacker.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 100f;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public int m_level = 1;
    public float m_damageMultiplier = 1f;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        ZDO zdo = m_nview == null ? null : m_nview.GetZDO();
        if (zdo != null && zdo.GetFloat(ZDOVars.s_health, -1f) < 0f) zdo.Set(ZDOVars.s_health, m_health);
    }

    private ZDO Data => m_nview == null ? null : m_nview.GetZDO();
    public bool IsBoss() => m_boss;
    public float GetHealth() => Data?.GetFloat(ZDOVars.s_health, m_health) ?? m_health;
    public void SetHealth(float health) => Data?.Set(ZDOVars.s_health, health);
    /// <summary>
    /// Health is always set to the new maximum here, whereas Valheim's SetMaxHealth only lowers
    /// health when it is above the new maximum.
    /// </summary>
    public void SetMaxHealth(float health) { Data?.Set("max_health", health); SetHealth(health); }
    public virtual bool IsDead() => GetHealth() <= 0f;

    /// <summary>Hits this creature: the owner takes the damage through RPC_Damage.</summary>
    public void Damage(HitData hit) => RPC_Damage(ZDOMan.GetSessionID(), hit);

    /// <summary>Creatures hitting a player deal damage scaled by the players nearby.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        // Damage calls this directly on the calling machine, so a hit made where this creature is
        // not owned is dropped here, whereas Valheim sends the Damage RPC over the network to the
        // owner.
        if (IsDead() || m_nview == null || !m_nview.IsOwner()) return;
        float scale = Game.instance.GetDifficultyDamageScalePlayer(transform.position);
        if (this is Player && !(hit.GetAttacker() is Player)) hit.m_damage *= scale;
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    /// <summary>Players' hits on creatures are scaled by the players nearby; a creature at 0 health dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        // showDamageText and triggerEffects are ignored in this stub; Valheim uses them to show
        // floating damage text and play hit effects.
        if (IsDead()) return;
        float scale = Game.instance.GetDifficultyDamageScaleEnemy(transform.position);
        float damage = hit.GetAttacker() is Player ? hit.m_damage * scale : hit.m_damage;
        if (mod == HitData.DamageModifier.Immune || mod == HitData.DamageModifier.Ignore) damage = 0f;
        SetHealth(Mathf.Max(0f, GetHealth() - damage));
        if (GetHealth() <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        GetComponent<CharacterDrop>()?.OnDeath();
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey)) ZoneSystem.instance?.SetGlobalKey(m_defeatSetGlobalKey);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
}

public sealed class PlayerProfile
{
    private readonly string name;
    public PlayerProfile(string name) => this.name = name;
    public string GetName() => name;
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    public readonly Dictionary<string, string> m_customData = new();
    public readonly HashSet<string> m_shownTutorials = new();
    public string m_playerName = "";
    public bool m_ghostMode;
    /// <summary>Messages shown on the HUD, oldest first.</summary>
    public readonly List<string> m_messages = new();

    protected override void Awake() { base.Awake(); s_players.Add(this); }
    private void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public static List<Player> GetAllPlayers() => s_players.Where(p => p != null).ToList();
    public long GetPlayerID() => GetComponent<ZNetView>()?.GetZDO()?.GetLong(ZDOVars.s_playerID, 0) ?? 0;
    public string GetPlayerName() => m_playerName;
    public bool InGhostMode() => m_ghostMode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveSeenTutorial(string name) => m_shownTutorials.Contains(name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSeenTutorial(string name) => m_shownTutorials.Add(name);

    /// <summary>
    /// amount and icon are ignored, and the text is only recorded and printed, whereas Valheim
    /// passes all of them to MessageHud for the owner's screen.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(msg);
        System.Console.WriteLine("[Message " + type + "] " + msg);
    }
}

/// <summary>A creature's brain: when alerted it walks to where it last sensed its target.</summary>
public sealed class MonsterAI : MonoBehaviour
{
    public float m_speed = 4f;
    private Character m_targetCreature;
    private float m_timeSinceSensedTargetCreature;
    private Vector3 m_lastKnownTargetPos;
    private bool m_beenAtLastPos;
    private bool m_alerted;

    private void Update() { if (GetComponent<ZNetView>()?.IsOwner() == true) UpdateAI(Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt)
    {
        m_timeSinceSensedTargetCreature += dt;
        if (m_targetCreature != null) m_lastKnownTargetPos = m_targetCreature.transform.position;
        if (!m_alerted || m_beenAtLastPos || GetComponent<Character>()?.IsDead() == true) return false;
        Vector3 to = m_lastKnownTargetPos - transform.position;
        to.y = 0f;
        if (to.magnitude > 2f) transform.position += to.normalized * Mathf.Min(m_speed * dt, to.magnitude - 2f);
        else m_beenAtLastPos = true;
        return true;
    }

    public void SetTarget(Character target) => m_targetCreature = target;
    public Character GetTargetCreature() => m_targetCreature;
    public bool IsAlerted() => m_alerted;
    private void SetAlerted(bool alert) => m_alerted = alert;
}

public sealed class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop { public GameObject m_prefab; public int m_amountMax = 1; }
    public List<Drop> m_drops = new();

    /// <summary>
    /// Every drop with a prefab yields exactly m_amountMax, with no chance roll, no random amount
    /// between a minimum and maximum and no level scaling, unlike Valheim's CharacterDrop.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<KeyValuePair<GameObject, int>> GenerateDropList()
        => m_drops.Where(d => d.m_prefab != null).Select(d => new KeyValuePair<GameObject, int>(d.m_prefab, d.m_amountMax)).ToList();

    /// <summary>Drops the generated list as items on the ground.</summary>
    public void OnDeath()
    {
        foreach (var drop in GenerateDropList())
        {
            GameObject item = Instantiate(drop.Key, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            ItemDrop itemDrop = item.GetComponent<ItemDrop>();
            if (itemDrop == null) continue;
            itemDrop.m_itemData.m_stack = drop.Value;
            ItemDrop.SaveToZDO(itemDrop.m_itemData, item.GetComponent<ZNetView>()?.GetZDO());
        }
    }
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    /// <summary>
    /// There is no grid or capacity here, so adding never fails for lack of room, unlike Valheim's
    /// Inventory, which refuses an item when no slot is free.
    /// </summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData stack = m_inventory.FirstOrDefault(i => i.m_dropPrefab == prefab && i.m_stack < i.m_shared.m_maxStackSize);
        if (stack != null && stack.m_stack + amount <= stack.m_shared.m_maxStackSize) { stack.m_stack += amount; return true; }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        m_inventory.Add(item);
        return true;
    }
}

public sealed class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, TwoHandedWeapon, Misc }

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_dlc = "";
            public bool m_questItem;
            public int m_maxStackSize = 1;
            public ItemType m_itemType = ItemType.Material;
            public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
            public Sprite[] m_icons = Array.Empty<Sprite>();
        }

        public SharedData m_shared = new();
        public int m_stack = 1, m_quality = 1, m_worldLevel;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public string GetTooltip() => m_shared.m_description;
    }

    public ItemData m_itemData = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(ZNetView.GetPrefabName(gameObject.name));
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null && zdo.GetInt(ZDOVars.s_stack, 0) > 0) LoadFromZDO(m_itemData, zdo);
    }

    /// <summary>
    /// Only stack, quality, world level and custom data are written, the data as one newline-joined
    /// key=value string; Valheim also saves durability, variant and crafter, and keeps custom data
    /// under separate numbered keys.
    /// </summary>
    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        if (item == null || zdo == null) return;
        zdo.Set(ZDOVars.s_stack, item.m_stack);
        zdo.Set("quality", item.m_quality);
        zdo.Set("worldLevel", item.m_worldLevel);
        zdo.Set("customData", string.Join("\n", item.m_customData.Select(pair => pair.Key + "=" + pair.Value)));
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_stack = zdo.GetInt(ZDOVars.s_stack, item.m_stack);
        item.m_quality = zdo.GetInt("quality", item.m_quality);
        item.m_worldLevel = zdo.GetInt("worldLevel", item.m_worldLevel);
        item.m_customData = zdo.GetString("customData", "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('=', 2)).Where(parts => parts.Length == 2).ToDictionary(parts => parts[0], parts => parts[1]);
    }
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item != null && item.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(item => item != null && item.name.GetStableHashCode() == hash);
}
