/*
 * Opens the installed game through a FieldContent instance and serves its images, data, fonts,
 * sounds and 3D models to the rest of the game. _Ready picks the install root, either the default
 * or an --install-root= argument, and then Reload builds the FieldContent and loads the
 * title-screen media. A caught read failure leaves Field unset and puts the exception message into
 * Failure, so Installed reports false. Most accessors go through Field, which throws when nothing
 * is loaded. Effect data, effect textures, fonts, screen textures and model rigs are cached, and
 * the screen textures and fonts are kept so Rescale can update them in place when display scaling
 * changes.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using CalnoDex;
using CalnoDex.Display;
using CalnoDex.Ui;
using Solderen.Games.Vagrant.Installation;
using System.Runtime.CompilerServices;

namespace Solderen.Games.Vagrant.Runtime;

/// <summary>
/// The game's installed content: where it is read from, the message shown
/// while it is not installed, and the media of the title screen.
/// </summary>
public partial class RetailContent : Godot.Node {
    /// <summary>
    /// Where the installed game is read from, as a Godot path: the default
    /// location unless the command line names another.
    /// </summary>
    public string Root { get; private set; } = "";
    /// <summary>
    /// Installed stays false until Reload gets through every step and sets this to empty. After a
    /// caught failure it holds that exception's message.
    /// </summary>
    public string Failure { get; private set; } = "Vagrant Story has not been installed from your disc yet.";
    public bool Installed => Failure.Length == 0;
    public Godot.Texture2D Publisher { get; private set; }
    public Godot.Texture2D Developer { get; private set; }
    public Godot.Texture2D TitleBackground { get; private set; }
    public Godot.Texture2D TitlePanel { get; private set; }
    public Godot.Texture2D TitleCopyright { get; private set; }
    /// <summary>
    /// The word images are converted to L8 in Reload. TitleGlows and TitleGlowOrigins use the same
    /// index as this array.
    /// </summary>
    public Godot.Image[] TitleWords { get; private set; } = Array.Empty<Godot.Image>();
    public Godot.Texture2D[] TitleGlows { get; private set; } = Array.Empty<Godot.Texture2D>();
    public Godot.Vector2I[] TitleGlowOrigins { get; private set; } = Array.Empty<Godot.Vector2I>();
    /// <summary>The title's palette strips, as the title layout lists them.</summary>
    public ushort[][] TitlePalettes { get; private set; } = Array.Empty<ushort[]>();
    public Godot.Vector2I PublisherOrigin { get; private set; }
    public Godot.Vector2I DeveloperOrigin { get; private set; }
    public Godot.Vector2I CopyrightOrigin { get; private set; }
    public Godot.Vector2I PanelOrigin { get; private set; }
    public Godot.VideoStream IntroVideo { get; private set; }
    public Godot.AudioStream IntroMusic { get; private set; }
    /// <summary>
    /// Each call loads a new stream from the path RetailInstallation gives. The stream is not
    /// cached here.
    /// </summary>
    public Godot.AudioStream EndingMusic() => AudioStreamOggVorbis.LoadFromFile(new RetailInstallation(GlobalRoot).EndingMusic());
    /// <summary>
    /// Only names starting with "effect_" are stored here. Reload and _ExitTree clear it.
    /// </summary>
    private readonly Dictionary<string, Godot.Collections.Dictionary> _effectData = new();
    private readonly Dictionary<string, Godot.Texture2D> _effectTextures = new();
    private readonly Dictionary<string, BitmapFontAsset> _fonts = new(StringComparer.Ordinal);
    /// <summary>
    /// The lettering flag is kept so Rescale can choose font scaling or sprite scaling again for
    /// each texture.
    /// </summary>
    private readonly Dictionary<string, (Godot.ImageTexture Texture, bool Lettering)> _screenTextures = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds template scenes, built once per name. Callers get duplicates from Rig, and the
    /// templates are freed on Reload and on exit.
    /// </summary>
    private readonly Dictionary<string, Godot.Node3D> _rigs = new(StringComparer.Ordinal);
    private FieldContent _field;
    /// <summary>
    /// Built lazily through ??=. A null result is not remembered, so each access retries until the
    /// HUD resources exist.
    /// </summary>
    private HudLettering _hudLettering;

    /// <summary>Where the installation is kept unless the command line names another.</summary>
    public const string DefaultRoot = "user://vagrant-story";

    public override void _Ready() {
        Root = DefaultRoot;
        foreach (var argument in OS.GetCmdlineUserArgs()) {
            // Each matching argument overwrites Root, so the last one wins. For example,
            // "--install-root=D:/vs" gives Root "D:/vs".
            if (argument.StartsWith("--install-root=", StringComparison.Ordinal)) Root = argument["--install-root=".Length..];
        }
        Reload();
        // The lookup runs deferred, after the current call finishes. If no DisplaySettings node
        // exists, nothing subscribes and scaling changes never reach the cached textures.
        Callable.From(() => { if (GetNodeOrNull<DisplaySettings>("/root/DisplaySettings") is { } d) d.AssetScalingChanged += Rescale; }).CallDeferred();
    }

    public override void _ExitTree() {
        IntroMusic?.Dispose();
        IntroVideo?.Dispose();
        IntroMusic = null;
        IntroVideo = null;
        _field = null;
        _effectData.Clear();
        _effectTextures.Clear();
        // Rig templates are plain nodes outside the tree, so they must be freed explicitly.
        foreach (var rig in _rigs.Values) rig.Free();
        _rigs.Clear();
        // Let finalisers release the native handles of dropped resources before Godot exits.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    public string GlobalRoot => ProjectSettings.GlobalizePath(Root);

    /// <summary>A copy of an installed image; an error when the disc has none.</summary>
    public Godot.Image LoadImage(string name) => Field.Image(name)?.ToGodot() ?? throw new InvalidDataException($"The disc has no image {name}.");

    /// <summary>
    /// Creates a new texture on every call; only Texture caches, and only for effect names.
    /// </summary>
    private Godot.Texture2D LoadTexture(string name) => Godot.ImageTexture.CreateFromImage(LoadImage(name));

    /// <summary>
    /// Names with a character_ or weapon_ prefix are checked as models. Any other name counts as
    /// present if the disc has either data or an image under it.
    /// </summary>
    public bool Has(string name) =>
        name.StartsWith("character_", StringComparison.Ordinal) || name.StartsWith("weapon_", StringComparison.Ordinal) ? Field.HasModel(name) : Field.Data(name) is not null || Field.Image(name) is not null;

    /// <summary>The raw bytes of one file on the installed disc.</summary>
    public byte[] Disc(string path) => Field.Read(path);

    public Godot.Texture2D LoadingImage() => LoadTexture("loading");

    /// <summary>
    /// Throws whenever Reload has not run or its last attempt failed.
    /// </summary>
    public FieldContent Field => _field ?? throw new InvalidOperationException("Vagrant Story is not installed.");

    public bool Converted(int zone, int map) => Field.IsCached(zone, map);

    public (byte[] Sequence, byte[] Table) Music(string name) => Field.Music(name) ?? throw new InvalidDataException($"The disc has no music {name}.");

    public bool HasSound(string name) => Field.Sound(name) is not null;

    public (string Path, byte[] Blob, int VoiceId, int Layers, int Samples) Sound(string name) => Field.Sound(name) ?? throw new InvalidDataException($"The disc has no sound {name}.");

    public byte[] EffectSequence(int effect) => Field.EffectSequence(effect);

    /// <summary>
    /// The key uses two uppercase hex digits, so 10 becomes "character_0A". A missing record gives
    /// an empty dictionary instead of an error.
    /// </summary>
    public Godot.Collections.Dictionary Character(int character) => Field.Character($"character_{character:X2}") is var record && record is not null
        ? Parse(record.Value.Definition.ToJsonString())
        : [];

    public int[] SwingSounds => Field.SwingSoundIds();

    /// <summary>
    /// The five disc files are passed in this fixed order. Disc throws through Field when nothing
    /// is installed.
    /// </summary>
    public void Boot(SoundDriver driver) => driver.Boot(Disc("SLUS_010.40"), Disc("SOUND/WAVE0000.DAT"), Disc("SOUND/WAVE0005.DAT"), Disc("SOUND/WAVE0200.DAT"), Disc("SE/EFFECT00.DAT"));

    /// <summary>
    /// Anything that does not parse to a JSON object becomes an InvalidDataException.
    /// </summary>
    private static Godot.Collections.Dictionary Parse(string json) =>
        Json.ParseString(json) is { VariantType: Godot.Variant.Type.Dictionary } value
            ? value.AsGodotDictionary()
            : throw new InvalidDataException("A decoded document could not be read.");

    /// <summary>A texture; effect textures are loaded once and then shared.</summary>
    public Godot.Texture2D Texture(string name) {
        // Non-effect textures are rebuilt on every call. Effect textures are shared after the
        // first load.
        if (!name.StartsWith("effect_", StringComparison.Ordinal)) return LoadTexture(name);
        if (!_effectTextures.TryGetValue(name, out var texture)) _effectTextures[name] = texture = LoadTexture(name);
        return texture;
    }

    /// <summary>
    /// This needs both hud_labels and hud, and the "font" entry of hud must be a non-empty
    /// dictionary. Loading the labels with lettering set makes them follow font scaling and
    /// Rescale.
    /// </summary>
    public HudLettering HudLettering => _hudLettering ??=
        Has("hud_labels") && Has("hud") && Data("hud").TryGetValue("font", out var font) && font.AsGodotDictionary() is { Count: > 0 } fonts ? new(ScreenTexture("hud_labels", true), fonts) : null;

    /// <summary>The decoded definition of a named resource; effect banks are
    /// decoded once and then kept.</summary>
    public Godot.Collections.Dictionary Data(string name) {
        // Only effect_ names hit the cache, so one cached dictionary is shared by every caller.
        // Other names are decoded again on each call.
        if (name.StartsWith("effect_", StringComparison.Ordinal) && _effectData.TryGetValue(name, out var cached)) return cached;
        var data = Parse((Field.Data(name) ?? throw new InvalidDataException($"The disc has no {name}.")).ToJsonString());
        if (name.StartsWith("effect_", StringComparison.Ordinal)) _effectData[name] = data;
        return data;
    }

    public (Godot.Texture2D Texture, Color? Fill)[] Overlay(int id) {
        // Each layer's image comes through ScreenTexture, so it is cached and scaled. A fill of 0,
        // or no fill entry, means no fill colour. Any other value is read as a 16-bit colour with
        // alpha forced to 1.
        var layers = Parse(Field.Overlay(id).ToJsonString())["layers"].AsGodotArray();
        var result = new (Godot.Texture2D, Color?)[layers.Count];
        for (var index = 0; index < layers.Count; index++) {
            var layer = layers[index].AsGodotDictionary();
            var fill = layer.GetValueOrDefault("fill", 0).AsInt32();
            result[index] = (ScreenTexture(layer["image"].AsString()),
                fill == 0 ? null : TitleConversion.ToColor((ushort)fill, false).ToGodot() with { A = 1f });
        }
        return result;
    }

    /// <summary>
    /// Caches one font per asset. Rescale later updates this same FontFile, so callers keep working
    /// with it.
    /// </summary>
    public Godot.FontFile BitmapFont(string asset) => _fonts.TryGetValue(asset, out var cached) ? cached : _fonts[asset] = LoadFont(asset);

    private BitmapFontAsset LoadFont(string asset) {
        using var definition = JsonDocument.Parse((Field.Data(asset) ?? throw new InvalidDataException($"The disc has no {asset}.")).ToJsonString());
        // The definition's "texture" property names the glyph image. The font is built at the
        // FontScaling factor, or at 1 when there is no DisplaySettings node.
        using var image = LoadImage(definition.RootElement.GetProperty("texture").GetString());
        var settings = GetNodeOrNull<DisplaySettings>("/root/DisplaySettings");
        BitmapFontAsset font;
        try {
            font = BitmapFontAsset.Load(definition.RootElement, image, settings?.FontScaling.Factor ?? 1);
        } catch (Exception exception) when (exception is ArgumentException or KeyNotFoundException or InvalidOperationException) {
            throw new InvalidDataException($"The installed font {asset} could not be read: {exception.Message}");
        }
        var size = font.FixedSize;
        // U+200A (hair space) gets a one-pixel advance and a zero glyph size at the font's fixed
        // size.
        font.SetGlyphAdvance(0, size, 0x200a, new Vector2(1f, 0f));
        font.SetGlyphSize(0, new(size, 0), 0x200a, Vector2.Zero);
        return font;
    }

    /// <summary>A decoded screen resource when the disc carries one, else nothing at all.</summary>
    public Godot.Texture2D ScreenTextureIfAny(string name) {
        // Only IO and invalid-data errors turn into null. The InvalidOperationException that Field
        // throws when nothing is installed still propagates.
        try { return ScreenTexture(name); } catch (Exception exception) when (exception is IOException or InvalidDataException) { return null; }
    }

    /// <summary>
    /// A decoded screen resource as a texture, enlarged for the chosen font
    /// or sprite scaling but drawn at its original size. It is kept so a
    /// later change of scaling can update it in place.
    /// </summary>
    public Godot.Texture2D ScreenTexture(string name, bool lettering = false) {
        // A cache hit ignores the lettering argument, so the first request for a name decides
        // which scaling it follows.
        if (_screenTextures.TryGetValue(name, out var cached)) return cached.Texture;
        var texture = new Godot.ImageTexture();
        Enlarge(texture, name, lettering);
        _screenTextures[name] = (texture, lettering);
        return texture;
    }

    private void Enlarge(Godot.ImageTexture texture, string name, bool lettering) {
        using var source = LoadImage(name);
        var scaling = GetNodeOrNull<DisplaySettings>("/root/DisplaySettings") is { } settings
            ? (lettering ? settings.FontScaling : settings.SpriteScaling)
            : TextureScaling.Original;
        if (scaling.Enlarges) {
            using var enlarged = scaling.Apply(source);
            texture.SetImage(enlarged);
        } else {
            texture.SetImage(source);
        }
        // The size override keeps the layout size unchanged. A 64×32 image enlarged twice holds
        // 128×64 pixels but still draws as 64×32.
        texture.SetSizeOverride(source.GetSize());
    }

    /// <summary>The font and sprite scale was chosen after a texture already
    /// existed: enlarge the existing textures in place and regenerate the
    /// resizable bitmap fonts without rebuilding their callers' nodes.</summary>
    private void Rescale() {
        // The new pixels go into the same ImageTexture objects, so nodes already holding them
        // update without being rebuilt.
        foreach (var (name, stored) in _screenTextures) Enlarge(stored.Texture, name, stored.Lettering);
        // A fresh font is built at the new factor. Only its texture image and glyph UV rects are
        // copied into the cached font at its fixed size, and the fresh font is then disposed.
        foreach (var (asset, resource) in _fonts) using (var fresh = LoadFont(asset)) {
            var size = resource.FixedSize;
            var sizeKey = new Vector2I(size, 0);
            resource.SetTextureImage(0, sizeKey, 0, fresh.GetTextureImage(0, sizeKey, 0));
            foreach (var code in fresh.GetGlyphList(0, sizeKey)) resource.SetGlyphUVRect(0, sizeKey, code, fresh.GetGlyphUVRect(0, sizeKey, code));
        }
    }

    public Godot.Node3D Rig(string name) {
        // The template is built only once per name. Every caller gets a duplicate of it.
        if (!_rigs.TryGetValue(name, out var scene)) _rigs[name] = scene = BuildRig(name);
        var instance = (Godot.Node3D)scene.Duplicate();
        // Material parameters are local to each actor, so every copy gets its
        // own meshes and materials.
        foreach (var child in instance.FindChildren("*", nameof(Godot.MeshInstance3D), true, false)) {
            if (child is Godot.MeshInstance3D mesh && mesh.Mesh is Godot.ArrayMesh array) {
                // The mesh and each surface material are duplicated, so changing one actor's
                // material leaves the shared template and other actors unchanged.
                var copy = (Godot.ArrayMesh)array.Duplicate();
                for (var surface = 0; surface < copy.GetSurfaceCount(); surface++)
                    if (copy.SurfaceGetMaterial(surface) is { } material) copy.SurfaceSetMaterial(surface, (Godot.Material)material.Duplicate());
                mesh.Mesh = copy;
            }
        }
        return instance;
    }

    private Godot.Node3D BuildRig(string name) {
        // A weapon_ prefix reads a weapon model. Any other name reads the character record's model
        // and throws if that record or model is missing.
        var model = name.StartsWith("weapon_", StringComparison.Ordinal)
            ? Field.Weapon(name)
            : Field.Character(name)?.Model ?? throw new InvalidDataException($"The disc has no model for {name}.");
        using var document = new GltfDocument();
        using var state = new GltfState();
        // The glTF is loaded from the byte buffer with an empty base path. A failed load, or a
        // root that is not a Node3D, is reported as unreadable.
        if (document.AppendFromBuffer(model, "", state) != Error.Ok || document.GenerateScene(state) is not Godot.Node3D scene)
            throw new InvalidDataException($"The installed {name} could not be read.");
        // Only characters carry a looping list. For weapons the list is null, so every animation
        // loops.
        var looping = name.StartsWith("weapon_", StringComparison.Ordinal) ? null : Field.Character(name)?.Definition["looping"]?.AsArray();
        foreach (var player in scene.FindChildren("*", nameof(Godot.AnimationPlayer), true, false))
            foreach (var animation in ((Godot.AnimationPlayer)player).GetAnimationList()) {
                var loops = looping is null;
                // With a list, an animation loops only if its name appears there. With the list
                // ["idle"], idle becomes Linear and attack becomes None.
                if (looping is not null) foreach (var entry in looping) loops |= entry?.GetValue<string>() == animation.ToString();
                ((Godot.AnimationPlayer)player).GetAnimation(animation).LoopMode = loops ? Godot.Animation.LoopModeEnum.Linear : Godot.Animation.LoopModeEnum.None;
            }
        foreach (var child in scene.FindChildren("*", nameof(Godot.MeshInstance3D), true, false)) {
            if (((Godot.MeshInstance3D)child).Mesh is not Godot.ArrayMesh mesh) continue;
            for (var surface = 0; surface < mesh.GetSurfaceCount(); surface++)
                if (mesh.SurfaceGetMaterial(surface) is Godot.StandardMaterial3D material) {
                    // Trailing digits are stripped from the material name, so "add3" becomes
                    // "add". That gives alpha transparency, additive blending and no depth writes;
                    // other names are left alone.
                    var source = material.ResourceName.TrimEnd("0123456789".ToCharArray());
                    if (source is "mix" or "add" or "subtract") {
                        material.Transparency = Godot.BaseMaterial3D.TransparencyEnum.Alpha;
                        material.BlendMode = source switch { "add" => Godot.BaseMaterial3D.BlendModeEnum.Add, "subtract" => Godot.BaseMaterial3D.BlendModeEnum.Sub, _ => Godot.BaseMaterial3D.BlendModeEnum.Mix };
                        material.DepthDrawMode = Godot.BaseMaterial3D.DepthDrawModeEnum.Disabled;
                    }
                    // Surfaces with vertex colours use them as albedo. The albedo colour of 2
                    // multiplies them by two and keeps the existing alpha.
                    if (mesh.SurfaceGetMaterial(surface) is Godot.StandardMaterial3D textured && ((long)mesh.SurfaceGetFormat(surface) & (long)Godot.Mesh.ArrayFormat.FormatColor) != 0) {
                        textured.VertexColorUseAsAlbedo = true;
                        textured.VertexColorIsSrgb = true;
                        textured.AlbedoColor = new Godot.Color(2f, 2f, 2f, textured.AlbedoColor.A);
                    }
                }
        }
        return scene;
    }

    /// <summary>
    /// A scene's layout with the images it names loaded as mipmapped Godot
    /// textures, keyed as the layout keys them.
    /// </summary>
    public (Godot.Collections.Dictionary Layout, Godot.Collections.Dictionary Textures) Room(string name) {
        // Loads the layout through Data, so an effect_ name would come from the cache. Every other
        // part is built fresh on each call.
        var layout = Data(name);
        var textures = new Godot.Collections.Dictionary();
        foreach (var pair in layout.GetValueOrDefault("textures", new Godot.Collections.Dictionary()).AsGodotDictionary()) {
            var image = LoadImage(pair.Value.AsString());
            // Each image named in the layout's "textures" map gets mipmaps before becoming a new
            // texture, stored under the layout's key.
            image.GenerateMipmaps();
            textures[pair.Key] = Godot.ImageTexture.CreateFromImage(image);
        }
        return (layout, textures);
    }

    public void Reload() {
        // Caches are cleared before anything is reloaded, so nothing decoded from an earlier root
        // survives.
        _field = null;
        _effectData.Clear();
        _effectTextures.Clear();
        foreach (var rig in _rigs.Values) rig.Free();
        _rigs.Clear();
        try {
            _field = new FieldContent(GlobalRoot, new GodotAssetBackend());
            var layout = Field.Data("title_layout");
            Publisher = LoadTexture("publisher");
            Developer = LoadTexture("developer");
            TitleBackground = LoadTexture("title_background");
            TitlePanel = LoadTexture("title_panel");
            TitleCopyright = LoadTexture("title_copyright");
            // Reads a point stored as a two-element [x, y] array.
            Vector2I Point(System.Text.Json.Nodes.JsonNode node) => new((int)node[0], (int)node[1]);
            PublisherOrigin = Point(layout["publisher_origin"]);
            DeveloperOrigin = Point(layout["developer_origin"]);
            CopyrightOrigin = Point(layout["copyright_origin"]);
            PanelOrigin = Point(layout["panel_origin"]);
            var palettes = layout["palettes"].AsArray();
            TitlePalettes = new ushort[palettes.Count][];
            for (var index = 0; index < palettes.Count; index++) {
                var colours = palettes[index].AsArray();
                TitlePalettes[index] = new ushort[colours.Count];
                // Each palette entry is read as an int and narrowed to 16 bits, so 32768 becomes
                // 0x8000.
                for (var colour = 0; colour < colours.Count; colour++) TitlePalettes[index][colour] = (ushort)(int)colours[colour];
            }
            // The count of the layout's "words" array decides how many title_word_N and
            // title_glow_N resources are loaded, starting from 0.
            var words = layout["words"].AsArray().Count;
            TitleWords = new Godot.Image[words];
            TitleGlows = new Godot.Texture2D[words];
            TitleGlowOrigins = new Godot.Vector2I[words];
            for (var index = 0; index < words; index++) {
                TitleWords[index] = LoadImage($"title_word_{index}");
                // Word images are forced to single-channel luminance whatever format the disc
                // image has.
                if (TitleWords[index].GetFormat() != Godot.Image.Format.L8) TitleWords[index].Convert(Godot.Image.Format.L8);
                TitleGlows[index] = LoadTexture($"title_glow_{index}");
                var glow = layout["glows"][index];
                // Glow origins come from the "glows" entry at the same index, with "x" and "y"
                // keys.
                TitleGlowOrigins[index] = new((int)glow["x"], (int)glow["y"]);
            }
            Field.DiscFile("MOV/TITLE.STR");
            var (movie, music) = new RetailInstallation(GlobalRoot).IntroMovie();
            IntroVideo = new Godot.VideoStreamTheora { File = movie };
            IntroMusic = Godot.AudioStreamOggVorbis.LoadFromFile(music);
            // If the ending music file is missing, this throws before Failure is cleared, so the
            // installation counts as not installed.
            if (!System.IO.File.Exists(Path.Combine(GlobalRoot, "disc", "ENDING/ENDING.XA"))) throw new InvalidDataException("This older installation omits the ending music. Install again from your US disc.");
            Failure = "";
        } catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or NullReferenceException or InvalidOperationException or FormatException) {
            // Field and the effect caches are reset. The rigs were already freed at the start of
            // Reload.
            _field = null;
            _effectData.Clear();
            _effectTextures.Clear();
            Failure = exception.Message;
        }
    }

}
