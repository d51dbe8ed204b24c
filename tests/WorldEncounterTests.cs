/*
 * Drives the strongbox encounter end to end through the shared World fixture. Each test spawns a
 * box by console command, opens its window and clicks Activate. It then advances time, deals
 * damage and reads back the box state, messages, inventory and nearby items. Activate and Defeat
 * are the shared steps. Defeat switches the world between the simulated and the real clock because
 * every wave after the first is timed by real time.
 */
using System;
using System.Linq;
using PassiveTree;
using UnityEngine;
using Xunit;

namespace PovStrongboxes.Tests;

public sealed class WorldEncounterTests : WorldTest
{
    /// <summary>
    /// Spawns a box of the given kind, opens its window and activates it. One simulated second then
    /// passes, so wave 1 exists before the caller inspects guardians.
    /// </summary>
    private void Activate(string kind)
    {
        Spawn(kind);
        World.Run("use");
        World.Run("click Activate");
        World.Run("wait 1");
    }

    /// <summary>
    /// Config text for StartTest. The fixture turns each "; " into a line break, which gives an
    /// Encounter section with a one-second wave delay so tests reach the next wave quickly.
    /// </summary>
    private const string QuickWaves = "[Encounter]; WaveDelaySeconds = 1; ";

    /// <summary>Kills each wave as it comes until the box is Ready; the next wave is timed by the real clock.</summary>
    private void Defeat()
    {
        // The loop runs at most 16 rounds, so a box that never leaves Fighting ends the loop
        // instead of hanging. Callers assert the phase afterwards.
        for (int round = 0; round < 16 && State.Phase == Phase.Fighting; round++)
        {
            // Each round waits one simulated second and then kills everything with a huge hit. It
            // then runs 1.5 s on the real clock so the real-time wave delay can elapse before the
            // next round.
            World.RealTime = false;
            World.Run("wait 1");
            World.Run("hit 100000");
            World.RealTime = true;
            World.Run("wait 1.5");
        }
        // Leaves the world in simulated time, which every later wait in the tests assumes.
        World.RealTime = false;
    }

    [Fact]
    public void InsightIdentifiesAndAStaleRuneComesBack()
    {
        StartTest();
        Spawn("unidentified");
        World.Run("give PT_RuneOfInsight 2");
        World.Run("use");
        World.Run("rune 7");
        World.Run("wait 1");
        Assert.True(State.Identified);
        Assert.Contains("Rune applied", World.Run("window"));
        Assert.Equal("PT_RuneOfInsight x1", World.Run("inventory"));
        // Writes an escrow record by hand: world UID, this site, 0, rune slot 7 and a fresh random
        // GUID, joined with "|". The asserts that follow expect the rune back in the inventory and
        // a window message saying the box changed.
        World.Player.m_customData["povs.escrow." + ZNet.instance.GetWorldUID()] = string.Join("|", ZNet.instance.GetWorldUID(), Site, 0, 7, Guid.NewGuid().ToString("N"));
        World.Run("wait 3");
        Assert.Equal("PT_RuneOfInsight x2", World.Run("inventory"));
        Assert.Contains("The box changed. Rune returned.", World.Run("window"));
    }

    [Fact]
    public void ActivationSpawnsWaveOneWithPovRowsAndReportsErrors()
    {
        StartTest();
        Activate("unique");
        Encounter state = State;
        Assert.Equal(Phase.Fighting, state.Phase);
        Assert.Equal(state.Guardians.Length, Guardians.Length);
        // The elite is the one guardian whose ZDO has a non-zero povs.guardian.scale. Single fails
        // if there are none or several.
        ZDO elite = Guardians.Select(g => g.GetComponent<ZNetView>().GetZDO()).Single(z => z.GetVec3("povs.guardian.scale", Vector3.zero) != Vector3.zero);
        Assert.Equal("povmodding.strongboxes", elite.GetString("pov.content", ""));
        Assert.Equal(1f, elite.GetFloat("pov.content.level", 0f));
        Assert.InRange(elite.GetFloat("pov.content.life", 0f), 0.65f, 5f);
        Assert.Contains("Strongbox activated. Wave 1/" + state.Waves + ".", Messages);
        World.Quit();
        StartTest();
        Spawn("magic");
        World.Run("use");
        // Moving the player ZDO to (50, 0, 50) makes the next Activate fail with the distance
        // message.
        World.Player.GetComponent<ZNetView>().GetZDO().SetPosition(new Vector3(50f, 0f, 50f));
        World.Run("click Activate");
        Assert.Contains("Move closer to the strongbox.", World.Run("window"));
        // Resetting the content registry before the second attempt makes activation report that
        // the guardians were not registered.
        Valheiman.Api.Content.Reset();
        World.Run("wait 7");
        World.Run("click Activate");
        Assert.Contains("PoV did not register the guardians. See the server log.", World.Run("window"));
    }

