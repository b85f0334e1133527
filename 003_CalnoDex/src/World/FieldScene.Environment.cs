/*
 * Configures the field's surroundings: a dome that panoramas can replace, a tint snapshot of model
 * materials and background shaders, background panorama and gradient layers, lights, depth fog,
 * camera shake, waves, fitting and scripted frames. At the end of each frame it writes the final
 * camera pose and captures presentation poses. Most setters check every argument first and return
 * a Godot Error code without changing state when a check fails. Some calls depend on an earlier
 * Prepare call and otherwise report Unconfigured or DoesNotExist: PrepareGeometryTint,
 * PrepareEnvironment, PreparePointLight and PrepareDirectionalLight each set up state that the
 * matching setters later look up.
 */
using System;
using System.Collections.Generic;
using Godot;
using CalnoDex.Display;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene : Node3D
{
	/// <summary>
	/// The dome stays visible only while no Panorama-mode layer has AngularHidden false; a missing
	/// dome is ignored.
	/// </summary>
	void ShowDome()
	{
		if (_dome == null) return;
		bool full = false;
		foreach (var layer in BackgroundLayers)
			if (layer.Mode == BackgroundMode.Panorama && !layer.AngularHidden) full = true;
		_dome.Visible = !full;
	}
/// <summary>
/// Null until PrepareGeometryTint succeeds, and a second prepare is then rejected, so the snapshot
/// is taken once.
/// </summary>
public GeometryTint GeometryTint { get; private set; }

	/// <summary>Collects currently rendered mesh materials and background quads, excluding the screen quads.</summary>
	public Error PrepareGeometryTint(int modelCount, bool untextured = true)
	{
		// modelCount must lie in 0..ModelMeshes.Count; zero gives an empty material list but still
		// snapshots the background shaders.
		if (GeometryTint != null || modelCount < 0 || modelCount > ModelMeshes.Count) return Error.InvalidParameter;
		var materials = new List<(StandardMaterial3D, Godot.Color)>();
		// Deduplicates materials shared between surfaces or models so each original AlbedoColor is
		// recorded once.
		var seen = new HashSet<StandardMaterial3D>();
		for (int model = 0; model < modelCount; model++)
		{
			// Follows each surface material's NextPass chain, which ends at the first pass that is
			// not a StandardMaterial3D. With untextured false, only passes that have an albedo
			// texture are kept.
			for (int index = 0; index < ModelMeshes[model].GetSurfaceCount(); index++)
				if (ModelMeshes[model].SurfaceGetMaterial(index) is StandardMaterial3D root)
					for (var material = root; material != null; material = material.NextPass as StandardMaterial3D)
						if ((untextured || material.AlbedoTexture != null) && seen.Add(material))
							materials.Add((material, material.AlbedoColor));
		}
		// One shader per background layer, in the same order as BackgroundLayers.
		var shaders = new ShaderMaterial[BackgroundLayers.Count];
		for (int index = 0; index < shaders.Length; index++) shaders[index] = BackgroundLayers[index].Material;
		GeometryTint = new GeometryTint(materials.ToArray(), shaders);
		return Error.Ok;
	}

	/// <summary>Starts an eased off/on/off tint.</summary>
	public Error SetGeometryTint(int weight, int ticks)
	{
		// This overload reuses the target, level count and packed-borrow setting already stored in
		// the tint.
		if (GeometryTint == null) return Error.Unconfigured;
		return SetGeometryTint(weight, ticks, GeometryTint.Target, GeometryTint.Levels, GeometryTint.PackedBorrow);
	}

	public Error SetGeometryTint(
		int weight,
		int ticks,
		GeometryTintTarget target,
		int levels,
		bool packedBorrow = false)
	{
		if (GeometryTint == null) return Error.Unconfigured;
		// levels must lie in 2..MaximumLevel, and packedBorrow also requires a power of two. For
		// example, 8 & 7 is 0 and is accepted, while 6 & 5 is 4 and is rejected. Enum.IsDefined
		// rejects cast values outside the enum.
		if (weight < 0 || weight > GeometryTint.MaximumWeight || ticks < 0 || levels < 2 || levels > GeometryTint.MaximumLevel
			|| (packedBorrow && (levels & (levels - 1)) != 0)
			|| !Enum.IsDefined(target)) return Error.InvalidParameter;
		// The tint is timed from ActorPresentationTick, so it runs on the actor clock rather than
		// the presentation clock.
		GeometryTint.Begin(weight, ticks, ActorPresentationTick, target, levels, packedBorrow);
		return Error.Ok;
	}

	/// <summary>Latches an initial grey-mode offset at identity, or clears the latch for subsequent steps.</summary>
	public Error SetGeometryTintOffset(GeometryTintOffset? offset)
	{
		if (GeometryTint == null) return Error.Unconfigured;
		// Null passes through and clears the latch; only a supplied offset must be IsValid.
		if (offset is { } value && !value.IsValid) return Error.InvalidParameter;
		GeometryTint.SetOffset(offset);
		return Error.Ok;
	}

	public Error SetBackgroundPanorama(BackgroundLayer layer, float turns)
	{
		if (layer.Mode != BackgroundMode.Panorama || layer.View == null
			|| !BackgroundLayers.Contains(layer) || !float.IsFinite(turns)) return Error.InvalidParameter;
		// Keeps only one panorama view visible. Reselecting the same layer hides its view and then
		// reshows it according to BackdropEnabled.
		if (ActivePanorama?.View is { } previous) previous.Visible = false;
		ActivePanorama = layer;
		// BaseTurns keeps the unsigned value so SetBackgroundAnchor can reapply a sign; Turns is
		// reset to the positive value here.
		layer.BaseTurns = turns;
		layer.Turns = turns;
		// Stays hidden until SetBackgroundColors has turned BackdropEnabled on.
		layer.View.Visible = BackdropEnabled;
		return Error.Ok;
	}

	public Error SetBackgroundAngles(
		BackgroundLayer layer, Vector2? pixelsPerTurn, Vector2 offset, bool hidden = false,
		float origin = 0f, int sense = 1)
	{
		// pixelsPerTurn may be null; sense must be exactly -1 or 1.
		if (!BackgroundLayers.Contains(layer) || (pixelsPerTurn is { } angles && !angles.IsFinite())
			|| !offset.IsFinite() || !float.IsFinite(origin) || sense is not (-1 or 1)) return Error.InvalidParameter;
		layer.AngularPixels = pixelsPerTurn;
		layer.AngularOffset = offset;
		layer.AngularHidden = hidden;
		layer.AngularOrigin = origin;
		layer.AngularSense = sense;
		return Error.Ok;
	}

	public Error SetBackgroundPanoramaPicture(BackgroundLayer layer, Texture2D picture, Vector2 pixelSize)
	{
		// Both pixel dimensions must be positive, and a freed texture fails IsInstanceValid.
		if (layer.Mode != BackgroundMode.Panorama || !BackgroundLayers.Contains(layer) || picture == null
			|| !GodotObject.IsInstanceValid(picture) || !pixelSize.IsFinite()
			|| pixelSize.X <= 0f || pixelSize.Y <= 0f) return Error.InvalidParameter;
		layer.Material.SetShaderParameter(BackgroundPanoramaPicture, picture);
		layer.Material.SetShaderParameter(BackgroundPixelSize, pixelSize);
		// Mirrors the shader's pixel size in the layer fields.
		layer.Width = pixelSize.X;
		layer.PixelHeight = pixelSize.Y;
		return Error.Ok;
	}
	/// <summary>Moves every present background layer identically; positive distance is eye +X.</summary>
	public Error SetBackgroundAnchor(float distance, float height)
	{
		// Only Panorama and Gradient layers change; other modes are skipped.
		if (!float.IsFinite(distance) || !float.IsFinite(height)) return Error.InvalidParameter;
		bool present = false;
		foreach (var layer in BackgroundLayers)
			if (layer.Mode is BackgroundMode.Panorama or BackgroundMode.Gradient)
			{
				// The magnitude becomes Distance and the sign moves into panorama Turns. For
				// example, BaseTurns 0.5 with distance -3 gives Distance 3 and Turns -0.5.
				layer.Distance = Math.Abs(distance);
				layer.Height = height;
				if (layer.Mode == BackgroundMode.Panorama) layer.Turns = layer.BaseTurns * (distance < 0 ? -1 : 1);
				present = true;
			}
		// Unconfigured means no Panorama or Gradient layer existed, so nothing was changed.
		return present ? Error.Ok : Error.Unconfigured;
	}

	public Error SetBackgroundColors(BackgroundLayer layer, Godot.Color top, Godot.Color middle,
		Godot.Color bottom, float? lowerAnchorScale = null)
	{
		// A wrong mode reports Unconfigured, and this is checked before the colours. Colour alpha
		// is not checked.
		if (layer.Mode != BackgroundMode.Gradient || layer.View == null
			|| !BackgroundLayers.Contains(layer)) return Error.Unconfigured;
		if (!float.IsFinite(top.R) || !float.IsFinite(top.G) || !float.IsFinite(top.B)
			|| !float.IsFinite(middle.R) || !float.IsFinite(middle.G) || !float.IsFinite(middle.B)
			|| !float.IsFinite(bottom.R) || !float.IsFinite(bottom.G) || !float.IsFinite(bottom.B))
			return Error.InvalidParameter;
		if (lowerAnchorScale is { } scale && !float.IsFinite(scale)) return Error.InvalidParameter;
		layer.LowerAnchorScale = lowerAnchorScale;
		// With lowerAnchorScale set, the upper band width becomes 0 and BackgroundBandWidth keeps
		// its previous value. Without it, both widths are set to GradientBandWidth.
		layer.Material.SetShaderParameter(BackgroundUpperBandWidth,
			lowerAnchorScale is { } partialBand ? 0f : layer.GradientBandWidth);
		if (lowerAnchorScale is null) layer.Material.SetShaderParameter(BackgroundBandWidth, layer.GradientBandWidth);
		// Only one gradient is active, so the previous gradient's view is hidden.
		if (ActiveGradient?.View is { } previous) previous.Visible = false;
		ActiveGradient = layer;
		// The gradient copies the active panorama's height and distance and forces that panorama's
		// view visible.
		if (ActivePanorama is { } geometry)
		{
			layer.Height = geometry.Height;
			layer.Distance = geometry.Distance;
			geometry.View.Visible = true;
		}
		layer.Material.SetShaderParameter(BackgroundTopColor, top);
		layer.Material.SetShaderParameter(BackgroundMiddleColor, middle);
		layer.Material.SetShaderParameter(BackgroundBottomColor, bottom);
		// Turning the backdrop on here also makes later SetBackgroundPanorama calls show their
		// views.
		BackdropEnabled = true;
		layer.View.Visible = true;
		return Error.Ok;
	}

	public void PrepareEnvironment()
	{
		// Idempotent: only the first call builds the environment.
		if (FieldEnvironment != null) return;
		// Reads the project's default clear colour with black as the fallback, then converts it
		// through DisplaySpace.EnvironmentColor for the environment background.
		ScreenBackground = ProjectSettings.GetSetting("rendering/environment/defaults/default_clear_color", Godot.Colors.Black).AsColor();
		FieldEnvironment = new WorldEnvironment
		{
			Environment = new Godot.Environment
			{
				BackgroundMode = Godot.Environment.BGMode.Color,
				BackgroundColor = DisplaySpace.EnvironmentColor(ScreenBackground)
			}
		};
		DisplaySpace.PrepareEnvironment(FieldEnvironment.Environment);
		AddChild(FieldEnvironment);
	}

	/// <summary>Creates or reuses this actor's hidden omni point light.</summary>
	public Error PreparePointLight(string actor)
	{
		// The light is parented to the actor's anchor so it follows the actor. Repeat calls reuse
		// the existing light, which stays hidden until SetPointLight enables it.
		if (!Actors.TryGetValue(actor, out var anchor)) return Error.DoesNotExist;
		if (!_pointLights.ContainsKey(actor))
		{
			var light = new OmniLight3D { Name = "PointLight", Visible = false };
			anchor.AddChild(light);
			_pointLights.Add(actor, light);
		}
		return Error.Ok;
	}

	/// <summary>Updates and gates the actor's sole point-light slot; missing actors return DoesNotExist.</summary>
	public Error SetPointLight(string actor, bool enabled, Godot.Color color, float radius)
	{
		// Needs both an existing actor and a light created by PreparePointLight.
		if (!Actors.TryGetValue(actor, out var anchor) || !_pointLights.TryGetValue(actor, out var light))
			return Error.DoesNotExist;
		// A radius of 0 is accepted.
		if (!float.IsFinite(radius) || radius < 0f || !float.IsFinite(color.R) || !float.IsFinite(color.G) || !float.IsFinite(color.B))
			return Error.InvalidParameter;
		light.LightColor = DisplaySpace.EnvironmentColor(color);
		// Clamps the range to a small minimum, so radius 0 gives OmniRange 0.001.
		light.OmniRange = Math.Max(radius, 0.001f);
		light.Visible = enabled;
		return Error.Ok;
	}

	/// <summary>Creates a runtime directional light; later calls reuse the same light.</summary>
	public void PrepareDirectionalLight(string id)
	{
		// Unlike the Error-returning setters, a null or empty id throws.
		ArgumentException.ThrowIfNullOrEmpty(id);
		if (DirectionalLights.ContainsKey(id)) return;
		var light = new DirectionalLight3D();
		AddChild(light);
		DirectionalLights.Add(id, light);
		// Each directional light gets a DistanceLightColor under the same id, which
		// SetDirectionalLightDistance looks up.
		_distanceLightColors.Add(id, new DistanceLightColor());
	}

	public Error SetDirectionalLightDistance(
		string id, Godot.Color? start = null, Godot.Color? end = null,
		float? range = null, Vector3? origin = null, string actor = null,
		bool? enabled = null, float? quantum = null, bool linearColor = false)
	{
		// Every supplied value is checked before any field is written, so a rejected call leaves
		// the coupling unchanged.
		if (!_distanceLightColors.TryGetValue(id, out DistanceLightColor coupling)) return Error.DoesNotExist;
		if ((start is { } s && (!float.IsFinite(s.R) || !float.IsFinite(s.G) || !float.IsFinite(s.B)))
			|| (end is { } e && (!float.IsFinite(e.R) || !float.IsFinite(e.G) || !float.IsFinite(e.B)))
			|| (range is { } r && (!float.IsFinite(r) || r <= 0f)) || (origin is { } p && !p.IsFinite())
			|| (quantum is { } q && (!float.IsFinite(q) || q < 0f))) return Error.InvalidParameter;
		Node3D target = coupling.Target;
		// A null actor keeps the current target, an empty string clears it, and any other name
		// must be an existing actor.
		if (!string.IsNullOrEmpty(actor) && !Actors.TryGetValue(actor, out target)) return Error.DoesNotExist;
		if (actor == "") target = null;
		// Null optional arguments leave their fields unchanged. linearColor is always assigned, so
		// omitting it resets it to false.
		if (start is { } st) coupling.Start = st;
		if (end is { } en) coupling.End = en;
		if (range is { } rg) coupling.Range = rg;
		if (origin is { } org) coupling.Origin = org;
		if (quantum is { } qm) coupling.Quantum = qm;
		coupling.Target = target;
		if (enabled is { } on) coupling.Enabled = on;
		coupling.LinearColor = linearColor;
		return Error.Ok;
	}

	public Godot.Error SetDirectionalLight(string id, Godot.Color? color = null, Vector3? direction = null, bool linearColor = false)
	{
		// Arguments are checked before the id lookup, so bad input reports InvalidParameter even
		// for an unknown id.
		if (color is { } tint && (!float.IsFinite(tint.R) || !float.IsFinite(tint.G) || !float.IsFinite(tint.B) || !float.IsFinite(tint.A)) || direction is { } ray && !ray.IsFinite()) return Godot.Error.InvalidParameter;
		if (!DirectionalLights.TryGetValue(id, out DirectionalLight3D light)) return Godot.Error.DoesNotExist;
		// With linearColor set, the value is converted from linear to sRGB before
		// EnvironmentColor.
		if (color is { } value) light.LightColor = DisplaySpace.EnvironmentColor(linearColor ? value.LinearToSrgb() : value);
		// A zero direction leaves the orientation as it is. Otherwise the light's -Z points along
		// -axis, and the up hint switches to Forward when the axis is within about 0.99 of
		// vertical so the look-at does not degenerate.
		if (direction is { } axis && !axis.IsZeroApprox())
			light.LookAtFromPosition(Vector3.Zero, -axis, Mathf.Abs(axis.Normalized().Y) > 0.99f ? Vector3.Forward : Vector3.Up);
		return Error.Ok;
	}

	public Error SetAmbientLight(Godot.Color color, bool linearColor = false)
	{
		if (!float.IsFinite(color.R) || !float.IsFinite(color.G) || !float.IsFinite(color.B) || !float.IsFinite(color.A)) return Error.InvalidParameter;
		// Requires PrepareEnvironment to have run first.
		if (FieldEnvironment == null) return Error.Unconfigured;
		var environment = FieldEnvironment.Environment;
		environment.AmbientLightSource = Godot.Environment.AmbientSource.Color;
		environment.AmbientLightColor = DisplaySpace.EnvironmentColor(linearColor ? color.LinearToSrgb() : color);
		// Energy is fixed at 1, so the colour alone sets the ambient strength.
		environment.AmbientLightEnergy = 1;
		return Error.Ok;
	}

	/// <summary>Enables depth fog; the depth range is applied only when it spans at least the minimum.</summary>
	public Error SetDepthFog(Godot.Color color, float near, float far, float minimumSpan = 0f,
		bool affectBackground = true)
	{
		// With minimumSpan 0, far must exceed near. With a positive minimum, a short span is
		// accepted but the depth range is left unchanged. For example, near 10, far 12 and minimum
		// 5 give a span of 2, which is less than 5, so the old begin and end stay.
		if (!float.IsFinite(color.R) || !float.IsFinite(color.G) || !float.IsFinite(color.B)
			|| !float.IsFinite(color.A) || !float.IsFinite(near) || !float.IsFinite(far)
			|| !float.IsFinite(minimumSpan) || minimumSpan < 0f
			|| minimumSpan == 0f && far <= near) return Error.InvalidParameter;
		if (FieldEnvironment == null) return Error.Unconfigured;
		var environment = FieldEnvironment.Environment;
		environment.FogMode = Godot.Environment.FogModeEnum.Depth;
		environment.FogEnabled = true;
		// Background fog influence is all or nothing: 1 or 0.
		environment.FogSkyAffect = affectBackground ? 1f : 0f;
		environment.FogLightColor = DisplaySpace.EnvironmentColor(color);
		if (far - near >= minimumSpan)
		{
			environment.FogDepthBegin = near;
			environment.FogDepthEnd = far;
		}
		environment.FogSunScatter = 0f;
		return Error.Ok;
	}

	/// <summary>Starts a deterministic eased camera offset; amplitude zero releases it over the duration.</summary>
	public Error ShakeCamera(Vector3 amplitude, int ticks = 1,
		CameraShakePattern pattern = CameraShakePattern.Random, int period = 2, CameraShakeSpace space = CameraShakeSpace.World)
	{
		// ticks is not validated here, and period is clamped to at least 1 below.
		if (!amplitude.IsFinite() || !Enum.IsDefined(pattern) || !Enum.IsDefined(space)) return Error.InvalidParameter;
		// The phase resets only when the shake is fully at rest. A new shake from rest then
		// repeats deterministically, while a retarget mid-shake continues the phase.
		if (CameraShakeAmplitude.IsZeroApprox() && !CameraShakeTrack.Active) CameraShakePhase = 0;
		CameraShakePattern = pattern;
		CameraShakePeriod = Math.Max(1, period);
		CameraShakeSpace = space;
		// Eases from the current amplitude to the new one, starting at PresentationTick.
		CameraShakeTrack = new CameraTrack(
			CameraShakeAmplitude, amplitude, PresentationTick, ticks, default, default, false);
		return Error.Ok;
	}

	/// <summary>Sets wave weights on eye and target displacements; a zero amplitude clears immediately.</summary>
	public Error ShakeCameraWave(int cycles, float amplitude, Vector3 eyeAxes,
		Vector3 targetAxes, CameraShakeEnvelope envelope, int ticks)
	{
		// cycles and envelope are not checked.
		if (!float.IsFinite(amplitude) || !eyeAxes.IsFinite() || !targetAxes.IsFinite() || ticks < 0)
			return Error.InvalidParameter;
		// Elapsed starts at 0. A zero amplitude gives a duration of 0, so CameraWaving is false at
		// once.
		CameraWave = (cycles, amplitude, envelope, eyeAxes, targetAxes,
			0, amplitude == 0 ? 0 : ticks);
		return Error.Ok;
	}

	public bool CameraWaving => CameraWave.Elapsed < CameraWave.Duration;

	public Error PauseActorClock(int ticks)
	{
		// Zero is allowed, and the value replaces any pending pause rather than adding to it.
		if (ticks < 0) return Error.InvalidParameter;
		_actorPauseTicks = ticks;
		return Error.Ok;
	}

	public Error FitCamera(CameraFitting fitting)
	{
		// Clearing the fit works even with an orthographic camera.
		if (fitting == null)
		{
			CameraFit = null;
			return Error.Ok;
		}
		if (Camera.Projection == Godot.Camera3D.ProjectionType.Orthogonal) return Error.Unavailable;
		// Malformed fittings report InvalidData. Elevation must lie strictly inside ±π/2.
		if (fitting.Actors == null || !fitting.ReferenceSize.IsFinite()
			|| fitting.ReferenceSize.X <= 0f || fitting.ReferenceSize.Y <= 0f
			|| !float.IsFinite(fitting.ReferenceDistance) || fitting.ReferenceDistance <= 0f
			|| !float.IsFinite(fitting.MinimumDistance) || fitting.MinimumDistance <= 0f
			|| !float.IsFinite(fitting.Radius) || fitting.Radius <= 0f
			|| !float.IsFinite(fitting.Azimuth) || !float.IsFinite(fitting.Elevation)
			|| Math.Abs(fitting.Elevation) >= Math.PI * 0.5
			|| !float.IsFinite(fitting.Quantum) || fitting.Quantum < 0f
			|| !float.IsFinite(fitting.ProjectionQuantum) || fitting.ProjectionQuantum < 0f
			|| !float.IsFinite(fitting.Response) || fitting.Response <= 0f || fitting.Response > 1f) return Error.InvalidData;
		// The mask may name only existing indices and at most 64 actors. For example, with 3
		// actors, mask 0b1000 shifted by 3 is non-zero and is rejected; with exactly 64 actors
		// every bit is allowed.
		if (fitting.SelectionMask is { } mask
			&& (fitting.Actors.Length > 64 || fitting.Actors.Length < 64 && mask >> fitting.Actors.Length != 0))
			return Error.InvalidData;
		int counted = 0;
		// Each entry selected by Includes must be a non-null name of an existing actor.
		for (int index = 0; index < fitting.Actors.Length; index++)
			if (fitting.Includes(index))
			{
				counted++;
				if (fitting.Actors[index] == null || !Actors.ContainsKey(fitting.Actors[index])) return Error.DoesNotExist;
			}
		// A selection with no actors is accepted only when AllowEmpty is set.
		if (counted == 0 && !fitting.AllowEmpty) return Error.InvalidData;
		// A cinematic pass entered from an ordinary actor frame adopts the
		// ordinary actor fit's approach/turn state instead of snapping.
		if (counted > 0 || CameraFit == null)
		{
			// When an empty fit replaces an existing fit, the earlier goals are kept.
			CameraFitEyeGoal = CameraEye;
			CameraFitTargetGoal = CameraTarget;
		}
		CameraFit = fitting;
		CameraFrame.Reset();
		CameraScriptMode = true; // fitting supersedes follow as pose authority
		// Clears every camera track so the fit alone drives the pose.
		for (byte part = 0; part < CameraTracks.Length; part++) ReplaceCameraTrack((CameraPart)part, default, default, null);
		return Error.Ok;
	}

	/// <summary>Captures the complete current pass before the machine borrows channels.</summary>
	public void BeginCameraFrame()
	{
		// Saves the eye, target and fit for RestoreCameraFrame, then drops the fit so bindings and
		// channels drive the pose.
		CameraFrame.Begin(CameraEye, CameraTarget, CameraFit);
		CameraFit = null;
		CameraScriptMode = true; // bindings supersede follow; the managed base may stand in for motion
	}

	public void RestoreCameraFrame()
	{
		// Does nothing unless a frame was begun.
		if (!CameraFrame.Active) return;
		// Setting the goals too stops any easing back. CameraCutPending makes the next
		// CommitPresentationFrame capture the camera as a snap.
		CameraEye = _cameraEyeGoal = CameraFrame.SavedEye;
		CameraTarget = _cameraTargetGoal = CameraFrame.SavedTarget;
		CameraFit = CameraFrame.SavedFit;
		CameraFrame.Reset();
		CameraCutPending = true;
	}

	/// <summary>Binds an exact script position without touching any current fit.</summary>
	public Error BindCameraFrame(CameraPart component, Vector3 position, string actor = null, string other = null,
		float height = 0f, int ticks = 1, CameraCurve curve = CameraCurve.Linear, int period = 1, int group = 0)
	{
		// Only Eye or Target may be bound, with a Linear or Smoothstep curve. ticks is clamped to
		// at least 1 below.
		if ((component != CameraPart.Eye && component != CameraPart.Target) || !position.IsFinite()
			|| !float.IsFinite(height) || (curve != CameraCurve.Linear && curve != CameraCurve.Smoothstep)
			|| period < 1 || group < 0) return Error.InvalidData;
		if (!string.IsNullOrEmpty(actor) && !Actors.ContainsKey(actor)
			|| !string.IsNullOrEmpty(other) && !Actors.ContainsKey(other)) return Error.DoesNotExist;
		// The binding starts from the current eye or target and moves toward the bound position.
		var start = component == CameraPart.Eye ? CameraEye : CameraTarget;
		CameraFrame.Bindings[(int)component] = new CameraBinding
		{
			Active = true, Actor = actor, Other = other, Position = position, Height = height,
			Start = start, Current = start, Tick = PresentationTick, Duration = Math.Max(1, ticks),
			Period = period, Group = group, Curve = curve
		};
		return Error.Ok;
	}

	/// <summary>
	/// Writes one endpoint-owned, independent camera channel. A basis actor
	/// stores its floor-yaw cell now; relative endpoints add because the
	/// machine as a whole tweens from the pass-start pose, not after every
	/// replacement.
	/// </summary>
	public Error SetCameraFrameChannel(CameraChannel channel, float start, float end, int ticks = 1,
		CameraCurve curve = CameraCurve.Linear, float quantum = 0f, bool relativeStart = false,
		bool relativeEnd = false, bool shortest = false, string basisActor = null,
		float basisOffset = 0f, int period = 1, int group = 0)
	{
		if (!Enum.IsDefined(channel) || !float.IsFinite(start) || !float.IsFinite(end)
			|| (curve != CameraCurve.Linear && curve != CameraCurve.Smoothstep) || !float.IsFinite(quantum) || quantum < 0f
			|| !float.IsFinite(basisOffset) || period < 1 || group < 0) return Error.InvalidData;
		float basis = 0f;
		if (basisActor != null)
		{
			if (!Actors.ContainsKey(basisActor)) return Error.DoesNotExist;
			// The basis is the actor's heading plus basisOffset; an actor with no stored heading
			// counts as 0.
			basis = ActorHeadings.GetValueOrDefault(basisActor) + basisOffset;
		}
		// A reference into the frame's channel storage, so the assignment below writes the new
		// start back.
		ref float channelValue = ref CameraFrame.Channel(channel);
		// For example, with a channel value of 1.0, basis 0, start 0.2 and relativeStart, the
		// start becomes 1.2. With end 0.3 and relativeEnd, the end becomes 1.5; without
		// relativeEnd, the basis is added instead.
		start += basis + (relativeStart ? channelValue : 0f);
		end += relativeEnd ? start : basis;
		// Checked again because the additions can overflow to infinity.
		if (!float.IsFinite(start) || !float.IsFinite(end)) return Error.InvalidData;
		if (shortest && !relativeEnd)
		{
			// Wraps an absolute end to the nearest turn. For example, start 0.1 and end 6.0 give a
			// difference of 5.9, which wraps to about -0.383, so the end becomes about -0.283.
			end = start + Mathf.Wrap(end - start, -Mathf.Pi, Mathf.Pi);
		}
		// The channel jumps to the start immediately, and the track then eases toward the end.
		channelValue = start;
		CameraFrame.Tracks[(int)channel] = new CameraChannelTrack(start, end, PresentationTick,
			ticks, curve, quantum, period, group);
		return Error.Ok;
	}

	public void CommitPresentationFrame()
	{
		// Restores poses before the new ones are written and captured.
		_presentation?.RestorePresentationPoses();
		// Partner offset and nudge are display authoring, not simulation.
		Vector3 cameraAnchorOffset = CameraAnchor != "" && Actors.TryGetValue(
			CameraAnchor, out Node3D cameraAnchor) ? cameraAnchor.Position : Vector3.Zero;
		// The position is written only while something drives the camera. The anchor offset is
		// zero when CameraAnchor is empty or unknown.
		if (_cameraPoseDirty || CameraScriptMode || EyeResponse.Enabled || EventControlledInput)
			Camera.Position = CameraEye + cameraAnchorOffset + CameraShakeOffset;
		if (_cameraPoseDirty || CameraScriptMode)
		{
			// The basis is rebuilt only when the squared eye-to-target distance exceeds
			// WarmUpScale. The up hint swaps near vertical, then the view rotation, nudge roll
			// about Back and optional mirror are applied.
			if (CameraEye.DistanceSquaredTo(CameraTarget) > WarmUpScale)
			{
				Vector3 view = CameraTarget + CameraShakeTargetOffset - (CameraEye + CameraShakeOffset);
				Camera.Basis = Basis.LookingAt(view, Math.Abs(view.Normalized().Dot(Vector3.Up)) > 0.99999f
					? Vector3.Forward : Vector3.Up) * new Basis(
						CameraViewRotation * new Quaternion(Vector3.Back, CameraNudgeRoll))
						* (MirrorView ? ViewMirror : Basis.Identity);
			}
		}
		_cameraPoseDirty = false;
		// When the yaw changes, each camera-facing character is redirected. Its walking flag comes
		// from a "walk." clip prefix, with the animation state taking precedence over the sprite
		// state.
		float yaw = Godot.Mathf.Atan2(Camera.Basis.Z.X, Camera.Basis.Z.Z);
		if (!Godot.Mathf.IsEqualApprox(yaw, CharacterCameraYaw))
		{
			foreach (var state in CharacterDefinitions)
				if (state.Value.CameraFacing)
					UpdateCharacterDirection(state.Key,
						(AnimationStates.TryGetValue(state.Key, out var animation) ? animation.Clip : SpriteStates[state.Key].Clip).StartsWith("walk.", StringComparison.Ordinal),
						null, null);
			CharacterCameraYaw = yaw;
		}
		foreach (var state in CharacterSprites)
			state.Value.Visible = SpriteShown(state.Key, SpriteStates[state.Key]);
		// Pose capture below needs a presentation object; visibility above is refreshed
		// regardless.
		if (_presentation is null) return;
		// Each capture spans one presentation tick.
		double seconds = 1.0 / PresentationHz;
		ulong tick = (ulong)PresentationTick;
		// The player is not captured while under direct control, that is, when control is enabled
		// and not event-driven.
		foreach (var state in CharacterSprites)
			if (state.Key != PlayerId || !ControlEnabled || EventControlledInput)
				_presentation.CapturePresentationPose(state.Value, seconds, tick,
					"source", _presentationSnaps.Contains(state.Key), true);
		foreach (var model in Rigs)
			if (model.Key != PlayerId || !ControlEnabled || EventControlledInput)
				_presentation.CapturePresentationPose(model.Value, seconds, tick,
					"source", _presentationSnaps.Contains(model.Key), true);
		foreach (var model in _modelViews)
			if (model.Actor != PlayerId || !ControlEnabled || EventControlledInput)
				_presentation.CapturePresentationPose(model.Node, seconds, tick,
					"source", _presentationSnaps.Contains(model.Actor), true);
		// A particle's ResetPose requests a snap once and is then cleared.
		foreach (var effect in ParticleEffects)
			if (effect.Age >= 0)
				for (int index = 0; index < effect.Count; index++)
				{
					Particle particle = effect.Particles[index];
					if (particle.Sprite is { } sprite)
					{
						_presentation.CapturePresentationPose(sprite, seconds, tick, "source", particle.ResetPose, true);
						particle.ResetPose = false;
					}
				}
		// Screen quads anchored in the world use the actor clock and the "actors" channel and
		// never snap.
		foreach (var screen in ScreenQuads.Values)
			if (screen.Active && screen.ScreenPosition == null)
				_presentation.CapturePresentationPose(
					screen.Anchor, seconds, (ulong)ActorPresentationTick, "actors", false, false);
		// The camera is captured while scripted, eye-driven or event-controlled, or when there is
		// no player. A pending cut is consumed as a snap.
		if (CameraScriptMode || EyeResponse.Enabled || EventControlledInput || PlayerId == "")
		{
			_presentation.CapturePresentationPose(Camera, seconds, tick,
				"source", CameraCutPending, true);
			CameraCutPending = false;
		}
		// The player was not captured while under direct control, so its pending snap is kept for
		// a later frame while all others are cleared.
		var snapped = !EventControlledInput && ControlEnabled
			&& _presentationSnaps.Contains(PlayerId);
		_presentationSnaps.Clear();
		if (snapped) _presentationSnaps.Add(PlayerId);
		_presentationDirty = false;
	}
}
