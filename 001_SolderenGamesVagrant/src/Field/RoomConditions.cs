/*
 * Loads a room's event conditions from JSON into an ordered list and picks the event script for a
 * trigger. Evaluate walks the conditions in load order and skips any whose type mask shares no bit
 * with the trigger kind. It runs each remaining test through Test against an
 * IRoomConditionContext, which supplies the player's tile, the flag array, actors and counts. The
 * first condition whose tests all pass names the script. Some tests write a value into the flag
 * array as well as answering. Before LoadFromJson runs, no condition matches.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Field
{
    /// <summary>
    /// A room's event conditions as MapConversion writes them: each names the trigger types it
    /// answers (a bit mask), the event it plays and a list of tests that must all pass.
    /// </summary>
    public sealed class RoomConditions
    {
        /// <summary>
        /// Kept in load order, which Evaluate relies on: an earlier condition wins over a later
        /// one. Each test keeps its op code, whether its result is inverted, and its operand bytes.
        /// </summary>
        private readonly List<(int Types, int Event, bool Local, List<(int Op, bool Negate, int[] Bytes)> Tests)> _conditions = new();

        public void LoadFromJson(JsonArray conditions)
        {
            // Clearing first makes a second load replace the room's conditions rather than add to
            // them.
            _conditions.Clear();
            foreach (var node in conditions ?? [])
            {
                // Entries that are not objects are skipped. A missing field reads as 0 or false
                // and a null byte as 0, so a condition with types 0 matches no kind.
                if (node is not JsonObject condition) continue;
                var tests = new List<(int, bool, int[])>();
                foreach (var raw in condition["tests"] as JsonArray ?? [])
                {
                    if (raw is not JsonObject test) continue;
                    var bytes = test["bytes"] as JsonArray ?? [];
                    var values = new int[bytes.Count];
                    for (int i = 0; i < values.Length; i++) values[i] = bytes[i]?.GetValue<int>() ?? 0;
                    tests.Add((test["op"]?.GetValue<int>() ?? 0, test["negate"]?.GetValue<bool>() ?? false, values));
                }
                _conditions.Add((condition["types"]?.GetValue<int>() ?? 0, condition["event"]?.GetValue<int>() ?? 0,
                    condition["local"]?.GetValue<bool>() ?? false, tests));
            }
        }

        /// <summary>The script of the first condition whose types include <paramref name="kind"/>
        /// and whose tests all pass, or null.</summary>
        public string? Evaluate(int zone, int map, int kind, IRoomConditionContext context,
            (int X, int Z)? interaction = null, (string Actor, string Target)? speakers = null)
        {
            foreach (var (types, ev, local, tests) in _conditions)
            {
                // The kind is tested as a mask: kind 4 matches types 6 but not types 3.
                if ((types & kind) == 0) continue;
                bool satisfied = true;
                foreach (var (op, negate, bytes) in tests)
                    if (Test(op, bytes, context, interaction, speakers) == negate) { satisfied = false; break; }
                // For example, local event 12 in zone 9, map 4 gives "event_z009_m04_l12", and
                // non-local event 7 gives "event_evt0007".
                if (satisfied) return local ? $"event_z{zone:d3}_m{map:d2}_l{ev}" : $"event_evt{ev:d4}";
            }
            return null;
        }

        private static bool Test(int op, int[] bytes, IRoomConditionContext context,
            (int X, int Z)? interaction, (string Actor, string Target)? speakers)
        {
            // Operands past the end of the bytes read as 0. U16 is little-endian, so bytes 0x34,
            // 0x12 give 0x1234.
            int B(int u) => u < bytes.Length ? bytes[u] : 0;
            int U16(int y) => B(y) | B(y + 1) << 8;
            int[] flags = context.Flags;
            // Only the high nibble of the selector matters; any nibble above 0x50 fails the test.
            static bool Compare(int left, int right, int how) => (how & 0xF0) switch
            {
                0x00 => left <= right, 0x10 => left >= right, 0x20 => left == right, 0x30 => left != right,
                0x40 => left < right, 0x50 => left > right, _ => false,
            };
            switch (op)
            {
                case 0x01: { var (x, z) = context.AshleyTile; return x == B(0) && z == B(1); }
                // A half-open rectangle with origin (B0, B1) and size B2 by B3. Origin (2, 3) with
                // size (2, 1) covers x 2 to 3 at z 3.
                case 0x02: { var (x, z) = context.AshleyTile; return x >= B(0) && x < B(0) + B(2) && z >= B(1) && z < B(1) + B(3); }
                // The flag index takes the low nibble of byte 0 as its high bits and the top six
                // bits of byte 1 as its low bits. B0 = 0x21 and B1 = 0x0C give flag 67, which is
                // compared for equality with byte 2 because the high nibble is 0x20.
                case 0x03: return Compare(flags[(B(0) & 0x0F) << 6 | B(1) >> 2], B(2), B(0));
                // The second flag index comes from the low two bits of byte 1 and all of byte 2,
                // so it ranges over 0 to 1023.
                case 0x0F: return Compare(flags[(B(0) & 0x0F) << 6 | B(1) >> 2], flags[(B(1) & 3) << 8 | B(2)], B(0));
                case 0x04: return context.IsActorVisible(context.ResolveActor(U16(0)));
                case 0x05:
                {
                    // Only selector 4 counts hostiles; any other selector counts none. With a
                    // nonzero output index, the count's low byte goes into that flag and the test
                    // passes even at zero.
                    int living = B(0) == 4 ? context.HostileCount : 0, output = U16(1);
                    if (output != 0) { flags[output] = living & 0xFF; return true; }
                    return living != 0;
                }
                // Passes only when there is no interaction spot and both resolved actors match the
                // speaking pair.
                case 0x06: return interaction is null && speakers is { } pair
                    && pair.Actor == context.ResolveActor(U16(0)) && pair.Target == context.ResolveActor(U16(2));
                case 0x07:
                {
                    // An actor with no percentage fails the test.
                    if (context.HitPointPercent(context.ResolveActor(U16(0))) is not { } percent) return false;
                    int output = U16(2);
                    if (output != 0) { flags[output] = percent & 0xFF; return true; }
                    return percent != 0;
                }
                case 0x08: return interaction is { } spot && spot.X == B(0) && spot.Z == B(1);
                case 0x09: return context.StandingStill;
                case 0x10: return context.IsActorMarked(context.ResolveActor(U16(0)));
                default: return false;
            }
        }
    }
}
