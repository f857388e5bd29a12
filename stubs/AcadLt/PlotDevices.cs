// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): plotter configuration files (.pc3/.pmp).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace AcadLt
{
    public enum PlotDeviceKind { None, Pdf, Dwf, Png, Jpg, Plt, Eps }

    /// <summary>One medium of a device. Sizes in mm (pixels on raster devices), margins left/bottom/right/top.</summary>
    public sealed class PlotMedia
    {
        public string CanonicalName;
        public string LocaleName;
        public double Width;
        public double Height;
        public double Left;
        public double Bottom;
        public double Right;
        public double Top;
    }

    /// <summary>
    /// A plotter read from its configuration file. The file is "PIAFILEVERSION_2.0,PC3VER1,compress\r\npmzlibcodec",
    /// 4 bytes, the raw and the compressed length (Int32 LE), then a zlib stream of ISO-8859-1 text made of
    /// nested "name{ ... }" blocks and "key=value" lines (string values start with a quote). Media come from the
    /// size/description blocks of the .pc3 and of the .pmp it names (user_defined_model_pathname/basename).
    /// </summary>
    public sealed class PlotDevice
    {
        public string Name;
        public string Path;
        public PlotDeviceKind Kind;
        public List<PlotMedia> Media = new List<PlotMedia>();
        public int BackColor = 0xFFFFFF;
        public bool ViewNewFile;

        public bool IsRaster => Kind == PlotDeviceKind.Png || Kind == PlotDeviceKind.Jpg;

        public static readonly PlotDevice None = new PlotDevice { Name = "None", Kind = PlotDeviceKind.None };

        /// <summary>Reads the named device from the Plotters folder (name as in the device list); null when absent.</summary>
        public static PlotDevice Find(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            name = name.Trim();
            if (string.Equals(name, "None", StringComparison.OrdinalIgnoreCase) || name == "无")
            {
                return None;
            }
            string folder = PlotterFiles.PlottersFolder;
            string file = null;
            foreach (string f in Directory.GetFiles(folder, "*.pc3"))
            {
                string n = System.IO.Path.GetFileName(f);
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(System.IO.Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(f, name, StringComparison.OrdinalIgnoreCase))
                {
                    file = f;
                    break;
                }
            }
            return file == null ? null : Load(file);
        }

        public static PlotDevice Load(string pc3Path)
        {
            PlotDevice d = new PlotDevice { Name = System.IO.Path.GetFileName(pc3Path), Path = pc3Path };
            string text = PlotterFiles.ReadText(File.ReadAllBytes(pc3Path));
            if (text == null)
            {
                throw new InvalidDataException("plotter configuration unreadable: " + d.Name);
            }
            Dictionary<string, string> meta = PlotterFiles.Fields(text);
            string driver = Get(meta, "driver_pathname").Replace('\\', '/');
            driver = driver.Substring(driver.LastIndexOf('/') + 1).ToLowerInvariant();
            string fmt = (Get(meta, "output_format") + " " + d.Name).ToLowerInvariant();
            if (driver.StartsWith("pdfplot") || (driver == "" && fmt.Contains("pdf")))
            {
                d.Kind = PlotDeviceKind.Pdf;
            }
            else if (driver.StartsWith("dwfplot") || (driver == "" && fmt.Contains("dwf")))
            {
                d.Kind = PlotDeviceKind.Dwf;
            }
            else if (driver.StartsWith("raster") || (driver == "" && (fmt.Contains("png") || fmt.Contains("jpg"))))
            {
                d.Kind = fmt.Contains("jpg") || fmt.Contains("jpeg") ? PlotDeviceKind.Jpg : PlotDeviceKind.Png;
            }
            else if (driver.StartsWith("hpgl") || (driver == "" && (fmt.Contains("hpgl") || fmt.Contains("plt"))))
            {
                d.Kind = PlotDeviceKind.Plt;
            }
            else if (driver.StartsWith("ps") || fmt.Contains("eps") || fmt.Contains("postscript"))
            {
                d.Kind = PlotDeviceKind.Eps;
            }
            else
            {
                throw new InvalidDataException("unknown plotter driver: " + d.Name);
            }
            int back;
            if (int.TryParse(PlotterFiles.CustomValue(text, "RASTER_RGB_Back_Color"), out back))
            {
                d.BackColor = back;
            }
            d.ViewNewFile = PlotterFiles.CustomValue(text, "View_New_File") == "TRUE";
            d.AddMedia(text);
            string pmp = Get(meta, "user_defined_model_pathname");
            string baseName = Get(meta, "user_defined_model_basename");
            if ((pmp == "" || !File.Exists(pmp)) && baseName != "")
            {
                pmp = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(pc3Path), "PMP Files"), baseName + ".pmp");
            }
            if (pmp != "" && File.Exists(pmp))
            {
                string pmpText = PlotterFiles.ReadText(File.ReadAllBytes(pmp));
                if (pmpText != null)
                {
                    d.AddMedia(pmpText);
                }
            }
            return d;
        }

        public PlotMedia FindMedia(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            name = name.Trim();
            return Media.Find(m => string.Equals(m.CanonicalName, name, StringComparison.OrdinalIgnoreCase))
                ?? Media.Find(m => string.Equals(m.LocaleName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds the media of the size/description blocks; a later entry of the same name replaces an earlier one.</summary>
        private void AddMedia(string text)
        {
            Dictionary<string, Dictionary<string, string>> sizes = PlotterFiles.Entries(text, "size");
            Dictionary<string, Dictionary<string, string>> descs = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            foreach (Dictionary<string, string> e in PlotterFiles.Entries(text, "description").Values)
            {
                descs[Get(e, "name")] = e;
            }
            foreach (Dictionary<string, string> e in sizes.Values)
            {
                Dictionary<string, string> desc;
                string name = Get(e, "name");
                if (name == "" || !descs.TryGetValue(Get(e, "media_description_name"), out desc))
                {
                    continue;
                }
                PlotMedia m = new PlotMedia { CanonicalName = name, LocaleName = Get(e, "localized_name") };
                if (m.LocaleName == "")
                {
                    m.LocaleName = name;
                }
                m.Width = Num(desc, "media_bounds_urx", 0);
                m.Height = Num(desc, "media_bounds_ury", 0);
                m.Left = Num(desc, "printable_bounds_llx", 0);
                m.Bottom = Num(desc, "printable_bounds_lly", 0);
                m.Right = m.Width - Num(desc, "printable_bounds_urx", m.Width);
                m.Top = m.Height - Num(desc, "printable_bounds_ury", m.Height);
                if (m.Width <= 0 || m.Height <= 0)
                {
                    continue;
                }
                Media.RemoveAll(x => string.Equals(x.CanonicalName, name, StringComparison.OrdinalIgnoreCase));
                Media.Add(m);
            }
        }

        private static string Get(Dictionary<string, string> d, string key)
        {
            string v;
            return d.TryGetValue(key, out v) ? v : "";
        }

        private static double Num(Dictionary<string, string> d, string key, double fallback)
        {
            double v;
            return double.TryParse(Get(d, key), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }
    }

    /// <summary>Reads, writes and seeds plotter configuration files, plot style tables and driver files.</summary>
    public static class PlotterFiles
    {
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private const string Header = "PIAFILEVERSION_2.0,PC3VER1,compress\r\npmzlibcodec";
        private static readonly object Gate = new object();
        private static string _seeded;

        /// <summary>Host.RootFolder/Plotters, seeded with the host's own plotters on first use.</summary>
        public static string PlottersFolder
        {
            get
            {
                EnsureSeeded();
                return Path.Combine(Host.RootFolder, "Plotters");
            }
        }

        public static string PlotStylesFolder
        {
            get
            {
                EnsureSeeded();
                return Path.Combine(Host.RootFolder, "Plot Styles");
            }
        }

        /// <summary>
        /// Writes the host's plotters (DWG To PDF, AutoCAD PDF (General Documentation), PublishToWeb PNG/JPG with their
        /// PMP Files seeds), the plot style tables and the Drv/*.hdi driver files into Host.RootFolder, keeping files
        /// that already exist.
        /// </summary>
        public static void EnsureSeeded()
        {
            string root = Host.RootFolder;
            lock (Gate)
            {
                if (_seeded == root)
                {
                    return;
                }
                string plotters = Path.Combine(root, "Plotters");
                string pmpDir = Path.Combine(plotters, "PMP Files");
                string drv = Path.Combine(root, "Drv");
                string styles = Path.Combine(root, "Plot Styles");
                Directory.CreateDirectory(pmpDir);
                Directory.CreateDirectory(drv);
                Directory.CreateDirectory(styles);
                foreach (string hdi in new[] { "pdfplot16.hdi", "dwfplot16.hdi", "raster16.hdi", "hpgl216.hdi", "ps16.hdi" })
                {
                    // Each driver here is a one-line text file, where AutoCAD's .hdi drivers are
                    // program libraries.
                    Keep(Path.Combine(drv, hdi), Encoding.ASCII.GetBytes("AcadLt stand-in plot driver " + hdi + "\r\n"));
                }
                foreach (string ctb in new[] { "monochrome.ctb", "acad.ctb", "Grayscale.ctb", "Screening 50%.ctb", "acad.stb", "monochrome.stb" })
                {
                    // The tables are packed with the PC3VER1 header of plotter files, where
                    // AutoCAD writes CTBVER1 or STBVER1 in that place. Each style holds only a
                    // name and a color, where AutoCAD's styles also carry lineweight, linetype,
                    // screening and other fields.
                    Keep(Path.Combine(styles, ctb), Pack(StyleTable(ctb)));
                }
                string pdf = Path.Combine(drv, "pdfplot16.hdi");
                string raster = Path.Combine(drv, "raster16.hdi");
                // Only these four plotters are seeded, where AutoCAD also installs DWF6 ePlot and
                // the other AutoCAD PDF configurations. The PDF devices offer only ISO A0-A4 and
                // ANSI A, where AutoCAD's DWG To PDF also lists ANSI B-E, ARCH and other sizes.
                Keep(Path.Combine(plotters, "DWG To PDF.pc3"), Pc3("DWG To PDF", pdf, "PDF", "", true, IsoMedia(5)));
                Keep(Path.Combine(plotters, "AutoCAD PDF (General Documentation).pc3"),
                    Pc3("AutoCAD PDF (General Documentation)", pdf, "PDF", "", true, IsoMedia(5)));
                foreach (string f in new[] { "PNG", "JPG" })
                {
                    string pmp = Path.Combine(pmpDir, "PublishToWeb " + f + ".pmp");
                    Keep(pmp, Pmp(pmp, "P_(800.00_x_600.00_MM)", 800, 600));
                    Keep(Path.Combine(plotters, "PublishToWeb " + f + ".pc3"), Pc3("PublishToWeb " + f, raster, f, pmp, false, RasterMedia()));
                }
                _seeded = root;
            }
        }

        /// <summary>
        /// Writes the plug-in's plotter templates (JALVONIA PDF/DWF/JPG/PNG/HPGL/EPS.pc3) into a folder. They name
        /// drivers under the Windows install folder, which VirtualPlotterDeploy rebinds to the host's Drv folder.
        /// </summary>
        public static void WriteTemplates(string dir)
        {
            Directory.CreateDirectory(dir);
            string drv = @"C:\Program Files\Autodesk\AutoCAD LT 2027\Drv\";
            File.WriteAllBytes(Path.Combine(dir, "JALVONIA PDF.pc3"), Pc3("JALVONIA PDF", drv + "pdfplot16.hdi", "PDF", "", false, IsoMedia(0)));
            File.WriteAllBytes(Path.Combine(dir, "JALVONIA DWF.pc3"), Pc3("JALVONIA DWF", drv + "dwfplot16.hdi", "DWF", "", false, IsoMedia(0)));
            File.WriteAllBytes(Path.Combine(dir, "JALVONIA PNG.pc3"), Pc3("JALVONIA PNG", drv + "raster16.hdi", "PNG", "", false, RasterMedia()));
            byte[] jpg = Pc3("JALVONIA JPG", drv + "raster16.hdi", "JPG", "", false, RasterMedia());
            File.WriteAllBytes(Path.Combine(dir, "JALVONIA JPG.pc3"), Pack(ReadText(jpg).Replace("value=16777215", "value=0")));
            File.WriteAllBytes(Path.Combine(dir, "JALVONIA HPGL.pc3"), Pc3("JALVONIA HPGL", drv + "hpgl216.hdi", "PLT", "", false, IsoMedia(5)));
            File.WriteAllBytes(Path.Combine(dir, "JALVONIA EPS.pc3"), Pc3("JALVONIA EPS", drv + "ps16.hdi", "EPS", "", false, IsoMedia(5)));
        }

        public static List<string> StyleSheets()
        {
            List<string> list = new List<string>();
            foreach (string f in Directory.GetFiles(PlotStylesFolder))
            {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext == ".ctb" || ext == ".stb")
                {
                    list.Add(Path.GetFileName(f));
                }
            }
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>The text of a configuration file, or null when it holds no zlib stream.</summary>
        public static string ReadText(byte[] file)
        {
            int idx = -1;
            for (int i = 12; i < file.Length - 1 && idx < 0; i++)
            {
                if (file[i] == 0x78 && (file[i + 1] == 0xda || file[i + 1] == 0x9c))
                {
                    idx = i;
                }
            }
            if (idx < 0)
            {
                return null;
            }
            try
            {
                using (MemoryStream input = new MemoryStream(file, idx + 2, file.Length - idx - 2))
                using (DeflateStream z = new DeflateStream(input, CompressionMode.Decompress))
                using (MemoryStream output = new MemoryStream())
                {
                    z.CopyTo(output);
                    return Latin1.GetString(output.ToArray());
                }
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        public static byte[] Pack(string text)
        {
            byte[] raw = Latin1.GetBytes(text);
            using (MemoryStream z = new MemoryStream())
            {
                z.WriteByte(0x78);
                z.WriteByte(0xda);
                using (DeflateStream d = new DeflateStream(z, CompressionMode.Compress, true))
                {
                    d.Write(raw, 0, raw.Length);
                }
                uint a = 1, b = 0;
                foreach (byte x in raw)
                {
                    a = (a + x) % 65521;
                    b = (b + a) % 65521;
                }
                uint adler = (b << 16) | a;
                for (int s = 24; s >= 0; s -= 8)
                {
                    z.WriteByte((byte)(adler >> s));
                }
                using (MemoryStream o = new MemoryStream())
                {
                    byte[] h = Encoding.ASCII.GetBytes(Header);
                    o.Write(h, 0, h.Length);
                    o.Write(BitConverter.GetBytes(adler), 0, 4);
                    o.Write(BitConverter.GetBytes(raw.Length), 0, 4);
                    o.Write(BitConverter.GetBytes((int)z.Length), 0, 4);
                    z.WriteTo(o);
                    return o.ToArray();
                }
            }
        }

        /// <summary>All key=value lines of the text (first occurrence wins), values without their leading quote.</summary>
        public static Dictionary<string, string> Fields(string text)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in text.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.TrimEnd().EndsWith("{"))
                {
                    string key = line.Substring(0, eq).Trim();
                    if (!d.ContainsKey(key))
                    {
                        d[key] = line.Substring(eq + 1).Trim().Trim('"');
                    }
                }
            }
            return d;
        }

        /// <summary>The numbered entries of every block named <paramref name="section"/>, keyed by number.</summary>
        public static Dictionary<string, Dictionary<string, string>> Entries(string text, string section)
        {
            Dictionary<string, Dictionary<string, string>> result = new Dictionary<string, Dictionary<string, string>>();
            List<string> path = new List<string>();
            Dictionary<string, string> current = null;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.EndsWith("{"))
                {
                    path.Add(line.Substring(0, line.Length - 1));
                    current = null;
                    if (path.Count >= 2 && path[path.Count - 2] == section)
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        result[path[path.Count - 1] + "#" + result.Count] = current;
                    }
                }
                else if (line == "}")
                {
                    if (path.Count > 0)
                    {
                        path.RemoveAt(path.Count - 1);
                    }
                    current = null;
                }
                else if (current != null && line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    current[line.Substring(0, eq)] = line.Substring(eq + 1).Trim('"');
                }
            }
            return result;
        }

        /// <summary>Value of a custom property written as name="X / value=V.</summary>
        public static string CustomValue(string text, string name)
        {
            int i = text.IndexOf("name=\"" + name + "\n", StringComparison.Ordinal);
            if (i < 0)
            {
                return null;
            }
            int v = text.IndexOf("value=", i, StringComparison.Ordinal);
            int end = v < 0 ? -1 : text.IndexOf('\n', v);
            return v < 0 ? null : text.Substring(v + 6, (end < 0 ? text.Length : end) - v - 6).Trim();
        }

        private static void Keep(string path, byte[] data)
        {
            if (!File.Exists(path))
            {
                File.WriteAllBytes(path, data);
            }
        }

        private static string F(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>ISO A0-A4 both ways and ANSI A, each with the given margin; canonical names like ISO_A4_(210.00_x_297.00_MM).</summary>
        private static List<PlotMedia> IsoMedia(double margin)
        {
            List<PlotMedia> list = new List<PlotMedia>();
            double[,] iso = { { 841, 1189 }, { 594, 841 }, { 420, 594 }, { 297, 420 }, { 210, 297 } };
            for (int i = 4; i >= 0; i--)
            {
                for (int turn = 0; turn < 2; turn++)
                {
                    double w = iso[i, turn], h = iso[i, 1 - turn];
                    list.Add(Medium("ISO_A" + i + "_(" + F(w) + "_x_" + F(h) + "_MM)", "ISO A" + i + " (" + F(w) + " x " + F(h) + " mm)", w, h, margin));
                    if (margin > 0)
                    {
                        list.Add(Medium("ISO_full_bleed_A" + i + "_(" + F(w) + "_x_" + F(h) + "_MM)", "ISO full bleed A" + i + " (" + F(w) + " x " + F(h) + " mm)", w, h, 0));
                    }
                }
            }
            list.Add(Medium("ANSI_A_(8.50_x_11.00_Inches)", "ANSI A (8.50 x 11.00 Inches)", 215.9, 279.4, margin));
            list.Add(Medium("ANSI_A_(11.00_x_8.50_Inches)", "ANSI A (11.00 x 8.50 Inches)", 279.4, 215.9, margin));
            return list;
        }

        /// <summary>Raster sizes in pixels; Sun_Hi-Res (1600 x 1280) is the device default.</summary>
        private static List<PlotMedia> RasterMedia()
        {
            List<PlotMedia> list = new List<PlotMedia>();
            list.Add(Medium("Sun_Hi-Res_(1600.00_x_1280.00_Pixels)", "Sun Hi-Res (1600.00 x 1280.00 Pixels)", 1600, 1280, 0));
            foreach (int[] p in new[] { new[] { 640, 480 }, new[] { 800, 600 }, new[] { 1024, 768 }, new[] { 1280, 1024 }, new[] { 1600, 1200 },
                new[] { 1920, 1080 }, new[] { 2048, 1536 }, new[] { 2560, 1600 }, new[] { 3200, 2400 }, new[] { 3840, 2160 } })
            {
                list.Add(Medium("UserDefinedRaster_(" + F(p[0]) + "_x_" + F(p[1]) + "_Pixels)", "(" + p[0] + " x " + p[1] + " Pixels)", p[0], p[1], 0));
            }
            return list;
        }

        private static PlotMedia Medium(string canonical, string locale, double w, double h, double margin)
        {
            return new PlotMedia { CanonicalName = canonical, LocaleName = locale, Width = w, Height = h, Left = margin, Bottom = margin, Right = margin, Top = margin };
        }

        /// <summary>The media blocks: " size{" with numbered entries and " description{" with their bounds.</summary>
        private static string MediaBlocks(List<PlotMedia> media, string indent)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(indent + "size{\n");
            for (int i = 0; i < media.Count; i++)
            {
                PlotMedia m = media[i];
                sb.Append(indent + " " + i + "{\n").Append(indent + "  caps_type=2\n")
                    .Append(indent + "  name=\"" + m.CanonicalName + "\n").Append(indent + "  localized_name=\"" + m.LocaleName + "\n")
                    .Append(indent + "  media_description_name=\"d_" + m.CanonicalName + "\n").Append(indent + "  media_group=15\n")
                    .Append(indent + "  landscape_mode=" + (m.Width >= m.Height ? "TRUE" : "FALSE") + "\n").Append(indent + " }\n");
            }
            sb.Append(indent + "}\n").Append(indent + "description{\n");
            for (int i = 0; i < media.Count; i++)
            {
                PlotMedia m = media[i];
                sb.Append(indent + " " + i + "{\n").Append(indent + "  caps_type=2\n").Append(indent + "  name=\"d_" + m.CanonicalName + "\n")
                    .Append(indent + "  media_bounds_urx=" + F(m.Width) + "\n").Append(indent + "  media_bounds_ury=" + F(m.Height) + "\n")
                    .Append(indent + "  printable_bounds_llx=" + F(m.Left) + "\n").Append(indent + "  printable_bounds_lly=" + F(m.Bottom) + "\n")
                    .Append(indent + "  printable_bounds_urx=" + F(m.Width - m.Right) + "\n").Append(indent + "  printable_bounds_ury=" + F(m.Height - m.Top) + "\n")
                    .Append(indent + "  printable_area=" + F((m.Width - m.Left - m.Right) * (m.Height - m.Bottom - m.Top)) + "\n")
                    .Append(indent + "  dimensional=TRUE\n").Append(indent + " }\n");
            }
            return sb.Append(indent + "}\n").ToString();
        }

        private static byte[] Pc3(string model, string driver, string format, string pmp, bool viewer, List<PlotMedia> media)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("meta{\n")
                .Append(" user_defined_model_pathname=\"" + pmp + "\n")
                .Append(" user_defined_model_basename=\"" + (pmp == "" ? "" : Path.GetFileNameWithoutExtension(pmp)) + "\n")
                .Append(" driver_pathname=\"" + driver + "\n")
                .Append(" driver_version=\"16.0.0 AcadLt stand-in\n")
                .Append(" driver_tag_line=\"" + format + " output driver of the AcadLt stand-in\n")
                .Append(" toolkit_version=1\n driver_type=2\n")
                .Append(" canonical_model_name=\"" + model + "\n localized_model_name=\"" + model + "\n")
                .Append(" output_format=" + format + "\n")
                .Append(" file_only=TRUE\n plot_to_file=TRUE\n")
                .Append(" udm_description=\"Plotter configuration written by the AcadLt stand-in for AutoCAD LT 2027\n")
                .Append(" platform=\"AcadLt\n locale=\"00000804\n}\n")
                .Append("io{\n type=2\n portname=\"FILE\n}\n")
                .Append("custom{\n 0{\n  name=\"View_New_File\n  value=" + (viewer ? "TRUE" : "FALSE") + "\n }\n")
                .Append(" 1{\n  name=\"RASTER_RGB_Back_Color\n  value=16777215\n }\n")
                .Append(" 2{\n  name=\"EPSF\n  value=" + (format == "EPS" ? "TRUE" : "FALSE") + "\n }\n}\n")
                .Append("mod{\n media{\n  abilities=\"500005500500505555000005550000\n")
                .Append(MediaBlocks(media, "  "))
                .Append(" }\n}\n");
            return Pack(sb.ToString());
        }

        private static byte[] Pmp(string path, string name, double w, double h)
        {
            List<PlotMedia> media = new List<PlotMedia> { Medium(name, name, w, h, 0) };
            string text = "meta{\n user_defined_model_pathname=\"" + path + "\n user_defined_model_basename=\""
                + Path.GetFileNameWithoutExtension(path) + "\n driver_pathname=\"\n toolkit_version=1\n}\n"
                + "mod{\n media{\n" + MediaBlocks(media, "  ") + " }\n}\n";
            return Pack(text);
        }

        private static string StyleTable(string name)
        {
            bool mono = name.StartsWith("monochrome", StringComparison.OrdinalIgnoreCase);
            StringBuilder sb = new StringBuilder("description=\"" + name + " (AcadLt stand-in)\nmonochrome=" + (mono ? "TRUE" : "FALSE") + "\nplot_style{\n");
            // An .stb gets the same 255 Color_n styles as a .ctb here, where AutoCAD's named plot
            // style tables hold styles by name, beginning with Normal.
            for (int i = 1; i <= 255; i++)
            {
                sb.Append(" " + (i - 1) + "{\n  name=\"Color_" + i + "\n  color=" + (mono ? "0" : "-1") + "\n }\n");
            }
            return sb.Append("}\n").ToString();
        }
    }
}
