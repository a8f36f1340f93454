using System;
using System.IO;
using System.Text;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    /// <summary>
    /// Frames of the authority broker pipe. A request is one verb byte, followed for Replace by the
    /// previous anchor. A reply is the verb echoed, one status byte and the body: a receipt wire for
    /// Enroll and Replace, an anchor for Observe, the startup context bytes for Startup, nothing for
    /// Release. Status Present carries a body; Revoked and Absent carry none.
    /// </summary>
    internal static class AuthorityWire
    {
        internal const int Maximum = 65536;
        internal const byte Present = 0, Revoked = 1, Absent = 2;

        internal static byte[] Request(AuthorityVerb verb, EvidenceAnchor previous)
        {
            if (!Enum.IsDefined(typeof(AuthorityVerb), verb) || (verb == AuthorityVerb.Replace) != (previous != null)) throw new IOException("AUTHORITY_REQUEST");
            if (previous == null) return new byte[] { (byte)verb };
            byte[] anchor = Anchor(previous);
            byte[] request = new byte[1 + anchor.Length];
            request[0] = (byte)verb;
            Buffer.BlockCopy(anchor, 0, request, 1, anchor.Length);
            return request;
        }

        /// <summary>
        /// Only the five verbs are accepted, and only Replace has a body, which must be exactly one
        /// valid anchor.
        /// </summary>
        internal static AuthorityVerb Verb(byte[] request, out EvidenceAnchor previous)
        {
            previous = null;
            if (request == null || request.Length < 1 || request.Length > Maximum || !Enum.IsDefined(typeof(AuthorityVerb), request[0])) throw new IOException("AUTHORITY_VERB");
            AuthorityVerb verb = (AuthorityVerb)request[0];
            if (verb == AuthorityVerb.Replace)
            {
                byte[] body = new byte[request.Length - 1];
                Buffer.BlockCopy(request, 1, body, 0, body.Length);
                previous = Anchor(body);
            }
            else if (request.Length != 1) throw new IOException("AUTHORITY_VERB_BODY");
            return verb;
        }

        internal static byte[] Reply(AuthorityVerb verb, byte status, byte[] body)
        {
            if (status > Absent || (status == Present) != (body != null) || (body != null && body.Length > Maximum - 2)) throw new IOException("AUTHORITY_REPLY");
            byte[] reply = new byte[2 + (body == null ? 0 : body.Length)];
            reply[0] = (byte)verb; reply[1] = status;
            if (body != null) Buffer.BlockCopy(body, 0, reply, 2, body.Length);
            return reply;
        }

        /// <summary>
        /// The reply must echo the verb asked; Present needs a body and the other statuses none.
        /// </summary>
        internal static byte Reply(byte[] reply, AuthorityVerb verb, out byte[] body)
        {
            body = null;
            if (reply == null || reply.Length < 2 || reply.Length > Maximum || reply[0] != (byte)verb || reply[1] > Absent) throw new IOException("AUTHORITY_REPLY");
            if (reply[1] != Present) { if (reply.Length != 2) throw new IOException("AUTHORITY_REPLY_BODY"); return reply[1]; }
            if (reply.Length == 2 && verb != AuthorityVerb.Release) throw new IOException("AUTHORITY_REPLY_BODY");
            body = new byte[reply.Length - 2];
            Buffer.BlockCopy(reply, 2, body, 0, body.Length);
            return Present;
        }

        internal static byte[] Anchor(EvidenceAnchor anchor)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                anchor.Encode(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }

        internal static EvidenceAnchor Anchor(byte[] bytes)
        {
            if (bytes == null || bytes.Length > 2048) throw new IOException("AUTHORITY_ANCHOR");
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                EvidenceAnchor a = new EvidenceAnchor();
                a.Owner = reader.ReadString(); a.Binding = reader.ReadString(); a.Config = reader.ReadString();
                a.Nonce = reader.ReadString(); a.Policy = reader.ReadString();
                a.Revision = reader.ReadInt64(); a.Epoch = reader.ReadInt64(); a.Consent = reader.ReadInt64();
                a.Floor = reader.ReadInt64(); a.Sequence = reader.ReadInt64(); a.TimeFloor = reader.ReadInt64();
                if (stream.Position != stream.Length || !a.Valid()) throw new IOException("AUTHORITY_ANCHOR");
                return a;
            }
        }
    }

    /// <summary>
    /// The helper side of one broker connection: answers each request from the lifecycle source and
    /// holds at most one lease for the worker. Release closes it, and Replace needs it released
    /// first. Any failure holds the broker; Dispose closes the lease and then the source.
    /// </summary>
    internal sealed class AuthorityBroker : IDisposable
    {
        private readonly IBindingLifecycleSource source;
        private readonly IOperationGuard guard;
        private EvidenceLease lease;
        private bool held, closed;

        internal AuthorityBroker(IBindingLifecycleSource source, IOperationGuard guard)
        {
            if (source == null || guard == null) throw new IOException("AUTHORITY_BROKER_INPUT");
            this.source = source; this.guard = guard;
        }

        internal byte[] Handle(byte[] request)
        {
            lock (this)
            {
                if (held || closed) throw new IOException("AUTHORITY_BROKER_HOLD");
                try
                {
                    UpdateStorage.Admit(guard);
                    EvidenceAnchor previous;
                    AuthorityVerb verb = AuthorityWire.Verb(request, out previous);
                    byte[] reply = Answer(verb, previous);
                    UpdateStorage.Admit(guard);
                    return reply;
                }
                catch { held = true; throw; }
            }
        }

        private byte[] Answer(AuthorityVerb verb, EvidenceAnchor previous)
        {
            switch (verb)
            {
                case AuthorityVerb.Enroll:
                    if (lease != null) throw new IOException("AUTHORITY_LEASE_HELD");
                    return Take(verb, source.Enroll());
                case AuthorityVerb.Observe:
                    if (lease == null) return AuthorityWire.Reply(verb, AuthorityWire.Absent, null);
                    return AuthorityWire.Reply(verb, AuthorityWire.Present, AuthorityWire.Anchor(lease.ReadAnchor()));
                case AuthorityVerb.Release:
                    EvidenceLease released = lease; lease = null;
                    if (!CloseOnly.Try(released)) throw new IOException("AUTHORITY_RELEASE_HOLD");
                    return AuthorityWire.Reply(verb, AuthorityWire.Present, new byte[0]);
                case AuthorityVerb.Replace:
                    if (lease != null) throw new IOException("AUTHORITY_LEASE_HELD");
                    BindingReplacement next = source.Replace(previous, new Permit(guard));
                    if (next == null) return AuthorityWire.Reply(verb, AuthorityWire.Absent, null);
                    if (next.Status == ReplacementStatus.Replaced) return Take(verb, next.Lease);
                    if (!CloseOnly.Try(next.Lease)) throw new IOException("AUTHORITY_REPLACE_CLOSE");
                    return AuthorityWire.Reply(verb, next.Status == ReplacementStatus.Revoked ? AuthorityWire.Revoked : AuthorityWire.Absent, null);
                default:
                    IStartupContextSource startup = source as IStartupContextSource;
                    if (startup == null) return AuthorityWire.Reply(verb, AuthorityWire.Absent, null);
                    return AuthorityWire.Reply(verb, AuthorityWire.Present, startup.ReadStartupBytes());
            }
        }

        /// <summary>
        /// The broker claims the issued lease and sends its signed receipt; the worker checks the
        /// signature itself.
        /// </summary>
        private byte[] Take(AuthorityVerb verb, EvidenceLease issued)
        {
            if (issued == null) return AuthorityWire.Reply(verb, AuthorityWire.Absent, null);
            lease = issued;
            lease.Claim();
            return AuthorityWire.Reply(verb, AuthorityWire.Present, LocalReceiptWire.Encode(lease.ReadReceipt()));
        }

        public void Dispose()
        {
            lock (this)
            {
                if (closed) return;
                closed = held = true;
                EvidenceLease l = lease; lease = null;
                bool a = CloseOnly.Try(l), b = CloseOnly.Try(source as IDisposable);
                if (!a || !b) throw new IOException("AUTHORITY_BROKER_CLOSE");
            }
        }

        private sealed class Permit : IControlPermit
        {
            private readonly IOperationGuard guard;
            internal Permit(IOperationGuard guard) { this.guard = guard; }
            public bool Valid() { try { return guard.Check(); } catch { return false; } }
        }
    }
}
