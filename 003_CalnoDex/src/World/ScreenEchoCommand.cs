using Godot;
using CalnoDex.World;
using CalnoDex.Data;

namespace CalnoDex.World
{
    /// <summary>영상의 잔상 효과를 사용해 플레이어가 인지하는 화면의 시선과 형상을 바꿉니다.</summary>
    public sealed record ScreenEchoCommand : FieldCommand
    {
        /// <summary>잔상 매개변수를 기본으로 초기화</summary>
        public required bool Reset { get; init; }

        /// <summary>잔상 프리셋 사용 여부</summary>
        public required bool Preset { get; init; }

        /// <summary>잔상 효과를 켜거나 끄기</summary>
        public required bool? Enabled { get; init; }

        /// <summary>잔상 효과를 멈추는 프레임 수</summary>
        public required float StopFrames { get; init; }

        /// <summary>잔상을 혼합하는 방식 갱신</summary>
        public ScreenEchoBlend? Blend { get; init; }

        /// <summary>잔상 객체를 확대하거나 축소합니다. x 너비, y 높이.</summary>
        public Vector2? Scale { get; init; }

        /// <summary>잔상 색상의 가중치 곱셈 x R y G z B</summary>
        public Vector3? Tint { get; init; }

        /// <summary>잔상 객체의 위치를 옮김 x y</summary>
        public Vector2? Offset { get; init; }

        /// <summary>잔상 객체의 위치가 움직이면 궤적을 활성화</summary>
        public bool? Trail { get; init; }

        /// <summary>잔상이 등장하는 객체의 깊이를 결정</summary>
        public float? Depth { get; init; }

        /// <summary>잔상의 회전량</summary>
        public float? Turn { get; init; }

        /// <summary>잔상의 가속도 그래픽을 선정. 기본값 0</summary>
        public int Ease { get; init; }

        /// <summary>잔상을 점진적으로 변화시킵니다. 기본값 0: 즉시 변화</summary>
        public float Frames { get; init; }
    }
}
