using System;
using System.Collections.Generic;
using System.Numerics;
using CalnoDex.Flow;

namespace Solderen.Games.Vagrant.Field
{
    /// <summary>
    /// Field services used by the event interpreter.
    /// </summary>
    public interface IFieldEventHost
    {
        /// <summary>
        /// Ashley's inventory.
        /// </summary>
        FieldInventory Inventory { get; }

        /// <summary>
        /// Submitted records.
        /// </summary>
        PlayRecord Record { get; }

        /// <summary>
        /// Interpreter frame bookkeeping.
        /// </summary>
        EventInterpreter Events { get; }

        /// <summary>
        /// Room mechanics.
        /// </summary>
        RoomMechanics Mechanics { get; }

        /// <summary>
        /// Room collision.
        /// </summary>
        RoomCollision Collision { get; }

        /// <summary>
        /// Current zone index.
        /// </summary>
        int Zone { get; }

        /// <summary>
        /// Current map index.
        /// </summary>
        int Map { get; }

        /// <summary>
        /// Whether HUD is shown.
        /// </summary>
        bool HudShown { get; set; }

        /// <summary>
        /// Records an entered marker id.
        /// </summary>
        int EnteredMarker { set; }

        /// <summary>
        /// Unmapped-zone marker.
        /// </summary>
        bool Unmapped { set; }

        /// <summary>
        /// Game-ended marker.
        /// </summary>
        bool GameEnded { set; }

        /// <summary>
        /// Reads one event flag.
        /// </summary>
        int FlagValue(int flag);

        /// <summary>
        /// Writes one event flag.
        /// </summary>
        void SetFlag(int flag, int value);

        /// <summary>
        /// Completes a submitted presentation receipt.
        /// </summary>
        void Complete(in PresentationReceipt receipt);

        /// <summary>
        /// Waits for a condition while presentation services remain active.
        /// </summary>
        void WaitFor(in PresentationReceipt receipt, Func<bool> done);

        /// <summary>
        /// Submits one vibration envelope.
        /// </summary>
        void Vibrate(byte[] envelope);

        /// <summary>
        /// Shows or hides the HUD.
        /// </summary>
        void ShowHud(bool visible);

        /// <summary>
        /// Counts live hostile actors.
        /// </summary>
        int HostileCount();

        /// <summary>
        /// Freezes or unfreezes enemies.
        /// </summary>
        void SuspendEnemies(bool suspended);

        /// <summary>
        /// Levelling assignment.
        /// </summary>
        void AssignAbilities();

        /// <summary>
        /// Forgets the enemies of one map.
        /// </summary>
        void ForgetEnemies(int zone, int map);

        /// <summary>
        /// Loads one overlay unit.
        /// </summary>
        void LoadOverlay(int overlay);

        /// <summary>
        /// Opens the results presentation.
        /// </summary>
        bool OpenResults(in PresentationReceipt receipt);

        /// <summary>
        /// Starts final result/credit presentation.
        /// </summary>
        void RunEnding();

        /// <summary>
        /// Toggles one room platform.
        /// </summary>
        void SetPlatformEnabled(int platform, bool on);

        /// <summary>
        /// Hides or redraws one room group.
        /// </summary>
        void SetRoomGroupHidden(int group, bool hidden);

        /// <summary>
        /// Swaps two room groups.
        /// </summary>
        void SwapRoomGroups(int first, int second);

        /// <summary>
        /// Weather ramp.
        /// </summary>
        void SetWeatherDrift(bool on);

        /// <summary>
        /// Live weather request.
        /// </summary>
        void SetWeather(int type, int intensity, int direction, int strength, int frames);

        /// <summary>
        /// Plays an event effect.
        /// </summary>
        void PlayEventEffect(int effect, string actor);

        /// <summary>
        /// Starts one event effect part.
        /// </summary>
        void StartEventEffectPart(int part);

        /// <summary>
        /// Whether all effects are idle.
        /// </summary>
        bool AllEffectsIdle();

