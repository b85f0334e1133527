namespace CalnoDex.World;

/// <summary>The field screen the background, its pictures and its dialogue boxes are laid out on.</summary>
public static class FieldBackground
{
    /// <summary>The PS1 field display: 320 pixels across, 224 lines.</summary>
    public static readonly (int X, int Y) Size = (320, 224);
}
