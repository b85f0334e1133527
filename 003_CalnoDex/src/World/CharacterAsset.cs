/*
 * Turns a drawing-bank description into a CharacterDefinition, a SpriteFrames resource and
 * per-animation clip data; the description may be Godot dictionaries or plain .NET dictionaries,
 * and it comes with a set of named textures. The Godot overload first flattens its input with
 * Plain and keeps only Texture2D images. The plain overload then checks each section and returns
 * an Error code; on failure its out parameter holds a partly filled asset. Compose merges a loaded
 * bank with a prefixed overlay, or copies it without the animations under an excluded prefix, and
 * gives the result its own animation names. Dispose releases the clip names and the SpriteFrames,
 * and Compose refuses banks that are already disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Dictionary = Godot.Collections.Dictionary;

namespace CalnoDex.World;

/// <summary>
/// Owns every temporary view handle created while preparing an importable drawing bank.
/// </summary>
public sealed class CharacterAsset : IDisposable
{
	/// <summary>
	/// Frames, animations, physics and hold flags are keyed by the prefixed name, so a prefixed
	/// overlay can sit beside a base bank without keys clashing.
	/// </summary>
	public readonly CharacterDefinition Definition = new();
	public readonly SpriteFrames Frames = new();
	/// <summary>
	/// Keyed by prefixed animation id. Starts holds running tick totals that include each sample.
	/// CycleTicks holds the view count for the animation family (2, 4 or 8, default 8). Id is the
	/// StringName of this bank's SpriteFrames animation, disposed with the bank. ExecutionStarts
	/// marks names listed in instant_animations, and LoopStart lies from 0 to the total ticks minus
	/// one.
	/// </summary>
	public readonly Dictionary<string, (int[] Starts, float[] MotionDirections,
			AnimationCue[] Cues, int CycleTicks, StringName Id, bool ExecutionStarts,
			int LoopStart)> Clips = [];
	/// <summary>
	/// Maps an animation id and its family, which is the id without its last dot suffix, to five
	/// names key.0 to key.4; during Load the first entry written for a key is kept.
	/// </summary>
	public readonly Dictionary<string, string[]> Directions = [];
	/// <summary>
	/// Prepended to frame, animation and physics keys at load, while image and view-count lookups
	/// still use the unprefixed keys. Compose requires a non-empty prefix on an overlay, and a
	/// composed bank keeps an empty one.
	/// </summary>
	public string Prefix = "";
	/// <summary>
	/// Banks merged into this one by an unfiltered Compose, together with their own sources;
	/// compared by reference, since the class does not override equality.
	/// </summary>
	private readonly HashSet<CharacterAsset> _sources = [];
	/// <summary>
	/// An optional per-asset depth bias.
	/// </summary>
	public float? AnchorDepthBias;
	/// <summary>
	/// Set by the first Dispose so that later calls do nothing and Compose can reject a released
	/// bank.
	/// </summary>
	private bool _disposed;
	/// <summary>
	/// Loads a drawing bank from Godot dictionaries of definition data and images.
	/// </summary>
	public static Error Load(Dictionary definition, Dictionary images, double hz,
			out CharacterAsset asset, string prefix = "")
	{
		Dictionary<string, object> raw;
		Dictionary<string, Texture2D> textures = [];
		// Plain throws ArgumentException for an unsupported value anywhere in the tree. That is
		// reported as InvalidData with an empty prefixed asset, so the out parameter is always
		// set. The cast relies on a Godot Dictionary becoming a plain string-keyed dictionary.
		try { raw = (Dictionary<string, object>)Plain(definition); }
		catch (ArgumentException) { asset = new CharacterAsset { Prefix = prefix }; return Error.InvalidData; }
		// Entries whose value is not a Texture2D are dropped, so a missing picture shows up later
		// as FileMissingDependencies rather than as a cast error.
		foreach (var pair in images)
			if (pair.Value.AsGodotObject() is Texture2D texture)
				textures[pair.Key.AsString()] = texture;
		// ArgumentException thrown by the plain overload for bad anchors or anchor precision is
		// outside the try above and reaches the caller.
		return Load(raw, textures, hz, out asset, prefix);
	}

	/// <summary>
	/// Converts a Godot value into plain dictionaries, lists and scalars.
	/// </summary>
	public static object Plain(Variant value)
	{
		// Maps variants recursively: integers widen to long, floats to double, StringName becomes
		// string, and dictionary keys are turned into strings. Packed arrays become List<object>
		// of long, double or string. Any other variant type, such as a vector, falls through to
		// the exception.
		switch (value.VariantType)
		{
			case Variant.Type.Nil: return null;
			case Variant.Type.Bool: return value.AsBool();
			case Variant.Type.Int: return value.AsInt64();
			case Variant.Type.Float: return value.AsDouble();
			case Variant.Type.String:
			case Variant.Type.StringName: return value.AsString();
			case Variant.Type.Object: return value.AsGodotObject();
			case Variant.Type.Dictionary:
				// The temporary Godot collection wrappers are disposed once their contents are
				// copied.
				using (Dictionary map = value.AsGodotDictionary())
				{
					Dictionary<string, object> result = new(map.Count);
					foreach (var pair in map) result[pair.Key.AsString()] = Plain(pair.Value);
					return result;
				}
			case Variant.Type.Array:
				using (Godot.Collections.Array values = value.AsGodotArray())
				{
					List<object> result = new(values.Count);
					foreach (Variant item in values) result.Add(Plain(item));
					return result;
				}
			case Variant.Type.PackedInt32Array:
			case Variant.Type.PackedInt64Array:
			{
				List<object> result = [];
				foreach (long number in value.AsInt64Array()) result.Add(number);
				return result;
			}
			case Variant.Type.PackedFloat32Array:
			case Variant.Type.PackedFloat64Array:
			{
				List<object> result = [];
				foreach (double number in value.AsFloat64Array()) result.Add(number);
				return result;
			}
			case Variant.Type.PackedStringArray:
			{
				List<object> result = [];
				foreach (string text in value.AsStringArray()) result.Add(text);
				return result;
			}
		}
		throw new ArgumentException($"A drawing bank holds an unsupported {value.VariantType} value.");
	}

	/// <summary>
	/// Converts a plain value back into a Godot variant.
	/// </summary>
	public static Variant ToGodot(object value)
	{
		// Case order matters. String and the dictionary interfaces must be matched before the
		// general IEnumerable case, because strings and dictionaries are enumerable too. A
		// Dictionary<string, object> takes the read-only branch, while a type offering only
		// IDictionary is copied first. Numbers keep their width, so a long from Plain stays a
		// 64-bit integer.
		switch (value)
		{
			case null: return new Variant();
			case bool boolean: return boolean;
			case int number: return number;
			case long number: return number;
			case float number: return number;
			case double number: return number;
			case string text: return text;
			case GodotObject godot: return godot;
			case IReadOnlyDictionary<string, object> map: return ToGodotDictionary(map);
			case IDictionary<string, object> map: return ToGodotDictionary(new Dictionary<string, object>(map));
			case System.Collections.IEnumerable list: return ToGodotArray(list);
		}
		throw new ArgumentException("A drawing bank holds an unsupported " + value.GetType().Name + " value.");
	}

	private static Dictionary ToGodotDictionary(IReadOnlyDictionary<string, object> map)
	{
		Dictionary result = new();
		foreach (var (key, item) in map) result[key] = ToGodot(item);
		return result;
	}

	private static Godot.Collections.Array ToGodotArray(System.Collections.IEnumerable list)
	{
		Godot.Collections.Array result = new();
		foreach (object item in list) result.Add(ToGodot(item));
		return result;
	}

	/// <summary>
	/// Shared empty results for Map and List, so a missing or wrongly typed section reads as empty
	/// instead of null.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, object> NoEntries = new Dictionary<string, object>();
	private static readonly IReadOnlyList<object> NoItems = [];
	private static bool IsNumber(object value) => value is int or long or float or double;
	/// <summary>
	/// Coerces loosely: true is 1 and false is 0, null yields the fallback, and any other type,
	/// such as a string, yields 0.
	/// </summary>
	private static double Number(object value, double fallback = 0) => value switch
	{
		int n => n, long n => n, float n => n, double n => n, bool b => b ? 1 : 0, null => fallback, _ => 0
	};
	/// <summary>
	/// Truncates toward zero, so 2.9 gives 2 and -2.9 gives -2; only null uses the fallback.
	/// </summary>
	private static int Integer(object value, int fallback = 0) => value == null ? fallback : (int)Math.Truncate(Number(value));
	/// <summary>
	/// A non-bool value counts as true when its numeric value is non-zero, so a string reads as
	/// false.
	/// </summary>
	private static bool Flag(object value, bool fallback = false) => value is bool b ? b : value == null ? fallback : Number(value) != 0;
	/// <summary>
	/// Non-string values are formatted with the invariant culture, so 1.5 becomes "1.5" whatever
	/// the system locale.
	/// </summary>
	private static string Text(object value, string fallback = "") => value as string ?? (value == null ? fallback : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
	/// <summary>
	/// A missing key and an explicit null both come back as null, so both pick up the caller's
	/// fallback.
	/// </summary>
	private static object Get(IReadOnlyDictionary<string, object> map, string key) => map.TryGetValue(key, out object value) ? value : null;
	private static IReadOnlyDictionary<string, object> Map(object value) => value as IReadOnlyDictionary<string, object> ?? NoEntries;
	private static IReadOnlyList<object> List(object value) => value as IReadOnlyList<object> ?? NoItems;

	/// <summary>
	/// Validates and prepares an ordinary, portable drawing bank.
	/// </summary>
	public static Error Load(IReadOnlyDictionary<string, object> definition,
			IReadOnlyDictionary<string, Texture2D> images, double hz,
			out CharacterAsset asset, string prefix = "")
	{
		// The asset is created before any check so the out parameter is set on every return path;
		// on failure it holds whatever was filled in so far.
		asset = new CharacterAsset { Prefix = prefix };
		// A missing schema reads as 0 and fails, so only schema 1 is accepted.
		if (Integer(Get(definition, "schema"), 0) != 1) return Error.InvalidData;
		string viewAxis = Text(Get(definition, "view_axis"), "camera");
		if (!(viewAxis is "camera" or "x" or "z" or "world")) return Error.InvalidData;
		object rawCounts = Get(definition, "view_counts");
		// view_counts may be absent, but when present it must be a map whose values are numbers
		// equal to 2, 4 or 8. A value of 4.0 passes and 4.5 fails.
		if (rawCounts != null && rawCounts is not IReadOnlyDictionary<string, object>)
			return Error.InvalidData;
		IReadOnlyDictionary<string, object> counts = Map(rawCounts);
		foreach (var pair in counts)
			if (!IsNumber(pair.Value) || Number(pair.Value) is not (2 or 4 or 8))
				return Error.InvalidData;
		CharacterDefinition character = asset.Definition;
		SpriteFrames frames = asset.Frames;
		// A new SpriteFrames starts with a default animation; removing it leaves only the clip
		// animations added below.
		frames.RemoveAnimation("default");
		character.PixelSize = (float)Number(Get(definition, "pixel_size"), 1.0 / 32);
		character.ViewAxis = viewAxis;
		character.MirrorPositive = Flag(Get(definition, "mirror_positive"), true);
		character.GroundOrigin = Flag(Get(definition, "ground_origin"), false);
		character.CameraFacing = Flag(Get(definition, "camera_facing"), false);
		var jump = Map(Get(Map(Get(definition, "locomotion")), "jump"));
		// Jump data is kept only when locomotion.jump has at least one entry. An hz key that is
		// present but null reads as 0, not as an absent rate, and the same holds for physics
		// below.
		character.Jump = jump.Count == 0 ? null : new CharacterJump(Text(Get(jump, "animation"), ""),
				Number(Get(jump, "takeoff_ticks"), 0), Number(Get(jump, "velocity_per_tick"), 0),
				Number(Get(jump, "gravity_per_tick"), 0),
				jump.TryGetValue("hz", out object jumpRate) ? Number(jumpRate) : null);
		// The rate recorded in the definition defaults to the caller's hz, while each SpriteFrames
		// animation below always runs at hz itself.
		character.AnimationHz = Number(Get(definition, "animation_hz"), hz);
		foreach (var pair in Map(Get(definition, "physics")))
		{
			IReadOnlyDictionary<string, object> properties = Map(pair.Value);
			character.Physics[prefix + pair.Key] = new CharacterAnimationPhysics(
				Number(Get(properties, "gravity_per_tick"), 0),
				properties.TryGetValue("hz", out object rate) ? Number(rate) : null);
		}
		List<(bool Secondary, Vector3 Anchor, float Bias)> layers = [];
		// Layers are positional: the nth entry here describes the nth image of every layered
		// frame. A depth_anchor that is present but is not a three-item list fails.
		foreach (object raw in List(Get(definition, "drawing_layers")))
		{
			if (raw is not IReadOnlyDictionary<string, object> item) return Error.InvalidData;
			string tintMode = Text(Get(item, "tint"), "primary");
			IReadOnlyList<object> point = item.TryGetValue("depth_anchor", out object anchor)
					? List(anchor) : [0L, 0L, 0L];
			float bias = (float)Number(Get(item, "depth_bias"), 0);
			if (tintMode is not ("primary" or "secondary") || point.Count != 3 || !float.IsFinite(bias))
				return Error.InvalidData;
			Vector3 anchorPoint = new((float)Number(point[0]), (float)Number(point[1]), (float)Number(point[2]));
			if (!anchorPoint.IsFinite()) return Error.InvalidData;
			layers.Add((tintMode == "secondary", anchorPoint, bias));
		}
		// Frames are required. Each frame is stored under its prefixed key, while its images are
		// looked up by the raw key.
		if (Get(definition, "frames") is not IReadOnlyDictionary<string, object> rawFrames) return Error.InvalidData;
		foreach (var pair in rawFrames)
		{
			var frame = Map(pair.Value);
			var offset = List(Get(frame, "offset"));
			// A frame that is not a map reads as empty and fails here, because its offset has no
			// coordinates.
			if (offset.Count < 2) return Error.InvalidData;
			var size = Get(frame, "size") as IReadOnlyList<object>;
			Vector2[] anchors = null;
			// Malformed anchors, and an anchor_quantum that is negative or not finite, throw
			// ArgumentException instead of returning an Error code.
			if (frame.TryGetValue("anchors", out object rawAnchors))
			{
				IReadOnlyList<object> rawPoints = List(rawAnchors);
				anchors = new Vector2[rawPoints.Count];
				for (int index = 0; index < anchors.Length; index++)
				{
					IReadOnlyList<object> point = List(rawPoints[index]);
					if (point.Count != 2) throw new ArgumentException("Drawing anchors need two coordinates.");
					anchors[index] = new Vector2((float)Number(point[0]), (float)Number(point[1]));
					if (!anchors[index].IsFinite()) throw new ArgumentException("Drawing anchor is not finite.");
				}
			}
			float anchorQuantum = frame.TryGetValue("anchor_quantum", out object rawQuantum)
					? (float)Number(rawQuantum) : 0;
			if (!float.IsFinite(anchorQuantum) || anchorQuantum < 0)
				throw new ArgumentException("Invalid drawing anchor precision.");
			string name = prefix + pair.Key;
			SpriteDrawingLayer[] drawingLayers = null;
			if (frame.TryGetValue("layers", out object rawLayers))
			{
				IReadOnlyList<object> paths = List(rawLayers);
				// A layered frame needs one path per declared drawing layer, at least one layer,
				// and a primary image under the raw frame key. Each layer image is named
				// key.layer.index, so layer 0 of frame 7 is looked up as "7.layer.0", and it must
				// match the primary's pixel size.
				if (paths.Count != layers.Count || paths.Count == 0 || !images.TryGetValue(pair.Key, out Texture2D primary))
					return Error.InvalidData;
				drawingLayers = new SpriteDrawingLayer[paths.Count];
				for (int index = 0; index < drawingLayers.Length; index++)
				{
					if (!images.TryGetValue(pair.Key + ".layer." + index, out Texture2D layer))
						return Error.FileMissingDependencies;
					if (layer.GetSize() != primary.GetSize()) return Error.InvalidData;
					drawingLayers[index] = new SpriteDrawingLayer(layer, layers[index].Secondary,
							layers[index].Anchor, layers[index].Bias);
				}
			}
			// A missing size leaves it null; source_extent and source_height are null only when
			// their keys are absent.
			character.Frames[name] = new CharacterDrawing(name, new Vector2((float)Number(offset[0]), (float)Number(offset[1])),
				size == null ? null : new Vector2((float)Number(size[0]), (float)Number(size[1])),
				frame.TryGetValue("source_extent", out object extent) ? Integer(extent) : null,
				frame.TryGetValue("source_height", out object sourceHeight) ? Integer(sourceHeight) : null,
				Text(Get(frame, "asset"), ""), anchors, anchorQuantum, drawingLayers);
		}
		var completion = Map(Get(definition, "completion"));
		var loops = Map(Get(definition, "loops"));
		var motions = Map(Get(definition, "motions"));
		var events = Map(Get(definition, "events"));
		var loopStarts = Map(Get(definition, "loop_starts"));
		HashSet<string> instantTurn = [];
		HashSet<string> layeredAttack = [];
		foreach (object item in List(Get(definition, "instant_animations")))
			if (item is string name) instantTurn.Add(name);
		foreach (object item in List(Get(definition, "layered_animations")))
			if (item is string name) layeredAttack.Add(name);
		// Animations are required and are matched against the other sections by their unprefixed
		// name.
		if (Get(definition, "animations") is not IReadOnlyDictionary<string, object> animations) return Error.InvalidData;
		foreach (var pair in animations)
		{
			string source = pair.Key;
			string id = prefix + pair.Key;
			// Completion defaults to release, and any text other than hold or release rejects the
			// bank.
			string mode = completion.TryGetValue(source, out object value) ? Text(value) : "release";
			if (mode is not ("hold" or "release")) return Error.InvalidData;
			character.HoldCompletion[id] = mode == "hold";
			bool executes = instantTurn.Contains(source);
			bool layered = layeredAttack.Contains(source);
			StringName name = new(id);
			// An animation already registered under the same name is replaced rather than appended
			// to.
			if (frames.HasAnimation(name)) frames.RemoveAnimation(name);
			frames.AddAnimation(name);
			frames.SetAnimationSpeed(name, hz);
			// An explicit loops entry wins; otherwise only names beginning with walk loop.
			frames.SetAnimationLoopMode(name, (loops.TryGetValue(source, out object looped) ? Flag(looped) : source.StartsWith("walk", StringComparison.Ordinal)) ? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None);
			IReadOnlyList<object> rawSamples = List(pair.Value);
			CharacterSample[] samples = new CharacterSample[rawSamples.Count];
			int[] starts = new int[rawSamples.Count];
			int cycle = 0;
			// Each sample's frame number names both its texture and its drawing: frame 12 uses
			// image "12" and drawing prefix + "12".
			for (int number = 0; number < rawSamples.Count; number++)
			{
				var sample = Map(rawSamples[number]);
				int frame = Integer(Get(sample, "frame"));
				string textureName = frame.ToString(CultureInfo.InvariantCulture);
				if (!images.TryGetValue(textureName, out Texture2D texture)) return Error.FileMissingDependencies;
				float? scale = null;
				if (sample.TryGetValue("scale", out object rawScale))
				{
					if (!IsNumber(rawScale) || !float.IsFinite((float)Number(rawScale)) || Number(rawScale) <= 0)
						return Error.InvalidData;
					scale = (float)Number(rawScale);
				}
				object rawTicks = Get(sample, "ticks");
				// The frame is appended before the drawing check, so a bank that fails here
				// already holds this frame in its SpriteFrames.
				frames.AddFrame(name, texture, (float)Number(rawTicks), -1);
				if (!character.Frames.TryGetValue(prefix + textureName, out CharacterDrawing drawing)) return Error.InvalidData;
				if (layered && drawing.Layers == null) return Error.InvalidData;
				samples[number] = new CharacterSample(drawing, Flag(Get(sample, "flip_x")),
					Flag(Get(sample, "flip_y")), scale, layered);
				// Durations keep fractional ticks, but the cycle sums truncated ticks. For ticks
				// 3, 2 and 4, starts becomes 3, 5, 9 and the cycle is 9.
				cycle += Integer(rawTicks);
				starts[number] = cycle;
			}
			character.Animations[id] = samples;
			// Motion directions and events default to empty when the animation has no entry.
			IReadOnlyList<object> directions = motions.TryGetValue(source, out object rawDirections) ? List(rawDirections) : NoItems;
			float[] motionDirections = new float[directions.Count];
			for (int number = 0; number < directions.Count; number++)
				motionDirections[number] = (float)Number(directions[number]);
			IReadOnlyList<object> rawCues = events.TryGetValue(source, out object rawEvent)
					? List(rawEvent) : NoItems;
			AnimationCue[] cues = new AnimationCue[rawCues.Count];
			for (int number = 0; number < rawCues.Count; number++)
			{
				if (rawCues[number] is not IReadOnlyDictionary<string, object> item) return Error.InvalidData;
				// A cue needs an explicit tick within the cycle that does not precede its predecessor.
				int tick = item.TryGetValue("tick", out object rawTick) ? Integer(rawTick) : -1;
				if (tick < 0 || tick > cycle || (number > 0 && tick < cues[number - 1].Tick)) return Error.InvalidData;
				string type = Text(Get(item, "type"), "marker");
				CharacterCue? command = null;
				string label = "";
				if (type == "command")
				{
					if (Get(item, "command") is not IReadOnlyDictionary<string, object> data)
						return Error.InvalidData;
					using Dictionary raw = ToGodotDictionary(data);
					// The cue command is handed to CharacterCue.Load as a Godot dictionary.
					// Unavailable is reported as InvalidData, and other failures pass through
					// unchanged.
					Error failure = CharacterCue.Load(raw, out CharacterCue loaded);
					command = loaded;
					if (failure != Error.Ok) return failure == Error.Unavailable ? Error.InvalidData : failure;
				}
				else if (type == "marker")
				{
					label = Text(Get(item, "name"), "");
				}
				else return Error.InvalidData;
				cues[number] = new AnimationCue(tick, label, command);
			}
			int loopStart = loopStarts.TryGetValue(source, out object rawStart)
					? Integer(rawStart) : 0;
			// The loop start must fall inside the cycle. With a total of 0 ticks, which includes
			// an empty sample list, no value passes, so every animation needs at least one whole
			// tick.
			if (loopStart < 0 || loopStart >= cycle) return Error.InvalidData;
			// The view count is looked up by the animation family; eight views are assumed when it is not listed.
			string cycleKey = source.Contains('.') ? source[..source.LastIndexOf('.')] : source;
			// For source walk.3 the family key is walk, and a name without a dot is its own
			// family.
			asset.Clips[id] = (starts, motionDirections, cues,
				counts.TryGetValue(cycleKey, out object count) ? Integer(count) : 8, name,
				executes, loopStart);
			// Directions are registered for the id and for its family. For id npc_walk.2 that adds
			// npc_walk.2 and npc_walk, the latter mapping to npc_walk.0 through npc_walk.4. An id
			// without a dot yields the same key twice, and the ContainsKey check skips the second
			// pass.
			foreach (string key in new[] { id,
				id.Contains('.') ? id[..id.LastIndexOf('.')] : id })
				if (!asset.Directions.ContainsKey(key))
				{
					string[] names = new string[5];
					for (int direction = 0; direction < 5; direction++) names[direction] = key + "." + direction;
					asset.Directions.Add(key, names);
				}
		}
		// Only a present, non-null value sets the bias; otherwise it stays null.
		if (definition.TryGetValue("anchor_depth_bias", out object rawBias) && rawBias != null)
			asset.AnchorDepthBias = (float)Number(rawBias);
		return Error.Ok;
	}

	/// <summary>
	/// Prepares every rig animation named by a command cue whose actor exists in the scene.
	/// </summary>
	public Error BindRigCues(FieldScene scene, string defaultActor)
	{
		// Cues of every clip are visited. Non-rig cues, rig cues without a RigAnimation, and
		// actors the scene does not have are skipped. The first failing preparation stops the walk
		// and leaves earlier rig animations prepared.
		foreach (var clip in Clips)
			foreach (AnimationCue cue in clip.Value.Cues)
			{
				if (cue.Command is not CharacterCue command || command.Kind != CharacterCueKind.Rig) continue;
				RigAnimation rig = command.Rig;
				if (rig == null) continue;
				// A cue without its own actor uses defaultActor.
				string actor = command.Actor ?? defaultActor;
				if (!scene.Rigs.ContainsKey(actor)) continue;
				Error failure = scene.PrepareRigAnimation(actor, rig, null);
				if (failure != Error.Ok) return failure;
			}
		return Error.Ok;
	}

	/// <summary>
	/// Reports whether this bank is, or was composed from, the given bank.
	/// </summary>
	public bool Contains(CharacterAsset bank) => ReferenceEquals(this, bank) || _sources.Contains(bank);

	public CharacterAsset Compose(CharacterAsset overlay = null, string excludeAnimations = null)
	{
		if (_disposed || overlay?._disposed == true) throw new ObjectDisposedException(nameof(CharacterAsset));
		// Exactly one mode is allowed: an overlay with a non-empty prefix and no exclusion, or no
		// overlay with an exclusion prefix. An empty exclusion prefix matches every key, so no
		// frames, animations or clips are copied.
		if (overlay == null && excludeAnimations == null || overlay != null && (overlay.Prefix.Length == 0 ||
			excludeAnimations != null)) throw new ArgumentException(
			"Choose a prefixed overlay or an excluded animation prefix.");
		// The overlay's depth bias wins when it has one, while view axis, mirroring, pixel size,
		// rates and jump come only from this bank.
		CharacterAsset result = new()
		{
			AnchorDepthBias = overlay?.AnchorDepthBias ?? AnchorDepthBias,
		};
		result.Frames.RemoveAnimation("default");
		CharacterDefinition character = result.Definition;
		character.ViewAxis = Definition.ViewAxis;
		character.MirrorPositive = Definition.MirrorPositive;
		character.GroundOrigin = Definition.GroundOrigin;
		character.CameraFacing = Definition.CameraFacing;
		character.PixelSize = Definition.PixelSize;
		character.AnimationHz = Definition.AnimationHz;
		character.Jump = Definition.Jump;
		// The base is copied first and the overlay second, so overlay entries replace base entries
		// with the same key.
		foreach (CharacterAsset part in overlay == null ? new[] { this } : new[] { this, overlay })
		{
			// Directions, physics and hold flags are copied without the exclusion filter. Arrays
			// such as the direction names and sample lists are shared by reference with the parts.
			foreach (var pair in part.Directions) result.Directions[pair.Key] = pair.Value;
			// Only an unfiltered compose records sources, so Contains reports a filtered copy as
			// unrelated to its base.
			if (excludeAnimations == null)
			{
				result._sources.Add(part);
				result._sources.UnionWith(part._sources);
			}
			foreach (var pair in part.Definition.Frames)
				if (excludeAnimations == null || !pair.Key.StartsWith(excludeAnimations, StringComparison.Ordinal))
					character.Frames[pair.Key] = pair.Value;
			foreach (var pair in part.Definition.Animations)
				if (excludeAnimations == null || !pair.Key.StartsWith(excludeAnimations, StringComparison.Ordinal))
					character.Animations[pair.Key] = pair.Value;
			foreach (var pair in part.Definition.Physics) character.Physics[pair.Key] = pair.Value;
			foreach (var pair in part.Definition.HoldCompletion) character.HoldCompletion[pair.Key] = pair.Value;
			foreach (var clip in part.Clips)
				if (excludeAnimations == null || !clip.Key.StartsWith(excludeAnimations, StringComparison.Ordinal))
				{
					// The clip tuple is a value type, so setting Id on this copy leaves the part's
					// clip and its StringName untouched, while name still refers to the part's
					// animation for reading.
					var value = clip.Value;
					StringName name = value.Id;
					// A clip already taken from the base is dropped together with its animation
					// and StringName, so the result owns exactly one name per clip.
					if (result.Clips.Remove(clip.Key, out var previous))
					{
						result.Frames.RemoveAnimation(previous.Id);
						previous.Id.Dispose();
					}
					value.Id = new StringName(clip.Key);
					result.Clips.Add(clip.Key, value);
					result.Frames.AddAnimation(value.Id);
					result.Frames.SetAnimationSpeed(value.Id, part.Frames.GetAnimationSpeed(name));
					result.Frames.SetAnimationLoopMode(value.Id, part.Frames.GetAnimationLoopMode(name));
					// Frames are re-added with the part's textures and durations in their original
					// order.
					for (int number = 0; number < part.Frames.GetFrameCount(name); number++)
						result.Frames.AddFrame(value.Id, part.Frames.GetFrameTexture(name, number),
								part.Frames.GetFrameDuration(name, number));
				}
		}
		return result;
	}

	public void Dispose()
	{
		// Clip names and the SpriteFrames are released once; the definition and the composed
		// sources are left alone.
		if (_disposed) return;
		_disposed = true;
		foreach (var clip in Clips.Values) clip.Id.Dispose();
		Frames.Dispose();
	}
}
