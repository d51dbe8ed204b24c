/*
 * Checks plug-in start and shutdown against a hosted world. At start it covers the config sections
 * written and the registered atlas cluster, content name, loot tables, box and journal prefabs and
 * damage patch. It also checks config clamping and key carry-over across two starts, the
 * supported-version gate and the settings parsers on their own config file. The last tests check
 * the window art for each UI style and that quitting removes what start added.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using PovAtlas;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PovStrongboxes.Tests;

public sealed class WorldStartTests : WorldTest
{
    [Fact]
    public void StartBindsConfigAndRegistersAtlasContentTablesPrefabsAndPatches()
    {
        Start();
        string config = File.ReadAllText(ConfigFile);
        // Every listed section must appear in the written config after a default start.
        foreach (string section in new[] { "World", "Events", "Encounter", "Multiplayer", "Guardian visuals", "Rewards", "UI", "Diagnostics", "Rarity weights", "Box weights", "Waves Unique", "Group DeepNorth" })
            Assert.Contains("[" + section + "]", config);
        Cluster cluster = Atlas.Get("povmodding.strongboxes");
        Assert.Equal(25, cluster.Nodes.Length);
        Assert.All(cluster.Nodes, node => Assert.True(node.Icon is not null));
        Assert.Equal("Strongboxes", Valheiman.Api.Content.NameOf("povmodding.strongboxes"));
        // Loot table ids are compared without the "povstrongboxes." prefix and sorted, so
        // registration order does not matter.
        Assert.Equal(new[] { "armour", "currency", "gems", "runes", "weapons" }, Valheiman.Api.Loot.Tables.Keys.Select(id => id.Substring("povstrongboxes.".Length)).OrderBy(id => id));
        GameObject box = ZNetScene.instance.GetPrefab("PovStrongbox_World");
        Assert.Equal(Vector3.one * 1.5f, box.transform.localScale);
        // The world box prefab carries no Container or Piece, only the strongbox components.
        Assert.Null(box.GetComponent<Container>());
        Assert.Null(box.GetComponent<Piece>());
        Assert.NotNull(box.GetComponent<StrongboxObject>());
        Assert.NotNull(box.GetComponent<BoxAppearance>());
        Assert.NotNull(ZNetScene.instance.GetPrefab("PovStrongbox_Journal"));
        Assert.Contains("povmodding.strongboxes", Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), nameof(Character.ApplyDamage))).Owners);
        // A clean start must log no warnings.
        Assert.DoesNotContain(Log, line => line.StartsWith("Warning"));
    }

    [Fact]
    public void SecondStartReadsEditedValuesBackClampedAndCarriesTheOldHuginKey()
    {
        Start("[Events]; CheckIntervalSeconds = 5; MaxRadius = 120; [UI]; HuginTutorial = false");
        // A CheckIntervalSeconds of 5 is read back as 10, while MaxRadius 120 is kept as written.
        Assert.Equal(10, Boxes.Instance.Settings.CheckSeconds.Value);
        Assert.Equal(120, Boxes.Instance.Settings.MaxRange.Value);
        Assert.False(Boxes.Instance.Settings.EnableHuginTutorial.Value);
        string config = File.ReadAllText(ConfigFile);
        // Removing the new key name first leaves only the old "HuginTutorial = " to look for. Its
        // false value must carry into EnableHuginTutorial and survive a second start with no
        // config argument.
        Assert.DoesNotContain("HuginTutorial = ", config.Replace("EnableHuginTutorial = ", ""));
        World.Quit();
        Start();
        Assert.Equal(120, Boxes.Instance.Settings.MaxRange.Value);
        Assert.False(Boxes.Instance.Settings.EnableHuginTutorial.Value);
    }

    [Theory]
    [InlineData("7.3.0", true)]
    [InlineData("7.0.0", false)]
    public void OnlySupportedPovVersionsEnableThePlugIn(string version, bool enabled)
    {
        Start(pov: version);
        Assert.Equal(enabled, Boxes.Instance.enabled);
        Assert.Equal(enabled, Atlas.Get("povmodding.strongboxes") != null);
        // An unsupported version logs one warning naming that version and the two supported ones.
        Assert.Equal(!enabled, Log.Contains("Warning: Path of Valheiman " + version + " is unsupported. Install 7.2.1 or 7.3.0."));
    }

    [Fact]
    public void BaseLootWeightsFallBackOnBadStringsAndWavesAddTheBiomeExtra()
    {
        // A standalone config file on a random temp path, not saved on creation, feeds Settings
        // directly without a world.
        var config = new ConfigFile(Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + ".cfg"), false);
        var settings = new Settings(config);
        var weights = config.Bind("Rewards", "BaseCountWeights", "");
        // Spaces are tolerated. Five values, a non-number, or all zeros each fall back to
        // LootModel.DefaultBase.
        foreach (var (text, expected) in new[] { ("1, 2,3,4,5,6", new[] { 1, 2, 3, 4, 5, 6 }), ("1,2,3,4,5", LootModel.DefaultBase), ("1,2,x,4,5,6", LootModel.DefaultBase), ("0,0,0,0,0,0", LootModel.DefaultBase) })
        {
            weights.Value = text;
            Assert.Equal(expected, settings.BaseLootWeights());
        }
        // Two extra swamp guardians shift both wave bounds by 2 compared with ocean, which has no
        // biome group.
        config.Bind("Group Swamp", "ExtraGuardiansPerWave", 0).Value = 2;
        WaveSetup swamp = settings.WaveSettings(Heightmap.Biome.Swamp, Grade.Rare), ocean = settings.WaveSettings(Heightmap.Biome.Ocean, Grade.Rare);
        Assert.Equal((ocean.Minimum + 2, ocean.Maximum + 2), (swamp.Minimum, swamp.Maximum));
        Assert.False(settings.HasBiome(Heightmap.Biome.Ocean));
    }

    [Theory]
    [InlineData("Inherit", "PovStrongboxes_panel")]
    [InlineData("Custom", "PovStrongboxes_panel")]
    [InlineData("Vanilla", "woodpanel_settings")]
    public void WindowStyleDecidesTheWindowArt(string style, string texture)
    {
        StartTest("[UI]; Style = " + style);
        Spawn("magic");
        World.Run("use");
        Image art = Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<Image>().First(image => image.name == "WindowArt");
        Assert.Equal(texture, art.sprite.texture.name);
        // Inherit falls back to Custom and logs why when no theme provider is registered; only
        // Vanilla uses the woodpanel art.
        Assert.Equal(style == "Inherit", Log.Contains("Info: Strongbox UI Inherit -> Custom: no registered UI theme provider."));
    }

    [Fact]
    public void QuitClosesTheWindowAndRemovesPatchesAndTheAtlasCluster()
    {
        StartTest();
        Spawn("magic");
        World.Run("use");
        // The open window blocks input. Quitting must release it, remove the atlas cluster and the
        // patches, and clear Boxes.Instance.
        Assert.True(Jotunn.Managers.GUIManager.InputBlocked);
        World.Run("quit");
        Assert.False(Jotunn.Managers.GUIManager.InputBlocked);
        Assert.Null(Atlas.Get("povmodding.strongboxes"));
        // GetPatchInfo may return null once no patches remain, so the check then treats the owner
        // list as empty.
        Assert.DoesNotContain("povmodding.strongboxes", Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), nameof(Character.ApplyDamage)))?.Owners.ToArray() ?? new string[0]);
        Assert.Null(Boxes.Instance);
    }
}
