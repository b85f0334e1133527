using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using CalnoDex.Display;

namespace CalnoDex;

// A scene may provide one phase contract.  The manager guarantees a root has
// been received before presentation begins, awaits preparation before moving a
// loading cover away, and retires a surface only after its CanvasItems have left
// the scene tree and a rendered frame fully references that removed state.
public partial class SceneManager : Node
{
    [Signal]
    public delegate void TransitionFinishedEventHandler();

    public const double FadeTime = 0.4;

    private ColorRect _rect;
    private Label _loading;
    private bool _isTransitioning;
    private readonly List<(string path, double fadeTime, SceneChangeMode mode, bool showLoading)> _queuedScenes = new();
    private bool _isClosing;
    private int _retirements;
    private readonly List<Node> _suspendedScenes = new();
    private TextureRect _loadingImage;
    private Vector2 _loadingReference;
    private float _loadingAspect = 1.0f;

    /// <summary>True while a transition is still preparing the destination state.</summary>
    public bool IsTransitioning => _isTransitioning;

    private sealed class PresentationPose
    {
        public Node3D View;
        public bool OriginalTopLevel;
        public bool Applied;
        public bool HasFrame;
        public bool FirstRender;
        public bool EverRendered;
        public bool Cut;
        public bool ApplyVisual;
        public Node.PhysicsInterpolationModeEnum OriginalInterpolation;
        public Transform3D Local;
        public Transform3D Previous;
        public Transform3D Current;
        public double Duration;
        public double Elapsed;
        public ulong Frame;
        public string Clock = "";
        public int PendingFrames;
        public Skeleton3D[] Skeletons = System.Array.Empty<Skeleton3D>();
        public Transform3D[][] PreviousBones = System.Array.Empty<Transform3D[]>();
        public Transform3D[][] CurrentBones = System.Array.Empty<Transform3D[]>();
        /// <summary>
        /// Fraction is 1 while two or more captures are waiting, or after a cut or once Elapsed
        /// reaches Duration; it is 0 on the first render after a capture. Otherwise it is Elapsed /
        /// Duration clamped to 0..1, so with Duration 0.1 and Elapsed 0.025 it is 0.25.
        /// </summary>
        public float Fraction => PendingFrames > 1 ? 1
            : !FirstRender && (Cut || Elapsed + 1e-9 >= Duration) ? 1f
            : FirstRender ? 0f : (float)System.Math.Clamp(Elapsed / Duration, 0.0, 1.0);
        /// <summary>
        /// The exact ends avoid interpolation error: 0 gives Previous and 1 gives Current
        /// unchanged.
        /// </summary>
        public Transform3D Sample => Fraction == 0f ? Previous
            : Fraction == 1f ? Current : Previous.InterpolateWith(Current, Fraction);
    }

    private readonly Dictionary<ulong, PresentationPose> _presentationPoses = new();
    private readonly List<ulong> _retiredPresentationPoses = new();
    private bool _presentationInterpolation = true;
    private bool _presentationApplied;

    public override async void _Notification(int what)
    {
        // A second close request while closing is ignored; the first already drives shutdown to
        // Quit.
        if (what != NotificationWMCloseRequest || _isClosing) return;
        _isClosing = true;
        SceneTree tree = GetTree();
        tree.Paused = true;
        // A transition frame may already be in flight; observe its final step.
        await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        while (_isTransitioning) await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        if (tree.CurrentScene is not null) await RetireRenderedNode(tree.CurrentScene);
        foreach (Node scene in _suspendedScenes) await RetireRenderedNode(scene);
        _suspendedScenes.Clear();
        while (_retirements > 0) await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        tree.Quit();
    }

