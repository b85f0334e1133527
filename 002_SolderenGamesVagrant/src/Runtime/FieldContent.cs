/*
 * Turns verified disc files into JSON documents, Godot images, character and weapon models,
 * animation clips and sound banks, building each on first request and memoising it in per-instance
 * dictionaries. The constructor maps disc paths to sectors from the install record and loads the
 * battle program and executable, whose bytes many small accessors index at fixed offsets. Data
 * routes a document name to its converter, and Image falls back to Data because converters add
 * images as a side effect. Room and Event exports fill the unit, battle-set and sound-bank maps
 * that Build, AnimationSet and Sound read later, and rooms and characters are also written to an
 * on-disk cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Godot;
using Solderen.Games.Vagrant.Installation;

namespace Solderen.Games.Vagrant.Runtime
{
    public sealed class FieldContent
    {
        /// <summary>
        /// Shared by every instance and keyed by full file path. It holds the size and last write
        /// time a file had when it last passed its digest check, so DiscFile can skip rehashing
        /// while both still match. A concurrent dictionary because instances on different threads
        /// may verify files at the same time.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (long Size, DateTime Modified)> Checked = new(StringComparer.Ordinal);
        /// <summary>
        /// Root folder of the installed disc files; Read and DiscFile combine it with record paths.
        /// </summary>
        private readonly string _disc;
        /// <summary>
        /// Whole battle program, read once in the constructor; most of the table accessors below
        /// index into it.
        /// </summary>
        private readonly byte[] _battle;
        /// <summary>
        /// Whole executable, read once in the constructor; Word, Byte, the maths tables,
        /// StatusRules and Action read from it.
        /// </summary>
        private readonly byte[] _executable;
        /// <summary>
        /// Per-build cache folder, or null when Cache could not prepare one; then nothing is saved
        /// or loaded from disk.
        /// </summary>
        private readonly string? _cache;
        private Dictionary<int, string>? _unitIndex;
        /// <summary>
        /// Disc path to starting sector, copied from the install record; Exists consults only this
        /// map, not the disk.
        /// </summary>
        private readonly Dictionary<string, long> _sectors = new(StringComparer.Ordinal);
        /// <summary>
        /// Inverse of _sectors, used by PathAt. If two paths shared a sector, the one listed last
        /// in the record would win.
        /// </summary>
        private readonly Dictionary<long, string> _paths = [];
        /// <summary>
        /// Memoised documents by name. Null results are stored too, and TryGetValue then returns
        /// them, so an unknown name is resolved only once.
        /// </summary>
        private readonly Dictionary<string, JsonObject> _data = new(StringComparer.Ordinal);
        /// <summary>
        /// Images by name. Most are added by converters during an export rather than by Image
        /// itself.
        /// </summary>
        private readonly Dictionary<string, Image> _images = new(StringComparer.Ordinal);
        /// <summary>
        /// Memoised character lookups, including null for characters with no model, so a failed
        /// lookup is not repeated.
        /// </summary>
        private readonly Dictionary<string, (JsonObject Definition, byte[] Model)?> _characters = new(StringComparer.Ordinal);
        /// <summary>
        /// Weapon models by asset name, filled by Weapon.
        /// </summary>
        private readonly Dictionary<string, byte[]> _weapons = new(StringComparer.Ordinal);
        /// <summary>
        /// Character number to the unit file that holds its model, filled by Room from actor
        /// sectors and by Unit from its index.
        /// </summary>
        private readonly Dictionary<int, string> _units = [];
        /// <summary>
        /// Character number to battle animation file path. Entry 0 comes from the player's weapon
        /// in the constructor; Room adds one per placed actor.
        /// </summary>
        private readonly Dictionary<int, string> _battleSets = [];
        /// <summary>
        /// Room sound banks keyed by zone and map as five digits, such as "00102" for zone 1, map
        /// 2; filled by Room, read by Sound.
        /// </summary>
        private readonly Dictionary<string, byte[]> _roomBanks = new(StringComparer.Ordinal);
        /// <summary>
        /// Sound banks an event passes to the events and rooms it leads into, keyed by event or
        /// room name. Event fills it with TryAdd, so the first registrant for a name wins, and
        /// reads it as the parent for the next export.
        /// </summary>
        private readonly Dictionary<string, (int[] Channels, int Track, int[] Instruments, int Percussion)> _parentBanks = new(StringComparer.Ordinal);
        /// <summary>
        /// Room conversions kept after export so Event can ask them for local events; CacheRoom
        /// removes them.
        /// </summary>
        private readonly Dictionary<string, MapConversion> _rooms = new(StringComparer.Ordinal);
        /// <summary>
        /// The conversion and definition last built per character; AnimationSet needs both to turn
        /// sequence files into clips.
        /// </summary>
        private readonly Dictionary<int, (CharacterConversion Conversion, JsonObject Definition)> _conversions = [];
        /// <summary>
        /// Clip lists per character and set name, returned as-is on repeat calls.
        /// </summary>
        private readonly Dictionary<(int, string), List<(string, Godot.Animation)>> _setClips = [];
        /// <summary>
        /// Addresses in the executable's memory range, passed through Word or Byte, which turn them
        /// into file offsets.
        /// </summary>
        private const long ModelAliases = 2148436320;
        private const long MaterialPalettes = 2148437960;
        private const long MusicSectors = 2147788480;
        private const long SoundFileMap = 2147791280;
        private const long SoundSectors = 2147788080;
        private const long EffectSectors = 2147789280;

        /// <summary>
        /// Plain byte offsets. StatusRules and the four maths tables index the executable; every
        /// other offset here indexes the battle program.
        /// </summary>
        private const int ScriptLengthsAt = 527000;
        private const int SwingSounds = 527068;       // BYTE[16]
        private const int TrailColours = 539368;
        private const int CrateCollapse = 526904;
        private const int CrateRepulsion = 526764;
        private const int StatusWeights = 5072;
        private const int StatusRules = 259788;
        private const int SineTable = 199184;
        private const int ArctangentTable = 201236;
        private const int RootTable = 201752;
        private const int InverseRootTable = 202136;
        private const int Relations = 5132;
        private const int SightRanges = 5148;
        private const int ViewCones = 561080;
        private const int TurnRates = 561112;
        private const int WanderTimes = 5180;
        private const int PatrolOdds = 5128;
        private const int PlanHorizons = 5104;
        private const int SwoopSteps = 561116;
        private const int StatusGroups = 5052;
        private const int PhantomShares = 522996;
        private const int CrippledBits = 522752;
        private const int TargetKinds = 522644;
        private const int NoticePieces = 2372;
        private const int NoticeValues = 2428;
        private const int NoticeColours = 2964;
        /// <summary>
        /// Needs a completed install: the record file must exist, name the expected volume and
        /// carry a sectors object mapping each disc path to its starting sector. The last step runs
        /// Data("player"), which also exports the inventory, so the assignments above it must
        /// already be done.
        /// </summary>
        public FieldContent(string root)
        {
            RetailInstallation installation = new RetailInstallation(root);
            if (!File.Exists(installation.RecordPath))
                throw new FileNotFoundException("Vagrant Story has not been installed from your disc yet.");
            JsonObject? record = JsonNode.Parse(File.ReadAllText(installation.RecordPath)) as JsonObject;
            if ((string?)record?["volume"] != "SLUS-01040" || record?["sectors"] is not JsonObject sectors)
                throw new InvalidDataException("The installation is incomplete. Install from your disc again.");
            foreach (var (path, value) in sectors)
            {
                // The cast throws if a sector entry is missing or not a number, so a malformed
                // record fails here rather than later.
                long sector = (long)value!;
                _sectors[path] = sector;
                _paths[sector] = path;
            }
            _disc = installation.DiscPath;
            // Null means the cache is unavailable; all cache users check for that and skip saving.
            _cache = Cache(installation.CachePath);
            _battle = Read("BATTLE/BATTLE.PRG");
            _executable = Read("SLUS_010.40");
            // The player is character 0; its equipped weapon chooses which battle animation file
            // it uses.
            _battleSets[0] = BattleSet(0, Data("player")["weapon"]!);
        }
        /// <summary>The directory that rooms, models and animations are saved in.
        /// Every release gets its own, and the rest are removed.</summary>
        static string? Cache(string root)
        {
            // The folder name is the assembly's module version id as 32 hex digits, which differs
            // per build. Every other folder under root is deleted with its contents, so stale
            // rooms and models from another build are never read.
            try
            {
                string cache = typeof(FieldContent).Assembly.ManifestModule.ModuleVersionId.ToString("N");
                Directory.CreateDirectory(Path.Combine(root, cache));
                foreach (string other in Directory.GetDirectories(root))
                    if (Path.GetFileName(other) != cache)
                        Directory.Delete(other, true);
                return Path.Combine(root, cache);
            }
            catch (IOException)
            {
                // An IO failure while creating or deleting folders turns caching off instead of
                // stopping the game.
                return null; // The game still works; it is only slower.
            }
            catch(UnauthorizedAccessException)
            {
                return null; // The game still works; it is only slower.
            }
        }

        /// <summary>Names a file on the disc, but first makes sure it reads as
        /// it was recorded.</summary>
        public string DiscFile(string path)
        {
            // The path must be listed in the record and present on disk; otherwise the install is
            // reported incomplete.
            string file = Path.Combine(_disc, path);
            FileInfo info = new FileInfo(file);
            if (!_sectors.ContainsKey(path) || !info.Exists)
                throw new InvalidDataException("The installation is missing " + path + ". Install from your disc again.");
            // A file whose size and write time match an earlier successful check is returned
            // without hashing it again.
            if (Checked.TryGetValue(file, out var proven) && proven.Size == info.Length && proven.Modified == info.LastWriteTimeUtc)
                return file; // A read proved these bytes already.
            string digest;
            // Files with a stream digest are stored as raw sectors of 2352 bytes. Each sector's
            // first 16 bytes are left out of the hash, so a 4704-byte file hashes bytes 16-2351
            // and 2368-4703. A length that is not a whole number of sectors fails even if the hash
            // matches.
            if (RetailDisc.Catalog.StreamDigests.TryGetValue(path, out string? stream))
            {
                using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] bytes = File.ReadAllBytes(file); int sector = 2352;
                for (int at = 0; at + sector <= bytes.Length; at += sector)
                    hash.AppendData(bytes, at + 16, sector - 16);
                digest = bytes.Length % sector == 0 && Convert.ToHexStringLower(hash.GetHashAndReset()) == stream ? stream : "";
            }
            else
            {
                // Files with no listed digest get "-", which a lowercase hex digest can never
                // equal, so they fail the check.
                string expected = RetailDisc.Catalog.FileDigests.GetValueOrDefault(path, "-");
                digest = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file))) == expected ? expected : "";
            }
            // An empty digest is the only signal of a mismatch from either branch above.
            if (digest.Length <= 0)
                throw new InvalidDataException("The installed " + path + " is damaged. Install from your disc again.");
            // Recorded only after a successful check, so a damaged file is hashed again on every
            // read.
            Checked[file] = (info.Length, info.LastWriteTimeUtc);
            return file;
        }

        /// <summary>
        /// Every disc read goes through DiscFile, so each file is checked before its bytes are
        /// used; Checked keeps repeat reads cheap.
        /// </summary>
        public byte[] Read(string path) => File.ReadAllBytes(this.DiscFile(path));

        /// <summary>
        /// Answers from the install record alone; DiscFile still throws later if the file is gone
        /// from disk.
        /// </summary>
        bool Exists(string path) => _sectors.ContainsKey(path);
        /// <summary>
        /// Turns a sector number stored in game data into a disc path, throwing when no recorded
        /// file starts there.
        /// </summary>
        string PathAt(long sector)
        {
            if (!_paths.TryGetValue(sector, out string? path))
                throw new InvalidDataException($"No file on the disc starts at sector {sector}.");
            return path;
        }
        /// <summary>
        /// Maps an address to a file offset by subtracting 0x80010000 and adding 2048. For example,
        /// 0x80010010 becomes offset 2064. The four bytes are read as an unsigned integer and
        /// widened to long.
        /// </summary>
        long Word(long address)
            => BitConverter.ToUInt32(this._executable, 2048 + (int)(address - 0x80010000));
        /// <summary>
        /// Same address translation as Word, but reads a single byte.
        /// </summary>
        int Byte(long address)
            => this._executable[2048 + (int)(address - 0x80010000)];
        /// <summary>
        /// Builds a character's battle animation path from its number and weapon. A weapon with
        /// model 0 uses 10, written in hex as A, so character 0x1A becomes "OBJ/1A_BTA.SEQ".
        /// Otherwise the weapon's category is used, so category 3 gives "OBJ/1A_BT3.SEQ".
        /// </summary>
        static string BattleSet(int model, JsonNode weapon) =>
            $"OBJ/{model:X2}_BT{((int)weapon["model"]! == 0 ? 10 : (int)weapon["category"]!):X}.SEQ";
        /// <summary>
        /// Names the model asset for a weapon or shield node. Its material indexes a byte table in
        /// the battle program, and that byte becomes the suffix.
        /// </summary>
        string WeaponAsset(JsonNode weapon)
        {
            int model = (int)weapon["model"]!;
            int material = this._battle[526280 + (int)weapon["material"]!];
            // For example, model 5 whose table byte is 2 gives "weapon_05_2". Weapon later splits
            // that name to find OBJ/05.WEP and material 2. Model 0 or below, or no .WEP file,
            // gives an empty string.
            return model <= 0 || !this.Exists($"OBJ/{model:X2}.WEP") ? "" : $"weapon_{model:X2}_{material}";
        }
        public JsonObject Data(string name)
        {
            if (this._data.TryGetValue(name, out JsonObject? data))
                return data;
            // Prefix cases come first and area_ excludes "area_names", which has its own case.
            // Each DialogueConversion and HudConversion case reads SYSTEM.DAT afresh. Converters
            // given _images add their pictures to it during export, which is what Image relies on.
            data =
                name switch
                {
                    _ when name.StartsWith("field_", StringComparison.Ordinal) => Room(name[6..]),
                    _ when name.StartsWith("event_", StringComparison.Ordinal) => Event(name[6..]),
                    _ when name.StartsWith("effect_", StringComparison.Ordinal) && int.TryParse(name[7..], out int effect) =>
                        Effect(effect),
                    _ when name.StartsWith("area_", StringComparison.Ordinal) && name != "area_names" &&
                        int.TryParse(name[5..], out int area) =>
                        this.Exists($"SMALL/SCEN{area:d3}.ARM") ? AreaMapConversion.Export(this.Read($"SMALL/SCEN{area:d3}.ARM")) : null,
                    "area_names" => new JsonObject { ["list"] = AreaMapConversion.Names(this.Read("MENU/MENU5.PRG")) },
                    "title_layout" => new TitleConversion(this.Read("TITLE/TITLE.PRG")).Export(this._images),
                    "dialogue_font" => new DialogueConversion(this.Read("BATTLE/SYSTEM.DAT"), this._battle).Export(this._images),
                    "system_font" => new DialogueConversion(this.Read("BATTLE/SYSTEM.DAT"), this._battle).ExportPlain(this._images),
                    "dialogue_balloons" => new DialogueConversion(this.Read("BATTLE/SYSTEM.DAT"), this._battle).Balloons(this._images),
                    "battle_text" => new DialogueConversion(this.Read("BATTLE/SYSTEM.DAT"), this._battle).ExportBattleText(this._executable),
                    "hud" => new HudConversion(this.Read("BATTLE/SYSTEM.DAT"), this._battle).Export(this._images),
                    "map_menu" => this.MapMenu(),
                    "inventory" => this.Inventory(),
                    "player" => this.Player(),
                    "item_names" => new JsonObject { ["list"] = InventoryConversion.Names(this.Read("MENU/ITEMNAME.BIN")) },
                    "item_help" => new JsonObject { ["list"] = InventoryConversion.Help(this.Read("MENU/ITEMHELP.BIN")) },
                    "setup_menu" => new JsonObject { ["list"] = InventoryConversion.Help(this.Read("MENU/MENU12.BIN")) },
                    "name_menu" => new JsonObject { ["strings"] = InventoryConversion.MenuStrings(this.Read("MENU/MENU8.PRG"), 0x35B4) },
                    "gadget_bag" => InventoryConversion.GadgetBag(this.Read("MENU/MENUB.PRG")),
                    "options_menu" => new JsonObject { ["strings"] = InventoryConversion.MenuStrings(this.Read("MENU/MENU8.PRG"), 0x2D58) },
                    "item_menu" => this.ItemMenu(),
                    "equip_labels" => InventoryConversion.EquipLabels(this.Read("MENU/MAINMENU.PRG")),
                    "container_menu" => InventoryConversion.ContainerMenu(this.Read("MENU/MENUD.PRG")),
                    "memory_card" => this.MemoryCard(),
                    "results" => this.Results(),
                    "consumables" => InventoryConversion.Consumables(this.Read("MENU/MAINMENU.PRG"), this._executable),
                    "abilities" => InventoryConversion.Abilities(this._executable),
                    "spells" => InventoryConversion.Spells(this._executable),
                    "trap_actions" => InventoryConversion.TrapActions(this._executable),
                    "battle_abilities" => InventoryConversion.BattleAbilitiesMenu(this.Read("MENU/MENU2.PRG"), this._executable),
                    "break_arts" => InventoryConversion.BreakArtsMenu(this.Read("MENU/MENU1.PRG")),
                    "status_menu" => InventoryConversion.StatusMenu(this.Read("MENU/MENU4.PRG"), this._battle),
                    "magic_menu" => InventoryConversion.MagicMenu(this.Read("MENU/MENU0.PRG"), this._battle),
                    "combining" => this.Combining(),
                    "manual" => this.Manual(),
                    "ending" => this.Ending(),
                    _ => null,
                };
            // Stored even when null, so unknown or absent names stay null without re-running
            // converters.
            this._data[name] = data;
            return data;
        }
        public Image? Image(string name)
        {
            // Images already made or loaded are returned directly.
            if (this._images.TryGetValue(name, out Image? image))
                return image;
            // A room image saved in the cache is loaded from its PNG before anything is exported.
            // This matters because Room's cached path returns the saved document without
            // regenerating any images.
            if (name.StartsWith("field_") && this.Cached($"{name}.png") is string file && File.Exists(file))
            {
                Image picture = new();
                if (picture.LoadPngFromBuffer(File.ReadAllBytes(file)) != Godot.Error.Ok)
                    throw new InvalidDataException($"The cached {name} could not be read.");
                return this._images[name] = picture;
            }

            //  Images are made when their document is exported.
            if (name.StartsWith("field_") && name.Length >= 14)
                this.Data(name[..14]);
            else if (name.StartsWith("effect_"))
                this.Data(name[..10]);
            else if (name.StartsWith("manual_"))
                this.Data("manual");
            else if (name.StartsWith("hud_page_") && int.TryParse(name[9..], out int page))
                this._images[name] = new HudConversion(Read("BATTLE/SYSTEM.DAT"), this._battle).Page(page);
            else if (name.StartsWith("hud_second_") && name[11..].Split('_') is [string actionCode, string targetCode] &&
                int.TryParse(actionCode, out int action) && int.TryParse(targetCode, out int target))
                this._images[name] = new HudConversion(Read("BATTLE/SYSTEM.DAT"), this._battle).SecondPage(action, target);
            else if (name.StartsWith("hud_"))
                this.Data("hud");
            else if (name == "publisher" || name == "developer" || name.StartsWith("title_"))
                this.Data("title_layout");
            else if (name == "loading")
                this._images[name] = TitleConversion.Loading(this._executable);
            else if (name == "dialogue_font_image") this.Data("dialogue_font");
            else if (name == "system_font_image") this.Data("system_font");
            else if (name == "dialogue_paper") this.Data("dialogue_balloons");
            else if (name == "item_menu_backdrop") this.Data("item_menu");
            else if (name == "map_backdrop") this.Data("map_menu");
            else if (name == "memory_card_pictures") this.Data("memory_card");
            else if (name.StartsWith("overlay_") && int.TryParse(name.AsSpan(8, 3), out int overlay)) this.Overlay(overlay);
            // Null when no export produced an image by that name.
            return this._images.GetValueOrDefault(name);
        }
        /// <summary>
        /// Stores the backdrop image first, so "map_backdrop" exists once this document is
        /// memoised; the same pattern is used by ItemMenu and MemoryCard.
        /// </summary>
        JsonObject MapMenu()
        {
            this._images["map_backdrop"] = AreaMapConversion.Backdrop(this.Read("MENU/MAPBG.BIN"));
            return AreaMapConversion.Menu(this.Read("MENU/MENU5.PRG"));
        }
        JsonObject ItemMenu()
        {
            this._images["item_menu_backdrop"] = InventoryConversion.Backdrop(this.Read("MENU/MENUBG.BIN"));
            return new JsonObject
            {
                ["strings"] = InventoryConversion.MenuStrings(this.Read("MENU/MENU3.PRG"), 0x6bb8),
                ["backdrop"] = "item_menu_backdrop"
            };
        }
        JsonObject MemoryCard()
        {
            this._images["memory_card_pictures"] = MemoryCardConversion.Pictures(
                this.Read("MENU/SPMCIMG.BIN"), this.Read("MENU/MCDATA.BIN"));
            return MemoryCardConversion.Export(this.Read("MENU/MCMAN.BIN"), this._executable, this._battle,
                this.Read("MENU/MENU7.PRG"));
        }
        JsonObject Results() => ResultsConversion.Export(this.Read("MENU/MENUF.PRG"), false);
        /// <summary>
        /// Gives every blade an asset name, and armour ids 127 through 142 too, because those
        /// entries are also resolved through WeaponAsset.
        /// </summary>
        JsonObject Inventory()
        {
            JsonObject document = new InventoryConversion(this.Read("TITLE/TITLE.PRG")).Export();
            foreach (JsonNode? item in document["blades"]!.AsArray())
                ((JsonObject)item!)["asset"] = this.WeaponAsset(item!);
            foreach (JsonNode? item in document["armour"]!.AsArray())
                if ((int)item!["id"]! is >= 127 and <= 142)
                    ((JsonObject)item)["asset"] = this.WeaponAsset(item!);
            return document;
        }
        JsonObject Player()
        {
            // The player's starting record is read from offset 4888 of INITBTL.PRG.
            JsonObject record = MapConversion.CharacterRecord(this.Read("BATTLE/INITBTL.PRG"), 4888);
            JsonObject inventory = this.Data("inventory");
            // The equipped weapon's blade slot finds the matching blade, whose material replaces
            // the record's material so the asset name shows the inventory blade. If several
            // weapons are marked equipped, the last matching blade wins.
            foreach (JsonNode? weapon in inventory["weapons"]!.AsArray())
                if ((bool)weapon!["equipped"]!)
                    foreach (JsonNode? blade in inventory["blades"]!.AsArray())
                        if ((int)blade!["slot"]! == (int)weapon["blade"]!)
                            record["weapon"]!["material"] = (int)blade["material"]!;
            // The asset is computed after the material copy, so it reflects the inventory blade's
            // material.
            record["weapon"]!["asset"] = this.WeaponAsset(record["weapon"]!);
            return record;
        }
        JsonObject Combining()
        {
            JsonObject document = InventoryConversion.Combining(Read("MENU/BLADE.SYD"), Read("MENU/MENUC.PRG"), this._executable,
                Read("MENU/SHIELD.SYD"), Read("MENU/ARMOR.SYD"));
            JsonArray palettes = new();
            // The first eight bytes of the same material table that WeaponAsset indexes.
            for (int at = 0; at < 8; at++)
                palettes.Add((int)this._battle[526280 + at]);
            document["palettes"] = palettes;
            return document;
        }
        JsonObject Manual()
        {
            JsonArray topics = new();
            // Topics 1 to 14, each built from an HF0 and HF1 pair; images are named by topic, such
            // as manual_01, which is the prefix Image routes to this document.
            for (int at = 1; at <= 14; at++)
                topics.Add(ManualConversion.Export(this.Read($"SMALL/HELP{at:d2}.HF0"), this.Read($"SMALL/HELP{at:d2}.HF1"),
                    $"manual_{at:d2}", this._images));
            return new() { ["topics"] = topics };
        }
        JsonObject Ending()
        {
            // The illustrations are read only so DiscFile verifies them; a missing or damaged one
            // throws here, and the bytes are discarded.
            for (int at = 6; at <= 16; at++)
                _ = this.Read($"ENDING/ILLUST{at:d2}.BIN");
            return new JsonObject
            {
                ["program"] = "ENDING/ENDING.PRG",
                ["results"] = ResultsConversion.Export(this.Read("ENDING/ENDING.PRG"), true)
            };
        }

        /// <summary>Lists every room on the installed disc.</summary>
        public List<string> RoomNames()
        {
            List<string> names = [];
            for (int zone = 0; zone < 1000; zone++)
                for (int map = 0; this.HasRoom(zone, map); map++)
                    names.Add($"z{zone:d3}_m{map:d2}");
            return names;
        }

        /// <summary>Saves one room and releases what it held in memory.</summary>
        public void CacheRoom(string name)
        {
            // Exporting the room writes its document and images to the cache when one exists. The
            // memory is then dropped, but _roomBanks, _units and _battleSets keep what the export
            // added.
            this.Data($"field_{name}");
            // The keys are copied first because removing entries while enumerating a dictionary's
            // keys throws.
            foreach (string key in new List<string>(this._images.Keys))
                if (key.StartsWith($"field_{name}", StringComparison.Ordinal))
                    this._images.Remove(key);
            this._data.Remove($"field_{name}");
            this._rooms.Remove(name);
        }

        /// <summary>Names a file in the cache, or nothing without a cache.</summary>
        string? Cached(string name) => this._cache is null ? null : Path.Combine(this._cache, name.StartsWith("field_") ? "rooms" : "", name);

        /// <summary>Writes a file its whole: to a name of its own before the
        /// real one, because a reader who meets half of it has met malformed
        /// data and nothing more.</summary>
        static void Keep(string file, Action<string> write)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            string partial = file + "." + Guid.NewGuid().ToString("N") + ".partial";
            write(partial);
            File.Move(partial, file, true);
        }

        /// <summary>Whether a room has been saved in full: its document, and a
        /// model for the main character and every character in it.</summary>
        public bool IsCached(int zone, int map)
        {
            string name = $"field_z{zone:d3}_m{map:d2}";
            string? file = this.Cached($"{name}.json");
            if (file is null || !File.Exists(file) || this._cache is null)
                return false;
            JsonNode? document = JsonNode.Parse(File.ReadAllBytes(file));
            foreach (int character in new int[1].Concat(
                (document?["room_actors"]?.AsArray() ?? new JsonArray()).Where(actor => !(bool)(actor?["virtual"] ?? false))
                    .Select(actor => (int)actor!["character"]!)))
                if (Directory.GetFiles(this._cache, $"character_{character:X2}_*.glb").Length == 0)
                    return false;
            return true;
        }

        /// <summary>
        /// The zone file starts with the offset of a table at byte 0 and its length in bytes at
        /// byte 4. The table holds 8-byte entries whose first word is a sector. A table length of
        /// 40 gives maps 0 to 4, and a map whose sector is 0 does not exist.
        /// </summary>
        public bool HasRoom(int zone, int map)
        {
            if (!this.Exists($"MAP/ZONE{zone:d3}.ZND"))
                return false;
            byte[] header = this.Read($"MAP/ZONE{zone:d3}.ZND");
            return map >= 0 && map < BitConverter.ToInt32(header, 4) / 8 && BitConverter.ToUInt32(header, BitConverter.ToInt32(header, 0) + map * 8) != 0;
        }
        JsonObject? Room(string name)
        {
            // Names must be exactly eight characters, such as z001_m02: the zone is read from
            // characters 1-3 and the map from characters 6-7.
            if (name.Length != 8 || !int.TryParse(name.AsSpan(1, 3), out int zone) || !int.TryParse(name.AsSpan(6, 2), out int map) || !this.HasRoom(zone, map))
                return null;
            byte[] header = this.Read($"MAP/ZONE{zone:d3}.ZND");
            int table = BitConverter.ToInt32(header, 0);
            string file = this.PathAt(BitConverter.ToUInt32(header, table + map * 8));
            byte[] bytes = this.Read(file);
            MapConversion conversion = new($"field_{name}", header, bytes);
            // The conversion is built even when the cached document is used, because its sound
            // bank and local events are still needed.
            if (this.Cached($"field_{name}.json") is string cached && File.Exists(cached) && JsonNode.Parse(File.ReadAllBytes(cached)) is JsonObject ready)
            {
                this._rooms[name] = conversion;
                this._roomBanks[$"{zone:d3}{map:d2}"] = conversion.SoundBank;
                // A cached document still has to refill the unit and battle-set maps, which Build
                // and IsCached's models depend on.
                foreach (JsonNode? actor in ready["room_actors"]!.AsArray())
                    if (!(bool)(actor?["virtual"] ?? false))
                    {
                        int character = (int)actor!["character"]!;
                        this._units.TryAdd(character, this.PathAt((uint)(long)actor["unit_sector"]!));
                        this._battleSets.TryAdd(character, BattleSet(character, actor["stats"]!["weapon"]!));
                    }
                return ready;
            }
            conversion.AddObjects(this._battle);
            // The sky name drops the first three characters of the room file's name and adds
            // OP01A. A room file named MAP123.MPD would give BG/123OP01A. Only the TIM is checked
            // before both files are read.
            string background = "BG/" + Path.GetFileNameWithoutExtension(file).Substring(3) + "OP01A";
            if (this.Exists(background + ".TIM"))
                conversion.AddSky(this.Read(background + ".TIM"), this.Read(background + ".FAR"));
            // The export puts the room's images into _images under field_ names.
            JsonObject document = conversion.Export(this._images);
            this._rooms[name] = conversion;
            this._roomBanks[$"{zone:d3}{map:d2}"] = conversion.SoundBank;
            // Each real actor records its unit file and battle set, and every weapon, shield and
            // dropped item it carries gets an asset name.
            foreach (JsonNode? actor in document["room_actors"]!.AsArray())
                if (!(bool)(actor?["virtual"] ?? false))
                {
                    int character = (int)actor!["character"]!;
                    this._units.TryAdd(character, this.PathAt((uint)(long)actor["unit_sector"]!));
                    this._battleSets.TryAdd(character, BattleSet(character, actor["stats"]!["weapon"]!));
                    actor["stats"]!["weapon"]!["asset"] = this.WeaponAsset(actor["stats"]!["weapon"]!);
                    if (actor["stats"]!["shield"] is JsonNode shield && (int)shield["id"]! != 0)
                        shield["asset"] = this.WeaponAsset(shield);
                    if (actor["stats"]!["drops"]?["weapon"]?["blade"] is JsonNode drop)
                        drop["asset"] = this.WeaponAsset(drop);
                    if (actor["stats"]!["drops"]?["shield"]?["record"] is JsonNode shieldDrop)
                        shieldDrop["asset"] = this.WeaponAsset(shieldDrop);
                }
            // Chest loot gets asset names for a whole weapon's blade, a loose blade and a shield.
            foreach (JsonNode? chest in document["chests"]!.AsArray())
            {
                JsonNode loot = chest!["loot"]!;
                if (loot["weapon"]?["blade"] is JsonNode blade)
                    blade["asset"] = this.WeaponAsset(blade);
                if (loot["blade"] is JsonNode loose)
                    loose["asset"] = this.WeaponAsset(loose);
                if (loot["shield"] is JsonNode shield)
                    shield["asset"] = this.WeaponAsset(shield);
            }
            // A non-zero byte 24 in the zone header selects the room's music. For example, 7
            // becomes "music_007" under the key "3".
            if (header[24] is byte music and not 0)
                document["music"] = new JsonObject { ["3"] = $"music_{music:d3}" };
            string? output = this.Cached($"field_{name}.json");
            if (output != null)
            {
                // The images are saved before the document. Room and IsCached treat the document's
                // presence as proof that the room was saved, so it must be written last.
                foreach (var (key, image) in this._images)
                    if (key.StartsWith($"field_{name}", StringComparison.Ordinal))
                        Keep(this.Cached($"{key}.png")!, path => image.SavePng(path));
                Keep(output, path => File.WriteAllText(path, document.ToJsonString()));
            }
            return document;
        }
        /// <summary>
        /// Three name forms reach this method. "evtNNNN" is read from EVENT/NNNN.EVT, "zNNN_mNN" is
        /// a room's own event in its map file, and "zNNN_mNN_lK" is local event K of that room.
        /// </summary>
        JsonObject? Event(string name)
        {
            byte[] bytes;
            int item;
            (int[] Channels, int Track, int[] Instruments, int Percussion)? parent = this._parentBanks.TryGetValue(name, out var inherited) ? inherited : null;
            if (name.StartsWith("evt"))
            {
                string file = "EVENT/" + name[3..] + ".EVT";
                if (!this.Exists(file))
                    return null;
                bytes = this.Read(file);
                item = 0;
            }
            else
            {
                string room = name[..8];
                // Exporting the room's document first puts its conversion into _rooms, which the
                // next line requires.
                if (this.Data($"field_{room}") is null)
                    return null;
                MapConversion roomConversion = this._rooms[room];
                byte[] header = this.Read($"MAP/ZONE{int.Parse(room.AsSpan(1, 3)):d3}.ZND");
                bytes = this.Read(this.PathAt(BitConverter.ToUInt32(header, BitConverter.ToInt32(header, 0) + int.Parse(room.AsSpan(6, 2)) * 8)));
                if (name.Length > 8) //Local events come from their room.
                {
                    // Exporting the room's own event registers banks for its local events through
                    // its conditions, so a local event picks up its parent. The number after "_l"
                    // starts at character 10, so "z001_m02_l5" asks for local event 5.
                    if (!this._parentBanks.TryGetValue(name, out _))
                        this.Data($"event_{room}");
                    parent = this._parentBanks.TryGetValue(name, out var local) ? local : null;
                    item = roomConversion.LocalEvent(int.Parse(name[10..]));
                }
                else
                    item = BitConverter.ToUInt32(bytes, 20) < 18 ? -1 : (int)BitConverter.ToUInt32(bytes, 16);
            }
            EventConversion conversion = new(name, bytes, item, this._battle, parent);
            JsonObject document = conversion.Export(); AddWeaponAssets(document["events"]);
            // Each chained event inherits this event's sound banks unless another event registered
            // first.
            foreach (JsonNode? chain in document["chains"]!.AsArray())
                this._parentBanks.TryAdd($"evt{(int)chain!:d4}", conversion.SoundBanks);
            foreach (JsonNode? target in document["transitions"]!.AsArray())
            {
                int zone = (int)target!["zone"]!;
                // Zone 0 means the current zone, which only room-named events can supply, so such
                // targets are skipped for evt names.
                if (zone == 0 && !name.StartsWith('z'))
                    continue;
                string room = $"z{(zone == 0 ? int.Parse(name.AsSpan(1, 3)) : zone):d3}_m{(int)target["map"]!:d2}";
                // When a room gains a parent for the first time, its memoised event document is
                // dropped so the next request rebuilds it with that parent.
                if (this._parentBanks.TryAdd(room, conversion.SoundBanks))
                    this._data.Remove($"event_{room}");
            }
            // A room's own event passes its banks to the events its room document lists as
            // conditions: local ones get the room's _l names, others get evt names.
            if (name.Length == 8 && this.Data($"field_{name}") is JsonObject field)
                foreach (JsonNode? condition in field["conditions"]!.AsArray())
                {
                    int number = (int)condition!["event"]!;
                    this._parentBanks.TryAdd((bool)condition["local"]! ? $"{name}_l{number}" : $"evt{number:d4}", conversion.SoundBanks);
                }
            return document;
        }
        /// <summary>
        /// Effect ids outside 0-319 give null. Missing effect files reach the converter as null
        /// instead of throwing.
        /// </summary>
        JsonObject? Effect(int id) => id < 0 || id >= 320 ? null : EffectConversion.Export(id,
            path => this.Exists(path) ? this.Read(path) : null, $"effect_{id:d3}", this._images);
        /// <summary>
        /// Memoised in _data under overlay_NNN. The converter's path lookup turns sectors into
        /// paths through PathAt and reads battle program tables to choose the file.
        /// </summary>
        public JsonObject Overlay(int id)
        {
            string name = $"overlay_{id:d3}";
            if (this._data.TryGetValue(name, out JsonObject? data))
                return data;
            data = new OverlayConversion(name, this.Read(OverlayConversion.PathFor(sector => this.PathAt(sector), this._battle, id)))
                .Export(this._images);
            this._data[name] = data;
            return data;
        }
        public int[] SwingSoundIds()
        {
            // Sixteen bytes, one sound id per entry.
            int[] sounds = new int[16];
            for (int at = 0; at < sounds.Length; at++)
                sounds[at] = this._battle[SwingSounds + at];
            return sounds;
        }
        public (int X, int Y, int Z, int Turn)[] CrateCollapseSteps()
        {
            (int X, int Y, int Z, int Turn)[] steps = new (int, int, int, int)[15];
            // Four rows of 16 signed bytes for X, Y, Z and Turn; only the first 15 entries of each
            // row are used.
            for (int at = 0; at < 15; at++)
                steps[at] = ((sbyte)this._battle[CrateCollapse + at],
                    (sbyte)this._battle[CrateCollapse + 16 + at],
                    (sbyte)this._battle[CrateCollapse + 32 + at],
                    (sbyte)this._battle[CrateCollapse + 48 + at]);
            return steps;
        }
        public (int X, int Y, int Z, int Turn)[] CrateRepulsionSteps()
        {
            (int X, int Y, int Z, int Turn)[] steps = new (int, int, int, int)[14];
            // Same four-row, 16-byte layout as the collapse table, but every row starts one byte
            // in and 14 entries are read.
            for (int at = 0; at < steps.Length; at++)
                steps[at] = ((sbyte)this._battle[CrateRepulsion + at + 1],
                    (sbyte)this._battle[CrateRepulsion + 17 + at],
                    (sbyte)this._battle[CrateRepulsion + 33 + at],
                    (sbyte)this._battle[CrateRepulsion + 49 + at]);
            return steps;
        }
        /// <summary>
        /// Each bit has a 16-byte record in the executable. Offset 0 holds TurnBit, 4 AimAffixBit,
        /// 6 TypeBit, 8 Group and 12 Type. DamageWeight is a signed byte from the battle program.
        /// The bit is not range-checked.
        /// </summary>
        public (int DamageWeight, uint Group, uint Type, int TypeBit, uint TurnBit, int AimAffixBit) Status(int bit)
        {
            return (
                (sbyte)this._battle[StatusWeights + bit],
                BitConverter.ToUInt32(this._executable, StatusRules + bit * 16 + 8),
                BitConverter.ToUInt32(this._executable, StatusRules + bit * 16 + 12),
                BitConverter.ToUInt16(this._executable, StatusRules + bit * 16 + 6),
                BitConverter.ToUInt32(this._executable, StatusRules + bit * 16),
                BitConverter.ToUInt16(this._executable, StatusRules + bit * 16 + 4)
                );
        }
        public (int U, int V, int Width, int Height) NoticeSprite(bool value, int index)
        {
            // Entries are 8 bytes: U at 0, V at 2, width at 4 and height at 6. Indexes are clamped
            // to 0-12 for values and 0-6 for pieces, so value index 20 reads entry 12 at
            // NoticeValues + 96.
            int at = (value ? NoticeValues : NoticePieces) + int.Clamp(index, 0, value ? 12 : 6) * 8;
            return (this._battle[at], this._battle[at + 2], BitConverter.ToInt16(this._battle, at + 4), BitConverter.ToInt16(this._battle, at + 6));
        }
        public (int R, int G, int B) NoticeColour(bool raised)
        {
            // Two 4-byte colour entries, plain first and raised second; the fourth byte of each is
            // not read.
            int at = NoticeColours + (raised ? 4 : 0);
            return (this._battle[at], this._battle[at + 1], this._battle[at + 2]);
        }
        /// <summary>
        /// One 4-byte group mask per timer, with no range check.
        /// </summary>
        public uint StatusGroup(int timer) => BitConverter.ToUInt32(this._battle, StatusGroups + timer * 4);
        /// <summary>
        /// Categories outside 0-11 give 0 instead of reading past the table.
        /// </summary>
        public int PhantomShare(int category) => category is < 0 or >= 12 ? 0 : BitConverter.ToInt16(this._battle, PhantomShares + category * 2);
        /// <summary>
        /// Limbs outside 0-3 give -1.
        /// </summary>
        public int CrippledBit(int limb) => limb is < 0 or >= 4 ? -1 : this._battle[CrippledBits + limb];
        /// <summary>
        /// Four parallel byte rows at offsets 0, 32, 48 and 64 from TargetKinds, indexed by kind
        /// without a range check.
        /// </summary>
        public (bool Explicit, bool Vagrant, bool Feral, int IndicatorBit) TargetKind(int kind)
            => (this._battle[TargetKinds + kind] != 0,
                this._battle[TargetKinds + 32 + kind] != 0,
                this._battle[TargetKinds + 48 + kind] != 0,
                this._battle[TargetKinds + 64 + kind]);

        /// <summary>
        /// Each table entry is 4 bytes: the unsigned sine at +0 and the cosine at +2.
        /// </summary>
        public int Sine(int angle, bool cosine)
            => BitConverter.ToUInt16(this._executable, SineTable + angle * 4 + (cosine ? 2 : 0));
        /// <summary>
        /// A quarter turn is 1024 units, and angle 1024 returns 4096 exactly. Bit 1024 mirrors the
        /// angle within its half turn and bit 2048 negates the result. Within a quarter, angles
        /// whose bit 512 is set read the cosine column at 512 minus the low bits. For example, 1536
        /// mirrors to 512, its low bits are 0, and it reads the cosine entry at 512.
        /// </summary>
        public int Sin(int angle)
        {
            if ((angle & 1024) != 0)
            {
                if ((angle & 1023) == 0)
                    return (angle & 2048) == 0 ? 4096 : -4096;
                angle = 2048 - angle;
            }
            int low = angle & 511;
            int value = (angle & 512) != 0 ? this.Sine(512 - low, true) : this.Sine(low, false);
            return (angle & 2048) == 0 ? value : -value;
        }
        /// <summary>
        /// Shifts the angle a quarter turn so the sine code serves for cosine.
        /// </summary>
        public int Cos(int angle) => this.Sin(angle + 1024);
        /// <summary>
        /// Byte table indexed directly by ratio; the two root tables below hold signed 16-bit
        /// entries, and none is range-checked.
        /// </summary>
        public int Arctangent(int ratio) => this._executable[ArctangentTable + ratio];
        public int SquareRoot(int index) => BitConverter.ToInt16(this._executable, RootTable + index * 2);
        public int InverseSquareRoot(int index) => BitConverter.ToInt16(this._executable, InverseRootTable + index * 2);
        /// <summary>
        /// Two bytes per faction: the first toward the player, the second otherwise.
        /// </summary>
        public int Relation(int faction, bool toPlayer) => this._battle[Relations + faction * 2 + (toPlayer ? 0 : 1)];
        /// <summary>
        /// Bits 18-20 of the ai word pick one of eight sight ranges, bits 16-17 one of four view
        /// cones and bits 2-3 a turn rate. For 0x50004 all three indexes are 1.
        /// </summary>
        public (uint Range, int Cone, int Turn) Senses(uint ai)
            => (BitConverter.ToUInt32(this._battle, SightRanges + (int)(ai >> 18 & 7) * 4),
                BitConverter.ToInt32(this._battle, ViewCones + (int)(ai >> 16 & 3) * 4),
                this._battle[TurnRates + (int)(ai >> 2 & 3)]);
        public (int Wait, int Walk, int Odds) WanderPace(uint ai)
        {
            // Bits 4-6 pick a 6-byte record: two 16-bit times followed by a byte of odds.
            int at = WanderTimes + (int)(ai >> 4 & 7) * 6;
            return (BitConverter.ToUInt16(this._battle, at), BitConverter.ToUInt16(this._battle, at + 2), this._battle[at + 4]);
        }
        /// <summary>
        /// Only the lowest bit chooses between two bytes.
        /// </summary>
        public int PatrolTurns(int bit) => this._battle[PatrolOdds + (bit & 1)];
        public (int X, int Y)[] SwoopPath()
        {
            List<(int X, int Y)> steps = [];
            // Reads 4-byte signed X, Y pairs until a 0,0 pair, which ends the path and is not
            // included.
            for (int at = SwoopSteps; ; at += 4)
            {
                int x = BitConverter.ToInt16(this._battle, at);
                int y = BitConverter.ToInt16(this._battle, at + 2);
                if (x == 0 && y == 0)
                    return steps.ToArray();
                steps.Add((x, y));
            }
        }
        public (int Horizon, int Steps)[] PlanPasses()
        {
            (int Horizon, int Steps)[] passes = new (int, int)[3];
            // Three horizons come first, then the three step counts 12 bytes later.
            for (int at = 0; at < passes.Length; at++)
                passes[at] = (BitConverter.ToInt32(this._battle, PlanHorizons + at * 4),
                    BitConverter.ToInt32(this._battle, PlanHorizons + 12 + at * 4));
            return passes;
        }
        public ActionRecord Action(int id)
        {
            // Actions are 52-byte records in the executable, so id 2 starts at 246340. The record
            // takes the high nibble of byte 2, bits 1-3 of byte 2, byte 3, bytes 4-7 and 8-11 as
            // two four-entry arrays, byte 12, the 16-bit value at 14, bit 6 of byte 13, and the
            // effect words at 20 and 24.
            int at = 246236 + id * 52;
            byte[] table = this._executable;
            return new ActionRecord(id, table[at + 2] >> 4, table[at + 2] >> 1 & 7, table[at + 3],
                new int[] { table[at + 4], table[at + 5], table[at + 6], table[at + 7] },
                new int[] { table[at + 8], table[at + 9], table[at + 10], table[at + 11] },
                table[at + 12], BitConverter.ToUInt16(table, at + 14), (table[at + 13] & 64) != 0,
                new ActionEffect[] { new ActionEffect(BitConverter.ToUInt32(table, at + 20)), new ActionEffect(BitConverter.ToUInt32(table, at + 24)) });
        }
        public int[] NearRange(int id)
        {
            // The same bytes 8-11 that Action passes as its second array.
            int at = 246236 + id * 52;
            return new int[] { this._executable[at + 8], this._executable[at + 9], this._executable[at + 10], this._executable[at + 11] };
        }
        public bool Unheeded(int id)
        {
            int at = 246236 + id * 52;
            // True when bits 7-12 of either effect word, as read by Action, equal 3.
            return (BitConverter.ToUInt32(this._executable, at + 20) >> 7 & 63u) == 3u ||
                (BitConverter.ToUInt32(this._executable, at + 24) >> 7 & 63u) == 3u;
        }
        public (int R, int G, int B) TrailColour(int colour)
        {
            // The colour wraps at 10 and entries are 4 bytes, so colour 13 reads entry 3 at
            // TrailColours + 12.
            int at = TrailColours + colour % 10 * 4;
            return (this._battle[at], this._battle[at + 1], this._battle[at + 2]);
        }

        /// <summary>Whether a weapon or character model exists. Weapon names are
        /// weapon_{model}_{material}.</summary>
        public bool HasModel(string name) => name.StartsWith("weapon_") ?
            name.Length > 9 && this.Exists("OBJ/" + name[7..9] + ".WEP") : this.Character(name) is not null;
        public byte[] Weapon(string name)
        {
            if (this._weapons.TryGetValue(name, out byte[]? model))
                return model;
            // The name must have the form weapon_XX_M: XX names the .WEP file and M, parsed as a
            // decimal, is the material.
            string[] names = name.Split('_');
            CharacterConversion conversion = CharacterConversion.Weapon(name, this.Read("OBJ/" + names[1] + ".WEP"), int.Parse(names[2]));
            conversion.Export();
            return this._weapons[name] = conversion.Model!;
        }

        /// <summary>The model behind a character reference, with its definition.</summary>
        public (JsonObject Definition, byte[] Model)? Character(string name)
        {
            if (this._characters.TryGetValue(name, out var cached))
                return cached;
            // The text after "character_" is read as hex, so "character_1A" is character 26; text
            // that is not hex throws.
            int character = Convert.ToInt32(name["character_".Length..], 16);
            byte[]? shape = this.Model(character);
            (JsonObject Definition, byte[] Model)? result = shape is null ? null : this.Build(name, character, shape);
            this._characters[name] = result;
            return result;
        }
        /// <summary>The unit file that holds a character's model, when it has no
        /// model file of its own.</summary>
        string? Unit(int character)
        {
            // A unit recorded by a room export takes precedence, and a character with its own SHP
            // file uses no unit.
            if (this._units.TryGetValue(character, out string? remembered))
                return remembered;
            if (this.Exists($"OBJ/{character:X2}.SHP"))
                return null;
            if (this._unitIndex is null)
            {
                // The index reads every ZUD file once, on the first lookup that needs it. TryAdd
                // in sorted order means the first path claiming a model number keeps it.
                this._unitIndex = [];
                //Path order picks the unit when a model has more than one owner.
                List<string> paths = new(this._sectors.Keys.Where(path => path.StartsWith("MAP/", StringComparison.Ordinal) && path.EndsWith(".ZUD", StringComparison.Ordinal)));
                paths.Sort(StringComparer.Ordinal);
                foreach (string path in paths)
                    this._unitIndex.TryAdd(this.Read(path)[0], path);
            }
            if (!this._unitIndex.TryGetValue(character, out string? unit))
                return null;
            this._units[character] = unit;
            return unit;
        }
        byte[]? Model(int character)
        {
            string? unit = this.Unit(character);
            if (unit != null)
            {
                byte[] bytes = this.Read(unit);
                // A unit file stores its model's offset at byte 8 and length at byte 12; the slice
                // is checked against the file length first.
                int at = BitConverter.ToInt32(bytes, 8), length = BitConverter.ToInt32(bytes, 12);
                if (at + length > bytes.Length)
                    throw new InvalidDataException($"{unit} is malformed.");
                return bytes[at..(at + length)];
            }
            string file = $"OBJ/{character:X2}.SHP";
            return this.Exists(file) ? this.Read(file) : null;
        }
        /// <summary>
        /// Returns the definition's movement object, adding an empty one when it is absent, so clip
        /// export always has somewhere to write.
        /// </summary>
        static JsonObject Movement(JsonObject definition) => definition["movement"] is JsonObject existing ? existing : (JsonObject)(definition["movement"] = new JsonObject())!;
        (JsonObject Definition, byte[] Model) Build(string name, int character, byte[] shape)
        {
            // Each resource is a set name, the bytes holding it and the offset of its data. The
            // base set comes from the unit's ability and motion sections, else the character's
            // COM.SEQ file, else a relative's motion; a battle set is added when one is known.
            List<(string Name, byte[] Data, int At)> resources = [];
            string overlay = $"OBJ/{character:X2}_COM.SEQ";
            //The unit's own file names its base set. A model with none of its
            //own borrows its modelling family's, which is what the family's
            //other members carry.
            bool based = false;
            if (this.Unit(character) is string unit)
            {
                byte[] bytes = this.Read(unit);
                int motion = BitConverter.ToInt32(bytes, 40), motionLength = BitConverter.ToInt32(bytes, 44);
                int ability = BitConverter.ToInt32(bytes, 32), abilityLength = BitConverter.ToInt32(bytes, 36);
                if (motion + motionLength > bytes.Length || ability + abilityLength > bytes.Length)
                    throw new InvalidDataException($"{unit} is malformed.");
                // Only a motion section marks the base as found; an ability section alone still
                // lets the fallbacks below add one.
                if (abilityLength > 0)
                    resources.Add(("base", bytes, ability));
                if(motionLength > 0) 
                {
                    resources.Add(("base", bytes, motion));
                    based=true;
                }
            }
            if (!based && this.Exists(overlay))
            {
                resources.Add(("base", this.Read(overlay), 0));
                based = true;
            }
            if (!based && FamilySet(character) is { } family)
                resources.Add(("base", family.Data, family.At));
            if (this._battleSets.TryGetValue(character, out string? battle) && this.Exists(battle))
                resources.Add(("battle", this.Read(battle), 0));
            CharacterConversion conversion = new(name, shape, resources)
            {
                ScriptLengths = this._battle[ScriptLengthsAt..(ScriptLengthsAt + 70)]
            };
            //Two placed actors of one unit that wear different things share a name; the
            //weapons in battle are what keep them apart.
            string? stem = this._cache is null ? null : Path.Combine(this._cache,
                $"{name}_{(this.Unit(character) ?? "obj").Replace('/', '_')}_{this._battleSets.GetValueOrDefault(character, "none").Replace('/', '_')}");
            // Both cache files must exist. A hit still calls Prepare and stores the conversion,
            // because AnimationSet needs it even though the model bytes come from disk.
            if (stem is not null && File.Exists(stem + ".json") && File.Exists(stem + ".glb") &&
                JsonNode.Parse(File.ReadAllText(stem + ".json")) is JsonObject ready)
            {
                conversion.Prepare();
                this._conversions[character] = (conversion, ready);
                return (ready, File.ReadAllBytes(stem + ".glb"));
            }
            // Export fills conversion.Model, which is what is saved and returned.
            JsonObject definition = conversion.Export();
            if (stem is not null)
            {
                // The model is saved before the definition; the cache test above requires both, so
                // a run that stops between them is rebuilt next time.
                Keep(stem + ".glb", path => File.WriteAllBytes(path, conversion.Model!));
                Keep(stem + ".json", path => File.WriteAllText(path, definition.ToJsonString()));
            }
            this._conversions[character] = (conversion, definition);
            return (definition, conversion.Model!);
        }
        /// <summary>A model with no animations of its own borrows the first relative
        /// of the same modelling family that has them.</summary>
        (byte[] Data, int At)? FamilySet(int character)
        {
            // A byte per character in the battle program gives its family. Relatives are the
            // family's own number plus every character whose byte names this character, leaving
            // out the character itself.
            int family = this._battle[524640 + character];
            HashSet<int> relatives = [];
            for (int at = 0; at < 256; at++)
                if (at != character && (this._battle[524640 + at] == character || at == family))
                    relatives.Add(at);
            if (relatives.Count == 0)
                return null;
            List<string> paths = [];
            foreach (string path in this._sectors.Keys)
                if (path.StartsWith("MAP/", StringComparison.Ordinal) && path.EndsWith(".ZUD", StringComparison.Ordinal))
                    paths.Add(path);
            paths.Sort(StringComparer.Ordinal);
            // The first ZUD in path order whose model is a relative and whose motion section fits
            // inside the file supplies the set.
            foreach (string path in paths)
            {
                byte[] bytes = this.Read(path);
                int motion = BitConverter.ToInt32(bytes, 40), motionLength = BitConverter.ToInt32(bytes, 44);
                if (relatives.Contains(bytes[0]) && motionLength > 0 && motion + motionLength <= bytes.Length)
                    return (bytes, motion);
            }
            return null;
        }
        /// <summary>A model's animations in one set.</summary>
        public List<(string Name, Godot.Animation Clip)> AnimationSet(int character, string set)
        {
            if (this._setClips.TryGetValue((character, set), out var cached))
                return cached;
            List<(string, Godot.Animation)> clips = [];
            // The empty list is memoised before any work, so a character without a model or a set
            // that cannot be found stays empty on later calls too.
            this._setClips[(character, set)] = clips;
            // Building the character puts it in _conversions, which both branches below read.
            if (this.Character($"character_{character:X2}") is null)
                return clips;
            if (character == 0 && set.Length == 3 && set.StartsWith("bt", StringComparison.Ordinal) ||
                character == 0 && set.Length == 5 && set.StartsWith("art", StringComparison.Ordinal))
            {
                // Player sets map to files by name: "bt5" reads OBJ/00_BT5.SEQ and "art23" reads
                // OBJ/00BT2B03.SEQ.
                string file = set[0] == 'b' ? $"OBJ/00_BT{set[2]}.SEQ" : $"OBJ/00BT{set[3]}B0{set[4]}.SEQ";
                var (conversion, definition) = this._conversions[character];
                if (this.Exists(file))
                    clips.AddRange(conversion.Clips(set, this.Read(file), 0, definition["events"]!.AsObject(), Movement(definition)));
                return clips;
            }
            // Other sets must be "esq" and a decimal number, which is written as three hex digits
            // in the file name, so "esq26" reads OBJ/E01A.ESQ.
            if (!set.StartsWith("esq", StringComparison.Ordinal) || !int.TryParse(set[3..], out int section))
                return clips;
            string esq = $"OBJ/E{section:X3}.ESQ";
            if (!this.Exists(esq))
                return clips;
            byte[] esqBytes = this.Read(esq);
            // After the count come the owner ids, one 4-byte word each from byte 4; the clip
            // offsets sit at 4 + count × 8 and are relative to the end of the 12-byte-per-entry
            // header.
            int count = BitConverter.ToInt32(esqBytes, 0), headers = 4 + count * 12;
            int family = this._battle[524640 + character];
            // The character's own id is searched first, then its family's; the search stops as
            // soon as one entry has added clips.
            foreach (int source in new[] { character, family })
                for (int at = 0; at < count && clips.Count == 0; at++)
                    if (BitConverter.ToInt32(esqBytes, 4 + at * 4) == source)
                    {
                        var (conversion, definition) = this._conversions[character];
                        clips.AddRange(conversion.Clips(set, esqBytes, headers + BitConverter.ToInt32(esqBytes, 4 + count * 8 + at * 4),
                            definition["events"]!.AsObject(), Movement(definition)));
                    }
            return clips;
        }

        /// <summary>Resolves a music_ name to its sequence and its instrument tables.</summary>
        public (byte[] Sequence, byte[] Tables)? Music(string name)
        {
            if (!name.StartsWith("music_", StringComparison.Ordinal) || !int.TryParse(name[6..], out int music))
                return null;
            // For example, music_007 takes its sequence from the sector in the word at
            // MusicSectors + 28. Its tables come from the sector in the SoundSectors word selected
            // by the map byte at SoundFileMap + 7.
            return (this.Read(this.PathAt(this.Word(MusicSectors + music * 4))),
                this.Read(this.PathAt(this.Word(SoundSectors + this.Byte(SoundFileMap + music) * 4))));
        }

        /// <summary>An effect's sound sequence from its P file, or nothing when the
        /// effect has no file.</summary>
        public byte[] EffectSequence(int effect)
        {
            string file = $"EFFECT/E{effect:d3}.P";
            // Effects with no P file give an empty array.
            return this.Exists(file) ? EffectConversion.SoundSequence(this.Read(file)) : [];
        }

        /// <summary>Resolves an instrument key to its bank.</summary>
        public (string Name, byte[] Bank, int Track, int Channels, int Tone)? Sound(string key)
        {
            // Keys look like "se12_4_p2": the domain first, the track second and the channel count
            // last after a leading p.
            string[] names = key.Split('_');
            if (names.Length < 3 || !int.TryParse(names[1], out int track) || !int.TryParse(names[^1].TrimStart('p'), out int channels))
                return null;
            string domain = names[0];
            // Resident and effect sounds need no bank from here, so the name is empty and the bank
            // null, with tone 2 or 1.
            if (domain is "resident" or "effect")
                return ("", null!, track, channels, domain == "resident" ? 2 : 1);
            byte[]? bank = null;
            int tone = 3;
            if (domain.StartsWith("room", StringComparison.Ordinal))
            {
                tone = 2;
                // A room domain is "room" plus zone and map digits, such as room00102. If the bank
                // is not known yet, exporting field_z001_m02 stores it.
                if (!this._roomBanks.ContainsKey(domain[4..]))
                    this.Data($"field_z{domain[4..7]}_m{domain[7..]}");
                bank = this._roomBanks.GetValueOrDefault(domain[4..]);
            }
            else if (domain.StartsWith("fx", StringComparison.Ordinal) && this.Exists("EFFECT/E" + domain[2..] + ".P"))
            {
                bank = EffectConversion.SoundBank(this.Read("EFFECT/E" + domain[2..] + ".P"));
                tone = 4;
            }
            else if (domain.StartsWith("se", StringComparison.Ordinal) && int.TryParse(domain[2..], out int effect))
                bank = this.Read(this.PathAt(this.Word(EffectSectors + effect * 4)));
            else if (domain.StartsWith("c", StringComparison.Ordinal) && domain.Length == 3)
            {
                tone = 0;
                // Two hex digits name a character, and its model data carries the bank. The word
                // at byte 296 plus 248 gives the bank's start, and the bank runs to the end of the
                // model.
                byte[]? code = this.Model(Convert.ToInt32(domain[1..], 16));
                if (code is not null && code.Length >= 300)
                {
                    int at = BitConverter.ToInt32(code, 296) + 248;
                    if (at > 248 && at < code.Length)
                        bank = code[at..];
                }
            }
            // Null unless the sound driver finds the requested track in the bank.
            return bank is not null && SoundDriver.HasSound(bank, track)
                ? ("bank_" + domain, bank, track, channels, tone) : null;
        }

        /// <summary>Gives every weapon model an event names the asset that shows it.</summary>
        void AddWeaponAssets(JsonNode? node)
        {
            // Walks arrays and objects at any depth in an event document.
            if (node is JsonArray list)
                foreach (JsonNode? item in list)
                    this.AddWeaponAssets(item);
            if (node is not JsonObject entry)
                return;
            // Weapon model events get an asset for material 0, which WeaponAsset maps through the
            // first byte of its material table.
            if (entry["type"] is JsonValue type && type.TryGetValue(out string? kind) && kind == "actor.weapon_model" &&
                entry["args"]?["model"] is JsonNode model)
                entry["args"]!["asset"] = this.WeaponAsset(new JsonObject { ["model"] = (int)model, ["material"] = 0 });
            foreach (var (_, child) in entry)
                this.AddWeaponAssets(child);
        }
    }
}
