/*
 * Base fixture for the world tests. Each instance points the config path at a fresh temporary
 * folder, captures log lines and starts a hosted world with the plug-in in simulated time. On
 * dispose it quits the world and deletes the folder. Static helpers find the loaded box, its
 * decoded state, sites, journals and guardians by their ZDO keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PovStrongboxes.Tests;

/// <summary>A hosted world with the plug-in loaded, as the example starts it, with its own config folder; frames run in simulated time.</summary>
public abstract class WorldTest : IDisposable
{
    /// <summary>
    /// Every line written through ManualLogSource during the test, stored as "Level: text".
    /// </summary>
    protected readonly List<string> Log = new();
    private readonly string folder = Path.Combine(Path.GetTempPath(), "strongboxes-" + Guid.NewGuid().ToString("N"));
    protected World World;

    protected WorldTest()
    {
        // The config path is process-wide static state, which is one reason the assembly turns off
        // test parallelization.
        BepInEx.Paths.ConfigPath = folder;
        ManualLogSource.Written += Capture;
    }

    private void Capture(LogLevel level, string source, string text) => Log.Add(level + ": " + text);
    protected string ConfigFile => Path.Combine(folder, "povmodding.strongboxes.cfg");

    protected World Start(string config = "", string world = "StrongboxWorld", string player = "Viking", string pov = "7.2.1")
    {
        Directory.CreateDirectory(folder);
        // Config is passed as one line with "; " separators, so "[Events]; MaxRadius = 20" becomes
        // two lines. Nothing is written for an empty string.
        if (config.Length > 0) File.WriteAllText(ConfigFile, config.Replace("; ", "\n"));
        World = World.Start(typeof(Boxes), new WorldOptions { World = world, Player = player, Pov = pov });
        // Worlds start in simulated time; tests turn RealTime on only for real-clock waits.
        World.RealTime = false;
        return World;
    }

    /// <summary>A local test session: VFTestWorld, VFTester and the diagnostic commands on.</summary>
    protected World StartTest(string config = "")
        => Start("[Diagnostics]; EnableCommands = true; EnableTestSpawn = true; Verbose = true; " + config, "VFTestWorld", "VFTester");

    protected static StrongboxObject Box => Boxes.Loaded.First(box => box != null);
    protected static Encounter State => Boxes.Read(Box.Data);
    protected static string Site => Box.Data.GetString("povs.site", "");
    protected List<string> Messages => World.Player.m_messages;
    protected static IEnumerable<ZDO> Sites => ZDOMan.instance.All.Where(zdo => zdo.GetString("povs.site", "").Length > 0);
    protected static ZDO JournalOf(long player) => ZDOMan.instance.All.FirstOrDefault(zdo => zdo.GetLong("povs.journal.character", 0) == player);
    /// <summary>
    /// For a character without a ZDO, the conditional access yields null, which is not greater than
    /// zero, so that character is left out.
    /// </summary>
    protected static Character[] Guardians => UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None)
        .Where(c => c.GetComponent<ZNetView>().GetZDO()?.GetString("povs.guardian", "").Length > 0).ToArray();

    /// <summary>Spawns a test box of the given kind 4 m ahead and stands next to it.</summary>
    protected void Spawn(string kind)
    {
        World.Run("console strongbox_spawn " + kind);
        World.Frame();
    }

    public void Dispose()
    {
        ManualLogSource.Written -= Capture;
        World?.Quit();
        // IO failures while deleting the folder are ignored so that disposal still completes.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }
}