    /// <summary>The render queue must still reference a mesh or material after its nodes are freed.</summary>
    public async Task RetireRenderedNode(Node node, bool exiting = false)
    {
        RestorePresentationPoses();
        _retiredPresentationPoses.Clear();
        // Poses for freed nodes and for anything inside the retired subtree are dropped before the
        // node goes.
        foreach (KeyValuePair<ulong, PresentationPose> entry in _presentationPoses)
            if (!GodotObject.IsInstanceValid(entry.Value.View) || ReferenceEquals(entry.Value.View, node) || node.IsAncestorOf(entry.Value.View))
                _retiredPresentationPoses.Add(entry.Key);
        foreach (ulong key in _retiredPresentationPoses) _presentationPoses.Remove(key);
        Godot.Collections.Array resources = new();
        try
        {
            List<Node> owners = new() { node };
            owners.AddRange(node.FindChildren("*", "GeometryInstance3D", true, false));
            foreach (Node owner in owners)
            {
                if (owner is MeshInstance3D meshInstance)
                {
                    using Variant mesh = meshInstance.Get("mesh");
                    // A mesh instance with no mesh has nothing to hold, and its materials are
                    // skipped too.
                    if (mesh.Equals(default(Variant))) continue;
                    resources.Add(mesh);
                    for (int surface = 0; surface < meshInstance.GetSurfaceOverrideMaterialCount(); surface++)
                    {
                        using Variant material = meshInstance.Call("get_active_material", surface);
                        resources.Add(material);
                    }
                    continue;
                }
                if (owner is MultiMeshInstance3D multimeshInstance)
                {
                    if (multimeshInstance.Multimesh is null) continue;
                    using Variant multimesh = multimeshInstance.Get("multimesh");
                    resources.Add(multimesh);
                    using Variant resourceMesh = multimeshInstance.Multimesh.Get("mesh");
                    resources.Add(resourceMesh);
                    using Variant material = multimeshInstance.Get("material_override");
                    resources.Add(material);
                    continue;
                }
                if (owner is GpuParticles3D particles)
                {
                    using Variant process = particles.Get("process_material");
                    resources.Add(process);
                    for (int draw = 0; draw < particles.DrawPasses; draw++)
                    {
                        using Variant pass = particles.Get($"draw_pass_{draw + 1}");
                        resources.Add(pass);
                    }
                }
            }
            // A detached attachment retains its skeleton connection but no longer inherits skeleton transforms.
            List<Node> attachments = new() { node };
            attachments.AddRange(node.FindChildren("*", "BoneAttachment3D", true, false));
            foreach (Node owner in attachments)
            {
                // Attachments that override their pose do not follow the skeleton, so they are
                // left alone.
                if (owner is not BoneAttachment3D attachment || attachment.OverridePose) continue;
                foreach (Godot.Collections.Dictionary connection in attachment.GetIncomingConnections())
                {
                    using Variant signalValue = connection["signal"];
                    Godot.Signal signal = signalValue.AsSignal();
                    if (signal.Owner is Skeleton3D && signal.Name == Skeleton3D.SignalName.SkeletonUpdated)
                        signal.Owner.Call("disconnect", signal.Name, connection["callable"]);
                }
                attachment.ExternalSkeleton = new NodePath();
                // An external skeleton is kept only when the direct parent is a Skeleton3D.
                attachment.UseExternalSkeleton = attachment.GetParent() is Skeleton3D;
            }
            if (!exiting)
            {
                bool inTree = node.IsInsideTree();
                node.GetParent()?.RemoveChild(node);
                // A node outside the tree can be freed right away. One inside the tree is queued
                // for deletion so that the current frame's callbacks finish first.
                if (inTree) node.QueueFree(); else node.Free();
            }
            // With nothing to hold, there is nothing to wait for, and the retirement counter never
            // moves.
            if (resources.Count == 0 || Godot.Engine.GetMainLoop() is not SceneTree tree) return;
            _retirements++;
            // Freeing the node is not enough: the renderer may still use its
            // resources during the frame it queued before the removal signal run.
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            while (GodotObject.IsInstanceValid(node)) await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            // Retain resources through a frame that has actually drawn them.
            if (DisplayServer.GetName() != "headless")
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            GC.KeepAlive(resources);
            resources.Clear();
            _retirements--;
        }
        finally { resources?.Dispose(); }
    }

