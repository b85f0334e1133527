using System.Numerics;

namespace Solderen.Games.Vagrant.Field;

public sealed class RoomTrap
{
    public int X;
    public int Z;
    public int Level;
    public int Type;
    public int Location;
    public int Fade;
    public bool Revealed;
}

/// <summary>
/// A trap panel as handed to drawing: floor X and Z, with its fade and frame.
/// </summary>
public readonly record struct TrapPanelDraw(int X, int Z, int Fade, int Frame);

/// <summary>
/// The result of walking onto a trap panel: whether it was a save point and its location, or the trap's type
/// and action.
/// </summary>
public readonly record struct TrapStepResult(bool IsSavePoint, int SavePointLocation, int TrapType, int TrapActionId);
