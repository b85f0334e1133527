/*
 * Copies both layer lists, sorts each once, and answers membership queries by binary search.
 * Negative IDs are rejected when the rules are built.
 */
using System;

namespace CalnoDex.World;

/// <summary>
/// Sorted sets of disabled and unrestricted collision layer IDs.
/// </summary>
public sealed class CollisionLayerRules
{
	private readonly int[] _disabled;
	private readonly int[] _unrestricted;
	public CollisionLayerRules(ReadOnlySpan<int> disabled, ReadOnlySpan<int> unrestricted)
	{
		_disabled = disabled.ToArray();
		_unrestricted = unrestricted.ToArray();
		Array.Sort(_disabled);
		Array.Sort(_unrestricted);
		// After sorting, index 0 holds the smallest ID, so checking it alone rejects any negative
		// ID; empty lists pass.
		if ((_disabled.Length != 0 && _disabled[0] < 0) || (_unrestricted.Length != 0 && _unrestricted[0] < 0))
			throw new ArgumentException("Collision layer IDs must be nonnegative.");
	}
	/// <summary>
	/// Binary search is only valid because the constructor sorted the array; duplicate IDs still
	/// report as present.
	/// </summary>
	public bool Disabled(int layer) => Array.BinarySearch(_disabled, layer) >= 0;
	public bool Unrestricted(int layer) => Array.BinarySearch(_unrestricted, layer) >= 0;
}
