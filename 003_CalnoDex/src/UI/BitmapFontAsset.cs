/*
 * Builds a fixed-size Godot bitmap font from a JSON definition and an atlas image. It checks the
 * schema and metrics first, then uploads the atlas to texture 0 of cache 0, enlarged by the scale
 * factor when that factor is not 1. It then registers every glyph, keyed by its decimal code
 * point. If anything fails after the font object exists, the font is disposed and the exception is
 * rethrown.
 */
using System;
using System.Globalization;
using System.Text.Json;
using Godot;
using CalnoDex.Display;

namespace CalnoDex.Ui;

/// <summary>Bitmap font built from a JSON glyph table and an atlas image.</summary>
public partial class BitmapFontAsset : FontFile
{
  /// <summary>
  /// Factor by which the uploaded atlas texture was enlarged; glyph rectangles in the JSON stay in
  /// unscaled atlas pixels.
  /// </summary>
  public int AtlasScale { get; private set; } = 1;

  public static BitmapFontAsset Load(JsonElement definition, Image atlas, int scale = 1)
  {
    if (!PixelArtScaler.IsFactor(scale)) throw new ArgumentOutOfRangeException(nameof(scale), "Font scale factors are 1, 2, 4 or 8.");
    if (definition.GetProperty("schema").GetInt32() != 1 || atlas.IsEmpty()) throw new ArgumentException("Invalid bitmap font definition or atlas.");
    int size = definition.GetProperty("size").GetInt32();
    float ascent = definition.GetProperty("ascent").GetSingle();
    float descent = definition.GetProperty("descent").GetSingle();
    if (size < 1 || !float.IsFinite(ascent) || !float.IsFinite(descent) || ascent < 0f || descent < 0f)
      throw new ArgumentException("Invalid bitmap font metrics.");
    var font = new BitmapFontAsset { FixedSize = size, AtlasScale = scale };
    var face = new Vector2I(size, 0);
    try
    {
      if (scale == 1) font.SetTextureImage(0, face, 0, atlas);
      else
      {
        using Image scaledAtlas = PixelArtScaler.ScaleSmooth(atlas, scale);
        font.SetTextureImage(0, face, 0, scaledAtlas);
      }
      font.SetCacheAscent(0, size, ascent);
      font.SetCacheDescent(0, size, descent);
      foreach (JsonProperty entry in definition.GetProperty("glyphs").EnumerateObject())
      {
      // NumberStyles.None accepts digits only, with no sign or whitespace: "65" becomes 65, while
      // "+65" or " 65" throws a FormatException that the catch below turns into disposal.
      int unicode = int.Parse(entry.Name, NumberStyles.None, CultureInfo.InvariantCulture);
      // Surrogate code points are rejected because they are not Unicode scalar values.
      if (unicode < 0 || unicode > 0x10FFFF || unicode is >= 0xD800 and <= 0xDFFF) throw new ArgumentException("Invalid bitmap font scalar.");
      JsonElement glyph = entry.Value;
      float advance = glyph.GetProperty("advance").GetSingle();
      JsonElement rectangle = glyph.GetProperty("rect");
      if (rectangle.GetArrayLength() != 4 || !float.IsFinite(advance) || advance < 0f) throw new ArgumentException("Invalid glyph metrics.");
      var visibleRect = new Rect2(rectangle[0].GetSingle(), rectangle[1].GetSingle(), rectangle[2].GetSingle(), rectangle[3].GetSingle());
      // Bounds are checked against the unscaled atlas because the rectangle is in source pixels:
      // on a 128-wide atlas, x=120 with width 8 ends at 128 and passes.
      if (!visibleRect.Position.IsFinite() || !visibleRect.Size.IsFinite() || visibleRect.Position.X < 0f || visibleRect.Position.Y < 0f || visibleRect.Size.X < 0f || visibleRect.Size.Y < 0f || visibleRect.End.X > atlas.GetWidth() || visibleRect.End.Y > atlas.GetHeight()) throw new ArgumentException("A bitmap glyph lies outside its atlas.");
      font.SetGlyphAdvance(0, size, unicode, new Vector2(advance, 0f));
      // Each glyph is lifted by the full ascent, so the top of its rectangle sits on the ascent
      // line above the baseline.
      font.SetGlyphOffset(0, face, unicode, new Vector2(0f, -ascent));
      font.SetGlyphSize(0, face, unicode, visibleRect.Size);
      // The UV rectangle addresses the enlarged texture while the glyph size stays unscaled: rect
      // (8,0,8,12) at scale 2 samples (16,0,16,24) and still draws at 8×12.
      font.SetGlyphUVRect(0, face, unicode, new Rect2(visibleRect.Position * scale, visibleRect.Size * scale));
      font.SetGlyphTextureIdx(0, face, unicode, 0);
      }
      return font;
    }
    catch
    {
      // Disposing frees the half-built font before the original exception propagates.
      font.Dispose();
      throw;
    }
  }
}
