/*
 * Defines the data objects exchanged with the control service, each converting between a parsed
 * JSON value (dictionaries, List<object> arrays and scalars) and typed public fields. Reading
 * starts at a static FromObject, which passes the raw value to V.Object with two key lists,
 * converts each field with a V helper and calls nested objects' own FromObject. Writing runs the
 * other way through the Write override. Write builds an ordinal-keyed Dictionary<string, object>,
 * writes nested objects recursively and turns enums back into strings through V.EnumText. An
 * optional key is tracked by a matching Has flag, so a read-then-write round trip leaves it out
 * when it was missing. Array-size, duplicate and empty-body checks here throw FormatException.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Numerics;
using System.Security.Cryptography;

namespace Selnevan.Bridge.ControlClient {
    /// <summary>
    /// Consent record carried in O2Request.Consent. Scopes and Capabilities are parsed by their own
    /// FromObject, so a malformed nested object makes the whole Consent read fail.
    /// </summary>
    public sealed class Consent : Dto {
        public int TextVersion;
        public string SummaryHash;
        public string DetailsHash;
        public string Locale;
        public bool Accepted;
        public ConsentScopes Scopes;
        public Capabilities Capabilities;
        public Consent() { }
        /// <summary>
        /// All seven keys appear in both lists given to V.Object and are read by indexer, so none
        /// is treated as optional. TextVersion is read with the range 1 to int.MaxValue.
        /// Capabilities is named through the ControlClient namespace so that it resolves to the
        /// type and not to this class's field of the same name.
        /// </summary>
        internal static Consent FromObject(object raw) {
            var o = V.Object(raw, new string[] { "text_version", "summary_hash", "details_hash", "locale", "accepted", "scopes", "capabilities" }, new string[] { "text_version", "summary_hash", "details_hash", "locale", "accepted", "scopes", "capabilities" });
            return new Consent {
                TextVersion = V.Int(o["text_version"], 1, int.MaxValue),
                SummaryHash = V.Text(o["summary_hash"], "summary_hash", false, string.Empty),
                DetailsHash = V.Text(o["details_hash"], "details_hash", false, string.Empty),
                Locale = V.Text(o["locale"], "locale", false, string.Empty),
                Accepted = V.Bool(o["accepted"], true),
                Scopes = ConsentScopes.FromObject(o["scopes"]),
                Capabilities = ControlClient.Capabilities.FromObject(o["capabilities"])
            };
        }
        /// <summary>
        /// A null Scopes or Capabilities is written as a null value rather than left out, so the
        /// output always has the same seven keys that FromObject reads.
        /// </summary>
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "text_version", TextVersion },
                { "summary_hash", SummaryHash },
                { "details_hash", DetailsHash },
                { "locale", Locale },
                { "accepted", Accepted },
                { "scopes", Scopes == null ? null : Scopes.Write() },
                { "capabilities", Capabilities == null ? null : Capabilities.Write() }
            };
        }
    }

    /// <summary>
    /// The server's view of the device, returned as D1Response200.Authoritative and holding
    /// enrollment, revocation and operating state.
    /// </summary>
    public sealed class AuthoritativeStatus : Dto {
        public bool Enrolled;
        public bool Revoked;
        public int ConsentRevision;
        public int BindingGeneration;
        public Operation Operation;
        public AuthoritativeStatus() { }
        /// <summary>
        /// BindingGeneration is read with the range 1 to int.MaxValue. ConsentRevision gets no
        /// explicit range, so the two counters are checked differently.
        /// </summary>
        internal static AuthoritativeStatus FromObject(object raw) {
            var o = V.Object(raw, new string[] { "enrolled", "revoked", "consent_revision", "binding_generation", "operation" }, new string[] { "enrolled", "revoked", "consent_revision", "binding_generation", "operation" });
            // The status strings given to V.Enum are repeated in the same order in Write's
            // V.EnumText call, and the enum value is the cast of V.Enum's result. Reordering or
            // inserting a string in one list but not the other would make a round trip return a
            // different Operation.
            return new AuthoritativeStatus {
                Enrolled = V.Bool(o["enrolled"]),
                Revoked = V.Bool(o["revoked"]),
                ConsentRevision = V.Int(o["consent_revision"]),
                BindingGeneration = V.Int(o["binding_generation"], 1, int.MaxValue),
                Operation = (Operation)V.Enum(o["operation"], "not_configured", "healthy", "degraded", "offline", "blocked")
            };
        }
        /// <summary>
        /// Operation is turned back into its wire string through the same five-name list used when
        /// reading.
        /// </summary>
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "enrolled", Enrolled },
                { "revoked", Revoked },
                { "consent_revision", ConsentRevision },
                { "binding_generation", BindingGeneration },
                { "operation", V.EnumText((int)Operation, "not_configured", "healthy", "degraded", "offline", "blocked") }
            };
        }
    }

    /// <summary>
    /// Timing hints from the server in seconds, plus an update flag, returned as
    /// D1Response200.Directives.
    /// </summary>
    public sealed class Directives : Dto {
        public int PollIntervalS;
        public int HeartbeatIntervalS;
        public bool UpdateAvailable;
        public Directives() { }
        /// <summary>
        /// PollIntervalS is read with the range 2 to 30 and HeartbeatIntervalS with 15 to 300.
        /// E1Response201.PollInterval uses the same 2 to 30 range as PollIntervalS.
        /// </summary>
        internal static Directives FromObject(object raw) {
            var o = V.Object(raw, new string[] { "poll_interval_s", "heartbeat_interval_s", "update_available" }, new string[] { "poll_interval_s", "heartbeat_interval_s", "update_available" });
            return new Directives {
                PollIntervalS = V.Int(o["poll_interval_s"], 2, 30),
                HeartbeatIntervalS = V.Int(o["heartbeat_interval_s"], 15, 300),
                UpdateAvailable = V.Bool(o["update_available"], false)
            };
        }
        /// <summary>
        /// Write does not check the ranges again, so a PollIntervalS of 500 set in code is written
        /// out unchanged.
        /// </summary>
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "poll_interval_s", PollIntervalS },
                { "heartbeat_interval_s", HeartbeatIntervalS },
                { "update_available", UpdateAvailable }
            };
        }
    }

    /// <summary>
    /// Request that pairs a business, branch and terminal with a full Consent. All four keys are
    /// required.
    /// </summary>
    public sealed class O2Request : Dto {
        public string BusinessId;
        public string BranchId;
        public string TerminalId;
        public Consent Consent;
        public O2Request() { }
        /// <summary>
        /// The nested consent is read in full by Consent.FromObject, including its scopes and
        /// capabilities, before the request object is built.
        /// </summary>
        internal static O2Request FromObject(object raw) {
            var o = V.Object(raw, new string[] { "business_id", "branch_id", "terminal_id", "consent" }, new string[] { "business_id", "branch_id", "terminal_id", "consent" });
            return new O2Request {
                BusinessId = V.Text(o["business_id"], "business_id", false, string.Empty),
                BranchId = V.Text(o["branch_id"], "branch_id", false, string.Empty),
                TerminalId = V.Text(o["terminal_id"], "terminal_id", false, string.Empty),
                Consent = ControlClient.Consent.FromObject(o["consent"])
            };
        }
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "business_id", BusinessId },
                { "branch_id", BranchId },
                { "terminal_id", TerminalId },
                { "consent", Consent == null ? null : Consent.Write() }
            };
        }
    }

    /// <summary>
    /// Result of the O2 call: the device id with the binding generation and consent revision that
    /// the server recorded.
    /// </summary>
    public sealed class O2Response200 : Dto {
        public string DeviceId;
        public int BindingGeneration;
        public int ConsentRevision;
        public string ConsumedAt;
        public O2Response200() { }
        /// <summary>
        /// binding_generation is read with the range 1 to int.MaxValue, as in AuthoritativeStatus
        /// and E3Response200. consumed_at is kept as text, not parsed into a date.
        /// </summary>
        internal static O2Response200 FromObject(object raw) {
            var o = V.Object(raw, new string[] { "device_id", "binding_generation", "consent_revision", "consumed_at" }, new string[] { "device_id", "binding_generation", "consent_revision", "consumed_at" });
            return new O2Response200 {
                DeviceId = V.Text(o["device_id"], "device_id", false, string.Empty),
                BindingGeneration = V.Int(o["binding_generation"], 1, int.MaxValue),
                ConsentRevision = V.Int(o["consent_revision"]),
                ConsumedAt = V.Text(o["consumed_at"], "consumed_at", false, string.Empty)
            };
        }
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "device_id", DeviceId },
                { "binding_generation", BindingGeneration },
                { "consent_revision", ConsentRevision },
                { "consumed_at", ConsumedAt }
            };
        }
    }

    /// <summary>
    /// Progress of a challenge during polling. retrieve_after is the only optional key.
    /// </summary>
    public sealed class E2Response200 : Dto {
        public ChallengeState State;
        public bool CredentialReady;
        public int RetrieveAfter;
        public bool HasRetrieveAfter;
        public E2Response200() { }
        /// <summary>
        /// retrieve_after is in the first key list but not the second, so it may be missing and is
        /// looked up with TryGetValue. When it is missing, HasRetrieveAfter stays false and
        /// RetrieveAfter stays 0, so a 0 means something only when the flag is true.
        /// </summary>
        internal static E2Response200 FromObject(object raw) {
            var o = V.Object(raw, new string[] { "state", "credential_ready", "retrieve_after" }, new string[] { "state", "credential_ready"});
            var result = new E2Response200();
            result.State = (ChallengeState)V.Enum(o["state"], "created", "presented", "approved", "expired", "cancelled", "rotated");
            result.CredentialReady = V.Bool(o["credential_ready"]);
            object value3;
            if (o.TryGetValue("retrieve_after", out value3)) { result.HasRetrieveAfter = true; result.RetrieveAfter = V.Int(value3); }
            return result;
        }
        /// <summary>
        /// retrieve_after is written only when HasRetrieveAfter is set, so an object read without
        /// the key writes back without it. If the flag is set, the value is written even when it is
        /// 0.
        /// </summary>
        internal override Dictionary<string, object> Write() {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            result.Add("state", V.EnumText((int)State, "created", "presented", "approved", "expired", "cancelled", "rotated"));
            result.Add("credential_ready", CredentialReady);
            if (HasRetrieveAfter) result.Add("retrieve_after", RetrieveAfter);
            return result;
        }
    }

    /// <summary>
    /// Result of the E3 call, giving the device id, binding counters, tenant and the status
    /// endpoint text.
    /// </summary>
    public sealed class E3Response200 : Dto {
        public string DeviceId;
        public int BindingGeneration;
        public int ConsentRevision;
        public Tenant Tenant;
        public string StatusEndpoint;
        public E3Response200() { }
        /// <summary>
        /// Tenant is parsed by Tenant.FromObject and named through the namespace because this class
        /// also has a field called Tenant.
        /// </summary>
        internal static E3Response200 FromObject(object raw) {
            var o = V.Object(raw, new string[] { "device_id", "binding_generation", "consent_revision", "tenant", "status_endpoint" }, new string[] { "device_id", "binding_generation", "consent_revision", "tenant", "status_endpoint" });
            return new E3Response200 {
                DeviceId = V.Text(o["device_id"], "device_id", false, string.Empty),
                BindingGeneration = V.Int(o["binding_generation"], 1, int.MaxValue),
                ConsentRevision = V.Int(o["consent_revision"]),
                Tenant = ControlClient.Tenant.FromObject(o["tenant"]),
                StatusEndpoint = V.Text(o["status_endpoint"], "status_endpoint", false, string.Empty)
            };
        }
        /// <summary>
        /// A null Tenant is written as a null value and not left out.
        /// </summary>
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "device_id", DeviceId },
                { "binding_generation", BindingGeneration },
                { "consent_revision", ConsentRevision },
                { "tenant", Tenant == null ? null : Tenant.Write() },
                { "status_endpoint", StatusEndpoint }
            };
        }
    }

    /// <summary>
    /// Single-field response whose state stays a plain string and is not mapped to ChallengeState.
    /// </summary>
    public sealed class E5Response200 : Dto {
        public string State;
        public E5Response200() { }
        /// <summary>
        /// Because State is text, Write gives back whatever string was read, with no enum mapping.
        /// V.Text is given the literal "cancelled" where most other text fields here pass
        /// string.Empty.
        /// </summary>
        internal static E5Response200 FromObject(object raw) {
            var o = V.Object(raw, new string[] { "state" }, new string[] { "state" });
            return new E5Response200 {
                State = V.Text(o["state"], "state", false, "cancelled")
            };
        }
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "state", State }
            };
        }
    }

    /// <summary>
    /// Report from the device, ordered by SeqEpoch and Seq and carrying the reported state. ext is
    /// the only optional key.
    /// </summary>
    public sealed class D1Request : Dto {
        public int SeqEpoch;
        public int Seq;
        public D1RequestReported Reported;
        public D1RequestExt Ext;
        public bool HasExt;
        public D1Request() { }
        /// <summary>
        /// seq_epoch and seq are read without explicit ranges. When ext is present it must be an
        /// empty object, because D1RequestExt.FromObject throws on any key.
        /// </summary>
        internal static D1Request FromObject(object raw) {
            var o = V.Object(raw, new string[] { "seq_epoch", "seq", "reported", "ext" }, new string[] { "seq_epoch", "seq", "reported"});
            var result = new D1Request();
            result.SeqEpoch = V.Int(o["seq_epoch"]);
            result.Seq = V.Int(o["seq"]);
            result.Reported = D1RequestReported.FromObject(o["reported"]);
            object value5;
            if (o.TryGetValue("ext", out value5)) { result.HasExt = true; result.Ext = D1RequestExt.FromObject(value5); }
            return result;
        }
        /// <summary>
        /// The ext key follows HasExt, not Ext. With HasExt true and Ext null it is written as
        /// null. With HasExt false it is left out even when Ext was assigned.
        /// </summary>
        internal override Dictionary<string, object> Write() {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            result.Add("seq_epoch", SeqEpoch);
            result.Add("seq", Seq);
            result.Add("reported", Reported == null ? null : Reported.Write());
            if (HasExt) result.Add("ext", Ext == null ? null : Ext.Write());
            return result;
        }
    }

    /// <summary>
    /// Reply to the D1 report: the authoritative status, the directives and the server time as
    /// text.
    /// </summary>
    public sealed class D1Response200 : Dto {
        public AuthoritativeStatus Authoritative;
        public Directives Directives;
        public string ServerTime;
        public D1Response200() { }
        /// <summary>
        /// The three keys are required, and each nested object runs its own range and enum checks.
        /// For example, a poll_interval_s of 60 inside directives makes the whole response fail to
        /// read.
        /// </summary>
        internal static D1Response200 FromObject(object raw) {
            var o = V.Object(raw, new string[] { "authoritative", "directives", "server_time" }, new string[] { "authoritative", "directives", "server_time" });
            return new D1Response200 {
                Authoritative = AuthoritativeStatus.FromObject(o["authoritative"]),
                Directives = ControlClient.Directives.FromObject(o["directives"]),
                ServerTime = V.Text(o["server_time"], "server_time", false, string.Empty)
            };
        }
        /// <summary>
        /// A null nested object is written as a null value, not left out.
        /// </summary>
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "authoritative", Authoritative == null ? null : Authoritative.Write() },
                { "directives", Directives == null ? null : Directives.Write() },
                { "server_time", ServerTime }
            };
        }
    }

    /// <summary>
    /// Revocation reply: a revoked flag, the block reason, the operation text and the re_enroll
    /// flag.
    /// </summary>
    public sealed class DRevokedTombstone200 : Dto {
        public bool Revoked;
        public BlockReason Reason;
        public string Operation;
        public bool ReEnroll;
        public DRevokedTombstone200() { }
        /// <summary>
        /// Reason goes through a four-name enum list that Write repeats in the same order.
        /// Operation is kept as text, and V.Text is given "blocked" where other fields here pass
        /// string.Empty.
        /// </summary>
        internal static DRevokedTombstone200 FromObject(object raw) {
            var o = V.Object(raw, new string[] { "revoked", "reason", "operation", "re_enroll" }, new string[] { "revoked", "reason", "operation", "re_enroll" });
            return new DRevokedTombstone200 {
                Revoked = V.Bool(o["revoked"], true),
                Reason = (BlockReason)V.Enum(o["reason"], "revoked", "consent_revoked", "health_required", "lease_expired"),
                Operation = V.Text(o["operation"], "operation", false, "blocked"),
                ReEnroll = V.Bool(o["re_enroll"], true)
            };
        }
        /// <summary>
        /// Reason is turned back into its string with the same ordered list used when reading.
        /// </summary>
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "revoked", Revoked },
                { "reason", V.EnumText((int)Reason, "revoked", "consent_revoked", "health_required", "lease_expired") },
                { "operation", Operation },
                { "re_enroll", ReEnroll }
            };
        }
    }

    /// <summary>
    /// One page of items with a cursor for the next page.
    /// </summary>
    public sealed class M1Response200 : Dto {
        public M1Response200ItemsItem[] Items;
        public string NextCursor;
        public M1Response200() { }
        /// <summary>
        /// next_cursor is read with true as V.Text's third argument. M2's last_confirmed_sync and
        /// revoked_at and D1's last_read_at are read the same way.
        /// </summary>
        internal static M1Response200 FromObject(object raw) {
            var o = V.Object(raw, new string[] { "items", "next_cursor" }, new string[] { "items", "next_cursor" });
            return new M1Response200 {
                Items = ReadItems(o["items"]),
                NextCursor = V.Text(o["next_cursor"], "next_cursor", true, string.Empty)
            };
        }
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "items", WriteItems(Items) },
                { "next_cursor", NextCursor }
            };
        }
        /// <summary>
        /// Only a List&lt;object&gt; with at most 50 entries is accepted. For example, 51 entries
        /// throw FormatException("array") before any item is read, and 0 entries give an empty
        /// array. Items are read in order, so the first bad item stops the whole read.
        /// </summary>
        private static M1Response200ItemsItem[] ReadItems(object raw) { var a = raw as List<object>; if (a == null) throw new FormatException("array"); if (a.Count > 50) throw new FormatException("array"); var values = new M1Response200ItemsItem[a.Count]; for (var i = 0; i < a.Count; i++) values[i] = M1Response200ItemsItem.FromObject(a[i]); return values; }
        /// <summary>
        /// Applies the same limit of 50 when writing and rejects a null array. A null item is
        /// written as a null entry, not rejected.
        /// </summary>
        private static List<object> WriteItems(M1Response200ItemsItem[] values) { if (values == null) throw new FormatException("array"); if (values.Length > 50) throw new FormatException("array"); var r = new List<object>(); foreach (var item in values) r.Add(item == null ? null : item.Write()); return r; }
    }

    /// <summary>
    /// Full device record, including key data, binding counters, status and operation state.
    /// </summary>
    public sealed class M2Response200 : Dto {
        public string DeviceId;
        public Tenant Tenant;
        public string KeyThumbprint;
        public Alg Alg;
        public int BindingGeneration;
        public int ConsentRevision;
        public DeviceStatus Status;
        public Operation Operation;
        public string LastConfirmedSync;
        public string RevokedAt;
        public M2Response200() { }
        /// <summary>
        /// Alg, Status and Operation each go through an ordered string list that Write repeats
        /// exactly. last_confirmed_sync and revoked_at are read with V.Text's third argument set to
        /// true, unlike device_id and key_thumbprint.
        /// </summary>
        internal static M2Response200 FromObject(object raw) {
            var o = V.Object(raw, new string[] { "device_id", "tenant", "key_thumbprint", "alg", "binding_generation", "consent_revision", "status", "operation", "last_confirmed_sync", "revoked_at" }, new string[] { "device_id", "tenant", "key_thumbprint", "alg", "binding_generation", "consent_revision", "status", "operation", "last_confirmed_sync", "revoked_at" });
            return new M2Response200 {
                DeviceId = V.Text(o["device_id"], "device_id", false, string.Empty),
                Tenant = ControlClient.Tenant.FromObject(o["tenant"]),
                KeyThumbprint = V.Text(o["key_thumbprint"], "key_thumbprint", false, string.Empty),
                Alg = (Alg)V.Enum(o["alg"], "ES256", "RS256"),
                BindingGeneration = V.Int(o["binding_generation"], 1, int.MaxValue),
                ConsentRevision = V.Int(o["consent_revision"]),
                Status = (DeviceStatus)V.Enum(o["status"], "active", "revoked"),
                Operation = (Operation)V.Enum(o["operation"], "not_configured", "healthy", "degraded", "offline", "blocked"),
                LastConfirmedSync = V.Text(o["last_confirmed_sync"], "last_confirmed_sync", true, string.Empty),
                RevokedAt = V.Text(o["revoked_at"], "revoked_at", true, string.Empty)
            };
        }
        /// <summary>
        /// The three enums are turned back into strings through the same lists used when reading,
        /// so the lists in the two methods must stay in step.
        /// </summary>
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "device_id", DeviceId },
                { "tenant", Tenant == null ? null : Tenant.Write() },
                { "key_thumbprint", KeyThumbprint },
                { "alg", V.EnumText((int)Alg, "ES256", "RS256") },
                { "binding_generation", BindingGeneration },
                { "consent_revision", ConsentRevision },
                { "status", V.EnumText((int)Status, "active", "revoked") },
                { "operation", V.EnumText((int)Operation, "not_configured", "healthy", "degraded", "offline", "blocked") },
                { "last_confirmed_sync", LastConfirmedSync },
                { "revoked_at", RevokedAt }
            };
        }
    }

    /// <summary>
    /// Result of the M3 call: device id, status text and revocation time.
    /// </summary>
    public sealed class M3Response200 : Dto {
        public string DeviceId;
        public string Status;
        public string RevokedAt;
        public M3Response200() { }
        /// <summary>
        /// Status is kept as text, not as DeviceStatus, and V.Text is given "revoked" where the
        /// other two fields pass string.Empty.
        /// </summary>
        internal static M3Response200 FromObject(object raw) {
            var o = V.Object(raw, new string[] { "device_id", "status", "revoked_at" }, new string[] { "device_id", "status", "revoked_at" });
            return new M3Response200 {
                DeviceId = V.Text(o["device_id"], "device_id", false, string.Empty),
                Status = V.Text(o["status"], "status", false, "revoked"),
                RevokedAt = V.Text(o["revoked_at"], "revoked_at", false, string.Empty)
            };
        }
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "device_id", DeviceId },
                { "status", Status },
                { "revoked_at", RevokedAt }
            };
        }
    }

    /// <summary>
    /// Request that opens an enrollment: the device public key, its algorithm, client details and a
    /// fingerprint string.
    /// </summary>
    public sealed class E1Request : Dto {
        public Jwk DevicePubkey;
        public Alg Alg;
        public E1RequestClientInfo ClientInfo;
        public string CreateFingerprint;
        public E1Request() { }
        /// <summary>
        /// device_pubkey is read by Jwk.DecodeKey and not by a FromObject method. alg uses the same
        /// two-name list as M2Response200.
        /// </summary>
        internal static E1Request FromObject(object raw) {
            var o = V.Object(raw, new string[] { "device_pubkey", "alg", "client_info", "create_fingerprint" }, new string[] { "device_pubkey", "alg", "client_info", "create_fingerprint" });
            return new E1Request {
                DevicePubkey = ControlClient.Jwk.DecodeKey(o["device_pubkey"]),
                Alg = (Alg)V.Enum(o["alg"], "ES256", "RS256"),
                ClientInfo = E1RequestClientInfo.FromObject(o["client_info"]),
                CreateFingerprint = V.Text(o["create_fingerprint"], "create_fingerprint", false, string.Empty)
            };
        }
        /// <summary>
        /// DevicePubkey is written through its own Write, or as null when it is unset.
        /// </summary>
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "device_pubkey", DevicePubkey == null ? null : DevicePubkey.Write() },
                { "alg", V.EnumText((int)Alg, "ES256", "RS256") },
                { "client_info", ClientInfo == null ? null : ClientInfo.Write() },
                { "create_fingerprint", CreateFingerprint }
            };
        }
    }

    /// <summary>
    /// New challenge returned with status 201: the ids and codes to show, an expiry time as text,
    /// and polling timings.
    /// </summary>
    public sealed class E1Response201 : Dto {
        public string ChallengeId;
        public string QrRef;
        public string MatchingCode;
        public string ExpiresAt;
        public int PollAfter;
        public int PollInterval;
        public E1Response201() { }
        /// <summary>
        /// PollAfter is read without a range, while PollInterval is held to 2 to 30, the same range
        /// as Directives.PollIntervalS.
        /// </summary>
        internal static E1Response201 FromObject(object raw) {
            var o = V.Object(raw, new string[] { "challenge_id", "qr_ref", "matching_code", "expires_at", "poll_after", "poll_interval" }, new string[] { "challenge_id", "qr_ref", "matching_code", "expires_at", "poll_after", "poll_interval" });
            return new E1Response201 {
                ChallengeId = V.Text(o["challenge_id"], "challenge_id", false, string.Empty),
                QrRef = V.Text(o["qr_ref"], "qr_ref", false, string.Empty),
                MatchingCode = V.Text(o["matching_code"], "matching_code", false, string.Empty),
                ExpiresAt = V.Text(o["expires_at"], "expires_at", false, string.Empty),
                PollAfter = V.Int(o["poll_after"]),
                PollInterval = V.Int(o["poll_interval"], 2, 30)
            };
        }
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "challenge_id", ChallengeId },
                { "qr_ref", QrRef },
                { "matching_code", MatchingCode },
                { "expires_at", ExpiresAt },
                { "poll_after", PollAfter },
                { "poll_interval", PollInterval }
            };
        }
    }

    /// <summary>
    /// Request with an empty body. Both key lists are empty.
    /// </summary>
    public sealed class E3Request : Dto {
        public E3Request() { }
        /// <summary>
        /// The key count is checked after V.Object, so any key at all, such as {"x":1}, throws
        /// FormatException("EXT_UNSUPPORTED"), while {} gives an empty request.
        /// </summary>
        internal static E3Request FromObject(object raw) {
            var o = V.Object(raw, new string[] { }, new string[] { });
            var result = new E3Request();
            if (o.Count != 0) throw new FormatException("EXT_UNSUPPORTED");
            return result;
        }
        /// <summary>
        /// Always writes an empty dictionary, which matches the only body that FromObject accepts.
        /// </summary>
        internal override Dictionary<string, object> Write() {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            return result;
        }
    }

    /// <summary>
    /// Works like E3Request: only an empty object is accepted, and one is written.
    /// </summary>
    public sealed class E5Request : Dto {
        public E5Request() { }
        internal static E5Request FromObject(object raw) {
            var o = V.Object(raw, new string[] { }, new string[] { });
            var result = new E5Request();
            if (o.Count != 0) throw new FormatException("EXT_UNSUPPORTED");
            return result;
        }
        internal override Dictionary<string, object> Write() {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            return result;
        }
    }

    /// <summary>
    /// Challenge details: ids, the challenge state, a device preview and the capabilities that were
    /// requested.
    /// </summary>
    public sealed class O1Response200 : Dto {
        public string ChallengeId;
        public string MatchingCode;
        public ChallengeState State;
        public O1Response200DevicePreview DevicePreview;
        public Capabilities RequestedCapabilities;
        public O1Response200() { }
        /// <summary>
        /// State uses the same six-name ChallengeState list as E2Response200. RequestedCapabilities
        /// is read through Capabilities.FromObject, which Consent also uses.
        /// </summary>
        internal static O1Response200 FromObject(object raw) {
            var o = V.Object(raw, new string[] { "challenge_id", "matching_code", "state", "device_preview", "requested_capabilities" }, new string[] { "challenge_id", "matching_code", "state", "device_preview", "requested_capabilities" });
            return new O1Response200 {
                ChallengeId = V.Text(o["challenge_id"], "challenge_id", false, string.Empty),
                MatchingCode = V.Text(o["matching_code"], "matching_code", false, string.Empty),
                State = (ChallengeState)V.Enum(o["state"], "created", "presented", "approved", "expired", "cancelled", "rotated"),
                DevicePreview = O1Response200DevicePreview.FromObject(o["device_preview"]),
                RequestedCapabilities = ControlClient.Capabilities.FromObject(o["requested_capabilities"])
            };
        }
        /// <summary>
        /// The state is written back with the same six names in the same order.
        /// </summary>
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "challenge_id", ChallengeId },
                { "matching_code", MatchingCode },
                { "state", V.EnumText((int)State, "created", "presented", "approved", "expired", "cancelled", "rotated") },
                { "device_preview", DevicePreview == null ? null : DevicePreview.Write() },
                { "requested_capabilities", RequestedCapabilities == null ? null : RequestedCapabilities.Write() }
            };
        }
    }

    /// <summary>
    /// Request whose only key, reason, is optional, so both {} and {"reason": ...} are valid.
    /// </summary>
    public sealed class M3Request : Dto {
        public string Reason;
        public bool HasReason;
        public M3Request() { }
        /// <summary>
        /// The list of keys read directly is empty, so reason is looked up with TryGetValue. When
        /// it is missing, HasReason stays false and Reason stays null.
        /// </summary>
        internal static M3Request FromObject(object raw) {
            var o = V.Object(raw, new string[] { "reason" }, new string[] {  });
            var result = new M3Request();
            object value2;
            if (o.TryGetValue("reason", out value2)) { result.HasReason = true; result.Reason = V.Text(value2, "reason", false, string.Empty); }
            return result;
        }
        /// <summary>
        /// reason is written only when HasReason is true, so a request built without setting the
        /// flag sends an empty body even if Reason has text.
        /// </summary>
        internal override Dictionary<string, object> Write() {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            if (HasReason) result.Add("reason", Reason);
            return result;
        }
    }

    /// <summary>
    /// Read and send scope lists for Consent. Each list holds at most 32 strings with no repeats.
    /// </summary>
    public sealed class ConsentScopes : Dto {
        public string[] Read;
        public string[] Send;
        public ConsentScopes() { }
        internal static ConsentScopes FromObject(object raw) {
            var o = V.Object(raw, new string[] { "read", "send" }, new string[] { "read", "send" });
            return new ConsentScopes {
                Read = ReadRead(o["read"]),
                Send = ReadSend(o["send"])
            };
        }
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "read", WriteRead(Read) },
                { "send", WriteSend(Send) }
            };
        }
        /// <summary>
        /// Each new entry is compared with every earlier one by ordinal string equality. For
        /// example, ["a","b","a"] throws FormatException("duplicate_scope") when i is 2 and j is 0,
        /// while "a" and "A" are both kept. Lists longer than 32 throw "array" before any entry is
        /// read.
        /// </summary>
        private static string[] ReadRead(object raw) { var a = raw as List<object>; if (a == null) throw new FormatException("array"); if (a.Count > 32) throw new FormatException("array"); var values = new string[a.Count]; for (var i = 0; i < a.Count; i++) { values[i] = V.Text(a[i], "read", false, string.Empty); for (var j = 0; j < i; j++) { if (values[j] == values[i]) throw new FormatException("duplicate_scope"); } } return values; }
        /// <summary>
        /// Write checks only that the array is not null and has at most 32 entries. It does not
        /// check for repeats, so an array built in code with duplicates is written out unchanged.
        /// </summary>
        private static List<object> WriteRead(string[] values) { if (values == null) throw new FormatException("array"); if (values.Length > 32) throw new FormatException("array"); var r = new List<object>(); foreach (var item in values) r.Add(item); return r; }
        /// <summary>
        /// Same steps as ReadRead for the send list: at most 32 entries, each read as text, with
        /// ordinal duplicates rejected.
        /// </summary>
        private static string[] ReadSend(object raw) { var a = raw as List<object>; if (a == null) throw new FormatException("array"); if (a.Count > 32) throw new FormatException("array"); var values = new string[a.Count]; for (var i = 0; i < a.Count; i++) { values[i] = V.Text(a[i], "send", false, string.Empty); for (var j = 0; j < i; j++) { if (values[j] == values[i]) throw new FormatException("duplicate_scope"); } } return values; }
        private static List<object> WriteSend(string[] values) { if (values == null) throw new FormatException("array"); if (values.Length > 32) throw new FormatException("array"); var r = new List<object>(); foreach (var item in values) r.Add(item); return r; }
    }

    /// <summary>
    /// State the device reports in D1Request: adapter state, health, app version, queue age and an
    /// optional last-read time.
    /// </summary>
    public sealed class D1RequestReported : Dto {
        public AdapterState AdapterState;
        public Health Health;
        public string AppVersion;
        public int QueueAgeS;
        public string LastReadAt;
        public bool HasLastReadAt;
        public D1RequestReported() { }
        /// <summary>
        /// last_read_at is the only optional key. When present it is read with V.Text's third
        /// argument set to true, and HasLastReadAt records that it was there. queue_age_s is read
        /// without a range.
        /// </summary>
        internal static D1RequestReported FromObject(object raw) {
            var o = V.Object(raw, new string[] { "adapter_state", "health", "app_version", "queue_age_s", "last_read_at" }, new string[] { "adapter_state", "health", "app_version", "queue_age_s"});
            var result = new D1RequestReported();
            result.AdapterState = (AdapterState)V.Enum(o["adapter_state"], "not_configured", "configured", "reading", "error");
            result.Health = (Health)V.Enum(o["health"], "ok", "degraded", "down");
            result.AppVersion = V.Text(o["app_version"], "app_version", false, string.Empty);
            result.QueueAgeS = V.Int(o["queue_age_s"]);
            object value5;
            if (o.TryGetValue("last_read_at", out value5)) { result.HasLastReadAt = true; result.LastReadAt = V.Text(value5, "last_read_at", true, string.Empty); }
            return result;
        }
        /// <summary>
        /// The enums are written back with the same lists used when reading. last_read_at is
        /// written only when HasLastReadAt is set.
        /// </summary>
        internal override Dictionary<string, object> Write() {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            result.Add("adapter_state", V.EnumText((int)AdapterState, "not_configured", "configured", "reading", "error"));
            result.Add("health", V.EnumText((int)Health, "ok", "degraded", "down"));
            result.Add("app_version", AppVersion);
            result.Add("queue_age_s", QueueAgeS);
            if (HasLastReadAt) result.Add("last_read_at", LastReadAt);
            return result;
        }
    }

    /// <summary>
    /// Value of D1Request.ext. Only an empty object is accepted, and any key throws
    /// FormatException("EXT_UNSUPPORTED"), as in E3Request.
    /// </summary>
    public sealed class D1RequestExt : Dto {
        public D1RequestExt() { }
        internal static D1RequestExt FromObject(object raw) {
            var o = V.Object(raw, new string[] { }, new string[] { });
            var result = new D1RequestExt();
            if (o.Count != 0) throw new FormatException("EXT_UNSUPPORTED");
            return result;
        }
        internal override Dictionary<string, object> Write() {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            return result;
        }
    }

}
