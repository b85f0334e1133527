/*
 * Parses a rig animation request from either a JsonElement or a Godot Dictionary into one
 * RigAnimation holding clip names, playback flags, pose steps, node tracks and optional root
 * motion. The JSON loader throws ArgumentException on unknown keys or bad values. The Dictionary
 * loader returns Error.InvalidData instead, and the out request it hands back may already be
 * partly filled. Both paths build node tracks through LoadNodeTrack, so the two share its key set
 * and range checks. A stop request carries only the Stop flag and keeps every other field at its
 * default.
 */
using Godot;
using System.Collections.Generic;
using System;
using System.Text.Json;

namespace CalnoDex.World;

public sealed class RigAnimation
{
	public string[] Clips = Array.Empty<string>();
	internal StringName[] Names = Array.Empty<StringName>();
	public bool Stop, Loop, PoseTransition, PoseRelative;
	public float BlendTicks, StartSeconds;
	public EulerOrder RotationOrder = EulerOrder.Xyz;
	public RigPoseStep[] PoseSteps = Array.Empty<RigPoseStep>();
	public RigNodeTrackRequest[] NodeTracks = Array.Empty<RigNodeTrackRequest>();
	internal StringName[] PoseTargets = Array.Empty<StringName>();
	/// <summary>
	/// RootDeltas has no initializer, so it stays null when no root_motion was given, while the
	/// other arrays default to empty; RootPeriod is the number of ticks each delta sample covers.
	/// </summary>
	public Vector3[] RootDeltas; public float RootPeriod, RootHeading; public bool RootLoop;

