using System;
using System.IO;
using System.Text;

namespace Selnevan.Bridge
{
    /// <summary>
    /// One installer pairing frame. Session and nonce are 32 bytes each; a message longer than one
    /// chunk travels as Count frames that share verb, count and message length.
    /// </summary>
    internal sealed class PairingFrame
    {
        internal readonly PairingVerb Verb;
        internal readonly PairingKind Kind;
        internal readonly byte[] Session;
        internal readonly byte[] Nonce;
        internal readonly long Sequence;
        internal readonly int Index;
        internal readonly int Count;
        internal readonly int MessageLength;
        internal readonly byte[] Payload;

        internal PairingFrame(PairingVerb verb, PairingKind kind, byte[] session, byte[] nonce,
            long sequence, int index, int count, int messageLength, byte[] payload)
        {
            Verb = verb;
            Kind = kind;
            Session = session;
            Nonce = nonce;
            Sequence = sequence;
            Index = index;
            Count = count;
            MessageLength = messageLength;
            Payload = payload;
        }
    }

    // The fixed 4096-byte frame both ends of the pairing pipe exchange, little endian:
    //   0  magic "SBP1"        4  verb            5  kind         6  two zero bytes
    //   8  session (32)       40  nonce (32)     72  sequence (8)
    //  80  index (4)          84  count (4)      88  message length (4)
    //  92  payload length (4) 96  payload (at most 4000), then zero padding to 4096.
    // Views travel as the payload of Ok replies and of the Commit request.
    internal static class InstallerPairingProtocol
    {
        internal const int FrameBytes = 4096;
        internal const int HeaderBytes = 96;
        /// <summary>
        /// 4096 - 96 = 4000 payload bytes per frame.
        /// </summary>
        internal const int ChunkBytes = FrameBytes - HeaderBytes;
        internal const int IdBytes = 32;
        internal const int MaxMessage = 65536;
        /// <summary>
        /// 65536 bytes in 4000-byte chunks: (65536 + 3999) / 4000 = 17 frames at most, since 16
        /// chunks carry only 64000.
        /// </summary>
        internal const int MaxChunks = (MaxMessage + ChunkBytes - 1) / ChunkBytes;
        internal const int MaxReason = 128;
        private static readonly byte[] Magic = { (byte)'S', (byte)'B', (byte)'P', (byte)'1' };

        private static void Require(bool ok, string reason)
        {
            if (!ok) throw new IOException(reason);
        }

        private static bool Shaped(PairingVerb verb, PairingKind kind, byte[] session, byte[] nonce,
            long sequence, int index, int count, int messageLength, int payloadLength)
        {
            return verb >= PairingVerb.Hello && verb <= PairingVerb.Reset
                && kind >= PairingKind.Request && kind <= PairingKind.NotConfigured
                && session != null && session.Length == IdBytes
                && nonce != null && nonce.Length == IdBytes
                && sequence > 0 && count >= 1 && count <= MaxChunks
                && index >= 0 && index < count
                && messageLength >= 0 && messageLength <= MaxMessage
                && payloadLength >= 0 && payloadLength <= ChunkBytes
                && payloadLength <= messageLength;
        }

        internal static byte[] Encode(PairingFrame frame)
        {
            // The same shape rule as Decode, so every frame Encode produces also decodes.
            Require(frame != null && frame.Payload != null && Shaped(frame.Verb, frame.Kind,
                frame.Session, frame.Nonce, frame.Sequence, frame.Index, frame.Count,
                frame.MessageLength, frame.Payload.Length), "PAIRING_FRAME");
            // The new array is zero-filled, so reserved bytes 6-7 and the padding already meet
            // Decode's zero checks.
            var bytes = new byte[FrameBytes];
            Buffer.BlockCopy(Magic, 0, bytes, 0, 4);
            bytes[4] = (byte)frame.Verb;
            bytes[5] = (byte)frame.Kind;
            Buffer.BlockCopy(frame.Session, 0, bytes, 8, IdBytes);
            Buffer.BlockCopy(frame.Nonce, 0, bytes, 40, IdBytes);
            Put(bytes, 72, frame.Sequence);
            Put(bytes, 80, frame.Index);
            Put(bytes, 84, frame.Count);
            Put(bytes, 88, frame.MessageLength);
            Put(bytes, 92, frame.Payload.Length);
            Buffer.BlockCopy(frame.Payload, 0, bytes, HeaderBytes, frame.Payload.Length);
            return bytes;
        }

