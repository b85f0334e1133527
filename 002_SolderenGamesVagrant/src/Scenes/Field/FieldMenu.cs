using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Solderen.Games.Vagrant.Scenes.Field;
using Dictionary = Godot.Collections.Dictionary;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>
/// The field MAIN command menu.
/// Commands: Magic, Arts, Abilities, Items, Status, Map, Data, Options, Score,
/// Manual, plus the container, chest and reclaim pages.
/// </summary>
public sealed partial class FieldMenu : PanelContainer
{
    private const int Magic = 0, Arts = 1, Abilities = 2, Items = 3, Status = 4;
    private const int Map = 5, Data = 6, Options = 7, Score = 8, Manual = 9;
    private const int Container = 10, Chest = 11, Reclaim = 12;
    private int _scroll, _area;
    private const int ManualLines = 22;

    private MapCanvas _map;
    private SettingsDialog _settings;
    private FieldView _view;
    private Label _text;
    private MenuList _list;
    private int _cursor;
    private Dictionary _blade;
    private Dictionary _grip;
    private int _assemblySlot = -1;
    private Dictionary _combining;
    private Dictionary _combineSecond, _combineResult;
    // NAME00..03 edit: the caret, the column and row, and the cursor's timer.
    private Dictionary _renaming;
    private int _nameCaret, _nameColumn, _nameRow, _nameWait;
    private bool _artsRefused;
    private Dictionary _chest;
    private GadgetBag _bag;
    private ItemMenu _items;
    private MemoryCardMenu _cards;
    // The second card menu variant: LOAD at the title opens it in "press … to ENTER
    // GAME" form, and ENTER GAME starts the reload.
    private bool _loadingGame;
    private int _equip, _slot, _statPage;
    private int _reclaimStage, _reclaimArt, _reclaimKind, _reclaimWait;
    private int _artsCategory;
    private bool _artsCategories;
    private bool _reclaimAbility;
    private int _boxStage = -1, _boxCategory, _boxConfirm, _boxAccess;
    private const int BoxPicked = 7;
    private bool _storing;
    // Shortcut → Set up writes one ADDSET record: the command, then the parts,
    // then the source item.
    private bool _shortcut;
    private int _setupCommand, _setupKind, _setupCursor;
    private Dictionary _setupTarget;
    private const int Assemble = 0, AttachGems = 1, Disassemble = 2, Rename = 3, Repair = 4, Combine = 5;
    private bool _dataLoading;
    private bool _bagDimmed;
    // STATUS: the band's close-up at page 0, the icon picked for it, the
    // defence panel's first row, and the entry whose slot the EQUIPMENT dialog fits.
    private int _statusChosen = -1, _statusIcon, _defenceRow, _statusEquip;
    private Combatant _statusWho;
    // OPTION's manual, held for the whole page.
    private FontVariation _manualFont;

    /// <summary>The parts a combination can take: the parts list plus the armour
    /// and shields outside category 7, less the one being combined.</summary>
    private List<Dictionary> CombineList()
    {
        List<Dictionary> parts = _view.Parts(null, true, false);
        foreach (Variant held in _view.Equipment)
        {
            Dictionary entry = held.AsGodotDictionary();
            string kind = entry["kind"].AsString();
            // Armour and shields in category 7 are left out; a record with no category counts as 0
            // and is kept.
            if ((kind == "armour" || kind == "shield")
                && entry["record"].AsGodotDictionary().GetValueOrDefault("category", 0).AsInt32() != 7)
                parts.Add(entry);
        }
        // The entry already picked for combining is taken out so it can't be chosen as its own
        // partner. RecursiveEqual matches by contents, so an equal copy is also removed.
        if (_combining != null)
            parts.RemoveAll(entry => entry.RecursiveEqual(_combining));
        // During a Set up Combine, at setup steps 7..9, the list is narrowed by _setupKind. Kind 0
        // keeps blades only, kind 1 keeps shields only, and any other kind keeps armour and
        // shields outside the shield id range.
        if (_setupCommand == Combine && _setup >= 7 && _setup <= 9)
        {
            parts.RemoveAll(entry =>
            {
                string kind = entry["kind"].AsString();
                if (_setupKind == 0)
                    return kind != "blade" && kind != "blades";
                if (kind != "armour" && kind != "shield")
                    return true;
                int id = entry["record"].AsGodotDictionary()["id"].AsInt32();
                // Shields are the ids 127..142. With kind 1 only those stay; with any other kind
                // only the armour and shields outside that range stay. For example, id 130 with
                // kind 2 is dropped, while id 150 with kind 2 is kept.
                return (id >= 127 && id <= 142) != (_setupKind == 1);
            });
        }
        return parts;
    }

