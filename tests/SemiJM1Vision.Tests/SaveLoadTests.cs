/*
 * Checks that Load restores everything Save wrote. Die and pad fusion, rotation table and camera
 * affine are calibrated, outputs recorded and saved, then all are recalibrated with other values
 * and loaded back, and each output must match. A second test reloads one WaferStageFusion from its
 * kept copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SemiconductorVisionAlgorithm.SemiParams;
using SemiJM1Vision;
using Xunit;

namespace SemiJM1Vision.Tests
{
    public class SaveLoadTests
    {
        [Fact]
        public void Load_RestoresEveryCalibrationThatSaveWrote()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var manager = SemiJM1Manager.Instance;
            // Saved and loaded on a machine whose decimal separator is a comma.
            var culture = CultureInfo.CurrentCulture;
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            // With '.' also the group separator, a number written with a point would not parse
            // back to the same value, so culture-dependent text shows up as mismatched outputs.
            comma.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = comma;
            try
            {
                // Origin 0.5 makes this grid differ from the later CalibrateDie(2), on top of the
                // different scale.
                FusionTests.CalibrateDie(1, 0.5);
                FusionTests.CalibratePads(1, new Point(5, 5));
                RotateTests.MakeTable(1);
                CameraTests.Calibrate(CameraTests.Affine(2, 5));
                var die = FusionTests.Die(6, 5, 15);
                var pad = FusionTests.Pad(2, 2);
                Assert.True(manager.GetRotateDstPos(new Point(5, 5), 0, 1.0, out Point rotated));
                Assert.True(manager.MapToUp(new Point(3, 7), out Point ccd));
                Assert.True(manager.Save(path));

                // Every recalibration uses other values, so matching outputs after Load can only
                // come from the saved state.
                FusionTests.CalibrateDie(2);
                FusionTests.CalibratePads(2, new Point(0, 0));
                RotateTests.MakeTable(2);
                CameraTests.Calibrate(CameraTests.Affine(1, 0));
                Assert.True(manager.Load(path));

                FusionTests.AssertPoint(die.X, die.Y, FusionTests.Die(6, 5, 15));
                FusionTests.AssertPoint(pad.X, pad.Y, FusionTests.Pad(2, 2));
                Assert.True(manager.GetRotateDstPos(new Point(5, 5), 0, 1.0, out Point rotatedAgain));
                FusionTests.AssertPoint(rotated.X, rotated.Y, rotatedAgain);
                Assert.True(manager.MapToUp(new Point(3, 7), out Point ccdAgain));
                FusionTests.AssertPoint(ccd.X, ccd.Y, ccdAgain);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                Directory.Delete(path, true);
            }
        }

        [Fact]
        public void Load_OnTheTableThatWasJustCalibrated_KeepsItsBreakpoints()
        {
            var fusion = new WaferStageFusion();
            // Copied so that anything Load does to the list handed in shows here and leaves the
            // shared FusionTests.X11Pos alone.
            var x11Pos = new List<double>(FusionTests.X11Pos);
            var tables = FusionTests.Tables((k, i, j) => new Point(10 * k + i * j, k + j * j));
            Assert.True(fusion.CalWaferStageFusionTable(tables, x11Pos, FusionTests.Initial(), 5, 10, 3));
            Assert.True(fusion.GetWsPos("1", "3", new Point(6, 0), new Point(5, 15), out Point ws));

            // CalWaferStageFusionTable keeps a copy of the table in D:/algorithm/.
            Assert.True(fusion.Load("D:/algorithm/"));

            // Load must not add to or drop the breakpoints of the list given at calibration.
            Assert.Equal(3, x11Pos.Count);
            Assert.True(fusion.GetWsPos("1", "3", new Point(6, 0), new Point(5, 15), out Point wsAgain));
            // The reloaded table must give what the fresh one did.
            FusionTests.AssertPoint(ws.X, ws.Y, wsAgain);
        }
    }
}
