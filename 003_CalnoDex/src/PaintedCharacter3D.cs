/*
 * Configure turns Godot dictionaries into a joint table, per-clip joint positions, and one
 * camera-facing shader plane per painted part, with one projection per authored view. Each frame,
 * _Process picks the view from the node-to-camera direction projected onto the ground plane. It
 * samples the active clip at a phase driven by idle time or travelled distance, and projects the
 * joints onto the camera axes. It then builds per-segment affine bases that carry the painted
 * rectangle onto those projected joints, and uploads them as shader uniforms.
 * PoseGroundedLocomotion supplies distance and speed, and _Process does nothing until Configure
 * has set a view count. Texture and uniform wrappers are released on predelete.
 */
using System;
using System.Collections.Generic;
using Godot;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;

namespace CalnoDex;

// Lifts a hand-painted character into 3D by carrying its 2D source art on
// camera-facing planes. Viewing angle selects the source painting.
public partial class PaintedCharacter3D : Node3D
{
	// Source data:
	// source = { views = [{ angle, texture, parts = { name = { visible?,
	//   texture?, rect, joints?, anchors, depth?, alpha_window?,
	//   alpha_feather? }}}],
	//   parts = { name = { joints, lengths, widths? or width?, rigid_tip? }}}
	// animation = { clips = { name = { duration, stride?,
	//   frames = [{ joint = [x, y, z], ... }] }}}
	// "idle" advances with time over duration; other clips advance with the
	// travelled distance over stride.
	public Joint[] Joints
	{
		get; private set;
	} = [];

	/// <summary>
	/// One MeshInstance3D child per part, keyed by the part's name in the source dictionary.
	/// </summary>
	public readonly Dictionary<string, MeshInstance3D> Surfaces = new();
	/// <summary>
	/// Keyed by the panel's texture path, or by the view's angle string when the panel has none.
	/// Views and parts using the same key share one loaded image.
	/// </summary>
	public readonly Dictionary<string, PaintTexture> Textures = new();

	/// <summary>
	/// _Process indexes this with Motion, so Motion must always name a configured clip.
	/// </summary>
	private readonly Dictionary<string, Clip> _clips = new(StringComparer.Ordinal);
	private Part[] _parts = [];
	/// <summary>
	/// Stays zero until Configure runs; _Process returns early while it is zero.
	/// </summary>
	private int _viewCount;

	/// <summary>
	/// PoseGroundedLocomotion writes "idle", "walk" or "run" here; only "idle" is advanced by time,
	/// the rest by distance.
	/// </summary>
	public string Motion = "idle";
	/// <summary>
	/// The last two reported distances, blended in _Process by the physics interpolation fraction.
	/// </summary>
	public double PreviousDistance;
	public double Distance;
	public double Speed;
	public double IdleTime;
	/// <summary>
	/// Recomputed every _Process; it stays -1 before the first processed frame with a camera.
	/// </summary>
	public int ViewIndex = -1;
	/// <summary>
	/// Negative means off; any index from zero up replaces the camera-derived view.
	/// </summary>
	public int BakeView = -1;
	/// <summary>
	/// Negative means off; otherwise it replaces the computed phase before frames are chosen.
	/// </summary>
	public double BakePhase = -1;
	/// <summary>
	/// Stops IdleTime from advancing and stops PoseGroundedLocomotion from switching clips.
	/// </summary>
	public bool FreezeBody;
	/// <summary>
	/// When false, distance is not blended and frames snap to the lower keyframe.
	/// </summary>
	public bool Interpolate = true;

