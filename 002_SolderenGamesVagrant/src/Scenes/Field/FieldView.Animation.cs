/*
 * Runs the field's per-frame presentation effects: rolling and offering battle loot, fading dead
 * combatants, the materialise and vanish palette effects, actor light and glow, blob shadows,
 * group scripts and swinging objects such as chest lids. DropLoot queues rolled loot in _dropped,
 * and OfferDrops merges the queue into one chest menu, putting duplicate weapons or shields back
 * for a later chest. Materialise and AfterLid only record state; StepMaterialising, StepAfterLid
 * and the other Step methods advance that state one tick per call. Every colour change goes
 * through Light, which skips repeats and sends the colour to the scene scaled by glow.
 */
using System;
using System.Collections.Generic;
using Godot;
using Solderen.Games.Vagrant.Runtime;
using CalnoDex;
using CalnoDex.Flow;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;
using Swing = Solderen.Games.Vagrant.Field.RoomSwing;
using Palette = Solderen.Games.Vagrant.Field.PaletteState;

namespace Solderen.Games.Vagrant.Scenes.Field;

public partial class FieldView : Node3D, IScenePresentation, IFlowPresentation<EventCommand>
{
    void DropLoot(Combatant felled)
    {
        // Random.Shared.Next(255) returns 0 to 254, so a rate of 0 never drops and a rate of 255
        // or more always does; a rate of 128 drops 128 times in 255.
        bool Rolls(Godot.Collections.Dictionary entry) => Random.Shared.Next(255) < (int) entry.GetValueOrDefault("rate", 0);
        if (felled.Drops is null) return;
        Godot.Collections.Dictionary loot = new();
        Godot.Collections.Array armour = new(), items;
        // The blade and grip are deep-copied, so later edits to the loot do not reach the drop
        // tables.
        if (felled.Drops.ToGodot().GetValueOrDefault("weapon").AsGodotDictionary() is {Count: > 0} w && Rolls(w)) loot["weapon"] = new Godot.Collections.Dictionary{
            ["blade"] = w["blade"].AsGodotDictionary().Duplicate(true),
            ["grip"] = w["grip"].AsGodotDictionary().Duplicate(true), ["name"] = w["name"]};
        if (felled.Drops.ToGodot().GetValueOrDefault("shield").AsGodotDictionary() is {Count: > 0} h && Rolls(h)) loot["shield"] = h["record"].AsGodotDictionary().Duplicate(true);
        // The accessory goes into the armour list first, so it counts toward the limit of two
        // armour pieces checked below.
        if (felled.Drops.ToGodot().GetValueOrDefault("accessory").AsGodotDictionary() is {Count: > 0} a1 && Rolls(a1)) armour.Add(a1["record"].AsGodotDictionary().Duplicate(true));
        foreach (var entry in felled.Drops.ToGodot().GetValueOrDefault("armour", new Godot.Collections.Array()).AsGodotArray())
            if (entry.AsGodotDictionary() is var piece && Rolls(piece) && armour.Count < 2) armour.Add(piece["record"].AsGodotDictionary().Duplicate(true));
        items = new();
        // Items with id 0 or a count of 0 or less are ignored, and a rate above 255 skips the
        // roll; only id and count are copied into the loot.
        foreach (var drop in felled.DropItems?.ToGodot() ?? new Godot.Collections.Array())
            if (drop.AsGodotDictionary() is var rolled && (int) rolled["id"] != 0 && (int) rolled["count"] > 0
                && ((int) rolled["rate"] > 255 || Rolls(rolled))) items.Add(new Godot.Collections.Dictionary{
                    ["id"] = rolled["id"], ["count"] = rolled["count"]});
        loot["armour"] = armour; loot["items"] = items;
        // The armour and items keys are always set, but the loot is queued only if at least one
        // pile holds something.
        if (loot.ContainsKey("weapon") || loot.ContainsKey("shield") || armour.Count > 0 || items.Count > 0 ) _dropped.Add(loot);
    }
    void OfferDrops()
    {
        // Loot is offered only while a battle exists and is not busy, and the menu is closed.
        if (_dropped.Count == 0 || _menu.Open || Battle is null || Battle.Busy) return;
        Godot.Collections.Dictionary merged = new(){["armour"] = new Godot.Collections.Array(), ["items"] = new Godot.Collections.Array()};
        // A repeated weapon or shield waits for a later chest, each withheld entry holding at most
        // one of each kind.
        List<Godot.Collections.Dictionary> withheld = [];
        foreach (var entry in _dropped)
            foreach (var (key, v) in entry)
            {
                var pile = key.AsString();
                if (pile == "items")
                    foreach (var dropped in v.AsGodotArray())
                    {
                        // Items with the same id are summed into one entry: id 5 with count 1,
                        // then id 5 with count 2, give one id 5 entry with count 3. The first
                        // entry is copied so the summing does not change the queued dictionary.
                        Godot.Collections.Dictionary drop = dropped.AsGodotDictionary(), total = null;
                        foreach (var held in merged["items"].AsGodotArray())
                            if (held.AsGodotDictionary()["id"].AsInt32() == drop["id"].AsInt32()) total = held.AsGodotDictionary();
                        if (total is not null) total["count"] = total["count"].AsInt32() + drop["count"].AsInt32();
                        else merged["items"].AsGodotArray().Add(drop.Duplicate(false));
                    }
                else if (v.VariantType == Variant.Type.Array)
                    foreach (var item in v.AsGodotArray()) merged[key].AsGodotArray().Add(item);
                else if (!merged.ContainsKey(pile)) merged[key] = v;
                else
                {
                    // Each extra weapon goes to the first withheld entry without a weapon: three
                    // weapons give one merged weapon, one in withheld[0] and one in withheld[1].
                    var waiting = withheld.Find(held => !held.ContainsKey(key));
                    if (waiting is null) withheld.Add(waiting = new());
                    waiting[key] = v;
                }
            }
        _dropped.Clear();
        foreach (var waiting in withheld)
        {
            // Withheld entries get empty armour and item arrays and go back into the queue, so the
            // next call offers them as another chest.
            waiting["armour"] = new Godot.Collections.Array();
            waiting["items"] = new Godot.Collections.Array();
            _dropped.Add(waiting);
        }
        DropsOffered++;
        // Actors stay frozen while the chest menu is open.
        FreezeActors(true);
        _menu.OpenChest(new() {["loot"] = merged, ["index"] = -1});
    }
    void FadeTheDead()
    {
        // Each call moves every qualifying corpse one step through a 24-step fade. A corpse whose
        // animation is still playing waits before its fade starts.
        if (Battle is null) return;
        foreach (Combatant combatant in Battle.Combatants.Values)
        {
            EventActor actor = combatant.Actor;
            if (!combatant.Dead || combatant.Marked || combatant == Battle.Ashley || !actor.Visible) continue;
            if (!_fading.TryGetValue(actor, out var fade))
            {
                if (actor.Player is {} animation && animation.IsPlaying()) continue;
                // The fade starts from the actor's own light if it is tinted, otherwise from the
                // floor light.
                fade = (0, actor.Tinted ? actor.Light : FloorLight(actor));
            }
            var step = fade.Step + 1;
            _fading[actor] = (step, fade.Colour);
            var colour = fade.Colour;
            // Red and green lose 2/31 per step and reach zero at step 16. After step 16 all
            // channels lose 4/31 per step. At step 8 the colour is (r*0.48, g*0.48, b), so blue
            // stays longer than red and green.
            float brightness = Math.Max(0f, 1f - step * 2 / 31f), flood = step <= 16
                ? 1f : Math.Max(0f, 1f - (step - 16) * 4 / 31f);
            actor.Tinted = true;
            Light(actor, new Vector3(colour.X * brightness * flood, colour.Y * brightness * flood, colour.Z * flood));
            // At step 24 the actor is hidden and loses its Placed flag, and the visibility check
            // above skips it after that.
            if (step >= 24)
            {
                actor.Visible = false;
                actor.Flags &= ~EventFlags.Placed;
                actor.Apply();
            }
        }
    }
    public void Materialise(EventActor actor, bool appear)
    {
        if (appear) actor.Visible = true;
        // A restart keeps the tint flag and resting light saved at the first call, so a colour
        // from mid-effect is never saved as the resting one.
        var previous = _materialising.TryGetValue(actor, out var old)
            ? old : (0, 0, actor.Tinted, actor.Light);
        // Appearing starts at stage 9 and vanishing at stage 6; the tuple holds stage, tick, saved
        // tint flag and saved resting light.
        _materialising[actor] = (appear ? 9 : 6, 0, previous.Item3, previous.Item4);
    }
    public bool Materialising(EventActor actor) => _materialising.ContainsKey(actor);
    void StepMaterialising()
    {
        // Converts a count in 31ths to 0..1 and clamps it, so 40 gives 1 and -3 gives 0.
        static float Step(int fifths) => Math.Clamp(fifths, 0, 31) / 31f;
        // The keys are copied first because entries are removed while the loop runs.
        foreach (var actor in new List<EventActor>(_materialising.Keys))
        {
            var palette = _materialising[actor];
            // Actors that left the scene tree are dropped without restoring their light.
            if (!actor.Node.IsInsideTree())
            {
                _materialising.Remove(actor);
                continue;
            }
            if (!_palettes.TryGetValue(actor.Id, out Palette layer)) _palettes[actor.Id] = layer = new Palette();
            // The resting colour is the saved light if the actor was tinted, otherwise the
            // parent's light, otherwise the floor light.
            Vector3 rest = palette.Light ? palette.Resting
                : actor.Parent is not null ? actor.Parent.Light : FloorLight(actor);
            var (stage, tick) = (palette.Stage, palette.Tick);
            switch (stage)
            {
                // For one tick the floor layer is flooded fully and the light set to full white.
                case 9:
                    layer.Floor = System.Numerics.Vector3.One;
                    actor.Tinted = true;
                    Light(actor, new Vector3(255, 255, 255));
                    stage = 10; tick = 0;
                    break;
                case 10:
                    tick++;
                    // The flood falls by 2/31 per tick and reaches 0 at tick 16. The light falls
                    // by 8 per tick but never below rest: a channel resting at 128 reaches it at
                    // tick 16.
                    float flood = Step(31 - tick * 2);
                    layer.Floor = new System.Numerics.Vector3(flood, flood, flood);
                    Vector3 light = new(Math.Max(rest.X, 255 - tick * 8),
                        Math.Max(rest.Y, 255 - tick * 8), Math.Max(rest.Z, 255 - tick * 8));
                    Light(actor, light);
                    // The effect ends only when the flood is gone and the light equals the resting
                    // colour.
                    if (flood == 0f && light == rest) stage = 11;
                    break;
                case 6:
                    tick++;
                    // Over 15 ticks the offset ramps red at 1/31 per tick and green and blue at
                    // 2/31, ending at (15/31, 30/31, 30/31).
                    layer.Offset = new System.Numerics.Vector3(Step(tick), Step(tick * 2), Step(tick * 2));
                    if (tick >= 15) { stage = 7; tick = 0; }
                    break;
                case 7:
                    tick++;
                    layer.Add = true;
                    layer.Offset = new System.Numerics.Vector3(Step(15) - tick * 4f / 31f, Step(30) - tick * 4f / 31f, Step(30) - tick * 4f / 31f);
                    // With additive mode on, the offset falls by 4/31 per tick and the stage ends
                    // at tick 16, the first tick where tick*4 reaches 61.
                    if (tick * 4 >= 61) stage = 8;
                    break;
            }
            // Both end stages clear and push the palette layer once, restore the saved tint and
            // resting light, and end the effect; only the vanish ends hidden.
            if (stage is 8 or 11)
            {
                if (stage == 8) actor.Visible = false;
                layer.Floor = layer.Offset = System.Numerics.Vector3.Zero;
                layer.Add = false;
                ShowPalette(actor.Id, layer);
                _palettes.Remove(actor.Id);
                actor.Tinted = palette.Light;
                Light(actor, rest);
                _materialising.Remove(actor);
            }
            else _materialising[actor] = (stage, tick, palette.Light, palette.Resting);
        }
    }
    static void Tint(EventActor actor, Vector3 color)
    {
        // A zero colour only clears the tint flag and leaves the stored light as it is.
        actor.Tinted = color != Vector3.Zero;
        if (actor.Tinted) Light(actor, color);
    }
    public void Glow(EventActor actor, float amount, Vector3 tint)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        if (actor.Glow == amount && actor.GlowTint == tint) return;
        actor.Glow = amount;
        actor.GlowTint = tint;
        var colour = actor.Light;
        // Light skips unchanged colours, so the stored light is set to -1 to force a resend with
        // the new glow. A negative light, which has never been set, becomes neutral grey 128.
        actor.Light = -Vector3.One;
        Light(actor, colour.X < 0 ? new Vector3(128, 128, 128) : colour);
    }
    static void Light(EventActor actor, Vector3 color)
    {
        if (actor.Light == color) return;
        actor.Light = color;
        // A channel of 128 maps to a factor of 1. Glow blends each factor from 1 toward GlowTint,
        // so colour 128 with glow 0.5 and a black tint sends 0.5.
        var glow = Vector3.One.Lerp(actor.GlowTint, actor.Glow);
        // Without a scene the colour is stored but not sent.
        actor.Scene?.SetActorLight(actor.Id, new Color(
            color.X / 128f * glow.X, color.Y / 128f * glow.Y, color.Z / 128f * glow.Z));
    }
    static ImageTexture BuildShadowDisc()
    {
        var image = Image.CreateEmpty(128, 128, false, Image.Format.Rgba8);
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // Brightness falls linearly from 1 at the centre to 0 at 64 pixels out, and pixels
                // beyond that radius are fully transparent.
                float distance = new Vector2(x + 0.5f - 64, y + 0.5f - 64).Length() / 64;
                float value = Math.Clamp(1f - distance, 0f, 1f);
                image.SetPixel(x, y, new Color(value, value, value, distance <= 1f ? 1f : 0f));
            }
        return ImageTexture.CreateFromImage(image);
    }
    void PlaceShadow(EventActor actor)
    {
        // Actors without a shadow radius are left alone; the others get their shadow hidden when
        // they are invisible, have shadows off or are parented.
        if (actor.ShadowRadius <= 0) return;
        if (!((actor.Visible && actor.ShadowShown) && actor.Parent is null))
        {
            Field.PlaceActorShadow(actor.Id, Transform3D.Identity, 0f, false);
            return;
        }
        Vector3 origin = actor.Position;
        float footing = Math.Max(FloorHeight(origin), origin.Y);
        // footing is never below origin.Y, so the radius only shrinks, by an eighth of the gap,
        // with 20 as the minimum: radius 40 with a gap of 80 gives 30.
        float radius = Math.Max(20f, actor.ShadowRadius + (origin.Y - footing) / 8f);
        float Slope(Vector3 step)
        {
            // Floor height is sampled one radius behind and one ahead, and the gentler of the two
            // rises is used. Any slant whose angle is 5π/16 or more gives zero, so the disc lies
            // flat.
            float rising = footing - FloorHeight(origin - step), falling = FloorHeight(origin + step) - footing;
            float slant = Math.Abs(rising) < Math.Abs(falling) ? rising : falling;
            float angle = Mathf.Atan2(slant, radius);
            return Math.Abs(angle) < 5f * MathF.PI / 16f
                ? slant / radius : 0f;
        }
        float pitch = Slope(new Vector3(radius, 0, 0)), roll = Slope(new Vector3(0, 0, radius));
        float halfStep = radius / 64;
        // The shear terms tilt the disc's X and Z axes by the pitch and roll slopes so it follows
        // the floor.
        Basis mesh = new(
            new Vector3(halfStep, pitch * halfStep, 0f),
            new Vector3(0f, halfStep, 0f),
            new Vector3(0f, roll * halfStep, halfStep));
        Vector3 quad = actor.Light.X < 0 ? new Vector3(128, 128, 128) : actor.Light;
        // Green counts twice: neutral grey 128 gives (128+256+128)/4+64 = 192, which is a strength
        // of about 0.75.
        float shadow = Math.Clamp((quad.X + 2 * quad.Y + quad.Z) / 4 + 64, 0f, 255f) / 255;
        // The disc is placed one unit below the footing.
        Vector3 sink = new(origin.X, footing - 1f, origin.Z);
        Transform3D pose = EventActor.RetailSpace * new Transform3D(mesh, sink);
        Field.PlaceActorShadow(actor.Id, pose, shadow, true);
    }
    public float FloorHeight(Vector3 position)
        => _collision.FloorHeight(position.ToNumerics(), p => PlatformTop(p.ToGodot()), p => CrateTop(p.ToGodot()));
    void StepGroupScripts()
    {
        foreach (var group in _groupScripts)
        {
            if (!group.Running || group.Paused) continue;
            string name;
            float turn;
            // Each group runs at most 64 commands per call. It stops early at a wait or when it
            // runs past its last command, which ends the script.
            for (int step = 0; step < 64 && group.Running; step++)
            {
                if (group.Pc >= group.Commands.Count) { group.Running = false; break; }
                var (code, args) = group.Commands[group.Pc];
                // Missing arguments read as 0.
                int Arg(int index) => index < args.Length ? args[index] : 0;
                bool wait = false;
                switch ((EventOp) code)
                {
                    case EventOp.Blast: group.Blast(Arg(0), Arg(1), Arg(2), Arg(3), Arg(4)); break;
                    case EventOp.Kick: group.Velocity = new(Arg(0), Arg(1), Arg(2)); group.Damping = Arg(3);
                        group.Turning = new(Arg(4), Arg(5), Arg(6)); group.TurnDamping = Arg(7); break;
                    case EventOp.LockOn: _hiddenGroups.Add(group.Group); break;
                    case EventOp.LockOff: _hiddenGroups.Remove(Arg(0)); break;
                    case EventOp.Vanish: _hiddenGroups.Add(Arg(0)); break;
                    case EventOp.Wait: bool landing = false;
                        // With mode 1 the group falls onto the floor height, and with mode 2 it
                        // drifts.
                        if (Arg(1) == 1) landing = group.Fall((x, y, z) => (int) FloorHeight(
                            new Vector3(x, y, z)));
                        else if (Arg(1) == 2) group.Drift();
                        // With -32768 the group waits as long as Fall returns true. Otherwise the
                        // argument counts calls: with 3, the first two calls wait and the third
                        // resets the counter and moves on.
                        if (Arg(0) == -32768) wait = landing;
                        else if (++group.Counter < Arg(0)) wait = true;
                        else group.Counter = 0;
                        break;
                    // Each coordinate is built from two 16-bit halves, low half first: 0x0010 and
                    // 0x0001 give 0x10010. Rotation takes every other argument, masked to 12 bits.
                    case EventOp.Warp: group.Position = new(Arg(0) & 0xFFFF | (Arg(1) & 0xFFFF) << 16,
                        Arg(2) & 0xFFFF | (Arg(3) & 0xFFFF) << 16, Arg(4) & 0xFFFF | (Arg(5) & 0xFFFF) << 16);
                        group.Rotation = new(Arg(6) & 0xFFF, Arg(8) & 0xFFF, Arg(10) & 0xFFF); break;
                    case EventOp.Animate: Present(new PresentationReceipt(0, 0, 0, -1), "room.animation", new Godot.Collections.Dictionary {
                        ["index"] = Arg(0), ["start"] = true}); break;
                    case EventOp.Play: PlaySound($"room{Zone:d3}{Map:d2}_{Arg(1)}_p128", 127); break;
                    case EventOp.Quit: StopSound($"room{Zone:d3}{Map:d2}_{Arg(1)}"); break;
                    // continue skips the step of the program counter but still counts toward the
                    // 64-step limit, so a jump loop without a wait stops for this call after 64
                    // steps.
                    case EventOp.Jump: group.Pc = Arg(0); continue;
                    case EventOp.FollowLock: foreach (var other in _groupScripts)
                        if (other.Index == 64 + Arg(0)) { other.Pc = other.Counter = 0; other.Running = true; } break;
                }
                if (wait) break;
                group.Pc++;
            }
            name = group.Group.ToString();
            if (Field is not null && Field.Actors.ContainsKey(name))
            {
                turn = Mathf.Tau / 4096;
                // Positions are in sixteenths of a unit and rotations in 4096ths of a turn; Y and
                // Z are negated, as in Pose.
                Field.SetActorPosition(name, EventActor.RetailSpace * (new Vector3(group.Position.X, group.Position.Y, group.Position.Z) / 16f));
                Field.RotateActor(name, Vector3.Axis.X, group.Rotation.X * turn);
                Field.RotateActor(name, Vector3.Axis.Y, -group.Rotation.Y * turn);
                Field.RotateActor(name, Vector3.Axis.Z, -group.Rotation.Z * turn);
            }
        }
    }
    void ReadSwings()
    {
        _swings.Clear();
        foreach (var value in Document.GetValueOrDefault("swings", new Godot.Collections.Array()).AsGodotArray())
        {
            var swing = value.AsGodotDictionary();
            // Fresh makes the first step load Start and Velocity.
            _swings.Add(new Swing { Index = swing["index"].AsInt32(), Group = swing["group"].AsInt32(),
                Axis = swing["axis"].AsString(), Running = swing["running"].AsBool(), Fresh = true,
                Accel = swing["accel"].AsInt32(), Damping = swing["damping"].AsInt32(),
                Target = swing["target"].AsInt32(), Start = swing["start"].AsInt32(), Velocity = swing["velocity"].AsInt32() });
        }
        foreach (var slot in Document.GetValueOrDefault("chests", new Godot.Collections.Array()).AsGodotArray())
        {
            var chest = slot.AsGodotDictionary();
            var kept = chest["index"].AsInt32();
            // Chests whose flag, 960 plus the index, is set snap open without animating; indices
            // of 64 or more are not checked.
            if (kept < 64 && FlagValue(960 + kept) != 0) OpenLid(chest, true);
        }
    }
    void StepSwings()
    {
        foreach (var swing in _swings)
        {
            // A snapped swing waits until its actor exists and is then posed once.
            if (swing.Pending && Field is not null && Field.Actors.ContainsKey(swing.Group.ToString()))
            {
                swing.Pending = false;
                Pose(swing);
            }
            if (!swing.Running || swing.Paused) continue;
            if (swing.Fresh) { swing.Fresh = false; swing.Angle = swing.Start; swing.Speed = swing.Velocity; }
            swing.Angle += swing.Speed;
            swing.Speed += swing.Accel * 8;
            // gap is the circular distance to the target in 4096ths of a turn: angle 4000 with
            // target 100 gives 3900, which becomes 196.
            int gap = swing.Angle - swing.Target & 0xFFF;
            if (gap > 0x800) gap = 0x1000 - gap;
            bool settled = false;
            // When the next step would pass the target, the speed reverses and is shifted down by
            // Damping. It settles at 0x20 or less: speed 256 with damping 2 gives -64, and the
            // next bounce gives 16, which settles.
            if (gap < Math.Abs(swing.Speed))
            {
                swing.Speed = -(swing.Speed >> Math.Clamp(swing.Damping, 0, 31));
                if (Math.Abs(swing.Speed) <= 0x20) { swing.Angle = swing.Target; settled = true; }
            }
            Pose(swing);
            if (settled) Settle(swing);
        }
    }
    void Pose(Swing swing)
    {
        if (Field is null || !Field.Actors.ContainsKey(swing.Group.ToString())) return;
        float angle = swing.Angle * Mathf.Tau / 0x1000;
        var axis = swing.Axis == "y" ? Vector3.Axis.Y : swing.Axis == "x" ? Vector3.Axis.X : Vector3.Axis.Z;
        // Only the X axis uses the angle as it is; the Y and Z axes use it negated.
        Field.RotateActor(swing.Group.ToString(), axis, axis == Vector3.Axis.X ? angle : -angle);
    }
    static void Settle(Swing swing)
    {
        // Swapping the ends and negating velocity and acceleration make the next run swing back
        // the way it came.
        swing.Running = false;
        (swing.Target, swing.Start) = (swing.Start, swing.Target);
        swing.Velocity = -swing.Velocity;
        swing.Accel = -swing.Accel;
    }
    void AfterLid(Godot.Collections.Dictionary chest, Action then, Godot.Collections.Dictionary paired = null)
    {
        _control?.Halt();
        OpenLid(chest, false);
        if (paired is not null) OpenLid(paired, false);
        // The object indices are kept so StepAfterLid can wait for them; a missing pair uses -1.
        _afterLid = ((int) chest.GetValueOrDefault("object", -1), paired is not null
            ? (int) paired.GetValueOrDefault("object", -1) : -1, then);
    }
    public bool LidOpening => _afterLid is not null;
    void StepAfterLid()
    {
        // The callback waits while any swing or group script with either index is still running.
        if (_afterLid is not ({} object_, {} other, var then)) return;
        foreach (var swing in _swings)
            if ((swing.Index == object_ || swing.Index == other) && swing.Running) return;
        foreach (var group in _groupScripts)
            if ((group.Index == object_ || group.Index == other) && group.Running) return;
        // The state is cleared before the callback runs, so the callback can call AfterLid again.
        _afterLid = null;
        then();
    }
    void OpenLid(Godot.Collections.Dictionary chest, bool snap)
    {
        int kind = (int) chest.GetValueOrDefault("object", -1);
        // Only an animated opening restarts group scripts; a snap leaves them alone.
        if (!snap) foreach (var group in _groupScripts)
            if (group.Index == kind) { group.Pc = group.Counter = 0; group.Running = true; group.Paused = false; }
        foreach (var swing in _swings)
            if (swing.Index == kind) { if (!snap) { swing.Running = true; swing.Fresh = true; } else { swing.Angle = swing.Target; swing.Pending = true; Settle(swing); } }
    }
}
