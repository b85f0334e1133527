namespace Solderen.Games.Vagrant.Field;

using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Numerics;
using CalnoDex.World;

/// Runtime weather: a shared particle emitter for rain, snow, ashes and
/// one-shot embers. All fields preserve their extracted units; presentation
/// converts to presenter metres only immediately before submitting line
/// primitives.
public sealed class WeatherState
{
    /// Maximum weather particles in a presentation.
    private const int MaximumDrops = 128;
    /// <summary>
    /// Fixed pool; Start clamps _capacity to MaximumDrops, so every index used by Respawn and Step
    /// stays in range.
    /// </summary>
    private readonly Vector3[] _drops = new Vector3[MaximumDrops];
    private readonly float[] _emberSpeeds = new float[MaximumDrops];
    /// <summary>
    /// A fixed seed gives the same spawn and drift sequence on every run.
    /// </summary>
    private readonly Random _random = new(23063);
    private readonly List<WeatherStreak> _streaks = [];
    private readonly List<PortableLine> _lines = [];
    private int _type;
    private int _capacity;
    private int _tick;
    private int _frames;
    private int _time;
    /// <summary>
    /// Current drift direction (+1 or -1) per parameter: index 0 yaw, 1 intensity, 2 pitch.
    /// </summary>
    private readonly int[] _steps = [1, 1, 1];
    /// <summary>
    /// Drift rate 0..3 picks a mask, so a parameter steps once every 16, 32, 64 or 128 frames.
    /// </summary>
    private static readonly int[] DriftMasks = [0x0F, 0x1F, 0x3F, 0x7F];
    private float _intensity;
    private float _yaw;
    private float _pitch;
    private (float Intensity, float Yaw, float Pitch) _from;
    private (float Intensity, float Yaw, float Pitch) _to;
    private WeatherRoomConfig? _room;
    private int _areaX;
    private int _areaZ;
    private int _areaW;
    private int _areaH;

