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
}
