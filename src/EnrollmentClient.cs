/*
 * Decorators that add pairing traces around the HTTP boundary and the key store without changing
 * what those calls return. TracedHttpBoundary reports each request's route, outcome, status class,
 * content class and elapsed time to PairingTrace. It passes the response Date header into the
 * clock-offset check and returns a response whose disposal is timed. TracedKeyOs times opening an
 * existing key and every signature made with it. While those calls run it sets PairingTrace.Stage,
 * then puts the previous stage back; other calls pass straight through.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge {
    internal sealed class TracedHttpBoundary : IHttpBoundary {
        private readonly IHttpBoundary inner;
        internal TracedHttpBoundary(IHttpBoundary inner) {
            if (inner == null) throw new ArgumentNullException();
            this.inner = inner;
        }
        public WireResponse Open(Request request, ControlLifecycle.Budget budget) {
            // Only the URL path is classified. A null request gives a null URL, which Route turns
            // into OTHER because new Uri(null) throws.
            var route = PairingTrace.Route(request == null ? null : request.Url);
            PairingTrace.HttpsBegin(route);
            var clock = Stopwatch.StartNew();
            WireResponse wire;
            try { wire = inner.Open(request, budget); }
            catch (Exception e) {
                // The failure is traced with its elapsed time and rethrown unchanged. For the E2
                // route, HttpsFailed also marks the poll as failed so a later pairing view can
                // show RETRY.
                PairingTrace.HttpsFailed(route, e, clock.ElapsedMilliseconds);
                throw;
            }
            string kind = null;
            // The content class is best effort: any exception leaves kind null, and HttpsDone then
            // adds no content token.
            try { kind = ControlLifecycle.Engine.ContentClass(wire); } catch { }
            // Only an authenticated server clock is learned from.
            try {
                if (wire.Headers != null) {
                    foreach (var item in wire.Headers) {
                        if (string.Equals(item.Key, "Date", StringComparison.OrdinalIgnoreCase)) {
                            // Only the first Date header, matched case-insensitively, is passed
                            // on. The local UTC time is taken at the same moment so the offset
                            // compares both clocks together.
                            PairingTrace.ServerDate(
                                item.Value, wire.AuthenticatedTls, DateTime.UtcNow);
                            break;
                        }
                    }
                }
            } catch { }
            // Reported after the header scan, whose errors are swallowed, so a bad header never
            // suppresses the status record.
            PairingTrace.HttpsDone(route, wire.Status, kind, clock.ElapsedMilliseconds);
            var owned = wire;
            // The response is rebuilt with the same status, URL, TLS flag, headers and body. Its
            // dispose action disposes the inner response and reports the close as a slow step when
            // it took 5000 ms or more; the finally keeps that report even when disposal throws.
            return new WireResponse(owned.Status, owned.Url, owned.AuthenticatedTls,
                owned.Headers, owned.Body, () => {
                    var closed = Stopwatch.StartNew();
                    try { owned.Dispose(); }
                    finally { PairingTrace.SlowStep("https-close-" + route, closed.ElapsedMilliseconds); }
                }, true);
        }
    }

    internal sealed class TracedKeyOs : IKeyOs {
        private readonly IKeyOs inner;
        internal TracedKeyOs(IKeyOs inner) {
            if (inner == null) throw new ArgumentNullException();
            this.inner = inner;
        }
        public void RequireIdentity(bool provisioning) {
            inner.RequireIdentity(provisioning);
        }
        public ControlLifecycle.IKeyHandle OpenExisting() {
            // The caller's stage is saved so a slow-verb warning raised during the open shows
            // key-open, and the trace returns to the caller's stage afterwards.
            var keep = PairingTrace.Stage;
            PairingTrace.Stage = "key-open";
            var clock = Stopwatch.StartNew();
            var handle = inner.OpenExisting();
            PairingTrace.SlowStep("key-open", clock.ElapsedMilliseconds);
            PairingTrace.Stage = keep;
            // Wrapping the handle makes every later signature timed as well. Handles from
            // CreateNew are returned unwrapped, so their signatures are not traced.
            return new Handle(handle);
        }
        public ControlLifecycle.IKeyHandle CreateNew(
            KeyProvisioner.ProvisioningGuard guard) {
            return inner.CreateNew(guard);
        }
        private sealed class Handle : ControlLifecycle.IKeyHandle, IDisposable {
            private readonly ControlLifecycle.IKeyHandle inner;
            internal Handle(ControlLifecycle.IKeyHandle inner) { this.inner = inner; }
            public void Validate() { inner.Validate(); }
            public byte[] PublicBlob() { return inner.PublicBlob(); }
            /// <summary>
            /// Same save, time and restore pattern as OpenExisting; the slow-step warning appears
            /// only when signing took at least 5000 ms.
            /// </summary>
            public byte[] SignSha256(byte[] hash) {
                var keep = PairingTrace.Stage;
                PairingTrace.Stage = "key-sign";
                var clock = Stopwatch.StartNew();
                var signature = inner.SignSha256(hash);
                PairingTrace.SlowStep("key-sign", clock.ElapsedMilliseconds);
                PairingTrace.Stage = keep;
                return signature;
            }
            public void Dispose() { inner.Dispose(); }
        }
    }
}
