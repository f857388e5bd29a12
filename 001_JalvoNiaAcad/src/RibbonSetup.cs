/*
 * Adds the plugin's pull-down menu, ribbon tab and buttons to AutoCAD and keeps them in place as
 * documents and workspaces change. TryInstall hooks the application events and makes the first
 * menu pass. The events only set shared dirty flags and a retry tick. OnIdle then does the work:
 * it rebuilds the menu through late-bound COM calls in ComLate, removes old toolbars, and installs
 * the ribbon once the tick has passed. Each ribbon button carries a command string in
 * CommandParameter. DsRibbonCommand reads that string and maps it to a Commands.Run call.
 */
using JalvoNia.Core;
using System;
namespace JalvoNia.Acad
{
    internal static class RibbonSetup
    {
        /// <summary>
        /// Set once the product tab has been confirmed on the ribbon. While it stays set, OnIdle
        /// only checks that the tab is still there.
        /// </summary>
        static bool _ribbonReady;
        /// <summary>
        /// This is an Environment.TickCount value before which OnIdle will not touch the ribbon. It
        /// is compared by subtraction, so the check still works when TickCount wraps past
        /// int.MaxValue.
        /// </summary>
        static int _ribbonRetryTick;
        /// <summary>
        /// Makes sure the menu error message is printed once per session, even though a failed menu
        /// pass is retried on every idle.
        /// </summary>
        static bool _menuErrorShown;
        /// <summary>
        /// Both flags start set, so the first idle pass always runs the menu and toolbar work.
        /// </summary>
        static bool _menuDirty = true, _toolbarDirty = true;


        /// <summary>
        /// Events are subscribed before the first menu pass. The menu is marked dirty again after
        /// that pass, so the next idle repeats it whatever the first result was, and the ribbon
        /// waits 300 ms.
        /// </summary>
        public static void TryInstall()
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += OnSystemVariableChanged;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
            try
            {
                // The document manager may not be available, so a failure here is ignored and the
                // other hooks stay in place.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += OnDocumentChanged;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated += OnDocumentChanged;
            }
            catch { }
            EnsureMenu();
            RemoveToolbar();
            _ribbonReady = false;
            _menuDirty = true;
            _ribbonRetryTick = Environment.TickCount + 300;
        }

