/*
 * Turns off a plotter's "open in viewer after plotting" setting by editing its PC3 file in place.
 * A .pc3 device name is located on disk, the file's zlib payload is inflated, and the first TRUE
 * entry for View_New_File is spliced to FALSE. The payload is then recompressed and written back
 * behind a rewritten pair of length fields. Every failure is either logged or reported as false,
 * and the caller always gets the device name back.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using JalvoNia.Core;

namespace JalvoNia.Acad
{
    /// <summary>
    /// 关闭 PDF 打印机 PC3 中「打印完成后在查看器中打开」(View_New_File)。
    /// </summary>
    internal static class Pc3AutoOpen
    {
        /// <summary>
        /// The patterns differ in length, since FALSE is one byte longer than TRUE, so the payload
        /// size changes when one replaces the other.
        /// </summary>
        private static readonly byte[] ViewTrue = Encoding.ASCII.GetBytes("name=\"View_New_File\n  value=TRUE");
        private static readonly byte[] ViewFalse = Encoding.ASCII.GetBytes("name=\"View_New_File\n  value=FALSE");

        /// <summary>
        /// Names without ".pc3" are returned untouched. When no file is found or no TRUE entry
        /// exists, nothing is written.
        /// </summary>
        public static string EnsureNoViewerOpen(string deviceName, IPlotLog log)
        {
            string device = TextUtil.IsBlank(deviceName) ? "DWG To PDF.pc3" : deviceName.Trim();
            if (device.IndexOf(".pc3", StringComparison.OrdinalIgnoreCase) < 0)
                return device;

            try
            {
                string pc3Path = FindPc3(device);
                if (TextUtil.IsBlank(pc3Path) || !File.Exists(pc3Path))
                    return device;

                if (!TryDisableViewNewFile(pc3Path))
                    return device;

                if (log != null)
                    log.Info("已关闭打印机「完成后在查看器中打开」: " + Path.GetFileName(pc3Path));
            }
            catch (Exception ex)
            {
                if (log != null)
                    log.Info("关闭 PDF 自动打开失败: " + ex.Message);
            }
            return device;
        }

        /// <summary>
        /// Looks first in the roamable Plotters folder, then searches each listed per-user folder
        /// recursively in order, returning the first file with a matching name, or null.
        /// </summary>
        private static string FindPc3(string device)
        {
            string name = Path.GetFileName(device);
            try
            {
                string roamable = HostApplicationServices.Current.RoamableRootFolder;
                if (!TextUtil.IsBlank(roamable))
                {
                    string p = Path.Combine(Path.Combine(roamable, "Plotters"), name);
                    if (File.Exists(p))
                        return p;
                }
            }
            catch (Exception) { }

            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string[] roots = { "AutoCAD LT 2027", "AutoCAD 2027", "AutoCAD LT 2026", "AutoCAD 2026" };
                foreach (string r in roots)
                {
                    string root = Path.Combine(Path.Combine(appData, "Autodesk"), r);
                    if (!Directory.Exists(root))
                        continue;
                    string[] hits = Directory.GetFiles(root, name, SearchOption.AllDirectories);
                    if (hits != null && hits.Length > 0)
                        return hits[0];
                }
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// The code treats the eight bytes just before the zlib stream as two little-endian
        /// lengths: uncompressed size, then compressed size. A stream found before offset 8 is
        /// rejected because there is no room for them.
        /// </summary>
        internal static bool TryDisableViewNewFile(string pc3Path)
        {
            byte[] data = File.ReadAllBytes(pc3Path);
            int start = IndexOfZlib(data);
            if (start < 8)
                return false;

            byte[] raw = InflateZlib(data, start);
            if (raw == null || raw.Length == 0)
                return false;

            int idx = IndexOf(raw, ViewTrue);
            if (idx < 0)
                return false;

            // Only the first match is replaced. The bytes before it are copied, then FALSE, then
            // the remainder shifted by one byte.
            byte[] rawNew = new byte[raw.Length - ViewTrue.Length + ViewFalse.Length];
            Buffer.BlockCopy(raw, 0, rawNew, 0, idx);
            Buffer.BlockCopy(ViewFalse, 0, rawNew, idx, ViewFalse.Length);
            Buffer.BlockCopy(raw, idx + ViewTrue.Length, rawNew, idx + ViewFalse.Length, raw.Length - idx - ViewTrue.Length);

            byte[] zlibNew = DeflateZlib(rawNew);
            using (MemoryStream ms = new MemoryStream())
            {
                // The header is kept up to the old length fields, which are replaced with the new
                // sizes. For a stream at offset 60, bytes 0–51 are kept. The new file ends with
                // the new stream.
                ms.Write(data, 0, start - 8);
                WriteInt32Le(ms, rawNew.Length);
                WriteInt32Le(ms, zlibNew.Length);
                ms.Write(zlibNew, 0, zlibNew.Length);
                File.WriteAllBytes(pc3Path, ms.ToArray());
            }
            return true;
        }

        /// <summary>
        /// Finds the first 0x78 0xDA pair, the zlib header bytes for maximum compression that
        /// DeflateZlib also writes.
        /// </summary>
        private static int IndexOfZlib(byte[] file)
        {
            for (int i = 0; i < file.Length - 1; i++)
                if (file[i] == 0x78 && file[i + 1] == 0xda)
                    return i;
            return -1;
        }

        private static byte[] InflateZlib(byte[] file, int zlibStart)
        {
            using (MemoryStream payload = new MemoryStream(file, zlibStart, file.Length - zlibStart))
            {
                // DeflateStream reads raw deflate data, so the two zlib header bytes are skipped.
                // The trailing Adler-32 is left unread.
                payload.ReadByte();
                payload.ReadByte();
                using (DeflateStream ds = new DeflateStream(payload, CompressionMode.Decompress))
                using (MemoryStream outMs = new MemoryStream())
                {
                    byte[] buf = new byte[8192];
                    int n;
                    while ((n = ds.Read(buf, 0, buf.Length)) > 0)
                        outMs.Write(buf, 0, n);
                    return outMs.ToArray();
                }
            }
        }

        private static byte[] DeflateZlib(byte[] raw)
        {
            using (MemoryStream outMs = new MemoryStream())
            {
                outMs.WriteByte(0x78);
                outMs.WriteByte(0xda);
                // leaveOpen keeps outMs usable after disposing the DeflateStream, which flushes
                // the final block before the checksum is appended.
                using (DeflateStream ds = new DeflateStream(outMs, CompressionMode.Compress, true))
                    ds.Write(raw, 0, raw.Length);
                // zlib stores the Adler-32 of the uncompressed data big-endian after the deflate
                // data.
                uint a = Adler32(raw);
                outMs.WriteByte((byte)((a >> 24) & 0xff));
                outMs.WriteByte((byte)((a >> 16) & 0xff));
                outMs.WriteByte((byte)((a >> 8) & 0xff));
                outMs.WriteByte((byte)(a & 0xff));
                return outMs.ToArray();
            }
        }

        /// <summary>
        /// Standard Adler-32 modulo 65521. For bytes {1,2}: s1 goes 2 then 4, s2 goes 2 then 6,
        /// giving 0x00060004.
        /// </summary>
        private static uint Adler32(byte[] data)
        {
            uint s1 = 1, s2 = 0;
            for (int i = 0; i < data.Length; i++)
            {
                s1 = (s1 + data[i]) % 65521;
                s2 = (s2 + s1) % 65521;
            }
            return (s2 << 16) | s1;
        }

        /// <summary>
        /// Least significant byte first: 300 (0x12C) is written as 2C 01 00 00.
        /// </summary>
        private static void WriteInt32Le(Stream s, int value)
        {
            s.WriteByte((byte)(value & 0xff));
            s.WriteByte((byte)((value >> 8) & 0xff));
            s.WriteByte((byte)((value >> 16) & 0xff));
            s.WriteByte((byte)((value >> 24) & 0xff));
        }

        /// <summary>
        /// Plain byte-by-byte scan returning the first match. It gives -1 for null or empty inputs
        /// or when the needle is longer than the haystack.
        /// </summary>
        private static int IndexOf(byte[] hay, byte[] needle)
        {
            if (hay == null || needle == null || needle.Length == 0 || hay.Length < needle.Length)
                return -1;
            for (int i = 0; i <= hay.Length - needle.Length; i++)
            {
                bool ok = true;
                for (int j = 0; j < needle.Length; j++)
                {
                    if (hay[i + j] != needle[j]) { ok = false; break; }
                }
                if (ok) return i;
            }
            return -1;
        }

    }
}
