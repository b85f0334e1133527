/*
 * Loads bitmap interface glyphs from JSON into a table of screen quads indexed by glyph id, and
 * owns the Godot textures those quads draw with. The JSON constructor first walks the whole tree
 * to collect every texture name, loads each name once, and then builds the glyph table in two
 * passes over "glyphs". The second constructor adopts prepared quads and textures after checking
 * them. AppendGlyph and AppendNumber copy stored quads into a caller's list with an offset and
 * tint, and Dispose frees the owned textures.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using CalnoDex.Display;
using CalnoDex.World;
namespace CalnoDex.Ui;

/// <summary>Owns the Godot textures referenced by a typed bitmap interface glyph source.
public sealed class ScreenGlyphAtlas:IDisposable
{
/// <summary>
/// Keyed by texture name with ordinal comparison; every value here is disposed by Dispose.
/// </summary>
readonly Dictionary<string,Texture2D> _textures=new(StringComparer.Ordinal);
/// <summary>
/// Null entries mark ids that have no glyph.
/// </summary>
public FieldScene.ScreenQuad[][] Glyphs{get;}
public IReadOnlyDictionary<string,Texture2D> Textures=>_textures;
/// <summary>Builds every declared file slice and every sliced quad endpoint exactly once.
public ScreenGlyphAtlas(JsonElement source,IReadOnlyDictionary<string,string> assets,IEnumerable<string>?extraTextures=null,Func<string,TextureScaling>?scaling=null)
{try
{
var names=new HashSet<string>(StringComparer.Ordinal);
// Extra names are loaded even when no glyph references them.
if(extraTextures is not null)foreach(var texture in extraTextures)if(texture.Length!=0)names.Add(texture);
// An explicit stack walks the tree depth first without recursion; a property named "texture" at
// any depth counts, and its value is not descended into.
var unprocessed=new Stack<JsonElement>();
unprocessed.Push(source);
while(unprocessed.Count!=0)
{
var value=unprocessed.Pop();
if(value.ValueKind==JsonValueKind.Array)foreach(var item in value.EnumerateArray())unprocessed.Push(item);
else if(value.ValueKind==JsonValueKind.Object)foreach(var property in value.EnumerateObject())
{
if(property.Name!="texture"){unprocessed.Push(property.Value);continue;}
var texture=property.Value.GetString()!;
if(texture.Length!=0)names.Add(texture);
}
}
foreach(var texture in names)
{
// Every collected name must resolve to a file path, or construction fails.
if(!assets.TryGetValue(texture,out var path))throw new ArgumentException("Missing bitmap interface texture: "+texture);
using var image=Image.LoadFromFile(path)?? throw new ArgumentException("Invalid bitmap interface texture: "+texture);
var texturing=scaling?.Invoke(texture)??TextureScaling.Original;
// A scaled copy is made only when the scaling enlarges; otherwise the loaded image is used
// directly.
using var scaled=texturing.Enlarges?texturing.Apply(image):null;
var resource=ImageTexture.CreateFromImage(scaled??image);
resource.ResourceName=texture;
_textures.Add(texture,resource);
}
var typedGlyphs=source.GetProperty("glyphs");
// The first pass only finds the largest id so the table can be sized, and -1 yields an empty table
// when there are no glyphs.
var sourceMaximum=-1;
foreach(var glyph in typedGlyphs.EnumerateObject())
{
// NumberStyles.None rejects signs and whitespace, so with glyphs "7" and "65" the table has 66
// slots.
var sourceId=int.Parse(glyph.Name,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture);
if(sourceId is<0 or>ushort.MaxValue)throw new ArgumentException("Bitmap glyph identity exceeds its source range.");
sourceMaximum=Math.Max(sourceMaximum,sourceId);
}
var output=new FieldScene.ScreenQuad[sourceMaximum+1][];
foreach(var glyph in typedGlyphs.EnumerateObject())
{
var id=int.Parse(glyph.Name,System.Globalization.CultureInfo.InvariantCulture);
// Distinct names such as "7" and "07" parse to the same id and land here.
if(output[id]is not null)throw new ArgumentException("Duplicate bitmap glyph identity.");
var quads=new List<FieldScene.ScreenQuad>();
source=glyph.Value;
source=source.GetProperty("quads");
foreach(var drawing in source.EnumerateArray())
{
// Quads without a texture key are skipped, while an empty texture name gives an untextured quad.
if(!drawing.TryGetProperty("texture",out var textureValue))continue;
var drawingOffset=drawing.GetProperty("offset");
var drawingSize=drawing.GetProperty("size");
var offset=new Vector2(drawingOffset[0].GetSingle(),drawingOffset[1].GetSingle());
var size=new Vector2(drawingSize[0].GetSingle(),drawingSize[1].GetSingle());
if(!offset.IsFinite()||!size.IsFinite()||size.X<0f||size.Y<0f)throw new ArgumentException("Invalid bitmap glyph drawing geometry.");
var texture=textureValue.GetString()!;
// The lookup succeeds because the tree walk already loaded every texture named here.
quads.Add(new FieldScene.ScreenQuad(texture.Length==0?null:_textures[texture],offset,size,Colors.White,drawing.GetProperty("flip_x").GetBoolean(),drawing.GetProperty("flip_y").GetBoolean()));
}
output[id]=quads.ToArray();
}
Glyphs=output;
}
catch{Dispose();throw;}
}
/// <summary>Creates a purely visual chrome atlas from prepared drawings and textures.
public ScreenGlyphAtlas(FieldScene.ScreenQuad[][] glyphs,IReadOnlyDictionary<string,Texture2D> textures)
{foreach(var(texture,resource) in textures)
{
if(texture.Length==0||resource is null)throw new ArgumentException("Invalid bitmap interface texture.");
_textures.Add(texture,resource);
}
Glyphs=new FieldScene.ScreenQuad[glyphs.Length][];
for(var index=0;index<glyphs.Length;++index)
{
var drawings=glyphs[index];
if(drawings is null){continue;}
foreach(var drawing in drawings)
{
if(!drawing.Offset.IsFinite()||!drawing.Size.IsFinite()||drawing.Size.X<0f||drawing.Size.Y<0f)
{
Dispose();
throw new ArgumentException("Invalid bitmap glyph drawing geometry.");
}
// Ownership is checked by reference against the owned textures.
if(drawing.Texture is not null&&!_textures.ContainsValue(drawing.Texture))
{
Dispose();
throw new ArgumentException("A bitmap glyph names a texture the atlas does not own.");
}
}
Glyphs[index]=drawings;
}
}
/// <summary>Appends one typed bitmap glyph after its recorded endpoint offset.
public Error AppendGlyph(List<FieldScene.ScreenQuad>drawings,int id,Vector2 position,Color tint,Vector2? size=null)
{
FieldScene.ScreenQuad[]?glyph;
// The uint cast sends negative ids into the same range check; on failure nothing is appended.
if((uint)id>=Glyphs.Length||(glyph=Glyphs[id])is null)return Error.FileMissingDependencies;
foreach(var drawing in glyph)
{
// Offsets stay relative to position, and a given size replaces every quad's own size.
drawings.Add(drawing with
{
Offset=position+drawing.Offset,
Size=size??drawing.Size,
Tint=tint
});
}
return Error.Ok;
}
/// <summary>Appends one unsigned decimal with its textual origin at an explicit right edge.
public Error AppendNumber(List<FieldScene.ScreenQuad>drawings,uint value,int zeroGlyph,Vector2 right,float spacing,Color tint,ReadOnlySpan<FieldScene.ScreenQuad?>rasterDigits=default)
{
// When supplied, there must be one optional quad for each decimal digit 0 through 9.
if(!rasterDigits.IsEmpty&&rasterDigits.Length!=10)return Error.InvalidParameter;
var divisor=1U;
var digits=1;
// Comparing with value/10 finds the largest power of ten not above value without overflowing
// divisor; 305 gives divisor 100 and 3 digits.
while(divisor<=value/10)
{
divisor*=10U;
++digits;
}
// With 305 and spacing 8, drawing starts at right minus 16, so the ones digit lands on right.
var cursor=right-new Vector2(spacing*(digits-1),0f);
while(true)
{
var digit=(int)(value/divisor);
value%=divisor;
if(rasterDigits.IsEmpty)
{
// Digit glyphs must have consecutive ids starting at zeroGlyph; on failure, digits already drawn
// remain in the list.
var drawn=AppendGlyph(drawings,zeroGlyph+digit,cursor,tint);
if(drawn!=Error.Ok)return drawn;
}
else
{
var raster=rasterDigits[digit];
if(raster is null)return Error.FileMissingDependencies;
drawings.Add(raster.Value with{Offset=cursor+raster.Value.Offset,Tint=tint});
}
cursor.X+=spacing;
divisor/=10U;
// Divisor reaches zero after the ones digit, so a value of 0 still draws one digit.
if(divisor==0U)return Error.Ok;
}
}
/// <summary>Releases the atlas-owned textures.
public void Dispose()
{
foreach(var texture in _textures.Values)texture.Dispose();
_textures.Clear();
}
}
