using System;
using System.Collections.Generic;
using Selnevan.Bridge.Control;

namespace Selnevan.Bridge.ControlClient {
    /// <summary>
    /// The binding a source export runs under: device id, key generation and consent revision.
    /// </summary>
    internal sealed class SourceContext {
        internal readonly string Device;
        internal readonly int Generation;
        internal readonly int Consent;
        internal SourceContext(string device, int generation, int consent) {
            if (device == null || generation < 1 || consent < 0) throw new ArgumentException("SOURCE_CONTEXT");
            Device = device; Generation = generation; Consent = consent;
        }
        internal bool Same(SourceContext other) {
            return other != null && other.Device == Device && other.Generation == Generation && other.Consent == Consent;
        }
    }

    /// <summary>
    /// Whether source data may leave for one fixed context, fed by the coordinator's D1 and D2
    /// observations on the monotonic millisecond clock the coordinator was given.
    /// A D1 reply that confirms the context (enrolled, not revoked, same generation and consent,
    /// operation not blocked) for the heartbeat last sent allows until that send plus the
    /// server's heartbeat interval plus one whole control attempt (45 s), so the allowance holds
    /// until the next heartbeat's reply is due. A tombstone, revocation, or another generation or
    /// consent in a D1 or D2 observation closes the permission for good; Invalidate only drops the
    /// current allowance.
    /// </summary>
    internal sealed class SourcePermission {
        const long AttemptMs = 45000;
        readonly object gate = new object();
        readonly SourceContext current;
        bool closed;
        long heartbeatUntil = long.MinValue;
        int pending = -1;
        long sentAt;

        internal SourcePermission(SourceContext context) {
            if (context == null) throw new ArgumentNullException("context");
            current = context;
        }

        internal SourceContext Current { get { return current; } }

        internal void Invalidate() {
            lock (gate) { heartbeatUntil = long.MinValue; pending = -1; }
        }

        /// <summary>
        /// Records the heartbeat sequence just sent; only its reply may refresh the allowance.
        /// </summary>
        internal void Sent(int sequence, long now, bool heartbeat) {
            lock (gate) { pending = sequence; sentAt = now; }
        }

        internal void Receive(int sequence, string device, long now, byte[] json) {
            lock (gate) {
                bool expected = pending >= 0 && pending == sequence && device == current.Device;
                pending = -1;
                if (!expected) { heartbeatUntil = long.MinValue; return; }
                var d1 = Decode(json) as D1Response200;
                if (d1 == null || !Confirms(d1.Authoritative)) { Close(); return; }
                heartbeatUntil = sentAt + d1.Directives.HeartbeatIntervalS * 1000L + AttemptMs;
            }
        }

        internal void ObserveStatus(long now, byte[] json) {
            lock (gate) {
                var status = Decode(json) as AuthoritativeStatus;
                if (status == null || !Confirms(status)) Close();
            }
        }

        /// <summary>
        /// True only for the same context and before the allowance runs out. Callers ask with
        /// heartbeat set: only a D1 reply counts.
        /// </summary>
        internal bool Allows(long now, bool heartbeat, SourceContext scope) {
            lock (gate) {
                return !closed && current.Same(scope) && now < heartbeatUntil;
            }
        }

        void Close() { closed = true; heartbeatUntil = long.MinValue; }

        /// <summary>
        /// The coordinator hands the canonical bytes of what it observed: a D1 reply, a D2 status,
        /// or the revocation tombstone of either.
        /// </summary>
        static Dto Decode(byte[] json) {
            try {
                var raw = StrictJson.Parse(json, false) as Dictionary<string, object>;
                if (raw == null) return null;
                if (raw.ContainsKey("re_enroll")) return DRevokedTombstone200.FromObject(raw);
                if (raw.ContainsKey("authoritative")) return D1Response200.FromObject(raw);
                return AuthoritativeStatus.FromObject(raw);
            } catch (FormatException) { return null; }
        }

        bool Confirms(AuthoritativeStatus s) {
            return s != null && s.Enrolled && !s.Revoked && s.Operation != Operation.blocked &&
                s.BindingGeneration == current.Generation && s.ConsentRevision == current.Consent;
        }
    }
}
