/*
 * Holds the state of a Godot 3D node: events for other code to handle, fields for the camera,
 * screen effects, dialogue, particles and control, and shader source kept as string constants.
 * OrderUniforms and OrderVertex work as a pair. They let each mesh instance draw its vertices at a
 * depth taken from a sort key built from the primitive's corners rather than at their true depth.
 * They also move vertices out of the clip volume when those corners fail range, screen, facing,
 * touch or bound tests. Setting TextureFilter copies the value onto every material in Materials,
 * and entering the tree adds the node to the "solderen_fields" group.
 */
using Godot;
using System.Collections.Generic;

#pragma warning disable CS0618

namespace CalnoDex.World;

/// The runtime object of the engine's field rendering.
public partial class FieldScene : Node3D
{

    public event PresentationFailedEventHandler PresentationFailed;
    public event InteractionRequestedEventHandler InteractionRequested;
    public event AnimationMarkerEventHandler AnimationMarker;

    public MovementClassSet MovementClasses;
    private int _freeActorConditionCount;

    private int _actorConditionCount;
    private bool _notifyingActorConditions;
    private Vector2I _affineGrid;

    public Camera3D Camera;
    public float SpriteNearClip;
    public NavigationRegion3D Navigation;
    public Node3D Geometry;
    public Aabb Bounds;
    public bool HasBounds;

    private int _animationWaitCapacity;
    private long _animationWaitOrder;
    private bool _notifyingAnimations;
    private Vector3 _cameraEyeGoal;
    private Vector3 _cameraTargetGoal;
    private BackBufferCopy _colourDepthCopy;
    private ColorRect _colourDepthView;
    private int _colourDepthBits;
    private BackBufferCopy _colourDepthFirstCopy;
    private ColorRect _colourDepthFirst;
    private BackBufferCopy _colourDepthFirstAfter;
    private StyleBoxFlat _dialogueFrame;
    private StyleBoxEmpty _dialogueFrameless;
    private int _dialogueWaitCapacity;
    private long _dialogueWaitSerial;
    private bool _notifyingDialogues;
    private bool _advancingDialogues;
    private int _freeDistortionWaitCount;
    private bool _notifyingDistortion;
    private MeshInstance3D _dome;

    /// <summary>
    /// Declares the gain uniform that goes into a shader together with AdditiveHighlightFragment.
    /// Its default of 1.0 makes that fragment leave the colour unchanged.
    /// </summary>
    private const string AdditiveHighlightUniform = "uniform float additive_highlight_gain=1.0;";

    /// <summary>
    /// Multiplies c.rgb by 1 + (gain - 1) times a smoothstep of the brightest channel, so only
    /// bright texels are boosted. With gain 2, a texel whose brightest channel is 1.0 doubles, one
    /// at 0.75 is multiplied by 1.5, and one at 0.5 or below is untouched. The line reads a
    /// variable c that the host shader has to declare before it.
    /// </summary>
    private const string AdditiveHighlightFragment =
        "ALBEDO=c.rgb*(1.0+(additive_highlight_gain-1.0)*smoothstep(0.5,1.0,max(c.r,max(c.g,c.b))));";

    private SceneManager _presentation;

    /// <summary>
    /// Per-instance uniforms read by OrderVertex, and each default switches its feature off. Rule 0
    /// keeps the renderer's own position. A touch x0 equal to x1 disables the touch test, frame.z
    /// of 0 disables the screen bound, and the screen rectangle spans all of NDC. An order_last of
    /// 3.0e38 leaves no key above the limit. As instance uniforms they can differ per mesh instance
    /// while the material is shared.
    /// </summary>
    internal const string OrderUniforms = "instance uniform float solderen_order_rule = 0.0;\n" +
        "instance uniform vec4 solderen_order_table = vec4(1.0);\n" +
        "instance uniform vec4 solderen_order_entry = vec4(1.0, 1.0, 0.0, 1.0);\n" +
        "instance uniform vec4 solderen_order_screen = vec4(-1.0, 1.0, -1.0, 1.0);\n" +
        "instance uniform float solderen_order_lateral = 32767.0;\n" +
        "instance uniform float solderen_cull = 0.0;\n" +
        "instance uniform vec4 solderen_order_bound = vec4(0.0);\n" +
        "instance uniform vec4 solderen_order_frame = vec4(0.0);\n" +
        "instance uniform float solderen_order_last = 3.0e38;\n" +
        "instance uniform vec4 solderen_order_touch = vec4(0.0);\n";

