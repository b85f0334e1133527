using System;
using Godot;
using CalnoDex;
using CalnoDex.Flow;
using Solderen.Games.Vagrant.Runtime;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;
using Platform = Solderen.Games.Vagrant.Field.MovingPlatform;
using IRoomConditionContext = Solderen.Games.Vagrant.Field.IRoomConditionContext;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>
/// Renders one loaded field: the player, the carried items and equipment, chests, traps,
/// doors and the event conditions.
/// </summary>
public partial class FieldView : Node3D, IScenePresentation, IFlowPresentation<EventCommand>, IRoomConditionContext
{
    /// <summary>The bag category (GadgetBag.Categories index) an equipment kind files under.</summary>
    public static int BagCategory(string kind) => kind switch
    {
        "weapon" or "weapons" => 0, "blades" or "blade" => 1, "grips" or "grip" => 2,
        "shield" => 3, "armour" => 4, "gem" => 5, _ => 6,
    };

    /// <summary>Per-category holdings: equipment pieces plus held items.</summary>
    public int[] BagCounts()
    {
        int[] counts = new int[7];
        foreach (Godot.Variant entry in Equipment)
        {
            string kind = entry.AsGodotDictionary()["kind"].AsString();
            // Plural kinds are folded to their singular so both spellings land in the same
            // category.
            counts[BagCategory(kind switch { "weapons" => "weapon", "blades" => "blade", "grips" => "grip", _ => kind })]++;
        }
        foreach ((int _, int count) in Items)
            if (count > 0) counts[6]++;
        return counts;
    }

