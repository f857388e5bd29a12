// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): the COM-like application object model
// (menus, toolbars, preferences) as plain .NET classes that late binding finds by reflection.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AcadLt.Com
{
    /// <summary>
    /// The application object. Collections are 0-based; <c>Item(index)</c> takes an int or a name.
    /// </summary>
    public sealed class AcadApplication
    {
        static readonly AcadApplication _instance = new AcadApplication();

        /// <summary>Counts changes to the menu bar and its menus; the host window rebuilds its menus when it moves.</summary>
        internal static int Revision;

        readonly MenuBar _menuBar = new MenuBar();
        readonly MenuGroups _menuGroups = new MenuGroups();
        readonly Preferences _preferences = new Preferences();

        AcadApplication()
        {
            // The host's own menu group with its menus, so the menu bar is not empty.
            MenuGroup acad = new MenuGroup("ACAD");
            _menuGroups.List.Add(acad);
            PopupMenu file = acad.Menus.Add("&File");
            file.AddMenuItem(0, "&Script...", "^C^C_SCRIPT ");
            file.AddMenuItem(1, "&Plot...", "^C^C_-PLOT ");
            PopupMenu edit = acad.Menus.Add("&Edit");
            edit.AddMenuItem(0, "&Cancel", "^C^C");
            PopupMenu view = acad.Menus.Add("&View");
            view.AddMenuItem(0, "&Model / Layout (TILEMODE)", "^C^CTILEMODE ");
            _menuBar.List.AddRange(new[] { file, edit, view });
        }

        public static AcadApplication Instance
        {
            get { return _instance; }
        }

        public MenuBar MenuBar
        {
            get { return _menuBar; }
        }

        public MenuGroups MenuGroups
        {
            get { return _menuGroups; }
        }

        public Preferences Preferences
        {
            get { return _preferences; }
        }
    }

    /// <summary>Base of the collections: Count and Item(int or name).</summary>
    public abstract class ComCollection<T> where T : class
    {
        internal readonly List<T> List = new List<T>();

        public int Count
        {
            get { return List.Count; }
        }

        public T Item(object index)
        {
            int i = Find(index);
            if (i < 0)
            {
                throw new ArgumentException("Invalid index: " + index);
            }
            return List[i];
        }

        internal abstract string NameOf(T item);

        /// <summary>Position of an int index or a name (ignoring case), or -1.</summary>
        internal int Find(object index)
        {
            string name = index as string;
            if (name != null)
            {
                for (int k = 0; k < List.Count; k++)
                {
                    if (string.Compare(NameOf(List[k]), name, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return k;
                    }
                }
                return -1;
            }
            int i = Convert.ToInt32(index, CultureInfo.InvariantCulture);
            return i >= 0 && i < List.Count ? i : -1;
        }

        /// <summary>Insert position: an index past the end (or an unknown name) appends.</summary>
        internal int InsertPosition(object index)
        {
            int i = index is string ? Find(index) : Convert.ToInt32(index, CultureInfo.InvariantCulture);
            return i < 0 || i > List.Count ? List.Count : i;
        }

        internal void InsertAt(int i, T item)
        {
            List.Insert(i, item);
            AcadApplication.Revision++;
        }

        internal void Remove(T item)
        {
            if (List.Remove(item))
            {
                AcadApplication.Revision++;
            }
        }
    }

    /// <summary>The pop-up menus shown in the main window's menu bar, in order.</summary>
    public sealed class MenuBar : ComCollection<PopupMenu>
    {
        internal override string NameOf(PopupMenu item)
        {
            return item.Name;
        }
    }

    public sealed class MenuGroups : ComCollection<MenuGroup>
    {
        internal override string NameOf(MenuGroup item)
        {
            return item.Name;
        }
    }

    public sealed class MenuGroup
    {
        readonly Menus _menus = new Menus();
        readonly Toolbars _toolbars = new Toolbars();

        internal MenuGroup(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public Menus Menus
        {
            get { return _menus; }
        }

        public Toolbars Toolbars
        {
            get { return _toolbars; }
        }
    }

    /// <summary>The pop-up menus a group defines, whether or not they are in the menu bar.</summary>
    public sealed class Menus : ComCollection<PopupMenu>
    {
        internal override string NameOf(PopupMenu item)
        {
            return item.Name;
        }

        public PopupMenu Add(string name)
        {
            if (string.IsNullOrEmpty(name) || Find(name) >= 0)
            {
                throw new ArgumentException("Invalid or duplicate menu name: " + name);
            }
            PopupMenu menu = new PopupMenu(name);
            List.Add(menu);
            return menu;
        }
    }

    /// <summary>A pop-up menu: a collection of its items.</summary>
    public sealed class PopupMenu : ComCollection<PopupMenuItem>
    {
        string _name;

        internal PopupMenu(string name)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; AcadApplication.Revision++; }
        }

        public bool OnMenuBar
        {
            get { return AcadApplication.Instance.MenuBar.List.Contains(this); }
        }

        internal override string NameOf(PopupMenuItem item)
        {
            return item.Caption;
        }

        public PopupMenuItem AddMenuItem(object index, string label, string macro)
        {
            PopupMenuItem item = new PopupMenuItem(label, macro, false);
            InsertAt(InsertPosition(index), item);
            return item;
        }

        public PopupMenuItem AddSeparator(object index)
        {
            PopupMenuItem item = new PopupMenuItem(string.Empty, string.Empty, true);
            InsertAt(InsertPosition(index), item);
            return item;
        }

        public void InsertInMenuBar(object index)
        {
            MenuBar bar = AcadApplication.Instance.MenuBar;
            if (!OnMenuBar)
            {
                bar.InsertAt(bar.InsertPosition(index), this);
            }
        }

        public void RemoveFromMenuBar()
        {
            AcadApplication.Instance.MenuBar.Remove(this);
        }
    }

    public sealed class PopupMenuItem
    {
        string _label;

        internal PopupMenuItem(string label, string macro, bool separator)
        {
            _label = label ?? string.Empty;
            Macro = macro ?? string.Empty;
            IsSeparator = separator;
        }

        /// <summary>The text with its mnemonic marks (&amp;).</summary>
        public string Label
        {
            get { return _label; }
            set { _label = value ?? string.Empty; AcadApplication.Revision++; }
        }

        /// <summary>The text as shown: Label without the mnemonic marks.</summary>
        public string Caption
        {
            get { return _label.Replace("&&", "\u0001").Replace("&", string.Empty).Replace("\u0001", "&"); }
        }

        /// <summary>Typed input run when the item is picked, e.g. "^C^CJALVONIA ".</summary>
        public string Macro { get; set; }

        public bool IsSeparator { get; }
    }

    public sealed class Toolbars : ComCollection<Toolbar>
    {
        internal override string NameOf(Toolbar item)
        {
            return item.Name;
        }

        public Toolbar Add(string name)
        {
            Toolbar t = new Toolbar(this, name);
            List.Add(t);
            return t;
        }
    }

    public sealed class Toolbar
    {
        readonly Toolbars _owner;

        internal Toolbar(Toolbars owner, string name)
        {
            _owner = owner;
            Name = name;
            Visible = true;
        }

        public string Name { get; set; }

        public bool Visible { get; set; }

        /// <summary>Removes the toolbar from its group.</summary>
        public void Delete()
        {
            _owner.Remove(this);
        }
    }

    public sealed class Preferences
    {
        readonly PreferencesOutput _output = new PreferencesOutput();

        public PreferencesOutput Output
        {
            get { return _output; }
        }
    }

    public sealed class PreferencesOutput
    {
        readonly PlotStamp _stamp = new PlotStamp();

        /// <summary>The session's plot stamp settings (one object, so a change sticks).</summary>
        public PlotStamp GetPlotStamp()
        {
            return _stamp;
        }
    }

    public sealed class PlotStamp
    {
        /// <summary>Whether plots carry the stamp (drawing name and date) at the page's lower left.</summary>
        public bool On { get; set; }
    }
}
