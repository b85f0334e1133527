using CalnoDex.World;
using CalnoDex.Data;

namespace CalnoDex.World
{
    /// <summary>화면을 강제로 검정 그래픽으로 전환하거나 전환 상태를 해제합니다</summary>
    /// <param name="Blank">[true] 화면을 검정으로 만듦 [false] 화면의 검은 색을 투명으로 변환</param>
    public sealed record ScreenBlank(bool Blank) : FieldCommand;
}
