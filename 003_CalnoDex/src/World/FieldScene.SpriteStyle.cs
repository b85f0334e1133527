/*
 * Part of FieldScene that drives per-actor sprite presentation and several texture animations. A
 * sprite style is applied by writing the fields it sets into the actor's presentation state and
 * tint, then pushing the values into the actor's shader material. Layered drawings are then
 * chained behind that material as extra passes. Texture strips copy new source pixels into a
 * drawing and can push filtered pixels to a surface texture. Texture patches bind replacement
 * albedo textures to materials for later swapping. Flipbooks blit strip frames into shared base
 * images each presentation tick and upload only the textures that changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using Godot;

namespace CalnoDex.World
{
    public partial class FieldScene : Node3D
    {
        /// <summary>
        /// Each style field that is null leaves the matching setting alone. The early returns do
        /// not roll back work already done, so a rejected MotionLineToActor or blend name still
        /// leaves the earlier facing, mirror, repeat and motion-line settings in place.
        /// </summary>
        public Error ApplySpriteStyle(string actorId, SpriteStyle style)
        {
            if (!style.IsValid) return Error.InvalidData;
            // Poses are restored and marked dirty before the actor lookup, so even a call that
            // ends in DoesNotExist has this effect.
            _presentation?.RestorePresentationPoses();
            _presentationDirty = true;
            if (!CharacterSprites.TryGetValue(actorId, out var spriteNode)) return Error.DoesNotExist;
            // The presentation state is created the first time an actor is styled and reused after
            // that.
            if (!SpriteStates.TryGetValue(actorId, out var state))
            {
                state = new SpritePresentationState(this, actorId, spriteNode);
                SpriteStates.Add(actorId, state);
            }
            // All three copy sources are resolved before anything is written, so an unknown source
            // actor returns before any facing, scale or angle change.
            ActorAppearance? copiedFacing = null, copiedScale = null, copiedAngle = null;
            if (style.FacingFromActor != null)
            {
                if (!TryGetActorAppearance(style.FacingFromActor, out var source))
                    return Error.DoesNotExist;
                copiedFacing = source;
            }
            if (style.ScaleFromActor != null)
            {
                if (!TryGetActorAppearance(style.ScaleFromActor, out var source))
                    return Error.DoesNotExist;
                copiedScale = source;
            }
            if (style.AngleFromActor != null)
            {
                if (!TryGetActorAppearance(style.AngleFromActor, out var source))
                    return Error.DoesNotExist;
                copiedAngle = source;
            }
            // A copied facing writes the mirror into both the shared mirror table and the state,
            // then redraws the current frame.
            if (copiedFacing is ActorAppearance facing)
            {
                ActorSpriteMirrors[actorId] = facing.DirectionMirror;
                state.DirectionMirror = facing.DirectionMirror;
                state.TransformMirror = facing.Mirrored;
                CharacterFrameChanged(actorId);
            }
            // This runs after the copied facing, so if both are set, the heading wins by dropping
            // the mirror entry.
            if (style.FacingFromHeading) { ActorSpriteMirrors.Remove(actorId); UpdateCharacterDirection(actorId, false); }
            if (style.TransformMirror is bool mirror) state.TransformMirror = mirror;
            if (style.ScaleBeforeRotation is bool scaleFirst) state.ScaleBeforeRotation = scaleFirst;
            if (style.WorldSpace is bool worldSpace)
            {
                state.WorldSpace = worldSpace;
            }
            // Setting RepeatX restarts the strip from the actor's current position with zero
            // travel.
            if (style.RepeatX is int repeat) { state.RepeatX = repeat; state.StripOrigin = Actors[actorId].Position; state.StripTravel = 0d; }
            if (style.StripQuantum is float stripQuantum) state.StripQuantum = stripQuantum;
            if (style.StripSpeed is float stripSpeed) state.StripSpeed = stripSpeed;
            // Visibility is reapplied with the unchanged Visible flag so that the visibility path
            // runs again under the new duration.
            if (style.MotionLineSeconds is float duration)
            {
                state.MotionLineSeconds = duration;
                SetCharacterVisibility(actorId, state.Visible);
            }
            if (style.MotionLineToActor is string attachment)
            {
                // An empty name clears the target. A non-empty name must be a different, existing
                // actor, so naming the actor itself returns DoesNotExist.
                if (attachment.Length > 0 && (attachment == actorId || !Actors.ContainsKey(attachment)))
                    return Error.DoesNotExist;
                state.MotionLineTarget = attachment.Length == 0 ? null : attachment;
                state.PrepareMotionLine();
                SetCharacterVisibility(actorId, state.Visible);
            }
            if (style.MotionLineQuantum is float motionQuantum) state.MotionLineQuantum = motionQuantum;
            if (style.MotionLineReferenceHeight is float referenceHeight) state.MotionLineReferenceHeight = referenceHeight;
            // The blend falls back to the stored blend and must be one of the three names,
            // otherwise InvalidData is returned.
            string blend = style.Blend ?? state.Blend;
            if (blend is not ("mix" or "add" or "subtract")) return Error.InvalidData;
            // blendChanged is true on the first styling, when another material has replaced the
            // override, or when the blend name differs. While it is true, every shader parameter
            // below is re-sent, because the newly assigned material may hold stale values.
            bool blendChanged = state.Material == null || spriteNode.MaterialOverride != state.Material || state.Blend != blend;
            // Each actor needs a material prepared for every blend. Without one the call returns
            // Unconfigured and leaves the override and the stored blend as they were.
            if (!_spriteMaterials.TryGetValue((actorId, blend), out var material)) return Error.Unconfigured;
            if (blendChanged)
            {
                spriteNode.MaterialOverride = material;
                state.Material = material;
                state.Blend = blend;
            }
            // From here on, the override is treated as a ShaderMaterial.
            var shader = (ShaderMaterial)spriteNode.MaterialOverride;
            if (style.RenderPriority is int priority) state.RenderPriority = priority;
            if (blendChanged || style.RenderPriority != null) shader.RenderPriority = state.RenderPriority;
            if (blendChanged || style.ScaleBeforeRotation != null) shader.SetShaderParameter(SpriteScaleBeforeRotationParameter, state.ScaleBeforeRotation);
            if (blendChanged || style.WorldSpace != null) shader.SetShaderParameter(SpriteWorldSpaceParameter, state.WorldSpace);
            if (blendChanged || style.RepeatX != null) { shader.SetShaderParameter(SpriteRepeatXParameter, (float)state.RepeatX); CharacterFrameChanged(actorId); }
            if (style.TintBypass is bool tintBypass) state.TintBypass = tintBypass;
            if (blendChanged || style.TintBypass != null) shader.SetShaderParameter(SpriteTintBypassMeta, state.TintBypass);
            // The tint starts from style.Color or the stored tint, and then per-channel overrides
            // apply. The delta is clamped to [Minimum, Maximum], but only for the colour channels,
            // not opacity. For example, red 0.8 plus delta 0.5 with a maximum of 1 gives 1.0.
            if (blendChanged || style.Color != null || style.ColorDelta != null || style.Red != null || style.Green != null || style.Blue != null || style.Opacity != null)
            {
                if (!SpriteTints.TryGetValue(actorId, out var tint)) { tint = new SpriteTint(); SpriteTints.Add(actorId, tint); }
                var start = style.Color ?? tint.Value;
                double red = style.Red ?? start.Red, green = style.Green ?? start.Green, blue = style.Blue ?? start.Blue;
                double opacity = style.Opacity ?? start.Alpha;
                if (style.ColorDelta is SpriteColor delta)
                {
                    red = Math.Clamp(red + delta.Red, style.Minimum, style.Maximum);
                    green = Math.Clamp(green + delta.Green, style.Minimum, style.Maximum);
                    blue = Math.Clamp(blue + delta.Blue, style.Minimum, style.Maximum);
                }
                tint.Value = new SpriteColor(red, green, blue, opacity);
                shader.SetShaderParameter(SpriteTintMeta, tint.Value.Drawing);
            }
            // Unset second-tint channels keep their previous values, and the second tint's alpha
            // is fixed at 1.
            if (blendChanged || style.SecondRed != null || style.SecondGreen != null || style.SecondBlue != null)
            {
                if (!SpriteTints.TryGetValue(actorId, out var tint)) { tint = new SpriteTint(); SpriteTints.Add(actorId, tint); }
                var second = tint.Second;
                tint.Second = new SpriteColor(style.SecondRed ?? second.Red, style.SecondGreen ?? second.Green, style.SecondBlue ?? second.Blue, 1d);
                shader.SetShaderParameter(SpriteSecondTintParameter, tint.Second.Drawing);
            }
            // The picture parameter is set straight on the material's RID with the texture of the
            // current clip frame.
            if (blendChanged) RenderingServer.MaterialSetParam(shader.GetRid(), SpritePictureParameter, spriteNode.SpriteFrames.GetFrameTexture(CharacterClips[actorId][state.Clip].Name, spriteNode.Frame).GetRid());
            // Scale is recomputed on every call. The base is the copied actor's scale or the
            // stored scale, a uniform Scale replaces it, and the deltas are added. The node gets
            // absolute values and the shader gets the signs, so X = -2 becomes node scale 2 with
            // sign -1.
            var scaleSource = copiedScale is ActorAppearance sourceScale ? sourceScale.Scale : state.Scale;
            var nextScale = style.Scale is float scale ? Vector3.One * scale : scaleSource;
            nextScale += new Vector3((float)(style.ScaleXDelta ?? 0), (float)(style.ScaleYDelta ?? 0), (float)(style.ScaleZDelta ?? 0));
            state.Scale = nextScale;
            spriteNode.Scale = nextScale.Abs();
            shader.SetShaderParameter(SpriteScaleSignParameter, new Vector3(Math.Sign(nextScale.X), Math.Sign(nextScale.Y), Math.Sign(nextScale.Z)));
            // Angle is Z and tilt is X/Y of the source vector. When MirrorAngle is set and the
            // transform is mirrored, both absolute values and deltas are negated. For example,
            // Angle 30 with AngleDelta 5 becomes -35.
            if (blendChanged || copiedAngle != null || style.Angle != null || style.AngleDelta != null || style.AngleX != null || style.AngleXDelta != null || style.AngleY != null || style.AngleYDelta != null)
            {
                var angleSource = copiedAngle is ActorAppearance sourceAngle ? sourceAngle.Angles : new Vector3(state.Tilt.X, state.Tilt.Y, state.Angle);
                float angle = angleSource.Z;
                var tilt = new Vector2(angleSource.X, angleSource.Y);
                float sign = style.MirrorAngle && state.MirroredTransform ? -1f : 1f;
                angle = (float)(style.Angle == null ? angle : style.Angle.Value * sign) + (float)((style.AngleDelta ?? 0) * sign);
                tilt.X = (float)(style.AngleX == null ? tilt.X : style.AngleX.Value * sign) + (float)((style.AngleXDelta ?? 0) * sign);
                tilt.Y = (float)(style.AngleY == null ? tilt.Y : style.AngleY.Value * sign) + (float)((style.AngleYDelta ?? 0) * sign);
                state.Angle = angle;
                state.Tilt = tilt;
                shader.SetShaderParameter(SpriteAngleParameter, angle);
                shader.SetShaderParameter(SpriteTiltParameter, tilt);
            }
            if (style.PivotFromDrawingAnchor is int anchor)
            {
                if (!TryGetDrawingAnchor(actorId, anchor, out var point)) return Error.DoesNotExist;
                // The anchor point is divided by scale to get an unscaled pivot, so anchor (4,6)
                // at scale (2,3) gives (2,2). A zero scale axis yields 0 instead of dividing.
                state.Pivot = new Vector2(state.Scale.X == 0 ? 0f : point.X / state.Scale.X, state.Scale.Y == 0 ? 0f : point.Y / state.Scale.Y);
            }
            // An explicit Pivot is applied after the anchor, so it wins when both are given.
            if (style.Pivot is Vector2 suppliedPivot) state.Pivot = suppliedPivot;
            if (blendChanged || style.Pivot != null || style.PivotFromDrawingAnchor != null) shader.SetShaderParameter(SpritePivotParameter, state.Pivot);
            // This runs after the angle block and overrides it. The angle is the elevation,
            // atan2(y, horizontal length), and the tilt's Y is the negated heading atan2(z, x). An
            // actor with no motion entry uses zero velocity, which gives angle 0.
            if (style.AlignVelocity3D)
            {
                var velocity = ActorMotion.GetValueOrDefault(actorId)?.Velocity ?? Vector3.Zero;
                state.Angle = Mathf.Atan2(velocity.Y, new Vector2(velocity.X, velocity.Z).Length());
                state.Tilt = new Vector2(0, -Mathf.Atan2(velocity.Z, velocity.X));
                shader.SetShaderParameter(SpriteAngleParameter, state.Angle);
                shader.SetShaderParameter(SpriteTiltParameter, state.Tilt);
            }
            // This comes after the 3D case, so when both flags are set it replaces only the angle
            // with the planar atan2(y, x) and keeps the 3D tilt. Velocity (1,1,0) gives π/4.
            if (style.AlignVelocity)
            {
                var velocity = ActorMotion.GetValueOrDefault(actorId)?.Velocity ?? Vector3.Zero;
                float angle = Mathf.Atan2(velocity.Y, velocity.X);
                state.Angle = angle;
                shader.SetShaderParameter(SpriteAngleParameter, angle);
            }
            if (style.DepthFromActor is string sourceActor)
            {
                // A depth-source failure returns after every earlier change has already been
                // applied.
                var depthError = SetSpriteDepthSource(actorId, sourceActor);
                if (depthError != Error.Ok) return depthError;
            }
            if (style.DrawLayers is bool drawLayers) state.DrawLayers = drawLayers;
            // Layers are rebuilt on every successful call, because blend, tint or priority may
            // have changed.
            RefreshSpriteLayers(actorId);
            return Error.Ok;
        }

        /// <summary>
        /// Names are cached per blend in a list that grows on demand, so the same string instance
        /// comes back each time. With an empty cache, ("add", 2) adds add.layer.0 through
        /// add.layer.2 and returns the last.
        /// </summary>
        static string SpriteLayerKey(string blend, int index)
        {
            if (!SpriteLayerKeys.TryGetValue(blend, out var names))
                SpriteLayerKeys.Add(blend, names = new List<string>());
            while (names.Count <= index)
                names.Add($"{blend}.layer.{names.Count}");
            return names[index];
        }

        /// <summary>
        /// Quietly does nothing for an actor without a sprite or presentation state.
        /// </summary>
        private void RefreshSpriteLayers(string id)
        {
            if (!CharacterSprites.TryGetValue(id, out var sprite) || !SpriteStates.TryGetValue(id, out var state))
                return;
            var primary = sprite.MaterialOverride as ShaderMaterial;
            SpriteDrawingLayer[] layers = null;
            // Layers are used when the frame is marked Layered, or when DrawLayers is on and the
            // frame's drawing has at least one layer. A frame index past the animation's length
            // uses no layers.
            if (CharacterDefinitions.TryGetValue(id, out var character)
                && character.Animations.TryGetValue(state.Clip, out var animation)
                && sprite.Frame < animation.Length
                && (animation[sprite.Frame].Layered || state.DrawLayers && animation[sprite.Frame].Drawing.Layers is { Length: > 0 })) layers = animation[sprite.Frame].Drawing.Layers;
            // Each base blend material is detached from any chain, except the primary when it is
            // about to receive one, so only the active material carries passes.
            foreach (var blend in SpriteBlendNames)
                if (_spriteMaterials.TryGetValue((id, blend), out var material) && (material != primary || layers == null))
                    material.NextPass = null;
            if (layers == null || primary == null) return;
            // The primary's own picture is replaced by a shared blank 1×1 texture, created once,
            // so that the layer passes supply the picture.
            _blankSpritePicture ??= ImageTexture.CreateFromImage(Image.CreateEmpty(1, 1, false, Image.Format.Rgba8));
            RenderingServer.MaterialSetParam(primary.GetRid(), SpritePictureParameter, _blankSpritePicture.GetRid());
            // An actor with no stored tint uses a default SpriteTint here without storing it.
            var tint = SpriteTints.TryGetValue(id, out var value) ? value : new SpriteTint();
            ShaderMaterial next = null;
            // Each new layer material points its NextPass at the previous one, so the chain runs
            // from last layer to first. With layers 0, 1 and 2, the order is primary → 2 → 1 → 0.
            for (int index = 0; index < layers.Length; index++)
            {
                var layer = layers[index];
                var key = SpriteLayerKey(state.Blend, index);
                // Layer materials are created once per actor and key and then kept, and the layer
                // shader for a blend is compiled once and shared by all actors.
                if (!_spriteMaterials.TryGetValue((id, key), out var material))
                {
                    string shaderKey = $"{state.Blend}.layer";
                    if (!SpriteShaders.ContainsKey(shaderKey))
                        SpriteShaders[shaderKey] = new Shader { Code = SpriteShaderCode(state.Blend, true, false) };
                    material = new ShaderMaterial { Shader = SpriteShaders[shaderKey] };
                    _spriteMaterials.Add((id, key), material);
                }
                // Shared parameters are copied from the primary on every refresh so the layers
                // follow its current values.
                foreach (var name in SpriteLayerSharedParameters)
                    material.SetShaderParameter(name, primary.GetShaderParameter(name));
                if (state.Blend == "add")
                    material.SetShaderParameter(AdditiveHighlightParameter, primary.GetShaderParameter(AdditiveHighlightParameter));
                // A layer marked SecondaryTint takes the second tint's colour but the main tint's
                // opacity.
                var color = layer.SecondaryTint ? new SpriteColor(tint.Second.Red, tint.Second.Green, tint.Second.Blue, tint.Value.Alpha) : tint.Value;
                material.SetShaderParameter(SpriteTintMeta, color.Drawing);
                material.SetShaderParameter(SpriteClipSideParameter, 0);
                material.SetShaderParameter(SpriteDepthAnchorParameter, layer.DepthAnchor);
                material.SetShaderParameter(SpriteLayerDepthBiasParameter, layer.DepthBias);
                RenderingServer.MaterialSetParam(material.GetRid(), SpritePictureParameter, layer.Picture.GetRid());
                material.RenderPriority = primary.RenderPriority;
                material.NextPass = next;
                next = material;
            }
            primary.NextPass = next;
        }
        public IReadOnlyDictionary<(string Chapter, string State), RigInstance> RigBanks => _rigBanks;
        public Vector3[] WalkVertices => WalkLayer?.Vertices ?? Array.Empty<Vector3>();
        public WalkTriangle[] WalkTriangles => WalkLayer?.Triangles ?? Array.Empty<WalkTriangle>();
        public int ActorPresentationTick { get; private set; }
        public bool MirrorView
        {
            get => _mirrorView;
            // Changing the mirror marks the camera pose dirty and resyncs the fixed-Y billboard
            // mirror immediately.
            set { _mirrorView = value; _cameraPoseDirty = true; SyncFixedYBillboardMirror(); }
        }
        public Vector3 CameraNudge { get; private set; }
        public float CameraNudgeRoll { get; private set; }
        /// <summary>
        /// This returns a reference into the stored physics state, so writes through it change the
        /// player's jump state in place. It throws when the player has no physics entry.
        /// </summary>
        public ref ActorJumpState PlayerJump
        {
            get
            {
                if (!ActorPhysics.TryGetValue(PlayerId, out var state))
                    throw new InvalidOperationException("The controlled actor has no native physics owner.");
                return ref state.Jump;
            }
        }
        public float ScreenFadeLevel { get; private set; }
        public float ScreenFadeRate { get; private set; }
        public ScreenFadeMode ScreenFadeMode { get; private set; }
        public bool ScreenBlanked { get; private set; }
        public bool ParticlesSuspended
        {
            get => _particlesSuspended;
            // Hides particle nodes while suspended and shows them again afterwards, skipping nodes
            // that are no longer valid instances.
            set { _particlesSuspended = value; foreach (var effect in ParticleEffects) if (GodotObject.IsInstanceValid(effect.Node)) effect.Node.Visible = !value; }
        }
        /// <summary>
        /// An injected random source, when present, replaces ParticleRandom.
        /// </summary>
        float NextParticleRandom() => ParticleRandomSource?.Invoke() ?? ParticleRandom.Randf();
        public ImageTexture TextureStripTexture(string texture) => _textureStripSurfaces.TryGetValue(texture, out var surface) ? surface.Texture : null;
        /// <summary>
        /// Only the first drawing that uses the texture is updated. The source is decompressed,
        /// converted to RGBA8 and stripped of mipmaps, then it must match both width and byte
        /// length, so 16×4 needs 256 bytes. The surface is not redrawn here; that needs
        /// RefreshTextureStripSurface.
        /// </summary>
        public Error SetTextureStripSource(string id, string texture, Texture2D source)
        {
            if (!_textureStrips.TryGetValue(id, out var animation)) return Error.FileMissingDependencies;
            foreach (var drawing in animation.Drawings)
            {
                if (drawing.Surface.Id != texture) continue;
                using var image = source.GetImage();
                if (image.IsCompressed() && image.Decompress() != Error.Ok) return Error.InvalidData;
                image.Convert(Image.Format.Rgba8); image.ClearMipmaps();
                var bytes = image.GetData();
                if (image.GetWidth() != drawing.SourceWidth || bytes.Length != drawing.Source.Length) return Error.InvalidParameter;
                bytes.CopyTo(drawing.Source, 0);
                return Error.Ok;
            }
            return Error.DoesNotExist;
        }
        public Error RefreshTextureStripSurface(string texture)
        {
            if (!_textureStripSurfaces.TryGetValue(texture, out var surface)) return Error.DoesNotExist;
            PresentTextureStripSurface(surface);
            return Error.Ok;
        }
        /// <summary>
        /// The filter may return other bytes, but never of a different length. surface.Pixels
        /// itself is left unchanged and the Dirty flag is cleared.
        /// </summary>
        void PresentTextureStripSurface(TextureStripSurface surface)
        {
            byte[] bytes = TextureStripFilter?.Invoke(surface.Id, surface.Pixels) ?? surface.Pixels;
            if (bytes.Length != surface.Pixels.Length) throw new InvalidOperationException("A texture strip filter changed the picture size.");
            surface.Canvas.SetData(surface.Canvas.GetWidth(), surface.Canvas.GetHeight(), false, Image.Format.Rgba8, bytes);
            surface.Texture.Update(surface.Canvas); surface.Dirty = false;
        }
        /// <summary>
        /// Restarting zeroes the accumulators and resets every strip's velocity to the initial one.
        /// </summary>
        public Error StartTextureStripAnimation(string id)
        {
            if (!_textureStrips.TryGetValue(id, out var animation)) return Error.FileMissingDependencies;
            Array.Clear(animation.Accumulators); Array.Fill(animation.Velocities, animation.InitialVelocity); animation.Active = true;
            return Error.Ok;
        }
        public Error SetTextureStripVelocity(string id, int strip, int velocity)
        {
            if (!_textureStrips.TryGetValue(id, out var animation)) return Error.FileMissingDependencies;
            // The uint cast rejects negative and too-large strip indices in one comparison, so -1
            // fails. The velocity must fit a signed byte, -128 to 127.
            if ((uint)strip >= animation.Velocities.Length || velocity is < sbyte.MinValue or > sbyte.MaxValue)
                return Error.InvalidParameter;
            animation.Velocities[strip] = (sbyte)velocity;
            return Error.Ok;
        }
        public Error PrepareTexturePatch(string id, IReadOnlyDictionary<string, Texture2D> textures)
        {
            // Patch ids must be non-empty and unused, and every supplied texture must still be a
            // valid instance.
            if (string.IsNullOrEmpty(id) || _texturePatches.ContainsKey(id)) return Error.InvalidParameter;
            foreach (var texture in textures.Values)
                if (texture == null || !GodotObject.IsInstanceValid(texture)) return Error.InvalidData;
            var bindings = new List<MaterialTexture>();
            // Bindings are captured now for materials whose catalog name appears in the
            // dictionary. Materials added later are not included, and a patch that matches nothing
            // is stored empty.
            foreach (var material in Materials)
                if (_materialTextures.TryGetValue(material, out var catalog)
                    && textures.TryGetValue(catalog, out var texture))
                    bindings.Add(new MaterialTexture(material, texture));
            _texturePatches.Add(id, bindings.ToArray());
            return Error.Ok;
        }
        public Error ApplyTexturePatch(string id)
        {
            // Applying only assigns textures, so a patch can be applied again at any time.
            if (!_texturePatches.TryGetValue(id, out var bindings)) return Error.FileMissingDependencies;
            foreach (var binding in bindings)
                binding.Material.AlbedoTexture = binding.Texture;
            return Error.Ok;
        }
        Error LoadFlipbooks(Godot.Collections.Dictionary document, Godot.Collections.Dictionary textures)
        {
            // Earlier flipbooks are dropped first. A bad item returns InvalidData and leaves the
            // items already read loaded.
            _flipbooks.Clear();
            var bases = new Dictionary<Texture2D, Image>();
            foreach (Variant value in document.GetValueOrDefault((Variant)"texture_frames", (Variant)new Godot.Collections.Array()).AsGodotArray())
            {
                var item = value.AsGodotDictionary();
                if (textures.GetValueOrDefault(item["texture"]).AsGodotObject() is not ImageTexture target
                    || textures.GetValueOrDefault(item["strip"]).AsGodotObject() is not Texture2D source)
                    return Error.InvalidData;
                // One base image is fetched per target texture and shared, so flipbooks writing
                // into the same texture blit into the same image. Its mipmaps are cleared so the
                // blits touch a single level.
                if (!bases.TryGetValue(target, out var baseImage))
                {
                    baseImage = target.GetImage();
                    baseImage.ClearMipmaps();
                    bases[target] = baseImage;
                }
                var rect = item["rect"].AsGodotArray();
                _flipbooks.Add(new TextureFlipbook
                {
                    Texture = target,
                    Base = baseImage,
                    Strip = source.GetImage(),
                    Area = new Rect2I(rect[0].AsInt32(), rect[1].AsInt32(), rect[2].AsInt32(), rect[3].AsInt32()),
                    Frames = Math.Max(1, item["frames"].AsInt32()),
                    Ticks = Math.Max(1, item["ticks_per_frame"].AsInt32()),
                });
            }
            return Error.Ok;
        }
        void AdvanceFlipbooks()
        {
            HashSet<ImageTexture> changed = null;
            foreach (var flipbook in _flipbooks)
            {
                // The frame number is tick / ticks % frames, so tick 25 with 4 ticks and 3 frames
                // gives 6 % 3 = 0. Strip frames are stacked vertically, and index selects the row
                // offset.
                int index = PresentationTick / flipbook.Ticks % flipbook.Frames;
                if (index == flipbook.Shown) continue;
                flipbook.Shown = index;
                flipbook.Base.BlitRect(flipbook.Strip,
                    new Rect2I(0, flipbook.Area.Size.Y * index, flipbook.Area.Size.X, flipbook.Area.Size.Y),
                    flipbook.Area.Position);
                (changed ??= new HashSet<ImageTexture>()).Add(flipbook.Texture);
            }
            if (changed == null) return;
            // Each changed texture is uploaded once, from its first flipbook, because flipbooks
            // that share a texture share the base. The base is duplicated before mipmaps are
            // generated so it stays single-level for later blits.
            foreach (var texture in changed)
                foreach (var flipbook in _flipbooks)
                    if (flipbook.Texture == texture)
                    {
                        var level = (Image)flipbook.Base.Duplicate();
                        level.GenerateMipmaps();
                        texture.Update(level);
                        break;
                    }
        }

        public Error PrepareActorTravel(string actorId)
        {
            // The travel state is added only once per actor, so repeated calls just re-grow the
            // job, wait and heading collections to the current counts.
            if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
            if (!_actorTravelStates.ContainsKey(actorId))
                _actorTravelStates.Add(actorId, new ActorTravelState(actorId));
            ActorJobs.EnsureCapacity(_actorTravelStates.Count);
            _travelWaits.EnsureCapacity(_actorTravelStates.Count);
            ActorHeadings.EnsureCapacity(Actors.Count);
            return Error.Ok;
        }
    }
}
