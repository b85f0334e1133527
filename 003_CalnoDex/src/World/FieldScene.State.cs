/*
 * Declares the shared state of a Godot 3D scene node: per-actor data for presentation, movement,
 * animation, dialogue, lighting, particles and the camera, plus caches of materials, shaders and
 * meshes keyed by what they are built from. Many pending operations are tracked by a
 * PresentationReceipt. Each kind keeps a wait list or slot array, a dictionary that maps a receipt
 * back to its entry, and a queue of finished results. No logic runs here beyond field
 * initializers. Private fields are reachable only inside the class, including its other partial
 * declarations.
 */
using Godot;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CalnoDex.Flow;

namespace CalnoDex.World
{
	[ScriptPath("res://addons/calnodex/runtime/world/FieldScene.cs")]
	public partial class FieldScene : Node3D
	{
		/// <summary>
		/// Many dictionaries below are also keyed by string. Nothing in these declarations ties
		/// their entries to this map, so adding or removing a key here does not touch them.
		/// </summary>
		public readonly Dictionary<string, Node3D> Actors = [];
		public readonly Dictionary<string, string> ActorPresentationOwners = [];
		public readonly Dictionary<string, double> ActorProtectionUntil = [];
		readonly List<string> _ownedActorQueue = [];
		public string PlayerSupport { get; private set; } = "";
		/// <summary>
		/// The key pairs a source material with a lit flag, so one StandardMaterial3D can have two
		/// cached ShaderMaterials, one per flag value.
		/// </summary>
		readonly Dictionary<(StandardMaterial3D, bool lit), ShaderMaterial> _transformShaders = [];
		public double PresentationHz = 60;
		public float DefaultActorSpeed = 2.34375f;
		readonly Dictionary<string, ActorWalk> _walks = [];
		readonly Dictionary<string, ActorRoute> _routes = [];
		readonly Dictionary<string, ActorShape> _shapes = [];
		/// <summary>
		/// Each entry carries its own callback, which is handed the same receipt that identifies
		/// the entry.
		/// </summary>
		readonly List<(PresentationReceipt Receipt, string Actor, ActorActivity Activity, Action<PresentationReceipt> Done)> _activityWaits = [];
		/// <summary>
		/// All five key parts take part in lookup, and floats compare exactly. Two requests that
		/// differ only in blend or start seconds, such as 0.25 and 0.2500001, get separate
		/// RigAnimation entries.
		/// </summary>
		readonly Dictionary<(string Actor, string Clip, int Loop, float BlendSeconds, float StartSeconds), RigAnimation> _commandClips = [];
		/// <summary>
		/// Keyed by the Animation reference, so two equal-looking Animation objects get separate
		/// entries.
		/// </summary>
		readonly Dictionary<Animation, bool> _authoredLoops = [];
		/// <summary>
		/// Fixed at four elements; each starts at the default value of CameraEase until assigned.
		/// </summary>
		public readonly CameraEase[] CameraCurves = new CameraEase[4];
		public bool CameraCutPending = true;
		public readonly List<BackgroundLayer> BackgroundLayers = [];
		public readonly List<StandardMaterial3D> Materials = [];
		public readonly List<ArrayMesh> ModelMeshes = [];
		public readonly List<MaterialAnimation> MaterialAnimations = [];
		/// <summary>
		/// Godot filter mode that samples the nearest texel, uses mipmaps and applies anisotropic
		/// filtering.
		/// </summary>
		BaseMaterial3D.TextureFilterEnum _textureFilter = BaseMaterial3D.TextureFilterEnum.NearestWithMipmapsAnisotropic;
		/// <summary>
		/// Slot storage for actor condition waits. Indices of free slots sit in
		/// _freeActorConditions, and receipts find their slot through _actorConditionAddresses.
		/// </summary>
		ActorConditionWait[] _actorConditions = [];
		int[] _freeActorConditions = [];
		/// <summary>
		/// -1 is never a valid array index, so head and tail start at a value that names no slot
		/// while the slot arrays are empty.
		/// </summary>
		int _actorConditionHead = -1;
		int _actorConditionTail = -1;
		readonly Dictionary<PresentationReceipt, int> _actorConditionAddresses = [];
		/// <summary>
		/// A FIFO queue: completions come out in the order they were enqueued.
		/// </summary>
		readonly Queue<(PresentationReceipt Receipt, ActorConditionCompletion Completion, ActorConditionResult Result)> _actorConditionCompletions = [];
		readonly HashSet<MeshInstance3D> _affineViews = [];
		/// <summary>
		/// Waits are grouped per string key. _animationWaitAddresses maps a receipt to that key and
		/// an ordinal, so a receipt can be found without scanning every list.
		/// </summary>
		readonly Dictionary<string, List<AnimationWait>> _animationWaits = [];
		readonly Dictionary<PresentationReceipt, (string ActorId, int Ordinal)> _animationWaitAddresses = [];
		/// <summary>
		/// PriorityQueue dequeues the lowest long priority first. Entries with priorities 5 and 2
		/// leave as 2, then 5. Equal priorities have no guaranteed order.
		/// </summary>
		readonly PriorityQueue<(AnimationWait Wait, ActorAnimationEnd Ending), long> _animationCompletions = new();
		readonly List<(PresentationReceipt Receipt, int Mask, Action<PresentationReceipt> Done)> _cameraStillWaits = [];
		readonly List<(PresentationReceipt Receipt, Action<PresentationReceipt> Done)> _fadeWaits = [];
		readonly List<(PresentationReceipt Receipt, Action<PresentationReceipt> Done)> _pictureWaits = [];
		readonly Dictionary<string, ActorDeformationState> _actorDeformations = [];
		readonly HashSet<StandardMaterial3D> _depthCueMaterials = [];
		/// <summary>
		/// The key pairs a mesh instance with an int, so one MeshInstance3D can hold several
		/// bindings, one per int value.
		/// </summary>
		readonly Dictionary<ValueTuple<MeshInstance3D, int>, DepthCueBinding> _depthCueBindings = [];
		readonly Dictionary<string, Shader> _depthCueShaders = [];
		float _dialoguePixelAspect = 1;
		readonly Dictionary<string, DialogueState> _dialogueViews = [];
		readonly Dictionary<string, DialogueChoice> _dialogueChoiceStates = [];
		readonly Dictionary<string, DialogueShapeView> _dialogueShapes = [];
		readonly Dictionary<string, List<DialogueWait>> _dialogueWaits = [];
		/// <summary>
		/// Maps a receipt to a string key and index, pairing with the per-key lists in
		/// _dialogueWaits.
		/// </summary>
		readonly Dictionary<PresentationReceipt, (string Actor, int Index)> _dialogueWaitAddresses = [];
		/// <summary>
		/// Lowest long priority is dequeued first, as with _animationCompletions.
		/// </summary>
		readonly PriorityQueue<CompletedDialogue, long> _completedDialogues = new();
		readonly Dictionary<Vector2I, ArrayMesh> _distortionMeshes = [];
		/// <summary>
		/// Uses the same slot-array layout as the actor condition waits: free indices, head and
		/// tail starting at -1, a receipt-to-index map, and a FIFO completion queue.
		/// </summary>
		DistortionWait[] _distortionWaits = [];
		int[] _freeDistortionWaits = [];
		int _distortionWaitHead = -1;
		int _distortionWaitTail = -1;
		readonly Dictionary<PresentationReceipt, int> _distortionWaitAddresses = [];
		readonly Queue<(PresentationReceipt Receipt, ScreenDistortionCompletion Completed)> _distortionCompletions = [];
		/// <summary>
		/// Always five elements, each starting at Vector3.Zero.
		/// </summary>
		readonly Vector3[] _domeBands = new Vector3[5];
		/// <summary>
		/// The public limit and the private gain below both start at 1.
		/// </summary>
		public float AdditiveHighlightLimit = 1;
		float _additiveHighlightGain = 1;
		readonly Dictionary<string, OmniLight3D> _pointLights = [];
		readonly Dictionary<string, DistanceLightColor> _distanceLightColors = [];
		readonly List<(string Actor, Node3D Node, Basis Basis, bool Model)> _modelViews = [];
		readonly HashSet<string> _presentationSnaps = [];
		readonly Dictionary<string, (MeshInstance3D Node, ImmediateMesh Mesh)> _lineSets = [];
		readonly List<ModelFragments> _modelFragments = [];
		readonly Dictionary<int, (ArrayMesh Mesh, string Key)> _roundedModels = [];
		public float SurfacePushScale = 1;
		public readonly HashSet<string> ActorCarrySurfaces = [];
		/// <summary>
		/// ConditionalWeakTable does not keep its ArrayMesh keys alive. Once a mesh is collected,
		/// its SurfaceSource[] entry is dropped with it.
		/// </summary>
		readonly ConditionalWeakTable<ArrayMesh, SurfaceSource[]> _modelSources = [];
		public float SurfaceStepHeight = 0.25f;
		public float SurfaceSupportClearance = 0.15625f;
		readonly HashSet<string> _pushedBodies = [];
		readonly Dictionary<string, ModelOrder> _modelOrders = [];
		readonly Dictionary<string, Vector2> _modelLayers = [];
		readonly Dictionary<string, ModelScreenBound> _modelBounds = [];
		readonly Dictionary<ValueTuple<MeshInstance3D, int>, OrderBinding> _orderBindings = [];
		readonly HashSet<MeshInstance3D> _orderedViews = [];
		readonly HashSet<MeshInstance3D> _displayViews = [];
		/// <summary>
		/// All eight banks are constructed up front, so no element starts null. _particleCapacities
		/// below also has eight elements.
		/// </summary>
		readonly ParticleBank[] _particleBanks = new ParticleBank[8] { new(), new(), new(), new(), new(), new(), new(), new() };
		string _particleAnchor = "";
		/// <summary>
		/// Starts as a 0 by 0 array, so any indexed access throws IndexOutOfRangeException until a
		/// larger array replaces it.
		/// </summary>
		ParticleEffect[,] _particleGroups = new ParticleEffect[0, 0];
		readonly int[] _particleCapacities = new int[8];
		int[] _freeParticleGroups = [];
		int[] _particleGroupBanks = [];
		/// <summary>
		/// The cache key has four parts, and tuples compare by value, so each distinct combination
		/// maps to at most one ShaderMaterial.
		/// </summary>
		readonly Dictionary<ValueTuple<Texture2D, string, bool, ParticleDepth>, ShaderMaterial> _particleMaterials = [];
		readonly Dictionary<(string source, bool flipX, bool flipY), Shader> _particleShaders = [];
		readonly List<MeshInstance3D> _warmUps = [];
		/// <summary>
		/// The set holds value-compared pairs of ulong, so adding the same pair again leaves one
		/// entry.
		/// </summary>
		readonly HashSet<ValueTuple<ulong, ulong>> _warmed = [];
		readonly Dictionary<string, SpriteRibbon> _ribbons = [];
		Vector3[] _ribbonSamples = [];
		/// <summary>
		/// Rig waits use slot storage with a free-index array and a receipt-to-index map, but no
		/// head or tail fields.
		/// </summary>
		RigWait[] _rigWaits = [];
		int[] _freeRigWaits = [];
		readonly Dictionary<PresentationReceipt, int> _rigWaitAddresses = [];
		readonly Queue<(PresentationReceipt Receipt, RigCompletion Completed, RigAnimationEnd Ending)> _rigCompletions = [];
		readonly Dictionary<string, Rim> _rims = [];
		readonly Dictionary<PresentationReceipt, string> _rotationWaits = [];
		readonly CanvasItemMaterial[] _screenEffectMaterials = new CanvasItemMaterial[3];
		public float ColorEffectGain { get; private set; } = 1;
		public Color ScreenBackground { get; private set; } = Colors.Black;
		/// <summary>
		/// Three layers, each constructed up front.
		/// </summary>
		readonly ScreenPictureLayer[] _pictures = [new(), new(), new()];
		/// <summary>
		/// Defaults of 9 for the front layer and -10 for the behind layer; both are public and can
		/// be changed.
		/// </summary>
		public int ScreenPicturesFrontLayer = 9, ScreenPicturesBehindLayer = -10;
		readonly Dictionary<string, ScreenPolygonDisplay> _screenPolygons = [];
		readonly Dictionary<ValueTuple<Texture2D, CanvasItemMaterial.BlendModeEnum, int>, ShaderMaterial> _screenPolygonMaterials = new();
		readonly Dictionary<CanvasItemMaterial.BlendModeEnum, CanvasItemMaterial> _screenBlendMaterials = [];
		readonly Dictionary<string, MeshInstance3D> _actorShadows = [];
		readonly Dictionary<string, string> _spriteDepthSources = [];
		readonly Dictionary<string, (int Option, float Height)> _spriteClips = [];
		/// <summary>
		/// Starts at positive infinity, which no finite yaw equals.
		/// </summary>
		public float CharacterCameraYaw = float.PositiveInfinity;
		public readonly Dictionary<string, CharacterDefinition> CharacterDefinitions = [];
		public readonly Dictionary<string, CharacterDrawing> CurrentCharacterFrames = [];
		public readonly Dictionary<string, Shader> SpriteShaders = [];
		readonly Dictionary<(string Actor, string Blend), ShaderMaterial> _spriteMaterials = [];
		public readonly Dictionary<string, SpriteTint> SpriteTints = [];
		public readonly Dictionary<string, SpritePresentationState> SpriteStates = [];
		public readonly Dictionary<string, RigInstance> Rigs = [];
		readonly Dictionary<(string Actor, string Bank), RigInstance> _rigBanks = [];
		public readonly Dictionary<string, RigSequence> RigSequences = [];
		public string PlayerId = "";
		/// <summary>
		/// A fixed ring of 32 trail points; its length never changes after construction.
		/// </summary>
		readonly ActorTrailPoint[] _playerTrail = new ActorTrailPoint[32];
		string _trailActor = "";
		float _controlSpeed = 1;
		public int[] MovementLayers { get; private set; } = [];
		/// <summary>
		/// -1 names no triangle, since valid indices start at 0.
		/// </summary>
		public int PlayerTriangle = -1;
		public float MovementSpeed = 2.5f;
		public Vector3 CameraOffset = new(10, 12, 14);
		public int FacingDirection = 4;
		public Quaternion CameraViewRotation { get; private set; } = Quaternion.Identity;
		public int CameraShakePeriod = 2;
		public readonly Dictionary<string, DirectionalLight3D> DirectionalLights = [];
		/// <summary>
		/// Two points: the first uses (0, 0, 16) for both constructor arguments, the second uses
		/// Vector3.Zero for both.
		/// </summary>
		public readonly CameraPoint[] CameraPoints = [
			new(new(0, 0, 16), new(0, 0, 16)),
			new(Vector3.Zero, Vector3.Zero),
		];
		/// <summary>
		/// Eight track slots, each at the default value of CameraTrack until assigned.
		/// </summary>
		public readonly CameraTrack[] CameraTracks = new CameraTrack[8];
		public string CameraAnchor = "";
		/// <summary>
		/// Two elements, each starting with both bools false and both vectors at zero.
		/// </summary>
		internal readonly ValueTuple<bool, bool, Vector3, Vector3>[] CameraMomentum = new ValueTuple<bool, bool, Vector3, Vector3>[2];
		public readonly Dictionary<string, ActorTravelState> ActorJobs = [];
		readonly Dictionary<string, ActorTravelState> _actorTravelStates = [];
		public readonly Dictionary<string, ActorBoundsState> ActorBounds = [];
		/// <summary>
		/// Private despite its PascalCase name. Each entry bundles parallel position, rotation and
		/// scale arrays with a period, a loop start and a hide-on-end flag.
		/// </summary>
		readonly Dictionary<string, (Vector3[] Positions, Quaternion[] Rotations, float[] Scales, double Period, int LoopFrom, bool HideOnEnd)> TransformTracks = [];
		readonly Dictionary<string, ActorTransformPlayback> ActorTransformTracks = [];
		readonly Dictionary<string, ActorTransformPlayback> _actorTransformStates = [];
		/// <summary>
		/// Private. Each entry packs step sizes, a resolution, an identity transform and the view
		/// node into one tuple per key.
		/// </summary>
		readonly Dictionary<string, (double BaseHeight, Vector2 Resolution, double ViewDepthStep, double VerticalStep, double MagnificationStep, double ScaleStep, Transform3D Identity, Node3D View)> ModelScreenScales = [];
		public readonly Dictionary<string, float> ActorInteractionAngles = [];
		readonly HashSet<string> _stoppedVisualActors = [];
		public readonly HashSet<string> ActorCollisionSurfaces = [];
		/// <summary>
		/// Keyed by Mesh reference, so one face array is cached per mesh object.
		/// </summary>
		readonly Dictionary<Mesh, Vector3[]> _projectedFaces = [];
		public readonly CameraFraming CameraFrame = new();
		public readonly Dictionary<string, float> ActorHeadings = [];
		public readonly Dictionary<string, float> ActorSpeeds = [];
		readonly Dictionary<string, float> _closedDoorHeadings = [];
		readonly Dictionary<StandardMaterial3D, string> _materialTextures = [];
		public readonly Dictionary<string, bool> ActorSpriteMirrors = [];
		/// <summary>
		/// 30 degrees converted to radians, about 0.5236.
		/// </summary>
		public float OrbitPitch = Mathf.DegToRad(30);
		public float CameraScale = 1;
		public float CameraDistance = 24;
		public string CameraFollowId = "";
		readonly Dictionary<string, RigPoseTransition> RigPoseTransitions = [];
		public readonly HashSet<CharacterAsset> CharacterAssets = [];
		readonly Dictionary<string, CharacterAsset> _assignedCharacterAssets = [];
		readonly Dictionary<(CharacterAsset, CharacterAsset), CharacterAsset> _composedCharacterAssets = [];
		readonly Dictionary<(CharacterAsset, string), CharacterAsset> _filteredCharacterAssets = [];
		readonly Dictionary<StandardMaterial3D, Color> _litMaterials = [];
		/// <summary>
		/// Holds SpriteFrames by reference, so adding the same object twice keeps one entry.
		/// </summary>
		readonly HashSet<SpriteFrames> SharedCharacterFrames = [];
		public readonly Dictionary<string, ScreenQuadDisplay> ScreenQuads = [];
		public readonly Dictionary<string, DialogueState> Dialogues = [];
		public bool DialoguesHoldPlayer = true;
		public readonly Dictionary<string, DialoguePortrait> DialoguePortraits = [];
		public int DialogueTransitionTicks = 8;
		/// <summary>
		/// Each entry holds a clip name, a tick position as double, and a done flag.
		/// </summary>
		public readonly Dictionary<string, (string Clip, double Tick, bool Done)> AnimationStates = [];
		/// <summary>
		/// Two-level lookup: the outer string key gives a map of clip names to tick and height
		/// arrays, cues, and playback settings.
		/// </summary>
		readonly Dictionary<string, Dictionary<string, (int[] Ticks, float[] Heights, AnimationCue[] Cues, int Aim, StringName Name, bool Hold, int Start)>> CharacterClips = [];
		readonly Dictionary<string, double> CharacterRates = [];
		readonly Dictionary<string, float> CharacterDrawingScales = [];
		readonly Dictionary<string, AnimatedSprite3D> CharacterSprites = [];
		public readonly Dictionary<string, string> ActorForcedAnimations = [];
		public readonly Dictionary<string, float> ActorTimeScales = [];
		public readonly Dictionary<string, float> ActorTurnRates = [];
		public readonly Dictionary<string, Basis> ActorBodies = [];
		public readonly Dictionary<string, int> ActorWalkmeshes = [];
		public readonly Dictionary<string, ActorPhysicsState> ActorPhysics = [];
		public readonly Dictionary<string, ActorSteeringState> ActorSteering = [];
		public readonly Dictionary<string, CollisionLayerRules> ActorCollisionLayers = [];
		public readonly Dictionary<string, Vector3> ActorInteractionOffsets = [];
		public Vector2 ShadowSize = Vector2.One;
		public readonly Dictionary<string, bool> ActorInteractions = [];
		public readonly Dictionary<string, DialogueChoice> DialogueChoices = [];
		public readonly Dictionary<string, int> DialogueAnswers = [];
		public readonly Dictionary<string, InteractionTarget> InteractionTargets = [];
		public readonly Dictionary<string, PolygonRegion> ActorZones = [];
		public readonly Dictionary<string, ActorRotation> ActorRotations = [];
		public readonly Dictionary<string, ActorHeadingState> ActorHeadingJobs = [];
		readonly Dictionary<string, ActorHeadingState> _actorHeadingStates = [];
		public readonly Dictionary<string, ActorMotionState> ActorMotion = [];
		readonly Dictionary<string, ActorMotionState> _actorMotionStates = [];
		public readonly Dictionary<string, RigRootMotionState> RigRootMotion = [];
		public readonly Dictionary<string, ActorAttachment> ActorAttachments = [];
		readonly Dictionary<string, ActorAttachment> _attachmentStates = [];
		/// <summary>
		/// Kept as a list, so entries keep their insertion order, unlike the dictionaries above.
		/// </summary>
		readonly List<ActorAttachment> _orderedAttachments = [];
		readonly HashSet<string> _cameraSpaceActors = [];
		/// <summary>
		/// A stack with a visited set, a common pairing for a depth-first walk in which the set
		/// stops a key from being pushed twice.
		/// </summary>
		readonly Stack<string> _attachmentPending = [];
		readonly HashSet<string> _attachmentVisited = [];
		public bool CameraHeightCheck = true;
		public WalkSurface[] WalkmeshLayers = [];
		public readonly Dictionary<string, ParticleShape> ParticleShapes = [];
		readonly List<ParticleEffect> ParticleEffects = [];
		/// <summary>
		/// A Godot RandomNumberGenerator owned by this node and reached through this public field.
		/// </summary>
		public readonly RandomNumberGenerator ParticleRandom = new();
		readonly Dictionary<string, MaterialTexture[]> _texturePatches = [];
		readonly Dictionary<string, TextureStripSurface> _textureStripSurfaces = [];
		readonly Dictionary<string, TextureStripAnimation> _textureStrips = [];
		readonly List<TextureFlipbook> _flipbooks = [];
		/// <summary>
		/// Eight steps of π/4 add up to 2π, one full turn. The default tick count below is 8.
		/// </summary>
		float _manualOrbitStep = Mathf.Pi / 4;
		int _manualOrbitTicks = 8;
		readonly Dictionary<PresentationReceipt, ActorTravelState> _travelWaits = [];
		readonly Dictionary<string, (MeshInstance3D Node, ImmediateMesh Mesh)> _triangleSets = [];
		readonly Dictionary<(Texture2D source, FieldBlend blend), ShaderMaterial> _triangleMaterials = [];
		readonly Dictionary<string, VertexLight> _setLights = [];
		readonly List<(ArrayMesh Mesh, int Surface, StandardMaterial3D Material, string Set)> _lightNormalSurfaces = [];
		readonly Dictionary<StandardMaterial3D, ShaderMaterial> _vertexLitMaterials = [];
		/// <summary>
		/// 6 is only the initial capacity; the dictionary still grows past six entries.
		/// </summary>
		readonly Dictionary<PresentationReceipt, CameraPart> _cameraTrackWaits = new(6);
		/// <summary>
		/// Camera waits follow the same layout as the other wait kinds: a list of waits, a
		/// receipt-to-index map, and a FIFO queue of completed receipts.
		/// </summary>
		readonly List<CameraWait> _cameraWaits = [];
		readonly Dictionary<PresentationReceipt, int> _cameraWaitAddresses = [];
		readonly Queue<PresentationReceipt> _cameraWaitCompletions = [];
	}
}
