using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Solderen.Games.Vagrant.Installation;
using Solderen.Games.Vagrant.Runtime;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;
using Mind = Solderen.Games.Vagrant.Battle.EnemyMind;
using Acted = Solderen.Games.Vagrant.Runtime.ActedMove;
using Phase = Solderen.Games.Vagrant.Battle.BattlePhase;
using BattleSession = Solderen.Games.Vagrant.Battle.BattleSession;

namespace Solderen.Games.Vagrant.Scenes.Field;

public sealed partial class FieldBattle
{
    private void StepSphere(FieldPlayer player)
    {
        // The Cross button leaves the sphere, dropping any aimed shot.
        if (_pressed("ps_cross"))
        {
            _aimed = null;
            CloseSphere();
            return;
        }
        // With a shot already aimed, left and right move between the targets
        // and up and down between the parts. Circle picks it.
        if (_aimed != null)
        {
            if (BattleSession.StepSphereNavigation(_pressed, _targets.Count, i => _targets[i].Parts.Count, ref _target, ref _part, true)) ShowTarget();
            if (!_pressed("ps_circle")) return;
            // The callback and target are taken before CloseSphere clears the state, so the
            // callback runs with the sphere already shut.
            var aim = _aimed;
            var chosen = _targets[_target];
            _aimed = null;
            CloseSphere();
            // The part index is clamped because up and down may have left it past a shorter part
            // list.
            aim(chosen.Combatant, chosen.Parts[Math.Min(_part, chosen.Parts.Count - 1)]);
            return;
        }
        // One target at a time: left and right move through the targets,
        // up and down through the current target's parts.
        if (BattleSession.StepSphereNavigation(_pressed, _targets.Count, i => _targets[i].Parts.Count, ref _target, ref _part)) ShowTarget();
        if (_pressed("ps_circle"))
        {
            var chosen = _targets[_target];
            var who = chosen.Combatant;
            int limb = chosen.Parts[_part];
            CloseSphere();
            // The sphere chose the target; the blow goes out at once.
            _acted = new Acted(Ashley, 1, who);
            _links = 0;
            _exchanges = 1;
            _blow = Resolve(1, Ashley, Request(_view.Content.Field.Action(1), who, limb), live: true);
            Strike(Ashley, who, limb);
        }
    }
    /// <summary>
    /// The index of a limb's name in the battle text's part list: the limb's
    /// own part where it carries one, otherwise the by-limb default.
    /// -1 when there is no name at all.
    /// </summary>
    public static int PartNameIndex(Combatant who, int limb) => who.PartNameIndex(limb);
    private void ShowTarget()
    {
        if (!_view.Content.Has("battle_text")) return;
        var (who, parts) = _targets[_target];
        int limb = parts[_part];
        (int, int)? spellReadout = null, oneOnOne = null;
        if (_aimed != null && _aimSpell != null)
        {
            var (hp, chance) = SpellReadout(_aimAction, who, limb);
            spellReadout = (chance, hp);
        }
        if (_aimed == null && !who.Cube)
        {
            // The one-on-one preview resolves without applying.
            var def = Resolve(1, Ashley, Request(_view.Content.Field.Action(1), who, limb), live: false).Targets[0];
            oneOnOne = (def.Hp, def.Chance);
        }
        if (BattleSession.BuildTargetReadout(_view.Content.Field, Ashley, who, parts, _part, _targets.ConvertAll(t => ((Solderen.Games.Vagrant.Battle.BattleFighter)t.Combatant, t.Parts)),
            _aimed != null, _aimAction, _aimed != null ? BattleSession.SpellAffinity(_aimSpell?.ToJson()) : null, spellReadout, oneOnOne,
            c => LeftOf((Combatant)c)) is not { } readout) return;
        _view.SystemBox.Open(4, 0, true);
        _view.SystemBox.Text = readout.SystemBoxText;
        _hud?.Targets(readout.RightParts, readout.RightChosen, readout.LeftParts, readout.LeftChosen);
        _hud?.AimedAt(Aim(who, readout.AimLimb), Project);
        Highlight(who, readout.HighlightLimb);
        if (readout.ClearFlash) _flash = 0;
    }
    // The crate with the given actor id, once the objects are placed.
    private Combatant? Crate(string id) { PlaceObjects(); return _objects.Find(o => o.Actor.Id == id); }
    /// <summary>
    /// True where the combatant shows left of the minister on screen; false
    /// without a live camera.
    /// </summary>
    private bool LeftOf(Combatant c)
    {
        var camera = _view.Field?.Camera;
        if (camera == null || !camera.IsInsideTree()) return false;
        var at = c.Cube ? EventActor.RetailSpace * Aim(c, -1) : c.Actor.Node.GlobalPosition;
        return camera.UnprojectPosition(at).X < camera.UnprojectPosition(Ashley.Actor.Node.GlobalPosition).X;
    }
    private void Highlight(Combatant? who, int limb)
    {
        // A crate is lit on its own, and any lit figure goes dark.
        if (who != null && who.Cube)
        {
            if (_highlighted != null) SetHighlight(_highlighted, null);
            _highlighted = null;
            _view.LightCrate(who.Actor.Id, 1f);
            return;
        }
        _view.LightCrate(null, 0f);
        if (_highlighted != null && _highlighted != who?.Actor) SetHighlight(_highlighted, null);
        // The flash is set to its 24 frames only when nothing was lit before, so moving between
        // figures does not replay it.
        if (who != null && _highlighted == null) _flash = 24;
        _highlighted = who?.Actor;
        if (who == null) return;
        var binds = _view.Content.Character(who.Actor.Character).GetValueOrDefault("bone_limbs", new Godot.Collections.Array()).AsGodotArray();
        // The shader's part is one-based, matching the bone bindings, so limb -2 becomes -1 and
        // lights the whole figure.
        SetHighlight(who.Actor, (binds, limb + 1));
    }

