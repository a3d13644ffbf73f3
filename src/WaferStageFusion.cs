/*
 * Builds and applies an offset calibration in which a converted wafer position is corrected by
 * amounts that depend on a pad's X11 coordinate. CalWaferStageFusionTable turns one measured grid
 * per X11 position into a grid of offsets from an initial grid, stores the results in the fields
 * and saves them. Load can restore the same fields from files written by Save. GetWsPos reads that
 * state: it converts the pad and wafer positions and picks the two offset grids around the pad's
 * X11 value. It then interpolates bilinearly inside each grid and linearly between the two, and
 * adds the result to the wafer position. Calibration or Load must run before GetWsPos or Save,
 * since both read fields that start empty or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using JM1;
using SemiconductorVisionAlgorithm;
using SemiconductorVisionAlgorithm.SemiCalib;
using SemiconductorVisionAlgorithm.SemiParams;

namespace SemiJM1Vision
{
    public class WaferStageFusion
    {
        // 水平轴位置
        private List<double> x11Pos = new List<double>();

        // 横轴相邻移动距离
        private double x11CalibDis = 0;

        // 初始扎针位
        private Point[,] initialwsPos;

        // 融合表
        private Dictionary<int, Point[,]> waferOffsetTable = new Dictionary<int, Point[,]>();

        // 纵轴间距
        private double wsCalibDis = 0;

        // 标定规格
        private int wsCalibNums = 0;

        /// <summary>
        /// 计算融合表
        /// </summary>
        /// <param name="_waferTable">X11轴的不同位置对应的wafer轴的针位</param>
        /// <param name="_x11Pos">不同的X11轴位置</param>
        /// <param name="_initialwsPos">电脑初始连线wafer-table的针位(绝对坐标)</param>
        /// <param name="_x11CalibDis">X11轴相邻移动的距离</param>
        /// <param name="_wsCalibDis">初始连线的wafer的高度间距</param>
        /// <returns></returns>
        public bool CalWaferStageFusionTable(Dictionary<int, Point[,]> _waferTable, List<double> _x11Pos,
            Point[,] _initialwsPos, double _x11CalibDis, double _wsCalibDis, int _wsCalbNums)
        {
            // Needs keys 0 to _x11Pos.Count-1 in _waferTable and grids of at least _wsCalbNums per
            // side in both inputs; a missing key or a smaller grid throws inside the loop, before
            // any field changes.
            try
            {
                Dictionary<int, Point[,]> tempPoints = new Dictionary<int, Point[,]>();
                for (int i = 0; i < _x11Pos.Count; i++)
                {
                    Point[,] temp = new Point[_wsCalbNums, _wsCalbNums];
                    //构建融合表
                    for (int j = 0; j < _wsCalbNums; j++)
                    {
                        for (int k = 0; k < _wsCalbNums; k++)
                        {
                            // Offset is measured minus initial; for example, a measured (10.2,
                            // 5.1) over an initial (10.0, 5.0) stores about (0.2, 0.1).
                            temp[j, k] = new Point()
                                { X = _waferTable[i][j, k].X - _initialwsPos[j, k].X, Y = _waferTable[i][j, k].Y - _initialwsPos[j, k].Y };
                        }
                    }

                    // Keys follow the list indices, which GetWsPos relies on when it looks up
                    // table n for x11Pos[n].
                    tempPoints[i] = temp;
                }

                // The fields and the class table are replaced only after every entry has been
                // built, so an exception leaves the earlier calibration in place.
                initialwsPos = _initialwsPos;
                // The caller's list and array are stored by reference, not copied, so later
                // changes made to them by the caller alter this calibration.
                x11Pos = _x11Pos;
                x11CalibDis = _x11CalibDis;
                wsCalibDis = _wsCalibDis;
                wsCalibNums = _wsCalbNums;
                waferOffsetTable = tempPoints;
                // A copy is saved to a fixed folder, created first when it is missing; if the save
                // fails, the exception reaches the catch below.
                Directory.CreateDirectory("D:/algorithm/");
                Save("D:/algorithm/");
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("计算融合表失败" + ex.ToString());
                throw new Exception("计算融合表失败");
            }
        }


        /// <summary>
        /// 计算WaferTable移动到指定CCD下pad周围向上偏移x的位置下所需要移动的位置
        /// </summary>
        /// <param name="ccd_id">CCD的编号 (注意！！两木的WaferTable的CCD编号与Pad的编号是互误的)</param>
        /// <param name="ccd_ws">WS统一使用3号CCD</param>
        /// <param name="pad_real">世界坐标系，无偏移</param>
        /// <param name="wafer_real">连线位置，也就是最下方的wafer picth的坐标 </param>
        /// <param name="ws_ruler_pos">导航位置输出</param>
        /// <returns></returns>
        public bool GetWsPos(string ccd_id, string ccd_ws, Point pad_real, Point wafer_real, out Point ws_ruler_pos)
        {
            ws_ruler_pos = null;
            try
            {
                //获取导航绝对位置
                Point new_pad_pos;
                // Both inputs pass through CalibManager, the pad with ccd_id and the wafer with
                // ccd_ws; all later steps work on these converted values, not on pad_real and
                // wafer_real.
                CalibManager.Instance.get_ruler_by_real(ccd_id, ccd_id, pad_real, out new_pad_pos);
                Point new_wafer_pos;
                CalibManager.Instance.get_ruler_by_real(ccd_ws, ccd_ws, wafer_real, out new_wafer_pos);

                //获取关键信息            
                double min_x11 = x11Pos[0];
                // x11Pos needs at least one entry here and two for the blending below; an empty
                // list throws here, and the catch turns that into a generic exception.
                double max_x11 = x11Pos[x11Pos.Count - 1];
                // Outside the X11 range there is no interpolation: the end table's center cell is
                // used and the overshoot is added to X only. For positions 0 to 40 and a pad X of
                // 43, deltaP is 3, so X = wafer X + last center offset X + 3.
                if (new_pad_pos.X < min_x11 || new_pad_pos.X > max_x11)
                {
                    if (new_pad_pos.X < min_x11)
                    {
                        var deltaP = new_pad_pos.X - min_x11;
                        ws_ruler_pos = new Point(new_wafer_pos.X + waferOffsetTable[0][wsCalibNums / 2, wsCalibNums / 2].X + deltaP,
                            new_wafer_pos.Y + waferOffsetTable[0][wsCalibNums / 2, wsCalibNums / 2].Y);
                    }
                    else
                    {
                        var deltaP = new_pad_pos.X - max_x11;
                        ws_ruler_pos = new Point(
                            new_wafer_pos.X + waferOffsetTable[x11Pos.Count - 1][wsCalibNums / 2, wsCalibNums / 2].X + deltaP,
                            new_wafer_pos.Y + waferOffsetTable[x11Pos.Count - 1][wsCalibNums / 2, wsCalibNums / 2].Y);
                    }
                    return true;
                }

                // With a first position of 0, a spacing of 10 and a pad X of 25, floor(2.5) gives
                // 2, so tables 2 and 3 are blended. A pad X equal to the last position gives
                // Count-1, which the clamp lowers to Count-2.
                int floorIndex = (int)Math.Floor((new_pad_pos.X - min_x11) / x11CalibDis);
                floorIndex = Clamp(floorIndex, 0, x11Pos.Count - 2);
                Point[,] lowFusion = waferOffsetTable[floorIndex];
                Point[,] highFusion = waferOffsetTable[floorIndex + 1];

                Point lowP;
                Point highP;
                // The inside test compares only against the first and last cells, so it treats the
                // grid as growing in both X and Y from [0,0].
                if ((new_wafer_pos.X >= initialwsPos[0, 0].X && new_wafer_pos.Y >= initialwsPos[0, 0].Y &&
                     new_wafer_pos.X <= initialwsPos[wsCalibNums - 1, wsCalibNums - 1].X &&
                     new_wafer_pos.Y <= initialwsPos[wsCalibNums - 1, wsCalibNums - 1].Y))
                {
                    //根据wafer的绝对位置，在10x10的数组里面查找离wafer位置最近的点作为融合表的坐标
                    int indexX = (int)Math.Floor(Math.Abs((new_wafer_pos.X - initialwsPos[0, 0].X) / wsCalibDis));
                    // With [0,0] at (0,0), a pitch of 2 and a wafer at (7.5, 3), indexX is
                    // floor(3.75) = 3 and indexY is floor(1.5) = 1, so the corners [3,1] to [4,2]
                    // are used.
                    int indexY = (int)Math.Floor(Math.Abs((new_wafer_pos.Y - initialwsPos[0, 0].Y) / wsCalibDis));

                    // A point on the far edge would give an index of wsCalibNums-1; stepping back by
                    // one keeps index+1 inside the array.
                    if (!(indexX < initialwsPos.GetLength(0) - 1))
                    {
                        indexX = initialwsPos.GetLength(0) - 2;
                    }

                    if (!(indexY < initialwsPos.GetLength(1) - 1))
                    {
                        indexY = initialwsPos.GetLength(1) - 2;
                    }

                    //根据四个点进行双线性插值，得到最终的融合表的值
                    double lowFusion_x = BilinearInterpolation(new_wafer_pos.X, new_wafer_pos.Y,
                        initialwsPos[indexX, indexY],
                        initialwsPos[indexX + 1, indexY], initialwsPos[indexX, indexY + 1],
                        initialwsPos[indexX + 1, indexY + 1],
                        lowFusion[indexX, indexY].X, lowFusion[indexX + 1, indexY].X, lowFusion[indexX, indexY + 1].X,
                        lowFusion[indexX + 1, indexY + 1].X);

                    double lowFusion_y = BilinearInterpolation(new_wafer_pos.X, new_wafer_pos.Y,
                        initialwsPos[indexX, indexY],
                        initialwsPos[indexX + 1, indexY], initialwsPos[indexX, indexY + 1],
                        initialwsPos[indexX + 1, indexY + 1],
                        lowFusion[indexX, indexY].Y, lowFusion[indexX + 1, indexY].Y, lowFusion[indexX, indexY + 1].Y,
                        lowFusion[indexX + 1, indexY + 1].Y);

                    lowP = new Point(lowFusion_x, lowFusion_y);


                    // The high table is interpolated at the same wafer position and over the same
                    // corners, so lowP and highP differ only in which X11 table they come from.
                    double highFusion_x = BilinearInterpolation(new_wafer_pos.X, new_wafer_pos.Y,
                        initialwsPos[indexX, indexY],
                        initialwsPos[indexX + 1, indexY], initialwsPos[indexX, indexY + 1],
                        initialwsPos[indexX + 1, indexY + 1],
                        highFusion[indexX, indexY].X, highFusion[indexX + 1, indexY].X, highFusion[indexX, indexY + 1].X,
                        highFusion[indexX + 1, indexY + 1].X);

                    double highFusion_y = BilinearInterpolation(new_wafer_pos.X, new_wafer_pos.Y,
                        initialwsPos[indexX, indexY],
                        initialwsPos[indexX + 1, indexY], initialwsPos[indexX, indexY + 1],
                        initialwsPos[indexX + 1, indexY + 1],
                        highFusion[indexX, indexY].Y, highFusion[indexX + 1, indexY].Y, highFusion[indexX, indexY + 1].Y,
                        highFusion[indexX + 1, indexY + 1].Y);

                    highP = new Point(highFusion_x, highFusion_y);
                }
                else
                {
                    // Outside the grid the center cell [N/2, N/2] of each table is taken, for N =
                    // 10 the cell [5,5], with no interpolation in X or Y.
                    lowP = new Point(lowFusion[wsCalibNums / 2, wsCalibNums / 2].X, lowFusion[wsCalibNums / 2, wsCalibNums / 2].Y);
                    highP = new Point(highFusion[wsCalibNums / 2, wsCalibNums / 2].X, highFusion[wsCalibNums / 2, wsCalibNums / 2].Y);
                }

                // The two grid results are blended by pad X between the two bracketing positions;
                // with positions 20 and 30, a pad X of 25, lowP.X 0.2 and highP.X 0.4, the X
                // offset is 0.3.
                Point offsetPoint = new Point(LinearInterpolation(new_pad_pos.X, x11Pos[floorIndex], lowP.X,
                        x11Pos[floorIndex + 1], highP.X),
                    LinearInterpolation(new_pad_pos.X, x11Pos[floorIndex], lowP.Y,
                        x11Pos[floorIndex + 1], highP.Y));

                // The offset is added to the converted wafer position, so the result is in the
                // same converted coordinates.
                ws_ruler_pos = new Point(new_wafer_pos.X + offsetPoint.X, new_wafer_pos.Y + offsetPoint.Y);
                return true;
            }
            catch (Exception ex)
            {
                // As in the other public methods except Load, the caught exception is logged in
                // full and a plain exception with only a message is thrown.
                ErrorLog.Instance.WriteErrorLog("计算WS移动位置失败" + ex.ToString());
                throw new Exception("计算WS移动位置失败");
            }
        }

        /// <summary>
        /// 限制数值在某个范围内
        /// </summary>
        private int Clamp(int value, int min, int max)
        {
            // Min is applied last, so Clamp(7, 0, 4) gives 4, Clamp(-1, 0, 4) gives 0, and a max
            // below min gives min.
            return Math.Max(min, Math.Min(value, max));
        }

        /// <summary>
        /// 双线性插值，根据四个坐标点进行双线性插值计算target_point(x,y)点位置
        /// </summary>
        /// <param name="x">在x11水平轴上希望移动到的位置(mm)</param>
        /// <param name="y">wafer-table垂直方向的距离(mm)</param>
        /// <param name="p1">小的x小的y</param>
        /// <param name="p2">大的x小的y</param>
        /// <param name="p3">小的x大的y</param>
        /// <param name="p4">大的x大的y</param>
        /// <param name="PQ1">P1点融合的值</param>
        /// <param name="PQ2">P2点融合的值</param>
        /// <param name="PQ3">P3点融合的值</param>
        /// <param name="PQ4">P4点融合的值</param>
        /// <returns></returns>
        public double BilinearInterpolation(double x, double y, Point p1, Point p2, Point p3, Point p4, double PQ1,
            double PQ2, double PQ3, double PQ4)
        {
            // Interpolates along X on the p1–p2 row and on the p3–p4 row, then along Y between
            // p1.Y and p3.Y; p2.Y and p4.Y are not read. For corners (0,0), (10,0), (0,10),
            // (10,10) with values 0, 10, 20, 30 at (5,5), the rows give 5 and 25 and the result is
            // 15.
            double y1 = p1.Y;
            double y2 = p3.Y;
            var x_value1 = LinearInterpolation(x, p1.X, PQ1, p2.X, PQ2);

            var x_value2 = LinearInterpolation(x, p3.X, PQ3, p4.X, PQ4);
            return LinearInterpolation(y, y1, x_value1, y2, x_value2);
        }

        /// <summary>
        /// 目的是计算出target_x位置在x轴上的坐标
        /// </summary>
        /// <param name="x"></param>
        /// <param name="x0">左边点的坐标</param>
        /// <param name="y0">左边点的投影坐标</param>
        /// <param name="x1">右边点的坐标</param>
        /// <param name="y1">右边点的投影坐标</param>
        /// <returns y="y"></returns>
        private double LinearInterpolation(double x, double x0, double y0, double x1, double y1)
        {
            // Extrapolates without limits outside x0..x1: with x0 0, y0 2, x1 10, y1 4 it gives 3
            // at x 5 and 5 at x 15. Equal x0 and x1 divide by zero, which for doubles gives
            // infinity or NaN instead of an exception.
            return y0 + (x - x0) * (y1 - y0) / (x1 - x0);
        }


        public bool Save(string directory)
        {
            try
            {
                // Reads initialwsPos, x11Pos and the table directly, so it needs a calibration or
                // Load first; a null initialwsPos throws here and the catch rethrows.
                string initialwsPosPath = Path.Combine(directory, "initialwsPos.txt");
                //保存initialwsPos
                using (StreamWriter sw = new StreamWriter(initialwsPosPath, false))
                {
                    // Each row is written on one line, with cells separated by spaces and X,Y
                    // pairs joined by a comma, in the invariant culture; Load splits on exactly
                    // these separators.
                    int rows = initialwsPos.GetLength(0);
                    int cols = initialwsPos.GetLength(1);

                    //操作数组中的每个element
                    for (int i = 0; i < rows; i++)
                    {
                        for (int j = 0; j < cols; j++)
                        {
                            //写入每个点的x和y坐标
                            sw.Write(FormattableString.Invariant($"{initialwsPos[i, j].X},{initialwsPos[i, j].Y}"));

                            //同一行的数据之间空格隔开
                            if (j < cols - 1)
                            {
                                sw.Write(" ");
                            }
                        }

                        //数组的一行的所有数据遍历完换行
                        if (i < rows - 1)
                        {
                            // No newline follows the last row, so ReadAllLines in Load sees
                            // exactly one line per row.
                            sw.WriteLine();
                        }
                    }
                }


                string x11PosPath = Path.Combine(directory, "x11Pos.txt");
                //保存x11Pos
                using (StreamWriter sw = new StreamWriter(x11PosPath, false))
                {
                    foreach (var pos in x11Pos)
                    {
                        sw.WriteLine(pos.ToString(CultureInfo.InvariantCulture));
                    }
                }

                string waferOffsetTablePath = Path.Combine(directory, "waferOffsetTable.txt");
                using (StreamWriter sw = new StreamWriter(waferOffsetTablePath, false))
                {
                    //waferOffsetTable: 键 → Point[,](10*10的数组) → Point
                    //读取waferOffsetTable字典
                    foreach (var kvp in waferOffsetTable)
                    {
                        int _key = kvp.Key;
                        Point[,] _table = kvp.Value;

                        int rows = _table.GetLength(0); //Point[,]的行数
                        int cols = _table.GetLength(1); //Point[,]的列数

                        // Each table becomes one line such as 0:[0.2,0.1;0.3,0.1;...], with cells
                        // in row-major order and ';' between cells but not after the last. Load
                        // splits on these characters and rebuilds a square grid from the cell
                        // count.
                        sw.Write($"{_key}:[");

                        for (int i = 0; i < rows; i++)
                        {
                            for (int j = 0; j < cols; j++)
                            {
                                //写入x,y                        
                                sw.Write(FormattableString.Invariant($"{_table[i, j].X},{_table[i, j].Y}"));

                                //写入分割符
                                if (i < rows - 1 || j < cols - 1)
                                    sw.Write(";");
                            }
                        }

                        sw.WriteLine("]");
                    }
                }

                string waferFusionParamsPath = Path.Combine(directory, "waferFusionParams.txt");
                //保存融合表参数
                using (StreamWriter sw = new StreamWriter(waferFusionParamsPath, false))
                {
                    // These three values use the current culture, unlike the other files, and Load
                    // reads them back with Convert, also in the current culture.
                    sw.WriteLine(x11CalibDis);
                    sw.WriteLine(wsCalibDis);
                    sw.WriteLine(wsCalibNums);
                }

                string waferOffsetTableShowPath = Path.Combine(directory, "waferOffsetTableShow.txt");
                // The CSV copy is only for viewing; Load never reads it.
                SaveDictionaryToCSV(waferOffsetTableShowPath);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("保存融合表及相关参数失败" + ex.ToString());
                throw new Exception("保存融合表及相关参数失败");
            }
        }

        /// <summary>
        /// 保存融合表为csv，方便显示
        /// </summary>
        /// <param name="filePath"></param>
        public void SaveDictionaryToCSV(string filePath)
        {
            try
            {
                // Lays the tables side by side, with one column pair per key and one row per cell
                // index, so two 10×10 tables give a header plus 100 rows of four values each.
                var sb = new System.Text.StringBuilder();
                int maxCount = 0;

                // 找到最大的Point数组的长度
                foreach (var table in waferOffsetTable.Values)
                {
                    maxCount = Math.Max(maxCount, table.GetLength(0) * table.GetLength(1));
                }

                // 添加标题行
                foreach (var key in waferOffsetTable.Keys)
                {
                    sb.Append($"Key_{key}_X,Key_{key}_Y,");
                }

                // With an empty table the builder is empty here, and setting its length below zero
                // throws ArgumentOutOfRangeException.
                sb.Length--; // 去掉最后一个逗号
                sb.AppendLine();

                // 依次添加数据到CSV
                for (int i = 0; i < maxCount; i++)
                {
                    foreach (var key in waferOffsetTable.Keys)
                    {
                        var points = waferOffsetTable[key];
                        int pointCount = points.GetLength(0) * points.GetLength(1);

                        // Shorter tables are padded with empty pairs so every row keeps the same
                        // number of columns.
                        if (i < pointCount)
                        {
                            // Cells are read in row-major order: with 10 columns, i = 23 is row 2,
                            // column 3.
                            int rowIndex = i / points.GetLength(1);
                            int colIndex = i % points.GetLength(1);

                            sb.Append(FormattableString.Invariant($"{points[rowIndex, colIndex].X},{points[rowIndex, colIndex].Y},"));
                        }
                        else
                        {
                            sb.Append(",,");
                        }
                    }

                    sb.Length--; // 去掉最后一个逗号
                    sb.AppendLine();
                }

                File.WriteAllText(filePath, sb.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Any missing file returns false, and the fields are replaced only once every file has
        /// been read, so the object then keeps its earlier data.
        /// </summary>
        public bool Load(string directory)
        {
            try
            {
                // Exceptions are logged and reported as false, never rethrown, so callers learn of
                // a failure only from the return value.
                string initialwsPospath = Path.Combine(directory, "initialwsPos.txt");
                if (File.Exists(initialwsPospath) == false)
                {
                    ErrorLog.Instance.WriteErrorLog("未找到initialwsPos文件");
                    return false;
                }

                //加载initialwsPos
                string[] lines = File.ReadAllLines(initialwsPospath);

                // 获取矩阵的行数和列数
                int rows = lines.Length;
                // The column count comes from the first line only; a later line with fewer pairs
                // throws and Load returns false, and an empty file fails here on lines[0].
                int cols = lines[0].Split(' ').Length;

                // 创建Point类型的二维数组
                Point[,] points = new Point[rows, cols];

                // 解析每一行
                for (int i = 0; i < rows; i++)
                {
                    string[] pairs = lines[i].Split(' ');
                    for (int j = 0; j < cols; j++)
                    {
                        // 处理每一对坐标
                        string[] coords = pairs[j].Split(',');
                        points[i, j] = new Point
                        {
                            X = double.Parse(coords[0], CultureInfo.InvariantCulture),
                            Y = double.Parse(coords[1], CultureInfo.InvariantCulture)
                        };
                    }
                }

                string x11Path = Path.Combine(directory, "x11Pos.txt");
                if (File.Exists(x11Path) == false)
                {
                    ErrorLog.Instance.WriteErrorLog("未找到x11Pos文件");
                    return false;
                }

                //加载x11Pos
                string[] x11Lines = File.ReadAllLines(x11Path);
                // A new list, so the breakpoints of an earlier Load or calibration are not kept.
                List<double> newX11Pos = new List<double>();
                foreach (var line in x11Lines)
                {
                    newX11Pos.Add(double.Parse(line, CultureInfo.InvariantCulture));
                }


                //加载waferOffsetTable
                string waferOffsetTablePath = Path.Combine(directory, "waferOffsetTable.txt");
                if (File.Exists(waferOffsetTablePath) == false)
                {
                    ErrorLog.Instance.WriteErrorLog("未找到waferOffsetTable文件");
                    return false;
                }

                Dictionary<int, Point[,]> newDict = new Dictionary<int, Point[,]>();

                // 解析每一行
                var waferOffsetTableLines = File.ReadAllLines(waferOffsetTablePath);
                foreach (var line in waferOffsetTableLines)
                {
                    // 分离Key和Point部分
                    var parts = line.Split(new[] { ':', '[', ']', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    // Splitting on all four separators leaves the key first and then one x,y
                    // string per cell; a blank line leaves no parts and throws.
                    int key = int.Parse(parts[0]);

                    // 从第二个元素开始是Point的数组
                    var pointStrings = parts.Skip(1).ToList();
                    int pointCount = pointStrings.Count;

                    // 假设Point数组是一个正方形
                    int pointArraySize = (int)Math.Sqrt(pointCount);
                    // The side is the square root rounded down, so 100 cells give 10. With 90
                    // cells the side is 9, cell 81 falls outside the grid, the parse throws and
                    // Load returns false.
                    Point[,] pointTable = new Point[pointArraySize, pointArraySize];

                    // 依次解析Point
                    for (int i = 0; i < pointCount; i++)
                    {
                        var coords = pointStrings[i].Split(',');
                        pointTable[i / pointArraySize, i % pointArraySize] = new Point
                        {
                            X = double.Parse(coords[0], CultureInfo.InvariantCulture), // 第一个元素是X
                            Y = double.Parse(coords[1], CultureInfo.InvariantCulture) // 第二个元素是Y
                        };
                    }

                    // A repeated key keeps the last line read.
                    newDict[key] = pointTable;
                }


                //加载融合表参数
                string waferFusionParamsPath = Path.Combine(directory, "waferFusionParams.txt");
                if (File.Exists(waferFusionParamsPath) == false)
                {
                    ErrorLog.Instance.WriteErrorLog("未找到waferFusionParams文件");
                    return false;
                }

                using (StreamReader reader = new StreamReader(waferFusionParamsPath, false))
                {
                    // Convert returns 0 for a missing line, so a short file loads zeros instead of
                    // failing.
                    double newX11CalibDis = Convert.ToDouble(reader.ReadLine());
                    double newWsCalibDis = Convert.ToDouble(reader.ReadLine());
                    int newWsCalibNums = Convert.ToInt32(reader.ReadLine());
                    initialwsPos = points;
                    x11Pos = newX11Pos;
                    waferOffsetTable = newDict;
                    x11CalibDis = newX11CalibDis;
                    wsCalibDis = newWsCalibDis;
                    wsCalibNums = newWsCalibNums;
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("加载融合表失败" + ex.ToString());
                return false;
            }
        }


        /// <summary>
        /// 二维空间四个点进行插值计算(x,y)处的最终值
        /// </summary>
        /// <param name="x">要计算的水平轴向的X坐标值</param>
        /// <param name="y">要计算的垂直方向的Y坐标值</param>
        /// <param name="x0">最近左边的x值</param>
        /// <param name="x1">最近右边的x值</param>
        /// <param name="y0">最近上边的y值</param>
        /// <param name="y1">最近下边的y值</param>
        /// <param name="Q11">对应(x0,y0)的融合值</param>
        /// <param name="Q21">对应(x1,y0)的融合值</param>
        /// <param name="Q12">对应(x0,y1)的融合值</param>
        /// <param name="Q22">对应(x1,y1)的融合值</param>
        /// <returns></returns>
        public double BilinearInterpolation(double x, double y, double x0, double y0, double x1, double y1, double Q11,
            double Q21, double Q12, double Q22)
        {
            // Weights each corner value by the area of the sub-rectangle opposite it, divided by
            // the whole cell area. With x0 0, x1 10, y0 0, y1 10 at (5,5) every area is 25, so
            // values 0, 10, 20, 30 give (0+10+20+30)×25/100 = 15. A cell of zero width or height
            // divides by zero.
            double x1_x0 = x1 - x0;
            double y1_y0 = y1 - y0;
            double x1_x = x1 - x;
            double y1_y = y1 - y;
            double x_x0 = x - x0;
            double y_y0 = y - y0;
            double area11 = (x1_x) * (y1_y);
            double area21 = (x_x0) * (y1_y);
            double area12 = (x1_x) * (y_y0);
            double area22 = (x_x0) * (y_y0);
            double P_xy = (Q11 * area11 + Q21 * area21 + Q12 * area12 + Q22 * area22) / (x1_x0 * y1_y0);
            return P_xy;
        }
    }
}