    /// <summary>The weapons, then the shields (ids 127..142) that hold gems.</summary>
    private List<Dictionary> GemHolders()
    {
        List<Dictionary> holders = _view.Weapons();
        foreach (Dictionary record in Armour())
        {
            int id = record.GetValueOrDefault("id", 0).AsInt32();
            // Only the shields in ids 127..142 hold gems. Each one is wrapped as {entry:{record},
            // name, shield:true} so it sits beside the weapon rows, and it is added after all the
            // weapons.
            if (id >= 127 && id <= 142)
            {
                holders.Add(new Dictionary
                {
                    ["entry"] = new Dictionary { ["record"] = record },
                    ["name"] = _view.ItemName(record["id"].AsInt32()),
                    ["shield"] = true,
                });
            }
        }
        return holders;
    }

    /// <summary>The records of the armour and shields held.</summary>
    private List<Dictionary> Armour()
    {
        List<Dictionary> armour = new List<Dictionary>();
        foreach (Variant held in _view.Equipment)
        {
            Dictionary entry = held.AsGodotDictionary();
            string kind = entry["kind"].AsString();
            if (kind == "armour" || kind == "shield")
                armour.Add(entry["record"].AsGodotDictionary());
        }
        return armour;
    }

    /// <summary>Whether the menu is showing.</summary>
    public bool Open => Visible;
    /// <summary>The command list's cursor row, for the controller tests.</summary>
    public int Row => _row;
    /// <summary>STATUS's entry and equipment slot (col 0 the weapon, else the body row).</summary>
    public (int Entry, int Slot) StatusEquipment => (_statusEquip, _slot);
    /// <summary>The open MAP grid's room, or "" outside MAP.</summary>
    public string MapRoomName => _map.Visible ? _map.RoomName : "";
    /// <summary>The open page (Items/Arts/Abilities/Data/Reclaim), for the controller tests.</summary>
    public int Page => _page;
    /// <summary>ITEMS's rows as drawn — name, class flag, count — for the tests.</summary>
    public IReadOnlyList<ItemMenu.Row> ItemRows => _items.Rows;

    public void Configure(FieldView view)
    {
        _view = view;
        Visible = false;
        Position = new Vector2(760, 40);
        CustomMinimumSize = new Vector2(480, 0);

        _text = new Label();
        _text.AddThemeColorOverride("font_outline_color", Colors.Black);
        _text.AddThemeConstantOverride("outline_size", 4);
        AddChild(_text);

        _list = new MenuList
        {
            Name = "Commands",
            Visible = false,
        };
        _list.Configure(view.Content.Has("hud_labels") ? view.Content.ScreenTexture("hud_labels", true) : null,
                        view.Content.Has("hud_cursor") ? view.Content.ScreenTexture("hud_cursor", false) : null,
                        view.Content.Has("system_font") ? view.Content.BitmapFont("system_font") : null,
                        view.Content.HudLettering);
        _bag = new GadgetBag { Name = "GadgetBag", Visible = false };
        _bag.Configure(view.Content.Has("hud_labels") ? view.Content.ScreenTexture("hud_labels", true) : null,
                       view.Content.Has("hud_cursor") ? view.Content.ScreenTexture("hud_cursor", false) : null,
                       view.Content.HudLettering,
                       view.Content.Has("system_font") ? view.Content.BitmapFont("system_font") : null,
                       view.Content.Has("gadget_bag") ? view.Content.Data("gadget_bag") : null);
        // The parent chain is deferred: adding them here would tangle up with
        // FieldScreen's AddChild while it is still building the tree.
        TreeEntered += () =>
        {
            if (_list.GetParent() == null)
                _view.Screen.CallDeferred(Node.MethodName.AddChild, _list);
            if (_bag.GetParent() == null)
                _view.Screen.CallDeferred(Node.MethodName.AddChild, _bag);
        };
        // ITEMS draws over the screen's field underlay.
        CanvasLayer itemLayer = new CanvasLayer { Name = "ItemLayer", Layer = 8 };
        AddChild(itemLayer);
        _items = new ItemMenu { Name = "ItemMenu", Visible = false };
        _items.Configure(view.Content);
        itemLayer.AddChild(_items);
        _cards = new MemoryCardMenu { Name = "MemoryCard" };
        _cards.Configure(view.Content, view);
        itemLayer.AddChild(_cards);
        _settings = new SettingsDialog { Name = "Settings" };
        AddChild(_settings);
        _map = new MapCanvas { Name = "Map", Visible = false };
        itemLayer.AddChild(_map);
        _map.Configure(view.Content);
    }

