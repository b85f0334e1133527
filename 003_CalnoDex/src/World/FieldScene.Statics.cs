/*
 * Holds the static, process-wide data of the field scene: shader uniform names, input action
 * names, theme item names and node metadata keys as StringName values; caches of shaders; and
 * three regular expressions that scan shader source text. It also declares the small nested types
 * used to track pending presentation work (animation, camera and dialogue waits, each carrying a
 * receipt and a completion) and per-actor motion state (walk targets, routes and interpolated
 * shape). Because every field here is static, the caches and the StopRig and ClippedSpriteStyle
 * instances are shared by all FieldScene instances.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using CalnoDex.Data;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene : Node3D
{
    /// <summary>
    /// Cache of background shaders keyed by ordinal, case-sensitive strings; being static, it
    /// outlives any single scene and is shared by every FieldScene.
    /// </summary>
    private static readonly Dictionary<string, Shader> BackgroundShaders = new(StringComparer.Ordinal);
    private static readonly StringName AffineParameter = "solderen_affine";
    /// <summary>
    /// Matches a call of the form texture(name, UV), allowing whitespace around the parentheses and
    /// comma, and captures the sampler identifier in group 1; for example, texture( tex , UV )
    /// captures tex.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TextureOfUv = new(@"texture\s*\(\s*(\w+)\s*,\s*UV\s*\)", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches UV only as a whole word, so identifiers such as UV2 or MY_UV do not match, because
    /// digits and underscores count as word characters.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex UvWord = new(@"\bUV\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches POSITION as a whole word followed by optional whitespace and an equals sign.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex WritesPosition = new(@"\bPOSITION\s*=", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly StringName CameraLeftAction = "field_camera_left";
    private static readonly StringName CameraRightAction = "field_camera_right";
    /// <summary>
    /// One shared RigAnimation with Stop set; since it is a single static instance, changing its
    /// members would affect every use of it.
    /// </summary>
    private static readonly RigAnimation StopRig = new() { Stop = true };
    /// <summary>
    /// The same uniform name, depth_bias, is also held by ParticleDepthBias and
    /// SpriteLayerDepthBiasParameter, so all three address one uniform in any shader that declares
    /// it.
    /// </summary>
    private static readonly StringName SpriteDepthBiasParameter = "depth_bias";
    private static readonly StringName SpritePictureParameter = "picture";
    /// <summary>
    /// These two keys are Variant values rather than StringName, built from plain strings by
    /// implicit conversion.
    /// </summary>
    private static readonly Variant PresentationKey_flip_x = "flip_x";
    private static readonly Variant PresentationKey_flip_y = "flip_y";
    private static readonly StringName BackgroundTilt = "tilt";
    private static readonly StringName BackgroundPhase = "phase";
    private static readonly StringName BackgroundHorizon = "horizon";
    private static readonly StringName BackgroundHorizontalOffset = "horizontal_offset";
    private static readonly StringName BackgroundBandWidth = "band_width";
    private static readonly StringName BackgroundPixelSize = "pixel_size";
    private static readonly StringName ColourStepParameter = "colour_step";
    private static readonly StringName DialoguePanelTheme = "panel";
    private static readonly StringName DialogueFontTheme = "font";
    private static readonly StringName DialogueFontSizeTheme = "font_size";
    private static readonly StringName DialogueLineSpacingTheme = "line_spacing";
    private static readonly StringName WarpOffsetParameter = "offset";
    private static readonly StringName WarpAmplitudeParameter = "amplitude";
    private static readonly StringName WarpFrequencyParameter = "frequency";
    private static readonly StringName WarpPhaseParameter = "phase";
    private static readonly StringName WarpSizeParameter = "display_size";
    private static readonly StringName WarpQuantumParameter = "quantum";
    private static readonly StringName WarpPinnedParameter = "pinned";
    private static readonly StringName AdditiveHighlightParameter = "additive_highlight_gain";
    private static readonly StringName BackgroundTopColor = "top_color";
    private static readonly StringName BackgroundMiddleColor = "middle_color";
    private static readonly StringName BackgroundBottomColor = "bottom_color";
    private static readonly StringName BackgroundUpperBandWidth = "upper_band_width";
    private static readonly StringName BackgroundPanoramaPicture = "panorama";
    private static readonly StringName FixedYMirroredMeta = "fixed_y_mirrored";
    private static readonly StringName FieldLeftAction = "ui_left";
    private static readonly StringName FieldRightAction = "ui_right";
    private static readonly StringName FieldUpAction = "ui_up";
    private static readonly StringName FieldDownAction = "ui_down";
    private static readonly StringName FieldJumpAction = "field_jump";
    private static readonly StringName OrderRuleParameter = "solderen_order_rule";
    private static readonly StringName OrderTableParameter = "solderen_order_table";
    private static readonly StringName OrderEntryParameter = "solderen_order_entry";
    private static readonly StringName OrderScreenParameter = "solderen_order_screen";
    private static readonly StringName OrderLateralParameter = "solderen_order_lateral";
    private static readonly StringName OrderCullParameter = "solderen_cull";
    private static readonly StringName OrderBoundParameter = "solderen_order_bound";
    private static readonly StringName OrderFrameParameter = "solderen_order_frame";
    private static readonly StringName OrderLastParameter = "solderen_order_last";
    private static readonly StringName OrderTouchParameter = "solderen_order_touch";
    private static readonly Dictionary<string, Shader> OrderedShaders = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a shader to a derived copy without keeping the source alive: once a key shader is
    /// garbage-collected its entry goes with it, which a plain Dictionary would prevent.
    /// </summary>
    private static readonly ConditionalWeakTable<Shader, Shader> OrderedCopies = new();
    private static readonly StringName ParticlePicture = "picture";
    private static readonly StringName ParticleDepthBias = "depth_bias";
    private static readonly StringName RigLightBackParameter = "solderen_light_back";
    private static readonly StringName RigTintParameter = "solderen_tint";
    /// <summary>
    /// Cache with one shader per canvas blend mode, keyed by the enum value.
    /// </summary>
    private static readonly Dictionary<CanvasItemMaterial.BlendModeEnum, Shader> ScreenPolygonShaders = new();
    private static readonly StringName ShadowDecalParameter = "decal";
    private static readonly StringName SpriteTintMeta = "tint";
    private static readonly StringName SpriteTintBypassMeta = "tint_bypass";
    private static readonly StringName SpriteScaleSignParameter = "scale_sign";
    private static readonly StringName SpritePivotParameter = "pivot";
    private static readonly StringName SpriteAngleParameter = "angle";
    private static readonly StringName SpriteTiltParameter = "tilt";
    private static readonly StringName SpriteClipSideParameter = "clip_side";
    private static readonly StringName SpriteClipHeightParameter = "clip_height";
    private static readonly StringName SpriteClipFrameParameter = "clip_frame";
    private static readonly StringName SpriteStripWidthParameter = "strip_width";
    private static readonly StringName SpriteStripCenterParameter = "strip_center";
    private static readonly StringName SpriteScaleBeforeRotationParameter = "scale_before_rotation";
    private static readonly StringName SpriteWorldSpaceParameter = "world_space";
    private static readonly StringName SpriteRepeatXParameter = "repeat_x";
    private static readonly SpriteStyle ClippedSpriteStyle = new();
    /// <summary>
    /// These three blend names are exactly the keys of SpriteAnchoredShaderKeys, so any other name
    /// has no anchored shader key there.
    /// </summary>
    private static readonly string[] SpriteBlendNames = { "mix", "add", "subtract" };
    private static readonly StringName SpriteAnchorDepthBiasParameter = "anchor_depth_bias";
    private static readonly Dictionary<string, string> SpriteAnchoredShaderKeys = new() { ["mix"] = "mix.anchor", ["add"] = "add.anchor", ["subtract"] = "subtract.anchor" };
    private static readonly StringName SpriteSecondTintParameter = "second_tint";
    private static readonly StringName SpriteDepthAnchorParameter = "depth_anchor";
    private static readonly StringName SpriteLayerDepthBiasParameter = "depth_bias";
    /// <summary>
    /// Eleven uniform names kept as one set; strip_phase has no StringName field of its own and
    /// appears only in this list.
    /// </summary>
    private static readonly StringName[] SpriteLayerSharedParameters = { "scale_sign", "pivot", "angle", "tilt", "world_space", "scale_before_rotation", "repeat_x", "strip_width", "strip_center", "strip_phase", "tint_bypass" };
    private static readonly Dictionary<string, List<string>> SpriteLayerKeys = new();
    /// <summary>
    /// The arguments are the x, y and z columns with x negated, so multiplying a vector by this
    /// basis flips only its X sign: (2, 3, 4) becomes (-2, 3, 4).
    /// </summary>
    private static readonly Basis ViewMirror = new(new Vector3(-1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f));
    private static readonly Dictionary<FieldBlend, Shader> TriangleShaders = new();
    private static readonly Dictionary<string, Shader> VertexLightShaders = new();
    private static readonly StringName VertexLightTexture = "albedo_texture";
    private static readonly StringName VertexLightTextured = "textured";
    private static readonly StringName VertexLightAlbedo = "albedo_color";
    private static readonly StringName VertexLightBack = "light_back";
    private static readonly StringName VertexLightDirections = "light_directions";
    private static readonly StringName VertexLightColours = "light_colours";
    private static readonly StringName VertexLightNormalSteps = "normal_steps";
    private static readonly StringName VertexLightShadeSteps = "shade_steps";
    private static readonly StringName VertexLightShadeLimit = "shade_limit";

    /// <summary>
    /// Value-typed record of a presentation receipt, its animation completion and a long Order
    /// value; being a readonly record struct, two instances are equal only when all three fields
    /// are equal.
    /// </summary>
    private readonly record struct AnimationWait(PresentationReceipt Receipt, ActorAnimationCompletion Completed, long Order);

    /// <summary>
    /// Unless given, FrameGroup is -1, Period is 1 and Tick is 0, so callers may pass only the
    /// first five values.
    /// </summary>
    private readonly record struct CameraWait(PresentationReceipt Receipt, CameraPart[] Components, double FitTolerance, bool ActorClock, CameraCompletion Completed, int FrameGroup = -1, int Period = 1, int Tick = 0);

    /// <summary>
    /// Mutable per-walk state held by reference, so updates to its fields are seen by every holder
    /// of the same instance; a null Heading means no heading value was supplied.
    /// </summary>
    private sealed class ActorWalk {
        public Vector3 Destination;
        public float? Heading;
        public float FramesPerUnit;
        public float FramesPerTurn;
        public float TicksPerFrame;
        public int Phase;
    }

    /// <summary>
    /// The Points reference is readonly, but the list itself can still be added to and cleared.
    /// </summary>
    private sealed class ActorRoute {
        public readonly List<Vector3> Points = new();
        public float Pace;
    }

    /// <summary>
    /// Each transform part has a From and To value plus a tick counter and tick total; Scale and
    /// ScaleTo start at one, while ScaleFrom starts at the zero vector.
    /// </summary>
    public sealed class ActorShape {
        public Vector3 Angles;
        internal Vector3 AnglesFrom;
        internal Vector3 AnglesTo;
        internal Vector3 ScaleFrom;
        /// <summary>
        /// Scale is applied first, then the Euler rotation in XYZ order, then a yaw about Up in
        /// steps of a 4096th of a turn; SwayCount is halved with integer division, so 5 gives 2
        /// steps, about -0.00307 radians.
        /// </summary>
        public Basis Body => new Basis(Vector3.Up, -(SwayCount / 2) * Mathf.Tau / 4096f) * Basis.FromEuler(Angles, EulerOrder.Xyz) * Basis.FromScale(Scale);
        public Vector3 Scale = Vector3.One;
        internal Vector3 ScaleTo = Vector3.One;
        public ActorShape() {
        }
        public int SwayPeriod;
        public int SwayCount;
        internal bool SwayFalling;
        internal float SwayTicks;
        internal float SwayTicksPerStep = 1f;
        internal int AnglesTick;
        internal int AnglesTicks;
        internal int ScaleTick;
        internal int ScaleTicks;
    }

    /// <summary>
    /// Every member is required, so an object initializer that omits any of the five does not
    /// compile.
    /// </summary>
    private sealed class DepthCueBinding {
        public required StandardMaterial3D Source;
        public required ShaderMaterial Cue;
        public required Material Override;
        public required Mesh Mesh;
        public required string Variant;
    }

    /// <summary>
    /// Same shape as AnimationWait but carrying a DialogueCompletion, with equality across receipt,
    /// completion and Order.
    /// </summary>
    private readonly record struct DialogueWait(PresentationReceipt Receipt, DialogueCompletion Completed, long Order);

    private readonly partial record struct CompletedDialogue(DialogueWait Wait, DialogueAnswer Answer);
}
