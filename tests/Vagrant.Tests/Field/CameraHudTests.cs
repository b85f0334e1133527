using Solderen.Games.Vagrant.Field;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class CameraHudTests
{
    // The field's near cut, as ApplyCamera hands it to SetFieldNearCut: nothing is cut while the
    // first-person groups show; once look-around hides them, faces nearer than 4 x 64 map units
    // (2 at 128 to the metre) are cut in free play, and 4 x near x 4096 / far under an event frame.
    [Theory]
    [InlineData(true, false, 0f)]
    [InlineData(true, true, 2f)]
    [InlineData(false, true, 8f)]
    public void TheNearCutFollowsTheHiddenFirstPersonGroups(bool controlled, bool hideFirstPerson, float cut)
    {
        var frame = new GameplayCamera().ComputeCameraFrame(controlled, true, 128f, 2048f, hideFirstPerson,
            VagrantFieldController.VisibleLines, 128f, null, false, null, 0f, 0f, 90f);
        Assert.Equal(cut, frame.HideNear);
    }
}
