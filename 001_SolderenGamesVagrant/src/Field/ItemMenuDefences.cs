/*
 * Holds a defences menu state; with-expressions copy array references, not array contents.
 */
namespace Solderen.Games.Vagrant.Field;

public sealed record ItemMenuDefences(int Page, string[] Pages, bool[] Enabled, string[] Labels, int[] Values, int Row);
