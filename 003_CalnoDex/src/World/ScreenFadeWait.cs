using CalnoDex.World;
using CalnoDex.Data;

namespace CalnoDex.World
{
    /// <summary>화면 페이드 동작이 끝날 때까지 현재 시퀀스에서 대기합니다</summary>
    public sealed record ScreenFadeWait : FieldCommand;
}
