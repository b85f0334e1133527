/*
 * Mutable bar data; File stays -1 for bars the presenter treats as non-file.
 */
namespace Solderen.Games.Vagrant.Field;

public sealed class MemoryCardElement
    {
    public int X, Y, Width, Height = 12, Target, Inner, Outer, File = -1;
    public bool Selected;
    public string Text = "";
    public MemoryCardMotion Motion = MemoryCardMotion.Still;
    }