    /// <summary>
    /// solderen_shown first turns v from sRGB into exact linear y. It then finds the x whose cubic
    /// x*(x*(x*0.305306011 + 0.682171111) + 0.012522878) equals y, using five Newton steps that
    /// start at y^(1/2.2). d is that cubic's derivative, and the max with zero keeps x from going
    /// negative. For v = 1, y is 1 and the cubic at 1 sums to 1.0, so x stays 1.
    /// </summary>
    internal const string DisplayFunction = "vec3 solderen_shown(vec3 v) {\n" +
        "    vec3 y = pow((clamp(v, 0.0, 1.0) + vec3(0.055)) / 1.055, vec3(2.4));\n" +
        "    vec3 x = pow(y, vec3(1.0 / 2.2));\n" +
        "    for (int i = 0; i < 5; i++) {\n" +
        "        vec3 f = x * (x * (x * 0.305306011 + 0.682171111) + 0.012522878) - y;\n" +
        "        vec3 d = x * (x * 0.915918033 + 1.364342222) + 0.012522878;\n" +
        "        x = max(x - f / d, vec3(0.0));\n" +
        "    }\n" +
        "    return x;\n" +
        "}\n";

    /// <summary>
    /// The four corners arrive packed as twelve floats in CUSTOM1 to CUSTOM3, and a triangle
    /// repeats its third corner as its fourth. The key combines the floored scaled corner depths:
    /// rule 1 sums them and multiplies by table.y (triangle) or table.z (quad), rule 2 takes the
    /// largest and rule 3 or above the smallest, each times table.w. Only POSITION.z is replaced,
    /// scaled by POSITION.w, so after the divide the vertex keeps its screen place. With entry x, y
    /// and w of 1, entry z of 0, key 10 and VERTEX_ID 12, depth is 10.002. Refused vertices get (2,
    /// 2, 2, 1), outside the clip volume.
    /// </summary>
    internal const string OrderVertex = "\n" +
        "// Writing POSITION anywhere makes the renderer take it for every vertex (its default is vec4(1.0), nothing drawn):\n" +
        "// rule 0 places the vertex as the renderer itself would.\n" +
        "POSITION = PROJECTION_MATRIX * (MODELVIEW_MATRIX * vec4(VERTEX, 1.0));\n" +
        "if (solderen_order_rule > 0.5) {\n" +
        "    vec3 solderen_c0 = CUSTOM1.xyz, solderen_c1 = vec3(CUSTOM1.w, CUSTOM2.xy), solderen_c2 = vec3(CUSTOM2.zw, CUSTOM3.x), solderen_c3 = CUSTOM3.yzw;\n" +
        "    bool solderen_tri = all(equal(solderen_c2, solderen_c3));\n" +
        "    vec4 solderen_v0 = MODELVIEW_MATRIX * vec4(solderen_c0, 1.0), solderen_v1 = MODELVIEW_MATRIX * vec4(solderen_c1, 1.0), solderen_v2 = MODELVIEW_MATRIX * vec4(solderen_c2, 1.0), solderen_v3 = MODELVIEW_MATRIX * vec4(solderen_c3, 1.0);\n" +
        "    mat4 solderen_z = mat4(solderen_v0, solderen_v1, solderen_v2, solderen_v3);\n" +
        "    bool solderen_refused = false, solderen_touch_x = false, solderen_touch_y = false;\n" +
        "    vec2 solderen_ndc[4];\n" +
        "    // NDC y points down the shown picture where the projection flips y (PROJECTION_MATRIX[1][1] < 0: Compatibility's\n" +
        "    // render target, Vulkan's clip space), up otherwise. The corners are kept as (x, screen-down y); the screen rectangle\n" +
        "    // is y up, the winding test screen-down.\n" +
        "    float solderen_down = PROJECTION_MATRIX[1][1] < 0.0 ? 1.0 : -1.0;\n" +
        "    for (int solderen_i = 0; solderen_i < 4; solderen_i++) {\n" +
        "        vec4 solderen_v = solderen_z[solderen_i];\n" +
        "        float solderen_sz = -solderen_v.z * solderen_order_table.x;\n" +
        "        if (solderen_sz < 0.0 || solderen_sz > 65535.0 || abs(solderen_v.x * solderen_order_table.x) > solderen_order_lateral || abs(solderen_v.y * solderen_order_table.x) > solderen_order_lateral) { solderen_refused = true; break; }\n" +
        "        vec4 solderen_p = PROJECTION_MATRIX * solderen_v;\n" +
        "        vec2 solderen_n = solderen_p.xy / solderen_p.w; solderen_n.y *= solderen_down;\n" +
        "        solderen_ndc[solderen_i] = solderen_n;\n" +
        "        if (solderen_p.w <= 0.0 || solderen_n.x < solderen_order_screen.x || solderen_n.x > solderen_order_screen.y || -solderen_n.y < solderen_order_screen.z || -solderen_n.y > solderen_order_screen.w) { solderen_refused = true; break; }\n" +
        "        // The touch area (x0, x1, y0, y1; screen-down y): some corner's x and some corner's y must fall inside it.\n" +
        "        if (solderen_n.x >= solderen_order_touch.x && solderen_n.x < solderen_order_touch.y) solderen_touch_x = true;\n" +
        "        if (solderen_n.y >= solderen_order_touch.z && solderen_n.y < solderen_order_touch.w) solderen_touch_y = true;\n" +
        "    }\n" +
        "    if (!solderen_refused && solderen_order_touch.x < solderen_order_touch.y && !(solderen_touch_x && solderen_touch_y)) solderen_refused = true;\n" +
        "    // Back faces: NCLIP of the first three corners on the shown picture (x right, y down) not positive.\n" +
        "    if (!solderen_refused && solderen_order_lateral > 0.0 && solderen_order_screen.x < solderen_order_screen.y) {\n" +
        "        vec2 solderen_d1 = solderen_ndc[1] - solderen_ndc[0], solderen_d2 = solderen_ndc[2] - solderen_ndc[0];\n" +
        "        if (solderen_order_rule > 0.5 && solderen_cull > 0.5 && solderen_d1.x * solderen_d2.y - solderen_d2.x * solderen_d1.y <= 0.0) solderen_refused = true;\n" +
        "    }\n" +
        "    float solderen_s0 = floor(-solderen_v0.z * solderen_order_table.x), solderen_s1 = floor(-solderen_v1.z * solderen_order_table.x), solderen_s2 = floor(-solderen_v2.z * solderen_order_table.x), solderen_s3 = floor(-solderen_v3.z * solderen_order_table.x);\n" +
        "    if (solderen_tri) solderen_s3 = solderen_s2;\n" +
        "    float solderen_order;\n" +
        "    if (solderen_order_rule < 1.5) solderen_order = solderen_tri ? floor((solderen_s0 + solderen_s1 + solderen_s2) * solderen_order_table.y) : floor((solderen_s0 + solderen_s1 + solderen_s2 + solderen_s3) * solderen_order_table.z);\n" +
        "    else if (solderen_order_rule < 2.5) solderen_order = floor(max(max(solderen_s0, solderen_s1), max(solderen_s2, solderen_s3)) * solderen_order_table.w);\n" +
        "    else solderen_order = floor(min(min(solderen_s0, solderen_s1), min(solderen_s2, solderen_s3)) * solderen_order_table.w);\n" +
        "    if (floor(solderen_order / solderen_order_entry.x) > solderen_order_last) solderen_refused = true;\n" +
        "    // Within an entry the table draws the primitive linked last first, so an earlier primitive of the surface stands nearer.\n" +
        "    float solderen_depth = (solderen_order_entry.z + (max(floor(solderen_order / solderen_order_entry.x), 0.0) + min(float(VERTEX_ID / 3) * 0.0005, 0.45)) * solderen_order_entry.w) * solderen_order_entry.y;\n" +
        "    vec4 solderen_at = PROJECTION_MATRIX * vec4(0.0, 0.0, -max(solderen_depth, 1e-4), 1.0);\n" +
        "    POSITION = PROJECTION_MATRIX * (MODELVIEW_MATRIX * vec4(VERTEX, 1.0));\n" +
        "    POSITION.z = solderen_at.z / solderen_at.w * POSITION.w;\n" +
        "    // The model's screen bound (frame.z 1 when set): the corners A = centre + (-h, +h) and B = centre + (h, -h) (view\n" +
        "    // axes, y up; h the half size) at the centre's view depth (no nearer than frame.w) projected; drawn only while A's x\n" +
        "    // and screen-down y lie before the far screen edges and B's beyond the near ones, each widened by the margin. For\n" +
        "    // h > 0 that is \"the square meets the screen\"; for h < 0 (A and B trade places) \"the square lies within it\".\n" +
        "    // Screen-down y is -NDC y, or NDC y where the projection flips y (Compatibility's render target).\n" +
        "    if (solderen_order_frame.z > 0.5) {\n" +
        "        vec4 solderen_b = MODELVIEW_MATRIX * vec4(solderen_order_bound.xyz, 1.0);\n" +
        "        float solderen_bz = -max(-solderen_b.z, solderen_order_frame.w);\n" +
        "        vec4 solderen_a = PROJECTION_MATRIX * vec4(solderen_b.x - solderen_order_bound.w, solderen_b.y + solderen_order_bound.w, solderen_bz, 1.0), solderen_e = PROJECTION_MATRIX * vec4(solderen_b.x + solderen_order_bound.w, solderen_b.y - solderen_order_bound.w, solderen_bz, 1.0);\n" +
        "        vec2 solderen_na = solderen_a.xy / solderen_a.w, solderen_ne = solderen_e.xy / solderen_e.w;\n" +
        "        if (!(solderen_na.x < 1.0 + solderen_order_frame.x && solderen_ne.x > -1.0 - solderen_order_frame.x && solderen_down * solderen_na.y < 1.0 + solderen_order_frame.y && solderen_down * solderen_ne.y > -1.0 - solderen_order_frame.y)) solderen_refused = true;\n" +
        "    }\n" +
        "    if (solderen_refused) POSITION = vec4(2.0, 2.0, 2.0, 1.0);\n" +
        "}\n";

