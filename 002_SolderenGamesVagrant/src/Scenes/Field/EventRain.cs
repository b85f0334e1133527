/*
 * Simulates and draws a field weather effect of up to 128 drops inside a rectangular area. Room
 * loads settings from a weather dictionary and applies them at once, while Set starts a timed
 * blend toward new values. Step runs once per tick: it advances the blend or the random drift,
 * moves the drops, and rebuilds the line list that Draw hands to the scene. Type 0 shows nothing,
 * type 4 falls straight down, and the other types move along a wind vector built from intensity,
 * yaw and pitch.
 */
using Godot;
using System;
using System.Collections.Generic;
using GodotArray = Godot.Collections.Array;
using GodotDictionary = Godot.Collections.Dictionary;
using GodotNode = Godot.Node;
using FieldScene = CalnoDex.World.FieldScene;

namespace Solderen.Games.Vagrant.Scenes.Field;

public sealed class EventRain
{
	private const int MaximumDrops = 128;
	private readonly Vector3[] _drops = new Vector3[MaximumDrops];
	private readonly Vector3[] _speeds = new Vector3[MaximumDrops];
	private readonly RandomNumberGenerator _random = new() { Seed = 23063 };
	private readonly List<CalnoDex.World.FieldLine> _lines = new();
	/// <summary>
	/// Drift direction (+1 or -1) for each parameter, indexed 0 yaw, 1 intensity, 2 pitch; Drift
	/// flips these signs at random.
	/// </summary>
	private int[] _steps = { 1, 1, 1 };
	private int _type, _capacity, _tick, _frames, _time;
	private float _intensity, _yaw, _pitch;
	private (float Intensity, float Yaw, float Pitch) _from, _to;
	private Rect2I _area;
	private GodotDictionary _room;
	public FieldScene Scene;
	public bool Drifting = true;

	public void Room(GodotDictionary weather)
	{
		_room = weather;
		_area = new();
		_type = 0;
		_capacity = 0;
		if (weather == null)
		{
			Draw();
			return;
		}
		var area = weather["area"].AsGodotArray();
		// The area array is x, y, width, height, and Respawn maps the rectangle's Y axis to world
		// Z.
		_area = new Rect2I(area[0].AsInt32(), area[1].AsInt32(), area[2].AsInt32(), area[3].AsInt32());
		int kind = weather["type"].AsInt32();
		// Only the low end of each range becomes the starting value, and frames 0 applies it
		// immediately.
		Range("intensity", out int i1, out _);
		Range("direction", out int i2, out _);
		Range("pitch", out int i3, out _);
		Start(kind, i1, i2, i3, 0);
	}

	private void Range(string key, out int low, out int high)
	{
		low = high = 0;
		// A missing key or a non-array value leaves both bounds at 0, so drift then clamps that
		// parameter to 0.
		if (_room?.GetValueOrDefault(key).VariantType != Variant.Type.Array)
			return;
		var values = _room[key].AsGodotArray();
		low = Math.Min(values[0].AsInt32(), values[1].AsInt32());
		high = Math.Max(values[0].AsInt32(), values[1].AsInt32());
	}

	private void Start(int kind, int intensity, int direction, int pitch, int frames)
	{
		if (kind != _type || _capacity == 0)
		{
			_type = kind;
			// For a 2048 by 2048 area, factor is 16*16=256, which gives 64 drops (256/4), or 128
			// for type 4 (256/2); the result is clamped to 4..128.
			int factor = Math.Max(0, _area.Size.X / MaximumDrops) * Math.Max(0, _area.Size.Y / MaximumDrops);
			_capacity = kind == 0 || _area.Size.X <= 0 || _area.Size.Y <= 0
				? 0 : Math.Clamp(factor / (kind == 4 ? 2 : 4), 4, MaximumDrops);
			for (int i = 0; i < _capacity; i++)
				Respawn(i, true);
		}
		// The blend starts from the current values, so retargeting in the middle of a blend
		// continues from where it is.
		_from = (_intensity, _yaw, _pitch);
		_to = (intensity, direction, pitch);
		_tick = 0;
		_frames = frames;
		if (frames == 0)
			(_intensity, _yaw, _pitch) = _to;
	}

	public void Set(int kind, int intensity, int direction, int pitch, int frames) => Start(kind, intensity, direction, pitch, frames);

