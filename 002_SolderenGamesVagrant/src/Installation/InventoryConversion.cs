/*
 * Turns raw game files into JSON objects and one Godot image, reading each value at a fixed offset
 * and applying fixed masks and shifts. An instance keeps a copy of the new-game inventory block
 * cut out of TITLE.PRG, and Export walks its weapon, blade, grip, armour and item slot tables. The
 * static methods take whole files from the caller and read tables, pointer lists and string tables
 * in place. Action data for consumables, abilities, traps and spells all come from one table of
 * 52-byte records at Actions, with two effect words per record decoded by Effects. Text goes
 * through DialogueConversion.Decode or plain NUL-terminated ASCII.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Godot;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>
/// The title bytes are sliced once, when the object is built, so later changes to the caller's
/// array do not reach Export.
/// </summary>
public sealed class InventoryConversion(byte[] title)
{
    /// <summary>
    /// Actions is the file offset of action record 0 in the executable, and action n starts at
    /// Actions + n * 52. InventorySize matches the end of the item table that Export reads (0xE00 +
    /// 64 * 4 = 0xF00).
    /// </summary>
    public const int NewGameInventory = 0xC414, InventorySize = 3840, Actions = 0x3C2E4;
    /// <summary>
    /// Takes the bytes from NewGameInventory up to, but not including, 0xD324. A range expression
    /// on an array makes a new array, and a title shorter than 0xD324 bytes throws before any
    /// slicing.
    /// </summary>
    private readonly byte[] _inventory = title.Length >= 0xD324 ? title[NewGameInventory..0xD324] : throw new InvalidDataException("TITLE.PRG is truncated.");

    /// <summary>
    /// Each byte is cast to sbyte, so 0xFF becomes -1 and 0x80 becomes -128, which gives stat
    /// modifiers their signs.
    /// </summary>
    private static JsonArray Signed(byte[] data, int at, int count)
    {
        var values = new JsonArray();
        for (int i = 0; i < count; i++) values.Add((sbyte)data[at + i]);
        return values;
    }

    /// <summary>
    /// Reads one blade record from offset at. The current DP and PP come after their maxima (+8 and
    /// +10 against +4 and +6). Byte 16 holds two fields: the low two bits are damage_type and bits
    /// 2 to 4 are cost_kind, so 0x1D gives damage type 1 and cost kind 7. Export steps through
    /// these records 44 bytes apart.
    /// </summary>
    public static JsonObject Blade(byte[] d, int at) => new()
    {
        ["id"] = d[at],
        ["model"] = d[at + 2],
        ["category"] = d[at + 3],
        ["dp"] = BitConverter.ToUInt16(d, at + 8),
        ["max_dp"] = BitConverter.ToUInt16(d, at + 4),
        ["pp"] = BitConverter.ToUInt16(d, at + 10),
        ["max_pp"] = BitConverter.ToUInt16(d, at + 6),
        ["strength"] = (sbyte)d[at + 12],
        ["intelligence"] = (sbyte)d[at + 13],
        ["agility"] = (sbyte)d[at + 14],
        ["damage_type"] = d[at + 16] & 3,
        ["cost_kind"] = (d[at + 16] >> 2) & 7,
        ["cost"] = d[at + 15],
        ["range"] = new JsonArray(d[at + 20], d[at + 21], d[at + 22], d[at + 23]),
        ["classes"] = Signed(d, at + 24, 8),
        ["affinities"] = Signed(d, at + 32, 8),
        ["material"] = BitConverter.ToUInt16(d, at + 40),
    };

    /// <summary>
    /// The blade file starts with three int32 offsets: the result table, the material table and the
    /// kind table. Shields and armour use the same header, read by Pieces. Fixed-size tables from
    /// the combiner overlay and the executable are added to the output.
    /// </summary>
    public static JsonObject Combining(byte[] blades, byte[] combiner, byte[] executable,
            byte[] shields, byte[] armour)
    {
        JsonArray Bytes(byte[] h, int at, int count)
        {
            var a = new JsonArray();
            for (int i = 0; i < count; i++) a.Add(h[at + i]);
            return a;
        }
        // Maps a memory address in the combiner overlay to a file offset by subtracting its load
        // address. For example 0x8010BB30 - 0x80102800 = 0x9330. The unchecked int subtraction
        // wraps, so both negative ints still give the positive difference.
        int At(uint address) => (int)address - unchecked((int)0x80102800u);
        // Reads four signed 16-bit values, 2 bytes apart. Halves(At(0x8010BBDC)) therefore covers
        // file bytes 0x93DC to 0x93E3.
        JsonArray Halves(int at)
        {
            var a = new JsonArray();
            for (int i = 0; i < 4; i++) a.Add(BitConverter.ToInt16(combiner, at + i * 2));
            return a;
        }
        // side gives a side-by-side result grid. For shields that is 17 * 17 = 289 bytes, for
        // armour 65 * 65 = 4225 bytes. records is the number of 8-byte kind entries.
        JsonObject Pieces(byte[] file, int side, int materialCount, int records)
        {
            int result = BitConverter.ToInt32(file, 0), materials = BitConverter.ToInt32(file, 4),
                kinds = BitConverter.ToInt32(file, 8);
            // The tables must lie in the order result, materials, kinds, each ending no later than
            // the next one starts, and the kind records must end inside the file. Anything else
            // throws rather than reading past a table.
            if (kinds + records * 8 > file.Length || materials + materialCount > kinds
                    || result + side * side > materials)
                throw new InvalidDataException("A combining table is malformed.");
            var values = new JsonArray();
            for (int i = 0; i < records; i++)
            {
                int at = kinds + i * 8;
                values.Add(new JsonObject
                {
                    ["model"] = file[at + 1],
                    ["category"] = file[at + 2],
                    ["gem_slots"] = file[at + 3],
                    ["strength"] = (sbyte)file[at + 4],
                    ["intelligence"] = (sbyte)file[at + 5],
                    ["agility"] = (sbyte)file[at + 6],
                });
            }
            return new() { ["results"] = Bytes(file, result, side * side), ["materials"] = Bytes(file, materials, materialCount), ["kinds"] = values };
        }

        // BinaryPrimitives reads these header words as little-endian whatever the host order. The
        // slices blades[4..] and blades[8..] copy the rest of the file only to reach bytes 4 and
        // 8.
        int bladeOffset = BinaryPrimitives.ReadInt32LittleEndian(blades),
            materialOffset = BinaryPrimitives.ReadInt32LittleEndian(blades[4..]),
            kindOffset = BinaryPrimitives.ReadInt32LittleEndian(blades[8..]);
        // Same layout check as Pieces, with fixed sizes: a 24 * 384 = 9216-byte result table, a 10
        // * 250 = 2500-byte material table and 96 kind records of 16 bytes. For example, with
        // bladeOffset 12 the material table may start no earlier than 9228.
        if (kindOffset + 16 * 96 > blades.Length || materialOffset + 10 * 250 > kindOffset
                || bladeOffset + 24 * 384 > materialOffset)
            throw new InvalidDataException("MENU/BLADE.SYD is malformed.");
        var kinds = new JsonArray();
        // In each 16-byte kind record, byte 0 and byte 7 are not read. Only the low bits of bytes
        // 3 and 4 are kept, and byte 6 is passed through raw as value6.
        for (int i = 0; i < 96; i++)
        {
            int at = kindOffset + i * 16;
            kinds.Add(new JsonObject
            {
                ["model"] = blades[at + 1],
                ["category"] = blades[at + 2],
                ["damage_type"] = blades[at + 3] & 3,
                ["cost_kind"] = blades[at + 4] & 7,
                ["cost"] = blades[at + 5],
                ["value6"] = blades[at + 6],
                ["strength"] = (sbyte)blades[at + 8],
                ["intelligence"] = (sbyte)blades[at + 9],
                ["agility"] = (sbyte)blades[at + 10],
                ["range"] = new JsonArray(blades[at + 12], blades[at + 13], blades[at + 14], blades[at + 15]),
            });
        }
        var materialStats = new JsonArray();
        // Eight 30-byte records start at this executable offset. Only the signed bytes at +24, +26
        // and +28 of each are kept, which gives an 8 by 3 array.
        int record = 0x3F5CC;
        for (int i = 0; i < 8; i++, record += 30)
            materialStats.Add(new JsonArray((sbyte)executable[record + 24], (sbyte)executable[record + 26],
                (sbyte)executable[record + 28]));
        // The tables from the combiner are read at fixed memory addresses through At.
        // types_same_material and types_two_materials are each two separate int16 reads 2 bytes
        // apart, not a Halves call.
        return new()
        {
            ["results"] = Bytes(blades, bladeOffset, 24 * 384),
            ["materials"] = Bytes(blades, materialOffset, 10 * 250),
            ["kinds"] = kinds,
            ["material_stats"] = materialStats,
            ["workshop_materials"] = Bytes(combiner, At(0x8010BB30), 7),
            ["class_positions"] = Bytes(combiner, At(0x8010BB84), 36),
            ["affinity_positions"] = Bytes(combiner, At(0x8010BBA8), 49),
            ["same_material"] = Halves(At(0x8010BBDC)),
            ["two_materials"] = Halves(At(0x8010BBE4)),
            ["types_same_material"] = new JsonArray(BitConverter.ToInt16(combiner, At(0x8010BBEC)),
                BitConverter.ToInt16(combiner, At(0x8010BBEE))),
            ["types_two_materials"] = new JsonArray(BitConverter.ToInt16(combiner, At(0x8010BBF0)),
                BitConverter.ToInt16(combiner, At(0x8010BBF2))),
            ["shields"] = Pieces(shields, 17, 0x40, 17),
            ["armour"] = Pieces(armour, 65, 1024, 81),
        };
    }

    /// <summary>
    /// id is a 16-bit value, bytes 2 and 3 are skipped, and bytes 5 to 7 are passed through
    /// unparsed. The signed class and affinity arrays use the same conversion as Signed.
    /// </summary>
    public static JsonObject Gem(byte[] d, int at) => new()
    {
        ["id"] = BitConverter.ToUInt16(d, at),
        ["special"] = d[at + 4],
        ["bytes"] = new JsonArray(d[at + 5], d[at + 6], d[at + 7]),
        ["classes"] = SignedBytes(d, at + 8, 8),
        ["affinities"] = SignedBytes(d, at + 16, 8),
    };

    private static JsonArray SignedBytes(byte[] d, int at, int count)
    {
        var values = new JsonArray();
        for (int i = 0; i < count; i++) values.Add((sbyte)d[at + i]);
        return values;
    }

    /// <summary>
    /// Export reads grip records 16 bytes apart and treats a zero id as an empty slot. Byte 2 is
    /// not read. The four signed types bytes start at +8.
    /// </summary>
    public static JsonObject Grip(byte[] d, int at) => new()
    {
        ["id"] = BitConverter.ToUInt16(d, at),
        ["category"] = d[at + 3],
        ["gem_slots"] = d[at + 4],
        ["strength"] = (sbyte)d[at + 5],
        ["intelligence"] = (sbyte)d[at + 6],
        ["agility"] = (sbyte)d[at + 7],
        ["types"] = Signed(d, at + 8, 4),
    };

    /// <summary>
    /// Export reads armour records 40 bytes apart. As with blades, the current DP and PP sit after
    /// their maxima. limb at +38 is the last field read.
    /// </summary>
    public static JsonObject Armour(byte[] d, int at) => new()
    {
        ["id"] = d[at],
        ["model"] = d[at + 2],
        ["category"] = d[at + 3],
        ["dp"] = BitConverter.ToUInt16(d, at + 8),
        ["max_dp"] = BitConverter.ToUInt16(d, at + 4),
        ["pp"] = BitConverter.ToUInt16(d, at + 10),
        ["max_pp"] = BitConverter.ToUInt16(d, at + 6),
        ["gem_slots"] = d[at + 12],
        ["strength"] = (sbyte)d[at + 13],
        ["intelligence"] = (sbyte)d[at + 14],
        ["agility"] = (sbyte)d[at + 15],
        ["types"] = Signed(d, at + 16, 4),
        ["classes"] = Signed(d, at + 20, 8),
        ["affinities"] = Signed(d, at + 28, 8),
        ["material"] = BitConverter.ToUInt16(d, at + 36),
        ["limb"] = d[at + 38],
    };

    /// <summary>
    /// Slot numbers are 1-based positions in each table, and empty slots are skipped without
    /// renumbering. So a blade found in the third record reports slot 3 even if the first two are
    /// empty. Each table starts where the one before it ends: blades 0x280 to 0x540, grips to
    /// 0x640, armour to 0x8C0.
    /// </summary>
    public JsonObject Export()
    {
        var weapons = new JsonArray();
        for (int i = 0; i < 8; i++)
        {
            int at = i * 32;
            // A weapon slot is empty when its blade byte is zero. The blade and grip bytes are
            // exported as stored, with no lookup into the blade and grip tables.
            if (_inventory[at + 1] == 0) continue;
            (string name, _) = DialogueConversion.Decode(_inventory, at + 8);
            weapons.Add(new JsonObject { ["slot"] = i + 1, ["blade"] = _inventory[at + 1],
                ["grip"] = _inventory[at + 2], ["equipped"] = _inventory[at + 3] != 0, ["name"] = name });
        }
        var blades = new JsonArray();
        for (int i = 0; i < 16; i++)
        {
            // 16 blades of 44 bytes end at 0x540, exactly where the grip table begins.
            int at = 0x280 + i * 44;
            if (_inventory[at] == 0) continue;
            var blade = Blade(_inventory, at);
            blade["slot"] = i + 1;
            blades.Add(blade);
        }
        var grips = new JsonArray();
        for (int i = 0; i < 16; i++)
        {
            int at = 0x540 + i * 16;
            if (BitConverter.ToUInt16(_inventory, at) == 0) continue;
            var grip = Grip(_inventory, at);
            grip["slot"] = i + 1;
            grips.Add(grip);
        }
        var armour = new JsonArray();
        for (int i = 0; i < 16; i++)
        {
            int at = 0x640 + i * 40;
            if (_inventory[at] == 0) continue;
            var piece = Armour(_inventory, at);
            piece["slot"] = i + 1;
            armour.Add(piece);
        }
        var items = new JsonArray();
        for (int i = 0; i < 64; i++)
        {
            int at = 0xE00 + i * 4;
            // An item counts only when both its 16-bit id and its count byte are non-zero. An id
            // with a zero count is dropped.
            if (BitConverter.ToUInt16(_inventory, at) == 0 || _inventory[at + 2] == 0) continue;
            items.Add(new JsonObject { ["id"] = BitConverter.ToUInt16(_inventory, at), ["count"] = _inventory[at + 2] });
        }
        return new() { ["weapons"] = weapons, ["blades"] = blades, ["grips"] = grips, ["armour"] = armour, ["items"] = items };
    }

    /// <summary>
    /// An action record holds two 32-bit effect words, at +20 and +24. ActionEffect splits each
    /// word, and a word whose Effect part is zero is left out, so the result has zero, one or two
    /// entries.
    /// </summary>
    private static JsonArray Effects(byte[] executable, int record)
    {
        var effects = new JsonArray();
        for (int i = 0; i < 2; i++)
        {
            var effect = new ActionEffect(BitConverter.ToUInt32(executable, record + 20 + i * 4));
            if (effect.Effect != 0) effects.Add(new JsonObject
            {
                ["effect"] = effect.Effect,
                ["prerequisite"] = effect.Prerequisite,
                ["hit"] = effect.Hit,
                ["reckoning"] = effect.Reckoning,
                ["factor"] = effect.Factor,
                ["type"] = effect.Type,
                ["affinity"] = effect.Affinity,
            });
        }
        return effects;
    }

    /// <summary>
    /// Keys are inventory slot numbers from 323 to 457 (135 slots). The action for each slot comes
    /// from a byte table in the main menu file. For example, slot 386 reads mainMenu[35411], and an
    /// action number of 10 there points to record 0x3C2E4 + 520 = 0x3C4EC. Slots from 386 up are
    /// flagged as grimoire.
    /// </summary>
    public static JsonObject Consumables(byte[] mainMenu, byte[] executable)
    {
        var values = new JsonObject();
        for (int slot = 323; slot <= 457; slot++)
        {
            int number = mainMenu[35348 + slot - 323], record = Actions + number * 52;
            // An action number of zero means the slot has no consumable. The record offset
            // computed just above is only used after this check.
            if (number == 0) continue;
            var effects = Effects(executable, record);
            values[slot.ToString()] = new JsonObject
            {
                ["action"] = number,
                ["name"] = DialogueConversion.Decode(executable, record + 28).Text,
                ["visual"] = executable[record + 1],
                ["effects"] = effects,
                ["grimoire"] = slot >= 386,
                ["camera"] = (executable[record + 13] >> 4) & 3,
                ["range"] = new JsonArray(executable[record + 4], executable[record + 5], executable[record + 6]),
            };
        }
        return values;
    }

    /// <summary>
    /// Reads action numbers 22 to 53 and keys them by action number. An action whose two effect
    /// words are both empty is left out, so the keys can have gaps.
    /// </summary>
    public static JsonObject Abilities(byte[] executable)
    {
        var values = new JsonObject();
        for (int number = 22; number <= 53; number++)
        {
            int record = Actions + number * 52;
            var effects = Effects(executable, record);
            if (effects.Count == 0) continue;
            values[number.ToString()] = new JsonObject
            {
                ["name"] = DialogueConversion.Decode(executable, record + 28).Text,
                ["cost"] = executable[record + 3],
                ["visual"] = executable[record + 1],
                ["effects"] = effects,
            };
        }
        return values;
    }

    public static JsonObject TrapActions(byte[] executable)
    {
        var values = new JsonObject();
        for (int index = 0; index < 16; index++)
        {
            // Trap indices 0 to 15 map to action numbers 6 to 21, but the output keys are the
            // index, not the action number. kind takes bits 1 to 3 of byte 2.
            int record = Actions + (index + 6) * 52;
            var effects = Effects(executable, record);
            if (effects.Count == 0) continue;
            values[index.ToString()] = new JsonObject
            {
                ["name"] = DialogueConversion.Decode(executable, record + 28).Text,
                ["kind"] = (executable[record + 2] >> 1) & 7,
                ["visual"] = executable[record + 1],
                ["effects"] = effects,
            };
        }
        return values;
    }

    /// <summary>
    /// Combines two string tables from the menu overlay with fixed arrays. These are 22 16-bit
    /// requirement values from the executable, 11 chain-unlock bytes, 11 defense-unlock bytes and
    /// 54 description bytes, taken from menu2 offsets 10336, 10348 and 10360.
    /// </summary>
    public static JsonObject BattleAbilitiesMenu(byte[] menu2, byte[] executable)
    {
        var requirements = new JsonArray();
        for (int i = 0; i < 22; i++) requirements.Add(BitConverter.ToUInt16(executable, 0x4065C + i * 2));
        var chains = new JsonArray();
        var defenses = new JsonArray();
        for (int i = 0; i < 11; i++)
        {
            chains.Add(menu2[10336 + i]);
            defenses.Add(menu2[10348 + i]);
        }
        var descriptions = new JsonArray();
        for (int i = 0; i < 54; i++) descriptions.Add(menu2[10360 + i]);
        return new()
        {
            ["strings"] = MenuStrings(menu2, 7824),
            ["requirements"] = requirements,
            ["unlock"] = MenuStrings(menu2, 9944),
            ["chain_unlocks"] = chains,
            ["defense_unlocks"] = defenses,
            ["descriptions"] = descriptions,
        };
    }
    public static JsonObject BreakArtsMenu(byte[] menu1) => new() { ["strings"] = MenuStrings(menu1, 3192) };

    public static JsonObject StatusMenu(byte[] menu4, byte[] battle)
    {
        // Follows a 32-bit pointer stored in the file. Subtracting the load base turns it into a
        // file offset. A pointer below the base wraps to a large unsigned value and fails the
        // bounds check. The text then runs to the next NUL, or to the end of the file if there is
        // none.
        string Ascii(byte[] file, uint @base, int pointer)
        {
            uint address = BitConverter.ToUInt32(file, pointer) - @base;
            if (address >= (uint)file.Length) throw new InvalidDataException("A STATUS screen word lies outside its file.");
            int end = Array.IndexOf(file, (byte)0, (int)address); return Encoding.ASCII.GetString(file, (int)address, (end < 0 ? file.Length : end) - (int)address);
        }
        const uint textBase = 0x80102800, battleBase = 0x80068800;
        // These minimums are exactly the end of the last table read from each file. The condition
        // pointers end at 0x5884 + 5 * 4 = 0x5898, and the colour words end at 0x83454 + 5 * 4 =
        // 0x83468.
        if (menu4.Length < 0x5898 || battle.Length < 0x83468)
            throw new InvalidDataException("MENU4.PRG or BATTLE.PRG is truncated.");
        var conditions = new JsonArray();
        for (int i = 0; i < 5; i++) conditions.Add(Ascii(menu4, textBase, 0x5884 + 4 * i));
        var limbs = new JsonArray();
        for (int i = 0; i < 16; i++) limbs.Add(Ascii(battle, battleBase, 0x81E20 + 4 * i));
        var colours = new JsonArray();
        for (int i = 0; i < 5; i++)
        {
            uint value = BitConverter.ToUInt32(battle, 0x83454 + 4 * i);
            // Only the low three bytes of each colour word are kept, lowest first. So 0x00204080
            // becomes [0x80, 0x40, 0x20], and the top byte is dropped.
            colours.Add(new JsonArray(value & 0xFF, (value >> 8) & 0xFF, (value >> 16) & 0xFF));
        }
        var icons = new JsonArray();
        for (int i = 0; i < 32; i++) icons.Add(BitConverter.ToUInt16(battle, 0x83414 + 2 * i));
        return new()
        {
            ["strings"] = MenuStrings(menu4, 0x4C48),
            ["conditions"] = conditions,
            ["limb_names"] = limbs,
            ["condition_colours"] = colours,
            ["icons"] = icons,
        };
    }

    public static JsonObject MagicMenu(byte[] menu0, byte[] battle)
    {
        // Each pair is a battle memory address and a byte count. The address becomes a file offset
        // by subtracting the battle load base, so 0x800EBD70 reads from 0x83570. The four groups
        // give 18, 6, 18 and 8 bytes.
        var counts = new (uint Location, int Count)[] { (0x800EBD70u, 18), (0x800EBD84u, 6), (0x800EBD8Cu, 18), (0x800EBDA0u, 8) };
        var classes = new JsonArray();
        foreach (var count in counts)
        {
            var values = new JsonArray();
            for (int i = 0; i < count.Count; i++)
                values.Add(battle[unchecked((int)count.Location - unchecked((int)0x80068800)) + i]);
            classes.Add(values);
        }

        var destinations = new JsonArray();
        for (int i = 0; i < 48; i++)
        {
            // There are 48 four-byte destinations: a 16-bit room and two tile bytes. The step-cost
            // bytes start at 0x409C = 0x3FDC + 48 * 4, right after the destinations, and use the
            // same index.
            int offset = 0x3FDC + i * 4;
            destinations.Add(new JsonObject
            {
                ["room"] = BitConverter.ToUInt16(menu0, offset),
                ["tile"] = new JsonArray(menu0[offset + 2], menu0[offset + 3]),
                ["step_cost"] = menu0[0x409C + i],
            });
        }

        return new()
        {
            ["strings"] = MenuStrings(menu0, 0x2258),
            ["classes"] = classes,
            ["teleport_strings"] = MenuStrings(menu0, 0x3594),
            ["teleport_destinations"] = destinations,
        };
    }

    public static JsonObject Spells(byte[] executable)
    {
        var actions = new JsonObject();
        // The three action ranges (54 to 140, 141 to 183, 184 to 223) go into one object keyed by
        // action number. Actions with no effects are skipped. shape keeps the low three bits of
        // byte 7.
        foreach ((int first, int last) in new (int, int)[] { (54, 140), (141, 183), (184, 223) })
        {
            for (int number = first; number <= last; number++)
            {
                int record = Actions + number * 52;
                var effects = Effects(executable, record);
                if (effects.Count == 0) continue;
                actions[number.ToString()] = new JsonObject
                {
                    ["name"] = DialogueConversion.Decode(executable, record + 28).Text,
                    ["cost"] = executable[record + 3],
                    ["visual"] = executable[record + 1],
                    ["range"] = new JsonArray(executable[record + 4], executable[record + 5], executable[record + 6]),
                    ["shape"] = executable[record + 7] & 7,
                    ["area"] = new JsonArray(executable[record + 8], executable[record + 9], executable[record + 10]),
                    ["effects"] = effects,
                    ["camera"] = (executable[record + 13] >> 4) & 3,
                };
            }
        }
        var kills = new JsonArray();
        // Ten rows of four 16-bit values. Row g, entry s is read at 0x405E4 + (g * 4 + s) * 2, so
        // the table ends at 0x40634.
        for (int grimoire = 0; grimoire < 10; grimoire++)
        {
            var row = new JsonArray();
            for (int slot = 0; slot < 4; slot++) row.Add(BitConverter.ToUInt16(executable, 0x405E4 + (grimoire * 4 + slot) * 2));
            kills.Add(row);
        }
        return new() { ["actions"] = actions, ["art_kills"] = kills };
    }

    public static JsonArray Names(byte[] names)
    {
        var values = new JsonArray();
        // Names are fixed 24-byte entries. Reading stops after 512, or earlier when the next full
        // entry would run past the end of the data.
        for (int i = 0; i < 512 && (i + 1) * 24 <= names.Length; i++) values.Add(DialogueConversion.Decode(names, i * 24).Text);
        return values;
    }

    public static JsonArray Help(byte[] help)
    {
        var values = new JsonArray();
        // The first 16-bit word is both the entry count and the first offset. With a count of 3,
        // entry 0 therefore starts at byte 6, right after the three-word offset table. Every
        // offset is counted in 16-bit units and doubled.
        int count = BitConverter.ToUInt16(help, 0);
        for (int i = 0; i < count && i * 2 + 2 <= help.Length; i++)
        {
            int at = BitConverter.ToUInt16(help, i * 2) * 2;
            // An offset pointing past the end of the data still adds an entry, with empty text and
            // no tokens. This keeps the positions of later entries.
            if (at >= help.Length) { values.Add(new JsonObject { ["text"] = "", ["tokens"] = new JsonArray() }); continue; }
            (string text, JsonArray tokens) = DialogueConversion.Decode(help, at); values.Add(new JsonObject { ["text"] = text, ["tokens"] = tokens });
        }
        return values;
    }

    // Each table is a list of u16 halfword offsets relative to the table base; the first offset also
    // gives the number of entries.
    public static JsonArray MenuStrings(byte[] overlay, int table)
    {
        var values = new JsonArray();
        // For example, a first value of 4 gives four entries, and entry 0 starts at table + 8.
        // Offsets are not checked against the length of the overlay.
        int count = BitConverter.ToUInt16(overlay, table);
        for (int i = 0; i < count; i++)
        {
            (string text, JsonArray tokens) = DialogueConversion.Decode(overlay, table + BitConverter.ToUInt16(overlay, table + i * 2) * 2);
            values.Add(new JsonObject { ["text"] = text, ["tokens"] = tokens });
        }
        return values;
    }

    /// <summary>
    /// The first 512 bytes hold 256 16-bit colours. Each output pixel is a byte index into them,
    /// laid out in 192-pixel rows, 240 rows in all.
    /// </summary>
    public static Image Backdrop(byte[] file)
    {
        // The palette alone needs 512 bytes. Pixel data that is missing leaves indices at zero, so
        // those pixels take colour 0.
        if (file.Length < 512) throw new InvalidDataException("MENUBG.BIN is truncated.");
        byte[] indices = new byte[192 * 240];
        int source = 512, destination = 0;
        // Each 32-bit header word says how many 4-byte groups to skip (low half) and then how many
        // to copy as they are (high half). For example, 0x00030002 skips 8 pixels and copies the
        // next 12 bytes.
        for (int chunks = 0; chunks < 6016 && source + 4 <= file.Length; chunks++)
        {
            uint chunk = BitConverter.ToUInt32(file, source);
            source += 4;
            destination += (int)(chunk & 0xFFFF) * 4;
            int copied = (int)(chunk >> 16) * 4;
            for (int i = 0; i < copied && source + i < file.Length; i++)
                if (destination + i < indices.Length) indices[destination + i] = file[source + i];
            destination += copied;
            source += copied;
            // The chunk counter counts the header word plus each copied word, so 6016 limits the
            // total 32-bit words consumed, not the number of headers. Copies are cut off at the
            // end of the file and at the end of the image.
            chunks += copied / 4;
        }
        var image = Image.CreateEmpty(192, 240, false, Image.Format.Rgba8);
        for (int i = 0; i < indices.Length; i++)
        {
            ushort color = BitConverter.ToUInt16(file, indices[i] * 2);
            image.SetPixel(i % 192, i / 192, TitleConversion.ToColor(color, false).ToGodot());
        }
        return image;
    }

    /// <summary>
    /// Label text sits at fixed offsets and is read as NUL-terminated ASCII with leading '#'
    /// removed. The offsets in each list run downward, which sets the order of the output arrays.
    /// </summary>
    public static JsonObject EquipLabels(byte[] menu)
    {
        static string Procedure(byte[] menu, int offset)
        {
            int end = offset; while (end < menu.Length && menu[end] != 0) end++;
            return Encoding.ASCII.GetString(menu, offset, end - offset).TrimStart('#');
        }
        static JsonArray Offsets(byte[] menu, params int[] offsets)
        {
            var values = new JsonArray();
            foreach (int offset in offsets) values.Add(Procedure(menu, offset));
            return values;
        }
        var pages = new JsonArray();
        int cursor = 0x88D4;
        // Each page entry starts with 0xFB followed by one byte that is skipped. Its text runs
        // until the next 0xFB or a zero. The loop stops at the first position that does not start
        // a new entry, or once three pages are kept.
        while (cursor + 1 < menu.Length && menu[cursor] == 0xFB && pages.Count < 3)
        {
            cursor += 2;
            int start = cursor;
            while (cursor < menu.Length && menu[cursor] != 0xFB && menu[cursor] != 0) cursor++;
            var name = new byte[cursor - start + 1];
            // The copied bytes get an extra 0xE7 byte at the end before being passed to Decode.
            Array.Copy(menu, start, name, 0, cursor - start); name[^1] = 0xE7;
            string text = DialogueConversion.Decode(name, 0).Text;
            // An entry that decodes to "/" is dropped and does not count toward the three-page
            // limit.
            if (text != "/") pages.Add(text);
        }
        return new()
        {
            ["classes"] = Offsets(menu, 152, 144, 136, 124, 116, 108),
            ["affinities"] = Offsets(menu, 96, 88, 80, 72, 64, 56, 48),
            ["types"] = Offsets(menu, 40, 32, 20),
            ["weapon"] = Offsets(menu, 176, 168, 228, 216, 240),
            ["armour"] = Offsets(menu, 200, 184, 240),
            ["stats"] = Offsets(menu, 268, 252, 240),
            ["org_eqp"] = Procedure(menu, 280), ["dp"] = Procedure(menu, 292), ["pp"] = Procedure(menu, 296),
            ["pages"] = pages,
        };
    }

    public static JsonObject ContainerMenu(byte[] menu)
    {
        // Unlike the other ASCII readers, this one also removes leading '$' characters. It reads
        // to the end of the file when no NUL follows.
        string Ascii(int at)
        {
            int end = at;
            while (end < menu.Length && menu[end] != 0) end++;
            return Encoding.ASCII.GetString(menu, at, end - at).TrimStart('$', '#');
        }
        // Seven 16-bit limits at 0x7144. The seven category labels that follow are read from fixed
        // offsets in descending order.
        var limits = new JsonArray(); for (int i = 0; i < 7; i++) limits.Add(BitConverter.ToUInt16(menu, 0x7144 + i * 2));
        var categories = new JsonArray();
        foreach (int at in new[] { 344, 336, 328, 320, 312, 304, 296 }) categories.Add(Ascii(at));
        return new()
        {
            ["strings"] = MenuStrings(menu, 0x6D2C),
            ["limits"] = limits,
            ["categories"] = categories,
            ["container"] = Ascii(272), ["bag"] = Ascii(284), ["slash"] = Ascii(352), ["ok"] = Ascii(508),
            ["buttons"] = new JsonArray { Ascii(512), Ascii(520), Ascii(528) },
        };
    }

    public static JsonObject GadgetBag(byte[] menu)
    {
        // When no NUL follows the offset, IndexOf returns -1, and Math.Max turns the length into
        // 0, so the label is empty rather than running to the end of the file.
        string Ascii(int at) { int end = Array.IndexOf(menu, (byte)0, at); return Encoding.ASCII.GetString(menu, at, Math.Max(0, end - at)); }
        var categories = new JsonArray(); foreach (int at in new[] { 380, 372, 364, 356, 348, 344, 336 }) categories.Add(Ascii(at));
        return new()
        {
            ["title"] = Ascii(420), ["categories"] = categories, ["slash"] = Ascii(432), ["get"] = Ascii(436), ["all"] = Ascii(440), ["end"] = Ascii(444),
        };
    }
}