    private bool _watchingDisplayViews;
    private int _particleBank;
    private string _particleAttachment;
    private ParticleSpace _particleSpace;
    private float _particleHeadingOffset;
    private bool _particleStartOrigin;
    private int _freeParticleCount;
    private bool _particlesOnDemand;
    public const float WarmUpScale = 1e-05f;
    public const float WarmUpDistance = 1f;
    private int _warmUpFrames;
    private int _freeRigWaitCount;
    private bool _notifyingRigs;
    private bool _selectingRig;
    private ulong _nextRigWaitSequence;
    /// <summary>
    /// Static, so one Shader value is shared by every FieldScene instance rather than held per
    /// node.
    /// </summary>
    private static Shader _rimShader;

    /// <summary>
    /// The vertex is moved by the world-space offset, and its view-space position is then scaled
    /// along the camera ray by (depth + push) / depth. Under a perspective projection this puts it
    /// push units further away without changing where it lands on screen: at depth 4 and push 0.5
    /// the factor is 1.125 and the new depth is 4.5. Depth is clamped to 0.0001 so the division
    /// never meets zero. Texels below alpha_scissor are discarded, and the rest draw unlit as texel
    /// colour times tint.
    /// </summary>
    private const string RimShaderCode = "shader_type spatial;\n" +
        "render_mode unshaded, cull_disabled, shadows_disabled;\n" +
        "uniform sampler2D albedo_texture : source_color, filter_nearest;\n" +
        "uniform bool textured;\n" +
        "uniform vec4 tint : source_color = vec4(1.0);\n" +
        "uniform float alpha_scissor;\n" +
        "uniform vec3 offset;\n" +
        "uniform float push;\n" +
        "void vertex() {\n" +
        "    vec4 world = MODEL_MATRIX * vec4(VERTEX, 1.0);\n" +
        "    world.xyz += offset;\n" +
        "    vec4 view = VIEW_MATRIX * world;\n" +
        "    float depth = max(-view.z, 0.0001);\n" +
        "    view.xyz *= (depth + push) / depth;\n" +
        "    POSITION = PROJECTION_MATRIX * view;\n" +
        "}\n" +
        "void fragment() {\n" +
        "    vec4 texel = textured ? texture(albedo_texture, UV) : vec4(1.0);\n" +
        "    if (texel.a < alpha_scissor) discard;\n" +
        "    ALBEDO = texel.rgb * tint.rgb;\n" +
        "}";

