// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): the executable's entry point.
using System;
using System.IO;

namespace AcadLt
{
    internal static class Program
    {
        /// <summary>
        /// AcadLt.exe [drawing...]: main window, the drawings, then the plug-in (ACADLT_PLUGIN or JalvoNia.Acad.dll beside
        /// the exe; loaded after the drawings, as AutoCAD loads plug-ins with a drawing open, so its messages show), message loop.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            var window = new HostWindow();
            Host.MainWindow = window;
            foreach (string drawing in args)
            {
                try
                {
                    Host.Open(drawing);
                }
                catch (System.Exception ex)
                {
                    Host.Write("\nCannot open " + drawing + ": " + ex.Message);
                }
            }
            string plugin = Environment.GetEnvironmentVariable("ACADLT_PLUGIN");
            if (string.IsNullOrEmpty(plugin))
                plugin = Path.Combine(Host.ExeDir, "JalvoNia.Acad.dll");
            if (File.Exists(plugin))
                Host.LoadPlugin(plugin);
            else
                Host.Write("\nPlug-in not found: " + plugin);
            System.Windows.Forms.Application.Run(window);
            return 0;
        }
    }
}
