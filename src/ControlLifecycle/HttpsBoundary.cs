/*
 * Sends one HTTPS request under fixed transport settings and decodes problem responses.
 * HttpsBoundary validates the URL and an allowlist of headers, then builds a handler with no
 * redirects, proxy, credentials, cookies or decompression and with TLS 1.2 and revocation
 * checking. It sends under the Budget's connect and read limits and returns the response stream
 * with owners.Close as its cleanup. Problems.Decode checks a problem body against a fixed catalog
 * of codes, statuses and retry classes, reconciles Retry-After and maps the result to an Outcome.
 */
namespace Selnevan.Bridge.ControlLifecycle {
    internal sealed class HttpsBoundary : IHttpBoundary {
        private readonly IHttpHandlerFactory factory;
        internal HttpsBoundary() { }
        internal HttpsBoundary(IHttpHandlerFactory factory) { this.factory = factory; }
        internal System.Net.Http.HttpClientHandler PrepareHandler() {
            // A process-wide certificate callback is refused here and checked again after the
            // send.
            if (System.Net.ServicePointManager.ServerCertificateValidationCallback != null)
                throw new System.NotSupportedException("GLOBAL_TLS_OVERRIDE");
            var h = new System.Net.Http.HttpClientHandler();
            try {
                // A 3xx is returned as is and never followed. The AbsoluteUri check after the send
                // rejects any change of the final request URI.
                h.AllowAutoRedirect = false;
                h.UseProxy = false;
                h.Proxy = null;
                h.UseDefaultCredentials = false;
                h.Credentials = null;
                h.PreAuthenticate = false;
                h.UseCookies = false;
                h.AutomaticDecompression = System.Net.DecompressionMethods.None;
                // Only TLS 1.2 is offered, and certificate revocation is checked.
                h.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                h.CheckCertificateRevocationList = true;
                // Measured in kilobytes, so response headers are limited to 8 KB.
                h.MaxResponseHeadersLength = 8;
                return h;
            } catch {
                h.Dispose();
                throw;
            }
        }
        internal System.Net.Http.HttpRequestMessage Prepare(Request r) {
            var u = new System.Uri(r.Url);
            // Only https is accepted, with no user info, query or fragment; Uri reports each of
            // these as empty when it is absent.
            if (u.Scheme != "https" || u.UserInfo != string.Empty || u.Fragment != string.Empty || u.Query != string.Empty)
                throw new System.FormatException("HTTPS_REQUIRED");
            var m = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(r.Method), u);
            // Closes the connection after each exchange, so no connection is reused between
            // requests.
            m.Headers.ConnectionClose = true;
            m.Headers.Accept.ParseAdd("application/json");
            m.Headers.Accept.ParseAdd("application/problem+json");
            if (r.Method == "POST") {
                m.Content = new System.Net.Http.ByteArrayContent(r.Body);
                m.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            }
            foreach (var f in r.Headers) {
                // Only the six Bridge- signing headers may be added; any other key throws before
                // sending.
                if (f.Key != "Bridge-Contract-Version" && f.Key != "Bridge-Key-Generation" && f.Key != "Bridge-Device-Id" && f.Key != "Bridge-Date" && f.Key != "Bridge-Nonce" && f.Key != "Bridge-Signature")
                    throw new System.FormatException("HEADER_NOT_ALLOWED");
                m.Headers.Add(f.Key, f.Value);
            }
            return m;
        }
        /// <summary>
        /// Flattens multi-valued headers, so a header with two values becomes two pairs with the
        /// same key.
        /// </summary>
        private static void Collect(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string,
            System.Collections.Generic.IEnumerable<string>>> source, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> headers) {
            foreach (var group in source)
                foreach (var value in group.Value)
                    headers.Add(new System.Collections.Generic.KeyValuePair<string, string>(group.Key, value));
        }
        public WireResponse Open(Request r, Budget budget) {
            // Tracks the handler, client and request; the catch closes them all on failure, and on
            // success WireResponse receives owners.Close so the caller's disposal releases them.
            var owners = new HttpOwners();
            try {
                var innerHandler = factory == null ? PrepareHandler() : (System.Net.Http.HttpMessageHandler)factory.Create();
                owners.Handler = new OwnedHandler(innerHandler);
                // The client owns the handler, and its own timeout is disabled because the Budget
                // drives cancellation.
                owners.Client = new System.Net.Http.HttpClient(owners.Handler, true) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
                owners.Request = Prepare(r);
                var client = owners.Client;
                var request = owners.Request;
                using (var cancellation = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(budget.Cancel)) {
                    cancellation.CancelAfter(budget.Remaining(Policy.ConnectMs));
                    var send = client.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
                    // The continuation passes the send's outcome to owners.Complete, even when the
                    // wait below ends early.
                    var observed = send.ContinueWith(owners.Complete, System.Threading.CancellationToken.None, System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously, System.Threading.Tasks.TaskScheduler.Default);
                    try {
                        budget.Wait(observed, Policy.ConnectMs, owners.Close);
                        owners.RetainedResponse();
                    } catch (System.OperationCanceledException) {
                        // If the outer token was not cancelled, the cancellation came from the
                        // connect timer and is reported as a TimeoutException; a cancellation from
                        // the caller is rethrown unchanged.
                        if (!budget.Cancel.IsCancellationRequested) throw new System.TimeoutException();
                        throw;
                    }
                }
                var response = owners.RetainedResponse();
                budget.Remaining(Policy.ReadMs);
                if (System.Net.ServicePointManager.ServerCertificateValidationCallback != null || response.RequestMessage.RequestUri.AbsoluteUri != r.Url)
                    throw new System.FormatException("TLS_ORIGIN_CHANGED");
                var headers = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
                Collect(response.Headers, headers);
                Collect(response.Content.Headers, headers);
                budget.Remaining(Policy.ReadMs);
                var readTask = response.Content.ReadAsStreamAsync();
                budget.Wait(readTask, Policy.ReadMs, owners.Close);
                return new WireResponse((int)response.StatusCode, response.RequestMessage.RequestUri.AbsoluteUri,
                    true, headers, readTask.GetAwaiter().GetResult(), owners.Close, true);
            } catch {
                owners.Close();
                throw;
            }
        }
    }
    internal static class Problems {
        private static readonly string[] Codes = new[] {
            "MALFORMED","VERSION_HEADER_REQUIRED","UNSUPPORTED_CONTRACT_VERSION","DUPLICATE_QUERY_KEY",
            "PAYLOAD_TOO_LARGE","UNKNOWN_FIELD","UNSUPPORTED_REQUIRED_CAPABILITY","INVALID_JWK",
            "CONSENT_VERSION_UNKNOWN","ALG_MISMATCH","GENERATION_SCOPE_MISMATCH","SIGNATURE_INVALID",
            "SIGNATURE_STALE","NONCE_REPLAYED","NONCE_STORE_UNAVAILABLE","CSRF_INVALID",
            "OBJECT_HIERARCHY_VIOLATION","NOT_APPROVED","CHALLENGE_ALREADY_CONSUMED",
            "ENROLLMENT_IN_PROGRESS","CANNOT_ROTATE_CONSUMED","IDEMPOTENCY_KEY_REUSE_MISMATCH",
            "IN_PROGRESS","ENROLLMENT_NOT_RECOVERABLE","ROUTE_DEFERRED","RATE_LIMITED"
        };
        private static readonly int[] Status = new[] {400,400,400,400,413,422,422,422,422,401,401,401,401,401,
            503,403,403,409,409,409,409,409,409,409,404,429};
        private static readonly string[] Classes = new[] {"terminal","terminal","terminal","terminal","terminal","terminal",
            "terminal","terminal","terminal","terminal","terminal","terminal","retryable","terminal","retryable",
            "terminal","terminal","retryable","terminal","terminal","terminal","terminal","retryable","terminal",
            "terminal","retryable"};
        /// <summary>
        /// Parses the body strictly and rejects any unknown field. The six text fields are required
        /// and limited to 512 characters, and the status must equal the HTTP status.
        /// </summary>
        internal static Result Decode(int status, byte[] bytes, System.Collections.Generic.Dictionary<string, string> headers) {
            var body = Selnevan.Bridge.Control.StrictJson.Parse(bytes, false) as System.Collections.Generic.Dictionary<string, object>;
            if (body == null)
                throw new System.FormatException("PROBLEM_OBJECT");
            foreach (string field in body.Keys) {
                if (System.Array.IndexOf(new[] {"type","title","status","code","detail","instance","retry_class","retry_after"}, field) < 0)
                    throw new System.FormatException("PROBLEM_CLOSED");
            }
            foreach (string field in new[] {"type","title","code","detail","instance","retry_class"}) {
                object value;
                if (!body.TryGetValue(field, out value) || !(value is string) || ((string)value).Length > 512)
                    throw new System.FormatException("PROBLEM_TEXT");
            }
            object parsed;
            if (!body.TryGetValue("status", out parsed) || !(parsed is long) || (long)parsed != status)
                throw new System.FormatException("PROBLEM_STATUS");
            int index = System.Array.IndexOf(Codes, (string)body["code"]);
            // The code's catalog entry must agree on both status and retry class. For example,
            // RATE_LIMITED requires 429 and retryable, while NONCE_STORE_UNAVAILABLE requires 503
            // and retryable.
            if (index < 0 || Status[index] != status || Classes[index] != (string)body["retry_class"])
                throw new System.FormatException("PROBLEM_CATALOG");
            int retry = 0;
            if (body.TryGetValue("retry_after", out parsed)) {
                // A body retry_after must be an integer from 0 to 120.
                if (!(parsed is long) || (long)parsed < 0 || (long)parsed > 120)
                    throw new System.FormatException("RETRY_AFTER");
                retry = (int)(long)parsed;
            }
            string header;
            if (headers.TryGetValue("Retry-After", out header)) {
                int number;
                // NumberStyles.None allows digits only, so values such as " 5" or "+5" are
                // rejected. The header must not exceed 120 and must equal the body's retry_after
                // when both are present.
                if (!int.TryParse(header, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out number)
                    || number > 120 || (body.ContainsKey("retry_after") && number != retry))
                    throw new System.FormatException("RETRY_HEADER");
                retry = number;
            }
            // NOT_APPROVED and SIGNATURE_STALE map to Reconcile whatever their class, so
            // SIGNATURE_STALE, though retryable, is not retried; other codes follow their class.
            var outcome = Codes[index] == "NOT_APPROVED" || Codes[index] == "SIGNATURE_STALE"
                ? Outcome.Reconcile : Classes[index] == "terminal" ? Outcome.Terminal : Outcome.RetryLater;
            return new Result(outcome, Codes[index], retry);
        }
    }
}
