/*
 * Keeps a rotation table, with one calibrated grid of points per angle at an even angle spacing,
 * and uses it to predict where a point lands after the angle changes by an offset.
 * MakeRotatePosTable or Load fills the three fields. GetDstPos rounds the current angle and the
 * target angle to table entries, fits a transform that sends the current grid onto the target grid
 * point by point, and applies it to one point or a list. Save writes the angles and grids to two
 * text files in the form that Load parses.
 */
using JM1;
using MvkDotNet.Common.Params;
using SemiconductorVisionAlgorithm.SemiParams;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Point = SemiconductorVisionAlgorithm.SemiParams.Point;

namespace SemiJM1Vision
{
    internal class RotateMatCalib
    {
        /// <summary>
        /// Table angles in ascending order. GetDstPos reads the first and last as range bounds and
        /// finds a grid by (angle - anglePos[0]) / angleInterval, so calibPos[k] must belong to
        /// anglePos[k].
        /// </summary>
        private List<double> anglePos = new List<double>();

        /// <summary>
        /// Spacing between table angles, given to MakeRotatePosTable or taken by Load from the
        /// first two angles.
        /// </summary>
        private double angleInterval = 0;

        /// <summary>
        /// One grid per angle. GetDstPos takes the grid size from calibPos[0] and reads every grid
        /// with that size.
        /// </summary>
        private List<Point[,]> calibPos = new List<Point[,]>();

        public bool CalRotateMat(
            int srcPosIndex,
            int dstPosIndex,
            out double[] mat)
        {
            mat = null;
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("旋转矩阵计算失败:" + ex.ToString());
                throw new Exception("旋转矩阵计算失败");
            }
        }

        public bool MakeRotatePosTable(
            List<Point[,]> calib_Pos,
            List<double> angle_Pos,
            double angle_Interval)
        {
            try
            {
                // The caller's lists themselves are stored, not copies, so later changes the
                // caller makes to them show up here.
                anglePos = angle_Pos;
                calibPos = calib_Pos;
                angleInterval = angle_Interval;
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("生成旋转表失败:" + ex.ToString());
                throw new Exception("生成旋转表失败");
            }
        }

        /// <summary>
        /// 获取目标位置
        /// </summary>
        /// <param name="curPos"></param>
        /// <param name="curAngle"></param>
        /// <param name="angleOffset"></param>
        /// <param name="dstPos"></param>
        /// <returns></returns>
        public bool GetDstPos(Point curPos,double curAngle, double angleOffset, out Point dstPos)
        {
            dstPos = null;
            try
            {
                // The current angle and the target angle must both lie between the first and last
                // table angles, inclusive. An empty table makes anglePos[0] throw, which the catch
                // turns into the general failure.
                if ((curAngle < anglePos[0]) || (curAngle > anglePos[anglePos.Count-1]) 
                    || (curAngle + angleOffset < anglePos[0]) || (curAngle + angleOffset > anglePos[anglePos.Count - 1]))
                {
                    ErrorLog.Instance.WriteErrorLog("角度超出旋转表范围");
                    throw new Exception("角度超出旋转表范围");
                }

                // Example: angles -10, -5, 0, 5, 10 with interval 5, curAngle 3 and offset 4 give
                // round(13/5) = 3 and round(17/5) = 3, so both ends use the grid at 5. Math.Round
                // sends halves to the even neighbor, so 2.5 gives 2.
                int anglePosIdx = (int)Math.Round(((curAngle - anglePos[0])/ angleInterval));
                int dstAnglePosIdx = (int)Math.Round(((curAngle + angleOffset - anglePos[0]) / angleInterval));

                // Any grid smaller than the first throws an index error in the loop below, and the
                // catch reports it as the general failure.
                int row_num = calibPos[0].GetLength(0);
                int column_num = calibPos[0].GetLength(1);

                List<double> cur_row = new List<double>();
                List<double> cur_column = new List<double>();
                List<double> dst_row = new List<double>();
                List<double> dst_column = new List<double>();

                // The grids are flattened row by row, and point (i, j) at the current angle is
                // paired with point (i, j) at the target angle; each list ends with row_num times
                // column_num entries.
                for (int i = 0; i < row_num; i++)
                {
                    for (int j = 0;j < column_num; j++)
                    {
                        cur_row.Add(calibPos[anglePosIdx][i,j].X);
                        cur_column.Add(calibPos[anglePosIdx][i, j].Y);
                        dst_row.Add(calibPos[dstAnglePosIdx][i, j].X);
                        dst_column.Add(calibPos[dstAnglePosIdx][i, j].Y);
                    }
                }

                MvpHomMat mvpHomMat = new MvpHomMat();
                // The current-angle grid is the source and the target-angle grid the target, so
                // the fitted matrix moves points from the current angle to the target angle.
                mvpHomMat = mvpHomMat.MvpVectorToHomMat2d(cur_row.ToArray(), cur_column.ToArray(), dst_row.ToArray(), dst_column.ToArray());
                // The returned value becomes X of the result and the out value becomes Y.
                double row = mvpHomMat.MvpAffineTransPoint2d(curPos.X, curPos.Y, out double column);
                dstPos = new Point(row,column);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("获取目标位置失败:" + ex.ToString());
                throw new Exception("获取目标位置失败");
            }
        }

