using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Selnevan.Bridge.Control;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;
using Xunit;

namespace Selnevan.Bridge.Tests
{
    // The source-data cycle's budget (Budget.DataCycle) caps the process's CPU time: it runs alone, not beside other tests' CPU load.
    [CollectionDefinition("Alone", DisableParallelization = true)]
    public class AloneCollection { }

    [Collection("Alone")]
    public class NarPosTests
    {
        const string Origin = ControlServer.Origin;
        const string Device = "3f2a1b4c-5d6e-4f70-8192-a3b4c5d6e7f8";
        static readonly string Binding = new string('b', 64);

        sealed class Permit : IControlPermit { internal bool Ok = true; public bool Valid() { return Ok; } }

        /// <summary>The POS database as INarPosQuery sees it: paid tickets in id order, their lines, the open floor.</summary>
        sealed class FakeNarPos : INarPosQuery
        {
            internal readonly List<NarPosRow> Rows = new List<NarPosRow>();
            internal readonly Dictionary<long, IList<NarPosLineRow>> Lines = new Dictionary<long, IList<NarPosLineRow>>();
            internal long Open = long.MaxValue;
            internal NarPosRow Ticket(long id, string at, string gross, params NarPosLineRow[] lines)
            {
                var row = new NarPosRow(id, "T" + id, at, gross); Rows.Add(row); Lines[id] = lines; return row;
            }
            public IList<NarPosRow> ClosedAfter(long idFloor, int top, int timeoutMilliseconds) { return Rows.Where(r => r.Id > idFloor).Take(top).ToList(); }
            public long OpenFloor(int timeoutMilliseconds) { return Open; }
            public IList<NarPosLineRow> LinesFor(long ticketId, int timeoutMilliseconds)
            {
                IList<NarPosLineRow> l; if (!Lines.TryGetValue(ticketId, out l)) return null;
                if (l == null) throw new FormatException("NARPOS_LINE_NAME"); return l;
            }
        }

        sealed class MemoryCheckpoints : INarPosCheckpointStore
        {
            internal NarPosCheckpoint Newest, Previous;
            public NarPosCheckpoint ReadNewest() { return Newest; }
            public NarPosCheckpoint ReadPrevious() { return Previous; }
            public void Advance(NarPosCheckpoint newest) { Previous = Newest; Newest = newest; }
        }

        static readonly RSA Key = NewKey();
        static RSA NewKey() { var k = new RSACryptoServiceProvider(2048); k.PersistKeyInCsp = false; return k; }
        static string Modulus { get { return PopCodec.Encode(Key.ExportParameters(false).Modulus); } }

        /// <summary>The device's grant: its E1 body carries the test key, so the kid is that key's thumbprint.</summary>
        static KeyGrant DeviceGrant(string device)
        {
            var request = new E1Request
            {
                Alg = Alg.RS256,
                DevicePubkey = new JwkRsa { Kty = "RSA", N = Modulus, E = "AQAB" },
                ClientInfo = new E1RequestClientInfo { AppVersion = "0.2.0", Os = "Windows", Arch = Arch.x64 },
                CreateFingerprint = PopCodec.Encode(new byte[32])
            };
            return new KeyGrant(Origin, Encoding.UTF8.GetString(TypedCodec.Serialize("E1_request", request)), 1, device);
        }

        /// <summary>The control server's S1 answer: an acknowledgement echoing what the request carried.</summary>
        static HttpResponseMessage Ack(ControlServer.Seen s, string device)
        {
            var sent = s.Json;
            var ack = new Dictionary<string, object>(StringComparer.Ordinal) {
                { "batch_id", sent["batch_id"] }, { "device_id", device }, { "binding_generation", 1L },
                { "payload_sha256", SourceDataCodec.PayloadHash(s.Body) }, { "cursor", sent["cursor"] },
                { "accepted", (long)((List<object>)sent["orders"]).Count }, { "duplicates", 0L }, { "server_time", "2026-12-13T10:00:00Z" } };
            return ControlServer.Ok(200, Encoding.UTF8.GetString(StrictJson.Serialize(ack, false)));
        }

        static NarPosLineRow Line(long item, string name, string qty, long unit, long line) { return new NarPosLineRow(item, name, qty, unit, line); }

        static SourceGrant Grant() { return new SourceGrant(Origin, Device, 1, Binding, NarPosSummaryReader.MappingId, 1, 1); }

