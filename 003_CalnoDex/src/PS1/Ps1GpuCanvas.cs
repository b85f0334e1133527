using System;
using System.Collections.Generic;

namespace CalnoDex.PS1;

/// <summary>One polygon corner: screen position, texture coordinate and 8-bit colour (128 is neutral on a texture).</summary>
public readonly record struct Ps1Corner(int X, int Y, int U, int V, int R, int G, int B);

/// <summary>
/// The PS1 GPU in software: a 1024x512 VRAM of 16-bit words, texture pages and CLUTs, an
/// ordering table, and the 320x224 frame the primitives draw into, with the console's four
/// semi-transparent blends. The frame is kept in 5-bit channels; a host widens them when it
/// presents <see cref="Pixels"/>.
/// </summary>
public sealed class Ps1GpuCanvas
{
	private const int FrameWidth = 320, FrameHeight = 224;
	private static byte[] _identity;

	private readonly ushort[] _vram = new ushort[512 * 1024];
	private List<Action>[] _order = [];

	// GP0 drawing state.
	private int _pageX, _pageY, _blend, _depth;
	private bool _dither;
	private int _areaLeft, _areaTop, _areaRight = FrameWidth, _areaBottom = FrameHeight;

	/// <summary>
	/// Pages of the frame: 1 on a black background, else 32, one for each 5-bit level the screen
	/// behind may have, so semi-transparent pixels can blend with it.
	/// </summary>
	public int Levels { get; private set; } = 1;

	/// <summary>RGBA bytes holding 5-bit channels, 320x224 per level, stacked as level * 224 + row.</summary>
	public byte[] Pixels { get; private set; } = [];

	/// <summary>The 1024x512 VRAM, row by row.</summary>
	public ushort[] Vram => _vram;

	/// <summary>Copies a rectangle of 16-bit words into VRAM; coordinates wrap at 1024x512.</summary>
	public void LoadImage(int x, int y, int width, int height, byte[] data, int at)
	{
		for (int row = 0; row < height; row++)
			for (int column = 0; column < width; column++)
				_vram[((y + row) & 511) * 1024 + ((x + column) & 1023)] = BitConverter.ToUInt16(data, at + (row * width + column) * 2);
	}

	/// <summary>Uploads a TIM's CLUT, when it has one, and its image to the places its header names.</summary>
	public void LoadTim(byte[] data, int at)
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

	/// <summary>
	/// Starts a frame: an ordering table of the given length, the draw mode and a full drawing
	/// area. A black frame is one page cleared to zero; otherwise every level page starts as its
	/// own level.
	/// </summary>
	public void BeginFrame(int entries, bool black, int page, bool dither)
	{
		DrawMode(page, dither);
		DrawArea(0, 0, FrameWidth, FrameHeight);
		if (_order.Length != entries)
		{
			_order = new List<Action>[entries];
			for (int i = 0; i < entries; i++) _order[i] = [];
		}
		foreach (var cell in _order) cell.Clear();
		Levels = black ? 1 : 32;
		int size = FrameWidth * FrameHeight * Levels * 4;
		if (Pixels.Length != size) Pixels = new byte[size];
		if (black)
		{
			Array.Clear(Pixels);
			return;
		}
		if (_identity == null)
		{
			_identity = new byte[FrameWidth * FrameHeight * 32 * 4];
			for (int level = 0; level < 32; level++)
				for (int pixel = 0; pixel < FrameWidth * FrameHeight; pixel++)
				{
					int at = (level * FrameWidth * FrameHeight + pixel) * 4;
					_identity[at] = _identity[at + 1] = _identity[at + 2] = (byte)level;
				}
		}
		Buffer.BlockCopy(_identity, 0, Pixels, 0, size);
	}

	/// <summary>
	/// Records a primitive in an ordering-table entry. Prepending gives the PS1's LIFO order within
	/// an entry; entries later in the table are drawn first, behind earlier ones.
	/// </summary>
	public void Order(int entry, Action primitive) => _order[entry].Insert(0, primitive);

	/// <summary>Draws the ordering table from its last entry to its first.</summary>
	public void EndFrame()
	{
		for (int i = _order.Length - 1; i >= 0; i--)
			foreach (var primitive in _order[i]) primitive();
	}

	public void DrawMode(int page, bool dither)
	{
		Page(page);
		_dither = dither;
	}

	/// <summary>The clip rectangle, cut to the frame; right and bottom are exclusive.</summary>
	public void DrawArea(int x, int y, int width, int height)
	{
		_areaLeft = Math.Max(0, x);
		_areaTop = Math.Max(0, y);
		_areaRight = Math.Min(FrameWidth, x + width);
		_areaBottom = Math.Min(FrameHeight, y + height);
	}

	private void Page(int page)
	{
		// Bits 0-3: X in 64-word steps, bit 4: Y 0 or 256, bits 5-6: blend, bits 7-8: depth
		// (0 = 4-bit, 1 = 8-bit, otherwise 15-bit).
		_pageX = (page & 15) * 64;
		_pageY = (page & 16) * 16;
		_blend = (page >> 5) & 3;
		_depth = (page >> 7) & 3;
	}