    /// Whether the current room's weather parameters drift over time.
    public bool Drifting = true;
    public IReadOnlyList<WeatherStreak> Streaks => _streaks;
    /// Clears the previous portable snapshot, then converts every streak to a
    /// line primitive in presenter metres and submits them as one batch.
    public void PresentTo(IPortableFieldPresentation? field, float unitsPerMetre, uint layerMask)
    {
        if (field is null) return;
        _lines.Clear();
        float metreScale = 1f / unitsPerMetre;
        foreach (WeatherStreak streak in _streaks)
        {
            // Y and Z are negated on the way to presenter axes, so extracted Y grows downward.
            // Head and tail must be flipped alike.
            Vector3 head = new(streak.Head.X * metreScale, -streak.Head.Y * metreScale, -streak.Head.Z * metreScale);
            Vector3 tail = new(streak.Tail.X * metreScale, -streak.Tail.Y * metreScale, -streak.Tail.Z * metreScale);
            _lines.Add(new PortableLine(head, tail, streak.BrightColour, streak.DimColour));
        }
        // AsSpan views the list's backing array without copying, so _lines must not change while
        // the span is in use.
        field.DrawLines("weather", System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_lines), true, layerMask);
    }

    /// Enters a room: starts or stops weather, establishes the spawn area and
    /// snaps the drift parameters to initial values.
    public void Room(WeatherRoomConfig? weather)
    {
        _room = weather;
        // The area is zeroed before the null check, so a null config leaves no area and Start
        // yields zero capacity.
        _areaX = _areaZ = _areaW = _areaH = 0;
        _type = 0;
        _capacity = 0;
        _streaks.Clear();
        if (weather is not { } config) return;
        _areaX = config.AreaX;
        _areaZ = config.AreaZ;
        _areaW = config.AreaWidth;
        _areaH = config.AreaHeight;
        // _capacity was just zeroed, so Start always respawns. Zero frames snaps drift values to
        // the low ends.
        Start(config.Type, config.IntensityLow, config.DirectionLow, config.PitchLow, 0);
    }

    /// Builds a room by parsing the reference weather object.
    public void LoadRoomFromJson(JsonObject weather)
    {
        // Without a four-entry area array the room has no weather.
        if (weather is null || weather["area"] is not JsonArray area || area.Count < 4)
        {
            Room(null);
            return;
        }

        JsonArray? rates = weather["rates"] as JsonArray;

        (int intensityLow, int intensityHigh) = Range("intensity");
        (int directionLow, int directionHigh) = Range("direction");
        (int pitchLow, int pitchHigh) = Range("pitch");

        Room(new WeatherRoomConfig(weather["type"]?.GetValue<int>() ?? 0, area[0]?.GetValue<int>() ?? 0, area[1]?.GetValue<int>() ?? 0, area[2]?.GetValue<int>() ?? 0, area[3]?.GetValue<int>() ?? 0, intensityLow, intensityHigh, directionLow, directionHigh, pitchLow, pitchHigh, Rate(0), Rate(1), Rate(2)));
        (int, int) Range(string key)
        {
            JsonArray? range = weather[key] as JsonArray;
            if (range is null || range.Count < 2) return (0, 0);
            int a = range[0]?.GetValue<int>() ?? 0, b = range[1]?.GetValue<int>() ?? 0;
            // Ends are ordered because Math.Clamp in Drift throws when low exceeds high.
            return (Math.Min(a, b), Math.Max(a, b));
        }
        // A missing rate defaults to 3, the slowest mask (every 128 frames).
        int Rate(int i) => rates is null || i >= rates.Count ? 3 : rates[i]?.GetValue<int>() ?? 3;
    }

    /// Changes weather by EE script: sets kind, intensity and direction, gliding
    /// over the supplied frame count.
    public void Set(int kind, int intensity, int direction, int pitch, int frames) => Start(kind, intensity, direction, pitch, frames);

    /// Removes all weather from the scene.
    public void Clear()
    {
        _type = 0;
        _capacity = 0;
        _room = null;
        _streaks.Clear();
    }

    /// (Re)starts weather with new parameters. Switching between weather kinds,
    /// or starting from nothing, resets presentation capacity and spawns every
    /// particle at a random height.
    private void Start(int kind, int intensity, int direction, int pitch, int frames)
    {
        // Keeping the same kind keeps the particles and only retargets the glide.
        if (kind != _type || _capacity == 0)
        {
            _type = kind;
            // Density follows the area measured in 128-unit cells; embers use
            // half as many cells per particle.
            int unitsPerCell = Math.Max(0, _areaW / MaximumDrops) * Math.Max(0, _areaH / MaximumDrops);
            _capacity = kind == 0 || _areaW <= 0 || _areaH <= 0 ? 0 : Math.Clamp(unitsPerCell / (kind == 4 ? 2 : 4), 4, MaximumDrops);
            for (int i = 0; i < _capacity; i++) Respawn(i, true);
        }
        // The glide starts from the current values, so an interrupted glide continues without a
        // jump.
        _from = (_intensity, _yaw, _pitch);
        _to = (intensity, direction, pitch);
        _tick = 0;
        _frames = frames;
        if (frames == 0)
        {
            (_intensity, _yaw, _pitch) = _to;
        }
    }

    private float NextRange(float min, float max) => min + (float)_random.NextDouble() * (max - min);

    /// Moves one particle to a fresh position in the weather area.
    private void Respawn(int i, bool anywhere)
    {
        // Max(1, …) keeps the range non-empty for zero or negative sizes.
        float x = _areaX + NextRange(0, Math.Max(1, _areaW));
        float z = _areaZ + NextRange(0, Math.Max(1, _areaH));
        // Rain spawns anywhere up to the floor at Y 0 initially, and afterwards only in the top
        // band. Embers start low and rise to lower Y.
        float y = _type == 4 ? NextRange(512f, 1024f) : (anywhere ? NextRange(-2560f, 0f) : NextRange(-2560f, -2048f));
        _drops[i] = new Vector3(x, y, z);
        // Ember speeds are 16..46 units per frame.
        _emberSpeeds[i] = (_random.Next(0, 16) + 8) * 2;
    }

    /// Advances weather one frame: glides parameters and recycles particles
    /// that have fallen below the floor.
    public void Step()
    {
        // 4096 units make a full turn, so 1024 is a quarter turn.
        static float Unit(float h) => h * MathF.Tau / 4096f;
        _time++;
        // A glide takes priority; drift resumes only after it ends.
        if (_tick < _frames)
        {
            _tick++;
            // t reaches exactly 1 on the last frame, so the target values are hit exactly.
            float t = _tick / (float)_frames;
            _intensity = _from.Intensity + (_to.Intensity - _from.Intensity) * t;
            _yaw = _from.Yaw + (_to.Yaw - _from.Yaw) * t;
            _pitch = _from.Pitch + (_to.Pitch - _from.Pitch) * t;
        }
        else if (Drifting && _room is WeatherRoomConfig room)
        {
            Drift(room);
        }

        // Intensity 2 clamps to 12, giving 21 per frame; intensity 15 gives 90 * 1.75 = 157.5.
        float speed = Math.Clamp(_intensity * 6f, 12f, 90f) * 1.75f;
        // Yaw 0 and pitch 0 give (0, 0, -speed). Pitch 1024 gives (0, speed, 0), straight down.
        Vector3 wind = new Vector3(MathF.Sin(Unit(_yaw)) * MathF.Cos(Unit(_pitch)), MathF.Sin(Unit(_pitch)), -MathF.Cos(Unit(_yaw)) * MathF.Cos(Unit(_pitch))) * speed;
        // Intensity 10 shows 80 particles if capacity allows. Particles past the count freeze and
        // resume when the count rises.
        int count = _type == 0 ? 0 : Math.Min(_capacity, Math.Max((int)(_intensity * 8), 4));
        _streaks.Clear();
        for (int i = 0; i < count; i++)
        {
            if (_type == 4)
            {
                _drops[i].Y -= _emberSpeeds[i];
                if (_drops[i].Y < -1024) Respawn(i, false);
                // The tail sits 192 units below the rising head.
                _streaks.Add(new WeatherStreak(_drops[i], _drops[i] + new Vector3(0, 192, 0), true));
            }
            else
            {
                _drops[i] += wind;
                if (_drops[i].Y > 0) Respawn(i, false);
                // The tail is the previous position, so a streak spans one frame of travel.
                _streaks.Add(new WeatherStreak(_drops[i], _drops[i] - wind, false));
            }
        }
    }

    private void Drift(WeatherRoomConfig room)
    {
        int Mask(int rate) => DriftMasks[Math.Clamp(rate, 0, 3)];
        void Tick(ref float value, int low, int high, int rate, int step, int offset)
        {
            // Offsets 0, 30 and 60 are distinct under every mask, so parameters with equal rates
            // never step on the same frame.
            if (((_time + offset) & Mask(rate)) != 0) return;
            // There is a 3 in 8 chance to reverse this parameter's direction.
            if (_random.Next(0, 8) < 3)
            {
                _steps[step] = -_steps[step];
            }
            value = Math.Clamp(value + _steps[step], low, high);
        }
        Tick(ref _yaw, room.DirectionLow, room.DirectionHigh, room.RateDirection, 0, 0);
        Tick(ref _pitch, room.PitchLow, room.PitchHigh, room.RatePitch, 2, 30);
        Tick(ref _intensity, room.IntensityLow, room.IntensityHigh, room.RateIntensity, 1, 60);
    }
}