    public override void _Ready()
    {
        // Capture bones after gameplay and particle simulation, immediately before rendering.
        ProcessPriority = int.MaxValue;
        // Restoring on each physics and process frame means gameplay and physics read
        // authoritative poses, not smoothed ones.
        GetTree().PhysicsFrame += RestorePresentationPoses;
        GetTree().ProcessFrame += RestorePresentationPoses;
        if (GetNodeOrNull<DisplaySettings>("/root/DisplaySettings") is DisplaySettings display)
            PresentationInterpolation = display.InterpolateFrames;
        // Quitting is handled in _Notification so that scenes and their resources can be retired
        // first.
        GetTree().AutoAcceptQuit = false;
        // A cover on its own canvas sits above every level canvas
        // in draw order: nothing added later — clock, card table — can cover it.
        CanvasLayer veil = new CanvasLayer { Layer = 128 };
        AddChild(veil);
        _rect = new ColorRect
        {
            Color = Colors.Black,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _rect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _rect.Modulate = new Color(1, 1, 1, 0f);
        veil.AddChild(_rect);
        _loading = new Label
        {
            Text = "Loading…",
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false
        };
        _loading.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
        _loading.OffsetLeft = -120;
        _loading.OffsetRight = 120;
        _loading.OffsetTop = -18;
        _loading.OffsetBottom = 18;
        _loading.AddThemeFontSizeOverride("font_size", 20);
        veil.AddChild(_loading);
        // The pulse runs in process mode, so it keeps animating while the tree is paused for a
        // transition.
        Tween pulse = CreateTween().SetPauseMode(Tween.TweenPauseMode.Process).SetLoops();
        pulse.TweenProperty(_loading, "modulate:a", 0.5, 0.5);
        pulse.TweenProperty(_loading, "modulate:a", 1.0, 0.5);
    }

    /// <summary>A splash, centered, displaying the image in its declared pixel aspect.</summary>
    public void SetLoadingImage(Texture2D image, Vector2 reference, float pixelAspect = 1)
    {
        bool placed = _loadingImage is not null;
        // A replaced image is queued for free. The size-changed handler is added only once and
        // keeps following _loadingImage.
        _loadingImage?.QueueFree();
        _loadingReference = reference;
        _loadingAspect = pixelAspect;
        _loadingImage = new TextureRect
        {
            Texture = image,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false
        };
        _loading.GetParent().AddChild(_loadingImage);
        PlaceLoadingImage();
        if (!placed) GetViewport().SizeChanged += PlaceLoadingImage;
    }

    private void PlaceLoadingImage()
    {
        Texture2D texture = _loadingImage?.Texture;
        if (texture is null || _loadingReference.X <= 0 || _loadingReference.Y <= 0) return;
        Vector2 view = GetViewport().GetVisibleRect().Size;
        // The image fits the viewport while its pixel aspect is kept. For example, a 320x200
        // reference at aspect 1.2 in a 1920x1080 view gives min(1920/384, 1080/200) = 5, so the
        // image is 1920x1000 and centered with 40 pixels above and below.
        float scale = Math.Min(view.X / (_loadingReference.X * _loadingAspect), view.Y / _loadingReference.Y);
        _loadingImage.Size = texture.GetSize() * new Vector2(scale * _loadingAspect, scale);
        _loadingImage.Position = (view - _loadingImage.Size) / 2;
    }

    public bool HasLoadingImage => _loadingImage is not null;

    private void ShowLoading(bool shown)
    {
        // A splash image replaces the label, and the label stays hidden.
        if (_loadingImage is not null) { _loadingImage.Visible = shown; _loading.Visible = false; }
        else _loading.Visible = shown;
    }

    public enum SceneChangeMode
    {
        /// <summary>Retire the active scene and any suspended scenes, and show the destination.</summary>
        Replace,
        /// <summary>Withdraw the active scene and keep it for a later resume.</summary>
        Suspend,
        /// <summary>Show a previously suspended scene after an effect-only interval.</summary>
        Resume,
        /// <summary>Retire the active scene, which must exist, and show the destination.</summary>
        ReplaceActive
    }

    /// <summary>Fade to black, optionally cover a destination load behind a loading label, then fade back in.</summary>
    public async Task ChangeScene(string path, double fadeTime = FadeTime, bool showLoading = true, SceneChangeMode mode = SceneChangeMode.Replace)
    {
        // Invalid durations are rejected before any state is touched.
        if (!double.IsFinite(fadeTime) || fadeTime < 0) { GD.PushError("SceneManager: transition duration must be finite and nonnegative."); return; }
        // An exit confirmation supersedes deferred navigation.  Never recover the
        // pause state or start a new warm transition while the application stops.
        if (_isClosing) return;

        // A second concurrent change would overwrite state mid-await and restore the
        // wrong pause value, leaving the tree frozen. Defer it instead.
        if (_isTransitioning)
        {
            // Skip a request identical to the last deferred one so a mashed
            // button does not queue the same scene again and again.
            if (_queuedScenes.Count == 0 || (_queuedScenes[^1].path, _queuedScenes[^1].fadeTime, _queuedScenes[^1].mode, _queuedScenes[^1].showLoading) != (path, fadeTime, mode, showLoading))
                _queuedScenes.Add((path, fadeTime, mode, showLoading));
            return;
        }

        _isTransitioning = true;
        SceneTree tree = GetTree();
        Viewport viewport = GetViewport();
        // The pause and input states are saved so they can be restored after the reveal.
        bool wasPaused = tree.Paused;
        bool guiInputDisabled = viewport.GuiDisableInput;
        viewport.GuiDisableInput = true;
        tree.Paused = true;
        _rect.MouseFilter = Control.MouseFilterEnum.Stop;
        // The fades live on the manager, which outlives the scene it swaps.
        // Process mode: the tween's inherited mode dies with the scene.
        Tween veil = CreateTween().SetPauseMode(Tween.TweenPauseMode.Process);
        PropertyTweener darken = veil.TweenProperty(_rect, "modulate:a", 1.0, fadeTime);
        await ToSignal(veil, Tween.SignalName.Finished);
        // A close during the fade leaves the tree paused for the shutdown to finish.
        if (_isClosing)
        {
            _isTransitioning = false;
            return;
        }

        // Cover only the destination's preparation. Scene and resource
        // reclamation remains attached to the fully black frame.
        ShowLoading(showLoading);

        // Let one rendered frame present black and the cover.  Retirement can
        // then drain without the exit animation occurring twice.
        await ToSignal(tree, SceneTree.SignalName.ProcessFrame);

        PackedScene packed = mode == SceneChangeMode.Resume ? null : GD.Load<PackedScene>(path);
        bool valid = mode == SceneChangeMode.Resume ? _suspendedScenes.Count > 0 : packed is not null && packed.CanInstantiate();
        // A bad load (missing or not instantiable) reports here,
        // before any reclamation, so the defect is visible in the output.
        if ((mode == SceneChangeMode.Suspend || mode == SceneChangeMode.ReplaceActive) && tree.CurrentScene is null) valid = false;
        if (!valid)
        {
            GD.PushError($"SceneManager: cannot perform {mode} transition to '{path}'");
        }
        else if (mode == SceneChangeMode.Resume)
        {
            RestorePresentationPoses();
            Node active = tree.CurrentScene;
            // Clearing CurrentScene first keeps the retired scene from remaining current while its
            // retirement is awaited.
            tree.CurrentScene = null;
            if (active is not null) await RetireRenderedNode(active);
            Node resumed = _suspendedScenes[^1];
            _suspendedScenes.RemoveAt(_suspendedScenes.Count - 1);
            // This becomes both reference and current before a noninteractive effect.
            foreach (PresentationPose pose in _presentationPoses.Values)
                if (GodotObject.IsInstanceValid(pose.View) && (ReferenceEquals(pose.View, resumed) || resumed.IsAncestorOf(pose.View)))
                {
                    // Poses in the resumed scene start with no pending blend, so nothing animates
                    // from a stale baseline.
                    pose.Previous = pose.Current;
                    pose.Elapsed = pose.Duration;
                    pose.FirstRender = false;
                    for (int s = 0; s < pose.CurrentBones.Length; s++) pose.CurrentBones[s].CopyTo(pose.PreviousBones[s], 0);
                }
            tree.Root.AddChild(resumed);
            tree.CurrentScene = resumed;
            if (resumed is Node3D resumed3D) resumed3D.ResetPhysicsInterpolation();
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }
        else
        {
            Error err;
            // The packed scene is loaded from disk and instantiated on the
            // main thread here, during the black.
            if (tree.CurrentScene is not null)
            {
                if (mode == SceneChangeMode.Suspend)
                {
                    RestorePresentationPoses();
                    Node active = tree.CurrentScene;
                    tree.CurrentScene = null;
                    active.GetParent().RemoveChild(active);
                    _suspendedScenes.Add(active);
                }
                else _ = RetireRenderedNode(tree.CurrentScene, exiting: true);
            }
            err = tree.ChangeSceneToPacked(packed);
            if (err != Error.Ok)
            {
                GD.PushError($"SceneManager: failed to change scene to '{path}' (error {(int)err})");
                // When a suspend fails, the scene that was just withdrawn goes back in as current.
                if (mode == SceneChangeMode.Suspend)
                {
                    Node suspended = _suspendedScenes[^1];
                    _suspendedScenes.RemoveAt(_suspendedScenes.Count - 1);
                    tree.Root.AddChild(suspended);
                    tree.CurrentScene = suspended;
                }
            }
            else
            {
                // Suspended scenes are retired only after the change succeeds,
                // so a failed request keeps them.
                if (mode == SceneChangeMode.Replace)
                {
                    foreach (Node node in _suspendedScenes) await RetireRenderedNode(node);
                    _suspendedScenes.Clear();
                }
                await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
                // The loading cover stays up until the scene's own preparation finishes.
                if (tree.CurrentScene is IScenePresentation presentation)
                    await presentation.PrepareForPresentation();
            }
        }
        ShowLoading(false);
        Tween reveal = CreateTween().SetPauseMode(Tween.TweenPauseMode.Process);
        PropertyTweener brighten = reveal.TweenProperty(_rect, "modulate:a", 0.0, fadeTime);
        await ToSignal(reveal, Tween.SignalName.Finished);
        if (_isClosing)
        {
            _isTransitioning = false;
            return;
        }

        tree.Paused = wasPaused;
        viewport.GuiDisableInput = guiInputDisabled;
        _rect.MouseFilter = Control.MouseFilterEnum.Ignore;
        _isTransitioning = false;
        EmitSignal(SignalName.TransitionFinished);
        // A change requested while preparing begins now rather than being
        // silently dropped for the player to request again.
        if (_queuedScenes.Count > 0 && !_isTransitioning && !_isClosing)
        {
            (string nextPath, double nextFadeTime, SceneChangeMode nextMode, bool nextShowLoading) = _queuedScenes[0];
            _queuedScenes.RemoveAt(0);
            await ChangeScene(nextPath, nextFadeTime, nextShowLoading, nextMode);
        }
    }

    /// <summary>Whether captured presentation poses are interpolated between samples.</summary>
    public bool PresentationInterpolation
    {
        get => _presentationInterpolation;
        set
        {
            // Restoring first makes sure the flag never changes while a node still shows a
            // smoothed pose.
            RestorePresentationPoses();
            _presentationInterpolation = value;
            // Present the latest authoritative sample as the new baseline.
            foreach (PresentationPose pose in _presentationPoses.Values)
            {
                // After the switch, each pose shows its latest sample with no blend left over.
                pose.Previous = pose.Current;
                pose.Elapsed = pose.Duration;
                for (int s = 0; s < pose.CurrentBones.Length; s++)
                    pose.CurrentBones[s].CopyTo(pose.PreviousBones[s], 0);
            }
        }
    }

    public int PresentationPoseCount => _presentationPoses.Count;

    /// <summary>Return retained visuals to their authoritative poses before spatial queries and notifications.</summary>
    public void RestorePresentationPoses()
    {
        // Nothing has been moved since the last restore, so the walk over every pose is skipped.
        if (!_presentationApplied) return;
        foreach (PresentationPose pose in _presentationPoses.Values)
            if (pose.Applied && GodotObject.IsInstanceValid(pose.View))
            {
                pose.View.TopLevel = pose.OriginalTopLevel;
                pose.View.Transform = pose.Local;
                for (int skeleton = 0; skeleton < pose.Skeletons.Length; skeleton++)
                {
                    Skeleton3D owner = pose.Skeletons[skeleton];
                    if (!GodotObject.IsInstanceValid(owner)) continue;
                    // A skeleton may have changed its bone count since capture, so only the bones
                    // present in both are restored.
                    for (int bone = 0; bone < Math.Min(owner.GetBoneCount(), pose.CurrentBones[skeleton].Length); bone++)
                        owner.SetBonePose(bone, pose.CurrentBones[skeleton][bone]);
                }
                pose.Applied = false;
            }
        _presentationApplied = false;
    }

    public void PreparePresentationPose(Node3D view, bool applyVisual = true)
    {
        ArgumentNullException.ThrowIfNull(view);
        // A physics body's authoritative transform is outside the renderable
        // child it owns. Coupling that owner to its visual child would make a
        // collider follow the presentation clock.
        if (applyVisual && view is CollisionObject3D) throw new ArgumentException("A collision body cannot own an interpolated visual pose.", nameof(view));
        ulong key = view.GetInstanceId();
        // Preparation is idempotent: a retained renderer can sample during one
        // physics pass and again after a late movement without inheriting the
        // clock. First capture still fixes the original node state and order.
        if (_presentationPoses.TryGetValue(key, out PresentationPose existing))
        {
            // A key keeps the policy it was first prepared with. Mixing policies would apply or
            // skip visuals inconsistently.
            if (existing.ApplyVisual != applyVisual) throw new ArgumentException("A prepared visual has a different pose policy.", nameof(applyVisual));
            return;
        }
        PresentationPose pose = new() { View = view, OriginalTopLevel = view.TopLevel, OriginalInterpolation = view.PhysicsInterpolationMode, ApplyVisual = applyVisual };
        if (applyVisual)
        {
            Godot.Collections.Array<Node> skeletons = view.FindChildren("*", "Skeleton3D", true, false);
            // The view counts too when it is itself a skeleton, and it takes slot 0 ahead of its
            // descendants.
            int count = skeletons.Count + (view is Skeleton3D ? 1 : 0);
            if (count > 0)
            {
                pose.Skeletons = new Skeleton3D[count];
                pose.PreviousBones = new Transform3D[count][];
                pose.CurrentBones = new Transform3D[count][];
                int i = 0;
                if (view is Skeleton3D rootSkeleton) pose.Skeletons[i++] = rootSkeleton;
                foreach (Node node in skeletons) pose.Skeletons[i++] = (Skeleton3D)node;
                for (i = 0; i < count; i++)
                {
                    int bones = pose.Skeletons[i].GetBoneCount();
                    pose.PreviousBones[i] = new Transform3D[bones];
                    pose.CurrentBones[i] = new Transform3D[bones];
                }
            }
        }
        // Retained visuals explicitly own their baselines: node interpolation
        // would otherwise double-smooth or inherit an unrelated reference clock.
        if (applyVisual) view.PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off;
        _presentationPoses[key] = pose;
    }

    public void CapturePresentationPose(Node3D view, double sourceSeconds, ulong frame, string clock = "source", bool snap = false, bool applyVisual = true)
    {
        if (!double.IsFinite(sourceSeconds) || sourceSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(sourceSeconds));
        if (applyVisual && view is CollisionObject3D) throw new ArgumentException("Capture a visual child of a collision object, or request a read-only sample.", nameof(view));
        ulong key = view.GetInstanceId();
        if (!_presentationPoses.TryGetValue(key, out PresentationPose pose))
        {
            PreparePresentationPose(view, applyVisual);
            pose = _presentationPoses[key];
        }
        if (pose.ApplyVisual != applyVisual) throw new ArgumentException("A captured visual has a different pose policy.", nameof(applyVisual));
        // Capturing while a presentation pose is applied would record the smoothed transform as
        // the authoritative one.
        if (pose.Applied) throw new InvalidOperationException("Restore presentation poses before changing authoritative source state.");

        // A solver restart, app pause/resume, or source error is a timeline boundary.
        bool restart = !pose.HasFrame || snap && !pose.EverRendered;
        // Advancing shifts Current into Previous only when the frame number or clock name changes,
        // so capturing twice in one frame overwrites Current without losing the baseline.
        bool advance = restart || pose.Clock != clock || pose.Frame != frame;
        if (advance)
        {
            pose.Previous = pose.Current;
            pose.Elapsed = 0;
            pose.FirstRender = true;
            pose.Cut = false;
            // PendingFrames counts captures since the last render and stops at 2; at 2 or more,
            // Fraction jumps straight to Current instead of replaying a stale interval.
            pose.PendingFrames = restart ? 0 : Math.Min(2, pose.PendingFrames + 1);
        }
        // A snap after the pose has been drawn keeps the shifted baseline but sets Cut, which
        // makes Fraction 1 from the second render on.
        if (snap && pose.EverRendered) pose.Cut = true;

        // Capture the interpolation half, not a consequence of its own smoothing.
        pose.Local = view.Transform;
        pose.Current = view.GlobalTransform;
        pose.Duration = sourceSeconds;
        if (restart) pose.Previous = pose.Current; // paint an exact restart state
        for (int i = 0; i < pose.Skeletons.Length; i++)
        {
            Skeleton3D skeleton = pose.Skeletons[i];
            if (!GodotObject.IsInstanceValid(skeleton)) continue;
            int bones = skeleton.GetBoneCount();
            bool resized = pose.CurrentBones[i].Length != bones;
            if (resized)
            {
                pose.PreviousBones[i] = new Transform3D[bones];
                pose.CurrentBones[i] = new Transform3D[bones];
            }
            for (int bone = 0; bone < bones; bone++)
            {
                // A resized bone array has no valid previous values, so the bones are seeded from
                // the new sample instead of being shifted.
                if (advance && !resized) pose.PreviousBones[i][bone] = pose.CurrentBones[i][bone];
                pose.CurrentBones[i][bone] = skeleton.GetBonePose(bone);
                if (restart || resized) pose.PreviousBones[i][bone] = pose.CurrentBones[i][bone];
            }
        }
        pose.Frame = frame;
        pose.Clock = clock;
        pose.HasFrame = true;
    }

    public void AdvanceRenderFrame(double delta)
    {
        if (!double.IsFinite(delta) || delta < 0) throw new ArgumentOutOfRangeException(nameof(delta));
        _retiredPresentationPoses.Clear();
        foreach (KeyValuePair<ulong, PresentationPose> entry in _presentationPoses)
        {
            PresentationPose pose = entry.Value;
            if (!GodotObject.IsInstanceValid(pose.View)) { _retiredPresentationPoses.Add(entry.Key); continue; }
            if (!pose.View.IsInsideTree()) continue;
            if (!_presentationInterpolation || !pose.HasFrame) { pose.PendingFrames = 0; continue; }
            // No movement and no deformation means there is no beat to smooth.
            // A visible sample still counts, and one arriving later can.
            if (pose.ApplyVisual && pose.Skeletons.Length == 0 && pose.Previous.IsEqualApprox(pose.Current))
            {
                pose.PendingFrames = 0;
                pose.EverRendered = true;
                continue;
            }
            float fraction = pose.Fraction;
            if (pose.ApplyVisual)
            {
                // TopLevel lets the global sample ignore the parent's transform.
                // RestorePresentationPoses puts back the original TopLevel.
                pose.View.TopLevel = true;
                pose.View.GlobalTransform = pose.Sample;
            }
            pose.FirstRender = false;
            for (int i = 0; i < pose.Skeletons.Length; i++)
            {
                Skeleton3D skeleton = pose.Skeletons[i];
                if (!GodotObject.IsInstanceValid(skeleton)) continue;
                for (int bone = 0; bone < Math.Min(skeleton.GetBoneCount(), pose.CurrentBones[i].Length); bone++)
                    skeleton.SetBonePose(bone, fraction == 0 ? pose.PreviousBones[i][bone]
                        : fraction == 1 ? pose.CurrentBones[i][bone]
                        : pose.PreviousBones[i][bone].InterpolateWith(pose.CurrentBones[i][bone], fraction));
            }
            pose.Applied = pose.ApplyVisual; _presentationApplied |= pose.ApplyVisual;
            pose.EverRendered = true;
            pose.PendingFrames = 0;
            // Elapsed only grows after a render, so the first render after a capture always shows
            // Previous.
            pose.Elapsed += Math.Max(0, delta);
        }
        foreach (ulong key in _retiredPresentationPoses) _presentationPoses.Remove(key);
    }

    public (Transform3D Transform, float Fraction) SamplePresentationPose(Node3D source)
    {
        // With interpolation off, or with no captured sample, the live transform is returned with
        // fraction 1.
        if (!_presentationInterpolation || !_presentationPoses.TryGetValue(source.GetInstanceId(), out PresentationPose pose) || !pose.HasFrame)
            return (source.GlobalTransform, 1);
        return (pose.Sample, pose.Fraction);
    }

    public Error ApplyPresentationPose(Node3D source, Transform3D visual)
    {
        // A visual must never move its collider or own movement integration.
        if (!_presentationPoses.TryGetValue(source.GetInstanceId(), out PresentationPose pose) || !pose.HasFrame || !pose.ApplyVisual || !visual.IsFinite()) return Error.InvalidData;
        source.TopLevel = true;
        source.GlobalTransform = visual;
        pose.Applied = true; _presentationApplied = true;
        return Error.Ok;
    }

    public override void _Process(double delta)
    {
        AdvanceRenderFrame(delta);
    }

    public override void _ExitTree()
    {
        GetTree().PhysicsFrame -= RestorePresentationPoses;
        GetTree().ProcessFrame -= RestorePresentationPoses;
        RestorePresentationPoses();
        foreach (PresentationPose pose in _presentationPoses.Values)
            if (pose.ApplyVisual && GodotObject.IsInstanceValid(pose.View))
            {
                pose.View.PhysicsInterpolationMode = pose.OriginalInterpolation;
                pose.View.ResetPhysicsInterpolation();
            }
        _presentationPoses.Clear();
    }
}
