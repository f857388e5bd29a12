// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): the ribbon model the host window shows.
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Autodesk.Windows
{
    /// <summary>Gives access to the host's single ribbon.</summary>
    public static class ComponentManager
    {
        static readonly RibbonControl _ribbon = new RibbonControl();

        public static RibbonControl Ribbon
        {
            get { return _ribbon; }
        }

        /// <summary>Counts changes to the ribbon (tabs, panels, items, texts); the host window redraws when it moves.</summary>
        internal static int Revision;
    }

    /// <summary>A list that tells the host window when it changes.</summary>
    public sealed class RibbonList<T> : Collection<T>
    {
        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            ComponentManager.Revision++;
        }

        protected override void SetItem(int index, T item)
        {
            base.SetItem(index, item);
            ComponentManager.Revision++;
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            ComponentManager.Revision++;
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            ComponentManager.Revision++;
        }
    }

    public class RibbonControl
    {
        readonly RibbonList<RibbonTab> _tabs = new RibbonList<RibbonTab>();

        public RibbonList<RibbonTab> Tabs
        {
            get { return _tabs; }
        }
    }

    public class RibbonTab
    {
        readonly RibbonList<RibbonPanel> _panels = new RibbonList<RibbonPanel>();
        string _id, _title;
        bool _visible = true;

        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Title
        {
            get { return _title; }
            set { if (_title != value) { _title = value; ComponentManager.Revision++; } }
        }

        public bool IsVisible
        {
            get { return _visible; }
            set { if (_visible != value) { _visible = value; ComponentManager.Revision++; } }
        }

        public RibbonList<RibbonPanel> Panels
        {
            get { return _panels; }
        }
    }

    public class RibbonPanel
    {
        RibbonPanelSource _source;

        public RibbonPanelSource Source
        {
            get { return _source; }
            set { _source = value; ComponentManager.Revision++; }
        }
    }

    public class RibbonPanelSource
    {
        readonly RibbonList<RibbonItem> _items = new RibbonList<RibbonItem>();
        string _title;

        public string Id { get; set; }

        public string Title
        {
            get { return _title; }
            set { if (_title != value) { _title = value; ComponentManager.Revision++; } }
        }

        public RibbonList<RibbonItem> Items
        {
            get { return _items; }
        }
    }

    public enum RibbonItemSize
    {
        Standard,
        Large
    }

    public class RibbonItem
    {
        string _text;

        public string Text
        {
            get { return _text; }
            set { if (_text != value) { _text = value; ComponentManager.Revision++; } }
        }

        public bool ShowText { get; set; }

        public RibbonItemSize Size { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        /// <summary>Passed on to the handler; the host window passes the button itself to Execute.</summary>
        public object CommandParameter { get; set; }

        /// <summary>Run when the button is clicked in the host window.</summary>
        public ICommand CommandHandler { get; set; }
    }
}
