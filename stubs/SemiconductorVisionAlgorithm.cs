// Stand-in for the machine's SemiconductorVisionAlgorithm library, which cannot be had here: only
// the members that src/ calls. CalibManager is a plain stand-in for the machine's camera-to-stage
// calibration, a device that is not rebuilt: it hands back the real point unchanged as the ruler
// point.
using System;

namespace SemiconductorVisionAlgorithm.SemiParams
{
    public class Point
    {
        public double X { get; set; }
        public double Y { get; set; }

        public Point()
        {
        }

        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}

namespace SemiconductorVisionAlgorithm.SemiComAlgorithm
{
    using SemiconductorVisionAlgorithm.SemiParams;

    public class ComAlgorithm
    {
        public static ComAlgorithm Instance { get; } = new ComAlgorithm();

        /// <summary>
        /// Rotates p about centre by deg degrees, counter-clockwise.
        /// </summary>
        public bool CalculateCentreRotation(Point p, Point centre, double deg, ref Point result)
        {
            double rad = deg * Math.PI / 180.0;
            double dx = p.X - centre.X;
            double dy = p.Y - centre.Y;
            result = new Point(centre.X + dx * Math.Cos(rad) - dy * Math.Sin(rad),
                centre.Y + dx * Math.Sin(rad) + dy * Math.Cos(rad));
            return true;
        }
    }
}

namespace SemiconductorVisionAlgorithm.SemiCalib
{
    using SemiconductorVisionAlgorithm.SemiParams;

    public class CalibManager
    {
        public static CalibManager Instance { get; } = new CalibManager();

        public bool get_ruler_by_real(string ccd_id, string ccd_ws, Point real, out Point ruler)
        {
            ruler = new Point(real.X, real.Y);
            return true;
        }
    }
}

namespace SemiconductorVisionAlgorithm.SemiConstant
{
}

namespace SemiconductorVisionAlgorithm.SemiExtension
{
}

namespace SemiconductorVisionAlgorithm.SemiCommunication
{
}