    /// <summary>One carried entry as the menu's backpack row: its name, count, category,
    /// shelf, help text and material.</summary>
    public GadgetBag.Entry BagEntry(Godot.Collections.Dictionary entry)
    {
        string kind = entry["kind"].AsString();
        Godot.Collections.Array help = _content.Has("item_help")
            ? _content.Data("item_help")["list"].AsGodotArray()
            : new Godot.Collections.Array();
        string Help(int index) => index < 0 || index >= help.Count
            ? "" : SystemBox.Fill(help[index].AsGodotDictionary(), null, null);
        if (kind == "item")
        {
            int itemId = entry["id"].AsInt32();
            return new GadgetBag.Entry(ItemName(itemId), entry["count"].AsInt32(), 6, -1, Help(itemId - 140), 0);
        }
        Godot.Collections.Dictionary record = entry["record"].AsGodotDictionary();
        string name = record.ContainsKey("name")
            ? (string)record["name"]
            : ItemName((int)record.GetValueOrDefault("id", record.GetValueOrDefault("blade", new Godot.Collections.Dictionary())
                .AsGodotDictionary().GetValueOrDefault("id", 0)));
        Godot.Collections.Dictionary details = record.GetValueOrDefault("blade",
            new Godot.Collections.Dictionary()).AsGodotDictionary();
        int category = (int)record.GetValueOrDefault("category", details.GetValueOrDefault("category", 0));
        int shelf = kind switch
        {
            "weapon" => category is >= 1 and <= 12 ? 3 + category : -1,
            "blade" => category is >= 1 and <= 12 ? 3 + category : -1,
            "grip" => 3, "gem" => 2, "shield" => 20,
            "armour" => category is >= 1 and <= 5 ? 19 + category : 26,
            _ => -1,
        };
        bool armourish = kind is "armour" or "shield";
        string summary = Help(armourish ? 392 : 383);
        if (kind is "weapon" or "blade" or "shield" or "armour")
        {
            // The rating follows the second-highest of the class and affinity totals across
            // the main part and its gems; the highest sets the grade.
            int[] totals = new int[13]; // 6 classes then 7 aspects
            void Add(Godot.Collections.Dictionary part)
            {
                Godot.Collections.Array classes = part.GetValueOrDefault("classes",
                    new Godot.Collections.Array()).AsGodotArray();
                Godot.Collections.Array aspects = part.GetValueOrDefault("affinities",
                    new Godot.Collections.Array()).AsGodotArray();
                for (int i = 0; i < 6 && i < classes.Count; i++)
                    totals[i] += (int)classes[i];
                for (int i = 0; i < 7 && i < aspects.Count; i++)
                    totals[6 + i] += (int)aspects[i];
            }
            Add(kind == "weapon" ? record.GetValueOrDefault("blade", new Godot.Collections.Dictionary())
                .AsGodotDictionary() : record);
            foreach (Godot.Variant gem in record.GetValueOrDefault("gems", new Godot.Collections.Array()).AsGodotArray())
                Add(gem.AsGodotDictionary());
            // Starting at int.MinValue makes the first total always the initial maximum, even when
            // every total is zero or negative.
            int b1 = int.MinValue, b2 = int.MinValue, best = 0;
            for (int i = 0; i < 13; i++)
            {
                // A new maximum pushes the old one down to second place; ties with the maximum
                // fall to the else branch, so two equal top totals leave b2 equal to b1 and best
                // at the first of them.
                if (totals[i] > b1) { b2 = b1; b1 = totals[i]; best = i; }
                else if (totals[i] > b2) b2 = totals[i];
            }
            // The rating is the second-highest total in tens, capped to 0..10; e.g. a
            // second-highest total of 47 gives 4, and a negative one gives 0.
            int rating = Math.Clamp(b2 / 10, 0, 10);
            // Grade 0 below 50, 1 from 50 to 94, 2 from 95 up; only grades 1 and 2 pick a class or
            // aspect suffix.
            int grade = b1 < 50 ? 0 : b1 < 95 ? 1 : 2;
            string suffix = grade > 0
                ? Help((armourish ? 583 : 557) + grade + 2 * best)
                : armourish ? Help(392)
                    : Help(category is >= 1 and <= 9 ? 382 + category : 383);
            summary = Help(372 + rating) + suffix;
        }
        string embellished = "\n" + name;
        Godot.Collections.Dictionary grip = kind == "weapon" ? record.GetValueOrDefault("blade",
            new Godot.Collections.Dictionary()).AsGodotDictionary()
            : kind == "blade" ? record : null;
        // The embellished panel is only built when the help list reaches entry 652; otherwise the
        // plain newline-and-name stays.
        if (grip is { Count: > 0 } && help.Count > 652)
        {
            // The material, category, damage type and attack lines fill the panel's last slots.
            string materials = Help(441);
            // Materials come from the text after the first colon of one help line, split on '/';
            // material 1 takes the first piece, and out-of-range values leave the line empty.
            string[] grips = materials[(materials.IndexOf(':') + 1)..]
                .Replace("\n", "").Trim().Split('/');
            int material = (int)grip.GetValueOrDefault("material", 0);
            int type = (int)grip.GetValueOrDefault("damage_type", 0);
            bool axeish = category is 3 or >= 5 and <= 9;
            string[] lines = new string[10];
            lines[9] = material >= 1 && material <= grips.Length ? grips[material - 1].Trim() : "";
            lines[8] = category is >= 1 and <= 10 ? Help(398 + category) : "";
            lines[7] = type >= 1 && type <= 3 ? Help(408 + type) : "";
            lines[6] = Help(axeish ? 413 : 412);
            embellished = SystemBox.Fill(help[652].AsGodotDictionary(), lines, null);
        }
        string full = help.Count > 651
            ? SystemBox.Fill(help[651].AsGodotDictionary(), new[] { summary, embellished }, null)
            : summary + embellished;
        int id = (int)record.GetValueOrDefault("id", 0);
        // Grips, gems and the armour ids 223..253 replace the whole composed text with their own
        // help entries.
        if (kind == "grip")
            full = Help(id - 6) + (category is >= 1 and <= 4
                ? "\n" + Help(640 + category) : "");
        else if (kind == "gem")
            full = Help(id - 140);
        else if (kind == "armour" && id is >= 223 and <= 253)
            full = Help(id + 387);
        int material2 = kind switch
        {
            "weapon" or "blade" => grip is null ? 0 : (int)grip.GetValueOrDefault("material", 0),
            "shield" => (int)record.GetValueOrDefault("material", 0),
            "armour" => id is >= 223 and <= 253 ? 0 : (int)record.GetValueOrDefault("material", 0),
            _ => 0,
        };
        return new GadgetBag.Entry(name, 0, BagCategory(kind), shelf, full, material2);
    }

