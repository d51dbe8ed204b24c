/*
 * Builds the look of the strongbox windows: sprites for panels, slots, buttons and tooltips, plus
 * a font, material, color and spacing for each text role. Resolve picks one of three sources:
 * stock game art, a theme provider found by reflection, or the mod's own sprites. It falls back to
 * its own sprites when the provider is absent or throws. Panel, Slot, Button and Label then apply
 * the chosen instance, reading its sprites and the per-role text array filled during resolution.
 * The vanilla and custom flags and seneaPanel, set while resolving, switch how those methods style
 * controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PovStrongboxes;
internal sealed class BoxTheme
{
    /// <summary>
    /// Values double as indexes into text, so their order must match both the array size and the
    /// style-name list in SeneaLArt.
    /// </summary>
    internal enum Role { Title, Body, Notice, Count, Button, Primary, TipTitle, TipBody }
    /// <summary>
    /// Spacing stays 0 and Material stays null unless a vanilla label or SeneaLArt supplies them.
    /// </summary>
    private sealed class TextLook { internal TMP_FontAsset Font; internal Material Material; internal Color Color; internal float Spacing; }

    /// <summary>
    /// Shared by every theme instance; maps a stock sprite to the one copy Stock made of it.
    /// </summary>
    private static readonly Dictionary<Sprite, Sprite> VanillaSprites = new();
    private static readonly Color Ink = new(0.98f, 0.96f, 0.91f), Gold = new(0.99f, 0.83f, 0.57f);
    /// <summary>
    /// hover, primary and primaryHover may stay null; Button then falls back to the plain button
    /// art and keeps its color tint transition.
    /// </summary>
    private Sprite panel, slot, button, hover, primary, primaryHover, tip;
    /// <summary>
    /// The native tooltip background found in Vanilla; only Panel reads it, and only for vanilla
    /// themes.
    /// </summary>
    private Image vanillaTipArt;
    /// <summary>
    /// vanilla is set only by Vanilla and custom only by the final fallback in Resolve; an
    /// inherited theme has neither.
    /// </summary>
    private bool vanilla, custom;
    /// <summary>
    /// Set only by SeneaLArt; when non-null, Panel hands all panel drawing to this method.
    /// </summary>
    private MethodInfo seneaPanel;
    private object seneaWindowStyle, seneaTooltipStyle;

    // One look per Role: title, body, notice, count, button, primary button, tooltip title, tooltip body.
    private readonly TextLook[] text = new TextLook[8];
    /// <summary>
    /// Every role starts with the default sans font and Ink, with Notice and TipTitle turned Gold;
    /// the other sources overwrite these where they can.
    /// </summary>
    private BoxTheme() { for (int i = 0; i < text.Length; i++) text[i] = new TextLook { Font = GUIManager.Instance.TMP_AveriaSansLibre, Color = Ink }; text[(int)Role.Notice].Color = text[(int)Role.TipTitle].Color = Gold; }

    internal static BoxTheme Resolve(Skin mode, Boxes mod)
    {
        if (mode == Skin.Vanilla) return Vanilla();
        if (mode == Skin.Inherit)
            try
            {
                // The provider is looked up by name, so no compile-time reference is needed; a
                // missing type leaves owner null. Reflection wraps provider exceptions, so the
                // catch reports the inner message when there is one.
                Type themes = AccessTools.TypeByName("SeneaL.API.Themes");
                string owner = themes?.GetProperty("Owner")?.GetValue(null) as string;
                if (!string.IsNullOrEmpty(owner))
                {
                    BoxTheme inherited = Inherit(themes, owner);
                    mod.Trace($"Strongbox UI Inherit: visual provider {owner}.");
                    return inherited;
                }
                mod.Trace("Strongbox UI Inherit -> Custom: no registered UI theme provider.");
            }
            catch (Exception ex) { mod.Trace($"Strongbox UI Inherit -> Custom: {(ex.InnerException ?? ex).Message}."); }
        // Reached for any mode other than Vanilla or Inherit, for Inherit with no owner, and after
        // any exception from Inherit. No hover or primary sprites are set, so buttons keep color
        // tinting.
        return new BoxTheme { custom = true, panel = StrongboxSprites.Window("panel", 33), tip = StrongboxSprites.Window("panel", 33), slot = StrongboxSprites.Window("rune-slot"), button = StrongboxSprites.Window("button", 26) };
    }

    // Unadapted stock controls. The inventory's tooltip prefab supplies the native tooltip shell.
    private static BoxTheme Vanilla()
    {
        GUIManager ui = GUIManager.Instance;
        // Each step tolerates null, so without an inventory grid the theme still gets stock
        // sprites but keeps the default tooltip art and labels.
        InventoryGrid grid = InventoryGui.instance?.m_playerGrid;
        GameObject elements = grid == null ? null : grid.m_elementPrefab;
        GameObject nativeTipPrefab = elements == null ? null : elements.GetComponentInChildren<UITooltip>(true)?.m_tooltipPrefab;
        BoxTheme theme = new() { vanilla = true, panel = Stock(ui.GetSprite("woodpanel_settings")), slot = Stock(ui.GetSprite("text_field")), button = Stock(ui.GetSprite("button")), hover = Stock(ui.GetSprite("button_highlight")), tip = Stock(ui.GetSprite("woodpanel_settings")) };
        if (nativeTipPrefab != null)
        {
            // Picks the first image with a sprite whose name contains "background" or "panel",
            // ignoring case.
            theme.vanillaTipArt = nativeTipPrefab.GetComponentsInChildren<Image>(true).FirstOrDefault(i => i.sprite != null && (i.name.IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0 || i.name.IndexOf("panel", StringComparison.OrdinalIgnoreCase) >= 0));
            TMP_Text[] labels = nativeTipPrefab.GetComponentsInChildren<TMP_Text>(true);
            // Labels are matched by exact object name; a missing one leaves that role at the
            // constructor default.
            theme.SetVanillaLabel(Role.TipTitle, labels.FirstOrDefault(x => x.name == "Topic"));
            theme.SetVanillaLabel(Role.TipBody, labels.FirstOrDefault(x => x.name == "Text"));
            // Body text borrows the tooltip body font, which is still the default font if the
            // "Text" label was not found.
            theme.text[(int)Role.Body].Font = theme.text[(int)Role.TipBody].Font;
        }
        return theme;
    }

    private static Sprite Stock(Sprite sprite)
    {
        if (sprite == null) return null;
        // For example, two calls with the same stock sprite clone it once and return that same
        // copy both times.
        if (!VanillaSprites.TryGetValue(sprite, out Sprite stable)) VanillaSprites[sprite] = stable = UnityEngine.Object.Instantiate(sprite);
        return stable;
    }

    private void SetVanillaLabel(Role role, TMP_Text source)
    {
        if (source == null || source.font == null) return;
        // Replaces the whole look, so Spacing returns to 0.
        text[(int)role] = new TextLook { Font = source.font, Color = source.color, Material = source.fontSharedMaterial };
    }

    private static BoxTheme Inherit(Type themes, string owner)
    {
        MethodInfo spriteMethod = themes.GetMethod("Sprite"), fontMethod = themes.GetMethod("Font"), colorMethod = themes.GetMethod("TryColor");
        // All three provider methods must exist; the exception is caught in Resolve and turns into
        // the custom theme.
        if (spriteMethod == null || fontMethod == null || colorMethod == null) throw new InvalidOperationException("the visual provider's theme contract is incomplete");
        BoxTheme theme = new()
        {
            panel = (Sprite)InvokeEnum(spriteMethod, "Window"), slot = (Sprite)InvokeEnum(spriteMethod, "Field"), button = (Sprite)InvokeEnum(spriteMethod, "Button"),
            hover = (Sprite)InvokeEnum(spriteMethod, "ButtonHover"), primary = (Sprite)InvokeEnum(spriteMethod, "Primary"), primaryHover = (Sprite)InvokeEnum(spriteMethod, "PrimaryHover"),
            tip = (Sprite)InvokeEnum(spriteMethod, "Card")
        };
        // A null font means the provider is not ready yet; throwing here sends Resolve to the
        // custom theme.
        TMP_FontAsset body = (TMP_FontAsset)InvokeEnum(fontMethod, "Body"), title = (TMP_FontAsset)InvokeEnum(fontMethod, "Title");
        if (body == null || title == null) throw new InvalidOperationException("the visual provider's fonts are not ready");
        Color foreground = ThemeColor(colorMethod, "Text"), accent = ThemeColor(colorMethod, "Accent");
        // Every role first gets the body font and text color; title roles then take the title font
        // and accent, and Notice and Primary change only their color.
        for (int i = 0; i < theme.text.Length; i++) theme.text[i] = new TextLook { Font = body, Color = foreground };
        theme.text[(int)Role.Title] = new TextLook { Font = title, Color = accent };
        theme.text[(int)Role.TipTitle] = new TextLook { Font = title, Color = accent };
        theme.text[(int)Role.Notice].Color = ThemeColor(colorMethod, "Warn");
        theme.text[(int)Role.Primary].Color = ThemeColor(colorMethod, "OnPrimary");
        // The owner is matched ignoring case; SeneaLArt then replaces the panel, tooltip and slot
        // art and every text look, leaving buttons as the provider supplied them.
        if (string.Equals(owner, "seneaL.valheim.ui", StringComparison.OrdinalIgnoreCase)) theme.SeneaLArt();
        // Checked after SeneaLArt so its art counts; hover and primary sprites are optional.
        if (theme.panel == null || theme.slot == null || theme.button == null || theme.tip == null) throw new InvalidOperationException("the visual provider is missing a window, slot, button or tooltip surface");
        return theme;
    }

    private static Color ThemeColor(MethodInfo colorMethod, string name)
    {
        // The second slot stands for the out parameter; reflection writes the supplied color back
        // into args[1].
        object[] args = { Enum.Parse(colorMethod.GetParameters()[0].ParameterType, name), default(Color) };
        if (!(bool)colorMethod.Invoke(null, args)) throw new InvalidOperationException("the visual provider did not supply " + name);
        return (Color)args[1];
    }

    /// <summary>
    /// Enum.Parse throws for an unknown member name, which Resolve also catches.
    /// </summary>
    private static object InvokeEnum(MethodInfo method, string name) => method.Invoke(null, new[] { Enum.Parse(method.GetParameters()[0].ParameterType, name) });
    /// <summary>
    /// Reads a static field; null if the field does not exist.
    /// </summary>
    private static object Field(Type type, string name) => AccessTools.Field(type, name)?.GetValue(null);
    private void SeneaLArt()
    {
        Type styles = AccessTools.TypeByName("SeneaLUI.Theme.Styles"), texts = AccessTools.TypeByName("SeneaLUI.Theme.TextStyles"), skin = AccessTools.TypeByName("SeneaLUI.Theme.Skin"), boxType = AccessTools.TypeByName("SeneaLUI.Theme.BoxStyle"), tooltip = AccessTools.TypeByName("SeneaLUI.Components.Tooltip"), ui = AccessTools.TypeByName("SeneaLUI.Components.Ui");
        // All six types must resolve before any member lookup, otherwise the inherited theme fails
        // over to the custom one.
        if (new[] { styles, texts, skin, boxType, tooltip, ui }.Any(type => type == null)) throw new InvalidOperationException("SeneaL visual components are unavailable");
        MethodInfo box = AccessTools.Method(skin, "Box", new[] { typeof(int), typeof(int), boxType, typeof(int) });
        MethodInfo sliced = AccessTools.Method(skin, "Sliced", new[] { typeof(int), boxType, typeof(int) });
        seneaPanel = AccessTools.Method(ui, "Panel", new[] { typeof(RectTransform), typeof(Sprite), boxType, typeof(bool) });
        seneaWindowStyle = Field(styles, "Panel"); seneaTooltipStyle = Field(tooltip, "Box");
        if (box == null || sliced == null || seneaPanel == null || seneaWindowStyle == null || seneaTooltipStyle == null) throw new InvalidOperationException("SeneaL window and tooltip styles could not be resolved");
        panel = (Sprite)sliced.Invoke(null, new[] { 64, seneaWindowStyle, -1 });
        tip = (Sprite)sliced.Invoke(null, new[] { 64, seneaTooltipStyle, -1 });
        slot = (Sprite)box.Invoke(null, new[] { 64, 64, Field(styles, "SlotEmpty"), 0 });
        // The order follows Role, so names[i] fills text[i]: PanelTitle becomes Title and TipSub
        // becomes TipBody.
        string[] names = { "PanelTitle", "PanelDesc", "TipWarn", "SlotCount", "BtnDarkText", "BtnText", "TipTitle", "TipSub" };
        for (int i = 0; i < names.Length; i++)
        {
            var source = Field(texts, names[i]);
            if (source == null) throw new InvalidOperationException($"SeneaL text style {names[i]} is not ready");
            Type type = source.GetType();
            TMP_FontAsset font = type.GetField("Font")?.GetValue(source) as TMP_FontAsset;
            object colorValue = type.GetField("Color")?.GetValue(source);
            object spacingValue = type.GetField("Spacing")?.GetValue(source);
            Material material = type.GetField("Material")?.GetValue(source) as Material;
            if (font == null) throw new InvalidOperationException($"SeneaL font {names[i]} is not ready");
            // Replaces the look from Inherit entirely, including material and spacing.
            text[i] = new TextLook { Font = font, Color = (Color)colorValue, Spacing = (float)spacingValue, Material = material };
        }
    }

    internal void Panel(RectTransform host, bool tooltip)
    {
        Sprite art = tooltip ? tip : panel;
        // This path adds no Image of its own and skips the vanilla adjustments below.
        if (seneaPanel != null) { seneaPanel.Invoke(null, new object[] { host, art, tooltip ? seneaTooltipStyle : seneaWindowStyle, tooltip }); return; }
        Image background = host.gameObject.AddComponent<Image>();
        Surface(background, art);
        // The background does not catch pointer events, leaving them to controls above it.
        background.raycastTarget = false;
        // Custom and inherited themes stop here with Surface's white tint and its sliced-or-simple
        // choice.
        if (!vanilla) return;
        if (tooltip && vanillaTipArt != null)
        {
            // Overrides what Surface set, copying the native tooltip's sprite (through the Stock
            // cache), material, type, tint and pixels-per-unit multiplier.
            background.sprite = Stock(vanillaTipArt.sprite);
            background.material = vanillaTipArt.material;
            background.type = vanillaTipArt.type;
            background.color = vanillaTipArt.color;
            background.pixelsPerUnitMultiplier = vanillaTipArt.pixelsPerUnitMultiplier;
        }
        else background.material = Jotunn.Managers.PrefabManager.Cache.GetPrefab<Material>("litpanel");
    }
    /// <summary>
    /// Slots use the slot sprite with the same white tint and slicing rule as panels.
    /// </summary>
    internal void Slot(Image image) => Surface(image, slot);
    internal void Button(Button buttonControl, bool action)
    {
        Image image = buttonControl.image;
        // action asks for primary art; art and highlight each fall back to the plain button pair
        // on their own.
        Sprite art = action && primary != null ? primary : button, highlight = action && primaryHover != null ? primaryHover : hover;
        Surface(image, art);
        if (custom)
        {
            ColorBlock colors = buttonControl.colors;
            // Each tint is multiplied by colorMultiplier, e.g. resting 0.78 × 1.28 ≈ 1.0, so the
            // button rests close to untinted.
            colors.colorMultiplier = 1.28f;
            colors.normalColor = new Color(0.78f, 0.78f, 0.78f);
            colors.highlightedColor = new Color(1f, 0.95f, 0.8f);
            colors.selectedColor = colors.highlightedColor;
            colors.pressedColor = new Color(0.85f, 0.7f, 0.49f);
            buttonControl.colors = colors;
        }
        // Custom themes have no hover sprite and return here, keeping the tint transition set
        // above.
        if (highlight == null) return;
        // Sprite swap replaces color tinting, so one sprite serves the highlighted, selected and
        // pressed states.
        buttonControl.transition = Selectable.Transition.SpriteSwap;
        buttonControl.spriteState = new SpriteState { highlightedSprite = highlight, selectedSprite = highlight, pressedSprite = highlight };
    }
    /// <summary>
    /// Text color for a role, for callers that color text outside Label.
    /// </summary>
    internal Color Color(Role role) => text[(int)role].Color;
    internal void Label(TextMeshProUGUI label, Role role)
    {
        TextLook look = text[(int)role];
        label.font = look.Font;
        // With no material, the label keeps the one it already has.
        if (look.Material != null) label.fontSharedMaterial = look.Material;
        label.color = look.Color;
        // Always written, so a label takes the role's spacing, which is 0 unless SeneaLArt set it.
        label.characterSpacing = look.Spacing;
    }
    private void Surface(Image image, Sprite sprite)
    {
        image.sprite = sprite; image.color = UnityEngine.Color.white;
        // For example, a null sprite or one with border (0,0,0,0) draws Simple, while any nonzero
        // border draws Sliced so the edges stay unstretched.
        image.type = sprite != null && sprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
    }
}
