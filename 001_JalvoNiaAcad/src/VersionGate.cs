/*
 * Decides whether the plugin may run. It reads Application.Version, rejects major versions below
 * 26, and then requires the host to look like AutoCAD LT. It returns true with an empty reason, or
 * false with a message for the command line.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace JalvoNia.Acad
{
    /// <summary>
    /// 仅接受主版本不低于 26 的 AutoCAD LT 宿主。
    /// </summary>
    internal static class VersionGate
    {
        public static bool Accept(out string reason)
        {
            reason = string.Empty;
            Version cad;
            try
            {
                // If the version cannot be read, the host is rejected with the exception message
                // instead of throwing.
                cad = Application.Version;
            }
            catch (Exception ex)
            {
                reason = "无法读取 AutoCAD 版本: " + ex.Message;
                return false;
            }

            int major = cad.Major;
            int minor = cad.Minor;

            // Example: version 25.1 is rejected and the message shows "25.1". A major version of
            // 26 or above goes on to the LT check.
            if (major < 26)
            {
                reason = "本份 JALVONIA 仅适用于 AutoCAD LT 2027（当前 "
                    + major + "." + minor + "）";
                return false;
            }

            if (!IsAutoCadLtHost())
            {
                reason = "本份为 AutoCAD LT 2027 专用，完整版请安装 out\\2027。";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Either check is enough: PROGRAM containing "lt" in any case, or LOCALROOTPREFIX
        /// containing "AutoCAD LT". Each read is guarded, so an exception falls through to the next
        /// check, and false is returned when neither matches.
        /// </summary>
        private static bool IsAutoCadLtHost()
        {
            try
            {
                object program = Application.GetSystemVariable("PROGRAM");
                string prog = program == null ? string.Empty : Convert.ToString(program);
                if (!string.IsNullOrEmpty(prog)
                    && prog.IndexOf("lt", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            catch
            {
            }
            try
            {
                string loc = Convert.ToString(Application.GetSystemVariable("LOCALROOTPREFIX"));
                if (!string.IsNullOrEmpty(loc)
                    && loc.IndexOf("AutoCAD LT", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
