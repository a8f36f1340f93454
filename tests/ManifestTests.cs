using System;
using System.Text;
using Selnevan.Bridge.Updates;
using Xunit;

namespace Selnevan.Bridge.Tests
{
    public class ManifestTests
    {
        /// <summary>
        /// Lines in a fixed order, each ending in a newline; the version argument lets a test
        /// inject a non-canonical number.
        /// </summary>
        internal static string Wire(string version = "2")
        {
            string hex = new string('a', 64);
            return "profile=selnevan.bridge.update.local.v1\nkey=" + hex + "\nchannel=stable\nos=win10\narch=x64\nbinding=" + hex +
                "\nsequence=1\nissued=1000\nexpires=2000\nversion=" + version + "\nsecurity=1\nfloor=1\nconsent=1\nsize=10\nsha256=" + hex +
                "\nrollback_version=1\nrollback_security=1\nrollback_sha256=" + hex + "\n";
        }

        [Fact]
        public void ParsesCanonicalManifestAndRefusesMalformedLines()
        {
            Manifest m = Manifest.Parse(Encoding.ASCII.GetBytes(Wire()));
            Assert.Equal("win10", m.OS);
            Assert.Equal(2, m.Version);
            // Parsing is strict: an unknown os, a leading zero in version and swapped lines each
            // throw FormatException.
            Assert.Throws<FormatException>(() => Manifest.Parse(Encoding.ASCII.GetBytes(Wire().Replace("os=win10", "os=linux"))));
            Assert.Throws<FormatException>(() => Manifest.Parse(Encoding.ASCII.GetBytes(Wire("02"))));
            Assert.Throws<FormatException>(() => Manifest.Parse(Encoding.ASCII.GetBytes(Wire().Replace("channel=stable\nos=win10", "os=win10\nchannel=stable"))));
        }
    }
}
