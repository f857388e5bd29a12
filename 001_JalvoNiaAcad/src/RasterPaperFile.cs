/*
 * Makes sure a custom millimetre paper size exists for raster plotting to PNG or JPG. Ensure reads
 * the compressed .pmp media file (the existing copy, or the seed one), inflates its text, and
 * calls InsertMmSize to add a media entry and a description entry for the size and its swapped
 * orientation. It then repacks the text with Pack, writes the file, and calls Bind to point the
 * matching .pc3 file at that .pmp. Pack writes a text header, twelve bytes of fields and a zlib
 * stream; Inflate finds that stream again by its header bytes. MetaEncoding converts the text to
 * bytes and back, a lock serializes the whole read-modify-write, and each outcome is reported to
 * Trace.
 */
using JalvoNia.Core;
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
namespace JalvoNia.Acad
{

    internal static class RasterPaperFile
    {
        /// <summary>
        /// Serializes Ensure so that two calls never read and rewrite the same .pmp or .pc3 file at
        /// the same time.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Used both to decode inflated bytes and to encode edited text. The same code page
        /// therefore has to be used on the way in and on the way out.
        /// </summary>
        static readonly Encoding MetaEncoding = Encoding.GetEncoding(28591);

        /// <summary>
        /// Returns true when the .pmp file exists at the end, including the case where it was reset
        /// from the seed after a failed verify. Returns false on a size below 50 mm, a missing
        /// folder or seed, an unreadable seed, or any exception.
        /// </summary>
        public static bool Ensure(bool png, double mmW, double mmH)
        {
            if (mmW < 50.0 || mmH < 50.0)
            {
                Trace("skip-size " + mmW.ToString("0.##", CultureInfo.InvariantCulture) + "x" + mmH.ToString("0.##", CultureInfo.InvariantCulture));
                return false;
            }
            // Rounding to two decimals keeps the paper names stable between calls. For example,
            // 210.004 becomes 210, so a repeat call finds the name it wrote before and does not
            // add a duplicate.
            mmW = Math.Round(mmW, 2);
            mmH = Math.Round(mmH, 2);
            lock (Gate)
            {
                try
                {
                    string root = VirtualPlotterDeploy.FindPlottersFolderPublic();
                    if (TextUtil.IsBlank(root))
                    {
                        Trace("no-plotters");
                        return false;
                    }
                    string pmpDir = Path.Combine(root, "PMP Files");
                    if (!Directory.Exists(pmpDir))
                    {
                        Directory.CreateDirectory(pmpDir);
                    }
                    string seedName = png ? "PublishToWeb PNG.pmp" : "PublishToWeb JPG.pmp";
                    string seedPath = Path.Combine(pmpDir, seedName);
                    if (!File.Exists(seedPath))
                    {
                        Trace("no-seed " + seedPath);
                        return false;
                    }
                    string pmpName = png ? "JALVONIA PNG.pmp" : "JALVONIA JPG.pmp";
                    string pmpPath = Path.Combine(pmpDir, pmpName);
                    string pc3Name = png ? "JALVONIA PNG.pc3" : "JALVONIA JPG.pc3";
                    string pc3Path = Path.Combine(root, pc3Name);

                    // The existing .pmp is preferred so that sizes added by earlier calls build
                    // up. The seed is the fallback whenever the file is missing or its text has no
                    // size section.
                    byte[] seedData = File.Exists(pmpPath) ? File.ReadAllBytes(pmpPath) : File.ReadAllBytes(seedPath);
                    string meta = Inflate(seedData);
                    if (TextUtil.IsBlank(meta) || meta.IndexOf("\n  size{", StringComparison.Ordinal) < 0)
                    {
                        seedData = File.ReadAllBytes(seedPath);
                        meta = Inflate(seedData);
                    }
                    if (TextUtil.IsBlank(meta) || meta.IndexOf("\n  size{", StringComparison.Ordinal) < 0)
                    {
                        Trace("seed-inflate-fail");
                        return false;
                    }

                    // The swapped name lets the same sheet be chosen in either orientation.
                    string paperName = ImageRasterMedia.FormatCustomMmPaper(mmW, mmH);
                    string paperNameSwap = ImageRasterMedia.FormatCustomMmPaper(mmH, mmW);
                    bool metaChanged = false;
                    if (meta.IndexOf(paperName, StringComparison.Ordinal) < 0)
                    {
                        if (!InsertMmSize(ref meta, mmW, mmH))
                        {
                            Trace("insert-fail " + paperName);
                        }
                        else
                        {
                            metaChanged = true;
                        }
                    }
                    // A difference of 0.009 or less counts as square once the sizes are rounded,
                    // so 200x200 adds one entry while 297x210 adds both 297x210 and 210x297.
                    if (Math.Abs(mmW - mmH) > 0.009 && meta.IndexOf(paperNameSwap, StringComparison.Ordinal) < 0)
                    {
                        if (!InsertMmSize(ref meta, mmH, mmW))
                        {
                            Trace("insert-swap-fail " + paperNameSwap);
                        }
                        else
                        {
                            metaChanged = true;
                        }
                    }

                    // A missing .pmp is written even when nothing changed, so that a first call
                    // with a size already in the seed still creates the file.
                    if (metaChanged || !File.Exists(pmpPath))
                    {
                        byte[] packed = Pack(seedData, MetaEncoding.GetBytes(meta));
                        // Inflating the packed bytes again confirms the round trip before anything
                        // is written. If the new paper name is not found, the seed is copied over
                        // the .pmp instead.
                        string verify = Inflate(packed);
                        if (TextUtil.IsBlank(verify) || verify.IndexOf(paperName, StringComparison.Ordinal) < 0)
                        {
                            Trace("pack-verify-fail");
                            File.Copy(seedPath, pmpPath, true);
                        }
                        else
                        {
                            File.WriteAllBytes(pmpPath, packed);
                            Trace("pmp-ok " + pmpName + " " + paperName);
                        }
                    }
                    else
                    {
                        Trace("pmp-reuse " + pmpName + " " + paperName);
                    }
                    // Bind runs on every path that reaches this point, so a .pc3 file that has
                    // lost its link is repointed even when the .pmp is reused.
                    Bind(pc3Path, pmpPath);
                    Trace("pc3-bound " + pc3Name + " -> " + Path.GetFileName(pmpPath) + " (no live patch) " + paperName);
                    return File.Exists(pmpPath);
                }
                catch (Exception ex)
                {
                    Trace("ensure-fail " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Logging must never break plotting, so any failure to append the timestamped line is
        /// swallowed.
        /// </summary>
        static void Trace(string text)
        {
            try
            {
                File.AppendAllText(
                    @"D:\tmp\bplot-preview.log",
                    DateTime.Now.ToString("HH:mm:ss.fff") + " raster-paper " + text + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Returns false, with the text unchanged, when there is no description section or no entry
        /// closes before it. Returns true once the media entry has been inserted, even if the
        /// description entry cannot be placed.
        /// </summary>
        static bool InsertMmSize(ref string text, double mmW, double mmH)
        {
            int descStart = text.IndexOf("\n  description{", StringComparison.Ordinal);
            if (descStart < 0)
            {
                return false;
            }
            // Searches backwards from the description section to find the closing brace of the
            // last three-space-indented entry before it. The media entry is added right after that
            // brace.
            int insertAt = text.LastIndexOf("\n   }", descStart, StringComparison.Ordinal);
            if (insertAt < 0)
            {
                return false;
            }
            // The new id is one more than the highest numbered entry before the description
            // section. For example, ids 0 to 4 give 5, and with no entries the id is 1.
            int mediaId = 1;
            foreach (Match m in Regex.Matches(text.Substring(0, descStart), @"\n   ([0-9]+)\{"))
            {
                int id;
                if (int.TryParse(m.Groups[1].Value, out id) && id + 1 > mediaId)
                {
                    mediaId = id + 1;
                }
            }
            string paper = ImageRasterMedia.FormatCustomMmPaper(mmW, mmH);
            string description = ImageRasterMedia.FormatCustomMmDescription(mmW, mmH);
            // A square sheet has mmW equal to mmH and is marked as landscape.
            bool landscape = mmW >= mmH;
            string mediaBlock = string.Format(
                CultureInfo.InvariantCulture,
                "\n   {0}{{\n    caps_type=2\n    name=\"{1}\n    localized_name=\"{1}\n    media_description_name=\"{2}\n    media_group=15\n    landscape_mode={3}\n   }}",
                mediaId,
                paper,
                description,
                landscape ? "TRUE" : "FALSE");
            text = text.Insert(insertAt + "\n   }".Length, mediaBlock);

            // The earlier insert moved every later offset, so the description section has to be
            // found again.
            descStart = text.IndexOf("\n  description{", StringComparison.Ordinal);
            // The description section ends at the first two-space closing brace after its start.
            // New description entries go just before that brace.
            int descEnd = text.IndexOf("\n  }", descStart + 1, StringComparison.Ordinal);
            if (descStart < 0 || descEnd < descStart)
            {
                return true;
            }
            int descId = 0;
            foreach (Match m in Regex.Matches(text.Substring(descStart, descEnd - descStart), @"\n   ([0-9]+)\{"))
            {
                int id;
                if (int.TryParse(m.Groups[1].Value, out id) && id + 1 > descId)
                {
                    descId = id + 1;
                }
            }
            // For example, 100 by 150 writes bounds 100.0 and 150.0 and area 15000.0. The
            // printable area starts at zero and matches the media size.
            double area = mmW * mmH;
            string descriptionBlock = string.Format(
                CultureInfo.InvariantCulture,
                "\n   {0}{{\n    caps_type=2\n    name=\"{1}\n    media_bounds_urx={2:0.0}\n    media_bounds_ury={3:0.0}\n    printable_bounds_llx=0.0\n    printable_bounds_lly=0.0\n    printable_bounds_urx={2:0.0}\n    printable_bounds_ury={3:0.0}\n    printable_area={4:0.0}\n    dimensional=TRUE\n   }}",
                descId,
                description,
                mmW,
                mmH,
                area);
            text = text.Insert(descEnd, descriptionBlock);
            return true;
        }

        /// <summary>
        /// Does nothing when either file is missing or the .pc3 text cannot be inflated. Every
        /// failure is only logged and never thrown.
        /// </summary>
        static void Bind(string pc3Path, string pmpPath)
        {
            if (!File.Exists(pc3Path) || !File.Exists(pmpPath))
            {
                Trace("bind-missing pc3=" + File.Exists(pc3Path) + " pmp=" + File.Exists(pmpPath));
                return;
            }
            try
            {
                byte[] original = File.ReadAllBytes(pc3Path);
                string text = Inflate(original);
                if (TextUtil.IsBlank(text))
                {
                    Trace("bind-inflate-fail");
                    return;
                }
                // The path is compared case-insensitively, and an already-matching link skips the
                // rewrite.
                if (string.Equals(ReadField(text, "user_defined_model_pathname=\""), pmpPath, StringComparison.OrdinalIgnoreCase))
                {
                    Trace("bind-already " + Path.GetFileName(pmpPath));
                    return;
                }
                text = SetField(text, "user_defined_model_pathname=\"", pmpPath);
                text = SetField(text, "user_defined_model_basename=\"", Path.GetFileNameWithoutExtension(pmpPath));
                // The .pc3 file's own bytes are passed to Pack, so its four copied header bytes
                // are kept.
                File.WriteAllBytes(pc3Path, Pack(original, MetaEncoding.GetBytes(text)));
                Trace("bind-wrote " + Path.GetFileName(pmpPath));
            }
            catch (Exception ex)
            {
                Trace("bind-fail " + ex.Message);
            }
        }

        /// <summary>
        /// The key ends with an opening quote, and the value runs to the end of the line and is
        /// trimmed. For example, with key name=" and the line name="abc, the result is abc. A
        /// missing key gives an empty string.
        /// </summary>
        static string ReadField(string meta, string key)
        {
            int start = meta.IndexOf(key, StringComparison.Ordinal);
            if (start < 0)
            {
                return string.Empty;
            }
            int from = start + key.Length;
            int end = meta.IndexOf('\n', from);
            if (end < 0)
            {
                end = meta.Length;
            }
            return meta.Substring(from, end - from).Trim();
        }

        /// <summary>
        /// Replaces everything from the end of the key to the next newline and keeps the newline. A
        /// missing key returns the text unchanged.
        /// </summary>
        static string SetField(string meta, string key, string value)
        {
            int start = meta.IndexOf(key, StringComparison.Ordinal);
            if (start < 0)
            {
                return meta;
            }
            int from = start + key.Length;
            int end = meta.IndexOf('\n', from);
            if (end < 0)
            {
                end = meta.Length;
            }
            return meta.Substring(0, from) + value + meta.Substring(end);
        }

        /// <summary>
        /// Builds a file as header text, four bytes copied from the original, the raw length, the
        /// compressed length and the zlib stream. The four copied bytes sit twelve bytes before the
        /// original's zlib stream.
        /// </summary>
        static byte[] Pack(byte[] original, byte[] raw)
        {
            byte[] deflated = Deflate(raw);
            int idx = IndexOfZlib(original);
            // The header is 48 bytes, and 48 plus the twelve bytes of fields gives 60, the offset
            // of the zlib stream in a file that Pack itself wrote.
            if (idx < 12)
            {
                idx = 60;
            }
            using (MemoryStream output = new MemoryStream())
            {
                byte[] head = Encoding.ASCII.GetBytes("PIAFILEVERSION_2.0,PC3VER1,compress\r\npmzlibcodec");
                output.Write(head, 0, head.Length);
                output.Write(original, idx - 12, 4);
                WriteInt(output, raw.Length);
                WriteInt(output, deflated.Length);
                output.Write(deflated, 0, deflated.Length);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Wraps DeflateStream output in a zlib frame: two header bytes, the raw deflate data, then
        /// the Adler-32 checksum in big-endian order.
        /// </summary>
        static byte[] Deflate(byte[] raw)
        {
            using (MemoryStream output = new MemoryStream())
            {
                output.WriteByte(0x78);
                output.WriteByte(0xda);
                // The stream is left open and disposed before the checksum is written, so that
                // disposing flushes the last deflate block into output first.
                using (DeflateStream deflate = new DeflateStream(output, CompressionMode.Compress, true))
                {
                    deflate.Write(raw, 0, raw.Length);
                }
                uint adler = Adler32(raw);
                output.WriteByte((byte)((adler >> 24) & 255));
                output.WriteByte((byte)((adler >> 16) & 255));
                output.WriteByte((byte)((adler >> 8) & 255));
                output.WriteByte((byte)(adler & 255));
                return output.ToArray();
            }
        }

        /// <summary>
        /// Returns null when no zlib header is found. Otherwise it skips the two header bytes and
        /// lets DeflateStream read the raw data, which ignores the trailing checksum.
        /// </summary>
        static string Inflate(byte[] file)
        {
            int idx = IndexOfZlib(file);
            if (idx < 0 || idx + 2 >= file.Length)
            {
                return null;
            }
            using (MemoryStream input = new MemoryStream(file, idx + 2, file.Length - idx - 2))
            using (DeflateStream deflate = new DeflateStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                byte[] buf = new byte[8192];
                int n;
                while ((n = deflate.Read(buf, 0, buf.Length)) > 0)
                {
                    output.Write(buf, 0, n);
                }
                return MetaEncoding.GetString(output.ToArray());
            }
        }

        /// <summary>
        /// Finds the first byte pair that looks like a zlib header, 0x78 followed by 0xda or 0x9c,
        /// or returns -1.
        /// </summary>
        static int IndexOfZlib(byte[] file)
        {
            for (int i = 0; i < file.Length - 1; i++)
            {
                if (file[i] == 0x78 && (file[i + 1] == 0xda || file[i + 1] == 0x9c))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Standard Adler-32 checksum. For example, the single byte 1 gives a equal to 2 and b
        /// equal to 2, which returns 0x00020002.
        /// </summary>
        static uint Adler32(byte[] data)
        {
            uint a = 1;
            uint b = 0;
            for (int i = 0; i < data.Length; i++)
            {
                a = (a + data[i]) % 65521U;
                b = (b + a) % 65521U;
            }
            return (b << 16) | a;
        }

        /// <summary>
        /// Writes little-endian, so 300 is written as 2C 01 00 00.
        /// </summary>
        static void WriteInt(Stream stream, int value)
        {
            stream.WriteByte((byte)(value & 255));
            stream.WriteByte((byte)((value >> 8) & 255));
            stream.WriteByte((byte)((value >> 16) & 255));
            stream.WriteByte((byte)((value >> 24) & 255));
        }
    }
}
