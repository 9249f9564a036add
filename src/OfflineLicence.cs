/*
 * Decides whether an offline licence applies to this processor. A JSON envelope holds a base64
 * payload and signature; the payload is verified with RSA/SHA-256 against the built-in public key,
 * then its fields must match the normalised MAC and a SHA-256 digest of the entered key. Any
 * failed check or thrown exception gives false, so callers only ever get a boolean.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ExtensionDevice_Shelly_Pro1PM_IP
{
    internal static class OfflineLicence
    {
        private const string Modulus = "te4aZa/k3vh9cLvAmRfZvE3/hJycbGjA+A8sNVEyweywEyRAFOIQ/nfpMVLX6rD/oWvq9xZoMaWtZzIVchbX6IJZinLZCWhAYejjlMOKHH2bdK3dkESKATLghleQwsrCuv7PY/6dARYPSnFNuJslDir713dQQFAoTQQV7e//nFtz8M4tUrjEQmstmK/3W2uxv883GyBZBRBYukH6JASv8EzhNQawcgnuRIRlEVtn5mWBZlDBdHdTxO2E7bKQGe+K74zu5OJ20vcd7SmnMYzW2crL9kRC3QNvhc9A32SGGcuDaoYlIHcU8V9UMdbvDqeR2YA2v9/bGbjgSk/4RgkEHuDsiGGu48jbWCdoJHt6b9y4c6Y0VlqhC/Wjmy1tGfN/rAUJeOolCfJ3BzGPOeIZs1dW5w9FZFkk4MLTpm9NpHBZy4v8Bb6vowXKxS3WARELkPmlZwQVAiZ0rS2HJ1AuzBDSGl4TX7lyE9f2xM3dkGwb2AMMPdYURkFEvoFu3nSV";
        private const string Exponent = "AQAB";

        public static bool IsValid(string envelopeJson, string processorMac, string licenceKey)
        {
            try
            {
                // Size limits bound the parsing work before anything is decoded, and an empty key
                // can never match a digest.
                if (string.IsNullOrWhiteSpace(envelopeJson) || envelopeJson.Length > 16384 || string.IsNullOrWhiteSpace(licenceKey))
                    return false;
                // Separators are stripped and letters upper-cased, so "aa:bb:cc:dd:ee:ff" becomes
                // "AABBCCDDEEFF", the form compared with the payload's mac field.
                string expected = (processorMac ?? string.Empty).Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant();
                if (expected.Length != 12)
                    return false;
                foreach (char c in expected)
                    if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F')))
                        return false;
                JObject envelope = JObject.Parse(envelopeJson);
                // A missing field casts to null, the base64 decode then throws, and the catch
                // returns false.
                byte[] payload = Convert.FromBase64String((string)envelope["payload"]);
                byte[] signature = Convert.FromBase64String((string)envelope["signature"]);
                // A 384-byte signature is the size produced by a 3072-bit RSA key.
                if (payload.Length == 0 || payload.Length > 8192 || signature.Length != 384)
                    return false;
                using (var rsa = new Crestron.SimplSharp.Cryptography.RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(new Crestron.SimplSharp.Cryptography.RSAParameters { Modulus = Convert.FromBase64String(Modulus), Exponent = Convert.FromBase64String(Exponent) });
                    if (!rsa.VerifyData(payload, "SHA256", signature))
                        return false;
                }
                // This UTF-8 decoder throws on invalid bytes instead of substituting them.
                JObject license = JObject.Parse(new UTF8Encoding(false, true).GetString(payload));
                // expires_at must be present and explicitly JSON null, so an absent field or any
                // date fails.
                if ((int?)license["version"] != 1 || (string)license["key_id"] != "solvador-rsa-2026-01" || (string)license["product"] != "shelly-pro1pm" || (string)license["mac"] != expected || (string)license["status"] != "active" || license["expires_at"] == null || license["expires_at"].Type != JTokenType.Null)
                    return false;
                using (var sha = SHA256.Create())
                {
                    // The trimmed key is hashed and written as 64 lowercase hex characters, then
                    // compared ordinally with the stored digest.
                    string digest = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(licenceKey.Trim()))).Replace("-", "").ToLowerInvariant();
                    return string.Equals((string)license["license_key_sha256"], digest, StringComparison.Ordinal);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
