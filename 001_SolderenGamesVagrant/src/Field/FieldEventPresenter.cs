/*
 * Routes event commands to an IFieldEventHost by matching on the command's type, with one method
 * for each kind: rule, world, actor and audio. Each method returns true when it recognizes the
 * command and false otherwise, so a caller can try the commands of each kind in turn. Commands
 * that yield flag values or are awaited complete their receipt through host.Complete. Others hand
 * the receipt to host operations that take it, such as WaitFor, OpenResults, StopMusic and
 * RedrawPlayerWeapon, and the rest leave it untouched. Flag 177 holds results for both the hostile
 * count and ability learning. The static helpers compute flag values apart from the host.
 */
using CalnoDex.Flow;

namespace Solderen.Games.Vagrant.Field;

/// <summary>Adapts event commands to the host ports that own the field mechanisms.</summary>
public sealed class FieldEventPresenter(IFieldEventHost host)
{
    public bool PresentRule(in PresentationReceipt receipt, EventRuleCommand command)
    {
        switch (command)
        {
            case PadVibrate vibrate:
                host.Vibrate(vibrate.Envelope);
                return true;
            // Stores the HUD state on the host before showing or hiding it, and completes the
            // receipt only when the command is awaited.
            case HudVisibility hud:
                host.HudShown = hud.Visible;
                host.ShowHud(hud.Visible);
                if (hud.Awaited)
                    host.Complete(receipt);
                return true;
            // The item count becomes the flag value right away, so the receipt is completed at
            // once.
            case FlagItemCount flag:
                host.SetFlag(flag.Flag, host.Inventory.ItemCount(flag.Item));
                host.Complete(receipt);
                return true;
            // Writes the hostile count into flag 177 without completing the receipt.
            case BattleEnemyCount:
                host.SetFlag(177, host.HostileCount());
                return true;
            case BattleSuspend battle:
                host.SuspendEnemies(battle.Suspended);
                return true;
            case AbilityLearn ability:
            {
                // AssignAbilities is passed as a delegate, so abilities are reassigned only when
                // LearnAbility actually adds a new one.
                host.SetFlag(177, LearnAbility(host.Inventory.Abilities, ability.Action, ability.Learn, host.AssignAbilities));
                host.Complete(receipt);
                return true;
            }
            case EnemiesForget forget:
                host.ForgetEnemies(forget.Zone, forget.Map);
                return true;
            case MapEntered entered:
                host.EnteredMarker = entered.Marker;
                return true;
            // Marks the map unmapped and removes the current (zone, map) pair from the visited
            // set.
            case MapUnvisited:
                host.Unmapped = true;
                host.Inventory.Visited.Remove((host.Zone, host.Map));
                return true;
            case OverlayLoad overlay:
                host.LoadOverlay(overlay.Overlay);
                return true;
            case ResultsMenu results:
            {
                // A time trial is stored as zone * 256 + map, so zone 3 map 5 gives 773, and
                // entries are added only while fewer than 8 are held.
                if (results.RecordTimeTrial && host.Record.TimeTrials.Count < 8)
                    host.Record.TimeTrials.Add(host.Zone * 256 + host.Map);
                // When results are shown and OpenResults returns true, the receipt is not
                // completed here. Otherwise it is completed only if the command is awaited.
                if (!results.ShowResults || !host.OpenResults(receipt))
                {
                    if (results.Awaited)
                        host.Complete(receipt);
                }
                return true;
            }
            case GameEnding:
                host.GameEnded = true;
                // Clears becomes flag 0 plus one, capped at 99: a flag value of 40 gives 41, and
                // 99 stays 99. GameEnded is set before RunEnding runs.
                host.Record.Clears = Math.Min(99, host.FlagValue(0) + 1);
                host.RunEnding();
                return true;
            default:
                return false;
        }
    }

