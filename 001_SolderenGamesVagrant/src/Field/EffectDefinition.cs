/*
 * Builds an EffectDefinition from a parsed JSON object, copying each known key into public fields.
 * FromJson is the only entry point, and every section is optional: a missing or wrong-typed key
 * leaves its field at the initializer value, such as an empty array or list. Numeric arrays all go
 * through Ints, which turns an absent array into an empty one and a null element into zero. Page
 * names are not stored as text; they are numbered from 1 and passed, with their contents, to a
 * callback the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Field;

public sealed class EffectDefinition
{
    public int Id;
    public byte[] Script = Array.Empty<byte>();
    public List<int[]> Emitters = new();
    public List<int[]> Curves = new();
    public List<int[]> Envelopes = new();
    public List<byte[]> Rumbles = new();
    public int[][][] Frames = Array.Empty<int[][]>();
    public EffectRecordDefinition[] Records = Array.Empty<EffectRecordDefinition>();
    public uint[][] Programs = Array.Empty<uint[]>();
    public List<List<EffectTrackDefinition>> Timelines = new();
    public List<EffectAnchorDefinition> Anchors = new();
    /// <summary>
    /// The fixed lengths 6, 2 and 4 match the copy limits in the header step, so these arrays never
    /// resize.
    /// </summary>
    public int[] Gravity = new int[6], Drag = new int[2], Remap = new int[4];
    public int GravityCurve, DragCurve, AnchorCount;
    public Vector2 AtlasSize;
    public List<string> RendererKinds = new();
    public List<int[]> StandardColours = new();
    public Dictionary<string, int> Pages = new();
    /// <summary>
    /// Converts a JSON array to ints: a null array gives an empty result and each null element
    /// becomes 0.
    /// </summary>
    private static int[] Ints(JsonArray? array)
    {
        var values = new int[array?.Count ?? 0];
        for (int i = 0; i < values.Length; i++)
            values[i] = array![i]?.GetValue<int>() ?? 0;
        return values;
    }
    /// <summary>
    /// onPage receives every page name and its text; when it is null the pages section is skipped
    /// entirely, leaving Pages empty.
    /// </summary>
    public static EffectDefinition FromJson(JsonObject data,
        Action<string, string>? onPage = null)
    {
        var effect = new EffectDefinition { Id = data["id"]?.GetValue<int>() ?? 0 };
        if (data["script"] is JsonArray script)
        {
            effect.Script = new byte[script.Count];
            for (int i = 0; i < script.Count; i++)
                effect.Script[i] = (byte)(script[i]?.GetValue<int>() ?? 0);
        }
        if (data["emitters"] is JsonArray emitters)
            foreach (var value in emitters)
                effect.Emitters.Add(Ints(value as JsonArray));
        if (data["curves"] is JsonArray curves)
            foreach (var value in curves)
                effect.Curves.Add(Ints(value as JsonArray));
        if (data["envelopes"] is JsonArray envelopes)
            foreach (var value in envelopes)
                effect.Envelopes.Add(Ints(value as JsonArray));
        if (data["rumbles"] is JsonArray rumbles)
            foreach (var value in rumbles)
                effect.Rumbles.Add(Array.ConvertAll(Ints(value as JsonArray),
                    static v => (byte)v));
        if (data["frames"] is JsonArray frames)
        {
            effect.Frames = new int[frames.Count][][];
            for (int i = 0; i < frames.Count; i++)
            {
                var frame = frames[i] as JsonArray;
                // A non-array frame gets a zero-length row, so the inner loop never dereferences
                // the null frame.
                effect.Frames[i] = new int[frame?.Count ?? 0][];
                for (int j = 0; j < effect.Frames[i].Length; j++)
                    effect.Frames[i][j] = Ints(frame![j] as JsonArray);
            }
        }
        if (data["records"] is JsonArray records)
        {
            effect.Records = new EffectRecordDefinition[records.Count];
            for (int i = 0; i < records.Count; i++)
            {
                var record = records[i] as JsonObject;
                // A missing or non-object record still produces an entry, with empty corner and
                // rect arrays, false and 0, so record indices stay aligned with the JSON.
                effect.Records[i] = new EffectRecordDefinition(
                    Ints(record?["corners"] as JsonArray),
                    Ints(record?["rect"] as JsonArray),
                    record?["semi"]?.GetValue<bool>() ?? false,
                    record?["blend"]?.GetValue<int>() ?? 0);
            }
        }
        if (data["programs"] is JsonArray programs)
        {
            effect.Programs = new uint[programs.Count][];
            for (int i = 0; i < programs.Count; i++)
            {
                var program = programs[i] as JsonArray;
                effect.Programs[i] = new uint[program?.Count ?? 0];
                for (int j = 0; j < effect.Programs[i].Length; j++)
                    effect.Programs[i][j] = (uint)(program![j]?.GetValue<long>() ?? 0);
            }
        }
        if (data["timelines"] is JsonArray timelines)
            foreach (var value in timelines)
            {
                var track = new List<EffectTrackDefinition>();
                // A non-array timeline still adds an empty track, which keeps timeline indices in
                // step with the JSON; non-object items inside a track are dropped.
                if (value is JsonArray jsonTrack)
                    foreach (var item in jsonTrack)
                        if (item is JsonObject entry)
                        {
                            var events = new List<int[]>();
                            if (entry["events"] is JsonArray jsonEvents)
                                foreach (var e in jsonEvents) events.Add(Ints(e as JsonArray));
                            track.Add(new EffectTrackDefinition(
                                entry["type"]?.GetValue<int>() ?? 0, events));
                        }
                effect.Timelines.Add(track);
            }
        if (data["anchors"] is JsonArray anchors)
            foreach (var value in anchors)
                if (value is JsonObject anchor)
                    effect.Anchors.Add(new EffectAnchorDefinition(
                        anchor["flags"]?.GetValue<int>() ?? 0,
                        anchor["bone"]?.GetValue<int>() ?? 0,
                        anchor["actor"]?.GetValue<int>() ?? 0,
                        Ints(anchor["transform"] as JsonArray),
                        Ints(anchor["curves"] as JsonArray),
                        anchor["packed"]?.GetValue<int>() ?? 0,
                        anchor["mode"]?.GetValue<int>() ?? 0,
                        anchor["shape"]?.GetValue<int>() ?? 0));
        if (data["header"] is JsonObject header)
        {
            // Up to the copied count (6, 2, 4) is taken from each source array; missing values
            // keep their defaults and extra values are ignored.
            var gravity = Ints(header["gravity"] as JsonArray);
            Array.Copy(gravity, effect.Gravity, Math.Min(6, gravity.Length));
            var drag = Ints(header["drag"] as JsonArray);
            Array.Copy(drag, effect.Drag, Math.Min(2, drag.Length));
            var remap = Ints(header["remap"] as JsonArray);
            Array.Copy(remap, effect.Remap, Math.Min(4, remap.Length));
            effect.GravityCurve = header["gravity_curve"]?.GetValue<int>() ?? 0;
            effect.DragCurve = header["drag_curve"]?.GetValue<int>() ?? 0;
            // The value is capped at 16, so 20 becomes 16; negative values pass through unchanged.
            effect.AnchorCount = Math.Min(16, header["anchors"]?.GetValue<int>() ?? 0);
        }
        // At least two elements are needed; otherwise AtlasSize stays Vector2.Zero.
        if (data["atlas_size"] as JsonArray is { Count: >= 2 } atlas)
            effect.AtlasSize = new Vector2(
                atlas[0]?.GetValue<float>() ?? 0, atlas[1]?.GetValue<float>() ?? 0);
        if (data["renderers"] as JsonArray is { } renderers)
            foreach (var value in renderers)
                if (value?.GetValue<string>() is string kind)
                    effect.RendererKinds.Add(kind);
        if (data["colours"] is JsonArray colours)
            foreach (var value in colours)
                effect.StandardColours.Add(Ints(value as JsonArray));
        if (data["pages"] is JsonObject pages && onPage != null)
        {
            // Page numbers start at 1 and follow the object's key order, so the first page is 1
            // and the second is 2.
            int next = 1;
            foreach (var (name, page) in pages)
            {
                effect.Pages[name] = next++;
                // A null page value is passed on as an empty string.
                onPage.Invoke(name, page?.GetValue<string>() ?? "");
            }
        }
        return effect;
    }
}