	/// <summary>
	/// Clips are read first because part panels look their joint names up in the joint order built
	/// from them. Every view must contain an entry for every part.
	/// </summary>
	public void Configure(Dictionary source, Dictionary animation)
	{
		Dictionary clips = animation["clips"].AsGodotDictionary();
		try
		{
			var order = new Dictionary<string, int>(StringComparer.Ordinal);
			// Only the first frame of each clip contributes joint names.
			foreach (Variant value in clips.Values)
			{
				using Array frames = value.AsGodotDictionary()["frames"].AsGodotArray();
				using Dictionary structure = frames[0].AsGodotDictionary();
				// Example: clip A's first frame lists hip and knee, clip B's lists hip and foot,
				// giving hip 0, knee 1, foot 2.
				foreach (Variant name in structure.Keys)
					if (!order.ContainsKey(name.AsString())) order.Add(name.AsString(), order.Count);
			}
			// Joint indices follow their first appearance across the clips.
			Joints = new Joint[order.Count];
			foreach (KeyValuePair<string, int> entry in order)
				Joints[entry.Value] = new Joint(entry.Key);
			// Each frame of every clip is read for every joint in the combined order, so each
			// frame must list all joints from all clips.
			foreach (KeyValuePair<Variant, Variant> raw in clips)
			{
				using Dictionary value = raw.Value.AsGodotDictionary();
				using Array frames = value["frames"].AsGodotArray();
				// Indexed as transforms[frame][joint index].
				var transforms = new Vector3[frames.Count][];
				for (int f = 0; f < frames.Count; f++)
				{
					transforms[f] = new Vector3[order.Count];
					using Dictionary values = frames[f].AsGodotDictionary();
					foreach (KeyValuePair<string, int> j in order)
					{
						using Array translation = values[j.Key].AsGodotArray();
						transforms[f][j.Value] = new Vector3(
							translation[0].AsSingle(),
							translation[1].AsSingle(),
							translation[2].AsSingle());
					}
				}
				// Duration is required; stride defaults to 1.0.
				_clips.Add(raw.Key.AsString(),
					new Clip(value["duration"].AsDouble(),
						value.GetValueOrDefault("stride", 1.0).AsDouble(), transforms));
			}

			using Array views = source["views"].AsGodotArray();
			_viewCount = views.Count;
			using Dictionary parts = source["parts"].AsGodotDictionary();
			// Filled in dictionary order through p, which is incremented as each Part is stored.
			_parts = new Part[parts.Count];
			int p = 0;
			foreach (KeyValuePair<Variant, Variant> raw in parts)
			{
				string name = raw.Key.AsString();
				using Dictionary part = raw.Value.AsGodotDictionary();
				using Array jointList = part["joints"].AsGodotArray();
				using Array lengths = part["lengths"].AsGodotArray();
				// Two to four joints give one to three segments, matching the shader's four points
				// and three bases.
				int segments = jointList.Count - 1;
				if (segments is < 1 or > 3) throw new ArgumentException("Painted parts require two to four authored joints.");
				var segmentLengths = new double[segments];
				var segmentWidths = new double[segments];
				for (int segment = 0; segment < segments; segment++)
				{
					segmentLengths[segment] = lengths[segment].AsDouble();
					// A per-segment widths array takes precedence over a single width, which
					// defaults to 1.0.
					segmentWidths[segment] = part.TryGetValue("widths", out Variant lateral) ? lateral.AsGodotArray()[segment].AsDouble() : part.GetValueOrDefault("width", 1.0).AsDouble();
				}
				var surface = new MeshInstance3D {
					// A subdivided plane gives the vertex shader rows to bend
					// across the joints.
					Mesh = new PlaneMesh { Orientation = PlaneMesh.OrientationEnum.Z,
						Size = Vector2.One, SubdivideWidth = 32, SubdivideDepth = 48 },
					// The vertex shader moves vertices off the plane, so culling
					// uses a fixed box large enough for every pose.
					CustomAabb = new Godot.Aabb(
						new Vector3(-2f, -1f, -2f), new Vector3(4f, 5f, 4f)),
					MaterialOverride = new ShaderMaterial { Shader = SurfaceShader },
					CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
				};
				AddChild(surface);
				Surfaces.Add(name, surface);
				// The Views array is allocated here and filled by the loop below, which reaches
				// the new part as p - 1.
				_parts[p++] = new Part(surface, segmentLengths, segmentWidths,
					part.GetValueOrDefault("rigid_tip", false).AsBool(), segments) { Views = new Projection[_viewCount] };
				for (int v = 0; v < _viewCount; v++)
				{
					using Dictionary view = views[v].AsGodotDictionary();
					using Dictionary viewParts = view["parts"].AsGodotDictionary();
					using Dictionary panel = viewParts[name].AsGodotDictionary();
					if (!panel.GetValueOrDefault("visible", true).AsBool())
					{
						// Hidden views keep an empty projection; _Process hides
						// the surface for them.
						_parts[p - 1].Views[v] = new Projection(false, null, default, [], [], 0, default, default);
						continue;
					}
					// This cache key and the file path below both fall back differently: the key
					// to the view's angle, the file to the view's texture.
					string sourceName = panel.GetValueOrDefault("texture",
						view["angle"].AsString()).AsString();
					if (!Textures.TryGetValue(sourceName, out PaintTexture texture))
					{
						string file = panel.GetValueOrDefault("texture", view["texture"]).AsString();
						using Image image = Image.LoadFromFile(ProjectSettings.GlobalizePath(file));
						if (image == null || image.IsEmpty())
							throw new InvalidOperationException("Missing painted source image: " + file);
						// The shader samples with mipmaps, so the chain is built here.
						image.GenerateMipmaps();
						texture = new PaintTexture(ImageTexture.CreateFromImage(image));
						Textures.Add(sourceName, texture);
					}
					// Bone space is authored in the painted rectangle, with one
					// anchor per joint of the view.
					using Array r = panel["rect"].AsGodotArray();
					using Array panelJoints = panel.GetValueOrDefault("joints", part["joints"]).AsGodotArray();
					using Array anchorList = panel["anchors"].AsGodotArray();
					// A view may show fewer joints than the part authors, but never more than
					// segments + 1.
					int count = panelJoints.Count;
					if (count is < 2 or > 4 || count > segments + 1) throw new ArgumentException("A view exceeds its part's authored segment count.");
					var sourceJoints = new int[count];
					var sourceAnchors = new Vector2[count];
					for (int j = 0; j < sourceJoints.Length; j++)
					{
						// Panel joint names must appear in some clip's first frame, or this lookup
						// throws.
						sourceJoints[j] = order[panelJoints[j].AsString()];
						using Array right = anchorList[j].AsGodotArray();
						sourceAnchors[j] = new Vector2(right[0].AsSingle(), right[1].AsSingle());
					}
					// Defaults keep the full height of the plane and apply no fade. The fragment
					// shader discards pixels whose UV.y falls outside the window and fades alpha
					// over the feather widths at each end.
					Vector2 alphaWindow = new(0, 1), alphaFeather = Vector2.Zero;
					if (panel.TryGetValue("alpha_window", out Variant window))
					{
						using Array right = window.AsGodotArray();
						alphaWindow = new Vector2(right[0].AsSingle(), right[1].AsSingle());
					}
					if (panel.TryGetValue("alpha_feather", out Variant feather))
					{
						using Array right = feather.AsGodotArray();
						alphaFeather = new Vector2(right[0].AsSingle(), right[1].AsSingle());
					}
					// Visible is always true here, because hidden panels continued above.
					_parts[p - 1].Views[v] = new Projection(
						panel.GetValueOrDefault("visible", true).AsBool(), texture,
						new Rect2(r[0].AsSingle(), r[1].AsSingle(), r[2].AsSingle(), r[3].AsSingle()),
						sourceJoints, sourceAnchors,
						panel.GetValueOrDefault("depth", 0.0).AsDouble(), alphaWindow, alphaFeather);
				}
			}
		}
		finally
		{
			// Runs even when parsing throws, so the clip dictionary is released either way.
			clips.Dispose();
		}
	}

