/*
 * Acts as a process-wide facade over four calibration components: a wafer-stage fusion table, a
 * pad-stage fusion split into four quadrant tables, a rotation table and a map-to-upper-camera
 * affine. It also holds two self-contained helpers, one that fills gaps in a measured calibration
 * grid and one that rotates points about a centre read from an INI file. Callers build or load a
 * component, then query it through the matching method, which works on the same object. Most
 * methods return true on success; on failure they log the exception and throw a new Exception with
 * a fixed message.
 */
using JM1;
using JM1.JM1Params;
using OpenCvSharp;
using SemiconductorVisionAlgorithm;
using SemiconductorVisionAlgorithm.SemiConstant;
using SemiconductorVisionAlgorithm.SemiExtension;
using SemiconductorVisionAlgorithm.SemiParams;
using JM1VisionSDK.BaseClass;
using System;
using System.Collections.Generic;
using System.Drawing;
using JM1VisionSDK.ColorIdentify;
using SemiconductorVisionAlgorithm.SemiCommunication;
using SemiconductorVisionAlgorithm.SemiComAlgorithm;
using JM1VisionSDK.JM1VisionImpl;
using System.IO;
using IniFileHelper;
using Point = SemiconductorVisionAlgorithm.SemiParams.Point;

namespace SemiJM1Vision
{
    public class SemiJM1Manager
    {
        // 双重检查锁定实现线程安全+懒加载
        private static volatile SemiJM1Manager _Jm1Manager;
        // 静态锁对象（用于线程安全）
        private static readonly object instanceLock = new object();
        // 公共访问入口（核心逻辑）
        public static SemiJM1Manager Instance
        {
            // Double-checked locking: the outer test skips the lock once the instance exists, the
            // inner test keeps two threads that both saw null from each creating one, and volatile
            // stops a reader from seeing the reference before construction finishes.
            get
            {
                // get也加锁（99%场景下双重检查会直接返回，无需进入锁，性能影响可忽略）
                if (_Jm1Manager == null)
                {
                    lock (instanceLock)
                    {
                        // 首次访问时初始化唯一实例
                        if (_Jm1Manager == null)
                        {
                            _Jm1Manager = new SemiJM1Manager();
                        }
                    }
                }
                return _Jm1Manager;
            }
        }
        public SemiJM1Manager()
        {
            
        }
        /// <summary>
        /// Only the point's own row and column are searched, never diagonals. ColNeighbor is the
        /// nearest State=true point in the same row and RowNeighbor the nearest in the same column,
        /// with offsets counted in grid steps, or -1 when none exists. Ties keep the lower index
        /// because only a strictly smaller distance replaces the pick; e.g. with col 3 and true
        /// points at columns 1 and 5, column 1 wins. Cells are read without a null check.
        /// </summary>
        public NeighborResult FindNearestTruePoints(RecheckDiePoint[,] grid, int row, int col)
        {
            int rowCount = grid.GetLength(0);
            int colCount = grid.GetLength(1);

            RecheckDiePoint rowNearest = null;
            RecheckDiePoint colNearest = null;

            int minRowDist = int.MaxValue;
            int minColDist = int.MaxValue;

            // ========== 同行最近的 State=True 点（列方向搜索）==========
            for (int c = 0; c < colCount; c++)
            {
                // The point itself is skipped even when its own State is true.
                if (c == col) continue;

                RecheckDiePoint p = grid[row, c];
                if (!p.State) continue;

                int dist = Math.Abs(c - col);

                if (dist < minColDist)
                {
                    minColDist = dist;
                    colNearest = p;      //  关键：记录最近的点
                }
            }

            // ========== 同列最近的 State=True 点（行方向搜索）==========
            for (int r = 0; r < rowCount; r++)
            {
                if (r == row) continue;

                RecheckDiePoint p = grid[r, col];
                if (!p.State) continue;

                int dist = Math.Abs(r - row);

                if (dist < minRowDist)
                {
                    minRowDist = dist;
                    rowNearest = p;      //  关键：记录最近的点
                }
            }

            return new NeighborResult
            {
                RowNeighbor = rowNearest,
                ColNeighbor = colNearest,
                RowOffset = rowNearest != null ? minRowDist : -1, //差了几个晶圆
                ColOffset = colNearest != null ? minColDist : -1
            };
        }