        [Fact]
        public void ExportCycleSendsSignedOrdersAndKeepsCheckpoint()
        {
            var db = new FakeNarPos();
            db.Ticket(101, "2026-12-13T01:30:00", "57.50", Line(7, "Ayran", "2", 1250, 2500), Line(9, "Lahmacun", "1.500", 2167, 3250));
            db.Ticket(102, "2026-12-13T12:05:10", "40.00", Line(3, "Kunefe", "1", 4000, 4000));
            // Ticket 104 lies above the first open ticket (103), so the reader leaves it for later.
            db.Ticket(104, "2026-12-13T12:30:00", "10.00", Line(1, "Cay", "1", 1000, 1000));
            db.Open = 103;
            string state = Path.Combine(Path.GetTempPath(), "narpos-" + Guid.NewGuid().ToString("N"));
            var server = new ControlServer();
            string device = server.DeviceId;
            // The orders POST is answered after 1 s, well within the request's total time.
            server.Answer = seen => { if (!seen.Path.EndsWith("/source-data/orders")) return null; System.Threading.Thread.Sleep(1000); return Ack(seen, device); };
            KeyGrant key = DeviceGrant(device);
            var grant = new SourceGrant(Origin, device, 1, Binding, NarPosSummaryReader.MappingId, 1, 1);
            var authority = new SourceSigningAuthority(key, grant);
            var signer = new WindowsSourceDataSigner(new MemoryKeyOs(Key), authority, key, authority, grant);
            var store = new DurableNarPosCheckpoints(state);
            var adapter = new ValidatedSummaryAdapter(grant, authority, new NarPosSummaryReader(db, store));
            var transport = new SourceDataRuntime(Origin, device, 1, Binding, signer, server);
            var permit = new Permit();
            try
            {
                DataEnvelope batch = adapter.ReadAfter(0, Budget.DataCycle(), permit);
                IngestReceipt receipt = transport.Send(batch, Budget.DataCycle(), permit);

                ControlServer.Seen seen = server.Requests.Single();
                Assert.Equal("POST", seen.Method);
                Assert.Equal("/api/bridge/v1/devices/" + device + "/source-data/orders", seen.Path);
                Assert.Equal(device, seen.Headers["Bridge-Device-Id"]);
                // The signature verifies against the device key over the canonical request.
                string[] sig = seen.Headers["Bridge-Signature"].Split(new[] { "; " }, StringSplitOptions.None);
                Assert.Equal("kid=" + key.Kid, sig[1]);
                byte[] canonical = PopCodec.Canonical(Origin, "POST", seen.Path, seen.Headers["Bridge-Date"], seen.Headers["Bridge-Nonce"], seen.Body, 1, device, key.Kid);
                Assert.True(PopCodec.VerifyRsa(Modulus, "AQAB", canonical, PopCodec.Decode(sig[2].Substring(4), 512)));
                var body = seen.Json;
                Assert.Equal(batch.Id, body["batch_id"]);
                Assert.Equal("2", body["cursor"]);
                var orders = ((List<object>)body["orders"]).Cast<Dictionary<string, object>>().ToList();
                Assert.Equal(new object[] { "narpos-101", "narpos-102" }, orders.Select(o => o["id"]).ToArray());
                // 01:30 at the fixed +3 h source offset is 22:30Z the day before.
                Assert.Equal("2026-12-12T22:30:00Z", orders[0]["at"]);
                var lines = (List<object>)orders[0]["lines"];
                Assert.Equal(2, lines.Count);
                Assert.Equal("1.5", ((Dictionary<string, object>)lines[1])["quantity"]);
                Assert.Equal(2L, receipt.Cursor);
                Assert.True(transport.Verify(receipt, batch, permit));

                var kept = new DurableNarPosCheckpoints(state);
                Assert.Equal(2, kept.ReadNewest().Count);
                Assert.Equal(102, kept.ReadNewest().IdFloor);
                Assert.Null(kept.ReadPrevious());
            }
            finally { File.Delete(state); }
        }

        /// <summary>
        /// The configured pipeline's checkpoint root (WindowsDataRootLease): a replace renames the new
        /// checkpoint over the one the lease holds open, and one that fails part way leaves no temp
        /// file behind, so the next lease still opens.
        /// </summary>
        [Fact]
        public void CheckpointRootReplacesItsPinnedCheckpointAndLeavesNoTempWhenAReplaceFails()
        {
            var permit = new Permit();
            var os = new MemoryDataRootOs(DataRootPolicy.Context(Grant()), new byte[] { 1 });
            using (var lease = new WindowsDataRootLease(os, Grant(), permit))
            {
                lease.Replace(new byte[] { 2 }, false, Budget.DataCycle(), permit);
                Assert.Equal(new byte[] { 2 }, lease.Read(Budget.DataCycle(), permit));
            }
            os.FailWrite = true;
            using (var lease = new WindowsDataRootLease(os, Grant(), permit))
                Assert.Throws<IOException>(() => lease.Replace(new byte[] { 3 }, false, Budget.DataCycle(), permit));
            os.FailWrite = false;
            using (var lease = new WindowsDataRootLease(os, Grant(), permit))
                Assert.Equal(new byte[] { 2 }, lease.Read(Budget.DataCycle(), permit));
        }

