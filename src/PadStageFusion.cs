/*
 * Keeps one pad center point and four WaferStageFusion objects, and writes or reads them as a set
 * under one root folder. Save puts the center into CenterParams.txt and gives each fusion object
 * its own subfolder, PadFusion1 to PadFusion4. Load reads the same layout back, so the two methods
 * must agree on these names. Exceptions in SetCenter, Save and Load are logged with their details
 * and replaced by a new exception that carries only a short message.
 */
using System;
using JM1;
using SemiconductorVisionAlgorithm.SemiParams;
using System.IO;
using IniFileHelper;
using SemiconductorVisionAlgorithm;
using SemiconductorVisionAlgorithm.SemiCalib;
using MvkDotNet64;

namespace SemiJM1Vision
{
    public class PadStageFusion
    {
        /// <summary>
        /// Field n is saved to and loaded from folder PadFusionn, so the numbering ties each object
        /// to its folder.
        /// </summary>
        public WaferStageFusion padStageFusion1 = new WaferStageFusion();
        public WaferStageFusion padStageFusion2 = new WaferStageFusion();
        public WaferStageFusion padStageFusion3 = new WaferStageFusion();
        public WaferStageFusion padStageFusion4 = new WaferStageFusion();
        /// <summary>
        /// Holds a default Point until SetCenter or Load replaces it; Save writes whatever value is
        /// held here.
        /// </summary>
        public Point padCenter = new Point();


        /// <summary>
        /// Stores the given point as the pad center and returns true; nothing is checked or written
        /// to disk until Save is called.
        /// </summary>
        public bool SetCenter(Point pts)
        {
            try
            {
                padCenter = pts;
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("设置中心失败" + ex.ToString());
                throw new Exception("设置中心失败");
            }
        }

        /// <summary>
        /// 保存pad中心，融合表以及相关参数
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool Save(string path)
        {
            try
            {
                // Written one coordinate per line, X first, in the current culture; Load reads the
                // lines back in that order, also in the current culture.
                string centerfilePath = Path.Combine(path, "CenterParams.txt");

                // 打开StreamWriter并写入内容
                using (StreamWriter writer = new StreamWriter(centerfilePath, false))
                {
                    writer.WriteLine(padCenter.X);
                    writer.WriteLine(padCenter.Y);
                }

                // Each subfolder is created when missing because WaferStageFusion.Save opens its
                // files directly inside the folder it is given.
                string directory1 = Path.Combine(path, "PadFusion1");
                if (!System.IO.Directory.Exists(directory1))
                {
                    System.IO.Directory.CreateDirectory(directory1);
                }

                string directory2 = Path.Combine(path, "PadFusion2");
                if (!System.IO.Directory.Exists(directory2))
                {
                    System.IO.Directory.CreateDirectory(directory2);
                }

                string directory3 = Path.Combine(path, "PadFusion3");
                if (!System.IO.Directory.Exists(directory3))
                {
                    System.IO.Directory.CreateDirectory(directory3);
                }

                string directory4 = Path.Combine(path, "PadFusion4");
                if (!System.IO.Directory.Exists(directory4))
                {
                    System.IO.Directory.CreateDirectory(directory4);
                }

                // An exception from any of these saves goes to the catch below, so earlier fusion
                // objects may already be on disk when a later one fails.
                padStageFusion1.Save(directory1);
                padStageFusion2.Save(directory2);
                padStageFusion3.Save(directory3);
                padStageFusion4.Save(directory4);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("保存pad标定失败" + ex.ToString());
                throw new Exception("保存pad标定失败");
            }
        }

        /// <summary>
        /// 加载pad中心，融合表以及相关参数
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool Load(string path)
        {
            try
            {
                string centerfilePath = Path.Combine(path, "CenterParams.txt");
                // A missing center file returns false before padCenter or any fusion object is
                // touched.
                if (!File.Exists(centerfilePath))
                {
                    ErrorLog.Instance.WriteErrorLog("未找到\"CenterParams\"文件");
                    return false;
                }

                Point pts = new Point(0, 0);
                using (StreamReader reader = new StreamReader(centerfilePath, false))
                {
                    pts.X = Convert.ToDouble(reader.ReadLine());
                    pts.Y = Convert.ToDouble(reader.ReadLine());
                }

                // The center is replaced before the fusion folders are read, so it keeps the new
                // value even if a later step fails.
                padCenter = pts;

                // Missing subfolders are created here too, so a Load on an incomplete tree leaves
                // empty PadFusion folders behind.
                string directory1 = Path.Combine(path, "PadFusion1");
                if (!System.IO.Directory.Exists(directory1))
                {
                    System.IO.Directory.CreateDirectory(directory1);
                }

                string directory2 = Path.Combine(path, "PadFusion2");
                if (!System.IO.Directory.Exists(directory2))
                {
                    System.IO.Directory.CreateDirectory(directory2);
                }

                string directory3 = Path.Combine(path, "PadFusion3");
                if (!System.IO.Directory.Exists(directory3))
                {
                    System.IO.Directory.CreateDirectory(directory3);
                }

                string directory4 = Path.Combine(path, "PadFusion4");
                if (!System.IO.Directory.Exists(directory4))
                {
                    System.IO.Directory.CreateDirectory(directory4);
                }

                padStageFusion1.Load(directory1);
                padStageFusion2.Load(directory2);
                padStageFusion3.Load(directory3);
                padStageFusion4.Load(directory4);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("加载pad标定失败" + ex.ToString());
                throw new Exception("加载pad标定失败");
            }
        }
    }
}
