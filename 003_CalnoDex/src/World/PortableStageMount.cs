using System;

namespace CalnoDex.World;

/// <summary>
/// A 3D stage the host made for a game, holding one field presentation. Disposing it removes the
/// stage and what it shows.
/// </summary>
public abstract class PortableStageMount : IDisposable
{
    /// <summary>The field shown on this stage.</summary>
    public abstract IPortableFieldPresentation Field { get; }

    public abstract void SetVisible(bool visible);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) { }
}
