/*
 * Checks the camera calibration held by the shared SemiJM1Manager: points from a known affine go
 * through cal_affine, and MapToUp and UpToMap must then use that fit.
 */
using System;
using System.Collections.Generic;
using SemiconductorVisionAlgorithm.SemiParams;
using SemiJM1Vision;
using Xunit;

namespace SemiJM1Vision.Tests
{
    public class CameraTests
    {
        // Affine of scale s and a rotation by deg degrees, then a shift of (3, -4).
        internal static double[] Affine(double s, double deg)
        {
            double rad = deg * Math.PI / 180;
            // Row-major 3x3 with last row 0, 0, 1, compared entry by entry with what cal_affine
            // returns.
            return new[] { s * Math.Cos(rad), -s * Math.Sin(rad), 3, s * Math.Sin(rad), s * Math.Cos(rad), -4, 0, 0, 1 };
        }

        internal static Point Apply(double[] m, Point p)
        {
            return new Point(m[0] * p.X + m[1] * p.Y + m[2], m[3] * p.X + m[4] * p.Y + m[5]);
        }

        internal static double[] Calibrate(double[] m)
        {
            // Four corners give eight equations for six unknowns. Because they are exact affine
            // images, the fit should match to nine decimals.
            var map = new List<Point> { new Point(0, 0), new Point(10, 0), new Point(0, 10), new Point(10, 10) };
            var ccd = map.ConvertAll(p => Apply(m, p));
            Assert.True(SemiJM1Manager.Instance.cal_affine(map, ccd, out double[] affine));
            return affine;
        }

        [Fact]
        public void CalAffine_FitsTheAffineThatMapToUpAndUpToMapUse()
        {
            var known = Affine(2, 5);

            var affine = Calibrate(known);

            Assert.Equal(9, affine.Length);
            for (int i = 0; i < 9; i++)
            {
                Assert.Equal(known[i], affine[i], 9);
            }
            var expected = Apply(known, new Point(3, 7));
            Assert.True(SemiJM1Manager.Instance.MapToUp(new Point(3, 7), out Point ccd));
            FusionTests.AssertPoint(expected.X, expected.Y, ccd);
            // UpToMap must undo MapToUp, bringing the camera point back to (3, 7).
            Assert.True(SemiJM1Manager.Instance.UpToMap(ccd, out Point map));
            FusionTests.AssertPoint(3, 7, map);
        }

        [Fact]
        public void CalAffine_ListsOfDifferentLengths_Throws()
        {
            var map = new List<Point> { new Point(0, 0), new Point(10, 0), new Point(0, 10) };
            var ccd = new List<Point> { new Point(0, 0), new Point(10, 0) };

            // Assert.Throws matches the exact type, so a subclass such as ArgumentException would
            // fail here. Three map points against two camera points must be refused.
            Assert.Throws<Exception>(() => SemiJM1Manager.Instance.cal_affine(map, ccd, out _));
        }
    }
}
