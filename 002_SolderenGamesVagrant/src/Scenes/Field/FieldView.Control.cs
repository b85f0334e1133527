/*
 * Runs the field scene's per-frame player control and keeps equipment state in step with the
 * battle side. StepControl works as a priority chain: a pending door, a pending game-over load
 * menu, handing control to the player once events settle, and a menu open outside control each
 * take the frame first. Once the player has control, buffered presses in _presses are used in a
 * fixed order (drops, menu, shortcuts, look-around, interact, battle), then the player moves, the
 * camera steps, and tile attributes trigger traps, doors and pits. Equip, Unequip, Wear and
 * TakeOff update the field's records first and then mirror them onto the battle hero when one
 * exists, while AreaRoom, Workshop, Works and Parts answer queries from the loaded content data.
 */
using Godot;
using Solderen.Games.Vagrant.Runtime;
using System;
using System.Collections.Generic;
using CalnoDex;
using CalnoDex.World;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;

namespace Solderen.Games.Vagrant.Scenes.Field;

public partial class FieldView : Node3D, IScenePresentation
{
    /// <summary>
    /// Only the first matching branch of the leading if/else chain runs. Most exit paths clear
    /// _presses so that a press is used at most once and does not carry into a later frame.
    /// </summary>
    private void StepControl()
    {
        // A door in progress takes the whole frame, and buffered presses are kept.
        if (_door is not null)
        {
            StepDoor();
            return;
        }
        else if (!Controlled && Settled && _gameOverEvent)
        {
            // The flag is cleared first so that the load menu opens only once per game over.
            _gameOverEvent = false;
            FreezeActors(true);
            Field.ClearScreenPictures();
            _menu.OpenLoad();
            return;
        }
        else if (!Controlled && Settled && Player is not null && _pendingTransition is null)
        {
            // Setting Controlled before anything else makes this handoff run once. It needs
            // settled events, an existing player and no pending transition.
            Controlled = true;
            if (!_unmapped)
            {
                Visited.Add((Zone, Map));   // every room on the map records itself
            }

            // A missing "minimap" key yields an empty default Variant. The flag predicate treats
            // any nonzero flag value as set.
            _minimap.SetRooms(Document!.GetValueOrDefault("minimap", default(Variant)).AsGodotArray(), Visited,
                (flag) => FlagValue(flag) != 0, EnteredMarker);
            _presses.Clear();   // the field's input starts now
            Player.Visible = true;
            foreach (EventActor a in Actors.Values)
            {
                a.WeaponOut = null;
            }

            Battle?.EndSphere();
            // A new FieldPlayer is built at every handoff. It uses the hero's BattleSet only when
            // weapons are drawn and a hero exists, otherwise "base". Crowding is delegated to the
            // battle, or is false when there is no battle.
            _control = new FieldPlayer(Player, FloorAt, Stairs)
            {
                Set = Battle?.Drawn == true && Battle.Ashley is not null
                    ? Battle.Ashley.BattleSet : "base",
                Crowded = (mover, next) => Battle?.Crowded(mover, next) ?? false,
            };
            // The gameplay camera restarts at the player. When an event camera was active, its
            // look-at point is kept instead of the default.
            Gameplay.Place(Player.Position);
            if (_eventCamera)
            {
                Gameplay.LookAt = EventLookAt;
            }
        }
        else if (!Controlled && _menu.Open)
        {
            // A menu opened while the player has no control still receives presses here.
            _menu.Step((button) => _presses.Contains(button));
            _presses.Clear();
            return;
        }

        // During events that use the gameplay camera, it steps with no turn and no zoom. Both
        // camera parts are then snapped, scaled by EventActor.RetailSpace.
        if (_gameplayInEvent && !Controlled && Player is not null)
        {
            Gameplay.Step(Player.Position, 0, false);
            Field.SnapCamera(CameraPart.Target, Gameplay.LookAt * EventActor.RetailSpace);
            Field.SnapCamera(CameraPart.Eye, Gameplay.Eye * EventActor.RetailSpace);
        }

        // Without control, presses are discarded and only messages advance.
        if (!Controlled || Player is null || _control is null)
        {
            _presses.Clear();
            StepMessage();
            return;
        }

        StepMessage();
        // While _afterLid is set, it replaces all other input for the frame.
        if (_afterLid is not null)
        {
            StepAfterLid();
            _presses.Clear();
            return;
        }

        // CheckReclaim can open the menu, and the actors are then frozen in the same frame.
        OfferDrops();
        if (!_menu.Open)
        {
            CheckReclaim();
            if (_menu.Open)
            {
                FreezeActors(true);
            }
        }

        if (_menu.Open)
        {
            // Actors resume when Step returns false or when the step closes the menu.
            if (!_menu.Step((button) => _presses.Contains(button)) || !_menu.Open)
            {
                FreezeActors(false);
            }

            _presses.Clear();
            return;
        }

        if (StepShortcuts())
        {
            _presses.Clear();
            return;
        }
        // The pattern match fails when Battle is null, so the menu, look-around and interact all
        // need a battle controller to be present.
        if (_presses.Contains("ps_triangle")
            && Battle is { Busy: false } && !_control.Busy)
        {
            _presses.Clear();
            _control.Halt();
            FreezeActors(true);
            _menu.Show(true);
            return;
        }

        // Look-around yaw wraps modulo 4096 at 32 units per full stick deflection per frame. For
        // example, yaw 10 with the stick fully right gives PosMod(-22, 4096) = 4074. Pitch moves
        // 24 per frame and is clamped to ±768.
        if (_lookAround)
        {
            if (_presses.Contains("ps_start") || _presses.Contains("ps_cross")
                || _presses.Contains("ps_triangle"))
            {
                LookAround(Player, false);
            }
            else
            {
                Vector2 look = Input.GetVector("ps_left", "ps_right", "ps_up", "ps_down");
                _lookYaw = Mathf.PosMod(_lookYaw - look.X * 32f, 4096f);
                _lookPitch = Math.Clamp(_lookPitch - look.Y * 24f, -768f, 768f);
            }

            _presses.Clear();
            return;
        }

        if (_presses.Contains("ps_start") && Battle is { Drawn: false, Busy: false }
                                          && !_control.Busy && _carried is null)
        {
            _presses.Clear();
            _control.Halt();
            LookAround(Player, true);
            return;
        }

        if (_presses.Contains("ps_cross")
            && Battle is { Drawn: false, Busy: false } && !_control.Busy)
        {
            // Only cross is removed, so other presses still reach the battle step. If the
            // interaction took control away or queued a chain, the rest of the buffer is dropped.
            _presses.Remove("ps_cross");
            Interact(Player);
            if (!Controlled || _pendingChain.Length > 0)
            {
                _presses.Clear();
                return;
            }
        }

        if (Battle is { } combat)
        {
            // The battle sees a button as pressed only while the field player is not busy.
            combat.Step(_control, (button) => !_control.Busy && _presses.Contains(button));
            // _gameOverShown makes this run once. With the game-over event present, _gameOverEvent
            // makes the top branch open the load menu once the field is settled and not
            // controlled.
            if (combat.GameOver && !_gameOverShown)
            {
                _gameOverShown = true;
                if (_content.Has("event_evt0000"))
                {
                    _gameOverEvent = true;
                    StartEvent("event_evt0000");
                }
                else
                {
                    ShowNotice("Ashley has fallen.\n\nGame over.");
                }
            }
        }

        // Jump is read before the buffer is cleared below, and it is ignored while the battle is
        // busy.
        _jumpPressed = _presses.Contains("ps_square") && Battle is not { Busy: true };
        _presses.Clear();
        if (Battle?.Busy != true && Battle?.GameOver != true)
        {
            Vector2 pad = Input.GetVector("ps_left", "ps_right", "ps_up", "ps_down");
            Combatant? hero = Battle?.Ashley;
            // Status bit 16 or 32768 halves the pace and overrides Has(10). For example, Status 16
            // gives 0.5 even if Has(10) is true. Otherwise Has(10) gives 1.25, and no hero gives
            // 1.
            _control.Pace = hero is null ? 1f
                : (hero.Status & (16 | 32768)) != 0 ? 0.5f
                : hero.Has(10) ? 1.25f
                : 1f;
            // With Has(15), the stick is zeroed, but Step still runs so running and jumping are
            // still passed on.
            if (hero?.Has(15) == true)
            {
                pad = Vector2.Zero;
            }

            // A heading is given only when the stick exceeds TrapPanelPull. Carrying a crate
            // forces the second argument true and blocks jumping.
            _control.Step(
                pad.Length() > TrapPanelPull ? Gameplay.Heading(pad) : null,
                Input.IsActionPressed("ps_r2") || _carried is not null,
                _jumpPressed && _carried is null);
            if (_carried is not null)
            {
                // The carried crate is redrawn each frame at -460 on Y from the player.
                ShowCrate(_carried, Player.Position + new Vector3(0f, -460f, 0f));
            }
        }

        // L1 gives +1 and R1 gives -1, so holding both cancels to 0.
        int turn = (Input.IsActionPressed("ps_l1") ? 1 : 0)
                   - (Input.IsActionPressed("ps_r1") ? 1 : 0);
        Gameplay.Step(Player.Position, turn, _zoomPressed);
        // Zoom is a one-shot request that is consumed by this step.
        _zoomPressed = false;
        if (_oddFrame)
        {
            StepTimer();
        }

        CheckConditions(32);
        // Tiles are 128-unit cells. Floor keeps negative positions in the lower cell, so X = -1
        // gives tile -1 and X = 300 gives tile 2.
        var tile = (X: (int)Mathf.Floor(Player.Position.X / 128f),
            Z: (int)Mathf.Floor(Player.Position.Z / 128f));
        // The offset makes platform values of 2 or more select a platform layer, while lower
        // values fall back to 0. For example, PlatformUnder -1 gives 1, which is treated as 0, and
        // 0 gives 2, which is passed on.
        int platform = PlatformUnder(Player.Position) + 2;
        long attributes = TileAttributes(tile.X, tile.Z, platform >= 2 ? platform : 0);
        if ((attributes & 0x2000) != 0)
        {
            CheckConditions(2);
        }

        // Tile effects run when the player enters a new tile, and on every frame while standing on
        // a platform.
        if (tile != _tile || platform >= 2)
        {
            if (Controlled)
            {
                _tile = tile;
                SavePoint = 0;
                // Controlled is checked again because each handler can take control away before
                // the next one runs.
                if (Controlled && (attributes & 0x10000) != 0)
                {
                    StepOnTrap(tile);
                }

                if (Controlled && (attributes & 0x4000) != 0)
                {
                    EnterDoor(tile, platform >= 2 ? platform : 0);
                }
            }
        }

        // The pit only triggers above Y 16 when neither a platform top nor a crate top is under
        // the player.
        if (Controlled && (attributes & 0x20000) != 0 && Player.Position.Y > 16f)
        {
            if (PlatformTop(Player.Position) is null && CrateTop(Player.Position) is null)
            {
                FallInPit();
            }
        }
    }