        /// <summary>
        /// Stops effects.
        /// </summary>
        void StopAllEffects();

        /// <summary>
        /// Sky visibility.
        /// </summary>
        void SetSkyVisible(bool visible);

        /// <summary>
        /// Cloud drift motion.
        /// </summary>
        void SetSkyOffset(Vector2 offset);

        /// <summary>
        /// Cloud vertical parallax.
        /// </summary>
        void SetSkyParallax(Vector2 parallax);

        /// <summary>
        /// Spawns one event-controlled field occupant.
        /// </summary>
        bool SpawnActor(string actor, int character, int tileX, int tileZ, bool virtualActor);

        /// <summary>
        /// Applies actor flags and weapon state.
        /// </summary>
        void SetActorFlags(string selector, int flags, int weapon);

        /// <summary>
        /// Mass NPC hide/show.
        /// </summary>
        void SetNonPlayerActorsShown(bool shown);

        /// <summary>
        /// Actor orientation.
        /// </summary>
        void SetActorLook(string selector, int speed, Vector3? point, string target);

        /// <summary>
        /// Actor delete.
        /// </summary>
        bool DeleteActors(string selector);

        /// <summary>
        /// Actor attach.
        /// </summary>
        void AttachActor(string actor, string target, int bone);

        /// <summary>
        /// Actor tint.
        /// </summary>
        void TintActor(string actor, Vector3 color);

        /// <summary>
        /// Turns one actor trail part on or off.
        /// </summary>
        void SetActorTrail(string actor, int part, bool on);

        /// <summary>
        /// Collapses actors, with or without animation.
        /// </summary>
        void CollapseActors(string selector, bool animate);

        /// <summary>
        /// Reads an actor's grid cell.
        /// </summary>
        (int TileX, int TileZ)? ActorTile(string actor);

        /// <summary>
        /// Measures the distance between two actors and the first one's turn
        /// toward the second. Null when either actor is absent.
        /// </summary>
        (float Distance, float Turn)? MeasureActors(string actor, string target);

        /// <summary>
        /// Actor weapon model swap.
        /// </summary>
        void SetActorWeaponModel(string selector, bool own, string asset);

        /// <summary>
        /// Actor facing.
        /// </summary>
        void FaceActorToActor(string actor, string target, float speed);

        /// <summary>
        /// Makes a field-spawned actor disappear or reappear.
        /// </summary>
        void MaterialiseActor(string actor, bool reappear);

        /// <summary>
        /// Redraws Ashley's weapon model.
        /// </summary>
        void RedrawPlayerWeapon(in PresentationReceipt receipt, bool drawn, int set);

        /// <summary>
        /// Actor grid move.
        /// </summary>
        void WalkActorPath(string actor, int x, int z, bool snap);

        /// <summary>
        /// Actor angle only.
        /// </summary>
        void FaceActorToTile(string actor, int tileX, int tileZ, float speed);

        /// <summary>
        /// Sets actors' weapon mode.
        /// </summary>
        void SetActorsWeaponMode(string selector, int mode);

        /// <summary>
        /// Returns a virtual actor to its room location.
        /// </summary>
        void RestoreActor(string actor);

        /// <summary>
        /// Marks actors as defeated or not.
        /// </summary>
        void SetActorsDefeated(string selector, bool defeated);

        /// <summary>
        /// Whether scripted field music is still running.
        /// </summary>
        bool MusicPlaying { get; }

        /// <summary>
        /// Asset of the music currently playing.
        /// </summary>
        string MusicAsset { get; }

        /// <summary>
        /// Music start.
        /// </summary>
        void StartMusic(string asset, int volume, int? fadeInFrames = null);

        /// <summary>
        /// Current music bar, or zero when unavailable.
        /// </summary>
        int MusicBar { get; }

        /// <summary>
        /// Music volume ramp.
        /// </summary>
        void FadeMusicVolume(int volume, int frames);

