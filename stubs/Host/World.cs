// The host's part (stand-in for Valheim's scene start and BepInEx's chainloader): builds a hosted world, loads the plug-in, runs frames.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StandIn
{
    public sealed class WorldOptions
    {
        public string World = "StrongboxWorld", Player = "Viking", Pov = "7.2.1";
        public int Level = 1;
        public bool Russian;
    }

    public sealed partial class World
    {
        public const float FrameSeconds = 0.1f;
        public Player Player { get; private set; }
        public BaseUnityPlugin Plugin { get; private set; }
        private GameObject prefabRoot, pluginObject;
        private long nextPeer = 1000;

        /// <summary>A hosted world with the local player at its centre, the dependencies loaded and the plug-in started.</summary>
        public static World Start(Type pluginType, WorldOptions options)
        {
            var world = new World();
            world.Build(options);
            world.Load(pluginType, options);
            return world;
        }

        private void Build(WorldOptions options)
        {
            PlayerLoop.Reset();
            ResetStatics();
            new ZDOMan(1);
            new ZRoutedRpc();
            new WorldGenerator();
            new Localization(options.Russian ? "Russian" : "English");
            new ZInput();
            Physics.GroundHeight = point => WorldGenerator.instance.GetHeight(point);
            var scene = new GameObject("_NetScene");
            ZNet net = scene.AddComponent<ZNet>();
            net.m_worldName = options.World;
            net.m_worldUID = Math.Abs((long)options.World.GetStableHashCode()) + 1;
            scene.AddComponent<ZNetScene>();
            scene.AddComponent<ZoneSystem>();
            scene.AddComponent<ObjectDB>();
            scene.AddComponent<Game>().m_profile = new PlayerProfile(options.Player);
            scene.AddComponent<Pathfinding>();
            scene.AddComponent<Console>();
            scene.AddComponent<Chat>();
            scene.AddComponent<Menu>();
            ZNet.instance = net;
            prefabRoot = new GameObject("_Prefabs");
            prefabRoot.SetActive(false);
            Prefabs.Build(this);
            BuildInterface();
            Valheiman.Api.Progression.Level = options.Level;
            float ground = WorldGenerator.instance.GetHeight(Vector3.zero);
            Player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(0f, ground, 0f), Quaternion.identity).GetComponent<Player>();
            Player.m_playerName = options.Player;
            Player.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerID, (long)Math.Abs(options.Player.GetStableHashCode()) + 1);
            Player.m_localPlayer = Player;
        }

        private static void ResetStatics()
        {
            Chainloader.PluginInfos.Clear();
            Valheiman.Api.Loot.Tables.Clear();
            Valheiman.Api.Content.Reset();
            PassiveTree.Loot.LootCatalog.Currency.Clear();
            PassiveTree.Loot.LootCatalog.Uniques.Clear();
            PassiveTree.Loot.LootCatalog.RarityByLevel.Clear();
            PassiveTree.Loot.LootSystem.Disabled = false;
            PassiveTree.Loot.LootSystem.Closed.Clear();
            PassiveTree.CraftQuestItemAdapters.Kills = PassiveTree.CraftQuestItemAdapters.DropContexts = 0;
            Terminal.ClearCommands();
            ZInput.Pressed.Clear();
            GUIUtility.systemCopyBuffer = "";
            Raven.m_tutorialsEnabled = true;
        }

        private void BuildInterface()
        {
            var front = new GameObject("GUIFront", typeof(RectTransform));
            ((RectTransform)front.transform).sizeDelta = new Vector2(1920f, 1080f);
            GUIManager.CustomGUIFront = front;
            front.AddComponent<Minimap>();
            foreach (string name in new[] { "woodpanel_settings", "text_field", "button", "button_highlight" })
                PrefabManager.Cache.Assets[name] = Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0, 0, 64, 64), Vector2.one * 0.5f, 100f, 0, SpriteMeshType.FullRect, Vector4.one * 12f);
            PrefabManager.Cache.Assets["litpanel"] = new Material(Shader.Find("UI/Lit")) { name = "litpanel" };
            var tooltip = Prefab("InventoryTooltip");
            var background = new GameObject("bkg_background", typeof(RectTransform));
            background.transform.SetParent(tooltip.transform, false);
            background.AddComponent<Image>().sprite = (Sprite)PrefabManager.Cache.Assets["woodpanel_settings"];
            foreach (var (label, font) in new[] { ("Topic", "Norse Bold"), ("Text", "Averia Serif Libre") })
            {
                var text = new GameObject(label, typeof(RectTransform));
                text.transform.SetParent(tooltip.transform, false);
                text.AddComponent<TextMeshProUGUI>().font = new TMP_FontAsset { name = font };
            }
            var element = Prefab("InventoryElement");
            var tip = new GameObject("tooltip");
            tip.transform.SetParent(element.transform, false);
            tip.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
            var gui = new GameObject("InventoryGui");
            gui.transform.SetParent(front.transform, false);
            gui.AddComponent<InventoryGui>().m_playerGrid = gui.AddComponent<InventoryGrid>();
            InventoryGui.instance.m_playerGrid.m_elementPrefab = element;
            var ravens = Prefab("Ravens");
            foreach (bool munin in new[] { false, true })
            {
                var raven = new GameObject(munin ? "Munin" : "Hugin");
                raven.transform.SetParent(ravens.transform, false);
                raven.AddComponent<Raven>().m_isMunin = munin;
            }
            new GameObject("Tutorial").AddComponent<Tutorial>().m_ravenPrefab = ravens;
        }

        /// <summary>A template under the inactive prefab root.</summary>
        internal GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(prefabRoot.transform, false);
            return prefab;
        }

        private void Load(Type pluginType, WorldOptions options)
        {
            Chainloader.PluginInfos["treextr.pathofvalheiman"] = Info("treextr.pathofvalheiman", "Path of Valheiman", options.Pov);
            Chainloader.PluginInfos["povmodding.atlascore"] = Info("povmodding.atlascore", "Atlas core", "0.3.8");
            Chainloader.PluginInfos["com.jotunn.jotunn"] = Info("com.jotunn.jotunn", "Jotunn", "2.30.3");
            // Unlike BepInEx's chainloader, which finds plug-ins by scanning assemblies and
            // creates each one itself, here the plug-in component is added directly, and the three
            // dependency entries above carry only metadata with no Instance.
            Valheiman.PovPlugin.Load();
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            pluginObject = new GameObject("BepInEx_Manager");
            Plugin = (BaseUnityPlugin)pluginObject.AddComponent(pluginType);
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = Plugin };
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Frame();
        }

        private static PluginInfo Info(string guid, string name, string version) => new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };

        /// <summary>One frame of the given length; keys pressed for it are released after it.</summary>
        public void Frame(float seconds = FrameSeconds)
        {
            PlayerLoop.Step(seconds);
            ZInput.Pressed.Clear();
            ZInput.Buttons.Clear();
        }

        /// <summary>Runs frames for the given seconds; in real time the clock that the plug-in reads passes too.</summary>
        public void Wait(float seconds, bool realTime)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (float passed = 0f; passed < seconds; passed += FrameSeconds)
            {
                Frame();
                if (realTime) System.Threading.Thread.Sleep(Math.Max(0, (int)((passed + FrameSeconds) * 1000 - clock.ElapsedMilliseconds)));
            }
        }

        /// <summary>Another player present at a spot: a peer with a character ZDO.</summary>
        public ZNetPeer AddPeer(string name, float x, float z)
        {
            long uid = ++nextPeer;
            var position = new Vector3(x, WorldGenerator.instance.GetHeight(new Vector3(x, 0f, z)), z);
            ZDO character = ZDOMan.instance.CreateNewZDO(position, "Player".GetStableHashCode());
            character.SetOwner(uid);
            character.Set(ZDOVars.s_playerID, (long)Math.Abs(name.GetStableHashCode()) + 1);
            character.Set(ZDOVars.s_health, 100f);
            var peer = new ZNetPeer { m_uid = uid, m_characterID = character.m_uid, m_playerName = name };
            ZNet.instance.m_peers.Add(peer);
            return peer;
        }

        /// <summary>Moves the player and its ZDO together, as a teleport does, so the scene keeps the player loaded.</summary>
        public void MovePlayer(float x, float z)
        {
            Player.transform.position = new Vector3(x, WorldGenerator.instance.GetHeight(new Vector3(x, 0f, z)), z);
            Player.GetComponent<ZNetView>().GetZDO().SetPosition(Player.transform.position);
        }

        /// <summary>Shuts the game down and unloads everything, the plug-in with it.</summary>
        public void Quit()
        {
            Game.instance?.Shutdown();
            if (pluginObject != null) UnityEngine.Object.DestroyImmediate(pluginObject);
            Valheiman.PovPlugin.Unload();
            PlayerLoop.Reset();
        }
    }
}
