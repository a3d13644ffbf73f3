using System;
using System.Collections.Generic;
using SemiconductorVisionAlgorithm.SemiParams;
using SemiJM1Vision;
using Xunit;

namespace SemiJM1Vision.Tests
{
    public class RotateTests
    {
        internal static Point Rotate(Point p, double deg)
        {
            double rad = deg * Math.PI / 180;
            return new Point(p.X * Math.Cos(rad) - p.Y * Math.Sin(rad), p.X * Math.Sin(rad) + p.Y * Math.Cos(rad));
        }

        // Three 2x2 grids for angles 0, 0.5 and 1.0, each the first one rotated about the origin.
        internal static void MakeTable(double size)
        {
            var grids = new List<Point[,]>();
            var angles = new List<double> { 0, 0.5, 1.0 };
            foreach (var angle in angles)
            {
                var grid = new Point[2, 2];
                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        grid[i, j] = Rotate(new Point(size * i, size * j), angle);
                    }
                }
                grids.Add(grid);
            }
            Assert.True(SemiJM1Manager.Instance.MakeRotateTable(grids, angles, 0.5));
        }

        [Fact]
        public void GetRotateDstPos_MovesPointsByTheTableRotation()
        {
            MakeTable(10);

            Assert.True(SemiJM1Manager.Instance.GetRotateDstPos(new Point(5, 5), 0, 1.0, out Point dst));
            Assert.Equal(4.91198, dst.X, 5);
            Assert.Equal(5.08650, dst.Y, 5);

            var list = new List<Point> { new Point(5, 5), new Point(10, 0) };
            Assert.True(SemiJM1Manager.Instance.GetRotateDstPos(list, 0, 1.0, out List<Point> dsts));
            Assert.Equal(2, dsts.Count);
            Assert.Equal(4.91198, dsts[0].X, 5);
            Assert.Equal(5.08650, dsts[0].Y, 5);
            Assert.Equal(9.99848, dsts[1].X, 5);
            Assert.Equal(0.17452, dsts[1].Y, 5);
        }

        [Fact]
        public void GetRotateDstPos_AngleOutsideTable_Throws()
        {
            MakeTable(10);

            Assert.Throws<Exception>(() => SemiJM1Manager.Instance.GetRotateDstPos(new Point(5, 5), 0.5, 1.0, out Point _));
        }
    }
}
