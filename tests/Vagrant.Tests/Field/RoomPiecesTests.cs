using System.Numerics;
using Solderen.Games.Vagrant.Field;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class RoomPiecesTests
{
    sealed class Body : IFieldActorBody
    {
        public Vector3 Position { get; set; }
        public float Facing => 0;
        public void TurnOver(float heading, int frames) { }
        public bool Animate(string clip, int blendFrames, int skipFrames = 0, bool once = false) => true;
        public void Queue(string clip, int blendFrames) { }
    }

    [Fact]
    public void CratePushGoesOverLevelOrLowerFloorButNotUpOntoHigher()
    {
        // Y grows downward: the floor at Z tile 2 is flat with the crate's, the one at Z tile 3 is a
        // step up (smaller Y).
        static float? Floor(Vector3 p) => p.Z >= 384 ? -128f : 0f;
        var crates = new RoomCrates();
        crates.Add("7", 0, 0, 1, 0, -1, 0, 0f);
        var ashley = new Body { Position = new Vector3(64, 0, 64) };

        var pushed = crates.Interact(ashley, 0, 1, Floor, p => Floor(p) ?? 0f);
        Assert.Equal(CrateAction.Pushed, pushed.Action);
        Assert.Equal((0, 2, 0f), (crates.All[0].X, crates.All[0].Z, crates.All[0].Bottom));

        // Z 192 is the middle of tile 1, behind the crate now at tile 2. Pushing on would take it
        // to tile 3, where the floor is -128, above the crate's 0.
        ashley.Position = new Vector3(64, 0, 192);
        Assert.Equal(CrateAction.Blocked, crates.Interact(ashley, 0, 2, Floor, p => Floor(p) ?? 0f).Action);
        Assert.Equal(2, crates.All[0].Z);
    }
}
