/*
 * Makes a networked strongbox hoverable and usable. It reads its encounter from the state string
 * in its ZDO and builds hover text from it. When the local player uses it, the box is recorded on
 * the map and the window opens. Each instance registers itself in Boxes.Loaded for as long as it
 * exists.
 */
using System.Linq;
using UnityEngine;

namespace PovStrongboxes;

public sealed class StrongboxObject : MonoBehaviour, Hoverable, Interactable
{
    private ZNetView view;
    private string visualPayload;
    private Encounter visualState;

    internal Encounter VisualState
    {
        get
        {
            string payload = Data?.GetString(Boxes.StateKey, "");
            // Decodes only when the stored payload string changes, so repeated hover and per-frame
            // reads reuse the last Encounter. A missing ZDO gives a null payload.
            if (visualPayload != payload)
            {
                visualPayload = payload;
                visualState = Encounter.Decode(payload);
            }
            return visualState;
        }
    }

    internal ZDO Data => view == null ? null : view.GetZDO();

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        Boxes.Loaded.Add(this);
    }

    private void OnDestroy() => Boxes.Loaded.Remove(this);
    public float GetHoverOffset() => 0.75f;

    public string GetHoverName()
    {
        var encounter = VisualState;
        return encounter == null ? Boxes.L("Strongbox", "Стронгбокс") : BoxWindow.KindName(encounter);
    }

    public string GetHoverText()
    {
        var state = VisualState;
        if (state == null) return GetHoverName() + "\n" +
            Boxes.L("Uninitialized box. Use strongbox_spawn.", "Сундук без данных встречи. Используйте strongbox_spawn.");
        var localization = Localization.instance;
        var use = localization == null || ZInput.instance == null ? "E" : localization.Localize("$KEY_Use");
        // An empty binding, or one still starting with $, means localization left the key
        // unresolved, so E is shown instead.
        if (string.IsNullOrEmpty(use) || use.StartsWith("$", System.StringComparison.Ordinal)) use = "E";
        var details = "\n" + BoxWindow.EncounterLine(state);
        if (state.Identified && state.Affixes.Count > 0)
            details += "\n" + string.Join("\n", state.Affixes.Select(BoxWindow.Describe));
        return GetHoverName() + details + "\n[<color=yellow><b>" + use + "</b></color>] " +
               Boxes.L("Inspect", "Осмотреть") + "\n<color=#C8B597>MineRo Strongboxes</color>";
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Ignores held presses, users other than the local player, and boxes without a decoded
        // encounter.
        if (hold || user != Player.m_localPlayer || Boxes.Instance == null || VisualState == null) return false;
        Boxes.Instance.BoxMap.Discover(this);
        Boxes.Instance.Window.Open(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
