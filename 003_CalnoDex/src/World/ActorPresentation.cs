using Godot;

namespace CalnoDex.World;

/// <summary>How an actor is presented: whether its image is mirrored, whether its direction is mirrored, and its scale and rotation angles.</summary>
public readonly record struct ActorAppearance(bool Mirrored, bool DirectionMirror, Vector3 Scale, Vector3 Angles);

/// <summary>One recorded point of an actor's path: its position, heading and layer, the animation it played and whether it was jumping.</summary>
public readonly record struct ActorTrailPoint(Vector3 Position, float Heading, int Layer, string Animation, bool Jumping);
