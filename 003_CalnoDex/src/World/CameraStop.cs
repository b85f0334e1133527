using CalnoDex.World;
using CalnoDex.Data;

namespace CalnoDex.World
{
    /// <summary>카메라의 움직임을 안정화합니다. 카메라 곡선을 이어갈 때 중단해 현재 카메라 지점에 정착할 때 사용합니다.</summary>
    public sealed record CameraStop : FieldCommand;
}
