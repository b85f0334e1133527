/*
 * Animates and draws eleven title-menu words, each holding its own 16-entry palette, brightness,
 * row, glow and warmth. Bind creates the words and one child layer node per Layer value, then
 * resets every palette to Dark. Show enables a word at a row, and each Step advances brightness,
 * motion, warmth and glow, blends palettes between Dark and Lit, and queues redraws. Each layer's
 * _Draw calls back into DrawLayer, which rebuilds a word's texture only after its palette changes.
 * Bind must run first, since it fills the words and content every other method reads.
 */
using System;
using Godot;
using Solderen.Games.Vagrant.Installation;
using Solderen.Games.Vagrant.Runtime;
using Solderen.Games.Vagrant.Title;

namespace Solderen.Games.Vagrant.Scenes.Title;

public partial class TitleMenu : Node2D
{
    /// <summary>
    /// The constants form groups that share values: word indices (listed in Wheel), palette indices
    /// Dark to Gold, and the selected row 64. DisplayTop is both the palette slot count and the
    /// warmth ceiling.
    /// </summary>
    public const int NewGame = 0, Continue = 1, Vibration = 2, Sound = 3,
        Mono = 4, VibrationOff = 5, VibrationOn = 6, Stereo = 7, Settings = 10,
        Dark = 0, Lit = 1, GlowBlue = 2, Gold = 3, Selected = 64, DisplayTop = 16;
    private const int TitleMenuWords = 11;
    public static readonly int[] Wheel = [NewGame, Continue, Vibration, Sound, Settings];
    public static readonly Rect2I Panel = new(176, 240, 160, 128);

    public sealed class Word
    {
        public bool Enabled;
        public Motion State;
        public int Brightness, Glow, Row, Target, GlowRow, Warmth;
        /// <summary>
        /// Entries are 5-5-5 colours with bit 15 set, and slot 0 is treated as transparent.
        /// </summary>
        public readonly ushort[] Palette = new ushort[16];
        /// <summary>
        /// Marks the cached Texture as stale, so starting true forces the first build.
        /// </summary>
        public bool Recoloured = true;
        public ImageTexture Texture;
    }

    private RetailContent _content;
    private readonly Word[] _words = new Word[TitleMenuWords];
    private readonly Node2D[] _layers = new Node2D[3];
    public Word this[int index] => _words[index];

    public void Bind(RetailContent content)
    {
        _content = content;
        for (int i = 0; i < _words.Length; i++)
            _words[i] = new Word();
        foreach (var kind in Enum.GetValues<Layer>())
        {
            var layer = new TitleMenuLayer { Menu = this, Kind = kind, Name = kind.ToString() };
            if (kind != Layer.Opaque)
                layer.Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
            AddChild(layer);
            _layers[(int)kind] = layer;
        }
        Reset();
    }

    public void Reset()
    {
        for (int i = 0; i < _words.Length; i++)
        {
            _words[i].Enabled = false;
            Array.Copy(_content.TitlePalettes[Dark], _words[i].Palette, DisplayTop);
            _words[i].Recoloured = true;
        }
        Redraw();
    }

    public void Show(int index, int row)
    {
        var word = _words[index];
        word.Enabled = true; word.State = Motion.Resting;
        word.Brightness = word.Glow = 0;
        // Masking keeps the row within 0..255, so the later ±4 steps wrap like a byte.
        word.Row = word.Target = word.GlowRow = row & 0xff;
        word.Warmth = 0;
    }

    /// <summary>
    /// Blends each 5-bit channel from palette from toward palette to by sixteenths/16. For example,
    /// with left 10, right 26 and sixteenths 8, (160 + 128) &gt;&gt; 4 gives 18. Slot 0 stays 0 for
    /// transparency.
    /// </summary>
    public void Recolour(int index, int sixteenths, int from, int to)
    {
        var palette = _words[index].Palette;
        var a = _content.TitlePalettes[from];
        var b = _content.TitlePalettes[to];
        palette[0] = 0;
        for (int slot = 1; slot < DisplayTop; slot++)
        {
            int Channel(int shift)
            {
                int left = a[slot] >> shift & 31;
                int right = b[slot] >> shift & 31;
                return left * 16 + (right - left) * sixteenths >> 4 & 31;
            }
            palette[slot] = (ushort)(Channel(0) | Channel(5) << 5 | Channel(10) << 10 | 1 << 15);
        }
        _words[index].Recoloured = true;
    }

