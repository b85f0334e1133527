/*
 * Declares immutable command records, each passing its actor name to the ActorCommand base and
 * carrying parameters for walking, clip playback, routes, reshaping, swaying, rim effects or
 * waiting on an activity.
 */
using System.Collections.Generic;
using Godot;
using CalnoDex.Data;

namespace CalnoDex.World;

/// <summary>
/// Heading is nullable and so may be absent; timing is given as frames per unit of distance and per
/// turn.
/// </summary>
public sealed record ActorWalkTo(
    string Actor,
    Vector3 Destination,
    bool Relative,
    float? Heading,
    float FramesPerUnit,
    float FramesPerTurn) : ActorCommand(Actor);

/// <summary>
/// Play a character's animation clip by name.
/// </summary>
public sealed record ActorClip(
    string Actor,
    string Clip,
    bool Queue,
    bool? Loop,
    float BlendSeconds,
    float StartSeconds) : ActorCommand(Actor);

public sealed record ActorRouteTo(
    string Actor,
    Vector3[] Points,
    float Speed) : ActorCommand(Actor);

/// <summary>
/// Angles and Scale are both nullable, so either part of the reshape can be left out.
/// </summary>
public sealed record ActorReshape(
    string Actor,
    Vector3? Angles,
    bool Relative,
    float FramesPerTurn,
    Vector3? Scale,
    float Frames) : ActorCommand(Actor);

public sealed record ActorSway(
    string Actor,
    int Period) : ActorCommand(Actor);

public sealed record ActorRimCommand(
    string Actor,
    Vector3 Offset,
    float Push,
    Color? Tint) : ActorCommand(Actor);

public sealed record ActorWait(
    string Actor,
    ActorActivity Activity) : ActorCommand(Actor);