	public static RigAnimation Load(JsonElement args, bool stop = false)
	{
		// "actor" is accepted and ignored in both modes. When stop is true, every other key is
		// rejected, so a stop request cannot carry clips or tracks.
		foreach (var member in args.EnumerateObject())
			if (member.Name != "actor" && (stop || member.Name is not ("clips" or "loop" or "blend_ticks" or "root_motion" or "node_tracks" or "start_seconds" or "pose_relative" or "pose_transition" or "pose_steps" or "rotation_order")))
				throw new ArgumentException($"Unbound rig animation argument: {member.Name}");
		var request = new RigAnimation { Stop = stop };
		if (stop)
			return request;
		// clips is required here: GetProperty throws KeyNotFoundException when it is absent. An
		// empty array is accepted on this path, but the Dictionary path rejects it.
		var clips = args.GetProperty("clips");
		request.Clips = new string[clips.GetArrayLength()];
		for (int i = 0; i < request.Clips.Length; i++)
			request.Clips[i] = clips[i].GetString() ?? throw new ArgumentException("A rig clip cannot be null.");
		// Missing boolean flags read as false. blend_ticks and start_seconds default to 0 and are
		// taken as given, without the clamp to zero that the Dictionary path applies.
		request.Loop = args.TryGetProperty("loop", out var v) && v.GetBoolean();
		request.BlendTicks = args.TryGetProperty("blend_ticks", out v) ? v.GetSingle() : 0f;
		request.StartSeconds = args.TryGetProperty("start_seconds", out v) ? v.GetSingle() : 0f;
		request.PoseTransition = args.TryGetProperty("pose_transition", out v) && v.GetBoolean();
		request.PoseRelative = args.TryGetProperty("pose_relative", out v) && v.GetBoolean();
		// Only "xyz" and "yxz" are accepted. A JSON null yields a null string, which falls to the
		// throwing arm.
		request.RotationOrder = !args.TryGetProperty("rotation_order", out v) ? EulerOrder.Xyz : v.GetString() switch
		{
			"xyz" => EulerOrder.Xyz,
			"yxz" => EulerOrder.Yxz,
			_ => throw new ArgumentException("Invalid rig Euler order.")
		};
		if (args.TryGetProperty("pose_steps", out var poseSteps))
		{
			request.PoseSteps = new RigPoseStep[poseSteps.GetArrayLength()];
			int l = 0;
			foreach (var step in poseSteps.EnumerateArray())
			{
				foreach (var member in step.EnumerateObject())
					if (member.Name is not ("target" or "ticks" or "limit" or "relative" or "rotation_order"))
						throw new ArgumentException("Unbound rig pose step argument.");
				// limit falls back to ticks, so a step with ticks 12 and no limit gets limit 12. A
				// step without a target gets an empty string.
				float ticks = step.TryGetProperty("ticks", out var value) ? value.GetSingle() : 0f;
				var stepOrder = !step.TryGetProperty("rotation_order", out var orderValue) ? EulerOrder.Xyz : orderValue.GetString() switch
				{
					"xyz" => EulerOrder.Xyz,
					"yxz" => EulerOrder.Yxz,
					_ => throw new ArgumentException("Invalid pose step Euler order.")
				};
				// l counts filled slots; the array was sized from GetArrayLength, so each element
				// gets exactly one slot.
				request.PoseSteps[l++] = new RigPoseStep(
					step.TryGetProperty("target", out var target) ? target.GetString() : "",
					ticks,
					step.TryGetProperty("limit", out value) ? value.GetSingle() : ticks,
					step.TryGetProperty("relative", out var relative) && relative.GetBoolean(),
					stepOrder);
			}
		}
		if (args.TryGetProperty("node_tracks", out var tracks))
		{
			request.NodeTracks = new RigNodeTrackRequest[tracks.GetArrayLength()];
			int t = 0;
			foreach (var track in tracks.EnumerateArray()) request.NodeTracks[t++] = LoadNodeTrack(track);
		}
		if (args.TryGetProperty("root_motion", out var root))
		{
			// Root motion has its own key whitelist. deltas is required, and every entry must be a
			// three-number array.
			foreach (var member in root.EnumerateObject())
				if (member.Name is not ("deltas" or "ticks_per_sample" or "heading_offset" or "loop"))
					throw new ArgumentException($"Unbound rig root-motion property: {member.Name}");
			var deltas = root.GetProperty("deltas");
			request.RootDeltas = new Vector3[deltas.GetArrayLength()];
			for (int i = 0; i < request.RootDeltas.Length; i++)
			{
				var value = deltas[i];
				if (value.GetArrayLength() != 3)
					throw new ArgumentException("Root motion needs three coordinates.");
				request.RootDeltas[i] = new Vector3(value[0].GetSingle(), value[1].GetSingle(), value[2].GetSingle());
			}
			// ticks_per_sample defaults to 1 and heading_offset to 0. Neither is checked here for
			// being finite or positive, unlike on the Dictionary path.
			request.RootPeriod = root.TryGetProperty("ticks_per_sample", out v) ? v.GetSingle() : 1f;
			request.RootHeading = root.TryGetProperty("heading_offset", out v) ? v.GetSingle() : 0f;
			request.RootLoop = root.TryGetProperty("loop", out v) && v.GetBoolean();
		}
		return request;
	}

	/// <summary>
	/// Reads a [x, y, z] JSON array and throws for any other length; GetSingle throws if an element
	/// is not a number.
	/// </summary>
	internal static Vector3 ReadTriple(JsonElement value)
	{
		if (value.GetArrayLength() != 3)
			throw new ArgumentException("A rig node track value needs three components.");
		return new(value[0].GetSingle(), value[1].GetSingle(), value[2].GetSingle());
	}