        /// <summary>
        /// Builds a fresh _wsCalbNums by _wsCalbNums grid from the top-left square of Pos. Measured
        /// points (State true) are copied, and each gap is estimated from its nearest measured
        /// neighbours in the same row and column. Every output point gets State false and 0 as its
        /// last argument, whichever branch produced it.
        /// </summary>
        public bool FillCalibData(RecheckDiePoint[,] Pos, double _wsCalibDis, int _wsCalbNums, out RecheckDiePoint[,] _fillPos)
        {
            _fillPos = new RecheckDiePoint[_wsCalbNums, _wsCalbNums];

            try
            {
                for (int row = 0; row < _wsCalbNums; row++)
                {
                    for (int col = 0; col < _wsCalbNums; col++)
                    {
                        if (Pos[row, col].State)
                        {
                            _fillPos[row, col] = new RecheckDiePoint(Pos[row, col].X, Pos[row, col].Y, false, 0);
                        }
                        else
                        {
                            // The search runs on the original Pos flags, not on _fillPos, so gaps
                            // filled earlier never act as neighbours.
                            NeighborResult neighborResult = FindNearestTruePoints(Pos, row, col);

                            double X = 0;
                            double Y = 0;
                            if (neighborResult.RowNeighbor != null && neighborResult.ColNeighbor != null)
                            {
                                int rowOffset = neighborResult.RowOffset;
                                int colOffset = neighborResult.ColOffset;
                                if (neighborResult.RowOffset == -1 || neighborResult.ColOffset == -1)
                                {
                                    ErrorLog.Instance.WriteErrorLog("矩形区域标定数据填充失败未找到邻近点");
                                    return false;
                                }
                                // Each neighbour is weighted by the other one's distance, so the
                                // nearer neighbour carries more weight.
                                int totalDist = rowOffset + colOffset;
                                // Example: RowNeighbor 1 row away and ColNeighbor 3 columns away
                                // give totalDist 4, t1 = 0.75 and t2 = 0.25, so X = 0.75 ×
                                // RowNeighbor.X + 0.25 × ColNeighbor.X.
                                double t1 = (double)colOffset / totalDist;
                                double t2 = (double)rowOffset / totalDist;
                                X = neighborResult.RowNeighbor.X * t1 + neighborResult.ColNeighbor.X * t2;
                                Y = neighborResult.RowNeighbor.Y * t1 + neighborResult.ColNeighbor.Y * t2;
                            }

                            // 矩形区域的左下角点
                            // Like any filled point, it stays at (0,0) when either neighbour is missing.
                            if (row == 0 && col == 0 && neighborResult.RowNeighbor != null && neighborResult.ColNeighbor != null)
                            {
                                // The origin corner is not blended: X comes from the nearest
                                // measured point in row 0 and Y from the nearest in column 0,
                                // overriding the weighted result.
                                X = neighborResult.ColNeighbor.X;
                                Y = neighborResult.RowNeighbor.Y;
                            }

                            _fillPos[row, col] = new RecheckDiePoint(
                                X,
                                Y,
                                false,
                                0
                            );
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, such as an index outside Pos when it is smaller than the square,
                // is logged in full and replaced by one with only a fixed message.
                ErrorLog.Instance.WriteErrorLog("矩形区域标定数据填充失败" + ex.ToString());
                throw new Exception("矩形区域标定数据填充失败");
            }
        }

        /// <summary>
        /// get_ws_pos_die queries this same waferStageFusion object, so it sees the latest build
        /// here or the latest Load.
        /// </summary>
        public bool cal_wafer_fusion_die(Dictionary<int, Point[,]> _waferTable, List<double> _x11Pos, Point[,] _initialwsPos, double _x11CalibDis, double _wsCalibDis, int _wsCalbNums)
        {
            try
            {
                waferStageFusion.CalWaferStageFusionTable(_waferTable, _x11Pos, _initialwsPos, _x11CalibDis, _wsCalibDis, _wsCalbNums);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("计算wafer融合关系失败" + ex.ToString());
                throw new Exception("计算wafer融合关系失败");
            }
        }

        /// <summary>
        /// Both ccd strings and the two points are passed through unchanged to the wafer fusion
        /// lookup.
        /// </summary>
        public bool get_ws_pos_die(string ccd_id, string ccd_ws, Point pad_real, Point wafer_real, out Point ws_ruler_pos)
        {
            try
            {
                waferStageFusion.GetWsPos(ccd_id, ccd_ws, pad_real, wafer_real, out ws_ruler_pos);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("计算WS位置失败" + ex.ToString());
                throw new Exception("计算WS位置失败");
            }
        }

        /// <summary>
        /// index picks one of four pad tables, 1 to 4. get_ws_pos_pad later uses table n for
        /// positions it places in quadrant n. An index outside 1 to 4 raises
        /// ArgumentOutOfRangeException, which the catch below logs and replaces, so the caller sees
        /// a plain Exception.
        /// </summary>
        public bool cal_wafer_fusion_pad(int index, Dictionary<int, Point[,]> _waferTable, List<double> _x11Pos, Point[,] _initialwsPos, double _x11CalibDis, double _wsCalibDis, int _wsCalbNums)
        {
            try
            {
                switch (index)
                {
                    case 1:
                        padStageFusion.padStageFusion1.CalWaferStageFusionTable(_waferTable, _x11Pos, _initialwsPos, _x11CalibDis, _wsCalibDis, _wsCalbNums);
                        break;
                    case 2:
                        padStageFusion.padStageFusion2.CalWaferStageFusionTable(_waferTable, _x11Pos, _initialwsPos, _x11CalibDis, _wsCalibDis, _wsCalbNums);
                        break;
                    case 3:
                        padStageFusion.padStageFusion3.CalWaferStageFusionTable(_waferTable, _x11Pos, _initialwsPos, _x11CalibDis, _wsCalibDis, _wsCalbNums);
                        break;
                    case 4:
                        padStageFusion.padStageFusion4.CalWaferStageFusionTable(_waferTable, _x11Pos, _initialwsPos, _x11CalibDis, _wsCalibDis, _wsCalbNums);
                        break;
                    default:
                        // 如果 index 不在 1~4，抛异常提示错误
                        throw new ArgumentOutOfRangeException(nameof(index), "index 只能是 1~4");
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("计算wafer融合关系失败" + ex.ToString());
                throw new Exception("计算wafer融合关系失败");
            }
        }

        public bool set_center(Point pts)
        {
            try
            {
                // get_ws_pos_pad measures pad positions against padStageFusion.padCenter.
                padStageFusion.SetCenter(pts);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("设置中心失败" + ex.ToString());
                throw new Exception("设置中心失败");
            }
        }

        public bool get_ws_pos_pad(string ccd_id, string ccd_ws, Point pad_real, Point wafer_real, out Point ws_ruler_pos)
        {
            ws_ruler_pos = new Point();

            try
            {
                // Quadrants relative to padCenter: 1 is x and y below it, 2 is x at or right of it
                // with y below, 3 is x left with y at or above, 4 is both at or above. Points on a
                // centre line go to the non-negative side; e.g. with centre (0,0), pad (5,-2)
                // gives region 2 and pad (0,0) gives region 4.
                double deltaX = pad_real.X - padStageFusion.padCenter.X;
                double deltaY = pad_real.Y - padStageFusion.padCenter.Y;

                int region;

                if (deltaX >= 0 && deltaY >= 0)
                    region = 4;
                else if (deltaX < 0 && deltaY >= 0)
                    region = 3;
                else if (deltaX < 0 && deltaY < 0)
                    region = 1;
                else
                    region = 2;

                switch (region)
                {
                    case 1:
                        padStageFusion.padStageFusion1.GetWsPos(ccd_id, ccd_ws, pad_real, wafer_real, out ws_ruler_pos);
                        break;
                    case 2:
                        padStageFusion.padStageFusion2.GetWsPos(ccd_id, ccd_ws, pad_real, wafer_real, out ws_ruler_pos);
                        break;
                    case 3:
                        padStageFusion.padStageFusion3.GetWsPos(ccd_id, ccd_ws, pad_real, wafer_real, out ws_ruler_pos);
                        break;
                    case 4:
                        padStageFusion.padStageFusion4.GetWsPos(ccd_id, ccd_ws, pad_real, wafer_real, out ws_ruler_pos);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("Index", "计算融合索引错误");
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("计算WS位置失败" + ex.ToString());
                throw new Exception("计算WS位置失败");
            }
        }

        /// <summary>
        /// MapToUp and UpToMap work on this same cameraFusionCalib object, which Load replaces with
        /// a freshly loaded one.
        /// </summary>
        public bool cal_affine(List<Point> map_pos, List<Point> ccd_pos, out double[] affine)
        {
            try
            {
                cameraFusionCalib.cal_affine(map_pos, ccd_pos, out affine);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("计算map相机到上相机仿射关系失败" + ex.ToString());
                throw new Exception("计算map相机到上相机仿射关系失败");
            }
        }
        public bool MapToUp(Point mapPos, out Point ccdPos)
        {
            try
            {
                cameraFusionCalib.MapToUp(mapPos, out ccdPos);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("map相机到上相机转换失败" + ex.ToString());
                throw new Exception("map相机到上相机转换失败");
            }
        }
        public bool UpToMap(Point ccdPos, out Point mapPos)
        {
            try
            {
                cameraFusionCalib.UpToMap(ccdPos, out mapPos);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("上相机到Map转换失败" + ex.ToString());
                throw new Exception("上相机到Map相机转换失败");
            }
        }
        /// <summary>
        /// Both GetRotateDstPos overloads query this same rotateMatCalib object.
        /// </summary>
        public bool MakeRotateTable(List<Point[,]> calib_Pos, List<double> angle_Pos, double angle_Interval)
        {
            try
            {
                rotateMatCalib.MakeRotatePosTable(calib_Pos, angle_Pos, angle_Interval);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("标定旋转表失败" + ex.ToString());
                throw new Exception("标定旋转表失败");
            }
        }

        public bool GetRotateDstPos(Point curPos, double curAngle, double angleOffset, out Point dstPos)
        {
            try
            {
                rotateMatCalib.GetDstPos(curPos, curAngle, angleOffset, out dstPos);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("获取旋转后位置失败" + ex.ToString());
                throw new Exception("获取旋转后位置失败");
            }
        }
        /// <summary>
        /// List form of the lookup above, made in one call to rotateMatCalib.
        /// </summary>
        public bool GetRotateDstPos(List<Point> curPos, double curAngle, double angleOffset, out List<Point> dstPos)
        {
            try
            {
                rotateMatCalib.GetDstPos(curPos, curAngle, angleOffset, out dstPos);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("获取旋转后位置失败" + ex.ToString());
                throw new Exception("获取旋转后位置失败");
            }
        }
        public bool RotatePts(string calibpath, Point[,] curPos, double deg, out Point[,] resPos)
        {
            resPos = null;
            try
            {
                List<string> sectionNames = IniHelper.GetAllSectionNames(Path.Combine(calibpath, "RotateCentre.ini"));
                IniHelper.GetAllKeyValues(sectionNames[0], out _, out string[] resultValues, Path.Combine(calibpath, "RotateCentre.ini"));

                Point centre = new Point(Convert.ToDouble(resultValues[2]), Convert.ToDouble(resultValues[3]));

                int rows = curPos.GetLength(0);
                int cols = curPos.GetLength(1);

                Point[,] resultPos = new Point[rows, cols];

                for (int i = 0; i < rows; i++)
                {
                    for (int j = 0; j < cols; j++)
                    {
                        Point result = new Point();
                        ComAlgorithm.Instance.CalculateCentreRotation(curPos[i, j], centre, deg, ref result);
                        resultPos[i, j] = new Point(result.X, result.Y);
                    }
                }

                resPos = resultPos;
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception("刷新旋转点失败" + ex.ToString());
            }
        }
        /// <summary>
        /// Converts the die points, plans with FovPlanner using the given die and field sizes plus
        /// a fixed 0.15 argument, and returns the centre of each planned cell. res starts as an
        /// empty list, so it is assigned before planning runs.
        /// </summary>
        public bool CalFovRoute(List<RecheckDiePoint> diePoints, double dieW, double dieH, double fovW, double fovH, out List<Point> res)
        {
            res = new List<Point>();
            try
            {
                //点位转化

                IReadOnlyList<Die> dies = FovPlanner.ConvertToDies(diePoints);

                // 执行规划
                PlanResult result = FovPlanner.Plan(dies, dieW, dieH, fovW, fovH, 0.15);

                // 输出结果
                res = FovPlanner.GetFovCenters(result.Fovs);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("拍照路径计算失败" + ex.ToString());
                throw new Exception("拍照路径计算失败");
            }
        }
        /// <summary>
        /// Writes the components held by the shared Instance, not this object's own fields. Pad
        /// fusion goes into PadFusion, wafer fusion into DieFusion, and rotation and camera data
        /// both go directly into path.
        /// </summary>
        public bool Save(string path)
        {
            try
            {
                var dieFusionPath = Path.Combine(path, "DieFusion");
                if (!Directory.Exists(dieFusionPath))
                {
                    Directory.CreateDirectory(dieFusionPath);
                }

                var padFusionPath = Path.Combine(path, "PadFusion");
                if (!Directory.Exists(padFusionPath))
                {
                    Directory.CreateDirectory(padFusionPath);
                }
                // 保存pad融合参数
                _Jm1Manager.padStageFusion.Save(padFusionPath);
                // 保存wafer融合参数
                _Jm1Manager.waferStageFusion.Save(dieFusionPath);
                // 保存旋转矩阵参数文件夹
                _Jm1Manager.rotateMatCalib.Save(path);
                // 保存相机融合矩阵参数文件夹
                _Jm1Manager.cameraFusionCalib.Save(path);

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("保存标定参数失败" + ex.ToString());
                throw new Exception("保存标定参数失败");
            }
        }
        /// <summary>
        /// Loads each component into a new object and stores it on both this object and the shared
        /// Instance, so queries through either see the new data. The order is wafer, rotation,
        /// camera, pad. If one fails, those loaded before it stay replaced and the rest keep their
        /// previous objects. Missing subfolders are created first, so the loaders always get
        /// existing folders.
        /// </summary>
        public bool Load(string path)
        {
            try
            {
                var dieFusionPath = Path.Combine(path, "DieFusion");
                if (!Directory.Exists(dieFusionPath))
                {
                    Directory.CreateDirectory(dieFusionPath);
                }
                var padFusionPath = Path.Combine(path, "PadFusion");
                if (!Directory.Exists(padFusionPath))
                {
                    Directory.CreateDirectory(padFusionPath);
                }
                //加载wafer融合参数
                waferStageFusion = new WaferStageFusion();
                waferStageFusion.Load(dieFusionPath);
                _Jm1Manager.waferStageFusion = waferStageFusion;
                //加载旋转矩阵参数
                rotateMatCalib = new RotateMatCalib();
                rotateMatCalib.Load(path);
                _Jm1Manager.rotateMatCalib = rotateMatCalib;
                //加载相机融合矩阵参数
                cameraFusionCalib = new CameraFusionCalib();
                cameraFusionCalib.Load(path);
                _Jm1Manager.cameraFusionCalib = cameraFusionCalib;
                //加载pad融合参数
                padStageFusion = new PadStageFusion();
                padStageFusion.Load(padFusionPath);
                _Jm1Manager.padStageFusion = padStageFusion;

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("加载标定参数失败" + ex.ToString());
                throw new Exception("加载标定参数失败");
            }
        }



        /// <summary>
        /// Each component is created empty with the manager. Load swaps in new objects, and the
        /// wrapper methods always call into the current ones.
        /// </summary>
        private WaferStageFusion waferStageFusion = new WaferStageFusion(); //wafer 二维表

        private PadStageFusion padStageFusion = new PadStageFusion(); //pad 二维表

        private RotateMatCalib rotateMatCalib = new RotateMatCalib();//旋转矩阵标定

        private CameraFusionCalib cameraFusionCalib = new CameraFusionCalib();//相机加工中心融合

        
    }
}
