/*
 * Drives whole plot runs through the plug-in against sample drawings and checks the files they
 * leave: PDF page sizes and bookmarks, PNG pixel sizes, PLT and EPS headers, and how naming
 * conflicts, missing paper, duplicate paths and cancellation play out. Scan recognizes copied
 * samples as a file queue and names the sheets. Run then calls AcadSession.Plot and pumps the host
 * until the FinishedNotice it hooked fires, so each assertion sees the finished run. Smaller tests
 * reach private PlotRunner rules by reflection for rotation, fixed scale against the printable
 * area, media name matching and PDF merging.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AcadLt;
using Autodesk.AutoCAD.DatabaseServices;
using JalvoNia.Acad;
using JalvoNia.Core;
using JalvoNia.UI;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace JalvoNia.Tests
{
    /// <summary>The LT batch plot: AcadSession.Plot writes one -PLOT script per drawing, the poll stages the outputs.</summary>
    public class PlotTests
    {
        /// <summary>
        /// A new instance per test, so the host is loaded before each one.
        /// </summary>
        public PlotTests()
        {
            TestHost.Load();
        }

        /// <summary>
        /// Each test writes into its own folder under the work folder, so counts of files left
        /// there are not disturbed by other tests.
        /// </summary>
        private static PlotScheme Scheme(string folder)
        {
            return new PlotScheme { DirectoryPreset = DirectoryPreset.Custom, CustomDirectory = Path.Combine(TestHost.WorkDir, folder) };
        }

        /// <summary>Scans copies of the sample drawings as a file queue and names the sheets.</summary>
        private static PlotJob Scan(AcadSession session, PlotScheme scheme, params string[] drawings)
        {
            // Recognize fills job.Sheets from the listed files with no log, and Naming.Assign
            // follows so every sheet has an output name and path before Run.
            var job = new PlotJob { Source = QueueSource.FileList, Scheme = scheme };
            foreach (string d in drawings)
            {
                job.Files.Add(new PlotFileEntry { Path = TestHost.Sample(d) });
            }
            session.Recognize(job, null);
            Naming.Assign(job.Sheets, scheme);
            return job;
        }

        /// <summary>Plots and pumps the stand-in (Idle and the plug-in's timer) until FinishedNotice.</summary>
        private static Log Run(AcadSession session, PlotJob job, PlotScheme scheme, PlotRunState state = null)
        {
            // Any FinishedNotice already on the state is kept and called after done is set, so a
            // caller's own notice still runs.
            var log = new Log();
            state = state ?? new PlotRunState();
            bool done = false;
            Action<PlotRunState> prior = state.FinishedNotice;
            state.FinishedNotice = s => { done = true; if (prior != null) prior(s); };
            // Plot must return -2 at once, with the run continuing as the host is pumped. Pump
            // gives up after 60 seconds, and the next assertion then shows the log.
            Assert.Equal(-2, session.Plot(job, scheme, state, log));
            Pump(() => done);
            Assert.True(done, "FinishedNotice never came: " + string.Join(" | ", log.Lines));
            return log;
        }

        /// <summary>Pumps as the host window's 100 ms timer does: a script runs one command a turn.</summary>
        private static void Pump(Func<bool> until)
        {
            // The condition is checked before every turn, so one already true returns at once.
            // Each turn pumps the host once, lets Windows Forms handle its messages and waits 100
            // ms.
            DateTime end = DateTime.UtcNow.AddSeconds(60);
            while (!until() && DateTime.UtcNow < end)
            {
                Host.Pump(1);
                Application.DoEvents();
                Thread.Sleep(100);
            }
        }

        private static PdfDocument Open(string path)
        {
            // Opened in import mode; callers dispose the document through using.
            return PdfReader.Open(path, PdfDocumentOpenMode.Import);
        }

        private static byte[] Content(string path)
        {
            using (PdfDocument doc = Open(path))
            {
                // Joins the first page's content streams into one and returns its bytes, so two
                // plots can be compared by what they draw.
                return doc.Pages[0].Contents.CreateSingleContent().Stream.Value;
            }
        }

        [Fact]
        public void PdfPlotOfTwoDrawingsPutsEachSheetOnTheAskedPaperAndMergesWithBookmarks()
        {
            // sample.dwg and second.dwg yield 8 sheets between them; the scheme asks for
            // full-bleed A2 landscape paper and one merged file named set.
            var session = new AcadSession();
            PlotScheme scheme = Scheme("pdf");
            scheme.PaperMode = "ISO_full_bleed_A2_(594.00_x_420.00_MM)";
            scheme.MergePdf = true;
            scheme.MergeFileName = "set";
            PlotJob job = Scan(session, scheme, "sample.dwg", "second.dwg");
            Assert.Equal(8, job.Sheets.Count);

            Run(session, job, scheme);

            foreach (PlotSheet sheet in job.Sheets)
            {
                Assert.Equal(SheetState.Done, sheet.State);
                using (PdfDocument doc = Open(sheet.OutputPath))
                {
                    // Landscape frames on the A2 sheet as it is; portrait frames turn it to portrait.
                    bool wide = sheet.WorldWidth > sheet.WorldHeight;
                    Assert.Equal(wide ? 594 : 420, doc.Pages[0].Width.Millimeter, 0);
                    Assert.Equal(wide ? 420 : 594, doc.Pages[0].Height.Millimeter, 0);
                }
            }
            // JN-A-101 and JN-S-01 have the same window 0,0-420,297, each in its own drawing.
            PlotSheet a101 = job.Sheets.Single(s => s.DrawingNumber == "JN-A-101");
            PlotSheet s01 = job.Sheets.Single(s => s.DrawingNumber == "JN-S-01");
            Assert.Equal(a101.MaxX, s01.MaxX);
            // Equal windows with different page bytes show that each sheet was plotted from its
            // own drawing.
            Assert.NotEqual(Content(a101.OutputPath), Content(s01.OutputPath));

            using (PdfDocument merged = Open(Path.Combine(scheme.CustomDirectory, "set.pdf")))
            {
                Assert.Equal(8, merged.PageCount);
                // Bookmarks follow sheet order, each titled number, space, name.
                Assert.Equal(job.Sheets.Select(s => s.DrawingNumber + " " + s.DrawingName), merged.Outlines.Select(o => o.Title));
            }
        }

        [Fact]
        public void MergeWithoutKeepingSinglePagesLeavesOnlyTheMergedPdf()
        {
            // With KeepSinglePages off only the merged file may remain. With no MergeFileName set
            // it is named 合并图纸.pdf, and second.dwg's two sheets give it two pages.
            var session = new AcadSession();
            PlotScheme scheme = Scheme("merge-only");
            scheme.MergePdf = true;
            scheme.KeepSinglePages = false;
            PlotJob job = Scan(session, scheme, "second.dwg");

            Run(session, job, scheme);

            Assert.Equal(new[] { "合并图纸.pdf" }, Directory.GetFiles(scheme.CustomDirectory).Select(Path.GetFileName));
            using (PdfDocument merged = Open(Path.Combine(scheme.CustomDirectory, "合并图纸.pdf")))
            {
                Assert.Equal(2, merged.PageCount);
            }
        }

        [Fact]
        public void PngPlotHasThePixelSizeTheDpiAsksFor()
        {
            var session = new AcadSession();
            session.EnsureVirtualFilePlotters();
            PlotScheme scheme = Scheme("png");
            scheme.FileOutputFormat = FileOutputFormat.Png;
            // The expected sizes follow from millimetres ÷ 25.4 × 50, rounded to the nearest
            // pixel.
            scheme.Advanced.ImageDpi = 50;
            PlotJob job = Scan(session, scheme, "second.dwg");

            Run(session, job, scheme);

            // 420 x 297 mm at 50 dpi = 827 x 585 px; 594 x 420 mm = 1169 x 827 px.
            var sizes = job.Sheets.Select(s => { using (var b = new Bitmap(s.OutputPath)) return b.Width + "x" + b.Height; });
            Assert.Equal(new[] { "827x585", "1169x827" }, sizes);
        }

        [Fact]
        public void PltAndEpsWithThePdfDeviceAreWrittenByTheJalvoniaPlottersAndTheSchemeKeepsItsDevice()
        {
            // The scheme names the PDF device but asks for PLT and EPS files. After each run the
            // device name must be unchanged, every sheet must report 成功, and each file must start
            // with its format's header: the escape sequence for PLT and %!PS-Adobe for EPS.
            var session = new AcadSession();
            foreach (FileOutputFormat format in new[] { FileOutputFormat.Plt, FileOutputFormat.Eps })
            {
                PlotScheme scheme = Scheme("lt-" + format);
                scheme.FileOutputFormat = format;
                scheme.DeviceName = "DWG To PDF.pc3";
                PlotJob job = Scan(session, scheme, "second.dwg");

                Run(session, job, scheme);

                Assert.Equal("DWG To PDF.pc3", scheme.DeviceName);
                Assert.All(job.Sheets, s =>
                {
                    Assert.Equal("成功", s.Status);
                    Assert.StartsWith(format == FileOutputFormat.Plt ? "\u001b%-12345X" : "%!PS-Adobe", File.ReadAllText(s.OutputPath));
                });
            }
        }

        [Theory]
        [InlineData(ConflictPolicy.Rename, "JN-S-01_结构设计总说明 (2).pdf")]
        [InlineData(ConflictPolicy.Overwrite, "JN-S-01_结构设计总说明.pdf")]
        public void SecondPlotWithTheSameNamesFollowsTheConflictPolicy(ConflictPolicy policy, string second)
        {
            // The first run writes second.dwg's two sheets, and the pause of just over a second
            // lets a rewrite show a later write time. Naming.Assign runs again so it sees the
            // files now on disk. Rename picks (2) names and leaves four files, Overwrite reuses
            // the names and leaves two, and the first file exists either way.
            var session = new AcadSession();
            PlotScheme scheme = Scheme("conflict-" + policy);
            scheme.Conflict = policy;
            PlotJob job = Scan(session, scheme, "second.dwg");
            Run(session, job, scheme);
            string first = job.Sheets[0].OutputPath;
            DateTime firstTime = File.GetLastWriteTimeUtc(first);
            Thread.Sleep(1100);

            Naming.Assign(job.Sheets, scheme);
            Run(session, job, scheme);

            Assert.Equal(second, job.Sheets[0].OutputName);
            Assert.Equal(SheetState.Done, job.Sheets[0].State);
            Assert.True(File.Exists(first));
            Assert.True(File.GetLastWriteTimeUtc(job.Sheets[0].OutputPath) > firstTime);
            Assert.Equal(policy == ConflictPolicy.Rename ? 4 : 2, Directory.GetFiles(scheme.CustomDirectory).Length);
        }

        [Fact]
        public void SkipsMissingPaperSheetsAndRefusesADuplicateOutputPath()
        {
            // Only three sheets stay selected: one with a 缺纸 status, one plain, and one given the
            // plain sheet's output path. The missing-paper sheet is skipped and logged, with its
            // status untouched and no file written. The later duplicate fails with 输出文件重名, while
            // the first holder of the path plots.
            var session = new AcadSession();
            PlotScheme scheme = Scheme("guard");
            PlotJob job = Scan(session, scheme, "sample.dwg");
            job.Sheets.ForEach(s => s.Selected = false);
            PlotSheet missing = job.Sheets[0], kept = job.Sheets[1], twin = job.Sheets[2];
            missing.Selected = kept.Selected = twin.Selected = true;
            missing.Status = "缺纸：A0";
            twin.OutputPath = kept.OutputPath;

            Log log = Run(session, job, scheme);

            Assert.Equal(SheetState.Done, kept.State);
            Assert.Equal(SheetState.Failed, twin.State);
            Assert.Equal("输出文件重名", twin.Status);
            Assert.Equal("缺纸：A0", missing.Status);
            Assert.False(File.Exists(missing.OutputPath));
            Assert.Contains(log.Lines, l => l.EndsWith("缺纸，已跳过"));
        }

        [Fact]
        public void CancelOfTheRestStopsBeforeTheNextDrawingsBatch()
        {
            // sample.dwg holds 6 of the 8 sheets. Cancelling the rest while its batch script runs
            // must let that drawing finish and leave second.dwg's sheets Cancelled, marked 未打印,
            // with no files. The last progress must carry the name 批脚本 6/8 at index 6 of 8.
            var session = new AcadSession();
            PlotScheme scheme = Scheme("cancel");
            PlotJob job = Scan(session, scheme, "sample.dwg", "second.dwg");
            var state = new PlotRunState();
            var seen = new List<string>();
            // 全部取消 is clicked once the progress shows the first drawing's script running.
            state.ProgressNotice = s =>
            {
                seen.Add(s.CurrentName + " " + s.Index + "/" + s.Total);
                // CancelRemaining keeps the request from being repeated each time the notice
                // fires.
                if (s.CurrentName == "批脚本出图中…" && !s.CancelRemaining)
                {
                    s.RequestCancel(true);
                }
            };

            Run(session, job, scheme, state);

            Assert.All(job.Sheets.Where(s => s.SourceFile.EndsWith("sample.dwg")), s => Assert.Equal(SheetState.Done, s.State));
            Assert.All(job.Sheets.Where(s => s.SourceFile.EndsWith("second.dwg")), s =>
            {
                Assert.Equal(SheetState.Cancelled, s.State);
                Assert.Equal("未打印", s.Status);
                Assert.False(File.Exists(s.OutputPath));
            });
            Assert.Equal("批脚本 6/8 6/8", seen.Last());
        }

        [Fact]
        public void CtrlCEndsARunningBatchScriptBeforeItsLastSheet()
        {
            // Runs the batch script on the opened drawing directly, without AcadSession.Plot. Once
            // the first sheet's file appears, CancelIfBusy is called and the host is pumped until
            // CMDACTIVE is 0. The captured command text must contain *Cancel*, and the last
            // sheet's file must not exist, so the script stopped mid-batch.
            PlotScheme scheme = Scheme("ctrl-c");
            PlotJob job = Scan(new AcadSession(), scheme, "sample.dwg");
            var doc = Host.Open(job.Sheets[0].SourceFile);
            Func<bool> idle = () => Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE")) == 0;

            string written = TestHost.Written(() =>
            {
                LtPlotScript.PlotAll(doc, job.Sheets, scheme, new Log());
                Pump(() => File.Exists(job.Sheets[0].OutputPath));
                LtPlotScript.CancelIfBusy(doc);
                Pump(idle);
            });

            Assert.True(idle());
            Assert.Contains("*Cancel*", written);
            Assert.True(File.Exists(job.Sheets[0].OutputPath));
            Assert.False(File.Exists(job.Sheets.Last().OutputPath));
        }

        [Fact]
        public void MainFormShowsEachSheetsResultWhenThePlotEnds()
        {
            // second.dwg is open as the current drawing, so RecognizeCurrent finds its two sheets.
            // The scheme is set in code and the form's private ShowScheme invoked before
            // recognizing, and NamePattern {num} names each file by drawing number, e.g.
            // JN-S-02.pdf.
            Host.Open(TestHost.Sample("second.dwg"));
            using (var form = new MainForm(new AcadSession(), false))
            {
                PlotScheme scheme = form.Scheme;
                scheme.DeviceName = "DWG To PDF.pc3";
                scheme.PaperMode = PlotScheme.AutoPaper;
                scheme.FileOutputFormat = FileOutputFormat.Pdf;
                scheme.PlotToFile = true;
                scheme.MergePdf = false;
                scheme.Conflict = ConflictPolicy.Overwrite;
                scheme.DirectoryPreset = DirectoryPreset.Custom;
                scheme.CustomDirectory = Path.Combine(TestHost.WorkDir, "form");
                scheme.NamePattern = "{num}";
                typeof(MainForm).GetMethod("ShowScheme", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                form.RecognizeCurrent();
                Label progress = (Label)Private(form, "_progressText");
                DataGridView grid = (DataGridView)Private(form, "_grid");

                // Plot runs inside TestHost.Dialogs, and the host is pumped until the progress
                // label starts with 完成.
                TestHost.Dialogs(() =>
                {
                    form.Plot();
                    Pump(() => progress.Text.StartsWith("完成"));
                });

                Assert.Equal("完成：成功 2，失败 0，共 2", progress.Text);
                // Column 5 of each grid row holds the sheet's status text.
                Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.Equal("成功", r.Cells[5].Value));
                Assert.True(File.Exists(Path.Combine(scheme.CustomDirectory, "JN-S-02.pdf")));
            }
        }

        /// <summary>
        /// Reads a private instance field by name; a missing field ends in an exception.
        /// </summary>
        private static object Private(object target, string field)
        {
            return target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// Uses Single, so the name and argument count must pick out exactly one private static
        /// overload.
        /// </summary>
        private static object Call(Type type, string name, params object[] args)
        {
            MethodInfo m = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
                .Single(x => x.Name == name && x.GetParameters().Length == args.Length);
            return m.Invoke(null, args);
        }

        /// <summary>
        /// A frame at the origin whose world size equals its size in millimetres, so it is drawn at
        /// 1:1.
        /// </summary>
        private static PlotSheet Frame(double w, double h)
        {
            return new PlotSheet { MaxX = w, MaxY = h, WidthMm = w, HeightMm = h };
        }

        // Rotation: 90 when the frame's shape differs from the paper's; with no paper known,
        // file output counts as portrait and image output follows the frame.
        [Theory]
        [InlineData(420, 297, FileOutputFormat.Pdf, PlotRotation.Degrees090)]
        [InlineData(297, 420, FileOutputFormat.Pdf, PlotRotation.Degrees000)]
        [InlineData(420, 297, FileOutputFormat.Png, PlotRotation.Degrees000)]
        public void RotationTurnsAFrameWhoseShapeDiffersFromThePaper(double w, double h, FileOutputFormat format, PlotRotation expected)
        {
            // With no PlotSettings the paper is unknown. A PDF counts as portrait, so 420×297
            // turns 90 and 297×420 stays at 0, while PNG follows the frame, so 420×297 stays at 0.
            var scheme = new PlotScheme { FileOutputFormat = format };
            Assert.Equal(expected, Call(typeof(PlotRunner), "Rotation", Frame(w, h), scheme));
        }

        [Fact]
        public void RotationOnAKnownPaperComparesWithItsShape()
        {
            // A landscape frame on 594 x 841 paper gives 90.
            var settings = new PlotSettings(true);
            // Passing the settings selects the three-argument Rotation, which compares the frame
            // with the chosen medium.
            PlotSettingsValidator.Current.SetPlotConfigurationName(settings, "DWG To PDF.pc3", "ISO_A1_(594.00_x_841.00_MM)");
            Assert.Equal(PlotRotation.Degrees090, Call(typeof(PlotRunner), "Rotation", Frame(841, 594), new PlotScheme(), settings));
        }

        // A1 landscape of DWG To PDF prints 831 x 584 (5 mm margins): 841 x 594 at 1:1 overflows,
        // at 1:2 it needs 420.5 x 297 and fits; 810 wide at 1:1 nearly fills the paper (97%).
        [Theory]
        [InlineData("FixedScaleOverflowsPaper", 841, 594, 1, true)]
        [InlineData("FixedScaleOverflowsPaper", 841, 594, 2, false)]
        [InlineData("FixedScaleOverflowsPaper", 831.4, 584, 1, false)]
        [InlineData("FrameNearlyFillsPaper", 810, 500, 1, true)]
        [InlineData("FrameNearlyFillsPaper", 700, 500, 1, false)]
        [InlineData("FrameNearlyFillsPaper", 810, 500, 2, false)]
        public void FixedScaleIsCheckedAgainstThePrintableArea(string rule, double w, double h, double denominator, bool expected)
        {
            // Each row calls the named private rule on A1 landscape. 831.4×584 at 1:1 counts as
            // fitting, so a few tenths over the printable width are tolerated. 700 wide fills only
            // 84 %, and 810 at 1:2 needs just 405, so neither counts as nearly full.
            var settings = new PlotSettings(true);
            PlotSettingsValidator.Current.SetPlotConfigurationName(settings, "DWG To PDF.pc3", "ISO_A1_(841.00_x_594.00_MM)");
            Assert.Equal(expected, Call(typeof(PlotRunner), rule, settings, Frame(w, h), denominator));
        }

        // Media names match in either orientation within 2% of relative difference.
        [Theory]
        [InlineData("P_(1189.00_x_841.00_MM)", "P_(841.00_x_1189.00_MM)", true)]
        [InlineData("P_(1189.00_x_841.00_MM)", "P_(1195.00_x_845.00_MM)", true)]
        [InlineData("P_(1189.00_x_841.00_MM)", "P_(1600.00_x_1280.00_MM)", false)]
        [InlineData("ISO_A1_(841.00_x_594.00_MM)", "ISO_A2_(594.00_x_420.00_MM)", false)]
        public void MediaNamesMatchInEitherOrientation(string wanted, string actual, bool expected)
        {
            // 1195 and 845 differ from 1189 and 841 by about 0.5 %, inside the 2 %; 1600×1280, and
            // A1 against A2, are far outside it.
            Assert.Equal(expected, Call(typeof(PlotRunner), "MediaNamesMatch", wanted, actual));
        }

        [Fact]
        public void MergeSkipsAFragmentSourceAndItsBookmark()
        {
            // a.pdf and b.pdf are one-page documents, and bad.pdf is 15 bytes of text starting
            // with a PDF header.
            string dir = Path.Combine(TestHost.WorkDir, "merger");
            Directory.CreateDirectory(dir);
            string a = Path.Combine(dir, "a.pdf"), bad = Path.Combine(dir, "bad.pdf"), b = Path.Combine(dir, "b.pdf"), output = Path.Combine(dir, "all.pdf");
            foreach (string path in new[] { a, b })
            {
                using (var doc = new PdfDocument())
                {
                    doc.AddPage();
                    doc.Save(path);
                }
            }
            File.WriteAllText(bad, "%PDF-1.4 broken"); // under 64 bytes: a fragment

            // Titles pair with sources by position, so skipping bad.pdf must also drop its title B
            // 2, leaving two pages bookmarked A 1 and C 3.
            PdfMerger.Merge(new[] { a, bad, b }, new[] { "A 1", "B 2", "C 3" }, output);

            using (PdfDocument merged = Open(output))
            {
                Assert.Equal(2, merged.PageCount);
                Assert.Equal(new[] { "A 1", "C 3" }, merged.Outlines.Select(o => o.Title));
            }
        }
    }
}
