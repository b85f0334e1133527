/*
 * Turns one room of a map file, together with its zone file, into a JSON scene description, and
 * adds a set of Godot images to a dictionary the caller supplies. The constructor copies every
 * texture image in the zone into a 1024×512 array of 16-bit words laid out like console VRAM; Page
 * and TextureFrames later read texture pages and palettes back out of that array. Export walks the
 * room geometry group by group through ReadFace, which fills per-group bounds, a floor-light grid
 * and a set of opaque face keys that later steps read. Export then gathers crates, textures,
 * collision, sky and many sub-section readers into one object. AddObjects and AddSky must be
 * called before Export for crates, crate tables and the sky to appear; Platforms relies on the
 * group bounds that the geometry loop fills first.
 */
using System.Linq;
using System;
using System.IO;
using System.Collections.Generic;
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>Converts a room's map and zone data into textures and a JSON scene description.</summary>
public sealed class MapConversion
{
  /// <summary>
  /// Map coordinates are divided by this to give output units, so 256 becomes 2. The same value is
  /// the floor-light cell width (the &gt;&gt; 7 shifts in ReadFace), and it scales the sky
  /// brightness bytes so that 128 leaves a colour unchanged.
  /// </summary>
  public const float UnitsPerMetre = 128;
  /// <summary>
  /// Byte size of a triangle face record. The value 32 also serves as the sky tile edge, the
  /// collision cell size and several record offsets, so changing it moves all of those too.
  /// </summary>
  const int TriangleSize = 32;
  /// <summary>
  /// Byte size of a quad face record. It is also the 40-byte stride of the crate and actor table,
  /// and a plain offset of 40 in several record readers.
  /// </summary>
  const int QuadSize = 40;
  /// <summary>
  /// Stride of a group header in the geometry section; GroupScripts also numbers its script blocks
  /// starting from this value.
  /// </summary>
  const int GroupHeaderSize = 64;
  /// <summary>
  /// The room header holds 24 little-endian 32-bit lengths, one per sub-section, so sub-section 0
  /// starts right after these 96 bytes; SubSection and CameraBounds both rely on this.
  /// </summary>
  const int RoomHeaderSize = 96;
  /// <summary>
  /// Row-major copy of VRAM, where pixel (x, y) sits at y * 1024 + x. The constructor fills it once
  /// and later code only reads it; TextureFrames works on clones.
  /// </summary>
  readonly ushort[] _vram = new ushort[1024 * 512];
  readonly string _name;
  readonly byte[] _map;
  readonly byte[] _zone;
  byte[] _sky;
  byte[] _skyLayout;
  byte[] _battle;
  /// <summary>
  /// Keyed by 128-unit floor cell (x, z) and face height. Each value sums the average colour of
  /// every level face covering the cell and counts those faces; Export divides by the count. The
  /// sorted keys give a stable output order.
  /// </summary>
  readonly SortedDictionary<(int x, int z, int height), (float red, float green, float blue, int samples)> _floorLight = [];
  /// <summary>
  /// Per group, the minimum and maximum of group-local vertex x (left, right), y (near, far) and z
  /// (low, high). Export seeds each entry with inverted extremes, so left &gt; right afterwards
  /// means the group had no faces.
  /// </summary>
  readonly Dictionary<int, (int left, int right, int near, int far, int low, int high)> _groupBounds = [];
  /// <summary>
  /// Keys made of sorted world-space corners plus normal signs, one for each opaque face already
  /// emitted in any group; ReadFace uses them to spot a face drawn twice.
  /// </summary>
  readonly HashSet<string> _opaqueFaces = new(StringComparer.Ordinal);
  /// <summary>
  /// Index of the group whose bounds ReadFace widens; Export sets it before reading that group's
  /// faces.
  /// </summary>
  int _boundsGroup;

  /// <summary>
  /// Only the zone's texture section is parsed here, at the offset and length given by the zone
  /// header words at 16 and 20. The section holds an image count at +16 and images from +20. Each
  /// image has a size word, a header whose words at +4 and +8 must be 16 and 2, a VRAM rectangle
  /// (x, y, width, height as 16-bit values at +16..+22) and width × height pixel words from +24.
  /// The checks below throw InvalidDataException on any mismatch.
  /// </summary>
  public MapConversion(string name, byte[] zone, byte[] map)
  {
    _name = name;
    _map = map;
    _zone = zone;
    // The header words read next end at byte 24; the check asks for at least 32 bytes.
    if (zone.Length < TriangleSize)
      throw new InvalidDataException("The zone file is truncated.");
    int section = (int)BinaryPrimitives.ReadUInt32LittleEndian(zone.AsSpan(16));
    int section_length = (int)BinaryPrimitives.ReadUInt32LittleEndian(zone.AsSpan(20));
    // section_length must at least cover the 20-byte section header that holds the image count.
    if (section + section_length > zone.Length || section_length < 20)
      throw new InvalidDataException("The zone's texture section is malformed.");
    int images = (int)BinaryPrimitives.ReadUInt32LittleEndian(zone.AsSpan(section + 16));
    int at = section + 20;
    for (int image = 0; image < images; image++)
    {
      int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(zone.AsSpan(at));
      if (BinaryPrimitives.ReadUInt32LittleEndian(zone.AsSpan(at + 4)) != 16 || BinaryPrimitives.ReadUInt32LittleEndian(zone.AsSpan(at + 8)) != 2)
        throw new InvalidDataException("A zone texture is not a direct VRAM image.");
      int x = BinaryPrimitives.ReadUInt16LittleEndian(zone.AsSpan(at + 16));
      int y = BinaryPrimitives.ReadUInt16LittleEndian(zone.AsSpan(at + 18));
      int width = BinaryPrimitives.ReadUInt16LittleEndian(zone.AsSpan(at + 20));
      int height = BinaryPrimitives.ReadUInt16LittleEndian(zone.AsSpan(at + 22));
      // Both the VRAM rectangle and its pixel words must fit. An image 64 wide at x = 992 would
      // end at column 1056 and throw.
      if (x + width > 1024 || y + height > 512 || at + 24 + width * height * 2 > zone.Length)
        throw new InvalidDataException("A zone texture lies outside VRAM.");
      // Later images overwrite earlier ones where their rectangles overlap.
      for (int row = 0; row < height; row++)
        for (int column = 0; column < width; column++)
          _vram[(y + row) * 1024 + x + column] = BinaryPrimitives.ReadUInt16LittleEndian(zone.AsSpan(at + 24 + (row * width + column) * 2));
      // The next image starts 4 + size bytes on, so size counts every byte after the size word
      // itself. It is not derived from width and height; a disagreement shows up in the final
      // length check.
      at += 4 + size;
    }
    // Every byte of the section must be consumed by whole images.
    if (at != section + section_length)
      throw new InvalidDataException("The zone's texture section has an unexpected length.");
  }

  /// <summary>
  /// Battle data used by Crates, CrateTurns and CrateRolls; while it is null those produce empty
  /// arrays.
  /// </summary>
  public void AddObjects(byte[] battle) => _battle = battle;

  /// <summary>
  /// Export builds a sky layer only when an image has been set here; Sky reads the layout alongside
  /// it.
  /// </summary>
  public void AddSky(byte[] image, byte[] layout) { _sky = image; _skyLayout = layout; }

  /// <summary>
  /// Builds the sky texture from an 8-bit indexed TIM and a tile layout. The output is a grid of
  /// 32×32 tiles, each sampled from a rectangle of the TIM and scaled by four corner brightness
  /// values. The palette block length is at 8, the entry count is palette width × height at 16 and
  /// 18, and entries start at 20. The pixel block follows at 8 plus that length, with its width in
  /// 16-bit units at +8 and pixels from +12.
  /// </summary>
  Image Sky(out int width, out int height)
  {
    var tim = _sky;
    var layout = _skyLayout;
    // Requires 16 in the low byte of the first word and bit 3 set in the second; the palette reads
    // below depend on both.
    if ((BinaryPrimitives.ReadUInt32LittleEndian(tim) & 0xff) != 16 || (BinaryPrimitives.ReadUInt32LittleEndian(tim[4..]) & 0x8) == 0)
      throw new InvalidDataException("The sky image is not an indexed TIM.");
    int stride = (int)BinaryPrimitives.ReadUInt32LittleEndian(tim[8..]);
    int colours = BinaryPrimitives.ReadUInt16LittleEndian(tim[16..]) * BinaryPrimitives.ReadUInt16LittleEndian(tim[18..]);
    int pixels = 8 + stride;
    // Stored width is in 16-bit words, each holding two 8-bit indices, so 160 words means 320
    // pixels.
    int imageWidth = BinaryPrimitives.ReadUInt16LittleEndian(tim[(pixels + 8)..]) * 2;
    int imageHeight = BinaryPrimitives.ReadUInt16LittleEndian(tim[(pixels + 10)..]);
    // The layout starts with column and row counts, then one 24-byte record per tile from byte 12,
    // in row-major order.
    int columns = (int)BinaryPrimitives.ReadUInt32LittleEndian(layout), rows = (int)BinaryPrimitives.ReadUInt32LittleEndian(layout[4..]);
    if (12 + columns * rows * 24 > layout.Length)
      throw new InvalidDataException("The sky layout is truncated.");
    // A layout with no columns or rows still yields a 1×1 image rather than an empty one.
    width = Math.Max(1, columns * TriangleSize);
    height = Math.Max(1, rows * TriangleSize);
    var pixel = new byte[width * height * 4];
    for (int quad = 0; quad < columns * rows; quad++)
    {
      int at = 12 + quad * 24;
      int x = BinaryPrimitives.ReadUInt16LittleEndian(layout[at..]);
      int y = BinaryPrimitives.ReadUInt16LittleEndian(layout[(at + 2)..]);
      int du = (short)BinaryPrimitives.ReadUInt16LittleEndian(layout[(at + 4)..]);
      int dv = (short)BinaryPrimitives.ReadUInt16LittleEndian(layout[(at + 6)..]);
      // A tile with zero span is left as zero bytes, so it stays transparent black.
      if (du == 0 && dv == 0)
        continue;
      int column = quad % columns, row = quad / columns;
      var depth = new float[4];
      // Corner brightness bytes sit at 8, 12, 16 and 20 of the record. Dividing by 128 makes 128
      // neutral and 255 almost double, and the final clamp caps each channel at 255.
      for (int k = 0; k < 4; k++) depth[k] = layout[at + 8 + k * 4] / UnitsPerMetre;
      for (int v = 0; v < TriangleSize; v++)
      {
        for (int u = 0; u < TriangleSize; u++)
        {
          // Maps output pixel u in 0..31 onto span du. With x = 10 and du = 64, u = 5 samples 10 +
          // floor(320 / 32) = 20. A negative span reads leftward from x, and the clamp keeps the
          // sample inside the image.
          int sample_u = Math.Clamp(x + (int)Math.Floor(u * du / (float)TriangleSize), 0, imageWidth - 1);
          int sample_v = Math.Clamp(y + (int)Math.Floor(v * dv / (float)TriangleSize), 0, imageHeight - 1);
          int index = tim[pixels + 12 + sample_v * imageWidth + sample_u];
          // Indices beyond the palette fall back to colour 0, which yields black.
          ushort colour = index < colours ? BinaryPrimitives.ReadUInt16LittleEndian(tim[(20 + index * 2)..]) : (ushort)0;
          float along = u / 31f, across = v / 31f;
          // Bilinear blend of the corner values: corners 0 and 1 run along the top edge, 2 and 3
          // along the bottom. Dividing by 31 makes the last pixel reach the corner value exactly.
          float depth_at = Mathf.Lerp(Mathf.Lerp(depth[0], depth[1], along), Mathf.Lerp(depth[2], depth[3], along), across);
          // 15-bit colour with red in bits 0–4, green in 5–9 and blue in 10–14. Bit 15 is ignored
          // and alpha is always 255.
          int red = colour & 31, green = colour >> 5 & 31, blue = colour >> 10 & 31;
          int at1 = ((row * TriangleSize + v) * width + column * TriangleSize + u) * 4;
          // Example: red 16 at brightness 1.0 gives round(16 / 31 × 255) = 132, while red 31 at
          // brightness 1.5 gives 382.5, clamped to 255.
          pixel[at1] = (byte)Math.Clamp(Math.Round(red / 31f * depth_at * 255), 0, 255);
          pixel[at1 + 1] = (byte)Math.Clamp(Math.Round(green / 31f * depth_at * 255), 0, 255);
          pixel[at1 + 2] = (byte)Math.Clamp(Math.Round(blue / 31f * depth_at * 255), 0, 255);
          pixel[at1 + 3] = 255;
        }
      }
    }
    return Image.CreateFromData(width, height, false, Image.Format.Rgba8, pixel);
  }