	public static RigNodeTrackRequest LoadNodeTrack(JsonElement track)
	{
		foreach (var member in track.EnumerateObject())
			if (member.Name is not ("node" or "channel" or "quantum" or "curve" or "start" or "steps" or "end" or "period" or "relative_start" or "rotation_order" or "relative_end" or "continue"))
				throw new ArgumentException($"Unbound rig node track argument: {member.Name}");
		// node, channel, curve, start, end and steps are required, and a missing one throws
		// KeyNotFoundException from GetProperty. period defaults to 1, quantum to 0, and the
		// relative and continue flags to false.
		string node = track.GetProperty("node").GetString() ?? throw new ArgumentException("A rig node track needs a node.");
		var channel = track.GetProperty("channel").GetString() switch
		{
			"rotation" => RigNodeChannel.Rotation,
			"position" => RigNodeChannel.Position,
			"scale" => RigNodeChannel.Scale,
			_ => throw new ArgumentException("Invalid rig node track channel.")
		};
		var curve = track.GetProperty("curve").GetString() switch
		{
			"linear" => RigNodeCurve.Linear,
			"approach" => RigNodeCurve.Approach,
			"accelerate" => RigNodeCurve.Accelerate,
			"decelerate" => RigNodeCurve.Decelerate,
			_ => throw new ArgumentException("Invalid rig node track curve.")
		};
		var start = ReadTriple(track.GetProperty("start"));
		var end = ReadTriple(track.GetProperty("end"));
		// GetInt32 throws FormatException for a non-integer such as 2.5, so steps and period must
		// be whole numbers.
		int steps = track.GetProperty("steps").GetInt32();
		int period = track.TryGetProperty("period", out var value) ? value.GetInt32() : 1;
		bool relativeStart = track.TryGetProperty("relative_start", out value) && value.GetBoolean();
		bool relativeEnd = track.TryGetProperty("relative_end", out value) && value.GetBoolean();
		bool carry = track.TryGetProperty("continue", out value) && value.GetBoolean();
		var order = !track.TryGetProperty("rotation_order", out var orderValue) ? EulerOrder.Xyz : orderValue.GetString() switch
		{
			"xyz" => EulerOrder.Xyz,
			"yxz" => EulerOrder.Yxz,
			_ => throw new ArgumentException("Invalid rig node track Euler order.")
		};
		var request = new RigNodeTrackRequest(node, channel, curve, start, end, steps, period, relativeStart, relativeEnd, carry, order,
			track.TryGetProperty("quantum", out var quantumValue) ? quantumValue.GetSingle() : 0f);
		// Range rules for every track: steps ≥ 1, period ≥ 1, finite start and end, and a finite
		// quantum that is not negative. For example, steps 0 or quantum -0.5 throws.
		if (request.Steps < 1 || request.Period < 1 || !request.Start.IsFinite() || !request.End.IsFinite() || !float.IsFinite(request.Quantum) || request.Quantum < 0f)
			throw new ArgumentException("Invalid rig node track length, clock, value or unit.");
		return request;
	}

