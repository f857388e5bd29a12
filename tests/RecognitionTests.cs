/*
 * End-to-end tests of frame recognition, run mostly through the main form. Before each test the
 * host reopens sample.dwg in model space and clears highlights. Each test builds a visible form
 * with default recognition settings and presses its buttons by reflection, while queued
 * command-line replies answer the prompts the handlers raise. TestHost.Dialogs runs an action and
 * returns the dialogs it showed. Results are read from the form's grid and log box, from the job's
 * sheets, or from the entities left on the mark layer. The last two theories call
 * FrameScanner.Scan directly on a job built in code, without a form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AcadLt;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalvoNia.Acad;
using JalvoNia.Core;
using JalvoNia.UI;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace JalvoNia.Tests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so the constructor's reset runs before each
    /// fact and each theory row.
    /// </summary>
    public class RecognitionTests
    {
        /// <summary>
        /// The expected Rows string for sample.dwg: six frames, already in ordinal order so it
        /// compares directly with Rows; five sit in model space and one in a layout, which matches
        /// the 5 and 1 counts in the scope theory.
        /// </summary>
        private const string SampleFrames = "A3|JN-A-101|一层平面图;A3|JN-A-102|二层平面图;A3|JN-A-103|三层平面图;A3|JN-A-104|屋顶平面图;A3|JN-A-105|立面图;A3|JN-L-201|布局总图";

        /// <summary>
        /// Reopening the sample, switching to Model and clearing highlights keeps marks, views and
        /// layouts left by an earlier test from changing what this one finds.
        /// </summary>
        public RecognitionTests()
        {
            TestHost.Load();
            Host.Open(Path.Combine(TestHost.WorkDir, "sample.dwg"));
            LayoutManager.Current.CurrentLayout = "Model";
            new AcadSession().ClearHighlight();
        }

        private static MainForm NewForm()
        {
            var form = new MainForm(new AcadSession(), false);
            // Replaces the job's recognition settings with defaults, so every test starts from the
            // same basis, samples and space.
            form.Job.Recognition = new RecognitionSettings();
            // The form must be shown: FramePick treats Visible turning true again as the sign that
            // the pick has ended.
            form.Show();
            return form;
        }

        /// <summary>The list as the form shows it: paper|number|name of each row, sorted.</summary>
        private static string Rows(MainForm form)
        {
            // Takes the first grid found depth-first; the predicate accepts any grid.
            var grid = Find<DataGridView>(form, g => true);
            // Columns 4, 2 and 3 hold paper, number and name, giving rows such as
            // "A3|JN-A-101|一层平面图"; a null cell value concatenates as an empty string.
            return Sorted(grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[4].Value + "|" + r.Cells[2].Value + "|" + r.Cells[3].Value));
        }

        private static string Sorted(IEnumerable<string> rows)
        {
            // Ordinal ordering makes the joined string independent of scan order and culture; no
            // rows give "".
            return string.Join(";", rows.OrderBy(s => s, StringComparer.Ordinal));
        }

        private static string Log(MainForm form)
        {
            // The log is taken to be the first multiline TextBox in the form.
            return Find<TextBox>(form, t => t.Multiline).Text;
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first control of type T accepted by
        /// match, or null. Callers dereference the result without a check, so a missing control
        /// fails the test with a NullReferenceException.
        /// </summary>
        private static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                T hit = c as T;
                if (hit != null && match(hit))
                {
                    return hit;
                }
                hit = Find(c, match);
                if (hit != null)
                {
                    return hit;
                }
            }
            return null;
        }

        /// <summary>Clicks a button of the form as the user would (hidden forms included).</summary>
        private static List<string> Click(MainForm form, string text, params string[] answers)
        {
            // Replies are queued before the click because the handler reads them from the command
            // line while it runs.
            Host.QueueInput(answers);
            Button button = Find<Button>(form, b => b.Text == text);
            // OnClick is raised through reflection instead of PerformClick, so the handler runs
            // even when the button is not visible or selectable; the returned list holds the
            // dialogs it showed.
            return TestHost.Dialogs(() => typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(button, new object[] { EventArgs.Empty }));
        }

        /// <summary>The LISP frame pick, answered on the command line; waits until it has ended.</summary>
        private static List<string> FramePick(MainForm form, string answers)
        {
            // Each "|"-separated part becomes one command-line reply.
            var shown = Click(form, "框选图框", answers.Split('|'));
            DateTime start = DateTime.UtcNow;
            shown.AddRange(TestHost.Dialogs(() =>
            {
                // The pick hides the form. This loop pumps host and WinForms messages until the
                // form is visible again, for at most ten seconds.
                while (!form.Visible && DateTime.UtcNow - start < TimeSpan.FromSeconds(10))
                {
                    Host.Pump(1);
                    Application.DoEvents();
                }
            }));
            Assert.True(form.Visible, "the pick has not ended");
            return shown;
        }

        private static List<Entity> Marks()
        {
            // Reads the current space of the active document and keeps only entities on
            // JALVONIA_MARK that are not erased.
            var db = CoreApp.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                return space.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead))
                    .Where(e => !e.IsErased && e.Layer == "JALVONIA_MARK").ToList();
            }
        }

        [Fact]
        public void RecognizeCurrentListsEachFrameOnceWithPaperNumberAndName()
        {
            using (MainForm form = NewForm())
            {
                // The first scan runs on a drawing with no marks; the second repeats it after the
                // first has drawn its marks.
                TestHost.Dialogs(form.RecognizeCurrent);
                Assert.Equal(SampleFrames, Rows(form));
                // A second scan over the marks the first one drew finds the same frames.
                TestHost.Dialogs(form.RecognizeCurrent);
                Assert.Equal(SampleFrames, Rows(form));
                // The first sheet's paper is 297 mm high and 420 mm wide, matching its A3 row.
                Assert.Equal(new[] { 297.0, 420.0 }, new[] { form.Job.Sheets[0].HeightMm, form.Job.Sheets[0].WidthMm });
            }
        }

        [Fact]
        public void ChoosingARowMarksAllFramesZoomsToItAndClearRemovesTheMarks()
        {
            using (MainForm form = NewForm())
            {
                TestHost.Dialogs(form.RecognizeCurrent);
                var grid = Find<DataGridView>(form, g => true);
                DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[2].Value == "JN-A-104");
                // Moving the current cell to the JN-A-104 row is what draws the marks and zooms
                // the view; the test calls nothing else.
                grid.CurrentCell = row.Cells[1];
                PlotSheet sheet = (PlotSheet)row.Tag;
                List<Entity> marks = Marks();
                // Five rings and a number for the chosen frame, two rings and a number for each other one.
                Assert.Equal(6 + 5 * 3, marks.Count);
                // Exactly six marks use colour index 3, the same number as the chosen frame's
                // marks.
                Assert.Equal(6, marks.Count(e => e.ColorIndex == 3));
                var view = CoreApp.DocumentManager.MdiActiveDocument.Editor.GetCurrentView();
                // The view is centred on the sheet's centre. Its height is 1.1 times the frame's
                // world height, checked to 6 decimals.
                Assert.Equal(new Point2d(sheet.CenterX, sheet.CenterY), view.CenterPoint);
                Assert.Equal(sheet.WorldHeight * 1.1, view.Height, 6);
                // The marks are no frames: neither a pick over the marked frame nor a new scan takes them.
                FramePick(form, "1810,430|1490,-10");
                Assert.Equal(SampleFrames, Rows(form));
                // Choosing row 0 redraws the marks around another frame before the rescan.
                grid.CurrentCell = grid.Rows[0].Cells[1];
                TestHost.Dialogs(form.RecognizeCurrent);
                // No sheet is wider than 420 world units, so no ring of marks was taken as a
                // larger frame.
                Assert.Equal(420.0, form.Job.Sheets.Max(s => s.WorldWidth));
                var db = CoreApp.DocumentManager.MdiActiveDocument.Database;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var layer = (LayerTableRecord)tr.GetObject(((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))["JALVONIA_MARK"], OpenMode.ForRead);
                    // The mark layer is not plottable, so marks left in the drawing do not appear
                    // on printed sheets.
                    Assert.False(layer.IsPlottable);
                }
                // The clear button erases every mark that Marks can see.
                Click(form, "清除标记");
                Assert.Empty(Marks());
                form.Close();
            }
        }

        [Fact]
        public void FileQueueScansOpenAndAddedDrawingsAndClosesWhatItOpened()
        {
            string xref = TestHost.Sample("xref.dwg");
            // second.dwg is fetched but never queued. The two rows beyond SampleFrames are the two
            // sheets counted against xref.dwg, both flagged FromXref.
            TestHost.Sample("second.dwg");
            // The document count is recorded so the queue can be checked to close what it opened.
            int open = CoreApp.DocumentManager.Count;
            using (MainForm form = NewForm())
            {
                // Adds the drawings already open in the host, which brings in sample.dwg and its
                // six frames.
                Click(form, "添加已打开");
                // AddFilePaths is private, so the test adds xref.dwg by reflection, as the form's
                // own file picking would.
                typeof(MainForm).GetMethod("AddFilePaths", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new[] { xref } });
                TestHost.Dialogs(form.Recognize);
                Assert.Equal(QueueSource.FileList, form.Job.Source);
                Assert.Equal(Sorted((SampleFrames + ";A2|JN-S-02|Foundation plan;A3|JN-S-01|结构设计总说明").Split(';')), Rows(form));
                Assert.Equal(2, form.Job.Sheets.Count(s => s.FromXref && s.SourceFile == xref));
                // The lowest corner across the xref sheets is 100,100 in the coordinates the scan
                // reports.
                Assert.Equal(new Point2d(100, 100), new Point2d(form.Job.Sheets.Where(s => s.FromXref).Min(s => s.MinX), form.Job.Sheets.Where(s => s.FromXref).Min(s => s.MinY)));
                Assert.Contains("xref.dwg 识别 2 张", Log(form));
            }
            // Checked after the form is disposed: xref.dwg, opened only for the scan, is closed
            // again.
            Assert.Equal(open, CoreApp.DocumentManager.Count);
        }

        [Fact]
        public void FontAuditReportsMissingFontsOfADrawingTheQueueOpens()
        {
            string second = TestHost.Sample("second.dwg");
            using (MainForm form = NewForm())
            {
                typeof(MainForm).GetMethod("AddFilePaths", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new[] { second } });
                TestHost.Dialogs(form.Recognize);
                Assert.Equal("A2|JN-S-02|Foundation plan;A3|JN-S-01|结构设计总说明", Rows(form));
                // The warning names the font, its text style and the drawing.
                Assert.Contains("缺少字体 simplex.shx（文字样式 Standard）: second.dwg", Log(form));
                Directory.CreateDirectory(Path.Combine(Host.RootFolder, "Fonts"));
                // An empty file of that name in the host's Fonts folder is enough for the second
                // audit to stop reporting it.
                File.WriteAllText(Path.Combine(Host.RootFolder, "Fonts", "simplex.shx"), "");
                TestHost.Dialogs(form.Recognize);
                // Only the log after the latest "second.dwg 识别" entry is searched, because the
                // earlier warning is still in the box.
                Assert.DoesNotContain("缺少字体 simplex.shx", Log(form).Substring(Log(form).LastIndexOf("second.dwg 识别")));
                // Removing the font restores the missing-font state for later runs.
                File.Delete(Path.Combine(Host.RootFolder, "Fonts", "simplex.shx"));
            }
        }

        [Fact]
        public void NonPlanarViewIsWarnedBeforeRecognizing()
        {
            var view = CoreApp.DocumentManager.MdiActiveDocument.Editor.GetCurrentView();
            // A view direction of (1,1,1) is not a top-down view of the XY plane.
            view.ViewDirection = new Vector3d(1, 1, 1);
            try
            {
                using (MainForm form = NewForm())
                {
                    var shown = TestHost.Dialogs(form.RecognizeCurrent);
                    // The scan raises exactly one dialog, logs the warning, and still finds all
                    // six frames.
                    Assert.Single(shown);
                    Assert.Contains("非标准俯视视角", Log(form));
                    Assert.Equal(6, form.Job.Sheets.Count);
                }
            }
            finally
            {
                // The view direction is restored even on failure, so later tests scan from plan
                // view.
                view.ViewDirection = Vector3d.ZAxis;
            }
        }

        /// <summary>
        /// Within a row, "|" separates replies to one click and "/" separates clicks. A cancel on
        /// the first click, whether ESC, an empty reply or ESC after one corner, leaves scope Auto
        /// with all six sheets. In the last row the second click is cancelled; scope stays Window,
        /// yet the scan finds six sheets.
        /// </summary>
        [Theory]
        [InlineData("0,0|420,297", "Window", 2)]
        [InlineData("M|0,0|420,297|920,297|500,0|", "Window", 3)]
        [InlineData("T|M", "Model", 5)]
        [InlineData("T|L", "Layout", 1)]
        [InlineData("T|A", "All", 6)]
        [InlineData("ESC", "Auto", 6)]
        [InlineData("", "Auto", 6)]
        [InlineData("0,0|ESC", "Auto", 6)]
        [InlineData("0,0|420,297/ESC", "Window", 6)]
        public void PromptScopeSetsWindowsOrTraversal(string answers, string scope, int sheets)
        {
            using (MainForm form = NewForm())
            {
                // "/" separates clicks of 指定范围.
                foreach (string click in answers.Split('/'))
                {
                    Click(form, "指定范围", click.Split('|'));
                }
                Assert.Equal((ScopePick)Enum.Parse(typeof(ScopePick), scope), form.Job.Scope);
                TestHost.Dialogs(form.Recognize);
                Assert.Equal(sheets, form.Job.Sheets.Count);
            }
        }

        [Theory]
        [InlineData("拾取图框块", "500,0", "Block:TK_A3:", "JN-A-102,JN-A-105")]
        [InlineData("拾取图框块", "0,0|920,297", "Block:TK_A3:", "JN-A-102,JN-A-105")]
        [InlineData("拾取图层", "1000,100", "Layer::FRAME", "JN-A-101,JN-A-102,JN-A-103,JN-A-104,JN-A-105,JN-L-201")]
        [InlineData("拾取图层", "ESC", "Layer::", "JN-A-101,JN-A-102,JN-A-103,JN-A-104,JN-A-105,JN-L-201")]
        public void PickedBlockOrLayerNamesTheFrames(string button, string answers, string basis, string numbers)
        {
            using (MainForm form = NewForm())
            {
                Click(form, button, answers.Split('|'));
                RecognitionSettings r = form.Job.Recognition;
                // Basis, block names and layer names are joined with ":". A point at 500,0 or a
                // window over 0,0 to 920,297 takes block TK_A3, which names frames JN-A-102 and
                // JN-A-105. A layer pick at 1000,100 takes FRAME. ESC leaves the Layer basis with
                // no names, and all six frames are still found.
                Assert.Equal(basis, r.Basis + ":" + r.BlockNames + ":" + r.LayerNames);
                TestHost.Dialogs(form.Recognize);
                Assert.Equal(numbers, string.Join(",", form.Job.Sheets.Select(s => s.DrawingNumber).OrderBy(s => s)));
            }
        }

        /// <summary>
        /// Only the first row, whose last two points span a 420 by 297 frame, swaps where number
        /// and name are read. A 0.5 by 0.5 last window, or ESC after the first sample, leaves the
        /// number JN-A-101 and the name 一层平面图.
        /// </summary>
        [Theory]
        [InlineData("265,25|415,40|265,5|415,20|0,0|420,297", "一层平面图", "JN-A-101")]
        [InlineData("265,25|415,40|265,5|415,20|0,0|0.5,0.5", "JN-A-101", "一层平面图")]
        [InlineData("265,25|415,40|ESC", "JN-A-101", "一层平面图")]
        public void TitleSamplesDecideWhereNumberAndNameAreRead(string answers, string number, string name)
        {
            using (MainForm form = NewForm())
            {
                Click(form, "拾取图签样本", answers.Split('|'));
                TestHost.Dialogs(form.Recognize);
                // The sheet whose frame starts at x = 0 in model space is the one the samples were
                // taken from.
                PlotSheet first = form.Job.Sheets.First(s => s.MinX == 0 && s.IsModel);
                Assert.Equal(number + "|" + name, first.DrawingNumber + "|" + first.DrawingName);
            }
        }

        /// <summary>
        /// A window around the first two frames replaces both with one manual frame: 6 - 2 + 1 = 5.
        /// A window at x = 3000 touches none and adds one: 7. A 0.5 by 0.5 window is rejected as
        /// too small, and ESC adds nothing.
        /// </summary>
        [Theory]
        [InlineData("-10,-10|930,310", 5, "已补一张，并移除干涉 2 张")]
        [InlineData("3000,0|3420,297", 7, "已手动添加 1 张")]
        [InlineData("0,0|0.5,0.5", 6, "图框太小")]
        [InlineData("0,0|ESC", 6, null)]
        public void ManualFrameReplacesConflictingFrames(string answers, int count, string message)
        {
            using (MainForm form = NewForm())
            {
                TestHost.Dialogs(form.RecognizeCurrent);
                Click(form, "手动补框", answers.Split('|'));
                Assert.Equal(count, form.Job.Sheets.Count);
                // A manual sheet exists exactly when the count moved away from six.
                Assert.Equal(count != 6, form.Job.Sheets.Any(s => s.IsManual));
                if (message != null)
                {
                    Assert.Contains(message, Log(form));
                }
            }
        }

        /// <summary>
        /// A window drawn left to right takes the frames it fully encloses: 101, or none for
        /// 600,100 to 900,200. The same corners given right to left cross into frame 102. ESC, an
        /// empty reply or a cancelled second corner all log 已取消.
        /// </summary>
        [Theory]
        [InlineData("-5,-5|425,300", "JN-A-101", null)]
        [InlineData("600,100|900,200", "", "框选范围内没有方框")]
        [InlineData("900,200|600,100", "JN-A-102", null)]
        [InlineData("ESC", "", "已取消")]
        [InlineData("", "", "已取消")]
        [InlineData("0,0|ESC", "", "已取消")]
        public void LispFramePickSelectsByWindowOrCrossing(string answers, string numbers, string error)
        {
            using (MainForm form = NewForm())
            {
                var shown = FramePick(form, answers);
                Assert.Equal(numbers, string.Join(",", form.Job.Sheets.Select(s => s.DrawingNumber)));
                // A dialog is shown exactly when an error is expected.
                Assert.Equal(error == null ? 0 : 1, shown.Count);
                if (error != null)
                {
                    Assert.Contains(error, Log(form));
                }
                form.Close();
            }
        }

        /// <summary>
        /// With Auto scope, Space limits the scan to model frames (5), layouts (1) or both (6).
        /// With Layout space, keeping empty layouts adds a second whole-layout sheet. Layout scope
        /// with Model space still yields one sheet, and it is not a whole-layout sheet.
        /// </summary>
        [Theory]
        [InlineData(ScopePick.Auto, SpaceScope.Both, true, 6, 0)]
        [InlineData(ScopePick.Auto, SpaceScope.Model, true, 5, 0)]
        [InlineData(ScopePick.Auto, SpaceScope.Layout, true, 1, 1)]
        [InlineData(ScopePick.Auto, SpaceScope.Layout, false, 2, 2)]
        [InlineData(ScopePick.Layout, SpaceScope.Model, true, 1, 0)]
        public void ScopeAndSpaceChooseLayoutsAndWholeLayoutSheets(ScopePick scope, SpaceScope space, bool skipEmpty, int sheets, int whole)
        {
            var job = new PlotJob { Scope = scope, Recognition = new RecognitionSettings { Space = space, SkipEmptyLayouts = skipEmpty } };
            string path = TestHost.Sample("sample.dwg");
            // Scan runs on a file loaded from disk, with null for its last argument, and returns
            // the sheets without going through the form.
            List<PlotSheet> found = FrameScanner.Scan(DrawingFile.Load(path), path, job, null);
            Assert.Equal(sheets, found.Count);
            Assert.Equal(whole, found.Count(s => s.IsLayoutSheet));
        }

        /// <summary>
        /// INSUNITS 4 is millimetres, 1 inches and 5 centimetres. A 16.535 by 11.693 inch frame is
        /// 420 by 297 mm, so it is named A3 but carries a unit warning. A 10 by 7 mm frame becomes
        /// custom paper with a warning that it is under 20 mm.
        /// </summary>
        [Theory]
        [InlineData(4, 420, 297, true, "A3:1:")]
        [InlineData(4, 420, 297, false, "A3:2:")]
        [InlineData(1, 16.535, 11.693, true, "A3:1:图形单位为")]
        [InlineData(5, 42, 29.7, true, "A3:1:图形单位为厘米")]
        [InlineData(4, 10, 7, true, "自定义:1:图幅不足 20 毫米")]
        public void PaperComesFromInsunitsAndBlankFramesAreLeftOut(int insunits, double w, double h, bool excludeBlank, string expected)
        {
            // Writes a text drawing with two closed w by h rectangles side by side; only the first
            // contains a line, so the second is a blank frame that ExcludeEmptyFrames drops.
            string path = Path.Combine(TestHost.WorkDir, "units" + insunits + ".dwg");
            // Invariant formatting keeps "." as the decimal point in the written coordinates
            // whatever the test machine's culture is.
            Func<double, string> f = v => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            File.WriteAllText(path, "INSUNITS " + insunits + "\nPLINE closed 0,0 " + f(w) + ",0 " + f(w) + "," + f(h) + " 0," + f(h)
                + "\nLINE " + f(w / 4) + "," + f(h / 4) + " " + f(w / 2) + "," + f(h / 2)
                + "\nPLINE closed " + f(2 * w) + ",0 " + f(3 * w) + ",0 " + f(3 * w) + "," + f(h) + " " + f(2 * w) + "," + f(h) + "\n");
            var job = new PlotJob { Recognition = new RecognitionSettings { ExcludeEmptyFrames = excludeBlank } };
            List<PlotSheet> found = FrameScanner.Scan(DrawingFile.Load(path), path, job, null);
            // StartsWith allows the unit warning to continue past the expected prefix.
            Assert.StartsWith(expected, found[0].PaperName + ":" + found.Count + ":" + found[0].UnitWarning);
        }
    }
}
