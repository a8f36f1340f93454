/*
 * Runs a one-shot local staging exchange in which a worker service hands a signed manifest and a
 * package to a helper service. The helper side (StageDispatcher) checks that its peer is the
 * worker and sends a 40-byte hello with a fresh random nonce. It then reads a request whose header
 * must echo that hello, passes the request to an admission attempt and answers with one reply
 * byte. The worker side (StageClient) checks that its peer is the helper, reads the hello, sends
 * the request and reads the reply, re-checking its permit between steps. Any exception on either
 * side becomes StageReply.Refused.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Selnevan.Bridge.Updates
{
    /// <summary>Closed enabled-group set for the two generated local service identities.</summary>
    internal sealed class StagePeer
    {
        internal readonly string User;
        internal readonly string[] EnabledGroups;
        internal StagePeer(string user, string[] groups)
        {
            User = user;
            // Groups are cloned so later changes to the caller's array do not alter the peer; null
            // becomes an empty set.
            EnabledGroups = groups == null ? new string[0] : (string[])groups.Clone();
        }
        /// <summary>
        /// True only when the user matches exactly and sid is among the enabled groups.
        /// </summary>
        internal bool Is(string user, string sid)
        {
            if (User != user) return false;
            foreach (string value in EnabledGroups) if (value == sid) return true;
            return false;
        }
    }

    internal static class StageIdentity
    {
        internal const string Endpoint = "SelnevanBridge.Stage.v1";
        internal const string WorkerName = "SelnevanBridge";
        internal const string HelperName = "SelnevanBridgeStage";
        internal static readonly string WorkerSid = Sid(WorkerName);
        internal static readonly string HelperSid = Sid(HelperName);

        /// <summary>
        /// Builds a SID under S-1-5-80 from the SHA-1 of the uppercased UTF-16 name. The 20 hash
        /// bytes become five 32-bit values appended in order, so names differing only in case yield
        /// the same SID.
        /// </summary>
        internal static string Sid(string name)
        {
            byte[] hash;
            using (System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create())
                hash = sha.ComputeHash(System.Text.Encoding.Unicode.GetBytes(name.ToUpperInvariant()));
            string value = "S-1-5-80";
            for (int offset = 0; offset < 20; offset += 4)
                value += "-" + BitConverter.ToUInt32(hash, offset).ToString(CultureInfo.InvariantCulture);
            return value;
        }
        internal static bool Worker(StagePeer peer) { return peer != null && peer.Is("", WorkerSid); }
        internal static bool Helper(StagePeer peer) { return peer != null && peer.Is("", HelperSid); }
    }

    internal sealed class StageRequest
    {
        internal readonly byte[] Wire, Signature, Package;
        internal StageRequest(byte[] wire, byte[] signature, byte[] package)
        {
            // Uses the same bounds that StageProtocol.Read enforces: manifest 1..MaxBytes,
            // signature exactly 256, package 1..MaxPackage. All three arrays are cloned.
            if (wire == null || wire.Length < 1 || wire.Length > Manifest.MaxBytes ||
                signature == null || signature.Length != 256 ||
                package == null || package.Length < 1 || package.Length > Manifest.MaxPackage)
                throw new IOException("STAGE_BOUNDS");
            Wire = (byte[])wire.Clone();
            Signature = (byte[])signature.Clone();
            Package = (byte[])package.Clone();
        }
    }

    internal static class StageProtocol
    {
        internal static byte[] Challenge()
        {
            byte[] nonce = new byte[32];
            using (System.Security.Cryptography.RandomNumberGenerator random =
                System.Security.Cryptography.RandomNumberGenerator.Create())
                random.GetBytes(nonce);
            return nonce;
        }
        internal static byte[] Hello(byte[] nonce)
        {
            // Layout: bytes 0-3 hold the ASCII tag, byte 4 is version 1, bytes 5-7 stay zero and
            // bytes 8-39 hold the nonce.
            byte[] hello = new byte[40];
            hello[0] = (byte)'S'; hello[1] = (byte)'B'; hello[2] = (byte)'G';
            hello[3] = (byte)'1'; hello[4] = 1;
            Buffer.BlockCopy(nonce, 0, hello, 8, 32);
            return hello;
        }
        internal static byte[] ReadHello(IStageConnection c)
        {
            byte[] h = new byte[40];
            c.ReadExact(h, 0, 40);
            // Bytes 5-7 must be zero, matching what Hello leaves unset.
            if (h[0] != 'S' || h[1] != 'B' || h[2] != 'G' || h[3] != '1' || h[4] != 1 ||
                h[5] != 0 || h[6] != 0 || h[7] != 0) throw new IOException("STAGE_PROFILE");
            byte[] nonce = new byte[32]; Buffer.BlockCopy(h, 8, nonce, 0, 32); return nonce;
        }
        internal static byte[] Header(StageRequest r, byte[] nonce)
        {
            byte[] h = new byte[48];
            Buffer.BlockCopy(Hello(nonce), 0, h, 0, 40);
            // Lengths are written with BitConverter in machine byte order, and Read decodes them
            // the same way.
            Buffer.BlockCopy(BitConverter.GetBytes(r.Wire.Length), 0, h, 40, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(r.Package.Length), 0, h, 44, 4);
            return h;
        }
        internal static StageRequest Read(IStageConnection c, byte[] nonce)
        {
            byte[] header = new byte[48]; c.ReadExact(header, 0, 48);
            byte[] expected = Hello(nonce);
            int differences = 0;
            // The client must echo the exact hello sent on this connection, so a request built for
            // another nonce is refused. Every byte is compared before the decision is made.
            for (int i = 0; i < 40; i++) differences |= header[i] ^ expected[i];
            if (differences != 0) throw new IOException("STAGE_CHALLENGE");
            int wireLength = BitConverter.ToInt32(header, 40);
            int packageLength = BitConverter.ToInt32(header, 44);
            // Lengths are bounded before allocation, so a header cannot force buffers larger than
            // MaxBytes or MaxPackage.
            if (wireLength < 1 || wireLength > Manifest.MaxBytes ||
                packageLength < 1 || packageLength > Manifest.MaxPackage) throw new IOException("STAGE_BOUNDS");
            byte[] wire = new byte[wireLength], signature = new byte[256], package = new byte[packageLength];
            c.ReadExact(wire, 0, wireLength);
            c.ReadExact(signature, 0, 256);
            c.ReadExact(package, 0, packageLength);
            byte[] end = new byte[4]; c.ReadExact(end, 0, 4);
            // A fixed 4-byte end marker must follow the package; Send writes the same constant.
            if (BitConverter.ToInt32(end, 0) != 826560069) throw new IOException("STAGE_END");
            // Parse throws on a malformed manifest, and the manifest's Size must equal the package
            // length actually received.
            Manifest manifest = Manifest.Parse(wire);
            if (manifest.Size != packageLength) throw new IOException("STAGE_LENGTH");
            return new StageRequest(wire, signature, package);
        }
        internal static void Send(IStageConnection c, StageRequest r, byte[] nonce)
        {
            // The write order must mirror Read: header, manifest, 256-byte signature, package, end
            // marker.
            c.WriteAll(Header(r, nonce)); c.WriteAll(r.Wire); c.WriteAll(r.Signature);
            c.WriteAll(r.Package); c.WriteAll(BitConverter.GetBytes(826560069));
        }
    }

    internal sealed class StageDispatcher
    {
        private readonly AdmissionFactory factory;
        /// <summary>
        /// spent and stopped are ints changed through Interlocked so that Serve and Stop can run on
        /// different threads.
        /// </summary>
        private int spent;
        private int stopped;
        internal StageDispatcher(AdmissionFactory f) { factory = f; }
        internal void Stop() { Interlocked.Exchange(ref stopped, 1); }
        internal bool Live { get { return Interlocked.CompareExchange(ref stopped, 0, 0) == 0; } }
        internal StageReply Serve(IStageConnection c)
        {
            AdmissionAttempt attempt = null;
            StageReply result = StageReply.Refused;
            try
            {
                if (!Live || !StageIdentity.Worker(c.Peer()) || !c.Live ||
                    Interlocked.CompareExchange(ref spent, 1, 0) != 0) return result;
                byte[] nonce = StageProtocol.Challenge();
                c.WriteAll(StageProtocol.Hello(nonce));
                StageRequest request = StageProtocol.Read(c, nonce);
                if (!Live || !c.Live) return result;
                // Unconfigured gets its own reply; any other status that yields no attempt stays
                // Refused.
                AdmissionStatus status = factory.Open(out attempt);
                if (status == AdmissionStatus.Unconfigured) result = StageReply.Unconfigured;
                else if (attempt != null)
                {
                    // The attempt receives a predicate that is true only while both the dispatcher
                    // and the connection are live.
                    attempt.Constrain(() => Live && c.Live);
                    using (MemoryStream stream = new MemoryStream(request.Package, false))
                        if (Live && c.Live && attempt.Stage(request.Wire, request.Signature, stream))
                            result = StageReply.Staged;
                }
            }
            catch (Exception) { result = StageReply.Refused; }
            finally
            {
                // A failed dispose, or a close failure reported by the attempt or the factory,
                // turns an earlier Staged into Refused.
                if (!CloseOnly.Try(attempt)) result = StageReply.Refused;
                if ((attempt != null && attempt.CloseFailed) || factory.CloseFailed) result = StageReply.Refused;
            }
            try
            {
                // The reply byte is sent only while both the dispatcher and the connection are
                // live; otherwise Refused is returned locally.
                if (Live && c.Live) c.WriteAll(new byte[1] { (byte)result });
                else result = StageReply.Refused;
            }
            catch (Exception) { result = StageReply.Refused; }
            return result;
        }
    }

    internal sealed class StageClient
    {
        internal StageReply Stage(IStageConnection c, StageRequest request, Func<bool> permit)
        {
            try
            {
                // permit is checked before the exchange, after the hello and after the reply, so
                // withdrawing it at any of these points yields Refused.
                if (permit == null || !permit() || !StageIdentity.Helper(c.Peer()) || !c.Live)
                    return StageReply.Refused;
                byte[] nonce = StageProtocol.ReadHello(c);
                if (!permit()) return StageReply.Refused;
                StageProtocol.Send(c, request, nonce);
                byte[] reply = new byte[1];
                c.ReadExact(reply, 0, 1);
                // Only reply bytes 0 to 2 are cast to StageReply; any larger byte becomes Refused.
                if (!permit() || !c.Live || reply[0] > 2) return StageReply.Refused;
                return (StageReply)reply[0];
            }
            catch (Exception) { return StageReply.Refused; }
        }
    }
}
