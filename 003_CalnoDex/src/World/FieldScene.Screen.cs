/*
 * Draws screen-space presentation over the field: a fade overlay, a timed colour effect, lazily
 * created echo, filter and glow nodes, an input prompt, a fixed set of picture layers drawn in a
 * 320 by 224 picture space, and keyed batches of screen polygons built as 3D meshes under the
 * camera. Picture layers are built once by PrepareScreenPictures. Load, Set, Ease and Carry then
 * change each layer's state, AdvanceScreenPictures steps any eases and toggles an extra 3D render
 * pass, and RedrawPictures queues redraws that end in DrawPicture. Polygon batches reuse mesh
 * parts per key, and their materials are cached by texture, blend and order.
 */
using System;
using System.Collections.Generic;
using Godot;
using CalnoDex.Data;
using CalnoDex.Display;

namespace CalnoDex.World;

public partial class FieldScene
{
	/// <summary>
	/// Blanking overrides the fade state: while ScreenBlanked is set, the shader gets level 1 in
	/// Mix mode whatever ScreenFadeLevel holds. The node is hidden when the screen is neither
	/// blanked nor above level 0, so a zero fade draws nothing.
	/// </summary>
	private void ShowScreenFade()
	{
		if (ScreenFade is null) return;
		var material = (ShaderMaterial)ScreenFade.Material!;
		material.SetShaderParameter("level", ScreenBlanked
			? 1f : ScreenFadeLevel);
		material.SetShaderParameter("mode", (int)(ScreenBlanked ? ScreenFadeMode.Mix : ScreenFadeMode));
		material.SetShaderParameter("linear", GetTree()?.Root.UseHdr2D == true);
		ScreenFade.Visible = ScreenBlanked || ScreenFadeLevel > 0f;
	}

	/// <summary>
	/// Starts an interpolation of ScreenEffect's colour from its current value to the requested
	/// colour, with RGB premultiplied by gain and alpha left as given. For example, colour (0.5,
	/// 0.2, 0, 1) with gain 2 ends at (1, 0.4, 0, 1). A rejected call changes no state.
	/// </summary>
	public Error SetScreenColorEffect(
		Color color,
		int ticks,
		CanvasItemMaterial.BlendModeEnum blend = CanvasItemMaterial.BlendModeEnum.Mix,
		bool actorClock = false,
		float gain = 1f,
		bool releaseWhenZero = false)
	{
		if (!float.IsFinite(color.R) || !float.IsFinite(color.G) || !float.IsFinite(color.B)
			|| !float.IsFinite(color.A) || !float.IsFinite(gain) || gain < 0f)
		{
			return Error.InvalidParameter;
		}

		// Only Mix, Add and Sub have a prebuilt material; the index picks one of the three from
		// _screenEffectMaterials.
		var index = blend switch
		{
			CanvasItemMaterial.BlendModeEnum.Mix => 0,
			CanvasItemMaterial.BlendModeEnum.Add => 1,
			CanvasItemMaterial.BlendModeEnum.Sub => 2,
			_ => -1
		};
		// Each factor can be finite while the product overflows, as with R = 1e30 and gain = 1e10,
		// so the products are checked separately.
		if (index < 0 || !float.IsFinite(color.R * gain) || !float.IsFinite(color.G * gain)
			|| !float.IsFinite(color.B * gain))
		{
			return Error.InvalidParameter;
		}

		// ScreenEffect and the prompt belong to the screen layer, so it must exist before either
		// is touched.
		if (ScreenLayer == null) CreateScreenLayer();
		HasColorEffect = true;
		ColorEffectBlend = blend;
		ColorEffectGain = gain;
		_releaseColorEffectWhenZero = releaseWhenZero;
		color = new Color(color.R * gain, color.G * gain, color.B * gain, color.A);
		ScreenEffect.Material = _screenEffectMaterials[index];
		// The job counts from the actor clock or the presentation clock, chosen by actorClock. A
		// tick count of zero or less becomes 1.
		EffectJob = new()
		{
			Active = true,
			Start = ScreenEffect.Color,
			End = color,
			ActorClock = actorClock,
			Tick = actorClock ? ActorPresentationTick : PresentationTick,
			Ticks = Math.Max(1, ticks)
		};
		return Error.Ok;
	}

