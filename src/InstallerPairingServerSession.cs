using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    // The typed installer pairing frame loop. The acceptance rules that defend the
    // privileged helper live here once - first-frame Hello/Probe, exact session and
    // monotonic sequence, per-session nonce replay, inbound chunking with single-use
    // reassembly, responses bound to the admitted request, fail-closed hold and shutdown.
    // The host callbacks (now, probe, open) are the only connect-specific seam. Every
    // failure frames bounded opaque text only.
    internal sealed class InstallerPairingServerSession : IDisposable
    {
        internal const string Uncertain = "PAIRING_HELPER_UNCERTAIN";

        private readonly IInstallerPairingHost host;
        private readonly IOperationGuard peer;
        /// <summary>
        /// One token source per stream, so Stop and Dispose cancel whatever host call is in
        /// progress.
        /// </summary>
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// Nonces are compared ordinally by their Base64 text and are kept for the whole stream, so
        /// a nonce is never accepted twice in one stream.
        /// </summary>
        private readonly HashSet<string> nonces = new HashSet<string>(StringComparer.Ordinal);
        private byte[] session;
        private long sequence;
        private MemoryStream pending;
        private PairingVerb pendingVerb;
        private int pendingCount;
        private int pendingIndex;
        private int pendingLength;
        private IInstallerPairingSession hosted;
        private bool held;
        private bool closed;
        private bool busy;

        internal InstallerPairingServerSession(IInstallerPairingHost host, IOperationGuard peer)
        {
            if (host == null || peer == null) throw new ArgumentNullException();
            this.host = host;
            this.peer = peer;
        }

        // True once a frame failed closed under this stream or the session was closed.
        internal bool Held
        {
            // Read under the same lock as Handle, so the value never reflects a half-handled
            // frame.
            get { lock (this) { return held || closed; } }
        }

        internal bool Started
        {
            get { lock (this) { return session != null; } }
        }

        // A bounded NotConfigured reply carrying the given reason. Null unless the first
        // frame is a valid-shaped Hello/Probe request; no peer material is echoed beyond
        // that request.
        internal static byte[] RefusalReply(byte[] request, string reason)
        {
            PairingFrame first;
            try { first = InstallerPairingProtocol.Decode(request); }
            catch (Exception) { return null; }
            // A reply is built only for a first frame shaped like a real Hello or Probe; anything
            // else gets null so nothing is echoed to an unknown sender.
            if (first.Kind != PairingKind.Request
                || (first.Verb != PairingVerb.Hello && first.Verb != PairingVerb.Probe)
                || first.Index != 0
                || first.Sequence != 1
                || InstallerPairingProtocol.Zero(first.Session)
                || InstallerPairingProtocol.Zero(first.Nonce))
                return null;
            var payload = InstallerPairingProtocol.Reason(reason);
            return InstallerPairingProtocol.Encode(new PairingFrame(first.Verb,
                PairingKind.NotConfigured, first.Session, first.Nonce, first.Sequence,
                first.Index, first.Count, payload.Length, payload));
        }

        private static void Require(bool ok, string reason)
        {
            if (!ok) throw new IOException(reason);
        }

        // Produced at most once per request/nonce, after the exclusivity and hold checks.
        internal byte[] Handle(byte[] bytes)
        {
            lock (this)
            {
                // Frames are handled one at a time; a second frame arriving while one is in
                // progress, or after a hold, is refused rather than queued.
                Require(!closed && !busy && !held, "PAIRING_SESSION_HOLD");
                busy = true;
                try
                {
            // The peer is checked again on every frame, not only at Hello.
            UpdateStorage.Admit(peer);
            var frame = InstallerPairingProtocol.Decode(bytes);
            Require(frame.Kind == PairingKind.Request, "PAIRING_KIND");
            // Only Hello and Probe can start the stream.
            var isHello = frame.Verb == PairingVerb.Hello || frame.Verb == PairingVerb.Probe;
            if (session == null)
            {
                Require(isHello && frame.Index == 0 && frame.Sequence == 1
                        && !InstallerPairingProtocol.Zero(frame.Session),
                    "PAIRING_FIRST_FRAME");
                // The session id is cloned so later changes to the caller's frame buffer cannot
                // alter the bound id.
                session = (byte[])frame.Session.Clone();
            }
            else
            {
                Require(InstallerPairingProtocol.Equal(frame.Session, session),
                    "PAIRING_SESSION_MISMATCH");
            }
            // With sequence starting at zero, the first frame must be 1 and each later frame
            // exactly one higher; gaps and repeats are refused.
            Require(frame.Sequence == sequence + 1, "PAIRING_SEQUENCE");
            Require(!InstallerPairingProtocol.Zero(frame.Nonce), "PAIRING_REPLAY");
            // The nonce is recorded before the order and chunk checks, so a frame that fails those
            // checks still uses up its nonce.
            Require(nonces.Add(Convert.ToBase64String(frame.Nonce)), "PAIRING_REPLAY");
            sequence = frame.Sequence;

            // Only Hello and Probe may arrive before the session is hosted; every later
            // frame requires the hosted session.
            Require(isHello ? hosted == null : hosted != null, "PAIRING_ORDER");
            // Only Hello and Probe bodies may span several chunks; every other verb must arrive as
            // a single frame.
            Require(isHello || frame.Count == 1, "PAIRING_CHUNK_SCOPE");

            // Inbound chunks reassemble and decode in a single use.
            if (pending == null)
            {
                Require(frame.Index == 0, "PAIRING_CHUNK_ORDER");
                pending = new MemoryStream();
                pendingVerb = frame.Verb;
                pendingCount = frame.Count;
                pendingLength = frame.MessageLength;
                pendingIndex = 0;
            }
            else
            {
                // Continuation chunks must repeat the first chunk's verb, count and declared
                // length, and advance the index by exactly one.
                Require(frame.Verb == pendingVerb && frame.Count == pendingCount
                        && frame.MessageLength == pendingLength
                        && frame.Index == pendingIndex + 1,
                    "PAIRING_CHUNK_ORDER");
            }
            pendingIndex = frame.Index;
            // Fixed-size chunks: every full chunk carries the whole local limit, and the
            // chunks sum to the exact declared length.
            Require(frame.Index == frame.Count - 1
                    ? pending.Length + frame.Payload.Length == pendingLength
                    : frame.Payload.Length == InstallerPairingProtocol.ChunkBytes,
                "PAIRING_CHUNK_LENGTH");
            pending.Write(frame.Payload, 0, frame.Payload.Length);
            if (frame.Index < frame.Count - 1)
                return Reply(frame, PairingKind.Ok, new byte[0]);

            var body = pending.ToArray();
            // The buffer is cleared before dispatch so a failure cannot leave stale chunks behind
            // for a later frame.
            pending = null;
            UpdateStorage.Admit(peer);

            // Typed command dispatch: every admitted verb is answered exactly once, bound to
            // the exact peer and session.
            var observed = PairingTrace.Begin(frame.Verb);
            try
            {
                InstallerPairingView reply;
                // The time is read once before the command; Advance, Cancel and Commit read it
                // again afterwards so the reply shows time after the change.
                var now = host.Now();
                if (frame.Verb == PairingVerb.Probe)
                {
                    // Read-only installed-state probe. A host without probe support refuses it
                    // rather than taking the Hello path, which would open the live journal.
                    // A probe holds the stream once answered.
                    var probeHost = host as IInstallerPairingProbeHost;
                    if (probeHost == null)
                        throw new InstallerPairingNotConfigured("PAIRING_PROBE_UNSUPPORTED");
                    probeHost.Probe(body, peer, cancel.Token);
                    // A probe answer always holds the stream; a probe never leads into a hosted
                    // session.
                    held = true;
                    HelperDiagnostic.ProbeAnswered();
                    UpdateStorage.Admit(peer);
                    return Reply(frame, PairingKind.Ok, InstallerPairingProtocol.EncodeView(
                        InstallerPairingView.Status(InstallerPairingPhase.Ready, "PROBE_OK")));
                }
                if (frame.Verb == PairingVerb.Hello)
                {
                    // Each open is its own connection for tracing.
                    PairingTrace.NewConnection();
                    hosted = host.Open(body, peer, cancel.Token);
                    // A failure of the first read is attributed to its own site.
                    try { reply = hosted.Read(host.Now()); }
                    catch (Exception site) { throw PairingSiteFault.Wrap("HELLO_READ", site); }
                }
                else if (frame.Verb == PairingVerb.Read)
                {
                    // These verbs carry no body; any bytes are refused before the hosted session
                    // is touched.
                    if (body.Length != 0) throw new IOException("PAIRING_BODY");
                    reply = hosted.Read(now);
                }
                else if (frame.Verb == PairingVerb.Advance)
                {
                    if (body.Length != 0) throw new IOException("PAIRING_BODY");
                    hosted.Advance(now, cancel.Token);
                    reply = hosted.Read(host.Now());
                }
                else if (frame.Verb == PairingVerb.Cancel)
                {
                    if (body.Length != 0) throw new IOException("PAIRING_BODY");
                    hosted.Cancel(now, cancel.Token);
                    reply = hosted.Read(host.Now());
                }
                else if (frame.Verb == PairingVerb.Reset)
                {
                    // Only a hosted session that supports reset opens the reset path; a
                    // completed reset holds the stream.
                    if (body.Length != 0) throw new IOException("PAIRING_BODY");
                    var resettable = hosted as IResettableInstallerPairingSession;
                    if (resettable == null) throw new IOException("PAIRING_RESET_UNSUPPORTED");
                    reply = resettable.Reset(now, cancel.Token);
                    if (reply == null) throw new IOException("PAIRING_OBSERVATION_MISSING");
                    // Only the exact RESET_DONE code holds the stream; other reset replies leave
                    // it open.
                    if (reply.Code == "RESET_DONE") held = true;
                }
                else
                {
                    // Every verb not handled above is decoded as a view command and committed.
                    var command = InstallerPairingProtocol.DecodeView(body);
                    hosted.Commit(command, now, cancel.Token);
                    reply = hosted.Read(host.Now());
                }
                reply = PairingTrace.Explain(PairingTrace.Annotate(reply));
                PairingTrace.Replied(frame.Verb, reply, observed);
                UpdateStorage.Admit(peer);
                return Reply(frame, PairingKind.Ok, InstallerPairingProtocol.EncodeView(reply));
            }
            catch (PairingPeerLost lost)
            {
                // Every refusal path below holds the stream, so a failed frame ends the exchange;
                // each one still answers this request once.
                held = true;
                HelperDiagnostic.Refused(frame.Verb, PairingKind.Hold, "PAIRING_PEER_LOST",
                    PairingTrace.Elapsed(observed), lost);
                return Reply(frame, PairingKind.Hold, InstallerPairingProtocol.Reason("PAIRING_PEER_LOST"));
            }
            // NotConfigured stays its own bounded refusal.
            catch (InstallerPairingNotConfigured refused)
            {
                held = true;
                HelperDiagnostic.Refused(frame.Verb, PairingKind.NotConfigured, refused.Reason,
                    Inner(refused), refused.InnerException);
                return Reply(frame, PairingKind.NotConfigured, InstallerPairingProtocol.Reason(refused.Reason));
            }
            catch (LocalInitializeRefused refused)
            {
                held = true;
                HelperDiagnostic.Refused(frame.Verb, PairingKind.NotConfigured, refused.Reason,
                    Inner(refused), refused.InnerException);
                return Reply(frame, PairingKind.NotConfigured, InstallerPairingProtocol.Reason(refused.Reason));
            }
            catch (LocalInitializeHold refused)
            {
                held = true;
                var reason = HoldReason(frame.Verb, refused);
                HelperDiagnostic.Refused(frame.Verb, PairingKind.Hold, reason,
                    Inner(refused), refused.InnerException);
                return Reply(frame, PairingKind.Hold, InstallerPairingProtocol.Reason(reason));
            }
            // Any other failure holds the stream with a bounded uncertain reason.
            catch (Exception e)
            {
                held = true;
                var bounded = UncertainReason(frame.Verb, e);
                HelperDiagnostic.Refused(frame.Verb, PairingKind.Hold, bounded,
                    HelperDiagnostic.Code(e) + "+" + PairingTrace.Elapsed(observed), e);
                return Reply(frame, PairingKind.Hold, InstallerPairingProtocol.Reason(bounded));
            }
            finally
            {
                observed.Dispose();
            }
                }
                catch
                {
                    // A failure outside the per-verb handling, such as a rejected frame check,
                    // holds the stream and is rethrown to the caller.
                    held = true;
                    throw;
                }
                finally { busy = false; }
            }
        }

        private static string Inner(Exception e)
        {
            return e.InnerException != null ? DiagnosticCode.Of(e.InnerException) : string.Empty;
        }

        // A refused Probe or Reset names its token; a refused Hello names its failing site,
        // the innermost token and its status, as far as the bounded field allows; any other
        // verb gets the sentinel.
        internal static string UncertainReason(PairingVerb verb, Exception e)
        {
            if (verb == PairingVerb.Probe || verb == PairingVerb.Reset)
                return Uncertain + ":" + DiagnosticCode.Token(e);
            // Verbs other than Hello, Probe and Reset get only the sentinel, with no token.
            if (verb != PairingVerb.Hello) return Uncertain;
            var fault = e as PairingSiteFault;
            var site = fault != null ? fault.Site : "HELLO_OPEN";
            // The site's own failure, not its wrapper, supplies the token and status.
            var siteError = fault != null ? fault.InnerException : null;
            var token = DiagnosticCode.Token(siteError != null ? siteError : e);
            var status = "H" + HelperDiagnostic.Status(siteError != null ? siteError : e).ToString("X8");
            // The longest reason that passes ValidReason wins: site, token and status first, then
            // site and status, then the site alone, and finally the plain sentinel.
            var candidates = new[] { "PAIRING_HELPER_UNCERTAIN:" + site + ":" + token + ":" + status,
                "PAIRING_HELPER_UNCERTAIN:" + site + ":" + status, "PAIRING_HELPER_UNCERTAIN:" + site };
            foreach (var candidate in candidates)
                if (InstallerPairingProtocol.ValidReason(candidate)) return candidate;
            return Uncertain;
        }

        // A Hello hold carries a second, distinct innermost token when it still fits the
        // bounded reason.
        internal static string HoldReason(PairingVerb verb, LocalInitializeHold e)
        {
            // Only a Hello hold looks for a deeper cause; a token equal to the reason is not
            // repeated.
            var distinct = verb == PairingVerb.Hello && e.InnerException != null
                ? DiagnosticCode.Innermost(e.InnerException) : null;
            if (distinct == null || distinct.Message == e.Reason) return e.Reason;
            var combined = e.Reason + ":" + distinct.Message;
            return InstallerPairingProtocol.ValidReason(combined) ? combined : e.Reason;
        }

        // A bounded Hold reply for a Probe request the server failed to handle. Null unless
        // the request is a valid-shaped Probe.
        internal static byte[] FailureReply(byte[] request, Exception failure)
        {
            PairingFrame first;
            try { first = InstallerPairingProtocol.Decode(request); }
            catch (Exception) { return null; }
            // Sequence and index are not checked here, so any failing Probe frame gets an answer
            // even if it is not the first frame.
            if (first.Kind != PairingKind.Request || first.Verb != PairingVerb.Probe
                || InstallerPairingProtocol.Zero(first.Session)
                || InstallerPairingProtocol.Zero(first.Nonce))
                return null;
            var payload = InstallerPairingProtocol.Reason("PAIRING_SERVER_FAILED:" + DiagnosticCode.Token(failure));
            try
            {
                return InstallerPairingProtocol.Encode(new PairingFrame(first.Verb,
                    PairingKind.Hold, first.Session, first.Nonce, first.Sequence, first.Index,
                    first.Count, payload.Length, payload));
            }
            catch (Exception) { return null; }
        }

        private byte[] Reply(PairingFrame request, PairingKind kind, byte[] payload)
        {
            // The reply uses the stored session id and echoes the request's nonce, sequence and
            // chunk position, which binds it to the request it answers.
            return InstallerPairingProtocol.Encode(new PairingFrame(request.Verb, kind,
                session, request.Nonce, request.Sequence, request.Index, request.Count,
                payload.Length, payload));
        }

        // Active exchanges stop without a final public answer.
        internal void Stop()
        {
            try { cancel.Cancel(); } catch { }
        }

        public void Dispose()
        {
            IInstallerPairingSession drop;
            // Signalled before taking the lock, so a host call running under Handle can end.
            Stop();
            lock (this)
            {
                // Dispose acts only once; closing marks the stream held and takes the hosted
                // session out under the lock.
                if (closed) return;
                closed = true;
                held = true;
                drop = hosted;
                hosted = null;
            }
            var dropped = CloseOnly.Try(drop);
            try { cancel.Dispose(); } catch { }
            // Disposing the token source is best effort; only a failure to close the hosted
            // session is reported to the caller.
            if (!dropped) throw new IOException("PAIRING_SERVER_SESSION_CLOSE");
        }
    }
}
