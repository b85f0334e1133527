/*
 * Wraps an effect definition parsed from JSON in a controller that is built on first use, and
 * hands each frame's output to a field presentation. The constructor parses the definition and
 * collects page images through the optional texture callback. The first call to Tick, StartPart or
 * Clear builds the controller from the settings held at that moment. The first Tick that finds a
 * Presentation registers the atlas and page textures under names derived from this instance's
 * unique key. Mode, NearLimit and Projection are cached before the controller exists and forwarded
 * after.
 */
using System.Numerics;
using System.Text.Json.Nodes;
using CalnoDex.Imaging;
using CalnoDex.World;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Field;

/// <summary>An effect script clip presented over the field, driven through its effect
/// controller and drawn through the portable field presentation.</summary>
public sealed class FieldEffect : IDisposable
{
    public const float VisibleLines = 224f;
    /// <summary>
    /// Used both for the empty draw in Clear and for every PresentTo call in Tick, so both target
    /// the same layer.
    /// </summary>
    public const uint DefaultEffectLayer = 0x80000;
    /// <summary>
    /// Shared by all instances; Interlocked keeps every key distinct even when effects are created
    /// on several threads, giving "effect1", "effect2" and so on.
    /// </summary>
    static int _effectCount;
    readonly RasterImage? _atlas;
    EffectController? _controller;
    readonly Random _random = new();
    readonly EffectDefinition _definition;
    readonly EffectEntity _source;
    readonly List<EffectEntity> _targets;
    readonly int _entry;
    /// <summary>
    /// Filled during parsing by the constructor's texture callback, one entry per asset the parser
    /// reports, possibly null; entry i is texture number i + 1 in the controller's size lookup.
    /// </summary>
    readonly List<RasterImage?> _pageImages = [];
    /// <summary>
    /// Kept index-aligned with _pageImages by storing null for missing images, so page i always
    /// maps to entry i.
    /// </summary>
    readonly List<string?> _pageTextureIds = [];
    readonly List<EffectTriangle> _triangles = [];
    readonly string _key = "effect" + Interlocked.Increment(ref _effectCount);
    string? _atlasId;
    /// <summary>
    /// Set before registering so textures are registered with a presentation only once.
    /// </summary>
    bool _texturesRegistered;
    public IPortableFieldPresentation? Presentation;
    int _mode;
    float _nearLimit;
    float _projection;
    public required FieldContent Content { get; init; }
    public Func<int, IEffectActor>? Slot { get; init; }
    public Func<IEnumerable<IEffectActor>>? Bystanders { get; init; }
    public Func<(Vector3 Eye, Vector3 Target, float Projection)>? Camera { get; init; }
    public Action? Released;
    public Action<IEffectActor, int, Vector3, int>? ColourShift;
    public Action<byte[]>? Rumble;
    public Action<string, Vector3?>? Sound;
    public Action<int>? Sequence;
    public Action? SequenceEnded;
    public Action<int, Vector3, int>? SkyShift;
    public Action<IEffectActor, int, int, bool>? Trail;
    public Action<Vector3>? RevealTrap;
    public Action<IEffectActor, int>? WeaponGlow;
    public Action<int>? HoldPlatforms;
    public Action<IEffectActor, int>? ActorSound;
    public FieldEffect(JsonObject data, RasterImage? atlas, EffectEntity source,
        List<EffectEntity> targets, int entry = 0, Func<string, RasterImage?>? texture = null,
        bool armed = false)
    {
        Armed = armed; _entry = entry; _atlas = atlas; _source = source; _targets = targets;
        // Without a texture loader the parser gets no callback and _pageImages stays empty; the
        // parser's first callback argument is ignored.
        _definition = EffectDefinition.FromJson(data, texture == null ? null : (_, asset) => _pageImages.Add(texture(asset)));
    }

    /// <summary>
    /// Box-Muller transform: NextDouble is in [0, 1), so 1 - NextDouble is in (0, 1], and the 1e-7
    /// floor keeps Log away from zero.
    /// </summary>
    float NextGaussian()
    {
        // Box-Muller, unit normal.
        var u1 = Math.Max(1e-7, 1 - _random.NextDouble()); var u2 = 1 - _random.NextDouble();
        return (float)(Math.Sqrt(-2 * Math.Log(u1)) * Math.Sin(2 * Math.PI * u2));
    }
    /// <summary>
    /// Builds the controller once and reuses it. Texture sizes use 1-based numbers: tex 1 with a
    /// 64x32 page gives (64, 32), while 0, out-of-range or null pages give (1, 1). The integer draw
    /// includes max: (2, 5) calls Next(2, 6) and yields 2..5, and min &gt;= max returns min without
    /// drawing.
    /// </summary>
    EffectController EnsureController() => _controller ??= new EffectController(_definition, _source, _targets, _entry, Armed,
        tex => { var texture = tex > 0 && tex - 1 < _pageImages.Count ? _pageImages[tex - 1] : null; return texture == null ? Vector2.One : new Vector2(texture.Width, texture.Height); },
        (min, max) => min >= max ? min : _random.Next(min, max + 1),
        () => _random.NextSingle(),
        NextGaussian)
    {
        // Content, Slot, Bystanders and Camera are copied now. The event lambdas below read this
        // object's fields when they run, so handlers assigned after the controller exists still
        // fire, and unset ones are skipped.
        Content = Content,
        Mode = _mode, NearLimit = _nearLimit, Projection = _projection,
        Slot = Slot, Bystanders = Bystanders, Camera = Camera,
        Released = () => Released?.Invoke(),
        ColourShift = (a, op, ch, fade) => ColourShift?.Invoke(a, op, ch, fade),
        Rumble = en => Rumble?.Invoke(en),
        Sound = (n, pos) => Sound?.Invoke(n, pos),
        Sequence = id => Sequence?.Invoke(id),
        SkyShift = (op, ch, fade) => SkyShift?.Invoke(op, ch, fade),
        Trail = (a, b, st, on) => Trail?.Invoke(a, b, st, on),
        RevealTrap = pos => RevealTrap?.Invoke(pos),
        WeaponGlow = (a, grey) => WeaponGlow?.Invoke(a, grey),
        HoldPlatforms = f => HoldPlatforms?.Invoke(f),
        ActorSound = (a, id) => ActorSound?.Invoke(a, id)
    };
    public void StartPart(int part) => EnsureController().StartPart(part);
    /// <summary>
    /// After clearing the controller, sends an empty triangle list under this effect's key on the
    /// default layer, so the presentation gets no triangles for it.
    /// </summary>
    public void Clear() { EnsureController().Clear(); Presentation?.DrawTriangles(_key, ReadOnlySpan<PortableTriangle>.Empty, DefaultEffectLayer, 0); }
    public bool Armed { get; }
    public bool Disposed { get; private set; }

