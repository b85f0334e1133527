// Stand-in for members that Godot 4.5+ adds and GodotSharp 4.4.1 lacks, as C# 14 extension members:
// HDR output on DisplayServer and Window, SpriteFrames loop modes, Label.AutowrapTrimFlags, Basis.ScaledLocal and the
// BoneAttachment3D external-skeleton properties. The device members answer as a display without HDR
// output does; the math and property members compute with what 4.4.1 has.
namespace Godot;

public static class Godot45Members
{
    extension(DisplayServer)
    {
        public static bool WindowIsHdrOutputSupported(int windowId = 0) => false;
        public static bool WindowIsHdrOutputEnabled(int windowId = 0) => false;
        /// <summary>-1: no luminance of its own is set, the display's value holds.</summary>
        public static float WindowGetHdrOutputReferenceLuminance(int windowId = 0) => -1f;
        public static void WindowSetHdrOutputReferenceLuminance(float luminance, int windowId = 0) { }
        public static float WindowGetHdrOutputMaxLuminance(int windowId = 0) => -1f;
        public static void WindowSetHdrOutputMaxLuminance(float luminance, int windowId = 0) { }
    }

    extension(Window window)
    {
        /// <summary>A display without HDR output refuses the request.</summary>
        public bool HdrOutputRequested { get => false; set { } }
        /// <summary>Standard dynamic range: linear 1.0 is the brightest value shown.</summary>
        public float GetOutputMaxLinearValue() => 1f;
    }

    extension(Label label)
    {
        /// <summary>4.4.1 always trims the spaces at the edges of wrapped lines and has no setting for it.</summary>
        public TextServer.LineBreakFlag AutowrapTrimFlags { get => TextServer.LineBreakFlag.TrimEdgeSpaces; set { } }
    }

    extension(SpriteFrames frames)
    {
        /// <summary>4.4.1 knows a looping or a one-shot animation: any loop mode but None loops.</summary>
        public void SetAnimationLoopMode(StringName animation, Animation.LoopModeEnum mode) => frames.SetAnimationLoop(animation, mode != Animation.LoopModeEnum.None);
        public Animation.LoopModeEnum GetAnimationLoopMode(StringName animation) => frames.GetAnimationLoop(animation) ? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None;
    }

    extension(Basis basis)
    {
        /// <summary>The basis scaled along its own (local) axes: each column is multiplied by its scale.</summary>
        public Basis ScaledLocal(Vector3 scale) => basis * Basis.FromScale(scale);
    }

    extension(BoneAttachment3D attachment)
    {
        public NodePath ExternalSkeleton { get => attachment.GetExternalSkeleton(); set => attachment.SetExternalSkeleton(value); }
        public bool UseExternalSkeleton { get => attachment.GetUseExternalSkeleton(); set => attachment.SetUseExternalSkeleton(value); }
    }
}
