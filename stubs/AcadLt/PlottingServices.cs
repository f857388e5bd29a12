// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): plot configuration, plot engines and progress.
using System;
using System.Collections.Specialized;
using System.IO;
using AcadLt;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum RefreshCode { All = 0, Devices = 1, StyleTables = 2 }
    public enum ProcessPlotState { NotPlotting = 0, ForegroundPlotting = 1, BackgroundPlotting = 2 }
    public enum MatchingPolicy { MatchDisabled = 0, MatchEnabled = 1, MatchEnabledCustom = 2, MatchEnabledTmpCustom = 3 }
    public enum PlotMessageIndex
    {
        DialogTitle = 0, CancelJobButtonMessage = 1, CancelSheetButtonMessage = 2, SheetSetProgressCaption = 3,
        SheetProgressCaption = 4, Status = 5, SheetName = 6, MessageCanceling = 7, MessageCancelingCurrent = 8
    }
    public enum PlotCancelStatus { NotCanceled = 0, CanceledByCaller = 1, CanceledByCancelAllButton = 2 }
    public enum SheetCancelStatus { NotCanceled = 0, CanceledByCaller = 1, CanceledByCancelAllButton = 2, CanceledByCancelSheetButton = 3 }

    public static class PlotConfigManager
    {
        public static PlotConfig CurrentConfig { get; private set; }

        /// <summary>Re-reads the Plotters folder (devices are always read from disk, so this re-seeds and checks it).</summary>
        public static void RefreshList(RefreshCode code)
        {
            // The refresh code is ignored in this stub, while AutoCAD refreshes only the device
            // list or the style-table list when that code names one of them.
            PlotterFiles.EnsureSeeded();
        }

        public static PlotConfig SetCurrentConfig(string deviceName)
        {
            CurrentConfig = new PlotConfig(PlotSettingsValidator.Device(deviceName));
            return CurrentConfig;
        }
    }

    public class PlotConfig
    {
        private PlotDevice _device;

        internal PlotConfig(PlotDevice device)
        {
            _device = device;
        }

        public string DeviceName => _device.Name;

        public void RefreshMediaNameList()
        {
            _device = PlotSettingsValidator.Device(_device.Name);
        }

        public StringCollection CanonicalMediaNames
        {
            get
            {
                StringCollection list = new StringCollection();
                foreach (PlotMedia m in _device.Media)
                {
                    list.Add(m.CanonicalName);
                }
                return list;
            }
        }
    }

    public static class PlotFactory
    {
        internal static PlotEngine Active;

        /// <summary>
        /// This stub never reports BackgroundPlotting, while AutoCAD does so while a background
        /// plot job runs.
        /// </summary>
        public static ProcessPlotState ProcessPlotState => Active == null ? ProcessPlotState.NotPlotting : ProcessPlotState.ForegroundPlotting;

        /// <summary>A preview engine; flags are accepted and ignored.</summary>
        public static PlotEngine CreatePreviewEngine(int flags)
        {
            return new PlotEngine(true);
        }

        public static PlotEngine CreatePublishEngine()
        {
            return new PlotEngine(false);
        }
    }

    public class PlotPageInfo
    {
    }

    public class PlotInfo
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
        /// <summary>The settings that will be plotted, set by PlotInfoValidator.Validate.</summary>
        public PlotSettings ValidatedSettings { get; internal set; }
    }

    public class PlotInfoValidator
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; } = MatchingPolicy.MatchEnabled;

        /// <summary>Checks layout, device, medium, window and scale; throws on the first problem.</summary>
        public void Validate(PlotInfo info)
        {
            // This stub raises its failures as InvalidOperationException with the error name at
            // the start of the message, while AutoCAD raises Autodesk.AutoCAD.Runtime.Exception
            // with the matching ErrorStatus.
            Layout layout = info.Layout.IsNull ? null : info.Layout.Database.GetObjectById(info.Layout) as Layout;
            if (layout == null)
            {
                throw new InvalidOperationException("eInvalidInput: PlotInfo.Layout is not a layout");
            }
            PlotSettings s = new PlotSettings(layout.ModelType);
            s.CopyFrom(info.OverrideSettings ?? layout);
            PlotDevice d = PlotDevice.Find(s.PlotConfigurationName);
            if (d == null || d.Kind == PlotDeviceKind.None)
            {
                throw new InvalidOperationException("eNoPlotter: " + s.PlotConfigurationName);
            }
            PlotMedia m = d.FindMedia(s.CanonicalMediaName);
            if (m == null)
            {
                if (MediaMatchingPolicy == MatchingPolicy.MatchDisabled || d.Media.Count == 0)
                {
                    throw new InvalidOperationException("eInvalidMedia: " + s.CanonicalMediaName);
                }
                m = Nearest(d, s.PaperSizeMm.X, s.PaperSizeMm.Y);
            }
            PlotSettingsValidator.Current.SetCanonicalMediaName(s, m.CanonicalName);
            if (s.PlotType == PlotType.Window && PlotOutput.Area(s.PlotWindowArea) <= 0)
            {
                throw new InvalidOperationException("eInvalidPlotArea: empty plot window");
            }
            if (s.PlotType == PlotType.Layout && s.ModelType)
            {
                throw new InvalidOperationException("eInvalidPlotArea: model space has no layout area");
            }
            if (!s.UseStandardScale && s.CustomPrintScale.ScaleFactor <= 0)
            {
                throw new InvalidOperationException("eInvalidScale");
            }
            info.ValidatedSettings = s;
        }

        private static PlotMedia Nearest(PlotDevice d, double w, double h)
        {
            PlotMedia best = d.Media[0];
            double bestScore = double.MaxValue;
            foreach (PlotMedia m in d.Media)
            {
                double score = Math.Min(Math.Abs(m.Width - w) + Math.Abs(m.Height - h), Math.Abs(m.Width - h) + Math.Abs(m.Height - w));
                if (score < bestScore)
                {
                    bestScore = score;
                    best = m;
                }
            }
            return best;
        }
    }

    /// <summary>
    /// One plot job: BeginPlot, BeginDocument, BeginPage, BeginGenerateGraphics, then the End calls. The page is
    /// produced at EndPage: a publish engine writes the file, a preview engine shows the page (PlotOutput.ShowPreview).
    /// </summary>
    public class PlotEngine
    {
        private readonly bool _preview;
        private int _step;
        private PlotInfo _info;
        private string _docName;
        private bool _toFile;
        private string _fileName;
        private bool _graphics;

        internal PlotEngine(bool preview)
        {
            _preview = preview;
        }

        public void BeginPlot(PlotProgressDialog progress, object parameters)
        {
            Step(0, 1);
            if (PlotFactory.Active != null)
            {
                throw new InvalidOperationException("eBackgroundPlotInProgress");
            }
            PlotFactory.Active = this;
        }

        public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            Step(1, 2);
            if (copies < 1)
            {
                throw new ArgumentException("copies must be at least 1");
            }
            if (!_preview && plotToFile && string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException("A file name is needed to plot to file");
            }
            // This stub keeps no copy count, so EndPage writes one sheet whatever copies says,
            // while AutoCAD plots the requested number of copies.
            _info = plotInfo;
            _docName = documentName;
            _toFile = plotToFile;
            _fileName = fileName;
        }

        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters)
        {
            Step(2, 3);
            _info = plotInfo ?? _info;
            if (_info.ValidatedSettings == null)
            {
                new PlotInfoValidator().Validate(_info);
            }
        }

        public void BeginGenerateGraphics(object parameters)
        {
            Step(3, 4);
            _graphics = true;
        }

        public void EndGenerateGraphics(object parameters)
        {
            Step(4, 5);
        }

        public void EndPage(object parameters)
        {
            Step(5, 6);
            Layout layout = (Layout)_info.Layout.Database.GetObjectById(_info.Layout);
            PlotSettings s = _info.ValidatedSettings;
            if (_preview)
            {
                PlotOutput.ShowPreview(layout.Database, layout, s);
                return;
            }
            string path = _toFile ? _fileName : DefaultOutput(layout, s);
            PlotOutput.Plot(layout.Database, layout, s, path);
        }

        public void EndDocument(object parameters)
        {
            Step(6, 7);
        }

        public void EndPlot(object parameters)
        {
            Step(7, 8);
            Release();
        }

        public void Destroy()
        {
            _step = 8;
            Release();
        }

        private void Release()
        {
            if (PlotFactory.Active == this)
            {
                PlotFactory.Active = null;
            }
        }

        private void Step(int expected, int next)
        {
            if (_step != expected)
            {
                throw new InvalidOperationException("ePlotEngine: call out of order (step " + _step + ", expected " + expected + ")");
            }
            _step = next;
        }

        /// <summary>Without plot-to-file the sheet goes beside the drawing as &lt;drawing&gt;-&lt;layout&gt;.&lt;ext&gt;.</summary>
        private string DefaultOutput(Layout layout, PlotSettings s)
        {
            string doc = string.IsNullOrEmpty(_docName) ? layout.Database.Filename : _docName;
            string dir = string.IsNullOrEmpty(doc) ? Directory.GetCurrentDirectory() : Path.GetDirectoryName(Path.GetFullPath(doc));
            return Path.Combine(dir, Path.GetFileNameWithoutExtension(doc) + "-" + layout.LayoutName
                + PlotOutput.Extension(PlotSettingsValidator.Device(s.PlotConfigurationName).Kind));
        }
    }

    /// <summary>The plot progress dialog; it keeps its state (no window is shown by the stand-in).</summary>
    public class PlotProgressDialog
    {
        private readonly string[] _messages = new string[9];

        public PlotProgressDialog(bool isPreview, int sheetCount, bool showCancelSheetButton)
        {
        }

        public int LowerPlotProgressRange { get; set; }
        public int UpperPlotProgressRange { get; set; } = 100;
        public int PlotProgressPos { get; set; }
        public int LowerSheetProgressRange { get; set; }
        public int UpperSheetProgressRange { get; set; } = 100;
        public int SheetProgressPos { get; set; }
        public bool IsVisible { get; set; }
        public PlotCancelStatus PlotCancelStatus { get; set; }
        public SheetCancelStatus SheetCancelStatus { get; set; }
        public bool IsSheetCancelled => SheetCancelStatus != SheetCancelStatus.NotCanceled || PlotCancelStatus != PlotCancelStatus.NotCanceled;

        public void set_PlotMsgString(PlotMessageIndex index, string text)
        {
            _messages[(int)index] = text;
        }

        /// <summary>Progress notifications: the stand-in shows no progress window, so they only move the positions.</summary>
        public void OnBeginPlot()
        {
            PlotProgressPos = LowerPlotProgressRange;
        }

        public void OnBeginSheet()
        {
            SheetProgressPos = LowerSheetProgressRange;
        }

        public void OnEndSheet()
        {
            SheetProgressPos = UpperSheetProgressRange;
        }

        public void OnEndPlot()
        {
            PlotProgressPos = UpperPlotProgressRange;
        }

        public void Destroy()
        {
            IsVisible = false;
        }
    }
}