    public bool PresentWorld(in PresentationReceipt receipt, EventWorldCommand command)
    {
        switch (command)
        {
            case RoomAnimation animation:
                host.Mechanics.TriggerAnimation(animation.Index, animation.Start);
                return true;
            case RoomPlatforms platforms:
            {
                // Only the fields the command carries are applied, so a command may change the
                // frozen state, the hold, both or neither.
                if (platforms.Frozen is { } frozen)
                    host.Mechanics.PlatformsFrozen = frozen;
                if (platforms.Hold is { } hold)
                    host.Mechanics.PlatformHold = hold;
                return true;
            }
            case RoomPlatform platform:
                host.SetPlatformEnabled(platform.Platform, platform.On);
                return true;
            case RoomGroup group:
                host.SetRoomGroupHidden(group.Group, group.Hidden);
                return true;
            case RoomSwapGroups swap:
                host.SwapRoomGroups(swap.First, swap.Second);
                return true;
            case TileBlock block:
                host.Collision.BlockTile(block.TileX, block.TileZ, block.Blocked);
                return true;
            case WeatherDrift drift:
                host.SetWeatherDrift(drift.On);
                return true;
            case WeatherSet weather:
                host.SetWeather(weather.Type, weather.Intensity, weather.Direction, weather.Strength, weather.Frames);
                return true;
            case EffectPlay play:
                host.PlayEventEffect(play.Effect, play.Actor);
                return true;
            case EffectPart part:
                host.StartEventEffectPart(part.Part);
                return true;
            case EffectWait:
                // Hands host.AllEffectsIdle to WaitFor as the condition the receipt waits on.
                host.WaitFor(receipt, host.AllEffectsIdle);
                return true;
            case EffectStop:
                host.StopAllEffects();
                return true;
            case SkyShow sky:
                host.SetSkyVisible(sky.Visible);
                return true;
            case SkyOffset offset:
                host.SetSkyOffset(offset.Offset);
                return true;
            case SkyParallax parallax:
                host.SetSkyParallax(parallax.Parallax);
                return true;
            default:
                return false;
        }
    }

    public bool PresentEventActor(in PresentationReceipt receipt, EventActorCommand command, out bool failed)
    {
        // Set first so every path assigns it; only spawn and delete can report failure, and they
        // still return true because the command was recognized.
        failed = false;
        switch (command)
        {
            case ActorSpawn spawn:
                failed = !host.SpawnActor(spawn.Actor, spawn.Character, spawn.TileX, spawn.TileZ, spawn.Virtual);
                return true;
            case ActorFlags flags:
                host.SetActorFlags(flags.Actor, flags.Flags, flags.Weapon);
                return true;
            case ActorsShown shown:
                host.SetNonPlayerActorsShown(shown.Shown);
                return true;
            case ActorLook look:
                host.SetActorLook(look.Actor, look.Speed, look.Point, look.Target);
                return true;
            case ActorDelete delete:
                failed = !host.DeleteActors(delete.Actor);
                return true;
            case ActorAttach attach:
                host.AttachActor(attach.Actor, attach.Target, attach.Bone);
                return true;
            case ActorTint tint:
                host.TintActor(tint.Actor, tint.Color);
                return true;
            case ActorTrail trail:
                host.SetActorTrail(trail.Actor, trail.Part, trail.On);
                return true;
            case ActorCollapse collapse:
                host.CollapseActors(collapse.Actor, collapse.Animate);
                return true;
            case ActorTileFlags tile:
            {
                var current = host.ActorTile(tile.Actor);
                // With a tile, three consecutive flags from tile.Flag are written; without one,
                // only tile.Flag gets 255.
                var values = TileFlagValues(current);
                for (var i = 0; i < values.Length; i++)
                    host.SetFlag(tile.Flag + i, values[i]);
                host.Complete(receipt);
                return true;
            }
            case ActorMeasure measure:
            {
                // With no measurement, no flag changes, but the receipt is still completed.
                var values = MeasureFlagValues(host.MeasureActors(measure.Actor, measure.Target), measure.Unit, measure.Bearing);
                for (var i = 0; i < values.Length; i++)
                    host.SetFlag(measure.Flag + i, values[i]);
                host.Complete(receipt);
                return true;
            }
            case ActorWeaponModel weapon:
                host.SetActorWeaponModel(weapon.Actor, weapon.Own, weapon.Asset);
                if (weapon.Awaited)
                    host.Complete(receipt);
                return true;
            case ActorFaceActor faceActor:
                host.FaceActorToActor(faceActor.Actor, faceActor.Target, faceActor.Speed);
                return true;
            case ActorMaterialise materialise:
                // Only states 1 and 2 do anything, and state 2 passes true; any other state is
                // accepted and ignored.
                if (materialise.State is 1 or 2)
                    host.MaterialiseActor(materialise.Actor, materialise.State == 2);
                return true;
            case ActorRedraw redraw:
                host.RedrawPlayerWeapon(receipt, redraw.Drawn, redraw.Set);
                return true;
            case ActorPath path:
                host.WalkActorPath(path.Actor, path.X, path.Z, path.Snap);
                return true;
            case ActorFaceTile faceTile:
                host.FaceActorToTile(faceTile.Actor, faceTile.TileX, faceTile.TileZ, faceTile.Speed);
                return true;
            case ActorWeaponMode mode:
                host.SetActorsWeaponMode(mode.Actor, mode.Mode);
                return true;
            case ActorRestore restore:
                host.RestoreActor(restore.Actor);
                return true;
            case ActorDefeated defeated:
                host.SetActorsDefeated(defeated.Actor, defeated.Defeated);
                return true;
            default:
                return false;
        }
    }