    /// <summary>The title's LOAD: the card menu on its second variant, with the
    /// DATA page underneath.</summary>
    public void OpenLoad()
    {
        Show(true);
        _page = Data;
        _loadingGame = true;
        _items.Enter();
        _items.MenuWordShown = false;
        _items.ShowAshley(null, "");
        _cards.OpenLoad(true);
        RefreshPage();
    }

    /// <summary>The open card screen's stage (Question/Saving/Loading/Error/Done), "" otherwise.</summary>
    public string CardStage => _cards.Showing;
    /// <summary>ITEMS's help line and whether it's the turned "Caution"/see-manual form.</summary>
    public (string Help, bool Caution) ItemHelpShown => _items.Help;

    public void OpenChest(Dictionary chest)
    {
        Show(true);
        // The chest dialog's MAIN frame is forced open over the banner frame.
        _view.Battle?.CoverHud(true, window: true);
        _page = Chest;
        _chestHeld.Clear();
        // A button held since the encounter — the one that opened the chest —
        // does not count as pressed again for the next open.
        foreach (string button in new[] { "ps_circle", "ps_cross", "ps_triangle", "ps_square" })
            if (Input.IsActionPressed(button))
                _chestHeld.Add(button);
        _chest = chest;
        _cursor = 0;
        RefreshPage();
    }

    /// <summary>The boss kill's Reclaim: an art shows its line first; without one
    /// the ability step opens straight away.</summary>
    public void OpenReclaim(int art, bool ability)
    {
        Show(true);
        // The reclaim covers the whole HUD, the MAIN frame too.
        _view.Battle?.CoverHud(true, window: true, banner: true);
        _page = Reclaim;
        _reclaimArt = art;
        _reclaimAbility = ability;
        _cursor = 0;
        if (art >= 0)
        {
            ShowReclaimArt();
        }
        else
        {
            BeginAbilityReclaim();
        }
        RefreshPage();
    }

    /// <summary>The battle data's unlock lines.</summary>
    private Godot.Collections.Array ReclaimLines => _view.Content.Data("battle_abilities")["unlock"].AsGodotArray();

    private void ShowReclaimArt()
    {
        string artName = _view.Content.Data("spells")["actions"].AsGodotDictionary().GetValueOrDefault(_reclaimArt.ToString(), new Godot.Collections.Dictionary())
            .AsGodotDictionary().GetValueOrDefault("name", "").AsString();
        // Arts are numbered from 184 in fours, one class per four, and unlock line 0 is the
        // template. For example, art 190 gives (190-184)/4+1 = 2, which is the second class's
        // page-set line. A line past the end of the list gives an empty page set.
        int collectionLine = (_reclaimArt - 184) / 4 + 1;
        string pageSet = collectionLine < ReclaimLines.Count ? ReclaimLines[collectionLine].AsGodotDictionary()["text"].AsString() : "";
        _view.ReclaimArt(_reclaimArt);
        _view.Message(SystemBox.Fill(ReclaimLines[0].AsGodotDictionary(), new[] { pageSet, artName }), 3, 4);
        _reclaimStage = 0;
        // The art's line stays up for 120 frames unless a button ends it first.
        _reclaimWait = 120;
    }

    private List<int> Remaining(int kind)
    {
        List<int> missing = new List<int>();
        // Kind 0 reads the chain unlocks and every other kind reads the defence unlocks. The list
        // keeps the data's order and holds only the abilities not yet learnt.
        foreach (Godot.Variant unlock in _view.Content.Data("battle_abilities")[kind == 0 ? "chain_unlocks" : "defense_unlocks"].AsGodotArray())
        {
            if (!_view.Abilities.Contains(unlock.AsInt32()))
                missing.Add(unlock.AsInt32());
        }
        return missing;
    }

