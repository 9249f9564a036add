using System;
using System.Security.Cryptography;
using System.Text;

namespace ExtensionDevice_Shelly_Pro1PM_IP
{
    /// <summary>
    /// Keeps the state of one HTTP Digest (SHA-256, qop=auth) challenge for user "admin". The nonce
    /// count rises with each header built from that challenge.
    /// </summary>
    internal sealed class ShellyDigest
    {
        private string realm, nonce, opaque;
        private uint count;

        internal void Clear() { realm = nonce = opaque = null; count = 0; }
        internal bool HasChallenge { get { return nonce != null; } }

        /// <summary>
        /// Any earlier challenge is cleared first, so a rejected challenge leaves HasChallenge
        /// false.
        /// </summary>
        internal bool Accept(string challenge)
        {
            Clear();
            if (string.IsNullOrEmpty(challenge) || challenge.Length > 4096 || !challenge.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
                return false;
            var values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Values may be quoted with backslash escapes or bare tokens. A repeated parameter
            // name keeps its last value.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(challenge.Substring(7), @"([A-Za-z][A-Za-z0-9_-]*)\s*=\s*(?:""((?:\\.|[^""\\])*)""|([^,\s]+))"))
                values[m.Groups[1].Value] = m.Groups[2].Success ? System.Text.RegularExpressions.Regex.Replace(m.Groups[2].Value, @"\\(.)", "$1") : m.Groups[3].Value;
            string algorithm, qop, realmValue, nonceValue;
            if (!values.TryGetValue("algorithm", out algorithm) || !StringComparer.OrdinalIgnoreCase.Equals(algorithm, "SHA-256") ||
                !values.TryGetValue("qop", out qop) || !Array.Exists(qop.Split(','), x => x.Trim() == "auth") ||
                !values.TryGetValue("realm", out realmValue) || !values.TryGetValue("nonce", out nonceValue) ||
                string.IsNullOrEmpty(realmValue) || string.IsNullOrEmpty(nonceValue))
                return false;
            realm = realmValue; nonce = nonceValue; values.TryGetValue("opaque", out opaque);
            return true;
        }

        internal string Header(string method, string uri, string password)
        {
            // Stops before the 32-bit nonce count wraps, which would reuse an nc value. A new
            // challenge must be accepted to continue.
            if (!HasChallenge || count == uint.MaxValue)
                throw new InvalidOperationException("Fresh challenge required.");
            // nc is eight lowercase hex digits, so the first request sends 00000001.
            string nc = (++count).ToString("x8", System.Globalization.CultureInfo.InvariantCulture);
            var nonceBytes = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(nonceBytes);
            string cnonce = Hex(nonceBytes);
            // response = H(H(admin:realm:password):nonce:nc:cnonce:auth:H(method:uri)), with each
            // H giving lowercase hex SHA-256.
            string response = Hash(Hash("admin:" + realm + ":" + password) + ":" + nonce + ":" + nc + ":" + cnonce + ":auth:" + Hash(method + ":" + uri));
            return "Digest username=\"admin\", realm=" + Quote(realm) + ", nonce=" + Quote(nonce) + ", uri=" + Quote(uri) + ", algorithm=SHA-256, response=" + Quote(response) + ", qop=auth, nc=" + nc + ", cnonce=" + Quote(cnonce) + (opaque == null ? "" : ", opaque=" + Quote(opaque));
        }

        /// <summary>
        /// CR or LF inside a server-supplied value would split the header, so it is refused rather
        /// than escaped.
        /// </summary>
        private static string Quote(string value) { if (value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0) throw new FormatException("Invalid challenge."); return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
        private static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant(); }
        private static string Hash(string text) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text))); }
    }
}
