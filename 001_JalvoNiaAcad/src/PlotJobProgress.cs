/*
 * Wraps AutoCAD's PlotProgressDialog for one plot or preview run and copies progress into a shared
 * PlotRunState. The constructor sets the progress ranges, starts the plot, fills the captions for
 * preview or print mode, shows the dialog and registers Apply as the state's cancel notice.
 * Callers go through BeginSheet for each sheet, Report as that sheet advances, and Dispose at the
 * end. Dispose ends the sheet and the plot and then destroys the dialog. Cancel flags on the state
 * reach the dialog both through CancelNotice and on every Report.
 */
using System;
using Autodesk.AutoCAD.PlottingServices;
using JalvoNia.Core;

namespace JalvoNia.Acad
{
    /// <summary>
    /// PlotProgressDialog + 图纸进度条，预览与打印共用。
    /// </summary>
    internal sealed class PlotJobProgress : IDisposable
    {
        private readonly PlotProgressDialog _dialog;
        private readonly PlotRunState _state;

        public PlotJobProgress(PlotRunState state, string sheetName, bool preview)
            : this(state, sheetName, preview, 1)
        {
        }

        public PlotJobProgress(PlotRunState state, string sheetName, bool preview, int sheetCount)
        {
            _state = state;
            // A count of 0 or below becomes 1, so the dialog always covers at least one sheet.
            if (sheetCount < 1)
            {
                sheetCount = 1;
            }

            _dialog = new PlotProgressDialog(preview, sheetCount, true);
            _dialog.LowerPlotProgressRange = 0;
            _dialog.UpperPlotProgressRange = 100;
            _dialog.PlotProgressPos = 0;
            // OnBeginPlot is called after the overall range is set, and before the captions are
            // filled and the dialog is shown.
            _dialog.OnBeginPlot();

            SetMessage(PlotMessageIndex.DialogTitle, preview ? "迪速批量打印 预览" : "迪速批量打印");
            SetMessage(PlotMessageIndex.SheetName, sheetName ?? string.Empty);
            SetMessage(PlotMessageIndex.Status, preview ? "预览结束后，空格或回车看下一张" : "正在打印");
            SetMessage(PlotMessageIndex.SheetProgressCaption, preview ? "预览" : "当前图纸");
            SetMessage(PlotMessageIndex.SheetSetProgressCaption, preview ? "预览" : "批量打印");
            SetMessage(PlotMessageIndex.CancelJobButtonMessage, preview ? "退出预览" : "取消");
            SetMessage(PlotMessageIndex.CancelSheetButtonMessage, preview ? "退出预览" : "取消本张");
            SetMessage(PlotMessageIndex.MessageCanceling, preview ? "正在退出预览" : "正在取消");
            SetMessage(PlotMessageIndex.MessageCancelingCurrent, preview ? "正在退出预览" : "正在取消本张");

            _dialog.IsVisible = true;
            if (state != null)
            {
                // Hooking Apply lets code that holds only the state send a cancel request straight
                // to this dialog.
                state.CancelNotice = Apply;
            }
        }

        private void SetMessage(PlotMessageIndex index, string text)
        {
            try
            {
                // A caption the dialog rejects is skipped, so one failed message does not stop
                // setup.
                _dialog.set_PlotMsgString(index, text ?? string.Empty);
            }
            catch
            {
            }
        }

        public PlotProgressDialog Dialog
        {
            get { return _dialog; }
        }

        /// <summary>
        /// Resets the sheet bar to 0 within 0–100 before OnBeginSheet. Call this once per sheet,
        /// before any Report for that sheet.
        /// </summary>
        public void BeginSheet()
        {
            _dialog.LowerSheetProgressRange = 0;
            _dialog.UpperSheetProgressRange = 100;
            _dialog.SheetProgressPos = 0;
            _dialog.OnBeginSheet();
        }

        /// <summary>
        /// Clamps the value, so 150 becomes 100 and -5 becomes 0. It moves the sheet bar, stores
        /// the value in the state, raises ProgressNotice, and then runs Apply, so cancel flags are
        /// checked at every progress step.
        /// </summary>
        public void Report(int percent)
        {
            if (percent < 0)
            {
                percent = 0;
            }
            if (percent > 100)
            {
                percent = 100;
            }

            try
            {
                _dialog.SheetProgressPos = percent;
            }
            catch
            {
            }

            if (_state != null)
            {
                _state.SheetPercent = percent;
                if (_state.ProgressNotice != null)
                {
                    _state.ProgressNotice(_state);
                }
            }

            Apply(_state);
        }

        public void Apply(PlotRunState state)
        {
            if (state == null)
            {
                return;
            }
            // Either flag sets the same two cancel statuses. Nothing here clears them once they
            // are set.
            if (state.CancelSheet || state.CancelRemaining)
            {
                _dialog.PlotCancelStatus = PlotCancelStatus.CanceledByCaller;
                _dialog.SheetCancelStatus = SheetCancelStatus.CanceledByCancelAllButton;
            }
        }

        /// <summary>
        /// OnEndSheet and OnEndPlot are each guarded, so Destroy still runs if ending fails.
        /// Destroy itself is not guarded.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _dialog.OnEndSheet();
            }
            catch
            {
            }
            try
            {
                _dialog.OnEndPlot();
            }
            catch
            {
            }
            _dialog.Destroy();
        }
    }
}
