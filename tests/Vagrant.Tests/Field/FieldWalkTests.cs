using System;
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Field;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

// The field player walking, joined as VagrantFieldController joins it: a FieldActor driven by a
// FieldPlayer whose floor and stairs are the room's RoomCollision over the room's platforms and
// crates, and a stick turned into a heading by the gameplay camera, one step a frame.
public class FieldWalkTests
{
    // A 3x3-tile room in MapConversion's layout (four 32-unit cells to a 128-unit tile), its
    // floor at 0 and its ceiling far above; row 2 of tiles is given by the test.
    sealed class Walk
    {
        readonly RoomCollision _collision = new();
        readonly RoomMechanics _mechanics = new();
        readonly RoomCrates _crates = new();
        readonly GameplayCamera _gameplay = new();
        public readonly FieldActor Ashley = new("ashley", 0);
        public readonly FieldPlayer Control;

        public Walk(int farRowHeight, long farRowAttributes)
        {
            var heights = Enumerable.Range(0, 144).Select(i => i / 12 >= 8 ? farRowHeight : 0);
            var json = $$"""
                {"floor":{"columns":12,"rows":12,"cell":32,"heights":[{{string.Join(",", heights)}}],
                 "marks":[{{string.Join(",", Enumerable.Repeat(0, 144))}}],"ceilings":[{{string.Join(",", Enumerable.Repeat(-2048, 144))}}]},
                 "tile_attributes":[0,0,0,0,0,0,{{farRowAttributes}},{{farRowAttributes}},{{farRowAttributes}}]}
                """;
            _collision.LoadFromJson(JsonNode.Parse(json) as JsonObject);
            Control = new FieldPlayer(Ashley, FloorAt, Stairs) { Ceiling = _collision.CeilingAt };
        }

        float? FloorAt(Vector3 point) => _collision.FloorAt(point, _mechanics.PlatformTop, _crates.CrateTop);
        bool Stairs(Vector3 point) => _collision.Stairs(point);

        // As StepPlayerLocomotion: a stick past 0.1 gives a heading through the camera's yaw.
        public void Frames(int count, Vector2 stick, bool walk = false)
        {
            for (int frame = 0; frame < count; frame++)
                Control.Step(stick.LengthSquared() > 0.01f ? _gameplay.Heading(stick) : null, walk);
        }
    }

    static readonly Vector2 Up = new(0, -1);

    [Fact]
    public void HoldingTheStickWalksThePlayerAcrossTheFloor()
    {
        // With the camera at its starting yaw (2048), stick up runs toward +Z, 18 a frame; held
        // walk halves it.
        var walk = new Walk(0, 0);
        walk.Ashley.MapPosition = new Vector3(192, 0, 40);
        walk.Frames(5, Up);
        Assert.True(walk.Control.Moving);
        Assert.Equal(192f, walk.Ashley.MapPosition.X, 0.01f);
        Assert.Equal(0f, walk.Ashley.MapPosition.Y);
        Assert.Equal(130f, walk.Ashley.MapPosition.Z, 0.01f);
        walk.Frames(4, Up, walk: true);
        Assert.Equal(166f, walk.Ashley.MapPosition.Z, 0.01f);
        // Let go, the player stands where it is.
        walk.Frames(3, Vector2.Zero);
        Assert.False(walk.Control.Moving);
        Assert.Equal(166f, walk.Ashley.MapPosition.Z, 0.01f);
    }

    [Fact]
    public void ASolidRowStopsTheWalkAndADiagonalSlidesAlongIt()
    {
        // Row 2 is wholly solid (shape 5): the player's 53-unit disc never crosses into it, and
        // a diagonal keeps only its move along the wall.
        var walk = new Walk(0, 5 << 10);
        walk.Ashley.MapPosition = new Vector3(100, 0, 40);
        walk.Frames(20, Up);
        var stopped = walk.Ashley.MapPosition;
        Assert.InRange(stopped.Z, 256 - 53 - 18, 256 - 53);
        walk.Frames(6, new Vector2(1, -1));
        Assert.Equal(stopped.Z, walk.Ashley.MapPosition.Z, 0.01f);
        Assert.Equal(100f + 6 * 18 / MathF.Sqrt(2), walk.Ashley.MapPosition.X, 0.1f);
    }

    [Fact]
    public void ALedgeIsClimbedAfterPushingAgainstItForEightFrames()
    {
        // Row 2 stands 128 higher (Y points down): over a step, so it walls the player off, but
        // pushed against for 8 frames running it is climbed, 2 steps of 64 in 16 frames.
        var walk = new Walk(-128, 0);
        walk.Ashley.MapPosition = new Vector3(192, 0, 190);
        walk.Frames(7, Up);
        Assert.Equal(0f, walk.Ashley.MapPosition.Y);
        Assert.Equal(190f, walk.Ashley.MapPosition.Z, 0.01f);
        walk.Frames(1, Up);
        Assert.True(walk.Control.Busy);
        walk.Frames(16, Up);
        Assert.False(walk.Control.Busy);
        Assert.Equal(-128f, walk.Ashley.MapPosition.Y);
        Assert.InRange(walk.Ashley.MapPosition.Z, 256, 256 + 53);
    }
}