	public override void _Notification(int what)
	{
		if (what != NotificationPredelete) return;
		foreach (PaintTexture texture in Textures.Values) texture.Dispose();
		// Parts can be null if Configure threw partway, hence the null-conditional call.
		foreach (Part part in _parts) part?.Retire();
	}

	/// <summary>
	/// Created once and reused for every SetShaderParameter call; each must match a uniform name in
	/// SurfaceShader.
	/// </summary>
	private static readonly StringName ShaderAtlas = "atlas";
	private static readonly StringName ShaderRegion = "region";
	private static readonly StringName ShaderPartSize = "part_size";
	private static readonly StringName ShaderAlphaWindow = "alpha_window";
	private static readonly StringName ShaderAlphaFeather = "alpha_feather";
	private static readonly StringName ShaderArtPoints = "art_points";
	private static readonly StringName ShaderPosePoints = "pose_points";
	private static readonly StringName ShaderBasisX = "basis_x";
	private static readonly StringName ShaderBasisY = "basis_y";
	private static readonly StringName ShaderPoseDepths = "pose_depths";
	private static readonly StringName ShaderSegmentCount = "segment_count";
	private static readonly StringName ShaderDepthGradients = "depth_gradients";
	private static readonly StringName ShaderJointDepth = "joint_depth";
	private static readonly StringName ShaderBodyDepthIntercept = "body_depth_intercept";
	private static readonly StringName ShaderLayerDepths = "layer_depths";

