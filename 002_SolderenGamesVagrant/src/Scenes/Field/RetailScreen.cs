using System;
using System.Collections.Generic;
using Godot;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>
/// Presents a field scene the way the PSX GPU drew it. It owns the VRAM image and the ordering
/// table, executes the primitives the GPU drew, and hands the finished page to Godot whole.
/// Godot's transfer function is bypassed, so the page reaches the screen through an emulation of
/// the PS1 video display DAC; the engine only stretches that image to the monitor.
/// </summary>
public abstract partial class RetailScreen : Control
{
	protected const int FrameWidth = 320, FrameHeight = 224;
	private static byte[] _identity;
	private int _levels;

	// Frame pixels, one 320 by 224 page per encoded background level.
	private Image _image;
	private ImageTexture _picture;
	private BackBufferCopy _background;
	protected readonly ushort[] Vram = new ushort[512 * 1024];
	private byte[] _pixels = [];
	private List<Action>[] _order = [];

	// GP0 drawing and display state.
	private int _pageX, _pageY, _blend, _depth;
	private bool _dither;
	private int _areaLeft, _areaTop, _areaRight = FrameWidth, _areaBottom = FrameHeight;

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

	protected void LoadImage(int x, int y, int width, int height, byte[] data, int at)
	{
		for (int row = 0; row < height; row++)
			for (int column = 0; column < width; column++)
				Vram[((y + row) & 511) * 1024 + ((x + column) & 1023)] = BitConverter.ToUInt16(data, at + (row * width + column) * 2);
	}

	protected void LoadTim(byte[] data, int at)
	{
		int flags = BitConverter.ToInt32(data, at + 4);
		int block = at + 8;
		// Flag bit 3 marks a TIM with a CLUT block, which comes before the image.
		if ((flags & 8) != 0)
		{
			LoadImage(BitConverter.ToUInt16(data, block + 4), BitConverter.ToUInt16(data, block + 6),
				BitConverter.ToUInt16(data, block + 8), BitConverter.ToUInt16(data, block + 10), data, block + 12);
			// The block begins with its own byte length, so adding it skips the CLUT block and
			// reaches the image block.
			block += BitConverter.ToInt32(data, block);
		}
		LoadImage(BitConverter.ToUInt16(data, block + 4), BitConverter.ToUInt16(data, block + 6),
			BitConverter.ToUInt16(data, block + 8), BitConverter.ToUInt16(data, block + 10), data, block + 12);
	}

	protected void BeginFrame(int entries, bool black, int page, bool dither)
	{
		DrawMode(page, dither);
		DrawArea(0, 0, FrameWidth, FrameHeight);
		if (_order.Length != entries)
		{
			_order = new List<Action>[entries];
			for (int i = 0; i < entries; i++) _order[i] = [];
		}
		foreach (var cell in _order) cell.Clear();

		// Semi-transparent primitives blend with whatever lies behind the control, so the frame is
		// drawn once per possible 5-bit background level, each page starting as that level.
		_levels = black ? 1 : 32;
		// 32 pages of 320 * 224 RGBA pixels come to about 9 MB per frame.
		int size = 320 * 224 * _levels * 4;
		if (_pixels.Length != size) _pixels = new byte[size];
		if (black)
		{
			// A black background needs a single page, cleared to zero.
			Array.Clear(_pixels);
			return;
		}
		if (_identity == null)
		{
			_identity = new byte[320 * 224 * 32 * 4];
			for (int level = 0; level < 32; level++)
				for (int pixel = 0; pixel < 320 * 224; pixel++)
				{
					int at = (level * 320 * 224 + pixel) * 4;
					_identity[at] = _identity[at + 1] = _identity[at + 2] = (byte)level;
				}
		}
		// Every page starts filled with its own level, so page n behaves as a screen whose 5-bit
		// background is n everywhere.
		Buffer.BlockCopy(_identity, 0, _pixels, 0, size);
	}

