/*
 * Converts points between map-camera coordinates and upper-camera coordinates with a pair of 3x3
 * affine matrices. cal_affine fits the map-to-camera matrix from matched point lists and stores it
 * together with its inverse. MapToUp and UpToMap apply the forward or the inverse matrix to one
 * point. Save and Load write both matrices to a text file or read them back. Each matrix is held
 * twice, as nine doubles that Save writes and as the wrapper the transforms call, and cal_affine
 * and Load set both; the arrays start as the identity, but the wrappers are given them only by
 * those two methods.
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
    class CameraFusionCalib
    {
        private double[] _map_ccd_affine = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

        /// <summary>
        /// Wrapper that MapToUp transforms with; cal_affine and Load point its mat at the array
        /// above.
        /// </summary>
        private MvpHomMat map_ccd_affine = new MvpHomMat();

        private double[] _ccd_map_affine = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

        /// <summary>
        /// Wrapper that UpToMap transforms with; its mat is set from the inverse array.
        /// </summary>
        private MvpHomMat ccd_map_affine = new MvpHomMat();

        /// <summary>
        /// 计算仿射关系
        /// </summary>
        /// <param name="map_pos"></param>
        /// <param name="ccd_pos"></param>
        /// <param name="affine"></param>
        /// <returns></returns>
        internal bool cal_affine(List<Point> map_pos, List<Point> ccd_pos, out double[] affine)
        {
            // The only return is true; every failure in the try, including a count mismatch, is
            // rethrown as ApplicationException carrying the original text.
            affine = null;
            
            double[] x_coor = new double[map_pos.Count];
            double[] y_coor = new double[map_pos.Count];
            double[] row = new double[ccd_pos.Count];
            double[] column = new double[ccd_pos.Count]; 
            try
            {
                // The i-th map point is paired with the i-th camera point, so the two lists must
                // have the same length.
                if (map_pos.Count != ccd_pos.Count)
                {
                    throw new ArgumentException("传入坐标个数不等");
                }

                for (int i = 0; i < map_pos.Count; i++)
                {
                    x_coor[i] = map_pos[i].X;
                    y_coor[i] = map_pos[i].Y;
                    row[i] = ccd_pos[i].X;
                    column[i] = ccd_pos[i].Y;
                }

                MvpHomMat mvpHomMat = new MvpHomMat();
                // Map X and Y are the source coordinates and camera X and Y the target, so the
                // fitted matrix sends map points to camera points; only its first nine entries are
                // kept.
                mvpHomMat = mvpHomMat.MvpVectorToHomMat2d(x_coor, y_coor, row, column);
                _map_ccd_affine = mvpHomMat.mat.Take(9).ToArray();
                affine = mvpHomMat.mat.Take(9).ToArray();

                // The inverse is computed once here, so UpToMap needs no inversion per call.
                MvpHomMat invertAffine = mvpHomMat.MvpHomMat2dInvert();
                _ccd_map_affine = invertAffine.mat.Take(9).ToArray();

                // Arrays and wrappers are updated together, so Save writes the same matrices that
                // MapToUp and UpToMap use.
                map_ccd_affine.mat = _map_ccd_affine;

                ccd_map_affine.mat = _ccd_map_affine;

                return true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("计算仿射关系失败" + ex.ToString());
            }
        }

        internal bool MapToUp(Point mapPos, out Point ccdPos)
        {
            ccdPos = new Point();
            try
            {
                // The returned value becomes X of the camera point and the out value becomes Y.
                double row = map_ccd_affine.MvpAffineTransPoint2d(mapPos.X, mapPos.Y, out double column);
                ccdPos = new Point(row,column);
                return true;
            }
            catch (Exception ex)
            {
                // The full exception text goes only to the error log; the caller gets a plain
                // message.
                ErrorLog.Instance.WriteErrorLog("map相机到上相机坐标转换失败" + ex.ToString());
                throw new Exception("map相机到上相机坐标转换失败");
            }
        }
        
        internal bool UpToMap(Point ccdPos, out Point mapPos)
        {
            try
            {
                mapPos = new Point();
                // Uses the inverse matrix stored by cal_affine or Load, with the same X and Y
                // order as MapToUp.
                double row = ccd_map_affine.MvpAffineTransPoint2d(ccdPos.X, ccdPos.Y, out double column);
                mapPos = new Point(row, column);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("ccd相机到map相机坐标转换失败" + ex.ToString());
                throw new Exception("ccd相机到map相机坐标转换失败");
            }
        }
        
        internal bool Save(string path)
        {
            try
            { 
                // The file name is fixed, so a directory holds one pair and each Save overwrites
                // it.
                string filePath = Path.Combine(path, "mapAffine.txt");
                using (StreamWriter sw = new StreamWriter(filePath, false))
                {
                    // Line 1 holds map to upper camera and line 2 its inverse, 9 comma-separated
                    // values each, written in the invariant culture.
                    sw.WriteLine(string.Join(",", _map_ccd_affine.Select(v => v.ToString(CultureInfo.InvariantCulture))));
                    sw.WriteLine(string.Join(",", _ccd_map_affine.Select(v => v.ToString(CultureInfo.InvariantCulture))));
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("保存Map相机仿射失败" + ex.ToString());
                throw new Exception("保存Map相机仿射失败");
            }
        }
        
        internal bool Load(string path)
        {
            try
            {
                // Parsing uses the invariant culture as well, so the file reads back on any machine.
                string filePath = Path.Combine(path, "mapAffine.txt");
                if (!File.Exists(filePath))
                {
                    ErrorLog.Instance.WriteErrorLog("未找到mapAffine文件");
                    throw new Exception("未找到mapAffine文件");
                }

                // Lines after the second are ignored.
                var lines = File.ReadAllLines(filePath);
                if (lines.Length < 2)
                {
                    throw new Exception("mapAffine文件格式错误");
                }

                // Both lines are parsed into new arrays, so a failure leaves the live matrices as
                // they were.
                double[] newMapCcd = new double[9];
                double[] newCcdMap = new double[9];
                var MapToCcd = lines[0].Split(',');
                // Each line needs exactly nine fields, for example 1,0,0,0,1,0,0,0,1; a wrong
                // count or an unparsable field throws, and the catch below logs and rethrows.
                if (MapToCcd.Length == 9)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        if (double.TryParse(MapToCcd[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                        {
                            newMapCcd[i] = value;
                        }
                        else
                        {
                            throw new Exception("mapAffine文件元素格式错误");
                        }
                    }
                }
                else
                {
                    throw new Exception("mapAffine文件元素格式错误");
                }

                var CcdToMap = lines[1].Split(',');
                if (CcdToMap.Length == 9)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        if (double.TryParse(CcdToMap[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                        {
                            newCcdMap[i] = value;
                        }
                        else
                        {
                            throw new Exception("mapAffine文件元素格式错误");
                        }
                    }
                }
                else
                {
                    throw new Exception("mapAffine文件元素格式错误");
                }

                // The two rows are taken as written; whether one is the inverse of the other is
                // not checked.
                _map_ccd_affine = newMapCcd;
                _ccd_map_affine = newCcdMap;
                map_ccd_affine.mat = _map_ccd_affine;
                ccd_map_affine.mat = _ccd_map_affine;

                return true;
            }
            catch (Exception ex)
            {
                // A missing or malformed file also ends here, so it is logged a second time under
                // the general load message.
                ErrorLog.Instance.WriteErrorLog("加载Map相机仿射失败" + ex.ToString());
                throw new Exception("加载Map相机仿射失败");
            }
        }
    }
}