    /// <summary>Reclaim's ability step: asks chain or defence while both have
    /// abilities left, else opens the one that has.</summary>
    private void BeginAbilityReclaim()
    {
        // When the kill grants no ability, the menu closes once the art's line is done.
        if (!_reclaimAbility)
        {
            Show(false);
            return;
        }
        bool chainMissing = Remaining(0).Count > 0;
        bool defenceMissing = Remaining(1).Count > 0;
        // When nothing is left to reclaim, unlock line 16 shows at stage 3, so it closes by the
        // same 120-frame timer.
        if (!chainMissing && !defenceMissing)
        {
            _view.Message(SystemBox.Fill(ReclaimLines[16].AsGodotDictionary()), 3, 4);
            _reclaimStage = 3;
            _reclaimWait = 120;
            return;
        }

        // The chain-or-defence choice is offered only when both kinds still have abilities left.
        // Its cursor is 0 for chain and 1 for defence, which matches the kind numbers.
        if (chainMissing && defenceMissing)
        {
            _reclaimStage = 1;
            _cursor = 0;
            return;
        }

        ChooseReclaimKind(chainMissing ? 0 : 1);
    }

    private void ChooseReclaimKind(int kind)
    {
        _reclaimKind = kind;
        _reclaimable.Clear();
        _reclaimable.AddRange(Remaining(kind));
        _reclaimStage = 2;
        _cursor = 0;
    }

    /// <summary>The four Reclaim screens: the art, chain or defence, the
    /// ability list, the closing line.</summary>
    private void StepReclaim(System.Func<string, bool> pressed, int step)
    {
        bool advance = pressed("ps_circle") || pressed("ps_cross") || pressed("ps_triangle") || pressed("ps_square");
        switch (_reclaimStage)
        {
            case 0: // the art's line: 120 frames or a button
                if (advance || --_reclaimWait <= 0)
                {
                    _view.SystemBox.Text = "";
                    BeginAbilityReclaim();
                }
                break;
            case 1:
                if (step != 0)
                {
                    // With only two rows, any step flips the cursor between 0 and 1.
                    _cursor = 1 - _cursor;
                    _view.MenuSound(4);
                }
                if (pressed("ps_circle"))
                {
                    _view.MenuSound(5);
                    ChooseReclaimKind(_cursor);
                }
                break;
            case 2:
                if (step != 0 && _reclaimable.Count > 1)
                {
                    // The added Count keeps the modulo non-negative when step is -1; for example,
                    // cursor 0 in 3 rows gives (0-1+3)%3 = 2.
                    _cursor = (_cursor + step + _reclaimable.Count) % _reclaimable.Count;
                    _view.MenuSound(4);
                }
                if (pressed("ps_circle"))
                {
                    _view.MenuSound(5);
                    int id = _reclaimable[_cursor];
                    _view.ReclaimAbility(id);
                    string name = AbilityName(id);
                    _view.Message(SystemBox.Fill(ReclaimLines[13].AsGodotDictionary(), new[] { "", name }), 3, 4);
                    _reclaimStage = 3;
                    _reclaimWait = 120;
                }
                else if (pressed("ps_cross") || pressed("ps_triangle"))
                {
                    // Backing out returns to the chain-or-defence choice only if the other kind
                    // still has abilities left; otherwise the press does nothing and plays no
                    // sound.
                    if (Remaining(1 - _reclaimKind).Count > 0)
                    {
                        _view.MenuSound(6);
                        _reclaimStage = 1;
                        // The cursor goes back to the kind just left, so confirming again returns
                        // to the same list.
                        _cursor = _reclaimKind;
                    }
                }
                break;
            case 3: // the closing line: 120 frames or a button
                if (advance || --_reclaimWait <= 0)
                {
                    _view.SystemBox.Text = "";
                    Show(false);
                }
                break;
        }
    }

    private List<int> KindAbilities(int kind) => _view.Abilities.FindAll(
        (id) => kind == 0 ? (id >= ManualLines && id < 40) : (id >= 40 && id <= 53));

    private string AbilityName(int id) => _view.Content.Data("abilities")
        .GetValueOrDefault(id.ToString(), new Godot.Collections.Dictionary()).AsGodotDictionary().GetValueOrDefault("name", "").AsString();