    [Fact]
    public void GuardiansFightDropNothingKeepTheirDifficultyAndFollowingWavesEndInReady()
    {
        StartTest(QuickWaves);
        Activate("rare");
        World.Run("peer Ally 0 1");
        Character guardian = Guardians[0];
        // The guardian must target the local player, and a 10-point strike must lower its health
        // by exactly 10, to three decimals.
        Assert.Same(World.Player, guardian.GetComponent<MonsterAI>().GetTargetCreature());
        float health = guardian.GetHealth();
        Strike(guardian, 10f);
        Assert.Equal(health - 10f, guardian.GetHealth(), 3);
        World.Run("hit 100000");
        World.Run("wait 1");
        Assert.Contains(World.Player.GetPlayerID(), State.Participants);
        // Guardian kills must not count for the kill adapter or leave items. The later Greyling
        // kill, outside the encounter, raises Kills to 1 and drops Resin.
        Assert.Equal(0, CraftQuestItemAdapters.Kills);
        Assert.Equal("No items nearby.", World.Run("items"));
        World.RealTime = true;
        // 2.2 s of real clock lets the one-second wave delay pass, so wave 2 is active.
        World.Run("wait 2.2");
        Assert.Equal(2, State.Wave);
        Defeat();
        Assert.Equal(Phase.Ready, State.Phase);
        Assert.Contains("All guardians defeated. Loot is ready to collect.", Messages);
        Character greyling = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greyling"), World.Player.transform.position + Vector3.forward, Quaternion.identity).GetComponent<Character>();
        Strike(greyling, 13f);
        Assert.Equal(20f - 10f, greyling.GetHealth(), 3);
        World.Run("hit 100000");
        Assert.Equal(1, CraftQuestItemAdapters.Kills);
        Assert.StartsWith("Resin x1", World.Run("items"));
    }

    private void Strike(Character target, float damage)
    {
        // A plain HitData with the player set as attacker, so the damage is credited to the
        // player.
        var hit = new HitData { m_damage = damage };
        hit.SetAttacker(World.Player);
        target.Damage(hit);
    }

    [Fact]
    public void CollectLaunchesTheLootAndClaimsTheBoxForAParticipantOnly()
    {
        StartTest(QuickWaves);
        Activate("magic");
        World.Run("peer Ally 1 1");
        Character ally = Player.GetAllPlayers().First(player => player != World.Player);
        // The ally, not the local player, lands every killing hit. The local player is therefore
        // no participant, and the first Collect is refused.
        foreach (Character guardian in Guardians)
        {
            var hit = new HitData { m_damage = 100000f };
            hit.SetAttacker(ally);
            guardian.Damage(hit);
        }
        Defeat();
        World.Run("use");
        World.Run("click Collect");
        Assert.Contains("A player who damaged a guardian can collect for the group.", World.Run("window"));
        Assert.Equal(Phase.Ready, State.Phase);
        // Clearing participants and storing the state again under povs.state.v1 with
        // TrackParticipants off lifts the participant rule. The second Collect then moves the box
        // to Claimed.
        State.Participants.Clear();
        Encounter open = State;
        open.TrackParticipants = false;
        Box.Data.Set("povs.state.v1", open.Encode());
        World.Run("click Collect");
        Assert.Equal(Phase.Claimed, State.Phase);
        World.Run("wait 0.3");
        Assert.Contains(" moving ", World.Run("items"));
        World.Run("wait 1");
        // Once the loot has been launched, the open lid child is shown and the box's map pin is
        // gone.
        Assert.True(Box.transform.Find("privatechesttop_open").gameObject.activeSelf);
        Assert.Equal("No pins.", World.Run("map"));
    }