    public bool PresentAudio(in PresentationReceipt receipt, EventAudioCommand command)
    {
        switch (command)
        {
            case MusicStart music:
                // A fade-in always restarts the music. Without one, the music starts only if the
                // asset differs or nothing is playing, so the same playing track is not restarted.
                if (music.FadeInFrames is { } fadeIn)
                    host.StartMusic(music.Asset, music.Volume, fadeIn);
                else if (music.Asset != host.MusicAsset || !host.MusicPlaying)
                    host.StartMusic(music.Asset, music.Volume);
                return true;
            case MusicVolume volume:
                // Volume fades are dropped while no music is playing.
                if (host.MusicPlaying)
                    host.FadeMusicVolume(volume.Volume, volume.Frames);
                return true;
            case MusicStop stop:
                host.StopMusic(stop.Asset, stop.WaitForFade, receipt);
                return true;
            case MusicHalt:
                host.HaltMusic();
                return true;
            case MusicSnapshot:
                host.SnapshotMusic();
                return true;
            case MusicBarWait wait:
                // For bar 4, the receipt waits until the music bar reaches 4 or the bar value goes
                // negative.
                host.WaitFor(receipt, () => host.MusicBar < 0 || host.MusicBar >= wait.Bar);
                return true;
            case SoundPlay play:
                host.PlaySound(play.Asset, play.Volume, play.Group);
                return true;
            // Case order decides precedence: All wins, then Group, then ResidentId, and only then
            // a single sound. A command that has both a group and a resident id stops the group
            // only.
            case SoundStop sound when sound.All:
                host.StopAllSounds();
                return true;
            case SoundStop { Group: { } group } sound:
                host.StopSoundGroup(group, sound.Release);
                return true;
            case SoundStop { ResidentId: { } id }:
                host.StopResidentSound(id);
                return true;
            case SoundStop sound:
                host.StopSound(sound.Sound);
                return true;
            // As with stopping, a group takes precedence over the single sound.
            case SoundSlide { Group: { } group } sound:
                host.SlideSoundGroup(group, sound.Pan, sound.Value, sound.Frames);
                return true;
            case SoundSlide sound:
                host.SlideSound(sound.Sound, sound.Pan, sound.Value, sound.Frames);
                return true;
            case SoundReverb reverb:
                host.SetReverb(reverb.Value);
                return true;
            case SoundAmbient ambient:
                host.SetAmbientHeld(ambient.Held);
                return true;
            case ActorMix mix:
                host.MixActorSounds(mix.Selector, mix.Mode, mix.Pan, mix.Volume, mix.Frames);
                return true;
            case ActorSound sound:
                host.PlayRandomActorSound(sound.Selector, sound.Sounds);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Learns or forgets an ability and gives flag 177's value. Learning gives 1 only when the
    /// ability was new, and abilities are reassigned only then. Forgetting removes nothing and
    /// only reports whether the ability was held. The Godot field learns abilities by it too.
    /// </summary>
    internal static int LearnAbility(ICollection<int> abilities, int action, bool learn, Action assign)
    {
        // For example, with abilities {4}, learning 4 returns 0 without calling assign, while
        // learning 7 adds 7, calls assign and returns 1. Forgetting 4 returns 1 and leaves the set
        // unchanged.
        var had = abilities.Contains(action);
        if (!learn)
            return had ? 1 : 0;
        if (!had)
        {
            abilities.Add(action);
            assign();
        }
        return had ? 0 : 1;
    }

    /// <summary>
    /// An actor's tile flags: with a tile, flags Flag, Flag+1 and Flag+2 get tile X, 0 and tile Z.
    /// Without one, only Flag gets 255 and the next two keep their values.
    /// </summary>
    internal static int[] TileFlagValues((int TileX, int TileZ)? tile)
        => tile is { } cell ? [cell.TileX, 0, cell.TileZ] : [255];

    /// <summary>
    /// An actor measure's flags: the distance is truncated to whole units. With a bearing, the
    /// units are capped at 255, and the angle is wrapped into 0..4095 and divided by 16 for the
    /// next flag. For example, -1024 becomes 3072 and then 192. With no measurement, no flag.
    /// </summary>
    internal static int[] MeasureFlagValues((float Distance, float Turn)? measured, int unit, bool bearing)
    {
        if (measured is not { } distance) return [];
        // The cast truncates toward zero: distance 1000 with unit 64 gives 15.625 and then 15.
        var units = (int)(distance.Distance / unit);
        // Adding 4096 after the first remainder makes negative turns positive. Turn 5000 becomes
        // 904, and 904 / 16 = 56.5 is truncated to 56.
        return bearing ? [Math.Min(255, units), (int)(((distance.Turn % 4096 + 4096) % 4096) / 16)] : [units];
    }
}
