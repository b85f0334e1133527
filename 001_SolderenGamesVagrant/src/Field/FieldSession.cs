/*
 * Holds one field room's transient input and play state, and supplies the per-frame control step
 * plus static helpers for locks, doors, spells, choices and room data. Each frame the host fills
 * Presses with button names. StepControl then walks a fixed ladder: doors, the game-over event,
 * menus, shortcuts, look-around, interaction, battle, locomotion and tile triggers, clearing
 * Presses on most exits so that a press is acted on once. The shortcut menu and the choice dialog
 * keep their own state in _shortcutFrames and _choice. Enemy memory keeps per-room enemy
 * dictionaries for up to four rooms. Most helpers read JSON from FieldContent and fall back to 0,
 * -1, an empty string or null when a field is missing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Battle;
using CalnoDex.Flow;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Field;

/// <summary>One room's transient play state and the per-frame controller handling for the field.</summary>
public sealed class FieldSession
{
    /// <summary>
    /// Dim level handed to dimField while the shortcut menu is open; 0 restores the field.
    /// </summary>
    public const float ShortcutDim = 0.5f;
    /// <summary>
    /// Button names pressed this frame, compared ordinally; StepControl and the menu steps read
    /// them and usually clear them before returning.
    /// </summary>
    public HashSet<string> Presses { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// One-shot zoom request, consumed and reset only on frames that reach the gameplay camera
    /// step.
    /// </summary>
    public bool ZoomPressed { get; set; }
    /// <summary>An enemy's state remembered for one of the last four rooms visited.</summary>
    public sealed record RememberedEnemy(
        int Hp,
        int Mp,
        int[] Limbs,
        System.Numerics.Vector3 Position,
        float Facing,
        bool Dead,
        int Standing);
    /// <summary>
    /// Ordered from least to most recently entered room; EnterRoomEnemyMemory moves a room to the
    /// end and trims the list to four entries.
    /// </summary>
    private readonly List<(int zone, int map, Dictionary<int, RememberedEnemy> enemies)> _enemyMemory = new();
    /// <summary>Frames since the shortcut menu opened, or -1 while closed.</summary>
    private int _shortcutFrames = -1;
    /// <summary>
    /// While set, StepControl steers LookYaw and LookPitch instead of moving the player.
    /// </summary>
    public bool LookAround { get; set; }
    /// <summary>
    /// Kept in [0, 4096) by the wrap in StepControl, with 4096 units to a full turn.
    /// </summary>
    public float LookYaw { get; set; }
    /// <summary>
    /// Clamped to -768..768 by StepControl.
    /// </summary>
    public float LookPitch { get; set; }
    /// <summary>
    /// Latch so the game-over branch in StepControl runs once per game over.
    /// </summary>
    public bool GameOverShown { get; set; }
    /// <summary>
    /// Set while a game-over event plays; StepControl consumes it by opening the game-over load
    /// once the host is settled without control.
    /// </summary>
    public bool GameOverEvent { get; set; }

    /// <summary>
    /// Look angles, the shortcut and choice state, the game-over flags and enemy memory survive
    /// this reset.
    /// </summary>
    public void ResetRoom()
    {
        LookAround = false;
        Presses.Clear();
    }

    /// <summary>Ashley's run pace: x0.5 while status bits 0x8010 are set, otherwise x1.25 with Halo, else 1.0.</summary>
    public static float PaceFor(BattleFighter? fighter)
    {
        if (fighter is null) return 1f;
        // Either bit 0x0010 or 0x8000 is enough, and it wins over Halo, so a slowed fighter with
        // Halo still gets 0.5.
        if ((fighter.Status & 0x8010u) != 0) return 0.5f;
        return fighter.Has(ArteClass.Halo) ? 1.25f : 1f;
    }

    /// <summary>Resolves a map door's or container's key lock. Type 0 is open and type 2 never opens. A held key
    /// sets the lock's flag (2 for keys from 0x1D2 on, which are also used up, otherwise 1); once the flag is set
    /// the lock opens silently.</summary>
    public static bool TryUnlock(int lockType, int key, bool door, FieldInventory inventory,
        Func<int, int> flagValue, Action<int, int> setFlag, Func<int, string> itemName,
        Func<int, string[], string> retailMessage, out string message)
    {
        // Computed before the lock type is checked: key 0x1D1 is kept, while 0x1D2 and above are
        // consumed.
        bool consumesKey = key >= 0x1D2;
        if (lockType == 0) { message = ""; return true; }
        if (lockType == 2) { message = retailMessage(door ? 5 : 1, Array.Empty<string>()); return false; }
        // Keys of 0 or below count as no key; a held key needs a positive count in the inventory.
        if (key > 0 && inventory.Items.GetValueOrDefault(key) > 0)
        {
            // The flag index is the key plus 0x1B6, e.g. key 0x1D2 sets flag 0x388 to 2.
            setFlag(0x1B6 + key, consumesKey ? 2 : 1);
            if (consumesKey)
            {
                inventory.Items[key]--;
                // An emptied slot is removed rather than kept with a count of zero.
                if (inventory.Items[key] == 0) inventory.Items.Remove(key);
            }
            // Success messages: 9 for a door opened with a consumed key, 7 for a door with a kept
            // key, 4 for a container.
            message = retailMessage(door ? (consumesKey ? 9 : 7) : 4, new[] { itemName(key) });
            return true;
        }
        // A lock opened earlier stays open with no message, even after its key is gone.
        if (key > 0 && flagValue(0x1B6 + key) != 0) { message = ""; return true; }
        // Failure messages: for a door, 8 (consumable key) or 6 (other key); for a container, 2;
        // with no key at all, 10 for a door and 3 for a container.
        message = key > 0 ? retailMessage(door ? (consumesKey ? 8 : 6) : 2, new[] { itemName(key) })
            : retailMessage(door ? 10 : 3, Array.Empty<string>());
        return false;
    }

    public static string RetailMessage(FieldContent content, int index, params string[] strings)
    {
        // A missing document, a non-array value or an out-of-range index all yield an empty
        // string.
        if (content.Data("battle_text")?["messages"] is not JsonArray messages ||
            index < 0 || index >= messages.Count) return "";
        return RetailText.Fill(messages[index] as JsonObject, strings);
    }

    /// <summary>Field notices are keyed from kind 23. Kind 30 shows in color 3 for 120 frames; every other
    /// notice shows in color 0 for 87 frames.</summary>
    public static (string Text, int Color, int Frames)? Announcement(FieldContent content, int kind, string name)
    {
        if (content.Data("battle_text")?["announcements"] is not JsonArray notices) return null;
        // Kind 23 maps to entry 0 and kind 30 to entry 7; kinds below 23 or past the end give
        // null.
        int index = kind - 23;
        if (index < 0 || index >= notices.Count) return null;
        string text = RetailText.Fill(notices[index] as JsonObject, new[] { name });
        return kind == 30 ? (text, 3, 120) : (text, 0, 87);
    }

    public bool ShortcutOpen => _shortcutFrames >= 0;

    public bool StepShortcuts(bool canOpen, Func<int, string> shortcutName, Func<int, bool> shortcutUsable,
        Action haltPlayer, Action<bool> freezeActors, Action<float> dimField,
        Action<string[]?, bool[], int> showShortcuts, Action<int> menuSound, Action<int> openShortcut)
    {
        // When the menu may not be open it closes if it was open: undim, hide, unfreeze. Both
        // cases return false, so the caller goes on with its frame.
        if (!canOpen)
        {
            if (_shortcutFrames < 0) return false;
            _shortcutFrames = -1;
            dimField(0f);
            showShortcuts(null, Array.Empty<bool>(), 0);
            freezeActors(false);
            return false;
        }
        // Halting and freezing happen only on the frame the menu opens.
        if (_shortcutFrames < 0)
        {
            haltPlayer();
            freezeActors(true);
        }
        // The counter is 0 on the opening frame; the menu gets half of it, e.g. frame 5 shows step
        // 2.
        ++_shortcutFrames;
        // Names and usability are fetched again every frame, so slot changes show at once.
        var names = new string[8];
        var usable = new bool[8];
        for (int slot = 0; slot < 8; ++slot)
        {
            names[slot] = shortcutName(slot);
            usable[slot] = shortcutUsable(slot);
        }
        dimField(ShortcutDim);
        showShortcuts(names, usable, _shortcutFrames / 2);
        for (int slot = 0; slot < 8; ++slot)
        {
            // Slot N answers to ShortcutButtons[N]; a slot with an empty name is skipped even when
            // its button is pressed.
            if (!Presses.Contains(ShortcutButtons[slot]) || names[slot].Length == 0) continue;
            // Pressing an unusable slot plays sound 7, leaves the menu open and stops the scan.
            // Only the first pressed slot is ever acted on.
            if (!usable[slot])
            {
                menuSound(7);
                break;
            }
            // A usable press closes the menu, plays sound 5 and only then opens the chosen
            // shortcut.
            _shortcutFrames = -1;
            dimField(0f);
            showShortcuts(null, Array.Empty<bool>(), 0);
            menuSound(5);
            openShortcut(slot);
            break;
        }
        // True on every frame the menu was shown, including the frame it closes, so StepControl
        // drops the rest of that frame's input.
        return true;
    }

    public void StepControl(IFieldHost host)
    {
        // A door transition takes the whole frame and leaves Presses untouched.
        if (host.DoorActive)
        {
            host.StepDoor();
            return;
        }
        if (!host.Controlled && host.Settled && GameOverEvent)
        {
            GameOverEvent = false;
            host.OpenGameOverLoad();
            return;
        }
        // Control returns once the host is settled with a player; presses from before that are
        // dropped.
        if (!host.Controlled && host.Settled && host.HasPlayer)
        {
            host.Controlled = true;
            Presses.Clear();
            host.EnterPlayerControl();
        }
        // Without control, an open menu still gets input and ends the frame.
        if (!host.Controlled && host.MenuOpen)
        {
            host.StepMenu(Presses.Contains);
            Presses.Clear();
            return;
        }
        if (host.GameplayCameraInEvent && !host.Controlled && host.HasPlayer) host.StepGameplayCameraInEvent();
        // Messages keep stepping without control, but input is discarded.
        if (!host.Controlled || !host.HasPlayer || !host.HasControl)
        {
            Presses.Clear();
            host.StepMessage();
            return;
        }
        host.StepMessage();
        // While a lid sequence is waiting, only StepAfterLid runs and input is dropped.
        if (host.LidWaiting)
        {
            host.StepAfterLid();
            Presses.Clear();
            return;
        }
        host.OfferDrops();
        if (!host.MenuOpen)
        {
            // CheckReclaim can open a menu; actors are frozen on that same frame.
            host.CheckReclaim();
            if (host.MenuOpen) host.FreezeActors(true);
        }
        if (host.MenuOpen)
        {
            // Actors are unfrozen when StepMenu returns false or the menu has closed.
            if (!host.StepMenu(Presses.Contains) || !host.MenuOpen) host.FreezeActors(false);
            Presses.Clear();
            return;
        }
        if (host.StepShortcuts())
        {
            Presses.Clear();
            return;
        }
        // Triangle opens the menu only when a battle object exists and neither the battle nor the
        // player is busy.
        if (Presses.Contains("ps_triangle") && host.HasBattle && !host.BattleBusy && !host.PlayerBusy)
        {
            Presses.Clear();
            host.HaltPlayer();
            host.FreezeActors(true);
            host.OpenMenu();
            return;
        }
        if (LookAround)
        {
            // Any of Start, Cross or Triangle leaves look-around; otherwise the stick turns the
            // view.
            if (Presses.Contains("ps_start") || Presses.Contains("ps_cross") || Presses.Contains("ps_triangle"))
            {
                LookAround = false;
                host.SetLookAround(false);
            }
            else
            {
                var stick = host.ReadStick();
                // 32 yaw units per stick unit, wrapped twice so negatives stay in range: yaw 10
                // with stick X 1 gives -22, then 4074.
                LookYaw = ((LookYaw - stick.X * 32f) % 4096f + 4096f) % 4096f;
                LookPitch = Math.Clamp(LookPitch - stick.Y * 24f, -768f, 768f);
            }
            Presses.Clear();
            return;
        }
        if (Presses.Contains("ps_start") && host.HasBattle && !host.BattleDrawn && !host.BattleBusy &&
            !host.PlayerBusy && !host.CarryingCrate)
        {
            Presses.Clear();
            host.HaltPlayer();
            LookAround = true;
            host.SetLookAround(true);
            return;
        }
        if (Presses.Contains("ps_cross") && host.HasBattle && !host.BattleDrawn && !host.BattleBusy && !host.PlayerBusy)
        {
            // Only Cross is removed, so the other presses still reach the battle step this frame.
            Presses.Remove("ps_cross");
            host.Interact();
            // Stop when the interaction took control away or queued an event chain.
            if (!host.Controlled || host.EventChainPending)
            {
                Presses.Clear();
                return;
            }
        }
        if (host.HasBattle)
        {
            // The battle sees presses only while the player is not busy.
            host.StepBattle(button => !host.PlayerBusy && Presses.Contains(button));
            if (host.BattleGameOver && !GameOverShown)
            {
                GameOverShown = true;
                if (host.HasGameOverEvent)
                {
                    GameOverEvent = true;
                    host.StartGameOverEvent();
                }
                else host.ShowGameOverNotice();
            }
        }
        // The jump is read before Presses is cleared below.
        bool jump = Presses.Contains("ps_square") && !host.BattleBusy;
        Presses.Clear();
        if (!host.BattleBusy && !host.BattleGameOver)
        {
            BattleFighter? ashley = host.Ashley;
            // Paralysis zeroes the stick, but locomotion still steps; carrying a crate forces
            // walking and blocks jumping.
            var stick = ashley?.Has(ArteClass.Paralysis) == true ? System.Numerics.Vector2.Zero : host.ReadStick();
            host.StepPlayerLocomotion(PaceFor(ashley), stick, host.ReadWalkHeld() || host.CarryingCrate,
                jump && !host.CarryingCrate);
        }
        // The camera steps even while the battle is busy.
        host.StepGameplayCamera(host.ReadCameraTurn(), ZoomPressed);
        ZoomPressed = false;
        // The timer advances only on odd frames.
        if (host.OddFrame) host.StepTimer();
        host.CheckConditions(32);
        var position = host.PlayerPosition;
        // Tiles are 128 units wide, and Floor sends negatives to the lower tile: X -1 is tile -1,
        // X 127 is tile 0, X 128 is tile 1.
        var tile = ((int)MathF.Floor(position.X / 128f), (int)MathF.Floor(position.Z / 128f));
        int level = host.PlatformLevelUnderPlayer();
        // Platform levels below 2 are looked up as level 0.
        long attributes = host.TileAttributes(tile.Item1, tile.Item2, level >= 2 ? level : 0);
        if ((attributes & 0x2000L) != 0) host.CheckConditions(2);
        // Traps and doors fire on entering a new tile, or every frame at level 2 and above;
        // Controlled is checked again because a trap can take control.
        if ((tile != host.LastTile || level >= 2) && host.Controlled)
        {
            host.LastTile = tile;
            host.SavePoint = 0;
            if (host.Controlled && (attributes & 0x10000L) != 0) host.StepOnTrap(tile);
            if (host.Controlled && (attributes & 0x4000L) != 0) host.EnterDoor(tile, level >= 2 ? level : 0);
        }
        // Pits are checked every frame: the 0x20000 attribute, Y above 16 and no floor support.
        if (host.Controlled && (attributes & 0x20000L) != 0 && position.Y > 16f && !host.HasFloorSupportUnderPlayer())
            host.FallInPit();
    }

    /// <summary>
    /// The first door in array order that passes wins. At level 2 and above doors match by level
    /// alone; below that they match by tile and doors with level 2 or more are skipped.
    /// </summary>
    public static JsonObject? FindDoor(JsonObject? room, (int X, int Z) tile, int level, int[] flags)
    {
        if (room?["doors"] is not JsonArray doors) return null;
        foreach (JsonNode? node in doors)
        {
            if (node is not JsonObject door) continue;
            int doorLevel = door["level"]?.GetValue<int>() ?? 0;
            if (level >= 2 ? doorLevel != level : doorLevel >= 2) continue;
            if (level < 2)
            {
                var doorTile = door["tile"] as JsonArray;
                // A missing tile entry compares as -1.
                if ((doorTile?[0]?.GetValue<int>() ?? -1) != tile.X) continue;
                if ((doorTile?[1]?.GetValue<int>() ?? -1) != tile.Z) continue;
            }
            int flag = door["flag"]?.GetValue<int>() ?? 0;
            int flagValue = door["flag_value"]?.GetValue<int>() ?? 0;
            // A flag index out of range, negatives included, lets the door through; otherwise the
            // flag must reach flag_value, so with both missing, flag 0 passes whenever flags[0] is
            // at least 0.
            if (flag < 0 || flag >= flags.Length || flags[flag] >= flagValue) return door;
        }
        return null;
    }

    /// <summary>
    /// Builds a door object in the shape ResolveDoor reads; it has no destination_level or marker,
    /// so those resolve to 0 and -1.
    /// </summary>
    public static JsonObject TeleportDoor(FieldContent content, int destination, float facing)
    {
        var target = (content.Data("magic_menu")?["teleport_destinations"] as JsonArray)?[destination] as JsonObject;
        int room = target?["room"]?.GetValue<int>() ?? 0;
        // The teleport target's room number picks a [zone, map] pair from memory_card.rooms.
        var roomIds = (content.Data("memory_card")?["rooms"] as JsonArray)?[room] as JsonArray;
        var tile = target?["tile"] as JsonArray;
        return new JsonObject
        {
            ["zone"] = roomIds?[0]?.GetValue<int>() ?? 0,
            ["map"] = roomIds?[1]?.GetValue<int>() ?? 0,
            ["destination"] = new JsonArray(tile?[0]?.GetValue<int>() ?? 0, tile?[1]?.GetValue<int>() ?? 0),
            ["facing"] = facing,
            ["half"] = false,
            ["walk_in"] = false
        };
    }

    public static (int Zone, int Map, int X, int Z, float Facing, int Level, bool Half, bool WalkIn, int Marker)
        ResolveDoor(JsonObject door, int currentZone, JsonObject? areaRoom)
    {
        // A zone of 0 stands for the current zone.
        int zone = door["zone"]?.GetValue<int>() ?? 0;
        int map = door["map"]?.GetValue<int>() ?? 0;
        var destination = door["destination"] as JsonArray;
        int x = destination?[0]?.GetValue<int>() ?? 0;
        int z = destination?[1]?.GetValue<int>() ?? 0;
        float facing = door["facing"]?.GetValue<float>() ?? 0f;
        int level = door["destination_level"]?.GetValue<int>() ?? 0;
        bool half = door["half"]?.GetValue<bool>() ?? false;
        bool walkIn = door["walk_in"]?.GetValue<bool>() ?? false;
        // Stays -1 unless the area room's markers hold a row at this index with at least two
        // entries; then it is that row's second entry.
        int markerValue = -1;
        int marker = door["marker"]?.GetValue<int>() ?? -1;
        if (areaRoom?["markers"] is JsonArray markers && marker >= 0 && marker < markers.Count &&
            markers[marker] is JsonArray row && row.Count > 1)
            markerValue = row[1]?.GetValue<int>() ?? -1;
        return (zone == 0 ? currentZone : zone, map, x, z, facing, level, half, walkIn, markerValue);
    }

    public bool BeginChoice(PresentationReceipt id, int mask, int initialIndex,
        Func<int, bool> hasBox, Func<int, int> boxY, Action<List<int>, int> showChoice)
    {
        var bits = new List<int>(8);
        // Keeps the mask bits 0..7 that have a box. E.g. mask 0b101 with bit 0 at y 40 and bit 2
        // at y 10 sorts to [2, 0].
        for (int bit = 0; bit < 8; ++bit) if ((mask >> bit & 1) != 0 && hasBox(bit)) bits.Add(bit);
        // With no options _choice is left unchanged.
        if (bits.Count == 0) return false;
        // The dialog iterates measured option boxes vertically, not controller bit order.
        bits.Sort((a, b) => boxY(a).CompareTo(boxY(b)));
        // An out-of-range initial index falls back to the first row.
        int row = initialIndex >= 0 && initialIndex < bits.Count ? initialIndex : 0;
        _choice = (id, bits, row);
        showChoice(bits, row);
        return true;
    }
    public bool ChoiceActive => _choice is not null;
    public void ClearChoice() => _choice = null;
    public List<int>? CancelChoice(PresentationReceipt receipt)
    {
        // Only the matching receipt cancels; any other returns null and keeps the choice.
        if (_choice is not var (active, bits, _) || active != receipt) return null;
        _choice = null;
        return bits;
    }
    public (PresentationReceipt Id, List<int> Bits, int Selected)? StepChoice(
        Func<string, bool> justPressed, Action<List<int>, int> showChoice)
        => StepChoice(ref _choice, justPressed, showChoice);

    /// <summary>The choice cursor's rule over the given choice; the Godot field steps its own choice through it too.</summary>
    internal static (PresentationReceipt Id, List<int> Bits, int Selected)? StepChoice(
        ref (PresentationReceipt Id, List<int> Bits, int Row)? choice, Func<string, bool> justPressed,
        Action<List<int>, int> showChoice)
    {
        if (choice is not var (id, bits, index)) return null;
        // Up and down wrap: with 3 rows, up from row 0 goes to 2; both pressed on one frame cancel
        // out.
        if (justPressed("ps_up")) index = (index + bits.Count - 1) % bits.Count;
        if (justPressed("ps_down")) index = (index + 1) % bits.Count;
        // The moved cursor is stored before the confirm check, so frames without a confirm keep
        // it.
        choice = (id, bits, index);
        showChoice(bits, index);
        foreach (string commit in ChoiceConfirmButtons)
        {
            if (!justPressed(commit)) continue;
            choice = null;
            // Selected is the row within the sorted bits, not the bit itself.
            return (id, bits, index);
        }
        return null;
    }
    private (PresentationReceipt Id, List<int> Bits, int Row)? _choice;

    /// <summary>Evaluates a room actor's scene, flag and stat conditions in turn; any failing test excludes it.</summary>
    public static bool ShouldSpawnRoomActor(int sceneTest, int flagTest, int flagValue, int statTest, int statValue,
        int[] flags)
    {
        // Flag indexes 1, 2 and 130, and the low 10 bits of statValue, must all lie within flags.
        int Flag(int index) => flags[index];
        // Scene test 1 requires flag 1 to be 0, test 2 requires it to be 1, and test 3 requires
        // flag 2 to be 1.
        bool excluded = sceneTest switch { 1 => Flag(1) != 0, 2 => Flag(1) != 1, 3 => Flag(2) != 1, _ => false };
        // Flag test 1 needs flag 130 equal to flagValue, test 2 needs it at most flagValue, test 3
        // at least.
        if (!excluded) excluded = flagTest switch { 1 => Flag(130) != flagValue, 2 => Flag(130) > flagValue,
            3 => Flag(130) < flagValue, _ => false };
        // statValue packs a flag index in its low 10 bits and a target above them: 0x1405 means
        // flag 5 compared with 5. Tests 3, 4 and 5 need equal, at most and at least.
        if (!excluded) excluded = statTest switch { 3 => Flag(statValue & 0x3FF) != statValue >> 10,
            4 => Flag(statValue & 0x3FF) > statValue >> 10, 5 => Flag(statValue & 0x3FF) < statValue >> 10,
            _ => false };
        return !excluded;
    }

    /// <summary>Slot 0 takes the first free slot from 2 to 9; any other requested slot is honored.</summary>
    public static int AllocateRoomActorSlot(int requestedSlot, HashSet<int> reserved, Func<string, bool> hasActor)
    {
        int assigned = requestedSlot;
        if (assigned == 0)
        {
            // Slots are probed as "slot:N". When 2 through 9 are all taken the loop ends at 10,
            // and 10 is returned.
            for (assigned = 2; assigned < 10 && (hasActor("slot:" + assigned) || reserved.Contains(assigned)); ++assigned)
            {
            }
        }
        return assigned;
    }

    /// <summary>Picks the nearest interactable actor other than Ashley: within 128 units vertically, a squared
    /// horizontal distance of at most 25600, and within a quarter turn of her facing. Range ties go to the
    /// later actor.</summary>
    public static T? FindInteractableActor<T>(T? ashley, System.Numerics.Vector3 ashleyPos, float ashleyFacing,
        IEnumerable<T> actors, Func<T, int> flagsOf, Func<T, System.Numerics.Vector3> posOf,
        Func<System.Numerics.Vector3, float> facingToward) where T : class
    {
        T? best = null;
        // The starting best range is the cap, a radius of 160 units; the <= test lets a later
        // actor replace an equal one.
        float bestRange = 25600f;
        foreach (T actor in actors)
        {
            // Only actors with flag bit 1 are candidates.
            if (ReferenceEquals(actor, ashley) ||
                (flagsOf(actor) & 1) == 0) continue;
            var pos = posOf(actor);
            if (System.MathF.Abs(pos.Y - ashleyPos.Y) > 128f) continue;
            float dx = pos.X - ashleyPos.X, dz = pos.Z - ashleyPos.Z;
            float range = dx * dx + dz * dz;
            if (range > bestRange) continue;
            // Normalizes the angle difference to [-2048, 2048): target 100 with facing 4000 gives
            // 196, inside the 1024 limit.
            float delta = ((facingToward(pos) - ashleyFacing + 2048f) % 4096f + 4096f) % 4096f - 2048f;
            if (System.MathF.Abs(delta) > 1024f) continue;
            best = actor;
            bestRange = range;
        }
        return best;
    }

    /// <summary>The second tile of a two-tile lock for kinds 4-7; every other kind is single-tile.</summary>
    public static (int X, int Z) LockSecondTile(int tx, int tz, int kind) => kind switch
    {
        4 => (tx, tz - 1), 5 => (tx + 1, tz), 6 => (tx, tz + 1), 7 => (tx - 1, tz), _ => (tx, tz)
    };

    /// <summary>Casts a field spell by its first effect: 33 runs Eureka, 36 fixes every platform point and 39
    /// unseals. An empty string means the cast went through; other effects return null.</summary>
    public static string? TryFieldSpell(FieldContent content, int spell, BattleFighter? caster,
        Func<int, string> retailMessage, Action<int> castEureka,
        Func<IReadOnlyList<System.Numerics.Vector3>> platformPoints, Action<int, System.Numerics.Vector3> castFixateAt,
        Func<int, string> unseal, Action? confirmed = null)
    {
        // The spell number is looked up as a decimal string key in spells.actions.
        var action = (content.Data("spells")?["actions"] as JsonObject)?[spell.ToString()] as JsonObject;
        var effects = action?["effects"] as JsonArray;
        // Only the first effect decides; a missing effect reads 0 and the cast returns null.
        int effect = effects is { Count: > 0 } && effects[0] is JsonObject first
            ? first["effect"]?.GetValue<int>() ?? 0 : 0;
        int cost = action?["cost"]?.GetValue<int>() ?? 0;
        int visual = action?["visual"]?.GetValue<int>() ?? 0;
        // Eureka checks only for a caster and enough MP, not Silencio.
        if (effect == 33)
        {
            if (caster is null) return "Not now.";
            if (caster.Mp < cost) return "Not enough MP.";
            caster.Mp -= cost;
            castEureka(visual);
            confirmed?.Invoke();
            return "";
        }
        if (effect == 36)
        {
            if (caster is null) return "Not now.";
            if (caster.Mp < cost) return "Not enough MP.";
            // The checks run in order: MP, silence, then platforms; MP is taken only once at least
            // one platform exists.
            if (caster.Has(ArteClass.Silencio)) return "Ashley is silenced.";
            var platforms = platformPoints();
            if (platforms.Count == 0) return retailMessage(0);
            caster.Mp -= cost;
            foreach (var point in platforms) castFixateAt(visual, point);
            confirmed?.Invoke();
            return "";
        }
        if (effect == 39)
        {
            // Unseal gets the cost and reports failure text itself; an empty string confirms the
            // cast.
            string failure = unseal(cost);
            if (failure.Length == 0) confirmed?.Invoke();
            return failure;
        }
        return null;
    }

    public static void LoadRoomMetadata(JsonObject? room, GameplayCamera camera, EventInterpreter events)
    {
        // Bounds apply only with exactly four entries; anything else resets them to default.
        if (room?["camera_bounds"] is JsonArray bounds && bounds.Count == 4)
        {
            camera.Bounds = new CameraBounds(
                bounds[0]?.GetValue<float>() ?? 0, bounds[1]?.GetValue<float>() ?? 0,
                bounds[2]?.GetValue<float>() ?? 0, bounds[3]?.GetValue<float>() ?? 0);
        }
        else camera.Bounds = default;
        // Pitch and distance are reset on every room load.
        camera.Pitch = -384f;
        camera.Distance = camera.TargetDistance;
        if (room?["music"] is not JsonObject music) return;
        // Keys are parsed as invariant integers; non-numeric keys and non-string values are
        // skipped.
        foreach ((string key, JsonNode? value) in music)
            if (int.TryParse(key, System.Globalization.CultureInfo.InvariantCulture, out int slot) &&
                value is JsonValue text && text.TryGetValue(out string? dataId) && dataId is not null)
                events.SetMusicSlot(slot, dataId);
    }

    public Dictionary<int, RememberedEnemy> EnterRoomEnemyMemory(int zone, int map)
    {
        // A revisited room moves to the end and keeps its dictionary instance, so the caller's
        // edits persist. After A, B, C, D, entering E drops A.
        int existing = _enemyMemory.FindIndex(room => room.zone == zone && room.map == map);
        var entities = existing >= 0 ? _enemyMemory[existing].enemies : new Dictionary<int, RememberedEnemy>();
        if (existing >= 0) _enemyMemory.RemoveAt(existing);
        _enemyMemory.Add((zone, map, entities));
        if (_enemyMemory.Count > 4) _enemyMemory.RemoveAt(0);
        return entities;
    }

    /// <summary>
    /// Looks up a room without changing its place in the order.
    /// </summary>
    public Dictionary<int, RememberedEnemy>? FindRoomEnemyMemory(int zone, int map) =>
        _enemyMemory.FindIndex(room => room.zone == zone && room.map == map) is var index && index >= 0
            ? _enemyMemory[index].enemies : null;

    public void ForgetRoomEnemyMemory(int zone, int map) =>
        _enemyMemory.RemoveAll(room => room.zone == zone && room.map == map);

    /// <summary>
    /// Slot order: 0 up, 1 left, 2 right, 3 down, 4 Triangle, 5 Square, 6 Circle, 7 Cross.
    /// </summary>
    private static readonly string[] ShortcutButtons = { "ps_up", "ps_left", "ps_right", "ps_down",
        "ps_triangle", "ps_square", "ps_circle", "ps_cross" };
    // The face buttons and all four shoulders confirm; Triangle is a confirmation here, never a cancel.
    private static readonly string[] ChoiceConfirmButtons =
    {
        "ps_circle", "ps_cross", "ps_triangle", "ps_square", "ps_l1", "ps_r1", "ps_l2", "ps_r2"
    };
    // Independent option bits 0x40 and 0x80, each with its label and option string offsets.
    private static readonly (uint Bit, int LabelBegin, int OptionBegin)[] FieldGameOptions =
    {
        (0x40u, 4, 30), (0x80u, 6, 34)
    };

    public static List<(string Label, string On, string Off, string State, string OnName,
        string OffName, bool Checked, Action<bool> Set)>? BuildOptionsMenuToggles(
        FieldContent content, Func<uint> getOptions, Action<uint> setOptions)
    {
        if (content.Data("options_menu")?["strings"] is not JsonArray strings) return null;
        // Indexes out of range give an empty string.
        string Text(int index) => index >= 0 && index < strings.Count
            ? RetailText.Fill(strings[index] as JsonObject) : "";
        var toggles = new List<(string, string, string, string, string, string, bool, Action<bool>)>(FieldGameOptions.Length);
        // Checked is read once here, while Set reads the options again when called, so the other
        // bits are kept.
        foreach ((uint bit, int labelBegin, int optionBegin) in FieldGameOptions)
            toggles.Add((
                Text(labelBegin), Text(labelBegin + 1), Text(optionBegin), Text(optionBegin + 1),
                Text(optionBegin + 2), Text(optionBegin + 3), (getOptions() & bit) != 0,
                selected => setOptions(selected ? getOptions() | bit : getOptions() & ~bit)));
        return toggles;
    }

    public static JsonObject? FindAreaRoom(FieldContent content, JsonObject? currentRoom,
        int currentZone, int currentMap, int zone, int map)
    {
        // Only the current room's own scene narrows the search to a single area; otherwise area_01
        // through area_31 are scanned.
        int scene = zone == currentZone && map == currentMap ? currentRoom?["scene"]?.GetValue<int>() ?? -1 : -1;
        for (int areaNumber = scene > 0 ? scene : 1; areaNumber < (scene > 0 ? scene + 1 : 32); ++areaNumber)
        {
            // The d2 format pads the number, e.g. area_05; areas with no rooms array are skipped.
            if (content.Data($"area_{areaNumber:d2}")?["rooms"] is not JsonArray rooms) continue;
            foreach (JsonNode? node in rooms)
                if (node is JsonObject room && (room["zone"]?.GetValue<int>() ?? -1) == zone &&
                    (room["map"]?.GetValue<int>() ?? -1) == map) return room;
        }
        return null;
    }

    /// <summary>A room's own `workshop` value decides when present; otherwise any area marker whose third
    /// field has bit 0x08 set marks the room as a workshop.</summary>
    public static bool IsWorkshopRoom(FieldContent content, JsonObject? roomDocument, int zone, int map)
    {
        // A present workshop value decides on its own, so 0 means not a workshop even when a
        // marker says otherwise.
        if (roomDocument?["workshop"] is JsonNode workshop) return (workshop.GetValue<int>()) > 0;
        // Passing the same zone and map as current lets the room's scene narrow the area search.
        if (FindAreaRoom(content, roomDocument, zone, map, zone, map)?["markers"] is not JsonArray markers) return false;
        foreach (JsonNode? node in markers)
            if (node is JsonArray row && row.Count > 2 && ((row[2]?.GetValue<int>() ?? 0) & 0x08) != 0)
                return true;
        return false;
    }
}
