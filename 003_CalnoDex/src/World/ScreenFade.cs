using CalnoDex.World;
using CalnoDex.Data;

namespace CalnoDex.World
{
    /// <summary>영상을 검정 지점으로 접어 넣거나 펼쳐냅니다.</summary>
    /// <param name="Mode">페이드 그래픽 이펙트의 방향 및 모양</param>
    /// <param name="Out">[true] 줄어들기 [false] 펼쳐짐</param>
    /// <param name="Rate">지속 시간을 결정</param>
    public sealed record ScreenFade(ScreenFadeMode Mode, bool Out, float Rate) : FieldCommand;
}
