using CalnoDex.World;
using CalnoDex.Data;

namespace CalnoDex.World
{
    /// <summary>카메라의 눈 변위를 참조점과 연동시킬 지 결정합니다.</summary>
    /// <param name="Eye">카메라 눈의 지점도 참조점과 함께, 달라붙은 채로 변위</param>
    /// <param name="Target">카메라 참조 지점의 이동이 이동량과 가속도에 영향</param>
    public sealed record CameraMomentumOf(bool Eye, bool Target) : FieldCommand;
}
