/*
 * Builds a 9 by 13 point cloth lattice from a texture's alpha, meshes and shades it, and hands the
 * points, masses, pins and links to a natively instantiated solver object. Configure must run
 * first: it derives the lattice, creates the mesh and material, then binds colliders, the material
 * and the configuration on the solver. Advance then steps the solver and moves the node to the
 * root. The shader places each vertex from the cloth_points uniform rather than from mesh
 * positions. The UV clamp keeps v=1 in cell row 11: UV (1,1) gives cell (7,11), index 106, and
 * i+10 is 116, the last point.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace CalnoDex;

/// <summary>
/// Lattice cloth stepped by a native solver. Texture alpha governs drawing and the simulated cells.
/// </summary>
public partial class PaintedCloth3D : MeshInstance3D
{
	private static readonly Godot.Shader ClothShader = new(){Code="shader_type spatial;\nrender_mode unshaded, cull_disabled, depth_draw_opaque;\nuniform sampler2D pigment : source_color, filter_linear_mipmap, repeat_disable;\nuniform vec3 cloth_points[117];\nuniform vec3 cloth_origin = vec3(0.0);\nvoid vertex() {\n vec2 address = clamp(UV, vec2(0.0), vec2(0.99999))*vec2(8.0,12.0);\n ivec2 cell = ivec2(floor(address));\n vec2 blend = fract(address);\n int i = cell.y*9+cell.x;\n VERTEX = mix(mix(cloth_points[i],cloth_points[i+1],blend.x),mix(cloth_points[i+9],cloth_points[i+10],blend.x),blend.y)-cloth_origin;\n}\nvoid fragment() {\n vec4 paint = texture(pigment,UV);\n ALBEDO = paint.rgb;\n ALPHA = paint.a;\n ALPHA_SCISSOR_THRESHOLD = 0.15;\n}"};
	private static readonly StringName ShaderPigment = "pigment";
	private static readonly StringName AdvanceMethod = "advance";
	private static readonly StringName BindSurfaceMethod = "bind_surface";
	private static readonly StringName BindCollidersMethod = "bind_colliders";

	/// <summary>
	/// Rest positions of the 117 points in local space, filled by Configure.
	/// </summary>
	public Vector3[] LocalRest = Array.Empty<Vector3>();

	public int[] Pins = Array.Empty<int>();

	/// <summary>
	/// One entry per point: 1 for active points, 0 for inactive and pinned ones.
	/// </summary>
	public float[] InverseMass = Array.Empty<float>();

	/// <summary>
	/// Each entry packs point index, other index, rest length and stiffness.
	/// </summary>
	public readonly List<Vector4> Links = [];

	/// <summary>
	/// One flag per point; 1 when any adjacent cell was found painted.
	/// </summary>
	public byte[] Active = Array.Empty<byte>();

	public string TexturePath = "";

	public Godot.Collections.Array Arrays = new();

	public GodotObject Simulation = (GodotObject)ClassDB.Instantiate("NativePaintedCloth");

	public bool Frozen;

	/// <summary>
	/// Accumulated solve time and call count; their ratio is the mean microseconds per Advance.
	/// </summary>
	public ulong SolveUsec, SolveCalls;

	public void Configure(Texture2D texture, double pixelSize, Vector2 rootPixel,
		Godot.Collections.Array<Vector4> colliderStarts, Godot.Collections.Array<Vector3> colliderEnds)
	{
		Image Alpha = texture.GetImage();
		if (Alpha.IsCompressed() && Alpha.Decompress() != Error.Ok)
			throw new InvalidOperationException("Fabric alpha must be readable");
		Vector2 Source = (Vector2)Alpha.GetSize();
		List<Vector3> Rest = [];
		List<int> Pins = [];
		List<float> Mass = [];
		Links.Clear();
		Active = new byte[117];
		List<Vector2> TextureCoordinates = [];
		List<int> Indices = [];
		const int columns=9;
		const int surfaceRows=12;
		const int atlasRows=13;
		for(int R=0;R<atlasRows;R++)for(int C=0;C<columns;C++){
			// Row 12 reaches v=1, so the 13 rows span the 12 surface cells.
			Vector2 Coordinate=new(C/(columns-1f),R/(float)surfaceRows);
			TextureCoordinates.Add(Coordinate);
			// Pixel offsets from rootPixel scaled to world units, with Y flipped; e.g. 64 px wide,
			// root x 32, size 0.01 puts column 0 at x -0.32.
			Rest.Add(new Vector3((float)((Coordinate.X*Source.X-rootPixel.X)*pixelSize),(float)((rootPixel.Y-Coordinate.Y*Source.Y)*pixelSize),0));
		}
		for(int R=0,row=0;R<surfaceRows;R++,row++)for(int C=0,column=0;C<columns-1;C++,column++){
			bool V=false;
			// A 3x3 probe at half-cell steps marks every cell that carries visible paint.
			for(int x=0;x<3;x++)for(int y=0;y<3;y++){Vector2 P=(new Vector2(column,row)+new Vector2(x,y)*0.5f)/new Vector2(8f,12f)*Source;V|=Alpha.GetPixel(Math.Clamp((int)P.X,0,Alpha.GetWidth()-1),Math.Clamp((int)P.Y,0,Alpha.GetHeight()-1)).A>0.15;}
			// A painted cell emits two triangles and activates its four corners.
			if(V){int i=R*columns+C;Indices.AddRange([i,i+1,i+columns,i+1,i+1+columns,i+columns]);foreach(int X in new[]{i,i+1,i+columns,i+1+columns})Active[X]=1;}
		}
		for(int i=0;i<117;i++)Mass.Add(Active[i]);
		// Each column pins its first active point in rows 0 or 1 and zeroes its inverse mass;
		// columns with neither get no pin.
		for(int C=0;C<9;C++)for(int R=0;R<2;R++){int i=R*9+C;if(Active[i]>0){Pins.Add(i);Mass[i]=0;break;}}
		if(Pins.Count<2)throw new InvalidOperationException("Fabric requires a broad attachment seam");
		// Structural, shear and bend links join only active points.
		for(int Row=0;Row<atlasRows;Row++)for(int Column=0;Column<columns;Column++){
			int Index=Row*columns+Column; if(Active[Index]==0)continue;
			Vector2I[] Neighbours=[new(1,0),new(0,1),new(1,1),new(-1,1),new(2,0),new(0,2)];
			foreach(Vector2I Offset in Neighbours){Vector2I Other=new Vector2I(Column,Row)+Offset; if(Other.X<0||Other.X>=columns||Other.Y>=atlasRows)continue;int OtherIndex=Other.Y*columns+Other.X; if(Active[OtherIndex]==0)continue;
				// Offsets of length squared 4 are bend links (0.008), diagonals shear (0.65),
				// others structural (1).
				float Stiffness=Offset.LengthSquared()>2?.008f:(Offset.LengthSquared()==2?.65f:1); Links.Add(new Vector4(Index,OtherIndex,Rest[Index].DistanceTo(Rest[OtherIndex]),Stiffness));}
		}
		LocalRest=Rest.ToArray();this.Pins=Pins.ToArray();InverseMass=Mass.ToArray();
		// Slots 0, 4 and 12 are Godot's vertex, UV and index arrays.
		Arrays.Resize(13);Arrays[0]=LocalRest;Arrays[ 4]=TextureCoordinates.ToArray();Arrays[12]=Indices.ToArray();
		var Mesh = new ArrayMesh();Mesh.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles,Arrays,null,null,Godot.Mesh.ArrayFormat.FlagUseDynamicUpdate);this.Mesh=Mesh;
		ShaderMaterial Material = new(){Shader=ClothShader};Material.SetShaderParameter(ShaderPigment, texture);
		MaterialOverride=Material;Simulation.Call(BindCollidersMethod, colliderStarts, colliderEnds);
		Simulation.Call(BindSurfaceMethod, Material);
		// Vertices move in the shader, so the rest bounds grown by 1 serve as the culling box.
		CastShadow=ShadowCastingSetting.Off;Aabb Box=new(LocalRest[0],Vector3.Zero);foreach(var P in LocalRest)Box=Box.Expand(P);CustomAabb=Box.Grow(1);
		// Top-level with identity transform, so parent motion reaches the cloth only through
		// Advance.
		TopLevel=true;GlobalTransform=Transform3D.Identity;
		Simulation.Call("configure", LocalRest,InverseMass,this.Pins,Links.ToArray());}

	public override void _Notification(int what)
	{
		// Frees the native solver with the node.
		if(what == NotificationPredelete)Simulation.Dispose();
	}

	public void Advance(Vector3 root, Basis orientation, int steps, double blend, Vector3 air, int colliderCount)
	{
		var Started = Time.GetTicksUsec();
		Simulation.Call(AdvanceMethod,root,orientation.X,orientation.Y,
			orientation.Z,steps,blend,air,colliderCount,Frozen);
		// The shader subtracts cloth_origin to match this node position.
		GlobalPosition=root;
		SolveUsec += Time.GetTicksUsec()-Started; SolveCalls++;
	}
}
