/*
 * Writes six virtual plotter configuration (.pc3) files into the host's roamable Plotters folder.
 * Each one is copied from a bundled template and, where needed, rebound to the highest-numbered
 * matching driver .hdi, searched first under the running install's Drv folders. Ensure runs
 * DeployAll once per process; a failure or a call to EnsureFresh or PrepareForWizard resets the
 * shared _tried flag so the work runs again. An existing .pc3 is kept only if it passes every
 * check in DeployFromTemplate. Otherwise the template's zlib payload is inflated, patched as text
 * and bytes, then re-deflated and re-wrapped by BuildPc3Ver1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using JalvoNia.Core;

namespace JalvoNia.Acad
{
    /// <summary>
    /// 确保 Plotters 根目录中存在 JALVONIA HPGL/EPS/PDF/DWF/JPG/PNG 虚拟绘图机（内置模板 + HDI 注入）
    /// </summary>
    internal static class VirtualPlotterDeploy
    {
        /// <summary>
        /// File names of the deployed configurations; DeployAll passes each one both as the
        /// template name to look up and as the target name under Plotters.
        /// </summary>
        public const string HpglPc3Name = "JALVONIA HPGL.pc3";
        public const string EpsPc3Name = "JALVONIA EPS.pc3";
        public const string PdfPc3Name = "JALVONIA PDF.pc3";
        public const string DwfPc3Name = "JALVONIA DWF.pc3";
        public const string JpgPc3Name = "JALVONIA JPG.pc3";
        public const string PngPc3Name = "JALVONIA PNG.pc3";

        /// <summary>
        /// Code page 28591 is ISO-8859-1, which maps every byte to exactly one char and back.
        /// String offsets found in the inflated text therefore equal byte offsets, which
        /// ReplaceIoTypeByte and ReplaceNamedCustomBoolByte rely on when they write into the byte
        /// buffer.
        /// </summary>
        private static readonly Encoding MetaEncoding = Encoding.GetEncoding(28591);
        /// <summary>
        /// Process-wide flag shared by Ensure, EnsureFresh and PrepareForWizard; true once a
        /// deployment attempt has started and has not thrown.
        /// </summary>
        private static bool _tried;

        public static string FindPlottersFolderPublic()
        {
            // May return null when the host's roamable root cannot be read.
            return FindPlottersFolder();
        }

        public static void Ensure(IPlotLog log)
        {
            // Later calls return at once, so files changed on disk after the first pass are not
            // rechecked until the flag is reset.
            if (_tried)
            {
                return;
            }
            _tried = true;
            try
            {
                DeployAll(log);
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.Info("部署虚拟绘图机失败: " + ex.Message);
                }
                // Only exceptions that escape DeployAll reach here. Clearing the flag lets the
                // next Ensure call retry the whole deployment.
                _tried = false;
            }
        }

        public static void EnsureFresh(IPlotLog log)
        {
            // Forces a full pass even if one already ran; each file is still skipped when its
            // checks pass.
            _tried = false;
            Ensure(log);
        }

        public static void PrepareForWizard(IPlotLog log)
        {
            // Only resets the flag and removes unusable HPGL and EPS files; the next Ensure call
            // redeploys them. A null folder is handled inside TryDeleteBroken.
            _tried = false;
            string dir = FindPlottersFolder();
            TryDeleteBroken(dir, HpglPc3Name, log);
            TryDeleteBroken(dir, EpsPc3Name, log);
        }

        private static void DeployAll(IPlotLog log)
        {
            string plotters = FindPlottersFolder();
            // Without a roamable root nothing can be deployed, and the flag stays set because no
            // exception is thrown.
            if (TextUtil.IsBlank(plotters))
            {
                if (log != null)
                {
                    log.Info("无法定位 Plotters 目录");
                }
                return;
            }
            if (!Directory.Exists(plotters))
            {
                Directory.CreateDirectory(plotters);
            }

            // The placeholders must exist before any .pc3 is checked, because PmpReferenceOk only
            // accepts a referenced JALVONIA .pmp that exists on disk.
            EnsurePmpPlaceholders(plotters, log);

            // Each driver lookup tries a longer prefix first and falls back to a shorter one. A
            // blank result means DeployFromTemplate keeps the template's own driver path.
            string hpgl = FindDriverHdi("hpgl2");
            if (TextUtil.IsBlank(hpgl))
            {
                hpgl = FindDriverHdi("hpgl");
            }
            string epsHdi = FindDriverHdi("ps");
            string pdfHdi = FindDriverHdi("pdfplot");
            if (TextUtil.IsBlank(pdfHdi))
            {
                pdfHdi = FindDriverHdi("pdf");
            }
            string dwfHdi = FindDriverHdi("dwfplot");
            if (TextUtil.IsBlank(dwfHdi))
            {
                dwfHdi = FindDriverHdi("dwf");
            }
            string rasterHdi = FindDriverHdi("raster");

            // File-output patching is applied only to HPGL and EPS. JPG and PNG share the same
            // raster driver.
            DeployFromTemplate(plotters, PdfPc3Name, pdfHdi, false, log);
            DeployFromTemplate(plotters, DwfPc3Name, dwfHdi, false, log);
            DeployFromTemplate(plotters, JpgPc3Name, rasterHdi, false, log);
            // Runs after the JPG deploy so it edits the file just written or kept.
            EnsureJpgWhiteBackground(Path.Combine(plotters, JpgPc3Name), log);
            DeployFromTemplate(plotters, PngPc3Name, rasterHdi, false, log);

            DeployFromTemplate(plotters, HpglPc3Name, hpgl, true, log);
            DeployFromTemplate(plotters, EpsPc3Name, epsHdi, true, log);
        }

        private static void EnsurePmpPlaceholders(string plotters, IPlotLog log)
        {
            try
            {
                // Both .pmp placeholders go into the "PMP Files" subfolder of Plotters, the folder
                // IsLocalJalvoNiaPmp later checks by path.
                string pmpDir = Path.Combine(plotters, "PMP Files");
                if (!Directory.Exists(pmpDir))
                {
                    Directory.CreateDirectory(pmpDir);
                }

                DeployPmpFile(pmpDir, "JALVONIA HPGL.pmp", log);
                DeployPmpFile(pmpDir, "JALVONIA EPS.pmp", log);
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.Info("部署 PMP 占位失败: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// An existing non-empty file is kept. Otherwise a bundled template is copied, or a single
        /// zero byte is written. That file is non-empty, so it is kept on later runs, and it passes
        /// the existence test in IsLocalJalvoNiaPmp.
        /// </summary>
        private static void DeployPmpFile(string pmpDir, string fileName, IPlotLog log)
        {
            string dst = Path.Combine(pmpDir, fileName);
            // A zero-length file counts as absent and is rewritten.
            if (File.Exists(dst) && new FileInfo(dst).Length > 0)
            {
                return;
            }

            string src = FindPmpTemplate(fileName);
            if (!TextUtil.IsBlank(src) && File.Exists(src))
            {
                // Overwrite is allowed because a zero-length file may already exist at the
                // destination.
                File.Copy(src, dst, true);
            }
            else
            {
                File.WriteAllBytes(dst, new byte[1]);
            }

            if (log != null)
            {
                log.Info("已部署 PMP: " + fileName);
            }
        }

        private static string FindPmpTemplate(string fileName)
        {
            try
            {
                // Templates are searched relative to the loaded assembly's folder.
                string asmPath = typeof(VirtualPlotterDeploy).Assembly.Location;
                if (TextUtil.IsBlank(asmPath))
                {
                    return null;
                }
                string root = Path.GetDirectoryName(asmPath);
                // The first existing candidate wins, so the order sets precedence: Plotters\Pmp,
                // then Plotters, then Resources\Plotters\Pmp.
                string[] cands = new string[]
                {
                    Path.Combine(Path.Combine(root, "Plotters"), Path.Combine("Pmp", fileName)),
                    Path.Combine(Path.Combine(root, "Plotters"), fileName),
                    Path.Combine(Path.Combine(Path.Combine(root, "Resources"), "Plotters"), Path.Combine("Pmp", fileName))
                };
                for (int i = 0; i < cands.Length; i++)
                {
                    if (File.Exists(cands[i]))
                    {
                        return cands[i];
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        private static void DeployFromTemplate(string plotters, string fileName, string hdiPath, bool needFileIoPatch, IPlotLog log)
        {
            // No template means the target is neither created nor repaired, even if an existing
            // copy is broken.
            string templatePath = FindTemplateFile(fileName);
            if (TextUtil.IsBlank(templatePath) || !File.Exists(templatePath))
            {
                if (log != null)
                {
                    log.Info("缺少内置模板: " + fileName);
                }
                return;
            }

            string dst = Path.Combine(plotters, fileName);
            // The existing file is kept only if every check passes: a healthy container, file-plot
            // settings when requested, an acceptable .pmp reference, and a driver bound to the
            // same path or folder as hdiPath (or just an existing driver when hdiPath is blank).
            // Any single failure leads to a full rewrite from the template.
            if (File.Exists(dst) && IsHealthyPc3Template(dst) && (!needFileIoPatch || IsConfiguredForFilePlot(dst)) && PmpReferenceOk(dst) && DriverBindingOk(dst, hdiPath))
            {
                return;
            }

            try
            {
                byte[] raw = File.ReadAllBytes(templatePath);
                // The template was already checked in FindTemplateFile, but it is checked again
                // here on the bytes actually read.
                if (!IsHealthyPc3Bytes(raw))
                {
                    throw new InvalidOperationException("模板损坏");
                }

                byte[] patched = PatchPc3InPlace(raw, hdiPath, needFileIoPatch);
                // 900 bytes is the same minimum size IsHealthyPc3Bytes demands of any .pc3.
                if (patched == null || patched.Length < 900)
                {
                    throw new InvalidOperationException("补丁结果过小");
                }

                File.WriteAllBytes(dst, patched);
                if (log != null)
                {
                    string drvName = TextUtil.IsBlank(hdiPath) ? "(模板驱动)" : Path.GetFileName(hdiPath);
                    log.Info("已部署绘图机: " + fileName + " -> " + drvName + " (" + patched.Length + " bytes)");
                }
            }
            catch (Exception ex)
            {
                // Any failure in reading, patching or writing falls back to an unmodified copy of
                // the template, so a file is always written. If this copy itself throws, the
                // exception reaches Ensure.
                File.Copy(templatePath, dst, true);
                if (log != null)
                {
                    log.Info("部署绘图机(原样): " + fileName + " / " + ex.Message);
                }
            }
        }

        private static byte[] PatchPc3InPlace(byte[] pc3, string hdiPath, bool needFileIoPatch)
        {
            // Fewer than 12 bytes before the zlib stream leaves no room for the 4-byte field and
            // two lengths BuildPc3Ver1 rebuilds, so the input is returned unchanged.
            int zlibStart = IndexOfZlib(pc3);
            if (zlibStart < 12)
            {
                return pc3;
            }

            byte[] raw = InflateZlib(pc3, zlibStart);
            if (raw == null || raw.Length < 1800)
            {
                return pc3;
            }

            // Byte patches work on a copy so the original stays available for its header bytes in
            // BuildPc3Ver1.
            byte[] rawPatched = (byte[])raw.Clone();
            bool changed = false;

            if (needFileIoPatch)
            {
                // A trailing space keeps find and replace the same length.
                changed |= ReplaceAsciiEqual(rawPatched, "plot_to_file=FALSE", "plot_to_file=TRUE ");
                changed |= ReplaceAsciiEqual(rawPatched, "file_only=FALSE", "file_only=TRUE ");
                // Every replacement keeps the same length, so the buffer size and all offsets stay
                // fixed while patching.
                changed |= ReplaceAsciiEqual(rawPatched, "portname=\"COM4", "portname=\"FILE");
                changed |= ReplaceAsciiEqual(rawPatched, "portname=\"LPT1", "portname=\"FILE");
                changed |= ReplaceAsciiEqual(rawPatched, "portname=\"IR", "portname=\"  ");
                // Sets the first character after "type=" in the io block to '2'.
                changed |= ReplaceIoTypeByte(rawPatched, (byte)'2');
                changed |= ReplaceNamedCustomBoolByte(rawPatched, "EPSF", "TRUE");
            }

            // The text is built after the byte patches, so a text-level rebuild carries them too.
            string meta = MetaEncoding.GetString(rawPatched);
            bool metaChanged = false;
            metaChanged |= ClearForeignPmpPath(ref meta);
            // The driver is rebound only when the new .hdi exists and the current one is missing
            // or lives in a different folder.
            if (!TextUtil.IsBlank(hdiPath) && File.Exists(hdiPath) && !DriverMatchesMeta(meta, hdiPath))
            {
                meta = ReplaceQuotedField(meta, "driver_pathname=\"", hdiPath);
                metaChanged = true;
            }

            if (metaChanged)
            {
                byte[] metaBytes = MetaEncoding.GetBytes(meta);
                // If the edited text falls below 1800 bytes, the text edits are dropped and the
                // code continues with the byte-patched buffer or the original.
                if (metaBytes.Length >= 1800)
                {
                    return BuildPc3Ver1(pc3, metaBytes);
                }
            }

            // Returning the same array tells the caller nothing needed rewriting.
            // DeployFromTemplate still writes it, because the existing target had already failed
            // its checks.
            if (!changed)
            {
                return pc3;
            }

            return BuildPc3Ver1(pc3, rawPatched);
        }

        /// <summary>
        /// A blank reference counts as fine, while a present one must be a local JALVONIA .pmp. An
        /// unreadable file counts as not fine, forcing a redeploy.
        /// </summary>
        private static bool PmpReferenceOk(string pc3Path)
        {
            try
            {
                string meta = ReadPc3Meta(pc3Path);
                if (TextUtil.IsBlank(meta))
                {
                    // An empty or unparseable payload counts as a bad reference.
                    return false;
                }
                string pmpPath = ReadQuotedField(meta, "user_defined_model_pathname=\"");
                if (TextUtil.IsBlank(pmpPath))
                {
                    return true;
                }
                return IsLocalJalvoNiaPmp(pmpPath);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Requires a .pmp file name containing JALVONIA, case-insensitive, that exists at that
        /// path.
        /// </summary>
        private static bool IsLocalJalvoNiaPmp(string path)
        {
            if (TextUtil.IsBlank(path))
            {
                return false;
            }
            string name = Path.GetFileName(path);
            if (name == null)
            {
                return false;
            }
            if (!name.EndsWith(".pmp", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (name.IndexOf("JALVONIA", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
            try
            {
                return File.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Clears both the path and the base name of a .pmp that is not a local JALVONIA one.
        /// Returns true only when something was cleared.
        /// </summary>
        private static bool ClearForeignPmpPath(ref string meta)
        {
            // Only the path field decides whether anything is cleared; the base-name field is
            // cleared along with it.
            string pmpPath = ReadQuotedField(meta, "user_defined_model_pathname=\"");
            if (TextUtil.IsBlank(pmpPath))
            {
                return false;
            }
            if (IsLocalJalvoNiaPmp(pmpPath))
            {
                return false;
            }
            // ReplaceQuotedField swaps everything after the opening quote up to the line break, so
            // each value line becomes empty.
            meta = ReplaceQuotedField(meta, "user_defined_model_pathname=\"", string.Empty);
            meta = ReplaceQuotedField(meta, "user_defined_model_basename=\"", string.Empty);
            return true;
        }

        private static bool ClearQuotedFieldIfAny(ref string meta, string key)
        {
            string value = ReadQuotedField(meta, key);
            if (TextUtil.IsBlank(value))
            {
                return false;
            }
            meta = ReplaceQuotedField(meta, key, string.Empty);
            return true;
        }

        private static string ReadQuotedField(string meta, string key)
        {
            if (TextUtil.IsBlank(meta) || TextUtil.IsBlank(key))
            {
                return null;
            }
            // Matching is case-insensitive and takes the first occurrence only.
            int idx = meta.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                return null;
            }
            int start = idx + key.Length;
            int end = meta.IndexOf('\n', start);
            if (end < 0)
            {
                end = meta.Length;
            }
            // For a line like driver_pathname="C:\D\a.hdi" followed by CR LF, the substring runs
            // to the LF. Trim removes the CR and TrimEnd the closing quote, leaving C:\D\a.hdi.
            // The result is null when the key is absent and empty when the value is blank.
            return meta.Substring(start, end - start).Trim().TrimEnd('"');
        }

        private static bool DriverBindingOk(string pc3Path, string hdiPath)
        {
            // With no driver found on this machine, any existing driver path in the file is
            // accepted.
            if (TextUtil.IsBlank(hdiPath))
            {
                return DriverPathExistsInPc3(pc3Path);
            }
            try
            {
                string meta = ReadPc3Meta(pc3Path);
                if (TextUtil.IsBlank(meta))
                {
                    return false;
                }
                return DriverMatchesMeta(meta, hdiPath);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool DriverMatchesRaw(byte[] raw, string hdiPath)
        {
            if (raw == null || TextUtil.IsBlank(hdiPath))
            {
                return false;
            }
            return DriverMatchesMeta(MetaEncoding.GetString(raw), hdiPath);
        }

        private static bool DriverMatchesMeta(string meta, string hdiPath)
        {
            if (TextUtil.IsBlank(meta) || TextUtil.IsBlank(hdiPath))
            {
                return false;
            }
            // A stale driver path, one that no longer exists on disk, always counts as a mismatch.
            string current = ReadQuotedField(meta, "driver_pathname=\"");
            if (TextUtil.IsBlank(current) || !File.Exists(current))
            {
                return false;
            }
            if (string.Equals(current, hdiPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Same-folder drivers count as a match. For example, a file bound to C:\X\Drv\ps7.hdi
            // passes when hdiPath is C:\X\Drv\ps12.hdi, so no rebind happens.
            string dirA = Path.GetDirectoryName(current);
            string dirB = Path.GetDirectoryName(hdiPath);
            return !TextUtil.IsBlank(dirA) && !TextUtil.IsBlank(dirB)
                && string.Equals(dirA, dirB, StringComparison.OrdinalIgnoreCase);
        }

        private static bool ReplaceAsciiEqual(byte[] raw, string find, string replace)
        {
            // Only equal lengths are accepted, which keeps the compressed payload's size recorded
            // by BuildPc3Ver1 consistent with the text.
            if (find == null || replace == null || find.Length != replace.Length)
            {
                return false;
            }
            byte[] f = Encoding.ASCII.GetBytes(find);
            byte[] r = Encoding.ASCII.GetBytes(replace);
            bool done = false;
            for (int i = 0; i <= raw.Length - f.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < f.Length; j++)
                {
                    byte a = raw[i + j];
                    byte b = f[j];
                    // Folds ASCII A to Z to lower case on both sides, so "PLOT_TO_FILE=false" also
                    // matches "plot_to_file=FALSE".
                    if (a >= (byte)'A' && a <= (byte)'Z')
                    {
                        a += 32;
                    }
                    if (b >= (byte)'A' && b <= (byte)'Z')
                    {
                        b += 32;
                    }
                    if (a != b)
                    {
                        match = false;
                        break;
                    }
                }
                if (!match)
                {
                    continue;
                }
                for (int k = 0; k < r.Length; k++)
                {
                    // Every occurrence is replaced, not just the first.
                    raw[i + k] = r[k];
                }
                done = true;
                // Skips past the replaced text so matches never overlap.
                i += f.Length - 1;
            }
            return done;
        }

        private static bool ReplaceIoTypeByte(byte[] raw, byte typeDigit)
        {
            string s = MetaEncoding.GetString(raw);
            // A match at a line start is preferred; a bare "io{" inside another word is used only
            // as a fallback.
            int iio = s.IndexOf("\nio{", StringComparison.OrdinalIgnoreCase);
            if (iio < 0)
            {
                iio = s.IndexOf("io{", StringComparison.OrdinalIgnoreCase);
            }
            if (iio < 0)
            {
                return false;
            }
            int t = s.IndexOf("type=", iio, StringComparison.OrdinalIgnoreCase);
            // "type=" must start within 80 characters of the io block, so a later unrelated type=
            // is not touched.
            if (t < 0 || t > iio + 80)
            {
                return false;
            }
            // With Latin-1, the char index after "type=" is also the byte index in raw.
            int p = t + 5;
            if (p >= raw.Length)
            {
                return false;
            }
            // Returns false when the digit is already set, so an unchanged file is not rebuilt on
            // that account alone.
            if (raw[p] == typeDigit)
            {
                return false;
            }
            raw[p] = typeDigit;
            return true;
        }

        /// <summary>
        /// Overwrites the value only when it fits the existing text, padded with spaces to that
        /// length, so the buffer size never changes. The value must begin within 120 chars of the
        /// name.
        /// </summary>
        private static bool ReplaceNamedCustomBoolByte(byte[] raw, string name, string value)
        {
            if (value == null || (value != "TRUE" && value != "FALSE"))
            {
                return false;
            }
            string s = MetaEncoding.GetString(raw);
            string marker = "name=\"" + name;
            int pos = s.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (pos < 0)
            {
                return false;
            }
            // The value may follow on a later line, as long as it starts within 120 characters of
            // the name.
            int v = s.IndexOf("value=", pos, StringComparison.OrdinalIgnoreCase);
            if (v < 0 || v > pos + 120)
            {
                return false;
            }
            int start = v + 6;
            int end = s.IndexOf('\n', start);
            if (end < 0)
            {
                end = s.Length;
            }
            string cur = s.Substring(start, end - start);
            // PadRight never shortens. For a current value "FALSE" and a new value "TRUE", the new
            // text becomes "TRUE " (5 chars) and is written. For a current "TRUE" and a new
            // "FALSE", the lengths are 4 and 5 and nothing is written.
            value = value.PadRight(cur.Length);
            if (cur.Length != value.Length)
            {
                return false;
            }
            // A value already equal, ignoring case, reports no change.
            if (string.Equals(cur, value, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            byte[] b = Encoding.ASCII.GetBytes(value);
            for (int i = 0; i < b.Length; i++)
            {
                raw[start + i] = b[i];
            }
            return true;
        }

        private static string ReplaceQuotedField(string meta, string key, string value)
        {
            int idx = meta.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                return meta;
            }
            // Replaces everything from after the key up to, but not including, the next line
            // break. A missing key leaves the text unchanged.
            int start = idx + key.Length;
            int end = meta.IndexOf('\n', start);
            if (end < 0)
            {
                end = meta.Length;
            }
            return meta.Substring(0, start) + value + meta.Substring(end);
        }

        private static bool DriverPathExistsInPc3(string pc3Path)
        {
            try
            {
                byte[] pc3 = File.ReadAllBytes(pc3Path);
                // Unlike PatchPc3InPlace, any zlib start found is accepted here, even one within
                // the first 12 bytes.
                int zlibStart = IndexOfZlib(pc3);
                if (zlibStart < 0)
                {
                    return false;
                }
                byte[] raw = InflateZlib(pc3, zlibStart);
                return DriverPathExistsInRaw(raw);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool DriverPathExistsInRaw(byte[] raw)
        {
            if (raw == null || raw.Length == 0)
            {
                return false;
            }
            string meta = MetaEncoding.GetString(raw);
            const string key = "driver_pathname=\"";
            int idx = meta.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                return false;
            }
            int start = idx + key.Length;
            int end = meta.IndexOf('\n', start);
            if (end < 0)
            {
                end = meta.Length;
            }
            // Uses the same trimming as ReadQuotedField, then requires that the path exists on
            // disk.
            string path = meta.Substring(start, end - start).Trim().TrimEnd('"');
            return !TextUtil.IsBlank(path) && File.Exists(path);
        }

        private static bool DriverMatches(string pc3Path, string hdiPath)
        {
            try
            {
                string meta = ReadPc3Meta(pc3Path);
                if (TextUtil.IsBlank(meta))
                {
                    return false;
                }
                string name = Path.GetFileName(hdiPath);
                return meta.IndexOf(hdiPath, StringComparison.OrdinalIgnoreCase) >= 0
                    || (!TextUtil.IsBlank(name) && meta.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool IsConfiguredForFilePlot(string pc3Path)
        {
            try
            {
                string meta = ReadPc3Meta(pc3Path);
                if (TextUtil.IsBlank(meta))
                {
                    return false;
                }
                // A payload under 1800 chars is treated like a damaged file.
                if (meta.Length < 1800)
                {
                    return false;
                }
                if (!IsHealthyPc3Template(pc3Path))
                {
                    return false;
                }
                // The search ignores case, so any spelling of plot_to_file=TRUE passes.
                if (meta.IndexOf("plot_to_file=TRUE", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
                int p = meta.IndexOf("portname=\"", StringComparison.OrdinalIgnoreCase);
                if (p >= 0)
                {
                    int s = p + "portname=\"".Length;
                    int e = meta.IndexOf('\n', s);
                    if (e < 0)
                    {
                        e = meta.Length;
                    }
                    string portname = meta.Substring(s, e - s).Trim().TrimEnd('"');
                    // A port is acceptable when blank, exactly FILE, or containing "none". A port
                    // such as "COM4" makes the file fail and be redeployed with the patched port.
                    if (!TextUtil.IsBlank(portname)
                        && !string.Equals(portname, "FILE", StringComparison.OrdinalIgnoreCase)
                        && portname.IndexOf("none", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void EnsureJpgWhiteBackground(string pc3Path, IPlotLog log)
        {
            if (TextUtil.IsBlank(pc3Path) || !File.Exists(pc3Path))
            {
                return;
            }
            try
            {
                string meta = ReadPc3Meta(pc3Path);
                // Files without this property, such as a template lacking it, are left as they
                // are.
                if (TextUtil.IsBlank(meta) || meta.IndexOf("RASTER_RGB_Back_Color", StringComparison.Ordinal) < 0)
                {
                    return;
                }
                // Already 16777215 (0xFFFFFF), so nothing is written.
                if (Regex.IsMatch(meta, "name=\"RASTER_RGB_Back_Color\\s*\\n\\s*value=16777215"))
                {
                    return;
                }
                // Only the first run of digits after value= is replaced; the name and line break
                // captured in group 1 are kept.
                string updated = Regex.Replace(
                    meta,
                    "(name=\"RASTER_RGB_Back_Color\\s*\\n\\s*value=)[0-9]+",
                    "${1}16777215");
                if (updated == meta)
                {
                    return;
                }

                byte[] pc3 = File.ReadAllBytes(pc3Path);
                byte[] patched = BuildPc3Ver1(pc3, MetaEncoding.GetBytes(updated));
                // The rebuilt bytes are inflated again before writing, so a failed round trip
                // leaves the file on disk untouched.
                string check = ReadPc3MetaFromBytes(patched);
                if (TextUtil.IsBlank(check) || check.IndexOf("value=16777215", StringComparison.Ordinal) < 0)
                {
                    return;
                }
                File.WriteAllBytes(pc3Path, patched);
                if (log != null)
                {
                    log.Info("JPG 背景已改为白色");
                }
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.Info("JPG 背景修正失败: " + ex.Message);
                }
            }
        }

        private static string ReadPc3MetaFromBytes(byte[] pc3)
        {
            if (pc3 == null)
            {
                return null;
            }
            // Returns null without a zlib stream. InflateZlib exceptions reach the caller, and
            // every caller shown catches them.
            int zlibStart = IndexOfZlib(pc3);
            if (zlibStart < 0)
            {
                return null;
            }
            byte[] raw = InflateZlib(pc3, zlibStart);
            if (raw == null)
            {
                return null;
            }
            return MetaEncoding.GetString(raw);
        }

        private static string ReadPc3Meta(string pc3Path)
        {
            return ReadPc3MetaFromBytes(File.ReadAllBytes(pc3Path));
        }

        private static void TryDeleteBroken(string plotters, string fileName, IPlotLog log)
        {
            if (TextUtil.IsBlank(plotters))
            {
                return;
            }
            string path = Path.Combine(plotters, fileName);
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                long len = new FileInfo(path).Length;
                // Only the first 48 bytes are examined for the version marker.
                byte[] head = File.ReadAllBytes(path);
                bool v3 = Encoding.ASCII.GetString(head, 0, Math.Min(48, head.Length))
                    .IndexOf("PIAFILEVERSION_3", StringComparison.OrdinalIgnoreCase) >= 0;
                // A file under 1000 bytes is deleted as unusable. BuildPc3Ver1 always writes a
                // version 2.0 header, so a version 3 file is deleted as well.
                bool tooSmall = len < 1000;
                if (v3 || tooSmall)
                {
                    File.Delete(path);
                    if (log != null)
                    {
                        log.Info("已清除无效绘图机: " + fileName);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static string FindTemplateFile(string fileName)
        {
            // Candidate roots are kept in insertion order with case-insensitive duplicates
            // removed.
            List<string> roots = new List<string>();
            try
            {
                string asmPath = typeof(VirtualPlotterDeploy).Assembly.Location;
                if (!TextUtil.IsBlank(asmPath))
                {
                    string asmDir = Path.GetDirectoryName(asmPath);
                    AddUnique(roots, Path.Combine(asmDir, "Resources", "Plotters"));
                    AddUnique(roots, Path.Combine(asmDir, "Plotters"));
                    AddUnique(roots, asmDir);
                }
            }
            catch (Exception)
            {
            }
            try
            {
                DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(typeof(VirtualPlotterDeploy).Assembly.Location));
                // Walks from the assembly folder up through at most 8 ancestors, the first being
                // the assembly folder itself, and adds three layouts at each level.
                for (int i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
                {
                    AddUnique(roots, Path.Combine(Path.Combine(dir.FullName, "Resources"), "Plotters"));
                    AddUnique(roots, Path.Combine(dir.FullName, "Plotters"));
                    AddUnique(roots, Path.Combine(Path.Combine(Path.Combine(Path.Combine(dir.FullName, "src"), "Plot.Acad"), "Resources"), "Plotters"));
                }
            }
            catch (Exception)
            {
            }

            string pick = null;
            long pickLen = 0;
            for (int i = 0; i < roots.Count; i++)
            {
                string candidate = Path.Combine(roots[i], fileName);
                if (!File.Exists(candidate))
                {
                    continue;
                }
                try
                {
                    long len = new FileInfo(candidate).Length;
                    // Among the healthy candidates the largest file wins; on equal sizes the
                    // earlier root is kept.
                    if (len < 900 || !IsHealthyPc3Template(candidate))
                    {
                        continue;
                    }
                    if (len > pickLen)
                    {
                        pickLen = len;
                        pick = candidate;
                    }
                }
                catch (Exception)
                {
                }
            }
            return pick;
        }

        private static bool IsHealthyPc3Template(string path)
        {
            try
            {
                return IsHealthyPc3Bytes(File.ReadAllBytes(path));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool IsHealthyPc3Bytes(byte[] pc3)
        {
            if (pc3 == null || pc3.Length < 900)
            {
                return false;
            }
            // The PC3VER1 marker must appear within the first 48 bytes.
            string head = Encoding.ASCII.GetString(pc3, 0, Math.Min(48, pc3.Length));
            if (head.IndexOf("PC3VER1", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
            int zlibStart = IndexOfZlib(pc3);
            if (zlibStart < 12)
            {
                return false;
            }
            // The 4 bytes at zlibStart-12 are the field that BuildPc3Ver1 copies in front of the
            // two lengths. One fixed value in that field makes the file fail.
            if (pc3[zlibStart - 12] == 0x5E && pc3[zlibStart - 11] == 0x3D && pc3[zlibStart - 10] == 0x23 && pc3[zlibStart - 9] == 0x00)
            {
                return false;
            }
            byte[] raw = InflateZlib(pc3, zlibStart);
            // The inflated payload must be at least 1800 bytes.
            return raw != null && raw.Length >= 1800;
        }

        /// <summary>
        /// Writes the fixed header text, then 4 bytes copied from the original at zlibStart-12,
        /// then the raw length and the compressed length as little-endian Int32, then the zlib
        /// stream. These are the 12 bytes IndexOfZlib-based checks count back over.
        /// </summary>
        private static byte[] BuildPc3Ver1(byte[] originalPc3, byte[] raw)
        {
            byte[] zlib = DeflateZlib(raw);
            int zlibStart = IndexOfZlib(originalPc3);
            if (zlibStart < 12)
            {
                // Without a zlib stream in the original, offset 60 is assumed, so the 4 bytes are
                // taken from offset 48 if the array is long enough.
                zlibStart = 60;
            }
            int hdrStart = zlibStart - 12;

            using (MemoryStream ms = new MemoryStream())
            {
                byte[] header = Encoding.ASCII.GetBytes("PIAFILEVERSION_2.0,PC3VER1,compress\r\npmzlibcodec");
                ms.Write(header, 0, header.Length);
                if (originalPc3 != null && hdrStart >= 0 && hdrStart + 4 <= originalPc3.Length)
                {
                    // Reuses the original's 4 bytes unchanged; only the two lengths and the stream
                    // are rewritten.
                    ms.Write(originalPc3, hdrStart, 4);
                }
                else
                {
                    ms.WriteByte(0xa1);
                    ms.WriteByte(0x47);
                    ms.WriteByte(0x1b);
                    ms.WriteByte(0xed);
                }
                WriteInt32Le(ms, raw.Length);
                WriteInt32Le(ms, zlib.Length);
                ms.Write(zlib, 0, zlib.Length);
                return ms.ToArray();
            }
        }

        private static byte[] DeflateZlib(byte[] raw)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // zlib header bytes 0x78 0xDA, one of the two pairs IndexOfZlib looks for.
                ms.WriteByte(0x78);
                ms.WriteByte(0xda);
                // leaveOpen keeps ms usable after the DeflateStream is disposed. Disposing it
                // flushes the final deflate block before the checksum is appended.
                using (System.IO.Compression.DeflateStream ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Compress, true))
                {
                    ds.Write(raw, 0, raw.Length);
                }
                uint checksum = Adler32(raw);
                // zlib stores the Adler-32 trailer big-endian, unlike the little-endian lengths in
                // the container.
                ms.WriteByte((byte)((checksum >> 24) & 0xFF));
                ms.WriteByte((byte)((checksum >> 16) & 0xFF));
                ms.WriteByte((byte)((checksum >> 8) & 0xFF));
                ms.WriteByte((byte)(checksum & 0xFF));
                return ms.ToArray();
            }
        }

        private static uint Adler32(byte[] data)
        {
            uint a = 1;
            uint b = 0;
            for (int i = 0; i < data.Length; i++)
            {
                // Reducing mod 65521 on every byte keeps both sums below 65521, so uint never
                // overflows. For the single byte 97, a=98 and b=98, giving 0x00620062.
                a = (a + data[i]) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }

        private static void WriteInt32Le(Stream s, int value)
        {
            // Least significant byte first. For example, 1800 (0x708) is written as 08 07 00 00.
            s.WriteByte((byte)(value & 0xFF));
            s.WriteByte((byte)((value >> 8) & 0xFF));
            s.WriteByte((byte)((value >> 16) & 0xFF));
            s.WriteByte((byte)((value >> 24) & 0xFF));
        }

        private static int IndexOfZlib(byte[] file)
        {
            // Returns the first 0x78 followed by 0xDA or 0x9C, or -1, including for arrays shorter
            // than two bytes.
            for (int i = 0; i < file.Length - 1; i++)
            {
                if (file[i] != 0x78)
                {
                    continue;
                }
                byte b = file[i + 1];
                if (b == 0xda || b == 0x9c)
                {
                    return i;
                }
            }
            return -1;
        }

        private static byte[] InflateZlib(byte[] file, int zlibStart)
        {
            using (MemoryStream ms = new MemoryStream(file, zlibStart, file.Length - zlibStart))
            {
                // DeflateStream reads raw deflate data, so the two zlib header bytes are skipped.
                // The Adler-32 trailer is not checked.
                ms.ReadByte();
                ms.ReadByte();
                using (System.IO.Compression.DeflateStream ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
                using (MemoryStream outMs = new MemoryStream())
                {
                    byte[] buffer = new byte[8192];
                    int n;
                    while ((n = ds.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        outMs.Write(buffer, 0, n);
                    }
                    return outMs.ToArray();
                }
            }
        }

        private static string FindPlottersFolder()
        {
            try
            {
                string roamable = HostApplicationServices.Current.RoamableRootFolder;
                if (!TextUtil.IsBlank(roamable))
                {
                    // Trailing separators are trimmed before "Plotters" is appended under the
                    // roamable root.
                    return Path.Combine(roamable.TrimEnd('\\', '/'), "Plotters");
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// PC3/HDI 优先绑定当前 CAD 安装的 Drv。
        /// </summary>
        private static string FindDriverHdi(string prefix)
        {
            // A match in the current install wins over any version number found in the fallback
            // folders.
            string best = PickBestHdi(CurrentInstallDrvRoots(), prefix);
            if (!TextUtil.IsBlank(best))
            {
                return best;
            }

            return PickBestHdi(FallbackDrvRoots(), prefix);
        }

        private static string PickBestHdi(string[] roots, string prefix)
        {
            if (roots == null || roots.Length == 0)
            {
                return null;
            }

            string best = null;
            int bestVer = -1;

            for (int i = 0; i < roots.Length; i++)
            {
                string drv = roots[i];
                if (TextUtil.IsBlank(drv) || !Directory.Exists(drv))
                {
                    continue;
                }

                string[] files;
                try
                {
                    // The wildcard finds candidates. The part after the prefix must then parse as
                    // an integer.
                    files = Directory.GetFiles(drv, prefix + "*.hdi");
                }
                catch (Exception)
                {
                    continue;
                }

                for (int j = 0; j < files.Length; j++)
                {
                    string name = Path.GetFileNameWithoutExtension(files[j]);
                    if (name == null || name.Length <= prefix.Length)
                    {
                        continue;
                    }
                    int ver;
                    // Only an all-digit suffix counts, and the highest number across all roots
                    // wins; on equal numbers the earlier root is kept. With prefix "ps", ps7.hdi
                    // and ps12.hdi give 7 and 12, so ps12.hdi is chosen. With prefix "pdf", a name
                    // like pdfplot16 has the suffix "plot16", which is not a number, so it is
                    // skipped.
                    if (int.TryParse(name.Substring(prefix.Length), out ver) && ver > bestVer)
                    {
                        bestVer = ver;
                        best = files[j];
                    }
                }
            }
            return best;
        }

        private static string[] CurrentInstallDrvRoots()
        {
            List<string> roots = new List<string>();
            try
            {
                // The local root's Drv comes first, then the Drv beside the running executable.
                string local = HostApplicationServices.Current.LocalRootFolder;
                if (!TextUtil.IsBlank(local))
                {
                    AddUnique(roots, Path.Combine(local.TrimEnd('\\', '/'), "Drv"));
                }
            }
            catch (Exception)
            {
            }

            try
            {
                string exe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                if (!TextUtil.IsBlank(exe))
                {
                    string dir = Path.GetDirectoryName(exe);
                    if (!TextUtil.IsBlank(dir))
                    {
                        AddUnique(roots, Path.Combine(dir, "Drv"));
                    }
                }
            }
            catch (Exception)
            {
            }
            return roots.ToArray();
        }

        private static string[] FallbackDrvRoots()
        {
            List<string> roots = new List<string>();
            try
            {
                string[] dirs = Directory.GetDirectories(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk"),
                    "AutoCAD*");
                for (int d = 0; d < dirs.Length; d++)
                {
                    AddUnique(roots, Path.Combine(dirs[d], "Drv"));
                }
            }
            catch (Exception)
            {
            }
            try
            {
                string[] dirs = Directory.GetDirectories(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AutoCAD*");
                for (int d = 0; d < dirs.Length; d++)
                {
                    // AddUnique compares without case, so "Drv" is dropped here as a duplicate of
                    // "drv"; each install folder adds one root.
                    AddUnique(roots, Path.Combine(dirs[d], "drv"));
                    AddUnique(roots, Path.Combine(dirs[d], "Drv"));
                }
            }
            catch (Exception)
            {
            }
            return roots.ToArray();
        }

        private static void AddUnique(List<string> list, string path)
        {
            // Blank paths are ignored, and comparison ignores case so differently cased duplicates
            // are kept once.
            if (TextUtil.IsBlank(path))
            {
                return;
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], path, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            list.Add(path);
        }
    }
}