    private bool _releaseColorEffectWhenZero;

    /// <summary>
    /// Canvas shader text that rewrites the screen picture. When linear is set, the colour is taken
    /// to sRGB before the change and back afterwards, so level acts on sRGB values. Mode 1
    /// subtracts level, mode 2 adds it and any other mode scales by 1 - level. For a channel of 0.6
    /// and a level of 0.25 these give 0.35, 0.85 and 0.45, clamped to 0..1 in the first two modes.
    /// Alpha is always written as 1.
    /// </summary>
    private const string ScreenFadeShader = "shader_type canvas_item;\n" +
        "uniform sampler2D screen_texture : hint_screen_texture, filter_nearest;\n" +
        "uniform float level = 0.0;\n" +
        "uniform int mode = 0;\n" +
        "uniform bool linear = false;\n" +
        "vec3 to_srgb(vec3 c) { return mix(c * 12.92, 1.055 * pow(c, vec3(1.0 / 2.4)) - 0.055, step(vec3(0.0031308), c)); }\n" +
        "vec3 to_linear(vec3 c) { return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c)); }\n" +
        "void fragment() {\n" +
        "    vec3 c = texture(screen_texture, SCREEN_UV).rgb;\n" +
        "    if (linear) c = to_srgb(c);\n" +
        "    c = mode == 1 ? max(c - level, vec3(0.0)) : mode == 2 ? min(c + level, vec3(1.0)) : c * (1.0 - level);\n" +
        "    if (linear) c = to_linear(c);\n" +
        "    COLOR = vec4(c, 1.0);\n" +
        "}";

