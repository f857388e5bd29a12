using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace JalvoNia.Core
{
    /// <summary>Drawing units to millimetres and the paper catalogue (GB/T 14689 A sizes and lengthened sizes).</summary>
    public static class PaperCatalog
    {
        private static readonly string[] StandardNames = { "A0", "A1", "A2", "A3", "A4", "A5" };
        private static readonly double[,] StandardSizes = { { 841, 1189 }, { 594, 841 }, { 420, 594 }, { 297, 420 }, { 210, 297 }, { 148, 210 } };
        private static readonly string[] Quarters = { "1/4", "1/2", "3/4", "1", "5/4", "3/2", "7/4", "2" };
        private static List<PaperMatch> _catalog;

        /// <summary>
        /// Millimetres per drawing unit for INSUNITS 0..24 (0 = unitless, taken as millimetres).
        /// </summary>
        private static readonly double[] UnitMm =
        {
            1, 25.4, 304.8, 1609344, 1, 10, 1000, 1000000, 25.4e-6, 0.0254, 914.4, 1e-7, 1e-6, 1e-3,
            100, 10000, 100000, 1e12, 1.495978707e14, 9.4607304725808e18, 3.0856775814913673e19, 304.8006096, 25.4000508, 914.4018288, 1609347.219
        };

        private static readonly string[] UnitNames =
        {
            "无单位", "英寸", "英尺", "英里", "毫米", "厘米", "米", "千米", "微英寸", "密耳", "码", "埃", "纳米", "微米",
            "分米", "十米", "百米", "百万公里", "天文单位", "光年", "秒差距", "美制测量英尺", "美制测量英寸", "美制测量码", "美制测量英里"
        };

        /// <summary>
        /// Converts a world length to millimetres. UnitsPerMillimeter > 0 wins, then forceMillimeters
        /// (1 unit = 1 mm), then INSUNITS (0 = unitless, read as mm). The warning names a unit
        /// conversion other than mm, or a result implausible for paper (under 20 mm or over 5 m).
        /// </summary>
        public static double ToMillimeters(double worldLength, int insunits, bool forceMillimeters, double unitsPerMillimeter, out string warning)
        {
            warning = null;
            double len = Math.Abs(worldLength);
            double mm;
            if (unitsPerMillimeter > 0) mm = len / unitsPerMillimeter;
            else if (forceMillimeters || insunits == 0 || insunits == 4) mm = len;
            else if (insunits > 0 && insunits < UnitMm.Length)
            {
                mm = len * UnitMm[insunits];
                warning = "图形单位为" + UnitNames[insunits] + "，已按 1 单位 = "
                    + UnitMm[insunits].ToString("0.####", CultureInfo.InvariantCulture) + " 毫米换算";
            }
            else
            {
                mm = len;
                warning = "未知图形单位 INSUNITS=" + insunits + "，按毫米计";
            }
            if (len > 0 && mm < 20) warning = "图幅不足 20 毫米，请检查图形单位";
            else if (mm > 5000) warning = "图幅超过 5 米，可能按比例绘制，请设置每毫米单位数";
            return mm;
        }

        /// <summary>
        /// Names the catalogue paper for a frame size in mm, either orientation. Off: only A0–A5
        /// within 2 % (at least 2 mm) on each side. Extended: also the lengthened sizes
        /// "A1+1/4" … "A1+2" (long side × 1¼ … ×3). NearestPaper: the closest of all those whose
        /// sides are each within 15 %. Name and Width/Height (portrait) of the match are set.
        /// </summary>
        public static PaperMatch Match(double widthMm, double heightMm, ExtendedPaperNaming naming)
        {
            double s = Math.Min(Math.Abs(widthMm), Math.Abs(heightMm));
            double l = Math.Max(Math.Abs(widthMm), Math.Abs(heightMm));
            var none = new PaperMatch { Matched = false, Name = "自定义" };
            if (s <= 0) return none;
            PaperMatch best = null;
            double bestScore = double.MaxValue;
            foreach (var p in Catalog())
            {
                bool extended = p.Name.IndexOf('+') >= 0;
                if (extended && naming == ExtendedPaperNaming.Off) continue;
                double ds = Math.Abs(s - p.Width), dl = Math.Abs(l - p.Height);
                bool ok = naming == ExtendedPaperNaming.NearestPaper
                    ? ds <= 0.15 * p.Width && dl <= 0.15 * p.Height
                    : ds <= Math.Max(2.0, 0.02 * p.Width) && dl <= Math.Max(2.0, 0.02 * p.Height);
                if (!ok) continue;
                double score = ds / p.Width + dl / p.Height;
                if (score < bestScore) { bestScore = score; best = p; }
            }
            if (best == null) return none;
            return new PaperMatch { Matched = true, Name = best.Name, Width = best.Width, Height = best.Height };
        }

        /// <summary>Portrait size of a catalogue name ("A3", "ISO A3", "A1+1/4"), or false.</summary>
        public static bool TryGetSize(string name, out double widthMm, out double heightMm)
        {
            widthMm = 0;
            heightMm = 0;
            if (TextUtil.IsBlank(name)) return false;
            string n = name.Replace(" ", "").Replace("_", "").ToUpperInvariant();
            if (n.StartsWith("ISO")) n = n.Substring(3);
            foreach (var p in Catalog())
            {
                if (!string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase)) continue;
                widthMm = p.Width;
                heightMm = p.Height;
                return true;
            }
            return false;
        }

        private static List<PaperMatch> Catalog()
        {
            if (_catalog != null) return _catalog;
            var list = new List<PaperMatch>();
            for (int i = 0; i < StandardNames.Length; i++)
                list.Add(new PaperMatch { Name = StandardNames[i], Width = StandardSizes[i, 0], Height = StandardSizes[i, 1] });
            for (int i = 0; i < 5; i++)
                for (int q = 1; q <= Quarters.Length; q++)
                    list.Add(new PaperMatch
                    {
                        Name = StandardNames[i] + "+" + Quarters[q - 1],
                        Width = StandardSizes[i, 0],
                        Height = Math.Round(StandardSizes[i, 1] * (1 + q / 4.0))
                    });
            _catalog = list;
            return list;
        }
    }

    /// <summary>Picks a device media name whose size matches a frame.</summary>
    public static class MediaPicker
    {
        /// <summary>
        /// Returns the listed media whose size (read from its name, or a catalogue name) is closest
        /// to the wanted long and short side, both sides within 2 % and never smaller than the need
        /// by more than 0.5 mm. Ties keep list order. Null when none fits.
        /// </summary>
        public static string Pick(IList<string> canonicalNames, double longSideMm, double shortSideMm)
        {
            if (canonicalNames == null || longSideMm <= 0 || shortSideMm <= 0) return null;
            string best = null;
            double bestScore = double.MaxValue;
            for (int i = 0; i < canonicalNames.Count; i++)
            {
                string name = canonicalNames[i];
                double w, h;
                if (!TryMediaSize(name, out w, out h)) continue;
                double l = Math.Max(w, h), s = Math.Min(w, h);
                if (l < longSideMm - 0.5 || s < shortSideMm - 0.5) continue;
                double dl = Math.Abs(l - longSideMm) / longSideMm, ds = Math.Abs(s - shortSideMm) / shortSideMm;
                if (dl > 0.02 || ds > 0.02) continue;
                if (dl + ds < bestScore) { bestScore = dl + ds; best = name; }
            }
            return best;
        }

        /// <summary>
        /// Size of a media name: the last two numbers of at least 10 (INCH names converted), else a
        /// catalogue name after dropping a "ns…:" prefix and orientation words.
        /// </summary>
        public static bool TryMediaSize(string name, out double w, out double h)
        {
            w = 0;
            h = 0;
            if (TextUtil.IsBlank(name)) return false;
            var nums = new List<double>();
            foreach (Match m in Regex.Matches(name, @"\d+(\.\d+)?"))
            {
                double v;
                if (double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 10) nums.Add(v);
            }
            if (nums.Count >= 2)
            {
                w = nums[nums.Count - 2];
                h = nums[nums.Count - 1];
                if (name.IndexOf("INCH", StringComparison.OrdinalIgnoreCase) >= 0) { w *= 25.4; h *= 25.4; }
                return true;
            }
            string n = name;
            int colon = n.IndexOf(':');
            if (colon >= 0) n = n.Substring(colon + 1);
            n = Regex.Replace(n, "(?i)landscape|portrait|横向|纵向|full_?bleed|expand", "");
            return PaperCatalog.TryGetSize(n.Trim(' ', '_', '(', ')'), out w, out h);
        }
    }

    /// <summary>Which way the paper lies for a sheet.</summary>
    public static class PlotOrientation
    {
        /// <summary>The sheet's own mode when overridden, else the scheme's (Auto without a scheme).</summary>
        public static OrientationMode Effective(PlotSheet sheet, PlotScheme scheme)
        {
            if (sheet != null && sheet.OrientationOverridden) return sheet.Orientation;
            return scheme != null ? scheme.Orientation : OrientationMode.Auto;
        }

        /// <summary>A frame at least as wide as high (a square counts) is landscape; null is landscape.</summary>
        public static bool FrameIsLandscape(PlotSheet sheet)
        {
            if (sheet == null) return true;
            double w = Math.Abs(sheet.WorldWidth), h = Math.Abs(sheet.WorldHeight);
            if (w <= 0 || h <= 0)
            {
                w = Math.Abs(sheet.WidthMm);
                h = Math.Abs(sheet.HeightMm);
            }
            return w >= h;
        }

        /// <summary>Landscape or Portrait as set; Auto follows the frame.</summary>
        public static bool WantLandscape(PlotSheet sheet, PlotScheme scheme)
        {
            OrientationMode mode = Effective(sheet, scheme);
            if (mode == OrientationMode.Landscape) return true;
            if (mode == OrientationMode.Portrait) return false;
            return FrameIsLandscape(sheet);
        }

        /// <summary>Turns a paper size so its long side lies the wanted way.</summary>
        public static void ApplyToPaperMm(PlotSheet sheet, PlotScheme scheme, ref double w, ref double h)
        {
            bool land = WantLandscape(sheet, scheme);
            if ((land && w < h) || (!land && w > h))
            {
                double t = w;
                w = h;
                h = t;
            }
        }
    }

    /// <summary>The scheme's page margin (AdvancedSettings.MarginMm), signed in mm.</summary>
    public static class PlotMargins
    {
        public static bool HasMargin(AdvancedSettings advanced)
        {
            return advanced != null && Math.Abs(advanced.MarginMm) > 1e-9;
        }

        /// <summary>The margin for a sheet; 0 without a scheme and for whole-layout sheets.</summary>
        public static double EffectiveMm(PlotScheme scheme, PlotSheet sheet)
        {
            if (scheme == null || scheme.Advanced == null) return 0;
            if (sheet != null && sheet.IsLayoutSheet) return 0;
            return scheme.Advanced.MarginMm;
        }

        /// <summary>A positive margin enlarges the paper needed by twice its size on each axis.</summary>
        public static void ApplyPositiveToPaper(double marginMm, ref double widthMm, ref double heightMm)
        {
            if (marginMm <= 0 || widthMm <= 0 || heightMm <= 0) return;
            widthMm += 2 * marginMm;
            heightMm += 2 * marginMm;
        }

        /// <summary>
        /// For a negative margin the usable area shrinks by twice its size per axis (at least 1 mm
        /// left); the multiplier is the larger of paper/usable, so a fixed scale still fits.
        /// </summary>
        public static double NegativeScaleMultiplier(double marginMm, double paperW, double paperH)
        {
            if (marginMm >= 0 || paperW <= 0 || paperH <= 0) return 1.0;
            double e = -marginMm;
            double uw = Math.Max(paperW - 2 * e, 1), uh = Math.Max(paperH - 2 * e, 1);
            return Math.Max(paperW / uw, paperH / uh);
        }
    }
}
