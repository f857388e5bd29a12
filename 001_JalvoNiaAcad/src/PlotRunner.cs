/*
 * Plots one or more AutoCAD sheets to a printer, to a file or to a preview window. RunMany forces
 * foreground plotting for the batch, reports progress and honours cancellation through
 * PlotRunState, and passes each sheet to PlotOne. PlotOne switches to the sheet's layout and
 * space, may redirect the scheme's device for PDF, PLT or EPS output for the duration of
 * BuildInfo, and then drives the PlotEngine through its Begin and End calls before restoring
 * PDFSHX and the original layout. BuildInfo builds the overriding PlotSettings inside one
 * transaction (device, units, media, plot area, rotation, centring, scale, style, advanced
 * options), validates the PlotInfo and attempts one repair if validation fails. The static
 * _lastPlotKind carries the media kind of the last successful plot so that BuildInfo can add a
 * cool-down before raster setup that follows a PDF, and most steps append a timestamped line
 * through TraceStep.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using JalvoNia.Core;

namespace JalvoNia.Acad
{
    /// <summary>
    /// A static class with no instances; apart from AutoCAD's own state, the one static field below
    /// is what persists from one call to the next.
    /// </summary>
    internal static class PlotRunner
    {
        /// <summary>
        /// 上一轮打印介质类型，用于判断是否需要延长冷却（如 PDF → 光栅）。
        /// </summary>
        private static int _lastPlotKind;

        /// <summary>
        /// Wraps the single sheet in a one-element array, so all of RunMany's rules apply: a null
        /// doc throws, a null sheet is skipped, and system variables are restored afterwards.
        /// </summary>
        public static void Run(Document doc, PlotSheet sheet, PlotScheme scheme, PlotRunState state, IPlotLog log, bool preview)
        {
            RunMany(doc, new[] { sheet }, scheme, state, log, preview);
        }

        /// <summary>
        /// 记录本轮介质类型，供下一轮 device-apply 判断冷却。
        /// 0 = 无, 1 = PDF, 2 = 图片光栅, 3 = 打印机。
        /// </summary>
        private static void RememberLastPlotKind(PlotScheme scheme)
        {
            // A null scheme resets the kind to 0, so the next raster setup does not get the PDF
            // cool-down.
            if (scheme == null) { _lastPlotKind = 0; return; }
            // The raster test comes before the PDF test, so a scheme that is image output counts
            // as 2 even if other PDF flags are also set.
            if (ImageRasterMedia.IsImageOutput(scheme) || IsImageDevice(scheme.DeviceName)) { _lastPlotKind = 2; return; }
            if (scheme.FileOutputFormat == FileOutputFormat.Pdf || scheme.IsPdfDevice()
                || FileOutputDevices.IsCadPdfPrinter(scheme.DeviceName)) { _lastPlotKind = 1; return; }
            // Anything that is neither raster nor PDF (physical printers, PLT or EPS files) is
            // recorded as 3.
            _lastPlotKind = 3;
        }

        /// <summary>
        /// Sheets are plotted in list order. An exception from any sheet leaves the loop, so later
        /// sheets are not plotted and their state is not touched. InvalidOperationException passes
        /// through with its step-prefixed message, and any other exception is wrapped with a
        /// preview or plot prefix. In preview mode only the first non-null sheet is shown.
        /// </summary>
        public static void RunMany(Document doc, IList<PlotSheet> sheets, PlotScheme scheme, PlotRunState state, IPlotLog log, bool preview)
        {
            // The doc check comes before the empty-list check, so a null document throws even when
            // there is nothing to plot.
            if (doc == null) throw new InvalidOperationException("没有打开的图纸");
            if (sheets == null || sheets.Count == 0) return;

            // If the read fails, bgOld stays null and the finally block leaves BACKGROUNDPLOT at 0
            // rather than restoring it.
            object bgOld = null;
            try { bgOld = Application.GetSystemVariable("BACKGROUNDPLOT"); } catch (Exception) { }

            try
            {
                // Foreground plotting is forced for the whole batch; PlotOne and
                // WaitUntilEngineFree set it to 0 again before each engine use.
                try { Application.SetSystemVariable("BACKGROUNDPLOT", 0); } catch (Exception) { }
                try
                {
                    for (int i = 0; i < sheets.Count; i++)
                    {
                        PlotSheet sheet = sheets[i];
                        // Null entries are skipped without any progress notice, so Index can jump,
                        // for example from 1 to 3.
                        if (sheet == null) continue;
                        if (state != null)
                        {
                            // After a cancel-all request, every remaining sheet is still visited
                            // and marked Cancelled with a not-plotted status, so the caller sees a
                            // final state for every entry.
                            if (state.CancelRemaining)
                            {
                                sheet.State = SheetState.Cancelled;
                                sheet.Status = "未打印";
                                continue;
                            }
                            // CancelSheet is cleared for each new sheet, so a cancel aimed at the
                            // previous sheet does not carry over to this one.
                            state.CancelSheet = false;
                            // Index is 1-based and Total counts null entries too; the third entry
                            // of five reports 3 of 5.
                            state.Index = i + 1;
                            state.Total = sheets.Count;
                            // The displayed name prefers OutputName and falls back to DrawingName
                            // when OutputName is blank.
                            state.CurrentName = TextUtil.IsBlank(sheet.OutputName) ? sheet.DrawingName : sheet.OutputName;
                            state.SheetPercent = 0;
                            if (state.ProgressNotice != null) state.ProgressNotice(state);
                        }

                        if (!preview)
                        {
                            // The first sheet waits up to 800 ms and later sheets up to 4000 ms,
                            // because a later sheet follows an engine that has just been
                            // destroyed. A timeout does not throw, but a failure to read the plot
                            // state does.
                            WaitUntilEngineFree(i == 0 ? 800 : 4000, false);
                            // File and PDF output delete any existing file at the output path
                            // before plotting, so what is found at that path afterwards comes from
                            // this run; delete errors are ignored.
                            if (scheme.PlotToFile || scheme.IsPdfDevice())
                            {
                                if (!TextUtil.IsBlank(sheet.OutputPath))
                                {
                                    try { if (File.Exists(sheet.OutputPath)) File.Delete(sheet.OutputPath); }
                                    catch (Exception) { }
                                }
                            }
                        }
                        // Passing false for the AutoCAD progress dialog makes PlotOne report
                        // percentages through state.SheetPercent and ProgressNotice.
                        PlotOne(doc, sheet, scheme, state, log, preview, false);
                        // Preview stops after the first sheet, whatever its outcome.
                        if (preview) break;
                        // For successful file or PDF sheets only a trace line is written; the loop
                        // does not wait for the file to appear.
                        if (sheet.State == SheetState.Success)
                        {
                            if (scheme.PlotToFile || scheme.IsPdfDevice())
                            {
                                if (!TextUtil.IsBlank(sheet.OutputPath)) TraceStep("wait-pdf-defer-lt " + sheet.OutputPath);
                            }
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                    // Rethrown unchanged so the step label added by PlotStep or SafeEngineEnd is
                    // not prefixed a second time.
                    throw;
                }
                catch (Exception ex)
                {
                    // Other exception types are converted here, so RunMany's callers only ever see
                    // InvalidOperationException coming from the batch itself.
                    throw new InvalidOperationException((preview ? "预览" : "打印") + ": " + ex.Message, ex);
                }
            }
            finally
            {
                // The original BACKGROUNDPLOT value is written back even when the batch threw.
                if (bgOld != null)
                {
                    try { Application.SetSystemVariable("BACKGROUNDPLOT", bgOld); } catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Appends the text with a millisecond timestamp to a fixed trace file, creating its folder
        /// on each call. Any IO error is swallowed, so tracing can neither stop nor alter a plot.
        /// </summary>
        private static void TraceStep(string text)
        {
            try
            {
                Directory.CreateDirectory(@"D:\tmp");
                File.AppendAllText(@"D:\tmp\bplot-preview.log",
                    DateTime.Now.ToString("HH:mm:ss.fff") + " " + text + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// This overload uses the AutoCAD progress dialog; RunMany calls the other overload with
        /// false.
        /// </summary>
        private static void PlotOne(Document doc, PlotSheet sheet, PlotScheme scheme, PlotRunState state, IPlotLog log, bool preview)
        {
            PlotOne(doc, sheet, scheme, state, log, preview, true);
        }

        /// <summary>
        /// Handles one sheet: layout and space switch, device preparation, BuildInfo, cancel check,
        /// engine creation, the Begin and End sequence, clean-up, and finally success marking. The
        /// result is written to sheet.State and sheet.Status, and Success is set only for
        /// non-preview runs that were not already marked Cancelled or Failed. The outer finally
        /// always tries to switch back to the layout that was current on entry.
        /// </summary>
        private static void PlotOne(Document doc, PlotSheet sheet, PlotScheme scheme, PlotRunState state, IPlotLog log, bool preview, bool useAcadProgress)
        {
            Editor editor = doc.Editor;
            TraceStep("plotone-enter preview=" + preview + " acadProgress=" + useAcadProgress);
            string originalLayout = null;
            // If the current layout cannot be read, the sheet's own target is used instead. The
            // comparison below then sees no difference and skips the switch, and the final restore
            // sets the layout to that same target.
            try { originalLayout = LayoutManager.Current.CurrentLayout; TraceStep("layout=" + originalLayout); }
            catch (Exception e) { TraceStep("layout-fail " + e.Message); originalLayout = sheet.IsModel ? "Model" : sheet.LayoutName; }
            try { Convert.ToInt32(Application.GetSystemVariable("DBMOD")); }
            catch (Exception) { }
            try
            {
                // A model sheet always targets "Model", and a paper sheet targets its LayoutName,
                // which may be blank.
                string target = sheet.IsModel ? "Model" : sheet.LayoutName;
                // The guessed TILEMODE (1 for model sheets, 0 for paper sheets) is used only if
                // reading the system variable fails.
                int tilemode = sheet.IsModel ? 1 : 0;
                try { tilemode = Convert.ToInt32(Application.GetSystemVariable("TILEMODE")); TraceStep("tilemode=" + tilemode); }
                catch (Exception e) { TraceStep("tilemode-fail " + e.Message); }

                // True only for a model sheet that is already in tiled model space; in that case
                // neither the layout nor TILEMODE is changed.
                bool alreadyModel = sheet.IsModel && tilemode == 1;
                // The layout switch is skipped when the target is blank or already current
                // (case-insensitive). A failure here is fatal even in preview.
                if (!alreadyModel && !TextUtil.IsBlank(target) && string.Compare(originalLayout, target, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    try { LayoutManager.Current.CurrentLayout = target; TraceStep("switched-layout " + target); }
                    catch (Exception e) { throw new InvalidOperationException("切换布局: " + e.Message, e); }
                }
                // Because alreadyModel implies IsModel, this test equals !alreadyModel. Example: a
                // model sheet with TILEMODE 0 sets it to 1, a paper sheet with TILEMODE 1 sets it
                // to 0, and a paper sheet with TILEMODE 0 is left alone.
                if (!(sheet.IsModel && alreadyModel))
                {
                    if (sheet.IsModel || tilemode != 0)
                    {
                        try { Application.SetSystemVariable("TILEMODE", sheet.IsModel ? 1 : 0); TraceStep("set-tilemode"); }
                        catch (Exception e)
                        {
                            // Failing to change space aborts a real plot, but a preview continues
                            // in whatever space is current.
                            if (!preview) throw new InvalidOperationException("切换空间: " + e.Message, e);
                            TraceStep("set-tilemode-skip " + e.Message);
                        }
                    }
                }
                // Paper sheets also ask the editor for paper space; errors are ignored because the
                // layout switch above has already run.
                if (!sheet.IsModel) { try { editor.SwitchToPaperSpace(); } catch (Exception) { } }

                // Image output on a non-image device is forced to the JPG configuration when the
                // format is Jpg and to the PNG one otherwise. This happens before savedDevice is
                // captured, so the change stays on the scheme after this sheet.
                if (ImageRasterMedia.IsImageOutput(scheme) && !IsImageDevice(scheme.DeviceName))
                {
                    scheme.DeviceName = scheme.FileOutputFormat == FileOutputFormat.Jpg
                        ? VirtualPlotterDeploy.JpgPc3Name
                        : VirtualPlotterDeploy.PngPc3Name;
                    TraceStep("device-force-image " + scheme.DeviceName);
                }
                TraceStep("buildinfo");
                // These three values are written back after BuildInfo only when a Prepare method
                // reports that it redirected the scheme, so the redirection affects this sheet's
                // PlotInfo only.
                string savedDevice = scheme.DeviceName;
                string savedPaperMode = scheme.PaperMode;
                string savedStyle = scheme.StyleSheet;
                // The PDF preparation runs first.
                bool infoRepaired = PrepareSafePdfDevice(scheme, sheet, preview, log);
                // The PLT/EPS call is placed before || so that it always runs even when the PDF
                // step already returned true.
                infoRepaired = PrepareSafePltEpsDevice(scheme, log) || infoRepaired;
                PlotInfo info;
                try
                {
                    info = BuildInfo(doc, sheet, scheme, log);
                    TraceStep("buildinfo-ok");
                }
                finally
                {
                    // The restore sits in a finally block, so a BuildInfo failure still leaves the
                    // scheme as the caller had it.
                    if (infoRepaired)
                    {
                        scheme.DeviceName = savedDevice;
                        scheme.PaperMode = savedPaperMode;
                        scheme.StyleSheet = savedStyle;
                    }
                }

                // Cancellation is checked after the potentially slow BuildInfo but before any
                // engine exists, so nothing needs destroying; the outer finally still restores the
                // layout.
                if (state != null && (state.CancelSheet || state.CancelRemaining))
                {
                    sheet.State = SheetState.Cancelled;
                    sheet.Status = "已取消";
                    return;
                }

                string output = sheet.OutputPath;
                // File output covers plot-to-file and PDF devices but never preview.
                bool toFile = !preview && (scheme.PlotToFile || scheme.IsPdfDevice());
                if (toFile)
                {
                    // A missing output path is fatal for file output; the folder chain is then
                    // created if it is absent.
                    if (TextUtil.IsBlank(output)) throw new InvalidOperationException("没有输出路径");
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                }

                // File and PDF output always use 1 copy. Otherwise the sheet's positive count wins
                // over the scheme's, with a minimum of 1. Example: sheet 0 and scheme 0 give 1;
                // sheet 3 gives 3.
                int copies = toFile || scheme.IsPdfDevice() ? 1 : Math.Max(1, sheet.Copies > 0 ? sheet.Copies : scheme.Copies);
                if (!preview)
                {
                    // Background plotting is disabled again and the engine is given up to 2 s to
                    // become idle, with no exception on timeout.
                    try { Application.SetSystemVariable("BACKGROUNDPLOT", 0); } catch (Exception) { }
                    WaitUntilEngineFree(2000, false);
                }

                // The PDFSHX value returned here must reach EndTextAsGeometry on every path. The
                // engine- and progress-creation catches and the finally do this.
                object textOld = BeginTextAsGeometry(scheme, log);
                // From here on, every exit path passes through EndTextAsGeometry (the engine and
                // progress catches and the finally below), so PDFSHX gets its original value back.
                TraceStep("create-engine");
                PlotEngine engine;
                // If creation fails, PDFSHX is restored before rethrowing, because the try/finally
                // below has not been entered yet.
                try { engine = CreateEngineWithRetry(preview, 2500); }
                catch (Exception) { EndTextAsGeometry(textOld); throw; }
                TraceStep("create-progress useAcad=" + useAcadProgress);
                PlotJobProgress progress = null;
                // When this is false, progress stays null, a null dialog is passed to BeginPlot,
                // and percentages go to the run state instead.
                if (useAcadProgress)
                {
                    try { progress = new PlotJobProgress(state, sheet.OutputName, preview); }
                    catch (Exception e)
                    {
                        // A failed progress window destroys the already created engine and
                        // restores PDFSHX, because the finally below is not reached.
                        try { engine.Destroy(); } catch (Exception) { }
                        EndTextAsGeometry(textOld);
                        throw new InvalidOperationException((preview ? "预览窗口" : "打印进度") + ": " + e.Message, e);
                    }
                }
                // A null dialog is passed when no AutoCAD progress window is used.
                PlotProgressDialog dialog = progress == null ? null : progress.Dialog;
                try
                {
                    // The fixed percentages 8, 20, 35, 55, 90 and 100 mark the engine milestones
                    // that follow.
                    ReportProgress(progress, state, 8);
                    TraceStep("begin-plot");
                    // PlotEngine calls must be nested in order: BeginPlot, BeginDocument,
                    // BeginPage, BeginGenerateGraphics, then the matching End calls in reverse
                    // order. PlotStep labels each failure with its stage.
                    PlotStep(preview ? "打开预览" : "开始打印", delegate { engine.BeginPlot(dialog, null); });
                    ReportProgress(progress, state, 20);
                    TraceStep("begin-document copies=" + copies + " toFile=" + toFile);
                    // The file name is passed only for file output; a device plot gets an empty
                    // string and the computed copy count.
                    PlotStep(
                        preview ? "开始预览" : "写入文件",
                        delegate { engine.BeginDocument(info, doc.Name, null, copies, toFile, toFile ? output : string.Empty); });

                    // Tells the progress window a sheet has started before BeginPage.
                    if (progress != null) progress.BeginSheet();

                    ReportProgress(progress, state, 35);
                    // A fresh PlotPageInfo is used for the single page of each sheet.
                    PlotPageInfo pageInfo = new PlotPageInfo();
                    TraceStep("begin-page");
                    PlotStep("生成图纸", delegate { engine.BeginPage(pageInfo, info, true, null); });
                    ReportProgress(progress, state, 55);
                    TraceStep("begin-graphics");
                    PlotStep("生成图形", delegate { engine.BeginGenerateGraphics(null); });
                    TraceStep("graphics-done");
                    ReportProgress(progress, state, 90);

                    // A cancel request is recognised only after graphics have been generated. The
                    // sheet is marked Cancelled, but the End calls still run so that the engine is
                    // closed in order.
                    bool userStopped = (progress != null && progress.Dialog.IsSheetCancelled)
                        || (state != null && (state.CancelSheet || state.CancelRemaining));
                    if (userStopped)
                    {
                        sheet.State = SheetState.Cancelled;
                        sheet.Status = "已取消";
                    }

                    // Any End failure marks the sheet Failed (unless it was already Cancelled),
                    // logs it and rethrows; the finally block still cleans up.
                    try
                    {
                        SafeEngineEnd(engine, "EndGenerateGraphics", delegate { engine.EndGenerateGraphics(null); });
                        SafeEngineEnd(engine, "EndPage", delegate { engine.EndPage(null); });
                        SafeEngineEnd(engine, "EndDocument", delegate { engine.EndDocument(null); });
                        SafeEngineEnd(engine, "EndPlot", delegate { engine.EndPlot(null); });
                        ReportProgress(progress, state, 100);
                        TraceStep("plot-engine-ok");
                    }
                    catch (Exception e)
                    {
                        if (sheet.State != SheetState.Cancelled)
                        {
                            sheet.State = SheetState.Failed;
                            sheet.Status = e.Message;
                        }
                        // The log line uses OutputName, or DrawingName when OutputName is null.
                        if (log != null) log.Error((sheet.OutputName ?? sheet.DrawingName) + " " + e.Message);
                        throw;
                    }
                }
                finally
                {
                    // Clean-up order: restore PDFSHX, destroy the engine, dispose the progress
                    // window, clear CancelNotice, then wait for the engine to be idle. Destroy and
                    // dispose errors are only traced.
                    EndTextAsGeometry(textOld);
                    try { engine.Destroy(); }
                    catch (Exception e) { TraceStep("engine-destroy-fail " + e.Message); }
                    if (progress != null)
                    {
                        try { progress.Dispose(); }
                        catch (Exception e) { TraceStep("progress-dispose-fail " + e.Message); }
                    }
                    // CancelNotice is cleared so no cancel handler stays attached to the state
                    // after this sheet.
                    if (state != null) state.CancelNotice = null;
                    // A state-read failure in the idle wait is replaced by WaitPlotIdle, which
                    // never throws, so clean-up cannot mask the original exception.
                    try { WaitUntilEngineFree(1200, false); }
                    catch (Exception) { WaitPlotIdle(1500); }
                }

                // Preview never marks success, so a previewed sheet keeps the state it had before.
                if (sheet.State != SheetState.Cancelled && sheet.State != SheetState.Failed && !preview)
                {
                    sheet.State = SheetState.Success;
                    sheet.Status = "成功";
                    // Only successful real plots update _lastPlotKind, so a failed or cancelled
                    // sheet does not change the next sheet's cool-down decision.
                    RememberLastPlotKind(scheme);
                    // The success log names the output file for file output, or the device for a
                    // printer.
                    if (log != null) log.Info((toFile ? output : scheme.DeviceName) + "  " + sheet.PaperName);
                }
            }
            finally
            {
                try
                {
                    // Switching back is best effort; a blank original name or an error leaves the
                    // current layout as it is.
                    if (!TextUtil.IsBlank(originalLayout))
                        LayoutManager.Current.CurrentLayout = originalLayout;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// With a progress window, the percentage goes only to the window and state.SheetPercent is
        /// left unchanged; without one, the state is updated and its notice is raised.
        /// </summary>
        private static void ReportProgress(PlotJobProgress progress, PlotRunState state, int percent)
        {
            if (progress != null)
            {
                progress.Report(percent);
                return;
            }
            if (state == null) return;
            state.SheetPercent = percent;
            if (state.ProgressNotice != null) state.ProgressNotice(state);
        }

        private delegate void PlotAction();

        /// <summary>
        /// Traces the step name before and after the call and wraps any error as "name: message",
        /// for example "EndPage: ..."; PlotOne catches this to mark the sheet Failed.
        /// </summary>
        private static void SafeEngineEnd(PlotEngine engine, string name, PlotAction action)
        {
            try
            {
                TraceStep(name);
                action();
                TraceStep(name + "-ok");
            }
            catch (Exception e)
            {
                TraceStep(name + "-fail " + e.Message);
                throw new InvalidOperationException(name + ": " + e.Message, e);
            }
        }

        /// <summary>
        /// Uses the default limit of 1500 ms.
        /// </summary>
        private static void WaitPlotIdle()
        {
            WaitPlotIdle(1500);
        }

        /// <summary>
        /// Polls the process plot state every 50 ms and returns as soon as it is NotPlotting. It
        /// also returns silently if the state cannot be read or the time runs out, so it never
        /// throws.
        /// </summary>
        private static void WaitPlotIdle(int maxMs)
        {
            if (maxMs < 0) maxMs = 0;
            // Example: 1500 ms gives 30 polls; any value under 100 ms, including 0 or a negative
            // value clamped to 0, still gives one poll.
            int ticks = maxMs / 50;
            if (ticks < 1) ticks = 1;
            for (int i = 0; i < ticks; i++)
            {
                try
                {
                    if (PlotFactory.ProcessPlotState == ProcessPlotState.NotPlotting)
                    {
                        TraceStep("plot-idle");
                        return;
                    }
                }
                catch (Exception) { return; }
                // DoEvents lets AutoCAD and the UI run while waiting; errors from it are ignored.
                try { System.Windows.Forms.Application.DoEvents(); }
                catch (Exception) { }
                System.Threading.Thread.Sleep(50);
            }
            TraceStep("plot-idle-timeout " + maxMs + "ms");
        }

        /// <summary>CreatePlotEngine 前轮询打印状态，避免 eBackgroundPlotInProgress。</summary>
        private static void WaitUntilEngineFree(int maxMs)
        {
            // This overload throws when the time runs out.
            WaitUntilEngineFree(maxMs, true);
        }

        /// <summary>
        /// Each pass forces BACKGROUNDPLOT to 0, then reads the plot state and returns at
        /// NotPlotting. A state that cannot be read always throws, whatever the flag. Example with
        /// 800 ms: checks happen at about 0, 300, 600 and 900 ms, and after the fourth busy check
        /// the deadline has passed.
        /// </summary>
        private static void WaitUntilEngineFree(int maxMs, bool throwOnTimeout)
        {
            TraceStep("wait-engine-free max=" + maxMs);
            // A negative limit becomes 0, which still allows one state check before the deadline
            // test.
            DateTime until = DateTime.UtcNow.AddMilliseconds(Math.Max(0, maxMs));
            while (true)
            {
                try { Application.SetSystemVariable("BACKGROUNDPLOT", 0); }
                catch (Exception) { }
                try
                {
                    ProcessPlotState st = PlotFactory.ProcessPlotState;
                    // The idle check comes before the deadline test, so an idle engine returns at
                    // once even with a zero limit.
                    if (st == ProcessPlotState.NotPlotting)
                    {
                        TraceStep("engine-free");
                        break;
                    }
                    TraceStep("engine-state " + st);
                }
                catch (Exception e)
                {
                    TraceStep("engine-state-fail " + e.Message);
                    // A state-read failure is wrapped and thrown even when throwOnTimeout is
                    // false, so callers see it as an error.
                    throw new InvalidOperationException("无法读取打印状态: " + e.Message, e);
                }
                // The deadline is checked only after a busy reading, and the message on timeout
                // says another plot is in progress.
                if (DateTime.UtcNow >= until)
                {
                    TraceStep("engine-free-timeout");
                    if (throwOnTimeout)
                        throw new InvalidOperationException("已有打印任务在进行，请稍后再试");
                    return;
                }
                try { System.Windows.Forms.Application.DoEvents(); } catch (Exception) { }
                // Each busy round pumps messages and then sleeps 300 ms before the next check.
                System.Threading.Thread.Sleep(300);
            }
        }

        /// <summary>创建引擎；后台仍忙时报 eBackgroundPlotInProgress。</summary>
        private static PlotEngine CreateEngineWithRetry(bool preview, int maxMs)
        {
            // Makes one creation attempt after waiting up to maxMs. If the engine is
            // still busy after that wait, creation is not attempted.
            WaitUntilEngineFree(maxMs, false);
            // After the non-throwing wait, a still-busy engine produces the same
            // eBackgroundPlotInProgress message that the creation catch uses. Errors other than
            // that InvalidOperationException, raised while reading the state, are ignored, and
            // creation is then attempted anyway.
            try { Application.SetSystemVariable("BACKGROUNDPLOT", 0); } catch (Exception) { }
            try
            {
                ProcessPlotState st = PlotFactory.ProcessPlotState;
                if (st != ProcessPlotState.NotPlotting)
                {
                    TraceStep("create-engine-lt-still-busy " + st);
                    throw new InvalidOperationException("打印引擎: eBackgroundPlotInProgress");
                }
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception) { }
            try
            {
                // Preview uses a preview engine; every other plot uses a publish engine.
                PlotEngine eng = preview ? PlotFactory.CreatePreviewEngine(1) : PlotFactory.CreatePublishEngine();
                TraceStep("create-engine-ok-lt");
                return eng;
            }
            catch (Exception e)
            {
                TraceStep("create-engine-lt-fail " + e.Message);
                // Messages that mention BackgroundPlot are turned into one uniform
                // eBackgroundPlotInProgress error, and other messages get a preview or plot engine
                // prefix; a null message is treated as empty.
                string m = e.Message ?? string.Empty;
                if (m.IndexOf("BackgroundPlot", StringComparison.OrdinalIgnoreCase) >= 0
                    || m.IndexOf("eBackgroundPlotInProgress", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new InvalidOperationException("打印引擎: eBackgroundPlotInProgress", e);
                throw new InvalidOperationException((preview ? "预览引擎" : "打印引擎") + ": " + e.Message, e);
            }
        }

        /// <summary>
        /// Applies the same layout and TILEMODE rules as PlotOne, but a layout-switch error
        /// propagates unwrapped, TILEMODE and paper-space errors are ignored, and nothing is
        /// switched back afterwards.
        /// </summary>
        private static void PrepareLayout(Document doc, Editor editor, PlotSheet sheet)
        {
            string target = sheet.IsModel ? "Model" : sheet.LayoutName;
            string current = null;
            try { current = LayoutManager.Current.CurrentLayout; }
            catch (Exception) { }

            int tilemode = sheet.IsModel ? 1 : 0;
            try { tilemode = Convert.ToInt32(Application.GetSystemVariable("TILEMODE")); }
            catch (Exception) { }

            // As in PlotOne, only a model sheet already at TILEMODE 1 skips all switching.
            bool alreadyModel = sheet.IsModel && tilemode == 1;
            if (!alreadyModel && !TextUtil.IsBlank(target) && string.Compare(current, target, StringComparison.OrdinalIgnoreCase) != 0)
                LayoutManager.Current.CurrentLayout = target;

            // Example: a model sheet at TILEMODE 0 gets TILEMODE 1; a paper sheet already at
            // TILEMODE 0 is left unchanged.
            if (!(sheet.IsModel && alreadyModel) && (sheet.IsModel || tilemode != 0))
            {
                try { Application.SetSystemVariable("TILEMODE", sheet.IsModel ? 1 : 0); }
                catch (Exception) { }
            }
            if (!sheet.IsModel)
            {
                try { editor.SwitchToPaperSpace(); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Public entry for callers that only need the sheet's layout and space made current, using
        /// the document's own editor.
        /// </summary>
        public static void PrepareLayoutPublic(Document doc, PlotSheet sheet)
        {
            PrepareLayout(doc, doc.Editor, sheet);
        }

        /// <summary>
        /// Public entry to the PLT/EPS redirection; it changes scheme.DeviceName and does not
        /// restore it, so the caller must do that if needed.
        /// </summary>
        public static bool PrepareSafePltEpsDevicePublic(PlotScheme scheme, IPlotLog log)
        {
            return PrepareSafePltEpsDevice(scheme, log);
        }

        /// <summary>
        /// Builds the PlotInfo for the layout that is current at call time, so PlotOne must switch
        /// layouts first. Settings are copied from that layout, which means the layout object
        /// itself is not modified. Steps run in a fixed order: device, units, media, plot area,
        /// rotation, centring, scale, style, advanced, raster media lock, then validation. The
        /// media list depends on the device, and scale and fit depend on the paper and its margins.
        /// </summary>
        private static PlotInfo BuildInfo(Document doc, PlotSheet sheet, PlotScheme scheme, IPlotLog log)
        {
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The layout ID is taken from the current layout name, not from sheet.LayoutName.
                ObjectId id = LayoutManager.Current.GetLayoutId(LayoutManager.Current.CurrentLayout);
                Layout layout = (Layout)tr.GetObject(id, OpenMode.ForRead);
                // A new PlotSettings copied from the layout acts as the override, and changes to
                // it stay out of the drawing.
                PlotSettings settings = new PlotSettings(layout.ModelType);
                settings.CopyFrom(layout);
                PlotSettingsValidator validator = PlotSettingsValidator.Current;
                string device = scheme.DeviceName;
                // A blank device or the placeholder "无" stops the plot with a message asking the
                // user to pick a printer.
                if (TextUtil.IsBlank(device) || string.Equals(device, "无", StringComparison.Ordinal))
                    throw new InvalidOperationException("请先在界面选择打印机（布局打印机本机不存在时会显示「无」）");
                // This repeats PlotOne's forced image device, for callers that reach BuildInfo
                // without PlotOne, and also writes the choice back into the scheme.
                if (scheme != null && ImageRasterMedia.IsImageOutput(scheme) && !IsImageDevice(device))
                {
                    string fallbackImageDevice = scheme.FileOutputFormat == FileOutputFormat.Jpg
                        ? VirtualPlotterDeploy.JpgPc3Name
                        : VirtualPlotterDeploy.PngPc3Name;
                    TraceStep("device-fix " + device + " -> " + fallbackImageDevice);
                    device = fallbackImageDevice;
                    scheme.DeviceName = fallbackImageDevice;
                }
                TraceStep("device=" + (device ?? string.Empty));
                string rasterHint = null;
                // For raster output, a custom paper sized from the sheet at the chosen DPI is made
                // available and its name becomes the hint for the device call. Any failure only
                // traces and leaves the hint null, so the plain device path is used.
                if (ImageRasterMedia.IsImageOutput(scheme) || IsImageDevice(device))
                {
                    try
                    {
                        double rawW, rawH;
                        ImageRasterMedia.ResolveMillimeters(sheet, scheme, out rawW, out rawH);
                        // The DPI defaults to 300 when there are no advanced settings or ImageDpi
                        // is not positive.
                        int dpi = scheme != null && scheme.Advanced != null && scheme.Advanced.ImageDpi > 0 ? scheme.Advanced.ImageDpi : 300;
                        double driverW, driverH;
                        ImageRasterMedia.ScaleToDriverMillimeters(rawW, rawH, dpi, out driverW, out driverH);
                        // The PNG flag is set by a Png format or by "png" in the device name;
                        // otherwise the JPG variant is prepared.
                        bool rasterPaperReady = RasterPaperFile.Ensure(
                            scheme != null && (scheme.FileOutputFormat == FileOutputFormat.Png || (device != null && device.IndexOf("png", StringComparison.OrdinalIgnoreCase) >= 0)),
                            driverW,
                            driverH);
                        rasterHint = ImageRasterMedia.FormatCustomMmPaper(driverW, driverH);
                        TraceStep("raster-paper-ensure " + rasterPaperReady + " " + driverW.ToString("0.##") + "x" + driverH.ToString("0.##") + "mm");
                        // PDF→光栅：自定义 UserDefinedRaster 要在驱动完全空闲后再 Refresh/写块，否则 Canonical 块名读成空
                        if (_lastPlotKind == 1)
                        {
                            // Only a previous PDF plot (kind 1) triggers this wait of up to 5 s
                            // plus a fixed 400 ms pause.
                            try { WaitUntilEngineFree(5000, false); }
                            catch (Exception) { }
                            System.Threading.Thread.Sleep(400);
                            TraceStep("device-apply-cooldown pdf->image");
                        }
                    }
                    catch (Exception e) { TraceStep("raster-paper-skip " + e.Message); }
                }
                try
                {
                    TraceStep("device-apply " + device + (TextUtil.IsBlank(rasterHint) ? string.Empty : " hint=" + rasterHint));
                    // With a hint, device and media are set in one call; if that fails, the device
                    // is set alone through ApplyDevice.
                    if (!TextUtil.IsBlank(rasterHint))
                    {
                        try
                        {
                            // The lists are refreshed right after the combined set; a refresh
                            // error is ignored here because another refresh follows below.
                            validator.SetPlotConfigurationName(settings, device, rasterHint);
                            try { validator.RefreshLists(settings); } catch (Exception) { }
                        }
                        catch (Exception e)
                        {
                            TraceStep("device-apply-hint-fail " + e.Message);
                            ApplyDevice(validator, settings, device);
                        }
                    }
                    else
                    {
                        ApplyDevice(validator, settings, device);
                    }
                    // The lists are refreshed once more on both paths so the media list matches
                    // the new device before media is chosen.
                    try { validator.RefreshLists(settings); } catch (Exception) { }
                    TraceStep("device-ok");
                }
                catch (Exception e) { throw new InvalidOperationException("设置打印机: " + e.Message, e); }
                try
                {
                    // Millimetre units are requested only for devices that are not PostScript/EPS
                    // or raster; the rest keep their own units. The whole step is best effort.
                    if (!IsPostScriptEpsDevice(device) && scheme.FileOutputFormat != FileOutputFormat.Eps
                        && !ImageRasterMedia.IsImageOutput(scheme) && !IsImageDevice(device))
                        validator.SetPlotPaperUnits(settings, PlotPaperUnit.Millimeters);
                    validator.RefreshLists(settings);
                }
                catch (Exception) { }

                // ChooseMedia may already apply a raster media name to the settings as a side
                // effect.
                string wanted = ChooseMedia(validator, settings, sheet, scheme);
                TraceStep("media=" + (wanted ?? string.Empty) + " paper=" + (sheet.PaperName ?? string.Empty)
                    + " mm=" + sheet.WidthMm.ToString("0.##") + "x" + sheet.HeightMm.ToString("0.##"));
                string actual = null;
                // Resolution order: the wanted name through MatchMedia, then size-based AutoMedia,
                // then FirstMedia. Example: a custom name absent from the device list makes
                // MatchMedia return blank, and AutoMedia then picks by sheet size.
                if (!TextUtil.IsBlank(wanted))
                {
                    actual = MatchMedia(validator, settings, wanted, sheet, scheme);
                    // 自定义纸名（如 1189x841mm 公差标准）常常不在当前打印机清单里。
                    // 此时按尺寸自动挑一张纸。
                    if (TextUtil.IsBlank(actual))
                    {
                        TraceStep("media-miss-auto");
                        actual = AutoMedia(validator, settings, sheet, scheme);
                    }
                }
                else
                {
                    actual = AutoMedia(validator, settings, sheet, scheme);
                }
                if (TextUtil.IsBlank(actual))
                {
                    actual = FirstMedia(validator, settings);
                    TraceStep("media-first " + (actual ?? string.Empty));
                }
                // Names containing "psk:" are rejected even when chosen, and the size-based pick
                // or the first media is used instead.
                if (!TextUtil.IsBlank(actual) && actual.IndexOf("psk:", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    TraceStep("media-reject-psk " + actual);
                    actual = AutoMedia(validator, settings, sheet, scheme);
                    if (TextUtil.IsBlank(actual))
                        actual = FirstMedia(validator, settings);
                }
                // If applying fails on a raster device, the auto raster name or the first media is
                // tried. On other devices, or when no fallback exists, the plot fails with a paper
                // error.
                if (!TextUtil.IsBlank(actual))
                {
                    try
                    {
                        ApplyMedia(validator, settings, device, actual);
                        TraceStep("media-ok " + actual);
                    }
                    catch (Exception e)
                    {
                        if (ImageRasterMedia.IsImageOutput(scheme) || IsImageDevice(device))
                        {
                            TraceStep("media-set-fail " + e.Message + " try-fallback");
                            string fallback = TryImageAutoRaster(validator, settings, sheet, scheme);
                            if (TextUtil.IsBlank(fallback))
                                fallback = FirstMedia(validator, settings);
                            if (!TextUtil.IsBlank(fallback))
                            {
                                ApplyMedia(validator, settings, device, fallback);
                                TraceStep("media-fallback-ok " + fallback);
                            }
                            else
                            {
                                throw new InvalidOperationException("设置纸张: " + e.Message, e);
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException("设置纸张: " + e.Message, e);
                        }
                    }
                }
                else if (!sheet.IsLayoutSheet && !sheet.MediaOverridden)
                {
                    // When no media could be found, window sheets stop here unless the user
                    // overrode the media. Layout sheets keep the media copied from the layout.
                    throw new InvalidOperationException("缺纸 " + sheet.PaperName);
                }

                // 先把纸张和打印机页边距定下来，再量取图形布局范围真实占用。
                if (!sheet.IsLayoutSheet)
                {
                    // ToUcsWindow converts sheet coordinates through the current UCS, so a
                    // non-world UCS is switched to world for the window calculation and switched
                    // back in the finally block only if it was changed.
                    Matrix3d savedUcs = Matrix3d.Identity;
                    bool ucsSaved = false;
                    try
                    {
                        savedUcs = doc.Editor.CurrentUserCoordinateSystem;
                        // Any UCS within 1e-9 of identity counts as world and is left untouched.
                        if (!savedUcs.IsEqualTo(Matrix3d.Identity, new Tolerance(1e-9, 1e-9)))
                        {
                            doc.Editor.CurrentUserCoordinateSystem = Matrix3d.Identity;
                            ucsSaved = true;
                            TraceStep("ucs-force-world");
                        }
                    }
                    catch (Exception) { }

                    try
                    {
                        // Example: with a world UCS, a sheet from (0,0) to (841,594) gives exactly
                        // that window; a degenerate window throws in ApplyWindow.
                        Extents2d window = ToUcsWindow(doc.Editor, sheet);
                        TraceStep("window " + window.MinPoint.X.ToString("0.##") + "," + window.MinPoint.Y.ToString("0.##")
                            + " - " + window.MaxPoint.X.ToString("0.##") + "," + window.MaxPoint.Y.ToString("0.##"));
                        try { ApplyWindow(validator, settings, window); TraceStep("window-ok"); }
                        catch (Exception e) { throw new InvalidOperationException("设置打印范围: " + e.Message, e); }
                    }
                    finally
                    {
                        if (ucsSaved)
                        {
                            try { doc.Editor.CurrentUserCoordinateSystem = savedUcs; }
                            catch (Exception) { }
                        }
                    }
                }
                else
                {
                    // Layout sheets plot the whole layout at a standard 1:1 scale, and the window
                    // and ApplyScale steps are skipped for them.
                    PlotStep("布局范围", delegate
                    {
                        validator.SetPlotType(settings, PlotType.Layout);
                        validator.SetUseStandardScale(settings, true);
                        validator.SetStdScaleType(settings, StdScaleType.StdScale1To1);
                    });
                }

                try
                {
                    // The rotation depends on the paper now applied; if setting it fails, 0
                    // degrees is used.
                    PlotRotation orient = Rotation(sheet, scheme, settings);
                    validator.SetPlotRotation(settings, orient);
                    TraceStep("orient-set " + orient);
                }
                catch (Exception) { validator.SetPlotRotation(settings, PlotRotation.Degrees000); }
                try
                {
                    // Centring is forced whenever the scheme has margins; otherwise the scheme's X
                    // and Y offsets become the origin. Any failure falls back to centred.
                    bool centered = scheme.CenterPlot || PlotMargins.HasMargin(scheme.Advanced);
                    validator.SetPlotCentered(settings, centered);
                    if (!centered) validator.SetPlotOrigin(settings, new Point2d(scheme.OffsetX, scheme.OffsetY));
                }
                catch (Exception) { try { validator.SetPlotCentered(settings, true); } catch (Exception) { } }

                // Scale is applied after rotation and centring because the overflow checks read
                // the rotation from the settings.
                if (!sheet.IsLayoutSheet)
                    ApplyScale(validator, settings, sheet, scheme);

                ApplyStyle(validator, settings, scheme, log);
                ApplyAdvanced(settings, scheme, log);
                // Raster devices get their DPI-based media re-applied after all geometry settings,
                // and validation then uses the policy that allows temporary custom media.
                bool imageLock = ImageRasterMedia.IsImageOutput(scheme) || IsImageDevice(device);
                string imageWantMedia = null;
                if (imageLock)
                    imageWantMedia = LockImageMediaAfterGeometry(validator, settings, sheet, scheme, device);

                PlotInfo info = new PlotInfo();
                info.Layout = id;
                info.OverrideSettings = settings;
                PlotInfoValidator checker = new PlotInfoValidator();
                // MatchEnabledTmpCustom is used only for raster; every other device validates with
                // MatchEnabled.
                checker.MediaMatchingPolicy = imageLock ? MatchingPolicy.MatchEnabledTmpCustom : MatchingPolicy.MatchEnabled;
                TraceStep("validate-policy " + checker.MediaMatchingPolicy + " want=" + (imageWantMedia ?? settings.CanonicalMediaName ?? ""));
                // A failed validation gets one repair attempt; only if that also fails is a
                // plot-settings error thrown.
                try { checker.Validate(info); }
                catch (Exception e)
                {
                    TraceStep("validate-fail " + e.Message);
                    if (!TryRepairInfo(validator, settings, sheet, scheme, info, checker, log))
                        throw new InvalidOperationException("打印设置无效: " + e.Message, e);
                }
                TraceStep("validated-media " + ReadValidatedMedia(info, settings));
                // The transaction is committed before returning; the PlotInfo carries the layout
                // ID and the override settings object.
                tr.Commit();
                return info;
            }
        }

        /// <summary>
        /// A blank device or Microsoft Print to PDF is replaced by the first listed "DWG To PDF"
        /// device, if there is one. Media is then re-chosen by size, the window and scale are
        /// recomputed for window sheets, and validation is run again. Returns true only when that
        /// validation passes, and false on any exception.
        /// </summary>
        private static bool TryRepairInfo(PlotSettingsValidator validator, PlotSettings settings, PlotSheet sheet, PlotScheme scheme, PlotInfo info, PlotInfoValidator checker, IPlotLog log)
        {
            try
            {
                string device = scheme.DeviceName;
                if (TextUtil.IsBlank(device) || device.IndexOf("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    StringCollection devices = validator.GetPlotDeviceList();
                    string cad = null;
                    if (devices != null)
                        foreach (string d in devices)
                            if (!TextUtil.IsBlank(d) && d.IndexOf("DWG To PDF", StringComparison.OrdinalIgnoreCase) >= 0) { cad = d; break; }
                    if (!TextUtil.IsBlank(cad))
                    {
                        device = cad;
                        ApplyDevice(validator, settings, device);
                    }
                }
                string media = AutoMedia(validator, settings, sheet, scheme);
                if (!TextUtil.IsBlank(media))
                    ApplyMedia(validator, settings, device, media);
                if (!sheet.IsLayoutSheet)
                {
                    // The window is taken from the active document's editor, with whatever UCS is
                    // current at this point.
                    ApplyWindow(validator, settings, ToUcsWindow(Application.DocumentManager.MdiActiveDocument.Editor, sheet));
                    ApplyScale(validator, settings, sheet, scheme);
                }
                info.OverrideSettings = settings;
                // Validation is repeated on the same PlotInfo with the repaired settings, so an
                // exception here gives false.
                checker.Validate(info);
                if (log != null) log.Info("已改用可用的打印机/纸张设置");
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Priority: raster auto name, then a sheet override of auto paper, then a named sheet
        /// override, then the scheme's paper mode, then null for layout sheets (keeping the
        /// layout's media), then the size-based pick. Any name containing "psk:" is skipped at the
        /// override and scheme levels.
        /// </summary>
        private static string ChooseMedia(PlotSettingsValidator validator, PlotSettings settings, PlotSheet sheet, PlotScheme scheme)
        {
            if (ImageRasterMedia.IsImageOutput(scheme) || IsImageDevice(scheme != null ? scheme.DeviceName : null))
            {
                string imageFirst = TryImageAutoRaster(validator, settings, sheet, scheme);
                if (!TextUtil.IsBlank(imageFirst)) return imageFirst;
            }
            // A sheet override set to the automatic value means a size-based pick rather than a
            // named paper.
            if (sheet.MediaOverridden && sheet.MediaName == PlotScheme.AutoPaper)
                return AutoMedia(validator, settings, sheet, scheme);
            if (sheet.MediaOverridden && !TextUtil.IsBlank(sheet.MediaName)
                && sheet.MediaName.IndexOf("psk:", StringComparison.OrdinalIgnoreCase) < 0)
                return sheet.MediaName;
            // The scheme's paper mode is used unless it is blank, automatic, the placeholder "无",
            // or a psk name.
            if (!TextUtil.IsBlank(scheme.PaperMode) && scheme.PaperMode != PlotScheme.AutoPaper && scheme.PaperMode != "无"
                && scheme.PaperMode.IndexOf("psk:", StringComparison.OrdinalIgnoreCase) < 0)
                return scheme.PaperMode;
            if (sheet.IsLayoutSheet)
                return null;
            return AutoMedia(validator, settings, sheet, scheme);
        }

        /// <summary>界面预览：若方案为「按图幅自动」且设备为光栅，显示最终纸张名。</summary>
        public static string ResolveImageAutoMediaPublic(PlotSheet sheet, PlotScheme scheme)
        {
            // Returns null for non-image schemes; otherwise the name comes from ImageRasterMedia
            // without touching any device or settings.
            if (!ImageRasterMedia.IsImageOutput(scheme))
                return null;
            return ImageRasterMedia.ResolveAutoRasterName(sheet, scheme);
        }

        /// <summary>
        /// Computes the sheet's raster size in driver millimetres and pixels. It first tries the
        /// exact custom name in both orientations, then the nearest listed custom millimetre name.
        /// Each successful attempt leaves that media set on the settings; failed attempts may also
        /// have changed them. Returns null if nothing is accepted or no media list is available.
        /// </summary>
        private static string TryImageAutoRaster(PlotSettingsValidator validator, PlotSettings settings, PlotSheet sheet, PlotScheme scheme)
        {
            double rawW, rawH;
            ImageRasterMedia.ResolveMillimeters(sheet, scheme, out rawW, out rawH);
            int dpi = scheme != null && scheme.Advanced != null && scheme.Advanced.ImageDpi > 0 ? scheme.Advanced.ImageDpi : 300;
            double driverW, driverH;
            ImageRasterMedia.ScaleToDriverMillimeters(rawW, rawH, dpi, out driverW, out driverH);
            int driverPx, driverPy;
            ImageRasterMedia.ScaleToDriverPixels(rawW, rawH, dpi, out driverPx, out driverPy);
            string wantRaster = ImageRasterMedia.FormatCustomMmPaper(driverW, driverH);
            TraceStep("image-dpi-raster " + wantRaster + " mm=" + rawW.ToString("0.##") + "x" + rawH.ToString("0.##")
                + " -> " + driverW.ToString("0.##") + "x" + driverH.ToString("0.##") + " px=" + driverPx + "x" + driverPy + " dpi=" + dpi);
            // A null list skips every attempt and returns null.
            StringCollection names = validator.GetCanonicalMediaNameList(settings);
            // Both orientations are tried, for example 841×594 and then 594×841, because a driver
            // may list only one of them.
            string[] tryNames = new string[] { wantRaster, ImageRasterMedia.FormatCustomMmPaper(driverH, driverW) };
            if (names != null)
            {
                for (int ti = 0; ti < tryNames.Length; ti++)
                {
                    string tryRaster = tryNames[ti];
                    bool exactInList = false;
                    foreach (string n in names)
                    {
                        if (!TextUtil.IsBlank(n) && string.Equals(n, tryRaster, StringComparison.OrdinalIgnoreCase))
                        {
                            exactInList = true;
                            break;
                        }
                    }
                    // A name missing from the list is only traced; setting it is still tried,
                    // since the driver may accept names it does not list.
                    if (!exactInList)
                        TraceStep("image-auto-raster-not-in-list " + tryRaster);
                    try
                    {
                        validator.SetCanonicalMediaName(settings, tryRaster);
                        string applied = settings.CanonicalMediaName;
                        // The applied name is accepted if it equals the request or is any custom
                        // name starting with "P_(", even one of a different size.
                        if (!TextUtil.IsBlank(applied)
                            && (string.Equals(applied, tryRaster, StringComparison.OrdinalIgnoreCase)
                                || applied.StartsWith("P_(", StringComparison.OrdinalIgnoreCase)))
                        {
                            TraceStep("image-auto-raster-ok " + applied);
                            return applied;
                        }
                    }
                    catch (Exception e)
                    {
                        // If setting the media alone fails, the device and media are set together
                        // and the lists refreshed, with the same acceptance test.
                        TraceStep("image-auto-raster-set-fail " + e.Message);
                        try
                        {
                            string dev = scheme != null ? scheme.DeviceName : null;
                            if (!TextUtil.IsBlank(dev))
                            {
                                validator.SetPlotConfigurationName(settings, dev, tryRaster);
                                validator.RefreshLists(settings);
                                string applied = settings.CanonicalMediaName;
                                if (!TextUtil.IsBlank(applied)
                                    && (string.Equals(applied, tryRaster, StringComparison.OrdinalIgnoreCase)
                                        || applied.StartsWith("P_(", StringComparison.OrdinalIgnoreCase)))
                                {
                                    TraceStep("image-auto-raster-cfg-ok " + applied);
                                    return applied;
                                }
                            }
                        }
                        catch (Exception e2) { TraceStep("image-auto-raster-cfg-fail " + e2.Message); }
                    }
                }
                {
                // The nearest search considers only custom names containing both "P_(" and "_MM)".
                string bestName = null;
                double bestScore = double.MaxValue;
                foreach (string name in names)
                {
                    double w;
                    double h;
                    if (TextUtil.IsBlank(name) || name.IndexOf("P_(", StringComparison.OrdinalIgnoreCase) < 0
                        || name.IndexOf("_MM)", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    if (!TryReadMediaSize(name, out w, out h))
                        continue;
                    // Each side's relative difference is summed, and the swapped orientation is
                    // also scored. Example: target 800×600 against 841×594 gives 41/800 + 6/600 ≈
                    // 0.061.
                    double score = Math.Abs(w - driverW) / Math.Max(driverW, 1.0) + Math.Abs(h - driverH) / Math.Max(driverH, 1.0);
                    double swapped = Math.Abs(w - driverH) / Math.Max(driverH, 1.0) + Math.Abs(h - driverW) / Math.Max(driverW, 1.0);
                    if (swapped < score) score = swapped;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestName = name;
                    }
                }
                // Only a score under 0.15 is accepted; the example score of 0.061 would be.
                if (!TextUtil.IsBlank(bestName) && bestScore < 0.15)
                {
                    try
                    {
                        validator.SetCanonicalMediaName(settings, bestName);
                        TraceStep("image-auto-raster-nearest " + bestName + " score=" + bestScore.ToString("0.###"));
                        return bestName;
                    }
                    catch (Exception e) { TraceStep("image-auto-raster-nearest-fail " + e.Message); }
                }
                }
            }
            TraceStep("image-auto-raster-none list=" + (names == null ? 0 : names.Count));
            return null;
        }

        /// <summary>
        /// Picks media by the sheet's effective size: first the raster name for image output, then
        /// MediaPicker on the filtered list, then the closest fitting size, then the first usable
        /// media.
        /// </summary>
        private static string AutoMedia(PlotSettingsValidator validator, PlotSettings settings, PlotSheet sheet, PlotScheme scheme)
        {
            if (ImageRasterMedia.IsImageOutput(scheme))
            {
                string raster = TryImageAutoRaster(validator, settings, sheet, scheme);
                if (!TextUtil.IsBlank(raster)) return raster;
            }
            StringCollection names = validator.GetCanonicalMediaNameList(settings);
            List<string> filtered = new List<string>();
            // psk and full-bleed entries are removed before any size pick.
            if (names != null)
                foreach (string n in names)
                    if (!TextUtil.IsBlank(n) && n.IndexOf("psk:", StringComparison.OrdinalIgnoreCase) < 0
                        && n.IndexOf("full_bleed", StringComparison.OrdinalIgnoreCase) < 0
                        && n.IndexOf("FullBleed", StringComparison.OrdinalIgnoreCase) < 0)
                        filtered.Add(n);
            TraceStep("media-list " + filtered.Count);
            double widthMm;
            double heightMm;
            // The effective size includes the scheme's margins, so a margin can change which paper
            // fits.
            EffectiveSheetPaperMm(sheet, scheme, out widthMm, out heightMm);
            double need = Math.Max(widthMm, heightMm);
            // MediaPicker receives the long side first and the short side second, so the
            // orientation of the sheet does not matter.
            string picked = MediaPicker.Pick(filtered, need, Math.Min(widthMm, heightMm));
            if (!TextUtil.IsBlank(picked)) return picked;
            // 按图框尺寸自动换最接近的纸
            string nearest = NearestMedia(validator, settings, filtered, sheet, scheme);
            // NearestMedia returns null when nothing fits, and FirstMedia is the last resort, so
            // the result is null only for an empty or unreadable list.
            if (!TextUtil.IsBlank(nearest)) return nearest;
            return FirstMedia(validator, settings);
        }

        /// <summary>
        /// Skips blank, psk and full_bleed names. It returns the first name containing "ISO_A4_";
        /// otherwise it returns the first name that passed the filter, because fallback is set by
        /// that first eligible name whichever of the three tests it meets. Null if the list is null
        /// or has no eligible names.
        /// </summary>
        private static string FirstMedia(PlotSettingsValidator validator, PlotSettings settings)
        {
            StringCollection names = validator.GetCanonicalMediaNameList(settings);
            if (names == null) return null;
            string fallback = null;
            foreach (string name in names)
            {
                if (TextUtil.IsBlank(name) || name.IndexOf("psk:", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("full_bleed", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                if (name.IndexOf("ISO_A4_", StringComparison.OrdinalIgnoreCase) >= 0) return name;
                if (fallback == null && name.IndexOf("ISO_A3_", StringComparison.OrdinalIgnoreCase) >= 0) fallback = name;
                if (fallback == null && name.IndexOf("ISO_A", StringComparison.OrdinalIgnoreCase) >= 0) fallback = name;
                if (fallback == null) fallback = name;
            }
            return fallback;
        }

        /// <summary>图纸有效尺寸：纸张尺寸按页边距修正。</summary>
        private static void EffectiveSheetPaperMm(PlotSheet sheet, PlotScheme scheme, out double widthMm, out double heightMm)
        {
            // A null sheet gives 0×0 before margins. The margin from PlotMargins.EffectiveMm is
            // applied to both sides through PlotMargins.ApplyPositiveToPaper.
            widthMm = sheet != null ? sheet.WidthMm : 0;
            heightMm = sheet != null ? sheet.HeightMm : 0;
            PlotMargins.ApplyPositiveToPaper(PlotMargins.EffectiveMm(scheme, sheet), ref widthMm, ref heightMm);
        }

        /// <summary>
        /// Without a scheme, margins are computed from a null scheme.
        /// </summary>
        private static string NearestMedia(PlotSettingsValidator validator, PlotSettings settings,
            IList<string> names, PlotSheet sheet)
        {
            return NearestMedia(validator, settings, names, sheet, null);
        }

        /// <summary>
        /// 按图幅自动且设备无对应纸张名时，在清单里挑「装得下图纸」且尺寸最接近的纸张。
        /// 这样公差标准若卡在 A2(420×594) 上，会自动换成最接近的更大纸张。
        /// </summary>
        private static string NearestMedia(PlotSettingsValidator validator, PlotSettings settings,
            IList<string> names, PlotSheet sheet, PlotScheme scheme)
        {
            // Keeps only papers whose long and short sides each reach the need minus 0.5 mm, and
            // picks the one with least total excess. Example: need 594×841 gives 841×594 with
            // waste 0 ahead of 1189×841 with waste 595; need 600×850 rejects 841×594 and picks
            // 1189×841. A zero size returns the first media, and nothing fitting returns null.
            if (names == null || names.Count == 0) return null;
            double needW;
            double needH;
            EffectiveSheetPaperMm(sheet, scheme, out needW, out needH);
            double need = Math.Max(needW, needH);
            double needShort = Math.Min(needW, needH);
            if (need <= 0 || needShort <= 0) return FirstMedia(validator, settings);
            string best = null;
            double bestWaste = double.MaxValue;
            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i];
                double w, h;
                if (!TryReadMediaSize(name, out w, out h)) continue;
                double big = Math.Max(w, h);
                double small = Math.Min(w, h);
                // 能装下图框的纸才算
                if (big + 0.5 < need) continue;
                if (small + 0.5 < needShort) continue;
                // Waste is the excess on the long side plus the excess on the short side; a paper
                // 0.5 mm short counts as negative waste.
                double waste = (big - need) + (small - needShort);
                if (waste < bestWaste) { bestWaste = waste; best = name; }
            }
            return best;
        }

        /// <summary>
        /// Reads the last two numbers of at least 10 in a media name as width and height,
        /// converting to millimetres when the name contains "INCH". Example:
        /// "ISO_A1_(841.00_x_594.00_MM)" yields 1 (dropped), 841 and 594, so 841×594.
        /// </summary>
        private static bool TryReadMediaSize(string name, out double width, out double height)
        {
            width = 0;
            height = 0;
            if (TextUtil.IsBlank(name)) return false;
            List<double> nums = new List<double>();
            int i = 0;
            while (i < name.Length)
            {
                if ((name[i] >= '0' && name[i] <= '9') || name[i] == '.')
                {
                    int start = i;
                    while (i < name.Length && ((name[i] >= '0' && name[i] <= '9') || name[i] == '.')) i++;
                    double v;
                    // Runs are parsed with the invariant culture. A run such as "." or "1.2.3"
                    // fails to parse and is skipped; values under 10 are dropped so size prefixes
                    // like A1 do not count.
                    if (double.TryParse(name.Substring(start, i - start),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v) && v >= 10)
                        nums.Add(v);
                }
                else i++;
            }
            // 自定义纸名形如 P_(1600.00_x_1280.00_MM) 或 ISO_A1_(841.00_x_594.00_MM)，
            // 末尾两个数就是纸张尺寸
            if (nums.Count >= 2)
            {
                width = nums[nums.Count - 2];
                height = nums[nums.Count - 1];
                // Example: "34.00_x_22.00_Inches" becomes 863.6×558.8 mm.
                if (name.IndexOf("INCH", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    width *= 25.4;
                    height *= 25.4;
                }
                return width > 0 && height > 0;
            }
            return false;
        }

        /// <summary>
        /// An exact canonical or locale name returns at once. Otherwise loose matches on cleaned,
        /// compacted labels are collected, preferring one whose size fits the wanted orientation,
        /// then the first loose match, then an exact compact match. When none of these match, a
        /// standard or custom size is parsed from the wanted name and a list paper is chosen by
        /// measured size, then by nearest fit, then by MediaPicker.
        /// </summary>
        private static string MatchMedia(PlotSettingsValidator validator, PlotSettings settings, string wanted, PlotSheet sheet, PlotScheme scheme)
        {
            StringCollection names = validator.GetCanonicalMediaNameList(settings);
            if (names == null) return null;
            // wantLand is used only to break ties among loose matches and in the measured-size
            // score.
            bool wantLand = PlotOrientation.WantLandscape(sheet, scheme);
            string wantedCompact = Compact(wanted);
            string exact = null;
            string prefix = null;
            string orientedFallback = null;
            foreach (string name in names)
            {
                if (TextUtil.IsBlank(name)) continue;
                if (name.IndexOf("psk:", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // A case-insensitive equality on the canonical name returns immediately, before
                // any locale lookup.
                if (string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase)) return name;
                string locale = null;
                try { locale = validator.GetLocaleMediaName(settings, name); }
                catch (Exception) { }
                // The locale name is checked as well, because the UI may pass the localised label;
                // lookup errors leave it null.
                if (string.Equals(locale, wanted, StringComparison.OrdinalIgnoreCase)) return name;
                // AutoCAD 的介质列表里名字带编号前缀（如 ns102: A4_Landscape），
                // 直接跟界面下拉里的纸名（A4、A4横向）比较会失配而回落到按尺寸猜。
                // 去掉编号后再比对，先精确、再带方向的中文名前缀。
                string cleanLoc = CleanMatchLabel(locale);
                string cleanNam = CleanMatchLabel(name);
                // Loose match: the cleaned locale or canonical label equals the wanted name, the
                // locale label starts with it, or the canonical label contains it. Example: "A4"
                // matches "ns102: A4_Landscape", which compacts to "A4LANDSCAPE".
                if (Compact(cleanLoc) == wantedCompact || Compact(cleanNam) == wantedCompact
                    || Compact(cleanLoc).StartsWith(wantedCompact)
                    || Compact(cleanNam).IndexOf(wantedCompact) >= 0)
                {
                    if (prefix == null) prefix = name;
                    double pw, ph;
                    if (orientedFallback == null && TryReadMediaSize(name, out pw, out ph))
                    {
                        // Landscape accepts width ≥ height and portrait accepts width ≤ height, so
                        // a square paper fits either.
                        if ((wantLand && pw >= ph) || (!wantLand && pw <= ph))
                            orientedFallback = name;
                    }
                }
                // This equality is on the raw compacted name, without the prefix cleanup used
                // above.
                if (exact == null && Compact(name) == wantedCompact) exact = name;
            }
            // The orientation-matching loose match beats the first loose match, which beats the
            // exact compact match.
            if (!TextUtil.IsBlank(orientedFallback)) return orientedFallback;
            if (!TextUtil.IsBlank(prefix)) return prefix;
            if (!TextUtil.IsBlank(exact)) return exact;
            // 自定义纸名 (1600x1280mm 等) 清单里往往没有；按尺寸挑纸
            double cw, ch;
            // Only A0–A5 and names that FileOutputDevices can parse as custom sizes get here; any
            // other unmatched name returns null.
            if (TryStandardPaperSize(wanted, out cw, out ch))
            {
                // The portrait size is turned according to the sheet and scheme orientation before
                // papers are measured.
                PlotOrientation.ApplyToPaperMm(sheet, scheme, ref cw, ref ch);
                // 先按尺寸接近原则在当前清单里找一张真实可用的纸张（最接近且装得下），
                // 确保换到的纸在当前打印机清单里存在
                List<string> pool = new List<string>();
                // psk entries are excluded from the size pool.
                foreach (string n in names)
                    if (!TextUtil.IsBlank(n) && n.IndexOf("psk:", StringComparison.OrdinalIgnoreCase) < 0)
                        pool.Add(n);
                // This measured pass sets each candidate on the settings and reads the real paper
                // size back, so it reflects what the driver reports rather than the name.
                string bySize = MatchMediaByMeasuredSize(validator, settings, pool, cw, ch, wantLand);
                if (!TextUtil.IsBlank(bySize)) return bySize;
                // A throwaway sheet that carries only the wanted size lets NearestMedia be reused
                // without scheme margins.
                PlotSheet wantedSheet = new PlotSheet();
                wantedSheet.WidthMm = cw;
                wantedSheet.HeightMm = ch;
                string nearest = NearestMedia(validator, settings, pool, wantedSheet);
                if (!TextUtil.IsBlank(nearest)) return nearest;
                return MediaPicker.Pick(pool, Math.Max(cw, ch), Math.Min(cw, ch));
            }
            return null;
        }

        /// <summary>
        /// 当纸张名不在当前打印机清单里（导入或旧版带来的自定义名、或别的设备才有的型号名）时，
        /// 遍历真实可用的纸张，按实测尺寸找最接近的一张。
        /// </summary>
        private static string MatchMediaByMeasuredSize(PlotSettingsValidator validator, PlotSettings settings,
            IList<string> names, double widthMm, double heightMm, bool wantLandscape)
        {
            // Each candidate is set on the settings and its reported paper size is read back.
            // Candidates more than 8% off on either side are skipped, and a wrong orientation adds
            // 0.05. Example for a landscape 841×594 need: a portrait 594×841 paper scores 0.05,
            // while a landscape 860×610 scores about 0.0226 + 0.0269 = 0.0495 and wins.
            if (names == null || names.Count == 0 || widthMm <= 0 || heightMm <= 0) return null;
            string savedMedia = null;
            try { savedMedia = settings.CanonicalMediaName; }
            catch (Exception) { }
            string best = null;
            double bestScore = double.MaxValue;
            double need = Math.Max(widthMm, heightMm);
            double needShort = Math.Min(widthMm, heightMm);
            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i];
                try
                {
                    validator.SetCanonicalMediaName(settings, name);
                    double cw;
                    double ch;
                    ReadPaperSizeMm(settings, out cw, out ch);
                    double big = Math.Max(cw, ch);
                    double small = Math.Min(cw, ch);
                    // A side of 1 mm or less means no usable size was read, and the candidate is
                    // skipped.
                    if (big <= 1 || small <= 1) continue;
                    double longDiff = Math.Abs(big - need) / need;
                    double shortDiff = Math.Abs(small - needShort) / needShort;
                    if (longDiff > 0.08 || shortDiff > 0.08) continue;
                    double score = longDiff + shortDiff;
                    bool orientationMismatch = (cw >= ch) != wantLandscape;
                    if (orientationMismatch) score += 0.05;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = name;
                    }
                }
                catch (Exception) { }
            }
            // The media that was set before the scan is put back, unless none could be read, in
            // which case the last candidate stays set.
            if (!TextUtil.IsBlank(savedMedia))
            {
                try { validator.SetCanonicalMediaName(settings, savedMedia); }
                catch (Exception) { }
            }
            return best;
        }

        /// <summary>
        /// Strips a leading "ns…:" prefix and a "psk:" prefix, then turns underscores into spaces.
        /// Example: "ns102: A4_Landscape" becomes "A4 Landscape". A colon at the very end leaves
        /// the name as it is.
        /// </summary>
        private static string CleanMatchLabel(string name)
        {
            if (TextUtil.IsBlank(name)) return string.Empty;
            string v = name.Trim();
            if (v.StartsWith("ns", StringComparison.OrdinalIgnoreCase))
            {
                int colon = v.IndexOf(':');
                if (colon > 0 && colon + 1 < v.Length) v = v.Substring(colon + 1);
            }
            if (v.StartsWith("psk:", StringComparison.OrdinalIgnoreCase)) v = v.Substring(4);
            return v.Replace('_', ' ').Trim();
        }

        private static bool TryStandardPaperSize(string name, out double widthMm, out double heightMm)
        {
            widthMm = 0;
            heightMm = 0;
            // Custom sizes parsed by FileOutputDevices take precedence over the A-series names.
            if (FileOutputDevices.TryParseCustomSize(name, ref widthMm, ref heightMm))
                return true;
            // A-series sizes are returned in portrait order. Example:
            // "ISO_A2_(594.00_x_420.00_MM)" compacts to start with "ISOA2", giving 420×594.
            string n = Compact(name);
            if (n == "A0" || n.StartsWith("ISOA0")) { widthMm = 841; heightMm = 1189; return true; }
            if (n == "A1" || n.StartsWith("ISOA1")) { widthMm = 594; heightMm = 841; return true; }
            if (n == "A2" || n.StartsWith("ISOA2")) { widthMm = 420; heightMm = 594; return true; }
            if (n == "A3" || n.StartsWith("ISOA3")) { widthMm = 297; heightMm = 420; return true; }
            if (n == "A4" || n.StartsWith("ISOA4")) { widthMm = 210; heightMm = 297; return true; }
            if (n == "A5" || n.StartsWith("ISOA5")) { widthMm = 148; heightMm = 210; return true; }
            return false;
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cased with the invariant culture, so spacing,
        /// underscores and punctuation do not affect comparisons. Example:
        /// "ISO_A4_(210.00_x_297.00_MM)" becomes "ISOA421000X29700MM". Chinese characters count as
        /// letters and are kept; null gives an empty string.
        /// </summary>
        private static string Compact(string value)
        {
            if (value == null) return string.Empty;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Runs one plot step and wraps any exception as "step: message", keeping the original as
        /// the inner exception.
        /// </summary>
        private static void PlotStep(string step, PlotAction action)
        {
            try { action(); }
            catch (Exception e) { throw new InvalidOperationException(step + ": " + e.Message, e); }
        }

        /// <summary>
        /// Sets the device with no media name and refreshes the lists. If that fails, it retries
        /// with the first non-blank media from the list the settings currently hold. If that list
        /// is empty, it throws, and an error on the retry propagates unwrapped.
        /// </summary>
        private static void ApplyDevice(PlotSettingsValidator validator, PlotSettings settings, string device)
        {
            try
            {
                validator.SetPlotConfigurationName(settings, device, null);
                validator.RefreshLists(settings);
            }
            catch (Exception e)
            {
                StringCollection names = null;
                try { names = validator.GetCanonicalMediaNameList(settings); }
                catch (Exception) { }
                string first = null;
                if (names != null)
                    foreach (string name in names)
                        if (!TextUtil.IsBlank(name)) { first = name; break; }
                if (TextUtil.IsBlank(first)) throw new InvalidOperationException("设置打印机失败: " + e.Message, e);
                validator.SetPlotConfigurationName(settings, device, first);
                validator.RefreshLists(settings);
            }
        }

        /// <summary>
        /// Sets the media directly. If the driver rejects it and a device is known, device and
        /// media are set together and the lists refreshed; with a blank device the original error
        /// is rethrown.
        /// </summary>
        private static void ApplyMedia(PlotSettingsValidator validator, PlotSettings settings, string device, string media)
        {
            try
            {
                validator.SetCanonicalMediaName(settings, media);
            }
            catch (Exception)
            {
                if (TextUtil.IsBlank(device)) throw;
                validator.SetPlotConfigurationName(settings, device, media);
                validator.RefreshLists(settings);
            }
        }

        /// <summary>
        /// 光栅设备：几何定下后再锁定按 DPI 换算的自定义纸张名，拒绝 1600×1280 默认块名。
        /// </summary>
        private static string LockImageMediaAfterGeometry(PlotSettingsValidator validator, PlotSettings settings,
            PlotSheet sheet, PlotScheme scheme, string device)
        {
            // Re-applies the DPI-based custom media after geometry has been set: first in the
            // computed orientation, then swapped. The first applied name that is non-blank and not
            // the 1600×1280 one is returned, and it may differ from the requested name. Null means
            // neither was accepted, and the settings keep whatever was last applied.
            int dpi = scheme != null && scheme.Advanced != null && scheme.Advanced.ImageDpi > 0
                ? scheme.Advanced.ImageDpi : 300;
            double rawW, rawH;
            ImageRasterMedia.ResolveMillimeters(sheet, scheme, out rawW, out rawH);
            double firstW, firstH;
            ImageRasterMedia.ScaleToDriverMillimeters(rawW, rawH, dpi, out firstW, out firstH);
            int driverPx, driverPy;
            ImageRasterMedia.ScaleToDriverPixels(rawW, rawH, dpi, out driverPx, out driverPy);
            TraceStep("image-lock-target " + firstW.ToString("0.##") + "x" + firstH.ToString("0.##")
                + "mm px=" + driverPx + "x" + driverPy + " dpi=" + dpi);

            string wantNarrowFirst = ImageRasterMedia.FormatCustomMmPaper(firstW, firstH);
            string wantWideFirst = ImageRasterMedia.FormatCustomMmPaper(firstH, firstW);

            foreach (string attempt in new string[] { wantNarrowFirst, wantWideFirst })
            {
                try
                {
                    ApplyMedia(validator, settings, device, attempt);
                    string applied = settings.CanonicalMediaName ?? string.Empty;
                    TraceStep("image-lock " + attempt + " -> " + applied);
                    // Anything other than the 1600×1280 custom name is accepted, including a name
                    // of another size.
                    if (!TextUtil.IsBlank(applied) && applied.IndexOf("1600.00_x_1280.00", StringComparison.OrdinalIgnoreCase) < 0)
                        return applied;
                }
                catch (Exception e) { TraceStep("image-lock-fail " + attempt + " " + e.Message); }
            }
            TraceStep("image-lock-none");
            return null;
        }

        /// <summary>
        /// A separate raster path through COM late binding on the active document's active layout.
        /// It sets device, media, style, flags, rotation and window, calls PlotToFile, and then
        /// checks the written file. Every failure, including exceptions, returns false instead of
        /// throwing.
        /// </summary>
        private static bool TryComImagePlotToFile(Document doc, PlotSheet sheet, PlotScheme scheme, string outputPath, IPlotLog log)
        {
            try
            {
                double rawW;
                double rawH;
                ImageRasterMedia.ResolveMillimeters(sheet, scheme, out rawW, out rawH);
                int dpi = scheme != null && scheme.Advanced != null && scheme.Advanced.ImageDpi > 0 ? scheme.Advanced.ImageDpi : 300;
                double driverW;
                double driverH;
                ImageRasterMedia.ScaleToDriverMillimeters(rawW, rawH, dpi, out driverW, out driverH);
                int driverPx;
                int driverPy;
                ImageRasterMedia.ScaleToDriverPixels(rawW, rawH, dpi, out driverPx, out driverPy);
                // 按输出文件实际格式决定用哪个设备载入「库自定义纸张」小块。
                bool wantPngRaster = scheme.FileOutputFormat != FileOutputFormat.Jpg;
                // The library paper is prepared with the PNG variant unless the format is Jpg.
                RasterPaperFile.Ensure(wantPngRaster, driverW, driverH);
                string comMedia = ImageRasterMedia.FormatCustomMmPaper(driverW, driverH);
                string device = scheme.DeviceName;
                TraceStep("com-image-begin " + device + " " + comMedia
                    + " px=" + driverPx + "x" + driverPy + " dpi=" + dpi);

                // No AutoCAD COM application, document or layout ends the attempt with false.
                object app = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                if (app == null) { TraceStep("com-image-no-app"); return false; }
                object cadDoc = ComLate.Get(app, "ActiveDocument");
                if (cadDoc == null) { TraceStep("com-image-no-doc"); return false; }
                object layout = ComLate.Get(cadDoc, "ActiveLayout");
                if (layout == null) { TraceStep("com-image-no-layout"); return false; }

                try { Application.SetSystemVariable("BACKGROUNDPLOT", 0); } catch (Exception) { }
                // FILEDIA 0 keeps file dialogs from opening during PlotToFile; it is not restored
                // here.
                try { Application.SetSystemVariable("FILEDIA", 0); } catch (Exception) { }

                // Device and media errors here are not caught locally and go to the outer catch,
                // which returns false.
                ComLate.Set(layout, "ConfigName", device);
                try { ComLate.Call(layout, "RefreshPlotDeviceInfo", new object[0]); }
                catch (Exception rf) { TraceStep("com-image-refresh " + rf.Message); }
                // 光栅纸张必须在范围/居中之前确定。
                ComLate.Set(layout, "CanonicalMediaName", comMedia);
                // The media name is read back, since the setter may leave a different name in
                // place.
                string media = Convert.ToString(ComLate.Get(layout, "CanonicalMediaName"));
                TraceStep("com-image-media " + media);
                // Accepted only when the name is non-blank, contains "P_(" and is not the
                // 1600×1280 name. Otherwise the swapped orientation is tried once, and a second
                // rejection returns false.
                if (TextUtil.IsBlank(media) || media.IndexOf("1600.00_x_1280.00", StringComparison.OrdinalIgnoreCase) >= 0
                    || media.IndexOf("P_(", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    try
                    {
                        string swapMedia = ImageRasterMedia.FormatCustomMmPaper(driverH, driverW);
                        ComLate.Set(layout, "CanonicalMediaName", swapMedia);
                        media = Convert.ToString(ComLate.Get(layout, "CanonicalMediaName"));
                        TraceStep("com-image-media-swap " + media);
                    }
                    catch (Exception) { }
                    if (TextUtil.IsBlank(media) || media.IndexOf("1600.00_x_1280.00", StringComparison.OrdinalIgnoreCase) >= 0
                        || media.IndexOf("P_(", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        TraceStep("com-image-media-bad " + media);
                        return false;
                    }
                }
                string style = scheme.StyleSheet;
                if (!TextUtil.IsBlank(style))
                {
                    try { ComLate.Set(layout, "StyleSheet", style); } catch (Exception) { }
                }
                // Lineweights follow the advanced setting and default to on when there are no
                // advanced settings. Each property is set best effort.
                try { ComLate.Set(layout, "PlotWithLineweights", scheme.Advanced == null || scheme.Advanced.PrintLineweights); }
                catch (Exception) { }
                try { ComLate.Set(layout, "PlotWithPlotStyles", true); }
                catch (Exception) { }
                try { ComLate.Set(layout, "CenterPlot", scheme.CenterPlot); }
                catch (Exception) { }
                try { ComLate.Set(layout, "UseStandardScale", true); }
                catch (Exception) { }
                try { ComLate.Set(layout, "StandardScale", 0); }
                catch (Exception) { }
                // No settings are passed, so the paper orientation is unknown and, for raster
                // output, follows the wanted landscape flag.
                PlotRotation rot = Rotation(sheet, scheme);
                // The rotation maps to COM codes 0, 1, 2 and 3 for 0, 90, 180 and 270 degrees.
                int rotCode = 0;
                if (rot == PlotRotation.Degrees090) rotCode = 1;
                else if (rot == PlotRotation.Degrees180) rotCode = 2;
                else if (rot == PlotRotation.Degrees270) rotCode = 3;
                try { ComLate.Set(layout, "PlotRotation", rotCode); }
                catch (Exception) { }

                // Window sheets set the window from the sheet's UCS-converted corners; a failure
                // to set it returns false.
                if (!sheet.IsLayoutSheet)
                {
                    Extents2d window = ToUcsWindow(doc.Editor, sheet);
                    try { ComLate.Set(layout, "PlotType", 4); }
                    catch (Exception) { }
                    double[] p1 = new double[] { window.MinPoint.X, window.MinPoint.Y };
                    double[] p2 = new double[] { window.MaxPoint.X, window.MaxPoint.Y };
                    try
                    {
                        ComLate.Call(layout, "SetWindowToPlot", new object[] { p1, p2 });
                        TraceStep("com-image-window " + p1[0].ToString("0.##") + "," + p1[1].ToString("0.##")
                            + " - " + p2[0].ToString("0.##") + "," + p2[1].ToString("0.##"));
                    }
                    catch (Exception we)
                    {
                        TraceStep("com-image-window-fail " + we.Message);
                        return false;
                    }
                }

                // An old file at the output path is removed before plotting, so the check below
                // only sees new output.
                try { if (File.Exists(outputPath)) File.Delete(outputPath); }
                catch (Exception) { }

                object plot = ComLate.Get(cadDoc, "Plot");
                try { ComLate.Set(plot, "QuietErrorMode", true); }
                catch (Exception) { }
                object ok = ComLate.Call(plot, "PlotToFile", new object[] { outputPath });
                // A null return from PlotToFile counts as success; otherwise the value is
                // converted to a boolean.
                bool plotted = ok == null || Convert.ToBoolean(ok);
                TraceStep("com-image-plottofile " + plotted + " " + outputPath);
                if (!plotted) return false;
                // Polls up to 80 times at 50 ms, about 4 s, for a file larger than 64 bytes.
                for (int i = 0; i < 80; i++)
                {
                    if (File.Exists(outputPath))
                    {
                        try
                        {
                            FileInfo fi = new FileInfo(outputPath);
                            if (fi.Length > 64)
                            {
                                int ihdrW, ihdrH;
                                // PNG output must match the target pixel size in either
                                // orientation. Example: target 4967×3508 accepts 3508×4967 and
                                // rejects 4966×3508.
                                if (wantPngRaster && TryReadPngSize(outputPath, out ihdrW, out ihdrH))
                                {
                                    bool sizeMatches = (ihdrW == driverPx && ihdrH == driverPy)
                                        || (ihdrW == driverPy && ihdrH == driverPx);
                                    TraceStep("com-image-ihdr " + ihdrW + "x" + ihdrH + " want=" + driverPx + "x" + driverPy + " match=" + sizeMatches);
                                    if (!sizeMatches)
                                    {
                                        TraceStep("com-image-size-mismatch");
                                        return false;
                                    }
                                }
                                else if (!wantPngRaster && fi.Length < 40000 && Math.Max(driverPx, driverPy) > 2000)
                                {
                                    // JPG output cannot be measured here, so a file under 40000
                                    // bytes for a target over 2000 px on its long side is treated
                                    // as bad.
                                    TraceStep("com-image-jpg-too-small size=" + fi.Length);
                                    return false;
                                }
                                TraceStep("com-image-ok size=" + fi.Length);
                                if (log != null) log.Info("COM光栅 " + Path.GetFileName(outputPath) + " " + comMedia + " " + driverPx + "x" + driverPy);
                                return true;
                            }
                        }
                        catch (Exception) { }
                    }
                    System.Threading.Thread.Sleep(50);
                }
                TraceStep("com-image-timeout");
                return false;
            }
            catch (Exception e)
            {
                TraceStep("com-image-fail " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the first 24 bytes of the file. The four PNG signature bytes must be present, and
        /// the IHDR width and height are read as big-endian 32-bit values at offsets 16 and 20. A
        /// short file, a non-PNG or a non-positive size gives false.
        /// </summary>
        private static bool TryReadPngSize(string path, out int width, out int height)
        {
            width = 0;
            height = 0;
            try
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    byte[] head = new byte[24];
                    if (fs.Read(head, 0, 24) < 24) return false;
                    if (head[0] != 0x89 || head[1] != 0x50 || head[2] != 0x4E || head[3] != 0x47)
                        return false;
                    // Example: bytes 00 00 13 67 at offsets 16–19 give a width of 4967.
                    width = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
                    height = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
                    return width > 0 && height > 0;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// 光栅引擎路径：读输出 PNG 的 IHDR，与目标像素不一致时记录日志。
        /// </summary>
        private static void VerifyImagePngSize(PlotSheet sheet, PlotScheme scheme, IPlotLog log)
        {
            // Only logs a mismatch between the written PNG's pixel size and the DPI target (either
            // orientation counts as a match). A missing file, a non-PNG or any error returns
            // quietly.
            try
            {
                if (sheet == null || TextUtil.IsBlank(sheet.OutputPath) || !File.Exists(sheet.OutputPath))
                    return;
                double rawW, rawH;
                ImageRasterMedia.ResolveMillimeters(sheet, scheme, out rawW, out rawH);
                int dpi = scheme != null && scheme.Advanced != null && scheme.Advanced.ImageDpi > 0 ? scheme.Advanced.ImageDpi : 300;
                int wantPx, wantPy;
                ImageRasterMedia.ScaleToDriverPixels(rawW, rawH, dpi, out wantPx, out wantPy);
                int ihdrW, ihdrH;
                if (!TryReadPngSize(sheet.OutputPath, out ihdrW, out ihdrH))
                    return;
                bool size_ok = (ihdrW == wantPx && ihdrH == wantPy)
                    || (ihdrW == wantPy && ihdrH == wantPx);
                TraceStep("engine-image-ihdr " + ihdrW + "x" + ihdrH + " want=" + wantPx + "x" + wantPy + " match=" + size_ok);
                if (!size_ok && log != null)
                    log.Info("PNG 像素 " + ihdrW + "x" + ihdrH + " 与目标 " + wantPx + "x" + wantPy + " 不一致");
            }
            catch (Exception e) { TraceStep("engine-image-ihdr-fail " + e.Message); }
        }

        /// <summary>读回 PlotInfo 实际介质（验证可能已改写 ns 名）。</summary>
        private static string ReadValidatedMedia(PlotInfo info, PlotSettings settings)
        {
            // The validated settings' media name is preferred, because validation may have changed
            // it; otherwise the override settings' name is returned, or null.
            try
            {
                if (info != null && info.ValidatedSettings != null && !TextUtil.IsBlank(info.ValidatedSettings.CanonicalMediaName))
                    return info.ValidatedSettings.CanonicalMediaName;
            }
            catch (Exception) { }
            if (settings != null) return settings.CanonicalMediaName;
            return null;
        }

        /// <summary>
        /// Two names match if they are equal ignoring case or their parsed sizes agree within 2%
        /// summed relative error in either orientation. Example: P_(1189.00_x_841.00_MM) and
        /// P_(841.00_x_1189.00_MM) score 0 when swapped and so match.
        /// </summary>
        private static bool MediaNamesMatch(string wanted, string actual)
        {
            if (TextUtil.IsBlank(wanted) || TextUtil.IsBlank(actual)) return false;
            if (string.Equals(wanted, actual, StringComparison.OrdinalIgnoreCase)) return true;
            // P_(1189.00_x_841.00_MM) vs P_(841.00_x_1189.00_MM)
            double w1, h1, w2, h2;
            if (!TryReadMediaSize(wanted, out w1, out h1) || !TryReadMediaSize(actual, out w2, out h2))
                return false;
            double scoreA = Math.Abs(w1 - w2) / Math.Max(w1, 1) + Math.Abs(h1 - h2) / Math.Max(h1, 1);
            double scoreB = Math.Abs(w1 - h2) / Math.Max(w1, 1) + Math.Abs(h1 - w2) / Math.Max(h1, 1);
            return Math.Min(scoreA, scoreB) < 0.02;
        }

        /// <summary>
        /// 再写一次正确的光栅纸张名，并 Validate。
        /// </summary>
        private static bool RestoreImageMedia(PlotSettingsValidator validator, PlotSettings settings, PlotInfo info,
            PlotInfoValidator checker, string device, string wanted)
        {
            // Applies the wanted raster name and validates with custom media allowed. Success
            // means the validated name is not the 1600×1280 one and either matches the wanted name
            // or is a custom or raster name. Otherwise the name is applied again without
            // validation and success depends on the override name alone. Any exception gives
            // false.
            if (TextUtil.IsBlank(wanted)) return false;
            try
            {
                ApplyMedia(validator, settings, device, wanted);
                info.OverrideSettings = settings;
                checker.MediaMatchingPolicy = MatchingPolicy.MatchEnabledTmpCustom;
                checker.Validate(info);
                string actual = settings.CanonicalMediaName;
                try
                {
                    if (info.ValidatedSettings != null && !TextUtil.IsBlank(info.ValidatedSettings.CanonicalMediaName))
                        actual = info.ValidatedSettings.CanonicalMediaName;
                }
                catch (Exception) { }
                // The validated name is taken from ValidatedSettings when present, so a name
                // changed by validation is what gets judged.
                if (!TextUtil.IsBlank(actual) && actual.IndexOf("1600.00_x_1280.00", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    if (MediaNamesMatch(wanted, actual)
                        || actual.IndexOf("P_(", StringComparison.OrdinalIgnoreCase) >= 0
                        || actual.IndexOf("UserDefinedRaster", StringComparison.OrdinalIgnoreCase) >= 0
                        || actual.IndexOf("Sun_Hi-Res", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        TraceStep("restore-media-ok " + actual);
                        return true;
                    }
                }
                // 设备未重初始化时仍可能只把 ns 名写进 OverrideSettings，底图保持 1600×1280
                ApplyMedia(validator, settings, device, wanted);
                // The override is written back to the PlotInfo without another Validate call.
                info.OverrideSettings = settings;
                TraceStep("restore-media-override-only " + settings.CanonicalMediaName);
                return settings.CanonicalMediaName != null
                    && settings.CanonicalMediaName.IndexOf("1600.00_x_1280.00", StringComparison.OrdinalIgnoreCase) < 0;
            }
            catch (Exception e)
            {
                TraceStep("restore-media-fail " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Rejects windows thinner than 1e-8 in either direction. It sets the plot type and then
        /// the area; if that fails, it tries area then type, and if that also fails it reports the
        /// first error.
        /// </summary>
        private static void ApplyWindow(PlotSettingsValidator validator, PlotSettings settings, Extents2d window)
        {
            if (window.MaxPoint.X - window.MinPoint.X < 1e-8 || window.MaxPoint.Y - window.MinPoint.Y < 1e-8)
                throw new InvalidOperationException("打印范围无效");
            try
            {
                validator.SetPlotType(settings, PlotType.Window);
                validator.SetPlotWindowArea(settings, window);
            }
            catch (Exception e)
            {
                try { validator.SetPlotWindowArea(settings, window); validator.SetPlotType(settings, PlotType.Window); }
                catch (Exception) { throw new InvalidOperationException("打印范围无效: " + e.Message, e); }
            }
        }

        /// <summary>
        /// A non-positive denominator means fit to paper. A positive one is a fixed 1:denominator
        /// scale, adjusted for negative margins, which falls back to fit when it would overflow or
        /// nearly fill the printable area. Errors on the fixed path propagate; errors on the fit
        /// path fall back to ApplyFitScale.
        /// </summary>
        private static void ApplyScale(PlotSettingsValidator validator, PlotSettings settings, PlotSheet sheet, PlotScheme scheme)
        {
            try
            {
                // A negative effective margin changes both the fit and the fixed paths; zero or
                // positive margins do not affect scale here.
                double margin = PlotMargins.EffectiveMm(scheme, sheet);
                if (sheet.ScaleDenominator <= 0)
                {
                    if (margin < -1e-9)
                    {
                        ApplyFitScale(validator, settings, sheet, margin);
                        TraceStep("scale-fit-margin " + margin.ToString("0.##"));
                        return;
                    }
                    // Plain standard scale-to-fit is used when there is no negative margin.
                    validator.SetUseStandardScale(settings, true);
                    validator.SetStdScaleType(settings, StdScaleType.ScaleToFit);
                    TraceStep("scale-fit");
                    return;
                }
                double denom = sheet.ScaleDenominator;
                if (margin < -1e-9)
                {
                    double usableW;
                    double usableH;
                    ReadPaperSizeMm(settings, out usableW, out usableH);
                    // For negative margins the denominator is multiplied by
                    // PlotMargins.NegativeScaleMultiplier, using the paper size in millimetres.
                    denom *= PlotMargins.NegativeScaleMultiplier(margin, usableW, usableH);
                }
                // Example: a sheet 84100 units wide at 1:100 needs 841 mm; with 831 mm usable, 841
                // > 831.5, so fit is used and the plot is centred.
                if (FixedScaleOverflowsPaper(settings, sheet, denom) || FrameNearlyFillsPaper(settings, sheet, denom))
                {
                    // 固定比例放不下当前纸张可打印区时改为布满
                    TraceStep("scale-overflow 1:" + denom.ToString("0.##") + " -> fit");
                    if (margin < -1e-9)
                        ApplyFitScale(validator, settings, sheet, margin);
                    else
                    {
                        validator.SetUseStandardScale(settings, true);
                        validator.SetStdScaleType(settings, StdScaleType.ScaleToFit);
                    }
                    try { validator.SetPlotCentered(settings, true); } catch (Exception) { }
                    return;
                }
                // Otherwise the fixed scale 1:denominator is set as a custom scale.
                validator.SetUseStandardScale(settings, false);
                validator.SetCustomPrintScale(settings, new CustomScale(1, denom));
                TraceStep("scale-fixed 1:" + denom.ToString("0.##"));
            }
            catch (Exception)
            {
                // 固定比例失败直接抛出；自动比例失败才退回按页边距布满
                if (sheet.ScaleDenominator > 0) throw;
                // Only a fit-scale failure gets here, and it retries with the margin-aware fit
                // calculation.
                ApplyFitScale(validator, settings, sheet, PlotMargins.EffectiveMm(scheme, sheet));
            }
        }

        /// <summary>目标比例下图纸折纸是否大于当前纸张可打印区（按旋转后的横竖判断）。</summary>
        private static bool FixedScaleOverflowsPaper(PlotSettings settings, PlotSheet sheet, double denominator)
        {
            // Overflow means the rotated need exceeds the usable width or height by more than 0.5
            // mm. False when the need cannot be computed or is under 1 mm.
            double usableW;
            double usableH;
            double needX;
            double needY;
            if (!TryPaperNeed(settings, sheet, denominator, out usableW, out usableH, out needX, out needY))
                return false;
            return needX > usableW + 0.5 || needY > usableH + 0.5;
        }

        /// <summary>设计比例与出图比例一致且图框几乎铺满纸：不是用户想要的固定比例。</summary>
        private static bool FrameNearlyFillsPaper(PlotSettings settings, PlotSheet sheet, double denominator)
        {
            // Only a denominator between 0.99 and 1.01 qualifies. Example: 820 mm needed on 831 mm
            // usable is at least 97% (806.07 mm), so true and the caller switches to fit.
            if (denominator < 0.99 || denominator > 1.01)
                return false;
            double usableW;
            double usableH;
            double needX;
            double needY;
            if (!TryPaperNeed(settings, sheet, denominator, out usableW, out usableH, out needX, out needY))
                return false;
            if (usableW < 1 || usableH < 1)
                return false;
            return needX >= usableW * 0.97 || needY >= usableH * 0.97;
        }

        /// <summary>
        /// Produces the usable paper size (paper minus printer margins, in millimetres) and the
        /// sheet's need in millimetres at the given denominator. The need is swapped for 90 and 270
        /// degree rotation so it can be compared against the unrotated paper axes.
        /// </summary>
        private static bool TryPaperNeed(PlotSettings settings, PlotSheet sheet, double denominator,
            out double usableW, out double usableH, out double needX, out double needY)
        {
            usableW = 0;
            usableH = 0;
            needX = 0;
            needY = 0;
            // A null settings or sheet, or a denominator of zero or less, gives false with every
            // output at 0.
            if (settings == null || sheet == null || denominator <= 0) return false;
            // The need is the sheet's size in drawing units divided by the denominator, which is in
            // drawing units per millimetre. Example: 841 units at 1:2 needs 420.5 mm. Under 1 mm
            // returns false, so no overflow is reported.
            needX = sheet.WorldWidth / denominator;
            needY = sheet.WorldHeight / denominator;
            if (needX < 1 || needY < 1) return false;
            double paperW;
            double paperH;
            ReadPaperSizeMm(settings, out paperW, out paperH);
            usableW = paperW;
            usableH = paperH;
            try
            {
                // The printer margins are subtracted after converting inches to millimetres; if
                // reading them fails, the full paper size stays usable.
                Extents2d margins = settings.PlotPaperMargins;
                double left = margins.MinPoint.X;
                double bottom = margins.MinPoint.Y;
                double right = margins.MaxPoint.X;
                double top = margins.MaxPoint.Y;
                ScaleLengthToMm(settings, ref left);
                ScaleLengthToMm(settings, ref bottom);
                ScaleLengthToMm(settings, ref right);
                ScaleLengthToMm(settings, ref top);
                usableW = paperW - left - right;
                usableH = paperH - bottom - top;
            }
            catch (Exception) { }
            // A usable size under 1 mm falls back to the full paper, at least 1, so later
            // divisions and comparisons stay finite.
            if (usableW < 1) usableW = Math.Max(paperW, 1);
            if (usableH < 1) usableH = Math.Max(paperH, 1);
            try
            {
                // The rotation is read from the settings, so this method must run after BuildInfo
                // has set the rotation.
                if (settings.PlotRotation == PlotRotation.Degrees090 || settings.PlotRotation == PlotRotation.Degrees270)
                {
                    double rotated = needX;
                    needX = needY;
                    needY = rotated;
                }
            }
            catch (Exception) { }
            return true;
        }

        /// <summary>
        /// Fit without any extra inward margin.
        /// </summary>
        private static void ApplyFitScale(PlotSettingsValidator validator, PlotSettings settings, PlotSheet sheet)
        {
            ApplyFitScale(validator, settings, sheet, 0);
        }

        /// <summary>
        /// 按打印机可打印区计算布满比例；margin&lt;0 时可打印区再向内收缩 -margin。
        /// </summary>
        private static void ApplyFitScale(PlotSettingsValidator validator, PlotSettings settings, PlotSheet sheet, double marginMm)
        {
            // The usable area is the paper minus the printer margins in millimetres, reduced
            // further for a negative margin. The scale is chosen so both sides of the sheet fit.
            double paperW;
            double paperH;
            ReadPaperSizeMm(settings, out paperW, out paperH);

            double usableW = paperW;
            double usableH = paperH;
            // A margin read failure leaves the full paper size usable.
            try
            {
                Extents2d margins = settings.PlotPaperMargins;
                double left = margins.MinPoint.X;
                double bottom = margins.MinPoint.Y;
                double right = margins.MaxPoint.X;
                double top = margins.MaxPoint.Y;
                ScaleLengthToMm(settings, ref left);
                ScaleLengthToMm(settings, ref bottom);
                ScaleLengthToMm(settings, ref right);
                ScaleLengthToMm(settings, ref top);
                usableW = paperW - left - right;
                usableH = paperH - bottom - top;
            }
            catch (Exception) { }
            if (usableW < 1) usableW = Math.Max(paperW, 1);
            if (usableH < 1) usableH = Math.Max(paperH, 1);

            // A negative margin shrinks each side by twice its size, at least to 1 mm. Example:
            // usable 800 with margin −5 gives 790.
            if (marginMm < -1e-9)
            {
                double expand = -marginMm;
                usableW = Math.Max(usableW - 2.0 * expand, 1);
                usableH = Math.Max(usableH - 2.0 * expand, 1);
            }

            // Sheet sizes are clamped to 1e-6 so a zero-size sheet cannot divide by zero.
            double designW = Math.Max(sheet.WorldWidth, 1e-6);
            double designH = Math.Max(sheet.WorldHeight, 1e-6);
            // designToMm converts drawing units to the sheet's millimetres; it stays 1 when the
            // world width is 0 or WidthMm is not positive.
            double designToMm = 1.0;
            if (sheet.WorldWidth > 1e-9 && sheet.WidthMm > 0)
                designToMm = sheet.WidthMm / sheet.WorldWidth;

            // The denominator is the larger of the width and height ratios, and designToMm
            // millimetres of paper stand for it in drawing units. Example: WorldWidth 84100 and
            // WidthMm 841 give designToMm 0.01; with WorldHeight 59400 and usable 800×560, the
            // ratios are 1.051 and 1.061, so the scale is 0.01:1.061, that is 1:106.1.
            double denom = Math.Max(designW * designToMm / usableW, designH * designToMm / usableH);
            // A near-zero denominator is replaced by 1.
            if (denom < 1e-6) denom = 1;

            validator.SetUseStandardScale(settings, false);
            // The numerator is designToMm rather than 1, so the custom scale carries the unit
            // conversion.
            validator.SetCustomPrintScale(settings, new CustomScale(designToMm, denom));
        }

        /// <summary>
        /// Acts only on plot-to-file with PLT or EPS format. The current device is kept when it is
        /// usable for the format and is neither a CAD PDF printer nor an unsafe file device.
        /// Otherwise the resolved device replaces it, or an error naming the missing format is
        /// thrown. True means scheme.DeviceName was changed and PlotOne will restore it.
        /// </summary>
        private static bool PrepareSafePltEpsDevice(PlotScheme scheme, IPlotLog log)
        {
            if (scheme == null || !scheme.PlotToFile) return false;
            FileOutputFormat fmt = scheme.FileOutputFormat;
            if (fmt != FileOutputFormat.Plt && fmt != FileOutputFormat.Eps) return false;
            string current = scheme.DeviceName ?? string.Empty;
            // The virtual plotters are made current before the device list is read, so a newly
            // deployed configuration can be found.
            VirtualPlotterDeploy.EnsureFresh(log);
            IList<string> devices = ListPlotDevices();
            if (FileOutputDevices.IsUsableForFormat(fmt, current, devices)
                && !FileOutputDevices.IsCadPdfPrinter(current)
                && !FileOutputDevices.IsUnsafeFilePlotDevice(current))
                return false;
            string target = FileOutputDevices.ResolveDevice(fmt, devices);
            if (!FileOutputDevices.IsUsableForFormat(fmt, target, devices)
                || FileOutputDevices.IsCadPdfPrinter(target)
                || FileOutputDevices.IsUnsafeFilePlotDevice(target))
                throw new InvalidOperationException(FileOutputDevices.PltEpsMissingMessage(fmt));
            TraceStep("redirect-device " + current + " -> " + target);
            if (log != null) log.Info("批量出 " + FileOutputDevices.DisplayName(fmt) + " 使用 " + target + (TextUtil.IsBlank(current) ? string.Empty : "（原 " + current + "）"));
            scheme.DeviceName = target;
            return true;
        }

        private static IList<string> ListPlotDevices()
        {
            List<string> list = new List<string>();
            try
            {
                StringCollection names = PlotSettingsValidator.Current.GetPlotDeviceList();
                if (names != null)
                    for (int i = 0; i < names.Count; i++)
                        if (!TextUtil.IsBlank(names[i])) list.Add(names[i]);
            }
            catch (Exception) { }
            return list;
        }

        private static bool PrepareSafePdfDevice(PlotScheme scheme, PlotSheet sheet, bool preview, IPlotLog log)
        {
            if (scheme == null) return false;
            string current = scheme.DeviceName ?? string.Empty;
            // PDF-like means the name contains "Microsoft Print to PDF", or contains "pdf" without
            // ".pc3". Example: "Microsoft Print to PDF" is PDF-like, while "DWG To PDF.pc3" is
            // not.
            bool pdfLike = current.IndexOf("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase) >= 0
                || (current.IndexOf(".pc3", StringComparison.OrdinalIgnoreCase) < 0
                    && current.IndexOf("pdf", StringComparison.OrdinalIgnoreCase) >= 0);
            // Redirection applies only to PDF format, and only when output goes to file or a PDF
            // device, the device looks like PDF, or this is a preview.
            bool wantsPdf = scheme.FileOutputFormat == FileOutputFormat.Pdf
                && (scheme.PlotToFile || scheme.IsPdfDevice() || pdfLike || preview);
            if (!wantsPdf) return false;
            // An existing CAD PDF printer is kept; true is returned only for a PDF-like name or a
            // preview, so PlotOne's restore runs in those cases.
            if (FileOutputDevices.IsCadPdfPrinter(current)) return pdfLike || preview;
            // PreferPdfDevice returns a default name when no list can be read, so this blank check
            // passes in practice.
            string target = PreferPdfDevice();
            if (TextUtil.IsBlank(target)) return false;
            bool already = string.Equals(target, current, StringComparison.OrdinalIgnoreCase);
            if (!already)
            {
                TraceStep("redirect-device " + current + " -> " + target);
                if (log != null) log.Info("批量出 PDF 使用 " + target + (TextUtil.IsBlank(current) ? string.Empty : "（原 " + current + "）"));
                scheme.DeviceName = target;
            }
            // A blank or psk paper mode becomes automatic paper; PlotOne restores PaperMode after
            // BuildInfo.
            if (TextUtil.IsBlank(scheme.PaperMode) || scheme.PaperMode.IndexOf("psk:", StringComparison.OrdinalIgnoreCase) >= 0)
                scheme.PaperMode = PlotScheme.AutoPaper;
            // A psk media override on the sheet is cleared, and this change to the sheet is not
            // restored.
            if (sheet != null && sheet.MediaOverridden && !TextUtil.IsBlank(sheet.MediaName)
                && sheet.MediaName.IndexOf("psk:", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                sheet.MediaOverridden = false;
                sheet.MediaName = string.Empty;
            }
            // Bare A0–A5 names are kept and only traced.
            if (sheet != null && sheet.MediaOverridden && IsBareIsoAlias(sheet.MediaName))
                TraceStep("keep-sheet-paper " + sheet.MediaName);
            else if (!TextUtil.IsBlank(scheme.PaperMode) && IsBareIsoAlias(scheme.PaperMode))
                TraceStep("keep-scheme-paper " + scheme.PaperMode);
            try { PlotSettingsValidator.Current.GetPlotStyleSheetList(); }
            catch (Exception) { }
            // Example: "Microsoft Print to PDF" with PDF output is switched to a CAD PDF device
            // and returns true; an already-preferred CAD device in a non-preview run returns
            // false.
            return pdfLike || preview || !already;
        }

        /// <summary>A0/A1/A2… 裸 ISO 纸名。</summary>
        private static bool IsBareIsoAlias(string name)
        {
            // True only when the compacted name is exactly A0 to A5, for example "a1" or "A 3";
            // "ISO_A1_(…)" is false.
            string n = Compact(name);
            return n == "A0" || n == "A1" || n == "A2" || n == "A3" || n == "A4" || n == "A5";
        }

        /// <summary>
        /// Prefers three exact configuration names in order, then any name containing "AutoCAD
        /// PDF", then "DWG To PDF", then any non-Microsoft PDF ".pc3". With no list, an error or no
        /// match, it returns the first preferred name even if that device is not installed.
        /// </summary>
        private static string PreferPdfDevice()
        {
            try
            {
                StringCollection devices = PlotSettingsValidator.Current.GetPlotDeviceList();
                if (devices == null) return "AutoCAD PDF (General Documentation).pc3";
                string[] prefer = new string[]
                {
                    "AutoCAD PDF (General Documentation).pc3",
                    "DWG To PDF.pc3",
                    "AutoCAD PDF (High Quality Print).pc3"
                };
                for (int p = 0; p < prefer.Length; p++)
                    foreach (string d in devices)
                        if (!TextUtil.IsBlank(d) && string.Equals(d, prefer[p], StringComparison.OrdinalIgnoreCase))
                            return d;
                foreach (string d in devices)
                    if (!TextUtil.IsBlank(d) && d.IndexOf("AutoCAD PDF", StringComparison.OrdinalIgnoreCase) >= 0)
                        return d;
                foreach (string d in devices)
                    if (!TextUtil.IsBlank(d) && d.IndexOf("DWG To PDF", StringComparison.OrdinalIgnoreCase) >= 0)
                        return d;
                foreach (string d in devices)
                    if (!TextUtil.IsBlank(d) && d.IndexOf("pdf", StringComparison.OrdinalIgnoreCase) >= 0
                        && d.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) < 0 && d.IndexOf(".pc3", StringComparison.OrdinalIgnoreCase) >= 0)
                        return d;
            }
            catch (Exception) { }
            return "AutoCAD PDF (General Documentation).pc3";
        }

        /// <summary>
        /// Skips a blank style or the placeholder "无". A style that fails to apply is only logged,
        /// and the settings keep the style copied from the layout.
        /// </summary>
        private static void ApplyStyle(PlotSettingsValidator validator, PlotSettings settings, PlotScheme scheme, IPlotLog log)
        {
            if (scheme == null || TextUtil.IsBlank(scheme.StyleSheet) || string.Equals(scheme.StyleSheet, "无", StringComparison.Ordinal)) return;
            try
            {
                try { validator.GetPlotStyleSheetList(); }
                catch (Exception) { }
                validator.SetCurrentStyleSheet(settings, scheme.StyleSheet);
                TraceStep("style-set " + scheme.StyleSheet);
            }
            catch (Exception e)
            {
                TraceStep("style-skip " + e.Message);
                if (log != null) log.Info("样式 " + scheme.StyleSheet + " 不可用，改用图纸或打印机上的样式。 " + e.Message);
            }
        }

        /// <summary>
        /// A null Advanced object is replaced by default settings. Lineweights and viewport borders
        /// follow the options, and plot styles are always on. Vector file and PostScript devices do
        /// not get a custom DPI. Plot stamp and PDF layer settings are application-wide and are not
        /// restored afterwards. Each setter failure is logged by TrySet and does not stop the plot.
        /// </summary>
        private static void ApplyAdvanced(PlotSettings settings, PlotScheme scheme, IPlotLog log)
        {
            AdvancedSettings advanced = scheme.Advanced ?? new AdvancedSettings();
            TrySet(delegate { settings.PrintLineweights = advanced.PrintLineweights; }, "打印线宽", log);
            TrySet(delegate { settings.PlotViewportBorders = advanced.PlotOuterBorder; }, "最外边线", log);
            TrySet(delegate { settings.PlotPlotStyles = true; }, "打印样式", log);
            string device = scheme.DeviceName ?? string.Empty;
            // A PLT device name counts as vector output even when the format is not PLT.
            bool vectorFileOutput = scheme.FileOutputFormat == FileOutputFormat.Plt || scheme.FileOutputFormat == FileOutputFormat.Eps
                || FileOutputDevices.IsPltDevice(device);
            bool isPostScript = IsPostScriptEpsDevice(device);
            if (!vectorFileOutput && !isPostScript)
            {
                int effectivePdfDpi = advanced.PdfVectorDpi;
                // Raster output uses ImageDpi, defaulting to 300; dwf devices use the raster DPI
                // if it is positive, otherwise the vector DPI; everything else uses the vector
                // DPI.
                if (IsImageDevice(device) || ImageRasterMedia.IsImageOutput(scheme))
                {
                    effectivePdfDpi = advanced.ImageDpi > 0 ? advanced.ImageDpi : 300;
                }
                else if (device.IndexOf("dwf", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    effectivePdfDpi = advanced.PdfRasterDpi > 0 ? advanced.PdfRasterDpi : advanced.PdfVectorDpi;
                }
                // The DPI is clamped to 72–4800, so the short cast is always in range. Example:
                // 10000 becomes 4800 and 0 becomes 72.
                if (effectivePdfDpi < 72) effectivePdfDpi = 72;
                if (effectivePdfDpi > 4800) effectivePdfDpi = 4800;
                short dpi = (short)effectivePdfDpi;
                TrySet(delegate { settings.ShadePlotResLevel = ShadePlotResLevel.Custom; settings.ShadePlotCustomDpi = dpi; }, "分辨率", log);
            }
            ApplyPlotStamp(advanced.PlotStamp, log);
            ApplyPdfLayers(advanced.PdfKeepLayers, scheme, log);
            if (scheme.IsPdfDevice() && log != null)
                log.Info("PDF预设 " + AdvancedSettings.PdfPresetLabel(advanced.PdfPreset)
                    + " 矢量" + advanced.PdfVectorDpi + "dpi 光栅" + advanced.PdfRasterDpi + "dpi");
        }

        /// <summary>PDF 保留 AutoCAD 图层（插件侧实现，不依赖 "Retain layer info" 打印机属性）。</summary>
        private static void ApplyPdfLayers(bool keepLayers, PlotScheme scheme, IPlotLog log)
        {
            // Only PDF devices change PDFINCLUDELAYERS, which stays at the new value after the
            // plot. A failure is logged only when layers were requested.
            if (scheme == null || !scheme.IsPdfDevice()) return;
            try
            {
                Application.SetSystemVariable("PDFINCLUDELAYERS", keepLayers ? 1 : 0);
            }
            catch (Exception)
            {
                if (keepLayers && log != null)
                    log.Info("当前 AutoCAD 不支持 PDFINCLUDELAYERS，PDF 图层选项未生效");
            }
        }

        /// <summary>方案开启「文字转图形」时用 PDFSHX=1 让文字按矢量几何输出，避免缺字体。</summary>
        private static object BeginTextAsGeometry(PlotScheme scheme, IPlotLog log)
        {
            // Null means there is nothing to restore, either because the option is off or because
            // PDFSHX could not be read or set.
            AdvancedSettings advanced = scheme.Advanced;
            if (advanced == null || !advanced.TextAsGeometry) return null;
            try
            {
                // The old value is read before PDFSHX is set to 1; EndTextAsGeometry needs it.
                object old = Application.GetSystemVariable("PDFSHX");
                Application.SetSystemVariable("PDFSHX", 1);
                return old;
            }
            catch (Exception e)
            {
                if (log != null) log.Info("文字转图形未生效（当前 AutoCAD 可能不支持 PDFSHX）: " + e.Message);
                return null;
            }
        }

        /// <summary>打印结束后恢复用户原有的 PDFSHX 设置。</summary>
        private static void EndTextAsGeometry(object oldValue)
        {
            // A null value means PDFSHX was never changed, so there is nothing to write back.
            if (oldValue == null) return;
            try { Application.SetSystemVariable("PDFSHX", oldValue); }
            catch (Exception) { }
        }

        private delegate void Setter();
        /// <summary>
        /// Runs one settings change and logs "name + not applied" with the error instead of
        /// throwing, so later settings are still tried.
        /// </summary>
        private static void TrySet(Setter action, string name, IPlotLog log)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                if (log != null) log.Info(name + "未生效: " + e.Message);
            }
        }

        /// <summary>
        /// True for names that contain "eps", "postscript" or "ps10", or a ".pc3" containing "ps"
        /// but neither "pdf" nor "hps". Example: "DWG To PDF.pc3" is excluded by "pdf". The test is
        /// case-insensitive.
        /// </summary>
        private static bool IsPostScriptEpsDevice(string device)
        {
            if (TextUtil.IsBlank(device)) return false;
            string n = device.ToLowerInvariant();
            return n.IndexOf("eps", StringComparison.Ordinal) >= 0
                || n.IndexOf("postscript", StringComparison.Ordinal) >= 0
                || n.IndexOf("ps10", StringComparison.Ordinal) >= 0
                || (n.IndexOf(".pc3", StringComparison.Ordinal) >= 0 && n.IndexOf("ps", StringComparison.Ordinal) >= 0
                    && n.IndexOf("pdf", StringComparison.Ordinal) < 0
                    && n.IndexOf("hps", StringComparison.Ordinal) < 0);
        }

        /// <summary>纸张有效尺寸：毫米打印机返 mm；T1000 等内置 PS 在 Inches 下返 inches，须 ×25.4。</summary>
        private static void ReadPaperSizeMm(PlotSettings settings, out double widthMm, out double heightMm)
        {
            // PlotPaperSize is in the settings' paper units; inch values are converted to
            // millimetres.
            Point2d size = settings.PlotPaperSize;
            widthMm = size.X;
            heightMm = size.Y;
            ScaleLengthToMm(settings, ref widthMm);
            ScaleLengthToMm(settings, ref heightMm);
        }

        /// <summary>
        /// Multiplies by 25.4 only when the paper units are inches; a read error leaves the value
        /// as given.
        /// </summary>
        private static void ScaleLengthToMm(PlotSettings settings, ref double value)
        {
            try
            {
                if (settings.PlotPaperUnits == PlotPaperUnit.Inches)
                    value = value * 25.4;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Case-insensitive substring test on the device name for jpg, jpeg, png, bmp, tif or
        /// raster; blank gives false.
        /// </summary>
        private static bool IsImageDevice(string device)
        {
            if (TextUtil.IsBlank(device)) return false;
            string n = device.ToLowerInvariant();
            return n.IndexOf("jpg") >= 0 || n.IndexOf("jpeg") >= 0 || n.IndexOf("png") >= 0 || n.IndexOf("bmp") >= 0
                || n.IndexOf("tif") >= 0 || n.IndexOf("raster") >= 0;
        }

        /// <summary>打印戳记开关</summary>
        private static void ApplyPlotStamp(bool enabled, IPlotLog log)
        {
            // Switches the application-wide plot stamp through COM late binding; a failure is
            // logged only when enabling.
            try
            {
                object app = Application.AcadApplication;
                object stamp = ComLate.Call(ComLate.Get(ComLate.Get(app, "Preferences"), "Output"), "GetPlotStamp", new object[0]);
                ComLate.Set(stamp, "On", enabled);
            }
            catch (Exception e)
            {
                if (enabled && log != null) log.Info("打印戳记未能打开: " + e.Message);
            }
        }

        /// <summary>
        /// Returns 0 degrees when the frame's and the paper's landscape flags agree, and 90 degrees
        /// otherwise, so 180 and 270 are never produced. Example: a landscape frame on 210×297
        /// paper gives 90 degrees.
        /// </summary>
        private static PlotRotation Rotation(PlotSheet sheet, PlotScheme scheme, PlotSettings settings)
        {
            bool wantLand = PlotOrientation.WantLandscape(sheet, scheme);
            bool frameLand = PlotOrientation.FrameIsLandscape(sheet);
            double pw = 0, ph = 0;
            try
            {
                if (settings != null) ReadPaperSizeMm(settings, out pw, out ph);
            }
            catch (Exception) { }
            bool paperWide;
            // With a readable paper size, width ≥ height counts as wide. Without one, raster
            // output follows the wanted orientation and other devices are assumed portrait.
            if (pw > 1 && ph > 1) paperWide = pw >= ph;
            else if (ImageRasterMedia.IsImageOutput(scheme) || IsImageDevice(scheme != null ? scheme.DeviceName : null))
                paperWide = wantLand;
            else paperWide = false;
            PlotRotation orient = (frameLand == paperWide) ? PlotRotation.Degrees000 : PlotRotation.Degrees090;
            TraceStep("orient wantLand=" + wantLand + " frameWide=" + frameLand + " paper=" + pw.ToString("0.##") + "x" + ph.ToString("0.##") + " paperWide=" + paperWide + " mode=" + PlotOrientation.Effective(sheet, scheme) + " -> " + orient);
            return orient;
        }

        /// <summary>
        /// Without settings the paper size is unknown, so the fallback rules of the main overload
        /// decide the paper orientation.
        /// </summary>
        private static PlotRotation Rotation(PlotSheet sheet, PlotScheme scheme)
        {
            return Rotation(sheet, scheme, null);
        }

        /// <summary>
        /// Transforms the four corners of the sheet's box (z = 0) by the inverse UCS and returns
        /// their bounding box. Under a rotated UCS the window grows to enclose the rotated
        /// rectangle; with the world UCS it equals the sheet box.
        /// </summary>
        private static Extents2d ToUcsWindow(Editor editor, PlotSheet sheet)
        {
            Matrix3d mat = editor.CurrentUserCoordinateSystem.Inverse();
            Point3d[] points = new Point3d[]
            {
                new Point3d(sheet.MinX, sheet.MinY, 0).TransformBy(mat),
                new Point3d(sheet.MaxX, sheet.MinY, 0).TransformBy(mat),
                new Point3d(sheet.MaxX, sheet.MaxY, 0).TransformBy(mat),
                new Point3d(sheet.MinX, sheet.MaxY, 0).TransformBy(mat)
            };
            double x1 = points[0].X, y1 = points[0].Y, x2 = points[0].X, y2 = points[0].Y;
            for (int i = 1; i < points.Length; i++)
            {
                x1 = Math.Min(x1, points[i].X); y1 = Math.Min(y1, points[i].Y);
                x2 = Math.Max(x2, points[i].X); y2 = Math.Max(y2, points[i].Y);
            }
            return new Extents2d(x1, y1, x2, y2);
        }

        /// <summary>
        /// Places and returns to an UNDO mark through the editor's Command method; both are best
        /// effort.
        /// </summary>
        private static void MarkUndo(Editor editor) { InvokeCommand(editor, "_.UNDO", "_MARK"); }
        private static void BackUndo(Editor editor) { InvokeCommand(editor, "_.UNDO", "_BACK"); }

        /// <summary>
        /// Looks up the editor's public "Command" method by reflection and passes the arguments as
        /// its single params array. A missing method, an ambiguous lookup or a command error is
        /// silently ignored.
        /// </summary>
        private static void InvokeCommand(Editor editor, params object[] args)
        {
            try
            {
                System.Reflection.MethodInfo method = editor.GetType().GetMethod("Command");
                if (method != null) method.Invoke(editor, new object[] { args });
            }
            catch (Exception) { }
        }
    }
}
