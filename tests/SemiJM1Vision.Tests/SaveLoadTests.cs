using System;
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
            try
            {
                FusionTests.CalibrateDie(1);
                FusionTests.CalibratePads(1, new Point(5, 5));
                RotateTests.MakeTable(1);
                CameraTests.Calibrate(CameraTests.Affine(2, 5));
                var die = FusionTests.Die(6, 5, 15);
                var pad = FusionTests.Pad(2, 2);
                Assert.True(manager.GetRotateDstPos(new Point(5, 5), 0, 1.0, out Point rotated));
                Assert.True(manager.MapToUp(new Point(3, 7), out Point ccd));
                Assert.True(manager.Save(path));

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
                Directory.Delete(path, true);
            }
        }
    }
}
