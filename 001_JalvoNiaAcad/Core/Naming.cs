using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JalvoNia.Core
{
    /// <summary>Output folders and file names.</summary>
    public static class Naming
    {
        private const string WindowsInvalid = "<>:\"/\\|?*";

        /// <summary>
        /// The output folder: CustomDirectory for Custom (blank falls back to the drawing's folder),
        /// Documents or Desktop, else the folder of sourceFile; Documents when that is unknown.
        /// </summary>
        public static string ResolveDirectory(PlotScheme scheme, string sourceFile)
        {
            DirectoryPreset preset = scheme != null ? scheme.DirectoryPreset : DirectoryPreset.DrawingFolder;
            if (preset == DirectoryPreset.Custom && !TextUtil.IsBlank(scheme.CustomDirectory)) return scheme.CustomDirectory.Trim();
            if (preset == DirectoryPreset.Desktop) return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (preset != DirectoryPreset.Documents)
            {
                string dir = DirectoryOf(sourceFile);
                if (!TextUtil.IsBlank(dir)) return dir;
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// A file-name-safe base name: characters Windows forbids in names and control characters
        /// become '_', white space is collapsed, trailing dots and spaces go. Blank gives "未命名".
        /// </summary>
        public static string Sanitize(string fileNameWithoutExt)
        {
            if (TextUtil.IsBlank(fileNameWithoutExt)) return "未命名";
            var sb = new StringBuilder();
            foreach (char c in fileNameWithoutExt.Trim())
            {
                if (c < 32 || WindowsInvalid.IndexOf(c) >= 0) sb.Append('_');
                else if (char.IsWhiteSpace(c)) { if (sb.Length == 0 || sb[sb.Length - 1] != ' ') sb.Append(' '); }
                else sb.Append(c);
            }
            string s = sb.ToString().TrimEnd('.', ' ');
            if (s.Length > 120) s = s.Substring(0, 120).TrimEnd('.', ' ');
            return s.Length == 0 ? "未命名" : s;
        }

        /// <summary>
        /// Gives every sheet its OutputName and OutputPath, and its ScaleDenominator from the
        /// scheme's Scale (see PlotScheme.SheetScaleDenominator; whole-layout sheets are left alone).
        /// Name: NamePattern with {num} {name} {file} {layout} {index} filled, or "file_01" when
        /// that is blank, sanitized, plus the format's extension; folder from ResolveDirectory.
        /// Names already given in this call get " (2)", " (3)" …; with ConflictPolicy.Rename so do
        /// names of files that already exist.
        /// </summary>
        public static void Assign(IList<PlotSheet> sheets, PlotScheme scheme)
        {
            if (sheets == null) return;
            if (scheme == null) scheme = new PlotScheme();
            string ext = FileOutputDevices.Extension(FileOutputDevices.FormatOf(scheme));
            var used = new Dictionary<string, bool>();
            for (int i = 0; i < sheets.Count; i++)
            {
                PlotSheet sheet = sheets[i];
                if (sheet == null) continue;
                if (!sheet.IsLayoutSheet) sheet.ScaleDenominator = SheetDenominator(sheet, scheme);
                int seq = sheet.Sequence > 0 ? sheet.Sequence : i + 1;
                string file = FileBaseName(sheet.SourceFile);
                string baseName = Fill(scheme.NamePattern, sheet, file, seq);
                if (TextUtil.IsBlank(baseName)) baseName = (TextUtil.IsBlank(file) ? "图纸" : file) + "_" + seq.ToString("00");
                baseName = Sanitize(baseName);
                string dir = ResolveDirectory(scheme, sheet.SourceFile);
                string name = baseName + ext;
                string path = Combine(dir, name);
                for (int n = 2; used.ContainsKey(PathGuard.Key(path))
                    || (scheme.Conflict == ConflictPolicy.Rename && Exists(path)); n++)
                {
                    name = baseName + " (" + n + ")" + ext;
                    path = Combine(dir, name);
                }
                used[PathGuard.Key(path)] = true;
                sheet.OutputName = name;
                sheet.OutputPath = path;
            }
        }

        /// <summary>The plot scale denominator in drawing units per paper mm: 0 = fit.</summary>
        private static double SheetDenominator(PlotSheet sheet, PlotScheme scheme)
        {
            double factor = scheme.SheetScaleDenominator();
            if (factor <= 0) return 0;
            // Drawing units per millimetre of the frame, so 1:1 plots the frame at its paper size.
            double unitsPerMm = sheet.WidthMm > 0 && sheet.WorldWidth > 0 ? sheet.WorldWidth / sheet.WidthMm : 1.0;
            return factor * unitsPerMm;
        }

        private static string Fill(string pattern, PlotSheet sheet, string file, int seq)
        {
            if (TextUtil.IsBlank(pattern)) pattern = "{num}_{name}";
            string s = pattern
                .Replace("{num}", sheet.DrawingNumber ?? "")
                .Replace("{name}", sheet.DrawingName ?? "")
                .Replace("{file}", file ?? "")
                .Replace("{layout}", sheet.LayoutName ?? "")
                .Replace("{index}", seq.ToString("00"));
            // Separators left around empty fields are dropped: "_平面图" → "平面图".
            while (s.Contains("__")) s = s.Replace("__", "_");
            while (s.Contains("--")) s = s.Replace("--", "-");
            return s.Trim(' ', '_', '-');
        }

        internal static string DirectoryOf(string path)
        {
            if (TextUtil.IsBlank(path)) return string.Empty;
            int cut = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            if (cut < 0) return string.Empty;
            // "C:\a.dwg" keeps "C:\", "/a.dwg" keeps "/".
            if (cut == 0 || (cut == 2 && path[1] == ':')) return path.Substring(0, cut + 1);
            return path.Substring(0, cut);
        }

        private static string FileBaseName(string path)
        {
            if (TextUtil.IsBlank(path)) return string.Empty;
            string name = path.Substring(Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/')) + 1);
            int dot = name.LastIndexOf('.');
            return dot > 0 ? name.Substring(0, dot) : name;
        }

        /// <summary>Joins with the separator the folder already uses.</summary>
        internal static string Combine(string dir, string name)
        {
            if (TextUtil.IsBlank(dir)) return name;
            char last = dir[dir.Length - 1];
            if (last == '\\' || last == '/') return dir + name;
            char sep = dir.IndexOf('\\') >= 0 && dir.IndexOf('/') < 0 ? '\\' : Path.DirectorySeparatorChar;
            return dir + sep + name;
        }

        private static bool Exists(string path)
        {
            try { return File.Exists(path); }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Checks one output path of a plot run before the sheet is queued.</summary>
    public static class PathGuard
    {
        /// <summary>
        /// Null when the path may be written, else the reason (it becomes the sheet's status).
        /// Rejected: blank, not a full path, characters Windows forbids, longer than 259, the same
        /// path as one accepted before in this run (reserved, ignoring case and separator), or an
        /// existing file that another program holds open. An existing file by itself is fine.
        /// Accepted paths are recorded in reserved.
        /// </summary>
        public static string Reject(string outputPath, Dictionary<string, bool> reserved)
        {
            if (TextUtil.IsBlank(outputPath)) return "输出路径为空";
            string path = outputPath.Trim();
            bool rooted = Path.IsPathRooted(path) || (path.Length > 2 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/'));
            if (!rooted) return "输出路径不完整";
            int cut = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            string name = path.Substring(cut + 1);
            if (TextUtil.IsBlank(name) || name.EndsWith(".") || name.EndsWith(" ")) return "输出文件名无效";
            for (int i = 0; i < path.Length; i++)
            {
                char c = path[i];
                bool drive = i == 1 && c == ':';
                if (c < 32 || (!drive && "<>:\"|?*".IndexOf(c) >= 0)) return "输出路径含非法字符";
            }
            if (path.Length > 259) return "输出路径过长";
            string key = Key(path);
            if (reserved != null && reserved.ContainsKey(key)) return "输出文件重名";
            if (IsLocked(path)) return "输出文件被占用";
            if (reserved != null) reserved[key] = true;
            return null;
        }

        internal static string Key(string path)
        {
            return (path ?? string.Empty).Trim().Replace('/', '\\').ToLowerInvariant();
        }

        private static bool IsLocked(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                return false;
            }
            catch (IOException) { return true; }
            catch (Exception) { return false; }
        }
    }
}