    /// <summary>
    /// Only actors with an animation player are affected, and their speed is set to 0 or 1.
    /// </summary>
    private void FreezeActors(bool frozen)
    {
        foreach (EventActor actor in Actors.Values)
        {
            if (actor.Player is not null)
            {
                actor.Player.SpeedScale = frozen ? 0 : 1;
            }
        }
    }

    /// <summary>
    /// The field record is written before the hero check, so equipping still works when no battle
    /// hero exists. Gems are passed only when the weapon has an "entry". A two-handed weapon then
    /// removes slot -3, and the set is refreshed only while weapons are drawn.
    /// </summary>
    public void Equip(Godot.Collections.Dictionary weapon)
    {
        EquippedWeapon = weapon;
        Unarmed = false;
        Combatant? hero = Battle?.Ashley;
        if (hero is null)
        {
            return;
        }

        Battle!.EquipWeapon(hero, weapon["blade"].AsGodotDictionary(),
            weapon["grip"].AsGodotDictionary(),
            weapon.ContainsKey("entry") ? GemsOf(weapon) : null);
        if (TwoHanded)
        {
            TakeOff(-3);   // shields don't combine with two-handed weapons
        }

        if (_control is not null && Battle.Drawn)
        {
            _control.Set = hero.BattleSet;
        }

        hero.OwnWeapon = weapon["blade"].AsGodotDictionary()
            .GetValueOrDefault("asset", "").AsString();
        Arm(hero, hero.OwnWeapon, false);
    }

