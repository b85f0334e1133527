/*
 * Immutable jump settings: animation name, takeoff ticks, per-tick velocity and gravity, optional
 * Hz.
 */
namespace CalnoDex.World;

public sealed record CharacterJump(
	string Animation,
	double TakeoffTicks,
	double VelocityPerTick,
	double GravityPerTick,
	double? Hz);
