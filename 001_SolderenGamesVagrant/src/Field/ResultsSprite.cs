namespace Solderen.Games.Vagrant.Field;

/// <summary>A sprite on the results screen's texture page: its texture rectangle, page and colour lookup table.</summary>
public readonly record struct ResultsSprite(int U, int V, int Width, int Height, int Page, int Clut);
