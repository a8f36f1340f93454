using System;
using System.IO;
using System.Text;

namespace Selnevan.Bridge
{
    /// <summary>
    /// One status snapshot of the worker, as the worker's status pipe sends it and the status
    /// window shows it. The wire form is "SBWS1", the state and the code as length-prefixed ASCII,
    /// the live flag, heartbeats, failures, last-ok age, next wait and uptime as little-endian
    /// int64 (each -1 to 1e9) and the heartbeat interval as int32: at most 212 bytes.
    /// </summary>
    internal sealed class WorkerStatusView
    {
        private static readonly byte[] magic = Encoding.ASCII.GetBytes("SBWS1");
        private static readonly byte[] request = Encoding.ASCII.GetBytes("SBWS1-STATUS-REQ");
        internal const int MaxBytes = 512;
        private const int MaxState = 32;
        private const int MaxCode = 128;
        private const long MaxValue = 1000000000;

        private readonly string state, code;
        private readonly bool live;
        private readonly long heartbeats, failures, okAgeS, nextS, upS;
        private readonly int intervalS;

        internal WorkerStatusView(string state, string code, bool live, long heartbeats, long failures,
            long okAgeS, long nextS, long upS, int intervalS)
        {
            // A state or code that is not a token is sent as "UNKNOWN" rather than breaking the
            // reply; numbers outside -1..1e9 are clamped the same way the worker clamps them.
            this.state = Token(state) && state.Length <= MaxState ? state : "UNKNOWN";
            this.code = Token(code) ? code : "UNKNOWN";
            this.live = live;
            this.heartbeats = Clamp(heartbeats);
            this.failures = Clamp(failures);
            this.okAgeS = Clamp(okAgeS);
            this.nextS = Clamp(nextS);
            this.upS = Clamp(upS);
            this.intervalS = (int)Clamp(intervalS);
        }

        private static long Clamp(long value) { return Math.Max(-1, Math.Min(MaxValue, value)); }

        /// <summary>The exact 16-byte request the status pipe answers.</summary>
        internal static byte[] Request { get { return (byte[])request.Clone(); } }

        /// <summary>
        /// A code the wire carries: 1 to 128 characters of letters, digits and _ : . + = / -, as
        /// the worker's codes are ("WORKER_FAULT:IOException:STORE_BUSY").
        /// </summary>
        internal static bool Token(string value)
        {
            if (value == null || value.Length < 1 || value.Length > MaxCode) return false;
            foreach (char c in value)
                if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z') && (c < '0' || c > '9')
                    && c != '_' && c != ':' && c != '.' && c != '+' && c != '=' && c != '/' && c != '-') return false;
            return true;
        }

        internal byte[] Encode()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII))
            {
                writer.Write(magic);
                writer.Write((byte)state.Length); writer.Write(Encoding.ASCII.GetBytes(state));
                writer.Write((byte)code.Length); writer.Write(Encoding.ASCII.GetBytes(code));
                writer.Write(live);
                writer.Write(heartbeats); writer.Write(failures); writer.Write(okAgeS); writer.Write(nextS); writer.Write(upS);
                writer.Write(intervalS);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads exactly what Encode writes: any other length, magic, token or value range throws
        /// STATUS_REPLY_INVALID.
        /// </summary>
        internal static WorkerStatusView Decode(byte[] bytes, int count)
        {
            if (bytes == null || count < magic.Length || count > MaxBytes || count > bytes.Length) throw new InvalidDataException("STATUS_REPLY_INVALID");
            try
            {
                using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes, 0, count), Encoding.ASCII))
                {
                    for (int i = 0; i < magic.Length; i++) if (reader.ReadByte() != magic[i]) throw new InvalidDataException("STATUS_REPLY_INVALID");
                    string state = Text(reader, MaxState), code = Text(reader, MaxCode);
                    byte live = reader.ReadByte();
                    long heartbeats = Value(reader.ReadInt64()), failures = Value(reader.ReadInt64()), okAgeS = Value(reader.ReadInt64()),
                        nextS = Value(reader.ReadInt64()), upS = Value(reader.ReadInt64());
                    int intervalS = (int)Value(reader.ReadInt32());
                    if (live > 1 || reader.BaseStream.Position != count) throw new InvalidDataException("STATUS_REPLY_INVALID");
                    return new WorkerStatusView(state, code, live == 1, heartbeats, failures, okAgeS, nextS, upS, intervalS);
                }
            }
            catch (EndOfStreamException) { throw new InvalidDataException("STATUS_REPLY_INVALID"); }
        }

        private static string Text(BinaryReader reader, int max)
        {
            int length = reader.ReadByte();
            byte[] raw = reader.ReadBytes(length);
            string value = Encoding.ASCII.GetString(raw);
            if (length > max || raw.Length != length || !Token(value)) throw new InvalidDataException("STATUS_REPLY_INVALID");
            return value;
        }

        private static long Value(long value)
        {
            if (value < -1 || value > MaxValue) throw new InvalidDataException("STATUS_REPLY_INVALID");
            return value;
        }

        internal string State { get { return state; } }
        internal string Code { get { return code; } }
        internal bool Live { get { return live; } }

        /// <summary>
        /// The worker never sends whether it is paired. It starts in WAITING_PAIRING and stays
        /// there until an initial binding is present, so every other state means paired.
        /// </summary>
        internal bool Paired { get { return state != "WAITING_PAIRING"; } }

        internal string ConnectionText
        {
            get
            {
                switch (state)
                {
                    case "LIVE": return "Bağlı";
                    case "CONNECTING": return "Bağlanıyor";
                    case "RETRYING": return "Yeniden deneniyor";
                    case "OPENING": return "Açılıyor";
                    case "WAITING_HELPER_RELEASE": return "Yardımcı hizmet bekleniyor";
                    case "WAITING_PAIRING": return "Eşleştirme bekleniyor";
                    case "HOLD": return "Beklemede";
                    case "REVOKED": return "Bağlantı kaldırıldı";
                    case "STOPPED": return "Durduruldu";
                    default: return "Bilinmiyor";
                }
            }
        }

        /// <summary>
        /// The age of the last successful heartbeat: -1 (none yet) gives "Henüz yok", 75 gives
        /// "1 dk önce".
        /// </summary>
        internal string LastOkText
        {
            get
            {
                if (okAgeS < 0) return "Henüz yok";
                if (okAgeS < 60) return okAgeS + " sn önce";
                if (okAgeS < 3600) return (okAgeS / 60) + " dk önce";
                if (okAgeS < 86400) return (okAgeS / 3600) + " sa önce";
                return (okAgeS / 86400) + " gün önce";
            }
        }
    }
}
