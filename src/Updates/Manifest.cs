/*
 * Parses and validates the release manifest, a small line-oriented ASCII text of name=value pairs
 * in one fixed order. Parse runs the private constructor, which rejects anything outside the
 * accepted shape and ranges. The constructor also keeps a copy of the exact input bytes in Wire
 * for signature checking. Hex and Digest define the 64-character lowercase SHA-256 form used for
 * keys, bindings and package hashes.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Selnevan.Bridge.Updates
{
    internal sealed class Manifest
    {
        internal const int MaxBytes = 2048;
        internal const int MaxPackage = 8388608;

        /// <summary>
        /// Field names in the only accepted order; the constructor indexes fields by their position
        /// in this array.
        /// </summary>
        private static readonly string[] Names =
        {
            "profile", "key", "channel", "os", "arch", "binding", "sequence", "issued", "expires", "version",
            "security", "floor", "consent", "size", "sha256", "rollback_version", "rollback_security", "rollback_sha256"
        };

        internal readonly string Key, Channel, OS, Arch, Binding, Hash, RollbackHash;
        internal readonly long Sequence, Issued, Expires, Size, Security, Floor, Consent, Version,
            RollbackVersion, RollbackSecurity;
        internal readonly byte[] Wire;

        private Manifest(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaxBytes)
                throw new FormatException("manifest size");
            foreach (byte value in bytes)
                if (value != 10 && (value < 33 || value > 126)) throw new FormatException("ASCII canonical");
            string[] lines = Encoding.ASCII.GetString(bytes).Split('\n');
            // Requires exactly one line per name plus an empty final piece, so the text must end
            // with a single LF: 18 lines yield 19 pieces after Split.
            if (lines.Length != Names.Length + 1 || lines[Names.Length] != string.Empty)
                throw new FormatException("closed fields");
            string[] fields = new string[Names.Length];
            for (int i = 0; i < Names.Length; i++)
            {
                string prefix = Names[i] + "=";
                // Each line must begin with its own name followed by '='; the value is the rest of
                // the line.
                if (!lines[i].StartsWith(prefix, StringComparison.Ordinal)) throw new FormatException("field order");
                fields[i] = lines[i].Substring(prefix.Length);
            }
            // The key, binding, sha256 and rollback_sha256 values must all pass Hex.
            if (fields[0] != "selnevan.bridge.update.local.v1" || !Hex(fields[1]) || !Hex(fields[5]) ||
                !Hex(fields[14]) || !Hex(fields[17]))
                throw new FormatException("profile/hash");
            if (fields[2] != "internal" && fields[2] != "pilot" && fields[2] != "stable")
                throw new FormatException("channel");
            if (fields[3] != "win7sp1" && fields[3] != "win10" && fields[3] != "win11")
                throw new FormatException("os");
            if (fields[4] != "x86" && fields[4] != "x64")
                throw new FormatException("arch");
            Key = fields[1];
            Channel = fields[2];
            OS = fields[3];
            Arch = fields[4];
            Binding = fields[5];
            Sequence = Number(fields[6]);
            Issued = Number(fields[7]);
            Expires = Number(fields[8]);
            Version = Number(fields[9]);
            Security = Number(fields[10]);
            Floor = Number(fields[11]);
            Consent = Number(fields[12]);
            Size = Number(fields[13]);
            Hash = fields[14];
            RollbackVersion = Number(fields[15]);
            RollbackSecurity = Number(fields[16]);
            RollbackHash = fields[17];
            // Cross-field rules: Expires is at most 86400 after Issued (Issued 1000 allows Expires
            // up to 87400), Floor lies within 1..Security, the rollback version is strictly below
            // Version, and the rollback security is at least Floor.
            if (Sequence < 1 || Issued < 1 || Expires <= Issued || Expires - Issued > 86400 || Version < 1 ||
                Security < 1 || Floor < 1 || Floor > Security || Consent < 1 || Size < 1 || Size > MaxPackage ||
                RollbackVersion < 1 || RollbackVersion >= Version || RollbackSecurity < Floor)
                throw new FormatException("bounds");
            // Wire keeps the bytes exactly as received, and ReleaseAuthority.Verify checks the
            // signature over them.
            Wire = (byte[])bytes.Clone();
        }

        internal static bool Hex(string s)
        {
            // Accepts exactly 64 characters from 0-9 and a-f. Uppercase is rejected, which matches
            // Digest's lowercase output.
            if (s == null || s.Length != 64) return false;
            foreach (char ch in s)
                if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f')) return false;
            return true;
        }

        private static long Number(string s)
        {
            // Only canonical decimals pass: non-empty, at most 16 digits and no leading zero
            // except for "0" itself, so "007" is rejected.
            if (s.Length == 0 || s.Length > 16 || (s.Length > 1 && s[0] == '0'))
                throw new FormatException("number");
            foreach (char ch in s)
                if (ch < '0' || ch > '9') throw new FormatException("number");
            long value;
            // NumberStyles.None forbids signs and whitespace. Values above 9007199254740991 are
            // rejected, so "9999999999999999" fails even though it has only 16 digits.
            if (!long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value) || value > 9007199254740991)
                throw new FormatException("number range");
            return value;
        }

        internal static Manifest Parse(byte[] bytes)
        {
            return new Manifest(bytes);
        }

        internal static string Digest(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