  /// <summary>
  /// Produces the whole scene object and stores every generated image in images, under a name
  /// prefixed by the room name. The map's first two words locate the room section, and the room's
  /// first word is the geometry length. Geometry starts after the 96-byte room header: a group
  /// count, the 64-byte group headers, then per group a face count, a quad count, that many 32-byte
  /// triangles and 40-byte quads. Steps run in a fixed order because Crates and TrapPanel add
  /// texture keys that the texture loop and TextureFrames read.
  /// </summary>
  public JsonObject Export(IDictionary<string, Image> images)
  {
    int room_offset = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map);
    int room_length = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map[4..]);
    // 100 bytes covers the 96-byte header plus the group count that follows it.
    if (room_offset + room_length > _map.Length || room_length < 100)
      throw new InvalidDataException("The room section is malformed.");
    int geometry_length = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map[room_offset..]);
    int at = room_offset + RoomHeaderSize;
    int groups = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(at));
    // The face lists of all groups follow the headers back to back, in group order. table advances
    // across groups and must land exactly on the geometry end.
    int table = at + 4 + groups * GroupHeaderSize;
    // Shared texture registry keyed by texture name and mapping to (page, palette, mask).
    // ReadFace, Crates and TrapPanel all add to it, and the texture loop turns each key into a
    // page image.
    var surfaces_textures = new SortedDictionary<string, (int, int, int)>(StringComparer.Ordinal);
    var model_blocks = new JsonArray();
    var room_objects = new JsonArray();
    var room_groups = new JsonArray();
    // Scroll animations keyed by face offset from the geometry start, which is the same value
    // face_at takes below.
    var scrolls = FaceScrolls(room_offset);
    for (int group = 0; group < groups; group++)
    {
      // Group header: 16-bit flags first, then the group origin as three signed 32-bit values at
      // 4, 8 and 12. Flag bit 2048 selects unscaled vertex deltas (scale 1) instead of the default
      // ×8; the low byte is the group mask and bit 32768 is exported as first_person.
      int flags = BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(at + 4 + group * GroupHeaderSize));
      int group_at = at + 4 + group * GroupHeaderSize;
      var origin = (BinaryPrimitives.ReadInt32LittleEndian(_map.AsSpan(group_at + 4)), BinaryPrimitives.ReadInt32LittleEndian(_map.AsSpan(group_at + 8)), BinaryPrimitives.ReadInt32LittleEndian(_map.AsSpan(group_at + 12)));
      // Inverted extremes, so the first vertex of the group sets every bound.
      _groupBounds[group] = (int.MaxValue, int.MinValue, int.MaxValue, int.MinValue, int.MaxValue, int.MinValue);
      _boundsGroup = group;
      int scale = (flags & 2048) != 0 ? 1 : 8, faces = BinaryPrimitives.ReadInt32LittleEndian(_map.AsSpan(table)), quads = BinaryPrimitives.ReadInt32LittleEndian(_map.AsSpan(table + 4));
      table += 8;
      var surfaces = new SortedDictionary<string, JsonObject>(StringComparer.Ordinal);
      for (int face = 0; face < faces + quads; face++)
      {
        // Triangles come first in the list, so indices at or past the triangle count are quads.
        bool quad = face >= faces;
        int face_at = table - at;
        scrolls.TryGetValue(face_at, out var scroll);
        // A scrolling face gets a suffix holding its hex offset. This puts it in a surface of its
        // own, so the UV animation touches no other face.
        ReadFace(table, quad, scale, origin, surfaces, surfaces_textures, scroll == null ? "" : $"_scroll{face_at:x}");
        if (scroll != null)
          foreach (var generated in surfaces.Where(pair => pair.Key.EndsWith($"_scroll{face_at:x}", StringComparison.Ordinal)))
            generated.Value["uv_animation"] = scroll.DeepClone();
        table += quad ? QuadSize : TriangleSize;
      }
      // Each group is listed here even when it has no faces, so room_groups keeps one entry per
      // group index.
      room_groups.Add(new JsonObject { ["mask"] = flags & 255, ["first_person"] = (flags & 32768) != 0 });
      if (surfaces.Count != 0)
      {
        var generated_surfaces = new JsonArray();
        foreach (var surface in surfaces.Values) generated_surfaces.Add(surface);
        // The object's model index is the model count before the Add on the next line, which keeps
        // objects and models paired. Position keeps x and negates y and z: origin (256, -128, 512)
        // becomes (2, 1, -4).
        room_objects.Add(new JsonObject { ["id"] = group, ["model"] = model_blocks.Count, ["position"] = new JsonArray { Round(origin.Item1 / UnitsPerMetre), Round(-origin.Item2 / UnitsPerMetre), Round(-origin.Item3 / UnitsPerMetre) } });
        model_blocks.Add(new JsonObject { ["blocks"] = new JsonArray { new JsonObject { ["groups"] = generated_surfaces } } });
      }
    }
    // The face lists of all groups must end exactly at the geometry length.
    if (table != at + geometry_length) throw new InvalidDataException("The room geometry has an unexpected length.");

    // Crate models and objects are appended after the room groups, so crate object ids continue
    // from the group count.
    var crates = Crates(model_blocks, room_objects, surfaces_textures, groups);
    var trap_panel = TrapPanel(surfaces_textures);

    var textures = new JsonObject();
    // Runs after Crates and TrapPanel so their texture keys also get page images. Each key names
    // both the image entry and the texture entry.
    foreach ((string key, (int id, int clut, int mask)) in surfaces_textures)
    {
      string file = $"{_name}.{key}";
      images[file] = Page(id, clut, mask);
      textures[key] = $"{_name}.{key}";
    }
    // Needs the full texture registry to know which pages each animated VRAM rectangle touches;
    // every frame strip becomes a texture under its own name.
    var texture_frames = TextureFrames(room_offset, surfaces_textures, images);
    foreach (var frame in texture_frames) textures[(string)frame["strip"]] = (string)frame["strip"];
    var floor_light = new JsonArray();
    // Averages the accumulated cell colours. Two faces contributing red 100 and 120 sum to 220
    // over 2 samples, giving 110.
    foreach (var ((x, z, height), (red, green, blue, samples)) in _floorLight)
      floor_light.Add(new JsonArray { x, z, height, MathF.Round(red / samples), MathF.Round(green / samples), MathF.Round(blue / samples) });
    // The floor grid is passed to CameraBounds below for its fallback bounds.
    var (walkmeshes, floor) = Collision(room_offset);
    var background_layers = new JsonArray();
    if (_sky != null)
    {
      // The sky becomes a single background layer with a fixed reference size, distance, height
      // and turn count; only its pixel size comes from the layout.
      var image = this.Sky(out int width, out int height);
      images[$"{_name}.sky"] = image;
      textures["sky"] = $"{_name}.sky";
      background_layers.Add(new JsonObject { ["texture"] = "sky", ["reference_size"] = new JsonArray { 320, 224 }, ["pixel_size"] = new JsonArray { width, height }, ["distance"] = 64, ["height"] = 5f, ["turns"] = 1 });
    }
    // Every initializer entry runs after the geometry loop, so Platforms sees the finished group
    // bounds. sky_dome holds the colours and ring constants when SkyColours returns five colours,
    // and null otherwise.
    var export = new JsonObject
    {
      ["schema"] = 1,
      ["presentation_hz"] = 60,
      ["models"] = model_blocks,
      ["objects"] = room_objects,
      ["room_groups"] = room_groups,
      ["walkmeshes"] = walkmeshes,
      ["floor"] = floor,
      ["textures"] = textures,
      ["texture_frames"] = texture_frames,
      ["background_layers"] = background_layers,
      ["floor_light"] = floor_light,
      ["light_map"] = LightMap(room_offset),
      ["camera_bounds"] = CameraBounds(room_offset, floor),
      ["tile_attributes"] = TileAttributes(room_offset),
      ["doors"] = Doors(room_offset),
      ["chests"] = Chests(room_offset),
      ["traps"] = Traps(room_offset),
      ["trap_panel"] = trap_panel,
      ["zone_links"] = ZoneLinks(room_offset),
      ["platform_docks"] = PlatformDocks(room_offset),
      ["enemy_map"] = EnemyMap(room_offset),
      ["locks"] = Locks(room_offset),
      ["platforms"] = Platforms(room_offset),
      ["swings"] = Swings(room_offset),
      ["group_scripts"] = GroupScripts(room_offset),
      ["room_actors"] = RoomActors(),
      ["crates"] = crates,
      ["crate_turns"] = this.CrateTurns(),
      ["crate_rolls"] = this.CrateRolls(),
      ["scene"] = Scene(room_offset),
      ["trap_level"] = TrapLevel(room_offset),
      ["telegraphs"] = this.Telegraphs(room_offset),
      ["cooldown"] = this.Cooldown(room_offset),
      ["crate_attacks"] = this.CrateAttacks(room_offset),
      ["patrol_routes"] = this.PatrolRoutes(room_offset),
      ["special_spots"] = this.SpecialSpots(room_offset),
      ["minimap"] = this.Minimap(room_offset),
      ["workshop"] = this.WorkshopKind(room_offset),
      ["weather"] = this.Weather(room_offset),
      ["sky_dome"] = this.SkyColours(room_offset) is { Count: 5 } sky_colours ? new JsonObject { ["colours"] = sky_colours, ["ring"] = 0.4463895f, ["radius"] = 409, ["lines"] = 224 } : null,
      ["conditions"] = this.Conditions()
    };
    return export;
  }

  /// <summary>
  /// Converts sub-section 14 with AreaMapConversion and keeps only the rooms array of its result.
  /// Returns null when the section is shorter than 4 bytes or runs past the map.
  /// </summary>
  JsonArray Minimap(int room)
  {
    int offset = this.SubSection(room, 14, out int length);
    if (length < 4 || offset + length > _map.Length) return null;
    var exported = AreaMapConversion.Export(_map.AsSpan(offset, length).ToArray());
    var rooms = exported["rooms"].AsArray();
    // rooms must be detached from its parent object before it can be placed in the export, since a
    // JsonNode cannot have two parents.
    exported.Remove("rooms");
    return rooms;
  }

  /// <summary>
  /// Byte 50 of sub-section 10. A section of 50 bytes or less lacks it, giving level 0.
  /// </summary>
  int TrapLevel(int room)
  {
    int at = this.SubSection(room, 10, out int length);
    return length <= 50 ? 0 : _map[at + 50];
  }

  /// <summary>
  /// Top three bits of the word at 1104 in sub-section 5, plus one, so 1 to 8; a word of 0x60000000
  /// gives 3 + 1 = 4. A section shorter than 1108 bytes gives 1.
  /// </summary>
  int Telegraphs(int room)
  {
    int at = this.SubSection(room, 5, out int length);
    return length < 1108 ? 1 : (int)(BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(at + 1104)) >>> 29) + 1;
  }

  /// <summary>
  /// Bits 21–28 of the same word Telegraphs reads; 0x01200000 shifted right by 21 is 9. Defaults to
  /// 150 when the word is absent.
  /// </summary>
  int Cooldown(int room)
  {
    int at = this.SubSection(room, 5, out int length);
    return length < 1108 ? 150 : (int)(BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(at + 1104)) >> 21 & 255);
  }

  /// <summary>
  /// Bit 20 of that same word; false when the section is too short to hold it.
  /// </summary>
  bool CrateAttacks(int room)
  {
    int at = this.SubSection(room, 5, out int length);
    return length >= 1108 && (BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(at + 1104)) >> 20 & 1) != 0;
  }

  /// <summary>
  /// Four routes of eight 16-bit points, 16 bytes per route, from offset 1024 of sub-section 5.
  /// Shorter sections give an empty list rather than partial routes.
  /// </summary>
  JsonArray PatrolRoutes(int room)
  {
    var routes = new JsonArray();
    int at = this.SubSection(room, 5, out int length);
    if (length < 1088) return routes;
    for (int route = 0; route < 4; route++)
    {
      var points = new JsonArray();
      for (int point = 0; point < 8; point++)
        points.Add((int)BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(at + 1024 + route * 16 + point * 2)));
      routes.Add(points);
    }
    return routes;
  }

  /// <summary>
  /// Eight 16-bit values at 1088..1103 of sub-section 5, directly after the patrol routes.
  /// </summary>
  JsonArray SpecialSpots(int room)
  {
    var spots = new JsonArray();
    int at = this.SubSection(room, 5, out int length);
    if (length < 1104) return spots;
    for (int slot = 0; slot < 8; slot++)
      spots.Add((int)BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(at + 1088 + slot * 2)));
    return spots;
  }

  /// <summary>
  /// Signed 16-bit value at 80 of sub-section 10, or -1 when the section is too short.
  /// </summary>
  int Scene(int room)
  {
    int at = this.SubSection(room, 10, out int length);
    return length >= 82 ? BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(at + 80)) : -1;
  }

  /// <summary>
  /// Sub-section 4 holds an RGB colour in its first three bytes, a record count at 4 and 32-byte
  /// records from 12. Each record becomes 19 integers: ten signed 16-bit values, then a 3×3 byte
  /// block whose rows are 4 bytes apart, with the fourth byte of each row skipped.
  /// </summary>
  JsonObject LightMap(int room)
  {
    int at = this.SubSection(room, 4, out int length);
    if (length < 12) return null;
    int triangles = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(at + 4));
    var records = new JsonArray();
    // Stops at the stated count or at the first record that would cross the section end, whichever
    // comes first.
    for (int i = 0; i < triangles && 12 + (i + 1) * TriangleSize <= length; i++)
    {
      int record = at + 12 + i * 32;
      var coordinates = new JsonArray();
      for (int k = 0; k < 10; k++) coordinates.Add((int)BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(record + k * 2)));
      for (int row = 0; row < 3; row++)
        for (int column = 0; column < 3; column++)
          coordinates.Add((int)_map[record + 20 + row * 4 + column]);
      records.Add(coordinates);
    }
    return new JsonObject { ["colour"] = new JsonArray { (int)_map[at], (int)_map[at + 1], (int)_map[at + 2] }, ["records"] = records };
  }

  /// <summary>
  /// Returns a copy of sub-section 19, found directly from the map header, so it does not depend on
  /// Export. Empty when the room length is below the header size, or when the section is under 8
  /// bytes or runs past the file.
  /// </summary>
  public byte[] SoundBank
  {
    get
    {
      int room = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map);
      if ((int)BinaryPrimitives.ReadUInt32LittleEndian(_map[4..]) < RoomHeaderSize) return [];
      int at = this.SubSection(room, 19, out int length);
      return length < 8 || at + length > _map.Length ? [] : _map[at..(at + length)];
    }
  }

  /// <summary>
  /// Five 4-byte entries at the start of sub-section 10, with the first three bytes of each
  /// exported as RGB. Returns null when all five RGB values are zero, and then Export writes no sky
  /// dome.
  /// </summary>
  JsonArray SkyColours(int room)
  {
    int at = this.SubSection(room, 10, out int length);
    if (length < 20) return null;
    var colours = new JsonArray();
    bool any = false;
    for (int i = 0; i < 5; i++)
    {
      colours.Add(new JsonArray { (int)_map[at + i * 4], (int)_map[at + i * 4 + 1], (int)_map[at + i * 4 + 2] });
      any |= (BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(at + i * 4)) & 0x00ff_ffff) != 0;
    }
    return any ? colours : null;
  }

  /// <summary>
  /// Reads signed 16-bit fields from 52 to 78 of sub-section 10 and groups them; rates collects the
  /// values at 58, 64 and 70 that sit between the pairs. Null when the section is shorter than 80
  /// bytes.
  /// </summary>
  JsonObject Weather(int room)
  {
    int at = this.SubSection(room, 10, out int length);
    static short S(byte[] map, int offset) => BinaryPrimitives.ReadInt16LittleEndian(map.AsSpan(offset));
    if (length < 80) return null;
    return new JsonObject
    {
      ["type"] = S(_map, at + 52),
      ["area"] = new JsonArray { S(_map, at + 72), S(_map, at + 74), S(_map, at + 76), S(_map, at + 78) },
      ["direction"] = new JsonArray { S(_map, at + 54), S(_map, at + 56) },
      ["intensity"] = new JsonArray { S(_map, at + 60), S(_map, at + 62) },
      ["pitch"] = new JsonArray { S(_map, at + 66), S(_map, at + 68) },
      ["rates"] = new JsonArray { S(_map, at + 58), S(_map, at + 64), S(_map, at + 70) }
    };
  }

  /// <summary>
  /// Byte 48 of sub-section 10, or zero when the section is too short.
  /// </summary>
  int WorkshopKind(int room)
  {
    int at = this.SubSection(room, 10, out int length);
    return length <= 48 ? 0 : _map[at + 48];
  }

  /// <summary>
  /// Sub-sections follow the room header back to back. The start of index i is room + 96 plus the
  /// lengths of sections 0 to i − 1, and its length is the header word at room + 4 × i. Example:
  /// lengths 1000, 200 and 64 put section 2 at room + 1296 with length 64. Offsets are not checked
  /// against the map size here.
  /// </summary>
  int SubSection(int room, int index, out int length)
  {
    int at = room + RoomHeaderSize;
    for (int i = 0; i < index; i++) at += (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(room + i * 4));
    length = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(room + index * 4));
    return at;
  }

  /// <summary>
  /// Every whole 32-bit word of sub-section 2, stored as long so values above int.MaxValue stay
  /// unsigned. EnemyMap reuses this section's length to size its wall list.
  /// </summary>
  JsonArray TileAttributes(int room)
  {
    var result = new JsonArray();
    int at = this.SubSection(room, 2, out int length);
    for (int i = 0; i + 4 <= length; i += 4)
      result.Add((long)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(at + i)));
    return result;
  }

  /// <summary>
  /// Reads sub-section 3 as 12-byte door records and drops a trailing partial record. Zone and map
  /// are bytes 0 and 1, the marker is byte 8, and three packed 16-bit words at 2, 4 and 6 carry the
  /// rest.
  /// </summary>
  JsonArray Doors(int room)
  {
    var result = new JsonArray();
    int at = this.SubSection(room, 3, out int length);
    for (int i = 0; i + 12 <= length; i += 12)
    {
      int p = at + i;
      // Tile x in bits 0–4, tile y in 5–9, the door's level in 10–12 and the destination level in
      // 13–15.
      int linked = BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(p + 2));
      // Flag value in the low byte, destination x in bits 8–12, facing in 13–14 (quarter turns
      // scaled by 1024, so 2 gives 2048) and the half flag in bit 15.
      int link1 = BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(p + 4));
      // A 10-bit flag number in bits 0–9, destination y in 10–14 and the walk-in flag in bit 15.
      int link2 = BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(p + 6));
      result.Add(new JsonObject
      {
        ["zone"] = _map[p],
        ["map"] = _map[p + 1],
        ["tile"] = new JsonArray { linked & 31, linked >> 5 & 31 },
        ["level"] = linked >> 10 & 7,
        ["destination"] = new JsonArray { link1 >> 8 & 31, link2 >> 10 & 31 },
        ["destination_level"] = linked >> 13,
        ["facing"] = (link1 >> 13 & 3) * 1024,
        ["half"] = (link1 & 0x8000) != 0,
        ["walk_in"] = (link2 & 0x8000) != 0,
        ["flag"] = link2 & 0x03ff,
        ["flag_value"] = link1 & 255,
        ["marker"] = _map[p + 8]
      });
    }
    return result;
  }

  /// <summary>
  /// Builds a textured model, an object and a crate entry for each crate record. Records are 40
  /// bytes in the table whose offset and length are the map header words at 32 and 36, the same
  /// table RoomActors reads; here only records with a non-zero first byte are used. Geometry comes
  /// from the battle data: a per-kind byte gives a cuboid number, a pointer table gives its
  /// definition, and the definition lists vertices and faces.
  /// </summary>
  JsonArray Crates(JsonArray models, JsonArray objects, SortedDictionary<string, (int, int, int)> surfacesTextures, int groupCount)
  {
    // Turns an address into an offset in the battle data by subtracting one fixed base; the
    // pointer read below has the same base subtracted.
    int Address(uint address) => (int)address - unchecked((int)0x80068800);
    var crates = new JsonArray();
    if (_battle == null) return crates;
    int table = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(TriangleSize));
    int tableLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(36));

    for (int record = table; record + QuadSize <= table + tableLength; record += QuadSize)
    {
      if (_map[record] == 0) continue;
      int flags = BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(record + 14));
      /// <summary>
      /// The kind is the top four bits of the flags word at 14; kinds 7 to 15 are skipped.
      /// </summary>
      int kind = flags >> 12;
      if (kind > 6) continue;
      int cuboid = _battle[Address(0x800e919c) + kind];
      int definition = (int)BinaryPrimitives.ReadUInt32LittleEndian(_battle.AsSpan(Address(0x800e8fb4) + cuboid * 4)) - unchecked((int)0x80068800);
      /// <summary>
      /// The face count is at definition + 8. From the payload at definition + 16, the words at 56
      /// and 60 give the vertex table and the face list as payload-relative offsets.
      /// </summary>
      int payload = definition + 16, quads = (int)BinaryPrimitives.ReadUInt32LittleEndian(_battle.AsSpan(definition + 8));
      int lineage = payload + (int)BinaryPrimitives.ReadUInt32LittleEndian(_battle.AsSpan(payload + 56));
      int vertices = payload + (int)BinaryPrimitives.ReadUInt32LittleEndian(_battle.AsSpan(payload + 60));
      /// <summary>
      /// Each kind's texture sits in one cell of a 3-column grid of 64×32 texels, and kinds above 5
      /// share cell 5; kind 4 gives u = 64, v = 32.
      /// </summary>
      int faces = Math.Min(kind, 5), u = faces % 3 * 64, v = faces / 3 * 32;
      /// <summary>
      /// Palette at VRAM column 48 + kind (in 16-entry units) and row 227, in the packing Page
      /// decodes. Kind 2 gives 50 | 227 &lt;&lt; 6 = 0x38f2, which is key p006_c38f2.
      /// </summary>
      int clut = (768 + 16 * kind) / 16 | 227 << 6;
      string texture_key = $"p006_c{clut:x4}";
      surfacesTextures[texture_key] = (6, clut, 0);
      /// <summary>
      /// Bits 5–7 of the flags move to bits 2–4 and join the low two bits of byte 13, giving 0..31.
      /// Only kinds 0 and 1 with values below 24 export it; all others export -1.
      /// </summary>
      int orientation = flags >> 3 & 28 | _map[record + 13] & 3;
      int texture_orientation = kind < 2 && orientation < 24 ? orientation : -1;
      var body = new JsonObject
      {
        ["texture"] = texture_key,
        ["blend"] = "opaque",
        ["cull"] = "back",
        ["unshaded"] = true,
        ["vertex_color_srgb"] = true,
        ["colour_gain"] = 2,
        ["vertices"] = new JsonArray(),
        ["uv"] = new JsonArray(),
        ["colors"] = new JsonArray()
      };
      int gouraud = vertices;
      for (int face = 0; face < quads; face++)
      {
        // A byte of 60 at +11 marks a four-corner face of 32 bytes. Otherwise the face is a
        // 24-byte triangle, and that choice sets the step at the end of this loop.
        bool four = _battle[gouraud + 11] == 60;
        int count = four ? 4 : 3;
        var corners = new (Vector3 vertex, int texture_u, int texture_v, int pad)[count];
        for (int vertex_index = 0; vertex_index < count; vertex_index++)
        {
          // Vertex references are scaled indices: dividing by 4 and multiplying by 8 turns a
          // reference of 12 into the 8-byte entry at lineage + 24. Positions are halved.
          int vertex = lineage + BinaryPrimitives.ReadUInt16LittleEndian(_battle.AsSpan(gouraud + vertex_index * 2)) / 4 * 8;
          var vertex_position = new Vector3(BinaryPrimitives.ReadInt16LittleEndian(_battle.AsSpan(vertex)), BinaryPrimitives.ReadInt16LittleEndian(_battle.AsSpan(vertex + 2)), BinaryPrimitives.ReadInt16LittleEndian(_battle.AsSpan(vertex + 4))) * 0.5f;
          // Quads keep all four UV pairs from +24; triangles keep the first at +6 and the others
          // at +20 and +22. Each corner's colour is three bytes at +8 + 4 × corner.
          int texture_at = four ? gouraud + 24 + vertex_index * 2 : vertex_index == 0 ? gouraud + 6 : gouraud + 18 + vertex_index * 2;
          corners[vertex_index] = (vertex_position, _battle[texture_at], _battle[texture_at + 1], gouraud + 8 + vertex_index * 4);
        }
        bool flat = true;
        // When every corner shares one texel, half a texel is added so the whole face samples that
        // texel's centre rather than its edge.
        for (int i = 1; i < (four ? 4 : 3); i++) flat &= corners[i].texture_u == corners[0].texture_u && corners[i].texture_v == corners[0].texture_v;
        float offset = flat ? 0.5f : 0;
        // Quads become triangles 0-1-2 and 1-3-2, the same split ReadFace uses.
        foreach (int corner_index in four ? new[] { 0, 1, 2, 1, 3, 2 } : new[] { 0, 1, 2 })
        {
          var (vertex, texture_u, texture_v, pad) = corners[corner_index];
          foreach (float value in new[] { Round(vertex.X / UnitsPerMetre), Round(-vertex.Y / UnitsPerMetre), Round(-vertex.Z / UnitsPerMetre) })
            body["vertices"].AsArray().Add(value);
          foreach (float value in new[] { Round((texture_u + u + offset) / 256f), Round((texture_v + v + offset) / 256f) })
            body["uv"].AsArray().Add(value);
          foreach (float value in new[] { Round(_battle[pad] / 256f), Round(_battle[pad + 1] / 256f), Round(_battle[pad + 2] / 256f), 1f })
            body["colors"].AsArray().Add(value);
        }
        gouraud += four ? TriangleSize : 24;
      }

      /// <summary>
      /// Ids continue after the group ids. The model is placed at the origin, and the crate's tile,
      /// level and stack travel in its own entry.
      /// </summary>
      int id = groupCount + crates.Count;
      /// <summary>
      /// Byte 12 packs the level in bit 0 and the stack height in its top four bits.
      /// </summary>
      int column = _map[record + 10], row = _map[record + 11], stack = _map[record + 12] >> 4;
      objects.Add(new JsonObject { ["id"] = id, ["model"] = models.Count, ["position"] = new JsonArray { 0, 0, 0 } });
      models.Add(new JsonObject { ["blocks"] = new JsonArray { new JsonObject { ["groups"] = new JsonArray { body } } } });
      crates.Add(new JsonObject
      {
        ["id"] = id, ["kind"] = kind, ["tile"] = new JsonArray { column, row }, ["level"] = _map[record + 12] & 1,
        ["stack"] = stack, ["flag"] = BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(record + 4)) & 0x03ff, ["flag_min"] = _map[record + 6],
        ["flag_max"] = _map[record + 7], ["moves"] = kind == 1 ? flags >> 8 & 15 : 0, ["orientation"] = texture_orientation
      });
    }
    return crates;
  }

  /// <summary>
  /// Reads 24 records of 4 bytes at a fixed battle-data offset and exports the first three bytes of
  /// each; empty without battle data.
  /// </summary>
  JsonArray CrateTurns()
  {
    var turns = new JsonArray();
    if (_battle == null) return turns;
    int at = 0x80830;
    for (int cuboid = 0; cuboid < 24; cuboid++)
      turns.Add(new JsonArray { (int)_battle[at + cuboid * 4], (int)_battle[at + cuboid * 4 + 1], (int)_battle[at + cuboid * 4 + 2] });
    return turns;
  }

  /// <summary>
  /// Same shape as CrateTurns but keeps all four bytes. Its table starts 96 bytes, exactly 24
  /// records, before the one CrateTurns reads.
  /// </summary>
  JsonArray CrateRolls()
  {
    var rolls = new JsonArray();
    if (_battle == null) return rolls;
    int at = 0x807d0;
    for (int cuboid = 0; cuboid < 24; cuboid++)
      rolls.Add(new JsonArray { (int)_battle[at + cuboid * 4], (int)_battle[at + cuboid * 4 + 1], (int)_battle[at + cuboid * 4 + 2], (int)_battle[at + cuboid * 4 + 3] });
    return rolls;
  }

  /// <summary>
  /// 564-byte records in sub-section 18 with signed 16-bit fields; facing is scaled by 1024 per
  /// step. Loot normally starts 20 bytes into the record. For the first chest, the map header word
  /// at 40 is used as the loot offset whenever the header word at 44 is at least 544.
  /// </summary>
  JsonArray Chests(int room)
  {
    var result = new JsonArray();
    int at = this.SubSection(room, 18, out int length);
    int localLoot = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(QuadSize));
    int eventLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(44));
    for (int i = 0; i + 564 <= length; i += 564)
    {
      int p = at + i;
      short S(int offset) => BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(p + offset));
      result.Add(new JsonObject
      {
        ["tile"] = new JsonArray { S(0), S(2) },
        ["level"] = S(4),
        ["object"] = S(6),
        ["lock"] = S(12),
        ["key"] = S(14),
        ["index"] = S(16),
        ["facing"] = S(18) * 1024,
        ["loot"] = this.Loot(i == 0 && eventLength >= 544 ? localLoot : p + 20)
      });
    }
    return result;
  }

  /// <summary>
  /// Reads a drop table with a fixed layout: each slot has a byte whose bit 0 enables it, and a
  /// field four bytes later that must be non-zero. The weapon at +4 is a blade, a grip 44 bytes on
  /// and a name another 100 bytes on. Single blade, grip, shield and gem slots follow, then up to
  /// three armour pieces at 372, 416 and 460, and three items at 532.
  /// </summary>
  JsonObject Loot(int at)
  {
    bool Drops(int entry) => (_map[at + entry] & 1) != 0;
    var drops = new JsonObject();
    if (Drops(0) && _map[at + 4] != 0)
      drops["weapon"] = new JsonObject { ["blade"] = InventoryConversion.Blade(_map, at + 4), ["grip"] = InventoryConversion.Grip(_map, at + 4 + 44), ["name"] = DialogueConversion.Decode(_map, at + 4 + 44 + 16 + 84).Item1 };
    if (Drops(172) && _map[at + 176] != 0) drops["blade"] = InventoryConversion.Blade(_map, at + 176);
    if (Drops(220) && BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(at + 224)) != 0) drops["grip"] = InventoryConversion.Grip(_map, at + 224);
    if (Drops(240) && _map[at + 244] != 0) drops["shield"] = InventoryConversion.Armour(_map, at + 244);
    var armour = new JsonArray();
    for (int slot = 0; slot < 2; slot++)
      if (Drops(368 + slot * 44) && _map[at + 372 + slot * 44] != 0) armour.Add(InventoryConversion.Armour(_map, at + 372 + slot * 44));
    if (Drops(456) && _map[at + 460] != 0) armour.Add(InventoryConversion.Armour(_map, at + 460));
    drops["armour"] = armour;
    if (Drops(500) && BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(at + 504)) != 0)
      drops["gem"] = InventoryConversion.Gem(_map, at + 504);
    var items = new JsonArray();
    for (int slot = 0; slot < 3; slot++)
    {
      int entry = at + 532 + slot * 4;
      int id = BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(entry)), count = _map[entry + 3];
      // Item entries are a 16-bit id, a flag byte whose bit 0 enables the entry, then the count;
      // all three must be set for the item to be exported.
      if (id != 0 && count != 0 && (_map[entry + 2] & 1) != 0) items.Add(new JsonObject { ["id"] = id, ["count"] = count });
    }
    drops["items"] = items;
    return drops;
  }

  /// <summary>
  /// The first 256 32-bit words of sub-section 5 as unsigned longs, or nothing when the section is
  /// shorter than 1024 bytes.
  /// </summary>
  JsonArray ZoneLinks(int room)
  {
    var result = new JsonArray();
    int at = this.SubSection(room, 5, out int length);
    if (length >= 1024) for (int i = 0; i < 256; i++) result.Add((long)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(at + i * 4)));
    return result;
  }

  /// <summary>
  /// Eight pairs of packed tile positions at 1108..1139 of sub-section 5. Each 16-bit value holds x
  /// in bits 0–4 and y in bits 5–9.
  /// </summary>
  JsonArray PlatformDocks(int room)
  {
    var result = new JsonArray();
    int at = this.SubSection(room, 5, out int length);
    if (length < 1140) return result;
    for (int i = 0; i < 8; i++)
    {
      int point = BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(at + 1108 + i * 4));
      int back = BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(at + 1108 + i * 4 + 2));
      result.Add(new JsonArray { point & 31, point >> 5 & 31, back & 31, back >> 5 & 31 });
    }
    return result;
  }

  /// <summary>
  /// Four bound bytes at 1172 of sub-section 5, then one wall byte for each 4 bytes of sub-section
  /// 2 (one per tile attribute word), stopping at the end of sub-section 5. The ceiling is a signed
  /// 16-bit value at 86 of sub-section 10, or zero when absent.
  /// </summary>
  JsonObject EnemyMap(int room)
  {
    const int objectTable = 5, blockOffsets = 2;
    int at = this.SubSection(room, objectTable, out int length);
    this.SubSection(room, blockOffsets, out int blocks);
    int capacity = blocks / 4;
    var bounds = new JsonArray();
    var walls = new JsonArray();
    if (length >= 1176)
    {
      for (int i = 0; i < 4; i++) bounds.Add(_map[at + 1172 + i]);
      for (int i = 0; i < capacity && 1176 + i < length; i++) walls.Add(_map[at + 1176 + i]);
    }
    int r = this.SubSection(room, 10, out int rl);
    return new JsonObject
    {
      ["bounds"] = bounds,
      ["walls"] = walls,
      ["ceiling"] = rl < 88 ? 0 : BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(r + 86))
    };
  }

  /// <summary>
  /// Registers the page 6 texture with palette column 52, row 226 in the shared registry, and
  /// describes six 32×32 tiles side by side at y = 128 of that page.
  /// </summary>
  static JsonObject TrapPanel(SortedDictionary<string, (int, int, int)> surfacesTextures)
  {
    const int id = 6, clut = 52 | 226 << 6;
    string key = $"p{id:x3}_c{clut:x4}";
    surfacesTextures[key] = (id, clut, 0);
    var tiles = new JsonArray();
    for (int i = 0; i < 6; i++) tiles.Add(new JsonArray { TriangleSize * i, 128, TriangleSize, TriangleSize });
    return new JsonObject { ["texture"] = key, ["tiles"] = tiles };
  }

  /// <summary>
  /// 12-byte records in sub-section 8: tile, level, type and value as signed 16-bit values, and a
  /// location byte at 10.
  /// </summary>
  JsonArray Traps(int room)
  {
    var result = new JsonArray();
    int at = this.SubSection(room, 8, out int length);
    for (int i = 0; i + 12 <= length; i += 12)
    {
      int p = at + i;
      result.Add(new JsonObject
      {
        ["tile"] = new JsonArray { BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(p)), BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(p + 2)) },
        ["level"] = (int)BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(p + 4)),
        ["type"] = (int)BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(p + 6)),
        ["value"] = (int)BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(p + 8)),
        ["location"] = (int)_map[p + 10]
      });
    }
    return result;
  }

  /// <summary>
  /// 20-byte records in sub-section 9. Byte 10 gives enabled, and a non-zero 16-bit value at 14
  /// gives opened.
  /// </summary>
  JsonArray Locks(int room)
  {
    var result = new JsonArray();
    int at = this.SubSection(room, 9, out int length);
    for (int i = 0; i + 20 <= length; i += 20)
    {
      int p = at + i;
      result.Add(new JsonObject
      {
        ["tile"] = new JsonArray { BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(p)), BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(p + 2)) },
        ["level"] = BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(p + 4)),
        ["kind"] = (int)BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(p + 6)),
        ["lock"] = (int)_map[p + 8],
        ["object"] = (int)_map[p + 9],
        ["key"] = (int)BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(p + 12)),
        ["opened"] = BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(p + 14)) != 0,
        ["linked"] = (int)BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(p + 16)),
        ["enabled"] = _map[p + 10] != 0
      });
    }
    return result;
  }

  /// <summary>
  /// Turns VRAM copy animations into frame strips. Each enabled kind 1 animation record names a
  /// destination rectangle in VRAM. AddFrames works out the sequence of copies the animation makes
  /// and replays them on a VRAM clone. For each registered texture whose page the copies touch, it
  /// renders one cropped image per frame, stacked vertically into a strip.
  /// </summary>
  JsonArray TextureFrames(int room, SortedDictionary<string, (int, int, int)> textures, IDictionary<string, Image> images)
  {
    var result = new JsonArray();
    void AddFrames(int record, int index)
    {
      int x = BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(record + 12)), y = BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(record + 14));
      int width = BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(record + 16)), height = BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(record + 18));
      int group = _map[record + 1], maximum = _map[record + 2], columns = Math.Max(1, (int)_map[record + 3]);
      // A non-zero word at 8 selects the scrolling form, whose step per frame is the low byte of
      // that word; otherwise the animation cycles through cells.
      bool scroll = BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(record + 8)) != 0;
      int scroll_step = _map[record + 8];
      // Rectangles that are empty or extend past VRAM are ignored.
      if (width <= 0 || height <= 0 || x < 0 || y < 0 || x + width > 1024 || y + height > 512)
        return;
      var groups = new List<List<(int x, int y, int width, int height, int vramX, int vramY)>>();
      int initial = group;
      // The sequence ends when the counter returns to its starting value, capped at 256 frames; a
      // scroll step that never lands back on the start runs to the cap.
      for (int iteration = 0; iteration < 256; iteration++)
      {
        var parts = new List<(int x, int y, int width, int height, int vramX, int vramY)>();
        if (!scroll)
        {
          // Cell form: the counter rises to maximum, then wraps to 1, and cell n sits at (x +
          // width × (n mod columns), y + height × (n / columns)). Start 2, maximum 3 and columns 4
          // give cells 3, 1, 2 and then stop: three frames.
          if (++group > maximum) group = 1;
          int cell = x + width * (group % columns);
          int cell_row = y + height * (group / columns);
          parts.Add((cell, cell_row, width, height, x, y));
        }
        else
        {
          // Scroll form: the right half of the rectangle is the source and the left half the
          // destination, shifted down by the counter with wrap-around. Height 32 and step 8 from 0
          // give 8, 16, 24, 0: four frames.
          group += scroll_step;
          if (group >= height) group = 0;
          parts.Add((x + width / 2, y + group, width / 2, height - group, x, y));
          // At a non-zero shift, the source rows above the shift are copied to the bottom of the
          // destination, closing the wrap.
          if (group != 0) parts.Add((x + width / 2, y, width / 2, group, x, y + height - group));
        }
        groups.Add(parts);
        if (group == initial) break;
      }
      foreach (var (surface, (id, clut, mask)) in textures)
      {
        // Page origin: bits 0–3 pick a 64-word column and bit 4 a 256-row band. 4-bit pages hold
        // four texels per VRAM word and 8-bit pages two.
        int surface_x = (id & 15) * 64, surface_y = (id >> 4 & 1) * 256, depth = (id >> 7 & 3) == 0 ? 4 : 2;
        int minimum_x = 256, maximum_x = -1, minimum_y = 256, maximum_y = -1;
        foreach (var frame in groups)
          foreach (var part in frame)
          {
            // Converts the copy's destination to page texels. Page 6 starts at word 384, so a
            // 4-bit destination at 400 with width 16 covers texels 64 to 128.
            int l = (part.vramX - surface_x) * depth, r = (part.vramX + part.width - surface_x) * depth;
            int t = part.vramY - surface_y, b = part.vramY + part.height - surface_y;
            if (r <= 0 || b <= 0 || l >= 256 || t >= 256 || part.width <= 0 || part.height <= 0) continue;
            minimum_x = Math.Min(minimum_x, Math.Max(0, l));
            maximum_x = Math.Max(maximum_x, Math.Min(256, r));
            minimum_y = Math.Min(minimum_y, Math.Max(0, t));
            maximum_y = Math.Max(maximum_y, Math.Min(256, b));
          }
        // Pages that no copy lands on are skipped; otherwise the union of all destinations,
        // clamped to the page, becomes the crop.
        if (maximum_x < 0) continue;
        int crop_width = maximum_x - minimum_x, crop_height = maximum_y - minimum_y;
        // Frames are replayed cumulatively on one clone, so each frame shows VRAM after all
        // previous copies.
        ushort[] frame_vram = (ushort[])_vram.Clone();
        var strip = Image.CreateEmpty(crop_width, crop_height * groups.Count, false, Image.Format.Rgba8);
        for (int frame = 0; frame < groups.Count; frame++)
        {
          foreach (var part in groups[frame])
          {
            // Blocks can overlap when the water flows against its scroll direction.
            ushort[] source = new ushort[Math.Max(0, part.width) * Math.Max(0, part.height)];
            for (int row = 0; row < part.height; row++)
              for (int column = 0; column < part.width; column++)
                source[row * part.width + column] = frame_vram[(part.y + row & 511) * 1024 + (part.x + column & 1023)];
            // Writing starts only after the whole block is read, so an overlap cannot feed freshly
            // written words back into the copy; coordinates wrap at the VRAM edges.
            for (int row = 0; row < part.height; row++)
              for (int column = 0; column < part.width; column++)
                frame_vram[(part.vramY + row & 511) * 1024 + (part.vramX + column & 1023)] = source[row * part.width + column];
          }
          // Renders the page from the modified VRAM and places the crop at row crop_height × frame
          // of the strip.
          strip.BlitRect(Page(frame_vram, id, clut, mask), new Rect2I(minimum_x, minimum_y, crop_width, crop_height), new Vector2I(0, crop_height * frame));
        }
        // index numbers the enabled kind 1 records in order, so two animations touching one page
        // get distinct strip names.
        string image = $"{_name}_{surface}_frames{index}";
        images[image] = strip;
        // ticks_per_frame is 2 × (byte 7 + 1), so a byte of 0 gives 2 ticks.
        result.Add(new JsonObject
        {
          ["texture"] = surface,
          ["rect"] = new JsonArray { minimum_x, minimum_y, crop_width, crop_height },
          ["frames"] = groups.Count,
          ["ticks_per_frame"] = 2 * (_map[record + 7] + 1),
          ["strip"] = image
        });
      }
    }
    // Sub-section 11 is a list of variable-length records whose kind byte at 6 picks the size (24,
    // 20, 32 or 36 bytes). An unknown kind or an overrun ends the walk, since later record
    // boundaries cannot be found. Swings and FaceScrolls walk the same list.
    int animation = this.SubSection(room, 11, out int animal);
    var lengths = new[] { 24, 20, TriangleSize, 0, 0, 0, 36 };
    int index1 = 0;
    for (int record = animation; record + 8 <= animation + animal;)
    {
      int kind = _map[record + 6];
      if (kind >= lengths.Length || lengths[kind] == 0 || record + lengths[kind] > animation + animal) break;
      // Only kind 1 records whose byte 5 is zero become strips; Swings exports the same byte as
      // running.
      if (kind == 1 && _map[record + 5] == 0) AddFrames(record, index1++);
      record += lengths[kind];
    }
    return result;
  }

  /// <summary>
  /// Sub-section 12 is a run of script blocks. Each block begins with a group count at byte 0 and a
  /// running byte at 2. That many group bytes follow from +4, padded to a multiple of 4, then
  /// commands made of a signed 16-bit size and an opcode, up to a size of 0. Parsing stops at the
  /// first block without a terminator, and that block is not exported.
  /// </summary>
  JsonArray GroupScripts(int room)
  {
    var result = new JsonArray();
    int at = this.SubSection(room, 12, out int length);
    for (int i = 0; i + 4 <= length;)
    {
      int rest = _map[at + i];
      // Rounds 4 + rest up to a multiple of 4: rest 3 gives 8, rest 5 gives 12 and rest 0 gives 4.
      int size = rest % 4 == 0 ? rest + 4 : rest + 8 - (rest & 3) % 4;
      var groups = new JsonArray();
      for (int group = 0; group < rest; group++) groups.Add((int)_map[at + i + 4 + group]);
      bool running = _map[at + i + 2] != 0;
      int command_at = i + size;
      var commands = new JsonArray();
      var offsets = new List<int>();
      bool terminated = false;
      while (command_at + 4 <= length)
      {
        int offset = BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(at + command_at));
        int opcode = BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(at + command_at + 2));
        if (offset == 0) { command_at += 4; terminated = true; break; }
        offsets.Add(command_at);
        var arguments = new JsonArray();
        // Opcode 11 always takes 4 bytes, and its size field is a relative jump instead, stored
        // for now as an absolute offset within the section.
        if (opcode == 11) { arguments.Add(command_at + offset); command_at += 4; }
        else
        {
          // A size under 4 or past the section end cannot be stepped over, so the block is
          // abandoned as unterminated.
          if (offset < 4 || command_at + offset > length) break;
          for (int arg = 4; arg + 2 <= offset; arg += 2)
            arguments.Add((int)BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(at + command_at + arg)));
          command_at += offset;
        }
        commands.Add(new JsonObject { ["op"] = opcode, ["args"] = arguments });
      }
      if (!terminated) break;
      foreach (JsonNode command in commands)
        if ((int)command["op"] == 11) command["args"] = new JsonArray { Math.Max(0, offsets.IndexOf((int)command["args"][0])) };
      // Blocks are numbered from 64, in the order they are parsed.
      result.Add(new JsonObject { ["index"] = GroupHeaderSize + result.Count, ["groups"] = groups, ["running"] = running, ["commands"] = commands });
      i = command_at;
    }
    return result;
  }

  /// <summary>
  /// Walks the sub-section 11 records as TextureFrames does and exports each 36-byte kind 6 record;
  /// index counts every record walked, of any kind.
  /// </summary>
  JsonArray Swings(int room)
  {
    var result = new JsonArray();
    int at = this.SubSection(room, 11, out int length);
    var lengths = new[] { 24, 20, TriangleSize, 0, 0, 0, 36 };
    int index = 0;
    for (int record = at; record + 8 <= at + length;)
    {
      int kind = _map[record + 6];
      if (kind >= lengths.Length || lengths[kind] == 0 || record + lengths[kind] > at + length) break;
      if (kind == 6)
      {
        // The word at 0 is an offset into the geometry section pointing at a group header, which
        // sits after the 4-byte group count; an offset of 132 gives group 2.
        int target = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(record));
        // Byte 7 maps 1 to axis y, 2 to x and anything else to z; the motion values are signed
        // 32-bit at 12, 16, 24, 28 and 32.
        result.Add(new JsonObject
        {
          ["index"] = index,
          ["group"] = (target - 4) / GroupHeaderSize,
          ["axis"] = _map[record + 7] == 1 ? "y" : _map[record + 7] == 2 ? "x" : "z",
          ["running"] = _map[record + 5] == 0,
          ["accel"] = BinaryPrimitives.ReadInt32LittleEndian(_map.AsSpan(record + 12)),
          ["damping"] = BinaryPrimitives.ReadInt32LittleEndian(_map.AsSpan(record + 16)),
          ["target"] = BinaryPrimitives.ReadInt32LittleEndian(_map.AsSpan(record + 24)),
          ["start"] = BinaryPrimitives.ReadInt32LittleEndian(_map.AsSpan(record + 28)),
          ["velocity"] = BinaryPrimitives.ReadInt32LittleEndian(_map.AsSpan(record + TriangleSize))
        });
      }
      record += lengths[kind];
      index++;
    }
    return result;
  }

  /// <summary>
  /// Precomputes UV scroll animations for faces named by enabled kind 2 records of sub-section 11.
  /// They are keyed by the face's offset from the geometry start, so Export can match them while
  /// reading faces.
  /// </summary>
  Dictionary<int, JsonObject> FaceScrolls(int room)
  {
    // Keeps a window of the given size inside [start, start + span]: a move before start jumps to
    // the last position, and a move past the end jumps back to start.
    int Wrap(int position, int start, int span, int size)
    {
      if (position < start) return start + span - size;
      if (start + span < position + size) return start;
      return position;
    }
    var scrolls = new Dictionary<int, JsonObject>();
    int at = this.SubSection(room, 11, out int length), zone = room + RoomHeaderSize;
    var lengths = new[] { 24, 20, TriangleSize, 0, 0, 0, 36 };
    for (int record = at; record + 8 <= at + length;)
    {
      int kind = _map[record + 6];
      if (kind >= lengths.Length || lengths[kind] == 0 || record + lengths[kind] > at + length) break;
      if (kind == 2 && _map[record + 5] == 0)
      {
        int primitive = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(record));
        int face = zone + primitive;
        if (face + QuadSize <= _map.Length)
        {
          // Current u and v at 12 and 13, window starts at 8 and 9, spans at 10 and 11, window
          // sizes at 14 and 15, and signed steps at 16 and 17.
          int u = _map[record + 12], v = _map[record + 13];
          // The face's own UV bytes at 24 and 25, minus bytes 20 and 24 of the record and wrapped
          // to a byte, give the position that corresponds to a zero offset.
          int origin_u = _map[face + 24] - _map[record + 20] & 255, origin_v = _map[face + 25] - _map[record + 24] & 255;
          var offsets = new JsonArray();
          int first_u = u, first_v = v;
          // Steps until u and v both return to their first values, at most 512 frames. With v
          // unchanged, start 0, span 64, size 32 and step 8 give 8, 16, 24, 32; then 40 would
          // overrun and wraps to 0, for five frames.
          for (int frame = 0; frame < 512; frame++)
          {
            u = Wrap(u + (sbyte)_map[record + 16], _map[record + 8], _map[record + 10], _map[record + 14]);
            v = Wrap(v + (sbyte)_map[record + 17], _map[record + 9], _map[record + 11], _map[record + 15]);
            // Offsets are the byte difference read as signed and divided by 256, so a difference
            // of 250 becomes -6 / 256.
            offsets.Add(new JsonArray { Round((sbyte)(u - origin_u & 255) / 256f), Round((sbyte)(v - origin_v & 255) / 256f) });
            if (u == first_u && v == first_v) break;
          }
          scrolls[primitive] = new JsonObject
          {
            ["offsets"] = offsets,
            ["ticks_per_frame"] = 2 * (_map[record + 7] + 1)
          };
        }
      }
      record += lengths[kind];
    }
    return scrolls;
  }

  /// <summary>
  /// 184-byte records in sub-section 17. Waypoints and legs are 16-byte entries of three signed
  /// 32-bit coordinates divided by 4096, with only y negated, plus a 16-bit or 32-bit extra value
  /// at +12.
  /// </summary>
  JsonArray Platforms(int room)
  {
    var result = new JsonArray();
    JsonArray Point(int at, float scale) => new() { Round(BinaryPrimitives.ReadInt32LittleEndian(_map.AsSpan(at)) * scale), Round(-BinaryPrimitives.ReadInt32LittleEndian(_map.AsSpan(at + 4)) * scale), Round(BinaryPrimitives.ReadInt32LittleEndian(_map.AsSpan(at + 8)) * scale) };
    int at = this.SubSection(room, 17, out int length);
    for (int i = 0; i + 184 <= length; i += 184)
    {
      int p = at + i;
      int group = _map[p];
      uint flags = BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(p));
      // Bits 10–11 give an extremes count e, with e + 1 waypoints from 8 and max(1, 2e) legs from
      // 72. With e = 3 the waypoints end at 72, and six legs end at 168, where the start point
      // begins.
      int extremes = (int)(flags >>> 10 & 3);
      var waypoints = new JsonArray();
      for (int point = 0; point <= extremes; point++)
      {
        var waypoint = Point(p + 8 + point * 16, 1f / 4096f);
        waypoint.Add(BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(p + 8 + point * 16 + 12)));
        waypoints.Add(waypoint);
      }
      var legs = new JsonArray();
      for (int leg = 0; leg < Math.Max(1, extremes * 2); leg++)
      {
        var point = Point(p + 72 + leg * 16, 1f / 4096f);
        point.Add(BinaryPrimitives.ReadInt32LittleEndian(_map.AsSpan(p + 72 + leg * 16 + 12)));
        legs.Add(point);
      }
      var extent = new JsonArray();
      // The footprint is the group's local-space bounds from ReadFace; it is empty when the group
      // had no faces or was never read.
      if (_groupBounds.TryGetValue(group, out var bounds) && bounds.left <= bounds.right)
        extent = new JsonArray { bounds.left, bounds.right, bounds.near, bounds.far, bounds.low, bounds.high };
      // Flag bits: 256 lift, 512 off, bit 26 forward, bits 27–28 target and bits 29–31 leg.
      // door_stop is the low two bits of byte 5, and attributes is the word at 180.
      result.Add(new JsonObject
      {
        ["group"] = group,
        ["off"] = (flags & 512) != 0,
        ["lift"] = (flags & 256) != 0,
        ["start"] = Point(p + 168, 1f / 4096f),
        ["target"] = (int)(flags >>> 27 & 3),
        ["forward"] = (flags & 0x0400_0000) != 0,
        ["leg"] = (int)(flags >>> 29 & 7),
        ["door_stop"] = _map[p + 5] & 3,
        ["attributes"] = (long)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(p + 180)),
        ["waypoints"] = waypoints,
        ["legs"] = legs,
        ["footprint"] = extent
      });
    }
    return result;
  }

  /// <summary>
  /// Total byte length of each condition opcode, including the opcode byte; 0 marks an opcode that
  /// Conditions rejects.
  /// </summary>
  static readonly int[] ConditionLengths = [0, 3, 5, 4, 3, 4, 5, 5, 3, 1, 5, 6, 5, 5, 7, 4, 3];

  /// <summary>
  /// The map header words at 8 and 12 locate a table of up to 16 16-bit offsets ended by 0xffff.
  /// Each record has a type byte and a 16-bit event whose bit 15 marks it local, then tests until
  /// 0xff or the table end. A 0xfe prefix negates only the next test: 0xfe 03 a b c 0xff gives one
  /// test, op 3, negated, with bytes a, b, c.
  /// </summary>
  JsonArray Conditions()
  {
    var result = new JsonArray();
    int offsets = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(8));
    int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(12));
    if (length < 2 || offsets + length > _map.Length) return result;
    for (int record = 0; record < 16 && BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(offsets + record * 2)) != 0xffff; record++)
    {
      int at = offsets + BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(offsets + record * 2));
      int limit = offsets + length;
      int types = _map[at];
      int @event = BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(at + 1));
      at += 3;
      var tests = new JsonArray();
      bool negated = false;
      while (at < limit && _map[at] != 0xff)
      {
        int opcode = _map[at];
        if (opcode == 0xfe) { negated = true; at++; continue; }
        // An unknown opcode throws, since its length, and so the position of the next test, is
        // unknown.
        if (opcode >= ConditionLengths.Length || ConditionLengths[opcode] == 0) throw new InvalidDataException($"The room has an unknown event condition {opcode:x2}.");
        var bytes = new JsonArray();
        for (int i = 1; i < ConditionLengths[opcode]; i++) bytes.Add(_map[at + i]);
        tests.Add(new JsonObject { ["op"] = opcode, ["negate"] = negated, ["bytes"] = bytes });
        negated = false;
        at += ConditionLengths[opcode];
      }
      result.Add(new JsonObject { ["types"] = types, ["event"] = @event & 0x7fff, ["local"] = (@event & 0x8000) != 0, ["tests"] = tests });
    }
    return result;
  }

  /// <summary>
  /// Resolves a local event index into an absolute map offset. Header word 24 locates a table of
  /// 16-bit offsets relative to itself, and word 28 gives its byte length, so index 3 needs at
  /// least 8 bytes.
  /// </summary>
  public int LocalEvent(int index)
  {
    int table = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(24));
    int entries = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(28));
    if (index * 2 + 2 > entries) throw new InvalidDataException($"The room has no local event {index}.");
    return table + BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(table + index * 2));
  }

  /// <summary>
  /// Character records are 1124 bytes each in the zone's character table.
  /// </summary>
  public const int CharacterRecordSize = 1124, AshleyRecord = 4888;

  /// <summary>
  /// Reads one 1124-byte character record into JSON, throwing when it does not fit. The weapon
  /// blade block is at +52 and its grip block at +100; weapon stat bonuses add the grip's signed
  /// bytes to the blade's, and the weapon's types come from the grip. The shield, accessory and six
  /// limbs follow at 320, 516 and 568, and Drops reads drop settings from the same record.
  /// </summary>
  public static JsonObject CharacterRecord(byte[] data, int at)
  {
    if (at < 0 || at + CharacterRecordSize > data.Length) throw new InvalidDataException("A character record is truncated.");
    int weapon = at + 52, shield = at + 100;
    // Byte 3 packs reach in its low five bits and class in its top three; recovery is the low six
    // bits of byte 35.
    var record = new JsonObject
    {
      ["id"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at)), ["model"] = (int)data[at + 2], ["reach"] = data[at + 3] & 31,
      ["hp"] = (int)BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(at + 28)), ["mp"] = (int)BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(at + 30)),
      ["strength"] = (int)data[at + TriangleSize], ["intelligence"] = (int)data[at + 33], ["agility"] = (int)data[at + 34],
      ["moves"] = new JsonArray { new JsonArray { (int)data[at + 36], (int)data[at + 37] }, new JsonArray { (int)data[at + 38], (int)data[at + 39] } },
      ["ai"] = (long)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 44)), ["immunity"] = (long)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 40)),
      ["default_limb"] = (int)data[at + 50], ["slowing_limbs"] = new JsonArray { (int)data[at + 48], (int)data[at + 49] },
      ["recovery"] = data[at + 35] & 0x3f, ["class"] = data[at + 3] >> 5,
      ["name"] = DialogueConversion.Decode(data, at + 4).Item1,
      ["weapon"] = new JsonObject
      {
        ["id"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(weapon)), ["model"] = (int)data[weapon + 3], ["category"] = (int)data[weapon + 4],
        ["strength"] = (sbyte)data[weapon + 5] + (sbyte)data[shield + 5], ["agility"] = (sbyte)data[weapon + 7] + (sbyte)data[shield + 7], ["intelligence"] = (sbyte)data[weapon + 6] + (sbyte)data[shield + 6],
        ["material"] = (int)data[at + 52 + 240], ["range"] = new JsonArray { (int)data[weapon + 24], (int)data[weapon + 25], (int)data[weapon + 26], (int)data[weapon + 27] },
        ["damage_type"] = (int)data[weapon + 16], ["cost_kind"] = (int)data[weapon + 17], ["cost"] = (int)data[weapon + 18],
        ["dp"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(weapon + 8)), ["max_dp"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(weapon + 10)),
        ["pp"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(weapon + 12)), ["max_pp"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(weapon + 14)),
        ["types"] = Bytes(data, shield + 28, 4), ["classes"] = Bytes(data, weapon + TriangleSize, 8), ["affinities"] = Bytes(data, weapon + QuadSize, 8)
      },
      ["shield"] = Shield(data, at + 320), ["accessory"] = Equipment(data, at + 516), ["limbs"] = Limbs(data, at + 568),
      ["drops"] = Drops(data, at)
    };
    return record;
  }

  /// <summary>
  /// Builds the drop list from a character record. A piece appears only when its id is non-zero
  /// (for the weapon, when byte +52 is non-zero), and each piece carries a drop rate byte. The
  /// weapon's material, rate and name sit at 292, 293 and 296; the shield's material and rate at
  /// 512 and 513; the accessory's rate at 564; and each limb's material and rate at +80 and +81 of
  /// its 92-byte block.
  /// </summary>
  static JsonObject Drops(byte[] data, int at)
  {
    JsonObject Common(int p) => new()
    {
      ["id"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p)), ["model"] = (int)data[p + 3], ["category"] = (int)data[p + 4],
      ["strength"] = (int)(sbyte)data[p + 5], ["intelligence"] = (int)(sbyte)data[p + 6], ["agility"] = (int)(sbyte)data[p + 7],
      ["dp"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p + 8)), ["max_dp"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p + 10)),
      ["pp"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p + 12)), ["max_pp"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p + 14))
    };
    JsonObject Armour(int p, int material)
    {
      var item = Common(p);
      item["gem_slots"] = (int)data[p + 21]; item["types"] = Bytes(data, p + 28, 4);
      item["classes"] = Bytes(data, p + TriangleSize, 8); item["affinities"] = Bytes(data, p + QuadSize, 8);
      item["material"] = material;
      return item;
    }
    int weapon = at + 52, shield = at + 100;
    var item1 = Common(weapon);
    // Unlike CharacterRecord, this keeps only the low two bits of the damage type and the low
    // three bits of the last range byte.
    item1["damage_type"] = data[weapon + 16] & 3; item1["cost_kind"] = (int)data[weapon + 17]; item1["cost"] = (int)data[weapon + 18];
    item1["range"] = new JsonArray { (int)data[weapon + 24], (int)data[weapon + 25], (int)data[weapon + 26], data[weapon + 27] & 7 };
    item1["classes"] = Bytes(data, weapon + TriangleSize, 8); item1["affinities"] = Bytes(data, weapon + QuadSize, 8);
    item1["material"] = (int)data[at + 52 + 240];
    var item2 = new JsonObject
    {
      ["id"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(shield)), ["category"] = (int)data[shield + 4], ["gem_slots"] = (int)data[shield + 21],
      ["strength"] = (int)(sbyte)data[shield + 5], ["intelligence"] = (int)(sbyte)data[shield + 6], ["agility"] = (int)(sbyte)data[shield + 7],
      ["types"] = Bytes(data, shield + 28, 4)
    };
    var limbs = new JsonArray();
    for (int i = 0; i < 6; i++)
    {
      int limb = at + 568 + i * 92;
      if (BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(limb + TriangleSize)) != 0)
        limbs.Add(new JsonObject { ["rate"] = (int)data[limb + 81], ["record"] = Armour(limb + TriangleSize, data[limb + 80]) });
    }
    var result = new JsonObject { ["armour"] = limbs };
    if (data[weapon] != 0) result["weapon"] = new JsonObject { ["rate"] = (int)data[at + 52 + 241], ["blade"] = item1, ["grip"] = item2, ["name"] = DialogueConversion.Decode(data, at + 52 + 244).Item1 };
    if (BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 320)) != 0)
      result["shield"] = new JsonObject { ["rate"] = (int)data[at + 320 + 193], ["record"] = Armour(at + 320, data[at + 320 + 192]) };
    if (BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 516)) != 0)
      result["accessory"] = new JsonObject { ["rate"] = (int)data[at + 564], ["record"] = Armour(at + 516, 0) };
    return result;
  }

  /// <summary>
  /// Adds model, category and the material byte at +192 to the common equipment fields.
  /// </summary>
  static JsonObject Shield(byte[] data, int at)
  {
    var result = Equipment(data, at);
    result["model"] = (int)data[at + 3]; result["category"] = (int)data[at + 4]; result["material"] = (int)data[at + 192];
    return result;
  }

  /// <summary>
  /// Each byte is read as signed, so 0xff becomes -1.
  /// </summary>
  static JsonArray Bytes(byte[] data, int at, int count)
  {
    var result = new JsonArray();
    for (int i = 0; i < count; i++) result.Add((int)(sbyte)data[at + i]);
    return result;
  }

  /// <summary>
  /// Fields shared by equipment records: id, signed stat bonuses at 5–7, dp, max_dp, pp and max_pp
  /// at 8–15, and signed type, class and affinity bytes at 28, 32 and 40.
  /// </summary>
  static JsonObject Equipment(byte[] data, int at) => new()
  {
    ["id"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at)), ["strength"] = (int)(sbyte)data[at + 5],
    ["intelligence"] = (int)(sbyte)data[at + 6], ["agility"] = (int)(sbyte)data[at + 7],
    ["dp"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 8)), ["max_dp"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 10)),
    ["pp"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 12)), ["max_pp"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 14)),
    ["types"] = Bytes(data, at + 28, 4), ["classes"] = Bytes(data, at + TriangleSize, 8), ["affinities"] = Bytes(data, at + QuadSize, 8)
  };

  /// <summary>
  /// Six 92-byte limb blocks, each with hp, signed agility, chain evasion, type and affinity bytes,
  /// four action ids 4 bytes apart from 16, the limb's armour at 32 and six split bytes at 84.
  /// </summary>
  static JsonArray Limbs(byte[] data, int at)
  {
    var limbs = new JsonArray();
    for (int i = 0; i < 6; i++)
    {
      int p = at + i * 92;
      var actions = new JsonArray();
      for (int a = 0; a < 4; a++) actions.Add((int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p + 16 + a * 4)));
      limbs.Add(new JsonObject { ["hp"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p)), ["agility"] = (int)(sbyte)data[p + 2],
        ["chain_evasion"] = (int)data[p + 3], ["types"] = Bytes(data, p + 4, 4), ["affinities"] = Bytes(data, p + 8, 8),
        ["actions"] = actions, ["armour"] = Equipment(data, p + TriangleSize), ["split"] = Bytes(data, p + 84, 6) });
    }
    return limbs;
  }

  /// <summary>
  /// Reads the same 40-byte table as Crates, but keeps the records whose first byte is zero. Stats
  /// come from the zone's character table: the zone header words at 8 and 12 locate a count, that
  /// many 8-byte entries whose first word is exported as unit_sector, and then the 1124-byte
  /// character records. Template 127 marks a virtual actor with no stats; any other template
  /// outside the table throws.
  /// </summary>
  JsonArray RoomActors()
  {
    var result = new JsonArray();
    int actors = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map[TriangleSize..]);
    int actorLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(36));
    int zoneOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(_zone.AsSpan(8));
    int zoneChunkLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(_zone[12..]);
    if (actorLength < QuadSize || zoneChunkLength < 4 || actors + actorLength > _map.Length) return result;
    int records = (int)BinaryPrimitives.ReadUInt32LittleEndian(_zone.AsSpan(zoneOffset));
    int table = zoneOffset + 4 + records * 8;
    for (int at = actors; at + QuadSize <= actors + actorLength; at += QuadSize)
    {
      if (_map[at] != 0) continue;
      int template = _map[at + 4];
      int model = 0;
      JsonObject actor = [];
      if (template != 127)
      {
        if (template >= records || table + (template + 1) * CharacterRecordSize > _zone.Length) throw new InvalidDataException("A room actor names a missing character template.");
        // The word at 1120 of the character record indexes the 8-byte entries and must be below
        // the count.
        model = (int)BinaryPrimitives.ReadUInt32LittleEndian(_zone.AsSpan(table + template * CharacterRecordSize + 1120));
        if (model >= records) throw new InvalidDataException("A room actor's template names a missing unit file.");
        actor = CharacterRecord(_zone, table + template * CharacterRecordSize);
        uint placement = BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(at + 20));
        if ((placement & 1) != 0)
          actor["ai"] = (long)((uint)(long)actor["ai"] & 0x1fffff | (placement & 4094) << 20);
        actor["last_resorts"] = (placement >> 13 & 1) != 0;
        actor["patrol_turns"] = (int)placement >>> 14 & 1;
        actor["weighs_lightly"] = (placement >> 12 & 1) != 0;
        // Order word: group in bits 0–3, behaviour 4–8, leader 9–13, route 14–15, home radius
        // 16–21, home x 22–26 and home y 27–31.
        uint order = BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(at + 16));
        actor["behaviour"] = (int)order >>> 4 & 31;
        actor["group"] = (int)order & 15;
        actor["leader"] = (int)order >>> 9 & 31;
        actor["route"] = (int)order >>> 14 & 3;
        actor["home"] = new JsonArray { (int)order >>> 22 & 31, (int)order >>> 27 };
        actor["home_radius"] = (int)order >>> 16 & 63;
        actor["dormant"] = _map[at + 38] != 0;
      }
      // Facing is the byte times 1024, wrapped to 4096, so a byte of 5 gives 1024. The first two
      // items always have rate 256, with counts at 32 and 33; the third has count 1 and a rate
      // from byte 34.
      result.Add(new JsonObject
      {
        ["virtual"] = template == 127,
        ["unit_sector"] = template == 127 ? 0UL : BinaryPrimitives.ReadUInt32LittleEndian(_zone.AsSpan(zoneOffset + 4 + model * 8)),
        ["stats"] = actor,
        ["slot"] = (int)_map[at + 5],
        ["character"] = template == 127 ? 127 : _zone[table + template * CharacterRecordSize + 2],
        ["tile"] = new JsonArray { _map[at + 12], _map[at + 14] },
        ["level"] = _map[at + 13] & 1,
        ["facing"] = _map[at + 15] * 1024 % 4096,
        ["stance"] = (int)_map[at + 35],
        ["marked"] = _map[at + 36] != 0,
        ["items"] = new JsonArray
        {
          new JsonObject { ["id"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(at + 26)), ["count"] = (int)_map[at + TriangleSize], ["rate"] = 256 },
          new JsonObject { ["id"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(at + 28)), ["count"] = (int)_map[at + 33], ["rate"] = 256 },
          new JsonObject { ["id"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(at + 30)), ["count"] = 1, ["rate"] = (int)_map[at + 34] }
        },
        ["hidden"] = _map[at + 2] != 0,
        ["scene_test"] = (int)_map[at + 39], ["flag_test"] = (int)_map[at + 6], ["flag_value"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(at + 8)),
        ["stat_test"] = (int)_map[at + 7], ["stat_value"] = (int)BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(at + 10))
      });
    }
    return result;
  }

  /// <summary>
  /// Sub-section 23 sits after the other 23 sections, so its start is the sum of their lengths;
  /// when it holds at least 8 bytes, its four signed 16-bit values are the bounds. Otherwise the
  /// bounds span the whole floor in blocks of 4 cells. A floor of 64 columns and 48 rows gives 0,
  /// 0, 16, 12, and an empty floor gives zeros.
  /// </summary>
  JsonArray CameraBounds(int room, JsonObject floor)
  {
    int at = room + RoomHeaderSize;
    int overlay = (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(room + 92));
    for (int i = 0; i < 23; i++) at += (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(room + i * 4));
    if (overlay >= 8 && at + 8 <= _map.Length)
    {
      var bounds = new JsonArray();
      bounds.Add(BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(at)));
      bounds.Add(BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(at + 2)));
      bounds.Add(BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(at + 4)));
      bounds.Add(BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(at + 6)));
      return bounds;
    }
    int columns = floor.ContainsKey("columns") ? (int)floor["columns"] / 4 : 0;
    int rows = floor.ContainsKey("rows") ? (int)floor["rows"] / 4 : 0;
    return new JsonArray { 0, 0, columns, rows };
  }

  /// <summary>
  /// Reads one triangle or quad record and widens the current group's bounds. A level face also
  /// adds to the floor-light grid. The face's vertices, UVs and colours are appended to one surface
  /// per render pass, creating surfaces on first use. Vertex 0 is three signed 16-bit values; the
  /// others are signed byte deltas at 6, 9 and (for quads) 32, multiplied by the group scale.
  /// </summary>
  void ReadFace(int at, bool quad, int scale, (int x, int y, int z) origin, SortedDictionary<string, JsonObject> surfaces, SortedDictionary<string, (int, int, int)> textures, string suffix = "")
  {
    int count = quad ? 4 : 3;
    var vertices = new (int x, int y, int z)[count];
    vertices[0] = (BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(at)), BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(at + 2)), BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(at + 4)));
    int[] deltas = [6, 9, TriangleSize];
    for (int v = 1; v < count; v++)
    {
      int delta = at + deltas[v - 1];
      // Example: vertex 0 at (100, -50, 200), delta bytes (2, -1, 0) and scale 8 give (116, -58,
      // 200).
      vertices[v] = (vertices[0].x + (sbyte)_map[delta] * scale, vertices[0].y + (sbyte)_map[delta + 1] * scale, vertices[0].z + (sbyte)_map[delta + 2] * scale);
    }
    // Bounds are kept in group-local coordinates; the origin is not added.
    var bounds = _groupBounds[_boundsGroup];
    foreach (var (x, y, z) in vertices)
      bounds = (Math.Min(bounds.left, x), Math.Max(bounds.right, x), Math.Min(bounds.near, y), Math.Max(bounds.far, y), Math.Min(bounds.low, z), Math.Max(bounds.high, z));
    _groupBounds[_boundsGroup] = bounds;
    // An opaque face that repeats an earlier one is pushed half a unit along its normal.
    var eject = Vector3.Zero;
    var (corner_x, corner_y, corner_z) = vertices[0];
    var side_a = new Vector3(vertices[1].x - corner_x, vertices[1].y - corner_y, vertices[1].z - corner_z);
    var side_b = new Vector3(vertices[2].x - corner_x, vertices[2].y - corner_y, vertices[2].z - corner_z);
    var normal = side_a.Cross(side_b);
    var world = new (int x, int y, int z)[count];
    for (int vertex = 0; vertex < count; vertex++) world[vertex] = (origin.x + vertices[vertex].x, origin.y + vertices[vertex].y, origin.z + vertices[vertex].z);
    // Sorting the world-space corners makes the key independent of vertex order, and the normal
    // signs keep the two sides of a face apart.
    Array.Sort(world);
    string face_key = $"{string.Join(';', world)}/{Math.Sign(normal.X)}{Math.Sign(normal.Y)}{Math.Sign(normal.Z)}";
    // Short-circuiting means only opaque faces are recorded. The first copy stays in place and
    // each later copy is pushed, but a degenerate face with a zero normal is never moved.
    if ((_map[at + 15] & 2) == 0 && !_opaqueFaces.Add(face_key) && normal != Vector3.Zero)
      eject = normal.Normalized() * 0.5f;

    // Per-corner RGB starts at 12, 16, 20 and, for quads, 36.
    int[] colours = [12, 16, 20, 36];
    var corners = new (int x, int y)[] { (_map[at + 19], _map[at + 23]), (_map[at + 24], _map[at + 25]), (_map[at + 28], _map[at + 29]), quad ? (_map[at + 35], _map[at + 39]) : (0, 0) };
    // Vertex 0 takes the second UV pair, vertex 1 the third, vertex 2 the first and vertex 3 the
    // fourth.
    var uvs = quad ? new (int x, int y)[] { corners[1], corners[2], corners[0], corners[3] } : new (int x, int y)[] { corners[1], corners[2], corners[0] };
    // Flag bit 0 marks double-sided faces and bit 1 semi-transparent ones. The word at 26 is the
    // palette and the word at 30 the texture page, whose bits 5–6 pick the blend mode.
    int flags = _map[at + 15];
    int texture = BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(at + 26));
    int tpage = BinaryPrimitives.ReadUInt16LittleEndian(_map.AsSpan(at + 30));
    bool semi = (flags & 2) != 0;
    bool double_sided = (flags & 1) != 0;
    int blend = tpage >> 5 & 3;
    // Mode 0 mixes, mode 2 subtracts, and modes 1 and 3 add; faces without flag bit 1 are opaque
    // whatever the mode.
    string blend_state = semi ? blend == 0 ? "mix" : blend == 2 ? "subtract" : "add" : "opaque";
    const float UnitsPerTexel = 1 / 256f;
    // PlayStation semi-transparency 3: add a quarter of the source colour.
    float colourScale = semi && blend == 3 ? .25f : 1;

    var parts = new List<(string blend, int mask, float scale)>();
    // Additive and subtractive faces are split into two passes with different texture masks, and
    // each pass lands in its own surface.
    if (blend_state == "add" || blend_state == "subtract")
    {
      // Rasterize on top of an opaque pass using the transparent pixels' mask.
      parts.Add(("opaque", 2, 1));
      parts.Add((blend_state, 3, colourScale));
    }
    else parts.Add((blend_state, blend_state == "mix" ? 1 : 0, colourScale));

    var faces = new List<(JsonObject output, float shade)>();
    foreach (var (blend_name, mask, shade) in parts)
    {
      // Texture key: the page in three hex digits and the palette in four, then a mask suffix (_s
      // mix, _o opaque pass, _m blended pass, none for plain opaque). The surface key adds the
      // blend, _both for double-sided faces and the scroll suffix, so faces that differ in any of
      // these never share a surface.
      string surface = $"p{tpage & 511:x3}_c{texture:x4}";
      string mask_name = mask switch { 1 => "_s", 2 => "_o", 3 => "_m", _ => "" };
      string generated = surface + mask_name;
      textures[generated] = (tpage & 511, texture, mask);
      string key = generated + "_" + blend_name + (double_sided ? "_both" : "") + suffix;
      if (!surfaces.TryGetValue(key, out var output))
        surfaces[key] = output = new()
        {
          ["texture"] = generated,
          ["blend"] = blend_name,
          ["cull"] = double_sided ? "disabled" : "back",
          ["unshaded"] = true,
          ["vertex_color_srgb"] = true,
          ["colour_gain"] = 2,
          ["vertices"] = new JsonArray(),
          ["uv"] = new JsonArray(),
          ["colors"] = new JsonArray(),
          ["faces"] = new JsonArray(),
          ["order_corners"] = new JsonArray()
        };
      faces.Add((output, shade));
    }

    bool flat = true;
    // A face is level when all its corners share one y; only level faces light the floor.
    for (int i = 1; i < count; i++) flat &= vertices[i].y == vertices[0].y;
    if (flat)
    {
      int left = int.MaxValue, right = int.MinValue, near = int.MaxValue, far = int.MinValue;
      float red = 0, green = 0, blue = 0;
      for (int corner = 0; corner < count; corner++)
      {
        left = Math.Min(left, origin.x + vertices[corner].x);
        right = Math.Max(right, origin.x + vertices[corner].x);
        near = Math.Min(near, origin.z + vertices[corner].z);
        far = Math.Max(far, origin.z + vertices[corner].z);
        int colour_at = at + colours[corner];
        red += _map[colour_at];
        green += _map[colour_at + 1];
        blue += _map[colour_at + 2];
      }
      // Covers every 128-unit cell that the x/z bounding box touches. Subtracting 1 from the far
      // edge keeps an edge lying on a cell boundary out of the next cell, so x from 0 to 256 gives
      // cells 0 and 1.
      for (int x = left >> 7; x <= right - 1 >> 7; x++)
        for (int z = near >> 7; z <= far - 1 >> 7; z++)
        {
          // The key also carries the face height, so floors at different heights over one cell
          // stay separate.
          var cell = (x, z, origin.y + vertices[0].y);
          var accumulator = _floorLight.GetValueOrDefault(cell);
          _floorLight[cell] = (accumulator.red + red / count, accumulator.green + green / count, accumulator.blue + blue / count, accumulator.samples + 1);
        }
    }

    int[] triangle = [0, 1, 2], quad_indices = [0, 1, 2, 1, 3, 2];
    var order = quad ? quad_indices : triangle;
    // The same half-texel nudge as for crates, applied when every corner uses one texel.
    bool regular_edges = true;
    for (int corner = 1; corner < uvs.Length; corner++) regular_edges &= uvs[corner] == uvs[0];
    var seam_half_texel = regular_edges ? 0.5f : 0;
    // Each surface's faces list gets 1 per triangle and 2 per quad, matching the triangles emitted
    // below.
    foreach (var (output, _) in faces) output["faces"].AsArray().Add(quad ? 2 : 1);

    // Emits one corner: first its position with the duplicate push applied, y and z negated and
    // divided by 128. Then it writes all corners of the face (a triangle repeats its last) as
    // order_corners, the UV divided by 256, and the colour scaled by shade over 256 with alpha 1.
    void Add(JsonObject output, int corner, float shade)
    {
      float x = vertices[corner].x + eject.X, y = vertices[corner].y + eject.Y, z = vertices[corner].z + eject.Z;
      foreach (float value in new[] { Round(x / UnitsPerMetre), Round(-y / UnitsPerMetre), Round(-z / UnitsPerMetre) })
        output["vertices"].AsArray().Add(value);
      for (int surface = 0; surface < 4; surface++)
      {
        var (coord_x, coord_y, coord_z) = vertices[Math.Min(surface, count - 1)];
        foreach (float value in new[] { Round((coord_x + eject.X) / UnitsPerMetre), Round(-(coord_y + eject.Y) / UnitsPerMetre), Round(-(coord_z + eject.Z) / UnitsPerMetre) })
          output["order_corners"].AsArray().Add(value);
      }
      foreach (float value in new[] { Round((uvs[corner].Item1 + seam_half_texel) * UnitsPerTexel), Round((uvs[corner].Item2 + seam_half_texel) * UnitsPerTexel) })
        output["uv"].AsArray().Add(value);
      int color_at = at + colours[corner];
      int red_vertex = _map[color_at], green_vertex = _map[color_at + 1], blue_vertex = _map[color_at + 2];
      foreach (float value in new[] { Round(red_vertex * shade / 256f), Round(green_vertex * shade / 256f), Round(blue_vertex * shade / 256f), 1f })
        output["colors"].AsArray().Add(value);
    }

    // Every pass surface gets the full triangle list: three corners per triangle, six per quad.
    foreach (var (output, shade) in faces)
      foreach (int index in order) Add(output, index, shade);
  }

  /// <summary>
  /// Five decimal places bound the float noise in the JSON output.
  /// </summary>
  static float Round(float value) => MathF.Round(value, 5);

  (JsonArray walkmeshes, JsonObject floor) Collision(int room)
  {
    // Sub-section 1 follows sub-section 0, so its start is the end of the room header plus the
    // first length word. It holds width and height in blocks, a base height, two layers of width ×
    // height 16-bit block references (floor, then ceiling) and 16-byte blocks of 4×4 height bytes;
    // each block covers 4×4 cells of 32 units.
    int mask = room + RoomHeaderSize + (int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(room));
    // Under 8 bytes there is no header, so both results are empty.
    if ((int)BinaryPrimitives.ReadUInt32LittleEndian(_map.AsSpan(room + 4)) < 8) return ([], []);
    int width = BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(mask)), height = BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(mask + 2));
    int baseHeight = BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(mask + 4));
    int cells = width * height, grid = mask + 8, blocks = grid + cells * 4;
    var vertices = new JsonArray();
    var triangles = new JsonArray();
    var heights = new JsonArray();
    var marks = new JsonArray();
    var ceilings = new JsonArray();
    for (int z = 0; z < height * 4; z++)
    {
      for (int x = 0; x < width * 4; x++)
      {
        int height1 = floorHeight(0, x, z, out bool mark1);
        int height2 = floorHeight(1, x, z, out _);
        heights.Add(height1);
        marks.Add(mark1 ? 1 : 0);
        ceilings.Add(height2);
        // A walk quad is emitted only where the floor value exceeds the ceiling value; its two
        // triangles share the diagonal from corner 0 to corner 2.
        if (height1 > height2)
        {
          int start = vertices.Count;
          foreach (var (corner_x, corner_z) in new[] { (x, z), (x + 1, z), (x + 1, z + 1), (x, z + 1) })
            vertices.Add(new JsonArray { Round(corner_x * TriangleSize / UnitsPerMetre), Round(-height1 / UnitsPerMetre), Round(-corner_z * TriangleSize / UnitsPerMetre) });
          triangles.Add(new JsonObject { ["vertices"] = new JsonArray { start, start + 2, start + 1 } });
          triangles.Add(new JsonObject { ["vertices"] = new JsonArray { start, start + 3, start + 2 } });
        }
      }
    }
    int floorHeight(int layer, int x, int z, out bool flag)
    {
      // The low 11 bits of the reference pick the block; the top 5 bits, times 4, are added to the
      // height byte.
      int block = BinaryPrimitives.ReadInt16LittleEndian(_map.AsSpan(grid + (layer * cells + (z >> 2) * width + (x >> 2)) * 2));
      int at = blocks + (block & 2047) * 16;
      int raw = (sbyte)_map[at + (x & 3) + (z & 3) * 4];
      flag = (raw & 0x80) != 0;
      // Example: base 0, top bits 1 (adding 4) and a byte of 3 give (4 + 3) & 127 = 7, then (0 −
      // 14) × 8 = −112. Bit 7 of the byte is returned as the mark.
      return (baseHeight - (((block & 0xf800) >> 9) + raw & 0x7f) * 2) * 8;
    }
    var walkmeshes = new JsonArray { new JsonObject { ["vertices"] = vertices, ["triangles"] = triangles } };
    // Heights, marks and ceilings are row-major with x varying fastest, width × 4 entries per row.
    return (walkmeshes, new JsonObject { ["columns"] = width * 4, ["rows"] = height * 4, ["cell"] = TriangleSize, ["heights"] = heights, ["marks"] = marks, ["ceilings"] = ceilings });
  }

  /// <summary>
  /// Uses the constructor's VRAM; the static overload lets TextureFrames render a modified copy.
  /// </summary>
  Image Page(int page, int clut, int mask) => Page(_vram, page, clut, mask);
  /// <summary>
  /// Decodes a 256×256 texture page through its palette. Page bits 0–3 give x in 64-word steps, bit
  /// 4 a 256-row band, and bits 7–8 the depth (0 for 4-bit, 1 for 8-bit; other values throw). The
  /// palette packs x in 16-entry units in bits 0–5 and y in bits 6–14.
  /// </summary>
  static Image Page(ushort[] vram, int page, int clut, int mask)
  {
    int tx = (page & 15) * TriangleSize * 2, ty = (page >> 4 & 1) * 256, depth = page >> 7 & 3;
    int vx = (clut & 63) * 16, vy = clut >> 6 & 511;
    if (depth > 1) throw new InvalidDataException("A room polygon uses a direct-colour texture page.");
    var raw = new byte[256 * 256 * 4];
    for (int row = 0; row < 256; row++)
    {
      for (int column = 0; column < 256; column++)
      {
        // 4-bit texels are nibbles, four per word with the lowest first; 8-bit texels are bytes,
        // two per word. For page 6 at 4-bit, column 10 reads word 386, bits 8–11. Reads past
        // column 1023 are clamped.
        int index = depth == 0 ? vram[(ty + row) * 1024 + Math.Min(1023, tx + column / 4)] >> (column & 3) * 4 & 15 : vram[(ty + row) * 1024 + Math.Min(1023, tx + (column / 2))] >> (column & 1) * 8 & 255;
        ushort pixel = vram[vy * 1024 + Math.Min(1023, vx + index)];
        // TitleConversion.WriteTexel converts each palette colour with the mask and writes the
        // RGBA result.
        TitleConversion.WriteTexel(raw, (row * 256 + column) * 4, pixel, mask, 1);
      }
    }
    return Image.CreateFromData(256, 256, false, Image.Format.Rgba8, raw);
  }
}
