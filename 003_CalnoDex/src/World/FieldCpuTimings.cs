/*
 * Stores counters from field updates, each written to JSON under the fixed snake_case name in its
 * attribute. Every setter is internal, so other assemblies normally see these values as read-only.
 * All counters are long, which leaves ample room for accumulated microsecond and byte totals.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;

namespace CalnoDex.World;

/// <summary>Per-sub-system CPU microseconds and managed bytes for field updates, plus total
/// managed allocation, facing query count and tick count.</summary>
public sealed class FieldCpuTimings
{
    /// <summary>
    /// Each subsystem has a bytes and usec pair. The attribute fixes the JSON key, so renaming a
    /// property leaves the serialized key unchanged, while changing the attribute string changes
    /// the output.
    /// </summary>
    [JsonPropertyName("motion_bytes")] public long MotionBytes { get; internal set; }
    [JsonPropertyName("motion_usec")] public long MotionUsec { get; internal set; }
    [JsonPropertyName("rigs_bytes")] public long RigsBytes { get; internal set; }
    [JsonPropertyName("rigs_usec")] public long RigsUsec { get; internal set; }
    [JsonPropertyName("particles_bytes")] public long ParticlesBytes { get; internal set; }
    [JsonPropertyName("particles_usec")] public long ParticlesUsec { get; internal set; }
    [JsonPropertyName("characters_bytes")] public long CharactersBytes { get; internal set; }
    [JsonPropertyName("characters_usec")] public long CharactersUsec { get; internal set; }
    [JsonPropertyName("camera_bytes")] public long CameraBytes { get; internal set; }
    [JsonPropertyName("camera_usec")] public long CameraUsec { get; internal set; }
    [JsonPropertyName("jobs_bytes")] public long JobsBytes { get; internal set; }
    [JsonPropertyName("jobs_usec")] public long JobsUsec { get; internal set; }
    [JsonPropertyName("dialogue_bytes")] public long DialogueBytes { get; internal set; }
    [JsonPropertyName("dialogue_usec")] public long DialogueUsec { get; internal set; }
    /// <summary>
    /// This total is stored on its own. Nothing here computes it from the subsystem byte fields
    /// above.
    /// </summary>
    [JsonPropertyName("allocated_bytes")] public long AllocatedBytes { get; internal set; }
    [JsonPropertyName("facing_queries")] public long FacingQueries { get; internal set; }
    [JsonPropertyName("ticks")] public long Ticks { get; internal set; }
}
