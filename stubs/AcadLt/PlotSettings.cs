// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): page setup state and the plot enums.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    /// <summary>
    /// Only two scale types are defined in this stub, while AutoCAD's StdScaleType also lists the
    /// other standard architectural, engineering and metric scales.
    /// </summary>
    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum ShadePlotResLevel { Draft = 0, Preview = 1, Normal = 2, Presentation = 3, Maximum = 4, Custom = 5 }

    /// <summary>Custom plot scale: Numerator paper units = Denominator drawing units.</summary>
    public class CustomScale
    {
        public CustomScale(double numerator, double denominator)
        {
            Numerator = numerator;
            Denominator = denominator;
        }

        public double Numerator { get; }
        public double Denominator { get; }
        public double ScaleFactor => Denominator == 0 ? 0 : Numerator / Denominator;
    }

    /// <summary>A page setup. Its state is changed through PlotSettingsValidator (or by the drawing loader).</summary>
    public class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType)
        {
            PlotType = PlotType.Layout;
            ModelType = modelType;
        }

        protected PlotSettings() : this(false)
        {
        }

        private bool _modelType;

        /// <summary>True for the Model layout; a model page setup cannot use PlotType.Layout (it becomes Extents).</summary>
        public bool ModelType
        {
            get { return _modelType; }
            internal set
            {
                _modelType = value;
                if (value && PlotType == PlotType.Layout)
                {
                    PlotType = PlotType.Extents;
                }
            }
        }
        public string PlotConfigurationName { get; internal set; } = "None";
        public string CanonicalMediaName { get; internal set; } = "";
        public string CurrentStyleSheet { get; internal set; } = "";
        public bool PlotCentered { get; internal set; }
        public Point2d PlotOrigin { get; internal set; }
        /// <summary>Size of the medium in mm (pixels on raster devices), X = width, Y = height, unrotated.</summary>
        internal Point2d PaperSizeMm { get; set; } = new Point2d(210, 297);
        /// <summary>Unprintable margins in mm: MinPoint = left/bottom, MaxPoint = right/top.</summary>
        internal Extents2d MarginsMm { get; set; } = new Extents2d(0, 0, 0, 0);
        public Point2d PlotPaperSize => new Point2d(PaperSizeMm.X / UnitMm, PaperSizeMm.Y / UnitMm);
        public Extents2d PlotPaperMargins => new Extents2d(MarginsMm.MinPoint.X / UnitMm, MarginsMm.MinPoint.Y / UnitMm,
            MarginsMm.MaxPoint.X / UnitMm, MarginsMm.MaxPoint.Y / UnitMm);
        private double UnitMm => PlotPaperUnits == PlotPaperUnit.Inches ? 25.4 : 1.0;
        public PlotRotation PlotRotation { get; internal set; }
        public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Millimeters;
        public PlotType PlotType { get; internal set; }
        public Extents2d PlotWindowArea { get; internal set; } = new Extents2d(0, 0, 0, 0);
        public bool UseStandardScale { get; internal set; } = true;
        public StdScaleType StdScaleType { get; internal set; } = StdScaleType.ScaleToFit;
        public CustomScale CustomPrintScale { get; internal set; } = new CustomScale(1, 1);
        public bool PrintLineweights { get; set; }
        public bool PlotViewportBorders { get; set; }
        public bool PlotPlotStyles { get; set; } = true;
        public ShadePlotResLevel ShadePlotResLevel { get; set; } = ShadePlotResLevel.Normal;
        public short ShadePlotCustomDpi { get; set; } = 300;

        public void CopyFrom(DBObject source)
        {
            if (!(source is PlotSettings s))
            {
                throw new ArgumentException("CopyFrom needs a PlotSettings", nameof(source));
            }
            ModelType = s.ModelType;
            PlotConfigurationName = s.PlotConfigurationName;
            CanonicalMediaName = s.CanonicalMediaName;
            CurrentStyleSheet = s.CurrentStyleSheet;
            PlotCentered = s.PlotCentered;
            PlotOrigin = s.PlotOrigin;
            MarginsMm = s.MarginsMm;
            PaperSizeMm = s.PaperSizeMm;
            PlotRotation = s.PlotRotation;
            PlotPaperUnits = s.PlotPaperUnits;
            PlotType = s.PlotType;
            PlotWindowArea = s.PlotWindowArea;
            UseStandardScale = s.UseStandardScale;
            StdScaleType = s.StdScaleType;
            CustomPrintScale = s.CustomPrintScale;
            PrintLineweights = s.PrintLineweights;
            PlotViewportBorders = s.PlotViewportBorders;
            PlotPlotStyles = s.PlotPlotStyles;
            ShadePlotResLevel = s.ShadePlotResLevel;
            ShadePlotCustomDpi = s.ShadePlotCustomDpi;
        }
    }
}
