/*
 * Declares the camera curve, ease, part, shake and track enums, the camera completion callback,
 * and a mutable binding struct.
 */
using Godot;
using System;
using System.Collections.Frozen;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using CalnoDex.Flow;

namespace CalnoDex.World
{
    public enum CameraCurve : byte { Linear, Approach, Smoothstep }

    public enum CameraEaseShape : byte { Linear, Out, InOut, In }

    public enum CameraPart : byte { Eye, Target, Scale, Orbit, Pitch, Focal, Projection, Roll }

    /// <summary>The position tracks read as the camera's yaw: the eye's and the target's.</summary>
    public enum CameraAxis : byte { Yaw = CameraPart.Eye, YawTarget = CameraPart.Target }

    public enum CameraShakeEnvelope : byte { Steady, Fall, Swell, Rise, HorizontalTilt }

    public enum CameraShakePattern : byte { Random, Alternate }

    public enum CameraShakeSpace : byte { World, View }

    public enum CameraTrackKind : byte { Position, Scalar, Motion }

    public delegate void CameraCompletion(in PresentationReceipt receipt, bool interrupted);

    /// <summary>
    /// This is a mutable struct, so editing a copy taken from a list indexer or a foreach leaves
    /// the stored binding unchanged. Its default has Active false, null actor names, zero vectors
    /// and counters, and Curve set to Linear, because Linear is value zero.
    /// </summary>
    public struct CameraBinding
    {
        public bool    Active;
        /// <summary>
        /// Either name may be null.
        /// </summary>
        public string? Actor, Other;
        public Vector3 Position;
        public Vector3 Start, Current;
        public Vector3 Step;
        public float   Height;
        public int     Tick, Duration;
        public int     Period;
        public int     Group;
        public bool    Settled;
        public CameraCurve Curve;
    }
}