        //批量计算
        public bool GetDstPos(List<Point> curPos,double curAngle, double angleOffset, out List<Point> dstPos)
        {
            // dstPos starts empty; every failure throws rather than returning a partial list.
            dstPos = new List<Point>();
            try
            {
                if ((curAngle < anglePos[0]) || (curAngle > anglePos[anglePos.Count - 1])
                    || (curAngle + angleOffset < anglePos[0]) || (curAngle + angleOffset > anglePos[anglePos.Count - 1]))
                {
                    ErrorLog.Instance.WriteErrorLog("角度超出旋转表范围");
                    throw new Exception("角度超出旋转表范围");
                }

                // Same range check, rounding and grid pairing as the single-point overload.
                int anglePosIdx = (int)Math.Round(((curAngle - anglePos[0]) / angleInterval));
                int dstAnglePosIdx = (int)Math.Round(((curAngle + angleOffset - anglePos[0]) / angleInterval));

                int row_num = calibPos[0].GetLength(0);
                int column_num = calibPos[0].GetLength(1);

                List<double> cur_row = new List<double>();
                List<double> cur_column = new List<double>();
                List<double> dst_row = new List<double>();
                List<double> dst_column = new List<double>();

                for (int i = 0; i < row_num; i++)
                {
                    for (int j = 0; j < column_num; j++)
                    {
                        cur_row.Add(calibPos[anglePosIdx][i, j].X);
                        cur_column.Add(calibPos[anglePosIdx][i, j].Y);
                        dst_row.Add(calibPos[dstAnglePosIdx][i, j].X);
                        dst_column.Add(calibPos[dstAnglePosIdx][i, j].Y);
                    }
                }

                MvpHomMat mvpHomMat = new MvpHomMat();
                // One fit serves every point, and dstPos follows the order of curPos.
                mvpHomMat = mvpHomMat.MvpVectorToHomMat2d(cur_row.ToArray(), cur_column.ToArray(), dst_row.ToArray(), dst_column.ToArray());
                for (int i = 0; i < curPos.Count; i++)
                {
                    double row = mvpHomMat.MvpAffineTransPoint2d(curPos[i].X, curPos[i].Y, out double column);
                    dstPos.Add(new Point(row, column));
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("获取目标位置失败:" + ex.ToString());
                throw new Exception("获取目标位置失败");
            }
        }


        /// <summary>
        /// 保存旋转表
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        public bool Save(string directory)
        {
            try
            {
                // 1. 保存 anglePos.txt
                string anglePosPath = Path.Combine(directory, "anglePos.txt");
                // One angle per line, overwriting any earlier file.
                using (StreamWriter sw = new StreamWriter(anglePosPath, false))
                {
                    foreach (var angle in anglePos)
                    {
                        sw.WriteLine(angle.ToString(CultureInfo.InvariantCulture)); // 一角度一行
                    }
                }
                // 2. 保存 calibPos.txt
                string calibPosPath = Path.Combine(directory, "calibPos.txt");
                using (StreamWriter sw = new StreamWriter(calibPosPath, false))
                {
                    for (int k = 0; k < calibPos.Count; k++)
                    {
                        Point[,] mat = calibPos[k];
                        // Each grid takes one line: its index, row count and column count, then
                        // its points in brackets.
                        int n1 = mat.GetLength(0);
                        int n2 = mat.GetLength(1);

                        // 用方括号表示一个角度对应的矩阵
                        // The index is followed by the row and column counts that Load reads.
                        sw.Write($"{k},{n1},{n2}:[");

                        // Points go row by row. Example: a 2x2 grid at index 0 is written as
                        // 0,2,2:[x00,y00;x01,y01;x10,y10;x11,y11].
                        for (int i = 0; i < n1; i++)
                        {
                            for (int j = 0; j < n2; j++)
                            {
                                // 每个Point写成 x,y，点之间用分号分隔
                                sw.Write(FormattableString.Invariant($"{mat[i, j].X},{mat[i, j].Y}"));

                                // A semicolon follows every point except the last one, where i is
                                // n1 - 1 and j is n2 - 1.
                                if (i < n1 - 1 || j < n2 - 1) sw.Write(";");
                            }
                        }

                        sw.WriteLine("]");
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("保存旋转表失败:" + ex.ToString());
                throw new Exception("保存旋转表失败");
            }
        }

        /// <summary>
        /// 加载旋转表
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        public bool Load(string directory)
        {
            try
            {
                // 加载 anglePos
                string anglePosPath = Path.Combine(directory, "anglePos.txt");

                // A missing file returns false after logging and leaves the table unchanged; parse
                // errors throw instead.
                if (!File.Exists(anglePosPath))
                {
                    ErrorLog.Instance.WriteErrorLog("未找到anglePos文件");
                    return false;
                }

                string[] angleLines = File.ReadAllLines(anglePosPath);
                // Read into a new list that replaces the angles in memory once the grids load too.
                List<double> angleList = new List<double>();
                foreach (string line in angleLines)
                {
                    // Each line must hold one number in invariant format; a blank or malformed
                    // line throws and the load fails.
                    angleList.Add(double.Parse(line, CultureInfo.InvariantCulture));
                }

                // 加载 calibPos
                string calibPosPath = Path.Combine(directory, "calibPos.txt");
                if (!File.Exists(calibPosPath))
                {
                    ErrorLog.Instance.WriteErrorLog("未找到calibPos文件");
                    return false;
                }
                var calibList = new List<Point[,]>();

                var lines = File.ReadAllLines(calibPosPath);
                foreach (var line in lines)
                {
                    // Example: 0,2,2:[1,2;3,4;5,6;7,8] splits into 0,2,2 and four x,y parts, the
                    // first part being the header.
                    var parts = line.Split(new[] { ':', '[', ']', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    var header = parts[0].Split(',');
                    int angleIndex = int.Parse(header[0]);
                    var values = parts.Skip(1).ToList();

                    int total = values.Count;
                    // Each grid takes the row and column counts saved after its index; a file
                    // saved without them holds square grids, n by n.
                    int n = (int)Math.Sqrt(total);
                    Point[,] mat = header.Length > 2 ? new Point[int.Parse(header[1]), int.Parse(header[2])] : new Point[n, n];

                    for (int idx = 0; idx < total; idx++)
                    {
                        var xy = values[idx].Split(',');
                        // Filled row by row to match Save: with 3 columns, entry 4 goes to [1, 1].
                        mat[idx / mat.GetLength(1), idx % mat.GetLength(1)] = new Point
                        {
                            X = double.Parse(xy[0], CultureInfo.InvariantCulture),
                            Y = double.Parse(xy[1], CultureInfo.InvariantCulture)
                        };
                    }

                    // Grids are added in the order of the file's lines.
                    calibList.Add(mat);
                }

                // At least two angles are needed; with fewer, angleList[1] throws and the load
                // fails.
                angleInterval = Math.Abs(angleList[1] - angleList[0]);
                anglePos = angleList;
                calibPos = calibList;
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("加载旋转表失败:" + ex.ToString());
                throw new Exception("加载旋转表失败");
            }
        }

    }
}
