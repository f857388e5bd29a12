// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): the page-setup validator and host services.
using System;
using System.Collections.Specialized;
using System.IO;
using AcadLt;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Changes PlotSettings against the installed plotters (Host.RootFolder/Plotters) and style tables.</summary>
    public class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        /// <summary>
        /// Lists "None" plus the .pc3 files in the Plotters folder, sorted without regard to case;
        /// AutoCAD's list also includes the system printers.
        /// </summary>
        public StringCollection GetPlotDeviceList()
        {
            StringCollection list = new StringCollection { "None" };
            string[] files = Directory.GetFiles(PlotterFiles.PlottersFolder, "*.pc3");
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string f in files)
            {
                list.Add(Path.GetFileName(f));
            }
            return list;
        }

        public StringCollection GetPlotStyleSheetList()
        {
            StringCollection list = new StringCollection();
            list.AddRange(PlotterFiles.StyleSheets().ToArray());
            return list;
        }

        /// <summary>Sets the device; media null keeps the current medium when the device has it, else its first one.</summary>
        public void SetPlotConfigurationName(PlotSettings s, string device, string media)
        {
            PlotDevice d = Device(device);
            PlotMedia m = media == null ? d.FindMedia(s.CanonicalMediaName) ?? (d.Media.Count > 0 ? d.Media[0] : null) : d.FindMedia(media);
            if (media != null && m == null)
            {
                throw new ArgumentException("Media \"" + media + "\" is not available on " + d.Name);
            }
            s.PlotConfigurationName = d.Name;
            Apply(s, d, m);
        }

        /// <summary>Re-reads the device's configuration and refreshes the medium size and margins.</summary>
        public void RefreshLists(PlotSettings s)
        {
            PlotDevice d = PlotDevice.Find(s.PlotConfigurationName);
            if (d != null && d.FindMedia(s.CanonicalMediaName) is PlotMedia m)
            {
                Apply(s, d, m);
            }
        }

        public StringCollection GetCanonicalMediaNameList(PlotSettings s)
        {
            StringCollection list = new StringCollection();
            PlotDevice d = PlotDevice.Find(s.PlotConfigurationName);
            if (d != null)
            {
                foreach (PlotMedia m in d.Media)
                {
                    list.Add(m.CanonicalName);
                }
            }
            return list;
        }

        public string GetLocaleMediaName(PlotSettings s, string canonical)
        {
            PlotMedia m = Device(s.PlotConfigurationName).FindMedia(canonical);
            if (m == null)
            {
                throw new ArgumentException("Unknown media " + canonical);
            }
            return m.LocaleName;
        }

        public void SetCanonicalMediaName(PlotSettings s, string media)
        {
            PlotDevice d = Device(s.PlotConfigurationName);
            PlotMedia m = d.FindMedia(media);
            if (m == null)
            {
                throw new ArgumentException("Media \"" + media + "\" is not available on " + d.Name);
            }
            Apply(s, d, m);
        }

        public void SetPlotPaperUnits(PlotSettings s, PlotPaperUnit units)
        {
            s.PlotPaperUnits = units;
        }

        public void SetPlotType(PlotSettings s, PlotType type)
        {
            if (type == PlotType.Layout && s.ModelType)
            {
                throw new ArgumentException("Model space cannot be plotted as a layout");
            }
            s.PlotType = type;
        }

        public void SetPlotWindowArea(PlotSettings s, Extents2d window)
        {
            double x1 = Math.Min(window.MinPoint.X, window.MaxPoint.X), x2 = Math.Max(window.MinPoint.X, window.MaxPoint.X);
            double y1 = Math.Min(window.MinPoint.Y, window.MaxPoint.Y), y2 = Math.Max(window.MinPoint.Y, window.MaxPoint.Y);
            if (x2 - x1 <= 0 || y2 - y1 <= 0)
            {
                throw new ArgumentException("Plot window has no area");
            }
            s.PlotWindowArea = new Extents2d(x1, y1, x2, y2);
        }

        public void SetUseStandardScale(PlotSettings s, bool standard)
        {
            s.UseStandardScale = standard;
        }

        public void SetStdScaleType(PlotSettings s, StdScaleType type)
        {
            s.StdScaleType = type;
        }

        public void SetCustomPrintScale(PlotSettings s, CustomScale scale)
        {
            if (scale == null || scale.Numerator <= 0 || scale.Denominator <= 0)
            {
                throw new ArgumentException("Plot scale must be positive");
            }
            s.CustomPrintScale = scale;
            s.UseStandardScale = false;
        }

        public void SetPlotRotation(PlotSettings s, PlotRotation rotation)
        {
            s.PlotRotation = rotation;
        }

        public void SetPlotCentered(PlotSettings s, bool centered)
        {
            s.PlotCentered = centered;
        }

        public void SetPlotOrigin(PlotSettings s, Point2d origin)
        {
            s.PlotOrigin = origin;
        }

        public void SetCurrentStyleSheet(PlotSettings s, string name)
        {
            string found = null;
            foreach (string n in PlotterFiles.StyleSheets())
            {
                if (string.Equals(n, Path.GetFileName(name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    found = n;
                }
            }
            s.CurrentStyleSheet = found ?? throw new ArgumentException("Plot style table not found: " + name);
        }

        /// <summary>
        /// An unknown device raises ArgumentException in this stub, while AutoCAD's validator
        /// reports such input as an Autodesk.AutoCAD.Runtime.Exception with an ErrorStatus.
        /// </summary>
        internal static PlotDevice Device(string name)
        {
            return PlotDevice.Find(name) ?? throw new ArgumentException("Plot device not found: " + name);
        }

        private static void Apply(PlotSettings s, PlotDevice d, PlotMedia m)
        {
            s.CanonicalMediaName = m == null ? "" : m.CanonicalName;
            if (m != null)
            {
                s.PaperSizeMm = new Point2d(m.Width, m.Height);
                s.MarginsMm = new Extents2d(m.Left, m.Bottom, m.Right, m.Top);
                s.PlotPaperUnits = d.IsRaster ? PlotPaperUnit.Pixels
                    : m.CanonicalName.IndexOf("Inches", StringComparison.OrdinalIgnoreCase) >= 0 ? PlotPaperUnit.Inches : s.PlotPaperUnits == PlotPaperUnit.Pixels ? PlotPaperUnit.Millimeters : s.PlotPaperUnits;
            }
        }
    }

    public enum FindFileHint { Default = 0, FontFile = 1, CompiledShapeFile = 2, TrueTypeFontFile = 3, EmbeddedImageFile = 4, XRefDrawing = 5, PatternFile = 6 }

    /// <summary>Host services: the root folders (Host.RootFolder) and the support-path file search.</summary>
    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        public string RoamableRootFolder
        {
            get
            {
                PlotterFiles.EnsureSeeded();
                return Host.RootFolder;
            }
        }

        public string LocalRootFolder => RoamableRootFolder;

        /// <summary>
        /// Looks for the file as given, beside the drawing, then in the root folder's Fonts and Support folders,
        /// beside AcadLt.exe and in the system font folders. Throws FileNotFoundException when it is nowhere.
        /// </summary>
        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            string name = (fileName ?? "").Trim();
            if (name.Length == 0)
            {
                throw new FileNotFoundException("No file name");
            }
            string plain = Path.GetFileName(name.Replace('\\', '/'));
            string drawing = null;
            try
            {
                drawing = database == null ? null : Path.GetDirectoryName(database.Filename);
            }
            catch (Exception)
            {
            }
            string[] dirs = { drawing, Path.Combine(Host.RootFolder, "Fonts"), Path.Combine(Host.RootFolder, "Support"), Host.ExeDir,
                "/usr/share/fonts", "/usr/local/share/fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) };
            if (File.Exists(name))
            {
                return Path.GetFullPath(name);
            }
            foreach (string dir in dirs)
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    continue;
                }
                foreach (string f in Directory.GetFiles(dir, "*", dir.StartsWith("/usr") ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                {
                    string n = Path.GetFileName(f);
                    if (string.Equals(n, plain, StringComparison.OrdinalIgnoreCase)
                        || (Path.GetExtension(plain) == "" && string.Equals(Path.GetFileNameWithoutExtension(f), plain, StringComparison.OrdinalIgnoreCase)))
                    {
                        return f;
                    }
                }
            }
            // This stub reports a missing file as FileNotFoundException, while AutoCAD's FindFile
            // throws an Autodesk.AutoCAD.Runtime.Exception with ErrorStatus.FileNotFound.
            throw new FileNotFoundException("File not found on the support path: " + name, name);
        }
    }
}
