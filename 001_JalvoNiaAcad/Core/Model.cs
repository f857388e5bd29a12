using System;
using System.Collections.Generic;

namespace JalvoNia.Core
{
    /// <summary>One candidate frame or sheet to plot. Min/Max are world coordinates of the frame.</summary>
    public class PlotSheet
    {
        public bool Selected { get; set; } = true;
        public bool IsModel { get; set; }
        public string LayoutName { get; set; }
        public string SourceFile { get; set; }
        public string DrawingName { get; set; }
        public string DrawingNumber { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        /// <summary>Frame size in paper millimetres.</summary>
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        /// <summary>Catalogue paper name, "自定义" or "布局".</summary>
        public string PaperName { get; set; }
        public string OutputName { get; set; }
        public string OutputPath { get; set; }
        public OrientationMode Orientation { get; set; }
        public bool OrientationOverridden { get; set; }
        public SheetState State { get; set; }
        public string Status { get; set; }
        public int SelectionIndex { get; set; }
        /// <summary>Display number; 0 = none.</summary>
        public int Sequence { get; set; }
        /// <summary>Copies of this sheet; 0 = the scheme's.</summary>
        public int Copies { get; set; }
        /// <summary>Plot scale 1:ScaleDenominator; 0 or less = fit to paper.</summary>
        public double ScaleDenominator { get; set; }
        /// <summary>Per-sheet paper override, used when MediaOverridden.</summary>
        public string MediaName { get; set; }
        public bool MediaOverridden { get; set; }
        /// <summary>A whole paper layout, plotted as Layout at 1:1.</summary>
        public bool IsLayoutSheet { get; set; }
        public bool IsManual { get; set; }
        public bool FromXref { get; set; }
        public string UnitWarning { get; set; }

        public double WorldWidth { get { return MaxX - MinX; } }
        public double WorldHeight { get { return MaxY - MinY; } }
        public double CenterX { get { return (MinX + MaxX) / 2.0; } }
        public double CenterY { get { return (MinY + MaxY) / 2.0; } }
        public double Area { get { return WorldWidth * WorldHeight; } }

        public override string ToString()
        {
            return (OutputName ?? DrawingName ?? LayoutName ?? "") + " " + PaperName;
        }
    }

    /// <summary>The plot settings ("方案"). Plain properties so XmlSerializer can store it.</summary>
    public class PlotScheme
    {
        public const string AutoPaper = "按图幅自动";

        public string DeviceName { get; set; } = "DWG To PDF.pc3";
        /// <summary>Paper name, or "按图幅自动" (by frame).</summary>
        public string PaperMode { get; set; } = AutoPaper;
        /// <summary>ctb/stb; blank or "无" keeps the layout's.</summary>
        public string StyleSheet { get; set; } = "monochrome.ctb";
        public bool PlotToFile { get; set; } = true;
        public FileOutputFormat FileOutputFormat { get; set; } = FileOutputFormat.Pdf;
        public bool MergePdf { get; set; }
        public bool KeepSinglePages { get; set; } = true;
        /// <summary>Blank gives "合并图纸.pdf".</summary>
        public string MergeFileName { get; set; } = string.Empty;
        public OrientationMode Orientation { get; set; } = OrientationMode.Auto;
        public ScaleMode Scale { get; set; } = ScaleMode.Fit;
        /// <summary>Denominator used when Scale is Custom (1:ScaleDenominator).</summary>
        public double ScaleDenominator { get; set; } = 100;
        public DirectoryPreset DirectoryPreset { get; set; } = DirectoryPreset.DrawingFolder;
        public string CustomDirectory { get; set; } = string.Empty;
        public ConflictPolicy Conflict { get; set; } = ConflictPolicy.Rename;
        /// <summary>Output name pattern; {num}, {name}, {file}, {layout}, {index} are replaced.</summary>
        public string NamePattern { get; set; } = "{num}_{name}";
        public int Copies { get; set; } = 1;
        public bool CenterPlot { get; set; } = true;
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public AdvancedSettings Advanced { get; set; } = new AdvancedSettings();

