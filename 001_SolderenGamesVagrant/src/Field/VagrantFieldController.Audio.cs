using CalnoDex.Audio;
using Solderen.Games.Vagrant.Installation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using CalnoDex.Flow;
using CalnoDex.Host;
using CalnoDex.Imaging;
using CalnoDex.World;
using Solderen.Games.Vagrant.Runtime;
using CalnoDex.Display;
using Solderen.Games.Vagrant.Audio;
using Solderen.Games.Vagrant.Battle;

namespace Solderen.Games.Vagrant.Field;

/// <summary>Connects installed field logic to the shared modern host.</summary>
public sealed partial class VagrantFieldController : IFieldHost, IFieldEventHost, IFieldMenuHost, IFieldBattleHost<FieldActor>,
    IRoomConditionContext, IFlowPresentation<EventCommand>, IDisposable
{
    /// <summary>Closes the background channel.</summary>
    void IFieldEventHost.HaltMusic() {
        // Clearing the stored track name leaves no background asset recorded while the channel is
        // stopped.
        _musicAsset = "";
        _driver.Stop();
    }

    /// <summary>Writes the driver's counters back into the EVENT_TASK slots.</summary>
    void IFieldEventHost.SnapshotMusic() => _driver.Snapshot();

    /// <summary>Reports the background bar for sf_player_wait's bar condition.</summary>
    int IFieldEventHost.MusicBar => _driver.MusicBar;

    /// <summary>Starts a one-shot or event-layer effect.</summary>
    void IFieldEventHost.PlaySound(string asset, int volume, int group) {
        try {
            var sound = _content.Sound(asset);
            // An asset the content table cannot resolve plays nothing and records nothing.
            if (sound is not (var name, var bank, var resident, var mode, var defaultGroup)) return;
            // A negative group means the asset's own default group.
            int target = group >= 0 ? group : defaultGroup;
            // Keyed by the name up to its last "_p" (the stem the event's sound.stop and
            // sound.volume/pan name, e.g. "effect_5" for "effect_5_p64") so StopSound and
            // SlideSound can find it later. The entry is written before playback, so it stays even
            // if the driver call throws.
            _sounds[asset[..asset.LastIndexOf("_p", StringComparison.Ordinal)]] = asset;
            if (bank is not null)
                _driver.PlaySound(name, bank, resident, target, mode, volume);
            else
                _driver.PlayResident(resident, target, mode, volume);
        } catch { }
    }

    /// <summary>Stops every event SFX layer.</summary>
    void IFieldEventHost.StopAllSounds() { _driver.StopAllSounds(); _sounds.Clear(); }

    /// <summary>Stops a bank's layers, optionally unloading it.</summary>
    void IFieldEventHost.StopSoundGroup(int group, bool release) {
        // Releasing unloads the event bank and skips the per-group stop, so the group is ignored.
        if (release) { _driver.ReleaseEventBank(); return; }
        _driver.StopSounds(group);
    }

    /// <summary>Stops a VAB layer by tone.</summary>
    void IFieldEventHost.StopResidentSound(int residentId) => _driver.StopSound("", null, residentId);

    /// <summary>Stops a bank-backed layer.</summary>
    void IFieldEventHost.StopSound(string sound) {
        // Only names started through PlaySound are known; others do nothing. The entry is removed
        // before the stop runs, so it is gone even if the stop fails.
        if (!_sounds.Remove(sound, out var asset)) return;
        try {
            if (_content.Sound(asset) is (var name, var bank, var resident, _, _))
                _driver.StopSound(name, bank, resident);
        } catch { }
    }

    /// <summary>Runs a timed event-mixer volume sweep.</summary>
    void IFieldEventHost.SlideSoundGroup(int group, bool pan, int value, int frames) =>
        _driver.SlideGroup(group, pan, value, frames);

    /// <summary>Runs a timed volume or pan sweep.</summary>
    void IFieldEventHost.SlideSound(string sound, bool pan, int value, int frames) {
        // Read without removing, so a later StopSound still finds the sweeping sound.
        if (!_sounds.TryGetValue(sound, out var asset)) return;
        try {
            if (_content.Sound(asset) is (var name, var bank, var resident, _, _))
                _driver.SlideSound(name, bank, resident, pan, value, frames);
        } catch { }
    }

    /// <summary>Sends the PsychOFBack(&lt;n&gt;) reverb depth to the music bus.</summary>
    void IFieldEventHost.SetReverb(int value) => _driver.Reverb(value);

    /// <summary>
    /// Source-local pan: the speaker's horizontal screen position scaled to 0..255,
    /// centred when the source is behind the camera or the viewport has no width.
    /// </summary>
    private int PlacedPan(FieldActor speaker) {
        var retail = Vector3.Transform(speaker.MapPosition, FieldActor.RetailSpaceMatrix);
        if (_field.IsBehindCamera(retail)) return 128;
        var screen = _field.ProjectToScreen(retail);
        var viewport = _host.ViewportSize;
        // Example: a speaker at X 240 on a 960-wide viewport gives round(63.75) = 64. Off-screen
        // positions clamp to 0 or 255. Widths of 1 or less would make the ratio meaningless, so
        // they centre.
        return viewport.X <= 1f ? 128 : Math.Clamp((int)MathF.Round(screen.X / viewport.X * 255f), 0, 255);
    }

    /// <summary>Plays one actor; mode 0 persist across movement, 1 per move, 2 silent.</summary>
    private void PlayActorSound(FieldActor speaker, string sound) {
        // Checked before the pan is computed, so a silent or unknown sound costs no projection.
        if (speaker.SoundMode == 2 || _content.Sound(sound) is null) return;
        // Zero means unset and becomes full volume 0x7F, so a stored volume of zero cannot mute.
        int volume = speaker.SoundVolume != 0 ? speaker.SoundVolume : 0x7F;
        // Zero likewise means unset and falls back to the on-screen placement.
        int pan = speaker.SoundPan != 0 ? speaker.SoundPan : PlacedPan(speaker);
        // The pan goes in the name's "_p" part, which FieldContent.Sound reads as the pan; the
        // third argument is the group, left to the sound's own.
        ((IFieldEventHost)this).PlaySound($"{sound[..sound.LastIndexOf("_p", StringComparison.Ordinal)]}_p{pan}", volume, -1);
    }

    /// <summary>
    /// Returns the first actor with that character number in dictionary order, or null.
    /// </summary>
    private string? FindById(int id) {
        foreach (var actor in Actors.Values) if (actor.Character == id) return actor.Id;
        return null;
    }

    /// <summary>Suppresses or restores the source's persistent loop.</summary>
    void IFieldEventHost.SetAmbientHeld(bool held)
    {
        if (held)
        {
            // Only loops whose key starts with "resident_" are remembered for restoring.
            foreach (var (sound, asset) in _sounds)
                if (sound.StartsWith("resident_", StringComparison.Ordinal)) _heldAmbience.Add(asset);
            // Group 2 is stopped as a whole, but the held entries stay in _sounds.
            _driver.StopSounds(2);
        }
        else
        {
            foreach (var asset in _heldAmbience) ((IFieldEventHost)this).PlaySound(asset, 0x7F, -1);
            // Clearing ensures a second restore does not replay the same loops.
            _heldAmbience.Clear();
        }
    }

    /// <summary>Mixes the selected actors' sounds from their placed pan.</summary>
    void IFieldEventHost.MixActorSounds(string selector, int mode, int pan, int volume, int frames)
    {
        foreach (var speaker in Targets(selector)) speaker.MixSounds(mode, pan, volume, frames, PlacedPan(speaker), 0x7F);
    }

    /// <summary>Plays one of several sound numbers chosen uniformly (FH_RND_SE).</summary>
    void IFieldEventHost.PlayRandomActorSound(string selector, IReadOnlyList<int> sounds)
    {
        foreach (var speaker in Targets(selector))
        {
            var candidates = new List<string>();
            foreach (int sound in sounds)
            {
                // Example: character 0x0A with sound 3 gives "c0A_3_p128".
                string asset = $"c{speaker.Character:X2}_{sound}_p128";
                if (_content.Sound(asset) is not null) candidates.Add(asset);
            }
            // The pick is uniform over resolvable assets only; with none, nothing plays.
            if (candidates.Count > 0) PlayActorSound(speaker, candidates[Random.Shared.Next(candidates.Count)]);
        }
    }

    int[] IRoomConditionContext.Flags => _events.Flags;

    (int TileX, int TileZ) IRoomConditionContext.AshleyTile
    {
        get
        {
            var ashley = Player;
            if (ashley is null) return (-1, -1);
            // Tiles are 128 units wide, and Floor keeps negatives consistent: X -10 is tile -1 and
            // X 300 is tile 2.
            return ((int)MathF.Floor(ashley.MapPosition.X / 128f), (int)MathF.Floor(ashley.MapPosition.Z / 128f));
        }
    }

    /// <summary>
    /// False without a control; a missing battle counts as not busy.
    /// </summary>
    bool IRoomConditionContext.StandingStill => _control is { Moving: false } && Battle?.Busy != true;

    int IRoomConditionContext.HostileCount => Battle?.HostileCount() ?? 0;

    /// <summary>
    /// With bit 4096 set, the low five bits name a slot (4096|5 gives "slot:5"). Otherwise the
    /// value is a character number, falling back to slot 1.
    /// </summary>
    string? IRoomConditionContext.ResolveActor(int value) => (value & 4096) == 0
        ? FindById(value) ?? "slot:1" : "slot:" + (value & 31);
    bool IRoomConditionContext.IsActorVisible(string id) => Actors.TryGetValue(id, out var actor) && actor.Visible;
    int? IRoomConditionContext.HitPointPercent(string id) => Battle?.HitPointPercent(id);
    bool IRoomConditionContext.IsActorMarked(string id) => Battle?.Combatants.TryGetValue(id, out var foe) == true && foe.Marked;

    /// <summary>Stops the retained stream and field presentation.</summary>
    public void Dispose()
    {
        // Makes repeated Dispose calls harmless.
        if (_disposed) return;
        _disposed = true;
        Battle?.ShowHud(false);
        Battle?.Clear();
        // The list is cleared after disposing so no effect is disposed twice.
        foreach (var effect in _effects) effect.Dispose();
        _effects.Clear();
        _resultsScreen?.Clear();
        if (_resultsScreen is not null) _resultsScreen.Visible = false;
        _resultsOverlay?.ClearLayer("results_prompt");
        _minimap.Set(false, 0f, false);
        _minimapOverlay.ClearLayer("minimap");
        _minimapOverlay.ClearLayer("minimap_frame");
        _battleHudOverlay.ClearLayer("battle_hud");
        // The minimap layers exist on both overlays, so both are cleared.
        _hudOverlay.ClearLayer("minimap");
        _hudOverlay.ClearLayer("minimap_frame");
        _menu.Show(false);
        ((IFieldMenuHost)this).DimField(0);
        _dialogueOverlay.ClearLayer("balloons");
        _systemBox.Text = "";
        _driver.Dispose();
        _stage.SetVisible(false);
    }

    private static readonly string[] BattleButtons =
    {
        "ps_circle", "ps_cross", "ps_left", "ps_right", "ps_triangle", "ps_square",
        "ps_up", "ps_down", "ps_l1", "ps_r1", "ps_l2", "ps_r2", "ps_start", "ps_select",
    };

    private void VibrateJoypad(float weakMotor, float strongMotor) => _host.SetJoyVibration(weakMotor, strongMotor, 0.1f);
    private void HudOverlay(bool visible) { if (!visible) _mapOverlay.ClearLayer("map"); }
    private int Flag(int index) => index >= 0 && index < _events.Flags.Length ? _events.Flags[index] : 0;
    private IntVector3? SourcePosition(int group)
    {
        // Sound-source actors are named by the group number's decimal text.
        string id = group.ToString();
        if (!_field.HasActor(id)) return null;
        var retail = Vector3.Transform(_field.ActorPosition(id),
            FieldActor.InverseRetailSpaceMatrix) * 16f;
        return new IntVector3((int)MathF.Round(retail.X), (int)MathF.Round(retail.Y), (int)MathF.Round(retail.Z));
    }
    private bool HasActor(string id) => _field.HasActor(id);
    /// <summary>
    /// Has no bounds check, unlike Flag above; an out-of-range index throws.
    /// </summary>
    private int ReadFlag(int index) => _events.Flags[index];
    private void SetActorVisibility(string id, bool visible) => _field.SetActorVisible(id, visible);
    private float GetTileFloor(int x, int z) => _collision.TileFloor(x, z);
    private void SyncCrate(RoomCrate crate) => _field.SetActorPosition(crate.Id,
        Vector3.Transform(crate.Centre, FieldActor.RetailSpaceMatrix), false);
    private void OnEnemyDefeated(FieldBattleController<FieldActor>.Combatant felled, int action)
    {
        // This overload records the kill; the other rolls the drop.
        Record.RecordKill(felled.Class, felled.MaxHp, action, Battle.Ashley?.Category);
        _reclaimCheck = true;
    }
    private void OnEnemyDefeated(FieldBattleController<FieldActor>.Combatant defeated)
    {
        var drop = FieldInventory.RollDrop(defeated.Drops, defeated.DropItems, Random.Shared.Next);
        // Null means the roll produced nothing.
        if (drop is not null) _dropped.Add(drop);
        ((IFieldHost)this).CheckConditions(8);
    }
    private void OnLevelUp()
    {
        _reclaimCheck = true;
    }

    private sealed class ActiveBalloon
    {
        public string Text = "";
        public int Box;
        public DialogueBoxLayout Layout;
        public DialogueBalloonMesh Mesh;
        public float Shade = 1f;
        public bool Centered;
        public int TopPadding;
        public int Age;
        public int OpenFrames;
    }

    private sealed class TextureFrameAnim
    {
        public string Texture = "";
        public RasterImage BaseImage, Strip;
        public int X, Y, W, H, Frames, TicksPerFrame, Counter, Current;
    }

    public static readonly System.Numerics.Vector3 AshleyGlow = new(0.3f, 1.3f, 2.0f);
}
