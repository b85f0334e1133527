/*
 * Immutable camera snapshot: position, basis axes, both view matrices, field of view, near plane
 * and VisibleLines.
 */
using System.Numerics;

namespace Solderen.Games.Vagrant.Field;

public readonly record struct EffectViewCamera(
    Vector3 GlobalPosition,
    Vector3 Right,
    Vector3 Up,
    Vector3 Forward,
    Matrix4x4 WorldToEye,
    Matrix4x4 EyeToWorld,
    float FovDegrees,
    float Near,
    float VisibleLines);
