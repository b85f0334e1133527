using System.Numerics;
using System.Text.Json.Nodes;
using CalnoDex.Data;
using CalnoDex.Flow;
using CalnoDex.Imaging;
using CalnoDex.World;
using Solderen.Games.Vagrant.Audio;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Field;

public sealed partial class VagrantFieldController : IFieldHost, IFieldEventHost, IFieldMenuHost, IFieldBattleHost<FieldActor>, IRoomConditionContext, IFlowPresentation<EventCommand>, IDisposable
{
	/// <summary>Resolves both scripted actor slots to live actors. The parent maps to the
	/// player ("0"), and NPC ids fall back to the second slot when no actor carries them.</summary>
	private FieldActor? ResolveActor(string selector)
	{
		if (string.IsNullOrEmpty(selector))
			return null;
		// An exact actor key wins over every alias below, including "0" and the prefixed forms.
		if (Actors.TryGetValue(selector, out var actor))
			return actor;
		if (selector == "0" || selector == "player")
			return Player;
		// An "id:" selector with no matching character still resolves to slot 1 if that slot
		// exists.
		if (selector.StartsWith("id:", StringComparison.Ordinal) && int.TryParse(selector.AsSpan("id:".Length), out var idCh))
			return Actors.Values.FirstOrDefault(a => a.Character == idCh) ?? Actors.GetValueOrDefault("slot:1");
		if (selector.StartsWith("char:", StringComparison.Ordinal) && int.TryParse(selector.AsSpan("char:".Length), out var ch))
			return Actors.Values.FirstOrDefault(a => a.Character == ch);
		if (selector.StartsWith("slot:", StringComparison.Ordinal))
			return Actors.GetValueOrDefault(selector);
		// A bare number names a slot, so "3" becomes "slot:3". Anything else that is unmatched
		// gives null.
		return int.TryParse(selector, out var character) ? Actors.GetValueOrDefault($"slot:{character}") : null;
	}
	/// <summary>Runs one event step, then applies any room transition or chained event.</summary>
	private void StepEvent()
	{
		if (!_events.Loaded)
			return;
		_events.Step();
		// A door holds the room transition until its receipt has actually faded to black,
		// so the room swap happens under cover and no dialogue survives the change.
		if (_events.TakeRoomTransition() is (var transition, var received))
		{
			// The arrival spot and half step are stored before LoadRoom runs, so they are in place
			// for the new room.
			_arrival = (transition.TileX, transition.TileZ, transition.Facing, transition.Level);
			_arrivalHalf = transition.HalfStep;
			// Zone 0 means the current zone. The last argument is true only when the transition
			// names another zone.
			LoadRoom(transition.Zone == 0 ? Zone : transition.Zone, transition.Map, false, transition.ContinueEvent, transition.Zone != 0);
			// The door's receipt completes only after the new room has loaded.
			if (received is { } loaded)
				_events.Complete(loaded);
		}
		// A cutscene chains into the next same-room event at a proven clean point (San D4).
		else if (_events.TakeChainedEvent() is { } chained)
			StartEvent(chained);
	}
	// Recolour the sprite itself (under shading, so it tracks the floor) rather than overlaying a
	// translucent layer — the overlay just whitewashes the dark cape to transparency.
	private void Glow(FieldActor actor, float amount, Vector3 tint)
	{
		amount = Math.Clamp(amount, 0f, 1f);
		if (actor.Glow == amount && actor.GlowTint == tint)
			return;
		actor.Glow = amount;
		actor.GlowTint = tint;
		// Refresh the last floor shade through the (world-white) glow tint.
		var shade = actor.Light;
		// Clearing the cached light defeats the equality check in Light, so the new glow is pushed
		// even when the floor shade is unchanged.
		actor.Light = -Vector3.One;
		// A negative channel means no shade has been applied yet, so the neutral 128 stands in.
		Light(actor, shade.X < 0 ? new Vector3(128, 128, 128) : shade);
	}
	// Tint the actor by its floor's baked shade, so scattered-light surfaces sitting outside the
	// unit shadows stay grey instead of bright. Skip the driver round-trip when nothing changed.
	private void Light(FieldActor actor, Vector3 color)
	{
		if (actor.Light == color)
			return;
		actor.Light = color;
		// The glow blends its tint into the light; the palette itself is untouched.
		var glow = Vector3.Lerp(Vector3.One, actor.GlowTint, actor.Glow);
		// 128 is unit light. For colour (64,128,128) with glow 0.5 and tint (1,0,0), the blend
		// factors are (1,0.5,0.5) and the driver receives (0.5,0.5,0.5).
		_field.SetActorLight(actor.Id, new Vector3(color.X / 128 * glow.X, color.Y / 128 * glow.Y, color.Z / 128 * glow.Z));
	}
	// Resolve the baked light colour at the actor's position (retail plot_map_lights): the first
	// light-map triangle holding the point blends its three corner colours, else the room colour.
	private Vector3 FloorLight(FieldActor actor)
	{
		// Retail samples one point at the foot, so the shade tracks terrain as it meets
		// feet: a ledge or stair bottom can differ sharply from the floor above it.
		if (!actor.RoomLit)
			return new(128, 128, 128); // unlit rooms keep the neutral shade
		var at = actor.MapPosition;
		if (_lightMap is null && RoomDocument?["light_map"] is JsonObject map
			&& map["records"] is JsonArray records
			&& map["colour"] is JsonArray ambient)
		{
			var rows = new int[records.Count][];
			for (var i = 0; i < records.Count; i++)
				rows[i] = ReadIntArray(records[i] as JsonArray);
			_lightMap = (rows, new(
				(float?)ambient[0] ?? 128,
				(float?)ambient[1] ?? 128,
				(float?)ambient[2] ?? 128));
		}
		if (_lightMap is (var record, var room))
		{
			var x = (int)at.X;
			var z = (int)at.Z;
			// The rows are the FUN_8004b274 records in slice order (codec: the serialized
			// light_map), so the indexed order is retail order — the first whole-area match
			// wins, as plot_map_lights does.
			foreach (var row in record)
			{
				// Each light-map row holds a bounding box in 0..3, three corners in 4..9 and their
				// RGB colours in 10..18. Shorter rows and points outside the box are skipped
				// before any triangle test.
				if (row.Length < 19 || x < row[0] || x > row[2] || z < row[1] || z > row[3])
					continue;
				long N(long ax, long ay, long bx, long by, long cx, long z) => ax * by + bx * z + cx * ay - ax * z - bx * ay - cx * by;
				var whole = N(row[4], row[5], row[8], row[9], row[6], row[7]);
				// N clips run in i64: points far from the anchors overflow the i32 cross
				// products and would corrupt the weighting.
				if (whole <= 0)
					continue;
				// The weights are signed areas with one corner swapped for the point. For corners
				// (0,0), (0,100) and (100,0) in 4..9, the point (25,25) gives whole 10000 and
				// weights 5000, 2500 and 2500, so the first corner's colour counts half.
				var w0 = N(x, z, row[8], row[9], row[6], row[7]);
				if (w0 < 0)
					continue;
				var w2 = N(x, z, row[6], row[7], row[4], row[5]);
				if (w2 < 0)
					continue;
				// The third weight is the remainder of the whole, so a negative value here means
				// the point lies outside that edge.
				var w1 = whole - w0 - w2;
				if (w1 < 0)
					continue;
				// w0 weights the corner in 4..5 (colour 10..12), w1 the corner in 6..7 (colour
				// 13..15) and w2 the corner in 8..9 (colour 16..18).
				float Mix(int channel) => (float)(row[10 + channel] * w0 + row[13 + channel] * w1 + row[16 + channel] * w2) / whole;
				return new(Mix(0), Mix(1), Mix(2));
			}
			// No triangle held the point, so the room's ambient colour applies.
			return room;
		}
		// A light map without records or colour never fills _lightMap, so it is re-read on every
		// call and yields the neutral shade.
		if (RoomDocument?.ContainsKey("light_map") == true)
			return new(128, 128, 128);
		// Legacy tiles (one point, no light pair): the height-nearest of their floor_light
		// samples supplies the colour; uncovered terrain falls back to half.
		if (_floorLight is null)
		{
			_floorLight = [];
			if (RoomDocument?["floor_light"] is JsonArray samples)
				foreach (JsonArray s in samples.OfType<JsonArray>().Where(a => a.Count >= 6))
					((_floorLight.TryGetValue(((int?)s[0] ?? 0, (int?)s[1] ?? 0), out var bucket)) ? bucket : _floorLight[((int?)s[0] ?? 0, (int?)s[1] ?? 0)] = []).Add(((int?)s[2] ?? 0, new((float?)s[3] ?? 64, (float?)s[4] ?? 64, (float?)s[5] ?? 64)));
		}
		// Tiles are 128 units wide. Floor keeps negative coordinates in their own tile, so x = -1
		// falls in tile -1, not 0.
		var key = ((int)MathF.Floor(at.X / 128f), (int)MathF.Floor(at.Z / 128f));
		if (!_floorLight.TryGetValue(key, out var candidates) || candidates.Count == 0)
			return new(64, 64, 64);
		// The strict comparison keeps the earliest sample on a height tie.
		var best = candidates[0];
		foreach (var candidate in candidates)
			if (MathF.Abs(candidate.Y - at.Y) < MathF.Abs(best.Y - at.Y))
				best = candidate;
		return best.Colour;
	}
	/// <summary>Tries to shove or break the crate ahead of Ashley's facing, asking the glue
	/// for the destination and colliders. Returns true only when an interaction happened.</summary>
	private bool MoveCrate(FieldActor ashley, int frontX, int frontZ)
	{
		// The sidecar's orientation roll table.
		var rolls = RoomDocument?["crate_rolls"] as JsonArray;
		var interaction = _crates.Interact(
			ashley,
			frontX,
			frontZ,
			p => FloorAt(p),
			p => _collision.FloorHeight(p, _mechanics.PlatformTop, _crates.CrateTop),
			rolls is null ? null : (orient, dir) => orient < 0 || orient >= rolls.Count || (rolls[orient] as JsonArray) is not { } row || dir >= row.Count ? orient : (int?)row[dir] ?? orient);
		if (interaction.Action is CrateAction.None)
			return false; // dispatch tests further interactions in the same facing tile
		if (interaction.Crate is { } crate)
		{
			// A carried crate is not placed here, because StepCrates places it over Ashley each
			// frame.
			if (interaction.Broke)
				_field.SetActorVisible(crate.Id, false);
			else if (!crate.Carried)
				_field.SetActorPosition(crate.Id, Vector3.Transform(crate.Centre, FieldActor.RetailSpaceMatrix), false);
		}
		// A sound id of zero or below plays nothing.
		if (interaction.SoundEffect > 0)
			this.MenuSound(interaction.SoundEffect);
		return true;
	}
	private void StepCrates()
	{
		if (_crates.Carried is { } carried && Player is { } ash)
			_field.SetActorPosition(carried.Id, Vector3.Transform(ash.MapPosition + new Vector3(0, -260, 0), FieldActor.RetailSpaceMatrix), false);
		_crates.Step(_content.CrateRepulsionSteps(), _content.CrateCollapseSteps(),
			(crate, _) => _field.SetActorPosition(crate.Id, Vector3.Transform(crate.Centre, FieldActor.RetailSpaceMatrix), false),
			(crate, down, _) => _field.SetActorPosition(crate.Id, Vector3.Transform(crate.Centre + new Vector3(0, down, 0), FieldActor.RetailSpaceMatrix), false),
			crate => _field.SetActorVisible(crate.Id, false),
			crate => _field.SetActorPosition(crate.Id, Vector3.Transform(crate.Centre, FieldActor.RetailSpaceMatrix), false),
			(_, sound) => this.MenuSound(sound));
	}
	/// <summary>Killed combatants fade out as their death animation completes, so a
	/// killed boss is not left standing motionless.</summary>
	private void FadeTheDead()
	{
		if (this.Battle is null)
			return;
		foreach (var camera in this.Battle.Combatants.Values)
		{
			var actor = camera.Actor;
			// Only dead, unmarked foes still visible fade. Ashley and already hidden bodies are
			// skipped.
			if (!(camera.Dead && !camera.Marked && camera != this.Battle.Ashley && actor.Visible))
				continue;
			if (!_fading.TryGetValue(actor, out var fade))
			{
				// Let the death clip finish — unless it has already ended, which happens
				// when it was keyframed on (a boss ordered down that never drew) and the
				// downed body would hover forever unfaded.
				if (_field.ActorCurrentAnimation(actor.Id).Length > 0
					&& _field.ActorAnimationPosition(actor.Id) + 0.05 < _field.ActorAnimationLength(actor.Id))
					continue;
				// The fade starts from the actor's current light if it is already tinted,
				// otherwise from its floor shade.
				fade = (0, actor.Tinted ? actor.Light : FloorLight(actor));
			}
			// Stages count from 1 on the first faded frame. The starting tint stays fixed for the
			// whole fade.
			var stage = fade.Stage + 1;
			_fading[actor] = (stage, fade.Tint);
			var (colour, vanished) = PaletteTransforms.StepDeathFade(fade.Tint, stage);
			actor.Tinted = true;
			Light(actor, colour);
			if (vanished)
			{
				actor.Visible = false;
				actor.Flags &= ~VisibilityFlags.Visible;
				actor.Apply();
				// Once vanished the body is hidden, so the filter above skips it from then on.
				_fading.Remove(actor);
			}
		}
	}
	/// <summary>Progressive palette tint fade back over an actor's own colours. Once the
	/// fade settles, the actor's own palette and floor shade return.</summary>
	private void StepMaterialising()
	{
		if (_materialising.Count == 0)
			return;
		// The keys are copied because the loop removes and rewrites entries, which would break a
		// live enumeration.
		foreach (var actor in _materialising.Keys.ToArray())
		{
			var (step, delay, tinted, baseShade) = _materialising[actor];
			// An actor that has left the room is dropped without restoring its palette.
			if (!Actors.ContainsValue(actor))
			{
				_materialising.Remove(actor);
				continue;
			}
			var palette = _palettes.GetOrCreate(actor.Id);
			// A tinted actor returns to its stored shade. Otherwise it takes its parent's light,
			// falling back to the floor shade.
			var fullShade = tinted ? baseShade : actor.ParentActor?.Light ?? FloorLight(actor);
			var stage = PaletteTransforms.StepMaterialise(palette, step, delay, fullShade);
			if (stage.StageIsFresh)
				actor.Tinted = true;
			if (stage.Settled)
			{
				if (stage.Restores)
					actor.Visible = false;
				// Retail returns the palette to its own: discard the decoded off-pose
				// palette so the mode rebase samples the live clip state, not a copy
				// of the death end.
				_palettes.Remove(actor.Id);
				actor.Tinted = tinted;
				Light(actor, fullShade); // repaint what the last stage left behind
				actor.Apply(); // commit any held body-state change
				_materialising.Remove(actor);
				continue;
			}
			if (stage.Next is { } next)
				Light(actor, next);
			_materialising[actor] = (stage.Step, stage.Delay, tinted, baseShade);
		}
	}
	/// <summary>Spawn one effect built from the effect's JSON record and its optional atlas,
	/// anchored on the target's (or caster's) bone or on a fixed point.</summary>
	private FieldEffect? SpawnEffect(int id, FieldActor caster, FieldActor? target, bool fromOrigin = false, int resident = -1, int bone = -1, int mode = 0, Vector3? point = null)
	{
		// A resident index lets an id of zero or below through.
		if ((id <= 0 && resident < 0) || caster is null)
			return null;
		// The id is padded to three digits, so 7 reads "effect_007".
		var document = _content.Data($"effect_{id:d3}");
		if (document is null)
			return null;
		RasterImage? atlas = null;
		if (document["atlas"]?.GetValue<string>() is { Length: > 0 } name)
			atlas = _content.Image(name);
		// With fromOrigin set, the owner sits at the world origin instead of on the caster.
		var owner = fromOrigin ? new EffectEntity { Point = Vector3.Zero } : new EffectEntity { Actor = caster };
		var anchors = new List<EffectEntity>
		{
			point is { } aim ? new EffectEntity { Point = aim } : new EffectEntity { Actor = target ?? caster, Bone = bone }
		};
		// The resident index is scaled by three, e.g. 2 gives 6. With no resident the value is 0.
		var effect = new FieldEffect(document, atlas, owner, anchors, resident >= 0 ? resident * 3 : 0, name => _content.Image(name), fromOrigin)
		{
			Content = _content, // producer sounds resolve via the field sound table
			Presentation = _field,
			Mode = mode, // spawn-time mode for state-entry sequences; the spell's own rides its status
			Projection = Gameplay.Projection,
			Slot = slot => Actors.GetValueOrDefault($"slot:{slot}"), // encoded effect actor references
			Bystanders = () => Actors.Values, // reads all actors in the room
			Camera = () => Controlled
				? (Gameplay.Eye, Gameplay.LookAt, Gameplay.Projection)
				: (Vector3.Transform(_field.CameraEye, FieldActor.InverseRetailSpaceMatrix),
					Vector3.Transform(_field.CameraTarget, FieldActor.InverseRetailSpaceMatrix), Gameplay.Projection),
			Sound = (key, _) => ((IFieldEventHost)this).PlaySound(key, 127, -1),
			// An actor sound names the character's own clip: c{character:X2}_{number}_p128.
			ActorSound = (actor, number) => { if (actor is FieldActor fieldActor) PlayActorSound(fieldActor, $"c{fieldActor.Character:X2}_{number}_p128"); },
			Sequence = seqId => { if (_content.EffectSequence(seqId) is { } bytes) _driver.PlaySequence(bytes); },
			SequenceEnded = _driver.StopSequence,
			// The light trail on one of the actor's parts, in the given style.
			Trail = (actor, part, style, on) => SetTrail(actor as FieldActor, part, style, on),
			// A timeline cue greys or restores the weapon of the effect's second actor.
			WeaponGlow = (actor, grey) => (actor as FieldActor)?.GlowWeapon(grey),
			// A revealed hidden trap is marked seen and, in battle, on the battle map.
			RevealTrap = position =>
			{
				if (_traps.MarkSeen(position, TrapsCleared) is var trap && trap is not null)
					this.Battle?.MarkTrap(trap.Value.Item1, trap.Value.Item2);
			},
			HoldPlatforms = frames => { if (_mechanics.Platforms.Count > 0) _mechanics.PlatformHold = frames; },
			Rumble = envelope => _vibration.Start(envelope, 1),
			// FUN_8004bf58: a cast may retint the local scene or sky until its fade
			// elapses.
			ColourShift = (actor, operation, change, fade) => TransformPalette((actor as FieldActor)?.Id ?? "room", operation, change, fade),
			SkyShift = (operation, change, fade) => TransformPalette("sky", operation, change, fade),
		};
		_effects.Add(effect);
		return effect;
	}
	/// <summary>Advance and drop finished effects.</summary>
	private void StepEffects()
	{
		// Walking backwards keeps RemoveAt from skipping the next effect.
		for (var i = _effects.Count - 1; i >= 0; i--)
		{
			var effect = _effects[i];
			effect.Tick();
			if (effect.Finished || effect.Disposed)
			{
				effect.Dispose();
				_effects.RemoveAt(i);
			}
		}
	}
	// Blob shadow: a circle laid on the floor under the actor and sheared to follow its slope;
	// hidden, shadowless and attached actors drop theirs.
	private void PlaceShadow(FieldActor actor)
	{
		if (actor.ShadowRadius <= 0)
			return;
		if (!actor.Visible || !actor.ShadowShown || actor.ParentActor is not null)
		{
			// A hidden, shadowless or attached actor gets an identity placement with zero strength
			// and the shadow switched off.
			_field.PlaceSlopedActorShadow(actor.Id, Matrix4x4.Identity, 0f, false);
			return;
		}
		var position = actor.MapPosition;
		var (scale, slopeX, slopeZ, floor, strength) = FieldGeometryHelpers.ComputeShadow(position, actor.ShadowRadius, actor.Light, FloorHeight);
		// In these row vectors, one unit along X lifts the disc by slopeX and one unit along Z
		// lifts it by slopeZ. The translation row puts it at the floor height under the actor.
		var placement = new Matrix4x4(
			scale, slopeX * scale, 0, 0,
			0, scale, 0, 0,
			0, slopeZ * scale, scale, 0,
			position.X, floor, position.Z, 1);
		_field.PlaceSlopedActorShadow(actor.Id, placement * FieldActor.RetailSpaceMatrix, strength, true);
	}
	void IFlowPresentation<EventCommand>.Present(in PresentationReceipt receipt, in EventCommand command)
	{
		if (command.Field is ActorCommand script)
		{
			// An unresolved actor completes an awaited command or a wait instead of stalling.
			if (ResolveActor(script.Actor) is not { } actor)
			{
				// Any other unresolved command is dropped without completing.
				if (receipt.Awaited || script is ActorWait)
					_events.Complete(receipt);
				return;
			}
			// A wait on routing keeps waiting while the battle still walks the actor along the
			// path the script gave it (actor.path).
			if (script is ActorWait wait && (wait.Activity & ActorActivity.Routing) != 0
					&& this.Battle?.Scripted(actor.Id) == true)
			{
				// The wait is polled until the battle no longer scripts this actor.
				_events.WaitFor(receipt, () => this.Battle?.Scripted(actor.Id) != true);
				return;
			}
			// The display layer receives the resolved live id, not the script's selector.
			var command2 = script with { Actor = actor.Id };
			// FUN_8005F820 opcode 5: a walk destination may snap to the floor (battle
			// re-entry places actors by height).
			if (command.PlaceActorOnFloor)
				command2 = command2 switch
				{
					ActorWalkTo walk => walk with { Destination = Grounded(walk.Destination.ToNumerics()).ToGodot() },
					ActorGlide glide => glide with { Destination = Grounded(glide.Destination.ToNumerics()).ToGodot() },
					_ => command2,
				};
			// A missing zone clip is feedback only — never a fault: an awaited receipt
			// completes and the clip is skipped.
			if (command2 is ActorClip clip)
			{
				if (!actor.HasClip(clip.Clip))
				{
					// Overlay-suffixed clip names (base_136, stand_010) fall back to the bare
					// base rather than faulting a room that ships only the seven clips.
					if (!clip.Clip.StartsWith("base_", StringComparison.Ordinal) || !actor.HasClip("base_0"))
					{
						if (receipt.Awaited)
							_events.Complete(receipt);
						return;
					}
					// A missing base_ clip is replaced by base_0 when the actor has that clip.
					clip = clip with { Clip = "base_0" };
					command2 = clip;
				}
				// An immediate clip becomes the actor's assigned clip.
				if (!clip.Queue)
					actor.AssignedClip = clip.Clip;
			}
			// A false return means no callback will come, so the receipt completes here to keep
			// the flow from stalling.
			if (!_field.PresentCommand(receipt, command2, done => _events.Complete(done)))
				_events.Complete(receipt);
			return;
			// Grounding is done in map space, where Y is replaced by the floor height, and the
			// result is converted back.
			Vector3 Grounded(Vector3 dest) { var where = Vector3.Transform(dest, FieldActor.InverseRetailSpaceMatrix); where.Y = FloorHeight(where); return Vector3.Transform(where, FieldActor.RetailSpaceMatrix); }
		}
		// Event dialogue keeps its params and timing; other world commands route by type.
		if (command.Field is EventDialogueCommand dialogue) { PresentDialogue(in receipt, dialogue); return; }
		if (command.Field is EventRuleCommand rule) { _eventPresenter.PresentRule(in receipt, rule); return; }
		if (command.Field is EventWorldCommand world)
		{
			if (world is RoomCutaway cutaway)
				_cutaway = cutaway.Enabled;
			else if (world is RoomFirstPerson firstPerson)
				_hideFirstPerson = firstPerson.Enabled;
			else if (world is PaletteTransform palette)
			{
				// The scopes "room" and "sky" shift shared palettes. Any other scope applies to
				// each targeted actor.
				if (palette.Scope is "room" or "sky")
					TransformPalette(palette.Scope, palette.Op, palette.Delta, palette.Fade);
				else
					foreach (var actor in Targets(palette.Actor))
						TransformPalette(actor.Id, palette.Op, palette.Delta, palette.Fade);
			}
			else
				_eventPresenter.PresentWorld(in receipt, world);
			return;
		}
		if (command.Field is EventActorCommand actorCommand) { _eventPresenter.PresentEventActor(in receipt, actorCommand, out _); return; }
		if (command.Field is EventAudioCommand audio) { _eventPresenter.PresentAudio(in receipt, audio); return; }
		if (command.Field is CameraLens lens)
		{
			if (lens.Near)
				_eventNear = lens.Distance;
			else
				_eventFar = lens.Distance;
			return;
		}
		if (command.Field is CameraPitch pitch)
		{
			Gameplay.Pitch = pitch.Pitch;
			return;
		}
		if (command.Field is CameraReturn restore)
		{
			// A scripted return settles the heading and distance it names; an automatic or
			// immediate return leaves the current framing as it is.
			if (!restore.Automatic && !restore.Immediate)
			{
				if (restore.Yaw >= 0)
					Gameplay.Yaw = restore.Yaw;
				if (restore.Distance > 0)
					Gameplay.Distance = Gameplay.TargetDistance = restore.Distance;
			}
			// The gameplay movement camera follows the player, so place it on her and show
			// her again before control returns.
			if (Player is { } ash)
			{
				Gameplay.Place(ash.MapPosition);
				ash.Visible = true;
			}
			// With Controlled set, spawned effects read the gameplay camera instead of the display
			// camera. Control is taken here, before the event settles, so FieldSession never makes
			// the hand-over (the minimap's rooms, a fresh player controller): it is made here, once.
			if (!Controlled) { Controlled = true; ((IFieldHost)this).EnterPlayerControl(); }
			return;
		}
		if (command.Field is CameraGuide guide)
		{
			// A guide bound to an actor follows the resolved live actor.
			var presentedGuide = guide;
			if (guide.Actor.Length > 0)
			{
				if (ResolveActor(guide.Actor) is not { } guideActor)
				{
					if (receipt.Awaited)
						_events.Complete(receipt);
					return;
				}
				presentedGuide = guide with { Actor = guideActor.Id };
			}
			if (!_field.PresentCommand(receipt, presentedGuide, done => _events.Complete(done)))
				_events.Complete(receipt);
			return;
		}
		if (command.Field is CameraAnchorTo anchored)
		{
			// anchor to the resolved live actor, or to none
			if (!_field.PresentCommand(receipt, anchored with { Actor = ResolveActor(anchored.Actor)?.Id ?? "" }, done => _events.Complete(done)))
				_events.Complete(receipt);
			return;
		}
		// Every other non-null command goes straight to the display layer.
		if (command.Field is { } presentation)
		{
			if (!_field.PresentCommand(receipt, presentation, done => _events.Complete(done)))
				_events.Complete(receipt);
			return;
		}
		// A command without a field completes at once.
		_events.Complete(receipt);
	}
}