	/// <summary>
	/// Records a primitive in an ordering-table entry. Prepending gives the PS1's LIFO order within
	/// an entry; entries later in the table are drawn first, behind earlier ones.
	/// </summary>
	protected void Order(int entry, Action primitive) => _order[entry].Insert(0, primitive);

	protected void EndFrame()
	{
		// The table is walked from the last entry to the first, so higher entries are painted
		// first and end up behind.
		for (int i = _order.Length - 1; i >= 0; i--)
			foreach (var primitive in _order[i]) primitive();
		int height = FrameHeight * _levels;
		if (_image == null || _image.GetHeight() != height)
		{
			_image?.Dispose();
			_picture?.Dispose();
			_image = Image.CreateFromData(FrameWidth, height, false, Image.Format.Rgba8, _pixels);
			_picture = ImageTexture.CreateFromImage(_image);
		}
		else
		{
			_image.SetData(FrameWidth, height, false, Image.Format.Rgba8, _pixels);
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
		composite.SetShaderParameter("levels", _levels);
		composite.SetShaderParameter("linear", GetViewport().UseHdr2D);
		// The screen behind the control is copied only when pages exist for every background
		// level. On a black frame the shader skips reading it.
		_background.CopyMode = _levels == 1 ? BackBufferCopy.CopyModeEnum.Disabled : BackBufferCopy.CopyModeEnum.Viewport;
		QueueRedraw();
	}

	public override void _Draw()
	{
		if (_picture == null) return;
		// Pin supplies the scale and origin of the 320 by 224 frame inside the control.
		var (factor, origin) = FieldView.Pin(Size, 1);
		DrawTextureRect(_picture, new Rect2(origin, new Vector2(FrameWidth, FrameHeight) * factor), false);
	}

	protected void DrawMode(int page, bool dither)
	{
		Page(page);
		_dither = dither;
	}

	protected void DrawArea(int x, int y, int width, int height)
	{
		int a = Math.Max(0, x), b = Math.Max(0, y);
		_areaLeft = a; _areaTop = b;
		// a and b are reused here: b becomes the right edge clamped to 320 and a the bottom edge
		// clamped to 224. Right and bottom are exclusive.
		b = Math.Min(FrameWidth, x + width); a = Math.Min(FrameHeight, y + height);
		_areaRight = b; _areaBottom = a;
	}

	private void Page(int page)
	{
		// page bits: 0 to 3 set X in 64-halfword steps, bit 4 sets Y at 0 or 256, bits 5 and 6 set
		// the blend mode, and bits 7 and 8 set the texel depth (0 = 4-bit, 1 = 8-bit, otherwise
		// 15-bit).
		_pageX = (page & 15) * 64;
		_pageY = (page & 16) * 16;
		_blend = (page >> 5) & 3;
		_depth = (page >> 7) & 3;
	}

	protected void Sprite(int x, int y, int width, int height, int u, int v, int clut, int r, int g, int b, bool semi)
	{
		for (int row = 0; row < height; row++)
		{
			int j = y + row;
			if (j < 0 || j >= FrameHeight) continue;
			for (int column = 0; column < width; column++)
			{
				int i = x + column;
				if (i < 0 || i >= FrameWidth) continue;
				ushort color = Texel(u + column, v + row, clut);
				// A texel value of 0 is transparent. Bit 15 decides whether a semi-transparent
				// primitive blends at that texel.
				if (color != 0)
					Plot(i, j, Math.Min(31, (color & 31) * r >> 7), Math.Min(31, ((color >> 5) & 31) * g >> 7),
						Math.Min(31, ((color >> 10) & 31) * b >> 7), semi && (color & 32768) != 0);
			}
		}
	}

	protected void Tile(int x, int y, int width, int height, int r, int g, int b, bool semi)
	{
		// Tile colours are 8-bit and are cut to 5 bits without dithering.
		for (int j = Math.Max(0, y); j < Math.Min(FrameHeight, y + height); j++)
			for (int i = Math.Max(0, x); i < Math.Min(FrameWidth, x + width); i++)
				Plot(i, j, r >> 3, g >> 3, b >> 3, semi);
	}

	protected readonly record struct Corner(int X, int Y, int U, int V, int R, int G, int B);

	/// <summary>
	/// Draws a triangle, or a quadrilateral as two triangles sharing an edge. A negative page keeps
	/// the current texture page and draws untextured; flat colour comes from the first corner.
	/// </summary>
	protected void Polygon(ReadOnlySpan<Corner> corners, int page, int clut, bool gouraud, bool semi)
	{
		if (page >= 0) Page(page);
		Triangle(corners[0], corners[1], corners[2], page >= 0, clut, gouraud, semi, corners[0]);
		if (corners.Length == 4) Triangle(corners[1], corners[2], corners[3], page >= 0, clut, gouraud, semi, corners[0]);
	}

	private void Triangle(Corner a, Corner b, Corner c, bool textured, int clut, bool gouraud, bool semi, Corner flat)
	{
		static long Edge(Corner u, Corner v, int x, int y) => (long)(v.X - u.X) * (y - u.Y) - (long)(v.Y - u.Y) * (x - u.X);
		// Top-left fill rule: a pixel exactly on an edge belongs to only one of two triangles that
		// share that edge, so the two halves of a quad never draw the shared edge twice. This
		// matters for semi-transparent blends.
		static bool Inside(long weight, Corner w, Corner z) => weight > 0 || (weight == 0 && (z.Y < w.Y || (z.Y == w.Y && z.X > w.X)));
		static int Cut(int value) => Math.Clamp(value, 0, 255) >> 3;

		int left = Math.Min(a.X, Math.Min(b.X, c.X)), right = Math.Max(a.X, Math.Max(b.X, c.X));
		int top = Math.Min(a.Y, Math.Min(b.Y, c.Y)), bottom = Math.Max(a.Y, Math.Max(b.Y, c.Y));
		// The span limits are checked before anything else, on the unclipped corners.
		if (right - left > 1023 || bottom - top > 511) return; // the GPU refuses these, rather than mis-drawing
		long determinant = (long)(b.X - a.X) * (c.Y - a.Y) - (long)(c.X - a.X) * (b.Y - a.Y);
		if (determinant == 0) return;
		// Swapping b and c makes the winding positive, so all three edge weights are positive
		// inside the triangle and the barycentric divisions need no sign handling.
		if (determinant < 0)
		{
			(c, b) = (b, c);
			determinant = -determinant;
		}
		bool dithered = _dither && (gouraud || textured);
		for (int y = Math.Max(0, top); y <= Math.Min(223, bottom); y++)
			for (int x = Math.Max(0, left); x <= Math.Min(319, right); x++)
			{
				long aa = Edge(b, c, x, y), bb = Edge(c, a, x, y), cc = Edge(a, b, x, y);
				if (!Inside(aa, b, c) || !Inside(bb, c, a) || !Inside(cc, a, b)) continue;
				int r = flat.R, g = flat.G, blue = flat.B;
				// The edge weights sum to the determinant, so each weighted sum divided by it
				// interpolates between the corners. At the centroid each corner contributes a
				// third.
				if (gouraud) (r, g, blue) = ((int)((a.R * aa + b.R * bb + c.R * cc) / determinant),
					(int)((a.G * aa + b.G * bb + c.G * cc) / determinant),
					(int)((a.B * aa + b.B * bb + c.B * cc) / determinant));
				int noise = dithered ? Dither[y & 3, x & 3] : 0;
				if (!textured)
				{
					Plot(x, y, Cut(r + noise), Cut(g + noise), Cut(blue + noise), semi);
					continue;
				}
				ushort color = Texel((int)((a.U * aa + b.U * bb + c.U * cc) / determinant),
					(int)((a.V * aa + b.V * bb + c.V * cc) / determinant), clut);
				// Transparency is decided on the raw texel before the colour is modulated.
				if (color == 0) continue; // a transparent texel is never drawn, even semi-transparent
				if (dithered)
					Plot(x, y, Cut(((color & 31) * r >> 4) + noise), Cut((((color >> 5) & 31) * g >> 4) + noise),
						Cut((((color >> 10) & 31) * blue >> 4) + noise), semi && (color & 32768) != 0);
				else
					Plot(x, y, Math.Min(31, (color & 31) * r >> 7), Math.Min(31, ((color >> 5) & 31) * g >> 7),
						Math.Min(31, ((color >> 10) & 31) * blue >> 7), semi && (color & 32768) != 0);
			}
	}

	private ushort Texel(int u, int v, int clut)
	{
		u &= 255; // a texture page is 256 by 256 and wraps
		int tpage = ((_pageY + (v & 255)) & 511) * 1024;
		// clut packs the palette's row in bits 6 to 14 and its X position in units of 16 halfwords
		// in bits 0 to 5.
		int index = (clut >> 6 & 511) * 1024 + (clut & 63) * 16;
		return _depth switch
		{
			0 => Vram[index + ((Vram[tpage + (_pageX + (u >> 2)) % 1024] >> ((u & 3) * 4)) & 15)],
			1 => Vram[index + ((Vram[tpage + (_pageX + (u >> 1)) % 1024] >> ((u & 1) * 8)) & 255)],
			_ => Vram[tpage + (_pageX + u) % 1024],
		};
	}

	// Ordered-dither thresholds for the 5 bit output of 24 bit shading.
	private static readonly int[,] Dither = new int[,] { { -4, 0, -3, 1 }, { 2, -2, 3, -1 }, { -3, 1, -4, 0 }, { 3, -1, 2, -2 } };

	private void Plot(int x, int y, int r, int g, int b, bool semi)
	{
		if (x < _areaLeft || x >= _areaRight || y < _areaTop || y >= _areaBottom) return;
		for (int level = 0; level < _levels; level++)
		{
			// Each encoded level is its own 320 by 224 page, stacked as level * 224 + row.
			int cell = ((level * FrameHeight + y) * FrameWidth + x) * 4;
			if (!semi) { _pixels[cell] = (byte)r; _pixels[cell + 1] = (byte)g; _pixels[cell + 2] = (byte)b; continue; }
			switch (_blend)
			{
				// Blend modes: 0 averages, 1 adds, 2 subtracts the primitive from the background,
				// and 3 adds a quarter. Results stay within 0..31 because both sides are 5-bit.
				case 0: _pixels[cell] = (byte)((_pixels[cell] + r) >> 1); _pixels[cell + 1] = (byte)((_pixels[cell + 1] + g) >> 1); _pixels[cell + 2] = (byte)((_pixels[cell + 2] + b) >> 1); break;
				case 1: _pixels[cell] = (byte)Math.Min(31, _pixels[cell] + r); _pixels[cell + 1] = (byte)Math.Min(31, _pixels[cell + 1] + g); _pixels[cell + 2] = (byte)Math.Min(31, _pixels[cell + 2] + b); break;
				case 2: _pixels[cell] = (byte)Math.Max(0, _pixels[cell] - r); _pixels[cell + 1] = (byte)Math.Max(0, _pixels[cell + 1] - g); _pixels[cell + 2] = (byte)Math.Max(0, _pixels[cell + 2] - b); break;
				default: _pixels[cell] = (byte)Math.Min(31, _pixels[cell] + r / 4); _pixels[cell + 1] = (byte)Math.Min(31, _pixels[cell + 1] + g / 4); _pixels[cell + 2] = (byte)Math.Min(31, _pixels[cell + 2] + b / 4); break;
			}
		}
	}
}