	/// <summary>
	/// Returns Error.Ok or Error.InvalidData instead of throwing. Because request is assigned
	/// first, a failure part way through leaves earlier fields set.
	/// </summary>
	public static Error Load(Godot.Collections.Dictionary args, bool stop, out RigAnimation request)
	{
		request = new RigAnimation { Stop = stop };
		if (stop) return Error.Ok;
		// clips must be a non-empty array. Its elements are converted with AsString, with no type
		// check of their own.
		var clips = args.GetValueOrDefault("clips");
		if (clips.VariantType != Variant.Type.Array) return Error.InvalidData;
		using var array = args["clips"].AsGodotArray();
		if (array.Count == 0) return Error.InvalidData;
		request.Clips = new string[array.Count];
		for (int i = 0; i < array.Count; i++) request.Clips[i] = array[i].AsString();
		request.Loop = args.GetValueOrDefault("loop", false).AsBool();
		// Negative blend_ticks or start_seconds are clamped to zero; for example, -3 becomes 0.
		request.BlendTicks = Math.Max(0f, args.GetValueOrDefault("blend_ticks", 0).AsSingle());
		request.StartSeconds = Math.Max(0f, args.GetValueOrDefault("start_seconds", 0).AsSingle());
		request.PoseTransition = args.GetValueOrDefault("pose_transition", false).AsBool();
		request.PoseRelative = args.GetValueOrDefault("pose_relative", false).AsBool();
		var order = args.GetValueOrDefault("rotation_order", "xyz").AsString();
		if (order is not ("xyz" or "yxz")) return Error.InvalidData;
		request.RotationOrder = order == "xyz" ? EulerOrder.Xyz : EulerOrder.Yxz;
		// pose_steps gets no type or key whitelist check here, so unknown step keys are ignored
		// rather than rejected. limit falls back to ticks, as on the JSON path.
		if (args.TryGetValue("pose_steps", out var poseSteps))
		{
			using var steps = poseSteps.AsGodotArray();
			request.PoseSteps = new RigPoseStep[steps.Count];
			int index = 0;
			foreach (var value in steps)
			{
				using var step = value.AsGodotDictionary();
				float ticks = step.GetValueOrDefault("ticks", 0).AsSingle();
				var stepOrder = step.GetValueOrDefault("rotation_order", "xyz").AsString();
				if (stepOrder is not ("xyz" or "yxz")) return Error.InvalidData;
				request.PoseSteps[index++] = new RigPoseStep(step.GetValueOrDefault("target", "").AsString(), ticks,
					step.GetValueOrDefault("limit", ticks).AsSingle(), step.GetValueOrDefault("relative", false).AsBool(), stepOrder == "xyz" ? EulerOrder.Xyz : EulerOrder.Yxz);
			}
		}
		if (args.TryGetValue("node_tracks", out var nodeTracks))
		{
			if (nodeTracks.VariantType != Variant.Type.Array) return Error.InvalidData;
			// Round-tripped through JSON text, as SpriteContract does, so both entry points share
			// LoadNodeTrack and its rules.
			try
			{
				// Stringify is called with sorted keys and full precision, so float values are
				// written without rounding before LoadNodeTrack parses them back.
				using var tracks = JsonDocument.Parse(Json.Stringify(nodeTracks, "", true, true));
				request.NodeTracks = new RigNodeTrackRequest[tracks.RootElement.GetArrayLength()];
				int t = 0;
				foreach (var track in tracks.RootElement.EnumerateArray()) request.NodeTracks[t++] = LoadNodeTrack(track);
			}
			catch (Exception exception) when (
				exception is JsonException or ArgumentException or InvalidOperationException
				or FormatException or OverflowException or KeyNotFoundException)
			{
				return Error.InvalidData;
			}
		}
		if (args.TryGetValue("root_motion", out var rootValue))
		{
			if (rootValue.VariantType != Variant.Type.Dictionary) return Error.InvalidData;
			using var root = rootValue.AsGodotDictionary();
			var deltas = root.GetValueOrDefault("deltas");
			// loop must be an actual Bool when present; its default false passes the check.
			if (deltas.VariantType != Variant.Type.Array || root.GetValueOrDefault("loop", false).VariantType != Variant.Type.Bool)
				return Error.InvalidData;
			using var array2 = root["deltas"].AsGodotArray();
			// Unlike the JSON path, an empty deltas array is rejected.
			if (array2.Count == 0) return Error.InvalidData;
			var value = root.GetValueOrDefault("ticks_per_sample", 1);
			var heading = root.GetValueOrDefault("heading_offset", 0.0);
			// ticks_per_sample must be a finite number greater than zero, and heading_offset a
			// finite number. Ints are allowed for both, so ticks_per_sample 0 or "2" returns
			// InvalidData.
			if (value.VariantType is not (Variant.Type.Int or Variant.Type.Float) || !float.IsFinite(value.AsSingle()) || value.AsSingle() <= 0 ||
				heading.VariantType is not (Variant.Type.Int or Variant.Type.Float) || !float.IsFinite(heading.AsSingle()))
				return Error.InvalidData;
			// These fields are set before the deltas are checked, so a bad delta later still
			// leaves them filled in the returned request.
			request.RootPeriod = value.AsSingle();
			request.RootHeading = heading.AsSingle();
			request.RootLoop = root.GetValueOrDefault("loop", false).AsBool();
			request.RootDeltas = new Vector3[array2.Count];
			for (int i = 0; i < array2.Count; i++)
			{
				// Each delta must be an array of exactly three finite Int or Float values before
				// it becomes a Vector3.
				if (array2[i].VariantType != Variant.Type.Array) return Error.InvalidData;
				using var delta = array2[i].AsGodotArray();
				if (delta.Count != 3) return Error.InvalidData;
				foreach (var coordinate in delta)
					if (coordinate.VariantType is not (Variant.Type.Int or Variant.Type.Float) || !float.IsFinite(coordinate.AsSingle()))
						return Error.InvalidData;
				request.RootDeltas[i] = new Vector3(delta[0].AsSingle(), delta[1].AsSingle(), delta[2].AsSingle());
			}
		}
		return Error.Ok;
	}
}
