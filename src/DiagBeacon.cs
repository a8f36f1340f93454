using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;

namespace Selnevan.Bridge
{
    /// <summary>
    /// Sends diagnostic reports one at a time on a background thread. The queue holds at most
    /// QueueCap entries and sends are spaced at least MinGapMs apart. Reports beyond the cap are
    /// dropped silently.
    /// </summary>
    internal sealed class DiagBeacon : IDisposable
    {
        private const int QueueCap = 8;
        private const int MinGapMs = 10000;
        private const int SendBudgetMs = 20000;
        private const ushort InformationType = 4;
        private const ushort WarningType = 2;

        private readonly DeviceKey key;
        private readonly Client client;
        private readonly string target;
        private Thread thread;
        private int stopped;
        private int running;
        private readonly object gate = new object();
        private readonly Queue<DIAGRequest> queue = new Queue<DIAGRequest>();
        private readonly ManualResetEvent wake = new ManualResetEvent(false);
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private long lastSentMs = -1;

        private DiagBeacon(DeviceKey key, int generation, string device, string origin, IHttpBoundary transport)
        {
            this.key = key;
            target = "/api/bridge/v1/devices/" + device + "/diag";
            Engine engine = new Engine(new Policy(origin), key, new Freshness(), transport);
            client = new Client(engine, generation, device);
        }

        internal static bool SelfTestArmed()
        {
            try
            {
                return Environment.GetEnvironmentVariable("SELNEVAN_BRIDGE_DIAG_SELFTEST") == "1";
            }
            catch
            {
                return false;
            }
        }

        internal static DiagBeacon Bound(IControlBindingAuthority authority, ControlBindingGrant grant)
        {
            if (authority == null || grant == null)
            {
                throw new ArgumentNullException();
            }
            return new DiagBeacon(new DeviceKey(new WindowsCng(), new KeyAuthority(authority, grant)), grant.Key.Generation, grant.Key.Device, grant.Key.Origin, new HttpsBoundary());
        }

        internal static DiagBeacon ControlOnly(IKeyOs keyOs, KeyGrant grant, IHttpBoundary transport)
        {
            if (keyOs == null || grant == null || transport == null)
            {
                throw new ArgumentNullException();
            }
            return new DiagBeacon(new DeviceKey(keyOs, new FixedKeyAuthority(grant)), grant.Generation, grant.Device, grant.Origin, transport);
        }

        internal void Report(string kind, string reason, string step, string detail, string version)
        {
            // Reports after Dispose or without a reason are ignored.
            if (Interlocked.CompareExchange(ref stopped, 0, 0) != 0 || reason == null || reason.Length == 0)
            {
                return;
            }
            DIAGRequest request = new DIAGRequest();
            request.Reason = Cap(reason, 96);
            // Cap can return an empty string when the first character is a lone high surrogate, so
            // the check follows the cap.
            if (request.Reason.Length == 0)
            {
                return;
            }
            if (kind != null && kind.Length > 0)
            {
                request.HasKind = true;
                request.Kind = Cap(kind, 32);
            }
            if (step != null && step.Length > 0)
            {
                request.HasStep = true;
                request.Step = Cap(step, 48);
            }
            if (detail != null && detail.Length > 0)
            {
                request.HasDetail = true;
                request.Detail = Cap(detail, 512);
            }
            if (version != null && version.Length > 0)
            {
                request.HasVersion = true;
                request.Version = Cap(version, 24);
            }
            request.HasTs = true;
            request.Ts = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            lock (gate)
            {
                if (queue.Count >= QueueCap)
                {
                    return;
                }
                queue.Enqueue(request);
            }
            Ensure();
            wake.Set();
        }

        /// <summary>
        /// Keeps at most max characters, counting a surrogate pair as one and never splitting one.
        /// For example, Cap("a😀b", 2) returns "a😀". A lone high surrogate stops the cut at that
        /// point.
        /// </summary>
        private static string Cap(string s, int max)
        {
            if (s == null)
            {
                return string.Empty;
            }
            int count = 0;
            int index = 0;
            while (index < s.Length && count < max)
            {
                if (char.IsHighSurrogate(s[index]))
                {
                    if (index + 1 < s.Length && char.IsLowSurrogate(s[index + 1]))
                    {
                        index++;
                    }
                    else
                    {
                        break;
                    }
                }
                count++;
                index++;
            }
            return index >= s.Length ? s : s.Substring(0, index);
        }

        private void Ensure()
        {
            // Only the first report starts the drain thread, and it is never restarted.
            if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
            {
                return;
            }
            thread = new Thread(new ThreadStart(Drain));
            thread.IsBackground = true;
            thread.Start();
        }

        private void Drain()
        {
            while (Interlocked.CompareExchange(ref stopped, 0, 0) == 0)
            {
                // Waits at most one second, so the stop flag is polled even without wakeups.
                wake.WaitOne(1000);
                wake.Reset();
                DIAGRequest item = null;
                lock (gate)
                {
                    if (queue.Count > 0)
                    {
                        item = queue.Dequeue();
                    }
                }
                if (item == null)
                {
                    continue;
                }
                long now = clock.ElapsedMilliseconds;
                // The wait tops up the gap since the previous send. For example, if the last send
                // was 4000 ms ago, the thread sleeps 6000 ms.
                if (lastSentMs >= 0 && now - lastSentMs < MinGapMs)
                {
                    int wait = (int)(MinGapMs - (now - lastSentMs));
                    if (wait > 0)
                    {
                        Thread.Sleep(Math.Min(MinGapMs, wait));
                    }
                }
                // The stop flag is checked again after sleeping so no send begins after Dispose.
                if (Interlocked.CompareExchange(ref stopped, 0, 0) != 0)
                {
                    return;
                }
                try
                {
                    using (CancellationTokenSource timeout = new CancellationTokenSource(SendBudgetMs))
                    {
                        Result result = client.Execute(Route.DIAG, "POST", target, item, timeout.Token);
                        WorkerDiagnostic.Write(WorkerDiagnostic.BeaconState, result.Outcome == Outcome.Observation ? InformationType : WarningType, "beacon", result.Outcome.ToString(), "DIAG_SEND", result.Code);
                    }
                }
                catch (Exception error)
                {
                    WorkerDiagnostic.Write(WorkerDiagnostic.BeaconState, WarningType, "beacon", "FAULT", "DIAG_SEND_FAULT", DiagnosticCode.Of(error));
                }
                // The gap is measured from the end of a send, including a failed send, so faults
                // are rate limited too.
                lastSentMs = clock.ElapsedMilliseconds;
            }
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref stopped, 1);
            wake.Set();
            // Stopping the key is meant to cut short an in-flight send. The join is bounded so
            // Dispose cannot hang on the network.
            try { key.Stop(); } catch { }
            Thread observed = thread;
            if (observed != null)
            {
                try { observed.Join(1500); } catch { }
            }
        }

        private sealed class KeyAuthority : IKeyAuthority
        {
            private readonly IControlBindingAuthority authority;
            private readonly ControlBindingGrant grant;
            internal KeyAuthority(IControlBindingAuthority a, ControlBindingGrant g) { authority = a; grant = g; }
            public KeyGrant Read()
            {
                // A key is returned only while the authority still holds this exact grant. A
                // replaced grant yields null.
                return object.ReferenceEquals(authority.Read(), grant) ? grant.Key : null;
            }
        }
    }
}
