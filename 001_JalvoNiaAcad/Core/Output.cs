using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace JalvoNia.Core
{
    /// <summary>File output formats and the plotter devices that write them.</summary>
    public static class FileOutputDevices
    {
        /// <summary>The format the scheme writes (PDF without a scheme).</summary>
        public static FileOutputFormat FormatOf(PlotScheme scheme)
        {
            return scheme == null ? FileOutputFormat.Pdf : scheme.FileOutputFormat;
        }

        public static bool IsPdf(FileOutputFormat f)
        {
            return f == FileOutputFormat.Pdf;
        }

        public static bool IsRasterImage(FileOutputFormat f)
        {
            return f == FileOutputFormat.Jpg || f == FileOutputFormat.Png;
        }

        /// <summary>Only PDF output is checked for pages.</summary>
        public static bool NeedsPdfPageCheck(FileOutputFormat f)
        {
            return f == FileOutputFormat.Pdf;
        }

        public static string DisplayName(FileOutputFormat f)
        {
            return f.ToString().ToUpperInvariant();
        }

        /// <summary>File extension with its dot, e.g. ".pdf".</summary>
        public static string Extension(FileOutputFormat f)
        {
            return "." + f.ToString().ToLowerInvariant();
        }

        /// <summary>A PDF pc3 of the CAD's own PDF driver (DWG To PDF, AutoCAD PDF …, JALVONIA PDF); not Microsoft's.</summary>
        public static bool IsCadPdfPrinter(string device)
        {
            if (TextUtil.IsBlank(device) || Has(device, "Microsoft")) return false;
            return Has(device, "DWG To PDF") || Has(device, "AutoCAD PDF") || (Has(device, "pdf") && Has(device, ".pc3"));
        }

        /// <summary>An HPGL/PLT device.</summary>
        public static bool IsPltDevice(string device)
        {
            return !TextUtil.IsBlank(device) && (Has(device, "hpgl") || Has(device, "hp-gl") || Has(device, "plt"));
        }

        /// <summary>True when the device is in the list and writes the format.</summary>
        public static bool IsUsableForFormat(FileOutputFormat f, string device, IList<string> devices)
        {
            if (TextUtil.IsBlank(device) || devices == null) return false;
            bool listed = false;
            for (int i = 0; i < devices.Count && !listed; i++)
                listed = string.Equals(devices[i], device, StringComparison.OrdinalIgnoreCase);
            return listed && Writes(f, device);
        }

        /// <summary>
        /// Devices that must not plot to file: blank names, system printers (no .pc3) and the
        /// Microsoft/OneNote/fax/XPS drivers, which open their own save dialogs.
        /// </summary>
        public static bool IsUnsafeFilePlotDevice(string device)
        {
            if (TextUtil.IsBlank(device) || device == "无") return true;
            if (!Has(device, ".pc3")) return true;
            return Has(device, "Microsoft") || Has(device, "OneNote") || Has(device, "Fax") || Has(device, "XPS");
        }

        /// <summary>The JALVONIA device of the format if listed, then the CAD's own, then any listed device that writes it; null if none.</summary>
        public static string ResolveDevice(FileOutputFormat f, IList<string> devices)
        {
            if (devices == null) return null;
            string[] prefer;
            switch (f)
            {
                case FileOutputFormat.Plt: prefer = new[] { "JALVONIA HPGL.pc3" }; break;
                case FileOutputFormat.Eps: prefer = new[] { "JALVONIA EPS.pc3" }; break;
                case FileOutputFormat.Dwf: prefer = new[] { "JALVONIA DWF.pc3", "DWF6 ePlot.pc3" }; break;
                case FileOutputFormat.Jpg: prefer = new[] { "JALVONIA JPG.pc3", "PublishToWeb JPG.pc3" }; break;
                case FileOutputFormat.Png: prefer = new[] { "JALVONIA PNG.pc3", "PublishToWeb PNG.pc3" }; break;
                default: prefer = new[] { "AutoCAD PDF (General Documentation).pc3", "DWG To PDF.pc3", "JALVONIA PDF.pc3" }; break;
            }
            for (int p = 0; p < prefer.Length; p++)
                for (int i = 0; i < devices.Count; i++)
                    if (string.Equals(devices[i], prefer[p], StringComparison.OrdinalIgnoreCase)) return devices[i];
            for (int i = 0; i < devices.Count; i++)
                if (Writes(f, devices[i]) && !IsUnsafeFilePlotDevice(devices[i])
                    && (f == FileOutputFormat.Pdf || !IsCadPdfPrinter(devices[i]))) return devices[i];
            return null;
        }

        public static string PltEpsMissingMessage(FileOutputFormat f)
        {
            string name = f == FileOutputFormat.Eps ? "JALVONIA EPS.pc3" : "JALVONIA HPGL.pc3";
            return "没有可用于输出 " + DisplayName(f) + " 的绘图仪（" + name + "），请重新加载插件部署虚拟绘图仪，或在「添加绘图仪」里建一台";
        }

        /// <summary>
        /// Reads a custom size name such as "1189x841mm", "1600 × 1280 MM" or
        /// "P_(1189.00_x_841.00_MM)" (INCH names converted). Leaves the sizes unchanged on failure.
        /// </summary>
        public static bool TryParseCustomSize(string name, ref double widthMm, ref double heightMm)
        {
            if (TextUtil.IsBlank(name)) return false;
            var m = Regex.Match(name, @"(\d+(?:\.\d+)?)\s*_?\s*[xX×*]\s*_?\s*(\d+(?:\.\d+)?)\s*_?\s*(mm|inch(?:es)?|in|\))?", RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            double w, h;
            if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out w)
                || !double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out h)) return false;
            if (w <= 0 || h <= 0) return false;
            if (Has(name, "inch") || m.Groups[3].Value.Equals("in", StringComparison.OrdinalIgnoreCase)) { w *= 25.4; h *= 25.4; }
            else if (Has(name, "pixel")) return false;
            widthMm = w;
            heightMm = h;
            return true;
        }

        private static bool Writes(FileOutputFormat f, string device)
        {
            switch (f)
            {
                case FileOutputFormat.Plt: return IsPltDevice(device);
                case FileOutputFormat.Eps: return Has(device, "eps") || Has(device, "postscript");
                case FileOutputFormat.Dwf: return Has(device, "dwf");
                case FileOutputFormat.Jpg: return Has(device, "jpg") || Has(device, "jpeg");
                case FileOutputFormat.Png: return Has(device, "png");
                default: return Has(device, "pdf");
            }
        }

        internal static bool Has(string s, string part)
        {
            return s != null && s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// Paper for the JPG/PNG raster plotters. Their media size counts one pixel per "millimetre",
    /// so a wanted size in real mm at some DPI becomes a driver size of (mm / 25.4 × dpi) "mm",
    /// named P_(W.00_x_H.00_MM).
    /// </summary>
    public static class ImageRasterMedia
    {
        public static bool IsImageOutput(PlotScheme scheme)
        {
            return scheme != null && (scheme.FileOutputFormat == FileOutputFormat.Jpg || scheme.FileOutputFormat == FileOutputFormat.Png);
        }

        /// <summary>
        /// The picture size in real mm: a fixed paper of the sheet or scheme when it names a size,
        /// else the frame size (420×297 when unknown); a positive margin added; turned to the
        /// wanted orientation.
        /// </summary>
        public static void ResolveMillimeters(PlotSheet sheet, PlotScheme scheme, out double wMm, out double hMm)
        {
            wMm = sheet != null ? Math.Abs(sheet.WidthMm) : 0;
            hMm = sheet != null ? Math.Abs(sheet.HeightMm) : 0;
            string paper = null;
            if (sheet != null && sheet.MediaOverridden && sheet.MediaName != PlotScheme.AutoPaper) paper = sheet.MediaName;
            else if (scheme != null && scheme.PaperMode != PlotScheme.AutoPaper) paper = scheme.PaperMode;
            double pw = 0, ph = 0;
            if (!TextUtil.IsBlank(paper) && (FileOutputDevices.TryParseCustomSize(paper, ref pw, ref ph) || PaperCatalog.TryGetSize(paper, out pw, out ph)))
            {
                wMm = pw;
                hMm = ph;
            }
            if (wMm <= 0 || hMm <= 0)
            {
                wMm = 420;
                hMm = 297;
            }
            PlotMargins.ApplyPositiveToPaper(PlotMargins.EffectiveMm(scheme, sheet), ref wMm, ref hMm);
            PlotOrientation.ApplyToPaperMm(sheet, scheme, ref wMm, ref hMm);
        }

        /// <summary>Driver media size for the wanted pixels: whole pixels, at least 1 (dpi ≤ 0 = 300).</summary>
        public static void ScaleToDriverMillimeters(double rawW, double rawH, int dpi, out double driverW, out double driverH)
        {
            int px, py;
            ScaleToDriverPixels(rawW, rawH, dpi, out px, out py);
            driverW = px;
            driverH = py;
        }

        /// <summary>Pixels of the picture: round(mm / 25.4 × dpi), at least 1 (dpi ≤ 0 = 300).</summary>
        public static void ScaleToDriverPixels(double rawW, double rawH, int dpi, out int px, out int py)
        {
            if (dpi <= 0) dpi = 300;
            px = Math.Max(1, (int)Math.Round(Math.Abs(rawW) / 25.4 * dpi, MidpointRounding.AwayFromZero));
            py = Math.Max(1, (int)Math.Round(Math.Abs(rawH) / 25.4 * dpi, MidpointRounding.AwayFromZero));
        }

        /// <summary>P_(W_x_H_MM) with two decimals, invariant culture, e.g. P_(1600.00_x_1280.00_MM).</summary>
        public static string FormatCustomMmPaper(double w, double h)
        {
            return string.Format(CultureInfo.InvariantCulture, "P_({0:0.00}_x_{1:0.00}_MM)", w, h);
        }

        /// <summary>The PMP description name of a custom size; one per size.</summary>
        public static string FormatCustomMmDescription(double w, double h)
        {
            return string.Format(CultureInfo.InvariantCulture, "JALVONIA_{0:0.00}x{1:0.00}MM", w, h);
        }

        /// <summary>The raster paper name a sheet gets at the scheme's ImageDpi (300 when unset).</summary>
        public static string ResolveAutoRasterName(PlotSheet sheet, PlotScheme scheme)
        {
            double w, h, dw, dh;
            ResolveMillimeters(sheet, scheme, out w, out h);
            int dpi = scheme != null && scheme.Advanced != null && scheme.Advanced.ImageDpi > 0 ? scheme.Advanced.ImageDpi : 300;
            ScaleToDriverMillimeters(w, h, dpi, out dw, out dh);
            return FormatCustomMmPaper(dw, dh);
        }
    }
}
