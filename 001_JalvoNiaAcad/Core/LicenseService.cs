using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JalvoNia.Core
{
    /// <summary>Registration state of this machine.</summary>
    public enum LicenseState
    {
        Unregistered,
        Registered,
        /// <summary>A stored code exists but no longer verifies (for example another machine).</summary>
        Invalid
    }

    /// <summary>
    /// Registration only, no trial. A registration code is an RSA signature (SHA-256, PKCS#1 v1.5,
    /// base64 or hex) of the machine code, checked against the public key below. The private key
    /// is not kept anywhere, so AllowUse is true only for a code signed by its holder.
    /// </summary>
    public static class LicenseService
    {
        private const string Modulus =
            "mj3gsQZlm3TVeBL8PrZr9O0QQtMIz5IezROMgxGBDu0CbfRCMwUlbBBm6IVK5CHPhcfg4CA3d+Z7uSl0Olfa5r7QRkk3JnT/" +
            "mbGFkQwYhOswy/f1Hh8Nel+IxXGXtadJlXtG3iLTmuRk1atejCcrgY9PbahaH73OPkkFO/r5jSbM558NpZKebeKLq6vxX9lL" +
            "6q03rm9J3ateSzKl7HooO3zddRWcwU99Ut20OE9ms3DYSIhQkYd6rDERLAggECdH9ii3iEyMwJrsh3ofMPke8tOr65KmW3h0" +
            "KSOF3E0LtWaoVVIgPo6jzAYm5MkGnsVFuas2jFvdi4v/CDzr+/wX2Q==";
        private const string Exponent = "AQAB";

        private static string _reason = string.Empty;

        /// <summary>%APPDATA%\JalvoNia\license.txt, holding the last accepted code.</summary>
        public static string LicenseFile
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalvoNia", "license.txt");
            }
        }

        /// <summary>True only when the stored code verifies for this machine right now.</summary>
        public static bool AllowUse
        {
            get { return GetState() == LicenseState.Registered; }
        }

        /// <summary>
        /// Five groups of four hex digits from a SHA-256 hash of machine name, user and OS, e.g.
        /// "3F2A-09C1-…". The same machine and user always give the same code.
        /// </summary>
        public static string MachineCode()
        {
            string facts = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion.Platform + "|" + Environment.OSVersion.Version;
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(facts.ToUpperInvariant()));
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 10; i++)
            {
                if (i > 0 && i % 2 == 0)
                {
                    sb.Append('-');
                }
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>Re-reads and re-verifies the stored code on every call.</summary>
        public static LicenseState GetState()
        {
            string code = null;
            try
            {
                if (File.Exists(LicenseFile))
                {
                    code = File.ReadAllText(LicenseFile);
                }
            }
            catch (Exception ex)
            {
                _reason = "无法读取注册信息：" + ex.Message;
                return LicenseState.Unregistered;
            }
            if (code == null || code.Trim().Length == 0)
            {
                _reason = string.Empty;
                return LicenseState.Unregistered;
            }
            string reason;
            if (Verify(code, out reason))
            {
                _reason = string.Empty;
                return LicenseState.Registered;
            }
            _reason = "已保存的" + reason;
            return LicenseState.Invalid;
        }

        public static string StatusText()
        {
            LicenseState state = GetState();
            if (state == LicenseState.Registered)
            {
                return "已注册（机器码 " + MachineCode() + "）";
            }
            string why = _reason.Length == 0 ? string.Empty : "：" + _reason;
            return "迪速批量打印 未注册" + why + "。请用 JALVONIAREG 输入注册码（机器码 " + MachineCode() + "）";
        }

        /// <summary>
        /// Checks the code against this machine's code. On refusal reason tells why; on success it
        /// is empty.
        /// </summary>
        public static bool Verify(string code, out string reason)
        {
            reason = string.Empty;
            if (code == null || code.Trim().Length == 0)
            {
                reason = "注册码为空";
                return false;
            }
            byte[] signature = Decode(code);
            if (signature == null || signature.Length != 256)
            {
                reason = "注册码无效：格式不正确（应为 base64 或十六进制签名）";
                return false;
            }
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    RSAParameters p = new RSAParameters();
                    p.Modulus = Convert.FromBase64String(Modulus);
                    p.Exponent = Convert.FromBase64String(Exponent);
                    rsa.ImportParameters(p);
                    byte[] data = Encoding.UTF8.GetBytes(MachineCode());
                    if (rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                reason = "注册码无效：校验失败（" + ex.Message + "）";
                return false;
            }
            reason = "注册码无效：与本机机器码不匹配";
            return false;
        }

        /// <summary>Verifies the code and stores it only when it is accepted.</summary>
        public static bool Register(string code, out string reason)
        {
            if (!Verify(code, out reason))
            {
                return false;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile));
                File.WriteAllText(LicenseFile, code.Trim());
            }
            catch (Exception ex)
            {
                reason = "注册码有效，但无法保存：" + ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>Hex (whitespace and dashes ignored) or base64; null when neither parses.</summary>
        private static byte[] Decode(string code)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in code)
            {
                if (!char.IsWhiteSpace(c))
                {
                    sb.Append(c);
                }
            }
            string s = sb.ToString();
            string hex = s.Replace("-", string.Empty);
            bool isHex = hex.Length > 0 && hex.Length % 2 == 0;
            foreach (char c in hex)
            {
                isHex &= Uri.IsHexDigit(c);
            }
            if (isHex && hex.Length == 512)
            {
                byte[] bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                }
                return bytes;
            }
            try
            {
                return Convert.FromBase64String(s);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
