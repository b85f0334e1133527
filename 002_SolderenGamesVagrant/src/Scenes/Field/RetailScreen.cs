using System;
using CalnoDex.PS1;
using Godot;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>
/// Presents a field scene the way the PSX GPU drew it. Its <see cref="Ps1GpuCanvas"/> owns the VRAM
/// image and the ordering table and executes the primitives the GPU drew; the finished page goes
/// to Godot whole.
/// Godot's transfer function is bypassed, so the page reaches the screen through an emulation of
/// the PS1 video display DAC; the engine only stretches that image to the monitor.
/// </summary>
public abstract partial class RetailScreen : Control
{
	protected const int FrameWidth = 320, FrameHeight = 224;
	// The VRAM, the ordering table and the frame pixels, one 320 by 224 page per encoded
	// background level.
	private readonly Ps1GpuCanvas _canvas = new();
	private Image _image;
	private ImageTexture _picture;
	private BackBufferCopy _background;
	protected ushort[] Vram => _canvas.Vram;

	/// <summary>
	/// The PSX video display DAC as a canvas shader. Each channel of the screen behind the control
	/// selects one of the pre-blended pages; the 5-bit result is widened to 8 bits. Dither is baked
	/// into the frame before the DAC.
	/// </summary>
	private const string CompositeShader = """
		shader_type canvas_item;
		render_mode unshaded, blend_disabled;
		uniform sampler2D screen : hint_screen_texture, repeat_disable, filter_nearest;
		uniform sampler2D transfer : repeat_disable, filter_nearest;
		uniform int levels = 1;
		uniform bool linear = false;
		void fragment() {
		    ivec2 pixel = ivec2(clamp(floor(UV * vec2(320.0, 224.0)), vec2(0.0), vec2(319.0, 223.0)));
		    ivec3 background = ivec3(0);
		    if (levels != 1) {
		        vec3 c = textureLod(screen, SCREEN_UV, 0.0).rgb;
		        if (linear) c = mix(c * 12.92, 1.055 * pow(max(c, vec3(0.0)), vec3(1.0 / 2.4)) - 0.055, step(vec3(0.0031308), c));
		        background = ivec3(floor(clamp(c, vec3(0.0), vec3(1.0)) * 255.0 / 8.0));
		    }
		    vec3 result = vec3(texelFetch(transfer, pixel + ivec2(0, background.r * 224), 0).r,
		                       texelFetch(transfer, pixel + ivec2(0, background.g * 224), 0).g,
		                       texelFetch(transfer, pixel + ivec2(0, background.b * 224), 0).b);
		    result = floor(result * 255.0 + 0.5);
		    result = (result * 8.0 + floor(result / 4.0)) / 255.0;
		    if (linear) result = mix(result / 12.92, pow((result + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), result));
		    COLOR = vec4(result, 1.0);
		}
		""";

	protected RetailScreen()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		AnchorRight = 1;
		AnchorBottom = 1;
		TextureFilter = TextureFilterEnum.Nearest;
	}

	protected void LoadImage(int x, int y, int width, int height, byte[] data, int at) => _canvas.LoadImage(x, y, width, height, data, at);

	protected void LoadTim(byte[] data, int at) => _canvas.LoadTim(data, at);

	protected void BeginFrame(int entries, bool black, int page, bool dither) => _canvas.BeginFrame(entries, black, page, dither);

	/// <summary>
	/// Records a primitive in an ordering-table entry. Prepending gives the PS1's LIFO order within
	/// an entry; entries later in the table are drawn first, behind earlier ones.
	/// </summary>
	protected void Order(int entry, Action primitive) => _canvas.Order(entry, primitive);

	protected void EndFrame()
	{
		// The table is walked from the last entry to the first, so higher entries are painted
		// first and end up behind.
		_canvas.EndFrame();
		int height = FrameHeight * _canvas.Levels;
		if (_image == null || _image.GetHeight() != height)
		{
			_image?.Dispose();
			_picture?.Dispose();
			_image = Image.CreateFromData(FrameWidth, height, false, Image.Format.Rgba8, _canvas.Pixels);
			_picture = ImageTexture.CreateFromImage(_image);
		}
		else
		{
			_image.SetData(FrameWidth, height, false, Image.Format.Rgba8, _canvas.Pixels);
			_picture.Update(_image);
		}
		if (Material is not ShaderMaterial)
		{
			Material = new ShaderMaterial { Shader = new Shader { Code = CompositeShader } };
			// The copy draws behind the parent, so the screen texture the shader samples holds
			// what lies under this control.
			_background = new BackBufferCopy { CopyMode = BackBufferCopy.CopyModeEnum.Disabled, ShowBehindParent = true };
			AddChild(_background, false, InternalMode.Disabled);
		}
		var composite = (ShaderMaterial)Material;
		composite.SetShaderParameter("transfer", _picture);
		composite.SetShaderParameter("levels", _canvas.Levels);
		composite.SetShaderParameter("linear", GetViewport().UseHdr2D);
		// The screen behind the control is copied only when pages exist for every background
		// level. On a black frame the shader skips reading it.
		_background.CopyMode = _canvas.Levels == 1 ? BackBufferCopy.CopyModeEnum.Disabled : BackBufferCopy.CopyModeEnum.Viewport;
		QueueRedraw();
	}

	public override void _Draw()
	{
		if (_picture == null) return;
		// Pin supplies the scale and origin of the 320 by 224 frame inside the control.
		var (factor, origin) = FieldView.Pin(Size, 1);
		DrawTextureRect(_picture, new Rect2(origin, new Vector2(FrameWidth, FrameHeight) * factor), false);
	}

	protected void DrawMode(int page, bool dither) => _canvas.DrawMode(page, dither);

	/// <summary>The clip rectangle, cut to the frame; right and bottom are exclusive.</summary>
	protected void DrawArea(int x, int y, int width, int height) => _canvas.DrawArea(x, y, width, height);

	protected void Sprite(int x, int y, int width, int height, int u, int v, int clut, int r, int g, int b, bool semi) =>
		_canvas.Sprite(x, y, width, height, u, v, clut, r, g, b, semi);

	protected void Tile(int x, int y, int width, int height, int r, int g, int b, bool semi) => _canvas.Tile(x, y, width, height, r, g, b, semi);

	protected readonly record struct Corner(int X, int Y, int U, int V, int R, int G, int B)
	{
		public static implicit operator Ps1Corner(Corner c) => new(c.X, c.Y, c.U, c.V, c.R, c.G, c.B);
	}

	/// <summary>
	/// Draws a triangle, or a quadrilateral as two triangles sharing an edge. A negative page keeps
	/// the current texture page and draws untextured; flat colour comes from the first corner.
	/// </summary>
	protected void Polygon(ReadOnlySpan<Corner> corners, int page, int clut, bool gouraud, bool semi)
	{
		Span<Ps1Corner> canvas = stackalloc Ps1Corner[corners.Length];
		for (int i = 0; i < corners.Length; i++) canvas[i] = corners[i];
		_canvas.Polygon(canvas, page, clut, gouraud, semi);
	}
}