    /// <summary>A MAGIC class's known spells.</summary>
    private List<int> ClassSpells(int magicClass)
    {
        List<int> known = new List<int>();
        // A class's spells keep the order set in magic_menu, and only the spells already learnt
        // are listed.
        foreach (Godot.Variant spell in _view.Content.Data("magic_menu")["classes"].AsGodotArray()[magicClass].AsGodotArray())
            if (_view.Spells.Contains(spell.AsInt32()))
                known.Add(spell.AsInt32());
        return known;
    }

    /// <summary>MAGIC's own screen: the magic class, then its spell list.
    /// Returns false once a teleport or a cast closes the menu.</summary>
    private bool StepMagic(System.Func<string, bool> pressed, int step)
    {
        if (_magicClass < 0)
        {
            // Flag 181 adds the teleport class.
            int count = _view.Flags[181] != 0 ? 5 : 4;
            if (step != 0)
            {
                _cursor = (_cursor + step + count) % count;
                _view.MenuSound(4);
            }
            if (pressed("ps_circle"))
            {
                if (_cursor == 4)
                {
                    if (!_view.TeleportAvailable)
                    {
                        _view.MenuSound(7);
                    }
                    else
                    {
                        _view.MenuSound(5);
                        _magicClass = 4;
                        // The list opens on the current save point's entry, shifted by one because
                        // SavePoint is compared minus 1. When that entry isn't in the list,
                        // IndexOf gives -1 and the cursor is clamped to 0.
                        _cursor = Math.Max(0, _view.TeleportChoices.IndexOf(_view.SavePoint - 1));
                    }
                }
                else if (ClassSpells(_cursor).Count == 0)
                {
                    _view.MenuSound(7);
                }
                else
                {
                    _view.MenuSound(5);
                    _magicClass = _cursor;
                    _cursor = 0;
                }
            }
            else if (pressed("ps_triangle") || pressed("ps_cross"))
            {
                _view.MenuSound(6);
                // Page -1 leaves the command page, and CoverHud re-covers the HUD without the
                // hearts.
                _page = -1;
                _view.Battle?.CoverHud(true, window: false);
            }
            RefreshPage();
            return true;
        }
        if (_magicClass == 4)
        {
            // Teleport: a save point to transport to.
            var choices = _view.TeleportChoices;
            if (step != 0 && choices.Count > 1)
            {
                _cursor = (_cursor + step + choices.Count) % choices.Count;
                _view.MenuSound(4);
            }
            if (pressed("ps_circle") && choices.Count > 0)
            {
                if (!_view.Teleport(choices[_cursor]))
                {
                    _view.MenuSound(7);
                }
                else
                {
                    _view.MenuSound(5);
                    Show(false);
                    return false;
                }
            }
            else if (pressed("ps_triangle") || pressed("ps_cross"))
            {
                _view.MenuSound(6);
                _magicClass = -1;
                // Backing out of teleport puts the cursor back on the teleport row.
                _cursor = 4;
            }
            RefreshPage();
            return true;
        }
        List<int> spells = ClassSpells(_magicClass);
        if (step != 0 && spells.Count > 1)
        {
            _cursor = (_cursor + step + spells.Count) % spells.Count;
            _view.MenuSound(4);
        }
        if (pressed("ps_circle") && spells.Count > 0)
        {
            if (!SpellCastable(spells[_cursor]))
            {
                _view.MenuSound(7); // not enough MP, or cast-locked
            }
            else
            {
                _view.MenuSound(5);
                _note = _view.Cast(spells[_cursor]);
                // An empty note means the cast ended the menu. Any text keeps the menu open so the
                // note can be shown.
                if (_note.Length == 0)
                {
                    Show(false);
                    return false;
                }
            }
        }
        else if (pressed("ps_triangle") || pressed("ps_cross"))
        {
            _view.MenuSound(6);
            _cursor = _magicClass;
            _magicClass = -1;
        }
        RefreshPage();
        return true;
    }

    private int SpellCost(int spell)
    {
        return _view.Content.Data("spells")["actions"].AsGodotDictionary().GetValueOrDefault(spell.ToString(), new Godot.Collections.Dictionary()).AsGodotDictionary().GetValueOrDefault("cost", 0).AsInt32();
    }

    private bool SpellCastable(int spell)
    {
        Combatant me = _view.Battle?.Ashley;
        // The Chest constant (11) is passed to Has here, so this is a Has(11) check on the caster.
        // Without a battle or a caster, no spell is castable.
        return me != null && me.Mp >= SpellCost(spell) && !me.Has(Chest);
    }

