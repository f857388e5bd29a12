/*
 * Checks the plug-in's frame recognition, title reading, naming and plotting rules against small
 * text drawings written on the fly into the test work folder. Drawing writes a body to a file.
 * Scan loads that file through DrawingFile.Load and hands it to FrameScanner.Scan with a PlotJob
 * whose Recognition or Scheme settings each case varies. Corners then reduces the resulting sheets
 * to their lower-left corners, in result order, so one string compares the whole outcome. Private
 * PlotRunner and PluginApp members are reached by reflection, and tests that open a document
 * through Host restore the active document afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AcadLt;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalvoNia.Acad;
using JalvoNia.Core;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace JalvoNia.Tests
{
    /// <summary>
    /// The Core rules the jobs rest on, reached through the plug-in's own callers: FrameScanner.Scan
    /// on small drawings written here, AcadSession's picks and recognition, PlotRunner's raster
    /// paper name, PluginApp's assembly resolution; Naming and PathGuard directly.
    /// </summary>
    public class CoreRuleTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so TestHost.Load runs before each one; every
        /// test here relies on the host it prepares.
        /// </summary>
        public CoreRuleTests()
        {
            TestHost.Load();
        }

        /// <summary>
        /// Writes the drawing text into the rules folder under the given name and returns its path,
        /// so a later call with the same name overwrites the file. Single quotes become double
        /// quotes so bodies can sit in verbatim strings without doubling every quote.
        /// </summary>
        private static string Drawing(string name, string body)
        {
            string dir = Path.Combine(TestHost.WorkDir, "rules");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, body.Replace("'", "\""));
            return path;
        }

        /// <summary>
        /// Loads the written file and scans it in one step; the path goes in beside the loaded
        /// drawing, and the log may be null, as most cases leave it.
        /// </summary>
        private static List<PlotSheet> Scan(string path, PlotJob job, IPlotLog log = null)
        {
            return FrameScanner.Scan(DrawingFile.Load(path), path, job, log);
        }

        /// <summary>
        /// Joins each sheet's MinX,MinY with spaces in list order, so an expected string such as
        /// "0,0 1000,0" checks both which frames survive and the order they come out in.
        /// </summary>
        private static string Corners(IEnumerable<PlotSheet> sheets)
        {
            return string.Join(" ", sheets.Select(s => s.MinX + "," + s.MinY));
        }

        // A: a frame with content, drawn twice, with an inner border; B: a blank frame; C: a frame
        // with content that D, a smaller frame with content, partly overlaps; E: a tiny frame.
        private const string RuleDrawing = @"INSUNITS 4
PLINE closed 0,0 420,0 420,297 0,297
PLINE closed 0,0 420,0 420,297 0,297
PLINE closed 25,5 415,5 415,292 25,292
TEXT 200,150 5 'A'
PLINE closed 500,0 920,0 920,297 500,297
PLINE closed 1000,0 1420,0 1420,297 1000,297
TEXT 1100,150 5 'C'
PLINE closed 1300,50 1600,50 1600,250 1300,250
TEXT 1500,150 5 'D'
PLINE closed 2000,0 2015,0 2015,15 2000,15
TEXT 2005,5 2 'E'
";

        /// <summary>
        /// Row by row: the first row keeps only A at 0,0 and C at 1000,0, with A's duplicate merged
        /// and its inner border, blank B, D overlapping C and tiny E all dropped. Keeping blank
        /// frames adds B at 500,0. Allowing inner frames adds A's border at 25,5, which holds A's
        /// text. Ratio 0 keeps the 15×15 frame E at 2000,0. A window from -10,-10 to 950,300 keeps
        /// only A and B. D appears in no row.
        /// </summary>
        [Theory]
        [InlineData(true, true, 0.05, null, "0,0 1000,0")]
        [InlineData(true, false, 0.05, null, "0,0 500,0 1000,0")]
        [InlineData(false, true, 0.05, null, "0,0 25,5 1000,0")]
        [InlineData(true, true, 0.0, null, "0,0 1000,0 2000,0")]
        [InlineData(true, false, 0.05, "-10,-10,950,300", "0,0 500,0")]
        public void ScanMergesDuplicatesAndDropsBlankInnerOverlappedSmallAndOutsideFrames(bool outerOnly, bool excludeEmpty, double ratio, string window, string expected)
        {
            var job = new PlotJob();
            job.Recognition.OuterFramesOnly = outerOnly;
            job.Recognition.ExcludeEmptyFrames = excludeEmpty;
            job.Recognition.ExcludeRatio = ratio;
            if (window != null)
            {
                // The window string is minX,minY,maxX,maxY and is parsed with the invariant
                // culture so a locale with a decimal comma cannot misread it; Scope is switched to
                // Window together with adding the window.
                double[] w = window.Split(',').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                job.Scope = ScopePick.Window;
                job.Windows.Add(new PlotWindow { MinX = w[0], MinY = w[1], MaxX = w[2], MaxY = w[3] });
            }
            Assert.Equal(expected, Corners(Scan(Drawing("rules.dwg", RuleDrawing), job)));
        }

        /// <summary>
        /// TKFULL holds text in its definition, TKEMPTY only its two borders, and TKNEST has no
        /// text of its own but inserts TKFULL. The expected corners keep the inserts at 0,0 and
        /// 1000,0 and drop the blank one at 500,0, so content inside a nested block counts for the
        /// outer insert. The inner border inside each definition never appears as a frame of its
        /// own.
        /// </summary>
        [Fact]
        public void FrameBlockCountsTheContentOfItsDefinitionNestedBlocksIncluded()
        {
            string path = Drawing("blocks.dwg", @"INSUNITS 4
BLOCK TKFULL
PLINE closed 0,0 420,0 420,297 0,297
PLINE closed 25,5 415,5 415,292 25,292
TEXT 245,30 5 '图名'
END
BLOCK TKEMPTY
PLINE closed 0,0 420,0 420,297 0,297
PLINE closed 25,5 415,5 415,292 25,292
END
BLOCK TKNEST
INSERT TKFULL 0,0
END
INSERT TKFULL 0,0
INSERT TKEMPTY 500,0
INSERT TKNEST 1000,0
");
            Assert.Equal("0,0 1000,0", Corners(Scan(path, new PlotJob())));
        }

        // A polyline frame on layer TK, a frame of four lines on layer 0 and a frame block.
        [Theory]
        [InlineData(FrameBasis.Layer, "", "", "0,0 1000,0 500,0")]
        [InlineData(FrameBasis.Block, "", "", "0,0 1000,0 500,0")]
        [InlineData(FrameBasis.Block, "tk_*", "", "1000,0")]
        [InlineData(FrameBasis.Layer, "", "TK", "0,0 1000,0")]
        public void FrameSourcesFollowBasisAndNames(FrameBasis basis, string blocks, string layers, string expected)
        {
            // The polyline on layer TK, the four lines at 500,0 and the TK_A3 insert at 1000,0
            // each enclose one text. With either basis and no names all three are found, in the
            // order polyline, insert, lines. The pattern tk_* keeps only the insert, matching
            // TK_A3 despite the case difference. Layer TK keeps the polyline and the insert and
            // drops the lines on layer 0.
            string path = Drawing("sources.dwg", @"INSUNITS 4
BLOCK TK_A3
PLINE closed 0,0 420,0 420,297 0,297
TEXT 200,150 5 'B'
END
PLINE closed 0,0 420,0 420,297 0,297 layer=TK
TEXT 200,150 5 'P'
LINE 500,0 920,0
LINE 920,0 920,297
LINE 920,297 500,297
LINE 500,297 500,0
TEXT 700,150 5 'L'
INSERT TK_A3 1000,0
");
            var job = new PlotJob();
            job.Recognition.Basis = basis;
            job.Recognition.BlockNames = blocks;
            job.Recognition.LayerNames = layers;
            Assert.Equal(expected, Corners(Scan(path, job)));
        }

        /// <summary>
        /// Each row draws one w×h frame in the given INSUNITS and expects a width in millimetres, a
        /// paper name and a status containing the given text. 42 in units 5 becomes 420 mm; 16.54
        /// in units 1 becomes 16.54×25.4 = 420.116 mm; units 6 with ForceMillimeters reads 420 as
        /// 420 mm. 42000 mm warns 超过 5 米 unless UnitsPerMillimeter 100 makes it 420 mm, and 15 mm
        /// warns 不足 20 毫米. 594×1051 needs Extended naming to get A1+1/4 (841 + 841/4 ≈ 1051);
        /// 430×300 needs NearestPaper to get A3.
        /// </summary>
        [Theory]
        [InlineData(4, 420, 297, false, 0, ExtendedPaperNaming.Off, "A3", 420, "待打印")]
        [InlineData(5, 42, 29.7, false, 0, ExtendedPaperNaming.Off, "A3", 420, "厘米")]
        [InlineData(1, 16.54, 11.69, false, 0, ExtendedPaperNaming.Off, "A3", 420.116, "英寸")]
        [InlineData(6, 420, 297, true, 0, ExtendedPaperNaming.Off, "A3", 420, "待打印")]
        [InlineData(4, 42000, 29700, false, 0, ExtendedPaperNaming.NearestPaper, "自定义", 42000, "超过 5 米")]
        [InlineData(4, 42000, 29700, false, 100, ExtendedPaperNaming.Off, "A3", 420, "待打印")]
        [InlineData(4, 15, 12, false, 0, ExtendedPaperNaming.NearestPaper, "自定义", 15, "不足 20 毫米")]
        [InlineData(4, 594, 1051, false, 0, ExtendedPaperNaming.Off, "自定义", 594, "待打印")]
        [InlineData(4, 594, 1051, false, 0, ExtendedPaperNaming.Extended, "A1+1/4", 594, "待打印")]
        [InlineData(4, 430, 300, false, 0, ExtendedPaperNaming.Off, "自定义", 430, "待打印")]
        [InlineData(4, 430, 300, false, 0, ExtendedPaperNaming.NearestPaper, "A3", 430, "待打印")]
        public void ScannedFrameGetsMillimetresPaperNameAndUnitWarning(int insunits, double w, double h, bool forceMm, double unitsPerMm,
            ExtendedPaperNaming naming, string paper, double widthMm, string status)
        {
            // The text sits at the frame's centre with height h/50 so every frame has content at
            // any scale; the invariant culture keeps 29.7 and 16.54 written with a dot.
            string body = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "INSUNITS {0}\nPLINE closed 0,0 {1},0 {1},{2} 0,{2}\nTEXT {3},{4} {5} 'x'\n", insunits, w, h, w / 2, h / 2, h / 50);
            // A Scheme is created here because the paper naming mode is read from Scheme.Advanced.
            var job = new PlotJob { Scheme = new PlotScheme() };
            job.Scheme.Advanced.ExtendedNaming = naming;
            job.Recognition.ForceMillimeters = forceMm;
            job.Recognition.UnitsPerMillimeter = unitsPerMm;
            var log = new Log();
            PlotSheet sheet = Assert.Single(Scan(Drawing("units.dwg", body), job, log));
            Assert.Equal(paper, sheet.PaperName);
            Assert.Equal(widthMm, sheet.WidthMm, 2);
            Assert.Contains(status, sheet.Status);
            // A plain 待打印 status must log nothing, and each warning status exactly one line.
            Assert.Equal(status == "待打印" ? 0 : 1, log.Lines.Count);
        }

        // Number box x 336–420, y 0–30 of a 420×297 frame at 0,0 is x 0.8, y 0, w 0.2, h ≈ 0.101.
        [Theory]
        [InlineData(false, false, "LABEL-NO", "标签图名")]
        [InlineData(true, false, "JN-9", "标签图名")]
        [InlineData(true, true, "JN-9", "一层平面图")]
        public void TitleComesFromPickedSampleAreasBeforeLabels(bool numberSample, bool nameSample, string number, string name)
        {
            // The labels 图号 and 图名 each have a value to their right at the same height. JN-9 sits
            // inside the number box, and 一层 sits above 平面图 inside the name box at x 50–150, y
            // 250–290. Without samples both titles come from the labels. A number sample gives
            // JN-9 while the name still comes from its label. With both samples the name joins the
            // two lines, top first, into 一层平面图.
            string path = Drawing("title.dwg", @"INSUNITS 4
PLINE closed 0,0 420,0 420,297 0,297
TEXT 245,10 5 '图号'
TEXT 270,10 5 'LABEL-NO'
TEXT 345,10 5 'JN-9'
TEXT 245,30 5 '图名'
TEXT 270,30 5 '标签图名'
TEXT 60,270 5 '一层'
TEXT 60,258 5 '平面图'
");
            var job = new PlotJob();
            RecognitionSettings r = job.Recognition;
            r.HasNumberSample = numberSample;
            r.NumberX = 0.8; r.NumberY = 0; r.NumberW = 0.2; r.NumberH = 30 / 297.0;
            r.HasNameSample = nameSample;
            // The name box is given like the number box, as fractions of the frame: x 50/420 ≈
            // 0.119, y 250/297 ≈ 0.842, w 100/420, h 40/297.
            r.NameX = 50 / 420.0; r.NameY = 250 / 297.0; r.NameW = 100 / 420.0; r.NameH = 40 / 297.0;
            PlotSheet sheet = Assert.Single(Scan(path, job));
            Assert.Equal(number, sheet.DrawingNumber);
            Assert.Equal(name, sheet.DrawingName);
        }

        [Fact]
        public void UnderlinedMTextTitleLosesItsCodes()
        {
            // The MTEXT value is wrapped in the \L and \l underline codes; the number read after
            // the 图号 label must be JN-7 with both codes gone.
            string path = Drawing("mtext.dwg", @"INSUNITS 4
PLINE closed 0,0 420,0 420,297 0,297
TEXT 245,10 5 '图号'
MTEXT 270,10 5 '\LJN-7\l'
");
            Assert.Equal("JN-7", Assert.Single(Scan(path, new PlotJob())).DrawingNumber);
        }

        [Fact]
        public void TangentTextWithoutContentMarksTheTitleUnread()
        {
            // The FOREIGN TDbText entity gives only a box in the title area with no readable
            // string, while the line gives the frame content. The frame therefore survives the
            // default blank-frame rule that drops TKEMPTY above, but its number is null and its
            // status reports the title as unread.
            string path = Drawing("tangent.dwg", @"INSUNITS 4
PLINE closed 0,0 420,0 420,297 0,297
FOREIGN TDbText 300,20 360,28
LINE 100,100 300,200
");
            PlotSheet sheet = Assert.Single(Scan(path, new PlotJob()));
            Assert.Null(sheet.DrawingNumber);
            Assert.Equal("图签文字未识别", sheet.Status);
        }

        [Fact]
        public void ManualFrameReplacesConflictsAndBoxSelectionAddsOnlyNewFrames()
        {
            // The active document is saved before Host.Open and restored in finally, and the
            // opened drawing is closed unsaved even when an assertion fails, so later tests do not
            // inherit it.
            Document before = CoreApp.DocumentManager.MdiActiveDocument;
            Document doc = Host.Open(Drawing("manual.dwg", RuleDrawing));
            try
            {
                PickInto(doc);
            }
            finally
            {
                doc.CloseAndDiscard();
                CoreApp.DocumentManager.MdiActiveDocument = before;
            }
        }

        /// <summary>
        /// Starts from the scanned A at 0,0 and C at 1000,0. The first manual pick, -10,-10 to
        /// 430,307, encloses A, so A is removed and the new frame appended; the second, at 3000,0,
        /// conflicts with nothing. A box around C (950–1450) finds only a listed frame and adds 0,
        /// while a box around D (1250–1650) adds it, giving four sheets and the four log lines in
        /// order.
        /// </summary>
        private static void PickInto(Document doc)
        {
            var session = new AcadSession();
            var job = new PlotJob();
            job.Sheets.AddRange(FrameScanner.Scan(doc.Database, doc.Name, job, null));
            Assert.Equal("0,0 1000,0", Corners(job.Sheets));
            var log = new Log();
            // QueueInput supplies the two corner points the pick asks for, first corner first.
            Host.QueueInput("-10,-10", "430,307");
            Assert.True(session.TryPickManualFrame(job, log));
            Host.QueueInput("3000,0", "3420,297");
            Assert.True(session.TryPickManualFrame(job, log));
            Assert.Equal("1000,0 -10,-10 3000,0", Corners(job.Sheets));
            // Manually picked frames must come in selected and pending, like scanned ones.
            Assert.True(job.Sheets.All(s => s.Selected && s.State == SheetState.Pending));
            Assert.True(AcadSession.CompleteLtFrameSelect(doc, job, log, new Point3d(950, -50, 0), new Point3d(1450, 350, 0)));
            Assert.True(AcadSession.CompleteLtFrameSelect(doc, job, log, new Point3d(1250, -50, 0), new Point3d(1650, 350, 0)));
            Assert.Equal(new[] { "已补一张，并移除干涉 1 张", "已手动添加 1 张", "框选追加 0 张，合计 3 张", "框选追加 1 张，合计 4 张" }, log.Lines);
        }

        [Fact]
        public void RecognizeLogsEachMissingFontFileOnceForADrawingItOpens()
        {
            // Plain names a missing font and a missing big font, Again names the first font again
            // in upper case, and Here names a font that a file beside the drawing provides. The
            // log must list nofont1.shx and nobig.shx once each, so the upper-case repeat and the
            // font found in the drawing's folder both go unreported. The drawing still yields its
            // one sheet.
            string path = Drawing("fonts.dwg", @"INSUNITS 4
STYLE Plain font=nofont1.shx bigfont=nobig.shx
STYLE Again font=NOFONT1.SHX
STYLE Here font=here.shx
PLINE closed 0,0 420,0 420,297 0,297
TEXT 200,150 5 'x'
");
            // The font file only has to exist here; its content is plain text.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(path), "here.shx"), "shape");
            var job = new PlotJob { Source = QueueSource.FileList };
            job.Files.Add(new PlotFileEntry { Path = path });
            var log = new Log();
            Document before = CoreApp.DocumentManager.MdiActiveDocument;
            // Recognize opens the listed drawing itself, which can change the active document, so
            // it is restored right after.
            new AcadSession().Recognize(job, log);
            CoreApp.DocumentManager.MdiActiveDocument = before;
            // Each font line is cut to its second space-separated word, up to the first full-width
            // parenthesis, leaving the bare file name.
            Assert.Equal(new[] { "nofont1.shx", "nobig.shx" },
                log.Lines.Where(l => l.StartsWith("缺少字体")).Select(l => l.Split(' ')[1].Split('（')[0]));
            Assert.Single(job.Sheets);
        }

        // 420×297 at 300 dpi is 4960.6 × 3507.9 pixels; A4 at 72 dpi is 841.9 × 595.3.
        [Theory]
        [InlineData(FileOutputFormat.Png, 300, OrientationMode.Auto, PlotScheme.AutoPaper, 0, "P_(4961.00_x_3508.00_MM)")]
        [InlineData(FileOutputFormat.Jpg, 100, OrientationMode.Portrait, PlotScheme.AutoPaper, 0, "P_(1169.00_x_1654.00_MM)")]
        [InlineData(FileOutputFormat.Png, 72, OrientationMode.Auto, "A4", 0, "P_(842.00_x_595.00_MM)")]
        [InlineData(FileOutputFormat.Png, 0, OrientationMode.Auto, PlotScheme.AutoPaper, 10, "P_(5197.00_x_3744.00_MM)")]
        [InlineData(FileOutputFormat.Pdf, 300, OrientationMode.Auto, PlotScheme.AutoPaper, 0, null)]
        public void RasterPaperNameIsTheWantedPixelsAtTheSchemeDpi(FileOutputFormat format, int dpi, OrientationMode orientation, string paper, double margin, string expected)
        {
            // 420×297 mm at 300 dpi rounds to 4961×3508. JPG at 100 dpi in portrait puts the short
            // side first: 297 → 1169.3 → 1169 and 420 → 1653.5 → 1654. A4 at 72 dpi gives 842×595.
            // dpi 0 with a 10 mm margin gives 440×317 mm, and 440/25.4×300 = 5196.9 → 5197 and 317
            // → 3744, matching 300 dpi. PDF output asks for no raster paper and gets null.
            var sheet = new PlotSheet { MaxX = 420, MaxY = 297, WidthMm = 420, HeightMm = 297 };
            var scheme = new PlotScheme { FileOutputFormat = format, Orientation = orientation, PaperMode = paper };
            scheme.Advanced.ImageDpi = dpi;
            scheme.Advanced.MarginMm = margin;
            Assert.Equal(expected, PlotRunner.ResolveImageAutoMediaPublic(sheet, scheme));
        }

        /// <summary>
        /// Calls a private static PlotRunner method by name, taking the first overload whose
        /// parameter count matches; the arguments must then fit that overload's types, or Invoke
        /// throws.
        /// </summary>
        private static object PlotRunnerPrivate(string name, params object[] args)
        {
            return typeof(PlotRunner).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(null, args);
        }

        // MediaPicker takes a listed size within 2 % (0.5 mm short is fine: 594.3 × 420 is A2);
        // else the nearest paper that holds the frame plus twice a positive margin; else ISO A4.
        [Theory]
        [InlineData(420, 297, 0, "ISO_A3_(297.00_x_420.00_MM)")]
        [InlineData(594.3, 420, 0, "ISO_A2_(420.00_x_594.00_MM)")]
        [InlineData(420, 297, 10, "ISO_A2_(420.00_x_594.00_MM)")]
        [InlineData(1250, 900, 0, "ISO_A4_(210.00_x_297.00_MM)")]
        public void AutoMediaPicksTheMatchingOrNearestLargerPaperOfTheDevice(double w, double h, double margin, string expected)
        {
            // The PDF device's media names list the short side first, so a landscape 420×297 frame
            // still matches ISO_A3_(297.00_x_420.00_MM). With a 10 mm margin the frame needs
            // 440×317 and moves up to A2, while 1250×900 outgrows every listed size.
            var settings = new PlotSettings(true);
            PlotSettingsValidator.Current.SetPlotConfigurationName(settings, "DWG To PDF.pc3", null);
            var sheet = new PlotSheet { MaxX = w, MaxY = h, WidthMm = w, HeightMm = h };
            var scheme = new PlotScheme();
            scheme.Advanced.MarginMm = margin;
            Assert.Equal(expected, PlotRunnerPrivate("AutoMedia", PlotSettingsValidator.Current, settings, sheet, scheme));
        }

        // A 1:100 A1 frame (84100 × 59400 units) is scaled in drawing units per millimetre: fitted
        // with a -5 mm margin on A1 it plots at about 1:103; at 1:1 of its paper size (1:100) it
        // overflows A3 and falls back to fit.
        [Theory]
        [InlineData("ISO_A1_(841.00_x_594.00_MM)", 0, -5, "1:103")]
        [InlineData("ISO_A3_(420.00_x_297.00_MM)", 100, 0, "ScaleToFit")]
        public void ScaleOfAFrameDrawnAt1To100IsInDrawingUnitsPerMillimetre(string paper, double denominator, double margin, string expected)
        {
            // 84100/841 = 100 drawing units per millimetre. With denominator 100 the A3 row needs
            // 841×594 mm of paper, more than A3 holds, so the settings end on ScaleToFit; the A1
            // row has no denominator and is fitted. The result is read back as the standard scale
            // name, or as 1 over the custom factor, rounded.
            var settings = new PlotSettings(true);
            PlotSettingsValidator.Current.SetPlotConfigurationName(settings, "DWG To PDF.pc3", paper);
            var sheet = new PlotSheet { MaxX = 84100, MaxY = 59400, WidthMm = 841, HeightMm = 594, ScaleDenominator = denominator };
            var scheme = new PlotScheme();
            scheme.Advanced.MarginMm = margin;
            PlotRunnerPrivate("ApplyScale", PlotSettingsValidator.Current, settings, sheet, scheme);
            Assert.Equal(expected, settings.UseStandardScale ? settings.StdScaleType.ToString() : "1:" + Math.Round(1 / settings.CustomPrintScale.ScaleFactor));
        }

        // Image paper lies the wanted way (PlotTests cover the frame-against-paper rule): the
        // sheet's own orientation when overridden, else the scheme's.
        [Theory]
        [InlineData(420, 297, OrientationMode.Portrait, false, PlotRotation.Degrees090)]
        [InlineData(420, 297, OrientationMode.Portrait, true, PlotRotation.Degrees000)]
        [InlineData(297, 420, OrientationMode.Landscape, false, PlotRotation.Degrees090)]
        public void ImageRotationFollowsTheSheetOrSchemeOrientation(double w, double h, OrientationMode mode, bool sheetLandscape, PlotRotation expected)
        {
            // OrientationOverridden decides whether the sheet's own Landscape counts. A 420×297
            // frame under a Portrait scheme turns 90 unless the sheet overrides to landscape, and
            // a 297×420 frame under a Landscape scheme turns 90.
            var sheet = new PlotSheet { MaxX = w, MaxY = h, WidthMm = w, HeightMm = h, OrientationOverridden = sheetLandscape, Orientation = OrientationMode.Landscape };
            var scheme = new PlotScheme { FileOutputFormat = FileOutputFormat.Png, Orientation = mode };
            Assert.Equal(expected, PlotRunnerPrivate("Rotation", sheet, scheme));
        }

        [Theory]
        [InlineData("N1", "平面", ConflictPolicy.Rename, DirectoryPreset.DrawingFolder, "N1_平面 (2).pdf|N1_平面 (3).pdf")]
        [InlineData("N1", "平面", ConflictPolicy.Overwrite, DirectoryPreset.DrawingFolder, "N1_平面.pdf|N1_平面 (2).pdf")]
        [InlineData("", "", ConflictPolicy.Overwrite, DirectoryPreset.Custom, "d_01.pdf|d_02.pdf")]
        [InlineData("A/B:C", "图*名. ", ConflictPolicy.Rename, DirectoryPreset.Custom, "A_B_C_图_名.pdf|A_B_C_图_名 (2).pdf")]
        public void NamingGivesEachSheetAUniquePathUnderTheConflictPolicy(string number, string name, ConflictPolicy policy, DirectoryPreset preset, string expected)
        {
            // N1_平面.pdf already exists in the drawing's folder. Rename skips it and numbers the
            // two sheets (2) and (3). Overwrite lets the first sheet reuse the name but still
            // gives the second (2), so names stay unique within one call. Empty number and name
            // fall back to the drawing name d with _01 and _02. A/B:C and 图*名. have each unsafe
            // character turned into _ and the trailing dot and space dropped.
            string dir = Path.Combine(TestHost.WorkDir, "names");
            string custom = Path.Combine(TestHost.WorkDir, "custom");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "N1_平面.pdf"), "old");
            var scheme = new PlotScheme { Conflict = policy, DirectoryPreset = preset, CustomDirectory = custom };
            var sheets = Enumerable.Range(0, 2).Select(i => new PlotSheet { SourceFile = Path.Combine(dir, "d.dwg"), DrawingNumber = number, DrawingName = name }).ToList();
            Naming.Assign(sheets, scheme);
            Assert.Equal(expected, string.Join("|", sheets.Select(s => s.OutputName)));
            Assert.All(sheets, s => Assert.Equal(Path.Combine(preset == DirectoryPreset.Custom ? custom : dir, s.OutputName), s.OutputPath));
        }

        [Theory]
        [InlineData("", "输出路径为空")]
        [InlineData("out/a.pdf", "输出路径不完整")]
        [InlineData(@"C:\out\a?.pdf", "输出路径含非法字符")]
        [InlineData(@"C:\out\a.pdf.", "输出文件名无效")]
        [InlineData(@"C:\OUT/Taken.PDF", "输出文件重名")]
        [InlineData("LONG", "输出路径过长")]
        [InlineData(@"C:\out\other.pdf", null)]
        public void PathGuardRejectsBadPathsAndPathsTakenEarlierInTheRun(string path, string reason)
        {
            // The first call reserves C:\out\taken.pdf in the shared dictionary and passes.
            // C:\OUT/Taken.PDF differs only in case and slash, yet counts as taken. LONG becomes
            // C:\ plus 260 characters plus .pdf. A relative path, a ? and a trailing dot each get
            // their own reason, and another file in the same folder passes with null.
            var reserved = new Dictionary<string, bool>();
            Assert.Null(PathGuard.Reject(@"C:\out\taken.pdf", reserved));
            Assert.Equal(reason, PathGuard.Reject(path == "LONG" ? @"C:\" + new string('x', 260) + ".pdf" : path, reserved));
        }

        [Fact]
        public void ComLateReachesTheHostObjectModelAndRaisesTheMembersOwnErrors()
        {
            // Builds a menu through late-bound calls on the host application. Item is tried with
            // an index and with a name, Call with loose arguments and with one object[], and Set
            // changes the Macro that Get reads back. Assert.Throws wants the exact type, so index
            // 5 on a two-item menu and an unknown method must surface as ArgumentException and
            // MissingMethodException, not wrapped.
            object app = AcadLt.Com.AcadApplication.Instance;
            object menus = ComLate.Get(ComLate.Item(ComLate.Get(app, "MenuGroups"), 0), "Menus");
            object menu = ComLate.Call(menus, "Add", "规则测试");
            ComLate.Call(menu, "AddMenuItem", 0, "甲", "A ");
            ComLate.Call(menu, "AddMenuItem", new object[] { 1, "乙", "B " });
            ComLate.Set(ComLate.Item(menu, 1), "Macro", "C ");
            Assert.Equal("C ", ComLate.Get(ComLate.Item(menu, "乙"), "Macro"));
            // InsertInMenuBar followed by RemoveFromMenuBar flips OnMenuBar and back.
            ComLate.Call(menu, "InsertInMenuBar", 99);
            Assert.True((bool)ComLate.Get(menu, "OnMenuBar"));
            ComLate.Call(menu, "RemoveFromMenuBar");
            Assert.False((bool)ComLate.Get(menu, "OnMenuBar"));
            Assert.Throws<ArgumentException>(() => ComLate.Item(menu, 5));
            Assert.Throws<MissingMethodException>(() => ComLate.Call(menu, "NoSuchMethod"));
        }

        [Fact]
        public void PluginResolvesSiblingDllsAndTheLoaderReplacementRaisesResolving()
        {
            // The test folder is the probing folder, so PluginApp's handler is called directly: no
            // guarded copy ships, the plain DLL beside the plug-in answers, a missing one gives null.
            string dir = Path.GetDirectoryName(typeof(PluginApp).Assembly.Location);
            // Resolve is invoked with a null sender. Asking for the Core assembly's full name must
            // return the DLL beside the plug-in, and an unknown name must return null.
            MethodInfo resolve = typeof(PluginApp).GetMethod("Resolve", BindingFlags.NonPublic | BindingFlags.Static);
            var core = (Assembly)resolve.Invoke(null, new object[] { null, new ResolveEventArgs(typeof(PlotSheet).Assembly.FullName) });
            Assert.Equal(Path.Combine(dir, "JalvoNia.Core.dll"), core.Location);
            Assert.Null(resolve.Invoke(null, new object[] { null, new ResolveEventArgs("JalvoNiaNoSuchProbe, Version=1.0.0.0") }));
            // The second half checks the runtime: Assembly.Load of a name nothing can find raises
            // Default.Resolving, and the handler's answer is returned. The handler is removed in
            // finally so it cannot answer loads in other tests.
            var asked = new List<string>();
            Func<System.Runtime.Loader.AssemblyLoadContext, AssemblyName, Assembly> handler = (context, name) =>
            {
                asked.Add(name.Name);
                return name.Name == "JalvoNiaNoSuchProbe" ? typeof(CoreRuleTests).Assembly : null;
            };
            System.Runtime.Loader.AssemblyLoadContext.Default.Resolving += handler;
            try
            {
                Assert.Same(typeof(CoreRuleTests).Assembly, Assembly.Load("JalvoNiaNoSuchProbe"));
            }
            finally
            {
                System.Runtime.Loader.AssemblyLoadContext.Default.Resolving -= handler;
            }
            Assert.Contains("JalvoNiaNoSuchProbe", asked);
        }
    }
}
