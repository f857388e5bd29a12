using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using AcadLt;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvoNia.Tests
{
    /// <summary>The plot log the tests hand to the plug-in; errors are kept with an "ERR " prefix.</summary>
    internal sealed class Log : JalvoNia.Core.IPlotLog
    {
        public readonly List<string> Lines = new List<string>();

        public void Info(string message) { Lines.Add(message); }

        public void Error(string message) { Lines.Add("ERR " + message); }
    }

    /// <summary>
    /// Starts the AutoCAD LT stand-in once for the whole run, as AcadLt.exe does: the sample
    /// drawing is opened, then JalvoNia.Acad.dll is loaded from the test folder.
    /// </summary>
    internal static class TestHost
    {
        private static bool _loaded;
        private static Autodesk.AutoCAD.ApplicationServices.Document _sample;

        public static string WorkDir { get; private set; }

        public static void Load()
        {
            if (_loaded)
            {
                // Each test starts with the sample drawing alone, whatever an earlier test left open.
                var others = new List<Autodesk.AutoCAD.ApplicationServices.Document>();
                foreach (Autodesk.AutoCAD.ApplicationServices.Document doc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    if (doc != _sample)
                    {
                        others.Add(doc);
                    }
                }
                others.ForEach(Autodesk.AutoCAD.ApplicationServices.DocumentExtension.CloseAndDiscard);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = _sample;
                return;
            }
            _loaded = true;
            Environment.SetEnvironmentVariable("ACADLT_NO_PREVIEW_WINDOW", "1");
            WorkDir = Path.Combine(Path.GetTempPath(), "jalvonia-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(WorkDir);
            // MainForm keeps its settings under ApplicationData (XDG_CONFIG_HOME under Mono): not the user's.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(WorkDir, "config"));
            Host.RootFolder = Path.Combine(WorkDir, "root");
            _sample = Host.Open(Sample("sample.dwg"));
            Host.LoadPlugin(typeof(JalvoNia.Acad.PluginApp).Assembly.Location);
            // The ribbon is built on Idle, a moment after load.
            for (int i = 0; i < 10; i++)
            {
                Host.Pump(1);
                System.Threading.Thread.Sleep(60);
            }
        }

        /// <summary>A fresh copy of a sample drawing of stubs/samples in the run's folder.</summary>
        public static string Sample(string name)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !Directory.Exists(Path.Combine(dir, "stubs", "samples")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            string target = Path.Combine(WorkDir ?? Path.GetTempPath(), name);
            File.Copy(Path.Combine(dir, "stubs", "samples", name), target, true);
            return target;
        }

        /// <summary>What the history gained while the action ran.</summary>
        public static string Written(Action action)
        {
            int start = Host.History.Length;
            action();
            return Host.History.Substring(start);
        }

        /// <summary>
        /// Runs the action and closes every dialog it shows, modal ones included; returns the
        /// type names and captions of those dialogs in order.
        /// </summary>
        public static List<string> Dialogs(Action action)
        {
            var seen = new List<string>();
            var known = new HashSet<Form>(OpenForms());
            var timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                foreach (Form f in OpenForms())
                {
                    if (known.Contains(f) || !f.Visible)
                    {
                        continue;
                    }
                    known.Add(f);
                    seen.Add(f.GetType().Name + ":" + f.Text);
                    f.Close();
                }
            };
            timer.Start();
            try
            {
                action();
                for (int i = 0; i < 4; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(60);
                }
            }
            finally
            {
                timer.Stop();
                timer.Dispose();
            }
            return seen;
        }

        private static List<Form> OpenForms()
        {
            var list = new List<Form>();
            foreach (Form f in Application.OpenForms)
            {
                list.Add(f);
            }
            return list;
        }
    }
}
