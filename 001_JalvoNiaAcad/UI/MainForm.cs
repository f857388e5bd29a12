using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using JalvoNia.Core;

namespace JalvoNia.UI
{
    /// <summary>
    /// The batch-plot window: the sheet list, the scheme controls and one control for each host
    /// action. With schemeOnly it shows only the scheme with OK (saves) and Cancel.
    /// </summary>
    public sealed class MainForm : Form
    {
        private readonly ICadHost _host;
        private readonly bool _schemeOnly;
        private readonly PlotJob _job = new PlotJob();
        private readonly PlotScheme _scheme;
        private readonly TextBox _logBox = new TextBox();
        private readonly UiLog _log;
        private PlotRunState _run;
        private bool _filling;
        private bool _closing;

        private readonly ComboBox _device = Combo(true);
        private readonly ComboBox _paper = Combo(true);
        private readonly ComboBox _style = Combo(true);
        private readonly ComboBox _orientation = Combo(false, "自动（随图框）", "横向", "纵向");
        private readonly ComboBox _scale = Combo(false, "布满图纸", "1:1", "自定义 1:N");
        private readonly ComboBox _format = Combo(false, "PDF", "DWF", "PLT", "EPS", "JPG", "PNG");
        private readonly ComboBox _dirPreset = Combo(false, "图纸所在文件夹", "我的文档", "桌面", "自定义");
        private readonly ComboBox _conflict = Combo(false, "同名自动改名", "覆盖");
        private readonly NumericUpDown _denominator = Number(0.01m, 100000m, 2);
        private readonly NumericUpDown _copies = Number(1, 99, 0);
        private readonly NumericUpDown _offsetX = Number(-10000m, 10000m, 2);
        private readonly NumericUpDown _offsetY = Number(-10000m, 10000m, 2);
        private readonly CheckBox _center = Check("居中打印");
        private readonly CheckBox _toFile = Check("打印到文件");
        private readonly CheckBox _merge = Check("合并 PDF");
        private readonly CheckBox _keepPages = Check("保留单页文件");
        private readonly TextBox _dir = new TextBox();
        private readonly TextBox _mergeName = new TextBox();
        private readonly TextBox _pattern = new TextBox();
        private readonly PropertyGrid _advanced = new PropertyGrid();

        private readonly DataGridView _grid = new DataGridView();
        private readonly CheckedListBox _files = new CheckedListBox();
        private readonly ComboBox _source = Combo(false, "当前图纸", "文件队列");
        private readonly ProgressBar _progress = new ProgressBar();
        private readonly Label _progressText = new Label();
        private Button _cancelSheet;
        private Button _cancelAll;

        public MainForm(ICadHost host, bool schemeOnly)
        {
            if (host == null)
            {
                throw new ArgumentNullException("host");
            }
            _host = host;
            _schemeOnly = schemeOnly;
            _log = new UiLog(_logBox);
            _scheme = ReadXml<PlotScheme>(SchemeFile) ?? new PlotScheme();
            if (_scheme.Advanced == null)
            {
                _scheme.Advanced = new AdvancedSettings();
            }
            _job.Scheme = _scheme;
            _job.Recognition = ReadXml<RecognitionSettings>(RecognitionFile) ?? new RecognitionSettings();

            Text = schemeOnly ? "迪速批量打印 - 方案" : "迪速批量打印";
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei", 9f);
            TabControl tabs = BuildSchemeTabs();
            if (schemeOnly)
            {
                ClientSize = new Size(420, 600);
                tabs.Dock = DockStyle.Fill;
                Controls.Add(tabs);
                FlowLayoutPanel bottom = Flow(DockStyle.Bottom);
                bottom.FlowDirection = FlowDirection.RightToLeft;
                Button cancel = AddButton(bottom, "取消", null);
                cancel.DialogResult = DialogResult.Cancel;
                Button ok = AddButton(bottom, "确定", delegate
                {
                    ReadScheme();
                    if (WriteXml(SchemeFile, _scheme))
                    {
                        DialogResult = DialogResult.OK;
                    }
                });
                Controls.Add(bottom);
                AcceptButton = ok;
                CancelButton = cancel;
            }
            else
            {
                ClientSize = new Size(1180, 720);
                BuildMain(tabs);
                FormClosing += delegate
                {
                    _closing = true;
                    ReadScheme();
                    WriteXml(SchemeFile, _scheme);
                    WriteXml(RecognitionFile, _job.Recognition);
                    Try(delegate { _host.ClearHighlight(); });
                };
            }
            Try(delegate { FillDevices(_host.PlotDevices()); });
            FillStyles();
            ShowScheme();
            _host.SetPromptOwner(this);
        }

