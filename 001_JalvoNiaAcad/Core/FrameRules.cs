using System;
using System.Collections.Generic;

namespace JalvoNia.Core
{
    /// <summary>
    /// Rules on lists of frames found in one drawing: duplicates, size exclusion, nesting, overlaps,
    /// pick windows, blank-frame tests and merging manual or box-selected frames into a job.
    /// </summary>
    public static class FrameRules
    {
        /// <summary>Relative tolerance used when no other is given (0.1 % of the larger side).</summary>
        private const double DefaultTol = 0.001;

        /// <summary>Merges duplicate frames, then drops frames too small for ExcludeRatio.</summary>
        public static List<PlotSheet> DedupAndExclude(List<PlotSheet> frames, double excludeRatio)
        {
            return CleanFrames(frames, excludeRatio, DefaultTol);
        }

        /// <summary>
        /// Keeps the first of frames whose corners agree within tol × their larger side (same space
        /// only), then drops frames whose longer side is below excludeRatio × the longest frame
        /// side found. A manual frame wins over a scanned duplicate. Order is kept.
        /// </summary>
        public static List<PlotSheet> CleanFrames(List<PlotSheet> frames, double excludeRatio, double tol)
        {
            var kept = new List<PlotSheet>();
            if (frames == null) return kept;
            for (int i = 0; i < frames.Count; i++)
            {
                var f = frames[i];
                if (f == null) continue;
                int dup = -1;
                for (int k = 0; k < kept.Count; k++)
                    if (SameFrame(kept[k], f, tol)) { dup = k; break; }
                if (dup < 0) kept.Add(f);
                else if (f.IsManual && !kept[dup].IsManual) kept[dup] = f;
            }
            if (excludeRatio <= 0 || kept.Count < 2) return kept;
            double longest = 0;
            for (int i = 0; i < kept.Count; i++) longest = Math.Max(longest, LongSide(kept[i]));
            var result = new List<PlotSheet>();
            for (int i = 0; i < kept.Count; i++)
                if (kept[i].IsManual || LongSide(kept[i]) >= longest * excludeRatio - 1e-9) result.Add(kept[i]);
            return result;
        }

        /// <summary>
        /// Drops every frame lying inside another frame of the same space (title-block cells, inner
        /// borders). Of two equal frames the first stays.
        /// </summary>
        public static List<PlotSheet> KeepOuterOnly(List<PlotSheet> frames)
        {
            var kept = new List<PlotSheet>();
            if (frames == null) return kept;
            for (int i = 0; i < frames.Count; i++)
            {
                var f = frames[i];
                if (f == null) continue;
                bool inner = false;
                for (int j = 0; j < frames.Count && !inner; j++)
                {
                    var o = frames[j];
                    if (j == i || o == null || !SameSpace(f, o) || !Contains(o, f, DefaultTol)) continue;
                    // Two equal frames contain each other: only the later one is dropped.
                    inner = !Contains(f, o, DefaultTol) || j < i;
                }
                if (!inner) kept.Add(f);
            }
            return kept;
        }

        /// <summary>
        /// Of two frames that partly overlap (neither holds the other) by more than 5 % of the
        /// smaller one, only the larger is kept. Frames that merely touch, or nest, are all kept.
        /// </summary>
        public static List<PlotSheet> PreferLargestOnOverlap(List<PlotSheet> frames)
        {
            var kept = new List<PlotSheet>();
            if (frames == null) return kept;
            for (int i = 0; i < frames.Count; i++)
            {
                var f = frames[i];
                if (f == null) continue;
                bool lose = false;
                for (int j = 0; j < frames.Count && !lose; j++)
                {
                    var o = frames[j];
                    if (j == i || o == null || !SameSpace(f, o)) continue;
                    if (Contains(o, f, DefaultTol) || Contains(f, o, DefaultTol)) continue;
                    double overlap = Overlap(f, o);
                    if (overlap <= 0.05 * Math.Min(Math.Abs(f.Area), Math.Abs(o.Area))) continue;
                    lose = Math.Abs(o.Area) > Math.Abs(f.Area) || (Math.Abs(o.Area) == Math.Abs(f.Area) && j < i);
                }
                if (!lose) kept.Add(f);
            }
            return kept;
        }

        /// <summary>True when the sheet lies inside one of the windows (1 % of its size tolerance).</summary>
        public static bool InsideAny(PlotSheet sheet, IList<PlotWindow> windows)
        {
            if (sheet == null || windows == null) return false;
            double t = 0.01 * Math.Max(Math.Abs(sheet.WorldWidth), Math.Abs(sheet.WorldHeight));
            for (int i = 0; i < windows.Count; i++)
            {
                var w = windows[i];
                if (w == null) continue;
                double x0 = Math.Min(w.MinX, w.MaxX), x1 = Math.Max(w.MinX, w.MaxX);
                double y0 = Math.Min(w.MinY, w.MaxY), y1 = Math.Max(w.MinY, w.MaxY);
                if (sheet.MinX >= x0 - t && sheet.MaxX <= x1 + t && sheet.MinY >= y0 - t && sheet.MaxY <= y1 + t) return true;
            }
            return false;
        }

