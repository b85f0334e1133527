using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// Vertices and Edges are arrays, so record equality compares them by reference, not by contents.
/// </summary>
public sealed record CurvedProfile(Vector3 Center, Vector3 Normal, float Radius,
                                   float SegmentTurn, CurvedProfileKind Kind,
                                   bool Closed, int[] Vertices, (int A, int B)[] Edges);

public sealed class ModelCurvatureReport
{
        /// <summary>The model's curved profiles.</summary>
        public readonly List<CurvedProfile> Profiles = [];

        /// <summary>The model's enclosure profiles.</summary>
        public readonly List<CurvedProfile> Enclosures = [];

        public int EligibleFaces;
        public int CurvedFaces;
        public int GroundFaces;
        /// <summary>
        /// In degrees: 30 gives log2(4) = 2 subdivisions, any positive turn up to 15 gives 1, and
        /// anything above 30 is clamped to 3.
        /// </summary>
        public float MaxSegmentTurn;
        /// <summary>
        /// Only Profiles counts here; Enclosures and the face counts do not make a model curved.
        /// </summary>
        public bool Curved => Profiles.Count > 0;

        /// <summary>Subdivision levels for the model, 1–3, from the largest segment turn measured
        /// against a 7.5° step; 0 when there is no turn.</summary>
        public int Subdivisions => MaxSegmentTurn <= 0 ? 0
                : Math.Clamp((int)Math.Ceiling(Math.Log2(MaxSegmentTurn / 7.5f)), 1, 3);

        /// <summary>One component label per triangle.</summary>
        public int[] Component = [];

        /// <summary>One entry per component, indexed like the component labels.</summary>
        public readonly List<ExactReason> Components = [];
}
