using System;
using System.Diagnostics;
using System.IO;
using Selnevan.Bridge.Activation;
using Xunit;

namespace Selnevan.Bridge.Tests
{
    // Starts the three built programs as a user would, under Mono: off Windows each start gives its own refusal.
    // The tests that show windows share one collection, so the window test reads only its own program's.
    [Collection("Display")]
    public class ProgramTests
    {
        internal static string Exe(string name)
        {
            // CodeBase, not Location: the test runner may run a shadow copy of this assembly.
            string here = Path.GetDirectoryName(new Uri(typeof(ProgramTests).Assembly.CodeBase).LocalPath);
            string configuration = new DirectoryInfo(here).Parent.Name;
            string exe = Path.GetFullPath(Path.Combine(here, "..", "..", "..", "..", "build", name, "bin", configuration, "net48", name + ".exe"));
            Assert.True(File.Exists(exe), exe);
            return exe;
        }

        internal static Process Start(string name, string args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Exe(name) + "\" " + args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            return Process.Start(info);
        }

        internal static int Run(string name, string args)
        {
            using (Process p = Start(name, args))
            {
                p.StandardOutput.ReadToEndAsync();
                p.StandardError.ReadToEndAsync();
                Assert.True(p.WaitForExit(60000), name + " " + args + " did not end");
                return p.ExitCode;
            }
        }

        [Theory]
        [InlineData("BridgeService", "", 2)]
        [InlineData("BridgeStage", "", 2)]
        [InlineData("BridgeStatus", "--runtime-health", 14)]
        [InlineData("BridgeStatus", "--helper-status", 14)]
        [InlineData("BridgeStatus", "--pairing-probe", 14)]
        [InlineData("BridgeStatus", "--pair accept-scope", 14)]
        [InlineData("BridgeStatus", "--pair other", 2)]
        [InlineData("BridgeStatus", "--install-unconfigured", 10)]
        [InlineData("BridgeStatus", "--unknown", 2)]
        public void ProgramsGiveTheirOffWindowsCodes(string name, string args, int code)
        {
            Assert.Equal(code, Run(name, args));
        }

        [Fact]
        public void UpdatePinsMeasureEachBuiltProgram()
        {
            // The pins take the file major version as the image's version; an unstamped exe is refused.
            foreach (string name in new[] { "BridgeService", "BridgeStage", "BridgeStatus" })
                Assert.Equal(1, UpdatePins.Measure(Slot.Installed, Exe(name)).Version);
        }

        [Fact]
        public void StatusProgramOpensItsWindow()
        {
            using (Process p = Start("BridgeStatus", ""))
            {
                // The window runs its message loop until it is closed. A crash shows Bootstrap's
                // error box, so the test reads the names of the windows on the display: after 8 s,
                // and once the first status poll has answered.
                string shown = "";
                Stopwatch watch = Stopwatch.StartNew();
                while (!p.WaitForExit(1000) && watch.ElapsedMilliseconds < 30000)
                {
                    shown = Shown();
                    if (watch.ElapsedMilliseconds >= 8000 && shown.Contains(Footer)) break;
                }
                bool ended = p.HasExited;
                if (!ended) p.Kill();
                Assert.False(ended, "exit " + (ended ? p.ExitCode : 0) + ": " + (ended ? p.StandardError.ReadToEnd() : ""));
                Assert.Contains("\"Selnevan Bridge · Geliştirme adayı\"", shown);
                Assert.Contains(Footer, shown);
                Assert.DoesNotContain("Selnevan kasa uygulaması", shown);
            }
        }

        const string Footer = "\"Arka plan durumu alınamadı · WINDOWS_ONLY\"";

        static string Shown()
        {
            var info = new ProcessStartInfo("xwininfo", "-root -tree")
            { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            using (Process x = Process.Start(info))
            {
                string text = x.StandardOutput.ReadToEnd();
                x.WaitForExit();
                return text;
            }
        }
    }
}
