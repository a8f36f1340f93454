/*
 * Provides the bridge's fixed product constants, a target check that decides which components may
 * be staged, a four-step wizard state, per-cycle time and CPU budgets, and the reader used while
 * no mapping is configured. Target classifies an OS version and architecture once at construction,
 * and Components then refuses unsupported targets and unknown routes. Budget measures from its own
 * construction and has no reset. UnconfiguredReader throws on every read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.ServiceProcess;

namespace Selnevan.Bridge {
    internal static class Product {
    internal const string ServiceName = "SelnevanBridge";
    internal const string Version = "0.2.0-candidate";
    internal const string Unconfigured =
        "UNCONFIGURED: enrollment, scoped consent and POS mapping not verified";

    /// <summary>
    /// Lowercase hex SHA-256 with separators removed, 64 characters.
    /// </summary>
    internal static string Hash(byte[] bytes) {
        using (SHA256 sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
    internal sealed class Target {
    internal readonly string Architecture;
    internal readonly string State;
    internal Target(int major, int minor, int build, string arch, bool workstation) {
        Architecture = arch;
        // && binds tighter than ||, so this accepts 6.1 from build 7601 or 10.0 from build 14393;
        // 6.1.7600 fails.
        bool platform = major == 6 && minor == 1 && build >= 7601
            || major == 10 && minor == 0 && build >= 14393;
        bool cpu = arch == "x86" || arch == "x64";
        // Build 22000 or later on major 10 passes only for x64: 10.0.22621 x86 gives UNSUPPORTED,
        // while 10.0.19045 x86 gives TARGET_UNVERIFIED.
        State = workstation && platform && cpu && !(major == 10 && build >= 22000 && arch != "x64")
            ? "TARGET_UNVERIFIED" : "UNSUPPORTED";
    }
    /// <summary>
    /// Unsupported targets throw; "official-api" needs no components, "unconfigured" gets three
    /// architecture-specific executables, and any other route throws.
    /// </summary>
    internal string[] Components(string route) {
        if (State != "TARGET_UNVERIFIED") {
            throw new InvalidOperationException("UNSUPPORTED_TARGET");
        }
        if (route == "official-api") {
            return new string[0];
        }
        if (route != "unconfigured") {
            throw new InvalidOperationException("MAPPING_UNVERIFIED");
        }
        return new[] {
            "BridgeService." + Architecture + ".exe",
            "BridgeStatus.exe",
            "BridgeStage." + Architecture + ".exe"
        };
    }
}
    internal sealed class WizardState {
    internal bool DiscoveryConsent;
    internal int Step = 1;
    /// <summary>
    /// Consent is required only to leave step 2; Next stops at 4 and Back stops at 1.
    /// </summary>
    internal void Next() {
        if (Step == 2 && !DiscoveryConsent) {
            throw new InvalidOperationException("DISCOVERY_CONSENT_REQUIRED");
        }
        if (Step < 4) {
            Step++;
        }
    }
    internal void Back() {
        if (Step > 1) {
            Step--;
        }
    }
    internal string Binding { get { return "UNCONFIGURED"; } }
    internal string LastConfirmedSync { get { return "UNKNOWN"; } }
}
    internal sealed class Budget {
    internal const int Rows = 32;
    internal const int Bytes = 65536;
    internal const int QueryMilliseconds = 200;
    internal const int CycleMilliseconds = 500;
    internal const int CpuMilliseconds = 50;
    internal const int DataCycleMilliseconds = 30000;
    internal const int DataCpuMilliseconds = 3000;
    internal const int QueueRecords = 128;
    internal const int QueueBytes = 1048576;
    private readonly int wallLimit;
    private readonly int cpuLimit;
    private readonly Stopwatch wall = Stopwatch.StartNew();
    /// <summary>
    /// The baseline is whole-process processor time, so work on other threads also counts against
    /// the limit.
    /// </summary>
    private readonly TimeSpan cpu = Process.GetCurrentProcess().TotalProcessorTime;
    internal Budget() : this(CycleMilliseconds, CpuMilliseconds) {}
    private Budget(int wallMilliseconds, int cpuMilliseconds) {
        if (wallMilliseconds < 1 || cpuMilliseconds < 1) {
            throw new ArgumentException("BUDGET_LIMIT");
        }
        wallLimit = wallMilliseconds;
        cpuLimit = cpuMilliseconds;
    }
    internal static Budget DataCycle() {
        return new Budget(DataCycleMilliseconds, DataCpuMilliseconds);
    }
    /// <summary>
    /// Throws once either the wall-clock limit or the CPU limit is exceeded, 500 ms and 50 ms by
    /// default or 30 s and 3 s for DataCycle.
    /// </summary>
    internal void Check() {
        if (wall.ElapsedMilliseconds > wallLimit
                || (Process.GetCurrentProcess().TotalProcessorTime - cpu).TotalMilliseconds
                > cpuLimit) {
            throw new InvalidOperationException("BUDGET_DEFERRED");
        }
    }
}
    internal sealed class Batch {
    internal readonly byte[] Data;
    internal readonly long Cursor;
    internal readonly int Rows;
    internal Batch(byte[] data, long cursor, int rows) {
        Data = data;
        Cursor = cursor;
        Rows = rows;
    }
}
    internal sealed class UnconfiguredReader : IReader {
    public UnconfiguredReader() {}
    /// <summary>
    /// Every read throws, whatever the cursor or budget.
    /// </summary>
    public Batch Read(long cursor, Budget budget) {
        throw new InvalidOperationException(
            "UNCONFIGURED: enrollment, scoped consent and POS mapping not verified");
    }
}
}
