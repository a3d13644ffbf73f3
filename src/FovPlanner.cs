/*
 * Plans camera fields of view (FOVs) so that together they show every die whole with a margin.
 * ConvertToDies turns inspection points into dies whose Id equals their list position, and Plan
 * and Merge rely on this when they look dies up by Id. Plan picks FOV center coordinates on X and
 * Y separately, so every die center lies within the usable half-width of some center. It then
 * builds the grid of those centers, assigns dies to cells, drops empty cells and lets Merge fuse
 * nearby cells whose combined dies still fit one FOV. A final check confirms every die is still
 * covered, and the cells are returned with the padded bounding box of all dies.
 */
using JM1;
using JM1.JM1Params;
using SemiconductorVisionAlgorithm.SemiParams;
using System;
using System.Collections.Generic;
using System.Linq;
using Point = SemiconductorVisionAlgorithm.SemiParams.Point;

namespace SemiJM1Vision
{
    public static class FovPlanner
    {
        /// <summary>
        /// Tolerance added to every containment test, so a die whose center lies exactly on a
        /// boundary after floating-point arithmetic still counts as inside.
        /// </summary>
        private const double EPS = 1e-9;

        /// <summary>
        /// 仅 State==true 的点被认为是“合法 Die 坐标”。
        /// 返回值索引顺序：严格 0..n-1；Id = index。
        /// </summary>
        public static IReadOnlyList<Die> ConvertToDies(List<RecheckDiePoint> points)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));
            var list = new List<Die>();
            // Skipped points use no index: for states true, false, true the two dies get Ids 0 and
            // 1.
            int idx = 0;
            foreach (var p in points)
            {
                if (!p.State) continue;
                list.Add(new Die(idx++, new Point(p.X, p.Y)));
            }
            return list.AsReadOnly();
        }
        /// <summary>
        /// 从规划结果中提取每个 Fov 的中心点（供运动下发）
        /// </summary>
        /// <param name="cells"></param>
        /// <returns></returns>
        public static List<Point> GetFovCenters(List<FovCell> cells)
        {
            // Null or empty input gives an empty list; otherwise the centers come in the order of
            // cells.
            if (cells == null || cells.Count == 0) return new List<Point>();
            var result = new List<Point>(cells.Count);
            foreach (var f in cells)
                result.Add(f.Fov.Center);
            return result;
        }
        /// <summary>
        /// 入口：给定一组晶粒与 Bottom FOV 的宽高，返回 Fov 集（中心与索引）。
        /// 规划完成后，输出仍采用“晶粒内外坐标点与晶粒尺寸”进行自检。
        /// </summary>
        public static PlanResult Plan(
            IReadOnlyList<Die> dies,
            double dieW, double dieH,
            double fovW, double fovH,
            double margin = 0.150)
        {
            if (dies == null || dies.Count == 0)
                throw new ArgumentException("dies 为空");
            if (dieW <= 0 || dieH <= 0 || fovW <= 0 || fovH <= 0)
                throw new ArgumentException("尺寸参数错误");

            // —— 1) 计算 Fov 中心的可选区间（保证内矩形蕴含外矩形）：|cx - X| ≤ fovW/2 - (dieW/2 + margin)
            double halfEffX = fovW * 0.5 - (dieW * 0.5 + margin);
            // Example: fovW 10, dieW 2 and margin 0.15 give halfEffX = 5 - 1.15 = 3.85, so a die
            // counts as covered only when its center lies within 3.85 of the FOV center, which
            // keeps its padded outline inside the FOV.
            double halfEffY = fovH * 0.5 - (dieH * 0.5 + margin);
            // This rejects exactly the inputs where halfEffX or halfEffY is zero or negative.
            if (fovW <= 2 * (dieW * 0.5 + margin) || fovH <= 2 * (dieH * 0.5 + margin))
            {
                // 即便理论可放，也不会有任何中心满足“整颗完整”的条件，避免无限循环
                throw new ArgumentException("FOV 太小，无法完整容纳一颗晶粒");
            }
            double effW = fovW - 2 * (dieW * 0.5 + margin);
            double effH = fovH - 2 * (dieH * 0.5 + margin);

            // —— 2) 为覆盖性选择“不会漏拍”的初始候选中心（沿 X/Y 分别按步长取唯一坐标）
            //   这保证每颗 Die 的中心点都有至少一个候选 Fov 能使其“外矩形内嵌于 Fov 内矩形”。
            var sortedX = dies.Select(d => d.Center.X).OrderBy(v => v).ToList();
            // Repeated values are kept; Pick skips them because they fall inside the window
            // started by the first of them.
            var sortedY = dies.Select(d => d.Center.Y).OrderBy(v => v).ToList();

            // 按有效步长前进：每个窗口以首个坐标 + halfEff 作为 Fov 中心，并跳过落在同一窗口内的其余坐标
            static List<double> Pick(IList<double> coords, double step, double halfEff)
            {
                // Greedy cover of sorted coordinates: each window starts at the smallest
                // coordinate not yet covered and reaches step beyond it, with its center halfEff
                // inside it. Because step is twice halfEff, every coordinate in the window lies
                // within halfEff of the center. Example: coordinates 0, 1, 2.5 and 4 with step 2
                // and halfEff 1 give centers 1 (covering 0 and 1) and 3.5 (covering 2.5 and 4). i
                // advances at least once per pass, so the loop ends after at most n passes.
                var picked = new List<double>();
                int i = 0, n = coords.Count;
                while (i < n)
                {
                    double lo = coords[i];
                    double center = lo + halfEff;
                    double limit = lo + step;                 // 同一步长窗：直到 > lo+step
                    picked.Add(center);
                    i++;

                    // 步进到窗口右侧的下一个独立坐标
                    while (i < n && coords[i] <= limit + EPS) i++;
                }
                return picked;
            }

            // effW is twice halfEffX (7.7 in the example above), the widest spread of die centers
            // one FOV can hold.
            var fovXs = Pick(sortedX, effW, halfEffX);
            var fovYs = Pick(sortedY, effH, halfEffY);

            // —— 3) 初始铺排：外层 Y、内层 X 的网格
            var cells = new List<FovCell>(fovYs.Count * fovXs.Count);
            // Rows run by ascending Y and X within a row. A die is covered by the cell that
            // combines its X center and its Y center, so each die lands in at least one cell;
            // combinations that match no die stay empty and are removed before merging.
            foreach (var cy in fovYs)
                foreach (var cx in fovXs)
                    cells.Add(new FovCell { Fov = RectD.FromCenter(new Point(cx, cy), fovW, fovH) });

            // 关联直接蕴含关系：scalar 覆盖判断
            foreach (var f in cells)
            {
                var C = f.Fov.Center;
                foreach (var d in dies)
                {
                    // Same containment test as in Merge and the final check: the center offset is
                    // at most halfEff on each axis, plus EPS.
                    if (Math.Abs(d.Center.X - C.X) <= halfEffX + EPS &&
                        Math.Abs(d.Center.Y - C.Y) <= halfEffY + EPS)
                    {
                        f.DieIds.Add(d.Id);
                    }
                }
            }

            // 丢弃任何空 Fov
            cells = cells.Where(c => c.DieIds.Count > 0).ToList();

            // —— 4) 扫描合并
            Merge(cells, dies, dieW, dieH, margin, fovW, fovH);

            // —— 5) 自检：每颗 Die 至少在某个 Fov 的“内矩形 e_j”中（等价于外矩形内嵌于内矩形）
            foreach (var d in dies)
            {
                // Every merge keeps the dies of both cells, and this loop throws
                // InvalidOperationException naming the first die that no cell covers.
                bool ok = false;
                foreach (var f in cells)
                {
                    var C = f.Fov.Center;
                    if (Math.Abs(d.Center.X - C.X) <= halfEffX + EPS &&
                        Math.Abs(d.Center.Y - C.Y) <= halfEffY + EPS)
                    {
                        ok = true; break;
                    }
                }
                if (!ok) throw new InvalidOperationException($"出现漏拍: Die Id={d.Id}");
            }

            // —— 6) 输出：所有 Die 外矩形的总包围盒
            double minXOut = dies.Min(d => d.Center.X - dieW * 0.5) - margin;
            // Example: dies centered at X 0 and 10 with dieW 2 and margin 0.15 give minXOut -1.15
            // and maxXOut 11.15, a width of 12.3.
            double minYOut = dies.Min(d => d.Center.Y - dieH * 0.5) - margin;
            double maxXOut = dies.Max(d => d.Center.X + dieW * 0.5) + margin;
            double maxYOut = dies.Max(d => d.Center.Y + dieH * 0.5) + margin;

            // Built from the minimum corner and the width and height of the padded box.
            var outerRect = new RectD(minXOut, minYOut, maxXOut - minXOut, maxYOut - minYOut);

            // Both unresolved lists are always empty, because an uncovered die has already thrown.
            return new PlanResult
            {
                OuterRect = outerRect,
                Fovs = cells,
                InitialUnresolved = new List<int>(),
                FinalUnresolved = new List<int>(),
            };
        }

        /// <summary>
        /// 扫描合并：仅当“目标外矩形的并集”可被一个 Fov 的外矩形蕴含时，才把两格并成一格。
        /// 等价的标量条件： halfEff = fovW/2 - (dieW/2 + margin)；并集条件为
        ///   (maxX - minX) <= fovW - dieW - 2*margin 且 (maxY - minY) <= fovH - dieH - 2*margin
        /// 这保证了 e（内矩形）把所有合并后的外矩形都包住。
        /// </summary>
        static void Merge(
            List<FovCell> cells,
            IReadOnlyList<Die> dies,
            double dieW,
            double dieH,
            double margin,
            double fovW,
            double fovH,
            int neighborRadius = 1)
        {
            // Fewer than two cells leaves nothing to merge. The list is changed in place through
            // Clear and AddRange, so the caller's list holds the merged cells afterwards.
            if (cells == null || cells.Count <= 1) return;

            //内部半宽 / 半高，用于判断 Die 是否被当前 Fov 中心蕴含；避免每次都重新算
            // Die 覆盖约束： halfEffX, halfEffY
            //   这里仅保留 halfEffX/halfEffY（内矩形半宽/半高），
            //   避免把扩张外框（dieW/2 + margin 等）直接当作内矩形边界，
            //   否则会导致“邻居晶粒不满足内矩形”的误判。
            double halfEffX = fovW * 0.5 - (dieW * 0.5 + margin);
            // Same values as in Plan, from the same inputs, so merged cells pass Plan's final
            // check.
            double halfEffY = fovH * 0.5 - (dieH * 0.5 + margin);

            // 标记数组：alive[i] == false 表示该下标指向的 Fov 已被合并，彻底淘汰该下标（避免重入扫描）
            var alive = Enumerable.Repeat(true, cells.Count).ToArray();

            // 桶表按“Fov 中心索引”分片，临时复用：buckets.Clear() -> 填充 -> 查询
            // 注意：Key 用 (int,int) 使用网格索引（xi, yi）
            var buckets = new Dictionary<(int, int), List<int>>();

            // 工具：将一个 Fov 中心“投影到网格索引”
            //time complexity: O(1)
            (int, int) Bucketize(Point c)
            {
                // 桶化到 (xi, yi)：使用 Fov 尺寸做网格大小，保证同桶或邻桶内的 Fov 才有机会满足并集约束
                int xi = (int)Math.Floor(c.X / fovW);
                // Floor, not truncation, keeps negative coordinates apart: X 12.5 with fovW 10
                // gives bucket 1, and X -0.5 gives -1. Two centers less than one FOV apart on both
                // axes always fall in the same or adjacent buckets.
                int yi = (int)Math.Floor(c.Y / fovH);
                return (xi, yi);
            }

            // 工具：并集约束（“主判据”）：合并后的两格的整体 X/Y 总跨度需小于等于有效窗口
            // union 约束：全体 Die 的并集包围盒必须被该 Fov 内矩形蕴含（等价于全体外矩形可并集）
            // 这里构造“合并候选中心” C：取并集包围盒的中点，再验证：
            //   1) 并集盒尺寸  w <= fovW,  h <= fovH（“能放下”的前提）
            //   2) 每颗 Die 的中心点都满足  |x - cX| <= halfEffX,  |y - cY| <= halfEffY（被 Fov 内矩形蕴含）
            // merge 判据 #1：并集包围盒尺寸 <= FOV 内矩形尺寸。
            bool UnionFitsFov(Point mnC, Point mxC)
            {
                // w is the padded width of the union: the span of die centers plus one die and two
                // margins. Example: span 7, dieW 2 and margin 0.15 give 9.3, which fits fovW 10.
                // The test equals span <= effW, less an allowance of 3 EPS.
                double w = mxC.X - mnC.X + dieW + 2 * margin;
                double h = mxC.Y - mnC.Y + dieH + 2 * margin;
                return (w <= fovW - 3 * EPS) && (h <= fovH - 3 * EPS);
            }

            // merge 判据 #2：Die 覆盖判定（标量版）
            bool CoversAllDies(IEnumerable<int> ids, Point fovCenter)
            {
                // 用“标量覆盖判据”：所有 Die 的中心点必须落在该 Fov 中心的“内矩形半宽/半高”范围之内
                // 不依赖 Rect 构造，便于极大折半扫描与候选点计算
                foreach (var id in ids)
                {
                    var d = dies[id].Center;
                    // Same halfEff plus EPS rule as Plan uses, so any center accepted here also
                    // passes Plan's check.
                    if (Math.Abs(d.X - fovCenter.X) > halfEffX + EPS) return false;
                    if (Math.Abs(d.Y - fovCenter.Y) > halfEffY + EPS) return false;
                }
                return true;
            }

            // 工具：按当前存活标记重建桶表
            void BuildBuckets(Dictionary<(int, int), List<int>> bucketTable, bool[] aliveFlags)
            {
                // Only alive cells are entered; each bucket lists cell indexes.
                bucketTable.Clear();
                for (int i = 0; i < cells.Count; i++)
                {
                    if (!aliveFlags[i]) continue;
                    var bucketKey = Bucketize(cells[i].Fov.Center);
                    if (!bucketTable.TryGetValue(bucketKey, out var list))
                        bucketTable[bucketKey] = list = new List<int>();
                    list.Add(i);
                }
            }

            // 主扫描过程
            bool merged;
            // Each round rebuilds the buckets, tries every alive cell against its neighbors, and
            // compacts the list. The loop stops after a round with no merge, and since each merge
            // retires one cell, the rounds cannot go on forever.
            do
            {
                merged = false;

                // 在每一轮扫描开始前重建桶，并**排除已被淘汰**的 Fov
                BuildBuckets(buckets, alive);

                // 外层：按下标从小到大扫描；若某一个被合并，我们会把“被收编者”的 alive=false 并继续
                for (int ia = 0; ia < cells.Count; ia++)
                {
                    // alive is indexed like cells within one round: a cell absorbed into another
                    // is set false and skipped until the list is compacted.
                    if (!alive[ia]) continue;
                    var A = cells[ia];

                    // 仅考虑“原晶粒数>=1”的 Fov 参与合并（理论上不会出现 0 的情况，这里再做防御）
                    if (A.DieIds == null || A.DieIds.Count == 0) continue;

                    // 在 A 投影到的桶及其相邻 **neighbor_radius 圈**进行查找（默认 1 圈：3×3 邻域）
                    bool edited;
                    // After A absorbs a partner, its center moves, so the search is repeated from
                    // the new center until no partner is found.
                    do
                    {
                        edited = false;
                        // A's entry in the table stays under its old key until the next rebuild;
                        // only this lookup key follows the new center.
                        var ai = Bucketize(A.Fov.Center);
                        // 查找相邻桶
                        for (int dy = -neighborRadius; dy <= neighborRadius && !edited; dy++)
                        {
                            for (int dx = -neighborRadius; dx <= neighborRadius && !edited; dx++)
                            {
                                var key = (ai.Item1 + dx, ai.Item2 + dy);
                                // The table is filled at the start of the round and only read
                                // during it, so a merge never changes the bucket being looped
                                // over.
                                if (!buckets.TryGetValue(key, out var bucket)) continue;

                                // 遍历相邻桶内的 Fov 候选（不含 A 自身）
                                foreach (var ib in bucket)
                                {
                                    if (ib == ia) continue;
                                    if (!alive[ib]) continue;

                                    var B = cells[ib];
                                    if (B.DieIds == null || B.DieIds.Count == 0) continue;

                                    // 求目标晶粒集合的并集包围盒（单位：Die 中心坐标）
                                    double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
                                    // Bounding box of the die centers of A and B together; a die
                                    // that belongs to both counts once in effect.
                                    double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
                                    foreach (var id in A.DieIds)
                                    {
                                        var p = dies[id].Center;
                                        if (p.X < minX) minX = p.X;
                                        if (p.Y < minY) minY = p.Y;
                                        if (p.X > maxX) maxX = p.X;
                                        if (p.Y > maxY) maxY = p.Y;
                                    }
                                    foreach (var id in B.DieIds)
                                    {
                                        var p = dies[id].Center;
                                        if (p.X < minX) minX = p.X;
                                        if (p.Y < minY) minY = p.Y;
                                        if (p.X > maxX) maxX = p.X;
                                        if (p.Y > maxY) maxY = p.Y;
                                    }
                                    var bboxMin = new Point(minX, minY);
                                    var bboxMax = new Point(maxX, maxY);

                                    // merge 判据 #1：并集包围盒尺寸 <= FOV 内矩形尺寸。
                                    if (!UnionFitsFov(bboxMin, bboxMax)) continue;

                                    // 由并集包围盒给出的候选 FOV 中心（即包围盒中点）
                                    var C = new Point((bboxMin.X + bboxMax.X) * 0.5, (bboxMin.Y + bboxMax.Y) * 0.5);

                                    // 覆盖性检查：所有 Die（A∪B）是否落在 C 的“内矩形半宽/半高”之内
                                    var idsUnion = new HashSet<int>(A.DieIds);
                                    foreach (var id in B.DieIds) idsUnion.Add(id);

                                    // The candidate center C is the midpoint of the box. Example:
                                    // centers spanning X 2 to 9 give C.X 5.5, at most 3.5 from
                                    // either end, which is within a halfEffX of 3.85.
                                    if (!CoversAllDies(idsUnion, C))
                                        continue; // 这一“并区域”在任何单个 FOV 内矩形里都放不下（数学上不可并）

                                    // ==== 合并 ==== 新中心 = C；保留两者 Dies 的并集（A∪B）
                                    cells[ia].Fov = RectD.FromCenter(C, fovW, fovH);
                                    // 合并二者 Dies 的并集
                                    cells[ia].DieIds = idsUnion.ToList();
                                    // A now has center C and the union of both die sets; B is
                                    // retired but stays in cells until compaction.
                                    alive[ib] = false; // 淘汰 B

                                    edited = true;
                                    merged = true;
                                    // The break leaves the foreach, the !edited conditions end
                                    // both for loops, and the do-while restarts from A's new
                                    // center.
                                    break;
                                }
                            }
                        }

                    } while (edited);
                }

                // 若有合并发生，整体收缩 cells 列表，只保留 alive=true 的 m 格
                if (merged)
                {
                    // Survivors keep their relative order; because compaction shifts indexes,
                    // alive is then reset to the new length, and the buckets are rebuilt when the
                    // next round starts.
                    var newList = new List<FovCell>(cells.Count);
                    for (int i = 0; i < cells.Count; i++) if (alive[i]) newList.Add(cells[i]);
                    cells.Clear();
                    cells.AddRange(newList);

                    // 为下一轮扫描重建 alive；桶也会在下一轮开始时重建
                    alive = Enumerable.Repeat(true, cells.Count).ToArray();

                }
            } while (merged);
        }

        // 计算给定晶粒 ID 集合的“并”轴对齐包围盒（bbox），让 C 落在所有参与晶粒的几何范围“正中心”
        // 从“本 FOV 所含晶粒集合”的 bbox 中点生成 C（并集包围盒的中点）
        static bool TryBoundingBox(List<int> ids, IReadOnlyList<Die> dies,
                                   out Point min, out Point max)
        {
            // Null or empty ids give false with both outputs null. Otherwise min and max are the
            // corners over die centers looked up by Id, with no padding for die size or margin.
            if (ids == null || ids.Count == 0)
            {
                min = null;
                max = null;
                return false;
            }
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;

            foreach (var id in ids)
            {
                var d = dies[id].Center;
                if (d.X < minX) minX = d.X;
                if (d.Y < minY) minY = d.Y;
                if (d.X > maxX) maxX = d.X;
                if (d.Y > maxY) maxY = d.Y;
            }
            min = new Point(minX, minY);
            max = new Point(maxX, maxY);
            return true;
        }
    }
}