        /// <summary>
        /// Music stop.
        /// </summary>
        void StopMusic(string asset, bool waitForFade, in PresentationReceipt receipt);

        /// <summary>
        /// Halts music at once.
        /// </summary>
        void HaltMusic();

        /// <summary>
        /// Takes a snapshot of the music state.
        /// </summary>
        void SnapshotMusic();

        /// <summary>
        /// Plays one SFX.
        /// </summary>
        void PlaySound(string asset, int volume, int group);

        /// <summary>
        /// Stops all sounds.
        /// </summary>
        void StopAllSounds();

        /// <summary>
        /// Stops one sound family.
        /// </summary>
        void StopSoundGroup(int group, bool release);

        /// <summary>
        /// Releases one resident sound.
        /// </summary>
        void StopResidentSound(int residentId);

        /// <summary>
        /// Stop event SFX.
        /// </summary>
        void StopSound(string sound);

        /// <summary>
        /// Slides one sound family.
        /// </summary>
        void SlideSoundGroup(int group, bool pan, int value, int frames);

        /// <summary>
        /// Slides parameters.
        /// </summary>
        void SlideSound(string sound, bool pan, int value, int frames);

        /// <summary>
        /// Sets SPU reverb.
        /// </summary>
        void SetReverb(int value);

        /// <summary>
        /// Holds or releases ambient audio.
        /// </summary>
        void SetAmbientHeld(bool held);

        /// <summary>
        /// Actor sound mixer.
        /// </summary>
        void MixActorSounds(string selector, int mode, int pan, int volume, int frames);

        /// <summary>
        /// Plays one random sound from a list.
        /// </summary>
        void PlayRandomActorSound(string selector, IReadOnlyList<int> sounds);
    }

    /// <summary>
    /// Field services used by the per-frame player and room loop.
    /// </summary>
    public interface IFieldHost
    {
        /// <summary>
        /// Whether the player has control.
        /// </summary>
        bool Controlled { get; set; }

        /// <summary>
        /// Whether the room has settled.
        /// </summary>
        bool Settled { get; }

        /// <summary>
        /// Whether a player actor exists.
        /// </summary>
        bool HasPlayer { get; }

        /// <summary>
        /// Whether control is available.
        /// </summary>
        bool HasControl { get; }

        /// <summary>
        /// Whether the player is busy.
        /// </summary>
        bool PlayerBusy { get; }

        /// <summary>
        /// Whether the player carries a crate.
        /// </summary>
        bool CarryingCrate { get; }

        /// <summary>
        /// Whether a door is active.
        /// </summary>
        bool DoorActive { get; }

        /// <summary>
        /// Whether a lid is waiting.
        /// </summary>
        bool LidWaiting { get; }

        /// <summary>
        /// Whether a menu is open.
        /// </summary>
        bool MenuOpen { get; }

        /// <summary>
        /// Whether an event chain is pending.
        /// </summary>
        bool EventChainPending { get; }

        /// <summary>
        /// Whether the gameplay camera runs inside an event.
        /// </summary>
        bool GameplayCameraInEvent { get; }

        /// <summary>
        /// Whether battle is busy.
        /// </summary>
        bool BattleBusy { get; }

        /// <summary>
        /// Whether the weapon is drawn.
        /// </summary>
        bool BattleDrawn { get; }

        /// <summary>
        /// Whether battle ended in game over.
        /// </summary>
        bool BattleGameOver { get; }

        /// <summary>
        /// Whether the room has a game-over event.
        /// </summary>
        bool HasGameOverEvent { get; }

        /// <summary>
        /// Whether a battle exists.
        /// </summary>
        bool HasBattle { get; }

        /// <summary>
        /// Ashley's battle fighter.
        /// </summary>
        Solderen.Games.Vagrant.Battle.BattleFighter Ashley { get; }

        /// <summary>
        /// Player position.
        /// </summary>
        Vector3 PlayerPosition { get; }

        /// <summary>
        /// Whether the current frame is odd.
        /// </summary>
        bool OddFrame { get; }