    private ScreenEcho _echo;
    private ScreenFilter _filter;
    private ScreenGlow _glow;
    private CanvasLayer _picturesFront;
    private CanvasLayer _picturesBehind;
    private SubViewport _overView;
    private Camera3D _overCamera;
    private TextureRect _overPicture;
    public uint ScreenPicturesOverMask;
    private const int ScreenPolygonSurfaces = 256;
    private const float ColourCarry = 0.5019608f;
    private const float ColourMost = 1.9921875f;
    private ImageTexture _screenWhiteTexture;
    private Shader _shadowShader;
    public bool ShadowsSubtractDisplay;
    private ImageTexture _blankSpritePicture;
    public FieldCpuTimings CpuTimings;

    public bool ControlEnabled;
    public bool EventControlledInput;
    public BackgroundLayer ActivePanorama;
    public BackgroundLayer ActiveGradient;

    private int _trailCursor;
    private int _trailCount;
    private Vector2 _controlAxis;
    private bool _controlPending;
    private bool _controlJump;
    private string _controlAnimation;

    private bool _presentationDirty;
    private bool _cameraPoseDirty;
    private bool _roundCurvedModels;
    private (int generation, List<RoundingJob> jobs, System.Threading.Tasks.Task task)? _roundingPending;
    private int _roundingGeneration;
    public int PresentationTick;
    /// <summary>
    /// EnclosureShare and GroundShare add up to exactly 1.0.
    /// </summary>
    public const float EnclosureShare = 0.75f;
    public const float GroundShare = 0.25f;
    public float? InteractionBoxMargin;
    public float PlayerSlideSpeed;
    public float SurfacePushHeading;
    public bool CameraFollowHeightHold;
    private bool _cameraHeightHeld;
    private float _cameraHeldHeight;
    private Vector3 _supportPosition;
    private float _supportYaw;
    private float _supportRadius;
    private WalkSurface[] _pushLayers;
    private bool _pushPresent;
    private OrderingTable? _orderingTable;
    private int _actorPauseTicks;
    public Vector3 CameraTarget;
    public Vector3 CameraEye;
    public Godot.Vector3 CameraShakeOffset;
    public Godot.Vector3 CameraShakeAmplitude;
    private bool _mirrorView;
    public CameraTrack CameraShakeTrack;
    public CameraShakePattern CameraShakePattern;
    public CameraShakeSpace CameraShakeSpace;
    public int CameraShakePhase;
    public WorldEnvironment FieldEnvironment;
    public float CameraRoll;
    public Vector3 CameraShakeTargetOffset;
    internal (int Cycles, float Amplitude, CameraShakeEnvelope Envelope, Vector3 EyeAxes, Vector3 TargetAxes, int Elapsed, int Duration) CameraWave;

