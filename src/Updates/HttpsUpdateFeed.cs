/*
 * Downloads update artifacts over HTTPS from one fixed root: the manifest, its signature and the
 * package, each under a fixed relative name. Manifest and Signature read a whole small body into
 * memory through Bytes, while Package returns a streaming LimitedResponse that the caller must
 * dispose. Open sends the request, checks the status, the content encoding and the declared
 * length, then hands the response and its deadline to LimitedResponse, which enforces the byte cap
 * and the deadline as bytes are read. The guard goes to UpdateStorage.Admit before and after each
 * blocking step.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;

namespace Selnevan.Bridge.Updates
{
    internal sealed class HttpsUpdateFeed : IUpdateFeed, IDisposable
    {
        private readonly Uri root;
        private readonly HttpClient client;
        private bool closed;

        internal HttpsUpdateFeed(Uri endpoint)
        {
            // The root must be an absolute https URL on port 443 with no user info, query or
            // fragment, ending in '/', at most 1024 characters. The trailing slash matters because
            // new Uri(root, leaf) otherwise replaces the last path segment: a root path of /feed
            // would resolve latest.manifest to /latest.manifest rather than /feed/latest.manifest.
            if (endpoint == null || !endpoint.IsAbsoluteUri || endpoint.Scheme != "https" || endpoint.Port != 443 ||
                endpoint.UserInfo != string.Empty || endpoint.Query != string.Empty || endpoint.Fragment != string.Empty ||
                !endpoint.AbsolutePath.EndsWith("/", StringComparison.Ordinal) || endpoint.AbsoluteUri.Length > 1024)
                throw new ArgumentException("TRUSTED_HTTPS_FEED_REQUIRED");
            root = endpoint;
            HttpClientHandler handler = new HttpClientHandler();
            // Redirects, cookies, proxies, default credentials and automatic decompression are all
            // off, so each request goes only to the configured host and the bytes counted against
            // the cap are the bytes the server sent.
            handler.AllowAutoRedirect = false;
            handler.UseCookies = false;
            handler.UseProxy = false;
            handler.UseDefaultCredentials = false;
            handler.AutomaticDecompression = DecompressionMethods.None;
            handler.SslProtocols = SslProtocols.Tls12;
            handler.CheckCertificateRevocationList = true;
            // The client owns the handler and disposes it. The client-wide timeout is infinite
            // because each request carries its own cancellation deadline from Open.
            client = new HttpClient(handler, true);
            client.Timeout = Timeout.InfiniteTimeSpan;
        }

        private Stream Open(string leaf, long cap, int millis, IOperationGuard guard)
        {
            if (closed) throw new ObjectDisposedException("feed");
            // Deadlines range from 1 to 180 seconds; Bytes uses 30000 ms and Package uses the
            // maximum.
            if (millis < 1000 || millis > 180000) throw new ArgumentException("deadline");
            UpdateStorage.Admit(guard);
            // The deadline covers both the headers and the body. On success it passes to
            // LimitedResponse, which disposes it; on any failure the catch block below disposes
            // it.
            CancellationTokenSource deadline = new CancellationTokenSource(millis);
            HttpResponseMessage response = null;
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new Uri(root, leaf)))
                {
                    UpdateStorage.Admit(guard);
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                    // not buffered here and its size is enforced later while reading.
                    response = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                        .GetAwaiter().GetResult();
                    UpdateStorage.Admit(guard);
                    // Only status 200 with no Content-Encoding is accepted. ContentLength is a
                    // nullable long, so an absent length compares as not greater than cap and
                    // passes; such a body is bounded only by LimitedResponse.
                    if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentEncoding.Count != 0 ||
                        response.Content.Headers.ContentLength > cap)
                        throw new IOException("UPDATE_HTTP_RESPONSE");
                    Stream body = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                    UpdateStorage.Admit(guard);
                    // Ownership of the body, the response and the deadline moves to the returned
                    // stream; the using block disposes only the request message.
                    return new LimitedResponse(body, response, deadline, cap, guard);
                }
            }
            catch
            {
                if (response != null) response.Dispose();
                deadline.Dispose();
                throw;
            }
        }

        private byte[] Bytes(string leaf, int cap, IOperationGuard guard)
        {
            // Reads the body in 512-byte chunks. LimitedResponse throws as soon as more than cap
            // bytes arrive, so the copy never grows past cap.
            using (Stream body = Open(leaf, cap, 30000, guard))
            using (MemoryStream copy = new MemoryStream())
            {
                byte[] chunk = new byte[512];
                int read;
                while ((read = body.Read(chunk, 0, chunk.Length)) > 0) copy.Write(chunk, 0, read);
                return copy.ToArray();
            }
        }

        public byte[] Manifest(IOperationGuard g)
        {
            return Bytes("latest.manifest", Selnevan.Bridge.Updates.Manifest.MaxBytes, g);
        }

        public byte[] Signature(string digest, IOperationGuard g)
        {
            // The digest must be 64 lowercase hex characters, so the relative name cannot leave
            // the manifests/ path on the feed.
            if (!Selnevan.Bridge.Updates.Manifest.Hex(digest)) throw new FormatException("digest");
            return Bytes("manifests/" + digest + ".sig", 256, g);
        }

        public Stream Package(string digest, long size, IOperationGuard g)
        {
            // The expected size becomes the stream's byte cap, so a longer body fails while it is
            // being read.
            if (!Selnevan.Bridge.Updates.Manifest.Hex(digest) || size < 1 || size > Selnevan.Bridge.Updates.Manifest.MaxPackage)
                throw new FormatException("package");
            return Open("packages/" + digest + ".bin", size, 180000, g);
        }

        public void Dispose()
        {
            // A second call returns early. After closing, Open throws ObjectDisposedException.
            if (closed) return;
            closed = true;
            client.Dispose();
        }

        /// <summary>
        /// Read-only, non-seekable wrapper that counts the bytes delivered and aborts when the
        /// deadline passes or the running total exceeds cap.
        /// </summary>
        internal sealed class LimitedResponse : Stream
        {
            private Stream body;
            private readonly IDisposable response;
            private readonly CancellationTokenSource stop;
            private readonly long cap;
            private readonly IOperationGuard guard;
            private long count;

            internal LimitedResponse(Stream b, IDisposable r, CancellationTokenSource s, long c, IOperationGuard g)
            {
                body = b; response = r; stop = s; cap = c; guard = g;
            }

            public override int Read(byte[] b, int offset, int n)
            {
                if (body == null) throw new ObjectDisposedException("response");
                if (b == null || offset < 0 || n < 0 || offset > b.Length - n) throw new ArgumentException();
                if (n == 0) return 0;
                UpdateStorage.Admit(guard);
                // The deadline is checked before and after the read, in addition to the token
                // passed to ReadAsync.
                stop.Token.ThrowIfCancellationRequested();
                // Asks for at most one byte beyond the remaining allowance so that an oversized
                // body is detected. With cap 256 and count 256, allowed is 1; if that byte
                // arrives, count becomes 257 and the read throws.
                int allowed = (int)Math.Min(n, cap - count + 1);
                int read = body.ReadAsync(b, offset, allowed, stop.Token).GetAwaiter().GetResult();
                UpdateStorage.Admit(guard);
                stop.Token.ThrowIfCancellationRequested();
                count += read;
                if (count > cap) throw new IOException("UPDATE_HTTP_SIZE");
                return read;
            }

            protected override void Dispose(bool disposing)
            {
                Stream current = body;
                // Clearing body first turns repeated Dispose calls into no-ops and makes CanRead
                // false. The nested finally blocks still dispose the response and the deadline if
                // disposing the body throws.
                body = null;
                if (disposing && current != null)
                {
                    try { current.Dispose(); }
                    finally
                    {
                        try { response.Dispose(); }
                        finally { stop.Dispose(); }
                    }
                }
                base.Dispose(disposing);
            }

            public override bool CanRead { get { return body != null; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }
            public override void Flush() { throw new NotSupportedException(); }
            public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
            public override void SetLength(long n) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int n) { throw new NotSupportedException(); }
        }
    }
}