        // Anything but an exact, canonical frame is refused: wrong length or magic, an unknown
        // verb or kind, out-of-range positions or lengths, and non-zero reserved or padding bytes.
        internal static PairingFrame Decode(byte[] bytes)
        {
            Require(bytes != null && bytes.Length == FrameBytes, "PAIRING_FRAME");
            for (int i = 0; i < 4; i++) Require(bytes[i] == Magic[i], "PAIRING_FRAME");
            Require(bytes[6] == 0 && bytes[7] == 0, "PAIRING_FRAME");
            // The casts accept any byte; only the range check in Shaped refuses unknown verbs and
            // kinds.
            var verb = (PairingVerb)bytes[4];
            var kind = (PairingKind)bytes[5];
            var session = new byte[IdBytes];
            var nonce = new byte[IdBytes];
            Buffer.BlockCopy(bytes, 8, session, 0, IdBytes);
            Buffer.BlockCopy(bytes, 40, nonce, 0, IdBytes);
            long sequence = BitConverter.ToInt64(bytes, 72);
            int index = BitConverter.ToInt32(bytes, 80);
            int count = BitConverter.ToInt32(bytes, 84);
            int messageLength = BitConverter.ToInt32(bytes, 88);
            int payloadLength = BitConverter.ToInt32(bytes, 92);
            // Shaped runs before the padding loop and the copy, so a negative or oversized payload
            // length is refused before it can index outside the frame.
            Require(Shaped(verb, kind, session, nonce, sequence, index, count, messageLength,
                payloadLength), "PAIRING_FRAME");
            // Starts right after the payload; a payload filling all 4000 bytes leaves nothing to
            // check.
            for (int i = HeaderBytes + payloadLength; i < FrameBytes; i++)
                Require(bytes[i] == 0, "PAIRING_FRAME");
            var payload = new byte[payloadLength];
            Buffer.BlockCopy(bytes, HeaderBytes, payload, 0, payloadLength);
            return new PairingFrame(verb, kind, session, nonce, sequence, index, count,
                messageLength, payload);
        }

        private static void Put(byte[] bytes, int at, long value)
        {
            // The explicit shifts write little endian whatever the host byte order.
            for (int i = 0; i < 8; i++) bytes[at + i] = (byte)(value >> (8 * i));
        }

        private static void Put(byte[] bytes, int at, int value)
        {
            for (int i = 0; i < 4; i++) bytes[at + i] = (byte)(value >> (8 * i));
        }

        // Null, empty and all-zero ids count as absent.
        internal static bool Zero(byte[] value)
        {
            if (value == null) return true;
            int seen = 0;
            // Every byte is ORed with no early exit; an empty array leaves seen at 0 and counts as
            // absent.
            foreach (byte b in value) seen |= b;
            return seen == 0;
        }

        // The constant-time comparison; a missing value equals nothing.
        internal static bool Equal(byte[] a, byte[] b)
        {
            // The null checks come first so the shared comparison only ever sees two arrays.
            return a != null && b != null && AuthorityProtocol.Equal(a, b);
        }

        // A reason is 1 to 128 characters of A-Z, a-z, 0-9, '_' and ':', so exception type names
        // from DiagnosticCode.Token fit and nothing else of a message can travel.
        internal static bool ValidReason(string reason)
        {
            if (reason == null || reason.Length < 1 || reason.Length > MaxReason) return false;
            foreach (char c in reason)
                if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z') && (c < '0' || c > '9')
                    && c != '_' && c != ':') return false;
            return true;
        }

