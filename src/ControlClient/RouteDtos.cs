using System;
using System.Collections.Generic;

namespace Selnevan.Bridge.ControlClient {
    /// <summary>
    /// Client description sent with E1. All three keys are required.
    /// </summary>
    public sealed class E1RequestClientInfo : Dto {
        public string AppVersion;
        public string Os;
        public Arch Arch;
        public E1RequestClientInfo() { }
        internal static E1RequestClientInfo FromObject(object raw) {
            var o = V.Object(raw, new string[] { "app_version", "os", "arch" }, new string[] { "app_version", "os", "arch" });
            return new E1RequestClientInfo {
                AppVersion = V.Text(o["app_version"], "app_version", false, string.Empty),
                Os = V.Text(o["os"], "os", false, string.Empty),
                Arch = (Arch)V.Enum(o["arch"], "x86", "x64")
            };
        }
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "app_version", AppVersion },
                { "os", Os },
                { "arch", V.EnumText((int)Arch, "x86", "x64") }
            };
        }
    }

    /// <summary>
    /// What the operator sees of the device before approving: the client info it sent with E1.
    /// </summary>
    public sealed class O1Response200DevicePreview : Dto {
        public E1RequestClientInfo ClientInfo;
        public O1Response200DevicePreview() { }
        internal static O1Response200DevicePreview FromObject(object raw) {
            return new O1Response200DevicePreview { ClientInfo = E1RequestClientInfo.FromObject(raw) };
        }
        internal override Dictionary<string, object> Write() {
            return ClientInfo.Write();
        }
    }

    /// <summary>
    /// One row of the device list: the summary part of M2Response200, with the same name lists.
    /// </summary>
    public sealed class M1Response200ItemsItem : Dto {
        public string DeviceId;
        public Tenant Tenant;
        public DeviceStatus Status;
        public Operation Operation;
        public string LastConfirmedSync;
        public M1Response200ItemsItem() { }
        internal static M1Response200ItemsItem FromObject(object raw) {
            var o = V.Object(raw, new string[] { "device_id", "tenant", "status", "operation", "last_confirmed_sync" }, new string[] { "device_id", "tenant", "status", "operation", "last_confirmed_sync" });
            return new M1Response200ItemsItem {
                DeviceId = V.Text(o["device_id"], "device_id", false, string.Empty),
                Tenant = ControlClient.Tenant.FromObject(o["tenant"]),
                Status = (DeviceStatus)V.Enum(o["status"], "active", "revoked"),
                Operation = (Operation)V.Enum(o["operation"], "not_configured", "healthy", "degraded", "offline", "blocked"),
                LastConfirmedSync = V.Text(o["last_confirmed_sync"], "last_confirmed_sync", true, string.Empty)
            };
        }
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "device_id", DeviceId },
                { "tenant", Tenant == null ? null : Tenant.Write() },
                { "status", V.EnumText((int)Status, "active", "revoked") },
                { "operation", V.EnumText((int)Operation, "not_configured", "healthy", "degraded", "offline", "blocked") },
                { "last_confirmed_sync", LastConfirmedSync }
            };
        }
    }

    /// <summary>
    /// Display names of the bound device's business, branch and terminal (D3).
    /// </summary>
    public sealed class D3Response200 : Dto {
        public string BusinessName;
        public string BranchName;
        public string TerminalLabel;
        public D3Response200() { }
        internal static D3Response200 FromObject(object raw) {
            var o = V.Object(raw, new string[] { "business_name", "branch_name", "terminal_label" }, new string[] { "business_name", "branch_name", "terminal_label" });
            return new D3Response200 {
                BusinessName = V.Text(o["business_name"], "business_name", false, string.Empty),
                BranchName = V.Text(o["branch_name"], "branch_name", false, string.Empty),
                TerminalLabel = V.Text(o["terminal_label"], "terminal_label", false, string.Empty)
            };
        }
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "business_name", BusinessName },
                { "branch_name", BranchName },
                { "terminal_label", TerminalLabel }
            };
        }
    }

    /// <summary>
    /// A heartbeat sent while a source permission is attached. The wire body is the heartbeat's
    /// own; the wrapper only makes the reply decode as D1SourceResponse.
    /// </summary>
    public sealed class D1SourceRequest : Dto {
        public readonly D1Request Heartbeat;
        public D1SourceRequest(D1Request heartbeat) {
            if (heartbeat == null) throw new ArgumentNullException("heartbeat");
            Heartbeat = heartbeat;
        }
        internal override Dictionary<string, object> Write() {
            return Heartbeat.Write();
        }
    }

    /// <summary>
    /// The reply to a D1SourceRequest: the heartbeat reply, kept as Binding.
    /// </summary>
    public sealed class D1SourceResponse : Dto {
        public D1Response200 Binding;
        public D1SourceResponse() { }
        internal static D1SourceResponse FromObject(object raw) {
            return new D1SourceResponse { Binding = D1Response200.FromObject(raw) };
        }
        internal override Dictionary<string, object> Write() {
            return Binding.Write();
        }
    }

    /// <summary>
    /// Diagnostic beacon report. Only reason is required; each optional key is written only when
    /// its Has flag is set.
    /// </summary>
    public sealed class DIAGRequest : Dto {
        public string Reason;
        public string Kind;
        public bool HasKind;
        public string Step;
        public bool HasStep;
        public string Detail;
        public bool HasDetail;
        public string Version;
        public bool HasVersion;
        public string Ts;
        public bool HasTs;
        public DIAGRequest() { }
        internal static DIAGRequest FromObject(object raw) {
            var o = V.Object(raw, new string[] { "reason", "kind", "step", "detail", "version", "ts" }, new string[] { "reason" });
            var result = new DIAGRequest();
            result.Reason = V.Text(o["reason"], "reason", false, string.Empty);
            object value;
            if (o.TryGetValue("kind", out value)) { result.HasKind = true; result.Kind = V.Text(value, "kind", false, string.Empty); }
            if (o.TryGetValue("step", out value)) { result.HasStep = true; result.Step = V.Text(value, "step", false, string.Empty); }
            if (o.TryGetValue("detail", out value)) { result.HasDetail = true; result.Detail = V.Text(value, "detail", false, string.Empty); }
            if (o.TryGetValue("version", out value)) { result.HasVersion = true; result.Version = V.Text(value, "version", false, string.Empty); }
            if (o.TryGetValue("ts", out value)) { result.HasTs = true; result.Ts = V.Text(value, "ts", false, string.Empty); }
            return result;
        }
        internal override Dictionary<string, object> Write() {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            result.Add("reason", Reason);
            if (HasKind) result.Add("kind", Kind);
            if (HasStep) result.Add("step", Step);
            if (HasDetail) result.Add("detail", Detail);
            if (HasVersion) result.Add("version", Version);
            if (HasTs) result.Add("ts", Ts);
            return result;
        }
    }

    /// <summary>
    /// The DIAG acknowledgement: an empty object, like E3Request.
    /// </summary>
    public sealed class DIAGResponse200 : Dto {
        public DIAGResponse200() { }
        internal static DIAGResponse200 FromObject(object raw) {
            var o = V.Object(raw, new string[] { }, new string[] { });
            if (o.Count != 0) throw new FormatException("EXT_UNSUPPORTED");
            return new DIAGResponse200();
        }
        internal override Dictionary<string, object> Write() {
            return new Dictionary<string, object>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// What a verified response is tracked under, handed to IVerifiedResponseBoundary.Verify. That
    /// interface has no implementer yet, so nothing reads a member of it.
    /// </summary>
    public sealed class TrackingContext {
        public TrackingContext() { }
    }
}