    /// True when Ashley's hand currently holds this record.
    public bool Holds(Godot.Collections.Dictionary weapon)
    {
        if (Unarmed)
        {
            return false;
        }

        // A held weapon is compared with a deep match on the blade dictionary. With none held, the
        // entry's record "equipped" flag decides, and missing keys default to false.
        return EquippedWeapon is { } held
            ? held["blade"].AsGodotDictionary().RecursiveEqual(weapon["blade"].AsGodotDictionary())
            : weapon.GetValueOrDefault("entry", new Godot.Collections.Dictionary())
                .AsGodotDictionary().GetValueOrDefault("record", new Godot.Collections.Dictionary())
                .AsGodotDictionary().GetValueOrDefault("equipped", false).AsBool();
    }

    /// Barehanded.
    public void Unequip()
    {
        // The battle receives a weapon dictionary with category 10, damage_type 1 and an empty
        // grip.
        EquippedWeapon = null;
        Unarmed = true;
        Combatant? hero = Battle?.Ashley;
        if (hero is null)
        {
            return;
        }

        Battle!.EquipWeapon(hero, new Godot.Collections.Dictionary
        {
            ["category"] = 10,
            ["damage_type"] = 1,
        }, new Godot.Collections.Dictionary(), null);
        if (_control is not null && Battle.Drawn)
        {
            _control.Set = hero.BattleSet;
        }

        hero.OwnWeapon = "";
        Arm(hero, "", false);
    }