    /// <summary>Takes one entry out of a chest into the carried items or equipment; false
    /// when there is no such entry or its category is full. An emptied chest sets its flag.</summary>
    public bool TakeFromChest(Godot.Collections.Dictionary chest, int index)
    {
        Godot.Collections.Array contents = ChestContents(chest);
        if (index < 0 || index >= contents.Count) return false;
        Godot.Collections.Dictionary entry = contents[index].AsGodotDictionary();
        string kind = entry["kind"].AsString();
        int category = BagCategory(kind);
        // An item already held only adds to its stack, so it is let in even when its category is
        // at its limit.
        bool stacks = kind == "item" && Items.GetValueOrDefault((int)entry["id"], 0) > 0;
        if (!stacks && BagCounts()[category] >= GadgetBag.Limits[category])
            return false; // the carry menu is full for that category; the item stays
        if (kind == "item")
        {
            int id = (int)entry["id"];
            Items[id] = Items.GetValueOrDefault(id, 0) + (int)entry["count"];
            // Item ids from 458 up also set a flag offset from the id, e.g. id 460 sets flag 898.
            if (id >= 458) SetFlag(438 + id, 1);
        }
        else Equipment.Add(new Godot.Collections.Dictionary { { "kind", kind }, { "record", entry["record"] } });
        contents.RemoveAt(index);
        // Chests with a negative index have no flag and stay unmarked when emptied.
        if (contents.Count == 0 && (int)chest["index"] >= 0)
            SetFlag(0x3C0 + (int)chest["index"], 1);
        return true;
    }

    /// <summary>A party member stepping onto a tile. A save point records where the next
    /// reload begins; any other trap, while Ashley is present and the traps are not
    /// cleared, is revealed, announced and applied through the battle.</summary>
    public void StepOnTrap((int X, int Z) tile)
    {
        foreach (Godot.Variant raw in Document.GetValueOrDefault("traps", new Godot.Collections.Array()).AsGodotArray())
        {
            Godot.Collections.Dictionary trap = raw.AsGodotDictionary();
            Godot.Collections.Array at = trap["tile"].AsGodotArray();
            if ((int)at[0] != tile.X || (int)at[1] != tile.Z) continue;
            int type = (int)trap["type"];
            // A save point ends the scan before the Ashley and cleared checks, so it records even
            // when traps cannot fire.
            if (type == 0x10) { SavePoint = (int)trap["location"]; return; }
            if (Battle?.Ashley is null || TrapsCleared) return;
            RevealTrap(tile.X, tile.Z);
            Godot.Collections.Dictionary action = (_content.Has("trap_actions")
                    ? _content.Data("trap_actions") : new Godot.Collections.Dictionary())
                .GetValueOrDefault(type.ToString(), new Godot.Collections.Dictionary()).AsGodotDictionary();
            // A trap type with no configured action is still revealed but neither announced nor
            // applied.
            if (action is null || action.Count == 0) return;
            Announce(22 + (int)action["kind"], action["name"].AsString());
            Battle.Trap(type + 6, (int)action.GetValueOrDefault("visual", 0),
                (int)Document.GetValueOrDefault("trap_level", 0));
            return;
        }
    }