        /// <summary>True when the device writes a PDF file (its name contains "pdf").</summary>
        public bool IsPdfDevice()
        {
            return DeviceName != null && DeviceName.IndexOf("pdf", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>The sheet denominator the plot path uses for this scheme's Scale: 0 = fit.</summary>
        public double SheetScaleDenominator()
        {
            if (Scale == ScaleMode.OneToOne) return 1;
            if (Scale == ScaleMode.Custom && ScaleDenominator > 0) return ScaleDenominator;
            return 0;
        }
    }

    /// <summary>Advanced plot options of a scheme.</summary>
    public class AdvancedSettings
    {
        public bool PrintLineweights { get; set; } = true;
        /// <summary>"最外边线": plot viewport borders.</summary>
        public bool PlotOuterBorder { get; set; }
        /// <summary>JPG/PNG resolution; 0 or less = 300.</summary>
        public int ImageDpi { get; set; } = 300;
        public int PdfVectorDpi { get; set; } = 400;
        /// <summary>0 or less = PdfVectorDpi.</summary>
        public int PdfRasterDpi { get; set; } = 200;
        public bool PlotStamp { get; set; }
        public bool PdfKeepLayers { get; set; }
        public PdfPreset PdfPreset { get; set; } = PdfPreset.Standard;
        /// <summary>PDFSHX=1: text plotted as geometry.</summary>
        public bool TextAsGeometry { get; set; }
        public ExtendedPaperNaming ExtendedNaming { get; set; } = ExtendedPaperNaming.NearestPaper;
        /// <summary>Page margin in mm: positive enlarges the paper needed, negative shrinks the plot.</summary>
        public double MarginMm { get; set; }

        public static string PdfPresetLabel(PdfPreset preset)
        {
            switch (preset)
            {
                case PdfPreset.HighQuality: return "高质量";
                case PdfPreset.SmallFile: return "小文件";
                default: return "标准";
            }
        }
    }

    /// <summary>Frame recognition options.</summary>
    public class RecognitionSettings
    {
        public FrameBasis Basis { get; set; } = FrameBasis.Layer;
        /// <summary>List for TextUtil.ListContains; blank = every block.</summary>
        public string BlockNames { get; set; } = string.Empty;
        /// <summary>List; blank = every layer.</summary>
        public string LayerNames { get; set; } = string.Empty;
        /// <summary>List; blank = every layer.</summary>
        public string TextLayers { get; set; } = string.Empty;
        public SpaceScope Space { get; set; } = SpaceScope.Both;
        /// <summary>When false, polylines are not frame candidates (blocks/lines may still be).</summary>
        public bool AllowPolylineFrames { get; set; } = true;
        public bool AllowLineFrames { get; set; } = true;
        public bool AllowBlockFrames { get; set; } = true;
        /// <summary>Set by EnsureFrameSources.</summary>
        public bool UsePolylineFrames { get; set; }
        /// <summary>Set by EnsureFrameSources.</summary>
        public bool UseLineFrames { get; set; }
        /// <summary>A frame block with no rectangular polyline inside is rejected.</summary>
        public bool UseRectOuterBlocksOnly { get; set; }
        public bool OuterFramesOnly { get; set; } = true;
        public bool ExcludeEmptyFrames { get; set; } = true;
        public bool SkipEmptyLayouts { get; set; } = true;
        /// <summary>Frames smaller than this fraction of the largest frame are dropped (0 = off).</summary>
        public double ExcludeRatio { get; set; } = 0.05;
        public bool ForceMillimeters { get; set; }
        /// <summary>Drawing units per millimetre; 0 = use INSUNITS.</summary>
        public double UnitsPerMillimeter { get; set; }
        public bool HasNumberSample { get; set; }
        public double NumberX { get; set; }
        public double NumberY { get; set; }
        public double NumberW { get; set; }
        public double NumberH { get; set; }
        public bool HasNameSample { get; set; }
        public double NameX { get; set; }
        public double NameY { get; set; }
        public double NameW { get; set; }
        public double NameH { get; set; }

        /// <summary>
        /// Derives the candidate sources. With block names and Basis Block only blocks are frames;
        /// otherwise polylines, lines and blocks (unless switched off) all are, a layer list
        /// filtering the polylines and lines. At least one source stays on.
        /// </summary>
        public void EnsureFrameSources()
        {
            bool blockOnly = Basis == FrameBasis.Block && !TextUtil.IsBlank(BlockNames);
            UsePolylineFrames = !blockOnly && AllowPolylineFrames;
            UseLineFrames = !blockOnly && AllowLineFrames;
            if (!UsePolylineFrames && !UseLineFrames && !WantsBlockFrames())
            {
                UsePolylineFrames = true;
                UseLineFrames = true;
            }
        }

        /// <summary>Blocks are frame candidates when names are given or block frames are allowed.</summary>
        public bool WantsBlockFrames()
        {
            return !TextUtil.IsBlank(BlockNames) || AllowBlockFrames;
        }
    }

    /// <summary>A user-picked window in world coordinates.</summary>
    public class PlotWindow
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
    }

