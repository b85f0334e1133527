/*
 * Small state holders behind the field view's waits and deferred actions. Each one captures the
 * view and the values a single wait or action needs, and its methods read or change the view's
 * private state. Done, Reached, Released and Settled return false while the flow must stay held
 * and true once it may go on. Several of them advance state on every call, so how many times they
 * are called matters. The rest act on the view's attributes, completion list, menu or event
 * runtime when they are invoked.
 */
using System;
using Godot;
using Godot.Collections;
using CalnoDex;
using CalnoDex.Flow;
using CalnoDex.World;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Scenes.Field;

public partial class FieldView : Node3D, IScenePresentation, IFlowPresentation<EventCommand>
{
    private sealed class PressWait
    {
        public int mask;
        public bool timed;
        public int remaining;
        public FieldView view;

        internal bool Done()
        {
            // Any button in mask ends the wait at once. Otherwise a timed wait counts down by one
            // per call, so remaining 3 ends on the third unpressed call, and an untimed wait never
            // ends by itself.
            if ((view._pressedButtons & mask) == 0)
            {
                return timed && --remaining <= 0;
            }

            return true;
        }
    }

    private struct CommandArgs
    {
        public Dictionary args;
    }

    private struct GroundFit
    {
        public float[] heights;
        public int nativeColumns;
        public int columns;
        public int rows;
        public sbyte[] clearance;
        public int cell;
        public FieldView view;
        public Vector3[] offsets;
        public float maximumRise;
    }

    private struct ScreenMap
    {
        public FieldView view;
        public Vector2 origin;
        public Vector2 scale;
    }

    private sealed class AshleyRecover
    {
        public EventActor ashley;
        public bool drawn;
        public string battleSet;

        internal bool Settled()
        {
            // Bit 128 of Waiting holds the recovery back; once it clears, the pose is set once and
            // the wait ends.
            if ((ashley.Waiting & 128) != 0)
            {
                return false;
            }

            // The suffix is the number 1, giving "base_1" when not drawn, or battleSet followed by
            // "_1" when drawn.
            ashley.Animate((drawn ? battleSet + "_" : "base_") + 1, 6, 0, false);
            return true;
        }
    }

    private sealed class BoxWait
    {
        public int box;
        public FieldView view;

        /// <summary>
        /// Ends when the view shows a different script box, or on button bit 32 or 64 (mask 96).
        /// </summary>
        internal bool Done() => view._scriptBox != box || (view._pressedButtons & 96) != 0;
    }

    private sealed class MusicStop
    {
        public string asset;
        public FieldView view;

        internal bool Done()
        {
            // Another track, or silence, means there is nothing to stop; a running fade is left to
            // finish before the driver is stopped.
            if (asset != view._musicAsset || !view.MusicPlaying)
            {
                return true;
            }

            if (view._musicFade?.IsRunning() == true)
            {
                return false;
            }

            view._driver.Stop();
            return true;
        }
    }

    private sealed class BarWait
    {
        public int bar;
        public FieldView view;

        internal bool Reached()
        {
            int phrase = view._driver.MusicBar;

            // A negative bar reading counts as reached, so it ends the wait rather than holding
            // it.
            return phrase < 0 || phrase >= bar;
        }
    }

    private sealed class ResultsWait
    {
        public bool results;
        public int dim;
        public int op;
        public FieldView view;

        internal bool Done()
        {
            if (results && view._results.Showing)
            {
                // The dim alpha ramps with the call count as ResultsDim times dim/8, reaching full
                // strength on the eighth call and staying there.
                view._dim.Color = new Godot.Color(0, 0, 0, ResultsDim * Math.Min(1f, ++dim / 8f));
                bool confirm = (view._pressedButtons & 32) != 0;
                // The confirm bit is cleared once read, so one press advances the results by only
                // one step.
                view._pressedButtons &= ~32;

                // Step returns true while the results still need input; once it returns false, the
                // result is granted.
                if (view._results.Step(confirm))
                {
                    return false;
                }

                view.Gain(view._results.Result);
            }

            if (results && view._dim.Color.A > 0)
            {
                // After the results close, the dim fades by 0.08125 alpha per call, and the wait
                // ends only at zero.
                view._dim.Color = view._dim.Color with { A = Math.Max(0f, view._dim.Color.A - 0.08125f) };
                return false;
            }

            // Flag 182 is reset on completion except when op is 13 or 15.
            if (op is not (13 or 15))
            {
                view.SetFlag(182, 0);
            }

            return true;
        }
    }

