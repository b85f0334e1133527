using System.Numerics;

namespace Solderen.Games.Vagrant.Battle;

/// <summary>Floating number above a target (screen space).</summary>
public readonly record struct HudDamageNumber(Vector2 ScreenPos, int Value, int Age);