    [Fact]
    public void AFifthVictoryUnlocksABookThatBuysAtlasPoints()
    {
        // Events are checked every 10 s with a 100% spawn chance at 10 to 20 m, so the 15 s wait
        // lets one site appear.
        Start(QuickWaves + "[Events]; CheckIntervalSeconds = 10; SpawnChancePercent = 100; MinRadius = 10; MaxRadius = 20");
        World.Run("wait 15");
        ZDO site = Sites.First();
        World.Run(FormattableString.Invariant($"move {site.GetPosition().x} {site.GetPosition().z - 3}"));
        // Seeds the journal with four completed entries so that this victory is the fifth.
        JournalOf(World.Player.GetPlayerID()).Set("povs.completed", "a;b;c;d");
        World.Run("use");
        World.Run("click Activate");
        Defeat();
        string notice = Assert.Single(Messages, message => message.StartsWith("Atlas challenge completed. Books earned: "));
        // Reads the count from the end of the message. For "…Books earned: 2." the text after the
        // last space is "2.", and trimming the dot leaves 2.
        int books = int.Parse(notice.Substring(notice.LastIndexOf(' ') + 1).TrimEnd('.'));
        World.Run("wait 11");
        World.Run("use");
        // The button label carries the unread count, for example "Read book (2)". Reading one
        // leaves books - 1 unread.
        World.Run("click Read book (" + books + ")");
        World.Run("wait 1");
        Assert.StartsWith($"Strongboxes: Challenges {books}/9 · unread books {books - 1} · points 2/18", World.Run("atlas"));
        // Before any node is taken, the search effect gives a discovery radius of 12. Taking s1
        // raises it to 14 and makes s1 the selection.
        Assert.Equal(12f, Rules.DiscoveryRadius(PovAtlas.Atlas.Effect("povmodding.strongboxes", "search")));
        World.Run("atlas take s1");
        Assert.Equal(14f, Rules.DiscoveryRadius(PovAtlas.Atlas.Effect("povmodding.strongboxes", "search")));
        Assert.Equal("s1", StrongboxAtlas.Selection());
    }

    [Fact]
    public void SealGlowsInTheGradeColourAndAReloadedEliteKeepsItsScaleAndTint()
    {
        StartTest();
        Spawn("unique");
        World.Run("use");
        World.Run("click Activate");
        Light seal = Box.GetComponentsInChildren<Light>().Single(light => light.name == "SealLight");
        // The seal light must match the expected grade colour exactly. Its intensity must drop
        // within a second of the activation flash.
        Assert.Equal(new Color32(247, 126, 40, 255), (Color32)seal.color);
        float flash = seal.intensity;
        World.Run("wait 1");
        Assert.True(flash > seal.intensity);
        Assert.Contains("fx_guardstone_activate(Clone)", World.Run("scene 6"));
        // Moving 400 m away and back, with a wait at each spot, means the elite found afterwards
        // is read again through its ZDO.
        World.Run("move 0 400");
        World.Run("wait 1");
        World.Run("move 0 0");
        World.Run("wait 1");
        Character elite = Guardians.Single(g => g.GetComponent<ZNetView>().GetZDO().GetVec3("povs.guardian.scale", Vector3.zero) != Vector3.zero);
        Assert.Equal(Boxes.Instance.Settings.EliteScale.Value, elite.transform.localScale.x, 3);
        // Checks the tint through the blue channel of the first shown colour, to two decimals.
        Assert.Equal(1f - Boxes.Instance.Settings.EliteTint.Value, elite.GetComponentInChildren<Renderer>().ShownColor(0).Value.b / 0.45f, 2);
    }
}
