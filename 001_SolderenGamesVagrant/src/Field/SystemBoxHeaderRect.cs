namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// A one-line page's header frame inside the <c>labels</c> atlas.
/// </summary>
public readonly record struct SystemBoxHeaderRect(int X, int Y, int Width, int Height);
