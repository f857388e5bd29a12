using System.Collections.Generic;

namespace JalvoNia.Core
{
    /// <summary>Receives the plug-in's messages for one job.</summary>
    public interface IPlotLog
    {
        void Info(string message);
        void Error(string message);
    }

    /// <summary>Called once the LISP frame pick has ended; error is empty on success.</summary>
    public delegate void FrameSelectCompleted(bool ok, string error);

    /// <summary>
    /// What the forms may ask of the CAD host. The plug-in's AcadSession implements it, so the UI
    /// needs no AutoCAD reference.
    /// </summary>
    public interface ICadHost
    {
        bool TryGetCurrentLayoutPlotSetup(out string deviceName, out string mediaName, out string styleSheet, out bool centerPlot, out double offsetX, out double offsetY);
        bool TryGetNonPlanarViewWarning(out string warning);
        void SetPromptOwner(object window);
        string CurrentDrawingPath { get; }
        bool HasCurrentDrawing { get; }
        bool CurrentDrawingUsesNamedStyles { get; }
        IList<string> OpenDrawingPaths();
        IList<string> PlotDevices();
        IList<string> EnsureVirtualFilePlotters();
        void TryOpenAddPlotterWizard();
        IList<string> MediaNames(string device);
        IList<string> StyleSheetNames();
        void PromptScope(PlotJob job);
        bool TryPickBlockName(out string blockName);
        bool TryPickLayer(out string layerName);
        bool TryPickTitleSamples(RecognitionSettings settings);
        bool TryPickManualFrame(PlotJob job, IPlotLog log);
        void SelectFrames(PlotJob job, IPlotLog log, FrameSelectCompleted completed);
        void Recognize(PlotJob job, IPlotLog log);
        void Highlight(IList<PlotSheet> sheets, int activeIndex);
        void ClearHighlight();
        void ZoomTo(PlotSheet sheet);
        void Preview(PlotSheet sheet, PlotScheme scheme);
        int PreviewSequence(IList<PlotSheet> sheets, int startIndex, PlotScheme scheme);
        int Plot(PlotJob job, PlotScheme scheme, PlotRunState state, IPlotLog log);
    }
}
