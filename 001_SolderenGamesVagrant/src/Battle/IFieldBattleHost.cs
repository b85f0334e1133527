using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Field;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Battle
{
    /// <summary>
    /// The room services battle logic requires from the field coordinator.
    /// </summary>
    public interface IFieldBattleHost<TActor>
        where TActor : class, IBattleActor
    {
        /// <summary>
        /// Room geometry and enemy actors.
        /// </summary>
        FieldContent Content { get; }

        /// <summary>
        /// Loaded room data.
        /// </summary>
        JsonObject RoomDocument { get; }

        /// <summary>
        /// Portable room render data.
        /// </summary>
        CalnoDex.World.IPortableFieldPresentation Presentation { get; }

        /// <summary>
        /// Event flags.
        /// </summary>
        int[] Flags { get; }

        /// <summary>
        /// Mastered ability identifiers.
        /// </summary>
        HashSet<int> Mastered { get; }

        /// <summary>
        /// Game options.
        /// </summary>
        uint Options { get; }

        /// <summary>
        /// Whether the controller is active.
        /// </summary>
        bool Controlled { get; }

        /// <summary>
        /// Whether Ashley is carrying something.
        /// </summary>
        bool Carrying { get; }

        /// <summary>
        /// Active frame-rate presentation step.
        /// </summary>
        int FrameStep { get; set; }

        /// <summary>
        /// Physical action progress.
        /// </summary>
        int ActClock { get; set; }

        /// <summary>
        /// Battle clock.
        /// </summary>
        int BattleClock { get; set; }

        /// <summary>
        /// Shield regeneration timer.
        /// </summary>
        int Mending { get; set; }

        /// <summary>
        /// Longest combo counter.
        /// </summary>
        int MaxChain { get; set; }

        /// <summary>
        /// Active texture range.
        /// </summary>
        (int Columns, int Rows) Tiles { get; }

        /// <summary>
        /// Whether room traps are cleared.
        /// </summary>
        bool TrapsCleared { get; }

        /// <summary>
        /// Bottom edge of the full viewport.
        /// </summary>
        float ViewportHeight { get; }

        /// <summary>
        /// Visible text rows.
        /// </summary>
        float VisibleLines { get; }

        /// <summary>
        /// Announce duration in frames.
        /// </summary>
        int AnnounceFrames { get; }

        /// <summary>
        /// Field-space matrix applied to generic models.
        /// </summary>
        Matrix4x4 RetailSpaceMatrix { get; }

        /// <summary>
        /// Camera collision state.
        /// </summary>
        GameplayCamera Gameplay { get; }

        /// <summary>
        /// System-box presenter.
        /// </summary>
        SystemBoxPresenter SystemBox { get; }

        /// <summary>
        /// Ability swing sound indices.
        /// </summary>
        int[] SwingSounds { get; }

        /// <summary>
        /// World-space breakable crate objects.
        /// </summary>
        IEnumerable<(string Id, int X, int Z, int Size, float Bottom, bool Bottomless)> CrateObjects { get; }

        /// <summary>
        /// Crate bounds.
        /// </summary>
        IEnumerable<(string Id, int X, int Z, float Bottom)> Crates { get; }

        /// <summary>
        /// Platform points.
        /// </summary>
        IEnumerable<Vector3> PlatformPoints { get; }

        /// <summary>
        /// Platform count.
        /// </summary>
        int PlatformCount { get; }

        /// <summary>
        /// Reads one platform state.
        /// </summary>
        (Vector3 Position, Vector3 Velocity, int FloorZone, bool Changed)? PlatformState(int index);

        /// <summary>
        /// Finds a platform under a position.
        /// </summary>
        int PlatformUnder(Vector3 pos);

        /// <summary>
        /// Finds walkable floor.
        /// </summary>
        float? FloorAt(Vector3 pos);

        /// <summary>
        /// Tests stair attributes.
        /// </summary>
        bool Stairs(Vector3 pos);

        /// <summary>
        /// Tests collision solidity.
        /// </summary>
        bool Solid(Vector3 pos);

        /// <summary>
        /// Samples terrain height.
        /// </summary>
        short Sample(int x, int z);

        /// <summary>
        /// Reads tile attributes.
        /// </summary>
        long TileAttributes(int x, int z);

        /// <summary>
        /// Reads tile floor data.
        /// </summary>
        short TileFloor(int x, int z);

        /// <summary>
        /// Reads tile ceiling height.
        /// </summary>
        int CeilingAt(int x, int z);

        /// <summary>
        /// Reads tile zone.
        /// </summary>
        int TileZone(int x, int z);

        /// <summary>
        /// Reads zone-link bits.
        /// </summary>
        uint ZoneLink(int fromZone, int toZone);

        /// <summary>
        /// Tests reveal visibility.
        /// </summary>
        bool Perceived(int x, int z);

        /// <summary>
        /// Tests room asset existence.
        /// </summary>
        bool HasAsset(string name);

        /// <summary>
        /// Shows weapon visuals.
        /// </summary>
        void SetWeaponVisible(string actorId, bool weaponVisible, bool shieldVisible);

        /// <summary>
        /// Removes armed models.
        /// </summary>
        void ClearArmedModels(string actorId);

        /// <summary>
        /// Sets field status text.
        /// </summary>
        void SetStatusText(string text, bool visible);

        /// <summary>
        /// Sets overlay visibility.
        /// </summary>
        void SetHudOverlayVisible(bool visible);

        /// <summary>
        /// Freezes actors.
        /// </summary>
        void SetActorsFrozen(bool frozen);

        /// <summary>
        /// Dims room rendering.
        /// </summary>
        void DimRoom(bool dim);

        /// <summary>
        /// Pulses a crate highlight.
        /// </summary>
        void LightCrate(string id, float pulse);

        /// <summary>
        /// Glows Ashley's presentation.
        /// </summary>
        void GlowAshley(float amount);

        /// <summary>
        /// Records that an attack happened.
        /// </summary>
        void Attacked();

        /// <summary>
        /// Counts a kill.
        /// </summary>
        void CountKill();

        /// <summary>
        /// Awards kill/chain progression.
        /// </summary>
        void CountAbilityPoint(bool chain);

        /// <summary>
        /// Records user action.
        /// </summary>
        void Acted(int action);

        /// <summary>
        /// Grows one stat.
        /// </summary>
        void Grow(int stat, int by, bool fill);

        /// <summary>
        /// Shows scripted text.
        /// </summary>
        void Message(string text, int header = 3, int lines = 3, int frames = 60, bool centred = true);

        /// <summary>
        /// Announces kill/chain.
        /// </summary>
        void Announce(int kind, string name);

        /// <summary>
        /// Resolves a retail string.
        /// </summary>
        string RetailMessage(int index);

        /// <summary>
        /// Plays an actor sound.
        /// </summary>
        void PlayActorSound(TActor actor, string sound);

        /// <summary>
        /// Plays an effect.
        /// </summary>
        FieldEffect PlayEffect(int id, TActor caster, TActor target);

        /// <summary>
        /// Plays a resident effect.
        /// </summary>
        FieldEffect PlayResident(int id, TActor caster, TActor target, int bone = -1, int mode = 0);

        /// <summary>
        /// Breaks an existing crate.
        /// </summary>
        void BreakCrate(string id);

        /// <summary>
        /// Makes an actor appear or disappear.
        /// </summary>
        void Materialise(TActor actor, bool appear);

        /// <summary>
        /// Tests materialize state.
        /// </summary>
        bool Materialising(TActor actor);

        /// <summary>
        /// Creates a crate actor.
        /// </summary>
        TActor CreateCrateActor(string id);

        /// <summary>
        /// Called when the battle is cleared.
        /// </summary>
        void OnBattleClear();
    }
}