        [Fact]
        public void ReaderCursorRulesReplayTheLastBatchWithTheSameId()
        {
            var db = new FakeNarPos();
            db.Ticket(1, "2026-01-01T10:00:00", "1.00"); db.Ticket(2, "2026-01-01T10:01:00", "2.00");
            var store = new MemoryCheckpoints();
            var reader = new NarPosSummaryReader(db, store);
            var grant = Grant();
            var authority = new SourceSigningAuthority(DeviceGrant(Device), grant);
            var adapter = new ValidatedSummaryAdapter(grant, authority, reader);
            var permit = new Permit();
            Assert.Equal(2, adapter.ReadAfter(0, Budget.DataCycle(), permit).Rows);
            db.Ticket(3, "2026-01-01T10:02:00", "3.00");
            DataEnvelope second = adapter.ReadAfter(2, Budget.DataCycle(), permit);
            Assert.Equal(3, second.Cursor);
            // A replay from the previous count resends the same rows under the same batch id and
            // leaves both checkpoints alone.
            DataEnvelope replay = adapter.ReadAfter(2, Budget.DataCycle(), permit);
            Assert.Equal(second.Id, replay.Id);
            Assert.Equal(second.CopyBytes(), replay.CopyBytes());
            Assert.Equal(3, store.Newest.Count);
            // Nothing new reads as null; a cursor that is neither checkpoint's count is refused.
            Assert.Null(adapter.ReadAfter(3, Budget.DataCycle(), permit));
            Assert.Equal("SOURCE_CURSOR", Assert.Throws<FormatException>(() => adapter.ReadAfter(1, Budget.DataCycle(), permit)).Message);
            // A lost permit refuses before anything is read or advanced.
            db.Ticket(4, "2026-01-01T10:03:00", "4.00");
            permit.Ok = false;
            Assert.Equal("SOURCE_BOUNDARY_REFUSED", Assert.Throws<IOException>(() => adapter.ReadAfter(3, Budget.DataCycle(), permit)).Message);
            // So does a revoked grant.
            permit.Ok = true;
            authority.Revoke();
            Assert.Equal("SOURCE_GRANT_LOST", Assert.Throws<IOException>(() => adapter.ReadAfter(3, Budget.DataCycle(), permit)).Message);
            Assert.Equal(3, store.Newest.Count);
        }

        [Fact]
        public void ReaderRowRulesKeepOrdersWholeOrRefuseTheBatch()
        {
            var db = new FakeNarPos();
            db.Ticket(1, "2026-01-01T10:00:00", "1.00");
            db.Lines[1] = null; // a line the feed cannot map: the order goes out as a header only
            db.Ticket(2, "2026-01-01T10:01:00", "2.00", Enumerable.Range(1, 20).Select(i => Line(i, "x", "1", 10, 10)).ToArray());
            var store = new MemoryCheckpoints();
            var reader = new NarPosSummaryReader(db, store);
            IList<SourceOrder> orders = reader.ReadAfter(0, 17, 16384, 5000, Budget.DataCycle(), new Permit());
            Assert.Null(orders[0].Lines);
            Assert.Null(orders[1].Lines); // more than 19 lines: header only
            Assert.Throws<IOException>(() => reader.Validate(new SourceGrant(Origin, Device, 1, Binding, "other-v1", 1, 1)));
            // Ids that do not rise refuse the whole batch and keep the checkpoint where it was.
            db.Rows.Add(new NarPosRow(5, "T5", "2026-01-01T10:05:00", "5.00")); db.Rows.Add(new NarPosRow(4, "T4", "2026-01-01T10:04:00", "4.00"));
            Assert.Equal("NARPOS_ROW_ORDER", Assert.Throws<FormatException>(() => reader.ReadAfter(2, 17, 16384, 5000, Budget.DataCycle(), new Permit())).Message);
            Assert.Equal(2, store.Newest.Count);
            // The cost cap (128 units) ends a batch after the first of two 19-line orders; the
            // second follows in the next read.
            var big = new FakeNarPos();
            for (int t = 1; t <= 2; t++) big.Ticket(t, "2026-01-01T10:00:00", "1.00", Enumerable.Range(1, 19).Select(i => Line(i, "x", "1", 10, 10)).ToArray());
            var bigStore = new MemoryCheckpoints();
            var bigReader = new NarPosSummaryReader(big, bigStore);
            Assert.Single(bigReader.ReadAfter(0, 17, 16384, 5000, Budget.DataCycle(), new Permit()));
            Assert.Equal("narpos-2", bigReader.ReadAfter(1, 17, 16384, 5000, Budget.DataCycle(), new Permit()).Single().Id);
        }
    }
}
