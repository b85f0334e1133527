/*
 * Runs the whole field menu as a small state machine over page, row, cursor and sub-stage fields.
 * Each frame the host calls Step with a button predicate; Step handles the active page, often by
 * handing input to a per-page state object and applying its returned sound, event or action.
 * RefreshPage then redraws from the same fields onto the host's item screen, the list and bag
 * overlays and a text panel. Inventory changes, sounds, casting and saving all go through the
 * host, and every name, help line and layout is read from content documents by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using CalnoDex.Display;
using CalnoDex.Imaging;
using Solderen.Games.Vagrant.Battle;
using static Solderen.Games.Vagrant.Installation.DialogueConversion;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Field;

/// <summary>The field menu — the command list and its pages (magic, break arts, abilities, the item bag with its
/// equipment, workshop and naming screens, status, map, data, the container and chest screens and the quick manual),
/// drawn on the overlay and handed every button through <c>Step</c>. What it spends and changes belongs to the game
/// and comes in through <see cref="IFieldMenuHost"/>; names, descriptions and layouts are read from the content data.</summary>
public sealed class FieldMenuController
{
    // Menu sounds by resident sound number (the title's cursor, select and cancel are 4, 5 and 6 on the same driver).
    public const int MenuChange = 4, MenuSelect = 5, MenuLeave = 6, MenuInvalid = 7;

    /// <summary>
    /// Page numbers held in _page, with -1 meaning the command list. Values 0 to 9 are also the
    /// indices of Rows, so choosing a row opens the page with the same number. Container, Chest and
    /// Reclaim open only through their Open methods. These constants are also used elsewhere as
    /// plain indices into string lists and as workshop stage numbers, standing for 10, 11 and 12.
    /// </summary>
    public const int Magic = 0, Arts = 1, Abilities = 2, Items = 3, Status = 4, Map = 5, Data = 6, Options = 7,
        Score = 8, Manual = 9, Container = 10, Chest = 11, Reclaim = 12;
    /// <summary>
    /// Visible text lines of a manual topic. It sets the scroll limit and the range shown, and is
    /// also used as index 22 into the memory card strings.
    /// </summary>
    private const int ManualLines = 22;
    /// <summary>
    /// The eighth bag tab (index 7), which holds the equip and workshop entries instead of bag
    /// contents. The bag opens on it from the command list.
    /// </summary>
    private const int ItemOptionsCategory = 7;
    /// <summary>
    /// Passed as the frame count to the container state's Step and as the duration argument of
    /// several host messages.
    /// </summary>
    private const int CardAccessFrames = 90;
    /// <summary>
    /// Command numbers of the workshop menu's six rows. The comparisons against _setupCommand below
    /// use the same values written as literals (1 gems, 4 repair, 5 combine).
    /// </summary>
    private const int Assemble = 0;
    private const int AttachGems = 1;
    private const int Disassemble = 2;
    private const int Rename = 3;
    private const int Repair = 4;
    private const int Combine = 5;
    /// <summary>
    /// The container category value that lists the entries already picked for transfer rather than
    /// one bag category.
    /// </summary>
    private const int BoxPicked = 7;
    /// <summary>
    /// Labels for the ten command rows, in page order. Their count also sets how the command cursor
    /// wraps and how many lines the fallback panel lists.
    /// </summary>
    public static readonly string[] Rows = { "Magic", "Break Arts", "Battle Abilities", "Items", "Status", "Map", "Data", "Options", "Score", "Quick Manual" };
    /// <summary>
    /// Maps each of the eight equip slots to its key in the inventory's worn armour dictionary.
    /// Slot 0 is the weapon slot; SlotRow and Worn never look it up here, only the status page's
    /// limb lookup reads it.
    /// </summary>
    private static readonly int[] SlotLimbs = { 0, -3, 0, 1, 2, 3, 4, -1 };
    /// <summary>
    /// Magic class for each magic quick command: command 4 opens class 1, 5 class 2, 6 class 0 and
    /// 7 class 3 (command minus 4 is the index).
    /// </summary>
    private static readonly int[] ShortcutClasses = { 1, 2, 0, 3 };

    private readonly IFieldMenuHost _host;
    private readonly IScreenOverlay _menuOverlay;
    private readonly MapCanvasController _map;
    private readonly FontSheet? _systemFont;
    private readonly OverlayLayer _listLayer;
    private readonly OverlayLayer _bagLayer;
    private readonly OverlayLayer _panelLayer;
    /// <summary>
    /// Presenters hold the list and bag contents between frames, so a hidden overlay can be
    /// recomposed later without rebuilding its data.
    /// </summary>
    private readonly MenuListPresenter _listPresenter = new();
    private readonly GadgetBagPresenter _bagPresenter = new();
    /// <summary>
    /// Per-page state objects. Their Step methods turn buttons into results that this controller
    /// applies, and the cursor is copied into them before each step and read back after it.
    /// </summary>
    private readonly WeaponNamingState _naming = new();
    private readonly ReclaimState _reclaim = new();
    private readonly BreakArtsMenuState _arts = new();
    private readonly MagicMenuState _magic = new();
    private readonly ContainerMenuState _box = new();
    private readonly WorkshopMenuState _workshop = new();
    private readonly AbilitiesMenuState _abilities = new();
    private readonly StatusScreenState _status = new();
    /// <summary>
    /// Buttons already held when the chest opened. Step masks them out until each one is released.
    /// </summary>
    private readonly HashSet<string> _chestHeld = new();
    /// <summary>
    /// Candidate entries of the container screen: bag or stored JSON entries followed by item ids.
    /// The container state's pending set holds indices into this list.
    /// </summary>
    private readonly List<object> _boxEntries = new();
    /// <summary>
    /// One element per gem slot of the chosen grip, null while that slot is empty. The workshop's
    /// assembly rows 2 and up map onto it in order.
    /// </summary>
    private readonly List<JsonObject?> _assemblyGems = new();
    private bool _listVisible;
    private bool _bagVisible;
    private bool _visible;
    /// <summary>
    /// The command cursor starts on Items and keeps its row between openings, because Show never
    /// resets it.
    /// </summary>
    private int _row = Items;
    /// <summary>
    /// -1 means "not chosen": _page -1 is the command list, _topic -1 the manual's topic list,
    /// _itemAction -1 means the bag's action rows are closed. _equip is 0 for the bag, 1 for the
    /// slot list and 2 for a slot's candidates. _statPage cycles 0 to 2.
    /// </summary>
    private int _page = -1, _topic = -1, _category = ItemOptionsCategory, _cursor, _scroll, _equip, _slot, _itemAction = -1, _statPage;
    private string _note = "";
    /// <summary>
    /// Set after a refused Circle on Break Arts. While the refusal is still in the system box, the
    /// next Circle opens the page instead of refusing again.
    /// </summary>
    private bool _artsRefused;
    private string _actionRefusal = "";
    /// <summary>
    /// Name of a spell learned from a grimoire. Read sets it so the caller can announce the spell
    /// rather than show a message.
    /// </summary>
    private string _learned = "";
    /// <summary>
    /// True while the menu was opened by a quick command. Backing out of its page then closes the
    /// whole menu instead of returning to the command list.
    /// </summary>
    private bool _shortcut;
    /// <summary>
    /// _loadingGame marks a load started by OpenLoad; _dataLoading marks a load started from the
    /// Data page. They get different handling when the card screen returns. _bagDimmed remembers
    /// that the chest dimmed the field, so the dim is lifted once.
    /// </summary>
    private bool _loadingGame, _dataLoading, _bagDimmed;
    private bool _hasChest;
    private JsonObject? _blade, _grip;
    private JsonObject? _combineResult;
    private CombinePart? _combining, _combineSecond;
    private WeaponAssembly? _renaming;
    private WeaponAssembly? _setupTarget;
    private BattleFighter? _statusWho;

    public FieldMenuController(IFieldMenuHost host, IScreenOverlay menuOverlay, MapCanvasController map,
        HudLetteringLayout lettering, float visibleLines, float pixelAspect, FontSheet? systemFont = null)
    {
        _host = host;
        _menuOverlay = menuOverlay;
        _map = map;
        _systemFont = systemFont;
        // All three layers share a 320-wide virtual space whose height is the visible line count.
        // The panel layer's higher Order puts it above the other two.
        _listLayer = new OverlayLayer { VirtualWidth = 320f, VirtualHeight = visibleLines, PixelAspect = pixelAspect };
        _bagLayer = new OverlayLayer { VirtualWidth = 320f, VirtualHeight = visibleLines, PixelAspect = pixelAspect };
        _panelLayer = new OverlayLayer { VirtualWidth = 320f, VirtualHeight = visibleLines, PixelAspect = pixelAspect, Order = 2 };
        _listPresenter.Configure(lettering);
        _bagPresenter.Configure(lettering, GadgetBagWords.FromJson(host.Content.Data("gadget_bag")));
    }

    /// <summary>
    /// Empty whenever the map is hidden, so callers never see a stale room name.
    /// </summary>
    public string MapRoomName => _map.Visible ? _map.RoomName : "";
    /// <summary>
    /// Draws the text panel for pages that have no screen of their own. Any call with visible false
    /// clears the layer. When a manual topic is open, the topic's pictures and colour rules are
    /// drawn too, offset by the same scroll as its text.
    /// </summary>
    private void RenderPanel(bool visible, List<string> lines, int manualTopic, int manualScroll)
    {
        if (!visible) { _menuOverlay.ClearLayer("menu_panel"); return; }
        _panelLayer.Clear();
        _panelLayer.Pin(OverlayPin.TopRight);
        _panelLayer.Rect(148, 12, 166, 200, new Rgba32(10, 14, 22, 220));
        Rgba32 white = new(255, 255, 255, 255);
        // Lines are spaced 8.5 units apart. The font sheet draws at two thirds scale starting at y
        // 16; the plain text fallback starts at y 24.
        for (int i = 0; i < lines.Count; i++)
            if (_systemFont != null)
                _systemFont.Draw(_panelLayer, "system_font", lines[i], 154, 16 + i * 8.5f,
                    scale: 2f / 3f);
            else _panelLayer.Text("system", lines[i], 154, 24 + i * 8.5f, 8, white);
        // Indexing topics with manualTopic relies on the caller passing a valid topic index; Step
        // keeps _topic within the list's count.
        if (manualTopic >= 0 && Content.Data("manual")?["topics"] is JsonArray topics
            && topics[manualTopic] is JsonObject topic)
        {
            // Pictures and rules of a manual topic, scaled into the panel and scrolled with its text.
            const float SX = 0.65384614f;
            // Content coordinates use 13 units per text line and the window covers 22 lines. With
            // scroll 2 it spans 26 to 312, and a picture at y 20 with height 10 still overlaps it
            // and is drawn from 16 + (20 - 26) * SX, about 12.
            float viewTop = manualScroll * 13f, viewBottom = (manualScroll + 22) * 13f;
            if (topic["pictures"] is JsonArray pictures) foreach (var node in pictures)
                if (node is JsonObject pic)
                {
                    int py = Int(pic, "y"), ph = Int(pic, "height");
                    // A picture that lies wholly above or below the window is skipped before its
                    // atlas is requested.
                    if (py + ph <= viewTop || py >= viewBottom) continue;
                    string img = Str(pic, "image");
                    // Host loads the picture's atlas on demand; a picture whose atlas is
                    // unavailable is left out without stopping the rest.
                    if (!_host.EnsureManualAtlas(img)) continue;
                    int px = Int(pic, "x"), pw = Int(pic, "width");
                    _panelLayer.Sprite("manual_" + img, 0, 0, pw, ph,
                        154 + px * SX, 16 + (py - viewTop) * SX, pw * SX, ph * SX);
                }
            if (topic["rules"] is JsonArray rules) foreach (var node in rules)
                if (node is JsonObject rule
                    && rule["from"] is JsonArray from && rule["to"] is JsonArray to
                    && rule["colour"] is JsonArray colour)
                {
                    // Only the y coordinates are tested against the window, so a rule that crosses
                    // it is still drawn. Missing array elements read as 0.
                    int y0 = from[1]?.GetValue<int>() ?? 0, y1 = to[1]?.GetValue<int>() ?? 0;
                    if (Math.Max(y0, y1) < viewTop || Math.Min(y0, y1) >= viewBottom) continue;
                    Rgba32 tint = new((byte)(colour[0]?.GetValue<int>() ?? 0),
                        (byte)(colour[1]?.GetValue<int>() ?? 0), (byte)(colour[2]?.GetValue<int>() ?? 0), 255);
                    Vector2 a = new(154 + (from[0]?.GetValue<int>() ?? 0) * SX, 16 + (y0 - viewTop) * SX);
                    Vector2 b = new(154 + (to[0]?.GetValue<int>() ?? 0) * SX, 16 + (y1 - viewTop) * SX);
                    // The line width is SX with a minimum of 1, so at this scale it stays 1.
                    _panelLayer.Polyline(new[] { a, b }, new[] { tint, tint }, Math.Max(1f, SX));
                }
        }
        _menuOverlay.SetLayer("menu_panel", _panelLayer);
    }

    public bool Open => _visible;
    public int Row => _row;
    public int Page => _page;
    public (int Stage, int Slot) StatusEquipment => (_status.EquipStage, _slot);

    /// <summary>True only while the container is being accessed.</summary>
    public bool ContainerAccessing => _visible && _page == Container && _box.Stage == -2;
    /// <summary>The caution shown while the container is accessed or asked about.</summary>
    public string ContainerCaution => _visible && _page == Container
        ? _box.Stage == -2 ? CardString(ManualLines) : _box.Stage == 3 ? CheckString(4) : "" : "";

    /// <summary>
    /// Inventory and content are read from the host each time, never cached, so changes the host
    /// makes are seen on the next call.
    /// </summary>
    private FieldInventory Inv => _host.Inventory;
    private FieldContent Content => _host.Content;

    /// <summary>
    /// Missing object, missing key or null value all give the fallback, so content lookups never
    /// throw on absent data.
    /// </summary>
    private static string Str(JsonObject? obj, string key, string fallback = "") => obj?[key]?.GetValue<string>() ?? fallback;
    private static int Int(JsonObject? obj, string key, int fallback = 0) => obj?[key]?.GetValue<int>() ?? fallback;
    private JsonArray? Arr(string doc, string key) => ContentOrNull(doc)?[key] as JsonArray;
    private JsonObject? ContentOrNull(string doc) => Content.Data(doc);
    /// <summary>
    /// Reads a string list from a content document and fills entry index with the given values
    /// through RetailText. Every *String helper below is this call with a fixed document and key.
    /// </summary>
    private string TextEntry(string doc, string key, int index, params string[] values)
        => RetailText.Entry(Arr(doc, key), index, values);
    private string CheckString(int index) => TextEntry("memory_card", "container_check", index);
    private string CardString(int index) => TextEntry("memory_card", "strings", index);
    private string BoxString(int index) => TextEntry("container_menu", "strings", index);
    private string SetupString(int index, params string[] values) => TextEntry("setup_menu", "list", index, values);
    private string ItemHelp(int index) => TextEntry("item_help", "list", index);
    private string NameString(int index, params string[] values) => TextEntry("name_menu", "strings", index, values);
    private string ItemMenuString(int index) => TextEntry("item_menu", "strings", index);

    /// <summary>
    /// Hiding clears the overlay layer but keeps the presenter's data, so showing again recomposes
    /// the last list set.
    /// </summary>
    private void SetListVisible(bool visible)
    {
        _listVisible = visible;
        if (!visible) { _menuOverlay.ClearLayer("menu_list"); return; }
        _listPresenter.Compose(_listLayer, "labels", "cursor",
            _systemFont != null ? "system_font" : "system", _systemFont);
        _menuOverlay.SetLayer("menu_list", _listLayer);
    }

    /// <summary>
    /// Presenter data is always updated; the overlay is recomposed only while the list is visible.
    /// </summary>
    private void SetList(MenuListPage page)
    {
        _listPresenter.Set(page.Entries, page.Chosen, page.Header, page.Help, page.Note, page.Prompt,
            page.Titled, page.Sub, page.Kinds, page.Cost, page.Icons, page.HeaderDimmed, page.Buttons);
        if (!_listVisible) return;
        _listPresenter.Compose(_listLayer, "labels", "cursor",
            _systemFont != null ? "system_font" : "system", _systemFont);
        _menuOverlay.SetLayer("menu_list", _listLayer);
    }

    /// <summary>
    /// A bare prompt list: no header, help or note, positioned at the given virtual coordinates.
    /// </summary>
    private void SetListPrompt(string[] rows, int cursor, (int X, int Y) prompt)
    {
        _listPresenter.Set(rows, cursor, null, "", null, (prompt.X, prompt.Y), true);
        if (!_listVisible) return;
        _listPresenter.Compose(_listLayer, "labels", "cursor",
            _systemFont != null ? "system_font" : "system", _systemFont);
        _menuOverlay.SetLayer("menu_list", _listLayer);
    }

    private void SetBagVisible(bool visible)
    {
        _bagVisible = visible;
        if (!visible) { _menuOverlay.ClearLayer("gadget_bag"); return; }
        _bagPresenter.Compose(_bagLayer, "labels", "cursor",
            _systemFont != null ? "system_font" : "system", _systemFont);
        _menuOverlay.SetLayer("gadget_bag", _bagLayer);
    }

    /// <summary>
    /// Takes the chest's entries and the bag counts. As with the list, the overlay is redrawn only
    /// while the bag layer is visible.
    /// </summary>
    private void SetBag(IReadOnlyList<GadgetBagEntry> entries, int cursor, int[] carried)
    {
        _bagPresenter.Set(entries, cursor, carried);
        if (!_bagVisible) return;
        _bagPresenter.Compose(_bagLayer, "labels", "cursor",
            _systemFont != null ? "system_font" : "system", _systemFont);
        _menuOverlay.SetLayer("gadget_bag", _bagLayer);
    }

    /// <summary>
    /// Opening and closing both reset the transient state and put the page back to the command
    /// list. Open methods call this first and then choose their page. A field dimmed by a quick
    /// command is restored here, and closing also hides the map and clears the panel.
    /// </summary>
    public void Show(bool open)
    {
        _visible = open;
        if (!open) { _menuOverlay.ClearLayer("menu_panel"); _map.Visible = false; }
        if (_shortcut) _host.DimField(0);
        _shortcut = false;
        _itemAction = -1;
        _actionRefusal = "";
        _setup = -1;
        _setupTarget = null;
        // The three CoverHud flags are given per page by the callers below. Here the menu's own
        // cover follows open and the other two are switched off.
        _host.CoverHud(open, false, false);
        _page = -1;
        _note = "";
        RefreshPage();
    }

    /// <summary>The Data ▸ Load Game path, entered on a title/reload world task.</summary>
    public void OpenLoad()
    {
        Show(true);
        // 6 is the Data page. _loadingGame makes Step close the whole menu once the card screen
        // returns, whatever the result.
        _page = 6;
        _loadingGame = true;
        _host.Items.Enter();
        _host.Items.MenuWordShown = false;
        _host.ShowAshleyModel(false);
        _host.OpenCardsLoad(true);
        RefreshPage();
    }

    public void OpenChest()
    {
        Show(true);
        // The second CoverHud call overrides the one Show just made.
        _host.CoverHud(true, true, false); _page = Chest;
        // A button still held when the chest opens does nothing until it is released.
        _chestHeld.Clear();
        // Only the four face buttons are recorded, so held direction buttons still move the chest
        // cursor.
        foreach (string button in new[] { "ps_circle", "ps_cross", "ps_triangle", "ps_square" })
            if (_host.IsActionPressed(button)) _chestHeld.Add(button);
        _hasChest = true;
        _cursor = 0;
        RefreshPage();
    }

    public void OpenContainer()
    {
        Show(true);
        _page = Container;
        _box.Open();
        // The cursor starts where the container state left it.
        _cursor = _box.Cursor;
        RefreshPage();
    }

    public void OpenReclaim(int art, bool ability)
    {
        Show(true);
        _host.CoverHud(true, true, true);
        _page = Reclaim;
        // The reclaim state receives Remaining so it can ask which unlocks are still missing for
        // each kind. Its first result is applied at once, so an opening sound or message plays
        // immediately.
        ApplyReclaim(_reclaim.Open(art, ability, Remaining));
        RefreshPage();
    }

    /// <summary>
    /// Magic class commands are named from the content and the known spells. An empty name means
    /// that class has nothing to open.
    /// </summary>
    public string ShortcutName(int command) => FieldMenuPages.ShortcutName(Content, command, Inv.Spells);

    /// <summary>Whether a quick command can open: the item bag always, the abilities and break arts only when their
    /// command rows are usable (break arts with a weapon drawn), a magic class only when it has a name to show.</summary>
    public bool ShortcutUsable(int command) => command switch
    {
        0 => true, 1 or 2 => Usable(2), 3 => Usable(1) && _host.BattleDrawn,
        _ => ShortcutName(command).Length > 0,
    };

    /// <summary>Opens the page a quick command names: command 0 the item bag, 1 and 2 the abilities, 3 the break arts,
    /// the rest a magic class; every page but the bag comes up over a dimmed field.</summary>
    public bool OpenShortcut(int command)
    {
        // Every path below assumes the command is usable, so an unusable command returns false
        // before the menu opens.
        if (!ShortcutUsable(command)) return false;
        Show(true);
        _shortcut = true;
        _cursor = 0;
        _topic = -1;
        _abilities.Kind = -1;
        // The bag opens on the consumables tab (6) rather than the options tab the command list
        // uses.
        if (command == 0) { _page = Items; _category = 6; _host.Items.Enter(); _host.ShowAshleyModel(true); }
        else
        {
            // Command 1 starts the abilities cursor on row 1 and command 2 on row 0. Break Arts
            // open on Ashley's category, never below 1, with the category list skipped.
            if (command is 1 or 2) { _page = Abilities; _cursor = command == 1 ? 1 : 0; }
            else if (command == 3) { _page = Arts; _arts.Category = Math.Max(1, _host.Ashley?.Category ?? 1); _arts.ViewingCategories = false; }
            else { _page = Magic; _magic.MagicClass = ShortcutClasses[command - 4]; }
            _host.CoverHud(true, true, true);
            // This dim is removed by the next Show, which checks _shortcut.
            _host.DimField(0.50f);
        }
        RefreshPage();
        return true;
    }

    /// <summary>
    /// Rows 3, 4, 6, 7 and 8 are always usable. That guarantees the cursor-skipping loop in Step
    /// ends. Map needs a room scene above 0, Magic needs a known spell or flag 181, and the Manual
    /// needs its content document.
    /// </summary>
    private bool Usable(int row) => row is 3 or 4 or 6 or 7 or 8 || (row == 5 && _host.RoomScene > 0)
        || (row == 0 && (Inv.Spells.Count > 0 || _host.Flags[181] != 0)) || (row == 1 && Inv.Arts.Count > 0)
        || (row == 2 && Inv.Abilities.Count > 0)
        || (row == 9 && Content.Data("manual") != null);
    // The unlockable abilities of a kind that the inventory does not hold yet.
    private List<int> Remaining(int kind)
    {
        var list = new List<int>();
        if (Arr("battle_abilities", kind == 0 ? "chain_unlocks" : "defense_unlocks") is JsonArray ids)
            foreach (var n in ids)
            {
                if (n == null) continue;
                int id = n.GetValue<int>();
                if (!Inv.Abilities.Contains(id)) list.Add(id);
            }
        return list;
    }

    /// <summary>
    /// Applies a reclaim step: copies the cursor back, plays the sound, clears the system box if
    /// asked, then shows the event's message or closes. Every message uses the battle abilities
    /// 'unlock' list.
    /// </summary>
    private void ApplyReclaim(ReclaimResult result)
    {
        _cursor = _reclaim.Cursor;
        if (result.Sound == ReclaimSound.Change) _host.MenuSound(MenuChange);
        else if (result.Sound == ReclaimSound.Select) _host.MenuSound(MenuSelect);
        else if (result.Sound == ReclaimSound.Leave) _host.MenuSound(MenuLeave);
        if (result.ClearMessage) _host.SystemBoxText = "";
        var strings = Arr("battle_abilities", "unlock");
        switch (result.Event)
        {
            case ReclaimEvent.ShowArt:
                string name = Str((Content.Data("spells")?["actions"] as JsonObject)?[result.Id.ToString()] as JsonObject, "name");
                // The unlock list is indexed by the art's category to find the category text. A
                // category past the end of the list gives empty text rather than an error.
                int category = ReclaimState.ArtCategory(result.Id);
                string text = strings != null && category < strings.Count
                    ? Str(strings[category] as JsonObject, "text") : "";
                _host.ReclaimArt(result.Id);
                // Entry 0 of the unlock list, filled with the category text and the art's name.
                // Entry 16 covers nothing left to learn and entry 13 a learned ability.
                _host.Message(RetailText.Entry(strings, 0, text, name), 3, 4, 0, false);
                break;
            case ReclaimEvent.ShowAllLearned:
                _host.Message(RetailText.Entry(strings, 16), 3, 4, 0, false);
                break;
            case ReclaimEvent.ShowAbility:
                _host.ReclaimAbility(result.Id);
                _host.Message(RetailText.Entry(strings, 13, "", FieldMenuPages.AbilityName(Content, result.Id)), 3, 4, 0, false);
                break;
            case ReclaimEvent.Close:
                Show(false);
                break;
        }
    }

    /// <summary>
    /// Maps the shared MenuSound result of the page states to the host's sound numbers. Any value
    /// not listed plays nothing.
    /// </summary>
    private void PlaySound(MenuSound sound)
    {
        switch (sound)
        {
            case Field.MenuSound.Change:
                _host.MenuSound(MenuChange);
                break;
            case Field.MenuSound.Select:
                _host.MenuSound(MenuSelect);
                break;
            case Field.MenuSound.Leave:
                _host.MenuSound(MenuLeave);
                break;
            case Field.MenuSound.Invalid:
                _host.MenuSound(MenuInvalid);
                break;
        }
    }

    private int SpellCost(int spell) => FieldMenuPages.SpellCost(Content, spell);

    /// <summary>
    /// Castable only when Ashley exists, has at least the spell's MP cost and lacks condition 11.
    /// </summary>
    private bool SpellCastable(int spell)
    {
        BattleFighter? ashley = _host.Ashley;
        return ashley != null && ashley.Mp >= SpellCost(spell) && !ashley.Has(11);
    }

    /// <summary>
    /// The check itself lives in BreakArtsMenuState. It is given the art, whether a weapon is
    /// drawn, Ashley's category, HP and the art's cost from the same cost table as spells.
    /// </summary>
    private bool ArtUsable(int art)
    {
        BattleFighter? ashley = _host.Ashley;
        return ashley != null && BreakArtsMenuState.IsUsable(
            art, _host.BattleDrawn, ashley.Category, ashley.Hp, SpellCost(art));
    }

    // ---- item bag (the strings live under 'item_menu' and 'item_help') ----

    private List<int> Consumables()
    {
        var ids = new List<int>();
        foreach (var pair in Inv.Items) if (pair.Value > 0) ids.Add(pair.Key);
        ids.Sort(); return ids;
    }

    private GadgetBagEntry BagEntry(JsonObject entry)
        => FieldInventory.BagEntry(entry, Arr("item_help", "list"), _host.ItemName);

    /// <summary>
    /// The weapon is wrapped as a bag entry of kind "weapon", with its name, a copy of the blade
    /// record and copies of its gems. The row therefore shows the same name, icon and help as other
    /// bag rows.
    /// </summary>
    private ItemMenuRow WeaponRow(WeaponAssembly weapon) // a weapon is labelled by its blade
    {
        var entry = BagEntry(new JsonObject { ["kind"] = "weapon", ["record"] = new JsonObject { ["name"] = weapon.Name, ["blade"] = weapon.Blade.DeepClone(), ["gems"] = FieldInventory.GemsOf(weapon).DeepClone() } });
        return new ItemMenuRow(entry.Name, -1, entry.Icon, entry.Help, entry.Material);
    }
    private ItemMenuRow ArmourRow(JsonObject record)
    {
        int id = Int(record, "id");
        // Ids 127 to 142 are treated as shields; any other id becomes armour.
        var entry = BagEntry(new JsonObject { ["kind"] = id is >= 127 and <= 142 ? "shield" : "armour", ["record"] = record.DeepClone() });
        return new ItemMenuRow(entry.Name, -1, entry.Icon, entry.Help, entry.Material);
    }
    private List<JsonObject> CategoryEntries()
    {
        var entries = new List<JsonObject>();
        foreach (var entry in Inv.Equipment)
            if (WorkshopRules.BagCategory(Str(entry, "kind")) == _category) entries.Add(entry);
        return entries;
    }
    /// <summary>
    /// Builds the rows for the current tab. The options tab has exactly two fixed rows, consumables
    /// are listed by id with counts, weapons carry badge 2 when held, and every other tab lists its
    /// equipment entries with the inventory's badge.
    /// </summary>
    private List<ItemMenuRow> CategoryRows()
    {
        var rows = new List<ItemMenuRow>();
        if (_category == ItemOptionsCategory)
        {
            // The Options panel is exactly its two rows.
            rows.Add(new ItemMenuRow(ItemMenuString(8), -1, -1, ItemMenuString(9)));
            // Container and Chest stand for string indices 10 and 11 here.
            rows.Add(new ItemMenuRow(ItemMenuString(Container), -1, -1, ItemMenuString(Chest)));
            return rows;
        }
        if (_category == 6)
        {
            foreach (int id in Consumables())
            {
                var entry = BagEntry(new JsonObject { ["kind"] = "item", ["id"] = id, ["count"] = Inv.Items[id] });
                rows.Add(new ItemMenuRow(entry.Name, entry.Count, -1, entry.Help));
            }
            return rows;
        }
        if (_category == 0)
        {
            foreach (var weapon in Inv.Weapons())
            { var row = WeaponRow(weapon) with { Badge = Inv.Holds(weapon) ? 2 : 0 }; rows.Add(row); }
            return rows;
        }
        foreach (var entry in CategoryEntries())
        {
            // Equipment kinds are stored plural ("blades", "grips"); the trailing s is cut to form
            // the bag entry kind.
            var kind = Str(entry, "kind").TrimEnd('s');
            var one = new JsonObject { ["kind"] = kind, ["record"] = entry["record"]?.DeepClone() ?? new JsonObject() };
            var bag = BagEntry(one);
            rows.Add(new ItemMenuRow(bag.Name, -1, bag.Icon, bag.Help, bag.Material, Badge: Inv.Badge(entry)));
        }
        return rows;
    }
    /// <summary>
    /// Slot 0 shows the held weapon. Other slots show the worn piece under the slot's limb key, and
    /// an empty record counts as nothing worn. In both cases NONE is the fallback.
    /// </summary>
    private ItemMenuRow SlotRow(int slot)
    {
        if (slot == 0) foreach (var weapon in Inv.Weapons()) if (Inv.Holds(weapon)) return WeaponRow(weapon);
        if (slot != 0 && Inv.EquippedArmour.TryGetValue(SlotLimbs[slot], out var piece) && piece.Count > 0)
            return ArmourRow(piece);
        return new ItemMenuRow(ItemMenuString(20), -1, -1, ItemMenuString(21)); // NONE / the body description
    }
    /// <summary>
    /// Pane strings start at item menu index 12 (Reclaim). Each holds "name/description" and only
    /// the part after the first slash is kept, so "HEAD/Protects the head" becomes "Protects the
    /// head".
    /// </summary>
    private void ShowSlots(string header, bool strip)
    {
        string[] panes = new string[8];
        for (int i = 0; i < 8; i++) // each pane's words are "name/description"
        {
            string raw = ItemMenuString(Reclaim + i);
            int cut = raw.IndexOf('/');
            panes[i] = cut < 0 ? raw : raw[(cut + 1)..];
        }
        var rows = new List<ItemMenuRow>(8);
        for (int i = 0; i < 8; i++) rows.Add(SlotRow(i));
        _host.Items.SetSlots(header, panes, rows, _slot, strip);
    }

    /// <summary>The bag list for an equip slot: the weapon slot takes the weapons not held; the other slots take
    /// unworn armour in their id band. Cursor row 0 is always NONE.</summary>
    private List<object> SlotCandidates(int slot)
    {
        var list = new List<object>();
        int lo, hi;
        if (slot == 0) { foreach (var weapon in Inv.Weapons()) if (!Inv.Holds(weapon)) list.Add(weapon); return list; }
        // Each armour slot accepts one id band: 127 to 142 for slot 1, 191 to 206 for slots 2 and
        // 3, then one band each for slots 4 to 7.
        if (slot == 1) { lo = 127; hi = 142; } // the shields band
        else if (slot == 4) { lo = 143; hi = 158; }
        else if (slot == 5) { lo = 159; hi = 174; }
        else if (slot == 6) { lo = 175; hi = 190; }
        else if (slot == 7) { lo = 207; hi = 253; }
        else { lo = 191; hi = 206; }
        foreach (var piece in Armour())
        {
            int id = Int(piece, "id");
            // Worn pieces are matched by JSON content, not by reference. A piece whose content
            // equals a worn piece is left out too.
            if (id < lo || id > hi || Inv.EquippedArmour.Values.Any(worn => JsonNode.DeepEquals(worn, piece))) continue; // a
            list.Add(piece);                                     // piece already worn is not offered
        }
        return list;
    }
    /// <summary>
    /// The weapon or armour record now in a slot, or null when empty. The weapon slot returns the
    /// first held weapon.
    /// </summary>
    private object? Worn(int slot)
    {
        if (slot == 0) { foreach (var w in Inv.Weapons()) if (Inv.Holds(w)) return w; return null; }
        return Inv.EquippedArmour.TryGetValue(SlotLimbs[slot], out var piece) && piece.Count > 0 ? piece : null;
    }

    /// <summary>
    /// Turns an equipment record into the stat piece used for comparisons; a null record gives an
    /// all-default piece.
    /// </summary>
    private static EquipStatPiece ReadPiece(JsonObject? record)
    {
        // Missing keys read as 0. Arrays are cut or zero-padded to fixed lengths (6 classes, 7
        // affinities, 3 types), and only the first range value is used. The damage types are
        // types 1 to 3, as battle indexes them by damage type and the status page shows them;
        // type 0 is none.
        int Val(string key) => record?[key]?.GetValue<int>() ?? 0;
        int[] ReadArr(string key, int count)
        {
            var arr = new int[count];
            if (record?[key] is JsonArray src)
                for (int i = 0; i < count && i < src.Count; i++) arr[i] = src[i]?.GetValue<int>() ?? 0;
            return arr;
        }
        if (record == null) return new EquipStatPiece();
        var range = record["range"] as JsonArray;
        return new EquipStatPiece(Val("dp"), Val("max_dp"), Val("pp"), Val("max_pp"), Val("strength"),
            Val("intelligence"), Val("agility"), range is { Count: > 0 } ? range[0]?.GetValue<int>() ?? 0 : 0,
            Val("cost"), ReadArr("classes", 6), ReadArr("affinities", 7), ReadArr("types", 4)[1..]);
    }
    /// <summary>
    /// Compares a candidate with what the slot holds now. The head piece, under limb key -1, is
    /// always passed. For the weapon slot both blade and grip of candidate and current weapon are
    /// read; other slots compare the single records and pass no grip.
    /// </summary>
    private ItemMenuStats SlotStats(int slot, object? thing)
    {
        BattleFighter? ash = _host.Ashley;
        var head = ReadPiece(Inv.EquippedArmour.GetValueOrDefault(-1));
        object? worn = Worn(slot);
        if (slot == 0)
        {
            var held = thing as WeaponAssembly;
            var held0 = worn as WeaponAssembly;
            return FieldMenuPages.ComputeSlotStats(Content, 0, _statPage, ash?.Strength ?? 0,
                ash?.Intelligence ?? 0, ash?.Agility ?? 0, ash?.Reach ?? 0, head,
                ReadPiece(held?.Blade), ReadPiece(held?.Grip), ReadPiece(held0?.Blade), ReadPiece(held0?.Grip));
        }
        return FieldMenuPages.ComputeSlotStats(Content, slot, _statPage, ash?.Strength ?? 0, ash?.Intelligence ?? 0,
            ash?.Agility ?? 0, ash?.Reach ?? 0, head, ReadPiece(thing as JsonObject), null,
            ReadPiece(worn as JsonObject), null);
    }
    // ---- the container screen: storing bag entries in the container and taking them back ----

    // Items share one category; everything else is sorted by its kind.
    private static int BoxCategory(object thing) => thing is int ? 6
        : WorkshopRules.BagCategory(Str((JsonObject)thing, "kind"));
    /// <summary>
    /// Candidate indices into _boxEntries for one category, skipping entries already picked. The
    /// indices, not the entries, go to the container state, and CommitTransfer uses them again.
    /// </summary>
    private List<int> BoxCandidates(int category)
    {
        var list = new List<int>();
        for (int i = 0; i < _boxEntries.Count; i++)
            if (BoxCategory(_boxEntries[i]) == category && !_box.Pending.Contains(i)) list.Add(i);
        return list;
    }
    /// <summary>
    /// Bag counts come from the inventory. Container counts are tallied here by category, with
    /// items counting once per stored id that has a positive count, not by quantity.
    /// </summary>
    private int[] BoxCounts(bool bag)
    {
        if (bag) return Inv.BagCounts();
        var counts = new int[7];
        foreach (var entry in Inv.Stored) counts[WorkshopRules.BagCategory(Str(entry, "kind"))]++;
        foreach (var pair in Inv.StoredItems) if (pair.Value > 0) counts[6]++;
        return counts;
    }
    private List<object> ContainerList(int tab)
    {
        var list = new List<object>();
        // Tab 0 lists what can leave the bag and tab 1 what is stored. Both end with the item ids
        // of that side in ascending order.
        if (tab == 0) foreach (var entry in Inv.Storable()) list.Add(entry);
        else foreach (var entry in Inv.Stored) list.Add(entry);
        var ids = new List<int>(tab == 0 ? Inv.Items.Keys : Inv.StoredItems.Keys);
        ids.Sort();
        foreach (int id in ids) list.Add(id);
        return list;
    }
    private List<ItemMenuRow> BoxActions()
    {
        // Three action rows: store or retrieve (the word depends on direction), then the two item
        // help rows 671 and 675. A refusal replaces the help of the row under the action cursor.
        var rows = new List<ItemMenuRow> { new(BoxString(_box.Storing ? 33 : 31), -1, -1, BoxString(_box.Storing ? 34 : 32)),
            new(ItemHelp(671), -1, -1, ItemHelp(672)), new(ItemHelp(675), -1, -1, ItemHelp(676)) };
        if (_box.Refusal.Length > 0 && _box.ActionCursor >= 0 && _box.ActionCursor < rows.Count)
            rows[_box.ActionCursor] = rows[_box.ActionCursor] with { Help = _box.Refusal, Caution = true };
        return rows;
    }
    /// <summary>Discarding removes immediately; worn pieces and pieces in a set return a refusal instead.</summary>
    private string BoxDiscard(object thing)
    {
        // Items are decremented one at a time and the id removed at zero. Storing means the bag is
        // the source, so only bag entries are checked for being worn or in a set.
        if (thing is int id)
        {
            var held = _box.Storing ? Inv.Items : Inv.StoredItems;
            if (--held[id] <= 0) held.Remove(id);
            return "";
        }
        var entry = (JsonObject)thing;
        if (_box.Storing && Inv.IsWorn(entry)) return ItemHelp(664);
        if (_box.Storing && Inv.InSet(entry)) return ItemHelp(665);
        if (_box.Storing) Inv.Equipment.Remove(entry); else Inv.Stored.Remove(entry);
        return "";
    }
    // A container row looks like the bag's row for the same weapon, armour or item.
    private ItemMenuRow BoxRow(object thing)
    {
        if (thing is int id)
        {
            // The count shown is from the side the entry is leaving, and 0 if the id is no longer
            // there.
            int count = (_box.Storing ? Inv.Items : Inv.StoredItems).GetValueOrDefault(id);
            var item = BagEntry(new JsonObject { ["kind"] = "item", ["id"] = id, ["count"] = count });
            return new ItemMenuRow(item.Name, count, -1, item.Help);
        }
        var piece = (JsonObject)thing;
        string kind = Str(piece, "kind");
        if (kind == "weapons")
        {
            // A stored weapon entry is matched to an assembly by JSON content so it gets the full
            // weapon row. Without a match it falls through to the generic row.
            foreach (var weapon in Inv.Weapons()) if (JsonNode.DeepEquals(weapon.Entry, piece))
                    return WeaponRow(weapon) with { Badge = _box.Storing && Inv.Holds(weapon) ? 2 : 0 };
        }
        var one = new JsonObject
        { ["kind"] = kind == "blades" ? "blade" : kind == "grips" ? "grip" : kind,
            ["record"] = piece["record"]?.DeepClone() ?? new JsonObject() };
        var bag = BagEntry(one);
        // The name comes from EquipmentName on the full entry rather than from the bag entry;
        // badges are shown only on the bag side.
        return new ItemMenuRow(FieldInventory.EquipmentName(piece, _host.ItemName), -1, bag.Icon, bag.Help, bag.Material, Badge: _box.Storing ? Inv.Badge(piece) : 0);
    }
    /// <summary>
    /// Collects the container screen's words, both sides' counts and limits. The container limits
    /// are read from content and zero-padded to seven categories.
    /// </summary>
    private ItemMenuContainer BoxView((string Header, string Category, string Count, int Button)? confirm = null,
        string empty = "")
    {
        var data = Content.Data("container_menu");
        string[] Words(string key) => data?[key] is JsonArray arr
            ? arr.Select(node => node?.GetValue<string>() ?? "").ToArray() : Array.Empty<string>();
        int[] limits = new int[7];
        if (data?["limits"] is JsonArray limitArr)
            for (int i = 0; i < 7 && i < limitArr.Count; i++) limits[i] = limitArr[i]?.GetValue<int>() ?? 0;
        return new ItemMenuContainer(Words("categories"), BoxCounts(true), WorkshopRules.BagLimits,
            BoxCounts(false), limits, Str(data, "bag"), Str(data, "container"), Str(data, "slash", "/"),
            Str(data, "ok", "OK"), Words("buttons"), confirm, empty);
    }
    /// <summary>
    /// Syncs the cursor with the container state, steps it, then applies its action. The discard
    /// callback removes an entry from _boxEntries only when nothing of it remains: an item id stays
    /// listed while any of that item is left, and a refusal keeps the entry and returns its text.
    /// </summary>
    private bool StepContainer(Func<string, bool> pressed, int step)
    {
        _box.Cursor = _cursor;
        var result = _box.Step(pressed, step, CardAccessFrames, BoxCandidates, selected =>
        {
            var thing = _boxEntries[selected];
            string discarded = BoxDiscard(thing);
            if (discarded.Length > 0) return (discarded, false);
            bool remainder = thing is not int id || (_box.Storing ? Inv.Items : Inv.StoredItems).GetValueOrDefault(id) == 0;
            if (remainder) _boxEntries.RemoveAt(selected);
            return ("", remainder);
        });
        _cursor = _box.Cursor;
        PlaySound(result.Sound);
        // Sound 28 is the same one the bag plays when something is discarded.
        if (result.DiscardSound) _host.MenuSound(28);
        if (result.ClearSystemBox) _host.SystemBoxText = "";
        switch (result.Action)
        {
            case ContainerAction.EnterAccess:
                _host.Items.Enter();
                _host.ShowAshleyModel(false);
                break;
            case ContainerAction.Close:
                Show(false);
                // Closing returns false so Step reports the menu as shut.
                return false;
            case ContainerAction.OpenSave:
                _host.OpenCardsSave(_host.ContainerLocation, false);
                break;
            case ContainerAction.LoadEntries:
                _boxEntries.Clear();
                // Entries are reloaded from the side now chosen as the source, 0 for storing and 1
                // for retrieving.
                _boxEntries.AddRange(ContainerList(_box.Storing ? 0 : 1));
                break;
            case ContainerAction.CommitTransfer:
                // Each pending index is resolved against the same _boxEntries list before the
                // pending set is cleared; items move through MoveItems and entries through Store
                // or Retrieve.
                foreach (int index in _box.Pending)
                {
                    var thing = _boxEntries[index];
                    if (thing is int id) Inv.MoveItems(id, _box.Storing);
                    else if (_box.Storing) Inv.Store((JsonObject)thing); else Inv.Retrieve((JsonObject)thing);
                }
                _box.Pending.Clear();
                break;
        }
        return true;
    }
    /// <summary>
    /// Draws the container screen for its stage: -2 the card caution, 3 the yes/no check, 0 the top
    /// menu, then the lists. Stage 2 shows the picked list under an OK/CANCEL strip, category 7 the
    /// picked list itself, and any other category its candidates with optional action rows.
    /// </summary>
    private void DrawContainer()
    {
        if (_box.Stage == -2)
            _host.Items.SetHeader(BoxString(0), CardString(ManualLines), null, -1);
        else if (_box.Stage == 3)
            _host.Items.SetHeader(BoxString(0), CheckString(4),
                new[] { new ItemMenuRow(CheckString(1), -1, -1, ""), new ItemMenuRow(CheckString(2), -1, -1, "") },
                _cursor);
        else if (_box.Stage == 0)
        {
            var rows = new List<ItemMenuRow>
            {
                new(BoxString(Reclaim), -1, -1, BoxString(13)),
                new(BoxString(14), -1, -1, BoxString(15)),
                new(BoxView().Ok, -1, -1, BoxString(1)),
            };
            _host.Items.SetContainerTop(BoxString(0), rows, _cursor, BoxView());
        }
        else
        {
            int[] counts = BoxCounts(_box.Storing);
            int[] limits = _box.Storing ? WorkshopRules.BagLimits : BoxView().BoxLimits;
            if (_box.Stage == 2) // the screen remains; the OK/CANCEL strip covers it
                _host.Items.SetContainerList(BoxString(_box.Storing ? 17 : 16), 7,
                    BoxString(_box.Storing ? 26 : 25),
                    $"{_box.Pending.Count}/{limits[6],3}",
                    _box.Pending.ConvertAll(index => BoxRow(_boxEntries[index])), 0,
                    BoxView((BoxString(_box.Storing ? 11 : 10),
                        BoxString(8).TrimStart('G'),
                        BoxString(9).TrimStart('G'), _box.Confirm)),
                    null, 0);
            else if (_box.Category == 7) // the chosen entries
            {
                _host.Items.SetContainerList(BoxString(_box.Storing ? 17 : 16), 7,
                    BoxString(_box.Storing ? 26 : 25),
                    $"{_box.Pending.Count}/{limits[6],3}",
                    _box.Pending.ConvertAll(index => BoxRow(_boxEntries[index])), _cursor,
                    BoxView(null, BoxString(_box.Storing ? 30 : 29)),
                    null, 0);
            }
            else
            {
                var candidates = BoxCandidates(_box.Category);
                _host.Items.SetContainerList(BoxString(_box.Storing ? 17 : 16), _box.Category,
                    BoxString(18 + _box.Category),
                    $"{counts[_box.Category]}/{limits[_box.Category],3}",
                    candidates.ConvertAll(index => BoxRow(_boxEntries[index])), _cursor,
                    BoxView(null, BoxString(_box.Storing ? 28 : 27)),
                    _box.ActionCursor >= 0 ? BoxActions() : null, Math.Max(0, _box.ActionCursor));
            }
        }
    }

    /// <summary>The workshop screen for the current stage: its heading lines, its rows and whether it is a clean list.</summary>
    private (List<string> Head, List<ItemMenuRow> Rows, bool Clean) SetupPage()
    {
        var rows = new List<ItemMenuRow>();
        var head = new List<string> { SetupString(0) };
        bool clean = false;
        static ItemMenuRow plain(string title, string help) => new(title, -1, -1, help);
        switch (_setup)
        {
            case 0: // Workshop menu: six commands, each with its description
                // Commands run 0 to 5 with names at 1 + 2n and descriptions at 2 + 2n.
                // Workshop-only commands away from a workshop are greyed and show string 50.
                for (int command = 0; command < 6; command++)
                    rows.Add(SetupGreyed(command)
                        ? new ItemMenuRow(SetupString(1 + 2 * command), -1, -1, SetupString(50), 0, true, true)
                        : plain(SetupString(1 + 2 * command), SetupString(2 + 2 * command)));
                break;
            case 1: // The command's two choices
                head.Add(SetupString(1 + 2 * _setupCommand));
                rows.Add(plain(SetupString(28), SetupString(_setupCommand == 1 ? 29 : 37)));
                rows.Add(plain(SetupString(30), SetupString(_setupCommand == 1 ? 31 : 38)));
                break;
            case 2: // Either holders list
                clean = true;
                // Header 32 + kind for gem attaching, 41 + kind for command 2, and string 7 for
                // any other command.
                head = new() { SetupString(_setupCommand switch { 1 => 32 + _setupKind, 2 => 41 + _setupKind, _ => 7 }) };
                foreach (var holder in SetupHolders())
                {
                    var row = holder.IsShield ? ArmourRow(holder.Entry["record"] as JsonObject ?? new JsonObject()) : WeaponRow(holder);
                    if (_setupCommand == 1)
                    {
                        // The free slot count while slots are open, the full note otherwise
                        int slots = FieldInventory.GemSlots(holder);
                        // A holder with free gem slots shows their count in its help; one with
                        // none is greyed with the full note.
                        row = slots != 0
                            ? row with { Help = SetupString(58 + 2 * _setupKind, slots.ToString()), Caution = true }
                            : row with { Help = SetupString(59 + 2 * _setupKind), Greyed = true, Caution = true };
                    }
                    else row = row with { Help = SetupString(_setupCommand == 3 ? 23 : 26 + _setupKind) };
                    rows.Add(row);
                }
                break;
            case 3: // The gems in the bag
                clean = true;
                head = new() { SetupString(32 + _setupKind) };
                foreach (var gem in Inv.Gems())
                {
                    var bag = BagEntry(new JsonObject { ["kind"] = "gem", ["record"] = gem["record"]?.DeepClone() ?? new JsonObject() });
                    rows.Add(new ItemMenuRow(bag.Name, -1, bag.Icon, bag.Help, bag.Material));
                }
                break;
            case 4: // Confirmation
                if (_setupCommand == 4) // Repair
                {
                    head.Add(SetupString(9));
                    foreach (int stat in new[] { 34, 35 })
                        rows.Add(new ItemMenuRow(SetupString(stat), -1, -1, SetupString(45), Caution: true));
                }
                else
                {
                    head = new() { SetupString(41 + _setupKind) };
                    // When disassembling a weapon (kind 0) that is currently held, the note
                    // switches from 39 to 40.
                    bool disabled = _setupTarget != null && _setupKind == 0 && Inv.Holds(_setupTarget);
                    string note = SetupString(_setupKind == 0 ? disabled ? 40 : 39 : 43);
                    rows.Add(new ItemMenuRow(SetupString(34), -1, -1, note, Caution: true));
                    rows.Add(new ItemMenuRow(SetupString(35), -1, -1, note, Caution: true));
                }
                break;
            case 5: // Name screen heading (the naming itself is its own screen)
                head.Add(SetupString(9));
                break;
            case 6: // Intro and the three orders
                head.Add(SetupString(Chest));
                for (int line = 0; line < 3; line++) rows.Add(plain(SetupString(70 + line), SetupString(73 + line)));
                break;
            case 7: // Combine: the candidates, unusable ones greyed
            case 8:
                clean = true;
                head = new() { SetupString(82 + _setupKind) };
                foreach (var part in CombineList())
                {
                    var record = part.Record;
                    var bag = BagEntry(new JsonObject { ["kind"] = part.Kind.TrimEnd('s'), ["record"] = record.DeepClone() });
                    var rule = Content.Data("combining");
                    bool useless = !FieldInventory.Works(rule, _host.WorkshopKind, record);
                    // Assemblies show badge 2 when held and 1 otherwise; loose parts take the
                    // inventory's badge.
                    int badge = part.Assembly != null ? Inv.Holds(part.Assembly) ? 2 : 1 : Inv.Badge(part.Entry);
                    rows.Add(new ItemMenuRow(bag.Name, -1, bag.Icon, SetupString(useless ? 20 + _setupKind : 76 + _setupKind),
                        bag.Material, useless, useless, badge));
                }
                break;
            case 9: // Combining result: the prompt, then what came out
                head = new() { SetupString(79 + _setupKind), _combineResult == null ? "" : FieldInventory.EquipmentName(_combineResult, _host.ItemName) };
                // The caution is shown when either chosen part is an assembly or carries a badge.
                bool changed = (_combining != null && (_combining.Assembly != null || Inv.Badge(_combining.Entry) != 0))
                    || (_combineSecond != null && (_combineSecond.Assembly != null || Inv.Badge(_combineSecond.Entry) != 0));
                foreach (int stat in new[] { 34, 35, 85 })
                    rows.Add(new ItemMenuRow(SetupString(stat), -1, -1, changed ? SetupString(86) : "",
                        Caution: changed));
                break;
            case 10: // Assembly by hand: blade, grip, gems
                head = new() { SetupString(62) };
                // Assembly rows are fixed in order: blade, grip, then one per gem slot, then the
                // assemble row. The assemble row stays greyed until both blade and grip are
                // chosen, and PickGem relies on gems starting at row 2.
                foreach (var (entry, title, helpLine) in new[] { (_blade, 14, 54), (_grip, 15, 55) })
                {
                    var bag = entry != null ? BagEntry(entry) : (GadgetBagEntry?)null;
                    rows.Add(new ItemMenuRow(bag?.Name ?? SetupString(title), -1, bag?.Icon ?? -1, SetupString(helpLine), bag?.Material ?? -1));
                }
                foreach (var entry in _assemblyGems)
                {
                    var bag = entry != null ? BagEntry(entry) : (GadgetBagEntry?)null;
                    rows.Add(new ItemMenuRow(bag?.Name ?? SetupString(16), -1, bag?.Icon ?? -1, SetupString(56), bag?.Material ?? -1));
                }
                rows.Add(new ItemMenuRow(NameString(9), -1, -1, SetupString(57), Greyed: _blade == null || _grip == null));
                break;
            case 11: // Blades / grips / gems for the assembly: the candidates
            case 12:
            case 13:
                // Stage 11 lists blades, 12 grips (third Parts argument true), 13 gems; header
                // strings 63, 65 and 67.
                head = new() { SetupString(_setup == Chest ? 63 : _setup == Reclaim ? 65 : 67) };
                clean = true;
                foreach (var entry in (_setup == 13 ? Inv.Gems()
                    : Inv.Parts(null, false, _setup == Reclaim).ConvertAll(p => p.Entry)))
                {
                    // Gems already placed are skipped. PickGem filters the same way, so a row
                    // index picks the same gem.
                    if (_setup == 13 && _assemblyGems.Exists(g => g != null && JsonNode.DeepEquals(g, entry))) continue;
                    var bag = BagEntry(entry);
                    bool useless = _setup == Chest
                        && !FieldInventory.Works(Content.Data("combining"), _host.WorkshopKind, entry["record"] as JsonObject ?? new JsonObject());
                    // A blade must fit the chosen grip and a grip the chosen blade; with no
                    // counterpart chosen every part fits. Gems always fit.
                    bool fits = _setup == Chest ? _grip == null || FieldInventory.Fits(entry, _grip)
                        : _setup != Reclaim || _blade == null || FieldInventory.Fits(_blade, entry);
                    rows.Add(new ItemMenuRow(bag.Name, -1, bag.Icon,
                        SetupString(useless ? 20 : (!fits ? _setup == Chest ? 19 : 18 : _setup == Chest ? 64 : _setup == Reclaim ? 66 : 68)),
                        bag.Material, useless || !fits, useless || !fits));
                }
                break;
            case 14: // Assembled: three orders
                head = new() { SetupString(62) };
                foreach (int order in new[] { 34, 35, 36 }) rows.Add(new ItemMenuRow(SetupString(order), -1, -1,
                    SetupString(69), Caution: true));
                break;
        }
        if (_setupNote.Length > 0 && _setupCursor < rows.Count)
            rows[_setupCursor] = rows[_setupCursor] with { Help = _setupNote, Caution = false };
        return (head, rows, clean);
    }
    /// <summary>
    /// The page is built first so the workshop state can bound its cursor by the row count and skip
    /// greyed rows. Its result is then applied as sound, stat page and one event. The bag-full flag
    /// compares carried weapons with the weapon limit, and the last callback finds the current
    /// target among the holders.
    /// </summary>
    private bool StepSetup(Func<string, bool> pressed, int step)
    {
        var (_, rows, _) = SetupPage();
        var result = _workshop.Step(pressed, step, rows.Count, i => rows[i].Greyed, _blade != null, _grip != null,
            _assemblyGems.Count, Inv.BagCounts()[0] >= WorkshopRules.BagLimits[0],
            SetupString(51), () => SetupHolders().FindIndex(holder => holder.Entry == _setupTarget?.Entry));
        PlaySound(result.Sound);
        if (result.RepairSound) _host.MenuSound(13);
        // Square cycles the stat comparison through three pages, 0 to 2 and back to 0.
        if (result.CycleStatPage) _statPage = (_statPage + 1) % 3;
        switch (result.Event)
        {
            case WorkshopEvent.Closed:
                _cursor = 1;
                _host.ShowAshleyModel(true);
                break;
            case WorkshopEvent.ClearAssembly:
                _blade = _grip = null;
                _assemblyGems.Clear();
                break;
            case WorkshopEvent.ClearBlade:
                _blade = null;
                break;
            case WorkshopEvent.ClearGrip:
                _grip = null;
                _assemblyGems.Clear();
                break;
            case WorkshopEvent.ClearGemSlot:
                _assemblyGems[result.Index] = null;
                break;
            case WorkshopEvent.PickBlade:
                _blade = Inv.Parts(null, false, false)[result.Index].Entry;
                break;
            case WorkshopEvent.PickGrip:
                _grip = Inv.Parts(null, false, true)[result.Index].Entry;
                // The gem list is trimmed or padded with nulls to the grip's gem slot count. A
                // grip with 2 slots after one with 3 drops the last gem choice.
                int slots = Int(_grip["record"] as JsonObject, "gem_slots");
                while (_assemblyGems.Count > slots) _assemblyGems.RemoveAt(_assemblyGems.Count - 1);
                while (_assemblyGems.Count < slots) _assemblyGems.Add(null);
                break;
            case WorkshopEvent.PickGem:
                _assemblyGems[_workshop.AssemblySlot - 2] = Inv.Gems().FindAll(gem
                    => !_assemblyGems.Exists(selected => selected != null && JsonNode.DeepEquals(selected, gem)))[result.Index];
                break;
            case WorkshopEvent.CommitAssemble:
                // The blade record and the existing weapons are read before Assemble so the new
                // weapon can be found by blade content afterwards.
                var bladeRecord = (_blade!["record"] as JsonObject) ?? new JsonObject();
                // The earlier list holds entry references, so the new weapon is the one whose
                // blade matches and whose entry is not among them.
                var earlier = Inv.Weapons().ConvertAll(w => w.Entry);
                Inv.Assemble(_blade, _grip, _host.ItemName);
                var assembled = Inv.Weapons().Find(w => JsonNode.DeepEquals(w.Blade, bladeRecord)
                    && !earlier.Any(e => ReferenceEquals(e, w.Entry)))!;
                foreach (var gem in _assemblyGems)
                    if (gem != null) Inv.Attach(assembled, gem, _host.ItemName, _host.Refit);
                _blade = _grip = null;
                _assemblyGems.Clear();
                NameWeapon(assembled, true);
                break;
            case WorkshopEvent.ClearCombineFirst:
                _combining = _combineSecond = null;
                _combineResult = null;
                break;
            case WorkshopEvent.ClearCombineSecond:
                _combineSecond = null;
                _combineResult = null;
                break;
            case WorkshopEvent.PickCombineFirst:
                _combining = CombineList()[result.Index];
                break;
            case WorkshopEvent.PreviewCombineSecond:
                _combineSecond = CombineList()[result.Index];
                // The preview call, with its commit flag false, only computes the result. If there
                // is one the page moves to the result stage with the cursor on row 1; if not, the
                // returned note stays and the invalid sound plays.
                _setupNote = Inv.Combine(Content.Data("combining"), _host.WorkshopKind, _host.HasAsset, _host.ItemName,
                    _combining!, _combineSecond, out _combineResult, false,
                    _host.Unequip, _host.TakeOff, _host.Refit);
                if (_combineResult != null) { _setup = 9; _setupCursor = 1; _setupNote = ""; }
                else _host.MenuSound(MenuInvalid);
                break;
            case WorkshopEvent.CommitCombine:
                // Same call with the commit flag set, which performs the combination; the returned
                // text becomes the note.
                _setupNote = Inv.Combine(Content.Data("combining"), _host.WorkshopKind, _host.HasAsset, _host.ItemName,
                    _combining!, _combineSecond!, out _, true,
                    _host.Unequip, _host.TakeOff, _host.Refit);
                _combining = _combineSecond = null;
                _combineResult = null;
                break;
            case WorkshopEvent.PickTarget:
                _setupTarget = SetupHolders()[result.Index];
                break;
            case WorkshopEvent.ClearTarget:
                _setupTarget = null;
                break;
            case WorkshopEvent.RenameTarget:
                NameWeapon(SetupHolders()[result.Index]);
                _setupTarget = null;
                break;
            case WorkshopEvent.AttachGem:
                _setupNote = Inv.Attach(_setupTarget!, Inv.Gems()[result.Index], _host.ItemName, _host.Refit);
                _setupTarget = null;
                break;
            case WorkshopEvent.RepairAll:
                Inv.RepairAll(_host.ItemName, _host.OnRepaired);
                break;
            case WorkshopEvent.Disassemble:
                if (_setupKind == 0)
                    _setupNote = Inv.Disassemble(_setupTarget!, _host.ItemName, null,
                        _host.Unequip, _host.Refit);
                else
                {
                    // Shields are emptied by calling Detach until its text stops starting with
                    // "The ". The last such text becomes the note, and if none came back string 25
                    // is used.
                    while (true)
                    {
                        string detachNote = Inv.Detach(_setupTarget!, _host.ItemName, _host.Refit);
                        if (!detachNote.StartsWith("The ", StringComparison.Ordinal)) break;
                        _setupNote = detachNote;
                    }
                    if (_setupNote.Length == 0) _setupNote = SetupString(25);
                }
                _setupTarget = null;
                break;
        }
        RefreshPage();
        return true;
    }

    /// <summary>
    /// A command is greyed only when it needs a workshop and the host reports none here.
    /// </summary>
    private bool SetupGreyed(int command)
        => WorkshopMenuState.IsWorkshopOnly(command) && !_host.Workshop;
    /// <summary>
    /// Combine candidates: parts from the inventory plus armour and shields outside record category
    /// 7. The first chosen part is removed by content and kind. During stages 7 to 9 of the combine
    /// command, kind 0 keeps only blades, kind 1 only shields (ids 127 to 142) and any other kind
    /// only armour outside that band.
    /// </summary>
    private List<CombinePart> CombineList()
    {
        var list = Inv.Parts(null, true, false);
        foreach (var entry in Inv.Equipment) { string kind = Str(entry, "kind"); if ((kind == "armour" || kind == "shield") && Int(entry["record"] as JsonObject, "category") != 7) list.Add(new CombinePart(entry, null)); }
        if (_combining != null) list.RemoveAll(part => JsonNode.DeepEquals(part.Entry, _combining.Entry) && part.Kind == _combining.Kind);
        // While combining, only pieces of the chosen kind are listed (blades, or armour and shields by band).
        if (_setupCommand == 5 && _setup is >= 7 and <= 9)
            list.RemoveAll(part => _setupKind == 0 ? part.Kind is not ("blade" or "blades")
                : part.Kind is not ("armour" or "shield") || (Int(part.Record, "id") is >= 127 and <= 142) != (_setupKind == 1));
        return list;
    }

    /// <summary>Every weapon, then every shield in the bag.</summary>
    private List<WeaponAssembly> GemHolders()
    {
        var list = Inv.Weapons();
        foreach (var entry in Inv.Equipment)
        {
            string kind = Str(entry, "kind");
            if (kind != "armour" && kind != "shield") continue;
            int id = Int(entry["record"] as JsonObject, "id");
            if (id is >= 127 and <= 142) list.Add(WeaponAssembly.ForShield(entry, _host.ItemName(id)));
        }
        return list;
    }

    private List<JsonObject> Armour()
    {
        var list = new List<JsonObject>();
        foreach (var entry in Inv.Equipment)
        {
            string kind = Str(entry, "kind");
            if (kind == "armour" || kind == "shield") if (entry["record"] is JsonObject record) list.Add(record);
        }
        return list;
    }
    // Weapons for kind 0, shields otherwise.
    private List<WeaponAssembly> SetupHolders() => _setupKind == 0
        ? Inv.Weapons() : GemHolders().FindAll(h => h.IsShield);
    /// <summary>
    /// Workshop fields are forwarded to the workshop state, so both read and write the same stage,
    /// command, kind, cursor and note.
    /// </summary>
    private int _setup { get => _workshop.Stage; set => _workshop.Stage = value; }
    private int _setupCommand { get => _workshop.Command; set => _workshop.Command = value; }
    private int _setupKind { get => _workshop.Kind; set => _workshop.Kind = value; }
    private int _setupCursor { get => _workshop.Cursor; set => _workshop.Cursor = value; }
    private string _setupNote { get => _workshop.Note; set => _workshop.Note = value; }
    /// <summary>
    /// Naming takes over input in Step until it is confirmed or cancelled.
    /// </summary>
    private void NameWeapon(WeaponAssembly weapon, bool assembled = false)
    {
        _renaming = weapon;
        // A freshly assembled weapon starts with an empty name.
        _naming.Begin(assembled ? "" : weapon.Name);
        _host.ShowAshleyModel(false);
    }

    /// <summary>
    /// Consumables get four rows from item help 667, 671, 673 and 675, with descriptions at id + 1.
    /// Equipment gets three, the first greyed with note 677 when the piece is not part of a set.
    /// </summary>
    private List<ItemMenuRow> ItemActions()
    {
        var rows = new List<ItemMenuRow>();
        if (_category == 6)
            foreach (int id in new[] { 667, 671, 673, 675 })
                rows.Add(new ItemMenuRow(ItemHelp(id), -1, -1, ItemHelp(id + 1)));
        else
        {
            var categoryEntries = CategoryEntries();
            // Set membership uses the entry under the bag cursor, so the first row's state follows
            // the cursor.
            bool isWorn = _cursor < categoryEntries.Count && Inv.InSet(categoryEntries[_cursor]);
            rows.Add(isWorn ? new ItemMenuRow(ItemHelp(669), -1, -1, ItemHelp(670))
                : new ItemMenuRow(ItemHelp(669), -1, -1, ItemHelp(677), Greyed: true, Caution: true));
            rows.Add(new ItemMenuRow(ItemHelp(671), -1, -1, ItemHelp(672)));
            rows.Add(new ItemMenuRow(ItemHelp(675), -1, -1, ItemHelp(676)));
        }
        if (_actionRefusal.Length > 0 && _itemAction >= 0 && _itemAction < rows.Count)
            rows[_itemAction] = rows[_itemAction] with { Help = _actionRefusal, Caution = true };
        return rows;
    }

    /// <summary>
    /// Applies the chosen row to the equipment under the bag cursor. Every path either closes the
    /// rows or sets a refusal that stays until the cursor moves.
    /// </summary>
    private void EquipmentAction() // row 0 jumps to the weapon holding the piece, row 1 discards it
    {
        var categoryEntries = CategoryEntries();
        if (_cursor >= categoryEntries.Count) { _itemAction = -1; return; }
        var entry = categoryEntries[_cursor];
        switch (_itemAction)
        {
            case 0: // jump to the weapon the piece belongs to
            {
                if (!Inv.InSet(entry)) { _host.MenuSound(MenuInvalid); return; }
                _host.MenuSound(MenuSelect);
                bool isBlade = Str(entry, "kind") == "blades";
                var record = (entry["record"] as JsonObject) ?? new JsonObject();
                var weapons = Inv.Weapons();
                // The owning weapon is found by comparing its blade or grip record with the piece.
                // The bag then switches to the weapons tab with the cursor on that weapon, whose
                // index matches the weapons tab's rows.
                int index = weapons.FindIndex(weapon => JsonNode.DeepEquals(isBlade ? weapon.Blade : weapon.Grip, record));
                _itemAction = -1;
                if (index < 0) break; // nothing to jump to
                _category = 0;
                _cursor = index;
                break;
            }
            case 1: // discard: removes immediately, as long as nothing's using it
                if (Inv.IsWorn(entry)) { _actionRefusal = ItemHelp(664); _host.MenuSound(MenuInvalid); break; }
                if (Inv.InSet(entry)) { _actionRefusal = ItemHelp(665); _host.MenuSound(MenuInvalid); break; }
                _host.MenuSound(28);
                Inv.Equipment.Remove(entry);
                _itemAction = -1;
                // The cursor is clamped to the shorter list: three entries with the cursor on 2
                // leave two and move it to 1.
                _cursor = Math.Min(_cursor, Math.Max(0, CategoryEntries().Count - 1));
                break;
            default:
                _host.MenuSound(MenuSelect);
                _itemAction = -1;
                break;
        }
    }

    /// <summary>
    /// The alphabet comes from name string 13, one line per row. The blade's item name is passed as
    /// the name to restore. A confirmed name goes through Rename, whose reply becomes the note.
    /// </summary>
    private void StepName(Func<string, bool> pressed)
    {
        string original = _host.ItemName(Int(_renaming!.Blade, "id"));
        var (outcome, sound) = _naming.Step(pressed, NameString(13).Split('\n'), original);
        if (sound == WeaponNamingSound.Change) _host.MenuSound(MenuChange);
        else if (sound == WeaponNamingSound.Select) _host.MenuSound(MenuSelect);
        else if (sound == WeaponNamingSound.Leave) _host.MenuSound(MenuLeave);
        if (outcome == WeaponNamingOutcome.Confirmed)
        {
            _note = Inv.Rename(_renaming, _naming.Candidate);
            _renaming = null;
        }
        else if (outcome == WeaponNamingOutcome.Cancelled) _renaming = null;
        RefreshPage();
    }

    // ---- per-page state ----

    private bool StepMagic(Func<string, bool> pressed, int step)
    {
        _magic.Cursor = _cursor;
        // Flag 181, teleport availability, the save point and the choices go to the magic state.
        // It receives the class spell list and castability as callbacks.
        MagicStepResult result = _magic.Step(pressed, step, _host.Flags[181] != 0, _host.TeleportAvailable, _host.SavePoint,
            _host.TeleportChoices, c => FieldMenuPages.ClassSpells(Content, c, Inv.Spells), SpellCastable);
        _cursor = _magic.Cursor;
        PlaySound(result.Sound);
        if (result.Action == MagicAction.LeavePage)
        {
            _page = -1;
            _host.CoverHud(true, false, false);
        }
        else if (result.Action == MagicAction.Teleport)
        {
            // A refused teleport keeps the menu open with the invalid sound; a successful one
            // closes it.
            if (!_host.Teleport(result.TargetId))
            {
                _host.MenuSound(MenuInvalid);
            }
            else
            {
                _host.MenuSound(MenuSelect);
                Show(false);
                return false;
            }
        }
        else if (result.Action == MagicAction.CastSpell)
        {
            // An empty reply from Cast closes the menu; any other text stays on the page as the
            // note.
            _note = _host.Cast(result.TargetId, null);
            if (_note.Length == 0) { Show(false); return false; }
        }
        RefreshPage();
        return true;
    }

    private bool StepArts(Func<string, bool> pressed, int step)
    {
        _arts.Cursor = _cursor;
        ArtsStepResult result = _arts.Step(pressed, step, Inv.Arts, ArtUsable);
        _cursor = _arts.Cursor;
        PlaySound(result.Sound);
        if (result.Action == ArtsAction.UseArt)
        {
            _note = _host.UseArt(result.ArtId);
            if (_note.Length == 0) { Show(false); return false; }
        }
        else if (result.Action == ArtsAction.LeavePage)
        {
            _page = -1;
            _host.CoverHud(true, false, false);
        }
        RefreshPage();
        return true;
    }

    private void StepData(Func<string, bool> pressed, int step)
    {
        // Data has two rows, so any step toggles the cursor between 0 and 1.
        if (step != 0) { _cursor = 1 - _cursor; _host.MenuSound(MenuChange); }
        if (pressed("ps_circle"))
        {
            // Saving needs a save point; 0 refuses.
            if (_cursor == 0 && _host.SavePoint == 0) { _host.MenuSound(MenuInvalid); return; }
            _host.MenuSound(MenuSelect);
            if (_cursor == 0) _host.OpenCardsSave(_host.SavePoint, true);
            else { _dataLoading = true; _host.OpenCardsLoad(true); }
        }
        else if (pressed("ps_triangle") || pressed("ps_cross")) { _page = -1; _host.MenuSound(MenuLeave); }
    }

    /// <summary>
    /// Uses one consumable through the battle action system. HP, MP, risk and status are recorded
    /// before the action so the outcome text can describe the change. A missing or empty content
    /// entry gives a "cannot be used here" message without spending the item; grimoires go to Read
    /// instead.
    /// </summary>
    private string Use(int id)
    {
        BattleFighter? hero = _host.Ashley;
        if (hero == null) return "";
        var entry = Content.Data("consumables")?[id.ToString()] as JsonObject;
        if (entry == null || entry.Count == 0) return "The " + _host.ItemName(id) + " cannot be used here.";
        if (entry["grimoire"]?.GetValue<bool>() == true) return Read(id, Int(entry, "action"));
        _host.Acted(Int(entry, "action"));
        // The effect flag passed to the visual is set only when the first effect's number is 33.
        bool miracle = entry["effects"] is JsonArray effects && effects.Count > 0 && Int(effects[0] as JsonObject, "effect") == 33;
        _host.PlayConsumableEffect(Int(entry, "visual"), miracle);
        int hp = hero.Hp, mp = hero.Mp, risk = hero.Risk; uint status = hero.Status;
        var outcome = _host.UseBattleAction(Int(entry, "action"));
        var held = Inv.Items;
        // The item is spent after the action, and its id is removed when the count reaches 0.
        if (--held[id] <= 0) Inv.Items.Remove(id);
        return FieldMenuPages.DescribeConsumableOutcome(_host.ItemName(id), hero, hp, mp, risk, status, outcome);
    }

    /// <summary>
    /// Teaches the spell a grimoire maps to. An already known spell leaves the item unspent and
    /// returns a message. Otherwise the item is spent and the name is kept in _learned, with an
    /// empty return.
    /// </summary>
    private string Read(int id, int action)
    {
        action = MagicMenuState.GrimoireSpell(action, Inv.Spells);
        var spell = (Content.Data("spells")?["actions"] as JsonObject)?[action.ToString()] as JsonObject;
        string name = Str(spell, "name", $"spell {action}");
        var known = Inv.Spells;
        if (known.Contains(action)) return name + " is already known.";
        known.Add(action);
        var held = Inv.Items;
        if (--held[id] <= 0) Inv.Items.Remove(id);
        _learned = name; // announced by the caller instead of returned as a message
        return "";
    }

    /// <summary>
    /// Falls back to Ashley when no fighter is chosen or the chosen one has left the roster.
    /// </summary>
    private BattleFighter? StatusWho => _statusWho != null && _host.StatusFighters().Contains(_statusWho)
        ? _statusWho : _host.Ashley;
    /// <summary>
    /// Steps the status screen for the shown fighter. The state gets the limb and status icon
    /// counts, the roster size, slot and stat page, plus callbacks for filled slots and limb
    /// indices. The controller applies the resulting sound, slot, page, model turn, fighter change
    /// and exit.
    /// </summary>
    private bool StepStatus(Func<string, bool> pressed)
    {
        BattleFighter? who = StatusWho;
        var roster = _host.StatusFighters();
        int limbs = who != null ? FieldMenuPages.StatusLimbs(Content, who).Count : 0;
        int icons = who?.StatusIcons().Count ?? 0;
        StatusStepResult result = _status.Step(pressed, _host.IsActionPressed, who != null,
            who != null && ReferenceEquals(who, _host.Ashley), limbs, icons, roster.Count, _slot, _statPage,
            s => Worn(s) != null, idx => who!.IndexOfLimb(idx));
        if (result.Sound == StatusScreenSound.Change) _host.MenuSound(MenuChange);
        else if (result.Sound == StatusScreenSound.Select) _host.MenuSound(MenuSelect);
        else if (result.Sound == StatusScreenSound.Leave) _host.MenuSound(MenuLeave);
        else if (result.Sound == StatusScreenSound.Deny) _host.MenuSound(MenuInvalid);
        if (result.NewSlot is { } slot) _slot = slot;
        if (result.NewStatPage is { } page) _statPage = page;
        if (result.ResetChosenFromSlot && _host.Ashley is { } hero)
            _status.Chosen = Math.Clamp(hero.ShownLimb(SlotLimbs[_slot]), 0, Math.Max(0, FieldMenuPages.StatusLimbs(Content, hero).Count - 1));
        if (result.TurnYaw != 0 || result.TurnPitch != 0) _host.Items.TurnModel(result.TurnYaw, result.TurnPitch);
        if (result.FighterDelta != 0 && who != null && roster.Count > 1)
        {
            int index = 0;
            for (int i = 0; i < roster.Count; i++) if (ReferenceEquals(roster[i], who)) { index = i; break; }
            // Moving back adds Count - 1 instead of subtracting, so the index never goes negative:
            // with three fighters and index 0 it gives (0 + 2) % 3 = 2.
            var next = roster[(index + (result.FighterDelta > 0 ? 1 : roster.Count - 1)) % roster.Count];
            _statusWho = next;
            _host.ShowStatusModel(next, ReferenceEquals(next, _host.Ashley));
            // The limb cursor is clamped to the new fighter's limb count.
            _status.Chosen = Math.Min(_status.Chosen, Math.Max(0, FieldMenuPages.StatusLimbs(Content, next).Count - 1));
        }
        if (result.Action == StatusScreenAction.ToWorld)
        {
            Show(false);
            return false;
        }
        else if (result.Action == StatusScreenAction.Back)
        {
            _page = -1;
            _host.ShowAshleyModel(false);
        }
        RefreshPage();
        return true;
    }

    /// <summary>
    /// Handles one frame of input and returns false once the menu has closed. Checks run in
    /// priority order: chest button masking, the settings screen, naming, the Options page, the
    /// card screen, then the active page. Pages that do not return early fall through to a single
    /// RefreshPage at the end.
    /// </summary>
    public bool Step(Func<string, bool> pressed)
    {
        if (!_visible) return false;
        if (_page == Chest && _chestHeld.Count > 0)
        {
            _chestHeld.RemoveWhere(button => !_host.IsActionPressed(button));
            var rawPressed = pressed;
            // Wraps the predicate so buttons held since opening read as unpressed until released.
            // Released buttons leave the set each frame.
            pressed = button => !_chestHeld.Contains(button) && rawPressed(button);
        }
        // While settings are open the menu takes no input but stays open.
        if (_host.SettingsVisible) return true;
        if (_renaming != null) { StepName(pressed); return true; }
        // Options opens settings on selection, so on the next frame with settings shut the page
        // returns to the command list.
        if (_page == Options) { _page = -1; RefreshPage(); return true; }
        if (_host.CardsOpen)
        {
            // The card screen owns input until it reports a non-zero result; a positive result
            // counts as a successful load.
            int cardResult = _host.StepCards(pressed);
            if (cardResult != 0)
            {
                if (_loadingGame)
                {
                    _loadingGame = false;
                    // A load opened from the title or reload path closes the menu whatever the
                    // outcome.
                    _host.AfterCardLoaded(cardResult > 0);
                    Show(false);
                    return false;
                }
                else if (_dataLoading)
                {
                    _dataLoading = false;
                    // From the Data page only a successful load closes the menu; a cancel or
                    // failure returns to Data.
                    if (cardResult > 0)
                    {
                        _host.AfterCardLoaded(true);
                        Show(false);
                        return false;
                    }
                    RefreshPage();
                    return true;
                }
                if (_page == Data)
                {
                    RefreshPage();
                    return true;
                }
                // A save opened from the container closes the menu when the card screen finishes.
                if (_page == Container) { Show(false); return false; }
                _page = -1;
            }
            RefreshPage();
            return true;
        }

        // +1 for down and -1 for up; both together cancel out to 0.
        int step = (pressed("ps_down") ? 1 : 0) - (pressed("ps_up") ? 1 : 0);
        // A quick command's page returns here when left, and that closes the menu.
        if (_page < 0 && _shortcut) { Show(false); return false; }
        if (_page < 0)
        {
            int before = _row;
            // Rows not usable yet are skipped by the cursor.
            if (step != 0) do _row = (_row + step + Rows.Length) % Rows.Length; while (!Usable(_row));
            if (_row != before) { _host.MenuSound(MenuChange); _artsRefused = false; }
            // Circle on Break Arts with no weapon drawn is refused; the system box carries the reason.
            bool artsRefused = pressed("ps_circle") && _row == Arts && !_host.BattleDrawn
                && !(_artsRefused && _host.SystemBoxText.Length > 0);
            if (pressed("ps_circle") && !artsRefused)
                _host.MenuSound(MenuSelect);
            else if (pressed("ps_triangle") || pressed("ps_cross")) _host.MenuSound(MenuLeave);
            if (artsRefused)
            {
                _host.MenuSound(MenuInvalid);
                var text = Content.Data("battle_text");
                string reason = Str((text?["menu_reasons"] as JsonArray)?[2] as JsonObject, "text");
                // Reason 2 of the battle menu reasons fills the refusal template.
                _host.Message(RetailText.Fill(text?["menu_refusal"] as JsonObject, new[] { reason }, null), 1, 4, CardAccessFrames, false);
                _artsRefused = true;
                RefreshPage();
                return true;
            }
            if (pressed("ps_circle") && _row == Arts && _artsRefused)
            {
                _host.SystemBoxText = "";
                _artsRefused = false;
            }
            if (pressed("ps_circle") && _row == Magic) { _magic.MagicClass = -1; _host.CoverHud(true, true, false); }
            if (pressed("ps_circle") && _row == Arts) { _arts.Category = Math.Max(1, _host.Ashley?.Category ?? 1); _arts.ViewingCategories = false; _host.CoverHud(true, true, false); }
            if (pressed("ps_circle"))
            {
                // Opening a page resets the cursor, note, manual topic and abilities kind. The
                // settings below set up only the page being opened.
                _page = _row; _cursor = 0; _note = "";
                _topic = -1;
                _abilities.Kind = -1;
                if (_page == Abilities) _host.CoverHud(true, true, false);
                if (_page == Data) { _cursor = 0; _host.Items.Enter(); _host.ShowAshleyModel(false); }
                if (_page == Options) _host.OpenSettings();
                if (_page == Items) { _category = ItemOptionsCategory; _host.Items.Enter(); _host.ShowAshleyModel(true); }
                // Map opens only when its content exists, as does Status below; otherwise the page
                // stays as plain text.
                if (_page == Map && Content.Data("map_menu") != null) _map.Open(Content, _host.RoomScene, _host.Zone, _host.Map, Inv.Visited, _host.EnteredMarker, 0, _host.CameraYaw);
                if (_page == Status && Content.Data("status_menu") != null)
                {
                    _status.Open();
                    _statusWho = null;
                    _host.Items.Enter();
                    _host.ShowAshleyModel(true);
                }
            }
            else if (pressed("ps_triangle") || pressed("ps_cross")) { Show(false); return false; }
        }
        else if (_page == Items && _equip > 0)
        {
            if (_equip == 1) // the slots list
            {
                // Eight slots, wrapping both ways.
                if (step != 0) { _slot = (_slot + step + 8) % 8; _host.MenuSound(MenuChange); }
                if (pressed("ps_circle")) { _equip = 2; _cursor = 0; _host.MenuSound(MenuSelect); }
                else if (pressed("ps_triangle") || pressed("ps_cross")) { _equip = 0; _cursor = 0; _host.MenuSound(MenuLeave); }
            }
            else // pick a piece for the slot; Circle commits and returns to the slots
            {
                var candidates = SlotCandidates(_slot);
                // Row 0 is NONE, so the list is one longer than the candidates. Choosing NONE
                // changes nothing and just returns to the slot list.
                int size = candidates.Count + 1;
                if (step != 0 && size > 1) { _cursor = (_cursor + step + size) % size; _host.MenuSound(MenuChange); }
                if (pressed("ps_square")) _statPage = (_statPage + 1) % 3;
                if (pressed("ps_circle"))
                {
                    // Weapon and shield slots play sound 34 for NONE or 33 for a piece; other
                    // slots play select.
                    _host.MenuSound(_slot <= 1 ? _cursor == 0 ? 34 : 33 : MenuSelect);
                    // Only slots 2 and 3 pass their limb key to Wear; the others pass null.
                    if (_cursor > 0) { var piece = candidates[_cursor - 1]; if (_slot == 0) _host.Equip((WeaponAssembly)piece); else _host.Wear((JsonObject)piece, _slot >= 2 && _slot <= 3 ? SlotLimbs[_slot] : null); }
                    _equip = 1;
                }
                else if (pressed("ps_triangle") || pressed("ps_cross")) { _equip = 1; _host.MenuSound(MenuLeave); }
            }
        }
        else if (_page == Data)
        {
            StepData(pressed, step);
        }
        else if (_page == Map && Content.Data("map_menu") != null)
        {
            int result = _map.Step(Content, _host.RoomScene, _host.Zone, _host.Map, Inv.Visited, _host.EnteredMarker, pressed,
                _host.IsActionPressed, _host.CameraYaw, _host.MenuSound);
            // The map returns 2 to close the menu and 1 to go back to the command list.
            if (result == 2) { Show(false); return false; }
            if (result == 1) _page = -1;
        }
        else if (_page == Status && Content.Data("status_menu") != null)
        {
            if (!StepStatus(pressed)) return false;
        }
        else if (_page == Reclaim)
        {
            _reclaim.Cursor = _cursor;
            ApplyReclaim(_reclaim.Step(pressed, step, Remaining));
        }
        else if (_page == Abilities)
        {
            _abilities.Cursor = _cursor;
            (bool closed, MenuSound sound) = _abilities.Step(
                pressed, step, kind => AbilitiesMenuState.KindAbilities(kind, Inv.Abilities),
                Inv.ChainButtons, Inv.DefenseButtons);
            _cursor = _abilities.Cursor;
            PlaySound(sound);
            if (closed)
            {
                _page = -1;
                _host.CoverHud(true, false, false);
            }
        }
        else if (_page == Items && _setup >= 0)
        {
            // The workshop takes all input while a workshop stage is set, and it handles its own
            // refresh.
            return StepSetup(pressed, step);
        }
        else if (_page == Items) // the item bag
        {
            // While the action rows are open, moves and backing out are handled here. Circle falls
            // through to the actions below.
            if (_itemAction >= 0 && !pressed("ps_circle"))
            {
                int size = ItemActions().Count;
                if (step != 0) { _itemAction = (_itemAction + step + size) % size; _actionRefusal = ""; _host.MenuSound(MenuChange); }
                if (pressed("ps_triangle") || pressed("ps_cross")) { _itemAction = -1; _actionRefusal = ""; _host.MenuSound(MenuLeave); }
                RefreshPage();
                return true;
            }
            int bottom = pressed("ps_right") || pressed("ps_r1") ? 1 : 0, top = pressed("ps_left") || pressed("ps_l1") ? 1 : 0;
            int tab = bottom - top;
            // Eight tabs; moving wraps and resets the cursor. Right and R1 go forward, left and L1
            // back, and both together cancel.
            if (tab != 0) { _category = (_category + tab + 8) % 8; _cursor = 0; _host.MenuSound(MenuChange); }
            var entries = CategoryRows();
            if (entries.Count > 1 && step != 0) { _cursor = (_cursor + step + entries.Count) % entries.Count; _host.MenuSound(MenuChange); }
            if (pressed("ps_circle") && entries.Count > 0)
            {
                // Tabs 1, 2 and 5 open the equipment action rows. Other equipment tabs only play
                // the select sound on Circle.
                bool armorOperation = _category is 1 or 2 or 5;
                if (!(armorOperation && _itemAction >= 0))
                    _host.MenuSound(_category == 6 && _itemAction is 1 or 2 ? 28 : MenuSelect);
                if (armorOperation && _itemAction >= 0) EquipmentAction();
                else if (armorOperation) { _itemAction = 0; _actionRefusal = ""; } // opens the action rows beside the list
                else if (_category == ItemOptionsCategory) // Options' two rows
                {
                    // Options row 0 opens the equip slot list and row 1 the workshop at stage 0.
                    if (_cursor == 0) { _equip = 1; _slot = 0; }
                    else { _setup = 0; _setupCursor = 0; _setupNote = ""; _host.ShowAshleyModel(false); }
                    _cursor = 0;
                }
                else if (_category == 6 && _itemAction < 0) _itemAction = 0;
                else if (_category == 6 && _itemAction != 0)
                {
                    var ids = Consumables();
                    if (_cursor < ids.Count && _itemAction is >= 1 and <= 2) // row 1 drops one, row 2 drops them all
                    {
                        int id = ids[_cursor];
                        var held = Inv.Items;
                        // Row 2 drops the whole stack; row 1 drops one and removes the id at zero.
                        if (_itemAction == 2 || --held[id] <= 0) Inv.Items.Remove(id);
                        _cursor = Math.Min(_cursor, Math.Max(0, Consumables().Count - 1));
                    }
                    _itemAction = -1;
                }
                else if (_category == 6)
                {
                    _itemAction = -1;
                    var ids = Consumables();
                    if (_cursor < ids.Count)
                    {
                        int id = ids[_cursor];
                        var entry = Content.Data("consumables")?[id.ToString()] as JsonObject ?? new JsonObject();
                        bool grimoire = entry["grimoire"]?.GetValue<bool>() == true;
                        _learned = "";
                        // The menu is closed before the item is used, so every path here returns
                        // false.
                        Show(false);
                        if (grimoire)
                        {
                            int learned = MagicMenuState.GrimoireSpell(Int(entry, "action"), Inv.Spells);
                            // An unknown grimoire spell is cast first with Read as the callback;
                            // an empty reply leaves the use to that path. Otherwise Use runs at
                            // once, and Read announces a new spell or reports it already known.
                            if (!Inv.Spells.Contains(learned)
                                && _host.Cast(learned, () => Read(id, learned)).Length == 0) return false;
                            _note = Use(id);
                            if (_learned.Length > 0) _host.Announce(23, _learned);
                            else if (_note.Length > 0) _host.Message(_note, 0, 4, CardAccessFrames, true);
                        }
                        else if (!_host.AimConsumable(entry, () => Use(id)))
                        {
                            string result = Use(id);
                            if (entry.ContainsKey("name")) _host.Announce(27, Str(entry, "name"));
                            else if (result.Length > 0) _host.Message(result, 0, 4, CardAccessFrames, true);
                        }
                        return false;
                    }
                }
            }
            else if (pressed("ps_triangle") || pressed("ps_cross")) { _page = -1; _host.MenuSound(MenuLeave); }
        }
        else if (_page == Chest && _hasChest) // taking things out of a chest
        {
            int count = _host.ChestCount();
            if (count > 1 && step != 0) { _cursor = (_cursor + step + count) % count; _host.MenuSound(MenuChange); }
            // Circle takes the entry under the clamped cursor, playing sound 13 on success.
            if (pressed("ps_circle") && count > 0) _host.MenuSound(_host.TakeFromChest(Math.Min(_cursor, count - 1)) ? 13 : MenuInvalid);
            else if (pressed("ps_square")) // Square: the whole chest at once
            {
                int before = count;
                // The index advances only when a take fails, because a successful take shortens
                // the chest. Sound 13 plays if anything was taken.
                for (int i = 0; i < _host.ChestCount();)
                    if (!_host.TakeFromChest(i)) i++; // what cannot be taken stays and is skipped
                _host.MenuSound(_host.ChestCount() < before ? 13 : MenuInvalid);
            }
            else if (pressed("ps_triangle") || pressed("ps_cross")) { _host.MenuSound(MenuLeave); _hasChest = false; Show(false); return false; }
            count = _host.ChestCount();
            // An emptied chest closes the menu.
            if (count == 0) { _hasChest = false; Show(false); return false; }
            _cursor = Math.Min(_cursor, count - 1);
        }
        else if (_page == Container)
        {
            // StepContainer's return says whether the menu is still open.
            bool open = StepContainer(pressed, step);
            RefreshPage();
            return open;
        }
        else if (_page == Manual)
        {
            var topics = Arr("manual", "topics");
            int count = topics?.Count ?? 0;
            if (_topic < 0)
            {
                if (step != 0 && count > 0) _cursor = (_cursor + step + count) % count;
                if (pressed("ps_circle")) { _topic = _cursor; _scroll = 0; }
                else if (pressed("ps_triangle") || pressed("ps_cross")) _page = -1;
            }
            else
            {
                int lines = ((topics?[_topic] as JsonObject)?["lines"] as JsonArray)?.Count ?? 0;
                // Scrolling stops at the last full page: 30 lines allow scrolls 0 to 8.
                _scroll = Math.Clamp(_scroll + step, 0, Math.Max(0, lines - ManualLines));
                if (pressed("ps_triangle") || pressed("ps_cross")) _topic = -1;
            }
        }
        else if (_page == Magic && Content.Data("magic_menu") != null)
        {
            // With magic content the magic state handles the page; without it the branches below
            // give a plain spell list with a wrapping cursor and Circle to cast.
            return StepMagic(pressed, step);
        }
        else if (_page == Arts)
        {
            return StepArts(pressed, step);
        }
        else if (_page == Magic && step != 0 && Inv.Spells.Count > 1)
        {
            _cursor = (_cursor + step + Inv.Spells.Count) % Inv.Spells.Count;
        }
        else if (_page == Magic && pressed("ps_circle") && Inv.Spells.Count > 0)
        {
            _note = _host.Cast(Inv.Spells[Math.Min(_cursor, Inv.Spells.Count - 1)], null);
            if (_note.Length == 0) { Show(false); return false; }
        }
        else if (pressed("ps_triangle") || pressed("ps_cross")) { _page = -1; _note = ""; }
        RefreshPage();
        return true;
    }

    /// <summary>
    /// Rebuilds every surface from the current fields. It decides which overlays, the model and the
    /// item screen show, then fills the item screen for the page or stage, sets the list, and
    /// finally writes the text panel, which shows only when showList is true. Step and the Open
    /// methods call it after each change.
    /// </summary>
    public void RefreshPage()
    {
        bool reclaim = _visible && _page == Reclaim && _reclaim.Stage is 1 or 2;
        bool arts = _visible && _page == Arts && Content.Data("break_arts") != null;
        bool magic = _visible && _page == Magic && Content.Data("magic_menu") != null;
        // Magic with its content uses the same list surface as Break Arts, so both count as arts
        // below.
        arts |= magic;
        SetListVisible(_visible && (_page < 0 || _page == Abilities) || reclaim || arts);
        bool equipmentPage = _visible && _page == Items;
        // The model stays up for the bag, container and status pages and is hidden on the others.
        if (!equipmentPage && _page != Items && _page != Container && _page != Status) _host.ShowAshleyModel(false);
        // The chest screen dims the field under it.
        if (_page == Chest || _bagDimmed) { _bagDimmed = _visible && _page == Chest; _host.DimField(_bagDimmed ? 0.55f : 0); }
        bool accessing = _visible && _page == Container && _box.Stage == -1;
        bool statusScreen = _visible && _page == Status && Content.Data("status_menu") != null;
        bool itemScreen = equipmentPage || statusScreen;
        // Besides the bag and status pages, the item screen shows while naming, on the container
        // page outside stage -1, on Data, or while the card screen is open.
        bool itemScreenVisible = itemScreen || (_visible && (!(_renaming == null && (_page != Container || accessing)
            && _page != Data) || _host.CardsOpen));
        _host.Items.Visible = itemScreenVisible;
        // Container stage -1 asks a yes/no question in the list overlay; the question line goes
        // into the system box only if the box is empty.
        if (accessing)
        {
            SetListVisible(true);
            SetListPrompt(new[] { CheckString(1), CheckString(2) }, _cursor, (194, 148));
            // The question's line in the system box under the prompt.
            if (_host.SystemBoxText.Length == 0)
            {
                _host.OpenSystemBox(4, 1, false);
                _host.SystemBoxText = CheckString(0);
            }
        }
        if (statusScreen && _host.Ashley != null)
        {
            // Equip stage 0 shows the status sheet, stage 1 the slot list and later stages the
            // current slot's piece with its stats.
            if (_status.EquipStage == 0) _host.Items.SetStatus(FieldMenuPages.BuildStatusScreen(
                Content, StatusWho, ReferenceEquals(StatusWho, _host.Ashley), _status));
            else if (_status.EquipStage == 1) ShowSlots(StatusWho?.Name ?? ItemMenuString(Reclaim + _slot), false);
            else _host.Items.SetList(ItemMenuString(Reclaim + _slot),
                new List<ItemMenuRow> { SlotRow(_slot) }, 0, SlotStats(_slot, Worn(_slot)));
        }
        if (_visible && _page == Data && !_host.CardsOpen && Content.Data("memory_card") != null)
        {
            var (intro, rows, help, note) = FieldMenuPages.BuildDataPage(Content, _host.PlayFrames);
            _host.Items.SetData(intro, rows, _cursor, help, note);
        }
        var battleMenu = Arr("battle_text", "menu");
        if (_visible && _host.CardsOpen)
        {
            // The header uses battle menu entry 6 here and entry 3 for the bag, each with an
            // English fallback.
            string header = battleMenu != null && 6 < battleMenu.Count
                ? Str(battleMenu[6] as JsonObject, "text", "DATA") : "DATA";
            _host.Items.SetHeader(_loadingGame ? "" : _page == Container ? BoxString(0) : header, "", null, -1);
        }
        else if (_visible && _page == Container) DrawContainer();
        else if (itemScreenVisible && _page != Data && !statusScreen && _renaming == null)
        {
            string header = battleMenu != null && 3 < battleMenu.Count
                ? Str(battleMenu[3] as JsonObject, "text", "ITEMS") : "ITEMS";
            int countBag = _category < ItemOptionsCategory ? Inv.BagCounts()[_category] : 0;
            string count = _category < ItemOptionsCategory ? $"{countBag}/{WorkshopRules.BagLimits[_category],3}" : "";
            if (_setup >= 0)
            {
                var (screenRows, screenItems, clean) = SetupPage();
                ItemMenuStats? stats = null;
                // Stage 9 previews the combined result and stages 7 and 8 the candidate under the
                // cursor. A blade is previewed as a weapon with an empty grip, a shield in slot 1,
                // and armour categories 2, 3 and 4 in slots 2, 4 and 5, any other in 6.
                JsonObject? previewed = _setup == 9 ? _combineResult?["record"] as JsonObject
                    : _setup is 7 or 8 && _setupCursor < CombineList().Count ? CombineList()[_setupCursor].Record : null;
                if (previewed != null)
                    stats = _setupKind == 0
                        ? SlotStats(0, new WeaponAssembly(previewed, new JsonObject(), "", new JsonObject(), false))
                        : SlotStats(_setupKind == 1 ? 1 : Int(previewed, "category") switch { 2 => 2, 3 => 4, 4 => 5, _ => 6 }, previewed);
                // Stages 10 to 14 always show the assembly being built, replacing any preview.
                if (_setup is >= Container and <= 14) // the live assembly beside it
                {
                    var blade = _blade?["record"] as JsonObject ?? new JsonObject();
                    var grip = _grip?["record"] as JsonObject ?? new JsonObject();
                    stats = SlotStats(0, new WeaponAssembly(blade, grip, "", new JsonObject(), false));
                }
                // 146 is passed only on the repair confirmation, and string 46 only on stage 5;
                // stage 10 sets the last flag.
                _host.Items.SetSetup(screenRows, screenItems, _setupCursor, clean, _setupCommand == 4 && _setup == 4 ? 146 : -1,
                    _setup == 5 ? SetupString(46) : "", stats, _setup == Container);
            }
            else if (_equip == 1) ShowSlots(ItemMenuString(Reclaim + _slot), true);
            else if (_equip == 2)
            {
                var candidates = SlotCandidates(_slot);
                var rows = new List<ItemMenuRow> { SlotRow(_slot) };
                foreach (object piece in candidates) rows.Add(_slot == 0
                    ? WeaponRow((WeaponAssembly)piece) : ArmourRow((JsonObject)piece));
                // The stats compare the piece under the cursor, or the worn piece when the cursor
                // is on NONE.
                var chosen = _cursor > 0 && _cursor <= candidates.Count ? candidates[_cursor - 1] : Worn(_slot);
                _host.Items.SetList(ItemMenuString(Reclaim + _slot), rows, _cursor,
                    SlotStats(_slot, chosen));
            }
            else
                _host.Items.Set(header, _category, ItemMenuString(_category), count, CategoryRows(), _cursor, true,
                    _itemAction >= 0 ? ItemActions() : null, Math.Max(0, _itemAction));
        }
        // The naming screen: the alphabet, the command row, and the candidate on the cursor.
        if (_renaming != null)
            _host.Items.SetNaming(new ItemMenuNaming(_naming.Value, _naming.Caret,
                NameString(13).Split('\n'), new[] { NameString(9), NameString(10), NameString(11), NameString(12) },
                _naming.Column, _naming.Row, _naming.Command, NameString(5, _naming.Candidate),
                new[] { NameString(6), NameString(7), NameString(8) }, _naming.Answer));
        bool chestOpen = _visible && _page == Chest && _hasChest;
        SetBagVisible(chestOpen);
        if (!_visible) return;

        if (chestOpen) SetBag(_host.ChestEntries(), _cursor, Inv.BagCounts());

        bool abilitiesPage = _page == Abilities;
        // The text panel is used only by pages that have no screen of their own, such as Score,
        // the Manual and the fallbacks taken when a page's content is missing.
        bool showList = _renaming == null && _page >= 0 && !statusScreen && (_page != Map || Content.Data("map_menu") == null)
            && _page != Chest && _page != Container && _page != Data && _page != Reclaim && !arts && _page != Items && !abilitiesPage;
        if (_page < 0)
        {
            SetList(FieldMenuPages.BuildCommandList(Content, _row, _host.BattleDrawn, Usable));
        }
        else if (magic)
        {
            SetList(FieldMenuPages.BuildMagicPage(Content, _magic.MagicClass, _cursor, _shortcut, _host.Flags, _host.TeleportAvailable,
                _host.TeleportChoices, _host.CanTeleport, _host.TeleportCost, Inv.Spells, SpellCastable));
        }
        else if (arts)
        {
            SetList(FieldMenuPages.BuildArtsPage(Content, _arts.Category, _arts.ViewingCategories, _cursor, _shortcut,
                _host.BattleDrawn, _host.Ashley?.Category ?? 0, Inv.Arts, _host.ArtKills, ArtUsable));
        }
        else if (reclaim)
        {
            SetList(FieldMenuPages.BuildReclaimPage(Content, _reclaim.Stage, _reclaim.Kind, _cursor, _reclaim.Reclaimable));
        }
        else if (abilitiesPage && Content.Data("battle_abilities") != null)
        {
            SetList(FieldMenuPages.BuildAbilitiesPage(Content, _abilities.Kind, _cursor, _shortcut,
                Inv.Abilities, Inv.ChainButtons, Inv.DefenseButtons, _host.AbilitiesReclaimed, _host.AbilityPoints));
        }
        _map.Visible = _visible && _page == Map;

        var lines = new List<string>();
        if (_page < 0)
        {
            // Fallback lines mark the cursor with "> " and unusable rows with "(not yet)".
            for (int i = 0; i < Rows.Length; i++) lines.Add((i == _row ? "> " : "  ") + Rows[i] + (Usable(i) ? "" : "  (not yet)"));
        }
        else if (_page == Magic)
        {
            lines.Add("Magic");
            var spells = Content.Data("spells")?["actions"] as JsonObject;
            for (int i = 0; i < Inv.Spells.Count; i++)
            {
                var spell = spells?[Inv.Spells[i].ToString()] as JsonObject;
                lines.Add((i == _cursor ? "> " : "  ") + $"{Str(spell, "name", "?")}  MP {Int(spell, "cost")}");
            }
        }
        else if (_page == Arts)
        {
            lines.Add("Break Arts");
            var spells = Content.Data("spells")?["actions"] as JsonObject;
            for (int i = 0; i < Inv.Arts.Count; i++)
            {
                var spell = spells?[Inv.Arts[i].ToString()] as JsonObject;
                lines.Add((i == _cursor ? "> " : "  ") + $"{Str(spell, "name", "?")}  HP {Int(spell, "cost")}");
            }
        }
        else if (_page == Abilities)
        {
            string[] slots = { "Circle", "Triangle", "Square" };
            lines.Add("Chain Abilities");
            for (int s = 0; s < 3; s++) lines.Add($"  {slots[s],-9} {Name(_host.ChainSlots[s])}");
            lines.Add("Defense Abilities");
            for (int s = 0; s < 3; s++) lines.Add($"  {slots[s],-9} {Name(_host.DefenseSlots[s])}");
        }
        else if (_page == Map)
        {
            var areas = Arr("area_names", "list");
            int scene = _map.Scene;
            string areaName = areas is { Count: > 0 } && scene >= 0 && scene < areas.Count
                ? (areas[scene]?.GetValue<string>() ?? "Map") : "Map";
            // The hint appears only when more than one area has been visited.
            lines.Add(areaName + (MapCanvasRoom.VisitedAreas(Content, _host.RoomScene, Inv.Visited).Count > 1 ? "   (Square: next area)" : ""));
            lines.Add(_map.RoomName);
        }
        else if (_page == Score)
        {
            lines.AddRange(FieldMenuPages.BuildScoreLines(_host.Flags, Inv.Visited.Count, Inv.Arts.Count));
        }
        else if (_page == Data)
        {
            lines.Add("Data");
        }
        else if (_page == Manual)
        {
            var topics = Arr("manual", "topics");
            if (_topic < 0 && topics != null)
            {
                lines.Add("Quick Manual");
                for (int i = 0; i < topics.Count; i++) lines.Add((i == _cursor ? "> " : "  ")
                    + $"{i + 1,2}. {FieldMenuPages.TopicName(Str(topics[i] as JsonObject, "title"))}");
            }
            else if (topics != null && _topic >= 0 && _topic < topics.Count
                && (topics[_topic] as JsonObject)?["lines"] is JsonArray body)
            {
                for (int i = _scroll; i < body.Count && i < _scroll + ManualLines; i++) lines.Add(body[i]?.GetValue<string>() ?? "");
                // With a topic longer than the window, a range line follows; scroll 8 of 30 lines
                // reads "(9-30 of 30)".
                if (body.Count > ManualLines) lines.Add($"   ({_scroll + 1}-{Math.Min(body.Count, _scroll + ManualLines)} of {body.Count})");
            }
        }
        if (_note.Length > 0) { lines.Add(""); lines.Add(_note); }
        // The manual topic is passed only while a topic is open, so the command list never draws
        // pictures.
        RenderPanel(showList, lines, _page == Manual && _topic >= 0 ? _topic : -1, _scroll);
    }
    /// <summary>
    /// Slot id 0 shows "-"; ids missing from content read as "action" and the id.
    /// </summary>
    private string Name(int id) => id == 0 ? "-" : Str(Content.Data("abilities")?[id.ToString()] as JsonObject, "name", $"action {id}");
}
