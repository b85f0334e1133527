/*
 * Pairs a limb name with integer Condition and Bone values.
 */
namespace Solderen.Games.Vagrant.Field;

public sealed record ItemMenuStatusLimb(string Name, int Condition, int Bone);