        /// <summary>
        /// Last tile the player stood on.
        /// </summary>
        (int X, int Z) LastTile { get; set; }

        /// <summary>
        /// Save-point reference.
        /// </summary>
        int SavePoint { set; }

        /// <summary>
        /// Steps the active door.
        /// </summary>
        void StepDoor();

        /// <summary>
        /// Opens the game-over load page.
        /// </summary>
        void OpenGameOverLoad();

        /// <summary>
        /// Hands control to the player.
        /// </summary>
        void EnterPlayerControl();

        /// <summary>
        /// Steps the open menu.
        /// </summary>
        bool StepMenu(Func<string, bool> pressed);

        /// <summary>
        /// Freezes actors.
        /// </summary>
        void FreezeActors(bool frozen);

        /// <summary>
        /// Opens the menu.
        /// </summary>
        void OpenMenu();

        /// <summary>
        /// Steps the gameplay camera inside an event.
        /// </summary>
        void StepGameplayCameraInEvent();

        /// <summary>
        /// Steps the message window.
        /// </summary>
        void StepMessage();

        /// <summary>
        /// Steps after a lid.
        /// </summary>
        void StepAfterLid();

        /// <summary>
        /// Offers drops.
        /// </summary>
        void OfferDrops();

        /// <summary>
        /// Checks reclaim.
        /// </summary>
        void CheckReclaim();

        /// <summary>
        /// Steps shortcuts.
        /// </summary>
        bool StepShortcuts();

        /// <summary>
        /// Turns look-around on or off.
        /// </summary>
        void SetLookAround(bool on);

        /// <summary>
        /// Reads the stick.
        /// </summary>
        Vector2 ReadStick();

        /// <summary>
        /// Whether walk is held.
        /// </summary>
        bool ReadWalkHeld();

        /// <summary>
        /// Reads the camera turn input.
        /// </summary>
        int ReadCameraTurn();

        /// <summary>
        /// Halts the player.
        /// </summary>
        void HaltPlayer();

        /// <summary>
        /// Interacts with what is in front of the player.
        /// </summary>
        void Interact();

        /// <summary>
        /// Steps battle.
        /// </summary>
        void StepBattle(Func<string, bool> pressed);

        /// <summary>
        /// Starts the game-over event.
        /// </summary>
        void StartGameOverEvent();

        /// <summary>
        /// Shows the game-over notice.
        /// </summary>
        void ShowGameOverNotice();

        /// <summary>
        /// Steps player locomotion.
        /// </summary>
        void StepPlayerLocomotion(float pace, Vector2 stick, bool walk, bool jump);

        /// <summary>
        /// Steps the gameplay camera.
        /// </summary>
        void StepGameplayCamera(int turn, bool zoomPressed);

        /// <summary>
        /// Steps the timer.
        /// </summary>
        void StepTimer();

        /// <summary>
        /// Checks room conditions of one kind.
        /// </summary>
        void CheckConditions(int kind);

        /// <summary>
        /// Platform level under the player.
        /// </summary>
        int PlatformLevelUnderPlayer();

        /// <summary>
        /// Reads tile attributes at a level.
        /// </summary>
        long TileAttributes(int x, int z, int level);

        /// <summary>
        /// Steps on a trap.
        /// </summary>
        void StepOnTrap((int X, int Z) tile);

        /// <summary>
        /// Enters a door.
        /// </summary>
        void EnterDoor((int X, int Z) tile, int level);

        /// <summary>
        /// Whether floor supports the player.
        /// </summary>
        bool HasFloorSupportUnderPlayer();

        /// <summary>
        /// Drops the player into a pit.
        /// </summary>
        void FallInPit();
    }

    /// <summary>
    /// Room state read by room conditions.
    /// </summary>
    public interface IRoomConditionContext
    {
        /// <summary>
        /// Event flags.
        /// </summary>
        int[] Flags { get; }

        /// <summary>
        /// Ashley's tile.
        /// </summary>
        (int TileX, int TileZ) AshleyTile { get; }

