using CalnoDex.World;
using CalnoDex.Data;

namespace CalnoDex.World
{
    /// <summary>비네팅이나 화면 효과의 중심축이 보는 카메라가 아닌 이벤트를 발생시키는 객체를 가리킵니다.</summary>
    /// <param name="Actor">비네팅 및 화면 효과가 중점으로 삼는 액터</param>
    public sealed record CameraAnchorTo(string Actor) : FieldCommand;
}
