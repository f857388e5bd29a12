/*
 * Bridges ICadHost to AutoCAD: reads the active layout's plot setup, lists devices, papers and
 * style sheets, runs editor picks, scans drawings for frames, marks frames, previews and plots.
 * Picks run between BeginPrompt and EndPrompt, which hide the window given to SetPromptOwner and
 * refuse overlapping picks. A first Plot call builds a queue and returns; an Idle handler sends
 * each drawing's sheets as one LtPlotScript batch, and a one-shot timer polls CMDACTIVE and output
 * files until the sent sheets finish or the wait runs out. FinishPlotQueue merges PDFs and
 * restores state; NotifyPlotFinished reports on the owner's UI thread. Marks sit on a non-plotting
 * layer, tracked in a static list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using JalvoNia.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace JalvoNia.Acad
{
    /// <summary>
    /// Prompt state and the async plot queue live in instance fields, while the plot-device cache,
    /// the frame marks and the running async session are static, so every instance shares those
    /// three.
    /// </summary>
    internal sealed class AcadSession : ICadHost
    {
        /// <summary>
        /// Window that BeginPrompt disables and hides during picks and that NotifyPlotFinished
        /// shows again; it stays null when SetPromptOwner receives anything that is not a WinForms
        /// Control.
        /// </summary>
        private Control _promptOwner;
        /// <summary>
        /// Set by BeginPrompt and cleared in EndPrompt's finally block; while it is true a second
        /// pick throws instead of opening a nested prompt.
        /// </summary>
        private bool _promptBusy;
        /// <summary>
        /// Reads device, canonical media, style sheet, centering and origin from the current layout
        /// under a document lock and a read transaction. Each property has its own try, so one
        /// failing property falls back to its default without losing the others. Returns false only
        /// when there is no document, no layout id, the object is not a Layout, or the outer block
        /// throws.
        /// </summary>
        public bool TryGetCurrentLayoutPlotSetup(out string deviceName, out string mediaName, out string styleSheet, out bool centerPlot, out double offsetX, out double offsetY)
        {
            // Defaults seen by callers on every false path: null strings, centered plot, zero
            // offset. On the true path any null string is turned into an empty string.
            deviceName = null; mediaName = null; styleSheet = null; centerPlot = true; offsetX = 0; offsetY = 0;
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;
                Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;
                using (doc.LockDocument())
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The layout id comes from the current layout name, so in model space this
                    // resolves to the Model layout.
                    ObjectId id = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.GetLayoutId(Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout);
                    if (id.IsNull) return false;
                    Autodesk.AutoCAD.DatabaseServices.Layout lay = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Layout;
                    if (lay == null) return false;
                    try { deviceName = lay.PlotConfigurationName ?? string.Empty; } catch { deviceName = string.Empty; }
                    try { mediaName = lay.CanonicalMediaName ?? string.Empty; } catch { mediaName = string.Empty; }
                    try { styleSheet = lay.CurrentStyleSheet ?? string.Empty; } catch { styleSheet = string.Empty; }
                    try { centerPlot = lay.PlotCentered; } catch { centerPlot = true; }
                    try { Point2d o = lay.PlotOrigin; offsetX = o.X; offsetY = o.Y; }
                    catch { offsetX = 0; offsetY = 0; }
                    // Committing a read-only transaction just ends it; nothing is changed in the
                    // drawing.
                    tr.Commit();
                    return true;
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// Returns true with a warning only in model space (TILEMODE 1) when the current view looks
        /// along a direction tilted away from the Z axis; any exception or paper-space layout gives
        /// false with a null warning.
        /// </summary>
        public bool TryGetNonPlanarViewWarning(out string warning)
        {
            warning = null;
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;
                if (Convert.ToInt32(Application.GetSystemVariable("TILEMODE")) != 1) return false;
                ViewTableRecord vtr = doc.Editor.GetCurrentView();
                if (vtr == null) return false;
                Vector3d dir = vtr.ViewDirection;
                double len = dir.Length;
                // A zero-length direction would make the ratio below divide by zero, so it is
                // treated as no warning.
                if (len < 1e-12) return false;
                // 非俯视（有明显Z分量）
                double zRatio = Math.Abs(dir.Z) / len;
                // The ratio is the cosine of the tilt from Z, and 0.998 allows roughly 3.6
                // degrees. Example: direction (0, 0.1, 1) has length 1.005 and ratio 0.995, which
                // is below the limit, so the warning is returned.
                if (zRatio < 0.998)
                {
                    warning = "本文件的模型视角非标准俯视视角，可能造成打印偏位或空白";
                    return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Storing with as means any non-Control argument leaves no owner, and later hide/show
        /// steps are skipped.
        /// </summary>
        public void SetPromptOwner(object window) { _promptOwner = window as Control; }
        /// <summary>
        /// Returns the active document's Name, or an empty string when no drawing is open.
        /// </summary>
        public string CurrentDrawingPath { get { Document doc = Application.DocumentManager.MdiActiveDocument; return doc == null ? String.Empty : doc.Name; } }
        public bool HasCurrentDrawing { get { return Application.DocumentManager.MdiActiveDocument != null; } }
        public bool CurrentDrawingUsesNamedStyles
        {
            get
            {
                // PSTYLEMODE 0 means the drawing uses named plot styles and 1 means
                // colour-dependent ones; if the variable cannot be read the answer is false.
                try { return Convert.ToInt32(Application.GetSystemVariable("PSTYLEMODE")) == 0; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Collects the Name of each open document in DocumentManager order, skipping blank names.
        /// </summary>
        public IList<string> OpenDrawingPaths()
        {
            List<string> list = new List<string>();
            foreach (Document doc in Application.DocumentManager)
                if (!TextUtil.IsBlank(doc.Name)) list.Add(doc.Name);
            return list;
        }

        /// <summary>
        /// Device names shared by all instances; PlotDevices and EnsureVirtualFilePlotters fill it
        /// and stamp it with Environment.TickCount.
        /// </summary>
        private static List<string> _plotDeviceCache;
        private static int _plotDeviceCacheTick;
        /// <summary>
        /// A cached list is reused for up to 20 seconds.
        /// </summary>
        private const int PlotDeviceCacheMs = 20000;

        /// <summary>
        /// Makes sure the bundled virtual plotters are deployed, then serves a copy of the cache
        /// while it is fresh, or refreshes the plotter list and rereads it. Copies are handed out
        /// so callers cannot change the cached list.
        /// </summary>
        public IList<string> PlotDevices()
        {
            try { VirtualPlotterDeploy.Ensure(null); } catch { }

            int now = Environment.TickCount;
            // The unchecked subtraction keeps the age right when TickCount wraps past
            // int.MaxValue; a negative age forces a reload. Example: stamp 1,000,000 and now
            // 1,015,000 give 15,000 ms, under 20,000, so the cache is used.
            if (_plotDeviceCache != null && unchecked(now - _plotDeviceCacheTick) >= 0
                && unchecked(now - _plotDeviceCacheTick) < PlotDeviceCacheMs)
                return new List<string>(_plotDeviceCache);

            // The config list is refreshed before reading so plotter files written since the last
            // read show up.
            RefreshPlotDeviceCache();
            _plotDeviceCache = new List<string>(ReadPlotDeviceList());
            _plotDeviceCacheTick = now;
            return new List<string>(_plotDeviceCache);
        }

        private static void InvalidatePlotDeviceCache()
        {
            _plotDeviceCache = null;
            _plotDeviceCacheTick = 0;
        }

        /// <summary>
        /// Forces a fresh deployment, drops the cache and rebuilds it from a refreshed device list,
        /// then builds the returned list by checking each name against the bundled-template and
        /// auto-deployed rules. The cache keeps every device read; only the returned list is
        /// filtered.
        /// </summary>
        public IList<string> EnsureVirtualFilePlotters()
        {
            try { VirtualPlotterDeploy.EnsureFresh(null); } catch { }
            InvalidatePlotDeviceCache();
            RefreshPlotDeviceCache();
            IList<string> devices = ReadPlotDeviceList();
            _plotDeviceCache = new List<string>(devices);
            _plotDeviceCacheTick = Environment.TickCount;

            // kept preserves the device order of the list just read.
            List<string> kept = new List<string>();
            for (int i = 0; i < devices.Count; i++)
            {
                string n = devices[i];
                if (IsBundledPltEpsTemplate(n)) kept.Add(n);
                else if (IsAutoDeployedPltEpsName(n) && !ProbePlotDevice(n))
                    TryDeletePlotterPc3(n);
                else kept.Add(n);
            }
            return kept;
        }

        /// <summary>
        /// Case-insensitive substring test for any of three markers; blank names never match.
        /// </summary>
        private static bool IsBundledPltEpsTemplate(string name)
        {
            if (TextUtil.IsBlank(name)) return false;
            string n = name.ToLowerInvariant();
            return n.IndexOf("jalvonia", StringComparison.Ordinal) >= 0
                || n.IndexOf("m_plt", StringComparison.Ordinal) >= 0
                || n.IndexOf("m_eps", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Prepares deployment for the wizard, refreshes the plotter list, then starts
        /// addplwiz.exe; a missing executable or any exception is reported in a message box instead
        /// of being thrown.
        /// </summary>
        public void TryOpenAddPlotterWizard()
        {
            try
            {
                VirtualPlotterDeploy.PrepareForWizard(null);
                RefreshPlotDeviceCache();
                // MainModule of the current process is the host executable, so the wizard is
                // looked for in the same folder.
                string exe = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "addplwiz.exe");
                if (!File.Exists(exe))
                {
                    MessageBox.Show("未找到 addplwiz.exe，请在 AutoCAD 中打开：应用程序菜单 → 打印 → 管理绘图仪 → 添加绘图仪向导。", "JALVONIA");
                    return;
                }
                Process.Start(exe);
            }
            catch (System.Exception ex) { MessageBox.Show("无法打开添加绘图仪向导: " + ex.Message, "JALVONIA"); }
        }

        // 清理导入向导留下的极小 PC3，避免再次被误识别成可用模板。
        private static void TryDeletePlotterPc3(string deviceName)
        {
            try
            {
                // The target folder is the roamable root's Plotters subfolder; trailing slashes
                // are trimmed before combining, and an unreadable root leaves path null so nothing
                // is deleted.
                string path = null;
                try
                {
                    string r = HostApplicationServices.Current.RoamableRootFolder;
                    if (!TextUtil.IsBlank(r)) path = Path.Combine(r.TrimEnd('\\', '/'), "Plotters");
                }
                catch { }
                if (TextUtil.IsBlank(path)) return;
                // GetFileName strips any folder from the device name, so only a file directly
                // inside Plotters can be reached.
                string p = Path.Combine(path, Path.GetFileName(deviceName));
                // Only files smaller than 2500 bytes are removed; a larger PC3 with the same name
                // stays.
                if (File.Exists(p) && new FileInfo(p).Length < 2500) File.Delete(p);
            }
            catch { }
        }

        /// <summary>
        /// True only when the lower-cased name contains the product marker and also either hpgl or
        /// eps.
        /// </summary>
        private static bool IsAutoDeployedPltEpsName(string name)
        {
            if (TextUtil.IsBlank(name)) return false;
            string n = name.ToLowerInvariant();
            return n.IndexOf("jalvonia", StringComparison.Ordinal) >= 0
                && (n.IndexOf("hpgl", StringComparison.Ordinal) >= 0 || n.IndexOf("eps", StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// RefreshList(All) rereads plotter configurations; failures are ignored and callers read
        /// whatever list is current.
        /// </summary>
        private static void RefreshPlotDeviceCache()
        {
            try { PlotConfigManager.RefreshList(RefreshCode.All); } catch { }
        }

        /// <summary>
        /// 单设备探测，返回是否可用。
        /// </summary>
        private static bool ProbePlotDevice(string deviceName)
        {
            // A blank name is rejected before any plotter API is called.
            if (TextUtil.IsBlank(deviceName)) return false;
            try
            {
                // A device counts as usable when it loads as the current config and reports at
                // least one canonical media name after refreshing; any exception counts as
                // unusable.
                PlotConfig p = PlotConfigManager.SetCurrentConfig(deviceName);
                if (p == null) return false;
                p.RefreshMediaNameList();
                StringCollection media = p.CanonicalMediaNames;
                return media != null && media.Count > 0;
            }
            catch { return false; }
        }

        /// <summary>枚举打印设备名。</summary>
        private static IList<string> ReadPlotDeviceList()
        {
            // Returns an empty list, never null, when the validator fails.
            List<string> names = new List<string>();
            try
            {
                StringCollection list = PlotSettingsValidator.Current.GetPlotDeviceList();
                if (list != null) foreach (string n in list) names.Add(n);
            }
            catch { }
            return names;
        }

        /// <summary>
        /// Copies the current layout's plot settings into a scratch PlotSettings, points it at the
        /// device, and turns each canonical media name into a cleaned label, keeping the first
        /// canonical name per label regardless of case. Labels are sorted, then Windows paper sizes
        /// are merged in by AddStandardPaperAliases. The scratch object is never added to the
        /// drawing, so the layout itself is untouched.
        /// </summary>
        public IList<string> MediaNames(string device)
        {
            List<string> names = new List<string>();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || TextUtil.IsBlank(device)) return names;

            // Locking is best effort: if it fails the read goes on without a lock, and the finally
            // block disposes the lock only when one was taken.
            DocumentLock guard = null;
            try { guard = doc.LockDocument(); } catch { guard = null; }
            try
            {
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    ObjectId id = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.GetLayoutId(Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout);
                    Autodesk.AutoCAD.DatabaseServices.Layout lay = (Autodesk.AutoCAD.DatabaseServices.Layout)tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    using PlotSettings work = new PlotSettings(lay.ModelType);
                    work.CopyFrom(lay);
                    PlotSettingsValidator v = PlotSettingsValidator.Current;
                    // If the device cannot be set on the scratch settings, the result holds only
                    // the Windows paper sizes for that name.
                    try { v.SetPlotConfigurationName(work, device, null); v.RefreshLists(work); }
                    catch { tr.Commit(); return AddStandardPaperAliases(names, device); }
                    StringCollection canonical = v.GetCanonicalMediaNameList(work);
                    Dictionary<string, string> seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (canonical != null)
                        foreach (string c in canonical)
                        {
                            // Canonical names containing psk: are dropped here, so only ordinary
                            // canonical names produce labels.
                            if (TextUtil.IsBlank(c) || c.IndexOf("psk:", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                            string label = FriendlyMediaName(v, work, c);
                            // When two canonical names clean to the same label ignoring case, the
                            // first one seen wins.
                            if (!TextUtil.IsBlank(label) && !seen.ContainsKey(label)) seen[label] = c;
                        }
                    List<string> ordered = new List<string>();
                    // Only the labels are returned; the canonical names kept as values are not
                    // used further.
                    foreach (KeyValuePair<string, string> kv in seen) ordered.Add(kv.Key);
                    ordered.Sort(ComparePaperNames);
                    names.AddRange(ordered);
                    tr.Commit();
                }
            }
            finally { if (guard != null) guard.Dispose(); }
            return AddStandardPaperAliases(names, device);
        }

        /// <summary>
        /// Prefers the localized media name and falls back to the canonical one; either is passed
        /// through CleanPaperLabel, and a failing localized lookup is silently ignored.
        /// </summary>
        private static string FriendlyMediaName(PlotSettingsValidator validator, PlotSettings settings, string canonical)
        {
            try
            {
                string local = validator.GetLocaleMediaName(settings, canonical);
                if (!TextUtil.IsBlank(local)) return CleanPaperLabel(local);
            }
            catch { }
            return CleanPaperLabel(canonical);
        }

        /// <summary>
        /// Strips an ns...: prefix and a psk: prefix, turns underscores into spaces, collapses runs
        /// of spaces and trims. Example: ISO_A4_(210.00_x_297.00_MM) becomes ISO A4 (210.00 x
        /// 297.00 MM).
        /// </summary>
        private static string CleanPaperLabel(string name)
        {
            if (TextUtil.IsBlank(name)) return String.Empty;
            string v = name.Trim();
            if (v.StartsWith("ns", StringComparison.OrdinalIgnoreCase))
            {
                int colon = v.IndexOf(':');
                // The cut is made only when the colon is after the first character and not last,
                // so a value such as ns: stays as it is.
                if (colon > 0 && colon + 1 < v.Length) v = v.Substring(colon + 1);
            }
            if (v.StartsWith("psk:", StringComparison.OrdinalIgnoreCase)) v = v.Substring(4);
            v = v.Replace('_', ' ');
            while (v.IndexOf("  ", StringComparison.Ordinal) >= 0) v = v.Replace("  ", " ");
            return v.Trim();
        }

        /// <summary>
        /// For names that do not contain .pc3, asks Windows for the paper sizes of the installed
        /// printer of that name and adds each one not already present per ContainsPaper. The list
        /// is sorted in every case, and a null list becomes a new empty one.
        /// </summary>
        private static List<string> AddStandardPaperAliases(List<string> names, string device)
        {
            if (names == null) names = new List<string>();
            if (!TextUtil.IsBlank(device) && device.IndexOf(".pc3", StringComparison.OrdinalIgnoreCase) < 0)
            {
                try
                {
                    PrinterSettings printer = new PrinterSettings();
                    printer.PrinterName = device;
                    // IsValid is false when no installed printer has that name, and then nothing
                    // is added.
                    if (printer.IsValid)
                        foreach (PaperSize size in printer.PaperSizes)
                        {
                            if (size == null || TextUtil.IsBlank(size.PaperName)) continue;
                            string label = CleanPaperLabel(size.PaperName);
                            if (!ContainsPaper(names, label)) names.Add(label);
                        }
                }
                catch { }
            }
            names.Sort(ComparePaperNames);
            return names;
        }

        /// <summary>
        /// A label is present when it matches exactly ignoring case or has the same compact form,
        /// so A4 and a-4 count as the same paper.
        /// </summary>
        private static bool ContainsPaper(IList<string> names, string wanted)
        {
            if (names == null || TextUtil.IsBlank(wanted)) return false;
            string w = CompactPaper(wanted);
            for (int i = 0; i < names.Count; i++)
                if (string.Equals(names[i], wanted, StringComparison.OrdinalIgnoreCase) || CompactPaper(names[i]) == w)
                    return true;
            return false;
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cased. Example: ISO A4 (210 x 297) becomes
        /// ISOA4210X297.
        /// </summary>
        private static string CompactPaper(string value)
        {
            if (value == null) return string.Empty;
            System.Text.StringBuilder b = new System.Text.StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (char.IsLetterOrDigit(ch)) b.Append(char.ToUpperInvariant(ch));
            }
            return b.ToString();
        }

        /// <summary>
        /// Sorts by paper rank first, then by name ignoring case, so equal-rank papers come out
        /// alphabetically.
        /// </summary>
        private static int ComparePaperNames(string left, string right)
        {
            int a = PaperRank(left);
            int b = PaperRank(right);
            if (a != b) return a.CompareTo(b);
            return String.Compare(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ranks the compact form by the first rule that matches: exact A0 to A5 get 1 to 6, other
        /// names starting with A get 20, B 30, names containing ISO 40, USERFORM 90, ARCHITECTURE
        /// 80, everything else 50. Examples: A3 is 4, A3 EXTRA compacts to A3EXTRA and gets 20,
        /// Letter gets 50.
        /// </summary>
        private static int PaperRank(string name)
        {
            string n = CompactPaper(name);
            if (n == "A0") return 1;
            if (n == "A1") return 2;
            if (n == "A2") return 3;
            if (n == "A3") return 4;
            if (n == "A4") return 5;
            if (n == "A5") return 6;
            if (n.StartsWith("A", StringComparison.Ordinal)) return 20;
            if (n.StartsWith("B", StringComparison.Ordinal)) return 30;
            if (n.IndexOf("ISO", StringComparison.Ordinal) >= 0) return 40;
            if (n.IndexOf("USERFORM", StringComparison.Ordinal) >= 0) return 90;
            if (n.IndexOf("ARCHITECTURE", StringComparison.Ordinal) >= 0) return 80;
            return 50;
        }

        /// <summary>
        /// The validator call has no try here, so its exceptions reach the caller; names come back
        /// in validator order.
        /// </summary>
        public IList<string> StyleSheetNames()
        {
            List<string> names = new List<string>();
            StringCollection list = PlotSettingsValidator.Current.GetPlotStyleSheetList();
            if (list != null) foreach (string n in list) names.Add(n);
            return names;
        }

        /// <summary>
        /// The core runs inside BeginPrompt and EndPrompt so the owner window is restored even if
        /// the prompt throws.
        /// </summary>
        public void PromptScope(PlotJob job)
        {
            Editor editor = RequireEditor();
            object session = BeginPrompt(editor);
            try { PromptScopeCore(editor, job); }
            finally { EndPrompt(session); }
        }

        /// <summary>
        /// Existing windows are cleared first. A picked point starts a single window; keyword M
        /// switches to the multi-window loop; any other keyword goes to the traverse choice; Enter
        /// or Esc returns with no windows and the scope unchanged.
        /// </summary>
        private static void PromptScopeCore(Editor editor, PlotJob job)
        {
            job.Windows.Clear();
            PromptPointOptions options = new PromptPointOptions("\n指定打印范围的第一角点或 [遍历(T)/继续多框(M)]");
            options.Keywords.Add("T", "T", "遍历(T)");
            options.Keywords.Add("M", "M", "继续多框(M)");
            options.AllowNone = true;
            PromptPointResult first = editor.GetPoint(options);
            if (first.Status == PromptStatus.Keyword)
            {
                string kw = first.StringResult ?? String.Empty;
                // Either the keyword letter or its display text selects multi-window; every other
                // keyword result is handled as traverse.
                if (String.Equals(kw, "M", StringComparison.OrdinalIgnoreCase) || String.Equals(kw, "继续多框", StringComparison.OrdinalIgnoreCase))
                {
                    PromptScopeMulti(editor, job);
                    return;
                }
                AskTraverse(editor, job);
                return;
            }
            if (first.Status != PromptStatus.OK) return;
            // A cancelled second corner adds nothing and prints no message.
            if (!TryAddScopeWindow(editor, job, first.Value)) return;
            try { editor.WriteMessage("\n已指定打印窗口（需要多个范围可再点「指定窗口」，或开始时选 继续多框(M)）"); }
            catch { }
        }

        /// <summary>
        /// Each first point plus its corner adds one window. Enter or Esc ends the loop and sets
        /// the scope to Window only if some window exists; T hands over to the traverse choice; a
        /// cancelled corner ends the loop, keeping windows already added.
        /// </summary>
        private static void PromptScopeMulti(Editor editor, PlotJob job)
        {
            PromptPointOptions options = new PromptPointOptions("\n指定打印范围的第一角点（回车结束）或 [遍历(T)]");
            options.Keywords.Add("T", "T", "遍历(T)");
            options.AllowNone = true;
            while (true)
            {
                PromptPointResult first = editor.GetPoint(options);
                if (first.Status == PromptStatus.Keyword)
                {
                    AskTraverse(editor, job);
                    return;
                }
                if (first.Status != PromptStatus.OK)
                {
                    job.Scope = job.Windows.Count > 0 ? ScopePick.Window : job.Scope;
                    return;
                }
                if (!TryAddScopeWindow(editor, job, first.Value))
                    return;
                // The same options object is reused, so after the first window only the message
                // text changes.
                options.Message = "\n继续指定范围，回车结束或 [遍历(T)]";
            }
        }

        /// <summary>
        /// The second corner cannot be skipped; the rectangle is stored as a world-space box and
        /// each added window sets the scope to Window.
        /// </summary>
        private static bool TryAddScopeWindow(Editor editor, PlotJob job, Point3d firstCorner)
        {
            PromptCornerOptions corner = new PromptCornerOptions("\n指定对角点", firstCorner);
            corner.AllowNone = false;
            PromptPointResult second = editor.GetCorner(corner);
            if (second.Status != PromptStatus.OK) return false;
            PlotWindow w = new PlotWindow();
            StoreWorldBox(editor, firstCorner, second.Value, w);
            job.Windows.Add(w);
            job.Scope = ScopePick.Window;
            return true;
        }

        /// <summary>
        /// Runs the block pick between BeginPrompt and EndPrompt; blockName is null unless the pick
        /// succeeds.
        /// </summary>
        public bool TryPickBlockName(out string blockName)
        {
            blockName = null;
            Editor editor = RequireEditor();
            object session = BeginPrompt(editor);
            try { return TryPickBlockNameCore(editor, out blockName); }
            finally { EndPrompt(session); }
        }

        /// <summary>
        /// The entity pick happens before any lock; only the read of the picked reference runs
        /// locked and in a transaction. Returns true only when the resolved name is not blank.
        /// </summary>
        private bool TryPickBlockNameCore(Editor editor, out string blockName)
        {
            blockName = null;
            PromptEntityOptions options = new PromptEntityOptions("\n选择图框块");
            // The reject message is set before AddAllowedClass because AutoCAD requires it before
            // class filtering is added.
            options.SetRejectMessage("\n请选择块");
            // With exactMatch true only BlockReference itself is accepted, not classes derived
            // from it.
            options.AddAllowedClass(typeof(BlockReference), true);
            PromptEntityResult result = editor.GetEntity(options);
            if (result.Status != PromptStatus.OK) return false;
            using (RequireDocument().LockDocument())
            using (Transaction tr = RequireDocument().Database.TransactionManager.StartTransaction())
            {
                BlockReference br = tr.GetObject(result.ObjectId, OpenMode.ForRead) as BlockReference;
                if (br == null) return false;
                blockName = AcadCompat.BlockName(tr, br);
                tr.Commit();
            }
            return !TextUtil.IsBlank(blockName);
        }

        public bool TryPickLayer(out string layerName)
        {
            layerName = null;
            Editor editor = RequireEditor();
            object session = BeginPrompt(editor);
            try { return TryPickLayerCore(editor, out layerName); }
            finally { EndPrompt(session); }
        }

        /// <summary>
        /// Accepts any entity and returns its layer name; returns true once the entity has been
        /// read.
        /// </summary>
        private bool TryPickLayerCore(Editor editor, out string layerName)
        {
            layerName = null;
            PromptEntityResult result = editor.GetEntity(new PromptEntityOptions("\n选择图框线上的一点"));
            if (result.Status != PromptStatus.OK) return false;
            using (RequireDocument().LockDocument())
            using (Transaction tr = RequireDocument().Database.TransactionManager.StartTransaction())
            {
                Entity entity = tr.GetObject(result.ObjectId, OpenMode.ForRead) as Entity;
                if (entity == null) return false;
                layerName = entity.Layer;
                tr.Commit();
            }
            return true;
        }

        /// <summary>
        /// Runs the six-point title sample pick between BeginPrompt and EndPrompt.
        /// </summary>
        public bool TryPickTitleSamples(RecognitionSettings settings)
        {
            Editor editor = RequireEditor();
            object session = BeginPrompt(editor);
            try { return TryPickTitleSamplesCore(editor, settings); }
            finally { EndPrompt(session); }
        }

        /// <summary>
        /// Asks in order for the number region, the name region and the frame, two corners each.
        /// Any cancel returns false before settings are written, and a frame under one unit wide or
        /// high is rejected.
        /// </summary>
        private static bool TryPickTitleSamplesCore(Editor editor, RecognitionSettings settings)
        {
            PromptPointResult numberFirst = editor.GetPoint("\n图号区域第一角点");
            if (numberFirst.Status != PromptStatus.OK) return false;
            PromptPointResult numberSecond = editor.GetCorner(new PromptCornerOptions("\n图号区域对角点", numberFirst.Value));
            if (numberSecond.Status != PromptStatus.OK) return false;
            PromptPointResult nameFirst = editor.GetPoint("\n图名区域第一角点");
            if (nameFirst.Status != PromptStatus.OK) return false;
            PromptPointResult nameSecond = editor.GetCorner(new PromptCornerOptions("\n图名区域对角点", nameFirst.Value));
            if (nameSecond.Status != PromptStatus.OK) return false;
            PromptPointResult boxFirst = editor.GetPoint("\n图框第一角点");
            if (boxFirst.Status != PromptStatus.OK) return false;
            PromptPointResult boxSecond = editor.GetCorner(new PromptCornerOptions("\n图框对角点", boxFirst.Value));
            if (boxSecond.Status != PromptStatus.OK) return false;

            double minX, minY, maxX, maxY;
            WorldBox(editor, boxFirst.Value, boxSecond.Value, out minX, out minY, out maxX, out maxY);
            double width = maxX - minX;
            double height = maxY - minY;
            if (width < 1 || height < 1) return false;

            // Region corners are converted to world coordinates so they share the frame box's
            // coordinate system from WorldBox.
            Point3d number1 = ToWorld(editor, numberFirst.Value), number2 = ToWorld(editor, numberSecond.Value);
            Point3d name1 = ToWorld(editor, nameFirst.Value), name2 = ToWorld(editor, nameSecond.Value);
            // Settings change only here, after all six picks succeeded, so a cancelled pick leaves
            // earlier samples intact.
            StoreSample(number1, number2, minX, minY, width, height, true, settings);
            StoreSample(name1, name2, minX, minY, width, height, false, settings);
            return true;
        }

        /// <summary>
        /// Runs the manual frame pick between BeginPrompt and EndPrompt for the active document.
        /// </summary>
        public bool TryPickManualFrame(PlotJob job, IPlotLog log)
        {
            Document doc = RequireDocument();
            Editor editor = doc.Editor;
            object session = BeginPrompt(editor);
            try { return TryPickManualFrameCore(doc, editor, job, log); }
            finally { EndPrompt(session); }
        }

        /// <summary>
        /// Turns two picked corners into a world box; a frame under one unit in either direction
        /// throws instead of returning false. The sheet is built by FrameScanner.CreateManual under
        /// a document lock and inserted by FrameRules, which reports how many overlapping sheets it
        /// removed.
        /// </summary>
        private static bool TryPickManualFrameCore(Document doc, Editor editor, PlotJob job, IPlotLog log)
        {
            PromptPointResult first = editor.GetPoint("\n指定图框第一个角点: ");
            if (first.Status != PromptStatus.OK) return false;
            PromptPointResult second = editor.GetCorner(new PromptCornerOptions("\n指定对角点: ", first.Value));
            if (second.Status != PromptStatus.OK) return false;

            double minX, minY, maxX, maxY;
            WorldBox(editor, first.Value, second.Value, out minX, out minY, out maxX, out maxY);
            double width = maxX - minX, height = maxY - minY;
            if (width < 1 || height < 1) throw new System.InvalidOperationException("图框太小");
            if (job.Recognition == null) job.Recognition = new RecognitionSettings();
            // Model or layout is decided from TILEMODE at pick time, and the layout name from the
            // current layout.
            bool model = Convert.ToInt32(Application.GetSystemVariable("TILEMODE")) == 1;
            string layout = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout;
            using (doc.LockDocument())
            {
                PlotSheet sheet = FrameScanner.CreateManual(doc.Database, doc.Name,
                    minX, minY, maxX, maxY, model, layout,
                    job.Recognition.ForceMillimeters, job.Recognition.UnitsPerMillimeter);
                int removed = FrameRules.AddManualReplacingConflicts(job.Sheets, sheet);
                // SelectionIndex takes the list count after replacement, not the sheet's position
                // in the list.
                sheet.SelectionIndex = job.Sheets.Count;
                // Without braces the else belongs to the inner if, so the plain added message is
                // logged only when nothing was removed.
                if (log != null)
                    if (removed > 0) log.Info("已补一张，并移除干涉 " + removed + " 张");
                    else log.Info("已手动添加 1 张");
            }
            return true;
        }


        /// <summary>
        /// Hides the visible owner window, tries to focus the drawing and main windows, then hands
        /// the job to FramePickBridge.Begin with the completion callback and returns without
        /// waiting for the pick.
        /// </summary>
        public void SelectFrames(PlotJob job, IPlotLog log, FrameSelectCompleted completed)
        {
            Document doc = RequireDocument();
            // 避免占住 WinForms modal loop（否则 Idle 里的 SendStringToExecute 永不执行）。
            Control owner = _promptOwner;
            if (owner != null && !owner.IsDisposed && owner.Visible)
                owner.Hide();
            try { doc.Window.Focus(); }
            catch { }
            try { FocusLtEditor(doc); } catch { }
            FramePickBridge.Begin(doc, job, log, completed);
        }

        internal static bool SelectFramesCore(Document doc, Editor editor, PlotJob job, IPlotLog log)
        {
            throw new System.InvalidOperationException("LT 请使用框选图框（LISP 矩形）");
        }

        /// <summary>
        /// Each step is tried on its own; the newline written to the editor follows the focus
        /// change.
        /// </summary>
        private static void FocusLtEditor(Document doc)
        {
            if (doc == null) return;
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Focus(); }
            catch { }
            try { doc.Editor.WriteMessage("\n"); }
            catch { }
        }

        /// <summary>
        /// A rectangle with zero width or height (within 1e-9) throws. Dragging right to left
        /// (second X smaller) selects by crossing, left to right by window. Old marks are erased
        /// before collecting; no matching entity returns false rather than throwing.
        /// </summary>
        internal static bool CompleteLtFrameSelect(Document doc, PlotJob job, IPlotLog log, Point3d p1, Point3d p2)
        {
            if (Math.Abs(p1.X - p2.X) < 1e-9 || Math.Abs(p1.Y - p2.Y) < 1e-9)
                throw new System.InvalidOperationException("框选范围无效");
            bool crossing = p2.X < p1.X;
            ClearFrameMarks();
            ObjectId[] ids = CollectIdsInRect(doc, p1, p2, crossing);
            if (ids == null || ids.Length == 0) return false;
            return ApplyFrameSelection(doc, job, log, ids);
        }

        // 用当前空间实体包围盒判定（与 ssget W/C 行为可能略有出入）。
        private static ObjectId[] CollectIdsInRect(Document doc, Point3d a, Point3d b, bool crossing)
        {
            // Corners are normalized so either drag direction gives the same bounds.
            double minX = Math.Min(a.X, b.X), maxX = Math.Max(a.X, b.X);
            double minY = Math.Min(a.Y, b.Y), maxY = Math.Max(a.Y, b.Y);
            List<ObjectId> ids = new List<ObjectId>();
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
                // Returning here leaves the using block, which disposes the transaction without a
                // commit.
                if (space == null) return new ObjectId[0];
                foreach (ObjectId id in space)
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Hidden entities and entities whose extents cannot be read are skipped.
                    if (ent == null || !ent.Visible) continue;
                    Extents3d ext;
                    try { ext = ent.GeometricExtents; }
                    catch { continue; }
                    // inside needs the extents fully within the rectangle; cross needs only an
                    // overlap, and touching edges count. Example: rectangle X 0 to 10 and an
                    // entity spanning 8 to 12 give cross true and inside false.
                    bool inside = ext.MinPoint.X >= minX && ext.MaxPoint.X <= maxX
                        && ext.MinPoint.Y >= minY && ext.MaxPoint.Y <= maxY;
                    bool cross = ext.MaxPoint.X >= minX && ext.MinPoint.X <= maxX
                        && ext.MaxPoint.Y >= minY && ext.MinPoint.Y <= maxY;
                    if ((crossing && cross) || (!crossing && inside)) ids.Add(id);
                }
                tr.Commit();
            }
            return ids.ToArray();
        }

        private static bool SelectFramesByCorners(Document doc, Editor editor, PlotJob job, IPlotLog log)
        {
            PromptPointOptions options = new PromptPointOptions("\n指定框选第一个角点");
            options.AllowNone = false;
            PromptPointResult first = editor.GetPoint(options);
            if (first.Status != PromptStatus.OK) throw new System.InvalidOperationException("已取消");
            PromptCornerOptions corner = new PromptCornerOptions("\n指定对角点（从左向右=窗口，从右向左=窗交）", first.Value);
            corner.AllowNone = false;
            PromptPointResult second = editor.GetCorner(corner);
            if (second.Status != PromptStatus.OK) throw new System.InvalidOperationException("已取消");
            if (Math.Abs(first.Value.X - second.Value.X) < 1e-9 || Math.Abs(first.Value.Y - second.Value.Y) < 1e-9)
                throw new System.InvalidOperationException("框选范围无效");
            PromptSelectionResult pick = second.Value.X < first.Value.X
                ? editor.SelectCrossingWindow(first.Value, second.Value)
                : editor.SelectWindow(first.Value, second.Value);
            if (pick.Status != PromptStatus.OK || pick.Value == null || pick.Value.Count == 0) return false;
            return ApplyFrameSelection(doc, job, log, pick.Value.GetObjectIds());
        }

        /// <summary>
        /// Creates default recognition settings when missing, turns the selected ids into sheets
        /// with FrameScanner.FromSelection under a document lock, throws when no frame was found,
        /// and appends only sheets FrameRules.AppendUnique accepts.
        /// </summary>
        internal static bool ApplyFrameSelection(Document doc, PlotJob job, IPlotLog log, ObjectId[] ids)
        {
            if (job.Recognition == null) job.Recognition = new RecognitionSettings();

            using (doc.LockDocument())
            {
                // Extended naming stays Off unless the scheme and its Advanced settings are both
                // present.
                ExtendedPaperNaming naming = ExtendedPaperNaming.Off;
                if (job != null && job.Scheme != null && job.Scheme.Advanced != null)
                    naming = job.Scheme.Advanced.ExtendedNaming;
                List<PlotSheet> sheets = FrameScanner.FromSelection(doc.Database, doc.Name, ids, job.Recognition, naming);
                if (sheets.Count == 0) throw new System.InvalidOperationException("框选范围内没有方框");
                int added = FrameRules.AppendUnique(job.Sheets, sheets);
                if (log != null) log.Info("框选追加 " + added + " 张，合计 " + job.Sheets.Count + " 张");
            }
            return true;
        }
        /// <summary>
        /// Clears the sheet list and old marks, then scans each file: open it read-only unless
        /// already open, activate it, log missing fonts if it was just opened, scan under a lock
        /// and append the sheets. Files that cannot be opened are logged and skipped.
        /// </summary>
        public void Recognize(PlotJob job, IPlotLog log)
        {
            if (job.Recognition == null) job.Recognition = new RecognitionSettings();
            // 不要求指定图块名/图层：FrameScanner 会按 PLine/直线/图块候选源自动识别。
            if (log != null && TextUtil.IsBlank(job.Recognition.BlockNames) &&
                TextUtil.IsBlank(job.Recognition.LayerNames) && job.Recognition.Space != SpaceScope.Layout)
                log.Info("未指定图框块和图层，按当前候选源（PLine/直线/图块）继续识别");
            job.Sheets.Clear();
            ClearFrameMarks();
            List<string> files = FilesToScan(job);
            if (files.Count == 0 && HasCurrentDrawing && job.Source == QueueSource.CurrentDrawing) files.Add(CurrentDrawingPath);
            for (int f = 0; f < files.Count; f++)
            {
                bool opened;
                Document doc = OpenRead(files[f], out opened);
                if (doc == null) { if (log != null) log.Error("无法打开 " + files[f]); continue; }
                try
                {
                    Activate(doc);
                    if (opened) NoteFonts(doc, log);
                    using (doc.LockDocument())
                    {
                        List<PlotSheet> found = FrameScanner.Scan(doc.Database, doc.Name, job, log);
                        for (int i = 0; i < found.Count; i++) job.Sheets.Add(found[i]);
                        if (log != null) log.Info(Path.GetFileName(doc.Name) + " 识别 " + found.Count + " 张");
                    }
                }
                finally { if (opened) doc.CloseAndDiscard(); }
            }
        }

        // 打印期间引擎占文档，任何图纸读写都会抛 eDwgNotActive（"文档内打印过程中不能写"）。
        // 图框标注必须跳过，否则一次干净打印会因标注失败被误判成全部失败。
        private static void ShowPrintMarks(IList<PlotSheet> sheets, int activeIndex)
        {
            try { DrawPrintMarks(sheets, activeIndex); }
            catch (System.Exception) { /* 标注失败不影响打印 */ }
        }

        /// <summary>
        /// Redraws marks for all sheets with activeIndex highlighted; failures are swallowed so
        /// highlighting never breaks the caller.
        /// </summary>
        public void Highlight(IList<PlotSheet> sheets, int activeIndex)
        {
            try { DrawPrintMarks(sheets, activeIndex); } catch { }
        }

        /// <summary>
        /// Uses a full Regen after erasing so the display is rebuilt rather than just refreshed.
        /// </summary>
        public void ClearHighlight()
        {
            ClearPrintMarks(regen: true);
        }

        internal static void ClearFrameMarks()
        {
            // 重新识别前擦掉上一轮标框，不 Regen（避免闪屏）。
            ClearPrintMarks(regen: false);
        }

        /// <summary>
        /// Switches to the sheet's layout and centers the current view on the sheet with a 10%
        /// margin, each side at least one unit. Example: a 420 by 297 sheet gives a 462 by 326.7
        /// view.
        /// </summary>
        public void ZoomTo(PlotSheet sheet)
        {
            if (sheet == null) return;
            Editor editor = RequireEditor();
            ActivateLayout(sheet);
            ViewTableRecord view = editor.GetCurrentView();
            double width = Math.Max(1, sheet.WorldWidth * 1.1);
            double height = Math.Max(1, sheet.WorldHeight * 1.1);
            view.CenterPoint = new Point2d(sheet.CenterX, sheet.CenterY);
            view.Height = height;
            view.Width = width;
            editor.SetCurrentView(view);
        }

        /// <summary>
        /// A single preview is a sequence of one sheet starting at index 0.
        /// </summary>
        public void Preview(PlotSheet sheet, PlotScheme scheme)
        {
            PreviewSequence(new PlotSheet[] { sheet }, 0, scheme);
        }

        private int _inPreview;
        private IList<PlotSheet> _previewSheets;
        private int _previewStart;
        private PlotScheme _previewScheme;

        // 预览在 AutoCAD 界面上做；每张打开原图纸并按布局预览，连续预览则按 空格/Enter 继续。
        public int PreviewSequence(IList<PlotSheet> sheets, int startIndex, PlotScheme scheme)
        {
            // Returns the index of the last previewed sheet, or -1 when nothing was shown.
            return PreviewSequenceNow(sheets, startIndex, scheme);
        }
        /// <summary>
        /// Appends a time-stamped line to a fixed trace file, creating its folder first; any IO
        /// error is ignored so tracing never interrupts previewing or plotting.
        /// </summary>
        private static void PreviewTrace(string text)
        {
            try
            {
                Directory.CreateDirectory(@"D:\tmp");
                File.AppendAllText(@"D:\tmp\bplot-preview.log", DateTime.Now.ToString("HH:mm:ss.fff") + " " + text + Environment.NewLine);
            }
            catch { }
        }
        /// <summary>
        /// Builds type and message, adds the inner exception's type and message when that message
        /// is not blank, then up to six non-empty stack lines, the first after an at sign and the
        /// rest after slashes.
        /// </summary>
        private static string DescribeError(System.Exception ex)
        {
            if (ex == null) return String.Empty;
            string s = ex.GetType().Name + " " + ex.Message;
            if (ex.InnerException != null && !TextUtil.IsBlank(ex.InnerException.Message))
                s += " | " + ex.InnerException.GetType().Name + " " + ex.InnerException.Message;
            if (ex.StackTrace != null)
            {
                string[] lines = ex.StackTrace.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                int show = 0;
                for (int i = 0; i < lines.Length && show < 6; i++)
                {
                    string line = lines[i].Trim();
                    if (line.Length == 0) continue;
                    if (show == 0) s += " @ " + line; else s += " / " + line;
                    show++;
                }
            }
            return s;
        }
        private void RestoreAfterPreview(System.Exception error)
        {
            Form owner = _promptOwner as Form;
            Action show = delegate
            {
                if (error != null)
                {
                    MessageBox.Show(owner, DescribeError(error), "JALVONIA");
                }
                if (owner != null && !owner.IsDisposed && !owner.Visible) owner.Show();
            };
            if (owner != null && !owner.IsDisposed && owner.IsHandleCreated)
                owner.BeginInvoke(show);
            else
                show();
        }
        /// <summary>
        /// The start sheet is shown even if unselected; later sheets only if selected. Each sheet's
        /// drawing is opened or reused and activated, marks are erased, the plot runner runs under
        /// a lock, and marks are redrawn in finally. After each sheet the user is asked to go on
        /// when another selected sheet exists.
        /// </summary>
        private int PreviewSequenceNow(IList<PlotSheet> sheets, int startIndex, PlotScheme scheme)
        {
            // A null list or a start outside the list returns -1 before any drawing is opened.
            if (sheets == null || startIndex < 0 || startIndex >= sheets.Count) return -1;
            int lastPreviewedIndex = -1;
            for (int index = startIndex; index < sheets.Count; index++)
            {
                PlotSheet sheet = sheets[index];
                if (sheet == null || (index != startIndex && !sheet.Selected)) continue;
                PreviewTrace("sheet " + index + " " + (sheet.OutputName ?? String.Empty));
                bool opened;
                Document doc = OpenRead(sheet.SourceFile, out opened);
                if (doc == null) throw new System.InvalidOperationException("找不到图纸");
                try
                {
                    Activate(doc);
                    PreviewTrace("activated");
                    // 先清图框标注再打印，否则引擎报「打印过程中不能写」
                    try { ClearHighlight(); } catch { }
                    try
                    {
                        PreviewTrace("plot-run");
                        using (doc.LockDocument())
                            PlotRunner.Run(doc, sheet, scheme, new PlotRunState(), null, true);
                        PreviewTrace("plot-done");
                    }
                    finally
                    {
                        // 关预览后恢复全部方框 + 当前张高亮
                        ShowPrintMarks(sheets, index);
                    }
                    lastPreviewedIndex = index;
                    int next = NextPreview(sheets, index + 1);
                    if (next < 0) return lastPreviewedIndex;
                    if (!ContinuePreview(doc)) return lastPreviewedIndex;
                    // Setting index to next minus one lets the loop increment land on next,
                    // skipping the unselected sheets between.
                    index = next - 1;
                }
                finally
                {
                    // Drawings opened here are closed without saving, and this finally also runs
                    // on the early returns above.
                    if (opened)
                        try { Autodesk.AutoCAD.ApplicationServices.DocumentExtension.CloseAndDiscard(doc); } catch { }
                }
            }
            return lastPreviewedIndex;
        }

        /// <summary>
        /// Reports the current sheet as 100% and fires ProgressNotice; PlotNow calls it after every
        /// drawing group.
        /// </summary>
        private static void Pump(PlotRunState state)
        {
            if (state == null) return;
            state.SheetPercent = 100;
            if (state.ProgressNotice != null) state.ProgressNotice(state);
        }

        private static DocumentLock TryLock(Document doc)
        {
            try { return doc.LockDocument(); }
            catch { return null; }
        }

        private bool ContinuePreview(Document doc)
        {
            try
            {
                PromptKeywordOptions options = new PromptKeywordOptions("\n空格或回车预览下一张 [结束(E)]");
                options.Keywords.Add("E", "E", "结束(E)");
                options.AllowNone = true;
                PromptResult result = doc.Editor.GetKeywords(options);
                // Enter or space (an empty reply) goes on; E or Esc ends the sequence.
                if (result.Status == PromptStatus.OK && result.StringResult == "E") return false;
                // Any other status, such as a cancelled prompt, stops the sequence.
                return result.Status == PromptStatus.None || result.Status == PromptStatus.OK;
            }
            catch
            {
                // If the editor prompt itself throws, the same question is asked in a Yes/No box
                // owned by the prompt window.
                return MessageBox.Show(_promptOwner, "继续预览下一张？", "JALVONIA", MessageBoxButtons.YesNo) == DialogResult.Yes;
            }
        }
        /// <summary>
        /// Returns the first non-null selected sheet at or after start, or -1 when none is left.
        /// </summary>
        private static int NextPreview(IList<PlotSheet> sheets, int start)
        {
            for (int i = start; i < sheets.Count; i++) if (sheets[i] != null && sheets[i].Selected) return i;
            return -1;
        }

        /// <summary>
        /// 0 while idle and 1 while an async queue runs; FinishPlotQueue resets it, and Plot reads
        /// it to choose between starting a queue and plotting synchronously.
        /// </summary>
        private int _inPlot;
        private PlotJob _plotJob;
        private PlotScheme _plotScheme;
        private PlotRunState _plotState;
        private IPlotLog _plotLog;
        /// <summary>
        /// Sheets accepted for this run in job order; _plotIndex walks it, and the batch path sets
        /// it to 0 on each send and to the count at the end.
        /// </summary>
        private List<PlotSheet> _plotQueue;
        private int _plotIndex;
        /// <summary>
        /// Staged PDF paths to merge, kept in step with _plotTitles so each page gets its bookmark
        /// title.
        /// </summary>
        private List<string> _plotPdfs;
        private List<string> _plotTitles;
        /// <summary>
        /// Full path of _plotDoc; _plotDocOpened records whether the queue opened it and therefore
        /// must close it.
        /// </summary>
        private string _plotDocKey;
        private Document _plotDoc;
        private bool _plotDocOpened;
        /// <summary>
        /// BACKGROUNDPLOT value before the queue started, put back by FinishPlotQueue.
        /// </summary>
        private object _plotBgOld;
        /// <summary>
        /// Start of the current wait for the engine, used by the timeouts in the poller.
        /// </summary>
        private DateTime _plotYieldStart;
        private System.Exception _plotError;
        /// <summary>
        /// Per-sheet wait state: output path, sheet, start time, retry count and optional flag file
        /// whose existence marks the command finished.
        /// </summary>
        private string _plotPendingPdf;
        private PlotSheet _plotPendingSheet;
        private DateTime _plotPendingStart;
        private int _plotPendingRetries;
        private string _plotPendingFlag;
        /// <summary>
        /// No new command is sent before this moment, leaving the engine a short gap between
        /// sheets.
        /// </summary>
        private DateTime _plotLtGapUntil;
        private System.Windows.Forms.Timer _plotLtTimer;
        /// <summary>
        /// Last observed output size and when it last changed, used to decide whether the file has
        /// stopped growing.
        /// </summary>
        private long _plotLtSeenSize;
        private DateTime _plotLtSizeStableSince;
        /// <summary>
        /// True while a batch script is out; the poller owns every tick until it is cleared.
        /// </summary>
        private bool _ltBatchArmed;
        /// <summary>
        /// Sheets already handed to a batch script; a sheet is never sent twice, and the poller
        /// judges only these.
        /// </summary>
        private readonly HashSet<PlotSheet> _ltSent = new HashSet<PlotSheet>();
        private DateTime _ltBatchStart;
        /// <summary>
        /// Lets the static ContinueAsyncPlotSheet reach the session that owns the running queue.
        /// </summary>
        private static AcadSession _asyncPlotSession;

        /// <summary>
        /// When idle, builds the queue, marks the session busy, records it as the async session,
        /// subscribes one Idle handler and returns -2 at once; completion arrives through
        /// FinishedNotice. Called while a queue is running, it plots synchronously through PlotNow
        /// and returns 0.
        /// </summary>
        public int Plot(PlotJob job, PlotScheme scheme, PlotRunState state, IPlotLog log)
        {
            if (_inPlot == 0)
            {
                BeginPlotQueue(job, scheme, state, log);
                _inPlot = 1;
                _asyncPlotSession = this;
                if (log != null)
                {
                    log.Info("开始打印 共队列异步（LT 逐张释放）");
                    if (scheme != null && !TextUtil.IsBlank(scheme.DeviceName)
                        && scheme.DeviceName.IndexOf("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase) >= 0)
                        log.Info("提示：LT 上「Microsoft Print to PDF」易无页面/占引擎，建议改用「DWG To PDF.pc3」");
                }
                // Work starts on the next Idle event, after the current UI call has returned.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnPlotIdle;
                return -2;
            }
            PlotNow(job, scheme, state, log);
            return 0;
        }

        /// <summary>
        /// Static entry that starts the next batch for the running session. Failures are stored in
        /// _plotError and logged instead of thrown, and the yield clock and a 500 ms poll are set
        /// in every case so polling still ends the queue.
        /// </summary>
        internal static void ContinueAsyncPlotSheet()
        {
            AcadSession sess = _asyncPlotSession;
            if (sess == null) return;
            try
            {
                // 每张图纸的全部张各用一次批脚本出图。
                PreviewTrace("plot-cmd-lt-batch");
                sess.StartLtBatchPlot();
            }
            catch (System.Exception ex)
            {
                PreviewTrace("plot-cmd-lt-batch-fail " + DescribeError(ex));
                sess._plotError = ex;
                if (sess._plotLog != null) sess._plotLog.Error(ex.Message);
            }
            sess._plotYieldStart = System.DateTime.UtcNow;
            sess.ArmLtPoll(500);
        }

        /// <summary>
        /// Opens or reuses the drawing of the first unsent sheet, sends every unsent sheet of that
        /// drawing in one LtPlotScript.PlotAll call, and arms the batch state for the poller.
        /// </summary>
        private void StartLtBatchPlot()
        {
            // Once a batch is out, a second start is ignored until the poller clears the flag.
            if (_ltBatchArmed) { PreviewTrace("plot-lt-batch-already"); return; }
            if (_plotQueue == null || _plotQueue.Count == 0) return;
            // Each batch takes the unsent sheets of one drawing; the next drawing follows when it ends.
            PlotSheet first = _plotQueue.Find(s => s != null && !_ltSent.Contains(s));
            if (first == null) return;
            // Grouping key is the full source path; a blank source gives an empty key, which
            // OpenRead maps to the active document.
            string key = TextUtil.IsBlank(first.SourceFile) ? string.Empty : Path.GetFullPath(first.SourceFile);
            // The previous drawing is closed only when the key changes; the same drawing is just
            // reactivated.
            if (_plotDoc == null || !string.Equals(_plotDocKey, key, StringComparison.OrdinalIgnoreCase))
            {
                ClosePlotDoc();
                bool opened;
                _plotDoc = OpenRead(key, out opened);
                _plotDocOpened = opened;
                _plotDocKey = key;
                if (_plotDoc == null) throw new System.InvalidOperationException("无法打开图纸");
                Activate(_plotDoc);
                if (opened && _plotLog != null) NoteFonts(_plotDoc, _plotLog);
            }
            else Activate(_plotDoc);

            // Keys compare ignoring case, so the same file written with different letter case
            // lands in one batch.
            List<PlotSheet> batch = _plotQueue.FindAll(s => s != null && !_ltSent.Contains(s)
                && string.Equals(TextUtil.IsBlank(s.SourceFile) ? string.Empty : Path.GetFullPath(s.SourceFile), key, StringComparison.OrdinalIgnoreCase));
            // Sheets are marked sent before the script runs, so they are never sent again even if
            // PlotAll throws.
            _ltSent.UnionWith(batch);
            if (_plotLog != null) _plotLog.Info("LT 批脚本一次出图 共 " + batch.Count + " 张");
            // All queued sheets of this drawing go out in one script. From here on, progress comes
            // only from checking the output files.
            LtPlotScript.PlotAll(_plotDoc, batch, _plotScheme, _plotLog);
            // The batch is armed only after PlotAll returns; its start time drives the 15, 120 and
            // 180 second limits in the poller.
            _ltBatchArmed = true;
            _ltBatchStart = System.DateTime.UtcNow;
            _plotPendingStart = System.DateTime.UtcNow;
            _plotIndex = 0;
            if (_plotState != null)
            {
                // Index is shown as 1 of Total because each drawing's sheets are sent at once. The real count
                // is updated by the polls.
                _plotState.Index = 1;
                _plotState.Total = _plotQueue.Count;
                _plotState.CurrentName = "批脚本出图…";
                _plotState.SheetPercent = 0;
                if (_plotState.ProgressNotice != null) _plotState.ProgressNotice(_plotState);
            }
        }

        /// <summary>
        /// Returns false when no batch is out, letting OnPlotYieldIdle run its per-sheet steps;
        /// otherwise it handles the tick and returns true. While CMDACTIVE is nonzero it polls
        /// every 500 ms, and after 180 s it cancels the command and checks files. Each sent sheet
        /// is then counted done, failed or pending from its output file.
        /// </summary>
        private bool TryFinishLtBatchOnYield()
        {
            if (!_ltBatchArmed || _plotQueue == null) return false;
            bool busy = IsLtCommandBusy();
            double elapsed = (System.DateTime.UtcNow - _ltBatchStart).TotalMilliseconds;
            // 命令长时间未结束时先取消，再轮询输出文件。
            if (busy && elapsed > 180000)
            {
                PreviewTrace("plot-lt-batch-timeout-cancel");
                LtPlotScript.CancelIfBusy(_plotDoc ?? Application.DocumentManager.MdiActiveDocument);
            }
            else if (busy)
            {
                if (_plotState != null)
                {
                    _plotState.CurrentName = "批脚本出图中…";
                    if (_plotState.ProgressNotice != null) _plotState.ProgressNotice(_plotState);
                }
                ArmLtPoll(500);
                return true;
            }

            // Counts cover only sheets already sent to a batch script.
            int ok = 0, fail = 0, pending = 0;
            for (int i = 0; i < _plotQueue.Count; i++)
            {
                PlotSheet s = _plotQueue[i];
                if (s == null || !_ltSent.Contains(s)) continue;
                if (s.State == SheetState.Failed) { fail++; continue; }
                string path = s.OutputPath;
                // The format comes from the scheme, so it is the same for every sheet of the run.
                FileOutputFormat fmt = FileOutputDevices.FormatOf(_plotScheme);
                if (TextUtil.IsBlank(path) || !PdfMerger.IsOutputReady(path, fmt))
                {
                    long sz = 0;
                    try { if (!TextUtil.IsBlank(path) && File.Exists(path)) sz = new FileInfo(path).Length; } catch { }
                    string failStatus = PdfMerger.OutputFailStatus(fmt);
                    // 极小残片：批脚本已结束但结果不可用
                    if (!busy && elapsed > 15000 && sz > 0 && sz < 64)
                    {
                        s.State = SheetState.Failed;
                        s.Status = failStatus;
                        fail++;
                        PreviewTrace("plot-lt-batch-fail-tiny size=" + sz + " " + path);
                        if (_plotLog != null) _plotLog.Error(path + " " + failStatus);
                        continue;
                    }
                    // With the command finished, an output still missing or unready after 120 s is
                    // a timeout; between 15 and 120 s only files of 1 to 63 bytes fail early.
                    if (!busy && elapsed > 120000)
                    {
                        s.State = SheetState.Failed;
                        s.Status = FileOutputDevices.DisplayName(fmt) + " 超时";
                        fail++;
                        continue;
                    }
                    pending++;
                    continue;
                }
                // A sheet marked successful on an earlier poll is counted again but not staged
                // twice, so each output enters the merge list once.
                if (string.Equals(s.Status, "成功", StringComparison.Ordinal)) { ok++; continue; }
                s.State = SheetState.Done;
                s.Status = "成功";
                if (FileOutputDevices.IsPdf(fmt))
                {
                    // The staged copy in the temp folder is what gets merged; StageLtOutput falls
                    // back to the original path if no copy passes the readiness check.
                    string staged = StageLtOutput(path, fmt);
                    if (_plotPdfs != null && !_plotPdfs.Contains(staged))
                    {
                        _plotPdfs.Add(staged);
                        string pageTitle = (s.DrawingNumber + " " + s.DrawingName).Trim();
                        // Title is number and name joined by a space, or the output name when both
                        // are blank. Example: number A-01 with an empty name gives A-01.
                        _plotTitles.Add(TextUtil.IsBlank(pageTitle) ? s.OutputName : pageTitle);
                    }
                }
                PreviewTrace("plot-lt-batch-ok " + path + " size=" + new FileInfo(path).Length);
                ok++;
            }
            if (_plotState != null)
            {
                // Progress counts finished sheets, capped at the queue size; the total includes
                // sheets of drawings not yet sent.
                _plotState.Index = Math.Min(_plotQueue.Count, ok + fail);
                _plotState.CurrentName = "批脚本 " + ok + "/" + _plotQueue.Count;
                if (_plotState.ProgressNotice != null) _plotState.ProgressNotice(_plotState);
            }
            PreviewTrace("plot-lt-batch-poll ok=" + ok + " fail=" + fail + " pending=" + pending + " busy=" + busy);
            // While some sent sheet is pending and under 180 s have passed, poll again in 600 ms;
            // past that, pending sheets keep their state and the queue moves on.
            if (pending > 0 && elapsed < 180000) { ArmLtPoll(600); return true; }
            // A cancel of the rest keeps the next drawing's batch from being sent.
            if (_plotState != null && _plotState.CancelRemaining)
                foreach (PlotSheet s in _plotQueue.FindAll(q => q != null && !_ltSent.Contains(q))) { s.State = SheetState.Cancelled; s.Status = "未打印"; }
            else if (_plotQueue.Exists(s => s != null && !_ltSent.Contains(s)))
            {
                // The flag is cleared first because StartLtBatchPlot ignores calls while a batch
                // is armed.
                _ltBatchArmed = false;
                StartLtBatchPlot();
                ArmLtPoll(600);
                return true;
            }
            // The queue is done: position moves to the end and wait state is cleared.
            _plotIndex = _plotQueue.Count;
            _ltBatchArmed = false;
            _plotPendingSheet = null;
            _plotPendingPdf = null;
            // State and error are captured before FinishPlotQueue, which nulls those fields.
            PlotRunState state = _plotState;
            System.Exception err = _plotError;
            try { FinishPlotQueue(); }
            catch (System.Exception ex) { if (err == null) err = ex; }
            NotifyPlotFinished(state, err);
            return true;
        }

        /// <summary>
        /// Resets every queue field, forces foreground plotting while keeping the old setting, then
        /// builds the queue from selected, supported sheets of job.Sheets, skipping those marked
        /// missing paper and failing those whose output path PathGuard rejects.
        /// </summary>
        private void BeginPlotQueue(PlotJob job, PlotScheme scheme, PlotRunState state, IPlotLog log)
        {
            _plotJob = job;
            _plotScheme = scheme;
            _plotState = state;
            _plotLog = log;
            _plotQueue = new List<PlotSheet>();
            _plotIndex = 0;
            _plotPdfs = new List<string>();
            _plotTitles = new List<string>();
            _plotDocKey = null;
            _plotDoc = null;
            _plotDocOpened = false;
            _plotError = null;
            _plotBgOld = null;
            _plotPendingPdf = null;
            _plotPendingSheet = null;
            _plotPendingRetries = 0;
            _plotPendingFlag = null;
            _plotLtGapUntil = DateTime.MinValue;
            _plotLtSeenSize = -1;
            _plotLtSizeStableSince = DateTime.MinValue;
            _ltBatchArmed = false;
            _ltSent.Clear();
            _ltBatchStart = DateTime.MinValue;
            try
            {
                // 后台打印在 LT 上易长时间占引擎、误判超时；队列里强制前台打，避免 modal 卡死。
                _plotBgOld = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("BACKGROUNDPLOT");
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("BACKGROUNDPLOT", 0);
            }
            catch { }
            // One reserved dictionary is passed to PathGuard for every sheet, so each check sees
            // the paths accepted before it.
            Dictionary<string, bool> reserved = new Dictionary<string, bool>();
            for (int i = 0; i < job.Sheets.Count; i++)
            {
                PlotSheet sheet = job.Sheets[i];
                if (sheet == null || !sheet.Selected || sheet.State == SheetState.Unsupported) continue;
                // Sheets whose status starts with the missing-paper marker are logged and left
                // out, not failed.
                if (sheet.Status != null && sheet.Status.StartsWith("缺纸"))
                {
                    if (log != null) log.Info((TextUtil.IsBlank(sheet.OutputName) ? sheet.DrawingName : sheet.OutputName) + " 缺纸，已跳过");
                    continue;
                }
                if (scheme.PlotToFile || scheme.IsPdfDevice())
                {
                    if (!TextUtil.IsBlank(sheet.OutputPath))
                    {
                        string bad = PathGuard.Reject(sheet.OutputPath, reserved);
                        if (bad != null)
                        {
                            sheet.State = SheetState.Failed; sheet.Status = bad;
                            if (log != null) log.Error(sheet.SourceFile + " " + bad + " " + sheet.OutputPath);
                            continue;
                        }
                    }
                }
                _plotQueue.Add(sheet);
            }
            // Total reflects only sheets that made it into the queue.
            if (state != null) state.Total = _plotQueue.Count;
            if (log != null && _plotQueue.Count > 0)
                log.Info("开始打印 共 " + _plotQueue.Count + " 张（逐张释放引擎）");
        }

        /// <summary>
        /// The handler removes itself first, so each Plot call starts the queue once.
        /// </summary>
        private void OnPlotIdle(object sender, System.EventArgs e)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnPlotIdle;
            PreviewTrace("plot-idle-begin");
            SchedulePlotCommand(false);
        }
        /// <summary>
        /// One-shot timer handler for the queue. The batch poller takes every tick while a batch is
        /// out. Otherwise it waits for a pending sheet's output, then checks that no command runs
        /// and the gap has passed before sending more work; finish and timeout checks also live
        /// here.
        /// </summary>
        private void OnPlotYieldIdle(object sender, System.EventArgs e)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnPlotYieldIdle;
            StopLtPoll();
            // When the batch poller handled the tick, nothing below runs.
            if (TryFinishLtBatchOnYield()) return;
            // Foreground plotting is set again on each pass through the per-sheet path.
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("BACKGROUNDPLOT", 0); } catch { }

            bool canSend;
            // For a pending sheet, first decide whether the command has ended, then whether its
            // output file is complete.
            if (_plotPendingSheet != null && !TextUtil.IsBlank(_plotPendingPdf))
            {
                if (_plotState != null)
                {
                    _plotState.CurrentName = "等待 PDF…";
                    if (_plotState.ProgressNotice != null) _plotState.ProgressNotice(_plotState);
                }
                bool cmdDone;
                // Without a flag file, the command counts as ended once CMDACTIVE is 0 and at
                // least 400 ms have passed; a command busy for over 20 s is cancelled and checked
                // again in 600 ms.
                if (TextUtil.IsBlank(_plotPendingFlag))
                {
                    bool busy = IsLtCommandBusy();
                    cmdDone = !busy && (System.DateTime.UtcNow - _plotPendingStart).TotalMilliseconds >= 400;
                    if (busy && (System.DateTime.UtcNow - _plotPendingStart).TotalMilliseconds > 20000)
                    {
                        PreviewTrace("plot-pending-cmd-stuck-cancel");
                        LtPlotScript.CancelIfBusy(_plotDoc ?? Application.DocumentManager.MdiActiveDocument);
                        ArmLtPoll(600);
                        return;
                    }
                    if (!cmdDone)
                    {
                        // Tracing happens only on polls inside whole seconds 0, 5, 10 and so on,
                        // which at 450 ms spacing means about two or three lines per five seconds.
                        if ((int)((System.DateTime.UtcNow - _plotPendingStart).TotalSeconds) % 5 == 0)
                            PreviewTrace("plot-pending-cmd-wait busy=" + busy);
                        if (_plotState != null)
                        {
                            _plotState.CurrentName = "等待 SCRIPT…";
                            if (_plotState.ProgressNotice != null) _plotState.ProgressNotice(_plotState);
                        }
                        ArmLtPoll(450);
                        return;
                    }
                }
                else
                {
                    // With a flag file, its appearance marks the end; the wait lasts up to 120 s,
                    // after which the output is checked anyway.
                    cmdDone = File.Exists(_plotPendingFlag);
                    if (!cmdDone && (System.DateTime.UtcNow - _plotPendingStart).TotalMilliseconds < 120000)
                    {
                        if ((int)((System.DateTime.UtcNow - _plotPendingStart).TotalSeconds) % 5 == 0)
                            PreviewTrace("plot-pending-flag-wait " + _plotPendingFlag);
                        if (_plotState != null)
                        {
                            _plotState.CurrentName = "等待 -PLOT…";
                            if (_plotState.ProgressNotice != null) _plotState.ProgressNotice(_plotState);
                        }
                        ArmLtPoll(450);
                        return;
                    }
                    if (!cmdDone) PreviewTrace("plot-pending-flag-timeout " + _plotPendingFlag);
                }
                FileOutputFormat outFmt = FileOutputDevices.FormatOf(_plotScheme);
                // On success the sheet is done, its PDF staged once, the flag file removed, and a
                // 2 s gap is set before the next send.
                if (cmdDone && IsLtPendingOutputStable(outFmt))
                {
                    PreviewTrace("plot-pending-out-ok " + _plotPendingPdf);
                    _plotPendingSheet.State = SheetState.Done;
                    _plotPendingSheet.Status = "成功";
                    if (_plotPdfs != null && FileOutputDevices.IsPdf(outFmt))
                    {
                        string staged = StageLtOutput(_plotPendingPdf, outFmt);
                        if (!_plotPdfs.Contains(staged))
                        {
                            _plotPdfs.Add(staged);
                            string pageTitle = (_plotPendingSheet.DrawingNumber + " " + _plotPendingSheet.DrawingName).Trim();
                            _plotTitles.Add(TextUtil.IsBlank(pageTitle) ? _plotPendingSheet.OutputName : pageTitle);
                        }
                    }
                    _plotPendingSheet = null;
                    _plotPendingPdf = null;
                    _plotPendingRetries = 0;
                    TryDeleteFile(_plotPendingFlag);
                    _plotPendingFlag = null;
                    _plotLtSeenSize = -1;
                    _plotLtGapUntil = System.DateTime.UtcNow.AddMilliseconds(2000);
                }
                else
                {
                    // An output not yet stable is waited for until 120 s after the pending start.
                    if ((System.DateTime.UtcNow - _plotPendingStart).TotalMilliseconds < 120000)
                    {
                        if ((int)((System.DateTime.UtcNow - _plotPendingStart).TotalSeconds) % 5 == 0)
                            PreviewTrace("plot-pending-pdf-wait " + _plotPendingPdf);
                        if (_plotState != null)
                        {
                            _plotState.CurrentName = "等待输出…";
                            if (_plotState.ProgressNotice != null) _plotState.ProgressNotice(_plotState);
                        }
                        ArmLtPoll(450);
                        return;
                    }
                    // Up to two retries: the position steps back one sheet, that sheet is set
                    // pending with a retry status, and the next send is scheduled after a 1.5 s
                    // gap.
                    if (_plotPendingRetries < 2)
                    {
                        PreviewTrace("plot-pending-pdf-retry " + _plotPendingPdf);
                        _plotPendingRetries++;
                        _plotIndex = System.Math.Max(0, _plotIndex - 1);
                        if (_plotIndex < _plotQueue.Count)
                        {
                            _plotQueue[_plotIndex].State = SheetState.Pending;
                            _plotQueue[_plotIndex].Status = "重试";
                        }
                        _plotPendingSheet = null;
                        _plotPendingPdf = null;
                        TryDeleteFile(_plotPendingFlag);
                        _plotPendingFlag = null;
                        _plotLtSeenSize = -1;
                        _plotLtGapUntil = System.DateTime.UtcNow.AddMilliseconds(1500);
                        _plotYieldStart = System.DateTime.UtcNow;
                        SchedulePlotCommand(true);
                        return;
                    }
                    // After the retries are used the sheet fails with the format's failure status
                    // and the wait state is cleared.
                    PreviewTrace("plot-pending-out-fail " + _plotPendingPdf);
                    string failStatus = PdfMerger.OutputFailStatus(FileOutputDevices.FormatOf(_plotScheme));
                    _plotPendingSheet.State = SheetState.Failed;
                    _plotPendingSheet.Status = failStatus;
                    if (_plotLog != null) _plotLog.Error(_plotPendingPdf + " " + failStatus);
                    _plotPendingSheet = null;
                    _plotPendingPdf = null;
                    _plotPendingRetries = 0;
                    TryDeleteFile(_plotPendingFlag);
                    _plotPendingFlag = null;
                    _plotLtSeenSize = -1;
                }
            }

            canSend = false;
            bool ltCmdBusy = IsLtCommandBusy();
            // A command still running 8 s after the current wait began is cancelled once, then
            // CMDACTIVE is read again.
            if (_plotPendingSheet == null && ltCmdBusy)
            {
                if ((System.DateTime.UtcNow - _plotYieldStart).TotalMilliseconds > 8000)
                {
                    PreviewTrace("plot-yield-force-cancel-busy");
                    LtPlotScript.CancelIfBusy(_plotDoc ?? Application.DocumentManager.MdiActiveDocument);
                    ltCmdBusy = IsLtCommandBusy();
                }
            }
            // Sending needs no pending sheet, no active command and the gap to have passed.
            canSend = (_plotPendingSheet == null) && (!ltCmdBusy) && (System.DateTime.UtcNow >= _plotLtGapUntil);
            PreviewTrace("plot-yield-lt-cmd free=" + canSend + " cmdBusy=" + ltCmdBusy
                + " gapLeftMs=" + System.Math.Max(0, (_plotLtGapUntil - System.DateTime.UtcNow).TotalMilliseconds).ToString("0"));
            // The queue ends on an error, a missing state, a cancel request or the end of the
            // queue; if a command is still running it waits up to 15 s, then cancels it and
            // finishes anyway.
            if (_plotError != null || _plotState == null || _plotState.CancelRemaining || _plotQueue == null || _plotIndex >= _plotQueue.Count)
            {
                if (!canSend)
                {
                    if ((System.DateTime.UtcNow - _plotYieldStart).TotalMilliseconds < 15000)
                    {
                        if (_plotState != null)
                        {
                            _plotState.CurrentName = "等待命令结束…";
                            if (_plotState.ProgressNotice != null) _plotState.ProgressNotice(_plotState);
                        }
                        ArmLtPoll(450);
                        return;
                    }
                    PreviewTrace("plot-finish-force-despite-busy");
                    LtPlotScript.CancelIfBusy(_plotDoc ?? Application.DocumentManager.MdiActiveDocument);
                }
                PlotRunState state = _plotState;
                System.Exception err = _plotError;
                try { FinishPlotQueue(); }
                catch (System.Exception ex) { if (err == null) err = ex; }
                NotifyPlotFinished(state, err);
                return;
            }
            // When the engine stays busy for over 120 s, every sheet from the current position on
            // is failed with an engine-timeout status and the queue finishes; otherwise it polls
            // again in 450 ms.
            if (!canSend)
            {
                int giveup = 120000;
                if (!canSend)
                {
                    if ((System.DateTime.UtcNow - _plotYieldStart).TotalMilliseconds > giveup)
                    {
                        PreviewTrace("plot-yield-timeout");
                            for (int t = _plotIndex; t < _plotQueue.Count; t++)
                            {
                                _plotQueue[t].State = SheetState.Failed;
                                _plotQueue[t].Status = "打印引擎超时占用";
                            }
                            PlotRunState state = _plotState;
                            System.Exception err = _plotError;
                            FinishPlotQueue();
                            NotifyPlotFinished(state, err);
                            return;
                    }
                }
                if (!canSend)
                {
                    if (_plotState != null)
                    {
                        _plotState.CurrentName = "等待打印引擎空闲…";
                        if (_plotState.ProgressNotice != null) _plotState.ProgressNotice(_plotState);
                    }
                    ArmLtPoll(450);
                    return;
                }
            }
            // Engine free: start the next send.
            SchedulePlotCommand(true);
        }
        /// <summary>
        /// CMDACTIVE is nonzero while a command or script is running; an unreadable value counts as
        /// not busy.
        /// </summary>
        private static bool IsLtCommandBusy()
        {
            try { return Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE")) != 0; }
            catch { return false; }
        }
        /// <summary>
        /// One lazily created WinForms timer is reused; each call restarts it with the new
        /// interval, never under 200 ms. Example: a request for 100 ms runs at 200 ms.
        /// </summary>
        private void ArmLtPoll(int ms)
        {
            if (_plotLtTimer == null)
            {
                _plotLtTimer = new System.Windows.Forms.Timer();
                _plotLtTimer.Tick += OnPlotLtTimerTick;
            }
            _plotLtTimer.Stop();
            _plotLtTimer.Interval = ms < 200 ? 200 : ms;
            _plotLtTimer.Start();
        }
        private void StopLtPoll()
        {
            if (_plotLtTimer != null) _plotLtTimer.Stop();
        }

        /// <summary>
        /// The timer is stopped before the handler runs, making each arm a single tick; the handler
        /// re-arms when it still has to wait.
        /// </summary>
        private void OnPlotLtTimerTick(object sender, System.EventArgs e)
        {
            StopLtPoll();
            OnPlotYieldIdle(null, System.EventArgs.Empty);
        }
        /// <summary>
        /// The file must exist, reach 64 bytes for raster formats or 500 for others, be written no
        /// earlier than 1 s before the pending start, keep the same size for 900 ms across polls,
        /// and pass PdfMerger.IsOutputReady. Any size change restarts the stability clock.
        /// </summary>
        private bool IsLtPendingOutputStable(FileOutputFormat format)
        {
            try
            {
                if (TextUtil.IsBlank(_plotPendingPdf) || !File.Exists(_plotPendingPdf)) return false;
                FileInfo fi = new FileInfo(_plotPendingPdf);
                fi.Refresh();
                long floor = FileOutputDevices.IsRasterImage(format) ? 64 : 500;
                if (fi.Length < floor)
                {
                    if (fi.Length != _plotLtSeenSize) { _plotLtSeenSize = fi.Length; _plotLtSizeStableSince = System.DateTime.UtcNow; }
                    // 极小残片 2.5s 不变：引擎没产出有效文件，提前判超时
                    else if (_plotLtSizeStableSince != System.DateTime.MinValue
                          && (System.DateTime.UtcNow - _plotLtSizeStableSince).TotalMilliseconds >= 2500)
                    {
                        PreviewTrace("plot-pending-out-tiny size=" + fi.Length + " " + _plotPendingPdf);
                        // Moving the start back ten minutes makes the caller's 120 s wait expire
                        // at once, so the sheet goes straight to retry or failure.
                        _plotPendingStart = System.DateTime.UtcNow.AddMinutes(-10);
                    }
                    return false;
                }
                // A file last written well before this attempt began is output of an earlier run
                // and is not accepted.
                if (fi.LastWriteTimeUtc + System.TimeSpan.FromSeconds(1.0) < _plotPendingStart) return false;
                if (fi.Length != _plotLtSeenSize)
                {
                    _plotLtSeenSize = fi.Length;
                    _plotLtSizeStableSince = System.DateTime.UtcNow;
                    return false;
                }
                if (_plotLtSizeStableSince == System.DateTime.MinValue
                    || (System.DateTime.UtcNow - _plotLtSizeStableSince).TotalMilliseconds < 900)
                    return false;
                return PdfMerger.IsOutputReady(_plotPendingPdf, format);
            }
            catch { return false; }
        }

        /// <summary>
        /// Copies the output to a uniquely named temp file with the format's extension, trying up
        /// to 12 times 250 ms apart (about 3 s) until the copy passes the readiness check; if none
        /// does, the source path is returned instead.
        /// </summary>
        private static string StageLtOutput(string source, FileOutputFormat format)
        {
            string ext = FileOutputDevices.Extension(format);
            string path = Path.Combine(Path.GetTempPath(), "jalvonia_stage_" + Guid.NewGuid().ToString("N") + ext);
            for (int i = 0; i < 12; i++)
            {
                try
                {
                    File.Copy(source, path, true);
                    if (PdfMerger.IsOutputReady(path, format)) return path;
                }
                catch { }
                System.Threading.Thread.Sleep(250);
            }
            return source;
        }

        /// <summary>
        /// Best-effort delete of a flag file; missing paths and errors are ignored.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try { if (!TextUtil.IsBlank(path) && File.Exists(path)) File.Delete(path); }
            catch { }
        }
        /// <summary>
        /// Records this session as the async one and starts the next batch. ContinueAsyncPlotSheet
        /// catches its own errors, so this catch only runs when something outside it throws; then
        /// the queue is finished and the error reported.
        /// </summary>
        private void SchedulePlotCommand(bool continuation)
        {
            PlotRunState state = _plotState;
            IPlotLog log = _plotLog;
            try
            {
                PreviewTrace(continuation ? "plot-idle-continue" : "plot-idle-begin");
                PreviewTrace(continuation ? "plot-idle-continue-lt" : "plot-idle-begin-lt");
                _asyncPlotSession = this;
                ContinueAsyncPlotSheet();
            }
            catch (System.Exception ex)
            {
                PreviewTrace("plot-schedule-fail " + DescribeError(ex));
                try { FinishPlotQueue(); } catch { }
                NotifyPlotFinished(state, ex);
            }
        }
        private void PlotCurrentQueuedSheet()
        {
            if (_plotQueue == null || _plotIndex >= _plotQueue.Count) return;
            PlotSheet sheet = _plotQueue[_plotIndex];
            PlotScheme scheme = _plotScheme;
            PlotRunState state = _plotState;
            IPlotLog log = _plotLog;
            if (state != null)
            {
                if (state.CancelRemaining)
                {
                    sheet.State = SheetState.Cancelled; sheet.Status = "未打印"; _plotIndex++; return;
                }
                state.CancelSheet = false;
                state.Index = _plotIndex + 1;
                state.Total = _plotQueue.Count;
                state.CurrentName = TextUtil.IsBlank(sheet.OutputName) ? sheet.DrawingName : sheet.OutputName;
                state.SheetPercent = 0;
                if (state.ProgressNotice != null) state.ProgressNotice(state);
            }
            string key = TextUtil.IsBlank(sheet.SourceFile) ? string.Empty : Path.GetFullPath(sheet.SourceFile);
            if (_plotDoc == null || !string.Equals(_plotDocKey, key, StringComparison.OrdinalIgnoreCase))
            {
                ClosePlotDoc();
                bool opened; _plotDoc = OpenRead(key, out opened); _plotDocOpened = opened; _plotDocKey = key;
                if (_plotDoc == null) throw new System.InvalidOperationException("无法打开图纸");
                Activate(_plotDoc);
                if (opened) NoteFonts(_plotDoc, log);
            }
            else Activate(_plotDoc);
            try { ClearHighlight(); } catch { }
            if (log != null) log.Info("打印 " + (_plotIndex + 1) + "/" + _plotQueue.Count + " " + (TextUtil.IsBlank(sheet.OutputName) ? sheet.DrawingName : sheet.OutputName));
            if (scheme.PlotToFile || scheme.IsPdfDevice())
            {
                if (!TextUtil.IsBlank(sheet.OutputPath))
                {
                    try { if (File.Exists(sheet.OutputPath)) File.Delete(sheet.OutputPath); } catch { }
                }
            }
            throw new System.InvalidOperationException("LT 请使用批脚本出图");
        }
        /// <summary>
        /// Closes without saving only a drawing the queue opened, and clears the document fields
        /// either way.
        /// </summary>
        private void ClosePlotDoc()
        {
            if (_plotDocOpened && _plotDoc != null)
                try { Autodesk.AutoCAD.ApplicationServices.DocumentExtension.CloseAndDiscard(_plotDoc); }
                catch { }
            _plotDoc = null;
            _plotDocOpened = false;
            _plotDocKey = null;
        }
        /// <summary>
        /// Deletes each sheet's output and each staged or direct path, skipping the merged file and
        /// paths already handled; returns how many files were actually deleted.
        /// </summary>
        private static int DeleteSinglePagePdfs(IList<PlotSheet> queue, IList<string> stagedOrDirect, string merged)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int n = 0;
            if (queue != null)
                for (int i = 0; i < queue.Count; i++)
                {
                    PlotSheet s = queue[i];
                    if (s == null || TextUtil.IsBlank(s.OutputPath)) continue;
                    if (TryDeletePdfPath(s.OutputPath, merged, seen)) n++;
                }
            if (stagedOrDirect != null)
                for (int i = 0; i < stagedOrDirect.Count; i++)
                    if (TryDeletePdfPath(stagedOrDirect[i], merged, seen)) n++;
            return n;
        }

        /// <summary>只删除临时目录中的暂存 PDF。</summary>
        private static void CleanupStagedPdfs(IList<string> stagedOrDirect, string merged)
        {
            // Only paths inside the temp folder are removed, so single-page outputs the user asked
            // to keep survive.
            if (stagedOrDirect == null) return;
            string temp = Path.GetTempPath();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < stagedOrDirect.Count; i++)
            {
                string p = stagedOrDirect[i];
                if (TextUtil.IsBlank(p)) continue;
                // The temp test is a case-insensitive prefix match on full paths; a path that
                // cannot be resolved is skipped.
                try { if (!Path.GetFullPath(p).StartsWith(Path.GetFullPath(temp), StringComparison.OrdinalIgnoreCase)) continue; }
                catch { continue; }
                TryDeletePdfPath(p, merged, seen);
            }
        }

        /// <summary>
        /// Resolves the full path, never touches the merged file, and skips paths already seen;
        /// deletion is tried up to 8 times 200 ms apart (about 1.6 s) to wait out a lock. Returns
        /// false when the file is missing or every try fails.
        /// </summary>
        private static bool TryDeletePdfPath(string path, string merged, HashSet<string> seen)
        {
            if (TextUtil.IsBlank(path)) return false;
            string full;
            try { full = Path.GetFullPath(path); }
            catch { return false; }
            if (!TextUtil.IsBlank(merged) && string.Equals(full, Path.GetFullPath(merged), StringComparison.OrdinalIgnoreCase)) return false;
            // A path is added to seen before the delete, so a path that failed once is not tried
            // again for another entry.
            if (seen != null && !seen.Add(full)) return false;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    if (!File.Exists(full)) return false;
                    File.Delete(full);
                    return true;
                }
                catch { Thread.Sleep(200); }
            }
            return false;
        }

        /// <summary>
        /// Merges only when merging is on, output goes to file as PDF through a PDF device, and at
        /// least one PDF was staged. The merged file lands in the folder resolved from the first
        /// queued sheet's source. The finally block closes the drawing, restores BACKGROUNDPLOT and
        /// clears the queue fields even if merging throws; the exception still reaches the caller.
        /// </summary>
        private void FinishPlotQueue()
        {
            PlotScheme scheme = _plotScheme;
            IPlotLog log = _plotLog;
            try
            {
                if (scheme != null && scheme.MergePdf && scheme.PlotToFile && scheme.FileOutputFormat == FileOutputFormat.Pdf
                    && scheme.IsPdfDevice() && _plotPdfs != null && _plotPdfs.Count > 0)
                {
                    string firstSource = (_plotQueue != null && _plotQueue.Count > 0) ? _plotQueue[0].SourceFile : string.Empty;
                    string outdir = Naming.ResolveDirectory(scheme, firstSource);
                    string mergeName = TextUtil.IsBlank(scheme.MergeFileName) ? "合并图纸.pdf" : scheme.MergeFileName;
                    // A name without the extension gets .pdf appended, and a blank name uses the
                    // default merged name.
                    if (!mergeName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) mergeName += ".pdf";
                    string mergedPath = Path.Combine(outdir, Naming.Sanitize(Path.GetFileNameWithoutExtension(mergeName)) + ".pdf");
                    // 等引擎释放 PDF 再合并
                    System.Threading.Thread.Sleep(800);
                    PdfMerger.Merge(_plotPdfs, _plotTitles, mergedPath);
                    if (log != null) log.Info("已合并 " + mergedPath + "（" + _plotPdfs.Count + " 页源）");
                    if (!scheme.KeepSinglePages)
                    {
                        int removed = DeleteSinglePagePdfs(_plotQueue, _plotPdfs, mergedPath);
                        if (log != null) log.Info("未保留单页，已删除 " + removed + " 个单页 PDF");
                    }
                    else
                    {
                        CleanupStagedPdfs(_plotPdfs, mergedPath);
                    }
                }
            }
            finally
            {
                ClosePlotDoc();
                if (_plotBgOld != null)
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("BACKGROUNDPLOT", _plotBgOld); }
                    catch { }
                // Resetting the flag here lets the next Plot call start a new async queue.
                _inPlot = 0;
                _plotJob = null;
                _plotScheme = null;
                _plotState = null;
                _plotLog = null;
                _plotQueue = null;
                _plotPdfs = null;
                _plotTitles = null;
                _plotBgOld = null;
                // The static session is cleared only when it still points at this instance.
                if (_asyncPlotSession == this) _asyncPlotSession = null;
            }
        }
        /// <summary>
        /// Shows any error, calls FinishedNotice and shows the owner again; this runs on the
        /// owner's UI thread through BeginInvoke when it has a handle, and inline otherwise.
        /// </summary>
        private void NotifyPlotFinished(PlotRunState state, System.Exception error)
        {
            Form owner = _promptOwner as Form;
            Action finish = delegate
            {
                if (error != null) MessageBox.Show(owner, DescribeError(error), "JALVONIA");
                if (state != null && state.FinishedNotice != null) state.FinishedNotice(state);
                if (owner != null && !owner.IsDisposed && !owner.Visible) owner.Show();
            };
            if (owner != null && !owner.IsDisposed && owner.IsHandleCreated)
                owner.BeginInvoke(finish);
            else
                finish();
        }


        /// <summary>
        /// Synchronous plotting: filters sheets like BeginPlotQueue, groups them by full source
        /// path, opens each drawing once and runs PlotRunner.RunMany under a lock. Finished outputs
        /// are checked for readiness, PDFs are collected for merging, and a cancel request marks
        /// later groups as not printed.
        /// </summary>
        private void PlotNow(PlotJob job, PlotScheme scheme, PlotRunState state, IPlotLog log)
        {
            List<PlotSheet> selected = new List<PlotSheet>();
            for (int i = 0; i < job.Sheets.Count; i++)
            {
                if (!job.Sheets[i].Selected || job.Sheets[i].State == SheetState.Unsupported) continue;
                if (job.Sheets[i].Status != null && job.Sheets[i].Status.StartsWith("缺纸"))
                {
                    if (log != null) log.Info((TextUtil.IsBlank(job.Sheets[i].OutputName) ? job.Sheets[i].DrawingName : job.Sheets[i].OutputName) + " 缺纸，已跳过");
                    continue;
                }
                selected.Add(job.Sheets[i]);
            }
            state.Total = selected.Count;

            // 按源图纸分组，每个图纸只打开一次。
            Dictionary<string, bool> reserved = new Dictionary<string, bool>();
            List<string> pdfs = new List<string>();
            List<string> pdfTitles = new List<string>();
            Dictionary<string, List<PlotSheet>> groups = new Dictionary<string, List<PlotSheet>>(StringComparer.OrdinalIgnoreCase);
            List<string> order = new List<string>();
            for (int i = 0; i < selected.Count; i++)
            {
                PlotSheet sheet = selected[i];
                if (scheme.PlotToFile || scheme.IsPdfDevice())
                {
                    if (!TextUtil.IsBlank(sheet.OutputPath))
                    {
                        string bad = PathGuard.Reject(sheet.OutputPath, reserved);
                        if (bad != null)
                        {
                            sheet.State = SheetState.Failed; sheet.Status = bad;
                            if (log != null) log.Error(sheet.SourceFile + " " + bad + " " + sheet.OutputPath);
                            continue;
                        }
                    }
                }
                string key = TextUtil.IsBlank(sheet.SourceFile) ? string.Empty : Path.GetFullPath(sheet.SourceFile);
                List<PlotSheet> list;
                // order records first appearance, so groups plot in job order. Example: sheets
                // from A, B, A form group A with two sheets, then B.
                if (!groups.TryGetValue(key, out list)) { list = new List<PlotSheet>(); groups[key] = list; order.Add(key); }
                list.Add(sheet);
            }
            for (int g = 0; g < order.Count; g++)
            {
                if (state.CancelRemaining)
                {
                    List<PlotSheet> rest = groups[order[g]];
                    for (int r = 0; r < rest.Count; r++) { rest[r].State = SheetState.Cancelled; rest[r].Status = "未打印"; }
                    continue;
                }
                List<PlotSheet> group = groups[order[g]];
                bool opened = false;
                Document doc = null;
                try
                {
                    doc = OpenRead(order[g], out opened);
                    if (doc == null) throw new System.InvalidOperationException("无法打开图纸");
                    Activate(doc);
                    if (opened) NoteFonts(doc, log);
                    // 打印前清图框标注，避免引擎在「打印过程中」写图纸报 eDwgNotActive
                    try { ClearHighlight(); } catch { }
                    if (log != null) log.Info("开始打印 " + Path.GetFileName(order[g]) + " 共 " + group.Count + " 张");

                    using (doc.LockDocument())
                        PlotRunner.RunMany(doc, group, scheme, state, log, false);

                    // Only sheets the runner marked done are checked; an output not ready within 3
                    // s turns the sheet into a failure.
                    for (int k = 0; k < group.Count; k++)
                    {
                        PlotSheet sheet = group[k];
                        if (sheet.State != SheetState.Done) continue;
                        if (scheme.PlotToFile || scheme.IsPdfDevice())
                        {
                            if (!TextUtil.IsBlank(sheet.OutputPath))
                            {
                                FileOutputFormat fmt = FileOutputDevices.FormatOf(scheme);
                                bool outReady = PdfMerger.WaitForOutputReady(sheet.OutputPath, fmt, 3000);
                                if (!outReady)
                                {
                                    string failStatus = PdfMerger.OutputFailStatus(fmt);
                                    sheet.State = SheetState.Failed;
                                    sheet.Status = failStatus;
                                    if (log != null) log.Error(sheet.OutputPath + " " + failStatus);
                                    continue;
                                }
                                // 只有 PDF 记入合并
                                if (FileOutputDevices.IsPdf(fmt))
                                {
                                    pdfs.Add(sheet.OutputPath);
                                    string pageTitle = (sheet.DrawingNumber + " " + sheet.DrawingName).Trim();
                                    pdfTitles.Add(TextUtil.IsBlank(pageTitle) ? sheet.OutputName : pageTitle);
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // When a group throws, each of its sheets not yet done gets the exception
                    // message as its failed status.
                    for (int k = 0; k < group.Count; k++)
                        if (group[k].State != SheetState.Done) { group[k].State = SheetState.Failed; group[k].Status = ex.Message; }
                    if (log != null) log.Error(order[g] + " " + ex.Message);
                }
                finally
                {
                    if (opened && doc != null)
                        try { Autodesk.AutoCAD.ApplicationServices.DocumentExtension.CloseAndDiscard(doc); } catch { }
                    // Progress is pushed after every group, whether it succeeded or failed.
                    Pump(state);
                }
            }
            // Unlike the async queue, this merge reads the original output files and, when single
            // pages are not kept, deletes them directly, skipping the merged path.
            if (scheme.MergePdf && scheme.PlotToFile && scheme.FileOutputFormat == FileOutputFormat.Pdf && scheme.IsPdfDevice() && pdfs.Count > 0)
            {
                string outdir = Naming.ResolveDirectory(scheme, selected[0].SourceFile);
                string mergeName = TextUtil.IsBlank(scheme.MergeFileName) ? "合并图纸.pdf" : scheme.MergeFileName;
                if (!mergeName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) mergeName += ".pdf";
                string mergedPath = Path.Combine(outdir, Naming.Sanitize(Path.GetFileNameWithoutExtension(mergeName)) + ".pdf");
                PdfMerger.Merge(pdfs, pdfTitles, mergedPath);
                if (log != null) log.Info("已合并 " + mergedPath);
                if (!scheme.KeepSinglePages)
                    for (int i = 0; i < pdfs.Count; i++) { try { if (!string.Equals(pdfs[i], mergedPath, StringComparison.OrdinalIgnoreCase)) File.Delete(pdfs[i]); } catch { } }
            }
        }

        /// <summary>
        /// The keyword is required: M limits to model space, L to layouts, any other accepted
        /// keyword scans both and sets the scope to user windows. A cancel leaves scope and space
        /// unchanged.
        /// </summary>
        private static void AskTraverse(Editor editor, PlotJob job)
        {
            PromptKeywordOptions options = new PromptKeywordOptions("\n遍历 [模型(M)/布局(L)/全部(A)]");
            options.Keywords.Add("M", "M", "模型(M)");
            options.Keywords.Add("L", "L", "布局(L)");
            options.Keywords.Add("A", "A", "全部(A)");
            options.AllowNone = false;
            PromptResult result = editor.GetKeywords(options);
            if (result.Status != PromptStatus.OK) return;
            if (result.StringResult == "M") { job.Scope = ScopePick.ModelOnly; job.Recognition.Space = SpaceScope.Model; }
            else if (result.StringResult == "L") { job.Scope = ScopePick.LayoutOnly; job.Recognition.Space = SpaceScope.Layout; }
            else { job.Scope = ScopePick.UserWindows; job.Recognition.Space = SpaceScope.Both; }
        }

        private static void StoreWorldBox(Editor editor, Point3d first, Point3d second, PlotWindow window)
        {
            double minX, minY, maxX, maxY;
            WorldBox(editor, first, second, out minX, out minY, out maxX, out maxY);
            window.MinX = minX; window.MinY = minY; window.MaxX = maxX; window.MaxY = maxY;
        }

        /// <summary>
        /// Builds all four corners of the UCS rectangle, converts each to world coordinates and
        /// takes min and max, so a rotated UCS yields the world box around the rotated rectangle.
        /// Example: UCS turned 90 degrees and corners (0,0) to (10,5) give world X -5 to 0 and Y 0
        /// to 10.
        /// </summary>
        private static void WorldBox(Editor editor, Point3d first, Point3d second, out double minX, out double minY, out double maxX, out double maxY)
        {
            Point3d[] pts = new Point3d[] { ToWorld(editor, first), ToWorld(editor, new Point3d(second.X, first.Y, first.Z)), ToWorld(editor, second), ToWorld(editor, new Point3d(first.X, second.Y, first.Z)) };
            minX = pts[0].X; minY = pts[0].Y; maxX = pts[0].X; maxY = pts[0].Y;
            for (int i = 1; i < pts.Length; i++)
            {
                minX = Math.Min(minX, pts[i].X); minY = Math.Min(minY, pts[i].Y);
                maxX = Math.Max(maxX, pts[i].X); maxY = Math.Max(maxY, pts[i].Y);
            }
        }

        /// <summary>
        /// CurrentUserCoordinateSystem maps UCS points to world coordinates.
        /// </summary>
        private static Point3d ToWorld(Editor editor, Point3d ucsPoint)
        {
            return ucsPoint.TransformBy(editor.CurrentUserCoordinateSystem);
        }

        /// <summary>
        /// Stores the region as fractions of the frame: lower-left offset from the frame's minimum
        /// corner, and size, each divided by frame width or height. Example: frame minimum
        /// (100,50), size 400 by 300, region (420,60) to (500,90) gives x 0.8, y 0.033, w 0.2, h
        /// 0.1.
        /// </summary>
        private static void StoreSample(Point3d a, Point3d b, double minX, double minY, double width, double height, bool number, RecognitionSettings settings)
        {
            double x = (Math.Min(a.X, b.X) - minX) / width;
            double y = (Math.Min(a.Y, b.Y) - minY) / height;
            double w = Math.Abs(b.X - a.X) / width;
            double h = Math.Abs(b.Y - a.Y) / height;
            if (number)
            {
                settings.HasNumberSample = true; settings.NumberX = x; settings.NumberY = y; settings.NumberW = w; settings.NumberH = h;
            }
            else
            {
                settings.HasNameSample = true; settings.NameX = x; settings.NameY = y; settings.NameW = w; settings.NameH = h;
            }
        }

        /// <summary>
        /// For the current-drawing source only the active document is scanned; otherwise only
        /// selected files with a non-blank path, in list order.
        /// </summary>
        private static List<string> FilesToScan(PlotJob job)
        {
            List<string> files = new List<string>();
            if (job.Source == QueueSource.CurrentDrawing)
            {
                Document current = Application.DocumentManager.MdiActiveDocument;
                if (current != null) files.Add(current.Name);
                return files;
            }
            for (int i = 0; i < job.Files.Count; i++) if (job.Files[i].Selected && !TextUtil.IsBlank(job.Files[i].Path)) files.Add(job.Files[i].Path);
            return files;
        }

        /// <summary>
        /// The active document is switched only when it differs, avoiding a needless switch.
        /// </summary>
        private static void Activate(Document doc)
        {
            if (doc == null || Application.DocumentManager.MdiActiveDocument == doc) return;
            Application.DocumentManager.MdiActiveDocument = doc;
        }

        /// <summary>
        /// A blank path means the active document. An open document with the same name, ignoring
        /// case, is reused with opened false; otherwise an existing file is opened read-only with
        /// opened true so the caller closes it, and a missing file returns null.
        /// </summary>
        private static Document OpenRead(string path, out bool opened)
        {
            opened = false;
            if (TextUtil.IsBlank(path)) return Application.DocumentManager.MdiActiveDocument;
            foreach (Document doc in Application.DocumentManager)
                if (string.Compare(doc.Name, path, StringComparison.OrdinalIgnoreCase) == 0) return doc;
            if (!File.Exists(path)) return null;
            opened = true;
            return Application.DocumentManager.Open(path, true);
        }

        // 新打开的图纸上报缺失字体
        private static void NoteFonts(Document doc, IPlotLog log)
        {
            FontAudit.LogMissing(doc, log);
        }

        private static Document DocumentFor(PlotSheet sheet)
        {
            bool opened;
            Document doc = OpenRead(sheet.SourceFile, out opened);
            if (doc == null) throw new System.InvalidOperationException("找不到图纸");
            Activate(doc);
            return doc;
        }

        /// <summary>
        /// Model sheets switch to the Model layout; a blank layout name leaves the current layout
        /// as it is.
        /// </summary>
        private static void ActivateLayout(PlotSheet sheet)
        {
            string name = sheet.IsModel ? "Model" : sheet.LayoutName;
            if (!TextUtil.IsBlank(name)) Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout = name;
        }

        /// <summary>
        /// Ids of every mark entity drawn, shared by all instances, so ClearPrintMarks can erase
        /// them later.
        /// </summary>
        private static readonly List<ObjectId> MarkIds = new List<ObjectId>();
        /// <summary>
        /// Layer for marks, created non-plotting by EnsureMarkLayer.
        /// </summary>
        private const string MarkLayerName = "JALVONIA_MARK";
        /// <summary>
        /// Drawing the marks were put in, so clearing reaches it even after another document became
        /// active.
        /// </summary>
        private static Document _markOwnerDoc;

        /// <summary>
        /// Erases old marks, then in one transaction creates the mark layer if needed and adds
        /// rings and a sequence number for each sheet in the current space. The active sheet is
        /// green (colour 3) and the others red (colour 1); the number is the sheet's Sequence, or
        /// its 1-based position. If the document cannot be locked nothing is drawn.
        /// </summary>
        private static void DrawPrintMarks(IList<PlotSheet> sheets, int activeIndex)
        {
            ClearPrintMarks(regen: false);
            if (sheets == null || sheets.Count == 0) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            _markOwnerDoc = doc;
            Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;
            DocumentLock lockHandle = null;
            try { lockHandle = doc.LockDocument(); }
            catch { return; }
            try
            {
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    EnsureMarkLayer(tr, db);
                    BlockTableRecord space = CurrentSpace2007(tr, db);
                    if (space == null) { tr.Commit(); return; }
                    for (int i = 0; i < sheets.Count; i++)
                    {
                        PlotSheet sheet = sheets[i];
                        if (sheet == null) continue;
                        bool active = activeIndex >= 0 && i == activeIndex;
                        short color = (short)(active ? 3 : 1);
                        int seq = sheet.Sequence > 0 ? sheet.Sequence : i + 1;
                        AddFramePolylines2007(tr, space, sheet, color, active);
                        // 当前张用同色大号数字
                        AddFrameNumber2007(tr, space, sheet, seq.ToString(), color, active);
                    }
                    tr.Commit();
                }
                // 线框/数字属普通图形，UpdateScreen 即可。
                try { doc.Editor.UpdateScreen(); }
                catch
                {
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen(); }
                    catch { }
                }
            }
            finally { if (lockHandle != null) { try { lockHandle.Dispose(); } catch { } } }
        }

        /// <summary>
        /// Erases the recorded marks in the drawing they were drawn in, or the active one, skipping
        /// ids already erased and ignoring errors. Regen rebuilds the display; otherwise a lighter
        /// screen update is used.
        /// </summary>
        private static void ClearPrintMarks(bool regen)
        {
            Document doc = _markOwnerDoc;
            if (doc == null) doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null && MarkIds.Count > 0)
            {
                DocumentLock lockHandle = null;
                try
                {
                    lockHandle = doc.LockDocument();
                    using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        for (int i = 0; i < MarkIds.Count; i++)
                        {
                            ObjectId id = MarkIds[i];
                            if (id.IsNull || id.IsErased) continue;
                            try
                            {
                                DBObject ent = tr.GetObject(id, OpenMode.ForWrite, false);
                                if (ent != null) ent.Erase();
                            }
                            catch { }
                        }
                        tr.Commit();
                    }
                }
                catch { }
                finally { if (lockHandle != null) { try { lockHandle.Dispose(); } catch { } } }
            }
            // The list and owner are cleared even when locking or erasing failed, so those ids are
            // not tried again.
            MarkIds.Clear();
            _markOwnerDoc = null;
            if (regen && doc != null)
            {
                try { doc.Editor.Regen(); } catch { }
            }
            else if (doc != null)
            {
                try { doc.Editor.UpdateScreen(); }
                catch
                {
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen(); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// The layer table is opened for read and upgraded to write only when the layer has to be
        /// created.
        /// </summary>
        private static void EnsureMarkLayer(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            LayerTable layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layers.Has(MarkLayerName)) return;
            layers.UpgradeOpen();
            LayerTableRecord layer = new LayerTableRecord();
            layer.Name = MarkLayerName;
            // 标记层不参与打印
            try { layer.IsPlottable = false; } catch { }
            layers.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
        }

        /// <summary>当前空间块记录，取不到时用模型空间。</summary>
        private static BlockTableRecord CurrentSpace2007(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // Falls back to model space when no current space id is available, and opens it for
            // write because marks are appended.
            BlockTable table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            ObjectId spaceId = db.CurrentSpaceId;
            if (spaceId.IsNull) spaceId = table[BlockTableRecord.ModelSpace];
            return (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForWrite);
        }

        private static void AddFramePolylines2007(Autodesk.AutoCAD.DatabaseServices.Transaction tr, BlockTableRecord space, PlotSheet sheet, short color, bool active)
        {
            // 线宽和外扩间距按图幅短边比例取
            double span = Math.Min(sheet.WorldWidth, sheet.WorldHeight);
            // A zero-size sheet uses a span of one unit so rings still have a width.
            if (span < 1e-6) span = 1.0;
            double width = span * (active ? 0.012 : 0.006);
            // Example with a 297-unit short side: the active sheet gets width 3.564 and five rings
            // 1.485 apart (offsets 0 to 5.94), an inactive one width 1.782 and two rings 0.7425
            // apart.
            double ringSpacing = Math.Max(span * (active ? 0.005 : 0.0025), span * 0.001);
            int rings = active ? 5 : 2;
            for (int i = 0; i < rings; i++)
            {
                double o = i * ringSpacing;
                // Each ring is a closed four-vertex polyline with the same start and end width,
                // pushed outward by o on every side.
                Polyline pl = new Polyline();
                pl.AddVertexAt(0, new Point2d(sheet.MinX - o, sheet.MinY - o), 0, width, width);
                pl.AddVertexAt(1, new Point2d(sheet.MaxX + o, sheet.MinY - o), 0, width, width);
                pl.AddVertexAt(2, new Point2d(sheet.MaxX + o, sheet.MaxY + o), 0, width, width);
                pl.AddVertexAt(3, new Point2d(sheet.MinX - o, sheet.MaxY + o), 0, width, width);
                pl.Closed = true;
                pl.ColorIndex = color;
                pl.Layer = MarkLayerName;
                space.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                // The id is recorded after AppendEntity so ClearPrintMarks can erase this ring.
                MarkIds.Add(pl.ObjectId);
            }
        }

        /// <summary>
        /// Text height is 55% of the short side for the active sheet and 45% otherwise, never under
        /// one unit, centered on the sheet. Example: a 297-unit side gives 163.35 or 133.65.
        /// </summary>
        private static void AddFrameNumber2007(Autodesk.AutoCAD.DatabaseServices.Transaction tr, BlockTableRecord space, PlotSheet sheet, string label, short color, bool active)
        {
            if (TextUtil.IsBlank(label)) return;
            double span = Math.Min(sheet.WorldWidth, sheet.WorldHeight);
            double bigH = span * (active ? 0.55 : 0.45);
            if (bigH < 1.0) bigH = 1.0;
            DBText text = new DBText();
            text.TextString = label;
            text.Height = bigH;
            text.ColorIndex = color;
            text.Layer = MarkLayerName;
            text.HorizontalMode = TextHorizontalMode.TextCenter;
            text.VerticalMode = TextVerticalMode.TextVerticalMid;
            text.AlignmentPoint = new Point3d(sheet.CenterX, sheet.CenterY, 0);
            // With centered alignment the AlignmentPoint places the text; AdjustAlignment
            // recomputes Position from it for the given database.
            text.Position = text.AlignmentPoint;
            try { text.AdjustAlignment(space.Database); } catch { }
            space.AppendEntity(text);
            tr.AddNewlyCreatedDBObject(text, true);
            MarkIds.Add(text.ObjectId);
        }

        /// <summary>
        /// Throws with a user message when no drawing is open, so every pick and zoom stops early.
        /// </summary>
        private static Document RequireDocument()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new System.InvalidOperationException("请先打开一张图纸");
            return doc;
        }
        private static Editor RequireEditor()
        {
            return RequireDocument().Editor;
        }

        /// <summary>
        /// Refuses to run when a pick is already open. Records the owner's visibility and enabled
        /// state, disables and hides it, focuses the drawing and starts a user interaction for the
        /// owner. If anything here throws, the busy flag is cleared and the owner restored before
        /// rethrowing.
        /// </summary>
        private object BeginPrompt(Editor editor)
        {
            if (_promptBusy) throw new System.InvalidOperationException("正在拾取中，请先点选完成或按 Esc 取消");
            _promptBusy = true;
            PromptSession session = new PromptSession();
            session.Owner = _promptOwner;
            try
            {
                Document doc = RequireDocument();
                Control window = session.Owner;
                if (window != null && !window.IsDisposed)
                {
                    session.WasVisible = window.Visible;
                    session.WasEnabled = window.Enabled;
                    try { window.Enabled = false; } catch { }
                    if (session.WasVisible) window.Hide();
                }
                try { doc.Window.Focus(); } catch { }
                try { editor.WriteMessage("\n"); } catch { }
                if (window != null && !window.IsDisposed)
                {
                    // The interaction object is kept so EndPrompt can dispose it; if it cannot be
                    // started the prompt goes on without it.
                    try { session.Interaction = editor.StartUserInteraction(window); }
                    catch { session.Interaction = null; }
                }
                return session;
            }
            catch
            {
                _promptBusy = false;
                RestorePromptOwner(session);
                throw;
            }
        }

        /// <summary>
        /// Normally receives the PromptSession from BeginPrompt, but also handles a Control, any
        /// IDisposable, or an object with an End method found by reflection. The busy flag is
        /// cleared in finally whichever path runs.
        /// </summary>
        private void EndPrompt(object interaction)
        {
            try
            {
                PromptSession session = interaction as PromptSession;
                if (session != null)
                {
                    if (session.Interaction != null)
                    {
                        // The interaction is disposed before the owner window is restored.
                        try { session.Interaction.Dispose(); } catch { }
                        session.Interaction = null;
                    }
                    RestorePromptOwner(session);
                    return;
                }
                Control window = interaction as Control;
                if (window != null)
                {
                    if (!window.IsDisposed)
                    {
                        try { window.Enabled = true; } catch { }
                        window.Show();
                    }
                    return;
                }
                IDisposable disposable = interaction as IDisposable;
                if (disposable != null) { disposable.Dispose(); return; }
                if (interaction != null)
                {
                    MethodInfo method = interaction.GetType().GetMethod("End");
                    if (method != null) method.Invoke(interaction, null);
                }
            }
            finally { _promptBusy = false; }
        }

        /// <summary>
        /// Puts back the saved enabled state; the window is shown and activated only if it was
        /// visible when the pick began.
        /// </summary>
        private static void RestorePromptOwner(PromptSession session)
        {
            if (session == null) return;
            Control window = session.Owner;
            if (window == null || window.IsDisposed) return;
            try { window.Enabled = session.WasEnabled; } catch { }
            if (session.WasVisible)
            {
                try
                {
                    window.Show();
                    Form form = window as Form;
                    if (form != null) form.Activate();
                }
                catch { }
            }
        }

        /// <summary>
        /// State saved by BeginPrompt; WasEnabled starts true, so a window whose state was never
        /// recorded is enabled again on restore.
        /// </summary>
        private sealed class PromptSession
        {
            public Control Owner;
            public bool WasVisible;
            public bool WasEnabled = true;
            public IDisposable Interaction;
        }
    }
}