        /// <summary>
        /// Whether Ashley stands still.
        /// </summary>
        bool StandingStill { get; }

        /// <summary>
        /// Live hostile count.
        /// </summary>
        int HostileCount { get; }

        /// <summary>
        /// Resolves an actor id.
        /// </summary>
        string ResolveActor(int value);

        /// <summary>
        /// Whether an actor is visible.
        /// </summary>
        bool IsActorVisible(string id);

        /// <summary>
        /// Hit-point percentage of an actor.
        /// </summary>
        int? HitPointPercent(string id);

        /// <summary>
        /// Whether an actor is marked.
        /// </summary>
        bool IsActorMarked(string id);
    }

    /// <summary>
    /// Animate-and-queue access to an event actor's body.
    /// </summary>
    public interface IFieldActorBody
    {
        /// <summary>
        /// Room position.
        /// </summary>
        Vector3 Position { get; set; }

        /// <summary>
        /// Current yaw.
        /// </summary>
        float Facing { get; }

        /// <summary>
        /// Turns toward a heading over a number of frames.
        /// </summary>
        void TurnOver(float heading, int frames);

        /// <summary>
        /// Starts one named clip.
        /// </summary>
        bool Animate(string clip, int blendFrames, int skipFrames = 0, bool once = false);

        /// <summary>
        /// Queues a clip.
        /// </summary>
        void Queue(string clip, int blendFrames);
    }

    /// <summary>
    /// A field spawn that can answer a facing query.
    /// </summary>
    public interface IEnemyActorBody : IFieldActorBody
    {
        /// <summary>
        /// Current yaw.
        /// </summary>
        new float Facing { get; set; }

        /// <summary>
        /// Authored field character.
        /// </summary>
        int Character { get; }

        /// <summary>
        /// Event-held yaw.
        /// </summary>
        float? HeldYaw { get; set; }

        /// <summary>
        /// Playing animation.
        /// </summary>
        string CurrentClip { get; }

        /// <summary>
        /// Whether one-shot clip ended.
        /// </summary>
        bool ClipEnded { get; }

        /// <summary>
        /// Tests clip presence.
        /// </summary>
        bool HasClip(string clip);

        /// <summary>
        /// Degrees toward a point.
        /// </summary>
        float FacingToward(Vector3 point);
    }

    /// <summary>
    /// An actor that effects can be attached to.
    /// </summary>
    public interface IEffectActor
    {
        /// <summary>
        /// Resource identifier.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Current yaw.
        /// </summary>
        float Facing { get; }

        /// <summary>
        /// World position, optionally from a resolved parent bone.
        /// </summary>
        Vector3 Position(int bone = -1);

        /// <summary>
        /// Current world rotation basis for one skin bone.
        /// </summary>
        Matrix4x4 BoneBasis(int bone);

        /// <summary>
        /// Bone-relative offset transformed into world space.
        /// </summary>
        Vector3 BonePoint(int bone, Vector3 offset);
    }

    /// <summary>
    /// Collection and timeline hosting around one particle runtime.
    /// </summary>
    public interface IEffectScriptHost
    {
        /// <summary>
        /// Script mode 0 timeline or 1 particle-step launcher.
        /// </summary>
        int Mode { get; set; }

        /// <summary>
        /// Live particle slots.
        /// </summary>
        int ParticleCount { get; }

        /// <summary>
        /// Live or scheduled child systems.
        /// </summary>
        int RendererCount { get; }

        /// <summary>
        /// Whether the mode-0 timeline thread has exhausted itself.
        /// </summary>
        bool TimelineDone { get; }

        /// <summary>
        /// Spawn records awaiting launch.
        /// </summary>
        int PendingCount { get; }

        /// <summary>
        /// Creates one second-script handle on the same actor body.
        /// </summary>
        void SpawnSibling(int pc);

        /// <summary>
        /// Loads one timeline record.
        /// </summary>
        void LoadTimeline(int index);

