using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Selnevan.Bridge
{
    /// <summary>
    /// A classified pairing client failure: the step that failed, a constant reason, the Win32
    /// code when one is known, and a sanitized detail. Detail is never null.
    /// </summary>
    internal sealed class PairingClientFailure : Exception
    {
        internal readonly string Step;
        internal readonly string Reason;
        internal readonly int Win32;
        internal readonly string Detail;

        internal PairingClientFailure(string step, string reason, int win32)
            : this(step, reason, win32, null, null) { }

        internal PairingClientFailure(string step, string reason, int win32, string detail, Exception inner)
            : base(reason, inner)
        {
            Step = step ?? string.Empty;
            Reason = reason ?? string.Empty;
            Win32 = win32;
            Detail = detail ?? string.Empty;
        }

        // The reason, with the Win32 code appended when there is one: "CLIENT_CONNECT_DENIED/5".
        internal string Display
        {
            get { return Win32 != 0 ? Reason + "/" + Win32.ToString(CultureInfo.InvariantCulture) : Reason; }
        }
    }

    /// <summary>
    /// Client end of the typed pairing frame stream: one random session id, a fresh random nonce
    /// and the next sequence number per frame, and every reply checked against the request it
    /// answers. The carrier opens the stream as the Hello body. A refused or failed exchange holds
    /// the session; the helper holds its end too.
    /// </summary>
    internal sealed class RemoteInstallerPairingSession : IInstallerPairingSession, IResettableInstallerPairingSession
    {
        private readonly IInstallerPairingChannel channel;
        private readonly CancellationToken cancel;
        private readonly byte[] session = Random();
        private long sequence;
        private bool held;
        private bool closed;

        internal RemoteInstallerPairingSession(IInstallerPairingChannel channel, byte[] wire, CancellationToken cancel)
        {
            if (channel == null || wire == null) throw new ArgumentNullException();
            this.channel = channel;
            this.cancel = cancel;
            try { DecodeView(Exchange(PairingVerb.Hello, wire, cancel)); }
            catch
            {
                // A failed Hello leaves nothing open behind it.
                TryClose(channel);
                throw;
            }
        }

        // The read-only installed-state probe: a stream that sends the carrier as the Probe body and
        // reads the single answer. The helper holds the stream after it.
        internal static InstallerPairingView Probe(IInstallerPairingChannel channel, byte[] wire, CancellationToken cancel)
        {
            if (channel == null || wire == null) throw new ArgumentNullException();
            var probe = new RemoteInstallerPairingSession(channel, cancel);
            return DecodeView(probe.Exchange(PairingVerb.Probe, wire, cancel));
        }

        private RemoteInstallerPairingSession(IInstallerPairingChannel channel, CancellationToken cancel)
        {
            this.channel = channel;
            this.cancel = cancel;
        }

        internal static bool TryClose(IDisposable value)
        {
            if (value == null) return true;
            try { value.Dispose(); return true; }
            catch (Exception) { return false; }
        }

        private static byte[] Random()
        {
            var bytes = new byte[InstallerPairingProtocol.IdBytes];
            using (var random = new RNGCryptoServiceProvider())
            {
                // An all-zero id or nonce is refused by the helper, so one is never sent.
                do { random.GetBytes(bytes); } while (InstallerPairingProtocol.Zero(bytes));
            }
            return bytes;
        }

        private static InstallerPairingView DecodeView(byte[] body)
        {
            try { return InstallerPairingProtocol.DecodeView(body); }
            catch (Exception e) { throw new PairingClientFailure("reply", "PAIRING_REPLY_VIEW", 0, PairingClientDiagnostic.Code(e), e); }
        }

        // Sends one message as whole chunks and returns the payload of the reply to the last one.
        private byte[] Exchange(PairingVerb verb, byte[] body, CancellationToken token)
        {
            lock (this)
            {
                if (closed || held) throw new IOException("PAIRING_SESSION_HOLD");
                held = true;
                int chunk = InstallerPairingProtocol.ChunkBytes;
                int count = Math.Max(1, (body.Length + chunk - 1) / chunk);
                if (body.Length > InstallerPairingProtocol.MaxMessage)
                    throw new PairingClientFailure("request", "PAIRING_REQUEST", 0);
                byte[] reply = null;
                for (int index = 0; index < count; index++)
                {
                    cancel.ThrowIfCancellationRequested();
                    token.ThrowIfCancellationRequested();
                    int offset = index * chunk;
                    var payload = new byte[Math.Min(chunk, body.Length - offset)];
                    Buffer.BlockCopy(body, offset, payload, 0, payload.Length);
                    var request = new PairingFrame(verb, PairingKind.Request, session, Random(),
                        ++sequence, index, count, body.Length, payload);
                    reply = Answer(request, channel.Exchange(InstallerPairingProtocol.Encode(request)));
                    // Only the last chunk's reply carries the answer; earlier ones are empty Ok.
                    if (index < count - 1 && reply.Length != 0)
                        throw new PairingClientFailure("reply", "PAIRING_REPLY_CHUNK", 0);
                }
                held = false;
                return reply;
            }
        }

        // The reply must repeat the request's verb, session, nonce, sequence and chunk position.
        // A Hold or NotConfigured reply becomes the failure its reason names.
        private static byte[] Answer(PairingFrame request, byte[] bytes)
        {
            PairingFrame reply;
            try { reply = InstallerPairingProtocol.Decode(bytes); }
            catch (Exception e) { throw new PairingClientFailure("reply", "PAIRING_REPLY_FRAME", 0, PairingClientDiagnostic.Code(e), e); }
            if (reply.Kind == PairingKind.Request || reply.Verb != request.Verb
                || !InstallerPairingProtocol.Equal(reply.Session, request.Session)
                || !InstallerPairingProtocol.Equal(reply.Nonce, request.Nonce)
                || reply.Sequence != request.Sequence || reply.Index != request.Index
                || reply.Count != request.Count || reply.MessageLength != reply.Payload.Length)
                throw new PairingClientFailure("reply", "PAIRING_REPLY_BINDING", 0);
            if (reply.Kind == PairingKind.Ok) return reply.Payload;
            string reason = ReadReason(reply.Payload);
            if (reply.Kind == PairingKind.NotConfigured) throw new InstallerPairingNotConfigured(reason, true);
            throw new IOException(PairingClientDiagnostic.ServerHold + reason);
        }

        // A refusal's reason as the helper sent it, or a fixed marker when it is not a valid
        // reason, so no other bytes of the reply reach a message.
        private static string ReadReason(byte[] payload)
        {
            string reason = payload == null || payload.Length > InstallerPairingProtocol.MaxReason
                ? null : Encoding.ASCII.GetString(payload);
            return InstallerPairingProtocol.ValidReason(reason) ? reason : "PAIRING_REPLY_REASON";
        }

        public InstallerPairingView Read(long now)
        {
            return DecodeView(Exchange(PairingVerb.Read, new byte[0], CancellationToken.None));
        }

        public void Advance(long now, CancellationToken cancel)
        {
            DecodeView(Exchange(PairingVerb.Advance, new byte[0], cancel));
        }

        public void Cancel(long now, CancellationToken cancel)
        {
            DecodeView(Exchange(PairingVerb.Cancel, new byte[0], cancel));
        }

        public void Commit(InstallerPairingView exactConfirmedScope, long now, CancellationToken cancel)
        {
            if (exactConfirmedScope == null) throw new ArgumentNullException();
            DecodeView(Exchange(PairingVerb.Commit, InstallerPairingProtocol.EncodeView(exactConfirmedScope), cancel));
        }

        public InstallerPairingView Reset(long now, CancellationToken cancel)
        {
            return DecodeView(Exchange(PairingVerb.Reset, new byte[0], cancel));
        }

        public void Dispose()
        {
            lock (this)
            {
                if (closed) return;
                closed = true;
            }
            if (!TryClose(channel)) throw new IOException("PAIRING_SESSION_CLOSE");
        }
    }
}
