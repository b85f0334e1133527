/*
 * Holds 2D points, face index lists, edge index pairs and an open-frame count.
 */
using System.Numerics;

namespace Solderen.Games.Vagrant.Field
{
    public sealed record DialogueBalloonMesh(
        Vector2[] Points,
        int[][] Faces,
        (int A, int B)[] Edges,
        int OpenFrames);
}
