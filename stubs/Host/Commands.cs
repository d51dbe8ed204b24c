// The host's part (stand-in for a player at the keyboard): the typed commands of the example, read back as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using PovAtlas;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StandIn
{
    public sealed partial class World
    {
        public bool RealTime = true;
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
        private static string F(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        private static string P(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";

        /// <summary>Runs one typed command and returns what it shows; also printed.</summary>
        public string Run(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            string rest = line.Trim().Substring(words[0].Length).Trim(), text;
            switch (words[0].ToLowerInvariant())
            {
                case "wait": Wait(Number(words[1]), RealTime); text = ""; break;
                case "move": MovePlayer(Number(words[1]), Number(words[2])); Frame(); text = "Player at " + P(Player.transform.position); break;
                case "peer": AddPeer(words[1], Number(words[2]), Number(words[3])); Frame(); text = "Peer " + words[1] + " present."; break;
                case "look": text = Nearest<Hoverable>(5f) is Hoverable hover ? hover.GetHoverText() : "Nothing to look at."; break;
                case "use": text = Use(); break;
                case "window": text = Window(); break;
                case "click": text = Click(rest); break;
                case "rune": text = Rune(int.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "hover": text = Hover(int.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "key" when words.Length > 1 && words[1].Equals("escape", StringComparison.OrdinalIgnoreCase):
                    ZInput.Pressed.Add(KeyCode.Escape); Frame(); text = "Escape pressed." + (Menu.IsVisible() ? " Pause menu open." : ""); break;
                case "console": text = ConsoleCommand(rest); break;
                case "give": text = Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(words[1]), words.Length > 2 ? int.Parse(words[2], CultureInfo.InvariantCulture) : 1) ? "Given." : "No such item."; break;
                case "inventory": text = string.Join("\n", Player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack)); break;
                case "hit": text = Hit(Number(words[1])); break;
                case "items": text = Items(); break;
                case "map": text = Map(); break;
                case "atlas": text = words.Length > 2 && words[1] == "take" ? Take(words.Skip(2)) : AtlasText(); break;
                case "clipboard": text = GUIUtility.systemCopyBuffer; break;
                case "scene": text = Scene(Number(words[1])); break;
                case "quit": Quit(); text = ""; break;
                default: text = "Unknown command: " + words[0]; break;
            }
            if (text.Length > 0) System.Console.WriteLine(text);
            return text;
        }

        private T Nearest<T>(float range) where T : class
            => UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).OfType<T>()
                .Select(found => (Found: found, Distance: Vector3.Distance(((Component)(object)found).transform.position, Player.transform.position)))
                .Where(pair => pair.Distance <= range).OrderBy(pair => pair.Distance).Select(pair => pair.Found).FirstOrDefault();

        private string Use()
        {
            if (!(Nearest<Interactable>(5f) is Interactable target)) return "Nothing to use within reach.";
            bool used = target.Interact(Player, false, false);
            Frame();
            return used ? "Used." : "Nothing happens.";
        }

        private static GameObject WindowRoot => GUIManager.CustomGUIFront == null ? null
            : GUIManager.CustomGUIFront.GetComponentsInChildren<RectTransform>(false).Select(r => r.gameObject).FirstOrDefault(g => g.name == "StrongboxWindow");

        private static string Label(Component control) => control.GetComponentInChildren<TextMeshProUGUI>(false)?.text ?? "";

        private string Window()
        {
            GameObject root = WindowRoot;
            if (root == null) return "No window is open.";
            var text = new StringBuilder();
            foreach (Transform child in Children(root.transform))
            {
                if (!child.gameObject.activeInHierarchy) continue;
                if (child.name == "Text" && child.parent == root.transform) text.Append(child.GetComponent<TextMeshProUGUI>().text).Append('\n');
            }
            var slots = Slots();
            for (int i = 0; i < slots.Length; i++)
                text.Append("Rune ").Append(i).Append(": ").Append(Label(slots[i])).Append(slots[i].interactable ? "" : " (unusable)").Append('\n');
            foreach (Button button in Buttons()) text.Append('[').Append(Label(button)).Append(']').Append(button.interactable ? "" : " (disabled)").Append('\n');
            Transform tip = Children(root.transform).FirstOrDefault(t => t.name == "RuneTooltip");
            if (tip != null && tip.gameObject.activeSelf)
                text.Append("Tooltip: ").Append(string.Join(" / ", tip.GetComponentsInChildren<TextMeshProUGUI>(false).Select(t => t.text.Replace("\n\n", " ").Replace("\n", " ")))).Append('\n');
            return text.ToString().TrimEnd();
        }

        private static IEnumerable<Transform> Children(Transform parent)
        {
            for (int i = 0; i < parent.childCount; i++) yield return parent.GetChild(i);
        }

        /// <summary>The open window's controls of one kind; none without a window.</summary>
        private static Button[] Controls(string name) => WindowRoot is GameObject root
            ? Children(root.transform).Where(t => t.name == name && t.gameObject.activeSelf).Select(t => t.GetComponent<Button>()).ToArray() : Array.Empty<Button>();
        private static Button[] Slots() => Controls("RuneCell");
        private static Button[] Buttons() => Controls("Button");

        private string Click(string caption)
        {
            Button button = Buttons().FirstOrDefault(b => string.Equals(Label(b), caption, StringComparison.OrdinalIgnoreCase))
                ?? Buttons().FirstOrDefault(b => Label(b).StartsWith(caption, StringComparison.OrdinalIgnoreCase));
            if (button == null) return "No button " + caption + ".";
            if (!button.interactable) return "The button " + Label(button) + " is disabled.";
            button.onClick.Invoke();
            Frame();
            return "Clicked " + caption + ".";
        }

        private string Rune(int index)
        {
            Button[] slots = Slots();
            if (index < 0 || index >= slots.Length) return "No rune slot " + index + ".";
            if (!slots[index].interactable) return "Rune slot " + index + " is unusable.";
            slots[index].onClick.Invoke();
            Frame();
            return "Rune slot " + index + " clicked.";
        }

        private string Hover(int index)
        {
            Button[] slots = Slots();
            if (index < 0 || index >= slots.Length) return "No rune slot " + index + ".";
            // Fakes the pointer by calling every slot's exit handlers, then the chosen slot's
            // enter handlers, directly with event data that has no EventSystem; Unity's UI raises
            // these from raycasts as the mouse moves.
            foreach (Button slot in slots) foreach (var exit in slot.gameObject.GetComponents<IPointerExitHandler>()) exit.OnPointerExit(new PointerEventData(null));
            foreach (var enter in slots[index].gameObject.GetComponents<IPointerEnterHandler>()) enter.OnPointerEnter(new PointerEventData(null));
            Frame();
            return Window().Split('\n').FirstOrDefault(l => l.StartsWith("Tooltip: ", StringComparison.Ordinal)) ?? "No tooltip.";
        }

        private string ConsoleCommand(string text)
        {
            Console console = Console.instance;
            console.m_visible = true;
            console.TryRunCommand(text);
            console.m_visible = false;
            Frame();
            return "";
        }

        private string Hit(float damage)
        {
            int hits = 0;
            foreach (Character target in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
            {
                if (target is Player || target.IsDead() || Vector3.Distance(target.transform.position, Player.transform.position) > 10f) continue;
                var hit = new HitData { m_damage = damage, m_point = target.transform.position };
                hit.SetAttacker(Player);
                target.Damage(hit);
                hits++;
            }
            Frame();
            return "Hit " + hits + " creature(s).";
        }

        private string Items()
        {
            string[] items = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(i => Vector3.Distance(i.transform.position, Player.transform.position) <= 30f)
                .Select(i => ZNetView.GetPrefabName(i.name) + " x" + i.m_itemData.m_stack + " at " + P(i.transform.position)
                    + (i.GetComponent<Rigidbody>() is Rigidbody body && body.velocity.sqrMagnitude > 0.01f ? " moving " + P(body.velocity) : "")).ToArray();
            return items.Length > 0 ? string.Join("\n", items) : "No items nearby.";
        }

        private static string Map()
        {
            Minimap map = Minimap.instance;
            if (map == null || map.m_pins.Count == 0) return "No pins.";
            return string.Join("\n", map.m_pins.Select(pin => "Pin \"" + pin.m_name.Replace("\n", " | ") + "\" at " + P(pin.m_pos)
                + (pin.m_NamePinData?.PinNameGameObject != null && pin.m_NamePinData.PinNameGameObject.activeSelf ? " label \"" + pin.m_NamePinData.PinNameText.text.Replace("\n", " | ") + "\"" : "")));
        }

        private static string AtlasText()
        {
            var text = new StringBuilder();
            foreach (Cluster cluster in Atlas.Clusters)
            {
                text.Append(cluster.English).Append(": ").Append(cluster.Progress(false)).Append(" · points ").Append(cluster.Earned()).Append('/').Append(cluster.Maximum).Append('\n');
                foreach (Node node in cluster.Nodes)
                    text.Append("  ").Append(Atlas.IsTaken(cluster.Id, node.Id) ? "[x] " : "[ ] ").Append(node.Id).Append(' ').Append(node.English)
                        .Append(node.Icon != null ? "" : " (no icon)").Append(" — ").Append(node.Description).Append('\n');
            }
            return text.Length == 0 ? "No Atlas clusters." : text.ToString().TrimEnd();
        }

        private static string Take(IEnumerable<string> nodes)
        {
            Cluster cluster = Atlas.Clusters.FirstOrDefault();
            if (cluster == null) return "No Atlas clusters.";
            return Atlas.Take(cluster.Id, nodes) is string refused ? "Atlas refused: " + refused + "." : "Atlas nodes taken.";
        }

        private string Scene(float range)
        {
            var text = new StringBuilder();
            foreach (GameObject root in PlayerLoop.Objects.Where(g => g.transform.parent == null && g.activeSelf && g.GetComponent<RectTransform>() == null
                && (g.GetComponentsInChildren<Renderer>(true).Length > 0 || g.GetComponentsInChildren<Light>(true).Length > 0 || g.GetComponentsInChildren<Collider>(true).Length > 0)
                && Vector3.Distance(g.transform.position, Player.transform.position) <= range).OrderBy(g => Vector3.Distance(g.transform.position, Player.transform.position)))
                Describe(root.transform, 0, text);
            return text.ToString().TrimEnd();
        }

        private static void Describe(Transform part, int depth, StringBuilder text)
        {
            text.Append(new string(' ', depth * 2)).Append(part.name).Append(part.gameObject.activeSelf ? "" : " (inactive)")
                .Append(" at ").Append(P(part.position)).Append(" scale ").Append(P(part.localScale));
            if (part.GetComponent<Light>() is Light light) text.Append(" light ").Append(Colour(light.color)).Append(" intensity ").Append(F(light.intensity));
            if (part.GetComponent<LineRenderer>() is LineRenderer line) text.Append(" line ").Append(Colour(line.startColor));
            else if (part.GetComponent<Renderer>() is Renderer renderer && renderer.sharedMaterials.Length > 0 && renderer.sharedMaterials[0] != null)
            {
                var block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block, 0);
                int color = Shader.PropertyToID("_Color");
                text.Append(" renderer ").Append(Colour(block.HasColor(color) ? block.GetColor(color) : renderer.sharedMaterials[0].GetColor(color)));
            }
            text.Append('\n');
            for (int i = 0; i < part.childCount; i++) Describe(part.GetChild(i), depth + 1, text);
        }

        private static string Colour(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c) + (c.a < 0.999f ? " a" + F(c.a) : "");
    }
}
