namespace JalvoNia.Core
{
    /// <summary>Plot state of one sheet. Done, Success and Plotted are one value: "plotted OK".</summary>
    public enum SheetState
    {
        Pending = 0,
        Plotting,
        Done,
        Success = Done,
        Plotted = Done,
        Failed,
        Cancelled,
        Unsupported
    }

    /// <summary>Which spaces and frames a scan takes. The *Only names are the traverse answers.</summary>
    public enum ScopePick
    {
        Auto = 0,
        Window,
        Model,
        Layout,
        All,
        ModelOnly = Model,
        LayoutOnly = Layout,
        UserWindows = All
    }

    public enum SpaceScope
    {
        Both = 0,
        Model,
        Layout,
        PaperModel = Layout
    }

    public enum QueueSource
    {
        CurrentDrawing = 0,
        FileList
    }

    /// <summary>Block: frames are block references named in BlockNames; Layer: frames are taken by layer.</summary>
    public enum FrameBasis
    {
        Layer = 0,
        Block
    }

    /// <summary>How a frame size that is no exact catalogue paper is named.</summary>
    public enum ExtendedPaperNaming
    {
        /// <summary>Only standard A0–A5 sizes (either orientation) within tolerance.</summary>
        Off = 0,
        /// <summary>Also the A-series lengthened sizes (A1+1/4 …).</summary>
        Extended,
        /// <summary>The nearest catalogue paper that the frame fits, whatever the difference.</summary>
        NearestPaper
    }

    public enum FileOutputFormat
    {
        Pdf = 0,
        Dwf,
        Plt,
        Eps,
        Jpg,
        Png
    }

    public enum OrientationMode
    {
        /// <summary>Follows the frame: wider than high is landscape.</summary>
        Auto = 0,
        Landscape,
        Portrait
    }

    public enum ScaleMode
    {
        /// <summary>Fit to paper (ScaleDenominator 0).</summary>
        Fit = 0,
        /// <summary>1:1 in millimetres of paper per drawing unit.</summary>
        OneToOne,
        /// <summary>1:PlotScheme.ScaleDenominator.</summary>
        Custom
    }

    public enum DirectoryPreset
    {
        /// <summary>Folder of the drawing being plotted.</summary>
        DrawingFolder = 0,
        Documents,
        Desktop,
        Custom
    }

    public enum ConflictPolicy
    {
        /// <summary>An existing file of the same name gets "(2)", "(3)" … appended.</summary>
        Rename = 0,
        Overwrite
    }

    public enum PdfPreset
    {
        Standard = 0,
        HighQuality,
        SmallFile
    }
}