    /// <summary>Fall into a bottomless pit: Ashley takes up to 20 damage and, unless that
    /// kills him, returns to the arrival tile and facing, on its platform or at the floor
    /// height.</summary>
    private void FallInPit()
    {
        Combatant ashley = Battle?.Ashley;
        if (ashley is null || Player is null) return;
        // Damage is capped at the current hit points, so at most 20 and never more than Ashley
        // has.
        Battle.Strike(ashley, Math.Min(20, ashley.Hp), true, true);
        if (ashley.Dead) return;

        // Tiles are 128 units wide; adding 64 puts the player on the tile centre, e.g. tile 3
        // becomes 448.
        Player.Position = new Vector3(_arrival.X * 128 + 64, 0,
            _arrival.Z * 128 + 64);
        // Levels 2 and up name platforms by index level - 2; a level with no platform falls back
        // to the floor height.
        if (_arrival.Level >= 2 && _arrival.Level - 2 < _platforms.Count)
        {
            Platform platform = _platforms[_arrival.Level - 2];
            Player.Position = platform.Position.ToGodot() + new Vector3(0,
                platform.Top + PlatformDip[platform.Dip], 0);
        }
        else
        {
            Player.Position = Player.Position with { Y = FloorHeight(Player.Position) };
        }
        Player.Facing = _arrival.Facing;
    }

    /// <summary>The attribute word of a walkmap tile, or of a platform's tile for levels
    /// 2 and up; 0 outside the grid.</summary>
    public long TileAttributes(int x, int z, int level = 0)
    {
        if (level >= 2)
            return level - 2 < _platforms.Count ? _platforms[level - 2].Attributes : 0;
        return _collision.TileAttributes(x, z);
    }

    /// <summary>Takes the first door on the tile (or on the platform level) whose flag is
    /// high enough: control stops and the configured transition fade begins.</summary>
    private void EnterDoor((int X, int Z) tile, int level = 0)
    {
        foreach (Godot.Variant raw in Document.GetValueOrDefault("doors", new Godot.Collections.Array()).AsGodotArray())
        {
            Godot.Collections.Dictionary door = raw.AsGodotDictionary();
            // On a platform only doors of that exact level match; on the ground, platform doors
            // are skipped.
            if ((int)door.GetValueOrDefault("level", 0) is int targetLevel
                && (level >= 2 ? targetLevel != level : targetLevel >= 2)) continue;
            Godot.Collections.Array t = door["tile"].AsGodotArray();
            // Platform doors ignore the tile, since the level alone identifies them.
            if (level < 2 && ((int)t[0] != tile.X || (int)t[1] != tile.Z)) continue;
            if (Flags[(int)door["flag"]] < (int)door["flag_value"]) continue;
            _door = door;
            Controlled = false;
            (int style, int speed) = _transitionFade;
            // The chosen fade is used once; later doors revert to style 0 at speed 8 unless it is
            // set again.
            _transitionFade = (0, 8);
            // Style 3 derives its duration from event ticks, and speed is kept at least 1 so the
            // fade always progresses.
            FadeScreen(true, style == 3 ? 255 * EventTicks(1) : Math.Max(1, speed), style == 1);
            return;
        }
    }

    /// <summary>Advances an entered door's transition: a walk-in keeps stepping the player
    /// forward while the screen fades; once the fade is complete the destination room
    /// loads, arriving at the door's destination tile, facing and level.</summary>
    private void StepDoor()
    {
        Godot.Collections.Dictionary door = _door;
        if ((bool)door["walk_in"] && _control is not null && Player is not null)
            _control.Step(Player.Facing, true);

        // The room must not change until the fade is full, or the switch would show on screen.
        if (Field.ScreenFadeLevel < 1f) return; // the entering style fades before the move
        _door = null;
        int destinationZone = (int)door["zone"];
        int destinationMap = (int)door["map"];
        Godot.Collections.Array rawDestination = door["destination"].AsGodotArray();
        _arrival = ((int)rawDestination[0], (int)rawDestination[1], (float)door["facing"],
            (int)door.GetValueOrDefault("destination_level", 0));
        _arrivalHalf = (bool)door["half"];
        _walkIn = (bool)door["walk_in"];
        int marker = -1;
        // The marker is read from the room being left, before LoadRoom replaces Zone and Map.
        Godot.Collections.Dictionary room = AreaRoom(Zone, Map);
        if (room is not null)
        {
            int index = (int)door.GetValueOrDefault("marker", -1);
            if (index >= 0)
            {
                Godot.Collections.Array rawMarkers = room["markers"].AsGodotArray();
                if (index < rawMarkers.Count)
                    marker = (int)rawMarkers[index].AsGodotArray()[1];
            }
        }
        // Zone 0 in a door means the same zone as now.
        int arriveZone = destinationZone == 0 ? Zone : destinationZone;
        LoadRoom(arriveZone, destinationMap, false);
        EnteredMarker = marker;
        FadeScreen(false, 8, false);
    }

