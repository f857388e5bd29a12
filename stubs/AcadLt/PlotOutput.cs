// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): plot output writers and the preview window.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace AcadLt
{
    /// <summary>A composed sheet: the medium (mm, pixels on raster devices), the clip box and the pieces in paper coordinates (y up).</summary>
    public sealed class PlotPage
    {
        public PlotDevice Device;
        public string Title;
        public double Width;
        public double Height;
        public double ClipX1, ClipY1, ClipX2, ClipY2;
        /// <summary>Paper units per drawing unit.</summary>
        public double Scale;
        public string StyleSheet;
        public List<DrawItem> Items = new List<DrawItem>();
    }

    public static class PlotOutput
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The page shown by the last preview (kept for tests, which run without a window).</summary>
        public static Bitmap LastPreview { get; private set; }
        public static string LastOutputPath { get; private set; }
        /// <summary>False keeps previews off screen even with a main window (env ACADLT_NO_PREVIEW_WINDOW set).</summary>
        public static bool PreviewWindows = Environment.GetEnvironmentVariable("ACADLT_NO_PREVIEW_WINDOW") == null;

        /// <summary>Plots the layout with the settings to a file in the device's format (PDF, PNG, JPG, PLT, EPS, DWF).</summary>
        public static void Plot(Database db, Layout layout, PlotSettings settings, string outputPath)
        {
            PlotPage sheet = Compose(db, layout, settings);
            string dir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
            Directory.CreateDirectory(dir);
            switch (sheet.Device.Kind)
            {
                case PlotDeviceKind.Pdf:
                    WritePdf(sheet, outputPath);
                    break;
                case PlotDeviceKind.Png:
                case PlotDeviceKind.Jpg:
                    using (Bitmap bmp = Render(sheet, 1.0))
                    {
                        bmp.Save(outputPath, sheet.Device.Kind == PlotDeviceKind.Png ? ImageFormat.Png : ImageFormat.Jpeg);
                    }
                    break;
                case PlotDeviceKind.Plt:
                    File.WriteAllText(outputPath, Hpgl(sheet), Encoding.ASCII);
                    break;
                case PlotDeviceKind.Eps:
                    File.WriteAllText(outputPath, Eps(sheet), Encoding.ASCII);
                    break;
                case PlotDeviceKind.Dwf:
                    File.WriteAllText(outputPath, Dwf(sheet), new UTF8Encoding(false));
                    break;
                default:
                    throw new InvalidOperationException("eNoPlotter: nothing to plot to");
            }
            LastOutputPath = outputPath;
            Host.Write("\nPlot written to " + outputPath + "\n");
        }

        /// <summary>Renders the page; with a visible main window it is shown in a modal preview window (closing ends the preview).</summary>
        public static void ShowPreview(Database db, Layout layout, PlotSettings settings)
        {
            PlotPage sheet = Compose(db, layout, settings);
            double pxPerUnit = Math.Min(sheet.Device.IsRaster ? 1.0 : 4.0, 2000 / Math.Max(sheet.Width, sheet.Height));
            LastPreview?.Dispose();
            LastPreview = Render(sheet, pxPerUnit);
            Extents2d w = settings.PlotWindowArea;
            Host.Write(string.Format(Inv, "\nPreview of {0}, window {1:0.##},{2:0.##} - {3:0.##},{4:0.##}\n", layout.LayoutName, w.MinPoint.X, w.MinPoint.Y, w.MaxPoint.X, w.MaxPoint.Y));
            Form owner = Host.MainWindow;
            if (!PreviewWindows || owner == null || owner.IsDisposed || !owner.Visible)
            {
                return;
            }
            using (Form form = new Form())
            {
                form.Text = "Plot Preview - " + layout.LayoutName + " (" + settings.CanonicalMediaName + ")";
                form.Size = new Size(1000, 760);
                form.StartPosition = FormStartPosition.CenterParent;
                form.KeyPreview = true;
                // The preview shows a fixed picture that only scales with the window and closes on
                // a key. AutoCAD's full plot preview also lets you zoom and pan in real time.
                form.Controls.Add(new PictureBox { Dock = DockStyle.Fill, Image = LastPreview, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Gray });
                form.KeyDown += (s, e) =>
                {
                    if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
                    {
                        form.Close();
                    }
                };
                Host.Write("\nPress ESC or ENTER to exit, or close the preview window.\n");
                form.ShowDialog(owner);
            }
        }

        public static string Extension(PlotDeviceKind kind)
        {
            switch (kind)
            {
                case PlotDeviceKind.Png: return ".png";
                case PlotDeviceKind.Jpg: return ".jpg";
                case PlotDeviceKind.Plt: return ".plt";
                case PlotDeviceKind.Eps: return ".eps";
                case PlotDeviceKind.Dwf: return ".dwf";
                default: return ".pdf";
            }
        }

        internal static double Area(Extents2d e)
        {
            return Math.Max(0, e.MaxPoint.X - e.MinPoint.X) * Math.Max(0, e.MaxPoint.Y - e.MinPoint.Y);
        }

        /// <summary>
        /// Places the plot area on the medium: printable box = medium less margins; the area (window, layout paper,
        /// or extents) is rotated by PlotRotation (counter-clockwise), scaled (fit or custom/standard scale),
        /// then centred in the printable box or put at PlotOrigin from its lower-left corner.
        /// </summary>
        public static PlotPage Compose(Database db, Layout layout, PlotSettings s)
        {
            PlotDevice device = PlotDevice.Find(s.PlotConfigurationName);
            if (device == null || device.Kind == PlotDeviceKind.None)
            {
                throw new InvalidOperationException("eNoPlotter: " + s.PlotConfigurationName);
            }
            PlotPage sheet = new PlotPage { Device = device, Title = layout.LayoutName, StyleSheet = s.CurrentStyleSheet ?? "" };
            sheet.Width = s.PaperSizeMm.X;
            sheet.Height = s.PaperSizeMm.Y;
            Extents2d m = s.MarginsMm;
            double px1 = m.MinPoint.X, py1 = m.MinPoint.Y, px2 = sheet.Width - m.MaxPoint.X, py2 = sheet.Height - m.MaxPoint.Y;
            ObjectId space = layout.BlockTableRecordId;
            double x1, y1, x2, y2;
            if (s.PlotType == PlotType.Window)
            {
                Extents2d w = s.PlotWindowArea;
                x1 = w.MinPoint.X; y1 = w.MinPoint.Y; x2 = w.MaxPoint.X; y2 = w.MaxPoint.Y;
            }
            else if (s.PlotType == PlotType.Layout && !layout.ModelType)
            {
                x1 = -px1; y1 = -py1; x2 = sheet.Width - px1; y2 = sheet.Height - py1;
            }
            else
            {
                // Display, Limits and View plots take the space extents here, unlike AutoCAD,
                // which plots the current display, the drawing limits or the named view for those
                // plot types.
                Extents3d? ext = db.SpaceExtents(space);
                Extents3d e = ext ?? new Extents3d(new Point3d(0, 0, 0), new Point3d(1, 1, 0));
                x1 = e.MinPoint.X; y1 = e.MinPoint.Y; x2 = e.MaxPoint.X; y2 = e.MaxPoint.Y;
            }
            double aw = Math.Max(x2 - x1, 1e-9), ah = Math.Max(y2 - y1, 1e-9);
            int quarter = (int)s.PlotRotation;
            bool turned = quarter % 2 == 1;
            double rw = turned ? ah : aw, rh = turned ? aw : ah;
            double unit = s.PlotPaperUnits == PlotPaperUnit.Inches ? 25.4 : 1.0;
            // In this stub, StdScaleType is only checked for ScaleToFit, so every other standard
            // scale plots at 1:1 (k = 1 mm, or 25.4 for inches, per drawing unit). AutoCAD applies
            // the chosen standard ratio instead, so a 1:2 scale gives half size there.
            double k = s.UseStandardScale && s.StdScaleType == StdScaleType.ScaleToFit
                ? Math.Min((px2 - px1) / rw, (py2 - py1) / rh)
                : s.UseStandardScale ? unit : s.CustomPrintScale.ScaleFactor * unit;
            sheet.Scale = k;
            double ox = s.PlotCentered ? px1 + (px2 - px1 - rw * k) / 2 : px1 + s.PlotOrigin.X * unit;
            double oy = s.PlotCentered ? py1 + (py2 - py1 - rh * k) / 2 : py1 + s.PlotOrigin.Y * unit;
            // The clip box is the placed area grown by one unit (so border strokes stay whole), kept on the page.
            sheet.ClipX1 = Math.Max(0, Math.Max(px1, ox) - 1);
            sheet.ClipY1 = Math.Max(0, Math.Max(py1, oy) - 1);
            sheet.ClipX2 = Math.Min(sheet.Width, Math.Min(px2, ox + rw * k) + 1);
            sheet.ClipY2 = Math.Min(sheet.Height, Math.Min(py2, oy + rh * k) + 1);
            foreach (DrawItem item in db.Draw(space, true))
            {
                Point3d[] pts = new Point3d[item.Points.Length];
                for (int i = 0; i < pts.Length; i++)
                {
                    double u = (item.Points[i].X - x1) * k, v = (item.Points[i].Y - y1) * k;
                    double W = aw * k, H = ah * k;
                    double qx = quarter == 0 ? u : quarter == 1 ? H - v : quarter == 2 ? W - u : v;
                    double qy = quarter == 0 ? v : quarter == 1 ? u : quarter == 2 ? H - v : W - u;
                    // A turned plot gives the page turned back (as preview and PDF viewers show it): x,y -> y, width - x.
                    pts[i] = turned ? new Point3d(oy + qy, sheet.Width - ox - qx, 0) : new Point3d(ox + qx, oy + qy, 0);
                }
                sheet.Items.Add(new DrawItem { Points = pts, Closed = item.Closed, Text = item.Text, Layer = item.Layer, ColorIndex = item.ColorIndex, Width = item.Width * k });
            }
            if (turned)
            {
                double w = sheet.Width, cx1 = sheet.ClipX1, cx2 = sheet.ClipX2;
                sheet.Width = sheet.Height;
                sheet.Height = w;
                sheet.ClipX1 = sheet.ClipY1;
                sheet.ClipX2 = sheet.ClipY2;
                sheet.ClipY1 = w - cx2;
                sheet.ClipY2 = w - cx1;
            }
            return sheet;
        }

        /// <summary>The colour of a piece under the plot style table (monochrome: black; grayscale: grey levels).</summary>
        private static Color Ink(PlotPage sheet, DrawItem item)
        {
            int[] table = { 0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0x000000, 0x808080, 0xC0C0C0 };
            int c = item.ColorIndex;
            // Only indices 0 to 9 come from a table in this stub. Any other index gets a colour
            // computed from the index, so index 10 gives RGB(170, 70, 170). AutoCAD instead gives
            // each of indices 1 to 255 its own fixed palette colour.
            int rgb = c >= 0 && c < table.Length ? table[c] : Color.FromArgb(0, (c * 37) % 200, (c * 67) % 200, (c * 97) % 200).ToArgb() & 0xFFFFFF;
            // Only the start of the style sheet's name is checked, and the table file itself is
            // never read. AutoCAD instead applies the per-colour pen settings stored in the CTB or
            // STB file, such as colour, lineweight and screening.
            string style = sheet.StyleSheet.ToLowerInvariant();
            if (style.StartsWith("monochrome"))
            {
                return Color.Black;
            }
            Color col = Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
            if (style.StartsWith("grayscale"))
            {
                int g = (int)(col.R * 0.3 + col.G * 0.59 + col.B * 0.11);
                return Color.FromArgb(g, g, g);
            }
            return col;
        }

        private static double TextHeight(DrawItem t) => Dist(t.Points[0], t.Points[3]);
        private static double TextAngle(DrawItem t) => Math.Atan2(t.Points[1].Y - t.Points[0].Y, t.Points[1].X - t.Points[0].X);
        private static double Dist(Point3d a, Point3d b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        /// <summary>The page as a bitmap with pxPerUnit pixels per paper unit (1 on raster devices: one pixel per unit).</summary>
        public static Bitmap Render(PlotPage sheet, double pxPerUnit)
        {
            int w = Math.Max(1, (int)Math.Round(sheet.Width * pxPerUnit)), h = Math.Max(1, (int)Math.Round(sheet.Height * pxPerUnit));
            Bitmap bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            int back = sheet.Device.IsRaster ? sheet.Device.BackColor : 0xFFFFFF;
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb((back >> 16) & 255, (back >> 8) & 255, back & 255));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.SetClip(new RectangleF((float)(sheet.ClipX1 * pxPerUnit), (float)(h - sheet.ClipY2 * pxPerUnit),
                    (float)((sheet.ClipX2 - sheet.ClipX1) * pxPerUnit), (float)((sheet.ClipY2 - sheet.ClipY1) * pxPerUnit)));
                Func<Point3d, PointF> at = p => new PointF((float)(p.X * pxPerUnit), (float)(h - p.Y * pxPerUnit));
                foreach (DrawItem item in sheet.Items)
                {
                    Color ink = Ink(sheet, item);
                    if (item.Text != null)
                    {
                        float size = (float)(TextHeight(item) * pxPerUnit);
                        if (size < 1 || item.Text.Length == 0)
                        {
                            continue;
                        }
                        GraphicsState state = g.Save();
                        PointF p = at(item.Points[0]);
                        g.TranslateTransform(p.X, p.Y);
                        g.RotateTransform((float)(-TextAngle(item) * 180 / Math.PI));
                        using (Font font = new Font(FontFamily.GenericSansSerif, size * 1.35f, GraphicsUnit.Pixel))
                        using (SolidBrush brush = new SolidBrush(ink))
                        {
                            g.DrawString(item.Text, font, brush, 0, -size * 1.35f, StringFormat.GenericTypographic);
                        }
                        g.Restore(state);
                        continue;
                    }
                    PointF[] pts = Array.ConvertAll(item.Points, p => at(p));
                    using (Pen pen = new Pen(ink, Math.Max(1f, (float)(item.Width * pxPerUnit))))
                    {
                        if (pts.Length == 1)
                        {
                            g.DrawRectangle(pen, pts[0].X, pts[0].Y, 0.5f, 0.5f);
                        }
                        else if (item.Closed && pts.Length > 2)
                        {
                            g.DrawPolygon(pen, pts);
                        }
                        else
                        {
                            g.DrawLines(pen, pts);
                        }
                    }
                }
            }
            return bmp;
        }

        private static void WritePdf(PlotPage sheet, string path)
        {
            bool fonts = Fonts.Ready();
            using (PdfDocument doc = new PdfDocument())
            {
                doc.Info.Title = sheet.Title;
                doc.Info.Creator = "AcadLt (AutoCAD LT 2027 stand-in) " + sheet.Device.Name;
                PdfPage page = doc.AddPage();
                page.Width = XUnit.FromMillimeter(sheet.Width);
                page.Height = XUnit.FromMillimeter(sheet.Height);
                double pt = 72 / 25.4, H = sheet.Height;
                using (XGraphics g = XGraphics.FromPdfPage(page))
                {
                    g.IntersectClip(new XRect(sheet.ClipX1 * pt, (H - sheet.ClipY2) * pt, (sheet.ClipX2 - sheet.ClipX1) * pt, (sheet.ClipY2 - sheet.ClipY1) * pt));
                    foreach (DrawItem item in sheet.Items)
                    {
                        Color c = Ink(sheet, item);
                        XColor ink = XColor.FromArgb(c.R, c.G, c.B);
                        if (item.Text != null)
                        {
                            double size = TextHeight(item) * pt * 1.35;
                            if (!fonts || size < 0.5 || item.Text.Length == 0)
                            {
                                continue;
                            }
                            XGraphicsState state = g.Save();
                            g.RotateAtTransform(-TextAngle(item) * 180 / Math.PI, new XPoint(item.Points[0].X * pt, (H - item.Points[0].Y) * pt));
                            g.DrawString(item.Text, new XFont("Arial", size), new XSolidBrush(ink), item.Points[0].X * pt, (H - item.Points[0].Y) * pt);
                            g.Restore(state);
                            continue;
                        }
                        XPoint[] pts = Array.ConvertAll(item.Points, p => new XPoint(p.X * pt, (H - p.Y) * pt));
                        XPen pen = new XPen(ink, Math.Max(0.25 * pt, item.Width * pt));
                        if (pts.Length == 1)
                        {
                            g.DrawRectangle(pen, pts[0].X, pts[0].Y, 0.2, 0.2);
                        }
                        else if (item.Closed && pts.Length > 2)
                        {
                            g.DrawPolygon(pen, pts);
                        }
                        else
                        {
                            g.DrawLines(pen, pts);
                        }
                    }
                }
                doc.Save(path);
            }
        }

        /// <summary>HP-GL/2 in plotter units of 0.025 mm, one pen per colour index.</summary>
        private static string Hpgl(PlotPage sheet)
        {
            StringBuilder sb = new StringBuilder("\u001b%-12345X\u001bE\u001b%0BBPIN;IN;CO\"" + Ascii(Describe(sheet)) + "\";PS" + U(sheet.Height) + "," + U(sheet.Width) + ";SP1;\n");
            foreach (DrawItem item in sheet.Items)
            {
                sb.Append("SP" + Math.Max(1, Math.Min(255, item.ColorIndex)) + ";");
                Point3d a = item.Points[0];
                if (item.Text != null)
                {
                    double ang = TextAngle(item), h = TextHeight(item) / 10;
                    sb.Append("PU" + U(a.X) + "," + U(a.Y) + ";DI" + F(Math.Cos(ang)) + "," + F(Math.Sin(ang)) + ";SI" + F(h * 0.7) + "," + F(h) + ";LB" + Ascii(item.Text) + "\u0003;\n");
                    continue;
                }
                sb.Append("PU" + U(a.X) + "," + U(a.Y) + ";PD");
                for (int i = 1; i <= item.Points.Length - (item.Closed ? 0 : 1); i++)
                {
                    Point3d p = item.Points[i % item.Points.Length];
                    sb.Append((i > 1 ? "," : "") + U(p.X) + "," + U(p.Y));
                }
                sb.Append(";\n");
            }
            return sb.Append("PU;SP0;PG;\u001b%0A\u001bE\u001b%-12345X").ToString();
        }

        private static string Eps(PlotPage sheet)
        {
            double pt = 72 / 25.4;
            StringBuilder sb = new StringBuilder("%!PS-Adobe-3.0 EPSF-3.0\n%%BoundingBox: 0 0 " + (int)Math.Ceiling(sheet.Width * pt) + " " + (int)Math.Ceiling(sheet.Height * pt)
                + "\n%%Title: " + Ascii(sheet.Title) + "\n%%Creator: AcadLt stand-in\n%%EndComments\ngsave\n" + F(pt) + " dup scale 0.25 setlinewidth 1 setlinejoin 1 setlinecap\n"
                + F(sheet.ClipX1) + " " + F(sheet.ClipY1) + " " + F(sheet.ClipX2 - sheet.ClipX1) + " " + F(sheet.ClipY2 - sheet.ClipY1) + " rectclip\n");
            foreach (DrawItem item in sheet.Items)
            {
                Color c = Ink(sheet, item);
                sb.Append(F(c.R / 255.0) + " " + F(c.G / 255.0) + " " + F(c.B / 255.0) + " setrgbcolor ");
                Point3d a = item.Points[0];
                if (item.Text != null)
                {
                    sb.Append("gsave " + F(a.X) + " " + F(a.Y) + " translate " + F(TextAngle(item) * 180 / Math.PI) + " rotate /Helvetica findfont "
                        + F(TextHeight(item) * 1.35) + " scalefont setfont 0 0 moveto (" + Ascii(item.Text).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") show grestore\n");
                    continue;
                }
                sb.Append(F(Math.Max(0.25, item.Width)) + " setlinewidth newpath " + F(a.X) + " " + F(a.Y) + " moveto");
                for (int i = 1; i < item.Points.Length; i++)
                {
                    sb.Append(" " + F(item.Points[i].X) + " " + F(item.Points[i].Y) + " lineto");
                }
                sb.Append(item.Closed ? " closepath stroke\n" : " stroke\n");
            }
            return sb.Append("grestore\nshowpage\n%%EOF\n").ToString();
        }

        /// <summary>A plain DWF-like text stream: header, page size, then one line per piece (L = polyline, T = text), in mm.</summary>
        private static string Dwf(PlotPage sheet)
        {
            StringBuilder sb = new StringBuilder("(DWF V06.00)\n(AcadLtPlot V1.0)\n(Title \"" + sheet.Title + "\")\n(Creator \"" + Describe(sheet) + "\")\n(Paper " + F(sheet.Width) + " " + F(sheet.Height) + " mm)\n(Clip "
                + F(sheet.ClipX1) + "," + F(sheet.ClipY1) + " " + F(sheet.ClipX2) + "," + F(sheet.ClipY2) + ")\n");
            foreach (DrawItem item in sheet.Items)
            {
                Color c = Ink(sheet, item);
                sb.Append(item.Text != null ? "T " : item.Closed ? "P " : "L ").Append("#" + (c.ToArgb() & 0xFFFFFF).ToString("X6"));
                foreach (Point3d p in item.Points)
                {
                    sb.Append(" " + F(p.X) + "," + F(p.Y));
                }
                sb.Append(item.Text != null ? " \"" + item.Text.Replace("\"", "'") + "\"\n" : "\n");
            }
            return sb.Append("(EndOfDWF)\n").ToString();
        }

        private static string F(double v) => v.ToString("0.####", Inv);
        private static string Describe(PlotPage p) => "AcadLt (AutoCAD LT 2027 stand-in) " + p.Device.Name + ", " + F(p.Width) + " x " + F(p.Height) + " mm, scale " + F(p.Scale);
        private static string U(double mm) => ((long)Math.Round(mm * 40)).ToString(Inv);

        private static string Ascii(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in s ?? "")
            {
                sb.Append(ch >= 32 && ch < 127 ? ch : '?');
            }
            return sb.ToString();
        }

        /// <summary>PDFsharp font resolver: every family maps to one TrueType file found on the machine (DejaVu Sans first).</summary>
        private sealed class Fonts : IFontResolver
        {
            private static byte[] _data;
            private static bool _tried;

            public static bool Ready()
            {
                if (!_tried)
                {
                    _tried = true;
                    try
                    {
                        string file = Find();
                        if (file != null && GlobalFontSettings.FontResolver == null)
                        {
                            _data = File.ReadAllBytes(file);
                            GlobalFontSettings.FontResolver = new Fonts();
                        }
                    }
                    catch (Exception)
                    {
                        _data = null;
                    }
                }
                return _data != null || GlobalFontSettings.FontResolver != null;
            }

            private static string Find()
            {
                foreach (string dir in new[] { "/usr/share/fonts", "/usr/local/share/fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) })
                {
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    {
                        continue;
                    }
                    string[] all = Directory.GetFiles(dir, "*.ttf", SearchOption.AllDirectories);
                    string pick = Array.Find(all, f => Path.GetFileName(f).Equals("DejaVuSans.ttf", StringComparison.OrdinalIgnoreCase))
                        ?? Array.Find(all, f => Path.GetFileName(f).Equals("arial.ttf", StringComparison.OrdinalIgnoreCase));
                    if (pick != null || all.Length > 0)
                    {
                        return pick ?? all[0];
                    }
                }
                return null;
            }

            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new FontResolverInfo("AcadLtPlotFont");

            public byte[] GetFont(string faceName) => _data;
        }
    }
}
