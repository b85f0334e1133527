/*
 * Holds the field menu's selection, naming, item, box and setup state, plus small static readers
 * that pull integers and string lists out of Godot dictionaries and fall back to 0 or empty when a
 * record, key or element is absent. Several helpers turn yes/no checks into 0/1 flags, and others
 * turn ability ids into display names.
 */
using Godot;
using Godot.Collections;
using System;
using System.Collections.Generic;

namespace Solderen.Games.Vagrant.Scenes.Field;

public sealed partial class FieldMenu : PanelContainer
{
    public static readonly string[] Rows =
        ["Magic", "Break Arts", "Battle Abilities", "Items", "Status", "Map", "Data", "Options", "Score", "Quick Manual"];

    private static readonly int[] SlotLimbs = [0, -3, 0, 1, 2, 3, 4, -1];
    private int _topic = -1;
    private int _row = 3;
    private int _page = -1;

    private readonly List<Dictionary> _assemblyGems = new List<Dictionary>();

    private readonly char[] _nameLetters = new char[20];
    private int _nameCommand = -1;
    private int _nameAnswer = -1;
    private string _nameCandidate = "";
    private string _note = "";
    private readonly HashSet<string> _chestHeld = new HashSet<string>();
    private int _category = 7;
    private int _magicClass = -1;
    private int _itemAction = -1;
    private readonly List<int> _reclaimable = new List<int>();
    private int _boxAction = -1;
    private string _boxRefusal = "";
    private readonly List<Variant> _boxEntries = new List<Variant>();
    private readonly List<int> _pending = new List<int>();
    /// <summary>
    /// Twelve rows of four integers each.
    /// </summary>
    static readonly int[][] StatusMoves =
        [[10, 1, 10, 0], [0, 2, 10, 1], [1, 3, 10, 2], [2, 4, 10, 3], [3, 5, 10, 4], [4, 6, 10, 5], [5, 7, 13, 6],
            [6, 8, 13, 7], [7, 8, 13, 8], [9, 11, 9, 10], [10, 0, 9, 0], [9, 13, 11, 0]];
    static readonly int[] ShortcutClasses = [1, 2, 0, 3];

    private int _defencePage = -1;
    private string _actionRefusal = "";
    private readonly List<Godot.CanvasItem> _pictures = [];
    private readonly System.Collections.Generic.Dictionary<string,Godot.Texture2D> _pictureTextures = [];

    private int _setup = -1;
    private string _setupNote = "";
    private int _abilityKind = -1;
    private string _learned = "";

    /// <summary>
    /// A missing key yields an empty Godot array, so the result is an empty string array rather
    /// than a failure.
    /// </summary>
    static string[] LabelsOf(string key, Dictionary labels) => labels.GetValueOrDefault(key, new Godot.Collections.Array()).AsStringArray();

    /// <summary>
    ///     The first <paramref name="count" /> integers of <paramref name="key" />'s list, in order; 0 where
    ///     the record is absent or the list short.
    /// </summary>
    internal static int[] IntsOf(Dictionary record, string key, int count)
    {
        // Slots the list does not reach keep their default 0.
        var values = new int[count];
        // A null record gives null here, and the null-coalesce swaps in an empty array, so the
        // loop below runs zero times.
        var all = (record == null ? null : record.GetValueOrDefault(key, new Godot.Collections.Array()).AsGodotArray())
                   ?? new Godot.Collections.Array();
        // Bounded by both count and the list length: count 3 over [5, 7] gives [5, 7, 0], and
        // count 1 over [5, 7] gives [5].
        for (var i = 0; i < count && i < all.Count; i++) values[i] = all[i].AsInt32();
        return values;
    }

    /// <summary>
    ///     The integer under <paramref name="key" />; 0 when the record is absent or does not name it.
    /// </summary>
    internal static int IntOf(Dictionary record, string key)
        => record == null ? 0 : record.GetValueOrDefault(key, 0).AsInt32();

    /// <summary>
    ///     Two pieces' totals for <paramref name="key" />.
    /// </summary>
    internal static int SumOf(Dictionary a, Dictionary b, string key)
        => IntOf(a, key) + IntOf(b, key);

    /// <summary>
    ///     The first element of a list; 0 when the list is absent or empty.
    /// </summary>
    internal static int FirstOf(Godot.Collections.Array r)
        => r == null || r.Count <= 0 ? 0 : r[0].AsInt32();

    /// <summary>
    ///     A piece's value for <paramref name="key" /> plus the worn accessory's.
    /// </summary>
    private static int BonusOf(string key, Dictionary piece, Dictionary wornAccessory)
        => IntOf(piece, key) + IntOf(wornAccessory, key);

    /// <summary>
    /// 1 when the view refuses teleport slot i and 0 when it allows it, so the result works as a
    /// numeric greyed-out flag, like the two helpers below.
    /// </summary>
    private int TeleportGreyed(int i) => _view.CanTeleport(i) ? 0 : 1;

    private int SpellGreyed(int id) => SpellCastable(id) ? 0 : 1;

    private int ArtGreyed(int a) => ArtUsable(a) ? 0 : 1;

    private static string UnlockText(int i, Godot.Collections.Array unlock)
    {
        // An index past the end gives empty text instead of an out-of-range read.
        if (i >= unlock.Count) return "";
        var message = unlock[i];
        // Each unlock entry is read as a dictionary, and its "text" value replaces the entry.
        message = message.AsGodotDictionary()[(Variant)"text"];
        return message.AsString();
    }

    /// <summary>
    /// With cursor 0 only ids below 40 count as on the page, and any other cursor takes ids from 40
    /// up, so id 40 shows only when the cursor is not 0.
    /// </summary>
    private bool OnPage(int id) => _cursor == 0 ? id < 40 : id >= 40;

    /// <summary>
    /// Id 0 shows "-". Other ids are looked up by their decimal string in the "abilities" data, and
    /// an unlisted id 7 or a record without "name" falls back to "action 7".
    /// </summary>
    private string ActionName(int id)
        => id != 0
            ? _view.Content.Data("abilities").GetValueOrDefault(id.ToString(), new Dictionary()).AsGodotDictionary()
                .GetValueOrDefault("name", $"action {id}").AsString()
            : "-";
}
