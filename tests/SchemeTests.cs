/*
 * Tests of plot schemes and plotting. They cover the command-line preview sequence, keeping a
 * scheme edited in the form across later forms, the device, paper and style lists, taking the
 * current layout's setup, and deploying the JALVONIA pc3 files from templates. They also run a
 * real three-sheet plot with a merged PDF and check the self-test flag at plugin load. Scheme
 * fields are found through the label text in their TableLayoutPanel row, and host state each test
 * changes (the style mode, a template file, the active document) is put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AcadLt;
using JalvoNia.Acad;
using JalvoNia.Core;
using JalvoNia.UI;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace JalvoNia.Tests
{
    public class SchemeTests
    {
        public SchemeTests()
        {
            TestHost.Load();
        }

        /// <summary>
        /// Lazily yields every descendant control depth-first, each parent before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in All(c))
                {
                    yield return d;
                }
            }
        }

        /// <summary>The control on the row of the scheme table labelled <paramref name="label"/>.</summary>
        private static T Field<T>(Form form, string label) where T : Control
        {
            // Finds the first label with exactly this text; First throws if there is none.
            Label text = All(form).OfType<Label>().First(l => l.Text == label);
            var table = (TableLayoutPanel)text.Parent;
            // The field is the control in column 1 of the label's row; the cast throws if it is
            // another type.
            return (T)table.GetControlFromPosition(1, table.GetRow(text));
        }

        private static T Named<T>(Form form, string text) where T : Control
        {
            return All(form).OfType<T>().First(c => c.Text == text);
        }

        private static string Window(PlotSheet s)
        {
            // Formats a sheet's window the way the preview writes it, with up to two decimals in
            // invariant culture, e.g. "window 0,0 - 420,297".
            return string.Format(CultureInfo.InvariantCulture, "window {0:0.##},{1:0.##} - {2:0.##},{3:0.##}", s.MinX, s.MinY, s.MaxX, s.MaxY);
        }

        [Theory]
        [InlineData("E")]
        [InlineData("ESC")]
        public void PreviewShowsEachSelectedSheetInTurnAndStopsOnEOrEsc(string reply)
        {
            var session = new AcadSession();
            var job = new PlotJob();
            // Recognises the active drawing to fill the job with at least four sheets.
            session.Recognize(job, new Log());
            Assert.True(job.Sheets.Count >= 4);
            job.Sheets[1].Selected = false;
            // The empty reply moves on from the first shown sheet; the second reply, E or ESC,
            // ends the preview.
            Host.QueueInput("", reply);
            int last = -1;
            // Starting at index 0, sheet 1 is skipped because it is not selected, so the preview
            // shows sheets 0 and 2 and returns 2 as the last index shown.
            string written = TestHost.Written(() => last = session.PreviewSequence(job.Sheets, 0, new PlotScheme()));
            Assert.Equal(2, last);
            int first = written.IndexOf(Window(job.Sheets[0]), StringComparison.Ordinal);
            Assert.True(first >= 0, written);
            Assert.True(written.IndexOf(Window(job.Sheets[2]), StringComparison.Ordinal) > first, written);
            Assert.DoesNotContain(Window(job.Sheets[1]), written);
            Assert.DoesNotContain(Window(job.Sheets[3]), written);
            // The "next" prompt appears once after each of the two sheets shown.
            Assert.Equal(2, written.Split(new[] { "空格或回车预览下一张" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void SchemeKeptWithOkIsTheOneTheNextFormsUseAndCancelLeavesIt()
        {
            // Deleting the saved scheme makes the first form start from defaults.
            File.Delete(MainForm.SchemeFile);
            using (var form = new MainForm(new AcadSession(), true))
            {
                form.Show();
                Field<ComboBox>(form, "打印设备").Text = "JALVONIA PDF.pc3";
                // The orientation and conflict combo indexes equal the enum values, so the test
                // sets them by casting.
                Field<ComboBox>(form, "方向").SelectedIndex = (int)OrientationMode.Portrait;
                Field<NumericUpDown>(form, "份数").Value = 3;
                Named<CheckBox>(form, "合并 PDF").Checked = true;
                Field<TextBox>(form, "合并文件名").Text = "全部.pdf";
                Field<ComboBox>(form, "同名文件").SelectedIndex = (int)ConflictPolicy.Overwrite;
                // Image DPI is set on the scheme object directly; the test finds no field for it.
                form.Scheme.Advanced.ImageDpi = 150;
                // OK saves the scheme; the second form shows that it reads the saved values back.
                Named<Button>(form, "确定").PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
            using (var form = new MainForm(new AcadSession(), true))
            {
                form.Show();
                Assert.Equal("JALVONIA PDF.pc3", Field<ComboBox>(form, "打印设备").Text);
                Assert.Equal(3, Field<NumericUpDown>(form, "份数").Value);
                Field<NumericUpDown>(form, "份数").Value = 7;
                Field<ComboBox>(form, "打印设备").Text = "DWG To PDF.pc3";
                // Cancel must discard the edits to copies and device, so the values saved by OK
                // survive.
                Named<Button>(form, "取消").PerformClick();
                form.Close();
            }
            // A form built with false uses the scheme saved by the OK above.
            using (var main = new MainForm(new AcadSession(), false))
            {
                PlotScheme s = main.Scheme;
                Assert.Equal("JALVONIA PDF.pc3", s.DeviceName);
                Assert.Equal(OrientationMode.Portrait, s.Orientation);
                Assert.Equal(3, s.Copies);
                Assert.True(s.MergePdf);
                Assert.Equal("全部.pdf", s.MergeFileName);
                Assert.Equal(ConflictPolicy.Overwrite, s.Conflict);
                Assert.Equal(150, s.Advanced.ImageDpi);
            }
        }

        [Theory]
        [InlineData(1, ".ctb")]
        [InlineData(0, ".stb")]
        public void ListsShowHostDevicesMediaOfTheChosenDeviceAndTheDrawingsKindOfStyles(short pstylemode, string kind)
        {
            var session = new AcadSession();
            // The old value is restored in finally so other tests keep the host's style mode.
            object old = SysVars.Get("PSTYLEMODE");
            SysVars.Set("PSTYLEMODE", pstylemode);
            try
            {
                using (var form = new MainForm(session, true))
                {
                    form.Show();
                    ComboBox device = Field<ComboBox>(form, "打印设备");
                    Assert.Equal(session.PlotDevices(), device.Items.Cast<string>());
                    Assert.Contains("JALVONIA PNG.pc3", device.Items.Cast<string>());
                    device.SelectedItem = "JALVONIA PNG.pc3";
                    List<string> papers = Field<ComboBox>(form, "纸张").Items.Cast<string>().ToList();
                    // The paper list begins with the automatic entry, followed by the chosen
                    // device's media in the session's order.
                    Assert.Equal(PlotScheme.AutoPaper, papers[0]);
                    Assert.Equal(session.MediaNames("JALVONIA PNG.pc3"), papers.Skip(1));
                    Assert.Contains("Sun Hi-Res (1600.00 x 1280.00 Pixels)", papers);
                    // The first style entry is skipped; the rest must equal the session's style
                    // sheets of the current kind.
                    List<string> styles = Field<ComboBox>(form, "打印样式").Items.Cast<string>().Skip(1).ToList();
                    Assert.Equal(session.StyleSheetNames().Where(n => n.EndsWith(kind)), styles);
                    Assert.NotEmpty(styles);
                    form.Close();
                }
            }
            finally
            {
                SysVars.Set("PSTYLEMODE", old);
            }
        }

        [Fact]
        public void TakingTheLayoutSetupFillsDeviceMediaStyleAndPlacement()
        {
            using (var form = new MainForm(new AcadSession(), true))
            {
                form.Show();
                Field<ComboBox>(form, "打印设备").Text = "JALVONIA PNG.pc3";
                Named<CheckBox>(form, "居中打印").Checked = false;
                // Taking the layout setup overrides the device chosen just before and turns
                // centred plotting back on.
                Named<Button>(form, "取当前布局设置").PerformClick();
                Assert.Equal("DWG To PDF.pc3", Field<ComboBox>(form, "打印设备").Text);
                Assert.Equal("ISO_full_bleed_A3_(420.00_x_297.00_MM)", Field<ComboBox>(form, "纸张").Text);
                Assert.Equal("monochrome.ctb", Field<ComboBox>(form, "打印样式").Text);
                Assert.True(Named<CheckBox>(form, "居中打印").Checked);
                form.Close();
            }
        }

        [Fact]
        public void JalvoniaFilePlottersDeployFromTheTemplatesBesideTheDll()
        {
            string[] names = { "PDF", "DWF", "JPG", "PNG", "HPGL", "EPS" };
            // Each name pairs by index with its kind; HPGL maps to Plt.
            PlotDeviceKind[] kinds = { PlotDeviceKind.Pdf, PlotDeviceKind.Dwf, PlotDeviceKind.Jpg, PlotDeviceKind.Png, PlotDeviceKind.Plt, PlotDeviceKind.Eps };
            foreach (string n in names)
            {
                // Deleting the deployed files forces EnsureVirtualFilePlotters to recreate them
                // from the templates.
                File.Delete(Path.Combine(PlotterFiles.PlottersFolder, "JALVONIA " + n + ".pc3"));
            }
            IList<string> devices = new AcadSession().EnsureVirtualFilePlotters();
            for (int i = 0; i < names.Length; i++)
            {
                Assert.Contains("JALVONIA " + names[i] + ".pc3", devices);
                PlotDevice d = PlotDevice.Find("JALVONIA " + names[i] + ".pc3");
                Assert.Equal(kinds[i], d.Kind);
                Assert.NotEmpty(d.Media);
            }
        }

        [Fact]
        public void EpsTemplateWithFileOutputOffDeploysSetToFileOutput()
        {
            string template = Path.Combine(Path.GetDirectoryName(typeof(AcadSession).Assembly.Location), "Resources", "Plotters", "JALVONIA EPS.pc3");
            // The template's bytes are kept so finally can restore them whatever happens.
            byte[] kept = File.ReadAllBytes(template);
            try
            {
                // ReadText turns the pc3 bytes into text, the two flags are set to FALSE, and Pack
                // writes the bytes back.
                File.WriteAllBytes(template, PlotterFiles.Pack(PlotterFiles.ReadText(kept)
                    .Replace("file_only=TRUE", "file_only=FALSE").Replace("plot_to_file=TRUE", "plot_to_file=FALSE")));
                File.Delete(Path.Combine(PlotterFiles.PlottersFolder, "JALVONIA EPS.pc3"));
                new AcadSession().EnsureVirtualFilePlotters();
                Dictionary<string, string> fields = PlotterFiles.Fields(PlotterFiles.ReadText(File.ReadAllBytes(Path.Combine(PlotterFiles.PlottersFolder, "JALVONIA EPS.pc3"))));
                // The deployed copy has both flags TRUE even though the template had them FALSE.
                Assert.Equal(new[] { "TRUE", "TRUE" }, new[] { fields["file_only"], fields["plot_to_file"] });
            }
            finally
            {
                File.WriteAllBytes(template, kept);
            }
        }

        [Fact]
        public void AddPlotterWizardWithoutAddplwizSaysWhereToFindIt()
        {
            // Without the wizard the session shows exactly one dialog, whose recorded text ends in
            // ":JALVONIA".
            var shown = TestHost.Dialogs(() => new AcadSession().TryOpenAddPlotterWizard());
            Assert.Single(shown);
            Assert.EndsWith(":JALVONIA", shown[0]);
        }

        [Fact]
        public void SelfTestWindowsPlotAllThreeAndMerge()
        {
            // The job JALVONIATEST builds below its licence check (PluginApp.cs RunSelfTest), on a drawing with its frames.
            Autodesk.AutoCAD.ApplicationServices.Document before = CoreApp.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.ApplicationServices.Document opened = Host.Open(TestHost.Sample("selftest.dwg"));
            string doc = opened.Name;
            string outDir = Path.Combine(TestHost.WorkDir, "selftest");
            // World corners of the three frames in selftest.dwg, in MinX, MinY, MaxX, MaxY order.
            double[][] frames = { new[] { 1417.24, 319.96, 2609.44, 1802.90 }, new[] { 3088.21, 265.11, 4170.64, 1791.55 }, new[] { 4384.48, 361.57, 4901.10, 1810.47 } };
            var s = new PlotScheme
            {
                DeviceName = "AutoCAD PDF (General Documentation).pc3", PaperMode = "A4", StyleSheet = "monochrome.ctb", PlotToFile = true,
                MergePdf = true, KeepSinglePages = true, MergeFileName = "合并图纸.pdf", Orientation = OrientationMode.Landscape,
                Scale = ScaleMode.Fit, DirectoryPreset = DirectoryPreset.Custom, CustomDirectory = outDir, Conflict = ConflictPolicy.Overwrite
            };
            var job = new PlotJob { Scheme = s };
            for (int i = 0; i < 3; i++)
            {
                var sheet = new PlotSheet
                {
                    Selected = true, IsModel = true, LayoutName = "Model", SourceFile = doc, DrawingName = "Drawing2", DrawingNumber = (i + 1).ToString("00"),
                    MinX = frames[i][0], MinY = frames[i][1], MaxX = frames[i][2], MaxY = frames[i][3], PaperName = "自定义",
                    OutputName = "Drawing2_" + (i + 1).ToString("00") + ".pdf", Orientation = OrientationMode.Landscape, OrientationOverridden = true
                };
                // The sheet size is set to the frame's world extents.
                sheet.WidthMm = sheet.MaxX - sheet.MinX;
                sheet.HeightMm = sheet.MaxY - sheet.MinY;
                sheet.OutputPath = Path.Combine(outDir, sheet.OutputName);
                job.Sheets.Add(sheet);
            }
            Directory.CreateDirectory(outDir);
            bool done = false;
            // The finished callback sets done; the loop below pumps the host and WinForms for up
            // to 60 seconds until it is called.
            var state = new PlotRunState { FinishedNotice = st => done = true };
            try
            {
                new AcadSession().Plot(job, s, state, new Log());
                DateTime until = DateTime.UtcNow.AddSeconds(60);
                while (!done && DateTime.UtcNow < until)
                {
                    Host.Pump(1);
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(20);
                }
            }
            finally
            {
                // The sample is closed without saving and the earlier document made active again,
                // even when plotting throws.
                Autodesk.AutoCAD.ApplicationServices.DocumentExtension.CloseAndDiscard(opened);
                CoreApp.DocumentManager.MdiActiveDocument = before;
            }
            Assert.True(done);
            Assert.All(job.Sheets, sheet => Assert.Equal(SheetState.Plotted, sheet.State));
            // Each single page must exist and be non-empty, since KeepSinglePages keeps them
            // beside the merged file.
            Assert.All(job.Sheets, sheet => Assert.True(new FileInfo(sheet.OutputPath).Length > 0));
            Assert.True(File.Exists(Path.Combine(outDir, "合并图纸.pdf")));
        }

        [Fact]
        public void SelfTestFlagIsTakenAtLoadAndTheTestRefusesWithoutRegistration()
        {
            const string flag = @"D:\tmp\bplot-run-test.flag";
            // Mono maps '\' in FileStream paths but not in File.Exists/Delete, which PluginApp uses: Move makes that name.
            string made = Path.Combine(TestHost.WorkDir, "flag");
            File.WriteAllText(made, "");
            // The file is created in the work folder and moved to the flag name that PluginApp
            // checks.
            File.Move(made, flag);
            string written = null;
            var shown = TestHost.Dialogs(() => written = TestHost.Written(() =>
            {
                new PluginApp().Initialize();
                Host.Pump(3);
            }));
            // Loading the plugin consumes the flag file.
            Assert.False(File.Exists(flag));
            Assert.Contains(LicenseService.StatusText(), written);
            // Without registration the self-test does not start: the licence status is written and
            // a single dialog is shown.
            Assert.DoesNotContain("JALVONIATEST 已启动", written);
            Assert.Single(shown);
        }
    }
}
