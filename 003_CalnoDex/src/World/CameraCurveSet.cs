using CalnoDex.World;
using CalnoDex.Data;

namespace CalnoDex.World
{
    /// <summary>곡선을 이어 붙여 선형 효과를 보완합니다. 각각의 곡선 칸에는 가속도 패턴이 저장되며, [Shape] [Power]는 칸에 저장하는 값입니다.</summary>
    /// <param name="Slot">곡선을 저장할 칸</param>
    /// <param name="Shape">가속도 곡선의 모양</param>
    /// <param name="Power">곡선의 강도, 정수</param>
    public sealed record CameraCurveSet(int Slot, CameraEaseShape Shape, int Power) : FieldCommand;
}