    /// <summary>The script-driven clip has finished; false while no controller exists.</summary>
    public bool Finished => _controller?.Finished ?? false;

    /// <summary>
    /// Does nothing once disposed. Otherwise it builds the controller even when Presentation is
    /// null and waits to register textures until a presentation is present.
    /// </summary>
    public void Tick()
    {
        if (Disposed)
            return;

        var controller = EnsureController();
        if (!_texturesRegistered && Presentation != null)
        {
            _texturesRegistered = true;
            if (_atlas != null)
            {
                _atlasId = _key + "_atlas";
                Presentation.RegisterTexture(_atlasId, _atlas);
            }

            for (var i = 0; i < _pageImages.Count; i++)
            {
                var texture = _pageImages[i];
                if (texture == null)
                {
                    _pageTextureIds.Add(null);
                    continue;
                }

                // Page names follow the page index, for example "effect3_p0"; null pages get no
                // name, and their slot stays null.
                var id = $"{_key}_p{i}";
                Presentation.RegisterTexture(id, texture);
                _pageTextureIds.Add(id);
            }
        }

        // A property cannot be passed by ref, so the peak goes through a local that PresentTo may
        // raise and is then copied back.
        var mostQuads = MostQuads;
        controller.PresentTo(Presentation, _key, _atlasId, _pageTextureIds,
            _atlas is { } atlas
                ? (u, v) =>
                {
                    // Nearest texel sample of the atlas.
                    var x = Math.Clamp((int)(u * atlas.Width), 0, atlas.Width - 1);
                    var y = Math.Clamp((int)(v * atlas.Height), 0, atlas.Height - 1);
                    // Treats the atlas as 4 bytes per pixel. For example, x 3, y 2 on a 64-wide
                    // atlas gives offset (2 * 64 + 3) * 4 = 524. Reads past the pixel array return
                    // white, and u = 1 on a 64-wide atlas clamps to column 63.
                    var offset = (y * atlas.Width + x) * 4;
                    return offset + 2 >= atlas.Pixels.Length
                        ? Vector3.One
                        : new Vector3(atlas.Pixels[offset], atlas.Pixels[offset + 1], atlas.Pixels[offset + 2]) / 255f;
                }
                : null,
            VisibleLines, DefaultEffectLayer, _triangles, ref mostQuads);
        MostQuads = mostQuads;
    }

    /// <summary>Removes the effect's triangles from the presentation and, when the sequence
    /// had started, reports that it ended.</summary>
    public void Dispose()
    {
        // A second call returns here, so triangles are removed and SequenceEnded fires at most
        // once.
        if (Disposed)
            return;

        Disposed = true;
        Presentation?.RemoveTriangles(_key);
        if (SequenceStarted)
            SequenceEnded?.Invoke();
    }
    /// <summary>The controller's idle state; before it exists, whether the effect was armed.</summary>
    public bool Idle => _controller?.Idle ?? Armed;
    public int Ticks => _controller?.Ticks ?? 0;
    /// <summary>The largest quad count drawn in any one frame.</summary>
    public int MostQuads { get; private set; }
    /// <summary>The largest shake the effect imposed; 0 without a controller.</summary>
    public float MostShake => _controller?.MostShake ?? 0f;
    /// <summary>Whether the sequence got past its opening wait; false without a controller.</summary>
    public bool SequenceStarted => _controller?.SequenceStarted ?? false;
    public bool Struck => _controller?.Struck ?? false;
    /// <summary>
    /// Getters prefer the controller's value. Setters always cache the value so a controller built
    /// later starts with it, and forward it to an existing controller; the next two properties work
    /// the same way.
    /// </summary>
    public int Mode { get => _controller?.Mode ?? _mode; set { _mode = value; if (_controller != null) _controller.Mode = value; } }
    public float NearLimit { get => _controller?.NearLimit ?? _nearLimit; set { _nearLimit = value; if (_controller != null) _controller.NearLimit = value; } }
    public float Projection { get => _controller?.Projection ?? _projection; set { _projection = value; if (_controller != null) _controller.Projection = value; } }
    /// <summary>The camera frame the effect places against; null without a controller.</summary>
    public (Vector3 Eye, Vector3 Target, float Projection)? View => _controller?.View;
    public Vector4 Shake => _controller?.Shake ?? Vector4.Zero;
}