	// Each vertex of the plane is carried from art space to pose space by the
	// affine basis of its segment; three-segment parts blend across the bends.
	public static readonly Shader SurfaceShader = new() { Code = """
		shader_type spatial;
		render_mode unshaded, cull_disabled, depth_draw_opaque;
		uniform sampler2D atlas : source_color, filter_linear_mipmap, repeat_disable;
		uniform vec4 region;
		uniform vec4 tint : source_color = vec4(1.0);
		uniform vec2 part_size;
		uniform vec2 art_points[4];
		uniform vec2 pose_points[4];
		uniform float pose_depths[4];
		uniform vec2 basis_x[3];
		uniform vec2 basis_y[3];
		uniform vec2 depth_gradients[3];
		uniform int segment_count = 1;
		uniform float body_depth_slope;
		uniform float body_depth_intercept;
		uniform vec3 layer_depths;
		uniform bool grounded = false;
		uniform bool joint_depth = false;
		uniform vec2 alpha_window = vec2(0.0, 1.0);
		uniform vec2 alpha_feather = vec2(0.0);
		uniform vec2 hem_offset = vec2(0.0);
		void vertex() {
		 vec2 p = vec2(UV.x * part_size.x, -UV.y * part_size.y);
		 vec3 weights = vec3(1.0, 0.0, 0.0);
		 if (segment_count == 3) {
		  float bend1 = smoothstep(-art_points[1].y / part_size.y - 0.065, -art_points[1].y / part_size.y + 0.065, UV.y);
		  float bend2 = smoothstep(-art_points[2].y / part_size.y - 0.045, -art_points[2].y / part_size.y + 0.045, UV.y);
		  weights = vec3(1.0-bend1, bend1*(1.0-bend2), bend1*bend2);
		 }
		 vec2 position = vec2(0.0);
		 float depth = 0.0;
		 for (int i=0; i<3; i++) {
		  vec2 offset = p - art_points[i];
		  vec2 point = pose_points[i] + basis_x[i]*offset.x + basis_y[i]*offset.y;
		  float z = point.y*body_depth_slope + body_depth_intercept;
		  if (joint_depth || (grounded && i == 2)) { z = pose_depths[i] + dot(depth_gradients[i], offset); }
		  position += point*weights[i];
		  depth += (z+layer_depths[i])*weights[i];
		 }
		 float free_hem = smoothstep(0.12, 1.0, UV.y);
		 VERTEX = vec3(position + vec2(hem_offset.x, 0.0)*free_hem, depth + hem_offset.y*free_hem);
		}
		void fragment() {
		 if (UV.y < alpha_window.x || UV.y > alpha_window.y) { discard; }
		 vec4 pigment = texture(atlas, region.xy + UV*region.zw);
		 if (alpha_feather.x > 0.0) pigment.a *= smoothstep(alpha_window.x, alpha_window.x + alpha_feather.x, UV.y);
		 if (alpha_feather.y > 0.0) pigment.a *= 1.0 - smoothstep(alpha_window.y - alpha_feather.y, alpha_window.y, UV.y);
		 ALBEDO = pigment.rgb*tint.rgb;
		 ALPHA = pigment.a*tint.a;
		 ALPHA_SCISSOR_THRESHOLD = 0.15;
		}
		""" };

