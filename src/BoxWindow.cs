/*
 * Shows a modal strongbox window, built in code under Jotunn's front GUI canvas, for one strongbox
 * object at a time. Open builds the widget tree, blocks game input and paints it from the box's
 * encounter data. Tick then closes it on death, distance or Esc, or repaints it about eight times
 * a second. Rune cells call the mod's UseRune, and the main button sends "activate" or "claim"
 * messages. Server answers come back through ActivationResult and LootResult, which close the
 * window or show a timed notice. Two Harmony prefixes route Esc away from the pause menu and close
 * the window on game shutdown.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheiman.Api;
using Object = UnityEngine.Object;

namespace PovStrongboxes;

/// <summary>
/// Close resets every per-session field, so one instance can be opened again for any box.
/// </summary>
internal sealed class BoxWindow
{
    /// <summary>
    /// Reach distance. It is compared squared with sqrMagnitude: a box 5 m away gives 25 &lt;= 36
    /// and is in reach, one 7 m away gives 49 &gt; 36 and is not.
    /// </summary>
    private const float Radius = 6f;
    /// <summary>
    /// Resolved once when the type initialises. It stays null when the assembly lacks the type or
    /// method, and tooltips then use the item's own GetTooltip.
    /// </summary>
    private static readonly Func<ItemDrop.ItemData, string>? RuneAction = FindRuneAction();
    private readonly Boxes mod;
    private StrongboxObject? box;
    private GameObject? root;
    private CanvasGroup? windowArt;
    private CanvasGroup? tipGroup;
    private RectTransform? tip;
    /// <summary>
    /// Created by Build and null until then. Members dereference them with ! only after checking
    /// that root is not null.
    /// </summary>
    private TextMeshProUGUI? header, details, affixes, message, tipTitle, tipBody, activateLabel, bookLabel;
    /// <summary>
    /// Assigned in Build before any Label or MakeButton call, since both style their widgets
    /// through it.
    /// </summary>
    private BoxTheme theme = null!;
    private Button? activate, book;
    /// <summary>
    /// The four rune arrays share one index. Slot i shows Rules.RuneItems[i] and is cast to Rune
    /// for rule checks.
    /// </summary>
    private readonly Button[] runes = new Button[Rules.RuneItems.Length];
    private readonly TextMeshProUGUI[] runeCounts = new TextMeshProUGUI[Rules.RuneItems.Length];
    private readonly ItemDrop.ItemData?[] runeItems = new ItemDrop.ItemData?[Rules.RuneItems.Length];
    private readonly Image[] runeIcons = new Image[Rules.RuneItems.Length];
    private readonly BoxActivation activation = new();
    /// <summary>
    /// Set when an activate request is sent. While it is set, Tick skips the reach check and
    /// Refresh keeps showing lastState even if the box data disappears. Refresh clears it once the
    /// activation stops waiting.
    /// </summary>
    private bool activationAttempted;
    /// <summary>
    /// Last encounter read successfully. It is kept so the window can still paint, and SetHover can
    /// draw a tooltip, while live data is missing.
    /// </summary>
    private Encounter? lastState;
    /// <summary>
    /// Records that this window turned on GUIManager input blocking, so Close turns it off only
    /// once.
    /// </summary>
    private bool inputBlocked;
    /// <summary>
    /// Unscaled time until which a Notify text holds the message line before Refresh replaces it
    /// with a status text.
    /// </summary>
    private float messageUntil;
    /// <summary>
    /// Index of the rune cell under the pointer, or -1 for none.
    /// </summary>
    private int hoveredRune = -1;
    /// <summary>
    /// Throttles Tick repaints to one every 0.12 s of unscaled time.
    /// </summary>
    private float nextPaint;

    internal BoxWindow(Boxes mod) => this.mod = mod;

    internal bool Visible => root != null;

    internal void Open(StrongboxObject target)
    {
        // Opening needs the GUI canvas, a target and readable encounter data. Otherwise it returns
        // silently and leaves any open window as it is.
        if (GUIManager.CustomGUIFront == null || target == null || Boxes.Read(target.Data) == null) return;
        // Close clears box, so the target is assigned after it.
        Close();
        box = target;
        try
        {
            var preferred = mod.Settings.Ui.Value;
            try
            {
                Build(GUIManager.CustomGUIFront.transform, preferred);
            }
            catch (Exception ex) when (preferred == Skin.Inherit)
            {
                mod.Trace("Strongbox UI Inherit -> Custom: rendering failed: " +
                          (ex.InnerException ?? ex).Message + ".");
                Close();
                box = target;
                Build(GUIManager.CustomGUIFront.transform, Skin.Custom);
            }
            // Input is blocked only after a successful build, and inputBlocked records it for
            // Close.
            GUIManager.BlockInput(true);
            inputBlocked = true;
            // Zero lets the first Tick repaint at once, on top of the immediate Refresh below.
            nextPaint = 0f;
            Refresh();
            mod.Send("progress", "");
        }
        catch
        {
            Close();
            throw;
        }
    }

    internal void Close()
    {
        if (inputBlocked)
        {
            GUIManager.BlockInput(false);
            inputBlocked = false;
        }
        if (root != null)
        {
            // Destroy takes effect at the end of the frame, so deactivating first hides the window
            // at once.
            root.SetActive(false);
            Object.Destroy(root);
        }
        root = null;
        box = null;
        // Discarding the pending activation, together with root becoming null, makes
        // ActivationResult ignore any answer that arrives late.
        activation.Reset();
        activationAttempted = false;
        hoveredRune = -1;
        lastState = null;
        messageUntil = 0f;
    }

    internal void Tick()
    {
        // inputBlocked is true only while a window is open, so a closed window costs nothing here.
        if (!inputBlocked) return;
        var player = Player.m_localPlayer;
        // While an activation awaits its result, reach is not checked, so the window stays open
        // to receive it even if the player moves away.
        if (root == null || player == null || player.IsDead() || ZNet.instance == null ||
            (!activationAttempted && !CanReach(player)))
        {
            Close();
            return;
        }
        // Esc closes the window and skips the repaint. The MenuInput prefix may call Close for the
        // same key press too, and a second Close changes nothing.
        if (ZInput.GetKeyDown(KeyCode.Escape, true)) Close();
        else if (Time.unscaledTime >= nextPaint)
        {
            nextPaint = Time.unscaledTime + 0.12f;
            Refresh();
        }
    }

    internal void Notify(string text)
    {
        // Ignored while no window exists. The text stays for four seconds before Refresh may
        // overwrite it.
        if (root == null) return;
        message!.text = text;
        messageUntil = Time.unscaledTime + 4f;
    }

    /// <summary>
    /// Needs both a player and box data. A destroyed box or missing data counts as out of reach.
    /// </summary>
    private bool CanReach(Player player) =>
        player != null && box != null && box.Data != null &&
        (player.transform.position - box.transform.position).sqrMagnitude <= Radius * Radius;

    internal void ActivationResult(string key, string wire)
    {
        // TryFinish must match the pending request's key and wire value, so unrelated or stale
        // answers are dropped. Only "started" closes the window; every other result becomes a
        // notice, and unknown codes get the generic one.
        if (root == null || !activation.TryFinish(key, wire, out var result)) return;
        if (result == "started") Close();
        else if (result == "missing") Notify(Boxes.L("This encounter has expired.", "Срок встречи истёк."));
        else if (result == "range") Notify(Boxes.L("Move closer to the strongbox.", "Подойдите ближе к сундуку."));
        else if (result == "changed") Notify(Boxes.L("The strongbox changed. Try again.", "Состояние сундука изменилось. Повторите попытку."));
        else if (result == "unidentified") Notify(Boxes.L("Identify the strongbox first.", "Сначала опознайте сундук."));
        else if (result == "content") Notify(Boxes.L("PoV did not register the guardians. See the server log.", "PoV не зарегистрировал защитников. Подробности в журнале сервера."));
        else if (result == "guardians") Notify(Boxes.L("No guardians are available in this biome.", "Для этого биома нет доступных защитников."));
        else Notify(Boxes.L("Could not summon guardians. See the server log.", "Защитников не удалось призвать. Подробности в журнале сервера."));
    }

    internal void LootResult(string key, string result)
    {
        // A result is handled only when its key equals the shown box's site key. "released" closes
        // the window, and any unknown code falls through to the generic failure notice.
        if (box == null || box.Data?.GetString(Boxes.SiteKey, "") != key || root == null) return;
        if (result == "released")
        {
            Close();
            return;
        }
        if (result == "already") Notify(Boxes.L("Loot has already been released.", "Добыча уже выложена."));
        else if (result == "empty") Notify(Boxes.L("PoV returned no items. Try again.", "PoV не сформировал добычу. Повторите попытку."));
        else if (result == "legacy") Notify(Boxes.L("The previous collection has no confirmed receipt.", "У прежней выдачи нет подтверждённой квитанции."));
        else if (result == "range") Notify(Boxes.L("Move closer to the strongbox.", "Подойдите ближе к сундуку."));
        else if (result == "participation") Notify(Boxes.L("A player who damaged a guardian can collect for the group.", "Добычу может забрать участник, нанёсший урон защитнику."));
        else if (result == "busy") Notify(Boxes.L("Loot release is in progress.", "Добыча уже создаётся."));
        else if (result == "missing" || result == "unavailable") Notify(Boxes.L("Loot is not available.", "Добыча недоступна."));
        else Notify(Boxes.L("Could not release the loot. See the server log.", "Не удалось создать добычу. Подробности в журнале сервера."));
    }

    /// <summary>
    /// Lays out a fixed 620 x 548 panel whose children are placed by offsets from its centre. The
    /// theme is resolved first because the panel art, labels, slots and buttons are all styled
    /// through it.
    /// </summary>
    private void Build(Transform parent, Skin mode)
    {
        var r = Rect("StrongboxWindow", parent, 620, 548, 0, 0);
        root = r.gameObject;
        var art = Rect("WindowArt", r, 620, 548, 0, 0);
        windowArt = art.gameObject.AddComponent<CanvasGroup>();
        theme = BoxTheme.Resolve(mode, mod);
        theme.Panel(art, tooltip: false);
        // If the theme added no Image, a transparent one is added. raycastTarget lets clicks on
        // empty panel space hit the window rather than whatever lies behind it.
        var bg = art.gameObject.GetComponent<Image>() ?? art.gameObject.AddComponent<Image>();
        if (bg.sprite == null) bg.color = Color.clear;
        bg.raycastTarget = true;
        header = Label(r, 564, 36, 0, 225, 28, BoxTheme.Role.Title);
        details = Label(r, 564, 26, 0, 192, 17, BoxTheme.Role.Body);
        Rule(r, 173f);
        Label(r, 500, 25, 0, 151, 17, BoxTheme.Role.Notice, TextAlignmentOptions.MidlineLeft).text = Boxes.L("Encounter modifiers", "Аффиксы встречи");
        affixes = Label(r, 500, 110, 0, 81, 16, BoxTheme.Role.Body, TextAlignmentOptions.TopLeft);
        affixes.enableAutoSizing = true;
        affixes.fontSizeMin = 13f;
        affixes.fontSizeMax = 16f;
        Rule(r, 25f);
        Label(r, 500, 23, 0, 9, 16, BoxTheme.Role.Notice, TextAlignmentOptions.MidlineLeft).text = Boxes.L("Runes", "Руны");
        Rule(r, -156f);
        message = Label(r, 570, 25, 0, -181, 15, BoxTheme.Role.Notice);

        // The cells form a grid of four columns. x = (i % 4) * 78 - 117 gives -117, -39, 39 and
        // 117, and y = -36 - (i / 4) * 76 gives -36 for row 0 and -112 for row 1.
        for (var i = 0; i < runes.Length; i++)
        {
            // A per-iteration copy, because a C# for-loop variable is shared by all closures and
            // every listener would otherwise see the final value.
            int index = i;
            float x = (i % 4 * 78) - 117f, y = -36f - (i / 4 * 76f);
            var slot = Rect("RuneCell", r, 64, 64, x, y);
            var slotImage = slot.gameObject.AddComponent<Image>();
            theme.Slot(slotImage);
            var button = slot.gameObject.AddComponent<Button>();
            button.targetGraphic = slotImage;
            var colors = button.colors;
            colors.disabledColor = new Color(.65f, .65f, .65f, 1f);
            colors.highlightedColor = new Color(.82f, .92f, 1f, 1f);
            button.colors = colors;
            // The box and its encounter are read at click time, not at build time.
            button.onClick.AddListener(() => { if (box != null) mod.UseRune(box, Boxes.Read(box.Data)!, index); });
            runes[i] = button;
            // If ObjectDB or the prefab is missing, item stays null. The icon is then hidden, and
            // the tooltip reports the rune as unavailable.
            var prefab = ObjectDB.instance?.GetItemPrefab(Rules.RuneItems[i]);
            var item = prefab == null ? null : prefab.GetComponent<ItemDrop>()?.m_itemData;
            runeItems[i] = item;
            var iconSlot = Rect("RuneIcon", slot, 51f, 51f, 0f, 2f);
            var icon = iconSlot.gameObject.AddComponent<Image>();
            icon.sprite = item?.GetIcon();
            icon.enabled = icon.sprite != null;
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            runeIcons[i] = icon;
            var hover = slot.gameObject.AddComponent<RuneHover>();
            hover.Window = this;
            hover.Index = index;
            // Count label, recoloured by Refresh when the rune cannot be used.
            runeCounts[i] = Label(slot, 56, 20, 0, -21, 17, BoxTheme.Role.Count, TextAlignmentOptions.MidlineRight);
        }

        MakeButton(r, 140, 38, -211, -230, Boxes.L("Close", "Закрыть"), Close, false, out _);
        book = MakeButton(r, 175, 38, -35, -230, Boxes.L("Read book", "Прочитать книгу"), () => mod.Send("book", ""), false, out bookLabel);
        // The main button's caption is empty here; Refresh sets it from the encounter phase.
        activate = MakeButton(r, 210, 38, 177, -230, "", Act, true, out activateLabel);
        // Tooltip panel over the affix area. Its CanvasGroup stops it taking clicks or hover, and
        // RectMask2D clips its text to its rectangle.
        tip = Rect("RuneTooltip", r, 440, 162, 0, 99);
        tipGroup = tip.gameObject.AddComponent<CanvasGroup>();
        tipGroup.interactable = false;
        tipGroup.blocksRaycasts = false;
        tip.gameObject.AddComponent<RectMask2D>();
        theme.Panel(tip, tooltip: true);
        tipTitle = Label(tip, 402, 36, 0, 53, 20, BoxTheme.Role.TipTitle, TextAlignmentOptions.MidlineLeft);
        tipBody = Label(tip, 402, 104, 0, -21, 16, BoxTheme.Role.TipBody, TextAlignmentOptions.TopLeft);
        tipBody.enableAutoSizing = true;
        tipBody.fontSizeMin = 12f;
        tipBody.fontSizeMax = 16f;
        // Hidden until PaintTooltip shows it for a hovered rune.
        tip.gameObject.SetActive(false);
    }

    private static Func<ItemDrop.ItemData, string>? FindRuneAction()
    {
        // Looks up PassiveTree.Runes by name in the assembly that defines Progression, then its
        // ActionOf(ItemData) overload. Either lookup may come back null.
        var type = typeof(Progression).Assembly.GetType("PassiveTree.Runes");
        var method = type == null ? null : AccessTools.Method(type, "ActionOf", new[] { typeof(ItemDrop.ItemData) });
        if (method == null) return null;

        return (Func<ItemDrop.ItemData, string>)method.CreateDelegate(typeof(Func<ItemDrop.ItemData, string>));
    }

    private void SetHover(int index, bool over)
    {
        if (root == null) return;
        // An exit from a cell other than the hovered one is ignored, so a late exit from the
        // previous cell cannot hide the tooltip of the next.
        if (!over && hoveredRune != index) return;
        hoveredRune = over ? index : -1;
        if (hoveredRune < 0) tip!.gameObject.SetActive(false);
        // Without a painted state there is nothing to show yet. Refresh paints the tooltip on its
        // next pass.
        if (lastState != null) PaintTooltip(lastState);
    }

    private void PaintTooltip(Encounter state)
    {
        // Refresh calls this on every repaint, so the suitability lines follow live state while
        // the pointer stays still.
        if (hoveredRune < 0) return;
        var item = runeItems[hoveredRune];
        if (item == null)
        {
            tipTitle!.text = Boxes.L("Rune unavailable", "Руна недоступна");
            tipBody!.text = Boxes.L("PoV item data is not loaded.", "Данные предмета PoV не загружены.");
        }
        else
        {
            var localization = Localization.instance;
            tipTitle!.text = localization.Localize(item.m_shared.m_name);
            var description = RuneAction?.Invoke(item) ?? item.GetTooltip();
            var rune = (Rune)hoveredRune;
            // A rune applies only with live box data and when Rules.Accepts allows it for the
            // encounter and the guardian room of its biome and grade.
            bool applies = box != null && box.Data != null && Rules.Accepts(state, rune, mod.GuardianRoom((Heightmap.Biome)state.Biome, state.Grade));
            var suitability = applies
                ? Boxes.L("Applies to this strongbox.", "Подходит для этого сундука.")
                : Boxes.L("Does not apply to this strongbox.", "К этому сундуку не применяется.");
            // An empty inventory is reported before a pending request, and the pending note
            // appears only for runes that apply.
            if (mod.RuneCount(hoveredRune) == 0)
                suitability += "\n" + Boxes.L("None in your inventory.", "В инвентаре нет этой руны.");
            else if (applies && (activation.Waiting || mod.RunePending))
                suitability += "\n" + Boxes.L("A request is awaiting confirmation.", "Ожидается подтверждение запроса.");
            tipBody!.text = localization.Localize(description) + "\n\n" + suitability;
        }
        // The tooltip follows the same opacity setting as the window art.
        tipGroup!.alpha = mod.Settings.Opacity.Value;
        tip!.gameObject.SetActive(true);
    }

    private void Act()
    {
        // Handler for the main button. It does nothing out of reach or without box data.
        if (!CanReach(Player.m_localPlayer) || box is not { Data: { } d }) return;
        var state = Boxes.Read(d);
        if (state == null) return;
        var key = d.GetString(Boxes.SiteKey, "");
        // Activation needs a sealed box and no rune or activation request in flight. The request
        // gets a 6 s deadline and carries the revision, atlas selection and request id.
        if (state.Phase == Phase.Sealed && !mod.RunePending && !activation.Waiting)
        {
            activationAttempted = true;
            var id = activation.Begin(key, Time.unscaledTime + 6f);
            mod.Trace("Activation clicked for " + key + " at revision " + state.Revision + ".");
            if (!mod.Send("activate", key, state.Revision, StrongboxAtlas.Selection(key), id))
            {
                // A failed send clears the pending request at once, so Refresh re-enables the
                // button on its next pass.
                activation.Reset();
                Notify(Boxes.L("No connection to the world server.", "Нет соединения с сервером мира."));
            }
        }
        // Ready and Claimed both send a claim; Claimed covers the retry case Refresh enables.
        // "legacy-paid" is added when the mod reports a legacy reward for this key.
        if (state.Phase == Phase.Ready || state.Phase == Phase.Claimed)
            mod.Send("claim", key, state.Revision, mod.HasLegacyReward(key) ? "legacy-paid" : "");
    }

    private void Refresh()
    {
        var live = Boxes.Read(box == null ? null : box.Data);
        // With no data and no activation in progress the window closes. During an attempt it keeps
        // showing the last known state.
        if (live == null && !activationAttempted) { Close(); return; }
        if (live != null) lastState = live;
        var state = lastState;
        if (state == null) return;
        // The user's scale is capped so the window fits its parent (see MaxScale).
        root!.transform.localScale = Vector3.one * Mathf.Min(mod.Settings.Scale.Value, MaxScale());
        windowArt!.alpha = mod.Settings.Opacity.Value;
        header!.text = KindName(state);
        header.color = GradeColor(state);
        details!.text = EncounterLine(state) +
                        Boxes.L("  ·  Atlas " + mod.AtlasBudget + "/18",
                                "  ·  Атлас " + mod.AtlasBudget + "/18");
        affixes!.text = !state.Identified
            ? Boxes.L("Modifiers are hidden. Insight reveals them before activation.",
                      "Свойства скрыты. Руна прозрения раскроет их до активации.")
            : state.Affixes.Count == 0
                ? Boxes.L("No modifiers", "Без аффиксов")
                : string.Join("\n", state.Affixes.Select(Describe));
        if (activation.Expire(Time.unscaledTime))
            Notify(Boxes.L("No activation response. Try again.", "Нет подтверждения активации. Повторите попытку."));
        // An attempt ends with its result, its expiry or a failed send; reach counts again.
        activationAttempted &= activation.Waiting;
        bool near = CanReach(Player.m_localPlayer);
        for (var i = 0; i < runes.Length; i++)
        {
            // A rune is usable only in reach, with at least one in the inventory, when the rules
            // accept it and no request is pending.
            var count = mod.RuneCount(i);
            var usable = near && count > 0 &&
                         Rules.Accepts(state, (Rune)i, mod.GuardianRoom((Heightmap.Biome)state.Biome, state.Grade)) &&
                         !mod.RunePending && !activation.Waiting;
            runes[i].interactable = usable;
            runeCounts[i].text = count.ToString();
            var role = theme.Color(BoxTheme.Role.Count);
            // Unusable counts keep their theme colour at 78% alpha; for example an alpha of 1
            // becomes 0.78.
            runeCounts[i].color = usable ? role : new Color(role.r, role.g, role.b, role.a * 0.78f);
            runeIcons[i].color = usable ? Color.white : new Color(.7f, .7f, .7f, .6f);
        }
        // The book button is shown only while the mod reports at least one book.
        book!.gameObject.SetActive(mod.Books > 0);
        bookLabel!.text = Boxes.L("Read book (" + mod.Books + ")", "Читать книгу (" + mod.Books + ")");
        // Reads the receiver id from the box data, or 0 when there is no data.
        var receiver = box == null || box.Data == null ? 0L : box.Data.GetLong("povs.receiver");
        bool own = state.Phase == Phase.Claimed;
        // Retry covers a claimed box whose claim is still pending for the local player. The button
        // then reads Collect and stays enabled so the claim can be sent again.
        bool retry = own && near && box != null && box.Data.GetBool(Boxes.ClaimPending) &&
                     receiver == Player.m_localPlayer.GetPlayerID();
        activate!.interactable = (near && ((state.Phase == Phase.Sealed && !mod.RunePending && !activation.Waiting) ||
                                            state.Phase == Phase.Ready)) || retry;
        // Caption order: Fighting gives Sealed; Ready or retry gives Collect; other Claimed cases
        // give Released; anything else gives Activate.
        activateLabel!.text = state.Phase == Phase.Fighting ? Boxes.L("Sealed", "Запечатано")
            : state.Phase == Phase.Ready || retry ? Boxes.L("Collect", "Забрать добычу")
            : own ? Boxes.L("Released", "Добыча выложена")
            : Boxes.L("Activate", "Активировать");
        // A status line is written only after any notice has expired, so a notice is never cut
        // short.
        if (Time.unscaledTime >= messageUntil)
            message!.text = state.Phase == Phase.Ready ? Boxes.L("Loot is available", "Добыча доступна")
                : activation.Waiting ? Boxes.L("Starting encounter…", "Запуск встречи…")
                : mod.RunePending ? Boxes.L("Awaiting rune confirmation", "Ожидается подтверждение руны")
                : "";
        PaintTooltip(state);
    }

    /// <summary>
    /// Largest scale at which the window still fits its parent, with a margin: 644 and 574 are the
    /// panel size plus 24 and 26. A 1288 x 1148 parent gives 2. Parents narrower or shorter than
    /// 100, or without a RectTransform, give 1.
    /// </summary>
    private float MaxScale()
    {
        if (root!.transform.parent is not RectTransform parent || parent.rect.width < 100 || parent.rect.height < 100)
            return 1f;
        return Mathf.Min(parent.rect.width / 644f, parent.rect.height / 574f);
    }

    /// <summary>
    /// Indexed by Grade, one colour for each of the four grades.
    /// </summary>
    private static readonly Color32[] TitleColors =
    {
        new Color32(255, 255, 255, 255), new Color32(132, 188, 255, 255),
        new Color32(255, 207, 97, 255), new Color32(255, 154, 80, 255),
    };
    /// <summary>
    /// These name arrays are indexed by enum value and must follow the order of BoxType, Grade and
    /// AffixKind.
    /// </summary>
    private static readonly string[] KindsEn =
        { "Weapon box", "Armour box", "Rune box", "Skill gem box", "Treasury" };
    private static readonly string[] KindsRu =
        { "Оружейный сундук", "Сундук с доспехами", "Сундук с рунами", "Сундук с камнями умений", "Сокровищница" };
    /// <summary>
    /// Indexes both arrays by the BoxType value.
    /// </summary>
    internal static string KindName(Encounter state) => Boxes.L(KindsEn[(int)state.Type], KindsRu[(int)state.Type]);
    private static readonly string[] GradesEn = { "Normal", "Magic", "Rare", "Unique" };
    private static readonly string[] GradesRu = { "Обычный", "Магический", "Редкий", "Уникальный" };
    private static readonly string[] AffixEn =
        { "Reinforcements", "Hardy guard", "Fury", "Veterans", "Ambush", "Champion", "Abundance", "Legion",
          "Oathbound vanguard", "Sealed vault" };
    private static readonly string[] AffixRu =
        { "Подкрепление", "Стойкая охрана", "Ярость", "Ветераны", "Засада", "Чемпион", "Изобилие", "Легион",
          "Связанный клятвой авангард", "Запечатанный тайник" };
    /// <summary>
    /// Unidentified boxes get a neutral grey whatever their grade.
    /// </summary>
    private static Color GradeColor(Encounter state) =>
        state.Identified ? TitleColors[(int)state.Grade] : new Color32(0xD0, 0xD3, 0xD9, 255);
    /// <summary>
    /// Wraps the grade in a rich-text colour tag. An identified Rare level-5 box gives "Level 5 ·
    /// &lt;color=#FFCF61&gt;Rare&lt;/color&gt;".
    /// </summary>
    internal static string EncounterLine(Encounter state) =>
        Boxes.L("Level " + state.Level, "Уровень " + state.Level) + " · <color=#" +
        ColorUtility.ToHtmlStringRGB(GradeColor(state)) + ">" +
        Boxes.L(state.Identified ? GradesEn[(int)state.Grade] : "Unidentified",
                state.Identified ? GradesRu[(int)state.Grade] : "Не опознан") + "</color>";
    /// <summary>
    /// Builds one rich-text affix line. Special kinds show a Unique tier, a positive tier shows "T"
    /// plus its number (marked old scale for legacy tiers), and a tier of zero or less shows
    /// Legacy. A Fury affix at tier 2 with 12.5% reads "&lt;b&gt;Fury&lt;/b&gt;
    /// &lt;color=#D3A76A&gt; [T2]&lt;/color&gt; · +12.5% guardian damage".
    /// </summary>
    internal static string Describe(Affix a)
    {
        var title = Boxes.L(AffixEn[(int)a.Kind], AffixRu[(int)a.Kind]);
        var tier = AffixTiers.Special(a.Kind)
            ? Boxes.L("Unique", "Уникальный")
            : a.Tier > 0 ? (a.LegacyTier
                ? Boxes.L("T" + a.Tier + ", old scale", "T" + a.Tier + ", прежняя шкала")
                : "T" + a.Tier)
            : Boxes.L("Legacy", "Прежняя версия");
        // "0.###" keeps at most three decimals and drops trailing zeros. Every kind not listed
        // takes the last arm.
        var effect = a.Kind switch
        {
            AffixKind.Mob or AffixKind.Ambush or AffixKind.Legion => Boxes.L("+" + a.ExtraGuardians + " guardians", "Защитники +" + a.ExtraGuardians),
            AffixKind.Vigour => Boxes.L("+" + a.Value + "% guardian health", "+" + a.Value + "% здоровья защитников"),
            AffixKind.Fury => Boxes.L("+" + a.DamagePercent.ToString("0.###") + "% guardian damage", "+" + a.DamagePercent.ToString("0.###") + "% урона защитников"),
            AffixKind.Veteran => Boxes.L("+" + a.ExtraStars + " stars (world cap), PoV modifier", "Звёзды +" + a.ExtraStars + " (лимит мира), модификатор PoV"),
            AffixKind.Champion => a.Tier > 0 ? Boxes.L("Elite with a further +" + a.Value + "% of guard health", "Элитный защитник: ещё +" + a.Value + "% от здоровья охраны") : Boxes.L("Elite with +65% health", "Элитный защитник с +65% здоровья"),
            AffixKind.Greed => Boxes.L("+" + a.Value + "% reward count", "+" + a.Value + "% к количеству добычи"),
            AffixKind.Vanguard => Boxes.L("+1 wave led by an elite", "+1 волна во главе с элитным защитником"),
            _ => Boxes.L("Additional currency cache on victory", "Дополнительный тайник с валютой после победы"),
        };
        return "<b>" + title + "</b> " +
               "<color=#D3A76A> [" + tier + "]</color> · " + effect;
    }
    /// <summary>
    /// One-pixel divider, 500 wide, that does not take pointer events.
    /// </summary>
    private static void Rule(Transform parent, float y)
    {
        var line = Rect("SectionDivider", parent, 500f, 1f, 0, y).gameObject.AddComponent<Image>();
        line.color = new Color(.71f, .55f, .32f, .5f);
        line.raycastTarget = false;
    }

    /// <summary>
    /// Centre anchors and pivot make x and y offsets from the parent's centre. SetParent with false
    /// keeps those local values instead of preserving world position.
    /// </summary>
    private static RectTransform Rect(string name, Transform parent, float width, float height, float x, float y)
    {
        var r = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        r!.SetParent(parent, false);
        r.pivot = r.anchorMin = r.anchorMax = new Vector2(.5f, .5f);
        r.sizeDelta = new Vector2(width, height);
        r.anchoredPosition = new Vector2(x, y);
        return r;
    }

    private TextMeshProUGUI Label(Transform parent, float width, float height, float x, float y, int size,
        BoxTheme.Role role = BoxTheme.Role.Body,
        TextAlignmentOptions align = TextAlignmentOptions.Midline)
    {
        // The object stays inactive while the text component is added and styled, and Unity defers
        // its Awake and OnEnable until the object is activated.
        var go = Rect("Text", parent, width, height, x, y).gameObject;
        go.SetActive(false);
        var label = go.AddComponent<TextMeshProUGUI>();
        theme.Label(label, role);
        label.fontSize = size;
        label.alignment = align;
        label.raycastTarget = false;
        go.SetActive(true);
        return label;
    }

    /// <summary>
    /// The caption is inset 12 units in total, six on each side, and shrinks down to 12 pt to fit.
    /// </summary>
    private Button MakeButton(Transform parent, float w, float h, float x, float y, string caption,
        Action action, bool primary, out TextMeshProUGUI label)
    {
        var r = Rect("Button", parent, w, h, x, y);
        var image = r.gameObject.AddComponent<Image>();
        var button = r.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        theme.Button(button, primary);
        label = Label(r, w - 12, h, 0, 0, 16,
            primary ? BoxTheme.Role.Primary : BoxTheme.Role.Button);
        label.text = caption;
        label.enableAutoSizing = true;
        label.fontSizeMin = 12f;
        label.fontSizeMax = 16f;
        button.onClick.AddListener(() => action());
        return button;
    }

    /// <summary>
    /// Placed on each rune cell, it passes pointer enter and exit to the window with that cell's
    /// index.
    /// </summary>
    private sealed class RuneHover : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler,
        UnityEngine.EventSystems.IPointerExitHandler
    {
        internal BoxWindow? Window;
        internal int Index;

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) =>
            Window!.SetHover(Index, true);

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData) =>
            Window!.SetHover(Index, false);
    }

    /// Esc or gamepad B closes the window instead of reaching the pause menu.
    [HarmonyPatch(typeof(Menu), "Update")]
    private static class MenuInput
    {
        /// <summary>
        /// Returning false skips Menu.Update for this frame, so the key press that closed the
        /// window does not also open the pause menu.
        /// </summary>
        private static bool Prefix()
        {
            var window = Boxes.Instance?.Window;
            if (window == null || !window.Visible ||
                !(ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB")))
                return true;

            window.Close();
            return false;
        }
    }

    /// Tears the window down when the game shuts down so input is never left blocked.
    [HarmonyPatch(typeof(Game), "Shutdown")]
    private static class WorldExit
    {
        /// <summary>
        /// Also resets the mod's box map, so no box state is carried into the next world.
        /// </summary>
        private static void Prefix()
        {
            Boxes.Instance?.Window.Close();
            Boxes.Instance?.BoxMap.Reset();
        }
    }
}
