/*
 * Defines the nested state holders that FieldScene uses for screen picture layers, screen
 * polygons, particle effects, texture-strip animations and flipbooks. Most of them are plain
 * mutable data. The exception is ScreenDepthPlacement, which turns a viewport pixel and a depth
 * into a point on that pixel's camera ray, either in camera space or in world space.
 */
using Godot;
using System.IO.Compression;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using CalnoDex.Audio;

namespace CalnoDex.World;

public partial class FieldScene : Node3D
{
    private sealed class ScreenPictureLayer
    {
        public Texture2D? Texture;
        public Color? Fill;
        public Vector2 Position;
        public Vector2 StartPosition;
        public Vector2 EndPosition;
        public float StartScale;
        public float EndScale;
        public float Brightness;
        public float StartBrightness;
        public float EndBrightness;
        public int Tick;
        public int Ticks;
        public CameraEase Ease;
        public ScreenPictureBlend Blend;
        public Control? Canvas;
        public float Scale = 1f;
        public int[] Rows = new int[240];
    }
    private sealed class ScreenPolygonDisplay
    {
        /// <summary>
        /// Each entry keeps a mesh instance together with the ImmediateMesh it draws, so both can
        /// be reached from one list.
        /// </summary>
        public readonly List<(MeshInstance3D Instance, ImmediateMesh Mesh)> Parts = [];
    }
    /// <summary>
    /// A read-only struct holding a copy of the camera's state at construction time, so later
    /// camera moves or resizes only take effect in a new instance.
    /// </summary>
    internal readonly struct ScreenDepthPlacement
    {
        private readonly Projection _inverse;
        private readonly Transform3D _camera;
        private readonly Vector2 _size;

        public ScreenDepthPlacement(Camera3D camera)
        {
            _inverse = camera.GetCameraProjection().Inverse();
            _camera = camera.GetCameraTransform();
            _size = camera.GetViewport().GetVisibleRect().Size;
        }

        /// <summary>
        /// Places the camera-space point into the world with the stored camera transform.
        /// </summary>
        public Vector3 At(Vector2 point, float depth) =>
            _camera * AtLocal(point, depth);

        /// <summary>
        /// Returns the ray point at an exact projective depth.
        /// </summary>
        public Vector3 AtLocal(Vector2 point, float depth)
        {
            // Converts pixels to normalized device coordinates, flipping Y because screen Y grows
            // downward: on an 800x600 view, (0,0) becomes (-1,1) and (400,300) becomes (0,0).
            Vector2 ndc = new(point.X / _size.X * 2f - 1f, 1f - point.Y / _size.Y * 2f);
            Projection inverse = _inverse;
            Vector3 Unproject(float z)
            {
                Vector4 e = inverse * new Vector4(ndc.X, ndc.Y, z, 1f);
                // Dividing by W is the perspective divide that turns the homogeneous result back
                // into a 3D point.
                return new Vector3(e.X, e.Y, e.Z) / e.W;
            }
            // Unprojecting at NDC z -1 and 1 gives two camera-space points on the same ray, so any
            // point on the ray lies on the line between them.
            Vector3 a = Unproject(-1f);
            Vector3 b = Unproject(1f);
            // The lerp factor makes the result's Z equal -depth, because the camera looks down -Z;
            // for example, with a.Z=-0.05, b.Z=-100 and depth 10, t is about 0.0995 and Z is -10.
            return a.Lerp(b, (-depth - a.Z) / (b.Z - a.Z));
        }
    }
    public readonly record struct ScreenQuad(Texture2D Texture, Vector2 Offset, Vector2 Size,
        Color Tint, bool FlipX = false, bool FlipY = false,
        CanvasItemMaterial.BlendModeEnum? Blend = null);
    private sealed class Particle
    {
        public int Age = -1;
        public Sprite3D? Sprite;
        public int WaitTicks;
        public bool Live;
        public float DrawingScale = 1f;
        public bool ResetPose;
        public Vector3 Velocity;
    }

    private sealed class ParticleEffect
    {
        public int Age = -1;
        public ParticleSpace Space;
        public float HeadingOffset;
        public bool StartOrigin;
        public Node3D? Node;
        public Texture2D? Texture;
        public Vector2 Offset;
        public Vector2 Size;
        public Vector2 SizeDelta;
        public Vector3 Start;
        public Vector3 End;
        public Vector3 Gravity;
        public Vector3 Color;
        public Vector3 ColorDelta;
        public float PixelSize;
        public float StartRange;
        public float EndRange;
        public float Speed;
        public float Rotation;
        public float RotationSpeed;
        public float Alpha;
        public float FadeIn;
        public float FadeOut;
        public bool Linear;
        public bool Prewarm;
        public bool RandomRotation;
        public int Delay;
        public int EmissionTicks;
        public int StartDelay;
        public int EndDelay;
        public int Count;
        public int Group;
        /// <summary>
        /// New effects default to additive blending and random range mode unless a caller
        /// overwrites these.
        /// </summary>
        public string Owner = "", Blend = "add", RangeMode = "random",
            Attachment = "", Anchor = "";
        /// <summary>
        /// The array reference is readonly, but its eight elements can still be written in place.
        /// </summary>
        public readonly Vector2[] ViewOffsets = new Vector2[8];
        public Particle[] Particles = [];
    }
    private readonly record struct MaterialTexture(StandardMaterial3D Material, Texture2D Texture);
    private readonly record struct TextureStripSpan(int Strip, Rect2I Destination,
        Vector2I Source, int PixelsPerWord, bool Repeat);
    private sealed class TextureStripSurface
    {
        public required string Id;
        public required ImageTexture Texture;
        public required Image Canvas;
        public required byte[] Pixels;
        public bool Dirty;
    }
    private readonly record struct TextureStripDrawing(TextureStripSurface Surface, byte[] Source,
        int SourceWidth, TextureStripSpan[] Spans);
    /// <summary>
    /// Because this is a record, equality also compares Active, and compares its arrays by
    /// reference.
    /// </summary>
    private sealed record TextureStripAnimation(int Width, int Shift, sbyte InitialVelocity,
        short[] Accumulators, sbyte[] Velocities, TextureStripDrawing[] Drawings)
    {
        public bool Active;
    }
    private sealed class TextureFlipbook
    {
        public required ImageTexture Texture;
        public required Image Base;
        public required Image Strip;
        public Rect2I Area;
        public int Frames, Ticks, Shown = -1;
    }
}