	// Records the travelled distance and, unless frozen, picks the clip by speed.
	public void PoseGroundedLocomotion(double traveled, double actualSpeed)
	{
		// The distance pair is interpolated with the physics fraction, so each call should
		// correspond to one physics step.
		PreviousDistance = Distance;
		Distance = traveled;
		Speed = actualSpeed;
		// Example: speed 0.04 selects idle, 2.0 selects walk, 3.0 still selects walk, and 3.1
		// selects run.
		if (!FreezeBody) Motion = Speed < 0.05 ? "idle" : Speed > 3 ? "run" : "walk";
	}

	public override void _Process(double delta)
	{
		if (_viewCount == 0) return;
		Camera3D cam = GetViewport().GetCamera3D();
		if (cam == null) return;
		Vector3 right = cam.GlobalBasis.X, up = cam.GlobalBasis.Y, fwd = cam.GlobalBasis.Z;
		// Height is removed so only the horizontal direction to the camera picks the view.
		Vector3 toCam = ((cam.GlobalPosition - GlobalPosition) with { Y = 0 }).Normalized();
		Vector3 facing = GlobalBasis.Inverse() * toCam;
		// Measured in the node's local frame: 0 when the camera lies along local -Z, growing as it
		// moves toward local +X, wrapped into [0, 2π).
		double angle = Mathf.PosMod(Math.Atan2(facing.X, -facing.Z), Math.PI * 2);
		// Rounds to the nearest evenly spaced view. With 8 views, 100° gives 2.22, so view 2; 350°
		// gives 7.78, which rounds to 8 and wraps to view 0.
		ViewIndex = (int)(((long)Math.Round(angle * _viewCount / (Math.PI * 2), MidpointRounding.AwayFromZero) % _viewCount + _viewCount) % _viewCount);
		// Baking captures address one authored view directly.
		if (BakeView >= 0) ViewIndex = BakeView;

		Clip clip = _clips[Motion];
		if (!FreezeBody) IdleTime += delta;
		double distance = Interpolate ? Mathf.Lerp(PreviousDistance, Distance, Godot.Engine.GetPhysicsInterpolationFraction()) : Distance;
		// Example: idle with Duration 2 and IdleTime 5 gives phase 0.5. Walk with Stride 1.5 and
		// distance 4 gives 2.667, so phase 0.667.
		double phase = Motion == "idle"
			? Mathf.PosMod(IdleTime / clip.Duration, 1)
			: Mathf.PosMod(distance / clip.Stride, 1);
		if (BakePhase >= 0) phase = BakePhase;
		// Example: phase 0.667 over 8 frames is 5.33, so frame 5 blends a third of the way to 6.
		// The last frame blends toward frame 0.
		double frame = phase * clip.Frames.Length;
		int from = (int)Math.Floor(frame) % clip.Frames.Length;
		int to = (from + 1) % clip.Frames.Length;
		float amount = Interpolate ? (float)(frame - Math.Floor(frame)) : 0f;
		for (int j = 0; j < Joints.Length; j++)
		{
			Joint joint = Joints[j];
			joint.Position = clip.Frames[from][j].Lerp(clip.Frames[to][j], amount);
			// World-space joint position, through the node's full global transform.
			joint.EquipmentSocket = GlobalTransform * joint.Position;
		}
		foreach (Part part in _parts)
		{
			Projection view = part.Views[ViewIndex];
			part.Surface.Visible = view.Visible;
			if (!view.Visible) continue;

			// The rectangle's pixel size becomes part_size. Anchors are fractions of it with y
			// pointing down, so art points are negated in y to match the shader's vertex mapping.
			Vector2 size = view.Rectangle.Size;
			int count = view.Joints.Length, last = count - 1;
			for (int i = 0; i < count; i++)
			{
				Vector2 a = view.Anchors[i];
				part.Art[i] = new Vector2(a.X * size.X, -a.Y * size.Y);
				// Only the node's basis is applied here; the translation comes from the surface
				// transform set at the end of the loop.
				Vector3 moved = GlobalBasis * Joints[view.Joints[i]].Position;
				// Pose coordinates are projections onto the camera axes, and Depths use the
				// forward axis plus the view's authored depth offset.
				part.Pose[i] = new Vector2(moved.Dot(right), moved.Dot(up));
				part.Depths[i] = (float)(moved.Dot(fwd) + view.Depth);
			}
			// The affine map sends an offset's component along the art segment to axis, so the
			// segment's far anchor lands exactly on the next pose joint. The perpendicular
			// component goes to tangent. Example: art (0,0)→(0,-100) and pose (0,0)→(0,-0.5), with
			// length 0.5 and width 1, give BasisX (0.005, 0) and BasisY (0, 0.005), a uniform
			// scale.
			for (int i = 0; i < last; i++)
			{
				Vector2 artAxis = part.Art[i + 1] - part.Art[i],
					poseAxis = part.Pose[i + 1] - part.Pose[i];
				Vector2 normal = artAxis.Normalized();
				double artLength = Math.Max(artAxis.Length(), 1e-4);
				Vector2 axis = poseAxis / (float)artLength,
					tangent = new Vector2(axis.Y, -axis.X).Normalized() *
						(float)(part.Lengths[i] / artLength * part.Widths[i]);
				// A rigid tip makes the last segment's cross scale equal its along scale, so the
				// tip keeps its painted proportions.
				if (i == last - 1 && part.RigidTip) tangent = new Vector2(axis.Y, -axis.X).Normalized() * axis.Length();
				// With a vanishing pose axis, the tangent comes from the art axis so the plane
				// keeps its width instead of collapsing.
				if (axis.LengthSquared() < 1e-16)
					tangent = new Vector2(artAxis.Y, -artAxis.X).Normalized() *
						(float)(part.Lengths[i] / artLength * part.Widths[i]);
				part.BasisX[i] = axis * normal.X + tangent * normal.Y;
				part.BasisY[i] = axis * normal.Y - tangent * normal.X;
				// A flipped basis would turn the art inside-out between
				// matching endpoints; bones of zero pose length are skipped.
				if (poseAxis.LengthSquared() > 1e-12 &&
					part.BasisX[i].Cross(part.BasisY[i]) <= 0)
						throw new InvalidOperationException("Paint deformation must preserve source handedness at every resolution");
			}
			// Unused points repeat the last real joint so the shader's fixed four-point uniforms
			// stay defined.
			for (int i = count; i < 4; i++)
			{
				part.Art[i] = part.Art[count - 1];
				part.Pose[i] = part.Pose[count - 1];
				part.Depths[i] = part.Depths[count - 1];
			}
			// Unused bases repeat the last real segment's basis.
			for (int i = last; i < 3; i++)
			{
				part.BasisX[i] = part.BasisX[last - 1];
				part.BasisY[i] = part.BasisY[last - 1];
			}
			// Each gradient g satisfies g·(Art[i+1]−Art[i]) = Depths[i+1]−Depths[i]. Example: an
			// art step of (0,-100) with depth rising 0.2 gives g = (0, -0.00002). Padded segments
			// have a zero axis and get a zero gradient.
			for (int i = 0; i < 3; i++)
			{
				Vector2 axis = part.Art[i + 1] - part.Art[i];
				part.DepthGradients[i] = axis * (part.Depths[i + 1] - part.Depths[i]) /
					(float)Math.Max(axis.LengthSquared(), 1e-4);
			}
			// The Variant wrappers made in the Part constructor refer to these same Godot arrays,
			// so writing elements here is what the uploads below send.
			for (int i = 0; i < 4; i++)
			{
				part.ArtValues[i] = part.Art[i];
				part.PoseValues[i] = part.Pose[i];
				part.DepthValues[i] = part.Depths[i];
			}
			for (int i = 0; i < 3; i++)
			{
				part.BasisXValues[i] = part.BasisX[i];
				part.BasisYValues[i] = part.BasisY[i];
				part.DepthGradientValues[i] = part.DepthGradients[i];
			}
			ShaderMaterial material = part.Material;
			PaintTexture source = view.Texture;
			Rect2 r = view.Rectangle;
			material.SetShaderParameter(ShaderAtlas, source.Uniform);
			// Normalizes the rectangle into atlas UV space. Example: rect (256, 0, 128, 512) in a
			// 1024×1024 image gives (0.25, 0, 0.125, 0.5).
			material.SetShaderParameter(ShaderRegion, new Vector4(
				r.Position.X / source.Image.GetWidth(), r.Position.Y / source.Image.GetHeight(),
				r.Size.X / source.Image.GetWidth(), r.Size.Y / source.Image.GetHeight()));
			material.SetShaderParameter(ShaderPartSize, size);
			material.SetShaderParameter(ShaderAlphaWindow, view.AlphaWindow);
			material.SetShaderParameter(ShaderAlphaFeather, view.AlphaFeather);
			material.SetShaderParameter(ShaderArtPoints, part.ArtUniform);
			material.SetShaderParameter(ShaderPosePoints, part.PoseUniform);
			material.SetShaderParameter(ShaderBasisX, part.BasisXUniform);
			material.SetShaderParameter(ShaderBasisY, part.BasisYUniform);
			material.SetShaderParameter(ShaderPoseDepths, part.DepthUniform);
			// Only 3 enables the shader's smooth bend weights. Any other count keeps weights (1,
			// 0, 0), so the whole plane follows the first segment's basis.
			material.SetShaderParameter(ShaderSegmentCount, part.Segments == 3 ? 3 : 1);
			material.SetShaderParameter(ShaderDepthGradients, part.DepthGradientUniform);
			// With joint_depth on, the shader takes each segment's depth from pose_depths plus the
			// depth gradient dotted with the art offset.
			material.SetShaderParameter(ShaderJointDepth, true);
			material.SetShaderParameter(ShaderBodyDepthIntercept, part.Depths[0]);
			material.SetShaderParameter(ShaderLayerDepths, Vector3.Zero);

			// Local x, y and z of the plane line up with the camera's right, up and forward axes.
			// The shader's projected coordinates therefore land back at the joints' world
			// positions, and the plane faces the camera.
			part.Surface.GlobalTransform = new Transform3D(new Basis(right, up, fwd), GlobalPosition);
		}
	}

