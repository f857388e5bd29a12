// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): the host's command line, input and plug-in loading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadLt
{
    /// <summary>
    /// The host side: loads the plug-in, opens drawings, runs typed input (commands, SCRIPT, -PLOT, LISP,
    /// system variables) and answers prompts from queued answers, typed input or the main window's command line.
    /// </summary>
    public static class Host
    {
        /// <summary>Value of the PROGRAM system variable.</summary>
        public static string Program = "acadlt";
        /// <summary>Value of Core.Application.Version.</summary>
        public static System.Version Version = new System.Version(26, 0);
        /// <summary>The main window; set by HostWindow. Prompts wait for its command line when nothing is queued.</summary>
        public static Form MainWindow;

        private static readonly StringBuilder _history = new StringBuilder();
        private static readonly Queue<string> _answers = new Queue<string>();
        private static readonly StringBuilder _typed = new StringBuilder();
        private static readonly Dictionary<string, MethodInfo> _commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();
        private static string _script;
        private static int _scriptPos;
        private static string _root;
        private static bool _processing;
        private static bool _inIdle;
        internal static int CommandDepth;
        internal static int Prompting;

        public static event Action<string> Written;

        /// <summary>Everything written by Editor.WriteMessage, prompt texts and echoed answers.</summary>
        public static string History
        {
            get { return _history.ToString(); }
        }

        /// <summary>Roamable/local root folder: ACADLT_ROOT or &lt;exe dir&gt;/acadlt-root.</summary>
        public static string RootFolder
        {
            get
            {
                if (_root == null)
                {
                    string env = Environment.GetEnvironmentVariable("ACADLT_ROOT");
                    _root = Path.GetFullPath(string.IsNullOrEmpty(env) ? Path.Combine(ExeDir, "acadlt-root") : env);
                }
                return _root;
            }
            set { _root = value; }
        }

        internal static string ExeDir
        {
            get { return Path.GetDirectoryName(typeof(Host).Assembly.Location); }
        }

        internal static bool ScriptActive
        {
            get { return _script != null; }
        }

        public static void Write(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            _history.Append(text);
            Action<string> h = Written;
            if (h != null)
                h(text);
        }

        /// <summary>Loads the plug-in, registers its [CommandMethod]s and initialises its IExtensionApplications.</summary>
        public static void LoadPlugin(string dllPath)
        {
            Assembly asm = Assembly.LoadFrom(Path.GetFullPath(dllPath));
            Type[] types;
            try
            {
                types = asm.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types;
            }
            var apps = new List<Type>();
            foreach (Type t in types)
            {
                if (t == null || !t.IsPublic)
                    continue;
                if (typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                    apps.Add(t);
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                {
                    var attr = (CommandMethodAttribute)Attribute.GetCustomAttribute(m, typeof(CommandMethodAttribute));
                    if (attr != null)
                        _commands[attr.GlobalName] = m;
                }
            }
            foreach (Type t in apps)
            {
                try
                {
                    ((IExtensionApplication)Activator.CreateInstance(t)).Initialize();
                }
                catch (System.Exception ex)
                {
                    Write("\n; error loading " + t.FullName + ": " + Inner(ex).Message);
                }
            }
        }

        /// <summary>Opens a drawing (or returns it when already open) and makes it the active document.</summary>
        public static Document Open(string path)
        {
            string full = Path.GetFullPath(path);
            foreach (Document d in CoreApp.DocumentManager)
            {
                if (string.Equals(d.Name, full, StringComparison.OrdinalIgnoreCase))
                {
                    CoreApp.DocumentManager.MdiActiveDocument = d;
                    return d;
                }
            }
            var doc = new Document(DrawingFile.Load(full), full);
            CoreApp.DocumentManager.Add(doc);
            return doc;
        }

        /// <summary>One line as typed on the command line (answers a waiting prompt, or runs a command).</summary>
        public static void Execute(string input)
        {
            input = input ?? string.Empty;
            bool cancel = input.Length > 0 && (input[input.Length - 1] == '\u001b' || input[input.Length - 1] == '\u0003');
            Type(cancel ? input : input + "\n");
            ProcessInput();
        }

        /// <summary>Answers for the next prompts: "x,y", keywords, "" = Enter, "\u001b" or "ESC" = Esc.</summary>
        public static void QueueInput(params string[] answers)
        {
            foreach (string a in answers)
                _answers.Enqueue(a ?? string.Empty);
        }

        /// <summary>Runs queued typed input, then raises Application.Idle, idleRounds times.</summary>
        public static void Pump(int idleRounds)
        {
            for (int i = 0; i < idleRounds; i++)
            {
                ProcessInput();
                if (CommandDepth > 0 || Prompting > 0 || _processing || _inIdle)
                    return;
                _inIdle = true;
                try
                {
                    CoreApp.RaiseIdle();
                }
                finally
                {
                    _inIdle = false;
                }
            }
        }

        /// <summary>Adds text to the typed-input stream (SendStringToExecute).</summary>
        internal static void Type(string text)
        {
            _typed.Append(text);
        }

        internal static void RunScript(string text)
        {
            _script = text;
            _scriptPos = 0;
        }

        /// <summary>Runs complete typed input at the command prompt; does nothing while a command runs.</summary>
        internal static void ProcessInput()
        {
            if (CommandDepth > 0 || Prompting > 0 || _processing)
                return;
            _processing = true;
            try
            {
                string token;
                while (TryReadToken(false, out token))
                {
                    if (token == "\u001b")
                    {
                        if (_script != null)
                            Write("\n*Cancel*");
                        _script = null;
                        continue;
                    }
                    if (token.Trim().Length > 0)
                        RunToken(token.Trim());
                    // A script runs one command per turn of the message loop: timers, Idle and clicks run between.
                    if (_script != null)
                        break;
                }
            }
            finally
            {
                _processing = false;
            }
        }

        /// <summary>
        /// Reads the answer to a prompt: typed input (script or command line) already there, else the next
        /// queued answer, else waits for the main window's command line, else Esc. Returns "\u001b" for Esc.
        /// </summary>
        internal static string ReadAnswer(string prompt, bool allowSpaces)
        {
            Write(prompt);
            string t;
            Prompting++;
            try
            {
                while (!TryReadToken(allowSpaces, out t))
                {
                    if (_answers.Count > 0)
                    {
                        t = _answers.Dequeue();
                        if (string.Equals(t, "ESC", StringComparison.OrdinalIgnoreCase) || t == "\u0003")
                            t = "\u001b";
                        break;
                    }
                    Form w = MainWindow;
                    if (w == null || w.IsDisposed)
                    {
                        t = "\u001b";
                        break;
                    }
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                }
            }
            finally
            {
                Prompting--;
            }
            Write(t == "\u001b" ? "*Cancel*" : t);
            return t;
        }

        private static bool TryReadToken(bool allowSpaces, out string token)
        {
            // Esc or Ctrl+C typed while a script runs is read before the script's next line.
            if (_script != null && !(_typed.Length > 0 && (_typed[0] == '\u0003' || _typed[0] == '\u001b')))
            {
                int p = Scan(_script, _scriptPos, allowSpaces, true, out token);
                if (p >= 0)
                {
                    _scriptPos = p;
                    if (_scriptPos >= _script.Length)
                        _script = null;
                    return true;
                }
                _script = null;
            }
            string s = _typed.ToString();
            int q = Scan(s, 0, allowSpaces, false, out token);
            if (q < 0)
                return false;
            _typed.Remove(0, q);
            return true;
        }

        /// <summary>
        /// Scans one token: Ctrl+C/Esc, a balanced LISP expression, a quoted string, or text up to newline
        /// (or space when spaces are not allowed). Returns the position after it, or -1 when incomplete.
        /// </summary>
        private static int Scan(string s, int pos, bool allowSpaces, bool endTerminates, out string token)
        {
            token = null;
            while (pos < s.Length && s[pos] == '\r')
                pos++;
            if (pos >= s.Length)
                return -1;
            char c = s[pos];
            if (c == '\u0003' || c == '\u001b')
            {
                token = "\u001b";
                return pos + 1;
            }
            var sb = new StringBuilder();
            int i = pos;
            if (c == '"')
            {
                int j = s.IndexOf('"', pos + 1);
                if (j < 0 && !endTerminates)
                    return -1;
                token = j < 0 ? s.Substring(pos + 1) : s.Substring(pos + 1, j - pos - 1);
                return SkipTerminator(s, j < 0 ? s.Length : j + 1);
            }
            if (c == '(')
            {
                int depth = 0;
                bool inStr = false;
                for (; i < s.Length; i++)
                {
                    char ch = s[i];
                    if (inStr)
                    {
                        if (ch == '\\')
                            i++;
                        else if (ch == '"')
                            inStr = false;
                    }
                    else if (ch == '"')
                        inStr = true;
                    else if (ch == '(')
                        depth++;
                    else if (ch == ')' && --depth == 0)
                        break;
                }
                if (i >= s.Length && !endTerminates)
                    return -1;
                i = Math.Min(i + 1, s.Length);
                token = s.Substring(pos, i - pos);
                return SkipTerminator(s, i);
            }
            for (; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '\u0003' || ch == '\u001b')
                {
                    token = "\u001b";
                    return i + 1;
                }
                if (ch == '\n' || (ch == ' ' && !allowSpaces))
                {
                    token = sb.ToString();
                    return i + 1;
                }
                if (ch != '\r')
                    sb.Append(ch);
            }
            if (!endTerminates)
                return -1;
            token = sb.ToString();
            return i;
        }

        private static int SkipTerminator(string s, int i)
        {
            if (i < s.Length && s[i] == '\r')
                i++;
            if (i < s.Length && (s[i] == ' ' || s[i] == '\n'))
                i++;
            return i;
        }

        /// <summary>Runs one command-prompt token: LISP, a plug-in command, a built-in, a system variable or an unknown name.</summary>
        private static void RunToken(string name)
        {
            Write("\nCommand: " + name);
            if (name.StartsWith("("))
            {
                Lisp.Depth++;
                try
                {
                    Lisp.Run(name);
                }
                finally
                {
                    Lisp.Depth--;
                }
                return;
            }
            MethodInfo m;
            if (_commands.TryGetValue(name, out m))
            {
                RunCommand(() =>
                {
                    object target = null;
                    if (!m.IsStatic && !_instances.TryGetValue(m.DeclaringType, out target))
                        _instances[m.DeclaringType] = target = Activator.CreateInstance(m.DeclaringType);
                    m.Invoke(target, null);
                });
                return;
            }
            string bare = name.TrimStart('_', '.').ToUpperInvariant();
            if (bare == "SCRIPT")
                RunCommand(Script.ScriptCommand);
            else if (bare == "-PLOT")
                RunCommand(Script.PlotCommand);
            else if (SysVars.IsKnown(bare))
                RunCommand(() => SysVars.Prompt(bare));
            else
            {
                Document doc = CoreApp.DocumentManager.MdiActiveDocument;
                Write("\nUnknown command \"" + name.ToUpperInvariant() + "\".  Press F1 for help.");
                if (doc != null)
                    RunCommand(() => doc.RaiseUnknownCommand(name.ToUpperInvariant()));
            }
        }

        private static void RunCommand(Action body)
        {
            CommandDepth++;
            try
            {
                body();
            }
            catch (System.Exception ex)
            {
                Write("\n; error: " + Inner(ex).Message);
            }
            finally
            {
                CommandDepth--;
            }
        }

        private static System.Exception Inner(System.Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }
    }
}
