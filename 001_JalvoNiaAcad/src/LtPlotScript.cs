/*
 * Plots on AutoCAD LT without the plot API by writing an AutoCAD script. The script holds one
 * positional -PLOT answer sequence per sheet and is queued with SCRIPT. PlotAll first picks the
 * output device (default, image plotter, PLT/EPS device) and turns off the PC3 viewer option. For
 * each sheet it then resolves layout, orientation, paper and a UCS window, and appends the answers
 * through AppendPlot. Sheets are marked as plotting once the script is queued; the plotting itself
 * happens after PlotAll returns. CancelIfBusy sends cancel keystrokes only while CMDACTIVE reports
 * a running command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using JalvoNia.Core;

namespace JalvoNia.Acad
{
    /// <summary>
    /// LT 无 API 打印：生成脚本逐张调用 -PLOT，再以 SCRIPT 一次批量出图。
    /// </summary>
    internal static class LtPlotScript
    {
        public static void PlotAll(Document doc, IList<PlotSheet> sheets, PlotScheme scheme, IPlotLog log)
        {
            if (doc == null)
                throw new InvalidOperationException("没有活动图纸");
            if (sheets == null || sheets.Count == 0 || scheme == null)
                throw new InvalidOperationException("打印参数无效");

            // Each variable has its own try, so one that cannot be set does not stop the others.
            // The script repeats FILEDIA and BACKGROUNDPLOT at its start.
            try { Application.SetSystemVariable("FILEDIA", 0); } catch (Exception) { }
            try { Application.SetSystemVariable("BACKGROUNDPLOT", 0); } catch (Exception) { }
            try { Application.SetSystemVariable("EXPERT", 5); } catch (Exception) { }
            try { Application.SetSystemVariable("CMDDIA", 0); } catch (Exception) { }

            // Later steps override earlier ones: image output replaces any device, and a
            // successful PLT/EPS preparation replaces that in turn.
            string device = TextUtil.IsBlank(scheme.DeviceName) ? "DWG To PDF.pc3" : scheme.DeviceName.Trim();
            if (device.IndexOf("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase) >= 0)
                device = "DWG To PDF.pc3";
            // The P_(…) raster sizes that ResolvePaper names are added only to the plug-in's own image plotters.
            if (ImageRasterMedia.IsImageOutput(scheme))
                device = scheme.FileOutputFormat == FileOutputFormat.Jpg ? VirtualPlotterDeploy.JpgPc3Name : VirtualPlotterDeploy.PngPc3Name;
            // PLT/EPS go through a device that writes them, as PlotRunner redirects; the scheme keeps its device.
            string kept = scheme.DeviceName;
            // The preparation call reports its chosen device through scheme.DeviceName. The
            // finally block restores the caller's value even if the call throws, so the scheme is
            // left as it was passed in.
            try { if (PlotRunner.PrepareSafePltEpsDevicePublic(scheme, log)) device = scheme.DeviceName; }
            finally { scheme.DeviceName = kept; }
            // This returns the same trimmed device name. Its effect is the edit it may make to the
            // matching PC3 file.
            device = Pc3AutoOpen.EnsureNoViewerOpen(device, log);

            string style = MapStyle(scheme);

            var sb = new StringBuilder();
            sb.AppendLine("FILEDIA");
            sb.AppendLine("0");
            sb.AppendLine("BACKGROUNDPLOT");
            sb.AppendLine("0");

            for (int i = 0; i < sheets.Count; i++)
            {
                PlotSheet sheet = sheets[i];
                if (sheet == null)
                    continue;

                // Output goes to a file for any PDF device even when PlotToFile is off. A stale
                // file at the target is deleted so the new plot does not meet an existing one.
                bool toFile = scheme.PlotToFile || scheme.IsPdfDevice();
                if (toFile && !TextUtil.IsBlank(sheet.OutputPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(sheet.OutputPath));
                    TryDelete(sheet.OutputPath);
                }

                // A layout preparation failure is only traced; the sheet is still written into the
                // script.
                try { PlotRunner.PrepareLayoutPublic(doc, sheet); }
                catch (Exception psEx) { PreviewTrace("lt-batch-prepare " + i + " " + psEx.Message); }

                string layoutName = sheet.IsModel ? "Model" : (TextUtil.IsBlank(sheet.LayoutName) ? "Model" : sheet.LayoutName);
                string orient = MapOrientation(sheet, scheme);
                string paper = ResolvePaper(sheet, scheme);

                Point2d p1, p2;
                // The sheet extents are WCS values, but window corners typed at the command line
                // are read in the current UCS, so they are converted here.
                WindowUcs(doc.Editor, sheet, out p1, out p2);
                string p1s = Fmt(p1.X) + "," + Fmt(p1.Y);
                string p2s = Fmt(p2.X) + "," + Fmt(p2.Y);

                if (log != null)
                    log.Info("LT 批脚本 " + (i + 1) + "/" + sheets.Count + " " + Path.GetFileName(sheet.OutputPath ?? layoutName) + " " + orient + (TextUtil.IsBlank(paper) ? string.Empty : " " + paper));
                // Passing null skips the output-path answer for sheets that are not plotted to a
                // file.
                AppendPlot(sb, layoutName, device, paper, orient, style, p1s, p2s, sheet.IsModel, toFile ? sheet.OutputPath : null);

                PreviewTrace("lt-batch-sheet " + (i + 1) + " paper=" + paper + " " + p1s + " .. " + p2s);
            }

            string dir = GetTrustedScriptDir();
            string scrPath = Path.Combine(dir, "jalvonia_lt_batch.scr");
            // Written without a byte-order mark, so the script's first line is FILEDIA alone.
            File.WriteAllText(scrPath, sb.ToString(), new UTF8Encoding(false));
            try { File.Copy(scrPath, @"D:\tmp\jalvonia_lt_batch.scr", true); } catch (Exception) { }
            PreviewTrace("lt-batch-script sheets=" + sheets.Count + " " + scrPath);

            // The string is queued rather than run now. Sheets are therefore set to Plotting
            // immediately, and PlotAll does not wait for or check the result.
            doc.SendStringToExecute("_.SCRIPT " + QuoteCmd(scrPath) + "\n", true, false, false);
            for (int i = 0; i < sheets.Count; i++)
            {
                if (sheets[i] != null)
                {
                    sheets[i].State = SheetState.Plotting;
                    sheets[i].Status = "批脚本出图中";
                }
            }
        }

        /// <summary>
        /// Two Ctrl+C characters cancel an active command and any prompt nested in it. When
        /// CMDACTIVE cannot be read, nothing is sent.
        /// </summary>
        public static void CancelIfBusy(Document doc)
        {
            try
            {
                if (!IsCommandBusy())
                    return;
                PreviewTrace("lt-plot-cancel-busy");
                if (doc != null)
                    doc.SendStringToExecute("\u0003\u0003", true, false, false);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Priority is: the image auto-media when output is a raster image, then a sheet's own
        /// override, then the scheme's paper mode. Values equal to AutoPaper or containing "psk:"
        /// are skipped. An empty result leaves the script's paper line blank, which accepts the
        /// current paper. For image output, the raster paper file is ensured before the name is
        /// used; the flag is true for PNG and false for JPG.
        /// </summary>
        private static string ResolvePaper(PlotSheet sheet, PlotScheme scheme)
        {
            if (ImageRasterMedia.IsImageOutput(scheme))
            {
                string imageMedia = PlotRunner.ResolveImageAutoMediaPublic(sheet, scheme);
                double w = 0, h = 0;
                if (FileOutputDevices.TryParseCustomSize(imageMedia, ref w, ref h))
                    RasterPaperFile.Ensure(scheme.FileOutputFormat != FileOutputFormat.Jpg, w, h);
                if (!TextUtil.IsBlank(imageMedia))
                    return imageMedia;
            }
            if (sheet != null && sheet.MediaOverridden
                && !TextUtil.IsBlank(sheet.MediaName)
                && sheet.MediaName != PlotScheme.AutoPaper
                && sheet.MediaName.IndexOf("psk:", StringComparison.OrdinalIgnoreCase) < 0)
                return sheet.MediaName;
            if (scheme != null && !TextUtil.IsBlank(scheme.PaperMode)
                && scheme.PaperMode != PlotScheme.AutoPaper
                && scheme.PaperMode.IndexOf("psk:", StringComparison.OrdinalIgnoreCase) < 0)
                return scheme.PaperMode;
            return string.Empty;
        }

        /// <summary>
        /// 写入一张图的 -PLOT 命令行应答序列；outputPath 为空时不应答输出文件。
        /// </summary>
        private static void AppendPlot(StringBuilder sb, string layoutName, string device, string paper, string orient, string style, string p1, string p2, bool isModel, string outputPath)
        {
            // Answers are positional and must follow the -PLOT prompt order exactly; inserting or
            // dropping one line shifts every later answer onto the wrong prompt.
            sb.AppendLine("-PLOT");
            sb.AppendLine("Y");
            sb.AppendLine(layoutName);
            sb.AppendLine(device);
            sb.AppendLine(paper ?? string.Empty);
            sb.AppendLine("M");
            sb.AppendLine(orient);
            sb.AppendLine("N");
            sb.AppendLine("W");
            sb.AppendLine(p1);
            sb.AppendLine(p2);
            sb.AppendLine("F");
            sb.AppendLine("C");
            sb.AppendLine("Y");
            sb.AppendLine(style);
            sb.AppendLine("Y");
            // Model space is asked one question here, while layouts are asked three, so the count
            // of N lines differs.
            if (isModel)
            {
                sb.AppendLine("N");
            }
            else
            {
                sb.AppendLine("N");
                sb.AppendLine("N");
                sb.AppendLine("N");
            }
            if (!TextUtil.IsBlank(outputPath))
                sb.AppendLine(outputPath);
            sb.AppendLine("N");
            sb.AppendLine("Y");
        }

        /// <summary>
        /// Prefers a lt-scripts folder beside the plug-in assembly, creating it if needed. If the
        /// assembly location is blank or the folder cannot be created, it falls back to a fixed
        /// folder.
        /// </summary>
        private static string GetTrustedScriptDir()
        {
            try
            {
                string asm = Path.GetDirectoryName(typeof(LtPlotScript).Assembly.Location);
                if (!TextUtil.IsBlank(asm))
                {
                    string local = Path.Combine(asm, "lt-scripts");
                    Directory.CreateDirectory(local);
                    return local;
                }
            }
            catch (Exception) { }

            string shared = Path.Combine(@"D:\CYDATRO\2027lt", "lt-scripts");
            Directory.CreateDirectory(shared);
            return shared;
        }

        /// <summary>
        /// A space ends input at the AutoCAD command line, so a path like C:\a b\x.scr is wrapped
        /// in quotes. Paths without spaces are returned unchanged, and null becomes an empty
        /// string.
        /// </summary>
        private static string QuoteCmd(string path)
        {
            if (path != null && path.IndexOf(' ') >= 0)
                return "\"" + path + "\"";
            return path ?? string.Empty;
        }

        /// <summary>
        /// Appends a millisecond-stamped line to a trace log. Every error is swallowed, so tracing
        /// cannot interrupt plotting.
        /// </summary>
        private static void PreviewTrace(string message)
        {
            try
            {
                Directory.CreateDirectory(@"D:\tmp");
                File.AppendAllText(Path.Combine(@"D:\tmp", "bplot-preview.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
            catch (Exception) { }
        }

        private static bool IsCommandBusy()
        {
            try
            {
                return Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE")) != 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (!TextUtil.IsBlank(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A blank name, ".", or a name containing DWF or Virtual Pens becomes monochrome.ctb; any
        /// other name is returned trimmed.
        /// </summary>
        private static string MapStyle(PlotScheme scheme)
        {
            string ss = scheme == null ? null : scheme.StyleSheet;
            if (TextUtil.IsBlank(ss) || ss.Trim() == ".")
                return "monochrome.ctb";
            ss = ss.Trim();
            if (ss.IndexOf("DWF", StringComparison.OrdinalIgnoreCase) >= 0 ||
                ss.IndexOf("Virtual Pens", StringComparison.OrdinalIgnoreCase) >= 0)
                return "monochrome.ctb";
            return ss;
        }

        /// <summary>
        /// If the orientation decision throws, the sheet is plotted landscape.
        /// </summary>
        private static string MapOrientation(PlotSheet sheet, PlotScheme scheme)
        {
            try
            {
                bool landscape = PlotOrientation.WantLandscape(sheet, scheme);
                return landscape ? "LANDSCAPE" : "PORTRAIT";
            }
            catch (Exception)
            {
                return "LANDSCAPE";
            }
        }

        /// <summary>
        /// All four corners are transformed because a rotated UCS turns the WCS box into a rotated
        /// quadrilateral, and its UCS bounding box is returned. For example, with the UCS rotated
        /// 90° about Z, WCS (0,0)-(10,5) maps to corners (0,0), (0,-10), (5,-10), (5,0), giving
        /// (0,-10)-(5,0).
        /// </summary>
        private static void WindowUcs(Editor editor, PlotSheet sheet, out Point2d min, out Point2d max)
        {
            Matrix3d ucs2wcs = editor.CurrentUserCoordinateSystem;
            Matrix3d wcs2ucs = ucs2wcs.Inverse();

            Point3d p1 = new Point3d(sheet.MinX, sheet.MinY, 0).TransformBy(wcs2ucs);
            Point3d p2 = new Point3d(sheet.MaxX, sheet.MinY, 0).TransformBy(wcs2ucs);
            Point3d p3 = new Point3d(sheet.MaxX, sheet.MaxY, 0).TransformBy(wcs2ucs);
            Point3d p4 = new Point3d(sheet.MinX, sheet.MaxY, 0).TransformBy(wcs2ucs);

            Point3d[] pts = new Point3d[] { p1, p2, p3, p4 };
            double minx = pts[0].X, miny = pts[0].Y, maxx = pts[0].X, maxy = pts[0].Y;
            for (int i = 1; i < pts.Length; i++)
            {
                minx = Math.Min(minx, pts[i].X);
                miny = Math.Min(miny, pts[i].Y);
                maxx = Math.Max(maxx, pts[i].X);
                maxy = Math.Max(maxy, pts[i].Y);
            }
            min = new Point2d(minx, miny);
            max = new Point2d(maxx, maxy);
        }

        /// <summary>
        /// Invariant culture keeps "." as the decimal point, because "," already separates X from Y
        /// in the script. Up to eight decimals are kept and trailing zeros are dropped: 3.0 gives
        /// "3" and 1/3 gives "0.33333333".
        /// </summary>
        private static string Fmt(double v)
        {
            return v.ToString("0.########", CultureInfo.InvariantCulture);
        }
    }
}
