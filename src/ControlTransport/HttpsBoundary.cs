/*
 * Sends one HTTPS request under a shared time budget and returns the status, flattened headers and
 * an open body stream. Open builds a locked-down handler and wraps it so it is disposed only once.
 * It records every disposable in an HttpOwners object, whose Close releases them in order. Budget
 * caps both the whole exchange and each phase: it polls for completion, rechecks cancellation, an
 * optional guard and the clock, and runs an abort action when it gives up. The returned
 * WireResponse keeps owners.Close as its close action, so the request, client, handler and
 * response stay alive until the caller disposes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace Selnevan.Bridge.ControlTransport
{
    /// <summary>
    /// Runs either a caller-supplied check or a token-plus-stop-signal test. Whichever constructor
    /// is used, the other fields stay default: a default token never cancels and a null stop is
    /// skipped. The token and stop paths refuse by throwing OperationCanceledException.
    /// </summary>
    internal sealed class OperationGuard
    {
        private readonly CancellationToken caller;
        private readonly StopSignal stop;
        private readonly Action permitCheck;
        internal OperationGuard(Action permitCheck) { this.permitCheck = permitCheck; }
        internal OperationGuard(CancellationToken caller, StopSignal stop) { this.caller = caller; this.stop = stop; }
        internal void Check() { if (permitCheck != null) permitCheck(); caller.ThrowIfCancellationRequested(); if (stop != null && stop.IsStopped) throw new OperationCanceledException(); caller.ThrowIfCancellationRequested(); }
    }

    internal sealed class Budget : IDisposable
    {
        internal readonly CancellationToken Cancel;
        private readonly int total;
        private readonly OperationGuard guard;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        internal Budget(CancellationToken cancel) : this(cancel, 30000, null) { }
        internal Budget(CancellationToken cancel, int totalMs) : this(cancel, totalMs, null) { }
        internal Budget(CancellationToken cancel, OperationGuard guard) : this(cancel, 30000, guard) { }
        internal Budget(CancellationToken cancel, int totalMs, OperationGuard guard) { Cancel = cancel; total = totalMs; this.guard = guard; }
        /// <summary>
        /// Throws on cancellation, on guard refusal or when the total is used up; otherwise returns
        /// the time left, capped at the phase length. With a total of 30000 and 27000 ms elapsed,
        /// Remaining(5000) returns 3000. At 31000 ms elapsed it throws TimeoutException.
        /// </summary>
        internal int Remaining(int phase)
        {
            Cancel.ThrowIfCancellationRequested(); if (guard != null) guard.Check(); long left = total - clock.ElapsedMilliseconds; if (left <= 0L) throw new TimeoutException();
            return (int)Math.Min(left, (long)phase);
        }
        /// <summary>
        /// Polls the async result at most every 25 ms against a deadline fixed on entry. Remaining
        /// runs on each pass, so cancellation and guard checks can interrupt the wait. A result
        /// that completes after the deadline still counts as a timeout. Any exception, including a
        /// timeout, runs abort before being rethrown, so the pending operation is torn down.
        /// </summary>
        internal void Wait(IAsyncResult ar, int phase, Action abort)
        {
            try
            {
                long deadline = clock.ElapsedMilliseconds + Remaining(phase);
                while (true)
                {
                    Remaining(phase); long left = deadline - clock.ElapsedMilliseconds; if (left <= 0L) throw new TimeoutException();
                    if (ar.IsCompleted) { Remaining(phase); if (clock.ElapsedMilliseconds >= deadline) throw new TimeoutException(); return; }
                    Thread.Sleep((int)Math.Min(left, 25L));
                }
            }
            catch { abort(); throw; }
        }
        public void Dispose() { clock.Stop(); }
    }

    /// <summary>
    /// Carries the response to the caller and owns its cleanup. When closeOwnsBody is true, the
    /// body is not disposed here and the close action must release it; otherwise the body is
    /// disposed first. Disposal runs once, but the first failure it hit is rethrown on that call
    /// and on every later one.
    /// </summary>
    internal sealed class WireResponse : IDisposable
    {
        internal readonly int Status;
        internal readonly string Url;
        internal readonly bool AuthenticatedTls;
        internal readonly List<KeyValuePair<string, string>> Headers;
        internal readonly Stream Body;
        private readonly Action close;
        private readonly bool closeOwnsBody;
        private readonly object gate = new object();
        private bool closed;
        private Exception failure;
        internal WireResponse(int status, string url, bool tls, List<KeyValuePair<string, string>> headers, Stream body, Action close) : this(status, url, tls, headers, body, close, false) { }
        internal WireResponse(int status, string url, bool tls, List<KeyValuePair<string, string>> headers, Stream body, Action close, bool closeOwnsBody) { Status = status; Url = url; AuthenticatedTls = tls; Headers = headers; Body = body; this.close = close; this.closeOwnsBody = closeOwnsBody; }
        internal void Abort() { Dispose(); }
        public void Dispose() { lock (gate) { if (!closed) { closed = true; if (!closeOwnsBody) { try { Body.Dispose(); } catch (Exception e) { failure = e; } } try { close(); } catch (Exception e) { if (failure == null) failure = e; } } if (failure != null) throw failure; } }
    }

    /// <summary>
    /// Wraps the real handler in an invoker created with disposeHandler false, so only this class
    /// decides when the inner handler is disposed. After disposal, SendAsync throws
    /// ObjectDisposedException instead of reaching a released handler.
    /// </summary>
    internal sealed class OwnedHandler : HttpMessageHandler
    {
        private HttpMessageHandler inner;
        private HttpMessageInvoker invoker;
        private readonly object gate = new object();
        private bool closed;
        internal Exception Failure;
        internal OwnedHandler(HttpMessageHandler inner) { this.inner = inner; invoker = new HttpMessageInvoker(inner, false); }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            HttpMessageInvoker current; lock (gate) { if (closed) throw new ObjectDisposedException("OwnedHandler"); current = invoker; }
            return current.SendAsync(request, token);
        }
        /// <summary>
        /// A repeat call returns without throwing. The invoker, the inner handler and the base are
        /// each disposed even if an earlier one fails. The first failure is kept in Failure for
        /// HttpOwners to read, and is rethrown.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lock (gate)
            {
                if (closed) return;
                closed = true;
                HttpMessageInvoker localInvoker = invoker;
                HttpMessageHandler localInner = inner;
                invoker = null;
                inner = null;
                try { if (localInvoker != null) localInvoker.Dispose(); } catch (Exception e) { Failure = e; }
                try { if (localInner != null) localInner.Dispose(); } catch (Exception e) { if (Failure == null) Failure = e; }
                try { base.Dispose(disposing); } catch (Exception e) { if (Failure == null) Failure = e; }
                if (Failure != null) throw Failure;
            }
        }
    }

    /// <summary>
    /// Holds every disposable of one exchange so that one Close can release them all. It also
    /// arbitrates between the send completing and the exchange closing: whichever comes second
    /// under the lock decides what happens to the response.
    /// </summary>
    internal sealed class HttpOwners
    {
        internal HttpRequestMessage Request;
        internal HttpClient Client;
        internal OwnedHandler Handler;
        private readonly object gate = new object();
        private HttpResponseMessage response;
        private bool closed;
        private bool completionSeen;
        private Exception failure;
        private Exception completionFault;
        /// <summary>
        /// Runs as the send task's continuation, and only the first call counts. A response that
        /// arrives after Close is disposed at once instead of being retained. A fault or a null
        /// response is stored and rethrown later by RetainedResponse.
        /// </summary>
        internal void Complete(Task<HttpResponseMessage> task)
        {
            lock (gate)
            {
                if (completionSeen) return;
                completionSeen = true;
                try
                {
                    HttpResponseMessage result = task.GetAwaiter().GetResult();
                    if (result == null) throw new FormatException("NULL_HTTP_RESPONSE");
                    if (!closed) response = result;
                    else { try { result.Dispose(); } catch (Exception e) { if (failure == null) failure = e; } }
                }
                catch (Exception e) { completionFault = e; }
            }
        }
        /// <summary>
        /// Rethrows a disposal failure first, then a completion fault, so a cancelled or failed
        /// send surfaces with its own exception type.
        /// </summary>
        internal HttpResponseMessage RetainedResponse()
        {
            lock (gate)
            {
                if (failure != null) throw failure;
                if (completionFault != null) throw completionFault;
                if (closed || !completionSeen || response == null) throw new InvalidOperationException("RESPONSE_NOT_OWNED");
                return response;
            }
        }
        /// <summary>
        /// Disposes the response, request, client and handler in that order, continuing past
        /// failures. The client was built with disposeHandler true, so the handler may already be
        /// disposed; its repeat Dispose then returns quietly, which is why its recorded Failure is
        /// copied afterwards. The first failure is rethrown on this call and every later one.
        /// </summary>
        internal void Close()
        {
            lock (gate)
            {
                if (!closed)
                {
                    closed = true;
                    HttpResponseMessage localResponse = response;
                    HttpRequestMessage localRequest = Request;
                    HttpClient localClient = Client;
                    OwnedHandler localHandler = Handler;
                    response = null; Request = null; Client = null; Handler = null;
                    try { if (localResponse != null) localResponse.Dispose(); } catch (Exception e) { if (failure == null) failure = e; }
                    try { if (localRequest != null) localRequest.Dispose(); } catch (Exception e) { if (failure == null) failure = e; }
                    try { if (localClient != null) localClient.Dispose(); } catch (Exception e) { if (failure == null) failure = e; }
                    try { if (localHandler != null) localHandler.Dispose(); } catch (Exception e) { if (failure == null) failure = e; }
                    if (failure == null && localHandler != null) failure = localHandler.Failure;
                }
                if (failure != null) throw failure;
            }
        }
    }

    internal sealed class HttpsBoundary : IHttpBoundary
    {
        private readonly IHttpHandlerFactory factory;
        internal HttpsBoundary() { }
        internal HttpsBoundary(IHttpHandlerFactory factory) { this.factory = factory; }
        /// <summary>
        /// Refuses to run while a process-wide ServicePointManager certificate callback is set. The
        /// handler follows no redirects, uses no proxy, credentials or cookies, does no
        /// decompression, speaks only TLS 1.2 and checks revocation. MaxResponseHeadersLength is in
        /// kilobytes, so 8 means 8 KB.
        /// </summary>
        internal HttpClientHandler PrepareHandler()
        {
            if (ServicePointManager.ServerCertificateValidationCallback != null) throw new NotSupportedException("GLOBAL_TLS_OVERRIDE");
            HttpClientHandler handler = new HttpClientHandler();
            try
            {
                handler.AllowAutoRedirect = false; handler.UseProxy = false; handler.Proxy = null; handler.UseDefaultCredentials = false; handler.Credentials = null; handler.PreAuthenticate = false; handler.UseCookies = false;
                handler.AutomaticDecompression = DecompressionMethods.None; handler.SslProtocols = SslProtocols.Tls12; handler.CheckCertificateRevocationList = true; handler.MaxResponseHeadersLength = 8;
                return handler;
            }
            catch { handler.Dispose(); throw; }
        }
        /// <summary>
        /// Accepts only an https URL with no user info, query or fragment, and only the six
        /// Bridge-* header names; anything else throws FormatException. Connection: close asks for
        /// the connection to end after this response. A body and a JSON content type are attached
        /// only for POST.
        /// </summary>
        internal HttpRequestMessage Prepare(Request r)
        {
            Uri u = new Uri(r.Url);
            if (u.Scheme != Uri.UriSchemeHttps || u.UserInfo != string.Empty || u.Fragment != string.Empty || u.Query != string.Empty) throw new FormatException("HTTPS_REQUIRED");
            HttpRequestMessage m = new HttpRequestMessage(new HttpMethod(r.Method), u); m.Headers.ConnectionClose = true;
            m.Headers.Accept.ParseAdd("application/json"); m.Headers.Accept.ParseAdd("application/problem+json");
            if (r.Method == "POST") { m.Content = new ByteArrayContent(r.Body); m.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json"); }
            foreach (KeyValuePair<string, string> h in r.Headers)
            {
                if (h.Key != "Bridge-Contract-Version" && h.Key != "Bridge-Key-Generation" && h.Key != "Bridge-Device-Id" && h.Key != "Bridge-Date" && h.Key != "Bridge-Nonce" && h.Key != "Bridge-Signature") throw new FormatException("HEADER_NOT_ALLOWED");
                m.Headers.Add(h.Key, h.Value);
            }
            return m;
        }
        private static void Collect(IEnumerable<KeyValuePair<string, IEnumerable<string>>> source, List<KeyValuePair<string, string>> headers)
        { foreach (KeyValuePair<string, IEnumerable<string>> h in source) foreach (string v in h.Value) headers.Add(new KeyValuePair<string, string>(h.Key, v)); }
        public WireResponse Open(Request r, Budget budget)
        {
            HttpOwners owners = new HttpOwners();
            try
            {
                // Uses the factory's handler when a factory was given, otherwise PrepareHandler.
                // It is stored in owners straight away so the catch below can release it.
                owners.Handler = new OwnedHandler(factory == null ? PrepareHandler() : (HttpMessageHandler)factory.Create());
                // The client's own timeout is disabled because the Budget governs every phase.
                owners.Client = new HttpClient(owners.Handler, true) { Timeout = Timeout.InfiniteTimeSpan };
                owners.Request = Prepare(r);
                HttpClient client = owners.Client; HttpRequestMessage request = owners.Request;
                // The linked source cancels the send when the caller's token cancels, or after the
                // connect phase: at most 5000 ms, and never past the total budget.
                using (CancellationTokenSource wire = CancellationTokenSource.CreateLinkedTokenSource(budget.Cancel)) { wire.CancelAfter(budget.Remaining(5000));
                // The continuation records the result in owners. Waiting on the continuation
                // rather than on the send task ensures Complete has finished before
                // RetainedResponse is read.
                Task<HttpResponseMessage> task = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, wire.Token); Task continuation = task.ContinueWith(owners.Complete, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                // RetainedResponse is called inside this try so a cancelled send is mapped too.
                // Any cancellation that did not come from budget.Cancel, such as CancelAfter
                // firing, surfaces as TimeoutException.
                try { budget.Wait(continuation, 5000, owners.Close); owners.RetainedResponse(); } catch (OperationCanceledException) { if (!budget.Cancel.IsCancellationRequested) throw new TimeoutException(); throw; } }
                HttpResponseMessage response = owners.RetainedResponse(); budget.Remaining(15000);
                // Rejects the response if a process-wide certificate callback appeared during the
                // send, or if the final request URI differs from the requested one.
                if (ServicePointManager.ServerCertificateValidationCallback != null || response.RequestMessage.RequestUri.AbsoluteUri != r.Url) throw new FormatException("TLS_ORIGIN_CHANGED");
                // Flattens response and content headers into one list with one entry per value, so
                // repeated headers stay visible to the caller.
                List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>(); Collect(response.Headers, headers); Collect(response.Content.Headers, headers);
                // Opening the body stream is a read phase of up to 15000 ms, within whatever
                // remains of the total.
                HttpContent content = response.Content; budget.Remaining(15000); Task<Stream> readTask = content.ReadAsStreamAsync(); budget.Wait(readTask, 15000, owners.Close);
                // The response keeps owners.Close with closeOwnsBody true. Disposing it therefore
                // releases the stream through the HttpResponseMessage, along with the request,
                // client and handler.
                return new WireResponse((int)response.StatusCode, response.RequestMessage.RequestUri.AbsoluteUri, true, headers, readTask.GetAwaiter().GetResult(), owners.Close, true);
            }
            catch { owners.Close(); throw; }
        }
    }
}
