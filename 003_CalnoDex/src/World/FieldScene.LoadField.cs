/*
 * Validates a field document and builds the whole scene from it in one pass, returning a Godot
 * Error. It reads global settings and walkmeshes, then loads models, flipbooks and the dome under
 * a Geometry node. After that it places actors, builds navigation and collision from the first
 * walkmesh, registers screen drawings, and creates the camera with its background layers. Texture
 * patches and texture strips come last. Each check returns on its first failure, and nodes and
 * entries added before that point stay in place, so the order of the steps matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace CalnoDex.World;

    public partial class FieldScene
    {
        /// <summary>Builds the field from a loaded document; refused while dialogue waits are still pending.</summary>
        public Error LoadField(Godot.Collections.Dictionary document, Godot.Collections.Dictionary textures)
        {
            // The presentation manager is looked up by absolute path and may be null, in which
            // case every later pose call is skipped through the null-conditional operator. Poses
            // are restored before the busy check, so this runs even on a load that is then
            // refused.
            _presentation = GetNodeOrNull<SceneManager>("/root/SceneManager");
            _presentation?.RestorePresentationPoses();
            // A pending dialogue wait or a completed dialogue that has not been consumed refuses
            // the load with Busy before the document is inspected at all.
            if (_dialogueWaitAddresses.Count != 0 || _completedDialogues.Count != 0)
            {
                return Error.Busy;
            }
            // A missing schema reads as 0 and fails, and only exactly 1 is accepted.
            if (document.GetValueOrDefault("schema", 0).AsInt32() != 1)
            {
                return Error.InvalidData;
            }
            // These three keys are later read with direct indexing, so they are checked here first
            // to make those lookups find arrays.
            foreach (string key in new[] { "models", "objects", "walkmeshes" })
            {
                if (document.GetValueOrDefault(key).VariantType != Variant.Type.Array)
                {
                    return Error.InvalidData;
                }
            }
            if (CalnoDex.Display.DisplaySpace.Active)
            {
                PrepareEnvironment();
            }
            // Defaults to 60. Zero, negative, NaN or infinite values refuse the load, although the
            // property has already been assigned by then.
            PresentationHz = document.GetValueOrDefault("presentation_hz", 60.0).AsDouble();
            if (!double.IsFinite(PresentationHz) || PresentationHz <= 0.0)
            {
                return Error.InvalidData;
            }
            // The shadow block is optional. Its size must have exactly two entries, and its
            // texture key must map to a Texture2D in the textures dictionary.
            if (document.TryGetValue("shadow", out Variant shadowValue))
            {
                using Godot.Collections.Dictionary shadow = shadowValue.AsGodotDictionary();
                using Godot.Collections.Array shadowSize = shadow["size"].AsGodotArray();
                if (shadowSize.Count != 2 ||
                    !textures.TryGetValue(shadow["texture"], out Variant shadowTexture) ||
                    shadowTexture.AsGodotObject() is not Texture2D shadowGeneric)
                {
                    return Error.InvalidData;
                }
                Vector2 shadowExtent = new(shadowSize[0].AsSingle(), shadowSize[1].AsSingle());
                // Both extents must be finite and positive, so [24, 12] passes while [24, 0]
                // fails. The two properties are set only after every check has passed.
                if (!shadowExtent.IsFinite() || shadowExtent.X <= 0.0f || shadowExtent.Y <= 0.0f)
                {
                    return Error.InvalidData;
                }
                ShadowTexture = shadowGeneric;
                ShadowSize = shadowExtent;
            }
            if (document.TryGetValue("particle_shapes", out Variant shapeValue))
            {
                using Godot.Collections.Dictionary shapes = shapeValue.AsGodotDictionary();
                // Each entry is keyed by shape name. Size must be positive, but the offset only
                // needs to be finite, so negative or zero offsets are allowed.
                foreach (KeyValuePair<Variant, Variant> pair in shapes)
                {
                    using Godot.Collections.Dictionary shape = pair.Value.AsGodotDictionary();
                    using Godot.Collections.Array size = shape["size"].AsGodotArray();
                    using Godot.Collections.Array offset = shape["offset"].AsGodotArray();
                    if (size.Count != 2 || offset.Count != 2 ||
                        !textures.TryGetValue(shape["texture"], out Variant texture) ||
                        texture.AsGodotObject() is not Texture2D shapeTexture)
                    {
                        return Error.InvalidData;
                    }
                    Vector2 shapeSize = new(size[0].AsSingle(), size[1].AsSingle());
                    Vector2 shapeOffset = new(offset[0].AsSingle(), offset[1].AsSingle());
                    if (!shapeSize.IsFinite() || shapeSize.X <= 0.0f || shapeSize.Y <= 0.0f || !shapeOffset.IsFinite())
                    {
                        return Error.InvalidData;
                    }
                    // Filtering is linear only when "filter" is exactly "linear". Any other value,
                    // or a missing key, gives false.
                    ParticleShapes.Add(pair.Key.AsString(),
                        new ParticleShape(shapeTexture, shapeSize, shapeOffset, shape.GetValueOrDefault("filter", "").AsString() == "linear"));
                }
            }
            // Defaults to 75/32, which is 2.34375.
            DefaultActorSpeed = document.GetValueOrDefault("actor_speed", 75.0 / 32.0).AsSingle();
            // A missing dictionary becomes an empty one, so both movement classes then read as 0.
            using (Godot.Collections.Dictionary movementClasses = document.GetValueOrDefault("movement_classes", new Godot.Collections.Dictionary()).AsGodotDictionary())
            {
                MovementClasses = new MovementClassSet(
                    movementClasses.GetValueOrDefault("player", 0).AsInt32(),
                    movementClasses.GetValueOrDefault("actor", 0).AsInt32());
            }
            // One WalkSurface per entry, in document order. The index becomes the layer number:
            // movement_layers refers to it, and layer 0 later feeds navigation and collision.
            using (Godot.Collections.Array walkLayers = document["walkmeshes"].AsGodotArray())
            {
                WalkmeshLayers = new WalkSurface[walkLayers.Count];
                for (int i = 0; i < walkLayers.Count; i++)
                {
                    using Godot.Collections.Dictionary layer = walkLayers[i].AsGodotDictionary();
                    WalkmeshLayers[i] = WalkSurface.Load(layer);
                }
            }
            // This runs after the walkmeshes are loaded because each entry is bounded by their
            // count. With three layers, [0, 2] passes, 3 fails the range check and 2.5 fails the
            // truncation check.
            if (document.TryGetValue("movement_layers", out Variant layerValue))
            {
                if (layerValue.VariantType != Variant.Type.Array)
                {
                    return Error.InvalidData;
                }
                List<int> explicitLayers = [];
                foreach (Variant value in layerValue.AsGodotArray())
                {
                    // Floats are accepted when they are whole, so 1.0 passes as layer 1.
                    if (value.VariantType is not Variant.Type.Int and not Variant.Type.Float ||
                        !double.IsFinite(value.AsDouble()) || value.AsDouble() < 0.0 ||
                        value.AsDouble() >= WalkmeshLayers.Length || double.Truncate(value.AsDouble()) != value.AsDouble())
                    {
                        return Error.InvalidData;
                    }
                    explicitLayers.Add(value.AsInt32());
                }
                // MovementLayers is replaced only when the key is present; otherwise it keeps its
                // previous contents.
                MovementLayers = [.. explicitLayers];
            }
            // Geometry must exist before the models load. The actor pass parents every actor under
            // it, and the final warm-up walks it.
            Geometry = new Node3D { Name = "Geometry" };
            AddChild(Geometry);
            // Models, flipbooks and the dome load in this order, and the first one that does not
            // return Ok ends the load with its error.
            Error meshError = LoadModels(document["models"].AsGodotArray(), textures);
            if (meshError != Error.Ok)
            {
                return meshError;
            }
            Error drawingError = LoadFlipbooks(document, textures);
            if (drawingError != Error.Ok)
            {
                return drawingError;
            }
            Error backgroundError = LoadDome(document);
            if (backgroundError != Error.Ok)
            {
                return backgroundError;
            }
            SyncFixedYBillboardMirror();
            // Model numbers in the objects array are indices into this list.
            var meshes = ModelMeshes;
            foreach (Variant objectValue in document["objects"].AsGodotArray())
            {
                Godot.Collections.Dictionary schedule = objectValue.AsGodotDictionary();
                Godot.Collections.Array actorPosition = schedule["position"].AsGodotArray();
                // The integer id becomes a string key, so id 7 gives node "Actor7" and key "7". A
                // repeated id replaces the dictionary entry, while both nodes stay under Geometry.
                string id = schedule["id"].AsInt32().ToString();
                Node3D actor = new() { Name = $"Actor{id}" };
                actor.Position = new Vector3(actorPosition[0].AsSingle(), actorPosition[1].AsSingle(), actorPosition[2].AsSingle());
                Node3D actorView = actor;
                // Rotation is optional. It is read as three radian angles into the node's
                // Rotation.
                if (schedule.ContainsKey("rotation_radians"))
                {
                    Godot.Collections.Array rotation = schedule["rotation_radians"].AsGodotArray();
                    actorView.Rotation = new Vector3(rotation[0].AsSingle(), rotation[1].AsSingle(), rotation[2].AsSingle());
                }
                Geometry.AddChild(actorView);
                Actors[id] = actorView;
                // Sprite objects get no model here. Every other object must carry a "model"
                // number.
                if (!schedule.GetValueOrDefault("sprite", false).AsBool())
                {
                    int model = schedule["model"].AsInt32();
                    // Negative one is the original renderer's no-mesh token.
                    if (model != -1)
                    {
                        // Any value other than the no-mesh token must index the mesh list. With
                        // five meshes, 0 through 4 are valid and 5 refuses the load.
                        if (model < 0 || model >= meshes.Count)
                        {
                            return Error.InvalidData;
                        }
                        // surface_offset raises the model along the actor's local Y axis and
                        // defaults to 0.
                        ModelInstance visual = new() { Mesh = meshes[model], Position = new Vector3(0.0f, schedule.GetValueOrDefault("surface_offset", 0.0).AsSingle(), 0.0f) };
                        actorView.AddChild(visual);
                        // The tuple keeps the id, the instance, its starting basis and a true
                        // flag. The instance is later handed to PreparePresentationPose.
                        _modelViews.Add((id, visual, visual.Basis, true));
                        // The mesh's local box is carried through the model's offset and then the
                        // actor's transform, which puts it in Geometry's space for the bounds
                        // merge below.
                        Aabb absolute = actorView.Transform * visual.Transform * visual.Mesh.GetAabb();
                        if (schedule.TryGetValue("texture_uv_period", out Variant textureVelocityValue))
                        {
                            using Godot.Collections.Array textureVelocity = textureVelocityValue.AsGodotArray();
                            // texture_uv_period must hold two numbers. The actor's model style is
                            // prepared before the texture coordinates are set up on the instance,
                            // and either step can end the load.
                            if (textureVelocity.Count != 2)
                            {
                                return Error.InvalidData;
                            }
                            Error styleError = PrepareModelStyle(id, out ModelInstance _);
                            if (styleError != Error.Ok)
                            {
                                return styleError;
                            }
                            Error tileError = visual.PrepareTextureCoordinates(new Vector2(textureVelocity[0].AsSingle(), textureVelocity[1].AsSingle()));
                            if (tileError != Error.Ok)
                            {
                                return tileError;
                            }
                        }
                        // The first model sets Bounds and each later one widens it. Sprites and
                        // no-mesh objects never contribute.
                        Bounds = HasBounds ? Bounds.Merge(absolute) : absolute;
                        HasBounds = true;
                    }
                }
            }
            // Presentation is prepared for every actor only after all of them exist.
            foreach (string id in Actors.Keys)
            {
                PrepareActorPresentation(id);
            }
            // RoundGeometry overrides the flag only when the DisplaySettings node exists;
            // otherwise the flag keeps its current value.
            if (GetNodeOrNull<CalnoDex.Display.DisplaySettings>("/root/DisplaySettings") is { } displaySettings)
                _roundCurvedModels = displaySettings.RoundGeometry;
            if (_roundCurvedModels)
                BeginCurvedModelRounding();

            // Only walkmesh layer 0 produces navigation and collision. With no walkmeshes, neither
            // is built and the grounded pass below does nothing.
            if (WalkmeshLayers.Length != 0)
            {
                WalkSurface featureSurface = WalkmeshLayers[0];
                Vector3[] vertices = featureSurface.Vertices;
                using NavigationMesh navigation = new();
                navigation.SetVertices(vertices);
                // Collision takes a flat list of three points per walkable triangle, in the
                // triangle's vertex order. Navigation instead refers to the shared vertex array by
                // index. Two walkable triangles give six collision points, and unwalkable
                // triangles appear in neither.
                List<Vector3> collision = [];
                foreach (ref readonly WalkTriangle triangle in featureSurface.Triangles.AsSpan())
                {
                    if (!triangle.Walkable)
                    {
                        continue;
                    }
                    foreach (int vertex in triangle.Vertices)
                    {
                        collision.Add(vertices[vertex]);
                    }
                    navigation.AddPolygon(triangle.Vertices);
                }
                // The navigation node and the static body are children of the scene itself, not of
                // Geometry.
                Navigation = new() { NavigationMesh = navigation };
                AddChild(Navigation);
                using ConcavePolygonShape3D shape = new() { Data = collision.ToArray() };
                StaticBody3D body = new();
                CollisionShape3D bodyShape = new() { Shape = shape };
                body.AddChild(bodyShape);
                AddChild(body);
            }
            // Bind grounded script entities only after the feature surface exists.
            foreach (Variant objectValue in document["objects"].AsGodotArray())
            {
                var schedule = objectValue.AsGodotDictionary();
                if (schedule.GetValueOrDefault("grounded", false).AsBool() && WalkmeshLayers.Length != 0)
                {
                    var actor = Actors[schedule["id"].AsInt32().ToString()];
                    // Grounded objects snap onto layer 0 through the same string key the first
                    // pass used. When no hit is found, the actor keeps its document position.
                    SurfaceHit hit = SurfacePosition(actor.Position, -1, WalkmeshLayers[0]);
                    if (hit.Ok)
                    {
                        actor.Position = hit.Position;
                    }
                }
            }
            // screen_drawings is optional. Each drawing has an id and a list of quads, and every
            // quad's texture must resolve to a Texture2D.
            foreach (Variant drawingValue in document.GetValueOrDefault("screen_drawings", new Godot.Collections.Array()).AsGodotArray())
            {
                using Godot.Collections.Dictionary drawing = drawingValue.AsGodotDictionary();
                using Godot.Collections.Array drawings = drawing["drawings"].AsGodotArray();
                string id = drawing["id"].AsString();
                List<ScreenQuad> quads = new(drawings.Count);
                foreach (Variant quadValue in drawings)
                {
                    using Godot.Collections.Dictionary quadScript = quadValue.AsGodotDictionary();
                    using Godot.Collections.Array offset = quadScript["offset"].AsGodotArray();
                    using Godot.Collections.Array size = quadScript["size"].AsGodotArray();
                    if (offset.Count != 2 || size.Count != 2 ||
                        !textures.TryGetValue(quadScript["texture"], out Variant quadTexture) ||
                        quadTexture.AsGodotObject() is not Texture2D quadGeneric)
                    {
                        return Error.InvalidData;
                    }
                    // Unknown blend names become the enum cast of -1, which matches none of the
                    // three named modes and is passed on as it is.
                    CanvasItemMaterial.BlendModeEnum blend = quadScript.GetValueOrDefault("blend", "mix").AsString() switch
                    {
                        "mix" => CanvasItemMaterial.BlendModeEnum.Mix,
                        "add" => CanvasItemMaterial.BlendModeEnum.Add,
                        "subtract" => CanvasItemMaterial.BlendModeEnum.Sub,
                        _ => (CanvasItemMaterial.BlendModeEnum)(-1),
                    };
                    // Quads are tinted white, and both flip flags default to false.
                    quads.Add(new ScreenQuad(quadGeneric, new Vector2(offset[0].AsSingle(), offset[1].AsSingle()),
                        new Vector2(size[0].AsSingle(), size[1].AsSingle()), Colors.White,
                        quadScript.GetValueOrDefault("flip_x", false).AsBool(), quadScript.GetValueOrDefault("flip_y", false).AsBool(), blend));
                }
                // Each drawing is shown once at zero offset, so an error from ShowScreenQuads ends
                // the load, and it is hidden straight away so it starts invisible.
                Error screenError = ShowScreenQuads(id, quads, Vector2.Zero);
                if (screenError != Error.Ok)
                {
                    return screenError;
                }
                HideScreenQuads(id);
            }
            // The camera has to exist before the background layers because each layer's quad
            // becomes its child. Setting Current makes it the active camera.
            Camera = new Camera3D { Current = true };
            AddChild(Camera);
            foreach (Variant backgroundValue in document.GetValueOrDefault("background_layers", new Godot.Collections.Array()).AsGodotArray())
            {
                Godot.Collections.Dictionary background = backgroundValue.AsGodotDictionary();
                string mode = background.GetValueOrDefault("mode", "panorama").AsString();
                // Mode defaults to "panorama", and only the three named modes are accepted.
                if (mode != "panorama" && mode != "gradient" && mode != "plane")
                {
                    return Error.InvalidData;
                }
                // Plane layers check height and camera_height_scale, and the other modes check
                // height and distance. A missing key reads as 0 and passes this check, which is
                // why the presence of height is tested separately below.
                foreach (string key in new[] { "height", mode == "plane" ? "camera_height_scale" : "distance" })
                {
                    Variant number = background.GetValueOrDefault(key, 0);
                    if (number.VariantType is not Variant.Type.Int and not Variant.Type.Float || !float.IsFinite(number.AsSingle()))
                    {
                        return Error.InvalidData;
                    }
                }
                if (mode != "plane")
                {
                    // Panorama and gradient layers need two positive finite numbers such as [320,
                    // 240]. Plane layers skip this check.
                    Variant referenceValue = background.GetValueOrDefault("reference_size");
                    if (referenceValue.VariantType != Variant.Type.Array || referenceValue.AsGodotArray().Count != 2 ||
                        !referenceValue.AsGodotArray().Select(v => v.VariantType is Variant.Type.Int or Variant.Type.Float &&
                            float.IsFinite(v.AsSingle()) && v.AsSingle() > 0.0f).All(v => v))
                    {
                        return Error.InvalidData;
                    }
                }
                // Plane and gradient layers must name a height, while a panorama may leave it out.
                if (mode != "panorama" && !background.ContainsKey("height"))
                {
                    return Error.InvalidData;
                }
                Texture2D? panorama = null;
                // Gradient layers need no texture. The other modes must resolve "texture" to a
                // Texture2D, and a failure here returns FileMissingDependencies rather than
                // InvalidData.
                if (mode != "gradient")
                {
                    if (textures.GetValueOrDefault(background.GetValueOrDefault("texture", "")).AsGodotObject() is not Texture2D panoramaTexture)
                    {
                        return Error.FileMissingDependencies;
                    }
                    panorama = panoramaTexture;
                }
                // Every variant writes the quad's corners straight to clip space at the far plane,
                // so the 2×2 quad fills the screen behind everything else. The plane variant casts
                // a ray per pixel and intersects it with a plane tilted toward the camera's
                // forward direction; the hit's xz divided by world_period plus phase gives a
                // repeating UV. The gradient variant blends top to middle above the horizon and
                // middle to bottom below it. The panorama variant draws the band whose lower edge
                // sits on the horizon.
                string shaderText = mode == "plane"
                    ? "shader_type spatial; render_mode unshaded,depth_draw_never,cull_disabled,fog_disabled; void vertex(){POSITION=vec4(VERTEX.xy,CLIP_SPACE_FAR,1.0);}uniform sampler2D picture:source_color,filter_nearest,repeat_enable;uniform float height;uniform float camera_height_scale;uniform float world_period;uniform vec2 phase;uniform float tilt=0.0;void fragment(){vec4 ray=INV_PROJECTION_MATRIX*vec4(SCREEN_UV.x*2.0-1.0,SCREEN_UV.y*2.0-1.0,1.0,1.0);vec3 direction=(INV_VIEW_MATRIX*vec4(ray.xyz/ray.w,0.0)).xyz;vec3 eye=INV_VIEW_MATRIX[3].xyz;vec2 forward=normalize(-INV_VIEW_MATRIX[2].xz);vec3 normal=vec3(forward.x*sin(tilt),cos(tilt),forward.y*sin(tilt));float denominator=dot(direction,normal);float distance=(height+eye.y*camera_height_scale-eye.y)*normal.y/denominator;vec4 color=vec4(0.0);if(abs(denominator)>0.000001&&distance>0.0){vec2 uv=(eye.xz+direction.xz*distance)/world_period+phase;color=texture(picture,uv);}ALBEDO=solderen_in(color.rgb);ALPHA=color.a;}"
                    : mode == "gradient"
                        ? "shader_type spatial; render_mode unshaded,depth_draw_never,cull_disabled,fog_disabled; void vertex(){POSITION=vec4(VERTEX.xy,CLIP_SPACE_FAR,1.0);}uniform vec4 top_color:source_color;uniform vec4 middle_color:source_color;uniform vec4 bottom_color:source_color;uniform vec2 reference_size;uniform float horizon;uniform float band_width;uniform float upper_band_width=64.0;void fragment(){float y=SCREEN_UV.y*reference_size.y;ALBEDO=y<horizon?mix(solderen_in(top_color.rgb),solderen_in(middle_color.rgb),clamp((y-horizon+upper_band_width)/max(upper_band_width,0.0001),0.0,1.0)):mix(solderen_in(middle_color.rgb),solderen_in(bottom_color.rgb),clamp((y-horizon)/band_width,0.0,1.0));}"
                        : "shader_type spatial; render_mode unshaded,depth_draw_never,cull_disabled,fog_disabled; void vertex(){POSITION=vec4(VERTEX.xy,CLIP_SPACE_FAR,1.0);}uniform sampler2D panorama:source_color,filter_linear,repeat_enable;uniform bool fill_background=false;uniform vec2 reference_size;uniform vec2 pixel_size;uniform float horizontal_offset;uniform float horizon;void fragment(){vec2 pixel=SCREEN_UV*reference_size;float y=(pixel.y-horizon+pixel_size.y)/pixel_size.y;vec4 color=vec4(0.0);if(fill_background||(y>=0.0&&y<=1.0))color=texture(panorama,vec2((pixel.x+horizontal_offset)/pixel_size.x,clamp(y,0.5/pixel_size.y,1.0-0.5/pixel_size.y)));ALBEDO=solderen_in(color.rgb);ALPHA=fill_background?1.0:color.a;}";
                if (mode == "plane")
                {
                    // Only the plane variant is drawn additively over what lies behind it.
                    shaderText = shaderText.Replace("render_mode unshaded,", "render_mode blend_add,unshaded,");
                }
                // Two tint uniforms are declared ahead of the fragment function in every mode.
                shaderText = shaderText.Replace("void fragment(){", "uniform float geometry_tint_gain=1.0;uniform bool geometry_tint_grey=false;void fragment(){");
                // The fragment function is the last function in each text, so its closing brace is
                // the last one. Inserting there makes the tint run after ALBEDO is set.
                int fragmentEnd = shaderText.LastIndexOf('}');
                // In grey mode each channel is rounded to 0–255 and pulled toward the channel
                // average by the gain in 1/32 steps. With gain 0.5, keep is 16, and levels (200,
                // 100, 0) average 100 and become (150, 100, 50). Otherwise ALBEDO is simply scaled
                // by the gain.
                shaderText = shaderText.Insert(fragmentEnd, "bool solderen_linear=!OUTPUT_IS_SRGB&&!solderen_display_space;vec3 solderen_drawn=solderen_linear?solderen_encode(ALBEDO):ALBEDO;if(geometry_tint_grey){ivec3 level=ivec3(round(clamp(solderen_drawn,0.0,1.0)*255.0));int grey=(level.r+level.g+level.b)/3;int keep=int(round(geometry_tint_gain*32.0));ivec3 offset=level-ivec3(grey);ivec3 tinted=ivec3(grey)+ivec3(sign(vec3(offset)))*((abs(offset)*keep)/32);solderen_drawn=vec3(tinted)/255.0;}else solderen_drawn*=geometry_tint_gain;ALBEDO=solderen_linear?solderen_decode(solderen_drawn):solderen_drawn;");
                // This final text serves both as the compiled shader code and as the cache key.
                shaderText = CalnoDex.Display.DisplaySpace.WithFunctions(shaderText);
                // Layers whose final text is identical share one Shader, so two panorama layers
                // compile only once.
                if (!BackgroundShaders.TryGetValue(shaderText, out Shader? shader))
                {
                    BackgroundShaders.Add(shaderText, shader = new Shader { Code = shaderText });
                }
                ShaderMaterial material = new()
                {
                    Shader = shader,
                    RenderPriority = background.GetValueOrDefault("priority", -128).AsInt32()
                };
                if (mode == "plane")
                {
                    // world_period must be a positive finite number, and uv_velocity must hold two
                    // finite numbers. The phase starts at zero.
                    Variant periodValue = background.GetValueOrDefault("world_period");
                    if (periodValue.VariantType is not Variant.Type.Int and not Variant.Type.Float)
                    {
                        return Error.InvalidData;
                    }
                    double period = periodValue.AsDouble();
                    Variant velocityValue = background.GetValueOrDefault("uv_velocity");
                    if (!double.IsFinite(period) || period <= 0.0 || velocityValue.VariantType != Variant.Type.Array ||
                        velocityValue.AsGodotArray().Count != 2 ||
                        !velocityValue.AsGodotArray().Select(v => v.VariantType is Variant.Type.Int or Variant.Type.Float &&
                            float.IsFinite(v.AsSingle())).All(v => v))
                    {
                        return Error.InvalidData;
                    }
                    material.SetShaderParameter("picture", panorama);
                    material.SetShaderParameter("height", background["height"]);
                    // The plane sits at height + eye.y × (scale − 1) relative to the eye. With
                    // scale 0 it stays at a fixed world height; with scale 1 it keeps a fixed
                    // offset from the camera.
                    material.SetShaderParameter("camera_height_scale", background.GetValueOrDefault("camera_height_scale", 0));
                    material.SetShaderParameter("world_period", period);
                    material.SetShaderParameter("phase", Vector2.Zero);
                }
                else
                {
                    // reference_size was already validated above for non-plane modes, so it can be
                    // indexed directly.
                    Godot.Collections.Array referenceSize = background["reference_size"].AsGodotArray();
                    material.SetShaderParameter("reference_size", new Vector2(referenceSize[0].AsSingle(), referenceSize[1].AsSingle()));
                    if (mode == "gradient")
                    {
                        // Exactly three colours are required, in top, middle, bottom order, each
                        // with three finite channels. The Color constructor fills in an alpha of
                        // 1.
                        Variant colorsValue = background.GetValueOrDefault("colors");
                        if (colorsValue.VariantType != Variant.Type.Array || colorsValue.AsGodotArray().Count != 3)
                        {
                            return Error.InvalidData;
                        }
                        Godot.Collections.Array colors = colorsValue.AsGodotArray();
                        for (int colorIndex = 0; colorIndex < 3; colorIndex++)
                        {
                            if (colors[colorIndex].VariantType != Variant.Type.Array || colors[colorIndex].AsGodotArray().Count != 3)
                            {
                                return Error.InvalidData;
                            }
                            Godot.Collections.Array channels = colors[colorIndex].AsGodotArray();
                            foreach (Variant channel in channels)
                            {
                                if (channel.VariantType is not Variant.Type.Int and not Variant.Type.Float ||
                                    !float.IsFinite(channel.AsSingle()))
                                {
                                    return Error.InvalidData;
                                }
                            }
                            material.SetShaderParameter(new[] { "top_color", "middle_color", "bottom_color" }[colorIndex],
                                new Color(channels[0].AsSingle(), channels[1].AsSingle(), channels[2].AsSingle()));
                        }
                        // band_width defaults to 64 and must be finite and positive.
                        float band = background.GetValueOrDefault("band_width", 64.0f).AsSingle();
                        if (!float.IsFinite(band) || band <= 0.0f)
                        {
                            return Error.InvalidData;
                        }
                        material.SetShaderParameter("band_width", band);
                    }
                    else
                    {
                        // pixel_size defaults to reference_size.
                        Godot.Collections.Array pixelSize = background.GetValueOrDefault("pixel_size", referenceSize).AsGodotArray();
                        material.SetShaderParameter("pixel_size", new Vector2(pixelSize[0].AsSingle(), pixelSize[1].AsSingle()));
                        material.SetShaderParameter("panorama", panorama);
                        // With fill_background set, every pixel samples the panorama with y
                        // clamped and alpha forced to 1. Otherwise only rows from horizon −
                        // pixel_size.y up to the horizon are drawn.
                        material.SetShaderParameter("fill_background", background.GetValueOrDefault("fill_background", false));
                    }
                }
                BackgroundLayer layer = new()
                {
                    Material = material,
                    Mode = mode == "plane" ? BackgroundMode.Plane : mode == "gradient" ? BackgroundMode.Gradient : BackgroundMode.Panorama
                };
                if (mode == "gradient")
                {
                    // The upper blend starts out as wide as the lower one. lower_anchor_scale can
                    // zero it later in this pass.
                    layer.GradientBandWidth = background.GetValueOrDefault("band_width", 64.0f).AsSingle();
                    material.SetShaderParameter("upper_band_width", layer.GradientBandWidth);
                }
                if (mode == "plane")
                {
                    // uv_velocity was validated in the plane branch above.
                    using var velocity = background["uv_velocity"].AsGodotArray();
                    layer.UvVelocity = new Vector2(velocity[0].AsSingle(), velocity[1].AsSingle());
                }
                else
                {
                    using Godot.Collections.Array size = background["reference_size"].AsGodotArray();
                    using var pixelSize = background.GetValueOrDefault("pixel_size", size).AsGodotArray();
                    // Width and PixelHeight come from pixel_size, which defaults to
                    // reference_size. Distance, height and turns default to 0.
                    layer.ReferenceSize = new Vector2(size[0].AsSingle(), size[1].AsSingle());
                    layer.Width = pixelSize[0].AsSingle();
                    layer.PixelHeight = pixelSize[1].AsSingle();
                    layer.Distance = background.GetValueOrDefault("distance", 0).AsSingle();
                    layer.Height = background.GetValueOrDefault("height", 0).AsSingle();
                    layer.Turns = background.GetValueOrDefault("turns", 0).AsSingle();
                    // distance_scale is allowed only on panoramas and must be a dictionary with
                    // four finite numbers. Step and levels must also be positive, and quantum must
                    // be non-negative.
                    if (background.TryGetValue("distance_scale", out Variant distanceScaleValue))
                    {
                        if (mode != "panorama" || distanceScaleValue.VariantType != Variant.Type.Dictionary)
                        {
                            return Error.InvalidData;
                        }
                        using var scale = distanceScaleValue.AsGodotDictionary();
                        foreach (string key in new[] { "offset", "step", "levels", "quantum" })
                        {
                            Variant value = scale.GetValueOrDefault(key);
                            if (value.VariantType is not Variant.Type.Int and not Variant.Type.Float ||
                                !float.IsFinite(value.AsSingle()))
                            {
                                return Error.InvalidData;
                            }
                        }
                        layer.DistanceScaleOffset = scale["offset"].AsSingle();
                        layer.DistanceScaleStep = scale["step"].AsSingle();
                        layer.DistanceScaleLevels = scale["levels"].AsSingle();
                        layer.DistanceScaleQuantum = scale["quantum"].AsSingle();
                        if (layer.DistanceScaleStep <= 0.0f || layer.DistanceScaleLevels <= 0.0f || layer.DistanceScaleQuantum < 0.0f)
                        {
                            return Error.InvalidData;
                        }
                    }
                    // lower_anchor_scale is allowed only on gradients. Zeroing upper_band_width
                    // makes the shader's upper blend factor clamp to 0 above the horizon, so that
                    // region is solid top colour.
                    if (background.TryGetValue("lower_anchor_scale", out Variant lowerScaleValue))
                    {
                        if (mode != "gradient" || lowerScaleValue.VariantType is not Variant.Type.Int and not
                            Variant.Type.Float || !float.IsFinite(lowerScaleValue.AsSingle()))
                        {
                            return Error.InvalidData;
                        }
                        layer.LowerAnchorScale = lowerScaleValue.AsSingle();
                        material.SetShaderParameter("upper_band_width", 0.0f);
                    }
                }
                if (mode == "plane" && background.TryGetValue("pitch_tilt_curve", out Variant tiltValue))
                {
                    // The tilt curve is used only by plane layers and needs at least two [pitch,
                    // angle] points. Pitch must lie within ±π/2 and angle within ±π.
                    if (tiltValue.VariantType != Variant.Type.Array || tiltValue.AsGodotArray().Count < 2)
                    {
                        return Error.InvalidData;
                    }
                    Curve tilt = new()
                    {
                        MinDomain = -Mathf.Pi / 2.0f,
                        MaxDomain = Mathf.Pi / 2.0f,
                        MinValue = -Mathf.Pi,
                        MaxValue = Mathf.Pi
                    };
                    // Starting from negative infinity lets the first point pass. After that each
                    // pitch must be strictly greater than the last, so [[0, 0], [0, 1]] fails.
                    float previous = float.NegativeInfinity;
                    foreach (Variant pointValue in tiltValue.AsGodotArray())
                    {
                        if (pointValue.VariantType != Variant.Type.Array || pointValue.AsGodotArray().Count != 2)
                        {
                            return Error.InvalidData;
                        }
                        Godot.Collections.Array point = pointValue.AsGodotArray();
                        foreach (Variant value in point)
                        {
                            if (value.VariantType is not Variant.Type.Int and not Variant.Type.Float || !float.IsFinite(value.AsSingle()))
                            {
                                return Error.InvalidData;
                            }
                        }
                        float pitch = point[0].AsSingle();
                        float angle = point[1].AsSingle();
                        if (pitch <= previous || pitch < tilt.MinDomain || pitch > tilt.MaxDomain ||
                            angle < tilt.MinValue || angle > tilt.MaxValue)
                        {
                            return Error.InvalidData;
                        }
                        // Linear tangents on both sides make the curve piecewise linear between
                        // the points.
                        tilt.AddPoint(new Vector2(pitch, angle), leftMode: Curve.TangentMode.Linear, rightMode: Curve.TangentMode.Linear);
                        previous = pitch;
                    }
                    layer.PitchTilt = tilt;
                }
                layer.Resource = background.GetValueOrDefault("resource", "").AsString();
                // BaseTurns keeps the turns value the document gave.
                layer.BaseTurns = layer.Turns;
                MeshInstance3D view = new()
                {
                    Visible = background.GetValueOrDefault("enabled", true).AsBool(),
                    Mesh = new QuadMesh { Size = new Vector2(2.0f, 2.0f) },
                    // This environment polygon has an intentionally immense clip
                    // volume so that it is never frustum culled.
                    CustomAabb = new Aabb(new Vector3(-100000f, -100000f, -100000f), new Vector3(200000f, 200000f, 200000f))
                };
                view.MaterialOverride = material;
                layer.View = view;
                // As a child of the camera, the quad moves with it; the shaders ignore its world
                // placement anyway.
                Camera.AddChild(view);
                BackgroundLayers.Add(layer);
            }
            // Poses are prepared only after the camera and every model view exist, and are skipped
            // when there is no manager.
            _presentation?.PreparePresentationPose(Camera, true);
            foreach (var modelView in _modelViews)
            {
                _presentation?.PreparePresentationPose(modelView.Item2, true);
            }
            if (document.TryGetValue("texture_patches", out Variant patchValue))
            {
                using Godot.Collections.Dictionary patches = patchValue.AsGodotDictionary();
                // Each patch maps source names to keys in textures, and any key that does not
                // resolve to a Texture2D returns FileMissingDependencies.
                foreach (KeyValuePair<Variant, Variant> pair in patches)
                {
                    using Godot.Collections.Dictionary patch = pair.Value.AsGodotDictionary();
                    Dictionary<string, Texture2D> sources = [];
                    foreach (KeyValuePair<Variant, Variant> source in patch)
                    {
                        if (!textures.TryGetValue(source.Value, out Variant value) || value.AsGodotObject() is not Texture2D texture)
                        {
                            return Error.FileMissingDependencies;
                        }
                        sources.Add(source.Key.AsString(), texture);
                    }
                    Error patchError = PrepareTexturePatch(pair.Key.AsString(), sources);
                    if (patchError != Error.Ok)
                    {
                        return patchError;
                    }
                }
            }
            if (document.TryGetValue("texture_strips", out Variant stripValue))
            {
                using Godot.Collections.Dictionary strips = stripValue.AsGodotDictionary();
                foreach (KeyValuePair<Variant, Variant> pair in strips)
                {
                    using Godot.Collections.Dictionary script = pair.Value.AsGodotDictionary();
                    // width_words and strips must be at least 1, and strips must not exceed
                    // ScreenPolygonSurfaces. Shift must be in 0–15, and velocity must fit a signed
                    // byte (−128 to 127).
                    int width = script["width_words"].AsInt32();
                    int count = script["strips"].AsInt32();
                    int shift = script["shift"].AsInt32();
                    int velocity = script["velocity"].AsInt32();
                    if (width < 1 || count < 1 || count > ScreenPolygonSurfaces || shift is < 0 or > 15 ||
                        velocity is < sbyte.MinValue or > sbyte.MaxValue)
                    {
                        return Error.InvalidData;
                    }
                    using Godot.Collections.Array drawingsValue = script["drawings"].AsGodotArray();
                    var drawings = new TextureStripDrawing[drawingsValue.Count];
                    int drawingIndex = 0;
                    foreach (Variant drawingValue in drawingsValue)
                    {
                        using Godot.Collections.Dictionary drawing = drawingValue.AsGodotDictionary();
                        string textureId = drawing["texture"].AsString();
                        string sourceId = drawing["source"].AsString();
                        // Both the target texture and the source must resolve to Texture2D
                        // entries, or the load fails with InvalidData.
                        if (!textures.TryGetValue(textureId, out Variant textureValue) || textureValue.AsGodotObject() is not Texture2D textureResource ||
                            !textures.TryGetValue(sourceId, out Variant sourceValue) || sourceValue.AsGodotObject() is not Texture2D sourceResource)
                        {
                            return Error.InvalidData;
                        }
                        // The source is decompressed, converted to RGBA8 and stripped of mipmaps,
                        // so GetData later holds only base-level pixels at four bytes each.
                        Image sourceImage = sourceResource.GetImage();
                        if (sourceImage.IsCompressed() && sourceImage.Decompress() != Error.Ok)
                        {
                            return Error.InvalidData;
                        }
                        sourceImage.Convert(Image.Format.Rgba8);
                        sourceImage.ClearMipmaps();
                        // The first drawing that names a texture id creates the shared surface.
                        // Later drawings, in this strip or others, reuse it and its Canvas.
                        if (!_textureStripSurfaces.TryGetValue(textureId, out TextureStripSurface? surface))
                        {
                            Image textureImage = textureResource.GetImage();
                            if (textureImage.IsCompressed() && textureImage.Decompress() != Error.Ok)
                            {
                                return Error.InvalidData;
                            }
                            textureImage.Convert(Image.Format.Rgba8);
                            textureImage.ClearMipmaps();
                            surface = new TextureStripSurface { Id = textureId, Texture = ImageTexture.CreateFromImage(textureImage), Canvas = textureImage, Pixels = textureImage.GetData() };
                            _textureStripSurfaces.Add(textureId, surface);
                            // The original strip primitive can later bind this
                            // padded page. Bind the same runtime texture here;
                            // no per-frame patch allocation or upload is needed.
                            foreach (StandardMaterial3D material in Materials)
                            {
                                // Every material whose recorded binding equals this texture id
                                // switches its albedo to the surface's ImageTexture.
                                if (_materialTextures.TryGetValue(material, out string binding) && binding == textureId)
                                {
                                    material.AlbedoTexture = surface.Texture;
                                }
                            }
                        }
                        Image page = surface.Canvas;
                        using Godot.Collections.Array spansValue = drawing["spans"].AsGodotArray();
                        var spans = new TextureStripSpan[spansValue.Count];
                        int spanIndex = 0;
                        foreach (Variant spanValue in spansValue)
                        {
                            using Godot.Collections.Array span = spanValue.AsGodotArray();
                            if (span.Count != 8)
                            {
                                return Error.InvalidData;
                            }
                            int logicalStrip = span[0].AsInt32();
                            int x = span[1].AsInt32();
                            int y = span[2].AsInt32();
                            int pixelWidth = span[3].AsInt32();
                            int sourceX = span[4].AsInt32();
                            int sourceY = span[5].AsInt32();
                            int source16 = span[6].AsInt32();
                            bool sourcePadded = span[7].AsBool();
                            // Each span must name a strip below count and fit inside the page
                            // horizontally. source16 must be 1, 2 or 4, and the source image must
                            // be exactly width_words × source16 pixels wide, so width_words 8 with
                            // source16 2 requires 16 pixels. An unpadded span may not be wider
                            // than the source.
                            if (logicalStrip < 0 || logicalStrip >= count || x < 0 || y < 0 || pixelWidth < 1 || x + pixelWidth > page.GetWidth() ||
                                y >= page.GetHeight() || (source16 is < 1 or > 2 and not 4) ||
                                sourceImage.GetWidth() != width * source16 || sourceX < 0 || sourceX >= sourceImage.GetWidth() ||
                                sourceY < 0 || sourceY >= sourceImage.GetHeight() || (!sourcePadded && pixelWidth > sourceImage.GetWidth()))
                            {
                                return Error.InvalidData;
                            }
                            // Each span covers a single row of the page, starting at (x, y) and
                            // pixelWidth pixels long.
                            spans[spanIndex++] = new TextureStripSpan(logicalStrip, new Rect2I(x, y, pixelWidth, 1), new Vector2I(sourceX, sourceY), source16, sourcePadded);
                        }
                        // The source bytes are copied out with GetData before the image is
                        // disposed.
                        drawings[drawingIndex++] = new TextureStripDrawing(surface, sourceImage.GetData(), sourceImage.GetWidth(), spans);
                        sourceImage.Dispose();
                    }
                    // Both per-strip arrays have count entries and start zeroed. A strip name
                    // already present in _textureStrips refuses the load.
                    if (!_textureStrips.TryAdd(pair.Key.AsString(), new TextureStripAnimation(width, shift, (sbyte)velocity, new short[count], new sbyte[count], drawings)))
                    {
                        return Error.InvalidData;
                    }
                }
            }
            // The finishing steps run only on success: drawings under Geometry are warmed up,
            // physics interpolation is reset, and the presentation is marked dirty.
            WarmUpDrawingsUnder(Geometry);
            ResetPhysicsInterpolation();
            _presentationDirty = true;
            return Error.Ok;
        }
    }
