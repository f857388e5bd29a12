/*
 * AutoCAD extension entry point and command set. The static constructor hooks AssemblyResolve, and
 * Initialize adds an AssemblyLoadContext resolver; both look for dependencies beside this
 * assembly. Initialize then checks the host with VersionGate and, only if the host is accepted,
 * warms the license state, installs the ribbon, sets up the LT commands and deploys the virtual
 * plotter, each step guarded. Commands gates every entry except about and register through
 * EnsureLicensed. It shows one shared modeless main form, or modal settings, register and about
 * dialogs. A flag file found at load schedules a one-off self-test that plots three fixed frames.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using JalvoNia.Core;
using Exception = System.Exception;

namespace JalvoNia.Acad
{
    public sealed class PluginApp : IExtensionApplication
    {
        // 宿主版本不匹配时不建 UI、不装 Ribbon；任何异常都不能逸出到 AutoCAD（避免向导闪退）。
        private static bool _supported = true;
        /// <summary>
        /// Empty until Initialize. VersionGate fills it when it rejects the host, and refusal paths
        /// then print it.
        /// </summary>
        private static string _reason = string.Empty;

        public static bool Supported
        {
            get { return _supported; }
        }

        public static string RefuseReason
        {
            get { return _reason; }
        }

        /// <summary>
        /// The static constructor runs before the first PluginApp instance exists, so the AppDomain
        /// resolver is in place before Initialize runs.
        /// </summary>
        static PluginApp()
        {
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        public void Initialize()
        {
            HookModernResolve();

            // _supported starts as true and is overwritten here. Until Initialize runs, Supported
            // reports true.
            _supported = VersionGate.Accept(out _reason);
            Write(_supported
                ? "\n迪速批量打印 已加载。命令: JALVONIA, JALVONIASCAN, JALVONIASET, JALVONIAREG, JALVONIAABOUT\n"
                : "\n" + _reason + "\n");

            if (_supported)
            {
                try
                {
                    // The returned state is discarded; the call is made only for what it sets up,
                    // and a failure is ignored.
                    LicenseService.GetState();
                }
                catch
                {
                }
                RibbonSetup.TryInstall();
                LtCommands.Ensure();
                try
                {
                    VirtualPlotterDeploy.Ensure(null);
                }
                catch
                {
                }
                try
                {
                    // The flag is deleted when it is found, so each flag file triggers exactly one
                    // self-test. The test is deferred to the first Idle instead of running during
                    // load.
                    const string flag = @"D:\tmp\bplot-run-test.flag";
                    if (File.Exists(flag))
                    {
                        File.Delete(flag);
                        Application.Idle += OnBootSelfTestIdle;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The handler unhooks itself first so it runs only once. Any exception that escapes
        /// RunSelfTest is written as a FAIL line to the result file.
        /// </summary>
        private static void OnBootSelfTestIdle(object sender, EventArgs e)
        {
            Application.Idle -= OnBootSelfTestIdle;
            try
            {
                Commands.RunSelfTest();
            }
            catch (Exception ex)
            {
                try
                {
                    Directory.CreateDirectory(@"D:\tmp");
                    File.WriteAllText(@"D:\tmp\bplot-test-result.txt", "FAIL\t" + ex.Message);
                }
                catch
                {
                }
            }
        }

        public void Terminate()
        {
        }

        /// <summary>
        /// Writes to the active document's command line. With no document, or on any error, the
        /// message is dropped.
        /// </summary>
        internal static void Write(string message)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    doc.Editor.WriteMessage(message);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns the requested name into a file name, so "JalvoNia.Core, Version=..." becomes
        /// "JalvoNia.Core.dll". An AssemblyGuard copy wins over a plain DLL of the same name, and
        /// null lets other resolvers try.
        /// </summary>
        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name + ".dll";
            // The plugin's own folder, so dependencies are looked up only beside this assembly.
            string directory = Path.GetDirectoryName(typeof(PluginApp).Assembly.Location);
            Assembly loaded = AssemblyGuard.TryLoadEncrypted(directory, name);
            if (loaded != null)
            {
                return loaded;
            }

            string path = Path.Combine(directory, name);
            if (File.Exists(path))
            {
                return Assembly.LoadFrom(path);
            }

            return null;
        }

        private static void HookModernResolve()
        {
            // Same lookup as Resolve, for the default AssemblyLoadContext. Returning null lets the
            // load fail normally. Each call to HookModernResolve adds one more handler.
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                string directory = Path.GetDirectoryName(typeof(PluginApp).Assembly.Location);
                string dllName = name.Name + ".dll";
                Assembly loaded = AssemblyGuard.TryLoadEncrypted(directory, dllName);
                if (loaded != null)
                {
                    return loaded;
                }
                string path = Path.Combine(directory, dllName);
                return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
            };
        }
    }

    /// <summary>
    /// Every command except JALVONIA_SELFRAMES is registered with CommandFlags.Session, so it runs
    /// in application context rather than document context.
    /// </summary>
    public sealed class Commands
    {
        /// <summary>
        /// The single modeless main form. Null or disposed means none is open, and the next
        /// JALVONIA builds a new one.
        /// </summary>
        private static JalvoNia.UI.MainForm _form;

        [CommandMethod("JALVONIA", CommandFlags.Session)]
        public void BatchPlot()
        {
            ShowForm();
        }

        [CommandMethod("JALVONIASET", CommandFlags.Session)]
        public void BatchPlotSettings()
        {
            ShowForm(true);
        }

        [CommandMethod("JALVONIASCAN", CommandFlags.Session)]
        public void BatchPlotScan()
        {
            ShowForm(false);
            // ShowForm can return without a form when the host is unsupported or the license
            // refuses, so this checks before recognizing. If a form was already open, it is
            // activated and then recognizes.
            if (_form != null && !_form.IsDisposed)
            {
                _form.RecognizeCurrent();
            }
        }

        [CommandMethod("JALVONIAREG", CommandFlags.Session)]
        public void BatchPlotRegister()
        {
            ShowRegister();
        }

        [CommandMethod("JALVONIAABOUT", CommandFlags.Session)]
        public void BatchPlotAbout()
        {
            ShowAbout();
        }

        [CommandMethod("JALVONIATEST", CommandFlags.Session)]
        public void BatchPlotSelfTest()
        {
            RunSelfTest();
        }

        [CommandMethod("JALVONIA_SELFRAMES", CommandFlags.NoHistory)]
        public void SelectFramesCommand()
        {
            if (!EnsureLicensed())
            {
                return;
            }
            // Checks the license and prints a pointer to the UI; it does no selection itself.
            PluginApp.Write("\nLT 框选请用界面「框选图框」。\n");
        }

        /// <summary>
        /// Builds a job of three fixed model-space frames, plotted to PDF as A4 landscape
        /// fit-to-page with overwrite, merged output and single pages kept. It deletes the old
        /// result file and outputs first, so leftover files cannot be counted. It starts plotting
        /// through AcadSession.Plot, and FinishedNotice writes the summary.
        /// </summary>
        internal static void RunSelfTest()
        {
            if (!EnsureLicensed())
            {
                return;
            }
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    throw new InvalidOperationException("没有打开图纸");
                }
                string outDir = @"C:\Users\xx\Documents\PDF";
                Directory.CreateDirectory(outDir);
                string resultPath = @"D:\tmp\bplot-test-result.txt";
                try
                {
                    if (File.Exists(resultPath))
                    {
                        File.Delete(resultPath);
                    }
                }
                catch
                {
                }

                // Each row is MinX, MinY, MaxX, MaxY of one frame in drawing units.
                double[][] frames = new double[][]
                {
                    new double[] { 1417.24, 319.96, 2609.44, 1802.90 },
                    new double[] { 3088.21, 265.11, 4170.64, 1791.55 },
                    new double[] { 4384.48, 361.57, 4901.10, 1810.47 }
                };

                PlotScheme s = new PlotScheme();
                s.DeviceName = "AutoCAD PDF (General Documentation).pc3";
                s.PaperMode = "A4";
                s.StyleSheet = "monochrome.ctb";
                s.PlotToFile = true;
                s.MergePdf = true;
                s.KeepSinglePages = true;
                s.MergeFileName = "合并图纸.pdf";
                s.Orientation = OrientationMode.Landscape;
                s.Scale = ScaleMode.Fit;
                s.DirectoryPreset = DirectoryPreset.Custom;
                s.CustomDirectory = outDir;
                s.Conflict = ConflictPolicy.Overwrite;

                PlotJob job = new PlotJob();
                job.Scheme = s;
                for (int i = 0; i < frames.Length; i++)
                {
                    PlotSheet sheet = new PlotSheet();
                    sheet.Selected = true;
                    sheet.IsModel = true;
                    sheet.LayoutName = "Model";
                    sheet.SourceFile = doc.Name;
                    sheet.DrawingName = "Drawing2";
                    sheet.DrawingNumber = (i + 1).ToString("00");
                    sheet.MinX = frames[i][0];
                    sheet.MinY = frames[i][1];
                    sheet.MaxX = frames[i][2];
                    sheet.MaxY = frames[i][3];
                    // Size is the span of the coordinates. For the first frame, 2609.44 − 1417.24
                    // = 1192.20 wide and 1802.90 − 319.96 = 1482.94 high.
                    sheet.WidthMm = Math.Abs(sheet.MaxX - sheet.MinX);
                    sheet.HeightMm = Math.Abs(sheet.MaxY - sheet.MinY);
                    sheet.PaperName = "自定义";
                    // The zero-padded index gives "Drawing2_01.pdf" for i = 0 and
                    // "Drawing2_03.pdf" for i = 2.
                    sheet.OutputName = "Drawing2_" + (i + 1).ToString("00") + ".pdf";
                    sheet.OutputPath = Path.Combine(outDir, sheet.OutputName);
                    sheet.Orientation = OrientationMode.Landscape;
                    sheet.OrientationOverridden = true;
                    job.Sheets.Add(sheet);
                    try
                    {
                        if (File.Exists(sheet.OutputPath))
                        {
                            File.Delete(sheet.OutputPath);
                        }
                    }
                    catch
                    {
                    }
                }

                SimplePlotLog log = new SimplePlotLog(Path.Combine(outDir, "JALVONIA-自测.log"));
                PlotRunState state = new PlotRunState();
                // Writes one line per sheet with name, state, status and file size (0 if the file
                // is missing). It counts the sheets in the Plotted state and ends with a line such
                // as "OK=2/3", which is also echoed to the command line.
                state.FinishedNotice = delegate(PlotRunState done)
                {
                    int ok = 0;
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    for (int i = 0; i < job.Sheets.Count; i++)
                    {
                        PlotSheet sheet = job.Sheets[i];
                        sb.AppendLine(sheet.OutputName + "\t" + sheet.State + "\t" + sheet.Status + "\t"
                            + (File.Exists(sheet.OutputPath) ? new FileInfo(sheet.OutputPath).Length.ToString() : "0"));
                        if (sheet.State == SheetState.Plotted)
                        {
                            ok++;
                        }
                    }
                    sb.AppendLine("OK=" + ok + "/" + job.Sheets.Count);
                    try
                    {
                        Directory.CreateDirectory(@"D:\tmp");
                        File.WriteAllText(resultPath, sb.ToString());
                    }
                    catch
                    {
                    }
                    PluginApp.Write("\nJALVONIATEST 完成 " + ok + "/" + job.Sheets.Count + "\n");
                };

                AcadSession host = new AcadSession();
                // The return code is only echoed. The completion summary comes from
                // FinishedNotice, not from this value.
                int mode = host.Plot(job, s, state, log);
                PluginApp.Write("\nJALVONIATEST 已启动 code=" + mode + "\n");
            }
            catch (Exception ex)
            {
                PluginApp.Write("\nJALVONIATEST " + ex.Message + "\n");
                try
                {
                    Directory.CreateDirectory(@"D:\tmp");
                    File.WriteAllText(@"D:\tmp\bplot-test-result.txt", "FAIL\t" + ex.Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// "about" and "reg" bypass the license check. "set" opens the modal settings form. Any
        /// other value, including null, opens the main form, and "scan" also runs recognition.
        /// </summary>
        internal static void Run(string action)
        {
            if (action == "about")
            {
                ShowAbout();
                return;
            }
            if (action == "reg")
            {
                ShowRegister();
                return;
            }
            if (!EnsureLicensed())
            {
                return;
            }
            if (action == "set")
            {
                ShowForm(true);
                return;
            }
            ShowForm(false);
            if (action == "scan" && _form != null && !_form.IsDisposed)
            {
                _form.RecognizeCurrent();
            }
        }

        /// <summary>
        /// An unsupported host prints the refusal reason and returns false. A licensed user gets
        /// true. Otherwise it closes the main form, prints the status and offers the register
        /// dialog. It returns false even after registering, so the command has to be run again.
        /// </summary>
        private static bool EnsureLicensed()
        {
            if (!PluginApp.Supported)
            {
                PluginApp.Write("\n" + PluginApp.RefuseReason + "\n");
                return false;
            }

            if (LicenseService.AllowUse)
            {
                return true;
            }

            CloseMainIfAny();
            string status = LicenseService.StatusText();
            PluginApp.Write("\n" + status + "\n");
            try
            {
                if (System.Windows.Forms.MessageBox.Show(
                        status + "\r\n\r\n功能已不可用，是否打开「注册」？",
                        "迪速批量打印",
                        System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes)
                {
                    ShowRegister();
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Close fires FormClosed, whose handler also clears _form. Clearing it here as well covers
        /// a Close that throws.
        /// </summary>
        private static void CloseMainIfAny()
        {
            if (_form == null || _form.IsDisposed)
            {
                return;
            }
            try
            {
                _form.Close();
            }
            catch
            {
            }
            _form = null;
        }

        /// <summary>
        /// Checks only host support, not the license. The dialog is shown modally and disposed in
        /// finally, and errors go to both the command line and a message box.
        /// </summary>
        private static void ShowAbout()
        {
            if (!PluginApp.Supported)
            {
                PluginApp.Write("\n" + PluginApp.RefuseReason + "\n");
                return;
            }
            JalvoNia.UI.AboutForm dlg = null;
            try
            {
                dlg = new JalvoNia.UI.AboutForm();
                System.Windows.Forms.Application.EnableVisualStyles();
                Application.ShowModalDialog(dlg);
            }
            catch (Exception ex)
            {
                PluginApp.Write("\nJALVONIAABOUT " + ex.Message + "\n");
                System.Windows.Forms.MessageBox.Show(ex.Message, "JALVONIA");
            }
            finally
            {
                if (dlg != null && !dlg.IsDisposed)
                {
                    dlg.Dispose();
                }
            }
        }

        private static void ShowRegister()
        {
            if (!PluginApp.Supported)
            {
                PluginApp.Write("\n" + PluginApp.RefuseReason + "\n");
                return;
            }
            JalvoNia.UI.RegisterForm dlg = null;
            try
            {
                dlg = new JalvoNia.UI.RegisterForm();
                System.Windows.Forms.Application.EnableVisualStyles();
                Application.ShowModalDialog(dlg);
            }
            catch (Exception ex)
            {
                PluginApp.Write("\nJALVONIAREG " + ex.Message + "\n");
                System.Windows.Forms.MessageBox.Show(ex.Message, "JALVONIA");
            }
            finally
            {
                if (dlg != null && !dlg.IsDisposed)
                {
                    dlg.Dispose();
                }
            }
        }

        private static void ShowForm()
        {
            ShowForm(false);
        }

        /// <summary>
        /// Appends time-stamped lines to the given file and echoes each message to the command
        /// line. If the file write fails, the echo still happens.
        /// </summary>
        private sealed class SimplePlotLog : IPlotLog
        {
            private readonly string _path;

            public SimplePlotLog(string path)
            {
                _path = path;
            }

            public void Info(string message)
            {
                Write("信息", message);
            }

            public void Error(string message)
            {
                Write("失败", message);
            }

            private void Write(string level, string message)
            {
                try
                {
                    File.AppendAllText(_path, DateTime.Now.ToString("HH:mm:ss") + " " + level + " " + message + Environment.NewLine);
                }
                catch
                {
                }
                PluginApp.Write("\n" + message + "\n");
            }
        }

        /// <summary>
        /// In settings mode it always builds a new modal form and never touches _form. In normal
        /// mode it reuses an open main form by activating it.
        /// </summary>
        private static void ShowForm(bool schemeOnly)
        {
            if (!EnsureLicensed())
            {
                return;
            }
            if (_form != null && !_form.IsDisposed && !schemeOnly)
            {
                _form.Activate();
                return;
            }

            if (schemeOnly)
            {
                JalvoNia.UI.MainForm dialog = null;
                try
                {
                    dialog = new JalvoNia.UI.MainForm(new AcadSession(), true);
                    System.Windows.Forms.Application.EnableVisualStyles();
                    Application.ShowModalDialog(dialog);
                }
                catch (Exception ex)
                {
                    PluginApp.Write("\nJALVONIASET " + ex.Message + "\n");
                    System.Windows.Forms.MessageBox.Show(ex.Message, "JALVONIA");
                }
                finally
                {
                    if (dialog != null && !dialog.IsDisposed)
                    {
                        dialog.Dispose();
                    }
                }
                return;
            }

            JalvoNia.UI.MainForm dlg = null;
            try
            {
                dlg = new JalvoNia.UI.MainForm(new AcadSession(), false);
                // Disposes whatever _form holds at close and clears it, so the next JALVONIA
                // builds a fresh form.
                dlg.FormClosed += delegate
                {
                    JalvoNia.UI.MainForm closing = _form;
                    _form = null;
                    if (closing != null)
                    {
                        closing.Dispose();
                    }
                };

                System.Windows.Forms.Application.EnableVisualStyles();
                // _form is set before ShowModelessDialog so that the FormClosed handler and the
                // catch below both see this dialog.
                _form = dlg;
                Application.ShowModelessDialog(dlg);
            }
            catch (Exception ex)
            {
                // _form is cleared only if it still points at this dialog, so a form from another
                // call is kept.
                if (_form == dlg)
                {
                    _form = null;
                }
                if (dlg != null && !dlg.IsDisposed)
                {
                    dlg.Dispose();
                }
                PluginApp.Write("\nJALVONIA " + ex.Message + "\n");
                System.Windows.Forms.MessageBox.Show(ex.Message, "JALVONIA");
            }
        }
    }
}
