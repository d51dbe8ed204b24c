/*
 * Covers the strongbox event cycle and the surfaces players see around it. That includes sealed
 * boxes placed in a ring around players, per-player limits and group cooldowns, and expiry sweeps.
 * It also covers hover text, the inspect window, map pins, far-sight scouting, the Hugin tutorial
 * and the test-only console commands. Event tests start a normal world with fast spawn settings
 * and wait for sites to appear; the rest spawn a box directly in a test session.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PovStrongboxes.Tests;

public sealed class WorldEventTests : WorldTest
{
    /// <summary>
    /// Checks run every 10 s with a 100% spawn chance and verbose logging, so sites appear at known
    /// times and generation shows up in the log.
    /// </summary>
    private const string Events = "[Events]; CheckIntervalSeconds = 10; SpawnChancePercent = 100; [Diagnostics]; Verbose = true; ";

    [Fact]
    public void ServerOffersClientProbesAndServerPlacesASealedBoxInTheRing()
    {
        Start(Events);
        World.Run("wait 30");
        Assert.NotEmpty(Sites);
        foreach (ZDO box in Sites)
        {
            Assert.Equal(Phase.Sealed, Boxes.Read(box).Phase);
            // Every generated site must lie between 60 and 150 m from the player. Comparing
            // squared distances avoids a square root.
            Assert.InRange(StrongboxMap.RangeSquared(World.Player.transform.position, box.GetPosition()), 60f * 60f, 150f * 150f);
        }
        Assert.Contains(Log, line => line.StartsWith("Info: Generated evt-"));
    }

    [Fact]
    public void PlayerLimitHoldsAndARetiredBoxCoolsDownThePlayersGroup()
    {
        Start(Events + "[Events]; MaxActivePerPlayer = 1; MinRadius = 10; MaxRadius = 20");
        World.Run("wait 60");
        ZDO box = Assert.Single(Sites);
        // With MaxActivePerPlayer = 1, only one site exists after 60 s, and the local player is
        // recorded as its sponsor.
        Assert.Equal(World.Player.GetPlayerID(), box.GetLong("povs.event.sponsor", 0));
        // An ally peer stands 5 m from the box, so the cooldown check covers the group, not only
        // the sponsor.
        World.Run(FormattableString.Invariant($"peer Ally {box.GetPosition().x + 5} {box.GetPosition().z}"));
        // Sets the expiry one second in the past so the next sweep retires the box.
        box.Set("povs.event.expiry", DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1);
        World.Run("wait 10");
        Assert.Empty(Sites);
        // Reads the ally's player id from the character ZDO of the first peer.
        long ally = ZDOMan.instance.GetZDO(ZNet.instance.GetPeers()[0].m_characterID).GetLong(ZDOVars.s_playerID, 0);
        foreach (long player in new[] { World.Player.GetPlayerID(), ally })
            Assert.True(JournalOf(player).GetLong("povs.event.cooldown", 0) > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // Three more check intervals pass without a new site, which shows the cooldown blocks
        // spawning.
        World.Run("wait 30");
        Assert.Empty(Sites);
    }

    [Fact]
    public void SweepRetiresAnExpiredBoxAndWithdrawsItsPin()
    {
        StartTest();
        Spawn("magic");
        World.Run("wait 2");
        Assert.StartsWith("Pin \"Strongbox\"", World.Run("map"));
        Box.Data.Set("povs.event.expiry", DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1);
        World.Run("wait 6");
        Assert.Empty(Sites);
        Assert.Equal("No pins.", World.Run("map"));
        Assert.Contains(Log, line => line.StartsWith("Info: Retired test-"));
    }

    [Fact]
    public void HoverTextNamesKindLevelGradeAndModifiers()
    {
        StartTest();
        Spawn("rare");
        string text = World.Run("look");
        Assert.StartsWith(BoxWindow.KindName(State) + "\nLevel 1 · <color=#FFCF61>Rare</color>\n", text);
        Assert.Contains(BoxWindow.Describe(State.Affixes[0]), text);
        Assert.Contains("[<color=yellow><b>E</b></color>] Inspect", text);
        // With an empty state string, the hover text falls back to the uninitialized message.
        Box.Data.Set("povs.state.v1", "");
        Assert.Contains("Uninitialized box. Use strongbox_spawn.", World.Run("look"));
    }

    [Fact]
    public void WindowShowsTheBoxAndClosesOnCloseEscapeAndDistance()
    {
        StartTest();
        Spawn("unidentified");
        World.Run("use");
        string[] lines = World.Run("window").Split('\n');
        Assert.Equal(BoxWindow.KindName(State), lines[0]);
        Assert.EndsWith("Atlas 0/18", lines[1]);
        Assert.Contains("Modifiers are hidden. Insight reveals them before activation.", lines);
        // One line per rune slot, 0 to 7.
        Assert.Equal(8, lines.Count(line => System.Text.RegularExpressions.Regex.IsMatch(line, "^Rune [0-7]: ")));
        Assert.Equal(new[] { "[Close]", "[Activate]" }, lines.Where(line => line.StartsWith("[")));
        Assert.Equal("Tooltip: PT_RuneOfInsight / Misc of the Meadows. Applies to this strongbox. None in your inventory.", World.Run("hover 7"));
        World.Run("key escape");
        Assert.Equal("No window is open.", World.Run("window"));
        Assert.False(Menu.IsVisible());
        World.Run("use");
        World.Run("click Close");
        Assert.Equal("No window is open.", World.Run("window"));
        World.Run("use");
        // Stepping 10 m away must close the window within 0.2 s.
        World.Run("move 0 -10");
        World.Run("wait 0.2");
        Assert.Equal("No window is open.", World.Run("window"));
    }

    [Fact]
    public void MapPinsFoundBoxesWithCountdownsAndKeepsThemPerWorld()
    {
        StartTest();
        Spawn("magic");
        Box.Data.Set("povs.event.expiry", DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 100);
        World.Run("wait 3");
        // The expiry is set 100 s ahead, and about 3 s pass. The countdown should read near 01:37,
        // and the regex accepts 01:3x or 01:4x.
        Assert.Matches("Pin \"Strongbox \\| 01:[34][0-9]\"", World.Run("map"));
        // Found boxes are saved in player custom data under a key that includes the world UID.
        string saved = World.Player.m_customData["povs.discovered." + ZNet.instance.GetWorldUID()];
        Assert.StartsWith(Site + "|0|4", saved);
    }

    [Fact]
    public void FarSightScoutsUnfoundBoxesForAnAtlasHolder()
    {
        StartTest();
        Spawn("magic");
        World.Run("move 0 -100");
        ZDO journal = JournalOf(World.Player.GetPlayerID());
        // Seven books are unlocked and read while the player stands 100 m away. No pin appears
        // until atlas nodes s1 to s6 are taken.
        journal.Set("povs.unlocked", 7);
        journal.Set("povs.read", 7);
        World.Run("wait 11");
        World.Run("wait 3");
        Assert.Equal("No pins.", World.Run("map"));
        Assert.Equal("Atlas nodes taken.", World.Run("atlas take s1 s2 s3 s4 s5 s6"));
        World.Run("wait 3");
        Assert.StartsWith("Pin \"Strongbox\" at (0,", World.Run("map"));
    }

    [Fact]
    public void HuginTeachesTheFirstFoundSealedBoxOnce()
    {
        Start(Events + "[Events]; MinRadius = 10; MaxRadius = 20");
        World.Run("wait 15");
        ZDO box = Assert.Single(Sites);
        World.Run(FormattableString.Invariant($"move {box.GetPosition().x} {box.GetPosition().z - 3}"));
        World.Run("wait 8");
        Assert.True(World.Player.HaveSeenTutorial("povs_strongbox_hugin"));
        // After the tutorial has been seen, no guide point is left in the scene.
        Assert.Null(UnityEngine.Object.FindObjectsByType<GuidePoint>(FindObjectsSortMode.None).FirstOrDefault());
    }

    [Fact]
    public void TestSessionCommandsWorkOnlyInATestSession()
    {
        StartTest();
        World.Run("console strongbox_spawn rare");
        Assert.Equal(Grade.Rare, State.Grade);
        // The spawned box stands 4 m from the player, checked to one decimal.
        Assert.Equal(4f, Vector3.Distance(World.Player.transform.position, Box.transform.position), 1);
        World.Run("console strongbox_spawn epic");
        World.Run("console strongbox_atlas_points 6");
        World.Run("console strongbox_hugin");
        World.Run("console strongbox_loot_snapshot");
        var output = Console.instance.m_output;
        Assert.Contains("strongbox_spawn [normal|magic|rare|unique|unidentified]", output);
        Assert.Contains("Test Atlas: 6/18 earned, 0 spent. Active for this session.", output);
        Assert.Contains("Sealed strongbox found at 4.0 m. Close F5 to queue Hugin.", output);
        Assert.StartsWith("{\"gear\":[{\"id\":\"AxeStone\"", World.Run("clipboard"));
        Assert.Equal(6, Boxes.Instance.AtlasBudget);
        World.Quit();
        // A normal world with commands and test spawn enabled must still not register
        // strongbox_spawn, so these commands work only in the test session.
        Start("[Diagnostics]; EnableCommands = true; EnableTestSpawn = true");
        World.Frame();
        Assert.DoesNotContain("strongbox_spawn", Terminal.Commands.Keys);
    }
}
