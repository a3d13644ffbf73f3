using JM1;
using SemiconductorVisionAlgorithm.SemiParams;
using JM1.JM1Params;
using Point = SemiconductorVisionAlgorithm.SemiParams.Point;

namespace SemiJM1Vision
{
    /// <summary>
    /// Holds the nearest die in the same row and in the same column, plus integer offsets to each.
    /// </summary>
    public class NeighborResult
    {
        /// <summary>在行方向 (同 Y) 最近邻</summary>
        public RecheckDiePoint RowNeighbor { get; set; }  // 包含 X, Y, State 等完整信息

        /// <summary>在列方向 (同 X) 最近邻</summary>
        public RecheckDiePoint ColNeighbor { get; set; }  // 同样包含完整点数据

        /// <summary>行方向相对偏移</summary>
        public int RowOffset { get; set; }

        /// <summary>列方向相对偏移</summary>
        public int ColOffset { get; set; }


    }
}
