/*
 * Declares FieldScene's private nested data holders: material bindings for a mesh, ribbon drawing
 * state, rim copy lists, per-surface mesh arrays, corner and triangle records, and a rounding job
 * description. The shown members only store values, and SurfaceArrays only copies fields in and
 * out.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace CalnoDex.World;

public partial class FieldScene : Node3D
{
	private sealed class OrderBinding
	{
		public required Material Source;
		public required ShaderMaterial Ordered;
		public required Material Override;
		public required Mesh Mesh;
		/// <summary>
		/// Defaults to an empty string, so it is not null unless a caller assigns null.
		/// </summary>
		public string Variant = "";
	}

	private sealed class SpriteRibbon
	{
		public required string Owner;
		public required SpriteRibbonSpec Spec;
		public required Vector2[] Current;
		public required MeshInstance3D[] Drawings;
		public required ImmediateMesh[] Meshes;
		public required StandardMaterial3D Material;
		/// <summary>
		/// Each ribbon instance gets its own two-element array.
		/// </summary>
		public Vector2[] Corners = new Vector2[2];
		public bool Started;
		public int FrontSegments;
		public int BehindSegments;
	}

	private sealed class Rim
	{
		/// <summary>
		/// Each entry pairs a source mesh instance with its copy.
		/// </summary>
		public readonly List<(MeshInstance3D Source, MeshInstance3D Copy)> Copies = [];
		public readonly List<ShaderMaterial> Materials = [];
	}

	private sealed record SurfaceArrays
	{
		public Vector3[] Vertices { get; init; }
		public Vector3[] Normals { get; init; }
		public Vector2[] Uvs { get; init; }
		public Godot.Color[] Colors { get; init; }
		/// <summary>
		/// Lights and Order default to null in the constructor, so readers must treat both as
		/// optional.
		/// </summary>
		public float[] Lights { get; init; }
		public float[] Order { get; init; }

		public SurfaceArrays(
			Vector3[] Vertices,
			Vector3[] Normals,
			Vector2[] Uvs,
			Godot.Color[] Colors,
			float[] Lights = null,
			float[] Order = null)
		{
			this.Vertices = Vertices;
			this.Normals = Normals;
			this.Uvs = Uvs;
			this.Colors = Colors;
			this.Lights = Lights;
			this.Order = Order;
		}

		/// <summary>
		/// Lets callers unpack all six arrays positionally, for example var (v, n, uv, c, l, o) =
		/// arrays; l and o may come out null.
		/// </summary>
		public void Deconstruct(
			out Vector3[] Vertices,
			out Vector3[] Normals,
			out Vector2[] Uvs,
			out Godot.Color[] Colors,
			out float[] Lights,
			out float[] Order)
		{
			Vertices = this.Vertices;
			Normals = this.Normals;
			Uvs = this.Uvs;
			Colors = this.Colors;
			Lights = this.Lights;
			Order = this.Order;
		}
	}

	private readonly record struct ModelCorner(
		int Vertex,
		Vector2 Uv,
		Godot.Color Color,
		Vector3 Normal = default,
		Vector3 Light = default,
		ModelOrderCorners Order = default);

	private readonly record struct ModelOrderCorners(
		Vector4 A,
		Vector4 B,
		Vector4 C);

	private readonly record struct ModelTriangle(
		ModelCorner A,
		ModelCorner B,
		ModelCorner C,
		int Surface,
		bool Refine,
		int Tube = -1,
		bool Band = false);

	private sealed class RoundingJob
	{
		public string Key = "";
		public int Model;
		public int Surfaces;
		public float Scale;
		/// <summary>
		/// Unlike Key, Previous has no initializer and stays null until assigned.
		/// </summary>
		public string Previous;
		public bool Restore;
		public SurfaceSource[] Sources;
		public Material[] Materials;
		public ModelCurvatureReport Report;
		public Error Result;
		public ArrayMesh Mesh;
	}

	/// <summary>
	/// Lights and Order default to null when omitted.
	/// </summary>
	private sealed record SurfaceSource(
		Vector3[] Vertices,
		Vector2[] Uvs,
		Godot.Color[] Colors,
		int[] Indices,
		bool Shape,
		float[] Lights = null,
		float[] Order = null);
}