    private static void SetHighlight(EventActor actor, (Godot.Collections.Array Binds, int Part)? lit)
    {
        // An additive shell draws over the material, only where its limb's
        // bones are.
        _highlightShader ??= new Shader
        {
            Code = "shader_type spatial; render_mode unshaded, blend_add, depth_draw_never, depth_test_disabled, cull_back; "
                 + "uniform int bind_limb[64]; uniform int part; uniform float pulse; uniform float flash; "
                 + "varying float lit; void vertex() { lit = part < 0 || bind_limb[min(int(BONE_INDICES.x), 63)] == part ? 1.0 : 0.0; } "
                 + "void fragment() { ALBEDO = vec3(0.15, 0.55, 0.6) * pulse * lit * (1.0 - flash) + vec3(0.95, 0.05, 0.05) * flash; ALPHA = 1.0; }",
        };
        foreach (MeshInstance3D mesh in actor.Node.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
        {
            if (mesh.Mesh == null) continue;
            for (int s = 0; s < mesh.Mesh.GetSurfaceCount(); s++)
            {
                if (mesh.Mesh.SurfaceGetMaterial(s) is not BaseMaterial3D m) continue;
                if (lit is not { } match) { m.NextPass = null; continue; }
                // Each bind takes the limb of the nearest ancestor bone named
                // b<n> that carries one.
                var binds = match.Binds;
                var bind = new int[64];
                var skeleton = mesh.GetNodeOrNull<Skeleton3D>(mesh.Skeleton);
                var skin = mesh.Skin;
                if (skin != null)
                    for (int slot = 0; slot < skin.GetBindCount() && slot < 64; slot++)
                    {
                        string joint = skin.GetBindName(slot).ToString();
                        // An empty bind name falls back to the name of the bound bone in the
                        // skeleton, where one is given.
                        if (joint.Length == 0 && skeleton != null && skin.GetBindBone(slot) is int j and >= 0 && j < skeleton.GetBoneCount())
                            joint = skeleton.GetBoneName(j);
                        for (int bone = skeleton?.FindBone(joint) ?? -1; bone >= 0 && skeleton != null; bone = skeleton.GetBoneParent(bone))
                        {
                            string name = skeleton.GetBoneName(bone);
                            // Only bones named b followed by a number that maps to a nonzero limb
                            // count. The climb stops at the first such ancestor, and unmatched
                            // slots stay 0, which means unlit.
                            if (name.StartsWith('b') && int.TryParse(name[1..], out int i) && i < binds.Count && binds[i].AsInt32() != 0)
                            { bind[slot] = binds[i].AsInt32(); break; }
                        }
                    }
                // An existing shell is reused, so repeated highlighting never stacks passes.
                var shell = m.NextPass as ShaderMaterial ?? new ShaderMaterial { Shader = _highlightShader };
                shell.SetShaderParameter("bind_limb", bind);
                shell.SetShaderParameter("part", match.Part);
                // A new highlight starts fully flashed. The pulse then fades it.
                shell.SetShaderParameter("flash", 1f);
                m.NextPass = shell;
            }
        }
    }
    /// <summary>The glow steps in a sine, and the flinch flares over it.</summary>
    private void PulseHighlight()
    {
        // Sixteen ticks make one full pulse, ranging from 0.2 to 1.0.
        float pulse = 0.6f + 0.4f * Mathf.Sin(_tick * Mathf.Tau / 16f);
        if (_phase == Phase.Sphere && _target < _targets.Count
            && _targets[_target].Combatant is { } aimed && aimed.Cube)
            _view.LightCrate(aimed.Actor.Id, pulse);
        if (_highlighted == null) return;
        if (_flash > 0) _flash--;
        // The flash fades linearly from 24 frames: 12 gives 0.5.
        float hit = _flash / 24f;
        if (Ashley != null) _view.Glow(Ashley.Actor, hit, FieldView.AshleyGlow);
        foreach (var mesh in _highlighted.Node.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
        {
            var mesh2 = mesh.Mesh;
            if (mesh2 == null) continue;
            for (int s = 0; s < mesh2.GetSurfaceCount(); s++)
                if (mesh2.SurfaceGetMaterial(s) is BaseMaterial3D
                    && mesh2.SurfaceGetMaterial(s).NextPass is ShaderMaterial shell)
                {
                    shell.SetShaderParameter("pulse", pulse);
                    shell.SetShaderParameter("flash", hit);
                }
        }
    }
    /// <summary>
    /// Covers the battle interface for an overlay: a window hides only the
    /// figure and, unless it keeps it, the banner; any other cover hides it all.
    /// </summary>
    public void CoverHud(bool covered, bool window = false, bool banner = false)
    {
        if (_hud == null) return;
        // A window hides only the figure and the banner. Any other cover hides the whole
        // interface.
        _hud.Covered = covered && !window;
        _hud.FigureHidden = covered && window;
        _hud.BannerHidden = covered && window && !banner;
    }
    /// <summary>Closes the sphere where it is open.</summary>
    public void EndSphere()
    {
        if (_phase == Phase.Sphere) CloseSphere();
    }
    private void CloseSphere()
    {
        SetFrozen(false);
        _view.DimRoom(false);
        ShowRange(false);
        _view.SystemBox.Text = "";
        _hud?.Targets(null, 0);
        _hud?.AimedAt(null, null);
        Highlight(null, 0);
        if (Ashley != null) _view.Glow(Ashley.Actor, 0f, FieldView.AshleyGlow);
        _phase = Phase.Free;
    }
    // The attack sphere about the minister, grown in over its first frames.
    private void ShowRange(bool shown, Godot.Vector3? radii = null)
    {
        if (!shown || Ashley == null)
        {
            if (_range != null) _range.Visible = false;
            return;
        }
        if (_range == null)
        {
            _range = new MeshInstance3D
            {
                Name = "AttackSphere", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = Color.Color8(48, 152, 56), RenderPriority = 100,
                },
            };
            Ashley.Actor.Node.GetParent().AddChild(_range);
        }
        // The grow count restarts only when the sphere was hidden, so resizing an open sphere does
        // not replay the growth.
        if (!_range.Visible) _rangeGrow = Paralysis;
        _rangeRadii = radii ?? Ashley.AttackRange.ToGodot();
        BuildRange();
    }
    private void StepRange()
    {
        if (_range == null || !_range.Visible || _rangeGrow == 0) return;
        _rangeGrow--;
        BuildRange();
    }
    /// <summary>
    /// Each grow step turns the cosine by 64/4096 of a turn, so the radii start at
    /// cos(Paralysis*64/4096 turns) of full size and reach full size when the count hits zero. With
    /// 16 steps left that is cos(90°), so the sphere starts as a point.
    /// </summary>
    private void BuildRange()
    {
        if (_range == null || Ashley == null) return;
        var mesh = new ImmediateMesh();
        // The ellipsoid grows in as the count runs down, turned by the
        // minister's facing.
        var r = _rangeRadii * Mathf.Cos(_rangeGrow * 64 * Mathf.Tau / 4096f);
        // Facing is in 4096ths of a turn: 1024 is a quarter turn and 4096 a full one.
        float turn = Ashley.Actor.Facing * Mathf.Tau / 4096f;
        var basis = new Godot.Basis(Vector3.Up, turn);
        // The centre is raised 90 units, because negative Y points up here as the balloon crowns
        // show.
        var centre = Ashley.Actor.Position + new Vector3(0f, -90f, 0f);
        Vector3 Point(float longitude, float latitude)
        {
            var local = new Vector3(r.X * Mathf.Cos(latitude) * Mathf.Cos(longitude),
                                    r.Y * Mathf.Sin(latitude),
                                    r.Z * Mathf.Cos(latitude) * Mathf.Sin(longitude));
            return EventActor.RetailSpace * (centre + basis * local);
        }
        mesh.SurfaceBegin(Mesh.PrimitiveType.Lines);
        for (int m = 0; m < 4; m++)   // four meridians, each a full circle
            for (int v = 0; v < 32; v++)
            {
                float longitude = m * Mathf.Pi / 4f;
                mesh.SurfaceAddVertex(Point(longitude, v * Mathf.Tau / 32f));
                mesh.SurfaceAddVertex(Point(longitude, (v + 1) * Mathf.Tau / 32f));
            }
        for (int parallel = -2; parallel <= 2; parallel++)
            for (int m = 0; m < 32; m++)
            {
                float latitude = parallel * Mathf.Pi / 6f;
                mesh.SurfaceAddVertex(Point(m * Mathf.Tau / 32f, latitude));
                mesh.SurfaceAddVertex(Point((m + 1) * Mathf.Tau / 32f, latitude));
            }
        mesh.SurfaceEnd();
        _range.Mesh = mesh;
        _range.Visible = true;
    }
    // The clocks freeze while a choice is on, and the parties stop.
    private void SetFrozen(bool frozen)
    {
        foreach (var actor in _view.Actors.Values)
            if (actor.Player != null) actor.Player.SpeedScale = frozen ? 0f : 1f;
    }
    // The event records of one of a character's clips, empty where it has none.
    private Godot.Collections.Array Events(Combatant c, string clip)
    {
        var sounds = _view.Content.Character(c.Actor.Character).GetValueOrDefault("events", new Godot.Collections.Dictionary()).AsGodotDictionary();
        return sounds.GetValueOrDefault(clip, new Godot.Collections.Array()).AsGodotArray();
    }

    private void Strike(Combatant attacker, Combatant target, int limb)
    {
        if (attacker == Ashley && target.Hostile) _view.Attacked();   // a strike ends a peace
        _attacker = attacker;
        _victim = target;
        _victimLimb = limb;
        _struck = false;
        _attempted = false;
        if (_chain == 0) _lastButton = -1;
        attacker.Actor.Facing = attacker.Actor.FacingToward(target.Actor.Position);
        // The swing goes low, level or high with the aimed limb's pitch.
        int motion = BattleSession.StrikePitchAnimation(Aim(target, limb).ToNumerics(), attacker.Actor.Position.ToNumerics(), AttackLow, Attack, AttackHigh);
        // A clip without that motion falls back to the level one.
        string? clip = Play(attacker, motion, 6, once: true);
        if (clip == null) { motion = Attack; clip = Play(attacker, Attack, 6, once: true); }
        // The clip length in seconds at 30 frames a second, at least 2 frames so that half of it
        // leaves a landing frame before the end.
        _frames = Math.Max(2, (int)Math.Ceiling((attacker.Actor.Player?.CurrentAnimationLength ?? 1) * 30));
        _landAt = BattleSession.ParseStrikeCues(Variant.From(Events(attacker, $"{clip}_{motion}")).ToJson() as System.Text.Json.Nodes.JsonArray,
            _frames, 1, attacker, _view.Content.SwingSounds, _cues);
        _phase = Phase.Striking;
    }
    private void StepStrike()
        => _session.StepStrikeFrame(_attacker != null && _victim != null, _cues, ref _struck, _landAt,
            id => _view.PlayActorSound(_attacker.Actor, id), () => Land(_attacker, _victim), StepAbilities, () =>
            {
                _chain = 0;
                _lastButton = -1;
                if (_attacker == Ashley) AshleyActed?.Invoke();
                Play(_attacker, 1, 6);
                _attacker = _victim = null;
            });
    /// <summary>Where the blow lands: the effect plays and the outcome applies.</summary>
    private void Land(Combatant attacker, Combatant target)
    {
        var resolution = _blow;
        _blow = null;
        BattleSession.LandBlow(resolution, _resolver, attacker, Ashley, c => ((Combatant)c).Actor.Position.ToNumerics(), c => ((Combatant)c).Actor.Facing,
            (kind, from, to, bone) => _view.PlayResident(kind, ((Combatant)from).Actor, ((Combatant)to).Actor, bone, 0),
            c => _view.BreakCrate(((Combatant)c).Actor.Id), (c, text) => Number((Combatant)c, text),
            (outcome, action, front) => Apply(outcome, action, true, front), c => _lastStruck = (Combatant)c,
            // A blow to the minister halts him and staggers him.
            () => { _player?.Halt(); _stagger = Paralysis; });
    }
    /// <summary>
    /// The balloon's height above a figure's origin, from its character record.
    /// </summary>
    private int Crown(Combatant c)
        => _view.Content.Character(c.Actor.Character).GetValueOrDefault("crown", 0).AsInt32();
    private void StepBalloons()
    {
        if (_hud == null) return;
        var balloons = new List<(Vector3 At, int Shown, int Side)>();
        var camera = _view.Field?.Camera;
        if (Ashley == null || camera == null || !camera.IsInsideTree())
        {
            _hud.Balloons(balloons, Project);
            return;
        }
        float ashleyX = camera.UnprojectPosition(EventActor.RetailSpace * (Ashley.Actor.Position - new Vector3(0, Crown(Ashley), 0))).X;
        foreach (var c in Combatants.Values)
        {
            if (c.Dead || c == Ashley || c.Mind == null || c.Index is < 1 or > Paralysis) continue;
            int mind = c.Mind.Shown;
            // With bit 0x80 set, the low three bits give balloons 1 to 4, and any other value
            // shows balloon 5. Without the flag, the raw value is used and must fall in 1 to 7.
            int shown = (mind & 0x80) != 0
                ? (mind & 7) is >= 1 and <= 4 ? mind & 7 : 5
                : mind;
            if (shown is < 1 or > 7) continue;
            var at = c.Actor.Position - new Vector3(0, Crown(c), 0);
            float x = camera.UnprojectPosition(EventActor.RetailSpace * at).X;
            // The balloon keeps its side until the body has clearly crossed
            // the minister, counted in the screen's original pixels.
            float pixels = (x - ashleyX) / Math.Max(1f, _view.GetViewport().GetVisibleRect().Size.Y / 224f);
            if (pixels > 32f) c.BalloonSide = 0;
            if (pixels < -32f) c.BalloonSide = 1;
            balloons.Add((at, shown, c.BalloonSide));
        }
        _hud.Balloons(balloons, Project);
    }
}
