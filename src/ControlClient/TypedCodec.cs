using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Selnevan.Bridge.Control;

namespace Selnevan.Bridge.ControlClient {
    /// <summary>
    /// Named wire schemas ("route_request", "route_response_status"). Bytes go through StrictJson
    /// both ways, so Serialize(Parse(b)) equals b exactly when b is canonical: ordinal key order,
    /// no whitespace, no escapes beyond the writer's own.
    /// </summary>
    internal static class TypedCodec {
        sealed class Schema {
            internal readonly Type Type; internal readonly Func<object, Dto> Read; internal readonly bool Heartbeat;
            internal Schema(Type type, Func<object, Dto> read, bool heartbeat) { Type = type; Read = read; Heartbeat = heartbeat; }
        }
        static readonly Dictionary<string, Schema> Schemas = new Dictionary<string, Schema>(StringComparer.Ordinal) {
            { "E1_request", new Schema(typeof(E1Request), E1Request.FromObject, false) },
            { "E1_response_201", new Schema(typeof(E1Response201), E1Response201.FromObject, false) },
            { "E2_response_200", new Schema(typeof(E2Response200), E2Response200.FromObject, false) },
            { "E3_request", new Schema(typeof(E3Request), E3Request.FromObject, false) },
            { "E3_response_200", new Schema(typeof(E3Response200), E3Response200.FromObject, false) },
            { "E5_request", new Schema(typeof(E5Request), E5Request.FromObject, false) },
            { "E5_response_200", new Schema(typeof(E5Response200), E5Response200.FromObject, false) },
            // Heartbeats get StrictJson's smaller heartbeat budget.
            { "D1_request", new Schema(typeof(D1Request), D1Request.FromObject, true) },
            { "D3_response_200", new Schema(typeof(D3Response200), D3Response200.FromObject, false) },
            { "DIAG_request", new Schema(typeof(DIAGRequest), DIAGRequest.FromObject, false) },
            { "DIAG_response_200", new Schema(typeof(DIAGResponse200), DIAGResponse200.FromObject, false) }
        };
        static Schema Find(string schema) {
            Schema s;
            if (schema == null || !Schemas.TryGetValue(schema, out s)) throw new FormatException("SCHEMA_UNKNOWN");
            return s;
        }
        internal static Dto Parse(string schema, byte[] bytes) {
            Schema s = Find(schema);
            return s.Read(StrictJson.Parse(bytes, s.Heartbeat));
        }
        internal static byte[] Serialize(string schema, Dto dto) {
            Schema s = Find(schema);
            if (dto == null || dto.GetType() != s.Type) throw new FormatException("SCHEMA_TYPE");
            return StrictJson.Serialize(dto.Write(), s.Heartbeat);
        }
    }

    /// <summary>
    /// The route table: method, target shape, request body and success response of each route
    /// the device may call. Owner routes (O1, O2, M1-M3) are not served from a device.
    /// </summary>
    internal static class Routes {
        const string Challenges = "/api/bridge/v1/enrollment/challenges";
        const string Devices = "/api/bridge/v1/devices/";