	/// <summary>
	/// Name comes from the clip keys. Position is the sampled clip value before the node's
	/// transform.
	/// </summary>
	public sealed class Joint(string name)
	{
		public string Name {
			get;
		} = name;

		public Vector3 Position;
		public Vector3 EquipmentSocket;
	}

	// Holds one Variant wrapper for the texture, reused as the shader uniform
	// every frame and released together with the texture.
	public sealed class PaintTexture(Texture2D image) : IDisposable
	{
		internal readonly Variant Uniform = image;
		public Texture2D Image {
			get;
		} = image;
		public void Dispose() => Uniform.Dispose();
	}

	/// <summary>
	/// Frames are indexed [frame][joint], using the index order of Joints.
	/// </summary>
	private sealed record Clip(double Duration, double Stride, Vector3[][] Frames);
	/// <summary>
	/// Joints hold indices into Joints; Anchors hold one rectangle fraction per joint.
	/// </summary>
	private sealed record Projection(bool Visible, PaintTexture Texture, Rect2 Rectangle,
		int[] Joints, Vector2[] Anchors, double Depth, Vector2 AlphaWindow,
		Vector2 AlphaFeather);
	// A part spans one to three segments; its points and bases are padded to
	// the shader's four-point and three-basis uniforms.
	private sealed class Part
	{
		/// <summary>
		/// The material is taken from the surface's MaterialOverride, which Configure sets to a
		/// ShaderMaterial.
		/// </summary>
		public readonly MeshInstance3D Surface;
		public readonly ShaderMaterial Material;
		public readonly double[] Lengths;
		public readonly double[] Widths;
		public readonly bool RigidTip;
		public readonly int Segments;
		/// <summary>
		/// Indexed by view, in the order of the source views array.
		/// </summary>
		public Projection[] Views = [];
		/// <summary>
		/// Scratch buffers rewritten every frame by _Process before upload.
		/// </summary>
		public readonly Vector2[] Art = new Vector2[4];
		public readonly Vector2[] Pose = new Vector2[4];
		public readonly Vector2[] BasisX = new Vector2[3];
		public readonly Vector2[] BasisY = new Vector2[3];
		public readonly Vector2[] DepthGradients = new Vector2[3];
		public readonly float[] Depths = new float[4];
		// The uploaded arrays and their Variant wrappers live as long as the
		// part and are released in Retire.
		public readonly Godot.Collections.Array<Vector2> ArtValues = new(), PoseValues = new(),
			BasisXValues = new(), BasisYValues = new(), DepthGradientValues = new();
		public readonly Godot.Collections.Array<float> DepthValues = new();
		public readonly Variant ArtUniform, PoseUniform, BasisXUniform,
			BasisYUniform, DepthGradientUniform, DepthUniform;

