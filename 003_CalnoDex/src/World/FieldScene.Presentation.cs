/*
 * Manages screen-space quad overlays, actor ground shadows, sprite depth-sort links and sprite
 * shader materials for the field scene. Each screen quad key owns a hidden Control under
 * DialogueLayer, a Node3D anchor under Geometry and a pool of TextureRects. PrepareScreenQuads
 * builds these, and ShowScreenQuads fills them for either a fixed screen position or an
 * actor-following anchor. Shadows are built once per actor and then either follow the walkmesh
 * floor through PlaceActorShadows or take an explicit transform through PlaceActorShadow. Methods
 * that change transforms restore presentation poses and set _presentationDirty before they write.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace CalnoDex.World
{
    public partial class FieldScene
    {
        /// <summary>
        /// Builds the entry for a key on first use and grows its picture pool to at least count;
        /// the pool never shrinks, so asking for 3 and then 2 leaves 3 pictures. A count of 0 still
        /// creates the entry and the shared resources.
        /// </summary>
        public Error PrepareScreenQuads(string key, int count)
        {
            if (key.Length == 0 || count < 0) return Error.InvalidParameter;
            // The screen layer is created on first use, before any entry is built.
            if (ScreenLayer is null) CreateScreenLayer();
            if (!ScreenQuads.TryGetValue(key, out var display))
            {
                var control = new Control
                {
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                    Visible = false
                };
                DialogueLayer.AddChild(control);
                var anchor = new Node3D();
                Geometry.AddChild(anchor);
                // The anchor is handed to the presentation helper, if there is one, before
                // ShowScreenQuads captures any pose for it.
                _presentation?.PreparePresentationPose(anchor, false);
                display = new ScreenQuadDisplay { Control = control, Anchor = anchor };
                ScreenQuads.Add(key, display);
            }
            // The shared 1x1 white texture stands in for drawings without a texture, so Tint alone
            // sets the quad's colour.
            if (_screenWhiteTexture is null)
            {
                using var image = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
                image.Fill(Colors.White);
                _screenWhiteTexture = ImageTexture.CreateFromImage(image);
            }
            // These three materials match exactly the blend modes ShowScreenQuads accepts, so the
            // dictionary lookup there cannot miss.
            if (_screenBlendMaterials.Count == 0)
            {
                _screenBlendMaterials.Add(CanvasItemMaterial.BlendModeEnum.Mix, new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Mix });
                _screenBlendMaterials.Add(CanvasItemMaterial.BlendModeEnum.Add, new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add });
                _screenBlendMaterials.Add(CanvasItemMaterial.BlendModeEnum.Sub, new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Sub });
            }
            display.Drawings.EnsureCapacity(count);

            // New pictures start hidden; only ShowScreenQuads makes the first N of them visible.
            while (display.Drawings.Count < count)
            {
                var picture = new TextureRect
                {
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.Scale,
                    TextureFilter = CanvasItem.TextureFilterEnum.ParentNode,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                    Visible = false,
                };
                display.Control.AddChild(picture);
                display.Drawings.Add(picture);
            }
            return Error.Ok;
        }
        /// <summary>
        /// Every drawing is checked before any state changes, so one bad entry leaves the display
        /// as it was. With screenPosition the control sits at that point; without it, the display
        /// follows the actor through its anchor. For example, 2 drawings on a pool of 5 fill
        /// pictures 0 and 1 and hide pictures 2 to 4.
        /// </summary>
        public Error ShowScreenQuads(string key, IReadOnlyList<ScreenQuad> drawings, Vector2? screenPosition = null, string actorId = "")
        {
            // A non-finite position gives InvalidData here, while PrepareScreenQuads reports its
            // own bad input as InvalidParameter.
            if (key.Length == 0 || screenPosition is { } invalidPosition && !invalidPosition.IsFinite()) return Error.InvalidData;
            Actors.TryGetValue(actorId, out var actor);
            // Either a screen position or a known actor is required; when both are given the
            // control uses the position, but the anchor is still placed at the actor.
            if (screenPosition is null && actor is null) return Error.InvalidData;
            for (var index = 0; index < drawings.Count; index++)
            {
                var drawing = drawings[index];
                if (!drawing.Offset.IsFinite() ||
                    !drawing.Size.IsFinite() ||
                    drawing.Size.X <= 0 ||
                    drawing.Size.Y <= 0 ||
                    !float.IsFinite(drawing.Tint.R) ||
                    !float.IsFinite(drawing.Tint.G) ||
                    !float.IsFinite(drawing.Tint.B) ||
                    !float.IsFinite(drawing.Tint.A) ||
                    drawing.Blend is { } blendMode && blendMode
                        is not CanvasItemMaterial.BlendModeEnum.Mix
                        and not CanvasItemMaterial.BlendModeEnum.Add
                        and not CanvasItemMaterial.BlendModeEnum.Sub)
                    return Error.InvalidData;
            }
            // Poses are restored and marked dirty before the anchor moves, in the same order
            // MoveScreenQuads(Vector3) and SetSpriteVisualScale use.
            _presentation?.RestorePresentationPoses();
            _presentationDirty = true;
            var error = PrepareScreenQuads(key, drawings.Count);
            if (error != Error.Ok) return error;
            var display = ScreenQuads[key];
            display.Active = true;
            // Resets any earlier TintScreenQuads colour, because a full show starts from white.
            display.Control.Modulate = Colors.White;
            display.Control.Position = screenPosition ?? Vector2.Zero;
            display.Control.Visible = true;
            // A null ScreenPosition marks an actor-following display, and the two MoveScreenQuads
            // overloads use it to tell the modes apart.
            display.ScreenPosition = screenPosition;
            display.Anchor.GlobalPosition = actor?.GlobalPosition ?? Vector3.Zero;
            // Only actor-following displays capture the anchor pose, using one presentation
            // interval of 1 / PresentationHz seconds and the current actor tick.
            if (screenPosition is null)
                _presentation?.CapturePresentationPose(
                    display.Anchor,
                    1.0 / PresentationHz,
                    (ulong)ActorPresentationTick,
                    "actors",
                    true);
            for (var index = 0; index < drawings.Count; index++)
            {
                var drawing = drawings[index];
                var picture = display.Drawings[index];
                picture.Texture = drawing.Texture ?? _screenWhiteTexture;
                picture.Modulate = drawing.Tint;
                picture.FlipH = drawing.FlipX;
                picture.FlipV = drawing.FlipY;
                picture.Position = drawing.Offset;
                picture.Size = drawing.Size;
                picture.Visible = true;
                // A null Blend clears the material so that a reused picture does not keep an
                // earlier blend mode.
                picture.Material = drawing.Blend is { } blend ? _screenBlendMaterials[blend] : null;
            }
            // Pictures left over from a longer earlier call are hidden rather than freed.
            for (var index = drawings.Count; index < display.Drawings.Count; index++)
                display.Drawings[index].Visible = false;
            return Error.Ok;
        }
        /// <summary>
        /// Shows an existing display again with its last contents, position and tint; nothing is
        /// rebuilt.
        /// </summary>
        public Error ShowScreenQuads(string key)
        {
            if (!ScreenQuads.TryGetValue(key, out var display)) return Error.DoesNotExist;
            display.Active = true;
            display.Control.Visible = true;
            return Error.Ok;
        }
        /// <summary>
        /// Hides the display but keeps its nodes for reuse; an unknown key is ignored.
        /// </summary>
        public void HideScreenQuads(string key)
        {
            if (ScreenQuads.TryGetValue(key, out var display))
            {
                display.Active = false;
                display.Control.Visible = false;
            }
        }
        /// <summary>
        /// The entry is removed first, so later calls report DoesNotExist. The control is queued
        /// for deletion at the end of the frame, while the anchor is freed at once.
        /// </summary>
        public void CloseScreenQuads(string key)
        {
            if (!ScreenQuads.Remove(key, out var display)) return;
            display.Control.Visible = false;
            display.Control.QueueFree();
            display.Anchor.Free();
        }
        /// <summary>
        /// Valid only for screen-fixed displays: a position of (100, 50) moved by (10, -5) becomes
        /// (110, 45).
        /// </summary>
        public Error MoveScreenQuads(string key, Vector2 delta)
        {
            if (!ScreenQuads.TryGetValue(key, out var display)) return Error.DoesNotExist;
            if (!delta.IsFinite() || display.ScreenPosition is null) return Error.InvalidData;
            display.ScreenPosition += delta;
            display.Control.Position = display.ScreenPosition.Value;
            return Error.Ok;
        }
        /// <summary>
        /// Valid only for actor-following displays; it shifts the anchor's local position under
        /// Geometry, not the control.
        /// </summary>
        public Error MoveScreenQuads(string key, Vector3 delta)
        {
            if (!ScreenQuads.TryGetValue(key, out var display)) return Error.DoesNotExist;
            if (!delta.IsFinite() || display.ScreenPosition is not null) return Error.InvalidData;
            _presentation?.RestorePresentationPoses();
            _presentationDirty = true;
            display.Anchor.Position += delta;
            return Error.Ok;
        }
        /// <summary>
        /// The colour applies through the control's Modulate to every picture it holds and lasts
        /// until the next full ShowScreenQuads resets it to white.
        /// </summary>
        public Error TintScreenQuads(string key, Color color)
        {
            if (!ScreenQuads.TryGetValue(key, out var display)) return Error.DoesNotExist;
            if (!float.IsFinite(color.R) || !float.IsFinite(color.G) || !float.IsFinite(color.B) || !float.IsFinite(color.A))
                return Error.InvalidData;
            display.Control.Modulate = color;
            return Error.Ok;
        }
        /// <summary>
        /// Calling it again for the same actor returns Ok with no change. An existing child named
        /// "Shadow" is reused as is; otherwise ShadowTexture is required and a plane is built.
        /// </summary>
        public Error PrepareActorShadow(string actorId)
        {
            if (!Actors.TryGetValue(actorId, out var actor)) return Error.DoesNotExist;
            if (_actorShadows.ContainsKey(actorId)) return Error.Ok;
            var shadow = actor.GetNodeOrNull<MeshInstance3D>("Shadow");
            if (shadow is null)
            {
                if (ShadowTexture is null) return Error.FileMissingDependencies;
                // The shader is built once and shared, so ShadowsSubtractDisplay is read only when
                // the first shadow is built. The first variant reads the screen, converts it to
                // sRGB, subtracts decal red times strength and converts back: a shown 0.5 with red
                // 0.2 at strength 1 gives 0.3. The second variant uses blend_sub with the decal's
                // colour and alpha.
                if (_shadowShader is null)
                    _shadowShader = new Shader { Code = ShadowsSubtractDisplay ?
                        "shader_type spatial;" +
                        "render_mode unshaded,depth_draw_never,cull_disabled,shadows_disabled;" +
                        "uniform sampler2D decal:filter_linear;" +
                        "uniform sampler2D screen:hint_screen_texture,filter_nearest;" +
                        "instance uniform float strength=1.0;" +
                        "vec3 to_srgb(vec3 c){return mix(c*12.92,1.055*pow(c,vec3(1.0/2.4))-0.055,step(vec3(0.0031308),c));}" +
                        "vec3 to_linear(vec3 c){return mix(c/12.92,pow((c+0.055)/1.055,vec3(2.4)),step(vec3(0.04045),c));}" +
                        "void fragment(){vec4 d=texture(decal,UV);if(d.a<=0.0)discard;vec3 shown=to_srgb(texture(screen,SCREEN_UV).rgb);ALBEDO=to_linear(max(shown-vec3(d.r*strength),vec3(0.0)));}" :
                        "shader_type spatial;" +
                        "render_mode unshaded,blend_sub,depth_draw_never,cull_disabled;" +
                        "uniform sampler2D decal:filter_nearest;" +
                        "void fragment(){vec4 c=texture(decal,UV);ALBEDO=c.rgb;ALPHA=c.a;}" };
                var material = new ShaderMaterial { Shader = _shadowShader };
                material.SetShaderParameter(ShadowDecalParameter, ShadowTexture);
                shadow = new MeshInstance3D
                {
                    Name = "Shadow",
                    Mesh = new PlaneMesh { Size = ShadowSize },
                    Position = new(0, 0.005f, 0),
                    MaterialOverride = material,
                    Visible = false,
                };
                actor.AddChild(shadow);
                // Only built shadows are recorded in _modelViews with their starting basis; a
                // reused child is not added.
                _modelViews.Add((actorId, shadow, shadow.Basis, false));
            }
            _actorShadows.Add(actorId, shadow);
            return Error.Ok;
        }
        /// <summary>
        /// Returns Unconfigured until PrepareActorShadow has run. Setting TopLevel detaches the
        /// shadow from its actor's transform, and PlaceActorShadows skips it afterwards. Only the
        /// origin and strength are checked, and a hidden shadow keeps its old transform and
        /// strength.
        /// </summary>
        public Error PlaceActorShadow(string actorId, Transform3D transform, float strength, bool visible = true)
        {
            if (!_actorShadows.TryGetValue(actorId, out var shadow))
                return Error.Unconfigured;
            if (!transform.Origin.IsFinite() || !float.IsFinite(strength)) return Error.InvalidParameter;
            shadow.TopLevel = true;
            shadow.Visible = visible;
            if (!visible) return Error.Ok;
            shadow.GlobalTransform = transform;
            shadow.SetInstanceShaderParameter("strength", strength);
            return Error.Ok;
        }
        /// <summary>
        /// Keeps each actor-attached, visible shadow on the floor of the actor's walkmesh layer, in
        /// the actor's local units. For example, an actor at Y 2 with scale Y 0.5 over a floor at
        /// 1.5 gives (1.5 - 2) / 0.5 + 0.005 = -0.995.
        /// </summary>
        private void PlaceActorShadows()
        {
            foreach (var item in _actorShadows)
            {
                var shadow = item.Value;
                if (shadow.TopLevel || !shadow.Visible || !Actors.TryGetValue(item.Key, out var actor))
                    continue;
                // An actor with no layer entry gets index 0; the unsigned compare rejects both
                // negative and too-large indices.
                var layerIndex = ActorWalkmeshes.GetValueOrDefault(item.Key);
                var height = 0.005f;
                // If no floor is found or the scale is near zero or negative, the shadow falls
                // back to the plain 0.005 lift.
                if ((uint)layerIndex < (uint)WalkmeshLayers.Length &&
                    SurfacePosition(actor.Position, -1, WalkmeshLayers[layerIndex]) is { Ok: true } floor &&
                    actor.Scale.Y > 0.000001f)
                    height = (floor.Position.Y - actor.Position.Y) / actor.Scale.Y + 0.005f;
                // The position is written only when the height actually changes.
                if (shadow.Position.Y != height)
                    shadow.Position = new(0, height, 0);
            }
        }
        public Error SetActorShadowVisible(string actor, bool visible)
        {
            if (!_actorShadows.TryGetValue(actor, out var shadow)) return Error.Unconfigured;
            shadow.Visible = visible;
            return Error.Ok;
        }
        /// <summary>
        /// Links a sprite's depth order to another actor. An empty source removes the link and
        /// restores AABB-centre sorting only if a link existed. Linking an actor to itself or to an
        /// unknown actor gives DoesNotExist.
        /// </summary>
        public Error SetSpriteDepthSource(string actor, string source)
        {
            if (!CharacterSprites.TryGetValue(actor, out var sprite)) return Error.DoesNotExist;
            if (source.Length == 0)
            {
                if (_spriteDepthSources.Remove(actor))
                {
                    sprite.SortingOffset = 0;
                    sprite.SortingUseAabbCenter = true;
                }
                return Error.Ok;
            }
            if (source == actor || !Actors.ContainsKey(source)) return Error.DoesNotExist;
            // Walks the existing chain from the source and refuses a loop: with A linked to B,
            // linking B to A finds A's next is B and returns InvalidParameter.
            for (var owner = source; _spriteDepthSources.TryGetValue(owner, out var next); owner = next)
                if (next == actor) return Error.InvalidParameter;
            _spriteDepthSources[actor] = source;
            sprite.SortingUseAabbCenter = false;
            UpdateSpriteDepthSources();
            return Error.Ok;
        }
        public bool TryGetSpriteDepthSource(string actor, out string source)
        {
            return _spriteDepthSources.TryGetValue(actor, out source);
        }
        /// <summary>
        /// Sets each linked sprite's SortingOffset to its own depth key minus its source's key: a
        /// sprite at key 10 linked to a source at key 7 gets an offset of 3. The key is depth along
        /// the camera forward axis for an orthogonal camera and distance from the camera for a
        /// perspective one, measured on presentation poses where they are available.
        /// </summary>
        private void UpdateSpriteDepthSources()
        {
            if (_spriteDepthSources.Count == 0) return;
            var camera = _presentation?.SamplePresentationPose(Camera).Transform ?? Camera.GlobalTransform;
            var orthogonal = Camera.Projection == Camera3D.ProjectionType.Orthogonal;
            var forward = -camera.Basis.Z.Normalized();
            float Key(Vector3 point) => orthogonal ? forward.Dot(point - camera.Origin) : camera.Origin.DistanceTo(point);
            Transform3D Pose(Node3D node) => _presentation?.SamplePresentationPose(node).Transform ?? node.GlobalTransform;
            // Follows the chain at most once per link, so depth is bounded. If a deeper step gives
            // a non-finite key, the sprite's own origin key is used. An id that is neither a
            // sprite nor an actor gives NaN, which leaves the offset at 0.
            float SourceKey(string id, int remaining)
            {
                if (CharacterSprites.TryGetValue(id, out var sprite))
                {
                    var transform = Pose(sprite);
                    if (_spriteDepthSources.TryGetValue(id, out var owner))
                        return remaining > 0 ? SourceKey(owner, remaining - 1) is var key && float.IsFinite(key) ? key : Key(transform.Origin) : Key(transform.Origin);
                    if (!sprite.SortingUseAabbCenter) return Key(transform.Origin) - sprite.SortingOffset;
                    // Uses the custom AABB unless its size is zero, grown by the cull margin and
                    // moved to world space. An orthogonal camera uses the corner nearest the
                    // camera and a perspective camera uses the centre.
                    var bounds = sprite.CustomAabb.Size == Vector3.Zero ? sprite.GetAabb() : sprite.CustomAabb;
                    if (sprite.ExtraCullMargin > 0) bounds = bounds.Grow(sprite.ExtraCullMargin);
                    bounds = transform * bounds;
                    return Key(orthogonal ? bounds.GetSupport(-forward) : bounds.GetCenter()) - sprite.SortingOffset;
                }
                return Actors.TryGetValue(id, out var node) ? Key(Pose(node).Origin) : float.NaN;
            }
            foreach (var (actor, source) in _spriteDepthSources)
            {
                if (CharacterSprites.TryGetValue(actor, out var sprite))
                {
                    var key = SourceKey(source, _spriteDepthSources.Count);
                    sprite.SortingOffset = float.IsFinite(key) ? Key(Pose(sprite).Origin) - key : 0;
                }
            }
        }
        /// <summary>
        /// Sprite actors report their sprite state. Other actors report their body scale and
        /// rotation, replaced by the first ModelInstance entry in _modelViews for that actor whose
        /// model flag is set. That model reports its drawing scale once its appearance is prepared.
        /// </summary>
        public bool TryGetActorAppearance(string actor, out ActorAppearance appearance)
        {
            appearance = default;
            if (!Actors.TryGetValue(actor, out var body)) return false;
            if (CharacterSprites.TryGetValue(actor, out var sprite) &&
                SpriteStates.TryGetValue(actor, out var state))
                appearance = new(state.MirroredTransform, state.DirectionMirror,
                    state.Scale, new(state.Tilt.X, state.Tilt.Y, state.Angle));
            else
            {
                appearance = new(false, false, body.Scale, body.Rotation);
                foreach (var view in _modelViews)
                    if (view.Actor == actor && view.Model && view.Node is ModelInstance model)
                    {
                        appearance = new(model.Mirrored, model.Mirrored,
                            model.AppearancePrepared ? model.DrawingScale : model.Scale, model.Angles);
                        break;
                    }
            }
            return true;
        }

        public Error PrepareSpriteStyles(string actorId) => PrepareSpriteStyles(actorId, null);

        /// <summary>
        /// Shaders are cached by blend, or by the anchored key when a bias is given, and materials
        /// are cached per actor and blend. An existing material switches shader when the mode
        /// changes. The additive gain is written only when a material is created, and the bias only
        /// when one is passed.
        /// </summary>
        public Error PrepareSpriteStyles(string actorId, float? anchorBias)
        {
            if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
            SpriteTints.EnsureCapacity(Actors.Count);
            ActorSpriteMirrors.EnsureCapacity(Actors.Count);
            ActorHeadings.EnsureCapacity(Actors.Count);
            ActorTimeScales.EnsureCapacity(Actors.Count);
            _stoppedVisualActors.EnsureCapacity(Actors.Count);
            _presentationSnaps.EnsureCapacity(Actors.Count);
            ActorForcedAnimations.EnsureCapacity(Actors.Count);
            if (!SpriteTints.ContainsKey(actorId)) SpriteTints.Add(actorId, new());
            // One shader object per blend and one material per actor and blend.
            foreach (var blend in SpriteBlendNames)
            {
                var key = anchorBias is null ? blend : SpriteAnchoredShaderKeys[blend];
                if (!SpriteShaders.TryGetValue(key, out var shader))
                    SpriteShaders[key] = shader = new Shader
                    {
                        Code = SpriteShaderCode(blend, false, anchorBias is not null)
                    };
                if (!_spriteMaterials.TryGetValue((actorId, blend), out var material))
                {
                    material = new ShaderMaterial { Shader = shader };
                    if (blend == "add")
                        material.SetShaderParameter(
                            AdditiveHighlightParameter, _additiveHighlightGain);
                    _spriteMaterials.Add((actorId, blend), material);
                }
                else if (material.Shader != shader) material.Shader = shader;
                if (anchorBias is { } bias)
                    material.SetShaderParameter(SpriteAnchorDepthBiasParameter, bias);
            }
            return Error.Ok;
        }

        /// <summary>
        /// Builds spatial shader source for one blend: "add" and "subtract" map to blend_add and
        /// blend_sub, and anything else to blend_mix. Only the additive variant filters linearly.
        /// The vertex stage repeats the strip, rotates and tilts around the pivot and billboards to
        /// the camera unless world_space is set. Layer and anchored variants replace the depth with
        /// that of one anchor point, so the whole quad sorts at one depth. In the fragment stage,
        /// with clip_frame (0.25, 0.5) and UV.y 0.6, source_y is 0.55; clip_side 1 discards above
        /// clip_height, while 2 discards below it and uses second_tint.
        /// </summary>
        private static string SpriteShaderCode(string blend, bool layer, bool anchored = false)
        {
            var mode = blend == "add" ? "blend_add" :
                blend == "subtract" ? "blend_sub" : "blend_mix";
            return CalnoDex.Display.DisplaySpace.WithFunctions("shader_type spatial;render_mode unshaded,cull_disabled,depth_draw_never," + mode + ";" +
                "uniform sampler2D picture:source_color,repeat_disable," + (blend == "add" ? "filter_linear;" : "filter_nearest;") +
                (blend == "add" ? AdditiveHighlightUniform : "") +
                "uniform int clip_side=0;uniform float clip_height=0.0;uniform vec2 clip_frame=vec2(0.0);uniform vec4 tint:source_color=vec4(1.0);uniform vec4 second_tint:source_color=vec4(1.0);" +
                "uniform bool tint_bypass=false;" +
                "uniform vec2 pivot=vec2(0.0);uniform vec3 scale_sign=vec3(1.0);uniform bool world_space=false;uniform bool scale_before_rotation=false;uniform float repeat_x=1.0;uniform float strip_width=0.0;uniform float strip_center=0.0;" +
                "uniform float strip_phase=0.0;uniform float angle=0.0;uniform vec2 tilt=vec2(0.0);" +
                (layer ? "uniform vec3 depth_anchor=vec3(0.0);uniform float depth_bias=0.0;" :
                    anchored ? "uniform float anchor_depth_bias=0.0;" : "") +
                "void vertex(){VERTEX.x=(VERTEX.x-strip_center)*repeat_x+strip_center+(repeat_x/2.0-1.0)*strip_width+strip_phase;UV.x*=repeat_x;" +
                "vec3 stretch=vec3(length(MODEL_MATRIX[0].xyz),length(MODEL_MATRIX[1].xyz),length(MODEL_MATRIX[2].xyz));" +
                "VERTEX.xy-=pivot;if(scale_before_rotation){VERTEX*=stretch*scale_sign;}VERTEX.xy=mat2(vec2(cos(angle),sin(angle)),vec2(-sin(angle),cos(angle)))*VERTEX.xy;" +
                "VERTEX.xz=vec2(cos(tilt.y)*VERTEX.x+sin(tilt.y)*VERTEX.z,-sin(tilt.y)*VERTEX.x+cos(tilt.y)*VERTEX.z);" +
                "VERTEX.yz=mat2(vec2(cos(tilt.x),sin(tilt.x)),vec2(-sin(tilt.x),cos(tilt.x)))*VERTEX.yz;" +
                "VERTEX.xy+=pivot*(scale_before_rotation?stretch.xy:vec2(1.0));if(!scale_before_rotation)VERTEX*=scale_sign;if(scale_before_rotation)" +
                "{MODELVIEW_MATRIX=VIEW_MATRIX*mat4((world_space?MODEL_MATRIX[0]/max(stretch.x,0.000001):INV_VIEW_MATRIX[0])," +
                "(world_space?MODEL_MATRIX[1]/max(stretch.y,0.000001):INV_VIEW_MATRIX[1])," +
                "(world_space?MODEL_MATRIX[2]/max(stretch.z,0.000001):INV_VIEW_MATRIX[2]),MODEL_MATRIX[3]);}" +
                "else if(!world_space)MODELVIEW_MATRIX=VIEW_MATRIX*mat4(INV_VIEW_MATRIX[0]*length(MODEL_MATRIX[0].xyz),INV_VIEW_MATRIX[1]*length(MODEL_MATRIX[1].xyz),INV_VIEW_MATRIX[2]*length(MODEL_MATRIX[2].xyz),MODEL_MATRIX[3]);" +
                (layer ?
                    "vec4 depth_point=VIEW_MATRIX*vec4((MODEL_MATRIX*vec4(depth_anchor,1.0)).xyz,1.0);depth_point.z+=depth_bias;" +
                    "vec4 depth_clip=PROJECTION_MATRIX*depth_point;POSITION=PROJECTION_MATRIX*MODELVIEW_MATRIX*vec4(VERTEX,1.0);" +
                    "POSITION.z=depth_clip.z/depth_clip.w*POSITION.w;" :
                    anchored ?
                    "vec4 anchor_point=VIEW_MATRIX*vec4(MODEL_MATRIX[3].xyz,1.0);anchor_point.z+=anchor_depth_bias;" +
                    "vec4 anchor_clip=PROJECTION_MATRIX*anchor_point;POSITION=PROJECTION_MATRIX*MODELVIEW_MATRIX*vec4(VERTEX,1.0);" +
                    "POSITION.z=anchor_clip.z/anchor_clip.w*POSITION.w;" : "") +
                "}void fragment(){float source_y=clip_frame.x+UV.y*clip_frame.y;" +
                "if((clip_side==1 && source_y>clip_height)||(clip_side>=2 && source_y<clip_height))discard;" +
                "vec4 c=texture(picture,vec2(repeat_x>1.0?fract(UV.x):UV.x,UV.y));c.rgb=solderen_in(c.rgb);c*=vec4(tint_bypass?vec3(1.0):solderen_in(clip_side>=2?second_tint.rgb:tint.rgb),tint.a);" +
                (blend == "add" ? AdditiveHighlightFragment : "ALBEDO=c.rgb;") + "ALPHA=c.a;}");
        }

        /// <summary>
        /// The unsigned cast limits side to 0 to 2. Only actors that already have a clip entry are
        /// accepted. The clip is stored even without a sprite, and the style and frame are
        /// refreshed only when a sprite exists.
        /// </summary>
        public Error SetSpriteClip(string actor, int side, float height)
        {
            if (!float.IsFinite(height) || (uint)side > 2)
                return Error.InvalidParameter;
            if (!_spriteClips.ContainsKey(actor)) return Error.DoesNotExist;
            _spriteClips[actor] = (side, height);
            if (!CharacterSprites.ContainsKey(actor)) return Error.Ok;
            var error = ApplySpriteStyle(actor, ClippedSpriteStyle);
            if (error == Error.Ok) CharacterFrameChanged(actor);
            return error;
        }

        /// <summary>
        /// Sets a uniform scale: the node gets the absolute value and the signs go to the shader. A
        /// value of -2 gives scale (2, 2, 2) and scale_sign (-1, -1, -1), and 0 gives a sign of 0.
        /// An actor without a sprite returns Ok and nothing is stored.
        /// </summary>
        public Error SetSpriteVisualScale(string actor, float value)
        {
            if (!float.IsFinite(value)) return Error.InvalidParameter;
            if (!Actors.ContainsKey(actor)) return Error.DoesNotExist;
            if (!CharacterSprites.TryGetValue(actor, out var sprite))
                return Error.Ok;
            if (!SpriteStates.TryGetValue(actor, out var state))
                return Error.Unconfigured;
            _presentation?.RestorePresentationPoses();
            _presentationDirty = true;
            state.Scale = Vector3.One * value;
            sprite.Scale = state.Scale.Abs();
            state.Material?.SetShaderParameter(
                SpriteScaleSignParameter,
                new Vector3(
                    Math.Sign(state.Scale.X),
                    Math.Sign(state.Scale.Y),
                    Math.Sign(state.Scale.Z)));
            return Error.Ok;
        }
    }
}
