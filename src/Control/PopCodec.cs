/*
 * Builds the canonical byte string for a request and supplies the base64url, RSA and
 * signature-format helpers around it. Every binary value travels as unpadded base64url, and Decode
 * accepts only one spelling of each byte array. Canonical checks every input first and then joins
 * them with newlines in a fixed order behind a version line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Selnevan.Bridge.Control
{
    public static class PopCodec
    {
        public const string Profile = "bridge-control/1";
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        public static string Encode(byte[] b) { if (b == null) throw new ArgumentNullException("b"); return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        /// <summary>
        /// n bytes need at most ceil(n/3)*4 characters, so maxBytes 32 allows 44. Padding is
        /// restored as (4 - len % 4) % 4 '=' signs, one for 43 characters. The re-encoded bytes
        /// must reproduce the input, which rejects strings whose unused trailing bits are not zero.
        /// </summary>
        public static byte[] Decode(string s, int maxBytes)
        {
            if (maxBytes < 1 || maxBytes > 65536 || s == null || s.Length == 0 || s.Length > (maxBytes + 2) / 3 * 4) throw new FormatException("base64_cap");
            foreach (char c in s) { bool ok = c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '-' || c == '_'; if (!ok) throw new FormatException("base64_alphabet"); }
            byte[] b = Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/') + new string('=', (4 - s.Length % 4) % 4));
            if (b.Length > maxBytes || Encode(b) != s) throw new FormatException("base64_noncanonical");
            return b;
        }
        /// <summary>
        /// Beyond the length and character checks, the strict encoder throws on an unpaired
        /// surrogate, and that surfaces as an encoder exception rather than a FormatException.
        /// </summary>
        static void Line(string s, int max) { if (string.IsNullOrEmpty(s) || s.Length > max) throw new FormatException("line_cap"); foreach (char c in s) if (char.IsControl(c) || char.IsWhiteSpace(c)) throw new FormatException("line_control"); Utf8.GetBytes(s); }
        public static void ValidateDate(string s)
        {
            // Digits and separators of yyyy-MM-ddTHH:mm:ssZ are checked position by position.
            // TryParseExact then rejects strings that have the right shape but no real calendar
            // value, such as month 13.
            if (s == null || s.Length != 20) throw new FormatException("date");
            for (int i = 0; i < 20; i++) { char exp = i == 4 || i == 7 ? '-' : i == 10 ? 'T' : i == 13 || i == 16 ? ':' : i == 19 ? 'Z' : '0'; if (exp == '0') { if (s[i] < '0' || s[i] > '9') throw new FormatException("date"); } else if (s[i] != exp) throw new FormatException("date"); }
            DateTime dt; if (!DateTime.TryParseExact(s, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) throw new FormatException("date_calendar");
        }
        public static void ValidateTarget(string s)
        {
            Line(s, 2048); if (!s.StartsWith("/", StringComparison.Ordinal) || s.IndexOf('#') >= 0 || s.IndexOf("://", StringComparison.Ordinal) >= 0) throw new FormatException("raw_target");
            // A key is the text before the first '=' of each '&'-separated pair, compared
            // ordinally without percent-decoding. So "a&a=1" is a duplicate while "a" and "%61"
            // are not, and empty pairs from "&&" are skipped.
            int q = s.IndexOf('?'); if (q >= 0) { Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.Ordinal); foreach (string pair in s.Substring(q + 1).Split('&')) { if (pair.Length == 0) continue; string name = pair.Split('=')[0]; if (seen.ContainsKey(name)) throw new FormatException("duplicate_query_key"); seen.Add(name, true); } }
        }
        public static byte[] Canonical(string audience, string method, string target, string date, string nonce, byte[] rawBody, int generation, string deviceId, string kid)
        {
            Line(audience, 512); if (!audience.StartsWith("https://", StringComparison.Ordinal)) throw new FormatException("audience"); Uri u; if (!Uri.TryCreate(audience, UriKind.Absolute, out u) || u.Scheme != "https" || u.UserInfo.Length != 0 || u.Query.Length != 0 || u.Fragment.Length != 0 || u.AbsolutePath != "/") throw new FormatException("audience");
            // Generation 0 forbids a device id. Any higher generation needs the lowercase
            // hyphenated GUID that ToString("D") reproduces, so uppercase or braced spellings
            // fail. kid must decode to exactly 32 bytes, which is 43 characters.
            if (method != "GET" && method != "POST") throw new FormatException("method"); ValidateTarget(target); ValidateDate(date); byte[] n = Decode(nonce, 512); if (n.Length < 16) throw new FormatException("nonce_entropy"); if (Decode(kid, 32).Length != 32) throw new FormatException("kid"); if (generation < 0) throw new FormatException("generation"); if (generation == 0) { if (deviceId != null) throw new FormatException("prebinding_identity"); } else { Line(deviceId, 128); Guid g; try { g = new Guid(deviceId); } catch (FormatException) { throw new FormatException("device_id"); } if (g.ToString("D") != deviceId) throw new FormatException("device_id_canonical"); }
            // An empty body is allowed and contributes the SHA-256 of zero bytes. Nonce and kid
            // enter as their original strings, which Decode has already shown to be canonical.
            if (rawBody == null || rawBody.Length > 16384) throw new FormatException("body_cap"); string digest; using (SHA256 sha = SHA256.Create()) digest = Encode(sha.ComputeHash(rawBody)); string identity = "bridge-contract-version:" + Profile + "\nbridge-key-generation:" + generation.ToString(CultureInfo.InvariantCulture); if (deviceId != null) identity += "\nbridge-device-id:" + deviceId; return Utf8.GetBytes("selnevan-bridge-pop/1\n" + audience + "\n" + method + "\n" + target + "\n" + date + "\n" + nonce + "\n" + digest + "\n" + identity + "\n" + kid);
        }
        /// <summary>
        /// Members appear as e, kty, n in sorted order with no whitespace, so the hash depends only
        /// on the two key values.
        /// </summary>
        public static string RsaThumbprint(string n, string e) { ValidateRsa(n, e); string canonical = "{\"e\":\"" + e + "\",\"kty\":\"RSA\",\"n\":\"" + n + "\"}"; using (SHA256 s = SHA256.Create()) return Encode(s.ComputeHash(Utf8.GetBytes(canonical))); }
        static byte[] ValidateRsa(string n, string e)
        {
            byte[] b = Decode(n, 512), exp = Decode(e, 3);
            if (exp.Length != 3 || exp[0] != 1 || exp[1] != 0 || exp[2] != 1 || b[0] == 0) throw new FormatException("rsa_integer");
            // b[0] is non-zero, so the loop ends. A 256-byte modulus starting 0x80 has 2048 bits;
            // one starting 0x7F has 2047 and is rejected.
            int lead = 0, mask = 0x80; while ((b[0] & mask) == 0) { lead++; mask >>= 1; } int bits = b.Length * 8 - lead; if (bits < 2048 || bits > 4096) throw new FormatException("rsa_bits");
            return b;
        }
        public static bool VerifyRsa(string n, string e, byte[] message, byte[] signature)
        {
            // Malformed keys and cryptographic errors yield false instead of an exception. The
            // signature must be exactly as long as the modulus.
            try { byte[] b = ValidateRsa(n, e); if (message == null || message.Length > 24576 || signature == null || signature.Length != b.Length) return false; RSAParameters p = new RSAParameters { Modulus = b, Exponent = Decode(e, 3) };
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.ImportParameters(p); return rsa.VerifyData(message, "SHA256", signature); }
            } catch (FormatException) { return false; } catch (CryptographicException) { return false; }
        }
        public static byte[] P1363ToDer(byte[] sig)
        {
            if (sig == null || sig.Length != 64) throw new FormatException("p1363_length");
            List<byte> integers = new List<byte>();
            // Each 32-byte half becomes a DER INTEGER: leading zeros are dropped, keeping at least
            // one byte, and 0x00 is prefixed when the top bit is set. A half beginning 00 00 9A
            // gets length 31.
            for (int part = 0; part < 2; part++) { int start = part * 32, end = start + 32; while (start < end - 1 && sig[start] == 0) start++; bool pad = (sig[start] & 0x80) != 0; integers.Add(2); integers.Add((byte)(end - start + (pad ? 1 : 0))); if (pad) integers.Add(0); for (int k = start; k < end; k++) integers.Add(sig[k]); }
            // Two integers of at most 35 bytes make at most 70 content bytes, which is under 128,
            // so one-byte lengths suffice.
            List<byte> der = new List<byte>(); der.Add(0x30); der.Add((byte)integers.Count); der.AddRange(integers); return der.ToArray();
        }
    }
}
