/*
 * Opens an installed disc, checks each file it reads against catalog digests, and turns disc files
 * into JSON documents, images, compiled models and sound banks on demand. The constructor loads
 * the path-to-sector record, picks a disk cache folder and reads the battle program and executable
 * that the rule tables and converters read from. Data and Image are the main entry points: Image
 * usually calls the Data document whose conversion fills _images as a side effect. Converting a
 * room records its actors' unit files, battle sets and sound bank, which Character, AnimationSet
 * and Sound later rely on. Event documents seed sound banks for the events and rooms they lead to,
 * so the order in which events are converted affects their banks.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using CalnoDex.Imaging;
using CalnoDex.Install;
using CalnoDex.Models;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Installation;
namespace Solderen.Games.Vagrant.Runtime;

/// <summary>
/// Serves both battle rule interfaces from the same two byte arrays; rule lookups are plain reads
/// at fixed offsets and do not convert anything.
/// </summary>
public sealed class FieldContent : IBattlePlannerRules, IBattleRules {
  /// <summary>
  /// Values in the 0x80000000 range are memory addresses that Word and Byte map into the executable
  /// file.
  /// </summary>
  private const long ModelAliases = 0x800E8960L, MaterialPalettes = 0x800E8FC8;
  /// <summary>
  /// Music and sound tables in the executable's address space, read through Word and Byte.
  /// </summary>
  private const long MusicSectors = 0x8004A6C0L, SoundFileMap = 0x8004B1B0, SoundSectors = 0x8004A530, EffectSectors = 0x8004A9E0;
  /// <summary>
  /// Offsets into _battle, the battle program file, not memory addresses.
  /// </summary>
  private const int ScriptLengthsAt = 0x80A98, SwingSounds = 0x80ADC, TrailColours = 0x83AE8, CrateCollapse = 0x80A38, CrateRepulsion = 0x809AC;
  /// <summary>
  /// StatusWeights indexes _battle, while StatusRules is a file offset into _executable.
  /// </summary>
  private const int StatusWeights = 0x13D0, StatusRules = 0x3F6CC;
  /// <summary>
  /// File offsets into _executable for the integer trigonometry and square root tables.
  /// </summary>
  private const int SineTable = 0x30A10, ArctangentTable = 0x31214, RootTable = 0x31418, InverseRootTable = 0x31598;
  /// <summary>
  /// AI tables: ViewCones and TurnRates lie far from the rest, but all six index _battle.
  /// </summary>
  private const int Relations = 0x140C, SightRanges = 0x141C, ViewCones = 0x88FB8, TurnRates = 0x88FD8, WanderTimes = 0x143C, PatrolOdds = 0x1408;
  private const int PlanHorizons = 0x13F0, SwoopSteps = 0x88FDC, StatusGroups = 0x13BC, PhantomShares = 0x7FAF4, CrippledBits = 0x7FA00, TargetKinds = 0x7F994;
  /// <summary>
  /// Heads of the notice sprite and colour records in _battle.
  /// </summary>
  private const int NoticePieces = 0x944, NoticeValues = 0x97C, NoticeColours = 0xB94;
  /// <summary>
  /// Shared by every instance and keyed by full file path; holds the length and write time a file
  /// had when its digest last matched, so DiscFile hashes a file again only after it changes.
  /// </summary>
  private static readonly ConcurrentDictionary<string, (long Length, DateTime Modified)> Checked = new(StringComparer.Ordinal);

  readonly IAssetBackend _backend;
  readonly string _disc;
  readonly byte[] _battle;
  readonly byte[] _executable;
  readonly string _cache;
  readonly ContentPackSet _packs;
  /// <summary>
  /// _sectors maps disc paths to start sectors and _paths maps back; if two paths shared a sector,
  /// the later record would win in _paths.
  /// </summary>
  readonly Dictionary<string, long> _sectors = new(StringComparer.Ordinal);
  readonly Dictionary<long, string> _paths = [];
  /// <summary>
  /// Memoises null as well, so an unknown or missing document is not looked up again.
  /// </summary>
  readonly Dictionary<string, JsonObject> _data = new(StringComparer.Ordinal);
  readonly Dictionary<string, RasterImage> _images = new(StringComparer.Ordinal);
  /// <summary>
  /// A null value records that a character has no shape data, so Build is not tried again.
  /// </summary>
  readonly Dictionary<string, (JsonObject Definition, byte[] Model)?> _characters = new(StringComparer.Ordinal);
  readonly Dictionary<string, byte[]> _weapons = new(StringComparer.Ordinal);
  /// <summary>
  /// Built lazily by Unit the first time a character has no known unit file.
  /// </summary>
  Dictionary<int, string> _unitIndex;
  /// <summary>
  /// _units maps a character to its unit file; _battleSets maps it to its battle sequence path.
  /// Character 0 is seeded in the constructor, the rest by Room.
  /// </summary>
  readonly Dictionary<int, string> _units = [], _battleSets = [];
  /// <summary>
  /// Keyed by three-digit zone plus two-digit map, for example "01203".
  /// </summary>
  readonly Dictionary<string, byte[]> _roomBanks = new(StringComparer.Ordinal);
  /// <summary>
  /// Sound banks an event inherits from the event or room that leads to it, keyed by event document
  /// name without the "event_" prefix.
  /// </summary>
  readonly Dictionary<string, (int[] Called, int Count, int[] Spawns, int Buffers)> _parentBanks = new(StringComparer.Ordinal);
  readonly Dictionary<string, MapConversion> _rooms = new(StringComparer.Ordinal);
  /// <summary>
  /// Filled by Build; AnimationSet reads it, so a character must be built before its clips are
  /// requested.
  /// </summary>
  readonly Dictionary<int, (CharacterConversion Conversion, JsonObject Definition)> _conversions = [];
  readonly Dictionary<(int, string), List<(string Animation, RigClip Clip)>> _setClips = [];

  /// <summary>
  /// Throws if the install record is missing, names another volume or has no sectors object; every
  /// file read afterwards goes through DiscFile.
  /// </summary>
  public FieldContent(string root, IAssetBackend backend, ContentPackSet packs = null) {
    _backend = backend ?? throw new ArgumentNullException(nameof(backend));
    _packs = packs;
    var install = new RetailInstallation(root);
    if (!File.Exists(install.RecordPath)) throw new FileNotFoundException("Vagrant Story has not been installed from your disc yet.");
    if (JsonNode.Parse(File.ReadAllText(install.RecordPath)) is not JsonObject record || (string)record["volume"] != "SLUS-01040"
      || record["sectors"] is not JsonObject sectors) throw new InvalidDataException("The installation is incomplete. Install from your disc again.");
    foreach (var (path, sector) in sectors) { _sectors[path] = (long)sector; _paths[(long)sector] = path; }
    _disc = install.DiscPath;
    // The fingerprint separates caches made with different content packs; an empty one selects the
    // plain disc folder.
    _cache = Cache(install.CachePath, packs?.Fingerprint ?? "");
    // _battle must be loaded before Data("player"), because WeaponAsset reads its palette table.
    _battle = Read("BATTLE/BATTLE.PRG");
    _executable = Read("SLUS_010.40");
    // Building the player document already converts the inventory and the initial battle program
    // during construction.
    _battleSets[0] = BattleSet(0, Data("player")["weapon"]);
  }

  /// <summary>
  /// Returns a folder named version/backend-hash/source, or null if any I/O or permission error
  /// occurs; a null cache turns off all disk caching in Room, Build and Image. The version is the
  /// two assemblies' module ids joined, 64 hex digits, so any rebuild selects a new folder.
  /// </summary>
  private string Cache(string root, string packs) {
    // Room meshes and enemy skins are expensive to decode. Any source change
    // opens a new cache instead of trusting old geometry.
    try {
      var version = typeof(FieldContent).Assembly.ManifestModule.ModuleVersionId.ToString("N") +
        typeof(RasterImage).Assembly.ManifestModule.ModuleVersionId.ToString("N");
      Directory.CreateDirectory(Path.Combine(root, version));
      // Deletes every sibling folder whose name is all hex digits and is not the current version,
      // which drops caches from older builds.
      foreach (var directory in Directory.GetDirectories(root)) {
        var name = Path.GetFileName(directory);
        if (name != version && name.All(Uri.IsHexDigit)) Directory.Delete(directory, true);
      }
      // Hashing the backend identity gives a fixed-length, path-safe folder name for each backend.
      var pathHash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(_backend.CacheIdentity)));
      var folder = Path.Combine(root, version, pathHash, string.IsNullOrEmpty(packs) ? "disc" : "packs-" + packs);
      Directory.CreateDirectory(folder);
      return folder;
    } catch (Exception problem) when (problem is IOException or UnauthorizedAccessException) { return null; }
  }

  /// <summary>
  /// Returns the path to read for a disc file. A pack replacement is returned without a digest
  /// check, but the path must still exist in the install record.
  /// </summary>
  public string DiscFile(string path) {
    var replacement = _packs?.Replacement("disc/" + path);
    if (replacement != null) {
      if (!_sectors.ContainsKey(path)) throw new InvalidDataException($"The installation is missing {path}. Install from your disc again.");
      return replacement.Path;
    }
    var @file = Path.Combine(_disc, path);
    var info = new FileInfo(@file);
    if (!_sectors.ContainsKey(path) || !info.Exists) throw new InvalidDataException($"The installation is missing {path}. Install from your disc again.");
    // Files already verified with the same length and write time are returned without hashing
    // again.
    if (Checked.TryGetValue(@file, out var previous) && previous.Length == info.Length && previous.Modified == info.LastWriteTimeUtc) return @file;
    string actual;
    // Stream files are stored as raw 2352-byte sectors. Only bytes 16 to 2351 of each sector are
    // hashed, and a length that is not a whole number of sectors fails. For example, a 4704-byte
    // file hashes two 2336-byte runs.
    if (RetailDisc.Catalog.StreamDigests.TryGetValue(path, out var expected)) {
      using var digest = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
      var data = File.ReadAllBytes(@file);
      const int kSector = 2352;
      for (var offset = 0; offset + kSector <= data.Length; offset += kSector) digest.AppendData(data, offset + 16, kSector - 16);
      actual = data.Length % kSector == 0 && Convert.ToHexStringLower(digest.GetHashAndReset()) == expected ? expected : "";
    } else {
      // A path missing from the catalog gets "-", which no hex digest equals, so the file is
      // reported as damaged.
      var expectedFile = RetailDisc.Catalog.FileDigests.GetValueOrDefault(path, "-");
      actual = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(@file))) == expectedFile ? expectedFile : "";
    }
    if (actual.Length == 0) throw new InvalidDataException($"The installed {path} is damaged. Install from your disc again.");
    // Only successful checks are remembered; a damaged file throws on every call.
    Checked[@file] = (info.Length, info.LastWriteTimeUtc);
    return @file;
  }

  public byte[] Read(string path)
    => File.ReadAllBytes(DiscFile(path));

  private bool Exists(string path)
    => _sectors.ContainsKey(path);

  private string PathAt(long sector) {
    if (!_paths.TryGetValue(sector, out var path)) throw new InvalidDataException($"No file on the disc starts at sector {sector}.");
    return path;
  }

  /// <summary>
  /// Converts a memory address to a file offset: the executable is mapped from 0x80010000 after a
  /// 0x800-byte header. For example, 0x8004A6C0 - 0x80010000 = 0x3A6C0, plus 0x800 gives file
  /// offset 0x3AEC0.
  /// </summary>
  private long Word(long address)
    => BitConverter.ToUInt32(_executable, (int)(0x800 + address - 0x80010000L));

  private int Byte(long address)
    => _executable[(int)(0x800 + address - 0x80010000L)];

  /// <summary>
  /// Builds the battle sequence path from a character number and the weapon's category, using
  /// category 0x0a when the weapon model is 0. For character 0 with weapon model 0 this gives
  /// "OBJ/00_BTA.SEQ".
  /// </summary>
  private static string BattleSet(int model, JsonNode weapon) {
    var category = (int)weapon["model"] == 0 ? 0x0a : (int)weapon["category"];
    return $"OBJ/{model:X2}_BT{category:X}.SEQ";
  }

  /// <summary>
  /// Builds "weapon_MM_P", where MM is the two-hex-digit model and P is the palette byte the
  /// material selects from _battle. Weapon and HasModel parse this form back. Returns "" when the
  /// model is not positive or its WEP file is absent.
  /// </summary>
  private string WeaponAsset(JsonNode weapon) {
    var model = (int)weapon["model"];
    var category = _battle[0x807C8 + (int)weapon["material"]];
    return model <= 0 || !Exists($"OBJ/{model:X2}.WEP") ? "" : $"weapon_{model:X2}_{category}";
  }

  /// <summary>
  /// Looks up a cached document first, otherwise dispatches on the name to a converter. Several
  /// converters also store images in _images, which Image relies on. Prefixed names carry their key
  /// after the prefix, for example "field_z012_m03" or "effect_005".
  /// </summary>
  public JsonObject Data(string name) {
    if (_data.TryGetValue(name, out var cached)) return cached;
    JsonObject document = name switch {
      "area_names" => new JsonObject { ["list"] = AreaMapConversion.Names(Read("MENU/MENU5.PRG")) },
      "title_layout" => new TitleConversion(Read("TITLE/TITLE.PRG")).Export(_images),
      "dialogue_font" => new DialogueConversion(Read("BATTLE/SYSTEM.DAT"), _battle).Export(_images),
      "system_font" => new DialogueConversion(Read("BATTLE/SYSTEM.DAT"), _battle).ExportPlain(_images),
      "dialogue_balloons" => new DialogueConversion(Read("BATTLE/SYSTEM.DAT"), _battle).Balloons(_images),
      "battle_text" => new DialogueConversion(Read("BATTLE/SYSTEM.DAT"), _battle).ExportBattleText(_executable),
      "hud" => new HudConversion(Read("BATTLE/SYSTEM.DAT"), _battle).Export(_images),
      "map_menu" => MapMenu(),
      "inventory" => Inventory(),
      "player" => Player(),
      "item_names" => new JsonObject { ["list"] = InventoryConversion.Names(Read("MENU/ITEMNAME.BIN")) },
      "item_help" => new JsonObject { ["list"] = InventoryConversion.Help(Read("MENU/ITEMHELP.BIN")) },
      "setup_menu" => new JsonObject { ["list"] = InventoryConversion.Help(Read("MENU/MENU12.BIN")) },
      "name_menu" => new JsonObject { ["strings"] = InventoryConversion.MenuStrings(Read("MENU/MENU8.PRG"), 0x35B4) },
      "gadget_bag" => InventoryConversion.GadgetBag(Read("MENU/MENUB.PRG")),
      "options_menu" => new JsonObject { ["strings"] = InventoryConversion.MenuStrings(Read("MENU/MENU8.PRG"), 0x2d58) },
      "item_menu" => ItemMenu(),
      "equip_labels" => InventoryConversion.EquipLabels(Read("MENU/MAINMENU.PRG")),
      "container_menu" => InventoryConversion.ContainerMenu(Read("MENU/MENUD.PRG")),
      "memory_card" => MemoryCard(),
      "results" => Results(),
      "consumables" => InventoryConversion.Consumables(Read("MENU/MAINMENU.PRG"), _executable),
      "abilities" => InventoryConversion.Abilities(_executable),
      "spells" => InventoryConversion.Spells(_executable),
      "trap_actions" => InventoryConversion.TrapActions(_executable),
      "battle_abilities" => InventoryConversion.BattleAbilitiesMenu(Read("MENU/MENU2.PRG"), _executable),
      "break_arts" => InventoryConversion.BreakArtsMenu(Read("MENU/MENU1.PRG")),
      "status_menu" => InventoryConversion.StatusMenu(Read("MENU/MENU4.PRG"), _battle),
      "magic_menu" => InventoryConversion.MagicMenu(Read("MENU/MENU0.PRG"), _battle),
      "combining" => Combining(),
      "manual" => Manual(),
      "ending" => Ending(),
      _ when name.StartsWith("field_", StringComparison.Ordinal) => Room(name["field_".Length..]),
      _ when name.StartsWith("event_", StringComparison.Ordinal) => Event(name["event_".Length..]),
      _ when name.StartsWith("effect_", StringComparison.Ordinal) && int.TryParse(name["effect_".Length..], out var effectId) => Effect(effectId),
      _ when name.StartsWith("area_", StringComparison.Ordinal) && name != "area_names" && int.TryParse(name["area_".Length..], out var area) && Exists($"SMALL/SCEN{area:d3}.ARM")
        => AreaMapConversion.Export(Read($"SMALL/SCEN{area:d3}.ARM")),
      _ => null };
    // Serialising and parsing again gives a tree that shares no nodes with the converter's output;
    // Data's callers then edit this copy.
    if (document != null) document = (JsonObject)JsonNode.Parse(document.ToJsonString());
    _data[name] = document;
    return document;
  }

  /// <summary>
  /// Tries memory, then the disk cache for room images, then converts whichever document produces
  /// the image and looks it up again. Returns null if nothing produced that name.
  /// </summary>
  public RasterImage Image(string name) {
    if (_images.TryGetValue(name, out var value)) return value;
    if (name.StartsWith("field_", StringComparison.Ordinal) && Cached(name + ".image") is { } cachedImage && File.Exists(cachedImage))
      return _images[name] = _backend.DecodeImage(File.ReadAllBytes(cachedImage));
    // The first 14 characters of a room image name are the document key, as in "field_z012_m03";
    // for effects the first 10, as in "effect_005".
    if (name.StartsWith("field_", StringComparison.Ordinal) && name.Length >= 14) Data(name[..14]);
    else if (name.StartsWith("effect_", StringComparison.Ordinal)) Data(name[..10]);
    else if (name.StartsWith("manual_", StringComparison.Ordinal)) Data("manual");
    else if (name.StartsWith("hud_page_", StringComparison.Ordinal) && int.TryParse(name["hud_page_".Length..], out var page))
      _images[name] = new HudConversion(Read("BATTLE/SYSTEM.DAT"), _battle).Page(page);
    else if (name.StartsWith("hud_second_", StringComparison.Ordinal) && name["hud_second_".Length..].Split('_') is [var group, var entry]
        && int.TryParse(group, out var groupId) && int.TryParse(entry, out var entryId))
      _images[name] = new HudConversion(Read("BATTLE/SYSTEM.DAT"), _battle).SecondPage(
        groupId, entryId);
    else if (name.StartsWith("hud_", StringComparison.Ordinal)) Data("hud");
    else if (name is "publisher" or "developer" || name.StartsWith("title_", StringComparison.Ordinal)) Data("title_layout");
    else if (name == "loading") _images[name] = TitleConversion.Loading(_executable);
    else if (name == "dialogue_font_image") Data("dialogue_font");
    else if (name == "system_font_image") Data("system_font");
    else if (name == "dialogue_paper") Data("dialogue_balloons");
    else if (name == "item_menu_backdrop") Data("item_menu");
    else if (name == "map_backdrop") Data("map_menu");
    else if (name == "memory_card_pictures") Data("memory_card");
    else if (name.StartsWith("overlay_", StringComparison.Ordinal) && int.TryParse(name.AsSpan(8, 3), out var overlay)) Overlay(overlay);
    // Any image the branches above should have produced is read here; unknown names give null.
    return _images.GetValueOrDefault(name);
  }
  /// <summary>
  /// The backdrop image is stored as a side effect, which is how Image("map_backdrop") is served.
  /// </summary>
  private JsonObject MapMenu() {
    _images["map_backdrop"] = AreaMapConversion.Backdrop(Read("MENU/MAPBG.BIN")).ToRaster();
    return AreaMapConversion.Menu(Read("MENU/MENU5.PRG"));
  }

  private JsonObject ItemMenu() {
    _images["item_menu_backdrop"] = InventoryConversion.Backdrop(Read("MENU/MENUBG.BIN")).ToRaster();
    return new JsonObject { ["strings"] = InventoryConversion.MenuStrings(Read("MENU/MENU3.PRG"), 0x6BB8),
      ["backdrop"] = "item_menu_backdrop" };
  }

  private JsonObject MemoryCard() {
    _images["memory_card_pictures"] = MemoryCardConversion.Pictures(Read("MENU/SPMCIMG.BIN"), Read("MENU/MCDATA.BIN"));
    return MemoryCardConversion.Export(Read("MENU/MCMAN.BIN"), _executable, _battle, Read("MENU/MENU7.PRG"));
  }

  private JsonObject Results()
    => ResultsConversion.Export(Read("MENU/MENUF.PRG"), false);

  /// <summary>
  /// Adds weapon asset names to blades and to shields; other armour keeps no asset.
  /// </summary>
  private JsonObject Inventory() {
    var inventory = new InventoryConversion(Read("TITLE/TITLE.PRG")).Export();
    // Blades use their own one-based weapon models; shields load as models
    // 0x7f..0x8e.
    foreach (JsonNode blade in inventory["blades"].AsArray())
      blade["asset"] = WeaponAsset(blade);
    // Armour ids in 0x7f..0x8e are the only ones given a model.
    foreach (JsonNode armour in inventory["armour"].AsArray()) {
      var model = (int)armour["id"];
      if (model >= 0x7f && model <= 0x8e) armour["asset"] = WeaponAsset(armour);
    }
    return inventory;
  }

  private JsonObject Player() {
    var record = MapConversion.CharacterRecord(Read("BATTLE/INITBTL.PRG"), 0x1318);
    // The record stores only weapon kind. Preserve the starting blade's
    // material so the hero's model uses the same combination.
    var inventory = Data("inventory");
    // For each equipped weapon kind, the blade in the matching slot supplies the material; if
    // several match, the last one wins.
    foreach (JsonNode kind in inventory["weapons"].AsArray())
      if ((bool)kind["equipped"])
        foreach (JsonNode blade in inventory["blades"].AsArray())
          if ((int)blade["slot"] == (int)kind["blade"]) record["weapon"]["material"] = (int)blade["material"];
    // The asset is computed after the material is copied, so the hero's weapon model uses the
    // starting blade's palette.
    record["weapon"]["asset"] = WeaponAsset(record["weapon"]);
    return record;
  }

  /// <summary>
  /// Adds the palette bytes for materials 0 to 7 from the same table WeaponAsset uses.
  /// </summary>
  private JsonObject Combining() {
    var combining = InventoryConversion.Combining(Read("MENU/BLADE.SYD"), Read("MENU/MENUC.PRG"), _executable,
      Read("MENU/SHIELD.SYD"), Read("MENU/ARMOR.SYD"));
    var materials = new JsonArray();
    for (var material = 0; material < 8; material++) materials.Add((int)_battle[0x807C8 + material]);
    combining["palettes"] = materials;
    return combining;
  }

  private JsonObject Manual() {
    var topics = new JsonArray();
    // Help topics 1 to 14 are each read from an HF0 and HF1 pair; their images are named
    // "manual_01" onward.
    for (var topic = 1; topic <= 14; topic++)
      topics.Add(_images.Into(images => ManualConversion.Export(Read($"SMALL/HELP{topic:d2}.HF0"), Read($"SMALL/HELP{topic:d2}.HF1"), $"manual_{topic:d2}", images)));
    return new JsonObject { ["topics"] = topics };
  }

  private JsonObject Ending() {
    // The illustration bytes are discarded; reading them only makes sure each file exists and
    // matches its digest, and a missing or damaged one throws here.
    for (var picture = 6; picture <= 16; picture++) Read($"ENDING/ILLUST{picture:d2}.BIN");
    return new JsonObject { ["program"] = "ENDING/ENDING.PRG", ["results"] = ResultsConversion.Export(Read("ENDING/ENDING.PRG"), true) };
  }

  /// <summary>
  /// Scans zones 0 to 999. Each zone's maps are counted from 0 up to the first empty slot, so maps
  /// after a gap are not listed. Names have the form "z012_m03".
  /// </summary>
  public List<string> RoomNames() {
    var result = new List<string>();
    for (var zone = 0; zone < 1000; zone++) for (var map = 0; HasRoom(zone, map); map++) result.Add($"z{zone:d3}_m{map:d2}");
    return result;
  }
  /// <summary>
  /// Converts a room so that its JSON and images reach the disk cache, then drops its document,
  /// images and map conversion from memory, leaving only the disk copy.
  /// </summary>
  public void CacheRoom(string name) {
    Data("field_" + name);
    foreach (var image in new List<string>(_images.Keys)) if (image.StartsWith("field_" + name, StringComparison.Ordinal)) _images.Remove(image);
    _data.Remove("field_" + name);
    _rooms.Remove(name);
  }

  /// <summary>
  /// Room entries go in a "rooms" subfolder and everything else at the cache root; null when
  /// caching is off.
  /// </summary>
  private string Cached(string name)
    => _cache == null ? null : Path.Combine(_cache, name.StartsWith("field_", StringComparison.Ordinal) ? "rooms" : "", name);

  /// <summary>
  /// Writes to a uniquely named partial file, then moves it over the target. Readers therefore
  /// never see a half-written file, and concurrent writers do not share a temporary file.
  /// </summary>
  private static void Keep(string @file, Action<string> write) {
    Directory.CreateDirectory(Path.GetDirectoryName(@file));
    var partial = @file + "." + Guid.NewGuid().ToString("N") + ".partial";
    write(partial);
    File.Move(partial, @file, true);
  }

  /// <summary>
  /// A room counts as cached only if its JSON exists and every non-virtual actor's character, plus
  /// the hero (character 0), has at least one compiled model file named by Build's cache pattern.
  /// </summary>
  public bool IsCached(int zone, int map) {
    var name = $"field_z{zone:d3}_m{map:d2}";
    var file = Cached(name + ".json");
    if (file == null || !File.Exists(file) || _cache == null) return false;
    JsonNode document = JsonNode.Parse(File.ReadAllBytes(file));
    // Removing a derived model must repair the room instead of leaving a
    // browsable but silently incomplete cache.
    foreach (var character in new[] { 0 }.Concat(((document?["room_actors"]?.AsArray())
      ?? new JsonArray()).Where((JsonNode actor) => !(bool)(actor?["virtual"] ?? false)).Select((JsonNode actor) => (int)actor["character"]))) {
      if (Directory.GetFiles(_cache, $"character_{character:X2}_*.model").Length == 0) return false;
    }
    return true;
  }

  /// <summary>
  /// The zone file begins with two ints: the offset of the map table and its length in bytes. Each
  /// entry is 8 bytes, and its first word is the map file's start sector. For example, a length of
  /// 24 gives maps 0 to 2, and a zero sector marks an empty slot.
  /// </summary>
  public bool HasRoom(int zone, int map) {
    if (!Exists($"MAP/ZONE{zone:d3}.ZND")) return false;
    var portals = Read($"MAP/ZONE{zone:d3}.ZND");
    return map >= 0 && map < BitConverter.ToInt32(portals, 4) / 8 && BitConverter.ToUInt32(portals, BitConverter.ToInt32(portals, 0) + map * 8) != 0;
  }

  /// <summary>
  /// Expects names like "z012_m03": zone digits at 1 to 3, map digits at 6 and 7. Anything else, or
  /// an empty slot, gives null.
  /// </summary>
  private JsonObject Room(string name) {
    if (name.Length != 8 || !int.TryParse(name.AsSpan(1, 3), out var zone) || !int.TryParse(name.AsSpan(6, 2), out var map) || !HasRoom(zone, map)) return null;
    var portals = Read($"MAP/ZONE{zone:d3}.ZND");
    var portalStreams = BitConverter.ToInt32(portals, 0);
    var path = PathAt(BitConverter.ToUInt32(portals, portalStreams + map * 8));
    var data = Read(path);
    var room = new MapConversion("field_" + name, portals, data);
    var cached = Cached("field_" + name + ".json");
    // A cached document skips conversion, but the map conversion is still built, because Event
    // needs its local events and Sound needs its bank. The unit and battle-set registrations are
    // replayed from the cached actors.
    if (cached != null && File.Exists(cached) && JsonNode.Parse(File.ReadAllBytes(cached)) is JsonObject cachedDocument) {
      _rooms[name] = room;
      _roomBanks[$"{zone:d3}{map:d2}"] = room.SoundBank;
      foreach (JsonNode actor in cachedDocument["room_actors"].AsArray()) {
        if (!(bool)(actor["virtual"] ?? false)) {
          var character = (int)actor["character"];
          // TryAdd keeps the first room's registration for a character that appears in several
          // rooms.
          _units.TryAdd(character, PathAt((uint)(long)actor["unit_sector"]));
          _battleSets.TryAdd(character, BattleSet(character, actor["stats"]["weapon"]));
        }
      }
      return cachedDocument;
    }
    // Fresh conversion starts here. Objects are added from the battle program before export.
    room.AddObjects(_battle);
    // Missing skies are optional.
    var record = @$"BG/{Path.GetFileNameWithoutExtension(path)[3..]}OP01A";
    if (Exists(record + ".TIM")) room.AddSky(Read(record + ".TIM"), Read(record + ".FAR"));
    var document = _images.Into(room.Export);
    _rooms[name] = room;
    _roomBanks[$"{zone:d3}{map:d2}"] = room.SoundBank;
    foreach (JsonNode actor in document["room_actors"].AsArray()) {
      if (!(bool)(actor["virtual"] ?? false)) {
        var character = (int)actor["character"];
        _units.TryAdd(character, PathAt((uint)(long)actor["unit_sector"]));
        _battleSets.TryAdd(character, BattleSet(character, actor["stats"]["weapon"]));
        // Weapon, shield and dropped-item records get model asset names; a shield id of 0 means no
        // shield.
        actor["stats"]["weapon"]["asset"] = WeaponAsset(actor["stats"]["weapon"]);
        var shield = actor["stats"]["shield"];
        if (shield != null && (int)shield["id"] != 0) shield["asset"] = WeaponAsset(shield);
        if (actor["stats"]["drops"]?["weapon"]?["blade"] is { } blade) blade["asset"] = WeaponAsset(blade);
        if (actor["stats"]["drops"]?["shield"]?["record"] is { } droppedShield) droppedShield["asset"] = WeaponAsset(droppedShield);
      }
    }
    // Chest loot can hold a blade inside a weapon, a bare blade or a shield; each gets an asset
    // name.
    foreach (JsonNode chest in document["chests"].AsArray()) {
      var loot = chest["loot"];
      if (loot["weapon"]?["blade"] is { } dropped) dropped["asset"] = WeaponAsset(dropped);
      if (loot["blade"] is { } single) single["asset"] = WeaponAsset(single);
      if (loot["shield"] is { } armour) armour["asset"] = WeaponAsset(armour);
    }

    // BGM zero means silence.
    var bgm = portals[0x18];
    if (bgm != 0) document["music"] = new JsonObject { ["3"] = $"music_{bgm:d3}" };
    // Images are written before the JSON, so the JSON's presence, which Room and IsCached check,
    // implies the images were stored first.
    if (Cached("field_" + name + ".json") is { } storedFile) {
      foreach (var (image, picture) in _images) if (image.StartsWith("field_" + name, StringComparison.Ordinal))
        Keep(Cached(image + ".image"), partial => File.WriteAllBytes(partial, _backend.EncodeImage(picture)));
      Keep(storedFile, partial => File.WriteAllText(partial, document.ToJsonString()));
    }
    return document;
  }

  /// <summary>
  /// Accepts "evtNNNN" for standalone event files, "zZZZ_mMM" for a room's own event and
  /// "zZZZ_mMM_lN" for a room's local event N. The parent bank, if any, comes from _parentBanks as
  /// seeded by events converted earlier.
  /// </summary>
  private JsonObject Event(string name) {
    byte[] data;
    int header;
    (int[] Called, int Count, int[] Spawns, int Buffers)? parent =
      _parentBanks.TryGetValue(name, out var resolved) ? resolved : null;
    if (name.StartsWith("evt", StringComparison.Ordinal)) {
      var file = "EVENT/" + name[3..] + ".EVT";
      if (!Exists(file)) return null;
      data = Read(file);
      header = 0;
    } else {
      var room = name[..8];
      // Converting the room also fills _rooms[room], which the local event lookup below needs.
      if (Data("field_" + room) == null) return null;
      var portals = Read($"MAP/ZONE{int.Parse(room.AsSpan(1, 3)):d3}.ZND");
      data = Read(PathAt(BitConverter.ToUInt32(portals, BitConverter.ToInt32(portals, 0) + int.Parse(room.AsSpan(6, 2)) * 8)));
      if (name.Length > 8) {
        // Reload the room's event only when no bank has been seeded yet.
        if (!_parentBanks.TryGetValue(name, out _)) Data("event_" + room);
        parent = _parentBanks.TryGetValue(name, out var seeded) ? seeded : null;
        header = _rooms[room].LocalEvent(int.Parse(name.AsSpan(10)));
      }
      else header = BitConverter.ToUInt32(data, 20) < 0x12 ? -1 : (int)BitConverter.ToUInt32(data, 16);
    }
    var conversion = new EventConversion(name, data, header, _battle, parent); var document = conversion.Export();
    LinkWeaponAssets(document["events"]);
    // Chained standalone events inherit this event's banks, unless an earlier event seeded them
    // first.
    foreach (JsonNode target in document["chains"].AsArray()) _parentBanks.TryAdd($"evt{(int)target:d4}", conversion.SoundBanks);
    foreach (JsonNode usage in document["transitions"].AsArray()) {
      var zone = (int)usage["zone"];
      // Zone 0 means the current zone, which only room event names can supply, so it is skipped
      // for standalone events.
      if (zone == 0 && !name.StartsWith('z')) continue;
      var destination = $"z{(zone == 0 ? int.Parse(name.AsSpan(1, 3)) : zone):d3}_m{(int)usage["map"]:d2}";
      // When a destination room gets a bank for the first time, its memoised event document is
      // dropped, so the next request converts it again with that bank.
      if (_parentBanks.TryAdd(destination, conversion.SoundBanks)) _data.Remove("event_" + destination);
    }
    // A room's own event seeds the local or global events named by the room's conditions.
    if (name.Length == 8) {
      if (Data("field_" + name) is { } prepared)
        foreach (JsonNode condition in prepared["conditions"].AsArray()) {
          var eventId = (int)condition["event"];
          _parentBanks.TryAdd((bool)condition["local"] ? $"{name}_l{eventId}" : $"evt{eventId:d4}", conversion.SoundBanks);
        }
    }
    return document;
  }

  /// <summary>
  /// Ids 0 to 319 only; files missing from the disc are passed to the converter as null instead of
  /// throwing.
  /// </summary>
  private JsonObject Effect(int id)
    => id is < 0 or >= 320 ? null : _images.Into(images => EffectConversion.Export(id, path => Exists(path) ? Read(path) : null, $"effect_{id:d3}", images));

  /// <summary>
  /// Memoised in _data under "overlay_NNN"; Image calls this for overlay image names, and its
  /// images go into _images.
  /// </summary>
  public JsonObject Overlay(int id) {
    var name = $"overlay_{id:d3}";
    if (_data.TryGetValue(name, out var cached)) return cached;
    var sector = OverlayConversion.PathFor(PathAt, _battle, id);
    var document = new OverlayConversion(name, Read(sector)).Export(_images);
    _data[name] = document;
    return document;
  }

  /// <summary>
  /// One sound id byte for each of the 16 damage steps.
  /// </summary>
  public int[] SwingSoundIds() {
    var result = new int[16];
    for (var damage = 0; damage < 16; damage++) result[damage] = _battle[SwingSounds + damage];
    return result;
  }

  /// <summary>
  /// Four parallel tables of 15 signed bytes, each starting 16 bytes after the previous one.
  /// </summary>
  public (int X, int Y, int XSpeed, int YSpeed)[] CrateCollapseSteps() {
    var result = new (int, int, int, int)[15];
    for (var step = 0; step < 15; step++)
      result[step] = ((sbyte)_battle[CrateCollapse + step], (sbyte)_battle[0x80A48 + step], (sbyte)_battle[0x80A58 + step],
        (sbyte)_battle[0x80A68 + step]);
    return result;
  }

  /// <summary>
  /// Four parallel tables of 14 signed bytes at 0x809AD, 0x809BD, 0x809CD and 0x809DD; note that Y
  /// comes first in the tuple.
  /// </summary>
  public (int Y, int X, int XStep, int YStep)[] CrateRepulsionSteps() {
    var result = new (int, int, int, int)[14];
    for (var step = 0; step < result.Length; step++)
      result[step] = ((sbyte)_battle[CrateRepulsion + 1 + step], (sbyte)_battle[0x809BD + step], (sbyte)_battle[0x809CD + step],
        (sbyte)_battle[0x809DD + step]);
    return result;
  }

  public (int AILevel, uint AllFlags, uint AnyFlags, int Baseline, uint Delays, int Pulse) Status(int bit) {
    // Records are 16 bytes long, so bit 2 reads from StatusRules + 32. Delays are at +0, the pulse
    // at +4, the baseline duration at +6, and the all and any flags at +8 and +12. The weight comes
    // from a signed byte in _battle instead.
    var record = StatusRules + bit * 16;
    return ((sbyte)_battle[StatusWeights + bit], BitConverter.ToUInt32(_executable, record + 8), BitConverter.ToUInt32(_executable, record + 12),
      BitConverter.ToUInt16(_executable, record + 6), BitConverter.ToUInt32(_executable, record), BitConverter.ToUInt16(_executable, record + 4));
  }

  /// <summary>
  /// 8-byte records: family at +0, index at +2, and signed X and Y at +4 and +6. Index is clamped
  /// to 0..12 for values and 0..6 for pieces; for example, value index 20 reads record 12, at
  /// NoticeValues + 96.
  /// </summary>
  public (int Family, int Index, int X, int Y) NoticeSprite(bool value, int index) {
    var record = (value ? NoticeValues : NoticePieces) + Math.Clamp(index, 0, value ? 12 : 6) * 8;
    return (_battle[record], _battle[record + 2], BitConverter.ToInt16(_battle, record + 4), BitConverter.ToInt16(_battle, record + 6));
  }

  /// <summary>
  /// Two 4-byte RGB records; the raised colour is the second.
  /// </summary>
  public (int Red, int Green, int Blue) NoticeColour(bool raised) {
    var record = NoticeColours + (raised ? 4 : 0);
    return (_battle[record], _battle[record + 1], _battle[record + 2]);
  }
  /// <summary>
  /// One 4-byte mask per timer.
  /// </summary>
  public uint StatusGroup(int timer) => BitConverter.ToUInt32(_battle, StatusGroups + timer * 4);
  /// <summary>
  /// Twelve 16-bit shares; other categories give 0.
  /// </summary>
  public int PhantomShare(int category) => category is >= 0 and < 12 ? BitConverter.ToInt16(_battle, PhantomShares + category * 2) : 0;
  /// <summary>
  /// One bit number per limb for limbs 0 to 3; any other limb gives -1.
  /// </summary>
  public int CrippledBit(int limb) => limb is >= 0 and < 4 ? _battle[CrippledBits + limb] : -1;
  /// <summary>
  /// Four byte tables indexed by the same kind; only the last is returned as a number.
  /// </summary>
  public (bool BattleArea, bool Range, bool Targetability, int Effect) TargetKind(int kind)
    => (_battle[TargetKinds + kind] != 0, _battle[0x7F9B4 + kind] != 0, _battle[0x7F9C4 + kind] != 0, _battle[0x7F9D4 + kind]);
  /// <summary>
  /// Each 4-byte entry holds two 16-bit magnitudes, the second read when cosine is set.
  /// </summary>
  public int Sine(int angle, bool cosine) => BitConverter.ToUInt16(_executable, SineTable + angle * 4 + (cosine ? 2 : 0));
  /// <summary>
  /// Angles use 4096 units per turn and results are scaled so that 4096 is 1; only the low 12 bits
  /// of the angle matter. Example: 1536 has bit 1024 set, so it folds to 2048 - 1536 = 512; index 0
  /// with bit 512 set reads Sine(512, true), and bit 2048 is clear, so the result is positive.
  /// </summary>
  public int Sin(int angle) {
    if ((angle & 1024) != 0) {
      // Exact quarter turns return plus or minus 4096 directly instead of reading the table.
      if ((angle & 1023) == 0) return (angle & 2048) == 0 ? 4096 : -4096;
      angle = 2048 - angle;
    }
    var index = angle & 511;
    var value = (angle & 512) != 0 ? Sine(512 - index, true) : Sine(index, false);
    return (angle & 2048) == 0 ? value : -value;
  }
  /// <summary>
  /// A quarter-turn shift turns sine into cosine.
  /// </summary>
  public int Cos(int angle) => Sin(angle + 1024);
  public int Arctangent(int ratio) => _executable[ArctangentTable + ratio];
  public int SquareRoot(int index) => BitConverter.ToInt16(_executable, RootTable + index * 2);
  public int InverseSquareRoot(int index) => BitConverter.ToInt16(_executable, InverseRootTable + index * 2);

  /// <summary>
  /// Integer square root through a table. The value is truncated to 32 bits and shifted by an even
  /// amount so that its top bits fall in 64..255, then the table result is shifted back by half
  /// that amount and divided by 4096. Example: 4096 has 19 leading zeros, so shift is 18, high is
  /// 4096 &gt;&gt; 6 = 64, and the table index is 0. Zero and -1 return 0.
  /// </summary>
  public int Root(long value) {
    var bits = (int)value;
    var leading = bits < 0 ? BitOperations.LeadingZeroCount((uint)~bits) : BitOperations.LeadingZeroCount((uint)bits);
    if (leading == 32) return 0;
    var shift = leading & ~1;
    var high = shift >= 24 ? bits << shift - 24 : bits >> 24 - shift;
    return SquareRoot(high - 64) << (31 - shift >> 1) >>> 12;
  }

  /// <summary>
  /// Dividing the smaller axis by the larger keeps the arctangent index in 0..512, and the divisor
  /// is never zero because the both-zero case returns first. The octant result is mirrored for
  /// negative dz, doubled, and negated for negative dx, which gives angles from -2048 to 2048 in
  /// 4096-per-turn units, with positive dz as angle 0.
  /// </summary>
  public int Angle(int dx, int dz) {
    if (dz == 0 && dx == 0) return 0;
    var horizontal = Math.Abs(dz);
    var vertical = Math.Abs(dx);
    var angle = horizontal < vertical ? 512 - Arctangent((horizontal << 9) / vertical) : Arctangent((vertical << 9) / horizontal);
    if (dz < 0) angle = 1024 - angle;
    angle <<= 1;
    return dx >= 0 ? angle : -angle;
  }

  /// <summary>
  /// Components are first truncated to 16 bits. The squared length is reduced as in Root, and the
  /// table's inverse root scales each component, followed by a right shift of (31 - shift) / 2,
  /// masked to 0..31.
  /// </summary>
  public (int X, int Y, int Z) Normalise(int dx, int dy, int dz) {
    dx = (short)dx; dy = (short)dy; dz = (short)dz;
    var length = dx * dx + dy * dy + dz * dz;
    var leading = length < 0 ? BitOperations.LeadingZeroCount((uint)~length) : BitOperations.LeadingZeroCount((uint)length);
    var shift = leading & ~1;
    var high = shift >= 24 ? length << shift - 24 : length >> 24 - shift;
    var scale = InverseSquareRoot(high - 64);
    var divisor = 31 - shift >> 1 & 31;
    return (dx * scale >> divisor, dy * scale >> divisor, dz * scale >> divisor);
  }
  /// <summary>
  /// Two bytes per faction: its relation to the player first, then the other one.
  /// </summary>
  public int Relation(int faction, bool toPlayer) => _battle[Relations + faction * 2 + (toPlayer ? 0 : 1)];
  /// <summary>
  /// Reads sight range from bits 18-20, view cone from bits 16-17 and turn rate from bits 2-3 of
  /// the AI word. Example: 0x000C0008 selects sight entry 3, cone 0 and turn rate 2.
  /// </summary>
  public (uint Range, int ViewCone, int TurningRate) Senses(uint ai) => (BitConverter.ToUInt32(_battle, SightRanges + (int)(ai >>> 18 & 7) * 4),
    BitConverter.ToInt32(_battle, ViewCones + (int)(ai >>> 16 & 3) * 4), _battle[TurnRates + (int)(ai >>> 2 & 3)]);
  /// <summary>
  /// Bits 4-6 of the AI word pick a 6-byte record: two 16-bit times, then a count byte.
  /// </summary>
  public (int From, int To, int Count) WanderPace(uint ai) {
    var record = WanderTimes + (int)(ai >>> 4 & 7) * 6;
    return (BitConverter.ToUInt16(_battle, record), BitConverter.ToUInt16(_battle, record + 2), _battle[record + 4]);
  }
  public int PatrolTurns(int bit) => _battle[PatrolOdds + (bit & 1)];
  /// <summary>
  /// Reads pairs of signed 16-bit X and Z until the first (0, 0) pair, which is not included.
  /// </summary>
  public (int, int)[] SwoopPath() {
    var steps = new List<(int, int)>();
    for (var offset = SwoopSteps; ; offset += 4) {
      var x = BitConverter.ToInt16(_battle, offset);
      var z = BitConverter.ToInt16(_battle, offset + 2);
      if (x == 0 && z == 0) return [.. steps];
      steps.Add((x, z));
    }
  }
  /// <summary>
  /// Three passes; the horizons are three ints at 0x13F0 and the turn counts three ints right after
  /// them at 0x13FC.
  /// </summary>
  public (int Horizon, int Turns)[] PlanPasses() {
    var passes = new (int, int)[3];
    for (var pass = 0; pass < 3; pass++)
      passes[pass] = (BitConverter.ToInt32(_battle, PlanHorizons + pass * 4), BitConverter.ToInt32(_battle, 0x13FC + pass * 4));
    return passes;
  }

  /// <summary>
  /// 52-byte records from file offset 0x3C1DC in the executable. Byte 2 gives its high nibble and
  /// bits 1-3, bytes 4-7 and 8-11 become two arrays, the 16-bit word at 14 and bit 0x40 of byte 13
  /// follow, and the words at 20 and 24 are the two effects.
  /// </summary>
  public ActionRecord Action(int id) {
    var record = 0x3C1DC + id * 52;
    return new(id, _executable[record + 2] >> 4, _executable[record + 2] >> 1 & 7, _executable[record + 3],
      [_executable[record + 4], _executable[record + 5], _executable[record + 6], _executable[record + 7]],
      [_executable[record + 8], _executable[record + 9], _executable[record + 10], _executable[record + 11]], _executable[record + 12],
      BitConverter.ToUInt16(_executable, record + 14), (_executable[record + 13] & 0x40) != 0,
      [new ActionEffect(BitConverter.ToUInt32(_executable, record + 20)), new ActionEffect(BitConverter.ToUInt32(_executable, record + 24))]);
  }
  /// <summary>
  /// The same bytes 8-11 that Action passes as its second array.
  /// </summary>
  public int[] NearRange(int id) {
    var record = 0x3C1DC + id * 52;
    return [_executable[record + 8], _executable[record + 9], _executable[record + 10], _executable[record + 11]];
  }
  /// <summary>
  /// True when bits 7-12 of either effect word equal 3.
  /// </summary>
  public bool Unheeded(int id) {
    var record = 0x3C1DC + id * 52;
    return ((BitConverter.ToUInt32(_executable, record + 20) >> 7 & 0x3f) == 3 ||
      (BitConverter.ToUInt32(_executable, record + 24) >> 7 & 0x3f) == 3);
  }
  /// <summary>
  /// Ten 4-byte RGB records; the colour index wraps modulo 10.
  /// </summary>
  public (int Red, int Green, int Blue) TrailColour(int colour) {
    var record = TrailColours + colour % 10 * 4;
    return (_battle[record], _battle[record + 1], _battle[record + 2]);
  }
  /// <summary>
  /// Weapon names only need the WEP file to exist; character names are fully built and memoised by
  /// Character to answer.
  /// </summary>
  public bool HasModel(string name)
    => name.StartsWith("weapon_", StringComparison.Ordinal) ? name.Length > 9 && Exists("OBJ/" + name[7..9] + ".WEP") : Character(name) != null;

  /// <summary>
  /// Parses names from WeaponAsset: "weapon_05_3" reads OBJ/05.WEP with palette 3. Export runs
  /// before Model is compiled, and the compiled bytes are memoised by name.
  /// </summary>
  public byte[] Weapon(string name) {
    if (_weapons.TryGetValue(name, out var existing)) return existing;
    var parts = name.Split('_');
    var weapon = CharacterConversion.Weapon(name, Read("OBJ/" + parts[1] + ".WEP"), int.Parse(parts[2]));
    weapon.Export();
    return _weapons[name] = _backend.CompileModel(weapon.Model);
  }

  /// <summary>
  /// The part after "character_" is hex, so "character_1A" is character 26. A missing shape
  /// memoises null.
  /// </summary>
  public (JsonObject Definition, byte[] Model)? Character(string name) {
    if (_characters.TryGetValue(name, out var cached)) return cached;
    var character = Convert.ToInt32(name["character_".Length..], 16);
    (JsonObject, byte[])? result = Model(character) is { } shape ? Build(name, character, shape) : null;
    _characters[name] = result;
    return result;
  }

  /// <summary>
  /// Prefers the unit file a room registered. A character with its own SHP file has no unit file.
  /// Otherwise every zone unit file is indexed by its first byte in ordinal path order, so the
  /// first file claiming a character wins, and the answer is memoised.
  /// </summary>
  private string Unit(int character) {
    if (_units.TryGetValue(character, out var existing)) return existing;
    if (Exists($"OBJ/{character:X2}.SHP")) return null;
    if (_unitIndex == null) {
      _unitIndex = new Dictionary<int, string>();
      var paths = new List<string>(_sectors.Keys.Where((string path) => path.StartsWith("MAP/", StringComparison.Ordinal)
        && path.EndsWith(".ZUD", StringComparison.Ordinal)));
      paths.Sort(StringComparer.Ordinal);
      foreach (var path in paths) _unitIndex.TryAdd(Read(path)[0], path);
    }
    if (!_unitIndex.TryGetValue(character, out var unit)) return null;
    return _units[character] = unit;
  }

  /// <summary>
  /// A unit file stores the shape's offset and length as ints at 8 and 12, and a block reaching
  /// past the end throws. Without a unit file, the standalone SHP file is used, or null.
  /// </summary>
  private byte[] Model(int character) {
    if (Unit(character) is { } unit) {
      var zone = Read(unit);
      var offset = BitConverter.ToInt32(zone, 8);
      var count = BitConverter.ToInt32(zone, 12);
      if (offset + count > zone.Length) throw new InvalidDataException(unit + " is malformed.");
      return zone[offset..(offset + count)];
    }
    var separate = $"OBJ/{character:X2}.SHP";
    return !Exists(separate) ? null : Read(separate);
  }

  /// <summary>
  /// Returns the definition's movement object, first creating and attaching an empty one if it is
  /// absent.
  /// </summary>
  private static JsonObject Movement(JsonObject definition) => definition["movement"] as JsonObject ?? (JsonObject)(definition["movement"] = new JsonObject());

  /// <summary>
  /// Counts first requests for each character and set pair; each such request may pass the
  /// definition's events and movement objects to the clip converter.
  /// </summary>
  public int DefinitionChanges { get; private set; }

  /// <summary>
  /// The empty result is memoised before any work, so a set that fails or is absent is not tried
  /// again. Building the character comes first because it fills _conversions.
  /// </summary>
  public List<(string Animation, RigClip Clip)> AnimationSet(int character, string set) {
    if (_setClips.TryGetValue((character, set), out var cached)) return cached;
    var result = new List<(string Animation, RigClip Clip)>();
    _setClips[(character, set)] = result;
    DefinitionChanges++;
    if (Character("character_" + character.ToString("X2")) is not { }) return result;
    // Hero sets map to files directly: "bt3" reads OBJ/00_BT3.SEQ and "art23" reads
    // OBJ/00BT2B03.SEQ.
    if (character == 0 && set.Length == 3 && set.StartsWith("bt", StringComparison.Ordinal)
      || character == 0 && set.Length == 5 && set.StartsWith("art", StringComparison.Ordinal)) {
      var file = set[0] == 'b' ? $"OBJ/00_BT{set[2]}.SEQ" : $"OBJ/00BT{set[3]}B0{set[4]}.SEQ";
      var (conversion, definition) = _conversions[character];
      if (Exists(file)) result.AddRange(conversion.Clips(set, Read(file), 0, definition["events"].AsObject(), Movement(definition)));
      return result;
    }
    // "esq" plus a decimal number selects an ESQ file named in hex: "esq26" reads OBJ/E01A.ESQ.
    if (!set.StartsWith("esq", StringComparison.Ordinal) || !int.TryParse(set[3..], out var sequenceFile)) return result;
    var path = $"OBJ/E{sequenceFile:X3}.ESQ";
    if (!Exists(path)) return result;
    var esq = Read(path);
    // The file starts with a count, then three tables of count ints each: character ids at 4, then
    // entry offsets at 4 + count * 8; sequence data starts after them, at 4 + count * 12.
    var count = BitConverter.ToInt32(esq, 0);
    var sequences = 4 + count * 12;
    // The per-character byte at 0x80160 in _battle names the model this character readies.
    var readied = _battle[0x80160 + character];
    // The character's own set is preferred, then the set of the model it readies.
    foreach (var expected in new[] { character, readied })
      // The first matching table entry wins.
      for (var entry = 0; entry < count && result.Count == 0; entry++) {
        if (BitConverter.ToInt32(esq, 4 + entry * 4) != expected) continue;
        var (conversion, definition) = _conversions[character];
        result.AddRange(conversion.Clips(set, esq, sequences + BitConverter.ToInt32(esq, 4 + count * 8 + entry * 4),
          definition["events"].AsObject(), Movement(definition)));
      }
    return result;
  }

  /// <summary>
  /// Collects animation sources in order: the unit file's default and sequence blocks, otherwise a
  /// separate COM sequence, otherwise a related character's set; then the battle set. A cached
  /// definition and model are reused only when both files exist.
  /// </summary>
  private (JsonObject Definition, byte[] Model) Build(string name, int character, byte[] shape) {
    var sources = new List<(string, byte[], int)>();
    var baseAssigned = false;
    if (Unit(character) is { } unit) {
      var unitZone = Read(unit);
      var sequenceOffset = BitConverter.ToInt32(unitZone, 40);
      var sequenceLength = BitConverter.ToInt32(unitZone, 44);
      var defaultOffset = BitConverter.ToInt32(unitZone, 32);
      var defaultLength = BitConverter.ToInt32(unitZone, 36);
      if (sequenceOffset + sequenceLength > unitZone.Length || defaultOffset + defaultLength > unitZone.Length) throw new InvalidDataException(unit + " is malformed.");
      if (defaultLength > 0) sources.Add(("base", unitZone, defaultOffset));
      if (sequenceLength > 0) { sources.Add(("base", unitZone, sequenceOffset)); baseAssigned = true; }
    }
    var separateComSet = $"OBJ/{character:X2}_COM.SEQ";
    if (!baseAssigned && Exists(separateComSet)) { sources.Add(("base", Read(separateComSet), 0)); baseAssigned = true; }
    if (!baseAssigned && FamilySet(character) is { } family) sources.Add(("base", family.Item1, family.Item2));
    if (_battleSets.TryGetValue(character, out var set) && Exists(set)) sources.Add(("battle", Read(set), 0));
    // The slice from 0x80A98 (527000) up to 527070 is 70 bytes of script lengths.
    var conversion = new CharacterConversion(name, shape, sources) { ScriptLengths = _battle[ScriptLengthsAt..527070] };
    // The cache key includes the unit file and battle set, with slashes replaced, so building with
    // different sources stores a separate entry.
    var cached = _cache is null ? null : Path.Combine(
      _cache, $"{name}_{(Unit(character) ?? "obj").Replace('/', '_')}_{(_battleSets.GetValueOrDefault(character) ?? "none").Replace('/', '_')}");
    if (cached != null && File.Exists(cached + ".json") && File.Exists(cached + ".model"))
      if (JsonNode.Parse(File.ReadAllText(cached + ".json")) is JsonObject cachedDefinition) {
        // On a cache hit, Prepare is called instead of Export so that AnimationSet can still use
        // this conversion for clips.
        conversion.Prepare();
        _conversions[character] = (conversion, cachedDefinition);
        return (cachedDefinition, File.ReadAllBytes(cached + ".model"));
      }
    var definition = conversion.Export();
    var model = _backend.CompileModel(conversion.Model);
    if (cached != null) {
      // The model is written before the JSON, matching the files IsCached looks for.
      Keep(cached + ".model", partial => File.WriteAllBytes(partial, model));
      Keep(cached + ".json", partial => File.WriteAllText(partial, definition.ToJsonString()));
    }
    _conversions[character] = (conversion, definition);
    return (definition, model);
  }

  /// <summary>
  /// Collects the characters that ready this one, plus the one it readies. Returns the first zone
  /// unit file, in ordinal path order, that belongs to one of them and has a non-empty, in-bounds
  /// sequence block, with that block's offset.
  /// </summary>
  private (byte[] File, int Sequences)? FamilySet(int character) {
    var assigned = _battle[0x80160 + character];
    var readies = new HashSet<int>();
    for (var other = 0; other < 256; other++) if (other != character && (_battle[0x80160 + other] == character || other == assigned)) readies.Add(other);
    if (readies.Count == 0) return null;
    var paths = new List<string>();
    foreach (var path in _sectors.Keys) if (path.StartsWith("MAP/", StringComparison.Ordinal) && path.EndsWith(".ZUD", StringComparison.Ordinal)) paths.Add(path);
    paths.Sort(StringComparer.Ordinal);
    foreach (var path in paths) {
      var data = Read(path);
      var offset = BitConverter.ToInt32(data, 40);
      var length = BitConverter.ToInt32(data, 44);
      if (readies.Contains(data[0]) && length > 0 && offset + length <= data.Length) return (data, offset);
    }
    return null;
  }

  /// <summary>
  /// "music_012" reads the sector word for 12 from the music table to get the stream file, and the
  /// byte for 12 from the sound file map to pick the bank's sector word.
  /// </summary>
  public (byte[] Resident, byte[] Bank)? Music(string name) {
    if (!name.StartsWith("music_", StringComparison.Ordinal) || !int.TryParse(name["music_".Length..], out var music)) return null;
    // The executable maps each music number to a sector stream and a sound bank.
    return (Read(PathAt(Word(MusicSectors + music * 4))), Read(PathAt(Word(SoundSectors + Byte(SoundFileMap + music) * 4))));
  }

  /// <summary>
  /// Effects without a P file give an empty sequence.
  /// </summary>
  public byte[] EffectSequence(int effect)
    => Exists($"EFFECT/E{effect:d3}.P") ? EffectConversion.SoundSequence(Read($"EFFECT/E{effect:d3}.P")) : [];

  /// <summary>
  /// A bank starts with a sound count, followed by one int offset per sound. A sound exists only if
  /// its offset is positive and leaves at least 4 bytes in the bank. For example, in a 20-byte bank
  /// with count 2, sound 1's offset sits at byte 8.
  /// </summary>
  public static bool HasSound(byte[] bank, int id) {
    if (bank.Length < 4) return false;
    var sounds = BitConverter.ToInt32(bank, 0);
    if (id < 0 || id >= sounds || 8 + id * 4 > bank.Length) return false;
    var offset = BitConverter.ToInt32(bank, 4 + id * 4);
    return offset > 0 && offset + 4 <= bank.Length;
  }

  /// <summary>
  /// Keys look like "category_sound_..._pNote", for example "room01203_7_p60" for room 012 map 03,
  /// sound 7, note 60. Resident and effect keys return no bank. Room banks come from converting the
  /// room if needed, fx banks from effect P files, se banks from the executable's sector table, and
  /// cNN banks from the character's shape data.
  /// </summary>
  public (string Key, byte[] Bank, int Program, int Note, int Algorithm)? Sound(string key) {
    var parts = key.Split('_');
    if (parts.Length < 3 || !int.TryParse(parts[1], out var sound) || !int.TryParse(parts[^1].TrimStart('p'), out var note)) return null;
    var category = parts[0];
    if (category is "resident" or "effect") return ("", null, sound, note, category == "resident" ? 2 : 1);
    byte[] data = null;
    var algorithm = 3;
    if (category.StartsWith("room", StringComparison.Ordinal)) {
      algorithm = 2;
      if (!_roomBanks.ContainsKey(category[4..])) Data("field_z" + category[4..7] + "_m" + category[7..]);
      data = _roomBanks.GetValueOrDefault(category[4..]);
    }
    else if (category.StartsWith("fx", StringComparison.Ordinal) && Exists("EFFECT/E" + category[2..] + ".P")) {
      data = EffectConversion.SoundBank(Read("EFFECT/E" + category[2..] + ".P"));
      algorithm = 4;
    }
    else if (category.StartsWith("se", StringComparison.Ordinal) && int.TryParse(category[2..], out var music))
      data = Read(PathAt(Word(EffectSectors + music * 4)));
    else if (category.StartsWith("c", StringComparison.Ordinal) && category.Length == 3) {
      algorithm = 0;
      if (Model(Convert.ToInt32(category[1..], 16)) is { } model && model.Length >= 300) {
        // The bank's start is the int at 296 plus 248; a start of 248 or less, or one past the
        // end, leaves no bank.
        var start = BitConverter.ToInt32(model, 296) + 248;
        if (start > 248 && start < model.Length) data = model[start..];
      }
    }
    return data == null || !HasSound(data, sound) ? null : ($"bank_{category}", data, sound, note, algorithm);
  }

  /// <summary>
  /// Walks arrays and objects recursively and gives every actor.weapon_model record an asset name
  /// for its model with material 0.
  /// </summary>
  private void LinkWeaponAssets(JsonNode node) {
    if (node is JsonArray items) foreach (var item in items) LinkWeaponAssets(item);
    if (node is not JsonObject record) return;
    if (record["type"] is JsonValue type && type.TryGetValue<string>(out var kind) && kind == "actor.weapon_model"
      && record["args"]?["model"] is { } model)
      record["args"]!["asset"] = WeaponAsset(new JsonObject { ["model"] = (int)model, ["material"] = 0 });
    foreach (var (_, value) in record) LinkWeaponAssets(value);
  }
}