        /// <summary>%APPDATA%\JalvoNia, holding scheme.xml and recognition.xml.</summary>
        public static string SettingsFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalvoNia"); }
        }

        public static string SchemeFile
        {
            get { return Path.Combine(SettingsFolder, "scheme.xml"); }
        }

        public static string RecognitionFile
        {
            get { return Path.Combine(SettingsFolder, "recognition.xml"); }
        }

        /// <summary>The scheme shown and used by this form.</summary>
        public PlotScheme Scheme
        {
            get { return _scheme; }
        }

        public PlotJob Job
        {
            get { return _job; }
        }

        /// <summary>Scans the current drawing (JALVONIASCAN).</summary>
        public void RecognizeCurrent()
        {
            if (_schemeOnly)
            {
                return;
            }
            _source.SelectedIndex = (int)QueueSource.CurrentDrawing;
            Recognize();
        }

        /// <summary>Scans the current drawing or the checked files of the queue.</summary>
        public void Recognize()
        {
            Try(delegate
            {
                _job.Source = (QueueSource)_source.SelectedIndex;
                if (_job.Source == QueueSource.CurrentDrawing)
                {
                    if (!_host.HasCurrentDrawing)
                    {
                        throw new InvalidOperationException("没有打开的图纸");
                    }
                    string warning;
                    if (_host.TryGetNonPlanarViewWarning(out warning))
                    {
                        _log.Info(warning);
                        MessageBox.Show(this, warning, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                ReadScheme();
                _host.Recognize(_job, _log);
                try
                {
                    AssignNames();
                }
                catch (Exception ex)
                {
                    _log.Error("输出文件名：" + ex.Message);
                }
                RefreshGrid();
                _host.Highlight(_job.Sheets, -1);
                WriteXml(RecognitionFile, _job.Recognition);
            });
        }

        /// <summary>Gives each sheet its scale, OutputName and OutputPath from the scheme.</summary>
        private void AssignNames()
        {
            double denominator = _scheme.SheetScaleDenominator();
            foreach (PlotSheet sheet in _job.Sheets)
            {
                if (!sheet.IsLayoutSheet)
                {
                    sheet.ScaleDenominator = denominator;
                }
            }
            Naming.Assign(_job.Sheets, _scheme);
        }

        private void BuildMain(TabControl tabs)
        {
            FlowLayoutPanel bar = Flow(DockStyle.Top);
            AddButton(bar, "识别", delegate { Recognize(); });
            AddButton(bar, "识别当前图", delegate { RecognizeCurrent(); });
            AddButton(bar, "指定范围", delegate { Pick(delegate { _host.PromptScope(_job); _log.Info("范围 " + _job.Scope + "，窗口 " + _job.Windows.Count + " 个"); }); });
            AddButton(bar, "拾取图框块", delegate { Pick(PickBlock); });
            AddButton(bar, "拾取图层", delegate { Pick(PickLayer); });
            AddButton(bar, "拾取图签样本", delegate { Pick(delegate { _log.Info(_host.TryPickTitleSamples(_job.Recognition) ? "已记录图签样本" : "未记录图签样本"); }); });
            AddButton(bar, "手动补框", delegate { Pick(delegate { _host.TryPickManualFrame(_job, _log); }); });
            AddButton(bar, "框选图框", delegate { SelectFrames(); });
            AddButton(bar, "清除标记", delegate { Try(delegate { _host.ClearHighlight(); }); });
            AddButton(bar, "预览", delegate { Preview(false); });
            AddButton(bar, "连续预览", delegate { Preview(true); });
            AddButton(bar, "全选", delegate { SelectAll(true); });
            AddButton(bar, "全不选", delegate { SelectAll(false); });
            AddButton(bar, "打印", delegate { Plot(); });
            AddButton(bar, "保存方案", delegate { ReadScheme(); WriteXml(SchemeFile, _scheme); WriteXml(RecognitionFile, _job.Recognition); });

            string[] heads = { "选", "序号", "图号", "图名", "纸张", "状态", "输出" };
            for (int i = 0; i < heads.Length; i++)
            {
                DataGridViewColumn column = i == 0 ? (DataGridViewColumn)new DataGridViewCheckBoxColumn() : new DataGridViewTextBoxColumn();
                column.HeaderText = heads[i];
                column.ReadOnly = i != 0 && i != 2 && i != 3;
                column.Width = i == 0 ? 30 : i == 1 ? 44 : i == 6 ? 300 : 110;
                _grid.Columns.Add(column);
            }
            _grid.Dock = DockStyle.Fill;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = false;
            _grid.CurrentCellDirtyStateChanged += delegate
            {
                if (_grid.IsCurrentCellDirty)
                {
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            _grid.CellValueChanged += OnCellChanged;
            _grid.SelectionChanged += delegate { ShowSheet(); };

            Panel filePanel = new Panel();
            filePanel.Dock = DockStyle.Left;
            filePanel.Width = 220;
            FlowLayoutPanel fileBar = Flow(DockStyle.Top);
            fileBar.Controls.Add(_source);
            _source.Width = 90;
            _source.SelectedIndexChanged += delegate { _job.Source = (QueueSource)_source.SelectedIndex; };
            AddButton(fileBar, "添加文件", delegate { AddFiles(); });
            AddButton(fileBar, "添加已打开", delegate { Try(delegate { AddFilePaths(_host.OpenDrawingPaths()); }); });
            AddButton(fileBar, "移除", delegate { RemoveFile(); });
            _files.Dock = DockStyle.Fill;
            _files.CheckOnClick = true;
            _files.ItemCheck += delegate(object sender, ItemCheckEventArgs e)
            {
                ((PlotFileEntry)_files.Items[e.Index]).Selected = e.NewValue == CheckState.Checked;
            };
            filePanel.Controls.Add(_files);
            filePanel.Controls.Add(fileBar);

            tabs.Dock = DockStyle.Right;
            tabs.Width = 400;
            TabPage recognition = new TabPage("识别");
            PropertyGrid recognitionGrid = new PropertyGrid();
            recognitionGrid.Dock = DockStyle.Fill;
            recognitionGrid.SelectedObject = _job.Recognition;
            recognition.Controls.Add(recognitionGrid);
            tabs.TabPages.Add(recognition);
            tabs.SelectedIndexChanged += delegate { recognitionGrid.Refresh(); };

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 150;
            FlowLayoutPanel runBar = Flow(DockStyle.Top);
            _progress.Width = 300;
            runBar.Controls.Add(_progress);
            _progressText.AutoSize = true;
            _progressText.Margin = new Padding(6, 8, 6, 0);
            runBar.Controls.Add(_progressText);
            _cancelSheet = AddButton(runBar, "取消本张", delegate { Cancel(false); });
            _cancelAll = AddButton(runBar, "全部取消", delegate { Cancel(true); });
            _logBox.Multiline = true;
            _logBox.ReadOnly = true;
            _logBox.ScrollBars = ScrollBars.Vertical;
            _logBox.Dock = DockStyle.Fill;
            bottom.Controls.Add(_logBox);
            bottom.Controls.Add(runBar);
            SetRunning(false);

            Controls.Add(_grid);
            Controls.Add(filePanel);
            Controls.Add(tabs);
            Controls.Add(bottom);
            Controls.Add(bar);
            _source.SelectedIndex = (int)_job.Source;
        }

        private TabControl BuildSchemeTabs()
        {
            TableLayoutPanel table = new TableLayoutPanel();
            table.Dock = DockStyle.Fill;
            table.AutoScroll = true;
            table.ColumnCount = 2;
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            FlowLayoutPanel deviceButtons = Flow(DockStyle.None);
            AddButton(deviceButtons, "部署文件打印机", delegate { Try(delegate { FillDevices(_host.EnsureVirtualFilePlotters()); }); });
            AddButton(deviceButtons, "添加绘图仪", delegate { Try(delegate { _host.TryOpenAddPlotterWizard(); }); });
            AddButton(deviceButtons, "刷新", delegate { Try(delegate { FillDevices(_host.PlotDevices()); FillStyles(); }); });
            AddButton(deviceButtons, "取当前布局设置", delegate { Try(TakeLayoutSetup); });
            _device.SelectedIndexChanged += delegate { FillPapers(); };
            _device.Leave += delegate { FillPapers(); };
            FlowLayoutPanel browse = Flow(DockStyle.None);
            AddButton(browse, "浏览…", delegate { Browse(); });

            Row(table, "打印设备", _device);
            Row(table, null, deviceButtons);
            Row(table, "纸张", _paper);
            Row(table, "打印样式", _style);
            Row(table, "方向", _orientation);
            Row(table, "比例", _scale);
            Row(table, "比例 1:", _denominator);
            Row(table, "份数", _copies);
            Row(table, null, _center);
            Row(table, "偏移 X", _offsetX);
            Row(table, "偏移 Y", _offsetY);
            Row(table, "输出格式", _format);
            Row(table, null, _toFile);
            Row(table, "输出目录", _dirPreset);
            Row(table, "自定义目录", _dir);
            Row(table, null, browse);
            Row(table, "文件名规则", _pattern);
            Row(table, null, _merge);
            Row(table, "合并文件名", _mergeName);
            Row(table, null, _keepPages);
            Row(table, "同名文件", _conflict);

            TabControl tabs = new TabControl();
            TabPage page = new TabPage("方案");
            page.Controls.Add(table);
            tabs.TabPages.Add(page);
            TabPage advanced = new TabPage("高级");
            _advanced.Dock = DockStyle.Fill;
            advanced.Controls.Add(_advanced);
            tabs.TabPages.Add(advanced);
            return tabs;
        }

        private void ShowScheme()
        {
            _device.Text = _scheme.DeviceName ?? string.Empty;
            FillPapers();
            _paper.Text = _scheme.PaperMode ?? PlotScheme.AutoPaper;
            _style.Text = _scheme.StyleSheet ?? string.Empty;
            _orientation.SelectedIndex = (int)_scheme.Orientation;
            _scale.SelectedIndex = (int)_scheme.Scale;
            _denominator.Value = Clamp(_denominator, _scheme.ScaleDenominator);
            _copies.Value = Clamp(_copies, _scheme.Copies);
            _center.Checked = _scheme.CenterPlot;
            _offsetX.Value = Clamp(_offsetX, _scheme.OffsetX);
            _offsetY.Value = Clamp(_offsetY, _scheme.OffsetY);
            _format.SelectedIndex = (int)_scheme.FileOutputFormat;
            _toFile.Checked = _scheme.PlotToFile;
            _dirPreset.SelectedIndex = (int)_scheme.DirectoryPreset;
            _dir.Text = _scheme.CustomDirectory ?? string.Empty;
            _pattern.Text = _scheme.NamePattern ?? string.Empty;
            _merge.Checked = _scheme.MergePdf;
            _mergeName.Text = _scheme.MergeFileName ?? string.Empty;
            _keepPages.Checked = _scheme.KeepSinglePages;
            _conflict.SelectedIndex = (int)_scheme.Conflict;
            _advanced.SelectedObject = _scheme.Advanced;
        }

        /// <summary>Copies the controls into the scheme.</summary>
        private void ReadScheme()
        {
            _scheme.DeviceName = _device.Text.Trim();
            _scheme.PaperMode = _paper.Text.Trim().Length == 0 ? PlotScheme.AutoPaper : _paper.Text.Trim();
            _scheme.StyleSheet = _style.Text.Trim();
            _scheme.Orientation = (OrientationMode)_orientation.SelectedIndex;
            _scheme.Scale = (ScaleMode)_scale.SelectedIndex;
            _scheme.ScaleDenominator = (double)_denominator.Value;
            _scheme.Copies = (int)_copies.Value;
            _scheme.CenterPlot = _center.Checked;
            _scheme.OffsetX = (double)_offsetX.Value;
            _scheme.OffsetY = (double)_offsetY.Value;
            _scheme.FileOutputFormat = (FileOutputFormat)_format.SelectedIndex;
            _scheme.PlotToFile = _toFile.Checked;
            _scheme.DirectoryPreset = (DirectoryPreset)_dirPreset.SelectedIndex;
            _scheme.CustomDirectory = _dir.Text.Trim();
            _scheme.NamePattern = _pattern.Text.Trim();
            _scheme.MergePdf = _merge.Checked;
            _scheme.MergeFileName = _mergeName.Text.Trim();
            _scheme.KeepSinglePages = _keepPages.Checked;
            _scheme.Conflict = (ConflictPolicy)_conflict.SelectedIndex;
            _job.Scheme = _scheme;
        }

        private void FillDevices(IList<string> devices)
        {
            string keep = _device.Text;
            _device.Items.Clear();
            if (devices != null)
            {
                foreach (string name in devices)
                {
                    _device.Items.Add(name);
                }
            }
            _device.Text = keep;
        }

        /// <summary>Paper list of the device in the box; "按图幅自动" comes first.</summary>
        private void FillPapers()
        {
            string keep = _paper.Text;
            _paper.Items.Clear();
            _paper.Items.Add(PlotScheme.AutoPaper);
            string device = _device.Text.Trim();
            if (device.Length > 0)
            {
                Try(delegate
                {
                    IList<string> names = _host.MediaNames(device);
                    if (names != null)
                    {
                        foreach (string name in names)
                        {
                            _paper.Items.Add(name);
                        }
                    }
                });
            }
            _paper.Text = keep;
        }

        /// <summary>Named styles (.stb) for drawings in named-style mode, colour tables (.ctb) otherwise.</summary>
        private void FillStyles()
        {
            string keep = _style.Text;
            _style.Items.Clear();
            _style.Items.Add("无");
            Try(delegate
            {
                string wanted = _host.CurrentDrawingUsesNamedStyles ? ".stb" : ".ctb";
                IList<string> names = _host.StyleSheetNames();
                if (names != null)
                {
                    foreach (string name in names)
                    {
                        if (name.EndsWith(wanted, StringComparison.OrdinalIgnoreCase))
                        {
                            _style.Items.Add(name);
                        }
                    }
                }
            });
            _style.Text = keep;
        }

        private void TakeLayoutSetup()
        {
            string device, media, style;
            bool center;
            double x, y;
            if (!_host.TryGetCurrentLayoutPlotSetup(out device, out media, out style, out center, out x, out y))
            {
                MessageBox.Show(this, "无法读取当前布局的页面设置", Text);
                return;
            }
            if (!TextUtil.IsBlank(device))
            {
                _device.Text = device;
            }
            FillPapers();
            if (!TextUtil.IsBlank(media))
            {
                _paper.Text = media;
            }
            if (!TextUtil.IsBlank(style))
            {
                _style.Text = style;
            }
            _center.Checked = center;
            _offsetX.Value = Clamp(_offsetX, x);
            _offsetY.Value = Clamp(_offsetY, y);
        }

        private void Browse()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = _dir.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _dir.Text = dialog.SelectedPath;
                    _dirPreset.SelectedIndex = (int)DirectoryPreset.Custom;
                }
            }
        }

        private void AddFiles()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Multiselect = true;
                dialog.Filter = "图纸 (*.dwg;*.dxf)|*.dwg;*.dxf|所有文件 (*.*)|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    AddFilePaths(dialog.FileNames);
                }
            }
        }

        /// <summary>Adds paths not yet queued and switches the source to the file queue.</summary>
        private void AddFilePaths(IList<string> paths)
        {
            if (paths == null)
            {
                return;
            }
            foreach (string path in paths)
            {
                if (TextUtil.IsBlank(path) || _job.Files.Exists(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                PlotFileEntry entry = new PlotFileEntry();
                entry.Path = path;
                _job.Files.Add(entry);
                _files.SetItemChecked(_files.Items.Add(entry), true);
            }
            if (_job.Files.Count > 0)
            {
                _source.SelectedIndex = (int)QueueSource.FileList;
            }
        }

        private void RemoveFile()
        {
            PlotFileEntry entry = _files.SelectedItem as PlotFileEntry;
            if (entry != null)
            {
                _job.Files.Remove(entry);
                _files.Items.Remove(entry);
            }
        }

        private void PickBlock()
        {
            string name;
            if (_host.TryPickBlockName(out name) && !TextUtil.IsBlank(name))
            {
                _job.Recognition.BlockNames = name;
                _job.Recognition.Basis = FrameBasis.Block;
                _log.Info("图框块 " + name);
            }
        }

        private void PickLayer()
        {
            string name;
            if (_host.TryPickLayer(out name) && !TextUtil.IsBlank(name))
            {
                _job.Recognition.LayerNames = name;
                _job.Recognition.Basis = FrameBasis.Layer;
                _log.Info("图框图层 " + name);
            }
        }

        /// <summary>Runs a pick on the command line, then shows the result.</summary>
        private void Pick(Action pick)
        {
            Try(pick);
            RefreshGrid();
            if (!Visible)
            {
                Show();
            }
        }

        /// <summary>The frame pick goes on after the call; the callback refreshes the list.</summary>
        private void SelectFrames()
        {
            Try(delegate
            {
                _host.SelectFrames(_job, _log, delegate(bool ok, string error)
                {
                    OnUi(delegate
                    {
                        if (!ok && !TextUtil.IsBlank(error))
                        {
                            _log.Error(error);
                            MessageBox.Show(this, error, Text);
                        }
                        RefreshGrid();
                        if (!Visible && !IsDisposed)
                        {
                            Show();
                        }
                    });
                });
            });
        }

        private void Preview(bool sequence)
        {
            PlotSheet sheet = CurrentSheet();
            if (sheet == null)
            {
                MessageBox.Show(this, "请先在列表中选一张图", Text);
                return;
            }
            Try(delegate
            {
                ReadScheme();
                AssignNames();
                if (!sequence)
                {
                    _host.Preview(sheet, _scheme);
                    return;
                }
                int last = _host.PreviewSequence(_job.Sheets, _job.Sheets.IndexOf(sheet), _scheme);
                if (last >= 0 && last < _grid.Rows.Count)
                {
                    _grid.CurrentCell = _grid.Rows[last].Cells[1];
                }
            });
            if (!Visible)
            {
                Show();
            }
        }

        /// <summary>
        /// Names the sheets and starts the plot. -2 means the host queued it and reports through
        /// FinishedNotice; any other code means it already ran.
        /// </summary>
        public void Plot()
        {
            if (_run != null)
            {
                // A queue whose end notice never comes must not block the form for good.
                if (MessageBox.Show(this, "正在打印，是否不再等待这次打印的结果？", Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    Finished(_run);
                }
                return;
            }
            if (!_job.Sheets.Exists(s => s.Selected))
            {
                MessageBox.Show(this, "没有勾选要打印的图纸", Text);
                return;
            }
            PlotRunState state = new PlotRunState();
            state.ProgressNotice = delegate(PlotRunState s) { OnUi(delegate { ShowProgress(s); }); };
            state.FinishedNotice = delegate(PlotRunState s) { OnUi(delegate { Finished(s); }); };
            try
            {
                ReadScheme();
                AssignNames();
                RefreshGrid();
                _run = state;
                SetRunning(true);
                _log.Info("打印 " + _job.Sheets.FindAll(s => s.Selected).Count + " 张，设备 " + _scheme.DeviceName);
                int code = _host.Plot(_job, _scheme, state, _log);
                if (code != -2)
                {
                    Finished(state);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                MessageBox.Show(this, ex.Message, Text);
                Finished(state);
            }
        }

        private void ShowProgress(PlotRunState state)
        {
            if (_run != state)
            {
                return;
            }
            int total = Math.Max(1, state.Total);
            int done = Math.Max(0, state.Index - 1) * 100 + state.SheetPercent;
            _progress.Value = Math.Max(0, Math.Min(100, done / total));
            _progressText.Text = state.Index + "/" + state.Total + " " + state.CurrentName + " " + state.SheetPercent + "%";
            RefreshGrid();
        }

        private void Finished(PlotRunState state)
        {
            if (_run != state)
            {
                return;
            }
            _run = null;
            SetRunning(false);
            RefreshGrid();
            int ok = 0, failed = 0, selected = 0;
            foreach (PlotSheet sheet in _job.Sheets)
            {
                if (!sheet.Selected)
                {
                    continue;
                }
                selected++;
                if (sheet.State == SheetState.Done)
                {
                    ok++;
                }
                else if (sheet.State == SheetState.Failed)
                {
                    failed++;
                }
            }
            _progress.Value = 100;
            _progressText.Text = "完成：成功 " + ok + "，失败 " + failed + "，共 " + selected;
            _log.Info(_progressText.Text);
        }

        private void Cancel(bool all)
        {
            if (_run != null)
            {
                _run.RequestCancel(all);
                _log.Info(all ? "已请求全部取消" : "已请求取消本张");
            }
        }

        private void SetRunning(bool running)
        {
            _cancelSheet.Enabled = running;
            _cancelAll.Enabled = running;
            if (running)
            {
                _progress.Value = 0;
                _progressText.Text = "正在打印…";
            }
        }

        private void SelectAll(bool selected)
        {
            foreach (PlotSheet sheet in _job.Sheets)
            {
                sheet.Selected = selected;
            }
            RefreshGrid();
        }

        /// <summary>Rebuilds the rows from the job's sheets; row Tag is the sheet.</summary>
        private void RefreshGrid()
        {
            if (_schemeOnly)
            {
                return;
            }
            _filling = true;
            try
            {
                int current = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
                _grid.Rows.Clear();
                for (int i = 0; i < _job.Sheets.Count; i++)
                {
                    PlotSheet s = _job.Sheets[i];
                    string status = TextUtil.IsBlank(s.Status) ? s.State.ToString() : s.Status;
                    int row = _grid.Rows.Add(s.Selected, s.Sequence > 0 ? s.Sequence : i + 1, s.DrawingNumber, s.DrawingName,
                        s.PaperName, status, TextUtil.IsBlank(s.OutputPath) ? s.OutputName : s.OutputPath);
                    _grid.Rows[row].Tag = s;
                }
                if (current >= 0 && current < _grid.Rows.Count)
                {
                    _grid.CurrentCell = _grid.Rows[current].Cells[1];
                }
            }
            finally
            {
                _filling = false;
            }
        }

        private void OnCellChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_filling || e.RowIndex < 0)
            {
                return;
            }
            PlotSheet sheet = (PlotSheet)_grid.Rows[e.RowIndex].Tag;
            object value = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value;
            if (e.ColumnIndex == 0)
            {
                sheet.Selected = value is bool && (bool)value;
            }
            else if (e.ColumnIndex == 2)
            {
                sheet.DrawingNumber = Convert.ToString(value);
            }
            else if (e.ColumnIndex == 3)
            {
                sheet.DrawingName = Convert.ToString(value);
            }
        }

        private PlotSheet CurrentSheet()
        {
            return _grid.CurrentRow == null ? null : _grid.CurrentRow.Tag as PlotSheet;
        }

        /// <summary>Marks all frames with the chosen one active and zooms to it.</summary>
        private void ShowSheet()
        {
            PlotSheet sheet = CurrentSheet();
            if (_filling || _closing || sheet == null || _run != null)
            {
                return;
            }
            Try(delegate
            {
                _host.Highlight(_job.Sheets, _job.Sheets.IndexOf(sheet));
                _host.ZoomTo(sheet);
            });
        }

        private void OnUi(Action action)
        {
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>Runs a host call; a failure goes to the log and a message box.</summary>
        private void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static T ReadXml<T>(string path) where T : class
        {
            try
            {
                if (File.Exists(path))
                {
                    using (FileStream stream = File.OpenRead(path))
                    {
                        return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private bool WriteXml<T>(string path, T value)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream stream = File.Create(path))
                {
                    new XmlSerializer(typeof(T)).Serialize(stream, value);
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("无法保存 " + path + "：" + ex.Message);
                MessageBox.Show(this, "无法保存 " + path + "：" + ex.Message, Text);
                return false;
            }
        }

        private static ComboBox Combo(bool editable, params string[] items)
        {
            ComboBox box = new ComboBox();
            box.DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
            box.Items.AddRange(items);
            box.Width = 280;
            return box;
        }

        private static NumericUpDown Number(decimal min, decimal max, int decimals)
        {
            NumericUpDown box = new NumericUpDown();
            box.Minimum = min;
            box.Maximum = max;
            box.DecimalPlaces = decimals;
            return box;
        }

        private static decimal Clamp(NumericUpDown box, double value)
        {
            decimal d = double.IsNaN(value) ? box.Minimum : (decimal)Math.Max(-1e9, Math.Min(1e9, value));
            return Math.Max(box.Minimum, Math.Min(box.Maximum, d));
        }

        private static CheckBox Check(string text)
        {
            CheckBox box = new CheckBox();
            box.Text = text;
            box.AutoSize = true;
            return box;
        }

        private static FlowLayoutPanel Flow(DockStyle dock)
        {
            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.Dock = dock;
            panel.AutoSize = true;
            panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            return panel;
        }

        private static Button AddButton(Control parent, string text, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            if (click != null)
            {
                button.Click += click;
            }
            parent.Controls.Add(button);
            return button;
        }

        private static void Row(TableLayoutPanel table, string label, Control control)
        {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            if (label != null)
            {
                Label text = new Label();
                text.Text = label;
                text.AutoSize = true;
                text.Margin = new Padding(3, 6, 3, 0);
                table.Controls.Add(text, 0, row);
            }
            if (control is TextBox)
            {
                control.Width = 280;
            }
            table.Controls.Add(control, 1, row);
        }

        /// <summary>Writes the plug-in's messages into the log box.</summary>
        private sealed class UiLog : IPlotLog
        {
            private readonly TextBox _box;

            public UiLog(TextBox box)
            {
                _box = box;
            }

            public void Info(string message)
            {
                Append(message);
            }

            public void Error(string message)
            {
                Append("错误：" + message);
            }

            private void Append(string message)
            {
                if (_box.IsDisposed)
                {
                    return;
                }
                string line = DateTime.Now.ToString("HH:mm:ss ") + message + Environment.NewLine;
                if (_box.IsHandleCreated && _box.InvokeRequired)
                {
                    _box.BeginInvoke((Action)delegate { _box.AppendText(line); });
                }
                else
                {
                    _box.AppendText(line);
                }
            }
        }
    }
}
