// The host's part (stand-in for Valheim's vanilla prefabs): the chest, the player, creatures of every biome, effects and items.
using System;
using UnityEngine;

namespace StandIn
{
    internal static class Prefabs
    {
        private static readonly (string Name, Heightmap.Biome Biome, float Health, string Drop)[] Creatures =
        {
            ("Greyling", Heightmap.Biome.Meadows, 20f, "Resin"), ("Neck", Heightmap.Biome.Meadows, 25f, "NeckTail"), ("Greydwarf", Heightmap.Biome.Meadows, 40f, "GreydwarfEye"),
            ("Greydwarf_Elite", Heightmap.Biome.BlackForest, 300f, "GreydwarfEye"), ("Skeleton", Heightmap.Biome.BlackForest, 60f, "BoneFragments"),
            ("Draugr", Heightmap.Biome.Swamp, 100f, "Entrails"), ("Blob", Heightmap.Biome.Swamp, 50f, "Ooze"), ("Wolf", Heightmap.Biome.Mountain, 80f, "WolfPelt"),
            ("Fenring", Heightmap.Biome.Mountain, 150f, "WolfPelt"), ("Goblin", Heightmap.Biome.Plains, 175f, "BlackMetalScrap"), ("Deathsquito", Heightmap.Biome.Plains, 10f, "Needle"),
            ("GoblinShaman", Heightmap.Biome.Plains, 100f, "BlackMetalScrap"), ("Seeker", Heightmap.Biome.Mistlands, 200f, "Carapace"), ("Tick", Heightmap.Biome.Mistlands, 50f, "Carapace"),
            ("SeekerBrood", Heightmap.Biome.Mistlands, 40f, "Carapace"), ("Charred_Twitcher", Heightmap.Biome.AshLands, 150f, "CharredBone"),
            ("Charred_Melee", Heightmap.Biome.AshLands, 600f, "CharredBone"), ("Charred_Archer", Heightmap.Biome.AshLands, 300f, "CharredBone"), ("Ulv", Heightmap.Biome.DeepNorth, 300f, "WolfPelt")
        };

