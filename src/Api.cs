/*
 * Wraps one shared HttpClient for requests to the distribution server. Send adds the bearer code
 * to each request, and Send and Check turn transport failures and non-2xx answers into typed
 * exceptions. Small payloads come back through GetBytes and GetText, while DownloadResumable
 * continues a partial build file with a Range request and starts over when the server ignores
 * Range. Both body paths run through one copy loop. It ends an attempt when a single read stays
 * pending too long, or when throughput over a window falls below a floor. Response headers update
 * counters and display fields on the Api instance, and InstallStats keeps capped retry and
 * piece-check records for reporting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Linq;

namespace ProjectTD.QaLauncher {
    // The single place that talks to the Worker.
    internal sealed class Api : IDisposable {
        /// <summary>
        /// Sets process-wide ServicePointManager defaults once, before the first Api is used. It
        /// allows up to 32 parallel connections per endpoint instead of the small default, skips
        /// the Expect: 100-continue round trip, and limits TLS to 1.2 or 1.3.
        /// </summary>
        static Api() {
            ServicePointManager.DefaultConnectionLimit = 32;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        }

        /// <summary>
        /// Shared by every request unless a caller asks for a fresh connection; only Dispose
        /// disposes it.
        /// </summary>
        private readonly HttpClient http;
        private readonly Uri server;
        /// <summary>
        /// Request reads this each time it builds a request, so changing it affects later requests;
        /// null sends no Authorization header.
        /// </summary>
        public string Code;

        /// <summary>
        /// Incremented with Interlocked so overlapping requests can update them. CacheHits and
        /// CacheMisses come from the x-pdtd-cache header, and the other two count requests made on
        /// a private client.
        /// </summary>
        public int CacheHits, CacheMisses, FreshConnections, UpdateCheckRetries;
        /// <summary>
        /// Note overwrites these from whichever response last carried the matching header; a
        /// response without that header leaves the old value.
        /// </summary>
        public DateTime? AccessExpires;
        public string Country, Network;
        /// <summary>
        /// Longest time one body read may stay pending before the copy loop fails the attempt as
        /// stall.
        /// </summary>
        public TimeSpan StallTimeout = TimeSpan.FromSeconds(10);

        public Api(string server, string code) {
            // The trailing slash is forced so relative paths combine under the base path: a base
            // ending in /api becomes /api/, and path v/x resolves to /api/v/x instead of replacing
            // api.
            this.server = new Uri(server.TrimEnd('/') + "/");
            Code = code;
            http = CreateClient();
        }

        /// <summary>
        /// Builds a client whose handler neither decompresses nor keeps cookies; it serves as the
        /// shared client and as each fresh-connection client.
        /// </summary>
        private static HttpClient CreateClient() {
            var handler = new HttpClientHandler {
                // Never decompress: a decompression bug or damaged body must
                // fail the launcher contract instead of being invisible here.
                AutomaticDecompression = DecompressionMethods.None,
                UseCookies = false,
            };
            var c = new HttpClient(handler);
            // Time limits come instead from Send's HeaderTimeout and from the copy loop's stall
            // and speed checks.
            c.Timeout = Timeout.InfiniteTimeSpan;   // larger builds legitimately take minutes
            c.DefaultRequestHeaders.UserAgent.ParseAdd("ProbablyDoomedTD-Launcher/1");
            return c;
        }

        /// <summary>
        /// Counts responses per x-pdtd-colo value; it is concurrent because Note can run for
        /// overlapping requests.
        /// </summary>
        public readonly ConcurrentDictionary<string, int> Colos = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Together with MinimumBytesPerSecond, this sets the throughput floor for
        /// DownloadResumable. With the defaults, fewer than 15 × 16384 = 245760 bytes in a
        /// 15-second window ends the attempt as slow.
        /// </summary>
        public TimeSpan SlowWindow = TimeSpan.FromSeconds(15);
        public long MinimumBytesPerSecond = 16384;
        /// <summary>
        /// Covers sending the request and waiting for response headers only; the copy loop times
        /// body reads.
        /// </summary>
        public TimeSpan HeaderTimeout = TimeSpan.FromSeconds(20);
        private HttpRequestMessage Request(HttpMethod method, string path) {
            var request = new HttpRequestMessage(method, new Uri(server, path));
            if (Code != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Code);
            return request;
        }

        /// <summary>
        /// Sends with a token linked to the caller's and cancelled after HeaderTimeout. Because
        /// completion is ResponseHeadersRead, that timer no longer matters once headers arrive.
        /// Check disposes any non-2xx response and throws, so a returned response is a success the
        /// caller must dispose.
        /// </summary>
        private async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken ct, HttpClient client = null) {
            using (var headers = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                headers.CancelAfter(HeaderTimeout);
                HttpResponseMessage response;
                try {
                    response = await (client ?? http).SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, headers.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
                    // The filter excludes cancellation by the caller, so only the header timer can
                    // land here; a caller's cancellation propagates as OperationCanceledException.
                    throw new TransientException("timeout", "The server did not answer in time.");
                }
                catch (HttpRequestException e) when (IsUnreachable(e)) {
                    // Name-resolution and connect failures read as offline; any other
                    // HttpRequestException, such as a reset after connecting, falls through to
                    // drop.
                    throw new TransientException("offline", "No connection to the server.", null, e);
                }
                catch (HttpRequestException e) {
                    throw new TransientException("drop", "The connection to the server broke off.", null, e);
                }
                // Statistics are taken from every response, errors included, before Check disposes
                // failing ones.
                Note(response);
                // AbsolutePath leaves out the query, so only the path names the resource in
                // NotFoundException and in error texts.
                await Check(response, request.RequestUri.AbsolutePath, ct).ConfigureAwait(false);
                return response;
            }
        }

        private static bool IsUnreachable(HttpRequestException e) {
            // When there is no inner WebException, status stays null and the method returns true,
            // so such a failure is classed as offline rather than drop.
            WebException web = e.InnerException as WebException;
            WebExceptionStatus? status = web?.Status;
            return status == null || status == WebExceptionStatus.NameResolutionFailure
                || status == WebExceptionStatus.ConnectFailure
                || status == WebExceptionStatus.ProxyNameResolutionFailure;
        }

        private void Note(HttpResponseMessage response) {
            IEnumerable<string> values;
            // Only the first value of each header is used here and in the checks below.
            if (response.Headers.TryGetValues("x-pdtd-colo", out values)) {
                string colo = values.FirstOrDefault();
                if (!string.IsNullOrEmpty(colo)) Colos.AddOrUpdate(colo, 1, (_, n) => n + 1);
            }
            if (response.Headers.TryGetValues("x-pdtd-cache", out values)) {
                string v = values.FirstOrDefault();
                if (v == "hit") Interlocked.Increment(ref CacheHits);
                else if (v == "miss") Interlocked.Increment(ref CacheMisses);
            }
            // Server-derived, percent-encoded display strings.
            if (response.Headers.TryGetValues("x-pdtd-country", out values))
                Country = Uri.UnescapeDataString(values.FirstOrDefault() ?? "");
            if (response.Headers.TryGetValues("x-pdtd-network", out values))
                Network = Uri.UnescapeDataString(values.FirstOrDefault() ?? "");
            long unix;
            // Seconds since the Unix epoch, parsed with the invariant culture; an unparsable value
            // leaves AccessExpires unchanged.
            if (response.Headers.TryGetValues("x-pdtd-access-expires", out values)
                    && long.TryParse(values.FirstOrDefault(), NumberStyles.Integer,
                                     CultureInfo.InvariantCulture, out unix))
                AccessExpires = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
        }

        /// <summary>
        /// Returns the first value of a response header, or null when the header is absent.
        /// </summary>
        private static string Header(HttpResponseMessage response, string name) {
            IEnumerable<string> values;
            return response.Headers.TryGetValues(name, out values) ? values.FirstOrDefault() : null;
        }

        /// <summary>
        /// Turns Retry-After into a wait. A seconds delta is used as given but floored at zero, and
        /// an HTTP date becomes the time left until it, with past dates giving zero. A missing
        /// header gives null, and a date 30 seconds ahead yields about 30 seconds.
        /// </summary>
        private static TimeSpan? ReadRetryAfter(HttpResponseMessage response) {
            if (response.Headers.RetryAfter != null && response.Headers.RetryAfter.Delta != null) {
                TimeSpan delta = response.Headers.RetryAfter.Delta.Value;
                return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
            }
            if (response.Headers.RetryAfter != null && response.Headers.RetryAfter.Date.HasValue) {
                TimeSpan delta = response.Headers.RetryAfter.Date.Value - DateTimeOffset.UtcNow;
                return delta > TimeSpan.Zero ? delta : TimeSpan.Zero;
            }
            return null;
        }

        // A 4xx answer may carry an HTML/JSON body that helps find the failing layer.
        // Bound and sanitize it before formatting any one-line launcher error.
        private static async Task<string> ReadBodySnippet(HttpResponseMessage response, long maxBytes,
                                                          TimeSpan timeout, CancellationToken ct) {
            try {
                // A response with no content object yields an empty snippet.
                if (response.Content == null) return "";
                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var bytes = new MemoryStream()) {
                    // Truncating copy: reading stops at maxBytes instead of failing. The same
                    // short timeout serves as the stall limit and the speed window with a floor of
                    // 1 byte per second, so a body that sends nothing for that long is cut off.
                    await CopyWithStallTimerCore(source, bytes, maxBytes, null, response,
                                                 timeout, ct, timeout, 1, true).ConfigureAwait(false);
                    return Encoding.UTF8.GetString(bytes.ToArray());
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { return ""; }  // bound to diagnostics only
        }

        /// <summary>
        /// Reduces an HTML or JSON error body to one printable line of at most 180 characters.
        /// Style and script blocks and comments are dropped with their content, other tags become
        /// spaces, entities are decoded, whitespace runs collapse, and control characters and DEL
        /// are removed. For example, &lt;p&gt;Access&amp;nbsp;denied&lt;/p&gt; becomes Access
        /// denied, since the decoded non-breaking space counts as whitespace.
        /// </summary>
        private static string SanitizeErrorSnippet(string raw) {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string s = Regex.Replace(raw, @"<(style|script)\b[^>]*>[\s\S]*?</\1>|<!--[\s\S]*?-->",
                                     " ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            s = Regex.Replace(s, "<[^>]+>", " ", RegexOptions.CultureInvariant);
            s = WebUtility.HtmlDecode(s);
            var clean = new StringBuilder(Math.Min(s.Length, 180));
            // Starting at true drops leading whitespace, and each whitespace run appends at most
            // one space.
            bool pendingSpace = true;
            foreach (char c in s) {
                if (char.IsWhiteSpace(c)) {
                    if (!pendingSpace) { clean.Append(' '); pendingSpace = true; }
                }
                else if (c >= ' ' && c != '\u007f') {
                    clean.Append(c);
                    pendingSpace = false;
                    // The cap counts kept characters, so a long body stops here without scanning
                    // the rest.
                    if (clean.Length >= 180) break;
                }
            }
            // Removes the single trailing space that a final whitespace run can leave.
            return clean.ToString().TrimEnd();
        }

        /// <summary>
        /// Joins the non-blank signals with "; " in a fixed order, for example cf-ray=R;
        /// cache=miss. Returns null when all four are blank, so callers can pick a message without
        /// parentheses.
        /// </summary>
        private static string FormatDiagnostic(string cfRay, string colo, string cache, string snippet) {
            var parts = new List<string>(4);
            if (!string.IsNullOrWhiteSpace(cfRay)) parts.Add("cf-ray=" + cfRay.Trim());
            if (!string.IsNullOrWhiteSpace(colo))  parts.Add("colo=" + colo.Trim());
            if (!string.IsNullOrWhiteSpace(cache)) parts.Add("cache=" + cache.Trim());
            if (!string.IsNullOrWhiteSpace(snippet)) parts.Add("body=" + snippet);
            return parts.Count > 0 ? string.Join("; ", parts) : null;
        }

        /// <summary>
        /// Returns for 2xx without touching the response. For every other status it reads the
        /// headers it needs and a bounded body, disposes the response, and throws an exception
        /// chosen by status.
        /// </summary>
        private static async Task Check(HttpResponseMessage response, string what, CancellationToken ct) {
            int status = (int)response.StatusCode;
            if (status >= 200 && status < 300) return;

            DateTime? expired = null;
            string body = "";
            TimeSpan? retryAfter;
            string cfRay, colo, cache;
            try {
                // Expiry is worth reading for any 401. A 4xx body is small and
                // carries details passed on together with the cf-ray, colo, and cache signals.
                if (status == 401) {
                    long unix;
                    if (long.TryParse(Header(response, "x-pdtd-access-expires"), NumberStyles.Integer,
                                      CultureInfo.InvariantCulture, out unix))
                        expired = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
                }
                retryAfter = ReadRetryAfter(response);
                cfRay = Header(response, "cf-ray");
                colo = Header(response, "x-pdtd-colo");
                cache = Header(response, "x-pdtd-cache");

                // A body is read for 401 and for 4xx other than 404, 408 and 429: up to 4096 bytes
                // within 5 seconds for 401, and 8192 bytes within 2 seconds otherwise. Bodies of
                // 404, 408, 429 and 5xx are not read.
                if (status == 401 || (status >= 400 && status < 500 && status != 404
                    && status != 408 && status != 429))
                    body = await ReadBodySnippet(response, status == 401 ? 4096 : 8192,
                        TimeSpan.FromSeconds(status == 401 ? 5 : 2), ct).ConfigureAwait(false);
            } finally {
                // Runs even when a header or body read throws, so the failing response is closed
                // before any exception leaves.
                response.Dispose();
            }

            // The access code was refused. The JSON body's error field is passed on, with the
            // expiry read above; it stays unknown when the body is empty, unparsable, or lacks a
            // string error field.
            if (status == 401) {
                string error = "unknown";
                try { error = (string)QaFormat.Json().Deserialize<Dictionary<string, object>>(body)["error"]; }
                catch (Exception) { }
                throw new AccessDeniedException(error, expired);
            }
            if (status == 404) throw new NotFoundException(what);
            // response is disposed now; keep no reference to it.
            var transfer = new DownloadResponse { Status = status, Colo = colo, Cache = cache };
            // Statuses 408, 429 and 5xx count as busy, and their diagnostic carries no body. The
            // Transfer built above puts status, colo and cache on the thrown exception for retry
            // records.
            bool cfShortCircuit = status == 429 || status >= 500 || status == 408;
            string diagnostic = FormatDiagnostic(cfRay, colo, cache, cfShortCircuit ? null : SanitizeErrorSnippet(body));
            // A 409 becomes a TransientException whose message includes the diagnostic, sanitized
            // body snippet included, when there is one.
            if (status == 409) {
                var failure = new TransientException("conflict", diagnostic == null
                    ? "The server returned a conflict (HTTP 409)."
                    : "The server returned a conflict (HTTP 409; " + diagnostic + ").", retryAfter, null, diagnostic);
                failure.Transfer = transfer; throw failure;
            }
            // Busy messages show only the status and cf-ray, while the full diagnostic and the
            // Retry-After wait are passed to the exception.
            if (cfShortCircuit) {
                var failure = new TransientException("busy", cfRay != null
                    ? string.Format("The server is busy (HTTP {0}; cf-ray={1}).", status, cfRay)
                    : string.Format("The server is busy (HTTP {0}).", status), retryAfter, null, diagnostic);
                failure.Transfer = transfer; throw failure;
            }
            // Any other status, such as 400, 403 or a 3xx, is raised as InvalidDataException
            // instead of TransientException, naming the path and diagnostic.
            throw new InvalidDataException(diagnostic == null
                ? string.Format("The server answered HTTP {0} for {1}.", status, what)
                : string.Format("The server answered HTTP {0} for {1} ({2}).", status, what, diagnostic));
        }

        // A fresh connection counts as an update-check retry and uses a private client.
        public async Task<byte[]> GetBytes(string path, long maxBytes, CancellationToken ct,
                                           bool freshConnection = false) {
            // On a fresh-connection attempt, a private client is created, used for this one
            // request, and disposed once the body has been read.
            if (freshConnection) Interlocked.Increment(ref UpdateCheckRetries);
            using (var retry = freshConnection ? CreateClient() : null)
            using (var response = await Send(Request(HttpMethod.Get, path), ct, retry).ConfigureAwait(false))
            using (var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var buffer = new MemoryStream()) {
                // Reads the whole body into memory with the stall check but no speed floor. A body
                // longer than maxBytes throws InvalidDataException, while exactly maxBytes is
                // accepted.
                await CopyWithStallTimer(body, buffer, maxBytes, null, response, StallTimeout, ct).ConfigureAwait(false);
                return buffer.ToArray();
            }
        }

        public async Task<string> GetText(string path, long maxBytes, CancellationToken ct,
                                          bool freshConnection = false) {
            // Decodes the size-capped bytes as UTF-8.
            return Encoding.UTF8.GetString(await GetBytes(path, maxBytes, ct, freshConnection).ConfigureAwait(false));
        }

        // Resumes a partial file from its current length; a fresh connection uses a private client.
        public async Task<DownloadResponse> DownloadResumable(string path, string partFile, long expectedLength,
                                                              Action<long> onBytes, CancellationToken ct,
                                                              bool freshConnection = false,
                                                              Action<long> onDiscarded = null) {
            // The resume point is the part file's current length. A file longer than the expected
            // length cannot be a prefix, so it is reported through onDiscarded and deleted.
            long have = File.Exists(partFile) ? new FileInfo(partFile).Length : 0;
            if (have > expectedLength) {
                onDiscarded?.Invoke(expectedLength);
                File.Delete(partFile);
                have = 0;
            }
            // A part file already at full length returns as cached-part without a request. With
            // expectedLength 1000 and 1000 bytes on disk, no network call is made; an expected
            // length of 0 with no file also returns here.
            if (have == expectedLength)
                return new DownloadResponse { Source = "cached-part", RequestedOffset = have };

            // Stays null until response headers are accepted, which lets the catch block tell a
            // failure before the body from one during it.
            DownloadResponse completed = null;
            Stopwatch timer = Stopwatch.StartNew();
            // Counts bytes received in this attempt only, for the failure record.
            long received = 0;
            if (freshConnection) Interlocked.Increment(ref FreshConnections);
            try {
                using (var retry = freshConnection ? CreateClient() : null)
                using (var request = Request(HttpMethod.Get, path)) {
                    // Asks for everything from have onward: with 400 of 1000 bytes on disk this
                    // sends Range: bytes=400-.
                    if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
                    using (var response = await Send(request, ct, retry).ConfigureAwait(false)) {
                        var range = response.Content.Headers.ContentRange;
                        // A 206 is accepted only when it covers exactly the missing tail; for the
                        // 400-of-1000 case the Content-Range must be bytes 400-999/1000. A 200
                        // skips this check because it is treated as a full body.
                        if (response.StatusCode == HttpStatusCode.PartialContent
                            && (range == null || range.Unit != "bytes" || range.From != have
                                || range.To != expectedLength - 1 || range.Length != expectedLength))
                            throw new TransientException("range", "The server sent an unexpected download range.");

                        // A worker, object-body restore, or delivery layer may ignore
                        // Range and answer 200. Those bytes must not be appended: restart cleanly instead.
                        bool append = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                        // Records what the server actually answered, so retry records show whether
                        // this attempt resumed or started over.
                        completed = new DownloadResponse {
                            Source = append ? "resumed" : "download", RequestedOffset = have,
                            Status = (int)response.StatusCode,
                            ContentRange = range == null ? null : range.ToString(),
                            ContentLength = response.Content.Headers.ContentLength, Appended = append,
                            Colo = response.Headers.TryGetValues("x-pdtd-colo", out var colos) ? colos.FirstOrDefault() : null,
                            Cache = response.Headers.TryGetValues("x-pdtd-cache", out var cache) ? cache.FirstOrDefault() : null,
                        };
                        // Before a restart, the bytes on disk are reported as discarded and the
                        // copy limit becomes the full length; FileMode.Create below then truncates
                        // the file.
                        if (!append) { onDiscarded?.Invoke(have); have = 0; }

                        using (var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var file = new FileStream(partFile, append ? FileMode.Append : FileMode.Create,
                                                         FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true)) {
                            // Copies at most the remaining bytes with both the stall timer and the
                            // speed floor. onBytes sees each chunk after it is written to the file
                            // stream.
                            await CopyWithStallTimer(body, file, expectedLength - have,
                                                     delegate(long bytes) { received += bytes; onBytes?.Invoke(bytes); },
                                                     response, StallTimeout, ct, SlowWindow, MinimumBytesPerSecond)
                                .ConfigureAwait(false);
                            // Flushes before the length check below, so the size on disk includes
                            // every written byte.
                            await file.FlushAsync(ct).ConfigureAwait(false);
                        }
                    }
                }
                // The length on disk, not the received count, decides success, so a stream that
                // ends early is caught on a resume and on a restart alike.
                long final = new FileInfo(partFile).Length;
                if (final != expectedLength)
                    // A copy loop may complete short. Retry rather than
                    // falsely treat a truncated transfer as finished.
                    throw new TransientException("short", string.Format("The download stopped early ({0} of {1} bytes).", final, expectedLength));
                return completed;
            }
            catch (TransientException failure) {
                // A request can be accepted and then fail during the
                // first bytes or in a later read. Preserve every response
                // signal observed: a Range-ignoring 200, rather than the
                // original requested offset, is the diagnosis for repeated
                // byte-zero retries.
                failure.Transfer = completed ?? failure.Transfer;
                // A Transfer set by Check for a failing status has no Source, so it is named by
                // whether a range was requested. When completed is null, the offset actually
                // requested is stored as well.
                if (failure.Transfer != null) {
                    if (failure.Transfer.Source == null)
                        failure.Transfer.Source = have > 0 ? "resumed" : "download";
                    if (completed == null) failure.Transfer.RequestedOffset = have;
                }
                // Received bytes and elapsed time cover the whole attempt, header waiting
                // included.
                failure.ReceivedBytes = received;
                failure.TransferSeconds = timer.Elapsed.TotalSeconds;
                throw;
            }
        }

        // Response.Dispose on a failed read closes the connection, so a blocked read ends too.
        private static Task CopyWithStallTimer(Stream source, Stream target, long maxBytes, Action<long> onBytes,
                                               HttpResponseMessage response, TimeSpan stallTimeout,
                                               CancellationToken ct, TimeSpan? slowWindow = null,
                                               long minimumBytesPerSecond = 0) {
            // Non-truncating form: more than maxBytes is an error rather than a cut-off.
            return CopyWithStallTimerCore(source, target, maxBytes, onBytes, response,
                                          stallTimeout, ct, slowWindow, minimumBytesPerSecond, false);
        }

        /// <summary>
        /// Copies until end of stream, timing each read. A read pending longer than stallTimeout
        /// fails as stall; when a speed window is given, a finished window whose average rate is
        /// below the floor fails as slow unless maxBytes has been reached. With truncate, it writes
        /// only up to maxBytes and returns; otherwise exceeding maxBytes throws
        /// InvalidDataException.
        /// </summary>
        private static async Task CopyWithStallTimerCore(Stream source, Stream target, long maxBytes, Action<long> onBytes,
                                                         HttpResponseMessage response, TimeSpan stallTimeout,
                                                         CancellationToken ct, TimeSpan? slowWindow,
                                                         long minimumBytesPerSecond, bool truncate) {
            // The body, not the connect: connecting is quick, a stream picked up with 300 MB
            // left that stops talking is what freezes install forever.
            var buffer = new byte[65536];
            // One clock serves both the per-read stall deadline and the speed windows.
            var clock = Stopwatch.StartNew();
            var windowStart = TimeSpan.Zero;
            long total = 0, windowBytes = 0;

            // Acts only once a full window has passed, then either throws or starts a new window.
            // For example, 200000 bytes over 15 seconds is about 13333 bytes per second, below
            // 16384, so the attempt fails reporting 13 KB/s.
            void CheckSpeed() {
                if (!slowWindow.HasValue || clock.Elapsed - windowStart < slowWindow.Value) return;
                double rate = windowBytes / Math.Max(0.001, (clock.Elapsed - windowStart).TotalSeconds);
                if (total < maxBytes && rate < minimumBytesPerSecond)
                    throw new TransientException("slow", string.Format("The connection is too slow ({0:0} KB/s).", rate / 1024));
                windowStart = clock.Elapsed;
                windowBytes = 0;
            }

            while (true) {
                ct.ThrowIfCancellationRequested();
                var read = source.ReadAsync(buffer, 0, buffer.Length, ct);
                // Each read gets its own deadline measured from here, so steady small reads do not
                // trip the stall check however long the whole body takes.
                var readStart = clock.Elapsed;
                int count;
                try {
                    // ReadAsync cannot be cancelled once underway, so Task.WhenAny steps in:
                    // it lets the read go on while the timer is running, and if the timer
                    // wins first the read is abandoned and the attempt is over (disposing
                    // the response closes the socket, so the abandoned read ends too).
                    while (!read.IsCompleted) {
                        CheckSpeed();
                        // Time left before this read counts as stalled.
                        TimeSpan remaining = stallTimeout - (clock.Elapsed - readStart);
                        if (remaining <= TimeSpan.Zero)
                            throw new TransientException("stall", "The connection stalled.");
                        // While bytes are still expected, the wait is cut to the end of the
                        // current speed window, so CheckSpeed runs on time even while a read
                        // hangs. A window already overdue gives the 1 ms minimum wait.
                        if (slowWindow.HasValue && total < maxBytes) {
                            TimeSpan wait = slowWindow.Value - (clock.Elapsed - windowStart);
                            if (wait < remaining) remaining = wait;
                        }
                        // The linked source cancels the delay as soon as WhenAny returns, so no
                        // timer keeps running after the read completes.
                        using (var timer = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                            await Task.WhenAny(read, Task.Delay(remaining > TimeSpan.Zero
                                ? remaining : TimeSpan.FromMilliseconds(1), timer.Token)).ConfigureAwait(false);
                            timer.Cancel();
                        }
                        // WhenAny does not throw, so a caller's cancellation during the wait is
                        // raised here.
                        ct.ThrowIfCancellationRequested();
                    }
                    count = await read.ConfigureAwait(false);
                }
                catch (Exception e) {
                    // Any failure, stall and slow included, disposes the response to close the
                    // connection so the abandoned read finishes. The continuation observes that
                    // read's exception so it does not go unobserved.
                    response.Dispose();
                    read.ContinueWith(t => { var _ = t.Exception; },
                        TaskContinuationOptions.OnlyOnFaulted);
                    // Broken or closed streams become retryable drop failures; stall, slow and
                    // cancellation exceptions are rethrown unchanged.
                    if (e is IOException || e is ObjectDisposedException)
                        throw new TransientException("drop", "The connection dropped.", null, e);
                    throw;
                }
                // A zero-length read is end of stream and ends the copy normally, even short of
                // maxBytes; callers compare lengths themselves.
                if (count == 0) break;
                // With truncate, only the part up to maxBytes is written: at 3000 of 4096 bytes, a
                // 2000-byte read writes 1096 and the copy returns.
                int write = truncate ? (int)Math.Min(count, maxBytes - total) : count;
                total += count;
                // Without truncate, passing maxBytes fails after the counter moves but before the
                // extra bytes are written.
                if (!truncate && total > maxBytes)
                    throw new InvalidDataException("The server sent more data than expected.");
                if (write > 0) await target.WriteAsync(buffer, 0, write, ct).ConfigureAwait(false);
                if (truncate && total >= maxBytes) return;
                // Progress counts every byte read, and the speed check runs after each read as
                // well as while waiting.
                if (onBytes != null) onBytes(count);
                windowBytes += count;
                CheckSpeed();
            }
        }

        /// <summary>
        /// Exposes the shared client, which Dispose closes.
        /// </summary>
        public HttpClient Http { get { return http; } }

        /// <summary>
        /// Disposes only the shared client; fresh-connection clients are disposed by the methods
        /// that create them.
        /// </summary>
        public void Dispose() { http.Dispose(); }
    }

    /// <summary>
    /// Progress snapshot with a text, done and total counts, and a playable flag that starts true.
    /// </summary>
    internal sealed class InstallProgress {
        public string Text;
        public long Done, Total;
        public bool InstalledPlayable = true;
    }

    // Install telemetry.
    internal sealed class InstallStats {
        public const int TimelineSeconds = 10;
        public string Kind;
        public long DownloadedBytes, ReusedBytes, BuildBytes, StoredBytes;
        public int Pieces, Retries, Connections, Rounds;
        public double Seconds, DownloadSeconds, FinishSeconds, VerifySeconds, PeakBytesPerSecond;
        public string Error;

        /// <summary>
        /// Adds one row per transfer retry under a lock on the list; after 64 rows, later retries
        /// only raise TransferRetryDetailsDropped. A row holds the cause, bytes and seconds of the
        /// failed attempt, the chosen wait, a round-trip UTC stamp and the Transfer map when
        /// present. The diagnostic is added only when non-empty.
        /// </summary>
        public void RecordRetry(string key, TransientException failure, double waitSeconds) {
            lock (TransferRetries) {
                if (TransferRetries.Count >= 64) { TransferRetryDetailsDropped++; return; }
                var row = new Dictionary<string, object> {
                    { "key", key }, { "cause", failure.Cause },
                    { "receivedBytes", failure.ReceivedBytes },
                    { "seconds", Math.Round(failure.TransferSeconds, 2) },
                    { "waitSeconds", Math.Round(waitSeconds, 2) },
                    { "utc", DateTime.UtcNow.ToString("o") },
                    { "transfer", failure.Transfer == null ? null : failure.Transfer.ToMap() }
                };
                if (!string.IsNullOrEmpty(failure.Diagnostic)) row["detail"] = failure.Diagnostic;
                TransferRetries.Add(row);
            }
        }

        /// <summary>
        /// Counts every piece-check failure by reason, then stores detail rows, capped at 64, with
        /// expected and actual sizes and SHA-256 values, exception type and HRESULT. Once the cap
        /// is reached, later failures only raise PieceCheckDetailsDropped, so counts stay complete
        /// while details stay bounded.
        /// </summary>
        public void RecordPieceCheck(ChunkRef chunk, PieceCheckFailure failure, string source,
                                     long sourceOffset, int attempt, DownloadResponse transfer = null) {
            int count;
            PieceCheckCounts[failure.Reason] = PieceCheckCounts.TryGetValue(failure.Reason, out count)
                ? count + 1 : 1;
            if (PieceCheckFailures.Count >= 64) {   // details stay bounded
                PieceCheckDetailsDropped++;
                return;
            }
            PieceCheckFailures.Add(new Dictionary<string, object> {
                { "key", chunk.Key }, { "reason", failure.Reason }, { "stage", failure.Stage },
                { "source", source }, { "sourceOffset", sourceOffset }, { "attempt", attempt },
                { "expectedRawBytes", failure.ExpectedRawBytes }, { "actualRawBytes", failure.ActualRawBytes },
                { "expectedSha256", chunk.Hash }, { "actualSha256", failure.ActualSha256 },
                { "exceptionType", failure.ExceptionType }, { "hresult", failure.ErrorCode },
                { "utc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
                { "transfer", transfer == null ? null : transfer.ToMap() }
            });
        }

        /// <summary>
        /// Tallies retry kinds by ordinal name under a lock on the dictionary; a new kind starts at
        /// 1.
        /// </summary>
        public void Count(string kind) {
            lock (RetryKinds) {
                int n;
                RetryKinds[kind] = RetryKinds.TryGetValue(kind, out n) ? n + 1 : 1;
            }
        }

        /// <summary>
        /// Taken in UTC when the stats object is created.
        /// </summary>
        public DateTime StartedAt = DateTime.UtcNow;
        public readonly List<double> Timeline = new List<double>();
        public readonly Dictionary<string, int> RetryKinds = new Dictionary<string, int>(StringComparer.Ordinal);
        public string Result = "running";
        // Bounded history for incident analysis.
        public readonly Dictionary<string, int> PieceCheckCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly List<Dictionary<string, object>> PieceCheckFailures = new List<Dictionary<string, object>>();
        public readonly List<Dictionary<string, object>> TransferRetries = new List<Dictionary<string, object>>();
        /// <summary>
        /// Detail rows skipped once the 64-row caps were reached.
        /// </summary>
        public int PieceCheckDetailsDropped, TransferRetryDetailsDropped;
    }

    // Free space on the folder's own disk.
    internal sealed class InsufficientSpaceException : Exception {
        public InsufficientSpaceException(string message) : base(message) { }
    }
}