    public void Step()
    {
        for (int i = 0; i < _words.Length; i++)
        {
            var word = _words[i];
            if (!word.Enabled) continue;
            // Brightness climbs 8 per step, so it reaches full 128 after 16 steps from zero.
            word.Brightness = Math.Min(word.Brightness + 8, 128);
            switch (word.State)
            {
                case Motion.Resting:
                    if (word.Brightness == 128)
                    {
                        if (word.Row == Selected)
                        {
                            word.GlowRow = word.Row;
                            // Glow is set from the warmth before that warmth rises by 4. Warmth of
                            // 0, 4, 8 and 12 gives glow of 0, 64, 128 and 192, and warmth caps at
                            // 16.
                            if (word.Warmth < DisplayTop)
                            {
                                word.Glow = word.Warmth * DisplayTop & 0xff;
                                word.Warmth = Math.Min(word.Warmth + 4, DisplayTop);
                            }
                        }
                    }
                    break;
                case Motion.Rising:
                    // Motion stops only on an exact match with Target, so the distance must be a
                    // multiple of 4 modulo 256.
                    word.Row = word.Row - 4 & 0xff;
                    if (word.Row == word.Target) word.State = Motion.Resting;
                    break;
                case Motion.Falling:
                    word.Row = word.Row + 4 & 0xff;
                    if (word.Row == word.Target) word.State = Motion.Resting;
                    break;
            }
            // Opened words keep whatever palette they already have.
            if (word.State != Motion.Opened)
                Recolour(i, word.Warmth, Dark, Lit);
            // Away from the selected row, warmth falls by one per step, fading the palette back
            // toward Dark.
            if (word.Warmth != 0 && word.Row != Selected) word.Warmth--;
            if (word.Glow != 0)
            {
                // A glow left behind dims by 16 and moves 2 rows toward the word. A settled glow
                // at full warmth eases down by 16 per step, for example 192, 176 and on to 128,
                // where it stops.
                if (word.GlowRow != word.Row)
                {
                    word.Glow = word.Glow - DisplayTop & 0xff;
                    word.GlowRow = word.GlowRow + (word.GlowRow < word.Row ? 2 : -2) & 0xff;
                }
                else if (word.Warmth == DisplayTop && word.Glow > 128)
                    word.Glow = word.Glow - DisplayTop & 0xff;
            }
        }
        Redraw();
    }

    public void Redraw() { foreach (var layer in _layers) layer?.QueueRedraw(); }

    private ImageTexture Texture(int index)
    {
        var word = _words[index];
        // Reuses the cached texture unless Recolour or Reset has changed the palette.
        if (word.Texture is not null && !word.Recoloured) return word.Texture;
        var source = _content.TitleWords[index];
        var image = Image.CreateEmpty(source.GetWidth(), source.GetHeight(), false, Image.Format.Rgba8);
        for (int y = 0; y < source.GetHeight(); y++)
            for (int x = 0; x < source.GetWidth(); x++)
            {
                // The source's red channel encodes a palette index. Index 0, or a zero palette
                // entry, becomes a transparent pixel.
                int index4 = (int)Math.Round(source.GetPixel(x, y).R * 255);
                var colour = word.Palette[index4];
                image.SetPixel(x, y, index4 != 0 && colour != 0
                    ? TitleConversion.ToColor(colour, false).ToGodot() : new Color(0, 0, 0, 0));
            }
        // The texture is created once and then updated in place.
        if (word.Texture is null) word.Texture = ImageTexture.CreateFromImage(image);
        else word.Texture.Update(image);
        word.Recoloured = false;
        return word.Texture;
    }

    /// <summary>
    /// Draws one layer: the glows clipped to the panel, or the word rows of full brightness
    /// (Opaque) or fading (Additive) as the engine-free title menu slices them. Words are drawn
    /// from the last to the first, so word 0 ends on top.
    /// </summary>
    public void DrawLayer(CanvasItem layer, Layer kind)
    {
        var slices = new System.Collections.Generic.List<TitleWordSlice>();
        for (int w = _words.Length - 1; w >= 0; w--)
        {
            var word = _words[w];
            // The null check covers drawing before Bind has filled the words.
            if (word is null || !word.Enabled) continue;
            if (kind == Layer.Glow)
            {
                if (word.Glow <= 0 || w >= _content.TitleGlows.Length || _content.TitleGlows[w] is not { } glow) continue;
                Vector2I origin = _content.TitleGlowOrigins[w];
                // Clipped to the panel by the engine-free title menu's rule.
                if (TitleMenuPresenter.ClipGlow(word.State == Motion.Opened, word.GlowRow, word.Glow, origin.X, origin.Y,
                        glow.GetWidth(), glow.GetHeight()) is not { } g) continue;
                layer.DrawTextureRectRegion(glow, new Rect2(g.X, g.Y, g.Width, g.Height),
                    new Rect2(g.SrcX, g.SrcY, g.Width, g.Height), new Color(g.Intensity, g.Intensity, g.Intensity));
                continue;
            }
            slices.Clear();
            // Passing true collects the full-brightness rows for the opaque layer, and false
            // collects the fading rows for the additive layer.
            TitleMenuState.CollectWordSlices((TitleMenuState.Motion)word.State, word.Row, word.Brightness, kind == Layer.Opaque, slices);
            if (slices.Count == 0) continue;
            var texture = Texture(w);
            // Each slice is one row high, copied at its own width.
            foreach (var slice in slices)
                layer.DrawTextureRectRegion(texture, new Rect2(slice.DestX, slice.DestY, slice.Width, 1),
                    new Rect2(slice.SrcX, slice.SrcY, slice.Width, 1), new Color(slice.Scale, slice.Scale, slice.Scale));
        }
    }

    /// <summary>
    /// Values are cast by number to TitleMenuState.Motion in DrawLayer.
    /// </summary>
    public enum Motion { Resting, Rising, Falling, Opened }
    /// <summary>
    /// Values also index _layers.
    /// </summary>
    public enum Layer { Glow, Opaque, Additive }
}

public partial class TitleMenuLayer : Node2D
{
    public TitleMenu Menu;
    public TitleMenu.Layer Kind;
    /// <summary>
    /// Menu must be set before the engine draws this node.
    /// </summary>
    public override void _Draw() => Menu.DrawLayer(this, Kind);
}