        /// <summary>
        /// An entity whose extents run along the frame's outer edge and span at least fill of its
        /// width and height is the frame border itself, not content. It may stick out by no more
        /// than (1 − fill) / 2 of the frame size on any side.
        /// </summary>
        public static bool ExtentsLookLikeFrameBorder(double eMinX, double eMinY, double eMaxX, double eMaxY,
            double minX, double minY, double maxX, double maxY, double fill)
        {
            double w = maxX - minX, h = maxY - minY;
            if (w <= 0 || h <= 0) return false;
            double ew = Math.Min(eMaxX, maxX) - Math.Max(eMinX, minX);
            double eh = Math.Min(eMaxY, maxY) - Math.Max(eMinY, minY);
            if (ew < fill * w || eh < fill * h) return false;
            double outX = (1.0 - fill) * 0.5 * w, outY = (1.0 - fill) * 0.5 * h;
            return eMinX >= minX - outX && eMaxX <= maxX + outX && eMinY >= minY - outY && eMaxY <= maxY + outY;
        }

        /// <summary>
        /// True when (x, y) lies strictly inside the frame shrunk by shrink × its width and height on
        /// each side.
        /// </summary>
        public static bool PointInContentInterior(double x, double y, double minX, double minY, double maxX, double maxY, double shrink)
        {
            double w = maxX - minX, h = maxY - minY;
            if (w <= 0 || h <= 0) return false;
            double dx = shrink * w, dy = shrink * h;
            return x > minX + dx && x < maxX - dx && y > minY + dy && y < maxY - dy;
        }

        /// <summary>
        /// True when both ends of the segment lie inside (or on the border of) one frame. The
        /// tolerance is tol × the frame's longer side, at least tol. A rectangle passed as its
        /// diagonal is thus tested for lying inside a frame.
        /// </summary>
        public static bool EdgeInsideAnyFrame(double ax, double ay, double bx, double by, IList<PlotSheet> frames, double tol)
        {
            if (frames == null) return false;
            for (int i = 0; i < frames.Count; i++)
            {
                var f = frames[i];
                if (f == null) continue;
                double t = tol * Math.Max(1.0, LongSide(f));
                if (In(ax, ay, f, t) && In(bx, by, f, t)) return true;
            }
            return false;
        }

        /// <summary>
        /// Removes every frame of the same drawing and space that overlaps the new manual frame
        /// (duplicates, nested either way, partial overlaps beyond touching), then adds it.
        /// Returns the number removed.
        /// </summary>
        public static int AddManualReplacingConflicts(List<PlotSheet> sheets, PlotSheet sheet)
        {
            if (sheets == null || sheet == null) return 0;
            int removed = 0;
            for (int i = sheets.Count - 1; i >= 0; i--)
            {
                var o = sheets[i];
                if (o == null || o == sheet) continue;
                if (!SameSpace(o, sheet)) continue;
                double touch = 0.001 * Math.Min(Math.Abs(o.Area), Math.Abs(sheet.Area));
                if (Overlap(o, sheet) > touch || SameFrame(o, sheet, DefaultTol))
                {
                    sheets.RemoveAt(i);
                    removed++;
                }
            }
            sheets.Add(sheet);
            return removed;
        }

        /// <summary>Adds the sheets that are no duplicate of one already listed; returns how many.</summary>
        public static int AppendUnique(List<PlotSheet> target, IList<PlotSheet> add)
        {
            if (target == null || add == null) return 0;
            int added = 0;
            for (int i = 0; i < add.Count; i++)
            {
                var s = add[i];
                if (s == null) continue;
                bool dup = false;
                for (int k = 0; k < target.Count && !dup; k++) dup = target[k] != null && SameFrame(target[k], s, 0.01);
                if (dup) continue;
                target.Add(s);
                added++;
            }
            return added;
        }

        internal static bool SameSpace(PlotSheet a, PlotSheet b)
        {
            return a.IsModel == b.IsModel
                && string.Equals(a.SourceFile ?? "", b.SourceFile ?? "", StringComparison.OrdinalIgnoreCase)
                && (a.IsModel || string.Equals(a.LayoutName ?? "", b.LayoutName ?? "", StringComparison.OrdinalIgnoreCase));
        }

        private static bool SameFrame(PlotSheet a, PlotSheet b, double tol)
        {
            if (!SameSpace(a, b)) return false;
            double t = tol * Math.Max(1.0, Math.Max(LongSide(a), LongSide(b)));
            return Math.Abs(a.MinX - b.MinX) <= t && Math.Abs(a.MinY - b.MinY) <= t
                && Math.Abs(a.MaxX - b.MaxX) <= t && Math.Abs(a.MaxY - b.MaxY) <= t;
        }

        private static bool Contains(PlotSheet outer, PlotSheet inner, double tol)
        {
            double t = tol * Math.Max(1.0, LongSide(outer));
            return inner.MinX >= outer.MinX - t && inner.MaxX <= outer.MaxX + t
                && inner.MinY >= outer.MinY - t && inner.MaxY <= outer.MaxY + t;
        }

        private static double Overlap(PlotSheet a, PlotSheet b)
        {
            double w = Math.Min(a.MaxX, b.MaxX) - Math.Max(a.MinX, b.MinX);
            double h = Math.Min(a.MaxY, b.MaxY) - Math.Max(a.MinY, b.MinY);
            return w > 0 && h > 0 ? w * h : 0;
        }

        private static bool In(double x, double y, PlotSheet f, double t)
        {
            return x >= f.MinX - t && x <= f.MaxX + t && y >= f.MinY - t && y <= f.MaxY + t;
        }

        private static double LongSide(PlotSheet s)
        {
            return Math.Max(Math.Abs(s.WorldWidth), Math.Abs(s.WorldHeight));
        }
    }
}