    private sealed class CameraPace
    {
        public FieldView view;
        public Dictionary args;
        public Action<PresentationReceipt> done;

        internal int Frames(string part)
        {
            CameraPart camera = part == "eye" ? CameraPart.Eye : CameraPart.Target;
            Vector3 fixedPoint = part == "eye" ? view.Field.CameraEye : view.Field.CameraTarget;
            // Distance from the fixed camera point to this part's end point, times 128.
            float unit = (view.Field.CameraPoints[(int)camera].End - fixedPoint).Length() * 128f;
            // A per-part entry in pace_frames overrides frames. Both keys must exist in args,
            // because the fallback is read before the lookup.
            int frames = (args["pace_frames"].AsGodotDictionary().GetValueOrDefault(part, args["frames"])).AsInt32();

            // A distance of 2 gives unit 256, and 10 frames give 10*256/1000 = 2.56, truncated to
            // 2. The mask keeps only the low byte, so 300 becomes 44.
            return (int)(frames * unit / 1000) & 255;
        }

        /// <summary>
        /// Both methods queue the receipt on the view's completion list.
        /// </summary>
        internal void Complete(PresentationReceipt receipt) => view._completions.Add(receipt);

        internal void CompleteAgain(PresentationReceipt receipt) => view._completions.Add(receipt);
    }

    private sealed class WalkerWait
    {
        public EventActor walker;
        public FieldView.CameraPace pace;

        /// <summary>
        /// True when there is no battle, or when the battle no longer scripts this walker's id.
        /// </summary>
        internal bool Released() => pace.view.Battle?.Scripted(walker.Id) != true;
    }

    private sealed class ScriptRestart
    {
        public FlowRuntime<EventWorld, EventCommand> events;
        public int[] restarts;

        internal void Run()
        {
            foreach (int entry in restarts)
            {
                // Each entry is cancelled before Start is called for it, and Drain runs once after
                // every entry has been restarted.
                events.Cancel(entry, default(FlowEndReason));
                events.Start(entry);
            }

            events.Drain();
        }
    }

    private sealed class DoorOpen
    {
        public Dictionary paired;
        public Dictionary record;
        public FieldView view;

        internal void Open()
        {
            // A door with no pair toggles only its own record; a paired door marks and toggles
            // both records.
            foreach (Dictionary twin in paired is null ? new[] { record } : new[] { record, paired })
            {
                twin["opened"] = true;

                Godot.Collections.Array tile = twin["tile"].AsGodotArray();
                int kind = twin["kind"].AsInt32();
                int per = view._columns / 4;

                // Kinds 4 to 7 flip a second cell beside the first; cells off the attribute grid are skipped.
                for (int leaf = 0; leaf < (kind is >= 4 and <= 7 ? 2 : 1); leaf++)
                {
                    // Kinds 5 and 7 move the second cell one column forward or back, and kinds 4
                    // and 6 one row back or forward. For example, tile (10, 3) with 16 cells per
                    // row gives cell 58, and kind 5 adds cell 59.
                    int side = leaf == 0 ? 0 : kind switch { 7 => -1, 5 => 1, _ => 0 };
                    int across = leaf == 0 ? 0 : kind == 4 ? -1 : kind == 6 ? 1 : 0;
                    int cell = (tile[1].AsInt32() + across) * per + tile[0].AsInt32() + side;

                    if (cell >= 0 && cell < view._attributes.Length)
                    {
                        // XOR toggles bits 0x1400, so toggling the same cell again restores its
                        // earlier attribute.
                        view._attributes[cell] ^= 0x1400;
                    }
                }
            }
        }
    }

    private sealed class ChestOpen
    {
        public int index;
        public Dictionary chest;
        public FieldView view;

        internal void Open() => view.OpenContainer(index);

        internal void Show()
        {
            // Actors are frozen before the chest menu opens.
            view.FreezeActors(true);
            view._menu.OpenChest(chest);
        }
    }
}
