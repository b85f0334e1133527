/*
 * Groups container menu strings, counts and limits; record equality compares the arrays by
 * reference, not by contents.
 */
namespace Solderen.Games.Vagrant.Field;

public sealed record ItemMenuContainer(string[] Categories, int[] BagCounts, int[] BagLimits, int[] BoxCounts, int[] BoxLimits, string BagWord, string BoxWord, string Slash, string Ok, string[] Buttons, (string Question, string Yes, string No, int Answer)? Confirm, string Empty);