	private void Respawn(int i, bool anywhere)
	{
		float x = _area.Position.X + _random.RandfRange(0, Math.Max(1, _area.Size.X));
		float z = _area.Position.Y + _random.RandfRange(0, Math.Max(1, _area.Size.Y));
		// Type 4 starts between 512 and 1024 and recycles below -1024. Other types start below
		// zero and recycle once they rise past 0. Initial spawns cover the full -2560..0 height,
		// while respawns use the bottom band -2560..-2048.
		float y = _type == 4 ? _random.RandfRange(512, 1024) : anywhere ? _random.RandfRange(-2560, 0) : _random.RandfRange(-2560, -2048);
		_drops[i] = new Vector3(x, y, z);
		// Only type 4 reads this speed, which is 16 to 46 units per tick.
		_speeds[i] = new Vector3(0, (_random.RandiRange(0, 15) + 8) * 2, 0);
	}

	public void Step()
	{
		// Angles use 4096 units per full turn.
		static float Unit(float f) => f * MathF.PI * 2 / 4096;
		_time++;
		if (_tick < _frames)
		{
			_tick++;
			float amount = (float)_tick / _frames;
			_intensity = Mathf.Lerp(_from.Intensity, _to.Intensity, amount);
			_yaw = Mathf.Lerp(_from.Yaw, _to.Yaw, amount);
			_pitch = Mathf.Lerp(_from.Pitch, _to.Pitch, amount);
		}
		else if (Drifting && _room != null)
		 Drift();
		const float WIND_SCALE = 1.75f;
		// For example, intensity 5 gives clamp(30,12,90)*1.75=52.5 units per tick.
		float strength = Math.Clamp(_intensity * 6, 12, 90) * WIND_SCALE;
		Vector3 wind = new(
			Mathf.Sin(Unit(_yaw)) * Mathf.Cos(Unit(_pitch)) * strength,
			Mathf.Sin(Unit(_pitch)) * strength,
			-Mathf.Cos(Unit(_yaw)) * Mathf.Cos(Unit(_pitch)) * strength);
		// At least 4 drops and 8 per intensity point, capped by capacity; intensity 3 shows 24.
		int active = _type == 0 ? 0 : Math.Min(_capacity, Math.Max((int)(_intensity * 8), 4));
		for (int i = 0; i < active; i++)
		{
			if (_type == 4)
			{
				_drops[i].Y -= _speeds[i].Y;
				if (_drops[i].Y < -1024)
				 Respawn(i, false);
			}
			else
			{
				_drops[i] += wind;
				if (_drops[i].Y > 0)
				 Respawn(i, false);
			}
		}
		Draw(active, wind);
	}

	private void Drift()
	{
		int[] masks = { 15, 31, 63, 127 };
		var rates = _room.GetValueOrDefault("rates", new GodotArray()).AsGodotArray();

		int Mask(int i) => i < rates.Count ? masks[Math.Clamp(rates[i].AsInt32(), 0, 3)] : 127;

		// A parameter moves by 1 only on ticks where (_time+offset) masked is zero, which is every
		// 16, 32, 64 or 128 ticks for rate 0..3, or 128 when no rate is given. The offsets stagger
		// the three parameters. Before moving, there is a 3 in 8 chance of reversing direction,
		// and the result is clamped to the room range.
		void Step(ref float value, string key, int step, int offset)
		{
			if ((_time + offset & Mask(step)) != 0)
				return;
			if (_random.RandiRange(0, 7) < 3)
 				_steps[step] = -_steps[step];
			Range(key, out int low, out int high);
			value = Math.Clamp(value + _steps[step], low, high);
		}

		Step(ref _yaw, "direction", 0, 0);
		Step(ref _pitch, "pitch", 2, 30);
		Step(ref _intensity, "intensity", 1, 60);
	}

	private void Draw(int active = 0, Vector3 wind = default)
	{
		_lines.Clear();
		for (int i = 0; i < active; i++)
		{
			var head = _drops[i];
			// The streak tail trails one tick of wind behind the head, while type 4 draws a fixed
			// 192-unit streak above it.
			var tail = _type == 4 ? head + new Vector3(0, 192, 0) : head - wind;
			Color first = _type == 4 ? Color.Color8(192, 64, 64) : Color.Color8(96, 96, 128);
			Color second = _type == 4 ? Color.Color8(32, 8, 32) : Color.Color8(32, 32, 100);
			float brightness = _type == 4 ? 1f : 0.5f;
			_lines.Add(new(EventActor.RetailSpace * head, EventActor.RetailSpace * tail, first * brightness, second * brightness));
		}
		Scene?.DrawLines("weather", System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_lines), true, 524288u);
	}

	/// <summary>
	/// Zeroing capacity makes the next Start respawn the drops, and Draw with no arguments empties
	/// the drawn lines.
	/// </summary>
	public void Clear()
	{
		_type = 0;
		_capacity = 0;
		_room = null;
		Draw();
	}
}
