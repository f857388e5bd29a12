// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): the main window (menus, ribbon, history, command line).
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using AcadLt.Com;
using Autodesk.Windows;

namespace AcadLt
{
    /// <summary>
    /// The host's main window: a menu bar built from the COM menu bar, a ribbon strip built from
    /// ComponentManager.Ribbon, the command history and a command line. A timer pumps the host's
    /// queued input and Idle events.
    /// </summary>
    public sealed class HostWindow : Form
    {
        const string BaseTitle = "AutoCAD LT 2027 (stand-in)";

        readonly MenuStrip _menu = new MenuStrip();
        readonly TabControl _ribbon = new TabControl();
        readonly TextBox _history = new TextBox();
        readonly TextBox _commandLine = new TextBox();
        readonly Timer _timer = new Timer();
        int _menuRevision = -1, _ribbonRevision = -1;
        bool _pumping;

        public HostWindow()
        {
            Text = BaseTitle;
            Size = new Size(1000, 700);
            _history.Multiline = true;
            _history.ReadOnly = true;
            _history.ScrollBars = ScrollBars.Vertical;
            _history.Dock = DockStyle.Fill;
            _history.Font = new Font(FontFamily.GenericMonospace, 9f);
            _commandLine.Dock = DockStyle.Bottom;
            _commandLine.KeyDown += OnCommandKey;
            _ribbon.Dock = DockStyle.Top;
            _ribbon.Height = 110;
            _menu.Dock = DockStyle.Top;
            // Docking runs in reverse order of adding: the menu is placed first, the history fills what is left.
            Controls.Add(_history);
            Controls.Add(_commandLine);
            Controls.Add(_ribbon);
            Controls.Add(_menu);
            MainMenuStrip = _menu;
            ActiveControl = _commandLine;

            Append(Host.History);
            Host.Written += OnWritten;
            Host.MainWindow = this;
            RefreshUi();
            _timer.Interval = 100;
            _timer.Tick += OnTick;
            _timer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Stop();
            Host.Written -= OnWritten;
            base.OnFormClosed(e);
        }

        void OnWritten(string text)
        {
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(Append), text);
            }
            else
            {
                Append(text);
            }
        }

        void Append(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                _history.AppendText(text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            }
        }

        void OnTick(object sender, EventArgs e)
        {
            // A command waiting for input runs a nested loop, so ticks can arrive while a pump is under way.
            if (!_pumping)
            {
                _pumping = true;
                try
                {
                    Host.Pump(1);
                }
                catch (Exception ex)
                {
                    Append("\n" + ex.Message + "\n");
                }
                finally
                {
                    _pumping = false;
                }
            }
            RefreshUi();
        }

        void OnCommandKey(object sender, KeyEventArgs e)
        {
            string input;
            // Only Enter and Esc end the input, so the space bar types a space, where AutoCAD's
            // command line also takes a space as Enter at the command prompt.
            if (e.KeyCode == Keys.Enter)
            {
                input = _commandLine.Text;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                input = "\u001b";
            }
            else
            {
                return;
            }
            e.SuppressKeyPress = true;
            _commandLine.Clear();
            Run(input);
        }

        void Run(string input)
        {
            try
            {
                Host.Execute(input);
            }
            catch (Exception ex)
            {
                Append("\n" + ex.Message + "\n");
            }
        }

        void RefreshUi()
        {
            string title = BaseTitle;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (doc != null && !string.IsNullOrEmpty(doc.Name))
                {
                    title += " - [" + Path.GetFileName(doc.Name) + "]";
                }
            }
            catch { }
            if (Text != title)
            {
                Text = title;
            }
            if (_menuRevision != AcadApplication.Revision)
            {
                _menuRevision = AcadApplication.Revision;
                BuildMenus();
            }
            if (_ribbonRevision != ComponentManager.Revision)
            {
                _ribbonRevision = ComponentManager.Revision;
                BuildRibbon();
            }
        }

        void BuildMenus()
        {
            _menu.Items.Clear();
            foreach (PopupMenu popup in AcadApplication.Instance.MenuBar.List)
            {
                ToolStripMenuItem top = new ToolStripMenuItem(popup.Name);
                foreach (PopupMenuItem item in popup.List)
                {
                    if (item.IsSeparator)
                    {
                        top.DropDownItems.Add(new ToolStripSeparator());
                        continue;
                    }
                    ToolStripMenuItem entry = new ToolStripMenuItem(item.Label);
                    PopupMenuItem picked = item;
                    entry.Click += delegate { RunMacro(picked.Macro); };
                    top.DropDownItems.Add(entry);
                }
                _menu.Items.Add(top);
            }
        }

        /// <summary>
        /// Runs a menu macro as typed input: a leading ^C cancels a running command, a space or ';' is Enter.
        /// </summary>
        void RunMacro(string macro)
        {
            string text = macro ?? string.Empty;
            bool cancel = false;
            // Any run of leading ^C becomes a single Esc here, where AutoCAD sends one cancel for
            // each ^C. A backslash, which pauses an AutoCAD macro for user input, stays in the
            // text as typed.
            while (text.StartsWith("^C", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(2);
                cancel = true;
            }
            if (cancel)
            {
                Run("\u001b");
            }
            text = text.TrimEnd(' ', ';').Replace(';', '\n');
            if (text.Length > 0)
            {
                Run(text);
            }
        }

        void BuildRibbon()
        {
            string selected = _ribbon.SelectedTab == null ? null : _ribbon.SelectedTab.Text;
            _ribbon.TabPages.Clear();
            foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs)
            {
                if (!tab.IsVisible)
                {
                    continue;
                }
                TabPage page = new TabPage(tab.Title ?? tab.Id ?? string.Empty);
                FlowLayoutPanel flow = new FlowLayoutPanel();
                flow.Dock = DockStyle.Fill;
                foreach (RibbonPanel panel in tab.Panels)
                {
                    if (panel.Source != null)
                    {
                        flow.Controls.Add(PanelBox(panel.Source));
                    }
                }
                page.Controls.Add(flow);
                _ribbon.TabPages.Add(page);
                if (page.Text == selected)
                {
                    _ribbon.SelectedTab = page;
                }
            }
        }

        GroupBox PanelBox(RibbonPanelSource source)
        {
            GroupBox box = new GroupBox();
            box.Text = source.Title;
            FlowLayoutPanel row = new FlowLayoutPanel();
            row.WrapContents = false;
            row.Location = new Point(4, 16);
            foreach (RibbonItem item in source.Items)
            {
                // Every item becomes a push button whatever its type, where the AutoCAD ribbon
                // draws separators, row breaks, split buttons and other item kinds each in its own
                // way.
                Button b = new Button();
                b.Text = item.Text;
                b.Size = new Size(Math.Max(60, TextRenderer.MeasureText(b.Text ?? string.Empty, b.Font).Width + 16), 44);
                RibbonButton rb = item as RibbonButton;
                if (rb == null || rb.CommandHandler == null)
                {
                    b.Enabled = false;
                }
                else
                {
                    b.Click += delegate { Press(rb); };
                }
                row.Controls.Add(b);
            }
            // Sized by hand: the panel keeps its buttons on one row.
            row.Size = row.PreferredSize;
            box.Size = new Size(row.Width + 10, row.Height + 22);
            box.Controls.Add(row);
            return box;
        }

        void Press(RibbonButton button)
        {
            try
            {
                if (button.CommandHandler.CanExecute(button))
                {
                    button.CommandHandler.Execute(button);
                }
            }
            catch (Exception ex)
            {
                Append("\n" + ex.Message + "\n");
            }
        }
    }
}
