/*
 * Gives a position: the actor's bone position when an actor is set, otherwise Point.
 */
using System.Numerics;

namespace Solderen.Games.Vagrant.Field;

public sealed class EffectEntity
{
    public IEffectActor? Actor;
    public Vector3 Point;
    public int Bone = -1;
    public Vector3 Position(int bone = -1)
    {
        int b = bone >= 0 ? bone : Bone;
        return Actor is null ? Point : Actor.Position(b);
    }
}