    /// <summary>A class's known arts: four per class, from 184.</summary>
    private List<int> CategoryArts(int category)
    {
        List<int> arts = new List<int>();
        for (int i = 0; i < 4; i++)
        {
            // Class c holds arts 184+(c-1)*4 .. +3; for example, class 3 holds 192..195. Only the
            // arts already learnt are listed, so the indices may have gaps.
            if (_view.Arts.Contains(184 + (category - 1) * 4 + i))
                arts.Add(184 + (category - 1) * 4 + i);
        }
        return arts;
    }

    /// <summary>ARTS screen: the class list, then the open class's arts with a
    /// bottom cancel row. Returns false once an art closes the menu.</summary>
    private bool StepArts(System.Func<string, bool> pressed, int step)
    {
        if (_artsCategories)
        {
            // The class list always has 10 rows, so categories run from 1 to 10.
            int rows = 10;
            if (step != 0)
            {
                _cursor = (_cursor + step + rows) % rows;
                _view.MenuSound(4);
            }
            if (pressed("ps_circle"))
            {
                _view.MenuSound(5);
                _artsCategory = _cursor + 1;
                _artsCategories = false;
                // The cursor opens on a class's bottom cancel.
                _cursor = CategoryArts(_artsCategory).Count;
            }
            else if (pressed("ps_triangle") || pressed("ps_cross"))
            {
                _view.MenuSound(6);
                _artsCategories = false;
                // Backing out of the class list returns to the class that was open before, with
                // its cancel row focused.
                _cursor = CategoryArts(_artsCategory).Count;
            }
            RefreshPage();
            return true;
        }
        List<int> arts = CategoryArts(_artsCategory);
        // One more row than arts: the class's own bottom cancel.
        int count = arts.Count + 1;
        if (step != 0)
        {
            _cursor = (_cursor + step + count) % count;
            _view.MenuSound(4);
        }
        if (pressed("ps_circle"))
        {
            if (_cursor == arts.Count)
            {
                _view.MenuSound(5);
                _artsCategories = true;
                _cursor = 0;
            }
            else if (!ArtUsable(arts[_cursor]))
            {
                _view.MenuSound(7);
            }
            else
            {
                _view.MenuSound(5);
                _note = _view.UseArt(arts[_cursor]);
                if (_note.Length == 0)
                {
                    Show(false);
                    return false;
                }
            }
        }
        else if (pressed("ps_triangle") || pressed("ps_cross"))
        {
            _view.MenuSound(6);
            _page = -1;
            _view.Battle?.CoverHud(true, window: false);
        }
        RefreshPage();
        return true;
    }

    /// <summary>An art refuses unless the weapon is drawn, of the art's class,
    /// and HP is above its cost.</summary>
    private bool ArtUsable(int art)
    {
        Combatant me = _view.Battle?.Ashley;
        // An art's class is (art-184)/4+1, and it must match the weapon's category.
        if (me == null || !_view.Battle.Drawn || (art - 184) / 4 + 1 != me.Category)
            return false;
        int cost = _view.Content.Data("spells")["actions"].AsGodotDictionary()
            .GetValueOrDefault(art.ToString(), new Godot.Collections.Dictionary()).AsGodotDictionary().GetValueOrDefault("cost", 0).AsInt32();
        // HP equal to the cost is refused, so 10 HP can't pay a cost of 10.
        return me.Hp > cost; // needs more HP than the cost
    }

    // ----- CONTAINER -----
    // Stores, retrieves and discards items between the bag and the container.

    public void OpenContainer()
    {
        Show(true);
        _page = Container;
        // Stage -1 is the fade-in; stage -2 is the card access shown by ContainerAccessing.
        _boxStage = -1; // fade in
        _boxCategory = 0;
        // Picks still pending from an earlier opening are cleared so they don't carry over.
        _pending.Clear();
        _cursor = 0;
        RefreshPage();
    }

    private void ShowSlots(Godot.Collections.Array strings, string header, bool strip)
    {
        // Entry 12+i is "line/item".
        string[] items = new string[8];
        for (int i = 0; i < 8; i++)
        {
            string entry = SystemBox.Entry(strings, 12 + i);
            int slash = entry.IndexOf('/');
            // Only the text after the first slash is kept; an entry with no slash is used whole.
            items[i] = slash >= 0 ? entry.Substring(slash + 1) : entry;
        }
        var rows = new List<ItemMenu.Row>();
        for (int i = 0; i < 8; i++)
            rows.Add(SlotRow(i));
        _items.SetSlots(header, items, rows, _slot, strip);
    }

