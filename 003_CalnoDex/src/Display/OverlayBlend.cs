namespace CalnoDex.Display;

/// <summary>How an overlay, or one item of a layer, is put over what lies below it.</summary>
public enum OverlayBlend
{
    /// <summary>An item takes the blend of the overlay it is drawn on.</summary>
    Normal,
    /// <summary>Replaces what is below; alpha is ignored.</summary>
    Opaque,
    /// <summary>Mixes by the source alpha.</summary>
    Alpha,
    /// <summary>Adds the source colour.</summary>
    Additive,
    /// <summary>Multiplies what is below by the source colour.</summary>
    Multiply,
}
