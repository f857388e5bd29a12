// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): the SCRIPT and -PLOT commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadLt
{
    /// <summary>
    /// Carries out the SCRIPT and -PLOT commands by reading typed answers through Host.ReadAnswer.
    /// Ask turns Enter into the prompt's default and Esc into null, and a null answer ends the
    /// command at any question. PlotCommand copies the chosen layout into a PlotSettings, and
    /// AskDetails fills it through the validator. Try collects every validator failure into one
    /// list. The plot is written only when that list is empty and the device needs an output file.
    /// </summary>
    internal static class Script
    {
        private const string Esc = "\u001b";

        /// <summary>SCRIPT: the file's text becomes typed input, read before anything else typed.</summary>
        internal static void ScriptCommand()
        {
            string path = Host.ReadAnswer("\nEnter script file name: ", false);
            if (path == Esc || path.Trim().Length == 0)
                return;
            path = path.Trim();
            if (Path.GetExtension(path).Length == 0)
                path += ".scr";
            if (!File.Exists(path))
            {
                Host.Write("\nCan't open file \"" + path + "\".");
                return;
            }
            Host.RunScript(File.ReadAllText(path));
        }

        /// <summary>
        /// -PLOT, command-line plotting. Detailed form (the one LtPlotScript writes): layout, device, paper, units,
        /// orientation, upside down, area (window corners), scale, offset, plot styles (+ table), lineweights,
        /// then one question for Model or three for a paper layout, the file name (file devices), save page
        /// setup, proceed. Invalid values are reported; the answers are still consumed and the plot is skipped.
        /// </summary>
        internal static void PlotCommand()
        {
            Document doc = CoreApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
                throw new InvalidOperationException("No drawing is open");
            Database db = doc.Database;
            var errors = new List<string>();
            var v = PlotSettingsValidator.Current;
            string a = Ask("\nDetailed plot configuration? [Yes/No] <No>: ", "N", false);
            if (a == null)
                return;
            bool detailed = Yes(a);
            string layoutName = Ask("\nEnter a layout name or [?] <" + db.CurrentLayoutName + ">: ", db.CurrentLayoutName, true);
            if (layoutName == null)
                return;
            Layout layout = null;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId id = LayoutManager.Current.GetLayoutId(layoutName);
                if (!id.IsNull)
                    layout = tr.GetObject(id, OpenMode.ForRead) as Layout;
                tr.Commit();
            }
            if (layout == null)
            {
                Host.Write("\nLayout \"" + layoutName + "\" not found.");
                return;
            }
            var ps = new PlotSettings(layout.ModelType);
            ps.CopyFrom(layout);
            // In this stub the page setup name is read and then dropped. AutoCAD applies the named
            // page setup to the plot.
            if (!detailed && Ask("\nEnter a page setup name <>: ", string.Empty, true) == null)
                return;
            string device = Ask("\nEnter an output device name or [?] <" + ps.PlotConfigurationName + ">: ", ps.PlotConfigurationName, true);
            if (device == null)
                return;
            Try(errors, () => v.SetPlotConfigurationName(ps, device, null));
            PlotDevice dev = PlotDevice.Find(ps.PlotConfigurationName);
            if (detailed && !AskDetails(ps, v, dev, errors))
                return;
            string output = null;
            if (dev == null || dev.Kind != PlotDeviceKind.None)
            {
                string def = Path.Combine(Path.GetDirectoryName(doc.Name), Path.GetFileNameWithoutExtension(doc.Name) + "-" + layout.LayoutName + PlotOutput.Extension(dev == null ? PlotDeviceKind.Pdf : dev.Kind));
                output = Ask("\nEnter file name <" + def + ">: ", def, true);
                if (output == null)
                    return;
                output = Path.GetFullPath(output.Trim());
            }
            a = Ask("\nSave changes to page setup [Yes/No]? <N>: ", "N", false);
            if (a == null)
                return;
            bool save = Yes(a);
            a = Ask("\nProceed with plot [Yes/No] <Y>: ", "Y", false);
            if (a == null || !Yes(a))
                return;
            if (errors.Count > 0)
            {
                Host.Write("\n; error: " + string.Join("; ", errors.ToArray()) + "\nPlot not written.");
                return;
            }
            if (save)
            {
                layout.UpgradeOpen();
                layout.CopyFrom(ps);
            }
            if (output == null)
            {
                Host.Write("\nNo plot device: nothing plotted.");
                return;
            }
            PlotOutput.Plot(db, layout, ps, output);
        }

        private static bool AskDetails(PlotSettings ps, PlotSettingsValidator v, PlotDevice dev, List<string> errors)
        {
            string a = Ask("\nEnter paper size or [?] <" + ps.CanonicalMediaName + ">: ", string.Empty, true);
            if (a == null)
                return false;
            // A paper name the device does not have (e.g. a bare "A4") keeps the current paper; the plot goes on.
            if (a.Trim().Length > 0 && dev != null && dev.FindMedia(a.Trim()) == null)
                Host.Write("\nPaper size \"" + a.Trim() + "\" not found; the current paper is kept.");
            else if (a.Trim().Length > 0)
                Try(errors, () => v.SetCanonicalMediaName(ps, a.Trim()));
            if ((a = Ask("\nEnter paper units [Inches/Millimeters] <Millimeters>: ", "M", false)) == null)
                return false;
            if (dev == null || !dev.IsRaster)
                Try(errors, () => v.SetPlotPaperUnits(ps, a.StartsWith("I", StringComparison.OrdinalIgnoreCase) ? PlotPaperUnit.Inches : PlotPaperUnit.Millimeters));
            if ((a = Ask("\nEnter drawing orientation [Portrait/Landscape] <Landscape>: ", "L", false)) == null)
                return false;
            bool landscape = !a.StartsWith("P", StringComparison.OrdinalIgnoreCase);
            string upside = Ask("\nPlot upside down? [Yes/No] <No>: ", "N", false);
            if (upside == null)
                return false;
            bool portraitPaper = ps.PlotPaperSize.X < ps.PlotPaperSize.Y;
            int quarter = (landscape == portraitPaper ? 1 : 0) + (Yes(upside) ? 2 : 0);
            Try(errors, () => v.SetPlotRotation(ps, (PlotRotation)quarter));
            string area = Ask(ps.ModelType
                ? "\nEnter plot area [Display/Extents/Limits/View/Window] <Display>: "
                : "\nEnter plot area [Display/Extents/Layout/View/Window] <Layout>: ", ps.ModelType ? "D" : "L", false);
            if (area == null)
                return false;
            if (area.StartsWith("W", StringComparison.OrdinalIgnoreCase))
            {
                Point3d p1, p2;
                if (!AskPoint("\nEnter lower left corner of window <0,0>: ", out p1, errors) || !AskPoint("\nEnter upper right corner of window: ", out p2, errors))
                    return false;
                Try(errors, () => v.SetPlotWindowArea(ps, new Extents2d(p1.X, p1.Y, p2.X, p2.Y)));
                Try(errors, () => v.SetPlotType(ps, PlotType.Window));
            }
            else
            {
                PlotType t = area.StartsWith("E", StringComparison.OrdinalIgnoreCase) ? PlotType.Extents
                    : area.StartsWith("La", StringComparison.OrdinalIgnoreCase) || (!ps.ModelType && area.Trim().ToUpperInvariant() == "L") ? PlotType.Layout
                    : area.StartsWith("L", StringComparison.OrdinalIgnoreCase) ? PlotType.Limits : PlotType.Display;
                Try(errors, () => v.SetPlotType(ps, t));
            }
            if ((a = Ask("\nEnter plot scale (Plotted Millimeters=Drawing Units) or [Fit] <Fit>: ", "F", false)) == null)
                return false;
            string[] ratio = a.Split('=', ':');
            double num, den;
            if (ratio.Length == 2 && double.TryParse(ratio[0], NumberStyles.Float, CultureInfo.InvariantCulture, out num)
                && double.TryParse(ratio[1], NumberStyles.Float, CultureInfo.InvariantCulture, out den))
            {
                Try(errors, () => v.SetUseStandardScale(ps, false));
                Try(errors, () => v.SetCustomPrintScale(ps, new CustomScale(num, den)));
            }
            else
            {
                Try(errors, () => v.SetUseStandardScale(ps, true));
                Try(errors, () => v.SetStdScaleType(ps, StdScaleType.ScaleToFit));
            }
            if ((a = Ask("\nEnter plot offset (x,y) or [Center] <0.00,0.00>: ", "0,0", false)) == null)
                return false;
            Point3d origin;
            if (Editor.TryParsePoint(a, new Point3d(), out origin))
            {
                Try(errors, () => v.SetPlotCentered(ps, false));
                Try(errors, () => v.SetPlotOrigin(ps, new Point2d(origin.X, origin.Y)));
            }
            else
            {
                Try(errors, () => v.SetPlotCentered(ps, true));
            }
            if ((a = Ask("\nPlot with plot styles? [Yes/No] <Yes>: ", "Y", false)) == null)
                return false;
            ps.PlotPlotStyles = Yes(a);
            if (ps.PlotPlotStyles)
            {
                if ((a = Ask("\nEnter plot style table name or [?] (enter . for none) <" + ps.CurrentStyleSheet + ">: ", string.Empty, true)) == null)
                    return false;
                if (a.Trim().Length > 0 && a.Trim() != ".")
                    Try(errors, () => v.SetCurrentStyleSheet(ps, a.Trim()));
            }
            if ((a = Ask("\nPlot with lineweights? [Yes/No] <Yes>: ", "Y", false)) == null)
                return false;
            ps.PrintLineweights = Yes(a);
            string[] rest = ps.ModelType
                ? new[] { "\nRemove hidden lines? [Yes/No] <No>: " }
                : new[] { "\nScale lineweights with plot scale? [Yes/No] <No>: ", "\nPlot paper space first? [Yes/No] <No>: ", "\nHide paperspace objects? [Yes/No] <No>: " };
            // These last answers are read and dropped in this stub, apart from a null for Esc.
            // AutoCAD applies them to the plot settings.
            foreach (string q in rest)
            {
                if (Ask(q, "N", false) == null)
                    return false;
            }
            return true;
        }

        /// <summary>The answer, the default for Enter, or null for Esc.</summary>
        private static string Ask(string prompt, string def, bool allowSpaces)
        {
            string a = Host.ReadAnswer(prompt, allowSpaces);
            if (a == Esc)
                return null;
            return a.Length == 0 ? def : a;
        }

        private static bool AskPoint(string prompt, out Point3d p, List<string> errors)
        {
            p = new Point3d();
            string a = Ask(prompt, "0,0", false);
            if (a == null)
                return false;
            if (!Editor.TryParsePoint(a, new Point3d(), out p))
                errors.Add("invalid point " + a);
            return true;
        }

        private static bool Yes(string a)
        {
            return a.StartsWith("Y", StringComparison.OrdinalIgnoreCase);
        }

        private static void Try(List<string> errors, Action step)
        {
            try
            {
                step();
            }
            catch (System.Exception ex)
            {
                errors.Add(ex.Message);
            }
        }
    }
}