        /// <summary>
        /// Clears all spawn records.
        /// </summary>
        void ClearTimeline();

        /// <summary>
        /// Runs the one-frame timeline handler by child or parent role.
        /// </summary>
        void RunTimeline(int childAt);

        /// <summary>
        /// Initializes anchor points from their source type.
        /// </summary>
        void InitAnchors();

        /// <summary>
        /// Transforms authored anchors from the current bone/basis/actor.
        /// </summary>
        void UpdateAnchors();

        /// <summary>
        /// Advances tail/spline renderer samples.
        /// </summary>
        void TickRenderers();

        /// <summary>
        /// Fires one emitter into particle slots.
        /// </summary>
        void FireEmitter(int emitter);

        /// <summary>
        /// Advances active particle positions.
        /// </summary>
        void TickParticles();

        /// <summary>
        /// Updates pivot forces and destroys expired control objects.
        /// </summary>
        void UpdateForces();

        /// <summary>
        /// Sets an emitter's source anchor points.
        /// </summary>
        void SetEmitterAnchors(int emitter, int a, int b, int c);

        /// <summary>
        /// Called when the parent connection is released.
        /// </summary>
        void OnReleased();

        /// <summary>
        /// Decrements the parent's child count.
        /// </summary>
        void DecrementParentChildren();
    }

    /// <summary>
    /// Sampled trail state of one effect.
    /// </summary>
    public struct EffectTrailState
    {
        /// <summary>
        /// A mutable struct: assigning it, passing it by value or reading it out of a list copies
        /// every field, so writes to the copy never reach the stored state. Points is the
        /// exception, because only the array reference is copied and both copies then share one
        /// buffer.
        /// </summary>
        public int Steps;
        public int Samples;
        public int Collapse;
        public int Current;
        /// <summary>
        /// Null in default(EffectTrailState), so it must be allocated before any sample is read or
        /// written.
        /// </summary>
        public Vector3[] Points;
        /// <summary>
        /// Progress and Speed are 64-bit, unlike the int counters above, so their arithmetic stays
        /// in long. Assigning either to an int needs an explicit cast that can drop high bits.
        /// </summary>
        public long Progress;
        public long Speed;
    }

    /// <summary>
    /// Buttons tested by field events.
    /// </summary>
    [Flags]
    public enum EventButtons : byte
    {
        /// <summary>
        /// Byte-backed flags in which each named button owns one bit, from L2 at 1 to Square at
        /// 128, so a whole pad state fits in one byte. Buttons combine with |, for example L1 |
        /// Cross = 4 + 64 = 68. HasFlag(None) is always true, so test for "no buttons" with ==
        /// None.
        /// </summary>
        None = 0,
        L2 = 1 << 0,
        R2 = 1 << 1,
        L1 = 1 << 2,
        R1 = 1 << 3,
        Triangle = 1 << 4,
        Circle = 1 << 5,
        Cross = 1 << 6,
        Square = 1 << 7,
        /// <summary>
        /// Every bit is set here: 1 + 2 + 4 + ... + 128 = 255, the OR of the eight buttons, and
        /// ToString prints "All" for that value instead of listing them. With the byte fully used,
        /// a ninth button needs a wider underlying type. To test whether any button of a mask is
        /// held, use (value &amp; mask) != 0; to test whether all are held, use (value &amp; mask)
        /// == mask. Converting an int narrows it to byte, and outside a checked context the higher
        /// bits are dropped, so 0x140 becomes 0x40, which is Cross.
        /// </summary>
        All = 0xFF
    }

    /// <summary>
    /// Result of one crate interaction.
    /// </summary>
    public enum CrateAction
    {
        /// <summary>
        /// None is 0 and is what default(CrateAction) yields, so an unassigned result reads as
        /// None. The other values are implicit, from Blocked 1 to Pushed 4. Inserting a member
        /// shifts every later value and breaks any stored or compared integer.
        /// </summary>
        None,
        Blocked,
        Lifted,
        Placed,
        Pushed
    }
}