    /// <summary>Plays the first event whose condition types include <paramref name="type"/>
    /// and whose tests all pass, while the player has control, no chain is pending and the
    /// game is not over.</summary>
    private void CheckConditions(int type, (int X, int Z)? interaction = null,
        (string Actor, string Target)? participants = null)
    {
        // Events start only with player control, no pending chain and the game not over, so one
        // cannot start over another.
        if (!Controlled || _pendingChain.Length > 0 || Battle?.GameOver == true) return;
        // The conditions and their tests are the hosted field's: this view answers what they ask.
        if (_conditions.Evaluate(Zone, Map, type, this, interaction, participants) is { } script) Play(script);
    }

    int[] IRoomConditionContext.Flags => Flags;
    (int TileX, int TileZ) IRoomConditionContext.AshleyTile => Player is { } p
        ? ((int)Mathf.Floor(p.Position.X / 128f), (int)Mathf.Floor(p.Position.Z / 128f)) : (-1, -1);
    bool IRoomConditionContext.StandingStill => _control is not null && _control.Moving == false && Battle?.Busy != true;
    int IRoomConditionContext.HostileCount => Battle?.HostileCount() ?? 0;
    // A reference with bit 12 set names a party slot; any other is an actor id, falling back to
    // slot 1.
    string IRoomConditionContext.ResolveActor(int value) => (value & 0x1000) == 0
        ? FindById(value) ?? "slot:1" : "slot:" + (value & 31);
    bool IRoomConditionContext.IsActorVisible(string id) => Actors.ContainsKey(id) && Actors[id].Visible;
    // Only a present actor that is also a combatant has a percentage.
    int? IRoomConditionContext.HitPointPercent(string id) =>
        Actors.ContainsKey(id) && Battle is not null && Battle.Combatants.ContainsKey(id) ? Battle.HitPointPercent(id) : null;
    bool IRoomConditionContext.IsActorMarked(string id) =>
        Battle is not null && Battle.Combatants.TryGetValue(id, out Combatant unit) && unit.Marked;

    /// <summary>Places a box over its anchor actor: centred above the head, below the feet
    /// when it would leave the top, and clamped inside the 320x240 view.</summary>
    private void Anchor(Godot.Collections.Dictionary geometry)
    {
        EventActor actor = Actor(geometry, "anchor");
        if (actor is null) return;

        // The mouth point sits 210 units above the actor's position before conversion into the
        // view space.
        Vector3 mouth = EventActor.RetailSpace * (actor.Position + new Vector3(0, -210, 0));
        Vector3 feet = EventActor.RetailSpace * actor.Position;
        (Vector2 scale, Vector2 origin) = Pin(GetViewport().GetVisibleRect().Size, 1);
        Vector2 ProjectLobby(Vector3 point) => new(origin.X + point.X * scale.X,
            origin.Y - point.Y * scale.Y);
        int width = geometry["width"].AsInt32(), height = geometry["height"].AsInt32();
        float left = ProjectLobby(mouth).X - width / 2f;
        float top = ProjectLobby(mouth).Y - height - 8;
        // A box that would rise above the 4-pixel margin flips below the feet instead.
        if (top < 4) top = ProjectLobby(feet).Y + 8;
        // The box keeps a 4-pixel margin on each side of the 320-wide view; bottom clamps at 236
        // minus its height.
        geometry["x"] = (int)Math.Clamp(left, 4, 320 - width - 4);
        geometry["y"] = (int)Math.Clamp(top, 4, 236 - height);
    }
}