        /// <summary>
        /// Ids in targets are lowercase "D" GUIDs, as the journal and the signed text require.
        /// </summary>
        static bool Id(string s) {
            Guid g;
            return s != null && Guid.TryParseExact(s, "D", out g) && g.ToString("D") == s;
        }
        static bool Under(string target, string root, string suffix) {
            if (target == null || !target.StartsWith(root, StringComparison.Ordinal) || !target.EndsWith(suffix, StringComparison.Ordinal) ||
                target.Length < root.Length + suffix.Length) return false;
            return Id(target.Substring(root.Length, target.Length - root.Length - suffix.Length));
        }
        /// <summary>
        /// Throws unless method and target fit the route.
        /// </summary>
        static void Shape(Route route, string method, string target) {
            bool ok;
            switch (route) {
                case Route.E1: ok = method == "POST" && target == Challenges; break;
                case Route.E2: ok = method == "GET" && Under(target, Challenges + "/", string.Empty); break;
                case Route.E3: ok = method == "POST" && Under(target, Challenges + "/", "/credential"); break;
                case Route.E5: ok = method == "POST" && Under(target, Challenges + "/", "/cancel"); break;
                case Route.D1: ok = method == "POST" && Under(target, Devices, "/heartbeat"); break;
                case Route.D2: ok = method == "GET" && Under(target, Devices, "/status"); break;
                case Route.D3: ok = method == "GET" && Under(target, Devices, "/display"); break;
                case Route.DIAG: ok = method == "POST" && Under(target, Devices, "/diag"); break;
                default: throw new NotSupportedException("OWNER_SESSION_UNAVAILABLE");
            }
            if (!ok) throw new FormatException("ROUTE_SHAPE");
        }
        /// <summary>
        /// GET routes carry no body (empty bytes); POST routes carry their request schema's bytes.
        /// </summary>
        internal static byte[] Request(Route route, string method, string target, Dto dto) {
            Shape(route, method, target);
            switch (route) {
                case Route.E2: case Route.D2: case Route.D3:
                    if (dto != null) throw new FormatException("BODY_NOT_ALLOWED");
                    return new byte[0];
                case Route.E1: return TypedCodec.Serialize("E1_request", dto);
                case Route.E3: return TypedCodec.Serialize("E3_request", dto);
                case Route.E5: return TypedCodec.Serialize("E5_request", dto);
                case Route.D1:
                    var source = dto as D1SourceRequest;
                    return TypedCodec.Serialize("D1_request", source != null ? source.Heartbeat : dto);
                default: return TypedCodec.Serialize("DIAG_request", dto);
            }
        }
        /// <summary>
        /// Success is 201 for E1 and 200 elsewhere. D1 and D2 may instead carry the revocation
        /// tombstone, told apart by its re_enroll key; a D1 reply to a source query decodes as
        /// D1SourceResponse.
        /// </summary>
        internal static Dto Response(Route route, string method, string target, int status, byte[] bytes, bool sourceQuery) {
            Shape(route, method, target);
            if (status != (route == Route.E1 ? 201 : 200)) throw new FormatException("RESPONSE_STATUS");
            switch (route) {
                case Route.E1: return TypedCodec.Parse("E1_response_201", bytes);
                case Route.E2: return TypedCodec.Parse("E2_response_200", bytes);
                case Route.E3: return TypedCodec.Parse("E3_response_200", bytes);
                case Route.E5: return TypedCodec.Parse("E5_response_200", bytes);
                case Route.D3: return TypedCodec.Parse("D3_response_200", bytes);
                case Route.DIAG: return TypedCodec.Parse("DIAG_response_200", bytes);
            }
            var raw = StrictJson.Parse(bytes, false) as Dictionary<string, object>;
            if (raw == null) throw new FormatException("OBJECT");
            if (raw.ContainsKey("re_enroll")) return DRevokedTombstone200.FromObject(raw);
            if (route == Route.D2) return AuthoritativeStatus.FromObject(raw);
            return sourceQuery ? (Dto)D1SourceResponse.FromObject(raw) : D1Response200.FromObject(raw);
        }
    }

    /// <summary>
    /// The accepted device key profiles: RS256 with an RSA key (2048-4096 bits, e=65537) or ES256
    /// with a P-256 key. The kid is the key's RFC 7638 thumbprint, 43 base64url characters.
    /// </summary>
    internal static class PublicKeyProfile {
        internal static string Validate(E1Request request) {
            if (request == null) throw new FormatException("INVALID_JWK");
            var rsa = request.DevicePubkey as JwkRsa;
            if (request.Alg == Alg.RS256 && rsa != null) return PopCodec.RsaThumbprint(rsa.N, rsa.E);
            var ec = request.DevicePubkey as JwkEc;
            if (request.Alg == Alg.ES256 && ec != null) {
                if (PopCodec.Decode(ec.X, 32).Length != 32 || PopCodec.Decode(ec.Y, 32).Length != 32) throw new FormatException("INVALID_JWK");
                string canonical = "{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"" + ec.X + "\",\"y\":\"" + ec.Y + "\"}";
                using (SHA256 s = SHA256.Create()) return PopCodec.Encode(s.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
            }
            throw new FormatException("ALG_MISMATCH");
        }
    }
}
