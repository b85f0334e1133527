using Godot;
using Solderen.Games.Vagrant.Scenes.Field;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class GameplayCameraTests
{
    // An act takes the rig over: a close view pulls it in to Near with the narrow projection, an
    // extreme view pushes it out to Far; the act is settled once look, projection and pull arrive.
    [Theory]
    [InlineData((int)AshleyView.Closeup, GameplayCamera.Far, GameplayCamera.Near, 768f)]
    [InlineData((int)AshleyView.Extreme, GameplayCamera.Near, GameplayCamera.Far, GameplayCamera.DefaultProjection)]
    public void AnActSettlesAtItsView(int view, float from, float distance, float projection)
    {
        var camera = new GameplayCamera { Distance = from };
        var look = new Vector3(100, -50, 100);
        camera.Act(look, view);
        Assert.False(camera.Settled);
        for (int frame = 0; frame < 20 && !camera.Settled; frame++) camera.Step(Vector3.Zero, 0, false);
        Assert.True(camera.Settled);
        Assert.Equal(distance, camera.Distance);
        Assert.Equal(projection, camera.Projection);
        Assert.Equal(look, camera.LookAt);
    }

    // A plain act hung while the rig still glides back from a close view brings the projection
    // back to the default, so the act settles.
    [Fact]
    public void APlainActRightAfterACloseViewSettles()
    {
        var camera = new GameplayCamera();
        camera.Act(Vector3.Zero, (int)AshleyView.Closeup);
        for (int frame = 0; frame < 20 && !camera.Settled; frame++) camera.Step(Vector3.Zero, 0, false);
        camera.EndAction();
        camera.Step(Vector3.Zero, 0, false);
        camera.Act(Vector3.Zero, 0);
        for (int frame = 0; frame < 20 && !camera.Settled; frame++) camera.Step(Vector3.Zero, 0, false);
        Assert.True(camera.Settled);
        Assert.Equal(GameplayCamera.DefaultProjection, camera.Projection);
    }

    // The same for the engine-free field's rig.
    [Fact]
    public void APlainActRightAfterACloseViewSettlesInTheEngineFreeRig()
    {
        var camera = new Solderen.Games.Vagrant.Field.GameplayCamera();
        camera.Act(System.Numerics.Vector3.Zero, 1);
        for (int frame = 0; frame < 20 && !camera.Settled; frame++) camera.Step(System.Numerics.Vector3.Zero, 0, false);
        camera.EndAction();
        camera.Step(System.Numerics.Vector3.Zero, 0, false);
        camera.Act(System.Numerics.Vector3.Zero, 0);
        for (int frame = 0; frame < 20 && !camera.Settled; frame++) camera.Step(System.Numerics.Vector3.Zero, 0, false);
        Assert.True(camera.Settled);
        Assert.Equal(Solderen.Games.Vagrant.Field.GameplayCamera.DefaultProjection, camera.Projection);
    }
}
