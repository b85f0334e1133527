/*
 * Keeps a weight per blend-shape channel, clamped to 0..1, and mirrors it onto a bound mesh view.
 * Stored weights outlive rebinding: Bind replays them onto the new view. Channels beyond the
 * mesh's blend-shape count are stored but not shown.
 */
using System;
using Godot;

namespace CalnoDex.World;

public sealed class ActorDeformationState
{
    private readonly float[] _weights;
    private MeshInstance3D? _view;
    private int _visibleChannels;

    public ActorDeformationState(int channels)
    {
        if (channels <= 0) throw new ArgumentOutOfRangeException(nameof(channels));
        _weights = new float[channels];
    }

    public int Channels => _weights.Length;

    public void Bind(MeshInstance3D? view)
    {
        _view = view;
        _visibleChannels = view?.Mesh is ArrayMesh mesh ? mesh.GetBlendShapeCount() : 0;
        for (var channel = 0; channel < Math.Min(_visibleChannels, _weights.Length); channel++)
            view!.SetBlendShapeValue(channel, _weights[channel]);
    }

    public Error Set(int channel, float value)
    {
        // The uint cast rejects negative channels in the same comparison as the upper bound. NaN
        // and infinities are refused rather than clamped.
        if ((uint)channel >= _weights.Length || !float.IsFinite(value)) return Error.InvalidParameter;
        var clamped = Math.Clamp(value, 0f, 1f);
        _weights[channel] = clamped;
        // Also keeps an unbound state from touching the null view.
        if (_visibleChannels == 0) return Error.Ok;
        if (channel < _visibleChannels) _view!.SetBlendShapeValue(channel, clamped);
        return Error.Ok;
    }
}