        private static readonly (string Name, ItemDrop.ItemData.ItemType Type, Heightmap.Biome Biome, int Stack)[] Items =
        {
            ("PT_RuneOfSpark", ItemDrop.ItemData.ItemType.Misc, Heightmap.Biome.Meadows, 50), ("PT_RuneOfWeaving", ItemDrop.ItemData.ItemType.Misc, Heightmap.Biome.Meadows, 50),
            ("PT_RuneOfChange", ItemDrop.ItemData.ItemType.Misc, Heightmap.Biome.Meadows, 50), ("PT_RuneOfJarl", ItemDrop.ItemData.ItemType.Misc, Heightmap.Biome.Meadows, 50),
            ("PT_RuneOfAscent", ItemDrop.ItemData.ItemType.Misc, Heightmap.Biome.Meadows, 50), ("PT_GreatRuneOfOblivion", ItemDrop.ItemData.ItemType.Misc, Heightmap.Biome.Meadows, 20),
            ("PT_GreatRuneOfFate", ItemDrop.ItemData.ItemType.Misc, Heightmap.Biome.Meadows, 20), ("PT_RuneOfInsight", ItemDrop.ItemData.ItemType.Misc, Heightmap.Biome.Meadows, 50),
            ("PT_OrbOfChance", ItemDrop.ItemData.ItemType.Misc, Heightmap.Biome.Meadows, 20), ("PT_OrbOfScouring", ItemDrop.ItemData.ItemType.Misc, Heightmap.Biome.BlackForest, 20),
            ("PT_GemFireball", ItemDrop.ItemData.ItemType.Misc, Heightmap.Biome.Meadows, 1), ("PT_GemFrostNova", ItemDrop.ItemData.ItemType.Misc, Heightmap.Biome.Meadows, 1),
            ("PT_UniqueWolfFang", ItemDrop.ItemData.ItemType.OneHandedWeapon, Heightmap.Biome.Meadows, 1), ("PT_UniqueStormHelm", ItemDrop.ItemData.ItemType.Helmet, Heightmap.Biome.Swamp, 1),
            ("Coins", ItemDrop.ItemData.ItemType.Misc, Heightmap.Biome.Meadows, 999),
            ("AxeStone", ItemDrop.ItemData.ItemType.OneHandedWeapon, Heightmap.Biome.Meadows, 1), ("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Heightmap.Biome.Meadows, 1),
            ("Bow", ItemDrop.ItemData.ItemType.Bow, Heightmap.Biome.Meadows, 1), ("ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest, Heightmap.Biome.Meadows, 1),
            ("HelmetLeather", ItemDrop.ItemData.ItemType.Helmet, Heightmap.Biome.Meadows, 1), ("ShieldWood", ItemDrop.ItemData.ItemType.Shield, Heightmap.Biome.Meadows, 1),
            ("SwordBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Heightmap.Biome.BlackForest, 1), ("ArmorBronzeChest", ItemDrop.ItemData.ItemType.Chest, Heightmap.Biome.BlackForest, 1),
            ("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Heightmap.Biome.Swamp, 1), ("ArmorIronChest", ItemDrop.ItemData.ItemType.Chest, Heightmap.Biome.Swamp, 1),
            ("SwordSilver", ItemDrop.ItemData.ItemType.OneHandedWeapon, Heightmap.Biome.Mountain, 1), ("ArmorWolfChest", ItemDrop.ItemData.ItemType.Chest, Heightmap.Biome.Mountain, 1),
            ("SwordBlackmetal", ItemDrop.ItemData.ItemType.OneHandedWeapon, Heightmap.Biome.Plains, 1), ("ArmorPaddedCuirass", ItemDrop.ItemData.ItemType.Chest, Heightmap.Biome.Plains, 1),
            ("SwordMistwalker", ItemDrop.ItemData.ItemType.OneHandedWeapon, Heightmap.Biome.Mistlands, 1), ("ArmorCarapaceChest", ItemDrop.ItemData.ItemType.Chest, Heightmap.Biome.Mistlands, 1),
            ("SwordNiedhogg", ItemDrop.ItemData.ItemType.OneHandedWeapon, Heightmap.Biome.AshLands, 1), ("ArmorFlametalChest", ItemDrop.ItemData.ItemType.Chest, Heightmap.Biome.AshLands, 1),
            ("SwordCheat", ItemDrop.ItemData.ItemType.OneHandedWeapon, Heightmap.Biome.Meadows, 1), ("HelmetOdin", ItemDrop.ItemData.ItemType.Helmet, Heightmap.Biome.Meadows, 1),
            ("Wood", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.Meadows, 50), ("Flint", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.Meadows, 50),
            ("LeatherScraps", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.Meadows, 50), ("Resin", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.Meadows, 50),
            ("NeckTail", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.Meadows, 20), ("GreydwarfEye", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.Meadows, 50),
            ("FineWood", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.BlackForest, 50), ("CopperOre", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.BlackForest, 30),
            ("TinOre", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.BlackForest, 30), ("BoneFragments", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.BlackForest, 50),
            ("IronScrap", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.Swamp, 30), ("Guck", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.Swamp, 50),
            ("Entrails", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.Swamp, 50), ("Ooze", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.Swamp, 50),
            ("SilverOre", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.Mountain, 30), ("WolfPelt", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.Mountain, 50),
            ("BlackMetalScrap", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.Plains, 30), ("Flax", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.Plains, 50),
            ("Needle", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.Plains, 50), ("Carapace", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.Mistlands, 50),
            ("Eitr", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.Mistlands, 50), ("FlametalOreNew", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.AshLands, 30),
            ("CharredBone", ItemDrop.ItemData.ItemType.Material, Heightmap.Biome.AshLands, 50)
        };

        internal static void Build(World world)
        {
            var scene = ZNetScene.instance;
            var db = ObjectDB.instance;
            foreach (var item in Items)
            {
                GameObject prefab = world.Prefab(item.Name);
                prefab.AddComponent<ZNetView>().m_persistent = true;
                prefab.layer = LayerMask.NameToLayer("item");
                var drop = prefab.AddComponent<ItemDrop>();
                // Fills only the name, description, type, biome, stack size and quest flag, with
                // one blank 32×32 sprite named after the item as its icon; the game's shared item
                // data also holds weight, durability, damages and real icon art.
                drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_name = "$item_" + item.Name.ToLowerInvariant(), m_description = "$item_" + item.Name.ToLowerInvariant() + "_description",
                    m_itemType = item.Type, m_biome = item.Biome, m_maxStackSize = item.Stack, m_questItem = item.Name == "HelmetOdin",
                    m_icons = new[] { Sprite.Create(new Texture2D(32, 32) { name = item.Name }, new Rect(0, 0, 32, 32), Vector2.one * 0.5f) }
                };
                Localization.instance.AddWord("item_" + item.Name.ToLowerInvariant(), item.Name);
                Localization.instance.AddWord("item_" + item.Name.ToLowerInvariant() + "_description", item.Type + " of the " + item.Biome + ".");
                prefab.AddComponent<Rigidbody>();
                prefab.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
                db.m_items.Add(prefab);
                scene.AddPrefab(prefab);
            }
            foreach (var creature in Creatures)
            {
                GameObject prefab = world.Prefab(creature.Name);
                prefab.AddComponent<ZNetView>();
                prefab.layer = LayerMask.NameToLayer("character");
                var character = prefab.AddComponent<Humanoid>();
                character.m_name = creature.Name;
                character.m_health = creature.Health;
                prefab.AddComponent<MonsterAI>();
                prefab.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = db.GetItemPrefab(creature.Drop) });
                prefab.AddComponent<CapsuleCollider>().height = 1.8f;
                Visual(prefab, new Color(0.55f, 0.5f, 0.45f));
                scene.AddPrefab(prefab);
            }
            GameObject player = world.Prefab("Player");
            player.AddComponent<ZNetView>().m_persistent = true;
            player.layer = LayerMask.NameToLayer("character");
            player.AddComponent<Player>().m_health = 100f;
            player.AddComponent<CapsuleCollider>().height = 1.8f;
            Visual(player, new Color(0.8f, 0.7f, 0.6f));
            scene.AddPrefab(player);
            scene.AddPrefab(Chest(world));
            foreach (string effect in new[] { "fx_guardstone_activate", "fx_guardstone_deactivate", "sfx_chest_open", "sfx_spawn", "vfx_spawn" })
            {
                GameObject prefab = world.Prefab(effect);
                // Each effect is only a Light, red for vfx names and yellow otherwise; the game's
                // sfx prefabs play sounds and its vfx prefabs show particles.
                prefab.AddComponent<Light>().color = effect.StartsWith("vfx", StringComparison.Ordinal) ? Color.red : Color.yellow;
                scene.AddPrefab(prefab);
            }
        }

        private static GameObject Chest(World world)
        {
            GameObject chest = world.Prefab("piece_chest_private");
            chest.AddComponent<ZNetView>().m_persistent = true;
            chest.layer = LayerMask.NameToLayer("piece");
            chest.AddComponent<Container>().m_name = "$piece_chestprivate";
            chest.AddComponent<WearNTear>();
            chest.AddComponent<Piece>().m_name = "$piece_chestprivate";
            var body = chest.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, 0.4f, 0f);
            body.size = new Vector3(1.2f, 0.8f, 0.8f);
            foreach (string part in new[] { "privatechesttop_open", "privatechesttop_closed" })
            {
                var lid = new GameObject(part);
                lid.transform.SetParent(chest.transform, false);
                lid.transform.localPosition = new Vector3(0f, 0.75f, 0f);
                // The lids are meshes with bounds but no vertices, so nothing is drawn; only which
                // lid is active shows whether the chest is open or closed.
                lid.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = part, bounds = new Bounds(new Vector3(0f, 0.1f, 0f), new Vector3(1.2f, 0.2f, 0.8f)) };
                lid.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = part, color = new Color(0.45f, 0.3f, 0.2f) };
                lid.SetActive(part.EndsWith("closed", StringComparison.Ordinal));
            }
            return chest;
        }

        private static void Visual(GameObject prefab, Color color)
        {
            var visual = new GameObject("Visual");
            visual.transform.SetParent(prefab.transform, false);
            var material = new Material(Shader.Find("Custom/Creature")) { name = prefab.name };
            material.SetColor(Shader.PropertyToID("_Color"), color);
            // The renderer holds only a tinted material, with no mesh or bones, in place of the
            // creature's model.
            visual.AddComponent<SkinnedMeshRenderer>().sharedMaterials = new[] { material };
        }
    }
}
