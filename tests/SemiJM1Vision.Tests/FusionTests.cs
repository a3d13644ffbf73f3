/*
 * Drives wafer-stage fusion on the shared SemiJM1Manager with synthetic tables whose offsets are
 * simple functions of the cell and the X11 position, so each expected stage position can be worked
 * by hand. Die calibration takes one table set. Pad calibration takes four, indexed 1 to 4, plus a
 * centre that picks among them.
 */
using System;
using System.Collections.Generic;
using SemiconductorVisionAlgorithm.SemiParams;
using SemiJM1Vision;
using Xunit;

namespace SemiJM1Vision.Tests
{
    public class FusionTests
    {
        /// <summary>
        /// Table k belongs to breakpoint X11Pos[k]. Pad X is placed among these to blend two
        /// neighbouring tables.
        /// </summary>
        internal static readonly List<double> X11Pos = new List<double> { 0, 5, 10 };

        // 3x3 initial grid, initialwsPos[i, j] = (origin + 10i, origin + 10j).
        internal static Point[,] Initial(double origin = 0)
        {
            var grid = new Point[3, 3];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    grid[i, j] = new Point(origin + 10 * i, origin + 10 * j);
                }
            }
            return grid;
        }

        // One table per X11 position k: the initial grid moved by offset(k, i, j).
        internal static Dictionary<int, Point[,]> Tables(Func<int, int, int, Point> offset)
        {
            var tables = new Dictionary<int, Point[,]>();
            for (int k = 0; k < X11Pos.Count; k++)
            {
                var table = Initial();
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        var o = offset(k, i, j);
                        table[i, j] = new Point(table[i, j].X + o.X, table[i, j].Y + o.Y);
                    }
                }
                tables[k] = table;
            }
            return tables;
        }

        internal static void CalibrateDie(double scale, double origin = 0)
        {
            // X offset 10k + ij is bilinear, so interpolation inside a cell is exact. Y offset k +
            // j² is not, and at j = 1.5 the expected 2.5 is the straight line between nodes.
            var tables = Tables((k, i, j) => new Point(scale * (10 * k + i * j), scale * (k + j * j)));
            Assert.True(SemiJM1Manager.Instance.cal_wafer_fusion_die(tables, X11Pos, Initial(origin), 5, 10, 3));
        }

        // Pad table q is moved by (100q + k, q) at X11 position k.
        internal static void CalibratePads(double scale, Point centre)
        {
            for (int q = 1; q <= 4; q++)
            {
                // Offsets are equal at every node, so only the table picked and the X11 blend show
                // in the result.
                var tables = Tables((k, i, j) => new Point(scale * (100 * q + k), scale * q));
                Assert.True(SemiJM1Manager.Instance.cal_wafer_fusion_pad(q, tables, X11Pos, Initial(), 5, 10, 3));
            }
            Assert.True(SemiJM1Manager.Instance.set_center(centre));
        }

        internal static Point Die(double padX, double waferX, double waferY)
        {
            Assert.True(SemiJM1Manager.Instance.get_ws_pos_die("1", "3", new Point(padX, 0), new Point(waferX, waferY), out Point ws));
            return ws;
        }

        internal static Point Pad(double padX, double padY)
        {
            // The wafer point is fixed at (5, 15), so only the pad point changes the result: it
            // picks the table by quadrant and blends on its X.
            Assert.True(SemiJM1Manager.Instance.get_ws_pos_pad("1", "3", new Point(padX, padY), new Point(5, 15), out Point ws));
            return ws;
        }

        internal static void AssertPoint(double x, double y, Point p, int digits = 6)
        {
            Assert.Equal(x, p.X, digits);
            Assert.Equal(y, p.Y, digits);
        }

        [Fact]
        public void GetWsPosDie_BlendsTheBilinearOffsetsOfTwoTables()
        {
            CalibrateDie(1);

            // Cell (0,1)-(1,2) of tables 1 and 2 give (10.75, 3.5) and (20.75, 4.5); pad X 6 is
            // 0.2 of the way from 5 to 10.
            AssertPoint(5 + 12.75, 15 + 3.7, Die(6, 5, 15));
        }

        [Fact]
        public void GetWsPosDie_OutsideTheTables_UsesTheCentreOffsets()
        {
            CalibrateDie(1);

            // Pad X 12 is 2 past the last X11 position: the last table's centre offset (21, 3)
            // plus 2 on X.
            AssertPoint(5 + 21 + 2, 15 + 3, Die(12, 5, 15));
            // Wafer (30, 5) lies outside the grid: centre offsets (11, 2) and (21, 3), blended.
            AssertPoint(30 + 13, 5 + 2.2, Die(6, 30, 5));
        }

        [Fact]
        public void GetWsPosPad_UsesTheTableOfThePadsQuadrant()
        {
            CalibratePads(1, new Point(5, 5));

            // Below-left of centre (5, 5) is table 1. Pad X 2 is 0.4 of the way from 0 to 5,
            // giving 100.4.
            AssertPoint(5 + 100.4, 15 + 1, Pad(2, 2));
            // Right and below is table 2, with X 8 at 0.6 past 5, giving 201.6. Left and above is
            // table 3.
            AssertPoint(5 + 201.6, 15 + 2, Pad(8, 2));
            AssertPoint(5 + 300.4, 15 + 3, Pad(2, 8));
            // A pad exactly on the centre lands in table 4, and X 5 is a breakpoint, so the result
            // is 400 + 1 with no blend.
            AssertPoint(5 + 401, 15 + 4, Pad(5, 5));
        }

        [Fact]
        public void CalWaferFusionPad_IndexOutsideOneToFour_Throws()
        {
            var tables = Tables((k, i, j) => new Point(k, 0));

            // Index 5 must throw Exception itself.
            Assert.Throws<Exception>(() => SemiJM1Manager.Instance.cal_wafer_fusion_pad(5, tables, X11Pos, Initial(), 5, 10, 3));
        }
    }
}