    /// Wears a catalog pickup; returns the message.
    public string Wear(Godot.Collections.Dictionary record, int? arm = null)
    {
        int id = record["id"].AsInt32();
        // Item id ranges pick the slot. For 191–206, an explicit arm wins. Otherwise slot 0 is
        // used when it is empty or already holds this record, and slot 1 when not. For example, id
        // 200 with a different record in slot 0 goes to slot 1. Ids outside 127–253 give -2 and
        // are refused.
        int placed = id switch
        {
            >= 127 and <= 142 => -3,
            >= 143 and <= 158 => 2,
            >= 159 and <= 174 => 3,
            >= 175 and <= 190 => 4,
            >= 191 and <= 206 => arm ?? (!EquippedArmour.ContainsKey(0) || EquippedArmour[0].RecursiveEqual(record) ? 0 : 1),
            >= 207 and <= 253 => -1,
            _ => -2,
        };
        if (placed == -2)
        {
            return $"The {ItemName(id)} cannot be worn.";
        }

        if (placed == -3 && TwoHanded)
        {
            return "A shield cannot be used with a two-handed weapon.";
        }

        // Wearing an item replaces whatever the slot held.
        EquippedArmour[placed] = record;
        Combatant? hero = Battle?.Ashley;
        if (hero is not null)
        {
            FieldBattle.EquipArmour(hero, placed, record);
            if (placed == -3)
            {
                Arm(hero, record.GetValueOrDefault("asset", "").AsString(), true);
                Battle!.ShowWeapons();
            }
        }

        return $"Ashley put on the {ItemName(id)}.";
    }

    /// Removes one limb's armour; a removed shield leaves its arm.
    public void TakeOff(int limb)
    {
        // Remove runs first, so the field slot is emptied even when no hero exists. The battle is
        // updated only when something was removed.
        if (EquippedArmour.Remove(limb) && Battle?.Ashley is { } hero)
        {
            FieldBattle.EquipArmour(hero, limb, new Godot.Collections.Dictionary());
            if (limb == -3)
            {
                Arm(hero, "", true);
                Battle.ShowWeapons();
            }
        }
    }