	/// <summary>
	/// Echo, Filter and Glow each create their node on the first call and return that same node
	/// afterwards. Filter's layer argument only matters on the first call.
	/// </summary>
	public ScreenEcho Echo()
	{
		if (_echo != null) return _echo;
		_echo = new() { Name = "Echo" };
		AddChild(_echo);
		return _echo;
	}
	public ScreenFilter Filter(int layer = 5)
	{
		if (_filter != null) return _filter;
		var canvasLayer = new CanvasLayer { Layer = layer, Name = "Filter" };
		AddChild(canvasLayer);
		_filter = new() { Name = "Filter" };
		canvasLayer.AddChild(_filter);
		return _filter;
	}
	public ScreenGlow Glow()
	{
		if (_glow != null) return _glow;
		_glow = new() { Name = "Glow" };
		AddChild(_glow);
		return _glow;
	}

	/// <summary>
	/// A null text throws before the screen layer is created. Otherwise the prompt comes from
	/// CreateScreenLayer.
	/// </summary>
	public void SetScreenPrompt(string text, bool visible = true)
	{
		ArgumentNullException.ThrowIfNull(text);
		if (ScreenLayer == null) CreateScreenLayer();
		InputPrompt!.Text = text;
		InputPrompt.Visible = visible;
	}