        // The payload of a Hold or NotConfigured reply. A reason that is not valid travels as the
        // uncertain sentinel, so building a refusal never fails.
        internal static byte[] Reason(string reason)
        {
            // ValidReason allows only ASCII characters, so ASCII encoding loses nothing.
            return Encoding.ASCII.GetBytes(ValidReason(reason) ? reason
                : InstallerPairingServerSession.Uncertain);
        }

        private const byte ViewVersion = 1;
        /// <summary>
        /// No byte order mark, and invalid UTF-8 throws instead of being replaced, which DecodeView
        /// turns into PAIRING_VIEW.
        /// </summary>
        private static readonly UTF8Encoding Strict = new UTF8Encoding(false, true);

        // Version byte, phase byte, nine length-prefixed UTF-8 texts (-1 is null) and the times
        // and consent; the whole view must fit one chunk.
        internal static byte[] EncodeView(InstallerPairingView view)
        {
            Require(view != null && view.Phase >= InstallerPairingPhase.NotConfigured
                && view.Phase <= InstallerPairingPhase.Hold, "PAIRING_VIEW");
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Strict))
                {
                    writer.Write(ViewVersion);
                    writer.Write((byte)view.Phase);
                    foreach (var text in new[] { view.Code, view.ApprovalLink, view.MatchingCode,
                        view.Business, view.Branch, view.Terminal, view.BusinessName,
                        view.BranchName, view.TerminalLabel })
                        Text(writer, text);
                    writer.Write(view.Expires);
                    writer.Write(view.NextPoll);
                    writer.Write(view.Consent);
                    writer.Flush();
                    var bytes = stream.ToArray();
                    // Checked only after the whole view is written, since the text lengths are not
                    // known before.
                    Require(bytes.Length <= ChunkBytes, "PAIRING_VIEW_BOUNDS");
                    return bytes;
                }
            }
        }

        internal static InstallerPairingView DecodeView(byte[] bytes)
        {
            // Two bytes is the version and phase alone; anything shorter cannot be a view.
            Require(bytes != null && bytes.Length >= 2 && bytes.Length <= ChunkBytes, "PAIRING_VIEW");
            try
            {
                using (var stream = new MemoryStream(bytes, false))
                using (var reader = new BinaryReader(stream, Strict))
                {
                    Require(reader.ReadByte() == ViewVersion, "PAIRING_VIEW");
                    var phase = (InstallerPairingPhase)reader.ReadByte();
                    Require(phase >= InstallerPairingPhase.NotConfigured
                        && phase <= InstallerPairingPhase.Hold, "PAIRING_VIEW");
                    var texts = new string[9];
                    for (int i = 0; i < texts.Length; i++) texts[i] = Text(reader);
                    long expires = reader.ReadInt64();
                    long nextPoll = reader.ReadInt64();
                    int consent = reader.ReadInt32();
                    // Trailing bytes after consent are refused, so each view has exactly one
                    // encoding.
                    Require(stream.Position == stream.Length, "PAIRING_VIEW");
                    // The constructor takes the three name texts last, after consent, while the
                    // wire order puts them right after Terminal; texts[6..8] map to BusinessName,
                    // BranchName and TerminalLabel.
                    return new InstallerPairingView(phase, texts[0], texts[1], texts[2], texts[3],
                        texts[4], texts[5], expires, nextPoll, consent, texts[6], texts[7], texts[8]);
                }
            }
            catch (EndOfStreamException e) { throw new IOException("PAIRING_VIEW", e); }
            catch (DecoderFallbackException e) { throw new IOException("PAIRING_VIEW", e); }
        }

        private static void Text(BinaryWriter writer, string text)
        {
            // Texts carry a 4-byte length prefix, not BinaryWriter's own string format; -1 keeps
            // null apart from the empty string.
            if (text == null) { writer.Write(-1); return; }
            var bytes = Strict.GetBytes(text);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string Text(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length == -1) return null;
            // The length is bounded before reading, so a forged prefix cannot ask for a large
            // buffer.
            Require(length >= 0 && length <= ChunkBytes, "PAIRING_VIEW");
            var bytes = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing.
            Require(bytes.Length == length, "PAIRING_VIEW");
            return Strict.GetString(bytes);
        }
    }
}
