using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Selnevan.Bridge.Control;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// An in-memory control API server behind the IHttpHandlerFactory seam. Each request is
    /// answered from what it carries: the route from method and path, the signature checked
    /// against the key enrolled by E1 (a bad one gets the SIGNATURE_INVALID problem), the
    /// challenge and device ids from the path. Set Answer to replace the reply of any request (it
    /// runs first; a null reply falls through to the routes). Serves both transport stacks.
    /// </summary>
    internal sealed class ControlServer : Selnevan.Bridge.ControlLifecycle.IHttpHandlerFactory, Selnevan.Bridge.ControlTransport.IHttpHandlerFactory
    {
        /// <summary>
        /// Every signature is checked over this origin, so clients must be pointed at it for their
        /// requests to verify.
        /// </summary>
        internal const string Origin = "https://control.test.example";
        internal const string Challenges = "/api/bridge/v1/enrollment/challenges";
        /// <summary>
        /// Fresh per server, so routes match only paths built from this instance's ids; any other
        /// id gets ROUTE_DEFERRED.
        /// </summary>
        internal readonly string ChallengeId = Guid.NewGuid().ToString("D");
        internal readonly string DeviceId = Guid.NewGuid().ToString("D");
        internal readonly List<Seen> Requests = new List<Seen>();
        /// <summary>
        /// Runs under the server lock before routing and before the signature check, so its reply
        /// is returned unverified. A null reply falls through to Route.
        /// </summary>
        internal Func<Seen, HttpResponseMessage> Answer;
        internal bool Approved, Revoked;
        internal int HeartbeatIntervalS = 60;
        /// <summary>Unix seconds the server stamps expiries from.</summary>
        internal long Now = 1800000000L;
        /// <summary>The enrolled key (base64url n and e); E1 sets it, a test may set it for a bound device.</summary>
        internal string KeyN, KeyE;

        internal sealed class Seen
        {
            internal string Method, Path;
            internal Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            internal byte[] Body;
            /// <summary>
            /// Null for an empty body. A body whose top level is not an object fails the cast.
            /// </summary>
            internal Dictionary<string, object> Json { get { return Body.Length == 0 ? null : (Dictionary<string, object>)StrictJson.Parse(Body, false); } }
        }

        public object Create() { return new Handler(this); }

        internal static string Time(long unix)
        {
            // Invariant culture keeps the Gregorian calendar and ASCII digits; Time(0) is
            // "1970-01-01T00:00:00Z".
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unix).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        internal static HttpResponseMessage Json(int status, string json, string type)
        {
            var r = new HttpResponseMessage((HttpStatusCode)status);
            r.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(json));
            r.Content.Headers.ContentType = new MediaTypeHeaderValue(type);
            return r;
        }

        internal static HttpResponseMessage Ok(int status, string json) { return Json(status, json, "application/json"); }

        internal static HttpResponseMessage Problem(int status, string code, string retryClass)
        {
            // code and retryClass are pasted into the JSON unescaped, so they must carry no quotes
            // or backslashes.
            return Json(status, "{\"code\":\"" + code + "\",\"detail\":\"refused\",\"instance\":\"/p/1\",\"retry_class\":\"" + retryClass +
                "\",\"status\":" + status + ",\"title\":\"" + code + "\",\"type\":\"about:blank\"}", "application/problem+json");
        }

        private bool Signed(Seen s)
        {
            // The enrollment POST carries the key it is signed with, so that key is enrolled
            // before the check. It stays enrolled even when the signature then fails.
            if (s.Path == Challenges && s.Method == "POST")
            {
                var key = (Dictionary<string, object>)s.Json["device_pubkey"];
                KeyN = (string)key["n"]; KeyE = (string)key["e"];
            }
            string sig;
            string n = KeyN, e = KeyE;
            // Until a key is enrolled, and without a signature header, every request is refused.
            if (n == null || !s.Headers.TryGetValue("Bridge-Signature", out sig)) return false;
            string[] parts = sig.Split(new[] { "; " }, StringSplitOptions.None);
            // The header is three "; "-separated fields, and the kid must be the thumbprint of the
            // enrolled key.
            if (parts.Length != 3 || parts[0] != "alg=RS256" || parts[1] != "kid=" + PopCodec.RsaThumbprint(n, e)) return false;
            string device;
            // Requests made before a device id exists send no header and are canonicalised with a
            // null device.
            s.Headers.TryGetValue("Bridge-Device-Id", out device);
            // A missing Bridge-Date, Bridge-Nonce or Bridge-Key-Generation header throws instead
            // of refusing. The kid passed on is the text after "kid=".
            byte[] canonical = PopCodec.Canonical(Origin, s.Method, s.Path, s.Headers["Bridge-Date"], s.Headers["Bridge-Nonce"], s.Body,
                int.Parse(s.Headers["Bridge-Key-Generation"], CultureInfo.InvariantCulture), device, parts[1].Substring(4));
            // The signature value follows a four-character label.
            return PopCodec.VerifyRsa(n, e, canonical, PopCodec.Decode(parts[2].Substring(4), 512));
        }

        private string Status()
        {
            return "{\"binding_generation\":1,\"consent_revision\":1,\"enrolled\":true,\"operation\":\"healthy\",\"revoked\":false}";
        }

        private HttpResponseMessage Route(Seen s)
        {
            // Every route requires a valid signature, the enrollment POST included.
            if (!Signed(s)) return Problem(401, "SIGNATURE_INVALID", "terminal");
            string c = Challenges + "/" + ChallengeId, d = "/api/bridge/v1/devices/" + DeviceId;
            // A revoked device still gets 200; the revocation is carried in the body.
            string tombstone = "{\"operation\":\"blocked\",\"re_enroll\":true,\"reason\":\"revoked\",\"revoked\":true}";
            if (s.Method == "POST" && s.Path == Challenges)
                return Ok(201, "{\"challenge_id\":\"" + ChallengeId + "\",\"expires_at\":\"" + Time(Now + 600) +
                    "\",\"matching_code\":\"123456\",\"poll_after\":2,\"poll_interval\":2,\"qr_ref\":\"qr-1\"}");
            if (s.Method == "GET" && s.Path == c)
                return Ok(200, "{\"credential_ready\":" + (Approved ? "true" : "false") + ",\"state\":\"" + (Approved ? "approved" : "presented") + "\"}");
            // Claiming before approval is a retryable conflict, so clients keep polling.
            if (s.Method == "POST" && s.Path == c + "/credential")
                return !Approved ? Problem(409, "NOT_APPROVED", "retryable") : Ok(200, "{\"binding_generation\":1,\"consent_revision\":1,\"device_id\":\"" +
                    DeviceId + "\",\"status_endpoint\":\"" + d +
                    "/status\",\"tenant\":{\"branch_id\":\"br-1\",\"business_id\":\"bu-1\",\"terminal_id\":\"te-1\"}}");
            if (s.Method == "POST" && s.Path == c + "/cancel") return Ok(200, "{\"state\":\"cancelled\"}");
            if (s.Method == "POST" && s.Path == d + "/heartbeat")
                return Ok(200, Revoked ? tombstone : "{\"authoritative\":" + Status() + ",\"directives\":{\"heartbeat_interval_s\":" +
                    HeartbeatIntervalS + ",\"poll_interval_s\":5,\"update_available\":false},\"server_time\":\"" + Time(Now) + "\"}");
            if (s.Method == "GET" && s.Path == d + "/status") return Ok(200, Revoked ? tombstone : Status());
            if (s.Method == "GET" && s.Path == d + "/display")
                return Ok(200, "{\"branch_name\":\"Merkez\",\"business_name\":\"Kafe\",\"terminal_label\":\"Kasa 1\"}");
            if (s.Method == "POST" && s.Path == d + "/diag") return Ok(200, "{}");
            // PathAndQuery is matched whole, so a path with a query string also lands here.
            return Problem(404, "ROUTE_DEFERRED", "terminal");
        }

        private sealed class Handler : HttpMessageHandler
        {
            private readonly ControlServer server;
            internal Handler(ControlServer server) { this.server = server; }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            {
                // The path keeps its query, so the signature covers it and routes must match it
                // exactly.
                var s = new Seen { Method = request.Method.Method, Path = request.RequestUri.PathAndQuery };
                // Repeated header values are joined with commas into one entry.
                foreach (var h in request.Headers) s.Headers[h.Key] = string.Join(",", h.Value);
                // The body is read before the lock is taken, since await cannot run inside a lock.
                s.Body = request.Content == null ? new byte[0] : await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                HttpResponseMessage reply;
                // One lock orders the request log and keeps Answer and Route from running
                // concurrently across clients.
                lock (server)
                {
                    server.Requests.Add(s);
                    reply = (server.Answer == null ? null : server.Answer(s)) ?? server.Route(s);
                }
                reply.RequestMessage = request;
                return reply;
            }
        }
    }
}
