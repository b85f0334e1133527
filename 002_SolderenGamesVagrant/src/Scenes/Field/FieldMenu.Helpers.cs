using System;
using System.Linq;
using Godot;
using Dictionary = Godot.Collections.Dictionary;

namespace Solderen.Games.Vagrant.Scenes.Field;

public sealed partial class FieldMenu
{
    /// <summary>The menu's sound effects, played as effect_{id}.</summary>
    static class Sounds
    {
        public const int cursor = 4, select = 5, cancel = 6, error = 7, score = 13, sell = 28;
    }

    /// <summary>
    /// A record's number under key, plus the second record's when one is given (a blade and its
    /// grip add up). A missing record or key reads as 0.
    /// </summary>
    static int Number(Dictionary record, string key, Dictionary other = null)
        => (record != null && record.TryGetValue(key, out Variant value) ? value.AsInt32() : 0)
           + (other != null ? Number(other, key) : 0);

    /// <summary>The first count numbers of a record's list under key; missing ones read as 0.</summary>
    static int[] Numbers(Dictionary record, string key, int count)
    {
        var numbers = new int[count];
        if (record != null && record.TryGetValue(key, out Variant value))
        {
            var list = value.AsGodotArray();
            for (int i = 0; i < count && i < list.Count; i++) numbers[i] = list[i].AsInt32();
        }
        return numbers;
    }

    /// <summary>The label list under key; none when the labels lack it.</summary>
    static string[] Strings(string key, Dictionary labels)
        => labels.TryGetValue(key, out Variant value) ? value.AsGodotArray().Select(entry => entry.AsString()).ToArray() : [];

    /// <summary>The largest number in a list, 0 for an empty or missing one.</summary>
    static int Largest(Godot.Collections.Array values)
    {
        int largest = 0;
        if (values != null)
            foreach (Variant value in values) largest = Math.Max(largest, value.AsInt32());
        return largest;
    }

    /// <summary>
    /// What a piece of armour adds to one stat, with the worn accessory's share on top (none is
    /// passed for the accessory's own slot).
    /// </summary>
    static int Bonus(string key, Dictionary armour, Dictionary labels, Dictionary accessory)
        => Number(armour, key) + Number(accessory, key);
}
