using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using JalvoNia.Core;

namespace JalvoNia.Acad
{
    /// <summary>
    /// Reports, for a drawing just opened, each text-style font file the host cannot find, since
    /// such text plots with a substitute font. Each file is reported once per drawing.
    /// </summary>
    internal static class FontAudit
    {
        public static void LogMissing(Document doc, IPlotLog log)
        {
            if (doc == null || log == null)
            {
                return;
            }
            Database db = doc.Database;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                foreach (ObjectId id in table)
                {
                    var style = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    Check(db, doc.Name, style.Name, style.FileName, seen, log);
                    Check(db, doc.Name, style.Name, style.BigFontFileName, seen, log);
                }
                tr.Commit();
            }
        }

        private static void Check(Database db, string drawing, string style, string file, HashSet<string> seen, IPlotLog log)
        {
            if (string.IsNullOrWhiteSpace(file) || !seen.Add(file))
            {
                return;
            }
            try
            {
                if (!string.IsNullOrEmpty(HostApplicationServices.Current.FindFile(file, db, FindFileHint.Default)))
                {
                    return;
                }
            }
            catch (Exception)
            {
                // FindFile throws when the file is nowhere on the support path.
            }
            log.Info("缺少字体 " + file + "（文字样式 " + style + "）: " + System.IO.Path.GetFileName(drawing));
        }
    }
}
