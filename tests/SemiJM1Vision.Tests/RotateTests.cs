/*
 * Checks the rotation table on the shared manager, built from grids of the same points rotated
 * about the origin by known angles. Also checks RotatePts, which reads a centre from
 * RotateCentre.ini and rotates a grid about it.
 */
using System;
using System.Collections.Generic;
using System.IO;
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

        // Three 2x3 grids for angles 0, 0.5 and 1.0, each the first one rotated about the origin
        // by its angle times turn.
        internal static void MakeTable(double turn)
        {
            var grids = new List<Point[,]>();
            var angles = new List<double> { 0, 0.5, 1.0 };
            foreach (var angle in angles)
            {
                var grid = new Point[2, 3];
                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        // Turn 1 gives exact rotations of 0, 0.5 and 1 degree; turn 2 doubles them
                        // to make a different table.
                        grid[i, j] = Rotate(new Point(10 * i, 10 * j), angle * turn);
                    }
                }
                grids.Add(grid);
            }
            Assert.True(SemiJM1Manager.Instance.MakeRotateTable(grids, angles, 0.5));
        }

        [Fact]
        public void GetRotateDstPos_MovesPointsByTheTableRotation()
        {
            MakeTable(1);

            Assert.True(SemiJM1Manager.Instance.GetRotateDstPos(new Point(5, 5), 0, 1.0, out Point dst));
            // Angle 0 to 1.0 is one degree: (5, 5) goes to (5cos1° − 5sin1°, 5sin1° + 5cos1°) =
            // (4.91198, 5.08650), even though it is not a grid node.
            FusionTests.AssertPoint(4.91198, 5.08650, dst, 5);

            var list = new List<Point> { new Point(5, 5), new Point(10, 0) };
            // The list overload must match the single-point call, point by point and in order.
            Assert.True(SemiJM1Manager.Instance.GetRotateDstPos(list, 0, 1.0, out List<Point> dsts));
            Assert.Equal(2, dsts.Count);
            FusionTests.AssertPoint(4.91198, 5.08650, dsts[0], 5);
            FusionTests.AssertPoint(9.99848, 0.17452, dsts[1], 5);
        }

        [Fact]
        public void GetRotateDstPos_AngleOutsideTable_Throws()
        {
            MakeTable(1);

            // Moving from 0.5 to 1.0 must throw Exception.
            Assert.Throws<Exception>(() => SemiJM1Manager.Instance.GetRotateDstPos(new Point(5, 5), 0.5, 1.0, out Point _));
        }

        [Fact]
        public void RotatePts_RotatesTheGridAboutTheCentreInRotateCentreIni()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(path);
            try
            {
                File.WriteAllText(Path.Combine(path, "RotateCentre.ini"), "[Centre]\nA=1\nB=2\nX=5\nY=5\n");
                var grid = new Point[1, 2] { { new Point(10, 5), new Point(5, 0) } };

                // 90 degrees counter-clockwise about (5, 5), read from the X and Y keys: (10, 5)
                // goes to (5, 10) and (5, 0) goes to (10, 5).
                Assert.True(SemiJM1Manager.Instance.RotatePts(path, grid, 90, out Point[,] res));

                FusionTests.AssertPoint(5, 10, res[0, 0]);
                FusionTests.AssertPoint(10, 5, res[0, 1]);
            }
            finally
            {
                // Removes the folder even when an assertion fails.
                Directory.Delete(path, true);
            }
        }
    }
}
