/*
 * Runs a two-corner frame pick in AutoCAD LT. It sends a LISP expression to the command line, and
 * the LISP writes the picked corners, or CANCEL, to a temp file unique to that pick. The code then
 * polls for that file on Application.Idle. Begin stores the document, job, log and callback in
 * static fields and arms the bridge, so only one pick can run at a time. OnLtLispIdle hooks itself
 * again on each idle pass until the file appears or five minutes pass, then parses four
 * coordinates and passes them to AcadSession.CompleteLtFrameSelect. Finish is the common exit: it
 * unhooks the handler, clears all shared state and calls the callback once.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using JalvoNia.Core;

namespace JalvoNia.Acad
{
    /// <summary>
    /// LT：LISP 取点写入临时文件 + Idle 轮询文件。
    /// 坐标精度用 rtos 12 位，避免大数值被缩略成科学计数。
    /// </summary>
    internal static class FramePickBridge
    {
        /// <summary>
        /// The job, log, callback and document fields are set only by Begin and cleared by Finish.
        /// Handlers copy them into locals before using them, because calling Finish nulls them.
        /// </summary>
        private static PlotJob _job;
        private static IPlotLog _log;
        private static FrameSelectCompleted _completed;
        private static Document _doc;
        /// <summary>
        /// True from Begin until Finish. While it is set, a second Begin is refused, and once it is
        /// cleared a late idle callback returns without acting.
        /// </summary>
        private static bool _armed;
        private static string _ltResultPath;
        /// <summary>
        /// UTC start time of the current pick, compared on every idle pass to enforce the
        /// five-minute timeout.
        /// </summary>
        private static DateTime _ltPickStart;

        public static void Begin(Document doc, PlotJob job, IPlotLog log, FrameSelectCompleted completed)
        {
            // A null document or an armed bridge is reported only through the given callback, if
            // any. The shared fields are left alone, so a pick in progress keeps its own callback.
            if (doc == null)
            {
                if (completed != null)
                {
                    completed(false, "没有活动图纸");
                }
                return;
            }
            if (_armed)
            {
                if (completed != null)
                {
                    completed(false, "已有框选在进行");
                }
                return;
            }
            _doc = doc;
            _job = job;
            _log = log;
            _completed = completed;
            _armed = true;
            BeginLtLispPick(doc);
        }

        private static void BeginLtLispPick(Document doc)
        {
            try
            {
                // Removing the handler first keeps it from being subscribed twice if an earlier
                // pick left it attached. Removing a handler that is not attached has no effect.
                Application.Idle -= OnLtLispIdle;
            }
            catch
            {
            }
            // A new GUID for each pick gives every run its own file, so output left by an earlier
            // LISP run cannot be taken as this pick's result.
            _ltResultPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jalvonia_frame_" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                if (System.IO.File.Exists(_ltResultPath))
                {
                    System.IO.File.Delete(_ltResultPath);
                }
            }
            catch
            {
            }
            _ltPickStart = DateTime.UtcNow;
            // Backslash is the escape character inside LISP strings, so the path is written with
            // forward slashes, which Windows file calls also accept.
            string f = _ltResultPath.Replace("\\", "/");
            // Writes CANCEL on Enter at either point and, through *error*, on Esc, which aborts the
            // expression. Otherwise it writes x1,y1,x2,y2 in decimal mode with 12 places.
            string lisp =
                "(progn"
                + "(setq __ds_out \"" + f + "\")"
                + "(setq __ds_err *error*)(defun *error* (m) (setq *error* __ds_err __ds_f (open __ds_out \"w\")) (write-line \"CANCEL\" __ds_f) (close __ds_f) (princ))"
                + "(setq __ds_p1 (getpoint \"\\n指定框选第一个角点: \"))"
                + "(if (not __ds_p1)"
                + "(progn (setq __ds_f (open __ds_out \"w\")) (write-line \"CANCEL\" __ds_f) (close __ds_f))"
                + "(progn"
                + "(setq __ds_p2 (getcorner __ds_p1 \"\\n指定对角点: \"))"
                + "(setq __ds_f (open __ds_out \"w\"))"
                + "(if (not __ds_p2)"
                + "(write-line \"CANCEL\" __ds_f)"
                + "(write-line (strcat (rtos (car __ds_p1) 2 12) \",\" (rtos (cadr __ds_p1) 2 12) \",\" (rtos (car __ds_p2) 2 12) \",\" (rtos (cadr __ds_p2) 2 12)) __ds_f))"
                + "(close __ds_f)))"
                + "(setq *error* __ds_err)(princ)) ";
            try
            {
                // Two Ctrl+C characters are queued first to cancel any running command, so the
                // LISP starts at a clean prompt. The idle poll is hooked only after both strings
                // are queued. If sending throws, Finish reports the exception message.
                doc.SendStringToExecute("\u0003\u0003", true, false, false);
                doc.SendStringToExecute(lisp, true, false, false);
                Application.Idle += OnLtLispIdle;
            }
            catch (Exception ex)
            {
                Finish(false, ex.Message);
            }
        }

        private static void OnLtLispIdle(object sender, EventArgs e)
        {
            // The handler always unhooks itself and hooks again only while it is still waiting.
            // After a result, a timeout or Finish, it no longer runs.
            Application.Idle -= OnLtLispIdle;
            if (!_armed)
            {
                return;
            }
            string path = _ltResultPath;
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                // Example: with a pick started at 10:00:00 UTC and still no file at 10:05:01,
                // TotalMinutes is about 5.02, which is above 5.0, so the pick ends as timed out.
                if ((DateTime.UtcNow - _ltPickStart).TotalMinutes > 5.0)
                {
                    Finish(false, "框选超时");
                    return;
                }
                Application.Idle += OnLtLispIdle;
                return;
            }
            PlotJob job = _job;
            IPlotLog log = _log;
            Document doc = _doc;
            try
            {
                // The file is deleted right after reading. A failed delete is ignored and does not
                // block the result.
                string line = System.IO.File.ReadAllText(path).Trim();
                try
                {
                    System.IO.File.Delete(path);
                }
                catch
                {
                }
                // An empty file and the CANCEL marker, which the LISP writes for Enter or Esc,
                // both end the pick as cancelled.
                if (string.IsNullOrEmpty(line) || string.Equals(line, "CANCEL", StringComparison.OrdinalIgnoreCase))
                {
                    Finish(false, "已取消");
                    return;
                }
                // Splitting on commas and spaces with empty entries dropped turns
                // "12.5,30,412.5,230" into four parts. Anything after the fourth part is ignored.
                string[] parts = line.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4 || doc == null || job == null)
                {
                    Finish(false, "框选结果无效");
                    return;
                }
                // The invariant culture matches the dot decimal point that rtos writes. A
                // malformed number throws, and the catch below reports it through Finish.
                double x1 = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
                double y1 = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                double x2 = double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
                double y2 = double.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture);
                // Z is set to 0, so only the plan X and Y of each corner are passed on.
                Point3d p1 = new Point3d(x1, y1, 0);
                Point3d p2 = new Point3d(x2, y2, 0);
                // Uses the document stored by Begin, where the points were picked.
                bool ok = AcadSession.CompleteLtFrameSelect(doc, job, log, p1, p2);
                Finish(ok, null);
            }
            catch (Exception ex)
            {
                Finish(false, ex.Message);
            }
        }

        /// <summary>
        /// Uses the job stored by Begin but runs the selection on whichever document is active now,
        /// not the stored one. With no stored job it fails at once.
        /// </summary>
        public static void ExecuteCommand()
        {
            RunCore();
        }

        private static void RunCore()
        {
            PlotJob job = _job;
            IPlotLog log = _log;
            if (job == null)
            {
                Finish(false, "框选任务无效");
                return;
            }
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    Finish(false, "没有活动图纸");
                    return;
                }
                try
                {
                    // A failure to focus the window is swallowed so that it cannot stop the
                    // selection.
                    doc.Window.Focus();
                }
                catch
                {
                }
                bool ok = AcadSession.SelectFramesCore(doc, doc.Editor, job, log);
                Finish(ok, null);
            }
            catch (Exception ex)
            {
                Finish(false, ex.Message);
            }
        }

        /// <summary>
        /// The callback is taken and nulled first, so it runs at most once per Begin. All state is
        /// cleared and the bridge disarmed before the callback runs, so the callback can start a
        /// new Begin. Exceptions thrown by the callback are swallowed.
        /// </summary>
        private static void Finish(bool ok, string error)
        {
            try
            {
                Application.Idle -= OnLtLispIdle;
            }
            catch
            {
            }
            _ltResultPath = null;
            FrameSelectCompleted done = _completed;
            _completed = null;
            _job = null;
            _log = null;
            _doc = null;
            _armed = false;
            if (done == null)
            {
                return;
            }
            try
            {
                done(ok, error);
            }
            catch
            {
            }
        }
    }
}
