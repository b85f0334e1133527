using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Field;

/// <summary>One gradient corner colour; the bundle stores them as R,G,B triples.</summary>
public readonly record struct ResultsColour(int R, int G, int B);

/// <summary>
/// Presentation data for the clearance pages, loaded from the bundle.
/// </summary>
public sealed record ResultsArtTables(ResultsSprite[] Sprites, ResultsColour[] Colours, int[][] Ranks, string PressText, string ButtonText)
{
    /// <summary>Reads the sprite, colour and rank tables; missing values read as 0 and the prompt words fall back to defaults.</summary>
    public static ResultsArtTables Load(JsonObject? tables)
    {
        // A missing or non-array "sprites" entry gives an empty table, so every sprite lookup in
        // the renderer falls back to a zero-sized sprite.
        var glyphs = tables?["sprites"] as JsonArray;
        var sprites = new ResultsSprite[glyphs?.Count ?? 0];
        for (var i = 0; i < sprites.Length; i++)
        {
            // A non-array entry becomes an all-zero sprite and a null field reads as 0, but a row
            // shorter than six entries throws.
            var glyph = glyphs![i] as JsonArray;
            sprites[i] = new ResultsSprite(glyph?[0]?.GetValue<int>() ?? 0, glyph?[1]?.GetValue<int>() ?? 0, glyph?[2]?.GetValue<int>() ?? 0, glyph?[3]?.GetValue<int>() ?? 0, glyph?[4]?.GetValue<int>() ?? 0, glyph?[5]?.GetValue<int>() ?? 0);
        }
        var palette = tables?["colours"] as JsonArray;
        var colours = new ResultsColour[palette?.Count ?? 0];
        for (var i = 0; i < colours.Length; i++)
        {
            var colour = palette![i] as JsonArray;
            colours[i] = new ResultsColour(colour?[0]?.GetValue<int>() ?? 0, colour?[1]?.GetValue<int>() ?? 0, colour?[2]?.GetValue<int>() ?? 0);
        }
        var array = tables?["ranks"] as JsonArray;
        // Each rank row is a list of glyph indices drawn side by side, and rows may differ in
        // length.
        var ranks = new int[array?.Count ?? 0][];
        for (var i = 0; i < ranks.Length; i++)
        {
            var row = array![i] as JsonArray;
            ranks[i] = new int[row?.Count ?? 0];
            for (var j = 0; j < ranks[i].Length; j++) ranks[i][j] = row![j]?.GetValue<int>() ?? 0;
        }
        // The prompt words default to "PRESS" and "BUTTON" when the bundle omits them.
        return new ResultsArtTables(sprites, colours, ranks, tables?["press"]?.GetValue<string>() ?? "PRESS", tables?["button"]?.GetValue<string>() ?? "BUTTON");
    }
}