    private string CheckString(int index) => SystemBox.Entry(_view.Content.Has("memory_card")
        ? _view.Content.Data("memory_card").GetValueOrDefault("container_check", new Godot.Collections.Array()).AsGodotArray() : new Godot.Collections.Array(), index);

    // CONTAINER's action rows: store or retrieve, then 671 and 675, each with
    // its help line.
    private List<ItemMenu.Row> BoxActions()
    {
        var rows = new List<ItemMenu.Row>
        {
            new(BoxString(_storing ? 33 : 31), -1, -1, BoxString(_storing ? 34 : 32)),
            new(ItemHelp(671), -1, -1, ItemHelp(672)),
            new(ItemHelp(675), -1, -1, ItemHelp(676)),
        };
        // A refusal replaces the focused row's help with its caution.
        if (_boxRefusal.Length > 0 && _boxAction >= 0 && _boxAction < rows.Count)
        {
            // The with-copy changes only the focused row, and the other rows keep their plain
            // help.
            rows[_boxAction] = rows[_boxAction] with { Help = _boxRefusal, Caution = true };
        }
        return rows;
    }

    private string BoxDiscard(Godot.Variant thing)
    {
        if (thing.VariantType == Variant.Type.Int)
        {
            // A stacked item: one fewer, gone at zero.
            Dictionary<int, int> from = _storing ? _view.Items : _view.StoredItems;
            int id = thing.AsInt32();
            // The count is lowered before the test, so a count of 1 removes the key rather than
            // leaving a zero entry.
            if (--from[id] <= 0)
                from.Remove(id);
            return "";
        }
        Dictionary pick = thing.AsGodotDictionary();
        // Worn items and items that belong to a set can be discarded only from the container side.
        // From the bag, a refusal returns the caution text and nothing is removed.
        if (_storing && _view.IsWorn(pick))
            return ItemHelp(664); // not while it is being worn
        if (_storing && _view.InSet(pick))
            return ItemHelp(665); // not one that is part of a set
        if (_storing)
            _view.Equipment.Remove(pick);
        else
            _view.Stored.Remove(pick);
        return "";
    }

    public bool ContainerAccessing => Visible && _page == Container && _boxStage == -2;
    public string ContainerCaution => !Visible || _page != Container ? "" :
        _boxStage == -2 ? CardString(ManualLines) : _boxStage == 3 ? CheckString(4) : "";

    private string CardString(int index) => SystemBox.Entry(_view.Content.Has("memory_card")
        ? _view.Content.Data("memory_card")["strings"].AsGodotArray() : new Godot.Collections.Array(), index);

    private Godot.Collections.Dictionary BoxData => _view.Content.Has("container_menu")
        ? _view.Content.Data("container_menu") : new Godot.Collections.Dictionary();
    private string BoxString(int index) => SystemBox.Entry(
        BoxData.GetValueOrDefault("strings", new Godot.Collections.Array()).AsGodotArray(), index);
    /// <summary>The container category: a stacked item is 6, equipment its bag category.</summary>
    private static int BoxCategory(Godot.Variant thing) => thing.VariantType == Variant.Type.Int
        ? 6 : FieldView.BagCategory(thing.AsGodotDictionary()["kind"].AsString());

    private List<int> BoxCandidates(int category)
    {
        List<int> candidates = new();
        for (int i = 0; i < _boxEntries.Count; i++)
            if (BoxCategory(_boxEntries[i]) == category && !_pending.Contains(i))
                candidates.Add(i);
        return candidates;
    }

    /// <summary>The bag's counts per category, or the container's: its equipment
    /// by category and each held stack under 6.</summary>
    private int[] BoxCounts(bool bag)
    {
        // There are 7 categories, 0..6, and category 6 is the stacked items.
        int[] counts = new int[7];
        if (bag)
        {
            counts = _view.BagCounts();
            return counts;
        }
        foreach (Godot.Variant thing in _view.Stored)
            counts[FieldView.BagCategory(thing.AsGodotDictionary()["kind"].AsString())]++;
        foreach (var held in _view.StoredItems)
            if (held.Value > 0)
                counts[6]++;
        return counts;
    }

}