        /// <summary>
        /// A new or activated document triggers a fresh menu pass, toolbar removal and ribbon check
        /// after 400 ms. Failures from clearing the frame marks are ignored.
        /// </summary>
        static void OnDocumentChanged(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
        {
            _ribbonReady = false;
            _menuDirty = true;
            _toolbarDirty = true;
            _ribbonRetryTick = Environment.TickCount + 400;
            try { AcadSession.ClearFrameMarks(); }
            catch { }
        }

        static void OnSystemVariableChanged(object sender, Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventArgs e)
        {
            if (e == null || e.Name == null)
            {
                return;
            }
            // Switching workspace or toggling the menu bar can rebuild AutoCAD's menus and ribbon,
            // so both are checked again after a delay.
            if (string.Compare(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare(e.Name, "MENUBAR", StringComparison.OrdinalIgnoreCase) == 0)
            {
                _menuDirty = true;
                _ribbonReady = false;
                _ribbonRetryTick = Environment.TickCount + 400;
            }
        }

        static void OnIdle(object sender, EventArgs e)
        {
            LtCommands.Ensure();
            if (_menuDirty)
            {
                // The flag stays set until EnsureMenu succeeds, so a failing menu pass is retried
                // on every idle.
                _menuDirty = !EnsureMenu();
            }
            if (_toolbarDirty)
            {
                RemoveToolbar();
                // Toolbar removal runs once per dirty mark, whatever its result.
                _toolbarDirty = false;
            }
            if (Environment.TickCount - _ribbonRetryTick < 0)
            {
                return;
            }
            Autodesk.Windows.RibbonControl ribbon;
            // The ribbon may not exist yet, or reading it may throw, so OnIdle simply tries again
            // on the next idle.
            try { ribbon = Autodesk.Windows.ComponentManager.Ribbon; }
            catch { return; }
            if (ribbon == null)
            {
                return;
            }
            if (_ribbonReady && HasDsTab(ribbon))
            {
                return;
            }
            try
            {
                InstallRibbon(ribbon);
                _ribbonReady = HasDsTab(ribbon);
                if (!_ribbonReady)
                {
                    // The tab still could not be found after an install, so the check is retried
                    // in 500 ms. An exception instead waits 800 ms and prints its message each
                    // time.
                    _ribbonRetryTick = Environment.TickCount + 500;
                }
            }
            catch (Exception ex)
            {
                _ribbonReady = false;
                _ribbonRetryTick = Environment.TickCount + 800;
                PluginApp.Write("\nJALVONIA 功能区未加载: " + ex.Message + "\n");
            }
        }

        /// <summary>
        /// A tab counts as present when it matches by id or by either product title, so a tab left
        /// under the older title is accepted.
        /// </summary>
        static bool HasDsTab(Autodesk.Windows.RibbonControl ribbon)
        {
            if (ribbon == null)
            {
                return false;
            }
            foreach (Autodesk.Windows.RibbonTab tab in ribbon.Tabs)
            {
                if (tab == null)
                {
                    continue;
                }
                if (tab.Id == "JALVONIA_TAB" || IsProductMenuTitle(tab.Title))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reuses an existing product tab and resets its title and id, which renames an
        /// older-titled tab. The first panel that has a source is reused, so repeated installs do
        /// not add duplicate tabs or panels.
        /// </summary>
        static void InstallRibbon(Autodesk.Windows.RibbonControl ribbon)
        {
            Autodesk.Windows.RibbonTab tab = null;
            foreach (Autodesk.Windows.RibbonTab candidate in ribbon.Tabs)
            {
                if (candidate.Id == "JALVONIA_TAB" || IsProductMenuTitle(candidate.Title))
                {
                    tab = candidate;
                    break;
                }
            }
            if (tab == null)
            {
                tab = new Autodesk.Windows.RibbonTab();
                tab.Title = "迪速批量打印";
                tab.Id = "JALVONIA_TAB";
                ribbon.Tabs.Add(tab);
            }
            tab.Title = "迪速批量打印";
            tab.Id = "JALVONIA_TAB";
            try { tab.IsVisible = true; } catch { }

            Autodesk.Windows.RibbonPanelSource source = null;
            foreach (Autodesk.Windows.RibbonPanel p in tab.Panels)
            {
                if (p.Source != null)
                {
                    source = p.Source;
                    break;
                }
            }
            if (source == null)
            {
                source = new Autodesk.Windows.RibbonPanelSource();
                source.Title = "批量打印";
                source.Id = "JALVONIA_PANEL";
                Autodesk.Windows.RibbonPanel panel = new Autodesk.Windows.RibbonPanel();
                panel.Source = source;
                tab.Panels.Add(panel);
            }
            EnsureRibbonCommand(source, "批量打印", "JALVONIA ");
            EnsureRibbonCommand(source, "识别当前图", "JALVONIASCAN ");
            EnsureRibbonCommand(source, "方案", "JALVONIASET ");
            EnsureRibbonCommand(source, "注册", "JALVONIAREG ");
            EnsureRibbonCommand(source, "关于", "JALVONIAABOUT ");
        }

        /// <summary>
        /// Buttons are matched by their trimmed command, ignoring case, so a second install only
        /// relabels an existing button instead of adding another.
        /// </summary>
        static void EnsureRibbonCommand(
            Autodesk.Windows.RibbonPanelSource source,
            string text,
            string command)
        {
            string key = command == null ? string.Empty : command.Trim();
            foreach (Autodesk.Windows.RibbonItem item in source.Items)
            {
                Autodesk.Windows.RibbonButton b = item as Autodesk.Windows.RibbonButton;
                if (b == null)
                {
                    continue;
                }
                string cp = b.CommandParameter as string;
                if (!string.IsNullOrEmpty(cp) && string.Compare(cp.Trim(), key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    b.Text = text;
                    return;
                }
            }
            source.Items.Add(Button(text, command));
        }

        static Autodesk.Windows.RibbonButton Button(string text, string command)
        {
            Autodesk.Windows.RibbonButton b = new Autodesk.Windows.RibbonButton();
            b.Text = text;
            b.ShowText = true;
            b.Size = Autodesk.Windows.RibbonItemSize.Large;
            b.CommandParameter = command;
            // Each button gets its own handler. That handler reads the command string stored in
            // CommandParameter.
            b.CommandHandler = new DsRibbonCommand();
            return b;

        }

        /// <summary>
        /// Returns true once the product menu is on the menu bar. Returns false when no menu group
        /// exists or a COM call throws, which leaves the menu dirty for another idle pass.
        /// </summary>
        static bool EnsureMenu()
        {
            try
            {
                object app = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                object bar = ComLate.Get(app, "MenuBar");
                int barCount = Convert.ToInt32(ComLate.Get(bar, "Count"));
                bool exists = false;
                for (int i = 0; i < barCount; i++)
                {
                    object item = ComLate.Item(bar, i);
                    string name = Convert.ToString(ComLate.Get(item, "Name"));
                    // A product menu already on the bar is renamed to the current title and filled
                    // in with any missing items, and the pass ends there.
                    if (IsProductMenuTitle(name))
                    {
                        if (name != "迪速批量打印")
                        {
                            try
                            {
                                ComLate.Set(item, "Name", "迪速批量打印");
                            }
                            catch { }
                        }
                        exists = true;
                        EnsureMenuItems(item);
                        return true;
                    }
                    // A menu-bar entry still named "JALVONIA" is taken off and the scan stops.
                    // Control falls through to find or create the product menu and insert it.
                    if (name == "JALVONIA")
                    {
                        try
                        {
                            ComLate.Call(item, "RemoveFromMenuBar");
                            break;
                        }
                        catch
                        {
                            break;
                        }
                    }
                }

                // The count is read again because a removal above shrinks the bar. The menu is
                // then inserted at this count, which is the end of the bar.
                barCount = Convert.ToInt32(ComLate.Get(bar, "Count"));
                object groups = ComLate.Get(app, "MenuGroups");
                object group = FindAcadGroup(groups);
                if (group == null)
                {
                    return false;
                }
                object menus = ComLate.Get(group, "Menus");
                // A menu left in the group under either older name is renamed, so it is reused
                // instead of a second menu being created.
                object legacy = FindMenu(menus, "JALVONIA");
                if (legacy == null)
                {
                    legacy = FindMenu(menus, "CYDATRO");
                }
                if (legacy != null)
                {
                    try
                    {
                        ComLate.Set(legacy, "Name", "迪速批量打印");
                    }
                    catch { }
                }
                object menu = FindMenu(menus, "迪速批量打印");
                if (menu == null)
                {
                    // A new menu gets the first three items here. EnsureMenuItems adds the rest.
                    menu = ComLate.Call(menus, "Add", "迪速批量打印");
                    ComLate.Call(menu, "AddMenuItem", 0, "批量打印", "JALVONIA ");
                    ComLate.Call(menu, "AddMenuItem", 1, "识别当前图", "JALVONIASCAN ");
                    ComLate.Call(menu, "AddMenuItem", 2, "方案", "JALVONIASET ");
                }
                EnsureMenuItems(menu);
                if (!exists)
                {
                    ComLate.Call(menu, "InsertInMenuBar", barCount);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (!_menuErrorShown)
                {
                    _menuErrorShown = true;
                    PluginApp.Write("\nJALVONIA 菜单未加入: " + ex.Message + "\n");
                }
                return false;
            }
        }

        /// <summary>
        /// Only missing captions are appended, so running this again leaves an existing menu as it
        /// is.
        /// </summary>
        static void EnsureMenuItems(object menu)
        {
            if (menu == null)
            {
                return;
            }
            EnsureMenuCaption(menu, "批量打印", "JALVONIA ");
            EnsureMenuCaption(menu, "识别当前图", "JALVONIASCAN ");
            EnsureMenuCaption(menu, "方案", "JALVONIASET ");
            // The separator is added only while the register item is missing, so it comes just
            // before that item and appears once.
            if (!HasMenuCaption(menu, "注册..."))
            {
                try
                {
                    int count = Convert.ToInt32(ComLate.Get(menu, "Count"));
                    ComLate.Call(menu, "AddSeparator", count);
                }
                catch { }
            }
            EnsureMenuCaption(menu, "注册...", "JALVONIAREG ");
            EnsureMenuCaption(menu, "关于...", "JALVONIAABOUT ");
        }

        /// <summary>
        /// Appends at the end of the menu. Exceptions from the COM calls reach the caller.
        /// </summary>
        static void EnsureMenuCaption(object menu, string caption, string macro)
        {
            if (HasMenuCaption(menu, caption))
            {
                return;
            }
            int count = Convert.ToInt32(ComLate.Get(menu, "Count"));
            ComLate.Call(menu, "AddMenuItem", count, caption, macro);
        }

        /// <summary>
        /// The caption is read first, with the label as a fallback. Any COM error counts as not
        /// found, which makes the caller add the item.
        /// </summary>
        static bool HasMenuCaption(object menu, string caption)
        {
            try
            {
                int count = Convert.ToInt32(ComLate.Get(menu, "Count"));
                for (int i = 0; i < count; i++)
                {
                    object item = ComLate.Item(menu, i);
                    string text = Convert.ToString(ComLate.Get(item, "Caption"));
                    if (string.IsNullOrEmpty(text))
                    {
                        text = Convert.ToString(ComLate.Get(item, "Label"));
                    }
                    if (string.Compare(text, caption, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Walks every menu group and deletes toolbars under the current title and both older
        /// names. Any COM error silently stops the rest of the walk.
        /// </summary>
        static void RemoveToolbar()
        {
            try
            {
                object app = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                object groups = ComLate.Get(app, "MenuGroups");
                int count = Convert.ToInt32(ComLate.Get(groups, "Count"));
                for (int i = 0; i < count; i++)
                {
                    object toolbars = ComLate.Get(ComLate.Item(groups, i), "Toolbars");
                    DeleteToolbar(toolbars, "迪速批量打印");
                    DeleteToolbar(toolbars, "CYDATRO");
                    DeleteToolbar(toolbars, "JALVONIA");
                }
            }
            catch { }
        }

        static bool IsProductMenuTitle(string title)
        {
            return title == "迪速批量打印" || title == "CYDATRO";
        }

        /// <summary>
        /// The toolbar is hidden first, and a failure there is ignored. An exception from Delete
        /// goes up to RemoveToolbar.
        /// </summary>
        static void DeleteToolbar(object toolbars, string name)
        {
            object t = FindToolbar(toolbars, name);
            if (t == null)
            {
                return;
            }
            try
            {
                ComLate.Set(t, "Visible", false);
            }
            catch { }
            ComLate.Call(t, "Delete");
        }

        static object FindToolbar(object toolbars, string name)
        {
            int count = Convert.ToInt32(ComLate.Get(toolbars, "Count"));
            for (int i = 0; i < count; i++)
            {
                object toolbar = ComLate.Item(toolbars, i);
                string n = Convert.ToString(ComLate.Get(toolbar, "Name"));
                if (n == name)
                {
                    return toolbar;
                }
            }
            return null;
        }

        /// <summary>
        /// Prefers the group named ACAD, ignoring case, and otherwise uses the first group. Returns
        /// null only when there are no groups.
        /// </summary>
        static object FindAcadGroup(object groups)
        {
            int count = Convert.ToInt32(ComLate.Get(groups, "Count"));
            object first = null;
            for (int i = 0; i < count; i++)
            {
                object group = ComLate.Item(groups, i);
                if (first == null)
                {
                    first = group;
                }
                string name = Convert.ToString(ComLate.Get(group, "Name"));
                if (string.Compare(name, "ACAD", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return group;
                }
            }
            return first;
        }

        /// <summary>
        /// Names must match exactly, including case, and the first match is returned.
        /// </summary>
        static object FindMenu(object menus, string name)
        {
            int count = Convert.ToInt32(ComLate.Get(menus, "Count"));
            for (int i = 0; i < count; i++)
            {
                object menu = ComLate.Item(menus, i);
                string n = Convert.ToString(ComLate.Get(menu, "Name"));
                if (n == name)
                {
                    return menu;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// The button state never changes, so CanExecute is always true and CanExecuteChanged keeps no
    /// handlers.
    /// </summary>
    sealed class DsRibbonCommand : System.Windows.Input.ICommand
    {
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public void Execute(object parameter)
        {
            // The parameter may be the command string itself or the clicked button. For a button,
            // its CommandParameter is used.
            string cmd = parameter as string;
            Autodesk.Windows.RibbonButton btn = parameter as Autodesk.Windows.RibbonButton;
            if (btn != null)
            {
                cmd = btn.CommandParameter as string;
            }
            if (string.IsNullOrEmpty(cmd))
            {
                return;
            }
            // The checks run from the longest names down because "JALVONIA" is a prefix of every
            // other command. For example, "JALVONIASCAN " contains "JALVONIA". The plot command
            // must therefore stay as the final fallback.
            if (cmd.IndexOf("JALVONIASCAN", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Commands.Run("scan");
            }
            else if (cmd.IndexOf("JALVONIASET", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Commands.Run("set");
            }
            else if (cmd.IndexOf("JALVONIAREG", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Commands.Run("reg");
            }
            else if (cmd.IndexOf("JALVONIAABOUT", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Commands.Run("about");
            }
            else
            {
                Commands.Run("plot");
            }
        }
    }
}
