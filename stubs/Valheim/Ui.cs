// Stand-in for Valheim's interface: hover and interaction contracts, the minimap and its pins, the console, chat, pause menu, inventory tooltip, Hugin.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }

public static class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }

public sealed class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public enum MapMode { None, Small, Large }

    public sealed class PinNameData { public GameObject PinNameGameObject; public TMP_Text PinNameText; }
    public sealed class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save, m_checked;
        public long m_ownerID;
        public RectTransform m_uiElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public float m_showNamesZoom = 0.5f, m_largeZoom = 0.1f;
    public readonly List<PinData> m_pins = new();
    public float LargeZoom => m_largeZoom;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() => UpdatePins();

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin?.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        m_pins.Remove(pin);
    }

    /// <summary>Makes each pin's marker and name label; the label shows the pin's name and only on the large map.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null)
            {
                pin.m_uiElement = new GameObject("Pin", typeof(RectTransform)).transform as RectTransform;
                pin.m_uiElement.SetParent(transform, false);
                var label = new GameObject("PinName", typeof(RectTransform));
                label.transform.SetParent(pin.m_uiElement, false);
                pin.m_NamePinData = new PinNameData { PinNameGameObject = label, PinNameText = label.AddComponent<TextMeshProUGUI>() };
                pin.m_NamePinData.PinNameText.text = pin.m_name;
            }
            pin.m_NamePinData.PinNameGameObject.SetActive(m_mode == MapMode.Large && LargeZoom < m_showNamesZoom);
        }
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public sealed class ConsoleCommand
    {
        public readonly string Command, Description;
        private readonly ConsoleEvent action;
        /// <summary>
        /// isCheat is ignored in this stub, so every command runs; in the game a cheat command runs
        /// only while cheats are enabled.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command; Description = description; this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }
        public void Run(ConsoleEventArgs args) => action?.Invoke(args);
    }

    public sealed class ConsoleEventArgs
    {
        public readonly string[] Args;
        public readonly string FullLine;
        public readonly Terminal Context;
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line; Context = context;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    private static readonly Dictionary<string, ConsoleCommand> commands = new(StringComparer.OrdinalIgnoreCase);
    public static IReadOnlyDictionary<string, ConsoleCommand> Commands => commands;
    public static void ClearCommands() => commands.Clear();
    public readonly List<string> m_commandList = new();
    public readonly List<string> m_output = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void updateCommandList()
    {
        m_commandList.Clear();
        m_commandList.AddRange(commands.Keys.OrderBy(name => name, StringComparer.Ordinal));
    }

    public void AddString(string text)
    {
        m_output.Add(text);
        System.Console.WriteLine("[console] " + text);
    }

    public void TryRunCommand(string line)
    {
        var args = new ConsoleEventArgs(line, this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0], out ConsoleCommand command)) command.Run(args);
        else AddString("Unknown command " + args[0]);
    }
}

public sealed class Console : Terminal
{
    public static Console instance;
    public bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public sealed class Chat : Terminal
{
    public static Chat instance;
    private void Awake() => instance = this;
    public bool IsDialogVisible(GameObject talker) => false;
}

/// <summary>The pause menu opens on Escape.</summary>
public sealed class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape, true)) m_visible = !m_visible;
    }
}

public sealed class UITooltip : MonoBehaviour { public GameObject m_tooltipPrefab; }
public sealed class InventoryGrid : MonoBehaviour { public GameObject m_elementPrefab; }
public sealed class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    private void Awake() => instance = this;
}

public sealed class Tutorial : MonoBehaviour
{
    public static Tutorial instance;
    public GameObject m_ravenPrefab;
    private void Awake() => instance = this;
}

/// <summary>Hugin and Munin: a raven lands at a guide point, says its text, and leaves once the player has stood near it long enough to read it.</summary>
public sealed class Raven : MonoBehaviour
{
    [Serializable]
    public class RavenText
    {
        public bool m_static, m_alwaysSpawn = true;
        public string m_key = "", m_topic = "", m_label = "", m_text = "";
        public int m_priority;
    }

    public static bool m_tutorialsEnabled = true;
    private static Raven m_instance;
    public bool m_isMunin;
    public float m_spawnDistance = 15f, m_enemyCheckDistance = 10f, m_readDistance = 5f;
    public float m_readSeconds = 3f;
    private RavenText m_currentText;
    private bool spoken;
    private float read;

    internal static bool Busy => m_instance != null;

    internal static void Land(GameObject prefab, Vector3 point, RavenText text)
    {
        Raven hugin = prefab.GetComponentsInChildren<Raven>(true).FirstOrDefault(raven => !raven.m_isMunin);
        if (hugin == null) return;
        GameObject copy = Instantiate(hugin.gameObject, point, Quaternion.identity);
        m_instance = copy.GetComponent<Raven>();
        m_instance.m_currentText = text;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (m_currentText == null || player == null) return;
        if (!spoken)
        {
            spoken = true;
            // The text goes to standard output here, where the game shows it as the raven's
            // speech.
            System.Console.WriteLine("[Hugin] " + m_currentText.m_topic + ": " + m_currentText.m_text);
        }
        if (Vector3.Distance(player.transform.position, transform.position) <= m_readDistance && (read += Time.deltaTime) >= m_readSeconds)
        {
            player.SetSeenTutorial(m_currentText.m_key);
            m_currentText = null;
            Destroy(gameObject);
        }
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }
}

/// <summary>A landing point: Hugin comes when the player is within his range and has not read the text.</summary>
public sealed class GuidePoint : MonoBehaviour
{
    public GameObject m_ravenPrefab;
    public Raven.RavenText m_text = new();

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_ravenPrefab == null || !Raven.m_tutorialsEnabled || Raven.Busy || RandEventSystem.InEvent()) return;
        Raven hugin = m_ravenPrefab.GetComponentsInChildren<Raven>(true).FirstOrDefault(raven => !raven.m_isMunin);
        if (hugin == null || player.HaveSeenTutorial(m_text.m_key) || Vector3.Distance(player.transform.position, transform.position) > hugin.m_spawnDistance) return;
        Raven.Land(m_ravenPrefab, transform.position, m_text);
    }
}
