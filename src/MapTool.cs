/*
 * Plain data types for laying rectangles over dies: a Die pairs an integer id with a centre point,
 * a FovCell holds one rectangle and the ids assigned to it, and a PlanResult gathers the cells
 * with two id lists and an outer rectangle. RectD measures Y upward from its corner.
 */
using SemiconductorVisionAlgorithm.SemiParams;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SemiJM1Vision
{
    public class MapTool
    {
        public MapTool() { }

    }


    public class Die
    {
        public int Id;
        public Point Center;

        public Die(int id, Point c)
        {
            Id = id;
            Center = c;
        }
    }
    public class FovCell
    {
        public RectD Fov;
        public List<int> DieIds = new List<int>();
        public override string ToString()
        {
            return string.Format("{0}, Dies={1}", Fov, DieIds.Count);
        }
    }
    /// <summary>
    /// Bottom is Y and Top is Y + H, so (X, Y) is the lower-left corner when Y grows upward.
    /// </summary>
    public struct RectD
    {
        public double X, Y, W, H;

        public RectD(double x, double y, double w, double h)
        {
            X = x; Y = y; W = w; H = h;
        }

        public double Left { get { return X; } }
        public double Right { get { return X + W; } }
        public double Bottom { get { return Y; } }
        public double Top { get { return Y + H; } }
        public Point Center { get { return new Point(X + W / 2.0, Y + H / 2.0); } }

        /// <summary>
        /// Example: centre (10, 5) with w 4 and h 2 gives X 8, Y 4, W 4, H 2.
        /// </summary>
        public static RectD FromCenter(Point c, double w, double h)
        {
            return new RectD(c.X - w / 2.0, c.Y - h / 2.0, w, h);
        }

        /// <summary>
        /// All four edges are inclusive, so a point on a shared border of two touching rectangles
        /// counts as inside both.
        /// </summary>
        public bool Contains(double x, double y)
        {
            return x >= Left && x <= Right && y >= Bottom && y <= Top;
        }

        public override string ToString()
        {
            return string.Format("[{0:F3},{1:F3},{2:F3},{3:F3}]", X, Y, W, H);
        }
    }
    public class PlanResult
    {
        public List<FovCell> Fovs = new List<FovCell>();
        public List<int> InitialUnresolved = new List<int>();
        public List<int> FinalUnresolved = new List<int>();
        public RectD OuterRect;
    }
}
