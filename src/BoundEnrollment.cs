/*
 * Reopens an enrollment that the journal already records as bound, and presents it to the worker
 * loop as an IBoundEnrollment. Open reads the context and latest checkpoint from the store and
 * turns the stored binding into a KeyGrant. It then wires a fixed key authority, an HTTP wrapper
 * that records outcomes, an Engine and an EnrollmentCoordinator around that grant. Ownership of
 * the store passes to the journal, and ownership of the journal passes to the coordinator.
 * Reconcile and Heartbeat clear the recorded HTTP outcome before delegating, so LastOutcome
 * describes only that step's request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;

namespace Selnevan.Bridge
{
    /// <summary>
    /// Hands out the grant fixed at construction until Stop is called, and null from then on. Stop
    /// cannot be undone. CompareExchange with equal values acts as an atomic read, so a reader on
    /// another thread sees the flag.
    /// </summary>
    internal sealed class FixedKeyAuthority : IKeyAuthority
    {
        private readonly KeyGrant grant;
        private int stopped;

        internal FixedKeyAuthority(KeyGrant grant)
        {
            this.grant = grant;
        }

        internal void Stop()
        {
            Interlocked.Exchange(ref stopped, 1);
        }

        public KeyGrant Read()
        {
            return Interlocked.CompareExchange(ref stopped, 0, 0) != 0 ? null : grant;
        }
    }

    /// <summary>
    /// Wraps another boundary and keeps in Last a short text for the most recent request. The text
    /// is a route tag, then either NET plus an exception token or S plus the status, with a content
    /// class added for non-2xx replies. Example: a 200 reply to a URL ending in /heartbeat gives
    /// D1:S200, and a 404 whose content class cannot be read gives D1:S404:OTHER.
    /// </summary>
    internal sealed class OutcomeHttpBoundary : IHttpBoundary
    {
        private readonly IHttpBoundary inner;
        internal string Last = "NONE";

        internal OutcomeHttpBoundary(IHttpBoundary inner)
        {
            if (inner == null) { throw new ArgumentNullException(); }
            this.inner = inner;
        }

        /// <summary>
        /// Only the URL suffix is matched, ordinally; null and any other URL map to X.
        /// </summary>
        private static string Route(string url)
        {
            if (url == null) { return "X"; }
            if (url.EndsWith("/heartbeat", StringComparison.Ordinal)) { return "D1"; }
            if (url.EndsWith("/status", StringComparison.Ordinal)) { return "D2"; }
            return "X";
        }

        public WireResponse Open(Request request, ControlLifecycle.Budget budget)
        {
            string route = Route(request == null ? null : request.Url);
            WireResponse response;
            try { response = inner.Open(request, budget); }
            catch (Exception ex)
            {
                // The outcome is recorded before the rethrow, so the caller still gets the
                // original exception.
                Last = route + ":NET:" + DiagnosticCode.Token(ex);
                throw;
            }
            string contentClass = string.Empty;
            if (response.Status < 200 || response.Status > 299)
            {
                // A failure in ContentClass must not hide the status, so any exception there
                // becomes OTHER.
                try { contentClass = ":" + Engine.ContentClass(response); }
                catch { contentClass = ":OTHER"; }
            }
            Last = route + ":S" + response.Status + contentClass;
            return response;
        }
    }

    internal sealed class BoundEnrollment : IBoundEnrollment
    {
        private readonly EnrollmentCoordinator coordinator;
        private readonly FixedKeyAuthority keys;
        private readonly OutcomeHttpBoundary http;
        private bool closed;
        internal readonly KeyGrant Grant;
        internal readonly string BindingRecord;
        internal readonly long ConsentRevision;
        /// <summary>
        /// Holds disposables given through AttachCustody; Close disposes each one and empties the
        /// list.
        /// </summary>
        private readonly List<IDisposable> custody = new List<IDisposable>();

        private BoundEnrollment(EnrollmentCoordinator coordinator, FixedKeyAuthority keys,
            OutcomeHttpBoundary http, KeyGrant grant, string bindingRecord, long consent)
        {
            this.coordinator = coordinator;
            this.keys = keys;
            this.http = http;
            Grant = grant;
            BindingRecord = bindingRecord;
            ConsentRevision = consent;
        }

        internal void AttachCustody(IDisposable attached)
        {
            lock (custody) { custody.Add(attached); }
        }

        internal void AttachSourceObservation(
            ControlClient.SourcePermission observation, Func<long> monotonic)
        {
            coordinator.AttachSourceObservation(observation, monotonic);
        }

        /// <summary>
        /// Returns null when the checkpoint has no binding, with code set to NOT_BOUND plus the
        /// upper-cased phase. It also returns null when any step throws, with code set to
        /// OPEN_FAILED plus a token. On success code stays empty. The finally block disposes
        /// whatever this method still owns, so each local is set to null as soon as its object is
        /// handed on.
        /// </summary>
        internal static BoundEnrollment Open(IEnrollmentStore store, IKeyOs keyOs,
            IHttpBoundary transport, IFreshness fresh, out string code)
        {
            code = string.Empty;
            DurableEnrollmentJournal journal = null;
            try
            {
                EnrollmentContext context = BoundJournalContext.Read(store);
                journal = new DurableEnrollmentJournal(store, context);
                // The journal now owns the store; clearing the local keeps the finally block from
                // disposing it.
                store = null;
                EnrollmentCheckpoint checkpoint = journal.Read();
                if (checkpoint.Binding == null)
                {
                    code = "NOT_BOUND:" + checkpoint.Phase.ToString().ToUpperInvariant();
                    journal.Dispose();
                    journal = null;
                    return null;
                }
                // The checkpoint keeps the binding as text, so it is parsed back as
                // E3_response_200 to recover the binding generation and device id.
                E3Response200 binding = (E3Response200)TypedCodec.Parse(
                    "E3_response_200", System.Text.Encoding.UTF8.GetBytes(
                    checkpoint.Binding));
                KeyGrant grant = new KeyGrant(context.Origin, context.Enrollment,
                    binding.BindingGeneration, binding.DeviceId);
                FixedKeyAuthority keys = new FixedKeyAuthority(grant);
                DeviceKey deviceKey = new DeviceKey(keyOs, keys);
                OutcomeHttpBoundary outcome = new OutcomeHttpBoundary(transport);
                Engine engine = new Engine(new Policy(context.Origin), deviceKey, fresh,
                    outcome);
                EnrollmentCoordinator coordinator = new EnrollmentCoordinator(engine,
                    deviceKey, journal);
                // The coordinator now owns the journal.
                journal = null;
                return new BoundEnrollment(coordinator, keys, outcome, grant,
                    checkpoint.Binding, checkpoint.Consent);
            }
            catch (Exception ex)
            {
                code = "OPEN_FAILED:" + DiagnosticCode.Token(ex);
                return null;
            }
            finally
            {
                if (journal != null)
                {
                    try { journal.Dispose(); } catch { }
                }
                if (store != null)
                {
                    try { store.Dispose(); } catch { }
                }
            }
        }

        public EnrollmentPhase Phase { get { return coordinator.Phase; } }
        public long HeartbeatSequence { get { return coordinator.HeartbeatSequence; } }
        public int HeartbeatIntervalSeconds { get { return coordinator.HeartbeatIntervalSeconds; } }
        public string LastOutcome
        {
            get
            {
                // A deferral recorded by the coordinator takes precedence over the HTTP outcome.
                return coordinator.LastDeferral ?? http.Last;
            }
        }

        public EnrollmentPhase Reconcile(long now, CancellationToken cancel)
        {
            // Reset first, so a step that sends no request reports NONE rather than the previous
            // step's result.
            http.Last = "NONE";
            return coordinator.Step(now, cancel);
        }

        public EnrollmentPhase Heartbeat(long now, CancellationToken cancel,
            D1RequestReported reported)
        {
            http.Last = "NONE";
            return coordinator.Heartbeat(now, cancel, null, reported);
        }

        public void RequestStop() { coordinator.RequestStop(); }

        public void Close()
        {
            if (closed) { return; }
            closed = true;
            // Clearing the beacon keeps later Hold and Revoked diagnostics from reaching it.
            WorkerDiagnostic.Beacon = null;
            IDisposable[] attached;
            // The list is copied and cleared under the lock and disposed outside it; a failing
            // Dispose is swallowed so the rest still run.
            lock (custody)
            {
                attached = custody.ToArray();
                custody.Clear();
            }
            foreach (IDisposable item in attached)
            {
                try { item.Dispose(); } catch { }
            }
            // After this, Read on the authority given to DeviceKey returns null.
            keys.Stop();
            coordinator.CloseForRestart();
        }
    }
}
