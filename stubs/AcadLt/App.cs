// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): application, documents, system variables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The application object; shares all state with Core.Application.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager
        {
            get { return Core.Application.DocumentManager; }
        }

        public static event EventHandler Idle
        {
            add { Core.Application.Idle += value; }
            remove { Core.Application.Idle -= value; }
        }

        public static object GetSystemVariable(string name)
        {
            return Core.Application.GetSystemVariable(name);
        }

        public static void SetSystemVariable(string name, object value)
        {
            Core.Application.SetSystemVariable(name, value);
        }

        public static object AcadApplication
        {
            get { return AcadLt.Com.AcadApplication.Instance; }
        }

        /// <summary>Shows the form modally, owned by the main window when there is one.</summary>
        public static DialogResult ShowModalDialog(Form form)
        {
            AcadLt.SysVars.Dialogs++;
            try
            {
                Form owner = AcadLt.Host.MainWindow;
                return owner != null && !owner.IsDisposed && owner != form ? form.ShowDialog(owner) : form.ShowDialog();
            }
            finally
            {
                AcadLt.SysVars.Dialogs--;
            }
        }

        public static void ShowModelessDialog(Form form)
        {
            Form owner = AcadLt.Host.MainWindow;
            if (owner != null && !owner.IsDisposed && owner != form)
                form.Show(owner);
            else
                form.Show();
        }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public delegate void UnknownCommandEventHandler(object sender, UnknownCommandEventArgs e);
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; private set; }
    }

    public class UnknownCommandEventArgs : EventArgs
    {
        public UnknownCommandEventArgs(string name)
        {
            GlobalCommandName = name;
        }

        public string GlobalCommandName { get; private set; }
    }

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name, bool changed)
        {
            Name = name;
            Changed = changed;
        }

        public string Name { get; private set; }
        public bool Changed { get; private set; }
    }

    /// <summary>One open drawing.</summary>
    public class Document
    {
        private Editor _editor;
        private Autodesk.AutoCAD.Windows.DocumentWindow _window;
        internal int LockCount;

        internal Document(Database database, string name)
        {
            Database = database;
            Name = name;
        }

        /// <summary>Full path of the drawing file.</summary>
        public string Name { get; private set; }
        public Database Database { get; private set; }

        public Editor Editor
        {
            get { return _editor ?? (_editor = new Editor(this)); }
        }

        public Autodesk.AutoCAD.Windows.DocumentWindow Window
        {
            get { return _window ?? (_window = new Autodesk.AutoCAD.Windows.DocumentWindow(this)); }
        }

        public event UnknownCommandEventHandler UnknownCommand;

        /// <summary>Re-entrant: every lock counts, each Dispose releases one.</summary>
        public DocumentLock LockDocument()
        {
            return new DocumentLock(this);
        }

        /// <summary>Queues the text as typed on the command line; it runs when the host is next idle.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (activate && DocumentManagerRef.MdiActiveDocument != this)
                DocumentManagerRef.MdiActiveDocument = this;
            AcadLt.Host.Type(command ?? string.Empty);
        }

        internal bool RaiseUnknownCommand(string name)
        {
            UnknownCommandEventHandler h = UnknownCommand;
            if (h == null)
                return false;
            h(this, new UnknownCommandEventArgs(name));
            return true;
        }

        private static DocumentCollection DocumentManagerRef
        {
            get { return Core.Application.DocumentManager; }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public static class DocumentExtension
    {
        /// <summary>Closes the drawing without saving.</summary>
        public static void CloseAndDiscard(this Document doc)
        {
            Core.Application.DocumentManager.Close(doc);
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        private Document _doc;

        internal DocumentLock(Document doc)
        {
            _doc = doc;
            doc.LockCount++;
        }

        public void Dispose()
        {
            if (_doc != null)
                _doc.LockCount--;
            _doc = null;
        }
    }

    /// <summary>The open drawings and the active one.</summary>
    public class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _docs = new List<Document>();
        private Document _active;

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;

        public int Count { get { return _docs.Count; } }

        public Document MdiActiveDocument
        {
            get { return _active; }
            set
            {
                if (value == _active || (value != null && !_docs.Contains(value)))
                    return;
                _active = value;
                if (value != null && DocumentActivated != null)
                    DocumentActivated(this, new DocumentCollectionEventArgs(value));
            }
        }

        public Document Open(string fileName, bool forReadOnly)
        {
            return AcadLt.Host.Open(fileName);
        }

        public IEnumerator GetEnumerator()
        {
            return _docs.ToArray().GetEnumerator();
        }

        internal void Add(Document doc)
        {
            _docs.Add(doc);
            if (DocumentCreated != null)
                DocumentCreated(this, new DocumentCollectionEventArgs(doc));
            MdiActiveDocument = doc;
        }

        internal void Close(Document doc)
        {
            if (doc == null || !_docs.Remove(doc))
                return;
            if (_active == doc)
            {
                _active = null;
                MdiActiveDocument = _docs.Count > 0 ? _docs[_docs.Count - 1] : null;
            }
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    /// <summary>The core application object: documents, idle event and system variables.</summary>
    public static class Application
    {
        private static readonly DocumentCollection _docs = new DocumentCollection();
        private static EventHandler _idle;
        private static Autodesk.AutoCAD.Windows.Window _mainWindow;

        public static DocumentCollection DocumentManager
        {
            get { return _docs; }
        }

        public static event EventHandler Idle
        {
            add { _idle += value; }
            remove { _idle -= value; }
        }

        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        public static System.Version Version
        {
            get { return AcadLt.Host.Version; }
        }

        public static Autodesk.AutoCAD.Windows.Window MainWindow
        {
            get { return _mainWindow ?? (_mainWindow = new Autodesk.AutoCAD.Windows.Window()); }
        }

        public static object GetSystemVariable(string name)
        {
            return AcadLt.SysVars.Get(name);
        }

        public static void SetSystemVariable(string name, object value)
        {
            if (AcadLt.SysVars.Set(name, value) && SystemVariableChanged != null)
                SystemVariableChanged(null, new SystemVariableChangedEventArgs(name.ToUpperInvariant(), true));
        }

        public static void UpdateScreen()
        {
            Form w = AcadLt.Host.MainWindow;
            if (w != null && !w.IsDisposed)
                w.Refresh();
        }

        /// <summary>Raises Idle once; each handler is called from a snapshot, so handlers may (un)subscribe.</summary>
        internal static void RaiseIdle()
        {
            EventHandler h = _idle;
            if (h == null)
                return;
            foreach (EventHandler one in h.GetInvocationList())
            {
                try
                {
                    one(null, EventArgs.Empty);
                }
                catch (System.Exception ex)
                {
                    AcadLt.Host.Write("\n; error (Idle): " + ex.Message);
                }
            }
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>The host's main window as the API sees it.</summary>
    public class Window
    {
        public void Focus()
        {
            Form w = AcadLt.Host.MainWindow;
            if (w != null && !w.IsDisposed)
            {
                w.Activate();
                w.Focus();
            }
        }
    }

    /// <summary>The window of one drawing; focusing it activates the drawing.</summary>
    public class DocumentWindow : Window
    {
        private readonly Autodesk.AutoCAD.ApplicationServices.Document _doc;

        internal DocumentWindow(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            _doc = doc;
        }

        public new void Focus()
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = _doc;
            base.Focus();
        }
    }
}