    public CameraFitting CameraFit;
    private Vector3 CameraFitEyeGoal;
    private Vector3 CameraFitTargetGoal;
    public float OrbitHeading;
    public float CameraFollowTicks;
    public bool CameraScriptMode;
    public CanvasLayer ScreenLayer;
    public ColorRect ScreenFade;
    public ColorRect ScreenEffect;
    /// The warp shader: a post-processing pass sampling the screen through the wave's UV offsets.
    public MeshInstance2D ScreenWarp;
    public Vector2 WarpAmplitude;
    public Vector2 WarpFrequency;
    public Vector2 WarpSpeed;
    public Vector2 WarpPhase;
    public WarpTransition WarpJob;
    public ColorTransition EffectJob;
    public Font DialogueFont;
    public Control DialogueLayer;
    public Label InputPrompt;
    /// <summary>
    /// Defaults to 0.03125, which is 1/32, on each axis.
    /// </summary>
    public Vector2 CameraBoundsPadding = new(0.03125f, 0.03125f);
    public Texture2D ShadowTexture;
    public Aabb? CameraLimits;
    private WalkSurface CameraConfinement;
    private bool CameraConfinementInverted;
    public System.Func<float> ParticleRandomSource;
    private bool _particlesSuspended;
    public System.Func<string, byte[], byte[]> TextureStripFilter;
    private VertexLight _vertexLight;
    public bool BackdropEnabled;
    public Control Compass;
    public WalkSurface WalkLayer;

    /// <summary>
    /// The getter returns the stored value and does not read it back from any material. The setter
    /// stores the value first and then copies it onto each material Materials yields at that
    /// moment.
    /// </summary>
    public BaseMaterial3D.TextureFilterEnum TextureFilter
    {
        get => _textureFilter;
        set
        {
            _textureFilter = value;
            foreach (var material in Materials)
            {
                material.TextureFilter = value;
            }
        }
    }

    /// <summary>
    /// Godot calls this every time the node enters the scene tree, and on the first entry it runs
    /// before _Ready.
    /// </summary>
    public override void _EnterTree()
    {
        // Joining the group on tree entry lets other code reach every field scene in the tree
        // through "solderen_fields".
        AddToGroup("solderen_fields");
    }
}