    /// <summary>One drawing file of the queue.</summary>
    public class PlotFileEntry
    {
        public string Path { get; set; }
        public bool Selected { get; set; } = true;

        public override string ToString()
        {
            return Path ?? string.Empty;
        }
    }

    /// <summary>One recognition and plot job.</summary>
    public class PlotJob
    {
        public PlotScheme Scheme { get; set; }
        public List<PlotSheet> Sheets { get; set; }
        public List<PlotWindow> Windows { get; set; }
        public List<PlotFileEntry> Files { get; set; }
        public RecognitionSettings Recognition { get; set; }
        public ScopePick Scope { get; set; }
        public QueueSource Source { get; set; }

        public PlotJob()
        {
            Sheets = new List<PlotSheet>();
            Windows = new List<PlotWindow>();
            Files = new List<PlotFileEntry>();
            Recognition = new RecognitionSettings();
        }
    }

    /// <summary>Progress and cancel state shared between the UI and the plot code.</summary>
    public class PlotRunState
    {
        public Action<PlotRunState> ProgressNotice { get; set; }
        public Action<PlotRunState> FinishedNotice { get; set; }
        /// <summary>Set by the progress dialog; RequestCancel pushes a cancel through it.</summary>
        public Action<PlotRunState> CancelNotice { get; set; }
        /// <summary>0..100 of the current sheet.</summary>
        public int SheetPercent { get; set; }
        /// <summary>1-based current sheet.</summary>
        public int Index { get; set; }
        public int Total { get; set; }
        public string CurrentName { get; set; }
        public bool CancelRemaining { get; set; }
        public bool CancelSheet { get; set; }

        /// <summary>Sets the cancel flags (all = every remaining sheet) and raises CancelNotice.</summary>
        public void RequestCancel(bool all)
        {
            CancelSheet = true;
            if (all) CancelRemaining = true;
            Action<PlotRunState> notice = CancelNotice;
            if (notice != null) notice(this);
        }
    }

    /// <summary>A text found in a drawing (world coordinates of its insertion point).</summary>
    public class TextHit
    {
        public double X { get; set; }
        public double Y { get; set; }
        public string Text { get; set; }
        public string Tag { get; set; }
        public bool IsAttribute { get; set; }
    }

    /// <summary>Result of PaperCatalog.Match.</summary>
    public class PaperMatch
    {
        public bool Matched { get; set; }
        public string Name { get; set; }
        /// <summary>Catalogue size in mm (portrait: Width ≤ Height).</summary>
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