    public Godot.Collections.Dictionary? AreaRoom(int zone, int map)
    {
        // For the current room, only the document's scene area is searched. For example, scene 5
        // searches area_05 alone. Other rooms, or a scene of 0 or below, scan area_01 through
        // area_31, and the first matching room is returned.
        int scene = zone == Zone && map == Map
            ? Document!.GetValueOrDefault("scene", -1).AsInt32() : -1;
        for (int id = scene > 0 ? scene : 1; id < (scene > 0 ? scene + 1 : 32); id++)
        {
            if (!_content.Has($"area_{id:d2}"))
            {
                continue;
            }

            foreach (Variant variant in _content.Data($"area_{id:d2}")["rooms"].AsGodotArray())
            {
                Godot.Collections.Dictionary room = variant.AsGodotDictionary();
                if (room["zone"].AsInt32() == zone && room["map"].AsInt32() == map)
                {
                    return room;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// This is 0 when the document has no "workshop" key.
    /// </summary>
    public int WorkshopKind => Document!.GetValueOrDefault("workshop", 0).AsInt32();

    public bool Works(Godot.Collections.Dictionary record)
    {
        // The result is true when the combining data or its masks are missing. Otherwise the kind
        // must index a mask from 1 to Count-1, and the item's material bit is tested. For example,
        // mask 6 with material 1 gives (6 >> 1) & 1 = 1, which is true.
        return !_content.Has("combining")
               || !_content.Data("combining").ContainsKey("workshop_materials")
               || (_content.Data("combining")["workshop_materials"].AsGodotArray()
                       is { } masks && WorkshopKind > 0 && WorkshopKind < masks.Count
                   && (masks[WorkshopKind].AsInt32()
                       >> record.GetValueOrDefault("material", 0).AsInt32() & 1) != 0);
    }

    public bool Workshop
    {
        get
        {
            // An explicit key decides on its own. Without it, the current room's markers are
            // searched for one whose third value has bit 8 set.
            if (Document!.ContainsKey("workshop"))
            {
                return WorkshopKind > 0;
            }

            int scene = Document.GetValueOrDefault("scene", -1).AsInt32();
            if (scene <= 0 || !_content.Has($"area_{scene:d2}"))
            {
                return false;
            }

            foreach (Variant variant in _content.Data($"area_{scene:d2}")["rooms"].AsGodotArray())
            {
                Godot.Collections.Dictionary room = variant.AsGodotDictionary();
                if (room["zone"].AsInt32() == Zone && room["map"].AsInt32() == Map)
                {
                    foreach (Variant m in room["markers"].AsGodotArray())
                    {
                        if ((m.AsGodotArray()[2].AsInt32() & 8) != 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Blade categories 1–3, 4–7, 8 and 9 map to grip families 1 to 4, and any other category maps
    /// to 0.
    /// </summary>
    private static int GripFamily(int category) => category switch
    {
        1 or 2 or 3 => 1,
        4 or 5 or 6 or 7 => 2,
        8 => 3,
        9 => 4,
        _ => 0,
    };

    /// <summary>
    /// With grips set, every grip is returned. With no blade, blades are returned. With a blade,
    /// only grips whose category equals the blade's grip family are returned. Set slots are skipped
    /// unless includeSet is true.
    /// </summary>
    public List<Godot.Collections.Dictionary> Parts(Godot.Collections.Dictionary? blade,
        bool includeSet = false, bool grips = false)
    {
        HashSet<(string, int)> setParts = SetParts();
        int family = blade is not null
            ? GripFamily(blade["record"].AsGodotDictionary()["category"].AsInt32())
            : 0;
        List<Godot.Collections.Dictionary> parts = new();
        foreach (Variant variant in Equipment)
        {
            Godot.Collections.Dictionary part = variant.AsGodotDictionary();
            string kind = part["kind"].AsString();
            Godot.Collections.Dictionary record = part["record"].AsGodotDictionary();
            if (!includeSet && (kind == "blades" || kind == "grips")
                && setParts.Contains((kind, record.GetValueOrDefault("slot", 0).AsInt32())))
            {
                continue;
            }

            bool wanted = grips
                ? kind == "grip" || kind == "grips"
                : blade is null
                    ? kind == "blade" || kind == "blades"
                    : (kind == "grip" || kind == "grips") && record["category"].AsInt32() == family;
            if (wanted)
            {
                parts.Add(part);
            }
        }

        // Assembled weapons are appended as blade entries. Each keeps the whole weapon under
        // "assembly".
        if (includeSet && blade is null)
        {
            foreach (Godot.Collections.Dictionary weapon in Weapons())
            {
                if (weapon["entry"].AsGodotDictionary()["kind"].AsString() == "weapon")
                {
                    parts.Add(new Godot.Collections.Dictionary
                    {
                        ["kind"] = "blade",
                        ["record"] = weapon["blade"],
                        ["assembly"] = weapon,
                    });
                }
            }
        }

        return parts;
    }
}
