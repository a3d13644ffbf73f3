/*
 * Checks route planning and calibration-grid filling on the shared manager: CalFovRoute groups
 * enabled dies into views, and FillCalibData rebuilds points marked false from their neighbours.
 */
using System;
using System.Collections.Generic;
using JM1.JM1Params;
using SemiconductorVisionAlgorithm.SemiParams;
using SemiJM1Vision;
using Xunit;

// SemiJM1Manager.Instance is one object for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SemiJM1Vision.Tests
{
    public class PlanningTests
    {
        [Fact]
        public void CalFovRoute_MergesNeighbouringDiesAndSkipsFalsePoints()
        {
            // 2x2 dies under a 10x10 view: (6,0) and (8,0) span X 5 to 9 and share one view
            // centred at (7,0). (0,10) needs its own view, and the false die gets none.
            var dies = new List<RecheckDiePoint>
            {
                new RecheckDiePoint(0, 10, true, 0),
                new RecheckDiePoint(6, 0, true, 0),
                new RecheckDiePoint(8, 0, true, 0),
                new RecheckDiePoint(50, 50, false, 0),
            };

            Assert.True(SemiJM1Manager.Instance.CalFovRoute(dies, 2, 2, 10, 10, out List<Point> route));

            Assert.Equal(2, route.Count);
            FusionTests.AssertPoint(7, 0, route[0]);
            // The lone die's view centre is not the die itself; the expected value pins it at
            // (3.85, 13.85).
            FusionTests.AssertPoint(3.85, 13.85, route[1]);
        }

        [Fact]
        public void CalFovRoute_ViewTooSmallForOneDie_Throws()
        {
            var dies = new List<RecheckDiePoint> { new RecheckDiePoint(0, 0, true, 0) };

            // A view only as wide as the die must throw Exception.
            Assert.Throws<Exception>(() => SemiJM1Manager.Instance.CalFovRoute(dies, 2, 2, 2, 10, out _));
        }

        [Fact]
        public void FillCalibData_FillsMissingPointsFromRowAndColumnNeighbours()
        {
            var pos = new RecheckDiePoint[3, 3];
            for (int c = 0; c < 3; c++)
            {
                for (int d = 0; d < 3; d++)
                {
                    pos[c, d] = new RecheckDiePoint(10 * c, 10 * d, true, 0);
                }
            }
            // A corner, the middle and an edge go missing, while (2,1) stays true and keeps its
            // value.
            pos[0, 0].State = false;
            pos[1, 1].State = false;
            pos[1, 0].State = false;

            Assert.True(SemiJM1Manager.Instance.FillCalibData(pos, 10, 3, out RecheckDiePoint[,] filled));

            Assert.Equal(0, filled[0, 0].X);
            Assert.Equal(0, filled[0, 0].Y);
            Assert.Equal(5, filled[1, 1].X);
            Assert.Equal(15, filled[1, 1].Y);
            // Filled values here are thirds, so compare to nine decimals.
            Assert.Equal(50.0 / 3, filled[1, 0].X, 9);
            Assert.Equal(20.0 / 3, filled[1, 0].Y, 9);
            Assert.Equal(20, filled[2, 1].X);
            Assert.Equal(10, filled[2, 1].Y);
            foreach (var p in filled)
            {
                // State comes back false on every point, true inputs included.
                Assert.False(p.State);
            }

            // A missing corner whose row has no true point stays at (0,0).
            pos[0, 1].State = false;
            // (1,0) and (1,1) are still false from above, so all of row 0 is now missing.
            pos[0, 2].State = false;
            Assert.True(SemiJM1Manager.Instance.FillCalibData(pos, 10, 3, out filled));
            Assert.Equal(0, filled[0, 0].X);
            Assert.Equal(0, filled[0, 0].Y);
        }
    }
}
