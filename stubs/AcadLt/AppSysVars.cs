// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): the system variable store.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadLt
{
    /// <summary>
    /// System variables shared by both Application classes. Integer variables are stored as short, as in AutoCAD.
    /// CMDACTIVE, PROGRAM, the root prefixes and the drawing name are computed and read-only.
    /// </summary>
    public static class SysVars
    {
        internal static int Dialogs;

        private static readonly Dictionary<string, object> _vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "FILEDIA", (short)1 }, { "CMDDIA", (short)1 }, { "EXPERT", (short)0 }, { "BACKGROUNDPLOT", (short)2 },
            { "PSTYLEMODE", (short)1 }, { "DBMOD", (short)0 }, { "PDFSHX", (short)1 }, { "PDFINCLUDELAYERS", (short)1 },
            { "TILEMODE", (short)1 }, { "MENUBAR", (short)0 }, { "WSCURRENT", "Drafting & Annotation" },
        };

        private static readonly string[] ReadOnly = { "CMDACTIVE", "PROGRAM", "LOCALROOTPREFIX", "ROAMABLEROOTPREFIX", "ACADVER", "DWGNAME", "DWGPREFIX" };

        internal static bool IsKnown(string name)
        {
            return _vars.ContainsKey(name) || Array.IndexOf(ReadOnly, name.ToUpperInvariant()) >= 0;
        }

        public static object Get(string name)
        {
            Document doc = CoreApp.DocumentManager.MdiActiveDocument;
            switch ((name ?? string.Empty).ToUpperInvariant())
            {
                case "CMDACTIVE":
                    // Only bits 1, 4, 8 and 32 are ever set here. AutoCAD's CMDACTIVE also sets 2
                    // for a transparent command and 64 for an ObjectARX command, so code that
                    // tests those bits never sees them in this stub.
                    return (short)((Host.CommandDepth + Host.Prompting > 0 ? 1 : 0) | (Host.ScriptActive ? 4 : 0) | (Dialogs > 0 ? 8 : 0) | (Lisp.Depth > 0 ? 32 : 0));
                case "PROGRAM":
                    return Host.Program;
                case "LOCALROOTPREFIX":
                case "ROAMABLEROOTPREFIX":
                    return Host.RootFolder + Path.DirectorySeparatorChar;
                case "ACADVER":
                    return Host.Version.ToString(2) + "s";
                case "DWGNAME":
                    return doc == null ? "Drawing1.dwg" : Path.GetFileName(doc.Name);
                case "DWGPREFIX":
                    return doc == null ? string.Empty : Path.GetDirectoryName(doc.Name) + Path.DirectorySeparatorChar;
                case "TILEMODE":
                    if (doc != null)
                        return (short)(doc.Database.TileMode ? 1 : 0);
                    break;
            }
            object v;
            if (name == null || !_vars.TryGetValue(name, out v))
                throw new ArgumentException("Unknown system variable " + name, "name");
            return v;
        }

        /// <summary>Sets a writable variable; returns true when the value changed.</summary>
        public static bool Set(string name, object value)
        {
            object old;
            if (name == null || !_vars.TryGetValue(name, out old))
                throw new ArgumentException((IsKnown(name ?? string.Empty) ? "Read-only" : "Unknown") + " system variable " + name, "name");
            object v = old is short ? (object)Convert.ToInt16(value, System.Globalization.CultureInfo.InvariantCulture) : Convert.ToString(value);
            if (string.Equals(name, "TILEMODE", StringComparison.OrdinalIgnoreCase))
            {
                Document doc = CoreApp.DocumentManager.MdiActiveDocument;
                old = Get(name);
                if (doc != null)
                    doc.Database.TileMode = (short)v != 0;
            }
            _vars[name] = v;
            return !Equals(old, v);
        }

        /// <summary>The system variable typed as a command: asks for the new value.</summary>
        internal static void Prompt(string name)
        {
            object cur = Get(name);
            string ans = Host.ReadAnswer("\nEnter new value for " + name + " <" + cur + ">: ", cur is string);
            if (ans == "\u001b" || ans.Length == 0)
                return;
            try
            {
                CoreApp.SetSystemVariable(name, ans);
            }
            catch (System.Exception ex)
            {
                Host.Write("\n" + ex.Message);
            }
        }
    }
}
