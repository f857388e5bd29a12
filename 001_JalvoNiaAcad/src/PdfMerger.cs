/*
 * Combines PDF files into one document with a bookmark for each source, splits a PDF into one file
 * per page, and polls output files until they look complete. Merge copies each usable input to a
 * temporary snapshot, and MergeCore imports pages from those snapshots with retries. The snapshots
 * are deleted afterwards. The readiness checks need a minimum size and a size that stays the same
 * across short sleeps, then either a page count through HasPages or leading signature bytes
 * through HasMagic. The wait methods loop until a deadline, pumping Windows Forms messages between
 * 200 ms sleeps, so they block the thread that calls them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalvoNia.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace JalvoNia.Acad
{
    internal static class PdfMerger
    {
        /// <summary>
        /// Titles line up with files by index; a missing or null title falls back to a file name in
        /// MergeCore. Returns without doing anything for null or empty input, and throws
        /// InvalidOperationException when every merge attempt fails.
        /// </summary>
        public static void Merge(IList<string> files, IList<string> titles, string output)
        {
            if (files == null || files.Count == 0) return;
            Directory.CreateDirectory(Path.GetDirectoryName(output));

            List<string> snaps = new List<string>();
            List<string> snapTitles = new List<string>();
            List<string> skipped = new List<string>();
            try
            {
                for (int i = 0; i < files.Count; i++)
                {
                    string f = files[i];
                    // A blank path, a missing file or one under 64 bytes is recorded with a reason
                    // instead of stopping the merge.
                    if (TextUtil.IsBlank(f) || !File.Exists(f) || new FileInfo(f).Length < 64)
                    {
                        skipped.Add(TextUtil.IsBlank(f) ? "(空路径)" : Path.GetFileName(f));
                        continue;
                    }
                    // Each input is copied to a uniquely named temp file, so merging reads a fixed
                    // snapshot even while the source is still being written.
                    string snap = Path.Combine(Path.GetTempPath(),
                        "ds_merge_" + Guid.NewGuid().ToString("N") + ".pdf");
                    if (!TryCopyForMerge(f, snap, 10))
                    {
                        skipped.Add(Path.GetFileName(f) + "(占用/无法复制)");
                        continue;
                    }
                    snaps.Add(snap);
                    // Titles are kept parallel to snaps, not files, so a skipped file moves later
                    // titles along with their snapshots. For example, if files[1] is skipped,
                    // titles[2] lands at snapTitles[1] next to snaps[1].
                    snapTitles.Add((titles != null && i < titles.Count) ? titles[i] : null);
                }

                Exception last = null;
                // Up to four attempts, 500 ms apart. last is cleared on success, so only a failure
                // of all four is reported.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    try
                    {
                        MergeCore(snaps, snapTitles, output);
                        last = null;
                        break;
                    }
                    catch (Exception ex)
                    {
                        last = ex;
                        System.Threading.Thread.Sleep(500);
                    }
                }
                // When every input was skipped, snaps is empty and MergeCore's own no-pages error
                // ends up here, with the skipped list added to the message.
                if (last != null)
                {
                    string skipMsg = skipped.Count > 0
                        ? "；缺失/无效: " + string.Join(", ", skipped.ToArray()) : string.Empty;
                    throw new InvalidOperationException(
                        "合并 PDF 失败: " + last.Message + skipMsg, last);
                }
                if (skipped.Count > 0 && snaps.Count == 0)
                    throw new InvalidOperationException(
                        "没有可合并的 PDF 页面。" + string.Join(", ", skipped.ToArray()));
            }
            finally
            {
                // Snapshots are deleted whether the merge succeeded or threw. Delete errors are
                // swallowed so cleanup never replaces the exception being thrown.
                for (int i = 0; i < snaps.Count; i++)
                {
                    try { File.Delete(snaps[i]); } catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Opens each file in import mode and appends all of its pages, bookmarking the first page
        /// of each source. Opened sources are disposed only after Save, in the finally block.
        /// </summary>
        private static void MergeCore(IList<string> files, IList<string> titles, string output)
        {
            PdfDocument merged = new PdfDocument();
            List<PdfDocument> sources = new List<PdfDocument>();
            int added = 0;
            try
            {
                for (int i = 0; i < files.Count; i++)
                {
                    if (!File.Exists(files[i]) || new FileInfo(files[i]).Length < 64)
                        continue;
                    PdfDocument src = PdfReader.Open(files[i], PdfDocumentOpenMode.Import);
                    sources.Add(src);
                    // A source with no pages adds nothing and gets no bookmark.
                    if (src.PageCount <= 0) continue;
                    for (int p = 0; p < src.PageCount; p++)
                    {
                        PdfPage page = merged.AddPage(src.Pages[p]);
                        added++;
                        if (p == 0)
                        {
                            // Merge passes snapshot paths here, so a missing title gives the temp
                            // name, such as "ds_merge_" followed by 32 hex digits, rather than the
                            // original file name.
                            string label = titles != null && i < titles.Count && !string.IsNullOrEmpty(titles[i])
                                ? titles[i] : Path.GetFileNameWithoutExtension(files[i]);
                            // A failed bookmark is ignored so the page still stays in the output.
                            try { merged.Outlines.Add(label, page, true); } catch (Exception) { }
                        }
                    }
                }
                // Throwing here when nothing was added makes Merge count this attempt as a failure
                // and retry it.
                if (added <= 0)
                    throw new InvalidOperationException("没有可合并的 PDF 页面。单页可能打印失败或文件为空，请先检查单页 PDF。");
                merged.Save(output);
            }
            finally
            {
                for (int i = 0; i < sources.Count; i++) sources[i].Dispose();
                merged.Dispose();
            }
        }

        /// <summary>
        /// Copies with overwrite; a try counts only if the copy is at least 64 bytes. Each failed
        /// try sleeps 250 ms, so tries = 10 gives up after about 2.5 s of sleeping.
        /// </summary>
        private static bool TryCopyForMerge(string source, string dest, int tries)
        {
            for (int i = 0; i < tries; i++)
            {
                try
                {
                    File.Copy(source, dest, true);
                    if (File.Exists(dest) && new FileInfo(dest).Length >= 64) return true;
                }
                catch (Exception) { }
                System.Threading.Thread.Sleep(250);
            }
            return false;
        }

        /// <summary>
        /// Any exception, such as a damaged or locked file, gives false instead of propagating.
        /// </summary>
        public static bool HasPages(string path)
        {
            try
            {
                if (TextUtil.IsBlank(path) || !File.Exists(path)) return false;
                if (new FileInfo(path).Length < 64) return false;
                using (PdfDocument d = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                    return d.PageCount > 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Needs at least 500 bytes and a last write no more than 1 s before notBeforeUtc. A write
        /// 0.5 s before passes, while one 1.2 s before is treated as a stale earlier file. The size
        /// must then hold across two 500 ms sleeps, so a file that gets this far costs at least 1
        /// s.
        /// </summary>
        public static bool IsLtPlotPdfReady(string path, DateTime notBeforeUtc)
        {
            try
            {
                if (TextUtil.IsBlank(path) || !File.Exists(path))
                    return false;
                FileInfo fi = new FileInfo(path);
                fi.Refresh();
                if (fi.Length < 500)
                    return false;
                if (fi.LastWriteTimeUtc + TimeSpan.FromSeconds(1) < notBeforeUtc)
                    return false;
                long size1 = fi.Length;
                System.Threading.Thread.Sleep(500);
                fi.Refresh();
                if (!fi.Exists || fi.Length != size1 || fi.Length < 500)
                    return false;
                System.Threading.Thread.Sleep(500);
                fi.Refresh();
                if (!fi.Exists || fi.Length != size1 || fi.Length < 500)
                    return false;
                return HasPages(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool WaitForPages(string path, int maxMs)
        {
            return WaitForPageCount(path, 1, maxMs);
        }

        /// <summary>
        /// PDF formats wait on the page count. Other formats poll IsOutputReady, which sleeps 150
        /// ms on its own, plus 200 ms between polls. A negative maxMs still allows one check.
        /// </summary>
        public static bool WaitForOutputReady(string path, FileOutputFormat format, int maxMs)
        {
            if (FileOutputDevices.NeedsPdfPageCheck(format))
                return WaitForPages(path, maxMs);
            if (maxMs < 0)
                maxMs = 0;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(maxMs);
            while (true)
            {
                if (IsOutputReady(path, format))
                    return true;
                if (DateTime.UtcNow >= deadline)
                    return false;
                // DoEvents keeps a UI thread responsive during the wait; its exceptions are
                // ignored.
                try { System.Windows.Forms.Application.DoEvents(); }
                catch (Exception) { }
                System.Threading.Thread.Sleep(200);
            }
        }

        public static bool IsOutputReady(string path, FileOutputFormat format)
        {
            try
            {
                if (TextUtil.IsBlank(path) || !File.Exists(path)) return false;
                FileInfo fi = new FileInfo(path);
                fi.Refresh();
                // Raster images may be as small as 64 bytes; other formats need 200.
                long minLen = FileOutputDevices.IsRasterImage(format) ? 64 : 200;
                if (fi.Length < minLen) return false;
                long size1 = fi.Length;
                System.Threading.Thread.Sleep(150);
                fi.Refresh();
                if (!fi.Exists || fi.Length != size1) return false;
                // After the stable-size check, each known format gets a content check. Formats not
                // listed pass on size alone.
                if (FileOutputDevices.NeedsPdfPageCheck(format))
                    return HasPages(path);
                if (format == FileOutputFormat.Jpg)
                    return HasMagic(path, new byte[] { 0xFF, 0xD8, 0xFF });
                if (format == FileOutputFormat.Png)
                    return HasMagic(path, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
                // Dwf output is accepted with either of the two leading signatures.
                if (format == FileOutputFormat.Dwf)
                    return HasMagic(path, new byte[] { 0x28, 0x44, 0x57, 0x46 })
                        || HasMagic(path, new byte[] { 0x50, 0x4B, 0x03, 0x04 });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string OutputFailStatus(FileOutputFormat format)
        {
            if (FileOutputDevices.NeedsPdfPageCheck(format))
                return "PDF 无页面";
            return FileOutputDevices.DisplayName(format) + " 未生成";
        }

        /// <summary>
        /// Opening with FileShare.ReadWrite lets the file be read while another process still holds
        /// it open for writing. A single short Read counts as a mismatch.
        /// </summary>
        private static bool HasMagic(string path, byte[] magic)
        {
            if (magic == null || magic.Length == 0) return false;
            using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (fs.Length < magic.Length) return false;
                byte[] buf = new byte[magic.Length];
                int n = fs.Read(buf, 0, buf.Length);
                if (n < magic.Length) return false;
                for (int i = 0; i < magic.Length; i++)
                    if (buf[i] != magic[i]) return false;
                return true;
            }
        }

        public static bool WaitForPageCount(string path, int minPages, int maxMs)
        {
            // Clamping means at least one check always runs. With maxMs = 0 the file is checked
            // once and the result returned.
            if (minPages < 1) minPages = 1;
            if (maxMs < 0) maxMs = 0;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(maxMs);
            while (true)
            {
                if (PageCount(path) >= minPages) return true;
                if (DateTime.UtcNow >= deadline) return false;
                try { System.Windows.Forms.Application.DoEvents(); }
                catch (Exception) { }
                System.Threading.Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Returns 0 for a blank, missing, under-64-byte or unreadable file, so callers can't tell
        /// these cases apart from an empty PDF.
        /// </summary>
        public static int PageCount(string path)
        {
            try
            {
                if (TextUtil.IsBlank(path) || !File.Exists(path)) return 0;
                if (new FileInfo(path).Length < 64) return 0;
                using (PdfDocument d = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                    return d.PageCount;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Writes page i to outputs[i]. Extra pages or extra paths are ignored; for example, 5
        /// pages and 3 paths writes pages 1 to 3. A blank entry skips its page without shifting the
        /// rest. Open and save errors are not caught here.
        /// </summary>
        public static void SplitPages(string sourcePath, IList<string> outputs)
        {
            if (TextUtil.IsBlank(sourcePath) || outputs == null || outputs.Count == 0)
                return;
            using (PdfDocument src = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Import))
            {
                int n = Math.Min(src.PageCount, outputs.Count);
                for (int i = 0; i < n; i++)
                {
                    string dest = outputs[i];
                    if (TextUtil.IsBlank(dest)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    using (PdfDocument one = new PdfDocument())
                    {
                        one.AddPage(src.Pages[i]);
                        one.Save(dest);
                    }
                }
            }
        }
    }
}
