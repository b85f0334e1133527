/*
 * Binds character assets to scene actors and drives their sprites by hand rather than through
 * Godot playback. SetCharacter registers an asset, composes it with the actor's current one when
 * the new asset has a prefix, creates or reuses the actor's AnimatedSprite3D, then recomputes the
 * presented frame and applies a zero-length animation step. AdvanceCharacterAnimation keeps a
 * per-actor tick clock in AnimationStates, fires cues crossed on the way, and picks the sprite
 * frame from cumulative frame ticks. CharacterFrameChanged turns that frame into drawing, flip,
 * scale, offset and shader parameters, and the anchor and drawing lookups follow attachments of
 * hidden actors to a visible target. Predelete disposes and clears the shared tables.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using CalnoDex.Display;
namespace CalnoDex.World;

public partial class FieldScene : Node3D
{
    /// <summary>
    /// Fails with InvalidData for an unknown actor, and returns the first failing style or rig-cue
    /// error before any presentation state is touched.
    /// </summary>
    public Error SetCharacter(string id, CharacterAsset asset, bool preservePresentation = false)
    {
      if (!Actors.ContainsKey(id))
        return Error.InvalidData;
      Error error = PrepareSpriteStyles(id, asset.AnchorDepthBias);
      if (error != Error.Ok)
        return error;
      error = asset.BindRigCues(this, id);
      if (error != Error.Ok)
        return error;
      // Poses are restored and the presentation is marked dirty before the sprite or its
      // definition changes.
      _presentation?.RestorePresentationPoses();
      _presentationDirty = true;
      AnimationStates.EnsureCapacity(Actors.Count);
      ActorForcedAnimations.EnsureCapacity(Actors.Count);
      // Every asset passed in is registered here, even one later replaced by the actor's current
      // asset, so predelete disposes each of them.
      CharacterAssets.Add(asset);
      string prefix = asset.Prefix;
      // A prefixed asset is layered onto the actor's assigned asset. If the assigned asset already
      // contains it, the assigned asset is kept as it is; otherwise the pair is composed.
      if (prefix.Length != 0 && _assignedCharacterAssets.TryGetValue(id, out CharacterAsset? standard))
      {
        if (standard.Contains(asset))
          asset = standard;
        else
        {
          // The (standard, asset) pair is the cache key, so repeating the same pair reuses one
          // composed asset instead of composing and registering it again.
          var composition = (standard, asset);
          if (!_composedCharacterAssets.TryGetValue(composition, out CharacterAsset? composed))
          {
            composed = standard.Compose(asset);
            _composedCharacterAssets.Add(composition, composed);
            // Composed assets are registered too, so predelete disposes them along with their
            // inputs.
            CharacterAssets.Add(composed);
          }
          asset = composed;
        }
      }
      SharedCharacterFrames.Add(asset.Frames);
      CharacterDefinition semantic = asset.Definition;
      CharacterDefinition stored;
      CharacterSprites.TryGetValue(id, out AnimatedSprite3D? sprite);
      // On first assignment the sprite is created as a child of the actor node, and its frame and
      // animation signals are routed to a new presentation state.
      if (sprite is null)
      {
        sprite = new AnimatedSprite3D { Name = "Sprite", SpriteFrames = asset.Frames };
        Actors[id].AddChild(sprite);
        stored = new()
        {
          Frames = semantic.Frames,
          Animations = semantic.Animations,
          Physics = semantic.Physics,
          HoldCompletion = semantic.HoldCompletion
        };
        CharacterClips[id] = asset.Clips;
        var presentation = new SpritePresentationState(this, id, sprite)
        {
          PresentedHeading = ActorHeadings.GetValueOrDefault(id)
        };
        SpriteStates[id] = presentation;
        sprite.FrameChanged += presentation.FrameChanged;
        sprite.AnimationChanged += presentation.AnimationChanged;
      }
      else
      {
        // The shared frame resource and the scene-specific animation set must remain atomic across same-resource
        // reloads. Otherwise a callback could observe the new resource while metadata still names the previous clips.
        stored = CharacterDefinitions[id];
        stored.Frames = semantic.Frames;
        stored.Animations = semantic.Animations;
        stored.Physics = semantic.Physics;
        stored.HoldCompletion = semantic.HoldCompletion;
        CharacterClips[id] = asset.Clips;
        SpritePresentationState presentation = SpriteStates[id];
        // SelectingClip is raised while the frames resource is swapped and lowered in finally,
        // even if the assignment throws.
        presentation.SelectingClip = true;
        try
        {
          // Replacing the resource first gives Godot the valid replacement while its old current index is still in range.
          if (sprite.SpriteFrames != asset.Frames)
            sprite.SpriteFrames = asset.Frames;
        }
        finally
        {
          presentation.SelectingClip = false;
        }
      }
      // Precedence is (no prefix and not preserving) or no stored definition yet. For example, a
      // prefixed asset with preservePresentation true on an existing actor skips this block, while
      // any first assignment copies the presentation fields.
      if (prefix == "" && !preservePresentation || !CharacterDefinitions.ContainsKey(id))
      {
        // Keep live presentation state when it is preserved. Presets and prefixed costumes still own the
        // base presentation of an actor that has none yet.
        stored.ViewAxis = semantic.ViewAxis;
        stored.MirrorPositive = semantic.MirrorPositive;
        stored.GroundOrigin = semantic.GroundOrigin;
        stored.CameraFacing = semantic.CameraFacing;
        stored.PixelSize = semantic.PixelSize;
        stored.AnimationHz = semantic.AnimationHz;
        stored.Jump = semantic.Jump;
        // The drawing scale is reset to 1 here; CharacterFrameChanged replaces it only when a
        // sample declares its own scale.
        CharacterDrawingScales[id] = 1;
        CharacterRates[id] = stored.AnimationHz;
      }
      CharacterDefinitions[id] = stored;
      CharacterSprites[id] = sprite;
      _assignedCharacterAssets[id] = asset;
      // Billboarding, pixel size, nearest filtering and alpha discard are applied unless the
      // caller asked to keep the current presentation.
      if (!preservePresentation)
      {
        // The anchor marker, not the collision bounds, is the logical closest point of the actor.
        sprite.Billboard = BaseMaterial3D.BillboardModeEnum.Enabled;
        sprite.PixelSize = asset.Definition.PixelSize;
        sprite.TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest;
        sprite.AlphaCut = SpriteBase3D.AlphaCutMode.Discard;
        // The anchor shader rebuilds the model-view matrix from the inverse view with the model's
        // axis lengths, so the quad faces the camera. It then writes depth from the actor origin
        // shifted by depth_bias, so the whole sprite sorts at its anchor's depth.
        if (asset.AnchorDepthBias is float anchorBias)
        {
          // One shader is built per scene and shared; each actor gets its own cached material so
          // the bias can differ per actor.
          if (!SpriteShaders.ContainsKey("anchor"))
            SpriteShaders["anchor"] = new() { Code = DisplaySpace.WithFunctions(
              "shader_type spatial;render_mode unshaded,cull_disabled;" +
              "uniform sampler2D picture:source_color,filter_nearest;uniform float depth_bias=0.0;" +
              "void vertex(){MODELVIEW_MATRIX=VIEW_MATRIX*mat4(INV_VIEW_MATRIX[0]*length(MODEL_MATRIX[0].xyz)," +
              "INV_VIEW_MATRIX[1]*length(MODEL_MATRIX[1].xyz),INV_VIEW_MATRIX[2]*length(MODEL_MATRIX[2].xyz)," +
              "MODEL_MATRIX[3]);POSITION=PROJECTION_MATRIX*MODELVIEW_MATRIX*vec4(VERTEX,1.0);" +
              "vec4 anchor=VIEW_MATRIX*MODEL_MATRIX[3];anchor.z+=depth_bias;" +
              "vec4 projected=PROJECTION_MATRIX*anchor;POSITION.z=projected.z/projected.w*POSITION.w;}" +
              "void fragment(){vec4 c=texture(picture,UV);c.rgb=solderen_in(c.rgb);c*=COLOR;" +
              "if(c.a<0.5){discard;}ALBEDO=c.rgb;}") };
          if (!_spriteMaterials.TryGetValue((id, "anchor"), out ShaderMaterial? anchorMaterial))
            _spriteMaterials.Add((id, "anchor"), anchorMaterial = new() { Shader = SpriteShaders["anchor"] });
          anchorMaterial.SetShaderParameter(SpriteDepthBiasParameter, anchorBias);
          sprite.MaterialOverride = anchorMaterial;
        }
      }
      // Speed zero stops Godot from advancing frames on its own; AdvanceCharacterAnimation sets
      // every frame.
      sprite.SpeedScale = 0;
      // An unprefixed, unpreserved assignment restarts the actor at idle.4. Removing the playback
      // entry makes the next advance treat the clip as newly created, including its tick-zero
      // cues.
      if (prefix == "" && !preservePresentation)
      {
        SpriteStates[id].Visible = true;
        SpriteStates[id].IdleAnimation = null;
        AnimationStates.Remove(id);
        SpritePresentationState presentation = SpriteStates[id];
        presentation.Clip = "idle.4";
        presentation.SelectingClip = true;
        // The clip table may map idle.4 to a different animation name in the frames resource;
        // without an entry the literal name is played.
        try { sprite.Play(CharacterClips[id].TryGetValue("idle.4", out var start) ? start.Name : (StringName)"idle.4"); }
        finally { presentation.SelectingClip = false; }
      }
      if (!ActorBounds.ContainsKey(id))
        ActorBounds.Add(id, new ActorBoundsState());
      // The pose is prepared before CharacterFrameChanged so the recomputed drawing applies to the
      // prepared sprite.
      _presentation?.PreparePresentationPose(sprite, true);
      CharacterFrameChanged(id);
      // A nonzero clip option means a clipped style is active and is applied again to the new
      // sprite.
      if (_spriteClips.GetValueOrDefault(id).Option != 0)
      {
        Error styled = ApplySpriteStyle(id, ClippedSpriteStyle);
        if (styled != Error.Ok)
          return styled;
      }
      // Apply the current animation clock immediately so the first presented frame is already correct.
      return AdvanceCharacterAnimation(id, 0);
    }
    /// <summary>
    /// Warms each blend style by drawing every listed actor with it. Any unknown actor or missing
    /// sprite returns DoesNotExist before anything is moved. A headless display server skips the
    /// work.
    /// </summary>
    public async Task<Error> PrepareSpriteMaterials(IEnumerable<string> actorIds)
    {
      if (DisplayServer.GetName() == "headless")
        return Error.Ok;
      // Each entry snapshots what the warm-up overwrites: position, both visibilities, the
      // material override, and the current blend and tint (white when untinted).
      var drawings = new List<(string Id, Node3D Placement, AnimatedSprite3D Sprite, Vector3 Position, bool PlacementVisible, bool SpriteVisible, Material? Material, (string Blend, SpriteColor Color) Style)>();
      foreach (string actor in actorIds)
      {
        if (!Actors.TryGetValue(actor, out Node3D? placement) || !CharacterSprites.TryGetValue(actor, out AnimatedSprite3D? sprite))
          return Error.DoesNotExist;
        drawings.Add((actor, placement, sprite, placement.Position, placement.Visible, sprite.Visible, sprite.MaterialOverride,
          (SpriteStates[actor].Blend, SpriteTints.GetValueOrDefault(actor)?.Value ?? SpriteColor.White)));
      }
      try
      {
        // Native Godot initializes material state during draw, not while it merely holds a parameter or shader resource.
        // Draw each shared style once at the camera target. Alpha zero makes each draw invisible, and the second frame waits
        // past the first translucent sort. The preview transform and visibility are restored afterwards.
        foreach (string blend in new[] { "mix", "add", "subtract" })
        {
          foreach (var drawing in drawings)
          {
            drawing.Placement.Position = CameraTarget;
            drawing.Placement.Visible = true;
            drawing.Sprite.Visible = true;
            Error styled = ApplySpriteStyle(drawing.Id, new SpriteStyle { Blend = blend, Color = new SpriteColor(0, 0, 0, 0) });
            if (styled != Error.Ok)
              return styled;
          }
          // Two post-draw signals are awaited per blend. After them the scene may have been freed,
          // so validity is checked before the next blend.
          await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
          await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
          // Returning here still runs the finally block, which restores whatever actors remain
          // valid.
          if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
            return Error.Unavailable;
        }
        return Error.Ok;
      }
      finally
      {
        // Styles are restored only for actors this field still holds.
        foreach (var restored in drawings)
        {
          if (GodotObject.IsInstanceValid(restored.Placement) && GodotObject.IsInstanceValid(restored.Sprite))
          {
            // The saved style is reapplied only while this scene is valid and still holds the
            // actor; placement and sprite values are restored whenever both nodes are valid.
            if (GodotObject.IsInstanceValid(this) && Actors.ContainsKey(restored.Id))
              ApplySpriteStyle(restored.Id, new SpriteStyle { Blend = restored.Style.Blend, Color = restored.Style.Color });
            restored.Placement.Position = restored.Position;
            restored.Placement.Visible = restored.PlacementVisible;
            restored.Sprite.Visible = restored.SpriteVisible;
            // The saved override is assigned after the style call, so it is the material that
            // remains afterwards.
            restored.Sprite.MaterialOverride = restored.Material;
          }
        }
      }
    }
    /// <summary>
    /// Advances an actor's clip clock by seconds of real time. Non-finite or negative time, or an
    /// actor without a sprite, returns InvalidParameter. A stopped actor is left unchanged and
    /// reports Ok.
    /// </summary>
    public Error AdvanceCharacterAnimation(string id, double seconds)
    {
      if (!double.IsFinite(seconds) || seconds < 0 || !CharacterSprites.TryGetValue(id, out AnimatedSprite3D? sprite))
        return Error.InvalidParameter;
      if (_stoppedVisualActors.Contains(id))
        return Error.Ok;

      // A recently created actor has no playback entry until its first advance. Use the state that was last selected.
      bool created = !AnimationStates.TryGetValue(id, out var playback);
      string clip = created ? SpriteStates[id].Clip : playback.Clip;
      // Each clip holds cumulative end ticks per frame in Frames, so Frames[^1] is the clip
      // length. Start is the tick a loop returns to, Heights gives a vertical offset per tick, and
      // Cues are tick-stamped commands or markers.
      if (!CharacterClips.TryGetValue(id, out Dictionary<string, (int[] Frames, float[] Heights, AnimationCue[] Cues, int Repeat, StringName Name, bool Hold, int Start)>? clips) ||
          !clips.TryGetValue(clip, out var scheduled) || scheduled.Frames.Length == 0)
        return Error.InvalidData;
      if (created)
        playback = (clip, 0, false);
      if (playback.Done)
        return Error.Ok;
      if (created)
      {
        AnimationStates[id] = playback;
        SpriteStates[id].LastMarker = "";
        // Beat zero takes effect when the actor first enters the map.
        foreach (AnimationCue cue in scheduled.Cues)
          if (cue.Tick == 0)
          {
            if (cue.Command is CharacterCue immediate)
            {
              Error immediateError = ApplyCharacterCue(immediate, id);
              if (immediateError != Error.Ok)
                return immediateError;
            }
            else
            {
              SpriteStates[id].LastMarker = cue.Name;
              AnimationMarker?.Invoke(id, cue.Name);
            }
          }
      }

      // After creation, a tick-zero cue may have stored a different clip. Any later advance starts
      // from the stored entry, so the clips match.
      if (AnimationStates.TryGetValue(id, out var current) && current.Clip != playback.Clip)
      {
        playback.Clip = current.Clip;
        if (!clips.TryGetValue(playback.Clip, out scheduled) || scheduled.Frames.Length == 0)
          return Error.InvalidData;
      }

      if (scheduled.Hold)
      {
        playback.Done = true;
        AnimationStates[id] = playback;
        // A held clip finishes at once and stays on frame zero; the Done flag keeps later advances
        // from repeating the finish.
        sprite.Frame = 0; // A held clip shows frame zero.
        FinishActorAnimation(id, ActorAnimationEnd.Finished);
        return Error.Ok;
      }

      // A zero-length step only shows frame zero for a new playback entry. SetCharacter relies on
      // this for its first frame.
      if (seconds == 0 && created)
      {
        sprite.Frame = 0;
        return Error.Ok;
      }
      if (seconds == 0)
        return Error.Ok;

      // SpriteFrames may loop a clip it was explicitly asked to play once, so avoid an extra AnimatedSprite3D period read.
      bool loop = sprite.SpriteFrames.GetAnimationLoopMode(scheduled.Name) != Animation.LoopModeEnum.None;
      // A looping single frame without cues or heights only resets the vertical offset. Its tick
      // is not advanced.
      if (scheduled.Frames.Length == 1 && loop && scheduled.Cues.Length == 0 && scheduled.Heights.Length == 0)
      {
        Vector3 pinnedPosition = sprite.Position;
        pinnedPosition.Y = 0;
        sprite.Position = pinnedPosition;
        return Error.Ok;
      }
      int last = scheduled.Frames[^1], previous = (int)playback.Tick;
      // The tick advances by seconds times the actor's time scale (default 1) times its rate
      // (default PresentationHz). For example, tick 2 plus 0.5 s at scale 1 and rate 12 gives 8.
      double target = playback.Tick + seconds * ActorTimeScales.GetValueOrDefault(id, 1) * CharacterRates.GetValueOrDefault(id, PresentationHz);
      // Visit every scheduled beat crossed this step. A one-frame clip still sees cues even though its sprite frame
      // cannot advance.
      for (double cueTarget = target; ; cueTarget = scheduled.Start + cueTarget - last)
      {
        // Cues fire for ticks in (previous, end]. For example, with Start 0, length 12, previous
        // 10 and target 15, the first pass fires ticks 11 and 12. The wrap then sets cueTarget to
        // 3 and previous to -1, firing ticks 0 through 3.
        int end = (int)Math.Min(last, cueTarget);
        foreach (AnimationCue cue in scheduled.Cues)
          if (cue.Tick > previous && cue.Tick <= end)
          {
            if (cue.Command is CharacterCue command)
            {
              Error cueError = ApplyCharacterCue(command, id);
              if (cueError != Error.Ok)
                return cueError;
            }
            else
            {
              SpriteStates[id].LastMarker = cue.Name;
              AnimationMarker?.Invoke(id, cue.Name);
            }
          }
        if (!loop || cueTarget < last)
          break;
        previous = scheduled.Start - 1;
      }
      // A cue command may redirect the same elapsed period to another clip.
      if (AnimationStates.TryGetValue(id, out var changed) && changed.Clip != playback.Clip)
      {
        playback.Clip = changed.Clip;
        if (!clips.TryGetValue(playback.Clip, out scheduled) || scheduled.Frames.Length == 0)
          return Error.InvalidData;
        // The new clip's length and loop mode replace the old ones before the target is wrapped or
        // clamped.
        last = scheduled.Frames[^1];
        loop = sprite.SpriteFrames.GetAnimationLoopMode(scheduled.Name) != Animation.LoopModeEnum.None;
      }
      if (target >= last)
      {
        if (loop)
          target = scheduled.Start + (target - scheduled.Start) % (last - scheduled.Start);
        else
        {
          // Godot treats animation length and its final frame independently. Hold just before the exclusive length.
          target = last - 1e-4;
          playback.Done = true;
        }
      }
      playback.Tick = target;
      AnimationStates[id] = playback;
      // Searching for the next whole tick finds the frame whose end tick exceeds it. With Frames
      // [4, 8, 12], target 5.5 searches 6 and misses, and the insertion point selects frame 1.
      // Target 3.9 searches 4, hits index 0, and shows frame 0.
      int index = Array.BinarySearch(scheduled.Frames, (int)target + 1);
      if (index < 0)
        index = ~index;
      else
        while (index > 0 && scheduled.Frames[index - 1] == scheduled.Frames[index])
          index--;
      if (index < scheduled.Frames.Length)
        sprite.Frame = index;
      Vector3 position = sprite.Position;
      // An active player jump owns the sprite's vertical displacement.
      position.Y = scheduled.Heights.Length != 0 && (id != PlayerId || !PlayerJump.Active)
        ? scheduled.Heights[Math.Min((int)target, scheduled.Heights.Length - 1)]
        : 0;
      sprite.Position = position;
      // Finishing is reported after the final frame and height are set, only once the clamp above
      // has marked the playback done.
      if (playback.Done)
        FinishActorAnimation(id, ActorAnimationEnd.Finished);
      return Error.Ok;
    }
    /// <summary>
    /// Returns true with a zero offset when the drawing declares no anchors, and false for a
    /// negative or out-of-range index or an actor without a current drawing.
    /// </summary>
    public bool TryGetDrawingAnchor(string actor, int index, out Vector3 offset)
    {
      offset = default;
      if (index < 0)
        return false;
      // The depth bound keeps a malformed attachment cycle from spinning indefinitely while still following
      // an arbitrary-depth hierarchy.
      for (int depth = 0; depth < Actors.Count; depth++)
      {
        if (!Actors.TryGetValue(actor, out Node3D? placement))
          return false;
        // A hidden actor with an attachment defers to its target, so the anchor comes from
        // whatever the attachment chain finally shows.
        if (!placement.Visible && ActorAttachments.TryGetValue(actor, out var attachment))
        {
          actor = attachment.Target;
          continue;
        }
        if (!CharacterSprites.TryGetValue(actor, out AnimatedSprite3D? sprite) ||
            !CurrentCharacterFrames.TryGetValue(actor, out CharacterDrawing? drawing))
          return false;
        if (drawing.Anchors is null)
          return true;
        if ((uint)index >= drawing.Anchors.Length)
          return false;
        var local = drawing.Anchors[index];
        Vector3 visualBase = SpriteStates[actor].Scale;
        // The local anchor is scaled by the presentation scale, and X is negated when the
        // transform is mirrored.
        offset = new Vector3(local.X * visualBase.X * (SpriteStates[actor].MirroredTransform ? -1 : 1),
          local.Y * visualBase.Y, 0);
        float action = drawing.AnchorQuantum;
        // Truncation snaps toward zero to a multiple of the quantum. For example, X 7.3 with
        // quantum 2 becomes 6, and -7.3 becomes -6.
        if (action > 0)
          offset = new Vector3((float)Math.Truncate(offset.X / action) * action,
            (float)Math.Truncate(offset.Y / action) * action, 0);
        return true;
      }
      return false;
    }
    /// <summary>
    /// Returns the drawing of the first visible or unattached actor in the chain, and null for an
    /// unknown actor or when the hop limit runs out.
    /// </summary>
    public CharacterDrawing? GetPresentedActorDrawing(string actor)
    {
      // Follow the same attachment path used by anchor lookup: a hidden attached actor presents its target's drawing.
      for (int depth = 0; depth < Actors.Count; depth++)
      {
        if (!Actors.TryGetValue(actor, out Node3D? placement))
          return null;
        if (placement.Visible || !ActorAttachments.TryGetValue(actor, out var attachment))
          return CurrentCharacterFrames.GetValueOrDefault(actor);
        actor = attachment.Target;
      }
      return null;
    }
    public float GetRigDrawingHeight(string actor)
    {
      // A missing or hidden rig contributes no height.
      return Rigs.TryGetValue(actor, out RigInstance? rig) && rig.Visible ? rig.CurrentDrawingHeight : 0;
    }
    /// <summary>
    /// Rebuilds the actor's current drawing from its selected clip and sprite frame. A frame
    /// without a matching sample leaves no current drawing and only refreshes the layers.
    /// </summary>
    public void CharacterFrameChanged(string id)
    {
      CurrentCharacterFrames.Remove(id);
      var sprite = CharacterSprites[id];
      CharacterDefinition semantic = CharacterDefinitions[id];
      string clip = SpriteStates[id].Clip;
      // A playback entry for another clip is dropped, so the next advance restarts the selected
      // clip as newly created.
      if (AnimationStates.TryGetValue(id, out var cursor) && cursor.Clip != clip)
        AnimationStates.Remove(id);
      if (!semantic.Animations.TryGetValue(clip, out CharacterSample[]? samples) || sprite.Frame >= samples.Length)
      {
        RefreshSpriteLayers(id);
        return;
      }
      var sample = samples[sprite.Frame];
      var drawing = sample.Drawing;
      CurrentCharacterFrames[id] = drawing;
      // The direction mirror and the sample's own X flip cancel when both are set.
      sprite.FlipH = SpriteStates[id].DirectionMirror != sample.FlipX;
      sprite.FlipV = sample.FlipY;
      var texture = sprite.SpriteFrames.GetFrameTexture(CharacterClips[id][clip].Name, sprite.Frame);
      // Density is texture pixels per declared drawing pixel. For example, a 64-pixel texture
      // declared 32 wide gives 2, which halves the pixel size and doubles the offset in texture
      // pixels, so the world size stays the same.
      float artDensity = drawing.Size is Vector2 declaredSize ? texture.GetWidth() / declaredSize.X : 1;
      // A sample's scale persists for later frames until another sample sets one or SetCharacter
      // resets it to 1.
      if (sample.Scale is float sourceScale)
        CharacterDrawingScales[id] = sourceScale;
      // A declared drawing size defines the bitmap-frame density: widening a central strip must not re-scale the actor.
      sprite.PixelSize = semantic.PixelSize * CharacterDrawingScales.GetValueOrDefault(id, 1) / artDensity;
      // The drawing offset locates its animation anchor. A ground origin keeps at least half the frame height above it.
      float offsetX = drawing.Offset.X,
        verticalCenter = drawing.Offset.Y;
      if (semantic.GroundOrigin)
        verticalCenter = Math.Max(verticalCenter, (drawing.Size ?? new Vector2(0, texture.GetHeight())).Y / 2);
      sprite.Offset = new Vector2(sprite.FlipH ? -offsetX : offsetX, sprite.FlipV ? -verticalCenter : verticalCenter) * artDensity;
      float frameHeight = drawing.Size?.Y ?? texture.GetHeight();
      // Every possible mirror/flip combination maps +Y to the drawing's upper edge.
      foreach (string spriteBlend in SpriteBlendNames)
      {
        if (_spriteMaterials.TryGetValue((id, spriteBlend), out var spriteMaterial))
        {
          spriteMaterial.SetShaderParameter(SpriteClipSideParameter, _spriteClips.GetValueOrDefault(id).Option);
          spriteMaterial.SetShaderParameter(SpriteClipHeightParameter, _spriteClips.GetValueOrDefault(id).Height);
          // The clip frame is a start and a signed height, whose sign follows FlipV, so clip side
          // and height keep referring to the same drawing edge.
          spriteMaterial.SetShaderParameter(SpriteClipFrameParameter, sprite.FlipV
            ? new Vector2(drawing.Offset.Y + frameHeight / 2, -frameHeight)
            : new Vector2(-drawing.Offset.Y - frameHeight / 2, frameHeight));
        }
      }
      if (sprite.MaterialOverride is ShaderMaterial material)
      {
        // The frame texture goes directly to the material's picture parameter, because an override
        // material does not sample the sprite's own texture.
        RenderingServer.MaterialSetParam(material.GetRid(), SpritePictureParameter, texture.GetRid());
        SpritePresentationState presentation = SpriteStates[id];
        presentation.StripWidth = texture.GetWidth() * sprite.PixelSize;
        presentation.StripCenter = sprite.Offset.X * sprite.PixelSize;
        material.SetShaderParameter(SpriteStripWidthParameter, presentation.RepeatX > 1 ? presentation.StripWidth : 0);
        material.SetShaderParameter(SpriteStripCenterParameter, presentation.StripCenter);
        // A repeated strip extends beyond the sprite's own bounds, so only then widen the cull margin.
        sprite.ExtraCullMargin = presentation.RepeatX > 1 ? presentation.RepeatX * presentation.StripWidth * presentation.Scale.Length() : 0;
      }
      RefreshSpriteLayers(id);
    }
    /// <summary>
    /// On predelete only, owned Godot resources are disposed and every wait pool, free list and
    /// lookup table is emptied, with queue heads and tails set back to -1.
    /// </summary>
    public override void _Notification(int what)
    {
      if (what == NotificationPredelete)
      {
        ParticleRandom.Dispose();
        _screenWhiteTexture?.Dispose();
        _screenWhiteTexture = null;
        foreach (CanvasItemMaterial material in _screenBlendMaterials.Values)
          material.Dispose();
        _screenBlendMaterials.Clear();
        // Shader materials are disposed before their Shader resources.
        foreach (ShaderMaterial material in _spriteMaterials.Values)
          material.Dispose();
        foreach (Shader shader in SpriteShaders.Values)
          shader.Dispose();
        _spriteMaterials.Clear();
        SpriteShaders.Clear();
        _blankSpritePicture?.Dispose();
        _blankSpritePicture = null;
        foreach (SpritePresentationState presentation in SpriteStates.Values)
        {
          presentation.MotionLineMesh?.Dispose();
          foreach (StandardMaterial3D material in presentation.MotionLineMaterials)
            material.Dispose();
        }
        CurrentCharacterFrames.Clear();
        SpriteTints.Clear();
        SpriteStates.Clear();
        CameraFrame.Reset();
        CameraFit = null;
        Array.Clear(CameraTracks);
        _cameraTrackWaits.Clear();
        _cameraWaits.Clear();
        _cameraWaitAddresses.Clear();
        _cameraWaitCompletions.Clear();
        Array.Clear(_actorConditions);
        _actorConditionAddresses.Clear();
        _actorConditionCompletions.Clear();
        _actorConditions = Array.Empty<ActorConditionWait>();
        _freeActorConditions = Array.Empty<int>();
        _actorConditionCount = _freeActorConditionCount = 0;
        _actorConditionHead = _actorConditionTail = -1;
        _actorTransformStates.Clear();
        ActorTransformTracks.Clear();
        _attachmentStates.Clear();
        ActorAttachments.Clear();
        _orderedAttachments.Clear();
        Array.Clear(_rigWaits);
        _rigWaits = [];
        _freeRigWaits = [];
        _freeRigWaitCount = 0;
        _rigWaitAddresses.Clear();
        _rigCompletions.Clear();
        Array.Clear(_distortionWaits);
        _distortionWaits = [];
        _freeDistortionWaits = [];
        _freeDistortionWaitCount = 0;
        _distortionWaitTail = _distortionWaitHead = -1;
        _distortionWaitAddresses.Clear();
        _distortionCompletions.Clear();
        _distortionMeshes.Clear();
        RigPoseTransitions.Clear();
        RigSequences.Clear();
        RigRootMotion.Clear();
        Rigs.Clear();
        _rigBanks.Clear();
        _actorDeformations.Clear();
        _actorShadows.Clear();
        _spriteClips.Clear();
        foreach ((ArrayMesh Mesh, string _) in _roundedModels.Values)
          Mesh.Dispose();
        _roundedModels.Clear();
        ClearModelFragments();
        foreach (TextureStripSurface surface in _textureStripSurfaces.Values)
        {
          surface.Texture.Dispose();
          surface.Canvas.Dispose();
        }
        _textureStripSurfaces.Clear();
        TextureStripFilter = null;
        _textureStrips.Clear();
        _texturePatches.Clear();
        ActivePanorama = ActiveGradient = null;
        BackdropEnabled = false;
        ParticleEffects.Clear();
        _particleGroups = new ParticleEffect[0, 0];
        _freeParticleGroups = [];
        _particleGroupBanks = [];
        _freeParticleCount = 0;
        _particlesOnDemand = false;
        foreach (ShaderMaterial material in _particleMaterials.Values)
          material.Dispose();
        foreach (Shader shader in _particleShaders.Values)
          shader.Dispose();
        _particleMaterials.Clear();
        _particleShaders.Clear();
        ParticleShapes.Clear();
        ActorMotion.Clear();
        _actorMotionStates.Clear();
        // These are every asset SetCharacter registered, composed ones included.
        foreach (CharacterAsset asset in CharacterAssets)
          asset.Dispose();
        CharacterAssets.Clear();
        SharedCharacterFrames.Clear();
        CharacterClips.Clear();
        CharacterDefinitions.Clear();
        _assignedCharacterAssets.Clear();
        _composedCharacterAssets.Clear();
        _filteredCharacterAssets.Clear();
      }
    }
    /// <summary>
    /// Makes an existing actor the player on a walk surface. A non-negative layerIndex replaces the
    /// layer argument and records the actor's walkmesh index. An out-of-range index returns
    /// InvalidData before anything changes.
    /// </summary>
    public Error AttachPlayer(string id, WalkSurface layer, int layerIndex = -1, bool requireSurface = true)
    {
      if (!Actors.ContainsKey(id))
        return Error.DoesNotExist;
      if (layerIndex >= 0)
      {
        if (layerIndex >= WalkmeshLayers.Length)
          return Error.InvalidData;
        layer = WalkmeshLayers[layerIndex];
        ActorWalkmeshes[id] = layerIndex;
      }
      // Movement is prepared before PlayerId changes, so a failure leaves the previous player in
      // place.
      Error prepared = PrepareActorMovement(id);
      if (prepared != Error.Ok)
        return prepared;
      PlayerId = id;
      WalkLayer = layer;
      var probe = SurfacePosition(Actors[id].Position);
      if (!probe.Ok)
      {
        // A controlled actor's acquired layer is authoritative even when the new surface probe is temporarily unavailable.
        PlayerTriangle = -1;
        // The player and layer stay assigned with no triangle; the failure is reported only when a
        // surface is required.
        return requireSurface ? Error.InvalidData : Error.Ok;
      }
      // A successful probe snaps the actor onto the surface and records the triangle it found.
      Actors[id].Position = probe.Position;
      PlayerTriangle = probe.Triangle;
      return Error.Ok;
    }
}
