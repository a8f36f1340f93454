/*
 * Parses a fixed-format text policy and checks it against observed time and trust state. Parse
 * enforces the byte-level shape and line order, the constructor validates each value, and
 * CheckConstraints tests the parsed policy against the current time and observed revision and
 * epoch. Every failure throws FormatException ENROLLMENT_POLICY_INVALID.
 */
using System;
using System.Globalization;
using System.Text;

namespace Selnevan.Bridge.ControlLifecycle
{
    internal sealed class UntrustedEnrollmentPolicy
    {
        internal const int MaximumBytes = 16384;
        internal const string Contract = "87894f96ffb608ee19072f26141dc3ffe363bff426dbadc799f6ef749fbaff89";
        internal const string Schema = "af3a79aed8b18146ea284cee4d48ac9a87e57ad91cc608c7bdacbadec7989372";
        /// <summary>
        /// Line order is fixed: line i must start with Names[i] followed by '='.
        /// </summary>
        private static readonly string[] Names = new string[] { "schema",
            "purpose", "package_id", "package_version", "package_sha256", "origin",
            "config_id", "config_version", "config_sha256", "contract_sha256",
            "dto_schema_sha256", "not_before", "not_after", "keyid", "revision",
            "trust_epoch", "minimum_revision", "revoked_keyids",
            "revoked_package_sha256s" };
        internal readonly string PackageId, PackageHash, Origin, ConfigurationId,
            ConfigurationHash, KeyId;
        internal readonly long PackageVersion, ConfigurationVersion, NotBefore,
            NotAfter, Revision, TrustEpoch, MinimumRevision;
        private readonly string[] revokedKeys, revokedPackages;
        private UntrustedEnrollmentPolicy(string[] v)
        {
            // Schema, purpose and package id must equal these constants exactly.
            Require(v[0] == "selnevan.bridge.enrollment-init.v1" &&
                v[1] == "local-enrollment-initialize");
            Require(v[2] == "selnevan-bridge");
            PackageId = v[2];
            PackageVersion = Number(v[3], false);
            PackageHash = Hash(v[4]);
            Origin = new Policy(v[5]).Origin;
            ConfigurationId = Identifier(v[6]);
            ConfigurationVersion = Number(v[7], false);
            ConfigurationHash = Hash(v[8]);
            Require(v[9] == Contract && v[10] == Schema);
            NotBefore = Number(v[11], true);
            NotAfter = Number(v[12], false);
            // The window must be non-empty and span at most 2592000; e.g. NotBefore 100 with
            // NotAfter 100 fails.
            Require(NotBefore <= 253402300799L && NotAfter <= 253402300799L &&
                NotAfter > NotBefore && NotAfter - NotBefore <= 2592000);
            KeyId = Hash(v[13]);
            Revision = Number(v[14], false);
            TrustEpoch = Number(v[15], false);
            MinimumRevision = Number(v[16], false);
            Require(MinimumRevision <= Revision);
            revokedKeys = Hashes(v[17]);
            revokedPackages = Hashes(v[18]);
        }
        private static void Require(bool valid)
        {
            if (!valid) throw new FormatException("ENROLLMENT_POLICY_INVALID");
        }
        /// <summary>
        /// Accepts only canonical decimal: 1 to 19 digits, no sign, no leading zero (so "007"
        /// fails), fitting in a long; zero passes only when the flag is set.
        /// </summary>
        private static long Number(string s, bool zero)
        {
            Require(s.Length > 0 && s.Length <= 19 && (s.Length == 1 || s[0] != '0'));
            foreach (char c in s) Require(c >= '0' && c <= '9');
            long r;
            Require(long.TryParse(s, NumberStyles.None,
                CultureInfo.InvariantCulture, out r));
            Require(zero ? r >= 0 : r > 0);
            return r;
        }
        private static string Hash(string s)
        {
            Require(s.Length == 64);
            foreach (char c in s)
                Require((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
            return s;
        }
        private static string Identifier(string s)
        {
            Require(s.Length > 0 && s.Length <= 128);
            foreach (char c in s)
                Require((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                    (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '-');
            return s;
        }
        /// <summary>
        /// Entries must be in strictly ascending ordinal order, which also rules out duplicates; an
        /// empty string means none, while a trailing comma yields an empty entry that fails the
        /// length check.
        /// </summary>
        private static string[] Hashes(string s)
        {
            if (s.Length == 0) return new string[0];
            string[] r = s.Split(new char[] { ',' });
            for (int i = 0; i < r.Length; i++)
            {
                Hash(r[i]);
                if (i > 0) Require(string.CompareOrdinal(r[i - 1], r[i]) < 0);
            }
            return r;
        }
        internal static UntrustedEnrollmentPolicy Parse(byte[] bytes)
        {
            Require(bytes != null && bytes.Length > 0 && bytes.Length <= MaximumBytes);
            byte[] canonical = (byte[])bytes.Clone();
            // Only LF and visible ASCII are allowed, so spaces, tabs and CR make the policy
            // invalid.
            foreach (byte b in canonical) Require(b == 0x0a || (b >= 0x21 && b <= 0x7e));
            Require(canonical[canonical.Length - 1] == 0x0a);
            string[] lines = Encoding.ASCII.GetString(canonical).Split(new char[] { '\n' });
            // The final LF makes Split yield one empty last element, so 19 names need exactly 20
            // pieces and blank lines are rejected.
            Require(lines.Length == Names.Length + 1 && lines[Names.Length] == string.Empty);
            string[] values = new string[Names.Length];
            for (int i = 0; i < Names.Length; i++)
            {
                string prefix = Names[i] + "=";
                Require(lines[i].StartsWith(prefix, StringComparison.Ordinal));
                values[i] = lines[i].Substring(prefix.Length);
                // A value may not contain '=', so each line has one unambiguous split.
                Require(values[i].IndexOf('=') < 0);
            }
            return new UntrustedEnrollmentPolicy(values);
        }
        /// <summary>
        /// now must lie in [NotBefore, NotAfter): with 1000 and 2000, now 1000 passes and 2000
        /// fails. Revision and epoch may not be below the observed ones, and the key id and package
        /// hash must not be listed as revoked.
        /// </summary>
        internal void CheckConstraints(long now, long observedTime,
            long observedRevision, long observedEpoch)
        {
            Require(now >= 0 && now <= 253402300799L && observedTime >= 0 &&
                now >= observedTime);
            Require(observedRevision >= 0 && observedEpoch >= 0);
            Require(now >= NotBefore && now < NotAfter);
            Require(Revision >= observedRevision && TrustEpoch >= observedEpoch);
            foreach (string k in revokedKeys) Require(k != KeyId);
            foreach (string p in revokedPackages) Require(p != PackageHash);
        }
    }
}
