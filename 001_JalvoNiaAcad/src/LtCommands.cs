/*
 * Routes command names that AutoCAD LT does not recognise to plug-in actions. Ensure subscribes to
 * DocumentCreated once and attaches OnUnknown to every open document; documents opened later are
 * hooked through OnDocumentCreated. OnUnknown normalises the typed name and forwards exact matches
 * to Commands.Run. Calling Ensure repeatedly is harmless, because the flag and the document list
 * both block duplicate subscriptions.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;

namespace JalvoNia.Acad
{
    /// <summary>
    /// AutoCAD LT 的命令入口（如 JALVONIA、JALVONIASET）：
    /// 通过 Document.UnknownCommand 识别并转发命令。
    /// </summary>
    internal static class LtCommands
    {
        /// <summary>
        /// Documents that already carry the handler. Hook checks this list, so a document reached
        /// both by Ensure's loop and by DocumentCreated is subscribed only once.
        /// </summary>
        private static readonly List<Document> _docs = new List<Document>();
        private static bool _hooked;

        public static void Ensure()
        {
            if (!_hooked)
            {
                _hooked = true;
                Application.DocumentManager.DocumentCreated += OnDocumentCreated;
            }

            foreach (Document doc in Application.DocumentManager)
                Hook(doc);
        }

        private static void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            if (e != null)
                Hook(e.Document);
        }

        private static void Hook(Document doc)
        {
            if (doc == null || _docs.Contains(doc))
                return;
            _docs.Add(doc);
            doc.UnknownCommand += OnUnknown;
        }

        private static void OnUnknown(object sender, UnknownCommandEventArgs e)
        {
            if (e == null || string.IsNullOrEmpty(e.GlobalCommandName))
                return;

            // Every leading underscore is stripped first, then a single DS_ prefix. For example,
            // __DS_JalvoNiaSet becomes JalvoNiaSet and runs "set". Matching is exact and ignores
            // case, so JALVONIAX or any other name falls through without action.
            string name = e.GlobalCommandName.Trim();
            while (name.StartsWith("_"))
                name = name.Substring(1);
            if (name.StartsWith("DS_", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(3);

            if (string.Compare(name, "JALVONIASCAN", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Commands.Run("scan");
                return;
            }
            if (string.Compare(name, "JALVONIASET", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Commands.Run("set");
                return;
            }
            if (string.Compare(name, "JALVONIAREG", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Commands.Run("reg");
                return;
            }
            if (string.Compare(name, "JALVONIAABOUT", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Commands.Run("about");
                return;
            }
            if (string.Compare(name, "JALVONIA", StringComparison.OrdinalIgnoreCase) == 0)
                Commands.Run("plot");
        }
    }
}