	/// <summary>
	/// Runs once, guarded by _picturesFront. The behind canvas layer is added before the front one.
	/// Every picture layer gets a full-rect canvas that starts under the front layer.
	/// </summary>
	private void PrepareScreenPictures()
	{
		if (_picturesFront is not null) return;
		_picturesFront = new() { Layer = ScreenPicturesFrontLayer, Name = "Pictures" };
		_picturesBehind = new() { Layer = ScreenPicturesBehindLayer, Name = "PicturesBehind" };
		AddChild(_picturesBehind);
		AddChild(_picturesFront);
		for (var index = 0; index < _pictures.Length; index++)
		{
			var layer = _pictures[index];
			var canvas = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, TextureFilter = CanvasItem.TextureFilterEnum.Nearest, AnchorRight = 1, AnchorBottom = 1 };
			// The lambda captures this iteration's canvas and layer, so each canvas draws only its
			// own layer.
			canvas.Draw += () => DrawPicture(canvas, layer);
			_picturesFront.AddChild(canvas);
			layer.Canvas = canvas;
		}
		// Extra viewport and camera that render the 3D objects on ScreenPicturesOverMask. It stays
		// disabled until AdvanceScreenPictures turns it on, and its image is added over the
		// pictures with alpha forced to 1.
		_overView = new() { Name = "PicturesOver", TransparentBg = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled };
		_overCamera = new();
		_overView.AddChild(_overCamera);
		AddChild(_overView);
		_overPicture = new()
		{
			Texture = _overView.GetTexture(),
			AnchorRight = 1,
			AnchorBottom = 1,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			Visible = false,
			Material = new ShaderMaterial
			{
				Shader = new()
				{
					Code = "shader_type canvas_item;\nrender_mode blend_add;\nvoid fragment() { COLOR = vec4(texture(TEXTURE, UV).rgb, 1.0); }\n"
				}
			}
		};
		_picturesFront.AddChild(_overPicture);
	}

	/// <summary>
	/// Resets every layer, not just the ones supplied: layers past the span's length get no texture
	/// and no fill. Brightness is reset to 0, so Over-style layers draw nothing until
	/// SetScreenPicture raises it. Wipe layers still draw.
	/// </summary>
	public void LoadScreenPictures(ReadOnlySpan<(Texture2D? Texture, Color? Fill)> layers)
	{
		PrepareScreenPictures();
		for (var index = 0; index < _pictures.Length; index++)
		{
			var layer = _pictures[index];
			PlacePicture(index, false);
			layer.Texture = index < layers.Length ? layers[index].Texture : null;
			layer.Fill = index < layers.Length ? layers[index].Fill : null;
			layer.Position = Vector2.Zero;
			layer.Scale = 1;
			layer.Brightness = 0;
			layer.Tick = layer.Ticks = 0;
			layer.Blend = ScreenPictureBlend.Over;
		}

		RedrawPictures();
	}

	/// <summary>
	/// Copies each layer's full state, including any ease in progress and its front or behind
	/// placement, from the previous scene. Nothing happens if the previous scene never prepared its
	/// pictures.
	/// </summary>
	public void CarryScreenPictures(FieldScene previous)
	{
		if (previous._picturesFront is null) return;
		PrepareScreenPictures();
		for (var index = 0; index < _pictures.Length; index++)
		{
			var source = previous._pictures[index];
			var layer = _pictures[index];
			layer.Texture = source.Texture;
			layer.Fill = source.Fill;
			layer.Position = source.Position;
			layer.StartPosition = source.StartPosition;
			layer.EndPosition = source.EndPosition;
			layer.Scale = source.Scale;
			layer.StartScale = source.StartScale;
			layer.EndScale = source.EndScale;
			layer.Brightness = source.Brightness;
			layer.StartBrightness = source.StartBrightness;
			layer.EndBrightness = source.EndBrightness;
			layer.Tick = source.Tick;
			layer.Ticks = source.Ticks;
			layer.Ease = source.Ease;
			layer.Blend = source.Blend;
			// Copies as many row values as this layer holds.
			Array.Copy(source.Rows, layer.Rows, layer.Rows.Length);
			PlacePicture(index, source.Canvas!.GetParent() == previous._picturesBehind);
		}

		RedrawPictures();
	}

	public void ClearScreenPictures() => LoadScreenPictures(ReadOnlySpan<(Texture2D?, Color?)>.Empty);

	/// <summary>
	/// The uint cast rejects negative indices as well as indices that are too large. Setting a
	/// layer cancels any ease on it.
	/// </summary>
	public Error SetScreenPicture(int index, ScreenPictureBlend blend, Vector2 position, float scale, float brightness,
		bool behind = false, ReadOnlySpan<int> rows = default)
	{
		if ((uint)index >= _pictures.Length || !position.IsFinite() || !float.IsFinite(scale)
			|| !float.IsFinite(brightness))
		{
			return Error.InvalidParameter;
		}

		PrepareScreenPictures();
		var layer = _pictures[index];
		PlacePicture(index, behind);
		layer.Blend = blend;
		layer.Position = position;
		layer.Scale = scale;
		layer.Brightness = brightness;
		layer.Tick = layer.Ticks = 0;
		for (var row = 0; row < layer.Rows.Length; row++)
		{
			// Rows not given in the span default to 320, which is the full picture width.
			layer.Rows[row] = row < rows.Length ? rows[row] : 320;
		}

		RedrawPictures();
		return Error.Ok;
	}

	/// <summary>
	/// Records the current values as the start and the arguments as the end. Nothing moves or
	/// redraws here; AdvanceScreenPictures applies the ease each tick. With ticks of zero or less
	/// the layer never steps.
	/// </summary>
	public Error EaseScreenPicture(int index, Vector2 position, float scale, float brightness, CameraEase ease, int ticks)
	{
		if ((uint)index >= _pictures.Length || !position.IsFinite() || !float.IsFinite(scale)
			|| !float.IsFinite(brightness))
		{
			return Error.InvalidParameter;
		}

		PrepareScreenPictures();
		var layer = _pictures[index];
		layer.StartPosition = layer.Position;
		layer.EndPosition = position;
		layer.StartScale = layer.Scale;
		layer.EndScale = scale;
		layer.StartBrightness = layer.Brightness;
		layer.EndBrightness = brightness;
		layer.Ease = ease;
		layer.Tick = 0;
		layer.Ticks = ticks;
		return Error.Ok;
	}

	public bool ScreenPicturesIdle
	{
		// True when no layer still has ease ticks left.
		get { foreach (var layer in _pictures) if (layer.Tick < layer.Ticks) return false; return true; }
	}

	/// <summary>
	/// Only layers in front count. A layer covers the room when it has a texture and is either a
	/// Wipe or has positive brightness.
	/// </summary>
	public bool ScreenPicturesCoverRoom
	{
		get
		{
			foreach (var layer in _pictures)
			{
				if (layer.Canvas?.GetParent() != _picturesFront) continue;
				if (layer.Texture is not null
					&& (layer.Brightness > 0 || layer.Blend == ScreenPictureBlend.Wipe)) return true;
			}

			return false;
		}
	}

	private bool PicturesBehind
	{
		get { foreach (var layer in _pictures) if (layer.Canvas is not null && layer.Canvas.GetParent() == _picturesBehind) return true; return false; }
	}

	/// <summary>
	/// Moves a layer's canvas to the front or behind parent. The background mode is then updated so
	/// any behind layers show through.
	/// </summary>
	private void PlacePicture(int index, bool behind)
	{
		var canvas = _pictures[index].Canvas!;
		var parent = behind ? _picturesBehind! : _picturesFront!;
		if (canvas.GetParent() != parent) canvas.Reparent(parent, false);
		// Keeps draw order equal to layer index: the canvas goes after the lower-indexed layers
		// already under the same parent. For example, if layers 0 and 2 are in front, layer 3
		// lands at child position 2. The Min keeps the position within the child count.
		var before = 0;
		for (var other = 0; other < index; other++)
		{
			if (_pictures[other].Canvas!.GetParent() == parent) before++;
		}

		parent.MoveChild(canvas, Math.Min(before, parent.GetChildCount() - 1));
		var keepBehind = PicturesBehind;
		// If no environment exists and nothing is behind, clear-colour mode is already in effect,
		// so the environment is not created.
		if (FieldEnvironment is null && !keepBehind) return;
		PrepareEnvironment();
		// Canvas background mode draws the canvas layers up to ScreenPicturesBehindLayer behind
		// the 3D scene.
		FieldEnvironment!.Environment.BackgroundMode = keepBehind ? Godot.Environment.BGMode.Canvas : Godot.Environment.BGMode.ClearColor;
		FieldEnvironment.Environment.BackgroundCanvasMaxLayer = ScreenPicturesBehindLayer;
	}

	/// <summary>
	/// Called once per tick, after PrepareScreenPictures has run. Each easing layer advances one
	/// tick and eases Tick/Ticks, so with Ticks = 4 the first step passes 0.25 to Ease.Apply.
	/// </summary>
	private void AdvanceScreenPictures()
	{
		var moving = false;
		foreach (var layer in _pictures)
		{
			if (layer.Tick >= layer.Ticks) continue;
			layer.Tick++;
			moving = true;
			var percentage = layer.Ease.Apply((float)layer.Tick / layer.Ticks);
			layer.Position = layer.StartPosition.Lerp(layer.EndPosition, percentage);
			layer.Scale = Mathf.Lerp(layer.StartScale, layer.EndScale, percentage);
			layer.Brightness = Mathf.Lerp(layer.StartBrightness, layer.EndBrightness, percentage);
		}

		if (moving) RedrawPictures();
		// While pictures cover the room, objects on the over mask are removed from the main
		// camera. They are drawn instead by the extra camera, which copies the main camera's
		// transform and projection every tick, and composited above the pictures. Otherwise the
		// mask returns to the main camera and the extra viewport stops rendering.
		var over = ScreenPicturesCoverRoom && ScreenPicturesOverMask != 0;
		Camera.CullMask = over ? Camera.CullMask & ~ScreenPicturesOverMask : Camera.CullMask | ScreenPicturesOverMask;
		_overPicture!.Visible = over;
		_overView!.RenderTargetUpdateMode = over ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
		if (!over) return;
		_overView.World3D = Camera.GetViewport().World3D;
		_overView.Size = (Vector2I)GetViewport().GetVisibleRect().Size;
		_overCamera!.CullMask = ScreenPicturesOverMask;
		_overCamera.GlobalTransform = Camera.GlobalTransform;
		_overCamera.KeepAspect = Camera.KeepAspect;
		_overCamera.Fov = Camera.Fov;
		_overCamera.Near = Camera.Near;
		_overCamera.Far = Camera.Far;
		_overCamera.HOffset = Camera.HOffset;
		_overCamera.VOffset = Camera.VOffset;
	}

	private void RedrawPictures()
	{
		foreach (var layer in _pictures)
		{
			if (layer.Canvas is null) continue;
			// AddUntilFull draws additively only while brightness is not exactly 1. The material
			// is only replaced when the additive state changes.
			var additive = layer.Blend == ScreenPictureBlend.QuarterAdd
				|| layer.Blend == ScreenPictureBlend.AddUntilFull && layer.Brightness != 1;
			if (additive != layer.Canvas.Material is CanvasItemMaterial)
				layer.Canvas.Material = additive ? new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add } : null;
			layer.Canvas.QueueRedraw();
		}
	}

	/// <summary>
	/// Fits the 320 by 224 picture space into the canvas with uniform scale, a horizontal factor of
	/// DialoguePixelAspect, and centring. For example, a 1280 by 720 canvas with aspect 1 gives
	/// scale min(4, 3.214) = 3.214 and a horizontal offset of about 125.7.
	/// </summary>
	private void DrawPicture(Control canvas, ScreenPictureLayer layer)
	{
		if (layer.Texture is null) return;
		if (layer.Blend != ScreenPictureBlend.Wipe && layer.Brightness <= 0) return;
		var draw = canvas.GetRect().Size;
		var aspect = DialoguePixelAspect;
		var scale = Math.Min(draw.X / (320 * aspect), draw.Y / 224);
		var pixel = new Vector2(scale * aspect, scale);
		var offset = (draw - new Vector2(320, 224) * pixel) / 2;
		// Front Over layers paint the letterbox margins black.
		if (layer.Blend == ScreenPictureBlend.Over && canvas.GetParent() == _picturesFront
			&& (offset.X > 0 || offset.Y > 0))
		{
			canvas.DrawRect(new(0, 0, offset.X, draw.Y), Colors.Black);
			canvas.DrawRect(new(draw.X - offset.X, 0, offset.X, draw.Y), Colors.Black);
			canvas.DrawRect(new(0, 0, draw.X, offset.Y), Colors.Black);
			canvas.DrawRect(new(0, draw.Y - offset.Y, draw.X, offset.Y), Colors.Black);
		}

		// Wipe reveals each row between left and right columns driven by that row's value. Below
		// scale 1 the visible span grows from one side: for example, row value 320, scale 0.5 and
		// brightness 0 give edge 160, showing columns 0 to 160. Above scale 1 the span shrinks
		// from the other side, and nonzero brightness mirrors the direction. At exactly scale 1
		// the full row is shown.
		if (layer.Blend == ScreenPictureBlend.Wipe)
		{
			var scaleFactor = layer.Scale;
			var over = layer.Brightness != 0;
			var textureSize = layer.Texture.GetSize();
			for (var row = 0; row < layer.Rows.Length; row++)
			{
				int left = 0, right = 320;
				if (scaleFactor < 1)
				{
					var edge = (int)(layer.Rows[row] * scaleFactor);
					if (over) left = 320 - edge;
					else right = edge;
				}
				else if (scaleFactor > 1)
				{
					var edge = (int)(layer.Rows[row] * (scaleFactor - 1));
					if (over) right = 320 - edge;
					else left = edge;
				}

				left = Math.Clamp(left, 0, 320);
				right = Math.Clamp(right, 0, 320);
				if (right <= left) continue;
				var reveal = new Rect2(offset.X + left * pixel.X, offset.Y + row * pixel.Y, (right - left) * pixel.X, pixel.Y);
				// The fill colour is drawn even on rows below the texture's height.
				if (layer.Fill is { } fillColor) canvas.DrawRect(reveal, fillColor);
				if (row >= textureSize.Y) continue; // No texture row.
				// The texture region is clipped to the texture's width, so a narrow texture only
				// fills part of the reveal.
				var first = Math.Max(0f, (reveal.Position.X - offset.X) / pixel.X);
				var last = Math.Min(textureSize.X, (reveal.End.X - offset.X) / pixel.X);
				if (last <= first) continue;
				canvas.DrawTextureRectRegion(layer.Texture,
					new(offset.X + first * pixel.X, reveal.Position.Y, (last - first) * pixel.X, pixel.Y),
					new(first, row, last - first, 1));
			}

			return;
		}

		// Otherwise the texture is scaled, centred at the picture-space centre plus Position, and
		// modulated by brightness capped at 2. QuarterAdd layers are further scaled by
		// GroundShare.
		var size = layer.Texture.GetSize() * layer.Scale;
		var center = new Vector2(160, 112) + layer.Position;
		var bright = Math.Min(2f, layer.Brightness) * (layer.Blend == ScreenPictureBlend.QuarterAdd ? GroundShare : 1f);
		var destination = new Rect2(offset + (center - size / 2) * pixel, size * pixel);
		var inside = new Rect2(offset, new Vector2(320, 224) * pixel);
		if (layer.Fill is { } color)
		{
			// When the picture fully covers the picture area, the fill extends over the whole
			// canvas, letterbox included.
			canvas.DrawRect(destination.Encloses(inside) ? new Rect2(Vector2.Zero, draw) : destination,
				new(color.R * bright, color.G * bright, color.B * bright));
		}

		canvas.DrawTextureRect(layer.Texture, destination, false, new(bright, bright, bright));
	}

	/// <summary>
	/// Every polygon is validated before anything changes, so rejected input leaves the current
	/// display for this key as it was.
	/// </summary>
	public Error ShowScreenPolygons(string key, IReadOnlyList<ScreenPolygon> polygons)
	{
		if (key.Length == 0) return Error.InvalidParameter;
		foreach (var polygon in polygons)
		{
			// A polygon needs 3 or 4 corners, a UV and a colour per corner, a positive finite
			// depth, and Mix, Add or Sub blending.
			if (polygon.Corners is not { Length: 3 or 4 }
				|| polygon.Uv?.Length != polygon.Corners.Length
				|| polygon.Colors?.Length != polygon.Corners.Length
				|| !float.IsFinite(polygon.Depth) || polygon.Depth <= 0
				|| polygon.Blend is not
					(CanvasItemMaterial.BlendModeEnum.Mix or CanvasItemMaterial.BlendModeEnum.Add or CanvasItemMaterial.BlendModeEnum.Sub))
			{
				return Error.InvalidData;
			}
			for (var i = 0; i < polygon.Corners.Length; i++)
			{
				var color = polygon.Colors[i];
				if (!polygon.Corners[i].IsFinite() || !polygon.Uv[i].IsFinite()
					|| !float.IsFinite(color.R) || !float.IsFinite(color.G)
					|| !float.IsFinite(color.B) || !float.IsFinite(color.A))
				{
					return Error.InvalidData;
				}
			}
		}
		if (ScreenLayer == null) CreateScreenLayer();
		if (!_screenPolygons.TryGetValue(key, out var display))
		{
			_screenPolygons.Add(key, display = new());
		}
		// Earlier parts for this key are hidden and emptied, then reused in order before any new
		// part is made. An empty list just hides everything.
		foreach (var (oldPart, oldMesh) in display.Parts)
		{
			oldPart.Visible = false;
			oldMesh.ClearSurfaces();
		}

		var partIndex = 0;
		var parts = display.Parts;
		var descriptorsPerPart = ScreenPolygonSurfaces;
		ImmediateMesh? mesh = null;
		// Corners are mapped from the dialogue layer's canvas space into viewport space, then
		// placed at their depth in front of the camera.
		var toViewport = DialogueLayer!.GetGlobalTransformWithCanvas();
		var depth = new ScreenDepthPlacement(Camera);
		void AddPolygon(ScreenPolygon polygon)
		{
			void Corner(int corner)
			{
				var color = polygon.Colors[corner];
				// Each colour channel is capped at ColourMost and scaled by ColourCarry; alpha
				// passes through unchanged.
				mesh!.SurfaceSetColor(new(
					Math.Min(color.R, ColourMost) * ColourCarry,
					Math.Min(color.G, ColourMost) * ColourCarry,
					Math.Min(color.B, ColourMost) * ColourCarry,
					color.A));
				mesh.SurfaceSetUV(polygon.Uv![corner]);
				mesh.SurfaceAddVertex(depth.AtLocal(toViewport * polygon.Corners![corner], polygon.Depth));
			}
			Corner(0); Corner(1); Corner(2);
			// A quad is emitted as triangles 0-1-2 and 1-3-2.
			if (polygon.Corners.Length == 4) { Corner(1); Corner(3); Corner(2); }
		}

		// Consecutive polygons that share the same texture instance and blend form one surface. A
		// new part is used after every ScreenPolygonSurfaces surfaces, and the counter starts full
		// so the first run always opens a part.
		var index = 0;
		while (index < polygons.Count)
		{
			var first = polygons[index];
			var run = index + 1;
			while (run < polygons.Count && ReferenceEquals(polygons[run].Texture, first.Texture)
				&& polygons[run].Blend == first.Blend) run++;
			if (descriptorsPerPart == ScreenPolygonSurfaces)
			{
				if (partIndex == parts.Count)
				{
					var newMesh = new ImmediateMesh();
					// Parts are children of the camera with an identity transform, so they follow
					// it.
					var part = new MeshInstance3D { Mesh = newMesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
					Camera.AddChild(part);
					parts.Add((part, newMesh));
				}
				var (instance, nativeMesh) = parts[partIndex++];
				instance.Transform = Transform3D.Identity;
				instance.Visible = true;
				mesh = nativeMesh; descriptorsPerPart = 0;
				instance.SetInstanceShaderParameter(AffineParameter, AffineValue);
			}
			descriptorsPerPart++;
			// The run's starting index becomes the material's render priority, so later runs get
			// higher priorities until the clamp at 127.
			mesh!.SurfaceBegin(Mesh.PrimitiveType.Triangles, ScreenPolygonMaterial(first.Texture, first.Blend, index));
			for (; index < run; index++)
			{
				AddPolygon(polygons[index]);
			}
			mesh.SurfaceEnd();
		}
		return Error.Ok;
	}

	/// <summary>
	/// Unknown keys are ignored. The parts are kept so the next ShowScreenPolygons call can reuse
	/// them.
	/// </summary>
	public void HideScreenPolygons(string key)
	{
		if (_screenPolygons.TryGetValue(key, out var display))
		{
			foreach (var (part, mesh) in display.Parts)
			{
				part.Visible = false;
				mesh.ClearSurfaces();
			}
		}
	}

	/// <summary>
	/// Materials are cached per texture, blend and clamped order, and shaders per blend. Orders
	/// above 127 share priority 127.
	/// </summary>
	private ShaderMaterial ScreenPolygonMaterial(Texture2D? texture, CanvasItemMaterial.BlendModeEnum blend, int order)
	{
		var priority = Math.Clamp(order, 0, 127);
		if (_screenPolygonMaterials.TryGetValue((texture, blend, priority), out var material)) return material;
		if (!ScreenPolygonShaders.TryGetValue(blend, out var shader))
		{
			var blendMode = blend switch
			{
				CanvasItemMaterial.BlendModeEnum.Add => "blend_add",
				CanvasItemMaterial.BlendModeEnum.Sub => "blend_sub",
				_ => "blend_mix",
			};
			// One shader is built per blend mode and reused. In the shader, colour 128 maps to
			// full output (255/128). solderen_shown refines x with five Newton steps on the cubic
			// f, whose derivative is d. Textured texels are snapped to 32 levels, so level 31
			// becomes 248/255.
			ScreenPolygonShaders[blend] = shader = new() { Code = WithAffineTextures(DisplaySpace.WithFunctions(
				"shader_type spatial;\n"
				+ "render_mode unshaded, cull_disabled, depth_draw_never, " + blendMode + ";\n"
				+ "vec3 solderen_shown(vec3 v) {\n"
				+ "    vec3 y = pow((clamp(v, 0.0, 1.0) + vec3(0.055)) / 1.055, vec3(2.4));\n"
				+ "    vec3 x = pow(y, vec3(1.0 / 2.2));\n"
				+ "    for (int i = 0; i < 5; i++) {\n"
				+ "        vec3 f = x * (x * (x * 0.305306011 + 0.682171111) + 0.012522878) - y;\n"
				+ "        vec3 d = x * (x * 0.915918033 + 1.364342222) + 0.012522878;\n"
				+ "        x = max(x - f / d, vec3(0.0));\n"
				+ "    }\n"
				+ "    return x;\n"
				+ "}\n"
				+ "uniform sampler2D polygon_texture : filter_nearest;\n"
				+ "uniform bool textured = false;\n"
				+ "uniform float colour_step = 0.0;\n"
				+ "void fragment() {\n"
				+ "\tvec4 texel = textured ? texture(polygon_texture, UV) : vec4(1.0);\n"
				+ "\tif (textured && colour_step > 0.0) texel.rgb = floor(texel.rgb * 31.0 + 0.5) * (8.0 / 255.0);\n"
				+ "\tvec3 shown = min(texel.rgb * COLOR.rgb * (255.0 / 128.0), vec3(1.0));\n"
				+ "\tif (colour_step > 0.0) shown = floor(shown * (255.0 / colour_step) + 0.002) * (colour_step / 255.0);\n"
				+ "\tALBEDO = OUTPUT_IS_SRGB ? solderen_shown(shown) : solderen_out(shown);\n"
				+ "\tALPHA = texel.a * COLOR.a;\n"
				+ "}\n")) };
		}
		material = new() { Shader = shader, RenderPriority = priority };
		material.SetShaderParameter("textured", texture is not null);
		material.SetShaderParameter(ColourStepParameter, ColourStep);
		if (texture is not null) material.SetShaderParameter("polygon_texture", texture);
		return _screenPolygonMaterials[(texture, blend, priority)] = material;
	}
}
