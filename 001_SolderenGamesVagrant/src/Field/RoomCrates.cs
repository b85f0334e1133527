using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Field
{
    /// <summary>The outcome of pressing the action button at a crate:
    /// push it, lift it, or put a carried one down.</summary>
    public readonly record struct CrateInteraction(
        CrateAction Action, RoomCrate Crate = null, int SoundEffect = 0, bool Broke = false);

    /// <summary>The set of crates loaded from a room's field data, with
    /// one-at-a-time carrying and grid-wise pushing.</summary>
    public sealed class RoomCrates
    {
        /// <summary>
        /// List order is load order. Add's stacking check depends on it, because it only sees
        /// crates added earlier.
        /// </summary>
        private readonly List<RoomCrate> _crates = new();
        /// <summary>
        /// At most one crate is carried. It stays in the list with its Carried flag set, and
        /// putting it down clears both the flag and this reference together.
        /// </summary>
        private RoomCrate _carried;

        /// <summary>The crate Ashley is currently carrying.</summary>
        public RoomCrate Carried => _carried;
        public bool Carrying => _carried != null;
        public IReadOnlyList<RoomCrate> All => _crates;

        /// <summary>Clears every crate, as a fresh field load does.</summary>
        public void Clear()
        {
            // Dropping the carried reference as well keeps a crate from an earlier load from being
            // put down in the new room.
            _crates.Clear();
            _carried = null;
        }

        /// <summary>Reads each crate record, showing its cube only while the record's
        /// <c>flag</c> lies within its <c>flag_min</c> / <c>flag_max</c> range, and
        /// registering each visible crate at its stacking height.</summary>
        public void LoadFromJson(
            JsonArray crates,
            Func<string, bool> hasActor,
            Func<int, int> flagValue,
            Action<string, bool> setVisible,
            Func<int, int, float> tileGround,
            Action<RoomCrate> onPlaced)
        {
            // Each load replaces the whole set, including anything carried.
            Clear();
            if (crates == null) return;

            foreach (JsonNode entry in crates)
            {
                if (entry is not JsonObject box) continue;
                // The numeric id becomes the mesh name, and a record without one maps to "0".
                string id = (box["id"]?.GetValue<int>() ?? 0).ToString();
                // Records whose cube isn't in the mesh are skipped before any visibility call.
                if (!hasActor(id)) continue;

                // "flag" names the value to look up, not the value itself. An absent flag_min or
                // flag_max counts as 0, so a record lacking both shows only while its flag value
                // is exactly 0.
                int flag = flagValue(box["flag"]?.GetValue<int>() ?? 0);
                bool visible = flag >= (box["flag_min"]?.GetValue<int>() ?? 0) &&
                               flag <= (box["flag_max"]?.GetValue<int>() ?? 0);
                setVisible(id, visible);
                // Hidden crates are never added, so they don't block, stack or answer CrateTop.
                if (!visible) continue;

                // A missing tile puts the crate at column 0, row 0.
                JsonArray tile = box["tile"] as JsonArray;
                int tileX = tile?[0]?.GetValue<int>() ?? 0;
                int tileZ = tile?[1]?.GetValue<int>() ?? 0;
                RoomCrate crate = Add(
                    id,
                    box["kind"]?.GetValue<int>() ?? 0,
                    tileX,
                    tileZ,
                    box["moves"]?.GetValue<int>() ?? 0,
                    box["orientation"]?.GetValue<int>() ?? -1,
                    box["stack"]?.GetValue<int>() ?? 0,
                    tileGround(tileX, tileZ));
                // This runs after Add, so the crate's Bottom already includes any kind-5 raise.
                onPlaced(crate);
            }
        }

        /// <summary>Adds a crate at grid column (x,z), standing on a floor at Y <c>ground</c>.</summary>
        public RoomCrate Add(string id, int kind, int x, int z, int moves, int orientation, int stack, float ground)
        {
            var crate = new RoomCrate
                { Id = id, Kind = kind, X = x, Z = z, Moves = moves, Orientation = orientation, Bottom = ground - stack * 128f };
            // A kind-5+ crate loaded straight onto a crate of its own kind is raised one more
            // cell, leaving the gap a repelled crate would leave. Only crates added earlier are
            // checked, so record order decides which one moves.
            if (crate.Kind >= 5 &&
                _crates.Exists(lower => lower.Kind == crate.Kind && lower.X == x && lower.Z == z &&
                                        lower.Bottom == crate.Bottom + 128f))
                crate.Bottom -= 128f;
            _crates.Add(crate);
            return crate;
        }

        /// <summary>Standing crates as mesh-placement tuples (Id, Kind, X, Z, Bottom, Orientation).</summary>
        public IEnumerable<(string Id, int Kind, int X, int Z, float Bottom, int Orientation)> Standing
        {
            get
            {
                // Unlike Objects, this keeps repelling and falling crates.
                foreach (RoomCrate crate in _crates)
                    if (!crate.Carried && !crate.Broken && !crate.Gone)
                        yield return (crate.Id, crate.Kind, crate.X, crate.Z, crate.Bottom, crate.Orientation);
            }
        }

        /// <summary>Every cube not yet gone, standing while it is neither carried,
        /// broken, repelling nor falling.</summary>
        public IEnumerable<(string Id, int Kind, int X, int Z, float Bottom, bool Standing)> Objects
        {
            get
            {
                foreach (RoomCrate crate in _crates)
                    if (!crate.Gone)
                        yield return (crate.Id, crate.Kind, crate.X, crate.Z, crate.Bottom,
                            !crate.Carried && !crate.Broken && crate.Repel < 0 &&
                            float.IsNaN(crate.FallTo));
            }
        }

        /// <summary>The top (walkable) face of the highest crate occupying X/Z, if any.</summary>
        public float? CrateTop(Vector3 position)
        {
            // This floors rather than truncates, so X -10 maps to column -1 rather than 0.
            int x = (int)MathF.Floor(position.X / 128f);
            int z = (int)MathF.Floor(position.Z / 128f);
            float? highest = null;
            // Broken and falling crates still count, so the column stays solid while a crate
            // collapses.
            foreach (RoomCrate crate in _crates)
                if (!crate.Carried && !crate.Gone && crate.X == x && crate.Z == z)
                {
                    float top = crate.Bottom - 128f;
                    // The smallest top is the highest face.
                    if (highest == null || top < highest) highest = top;
                }
            return highest;
        }

        /// <summary>Marks a crate broken so its collapse begins; returns it,
        /// or null if unknown or already broken.</summary>
        public RoomCrate Break(string id)
        {
            // Only the first crate with this id is found.
            RoomCrate crate = _crates.Find(crate => crate.Id == id);
            if (crate == null || crate.Broken) return null;
            crate.Broken = true;
            crate.Collapse = 0;
            return crate;
        }

        /// <summary>Advances repelling crates and broken crates' collapse, hiding
        /// finished cubes, then lowers the crates left above a collapsed one. The lowest
        /// of those reports sound 48 on landing on another crate, else 49.</summary>
        public void Step(
            (int Drop, int TurnX, int TurnY, int TurnZ)[] repulsionSteps,
            (int Duration, int ScaleX, int ScaleY, int ScaleZ)[] collapseSteps,
            Action<RoomCrate, bool> onRepel,
            Action<RoomCrate, int, Vector3> onCollapse,
            Action<RoomCrate> onHide,
            Action<RoomCrate> onFallMove,
            Action<RoomCrate, int> onLandSound)
        {
            foreach (RoomCrate crate in _crates)
                if (crate.Repel >= 0)
                {
                    // Each step adds Drop to Bottom and turns by angles in 4096ths of a full turn.
                    // For example, 1024 is a quarter turn, π/2.
                    var (dy, rx, ry, rz) = repulsionSteps[crate.Repel];
                    crate.Bottom += dy;
                    crate.Twist += new Vector3(rx, ry, rz) * (MathF.PI * 2f / 4096f);
                    // The final step resets Repel and Twist but keeps the summed drops in Bottom.
                    // onRepel receives true only on that step.
                    if (++crate.Repel >= repulsionSteps.Length)
                    {
                        crate.Repel = -1;
                        crate.Twist = Vector3.Zero;
                    }
                    onRepel(crate, crate.Repel < 0);
                }

            foreach (RoomCrate crate in _crates)
                if (crate.Collapse >= 0)
                {
                    // The drop is the running sum of Durations up to and including this step:
                    // durations 2, 3, 4 give 2, 5, 9.
                    int drop = 0;
                    for (int step = 0; step <= crate.Collapse; step++)
                        drop += collapseSteps[step].Duration;
                    var (_, scaleX, scaleY, scaleZ) = collapseSteps[crate.Collapse];
                    onCollapse(crate, drop,
                        new Vector3(Math.Max(0.1f, scaleX), Math.Max(0.1f, scaleY), Math.Max(0.1f, scaleZ)) / 64f);
                    if (++crate.Collapse >= collapseSteps.Length)
                    {
                        crate.Collapse = -1;
                        // Gone is set before the scan, so the collapsed cube isn't counted among
                        // the crates above it.
                        crate.Gone = true;
                        onHide(crate);
                        // The crates above drop one cell; only the lowest of them reports its landing.
                        RoomCrate base_ = null;
                        foreach (RoomCrate upper in _crates)
                            if (!upper.Gone && !upper.Carried && upper.X == crate.X && upper.Z == crate.Z &&
                                upper.Bottom < crate.Bottom)
                            {
                                // Every crate above drops exactly one cell from where it is now,
                                // whatever the gap beneath it.
                                upper.FallTo = upper.Bottom + 128f;
                                upper.FallSpeed = 0f;
                                // The largest Bottom belongs to the lowest crate.
                                if (base_ == null || upper.Bottom > base_.Bottom) base_ = upper;
                            }
                        if (base_ != null) base_.Leads = true;
                    }
                }

            foreach (RoomCrate crate in _crates)
                if (!float.IsNaN(crate.FallTo))
                {
                    // Speed rises by 3 each frame. A 128 fall covers 3, 9, 18, 30, 45, 63, 84, 108
                    // and lands on the ninth frame, clamped by Min.
                    crate.FallSpeed += 3f;
                    crate.Bottom = Math.Min(crate.Bottom + crate.FallSpeed, crate.FallTo);
                    onFallMove(crate);
                    if (crate.Bottom >= crate.FallTo)
                    {
                        crate.FallTo = float.NaN;
                        crate.FallSpeed = 0f;
                        if (crate.Leads)
                        {
                            crate.Leads = false;
                            // Any remaining crate lower in the column counts, whether or not it
                            // touches.
                            bool solid = _crates.Exists(under => under != crate && !under.Gone &&
                                !under.Carried && under.X == crate.X && under.Z == crate.Z &&
                                under.Bottom > crate.Bottom);
                            onLandSound(crate, solid ? 48 : 49);
                        }
                    }
                }
        }

        /// <summary>Handles the action button at the front cell: puts a carried crate down
        /// there, lifts a crate of kind 4 or above, or pushes a lighter crate one cell onward
        /// where <paramref name="floorAt"/> finds a floor no higher than the crate's bottom, rolling it
        /// per <paramref name="nextRoll"/> when given. Kind 3 keeps sliding over equal floor,
        /// and a kind-1 crate is removed once its pushes run out.</summary>
        public CrateInteraction Interact(
            IFieldActorBody ashley,
            int frontX,
            int frontZ,
            Func<Vector3, float?> floorAt,
            Func<Vector3, float> floorHeight,
            Func<int, int, int> nextRoll = null)
        {
            Vector3 home = ashley.Position;
            // This is one cell from the hero's cell toward the front cell, and a push moves the
            // crate by this step.
            int stepX = frontX - (int)MathF.Floor(home.X / 128f);
            int stepZ = frontZ - (int)MathF.Floor(home.Z / 128f);

            if (_carried != null)
            {
                Vector3 target = new(frontX * 128f + 64f, 0f, frontZ * 128f + 64f);
                // The put-down is blocked if the front cell has no floor, or if its floor is more
                // than a cell above the hero's feet.
                float floor = floorAt(target) ?? float.MaxValue;
                if (floor == float.MaxValue || home.Y - floor > 128f)
                    return new CrateInteraction(CrateAction.Blocked);
                var set = _carried;
                set.Carried = false;
                set.X = frontX;
                set.Z = frontZ;
                set.Bottom = floor;
                int soundEffect = 0;
                // When the floor is a crate's top (its Bottom - 128), that crate is the one
                // stacked under.
                var stacked = _crates.Find(c =>
                    c != set && !c.Carried && !c.Gone && c.X == frontX && c.Z == frontZ
                    && c.Bottom - 128f == floor);
                // Only kind 5+ on kind 5+ reacts. The same kind starts a repulsion with sound 48,
                // and different kinds just play sound 49.
                if (set.Kind >= 5 && stacked != null && stacked.Kind >= 5)
                {
                    if (set.Kind == stacked.Kind)
                    {
                        set.Repel = 0;
                        set.Twist = Vector3.Zero;
                        soundEffect = 48;
                    }
                    else soundEffect = 49;
                }
                _carried = null;
                ashley.Animate("base_76", 4, 0, true);
                return new CrateInteraction(CrateAction.Placed, set, soundEffect);
            }

            // Picks the highest free crate in the front cell.
            RoomCrate target2 = null;
            // Broken, repelling and falling crates can't be lifted or pushed.
            foreach (RoomCrate crate in _crates)
                if (!crate.Carried && !crate.Broken && !crate.Gone && crate.Repel < 0 &&
                    float.IsNaN(crate.FallTo) && crate.X == frontX && crate.Z == frontZ &&
                    (target2 == null || crate.Bottom < target2.Bottom)) target2 = crate;
            // The crate's bottom must lie between one cell above the hero's feet and half a cell
            // below.
            if (target2 == null || target2.Bottom < home.Y - 128f || target2.Bottom > home.Y + 64f)
                return new CrateInteraction(CrateAction.None);

            // This is the height band for the animation, clamped to 0..3. With feet at 0, Bottom
            // 64 gives 0, 0 gives 1, -64 gives 2 and -128 gives 3.
            int key = (int)((home.Y - target2.Bottom) / 64f) + 1;
            if (target2.Kind >= 4)
            {
                target2.Carried = true;
                _carried = target2;
                ashley.Animate($"base_{71 + Math.Clamp(key, 0, 3)}", 4, 0, true);
                return new CrateInteraction(CrateAction.Lifted, target2);
            }

            Vector3 ahead = new((frontX + stepX) * 128f + 64f, 0f, (frontZ + stepZ) * 128f + 64f);
            float? floorAhead = floorAt(ahead);
            // A push needs a floor ahead whose Y is not smaller (not higher) than the crate's
            // Bottom, otherwise it is blocked. The crate takes that floor as its new Bottom.
            if (floorAhead == null || floorAhead.Value < target2.Bottom)
                return new CrateInteraction(CrateAction.Blocked);
            float to = floorAhead.Value;
            target2.X += stepX;
            target2.Z += stepZ;
            target2.Bottom = to;
            // The roll direction is 0 for -Z, 1 for -X, 2 for +Z and 3 otherwise.
            if (target2.Orientation >= 0 && nextRoll != null)
                target2.Orientation = nextRoll(target2.Orientation,
                    stepZ < 0 ? 0 : stepX < 0 ? 1 : stepZ > 0 ? 2 : 3);
            // Kind 3 slides on across cells whose floor is at the same height.
            while (target2.Kind == 3)
            {
                var beyond = floorAt(new Vector3(
                    (target2.X + stepX) * 128f + 64f, 0f, (target2.Z + stepZ) * 128f + 64f));
                // The slide stops at a missing floor or any height change. Orientation isn't
                // rolled for these extra cells.
                if (beyond == null || beyond.Value != target2.Bottom) break;
                target2.X += stepX;
                target2.Z += stepZ;
            }
            ashley.Animate($"base_{79 + Math.Clamp(key, 0, 3)}", 4, 0, true);
            // The hero steps into the front cell, the one the crate just left.
            var feet = new Vector3(frontX * 128f + 64f, 0f, frontZ * 128f + 64f);
            ashley.Position = feet with { Y = floorHeight(feet) };
            // Moves 0 means a kind-1 crate never wears out. A used-up crate is removed from the
            // list outright, not marked Gone, and the caller learns of it only through Broke.
            bool used = target2.Kind == 1 && target2.Moves > 0 && --target2.Moves == 0;
            if (used) _crates.Remove(target2);
            return new CrateInteraction(CrateAction.Pushed, target2, Broke: used);
        }
    }
}
