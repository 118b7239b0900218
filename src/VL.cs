/* ───────────────────────── The VL helpers ─────────────────────────
 *  What the Map Maker asks of its launcher library: hashes, the build
 *  numbers of the update server's info, plain HTTP and the signature check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace VL
{
    static class Util
    {
        // Lowercase hex SHA-256 of the bytes.
        public static string Sha(byte[] data)
        {
            using (var h = SHA256.Create())
            {
                var sb = new StringBuilder();
                foreach (byte b in h.ComputeHash(data)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }

    // ---- One line of the update server's info: "NAME BUILD SHA SIZE".
    class LauncherInfo
    {
        public int Build; public string Sha; public long Size;

        public static string MapMakerVersion(int build) { return "1.0." + build; }

        // The third part of the file's version (1.0.1 -> 1), or 0 when it has none.
        public static int BuildOf(string exe) { try { return FileVersionInfo.GetVersionInfo(exe).FileBuildPart; } catch { return 0; } }

        // The entry for program 'name'; an info text without it throws, which stops the update.
        public static LauncherInfo Parse(string text, string name)
        {
            foreach (string ln in text.Split('\n'))
            {
                string[] p = ln.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 4 && p[0] == name) return new LauncherInfo { Build = int.Parse(p[1]), Sha = p[2].ToLowerInvariant(), Size = long.Parse(p[3]) };
            }
            throw new FormatException("No entry for " + name + " in the update info.");
        }
    }

    static class Net
    {
        // Returns the HTTP status, with the reply's body in 'reply' whatever the status; 0 when nothing answered.
        public static int Send(string method, string url, byte[] body, string contentType, string auth, out byte[] reply, int timeoutMs)
        {
            reply = new byte[0];
            HttpWebResponse res = null;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method; req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
                if (contentType != null) req.ContentType = contentType;
                if (auth != null) req.Headers[HttpRequestHeader.Authorization] = auth;
                if (body != null) using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                try { res = (HttpWebResponse)req.GetResponse(); }
                catch (WebException e) { res = e.Response as HttpWebResponse; if (res == null) return 0; }
                using (var ms = new MemoryStream())
                {
                    using (Stream s = res.GetResponseStream()) s.CopyTo(ms);
                    reply = ms.ToArray();
                }
                return (int)res.StatusCode;
            }
            catch { return res != null ? (int)res.StatusCode : 0; }
            finally { if (res != null) res.Close(); }
        }
    }

    static class Sign
    {
        // True only when sig is an RSA PKCS#1 v1.5 SHA-256 signature of data under the XML public key.
        public static bool Check(byte[] data, byte[] sig, string key)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(key);
                    return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch { return false; }
        }
    }
}