	/// <summary>A textured rectangle from the current page, modulated by r, g, b (128 is neutral).</summary>
	public void Sprite(int x, int y, int width, int height, int u, int v, int clut, int r, int g, int b, bool semi)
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
				// Texel 0 is transparent; bit 15 lets a semi-transparent primitive blend there.
				if (color != 0)
					Plot(i, j, Math.Min(31, (color & 31) * r >> 7), Math.Min(31, ((color >> 5) & 31) * g >> 7),
						Math.Min(31, ((color >> 10) & 31) * b >> 7), semi && (color & 32768) != 0);
			}
		}
	}

	/// <summary>A flat rectangle; 8-bit colours are cut to 5 bits without dither.</summary>
	public void Tile(int x, int y, int width, int height, int r, int g, int b, bool semi)
	{
		for (int j = Math.Max(0, y); j < Math.Min(FrameHeight, y + height); j++)
			for (int i = Math.Max(0, x); i < Math.Min(FrameWidth, x + width); i++)
				Plot(i, j, r >> 3, g >> 3, b >> 3, semi);
	}

	/// <summary>
	/// A triangle, or a quadrilateral as two triangles sharing an edge. A negative page keeps the
	/// current page and draws untextured; flat colour comes from the first corner.
	/// </summary>
	public void Polygon(ReadOnlySpan<Ps1Corner> corners, int page, int clut, bool gouraud, bool semi)
	{
		if (page >= 0) Page(page);
		Triangle(corners[0], corners[1], corners[2], page >= 0, clut, gouraud, semi, corners[0]);
		if (corners.Length == 4) Triangle(corners[1], corners[2], corners[3], page >= 0, clut, gouraud, semi, corners[0]);
	}

	private void Triangle(Ps1Corner a, Ps1Corner b, Ps1Corner c, bool textured, int clut, bool gouraud, bool semi, Ps1Corner flat)
	{
		static long Edge(Ps1Corner u, Ps1Corner v, int x, int y) => (long)(v.X - u.X) * (y - u.Y) - (long)(v.Y - u.Y) * (x - u.X);
		// Top-left fill rule: the shared edge of a quad's two halves is drawn once.
		static bool Inside(long weight, Ps1Corner w, Ps1Corner z) => weight > 0 || (weight == 0 && (z.Y < w.Y || (z.Y == w.Y && z.X > w.X)));
		static int Cut(int value) => Math.Clamp(value, 0, 255) >> 3;

		int left = Math.Min(a.X, Math.Min(b.X, c.X)), right = Math.Max(a.X, Math.Max(b.X, c.X));
		int top = Math.Min(a.Y, Math.Min(b.Y, c.Y)), bottom = Math.Max(a.Y, Math.Max(b.Y, c.Y));
		// The GPU drops a triangle spanning more than 1023x511, checked on the unclipped corners
		// before anything else.
		if (right - left > 1023 || bottom - top > 511) return;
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
		for (int y = Math.Max(0, top); y <= Math.Min(FrameHeight - 1, bottom); y++)
			for (int x = Math.Max(0, left); x <= Math.Min(FrameWidth - 1, right); x++)
			{
				long aa = Edge(b, c, x, y), bb = Edge(c, a, x, y), cc = Edge(a, b, x, y);
				if (!Inside(aa, b, c) || !Inside(bb, c, a) || !Inside(cc, a, b)) continue;
				int r = flat.R, g = flat.G, blue = flat.B;
				// The edge weights sum to the determinant, so these interpolate between the corners.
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
				// Transparency is decided on the raw texel, before modulation; a transparent texel is
				// never drawn, even semi-transparent.
				if (color == 0) continue;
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
		// A page is 256x256 texels and wraps.
		u &= 255;
		int row = ((_pageY + (v & 255)) & 511) * 1024;
		// The CLUT's row is in bits 6-14 and its X, in 16-word units, in bits 0-5.
		int palette = (clut >> 6 & 511) * 1024 + (clut & 63) * 16;
		return _depth switch
		{
			0 => _vram[palette + ((_vram[row + (_pageX + (u >> 2)) % 1024] >> ((u & 3) * 4)) & 15)],
			1 => _vram[palette + ((_vram[row + (_pageX + (u >> 1)) % 1024] >> ((u & 1) * 8)) & 255)],
			_ => _vram[row + (_pageX + u) % 1024],
		};
	}

	// Ordered-dither offsets for the 5-bit output of 8-bit shading.
	private static readonly int[,] Dither = { { -4, 0, -3, 1 }, { 2, -2, 3, -1 }, { -3, 1, -4, 0 }, { 3, -1, 2, -2 } };

	private void Plot(int x, int y, int r, int g, int b, bool semi)
	{
		if (x < _areaLeft || x >= _areaRight || y < _areaTop || y >= _areaBottom) return;
		var pixels = Pixels;
		for (int level = 0; level < Levels; level++)
		{
			int cell = ((level * FrameHeight + y) * FrameWidth + x) * 4;
			if (!semi) { pixels[cell] = (byte)r; pixels[cell + 1] = (byte)g; pixels[cell + 2] = (byte)b; continue; }
			// Blends: 0 averages, 1 adds, 2 subtracts the primitive from the frame, 3 adds a quarter.
			for (int channel = 0; channel < 3; channel++)
			{
				int front = channel == 0 ? r : channel == 1 ? g : b, back = pixels[cell + channel];
				pixels[cell + channel] = (byte)(_blend switch
				{
					0 => (back + front) >> 1,
					1 => Math.Min(31, back + front),
					2 => Math.Max(0, back - front),
					_ => Math.Min(31, back + front / 4),
				});
			}
		}
	}
}
