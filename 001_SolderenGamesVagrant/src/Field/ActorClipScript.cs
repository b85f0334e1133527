/*
 * Advances per-actor animation-clip bookkeeping one frame at a time. Movement offsets, sound
 * events and script events each keep their own clip name and last-handled frame through ref
 * parameters, so only frames reached since the previous call are acted on. A change of clip resets
 * that progress, and a clipFrame lower than the stored frame is treated as a restart of the clip.
 * The JSON variants read the character definition's "movement" or "events" table for the clip and
 * hand plain lists to the core methods.
 */
using System.Numerics;
using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Field
{
    public static class ActorClipScript
    {
        /// <summary>
        /// Returns the displacement from the last handled frame to the current one. stepAt(i) is
        /// read as the cumulative offset after frame i+1, so the result is the difference of two
        /// cumulative values.
        /// </summary>
        public static Vector3 StepMovement(string clip, int clipFrame, ref string moveClip, ref int moveFrame, int stepCount, Func<int, Vector3> stepAt)
        {
            if (clip != moveClip)
            {
                moveClip = clip;
                moveFrame = 0;
            }
            if (clip.Length == 0 || stepCount == 0)
            {
                return Vector3.Zero;
            }

            // Frames beyond the step table clamp to its end, so the actor stops moving once the
            // table runs out. Example: stepCount 4, clipFrame 6 and moveFrame 2 give target 4 and
            // a travel of stepAt(3) - stepAt(1).
            int target = Math.Min(stepCount, clipFrame);
            // A lower target means the clip restarted, so travel is measured from the clip's start
            // again.
            if (target < moveFrame)
            {
                moveFrame = 0;
            }
            if (target == moveFrame)
            {
                return Vector3.Zero;
            }

            Vector3 travel = (target > 0 ? stepAt(target - 1) : Vector3.Zero) - (moveFrame > 0 ? stepAt(moveFrame - 1) : Vector3.Zero);
            moveFrame = target;
            return travel;
        }

        /// <summary>
        /// Fires sounds for event-10 entries whose frame falls in (soundFrame, clipFrame].
        /// soundFrame starts at -1, so an event on frame 0 still fires.
        /// </summary>
        public static void CollectSounds(string clip, int clipFrame, float posY, ref string soundClip, ref int soundFrame, IReadOnlyList<(int EventFrame, int EventId, int SoundId)> events, Func<int, int> roll, Action<int> playSound)
        {
            if (clip != soundClip)
            {
                soundClip = clip;
                soundFrame = -1;
            }
            // At posY 3000 or above nothing plays, and soundFrame is left unchanged.
            if (clip.Length == 0 || posY >= 3000f)
            {
                return;
            }

            if (clipFrame < soundFrame)
            {
                soundFrame = -1;
            }
            for (int ei = 0; ei < events.Count; ei++)
            {
                (int eventFrame, int eventId, int soundId) = events[ei];
                if (eventId != 10 || soundId < 0 || !(eventFrame > soundFrame && eventFrame <= clipFrame))
                {
                    continue;
                }
                // Sound id 4 is replaced by 4 plus roll(4); for example, a roll of 2 plays sound
                // 6.
                int id = soundId == 4 ? 4 + roll(4) : soundId;
                playSound(id);
            }
            soundFrame = clipFrame;
        }

        /// <summary>
        /// Handles script events in (scriptFrame, clipFrame]. It returns a new clip name when a 23
        /// or 24 event fires and null otherwise, together with the last cut-in setting seen.
        /// </summary>
        public static (string? Clip, bool? CutInScene) StepScript(string clip, int clipFrame, bool controlled, ref string scriptClip, ref int scriptFrame, IReadOnlyList<(int EventFrame, int EventId)> events)
        {
            if (clip != scriptClip)
            {
                scriptClip = clip;
                scriptFrame = -1;
            }
            if (clip.Length == 0)
            {
                return (null, null);
            }

            if (clipFrame < scriptFrame)
            {
                scriptFrame = -1;
            }
            bool? cutInScene = null;
            for (int ei = 0; ei < events.Count; ei++)
            {
                (int eventFrame, int eventId) = events[ei];
                if (!(eventFrame > scriptFrame && eventFrame <= clipFrame))
                {
                    continue;
                }
                // Events 23 and 24 step the number after the last underscore down or up, so
                // "walk_3" becomes "walk_2" or "walk_4". They apply even when controlled, and a
                // clip without a numeric suffix ignores them.
                if (eventId is 23 or 24)
                {
                    int sep = clip.LastIndexOf('_');
                    if (sep >= 0 && int.TryParse(clip.AsSpan(sep + 1), out int n))
                    {
                        // The frame is recorded before returning, and later events in the list for
                        // this window are not examined.
                        scriptFrame = clipFrame;
                        return (clip[..(sep + 1)] + (n + (eventId == 23 ? -1 : 1)), cutInScene);
                    }
                    continue;
                }
                if (controlled)
                {
                    continue;
                }
                // Events 32 and 33 set cut-in to true, while 34 and 35 set it to false; a later
                // match in the list overrides an earlier one.
                if (eventId is >= 32 and <= 35)
                {
                    cutInScene = eventId <= 33;
                }
            }
            scriptFrame = clipFrame;
            return (null, cutInScene);
        }

        public static Vector3 StepMovementFromJson(JsonObject characterDef, string clip, int clipFrame, ref string moveClip, ref int moveFrame)
        {
            // A missing definition, table or clip entry gives null and a step count of 0.
            // StepMovement then returns zero before the lambda, which dereferences steps, can run.
            JsonArray? steps = clip.Length > 0 ? (characterDef?["movement"] as JsonObject)?[clip] as JsonArray : null;
            return StepMovement(clip, clipFrame, ref moveClip, ref moveFrame, steps?.Count ?? 0, i =>
            {
                var step = steps![i] as JsonArray;
                // Each step is an [x, y, z] integer array; absent or null components read as 0.
                return new Vector3(step?[0]?.GetValue<int>() ?? 0, step?[1]?.GetValue<int>() ?? 0, step?[2]?.GetValue<int>() ?? 0);
            });
        }

        public static void CollectSoundsFromJson(JsonObject characterDef, string clip, int clipFrame, float posY, ref string soundClip, ref int soundFrame, Func<int, int> roll, Action<int> playSound)
        {
            var eventsArray = clip.Length > 0 ? (characterDef?["events"] as JsonObject)?[clip] as JsonArray : null;
            var events = new List<(int EventFrame, int EventId, int SoundId)>(eventsArray?.Count ?? 0);
            if (eventsArray != null)
            {
                foreach (JsonNode? node in eventsArray)
                {
                    if (node is JsonArray e && e.Count >= 2)
                    {
                        // Entries need at least a frame and an event id. A missing third value
                        // becomes -1, which CollectSounds skips.
                        events.Add((e[0]?.GetValue<int>() ?? 0, e[1]?.GetValue<int>() ?? 0, e.Count >= 3 ? e[2]?.GetValue<int>() ?? -1 : -1));
                    }
                }
            }
            CollectSounds(clip, clipFrame, posY, ref soundClip, ref soundFrame, events, roll, playSound);
        }

        public static (string? Clip, bool? CutInScene) StepScriptFromJson(JsonObject characterDef, string clip, int clipFrame, bool controlled, ref string scriptClip, ref int scriptFrame)
        {
            var eventsArray = clip.Length > 0 ? (characterDef?["events"] as JsonObject)?[clip] as JsonArray : null;
            var events = new List<(int EventFrame, int EventId)>(eventsArray?.Count ?? 0);
            if (eventsArray != null)
            {
                foreach (JsonNode? node in eventsArray)
                {
                    if (node is JsonArray e && e.Count >= 2)
                    {
                        events.Add((e[0]?.GetValue<int>() ?? 0, e[1]?.GetValue<int>() ?? 0));
                    }
                }
            }
            return StepScript(clip, clipFrame, controlled, ref scriptClip, ref scriptFrame, events);
        }
    }
}
