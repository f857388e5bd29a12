// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): a small AutoLISP evaluator.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadLt
{
    /// <summary>
    /// Evaluates AutoLISP expressions typed at the command line. Only these functions exist: progn, setq, if,
    /// defun, not, getpoint, getcorner, open, write-line, close, strcat, rtos, car, cadr, princ. Points are lists
    /// (x y z); nil is null; Esc at a get- function aborts the expression with "; error: Function cancelled",
    /// or calls the user's *error* function with that message when one is defined.
    /// </summary>
    internal static class Lisp
    {
        internal static int Depth;
        private static readonly Dictionary<string, object> _vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private static readonly object Quiet = new object();

        private sealed class Symbol
        {
            public string Name;
        }

        private sealed class Cancelled : System.Exception
        {
        }

        /// <summary>A function made by defun: (defun name (params / locals) body...).</summary>
        private sealed class Function
        {
            public List<object> Def;
        }

        internal static void Run(string text)
        {
            try
            {
                int pos = 0;
                object result = null;
                while (true)
                {
                    object form = Read(text, ref pos);
                    if (form == null && pos >= text.Length)
                        break;
                    result = Eval(form);
                }
                if (result != Quiet)
                    Host.Write("\n" + Show(result));
            }
            catch (Cancelled)
            {
                Fail("Function cancelled");
            }
            catch (System.Exception ex)
            {
                Fail(ex.Message);
            }
        }

        private static void Fail(string message)
        {
            object handler;
            if (!_vars.TryGetValue("*error*", out handler) || !(handler is Function))
            {
                Host.Write("\n; error: " + message);
                return;
            }
            try
            {
                Apply((Function)handler, new List<object> { message });
            }
            catch (System.Exception ex)
            {
                Host.Write("\n; error: " + ex.Message);
            }
        }

        private static object Apply(Function f, List<object> args)
        {
            var saved = new Dictionary<string, object>();
            bool local = false;
            int n = 0;
            foreach (Symbol p in (List<object>)f.Def[2])
            {
                if (p.Name == "/")
                {
                    local = true;
                    continue;
                }
                object old;
                _vars.TryGetValue(p.Name, out old);
                saved[p.Name] = old;
                // Missing arguments are bound to nil and extra ones are dropped here, where
                // AutoLISP ends a call with too few or too many arguments with an error.
                _vars[p.Name] = local || n >= args.Count ? null : args[n++];
            }
            try
            {
                object r = null;
                for (int i = 3; i < f.Def.Count; i++)
                    r = Eval(f.Def[i]);
                return r;
            }
            finally
            {
                foreach (KeyValuePair<string, object> kv in saved)
                    _vars[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// The reader has no quote ('), no dotted pairs, no ; comments and no octal string escapes,
        /// all of which AutoLISP reads.
        /// </summary>
        private static object Read(string s, ref int pos)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos]))
                pos++;
            if (pos >= s.Length)
                return null;
            char c = s[pos];
            if (c == '(')
            {
                pos++;
                var list = new List<object>();
                while (true)
                {
                    while (pos < s.Length && char.IsWhiteSpace(s[pos]))
                        pos++;
                    if (pos >= s.Length)
                        throw new InvalidOperationException("malformed list on input");
                    if (s[pos] == ')')
                    {
                        pos++;
                        return list;
                    }
                    list.Add(Read(s, ref pos));
                }
            }
            if (c == '"')
            {
                var sb = new StringBuilder();
                for (pos++; pos < s.Length && s[pos] != '"'; pos++)
                {
                    char ch = s[pos];
                    if (ch == '\\' && pos + 1 < s.Length)
                    {
                        ch = s[++pos];
                        ch = ch == 'n' ? '\n' : ch == 't' ? '\t' : ch == 'r' ? '\r' : ch == 'e' ? '\u001b' : ch;
                    }
                    sb.Append(ch);
                }
                pos++;
                return sb.ToString();
            }
            int start = pos;
            while (pos < s.Length && !char.IsWhiteSpace(s[pos]) && s[pos] != '(' && s[pos] != ')' && s[pos] != '"')
                pos++;
            string atom = s.Substring(start, pos - start);
            double d;
            // Every number is read as a double here, where AutoLISP keeps integers and reals as
            // separate types.
            if (double.TryParse(atom, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return d;
            return new Symbol { Name = atom };
        }

        private static object Eval(object form)
        {
            var sym = form as Symbol;
            if (sym != null)
            {
                if (string.Equals(sym.Name, "nil", StringComparison.OrdinalIgnoreCase))
                    return null;
                if (string.Equals(sym.Name, "T", StringComparison.OrdinalIgnoreCase))
                    return true;
                object v;
                return _vars.TryGetValue(sym.Name, out v) ? v : null;
            }
            var list = form as List<object>;
            if (list == null)
                return form;
            if (list.Count == 0)
                return null;
            var head = list[0] as Symbol;
            string fn = head == null ? string.Empty : head.Name.ToLowerInvariant();
            switch (fn)
            {
                case "progn":
                {
                    object r = null;
                    for (int i = 1; i < list.Count; i++)
                        r = Eval(list[i]);
                    return r;
                }
                case "setq":
                {
                    object r = null;
                    for (int i = 1; i + 1 < list.Count; i += 2)
                        _vars[((Symbol)list[i]).Name] = r = Eval(list[i + 1]);
                    return r;
                }
                case "if":
                    return Truthy(Eval(list[1])) ? Eval(list[2]) : (list.Count > 3 ? Eval(list[3]) : null);
                case "defun":
                    _vars[((Symbol)list[1]).Name] = new Function { Def = list };
                    return list[1];
            }
            var args = new List<object>();
            for (int i = 1; i < list.Count; i++)
                args.Add(Eval(list[i]));
            object user;
            if (_vars.TryGetValue(fn, out user) && user is Function)
                return Apply((Function)user, args);
            return Call(fn, args);
        }

        private static object Call(string fn, List<object> a)
        {
            switch (fn)
            {
                case "not":
                    return Truthy(a[0]) ? null : (object)true;
                case "car":
                    // A non-list argument gives nil here, where AutoLISP's car and cadr raise a
                    // bad argument type error.
                    return Items(a[0]).Count > 0 ? Items(a[0])[0] : null;
                case "cadr":
                    return Items(a[0]).Count > 1 ? Items(a[0])[1] : null;
                case "strcat":
                {
                    var sb = new StringBuilder();
                    foreach (object s in a)
                        sb.Append((string)s);
                    return sb.ToString();
                }
                case "rtos":
                {
                    // The mode argument is ignored, so the result is always decimal, and without a
                    // precision 4 places are used, where AutoLISP's rtos takes both defaults from
                    // LUNITS and LUPREC.
                    int prec = a.Count > 2 ? (int)(double)a[2] : 4;
                    return ((double)a[0]).ToString("F" + prec, CultureInfo.InvariantCulture);
                }
                case "getpoint":
                case "getcorner":
                    return GetPoint(fn == "getcorner", a);
                case "open":
                {
                    string mode = ((string)a[1]).ToLowerInvariant();
                    try
                    {
                        if (mode == "r")
                            return new StreamReader((string)a[0]);
                        return new StreamWriter((string)a[0], mode == "a", new UTF8Encoding(false));
                    }
                    catch (IOException)
                    {
                        // Only an IOException gives nil, so other failures such as denied access
                        // become an error here, where AutoLISP's open returns nil whenever the
                        // file cannot be opened.
                        return null;
                    }
                }
                case "write-line":
                {
                    var w = a.Count > 1 ? a[1] as StreamWriter : null;
                    if (w != null)
                        w.WriteLine((string)a[0]);
                    else
                        Host.Write("\n" + a[0]);
                    return a[0];
                }
                case "close":
                    ((IDisposable)a[0]).Dispose();
                    return null;
                case "princ":
                    if (a.Count == 0)
                        return Quiet;
                    if (a.Count > 1 && a[1] is StreamWriter)
                        ((StreamWriter)a[1]).Write(a[0] as string ?? Show(a[0]));
                    else
                        Host.Write(a[0] as string ?? Show(a[0]));
                    return a[0];
            }
            throw new InvalidOperationException("no function definition: " + fn.ToUpperInvariant());
        }

        /// <summary>(getpoint [pt] [msg]) and (getcorner pt [msg]): a UCS point list, nil on Enter.</summary>
        private static object GetPoint(bool corner, List<object> a)
        {
            Document doc = CoreApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
                throw new InvalidOperationException("no active drawing");
            var basePt = a.Count > 0 ? a[0] as List<object> : null;
            string msg = a.Count > 0 ? a[a.Count - 1] as string : null;
            var b = basePt == null ? new Point3d() : new Point3d((double)basePt[0], (double)basePt[1], basePt.Count > 2 ? (double)basePt[2] : 0);
            PromptPointResult r;
            if (corner)
                r = doc.Editor.GetCorner(new PromptCornerOptions(msg ?? string.Empty, b) { AllowNone = true });
            else
                r = doc.Editor.GetPoint(new PromptPointOptions(msg ?? string.Empty) { AllowNone = true, BasePoint = b, UseBasePoint = basePt != null });
            if (r.Status == PromptStatus.Cancel)
                throw new Cancelled();
            if (r.Status != PromptStatus.OK)
                return null;
            return new List<object> { r.Value.X, r.Value.Y, r.Value.Z };
        }

        private static bool Truthy(object v)
        {
            return v != null && !(v is List<object> && ((List<object>)v).Count == 0);
        }

        private static List<object> Items(object v)
        {
            return v as List<object> ?? new List<object>();
        }

        private static string Show(object v)
        {
            if (v == null)
                return "nil";
            if (v is bool)
                return "T";
            if (v is double)
                return ((double)v).ToString("0.######", CultureInfo.InvariantCulture);
            if (v is string)
                return "\"" + v + "\"";
            if (v is Symbol)
                return ((Symbol)v).Name.ToUpperInvariant();
            var list = v as List<object>;
            if (list != null)
            {
                var parts = new List<string>();
                foreach (object o in list)
                    parts.Add(Show(o));
                return "(" + string.Join(" ", parts) + ")";
            }
            return "<" + v.GetType().Name + ">";
        }
    }
}