		/// <summary>
		/// Resizes the uploaded arrays to the shader's four-point and three-segment uniform lengths
		/// before wrapping them.
		/// </summary>
		public Part(MeshInstance3D surface, double[] lengths, double[] widths,
			bool rigidTip, int segments)
		{
			Surface = surface;
			Material = (ShaderMaterial)surface.MaterialOverride;
			Lengths = lengths;
			Widths = widths;
			RigidTip = rigidTip;
			Segments = segments;
			ArtValues.Resize(4); PoseValues.Resize(4); DepthValues.Resize(4);
			BasisXValues.Resize(3); BasisYValues.Resize(3); DepthGradientValues.Resize(3);
			ArtUniform = ArtValues; PoseUniform = PoseValues;
			DepthUniform = DepthValues; BasisXUniform = BasisXValues;
			BasisYUniform = BasisYValues; DepthGradientUniform = DepthGradientValues;
		}
		/// <summary>
		/// Called from _Notification on predelete: it releases the Variant wrappers first, then the
		/// arrays they refer to.
		/// </summary>
		public void Retire()
		{
			ArtUniform.Dispose(); PoseUniform.Dispose();
			DepthUniform.Dispose(); BasisXUniform.Dispose();
			BasisYUniform.Dispose(); DepthGradientUniform.Dispose();
			((Array)ArtValues).Dispose(); ((Array)PoseValues).Dispose(); ((Array)DepthValues).Dispose();
			((Array)BasisXValues).Dispose(); ((Array)BasisYValues).Dispose(); ((Array)DepthGradientValues).Dispose();
		}
	}
}
