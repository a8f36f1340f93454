using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Selnevan.Bridge
{
    internal static class NarPosDiscovery
    {
        private const string BlobName = "narpos-conn.v1";

        internal static string StateDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelnevanBridge");
        }

        /// <summary>
        /// The order is the machine-level environment override, then the cached blob if it still
        /// validates, then fresh discovery. The override is returned without validation.
        /// </summary>
        internal static string Resolve()
        {
            string overrideValue = null;
            try { overrideValue = Environment.GetEnvironmentVariable("SELNEVAN_BRIDGE_NARPOS_DB", EnvironmentVariableTarget.Machine); }
            catch (Exception) { }
            if (!string.IsNullOrEmpty(overrideValue))
            {
                return overrideValue;
            }
            string cached = ReadBlob();
            if (cached != null && Validate(cached))
            {
                return cached;
            }
            string found = Discover();
            if (found != null)
            {
                WriteBlob(found);
            }
            return found;
        }

        private static string ReadBlob()
        {
            try
            {
                string path = Path.Combine(StateDir(), BlobName);
                if (!File.Exists(path))
                {
                    return null;
                }
                byte[] cipher = File.ReadAllBytes(path);
                // LocalMachine scope means any account on this machine can decrypt the blob. Any
                // read or decrypt failure falls through to discovery.
                byte[] plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception) { return null; }
        }

        private static void WriteBlob(string connection)
        {
            try
            {
                Directory.CreateDirectory(StateDir());
                byte[] plain = Encoding.UTF8.GetBytes(connection);
                byte[] cipher = ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine);
                // Failures are ignored, so a later start simply discovers again.
                File.WriteAllBytes(Path.Combine(StateDir(), BlobName), cipher);
            }
            catch (Exception) { }
        }

        private static string Discover()
        {
            foreach (string candidate in Candidates())
            {
                if (Validate(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        private static IEnumerable<string> Candidates()
        {
            foreach (string config in ConfigFiles())
            {
                string fromConfig = FromConfig(config);
                if (fromConfig != null)
                {
                    yield return fromConfig;
                }
            }
            // The fixed SQL Express candidate is tried last, after every config file has been
            // tried.
            yield return "Server=.\\SQLEXPRESS;Database=NarPosData2;Integrated Security=true;Connection Timeout=10";
        }

        private static IEnumerable<string> ConfigFiles()
        {
            List<string> result = new List<string>();
            string[] roots;
            try
            {
                roots = new string[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Path.GetPathRoot(Environment.SystemDirectory) };
            }
            catch (Exception) { yield break; }
            foreach (string root in roots)
            {
                if (string.IsNullOrEmpty(root))
                {
                    continue;
                }
                string[] dirs;
                try { dirs = Directory.GetDirectories(root); }
                catch (Exception) { continue; }
                foreach (string dir in dirs)
                {
                    string name = Path.GetFileName(dir) ?? string.Empty;
                    // Only top-level folders whose names contain one of these markers are
                    // searched, and only for *.exe.config files directly inside them.
                    if (name.IndexOf("NarPos", StringComparison.OrdinalIgnoreCase) < 0 &&
                        name.IndexOf("Resto", StringComparison.OrdinalIgnoreCase) < 0 &&
                        name.IndexOf("MakroPos", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    string[] files;
                    try { files = Directory.GetFiles(dir, "*.exe.config"); }
                    catch (Exception) { continue; }
                    foreach (string file in files)
                    {
                        result.Add(file);
                    }
                }
            }
            foreach (string item in result)
            {
                yield return item;
            }
        }

        internal static string FromConfig(string path)
        {
            string text;
            FileInfo info;
            try
            {
                info = new FileInfo(path);
                // Files larger than 1 MiB are skipped.
                if (!info.Exists || info.Length > 1048576)
                {
                    return null;
                }
                text = File.ReadAllText(path);
            }
            catch (Exception) { return null; }
            int from = 0;
            while (true)
            {
                int start = text.IndexOf("connectionString=\"", from, StringComparison.OrdinalIgnoreCase);
                if (start < 0)
                {
                    return null;
                }
                // The value of 18 is the length of connectionString=" that was just matched.
                start += 18;
                int end = text.IndexOf('"', start);
                if (end < 0)
                {
                    return null;
                }
                // Only &quot; and &amp; are unescaped. An entity-framework string is accepted only
                // through its inner provider connection string.
                string raw = text.Substring(start, end - start).Replace("&quot;", "\"").Replace("&amp;", "&");
                if (raw.IndexOf("NarPosData", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    raw.IndexOf("metadata=", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return raw;
                }
                int marker = raw.IndexOf("provider connection string=", StringComparison.OrdinalIgnoreCase);
                if (marker >= 0)
                {
                    // The value of 27 is the length of provider connection string=. Surrounding
                    // quotes and spaces are trimmed.
                    string copy = raw.Substring(marker + 27).Trim(new char[] { '"', ' ' });
                    if (copy.IndexOf("NarPosData", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return copy;
                    }
                }
                from = end + 1;
            }
        }

        /// <summary>
        /// A connection counts as valid only if both ticket tables can be read. Any error,
        /// including login or timeout, yields false.
        /// </summary>
        internal static bool Validate(string connection)
        {
            try
            {
                using (SqlConnection sql = new SqlConnection(connection))
                {
                    sql.Open();
                    using (SqlCommand command = new SqlCommand("SELECT TOP 1 1 FROM dbo.Tickets; SELECT TOP 1 1 FROM dbo.TicketItems", sql))
                    {
                        command.CommandTimeout = 8;
                        command.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
