/*
 * Downloads release metadata and patch payloads for one release channel, either from a local file
 * or over HTTP(S), after checking each address against that channel's rules. Network reads go
 * through RetryAsync, which runs each attempt under its own deadline inside an overall deadline.
 * SendHeadersAsync bounds the wait for response headers, and CopyWithProgress bounds the gap
 * between body reads and caps the byte count. Failures become PatchNetworkException values with a
 * category, phase and retry flag, which decide whether another attempt runs and which message
 * FriendlyMessage shows. Progress and a key=value diagnostic trail are raised through callbacks as
 * the transfer runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.Linq;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FensaVio.Patcher.Core
{
    /// <summary>
    /// Owns one HttpClient for its lifetime. Calls on an instance share the Attempts counter and
    /// the Diagnostic subscribers, and Dispose releases the client.
    /// </summary>
    public sealed class PatchSource : IDisposable
    {
        private readonly HttpClient _http;
        private readonly NetworkPolicy _network;
        private readonly string _channel;
        /// <summary>
        /// Receives single-line key=value diagnostics for every response, completed attempt,
        /// failure and retry delay.
        /// </summary>
        public event Action<string> Diagnostic;
        /// <summary>
        /// Copies the delegate into a local first, so a subscriber removed on another thread
        /// between the null check and the call cannot cause a null invocation.
        /// </summary>
        private void Report(string message) { var handler = Diagnostic; if (handler != null) handler(message); }
        /// <summary>
        /// Counts attempts across every retried operation on this instance and is never reset, so
        /// it grows with each network metadata fetch and payload download. Local file reads do not
        /// add to it.
        /// </summary>
        public int Attempts { get; private set; }
        public Uri ManifestUri { get; }

        /// <summary>
        /// The default handler turns off automatic redirects and cookies. A 3xx response therefore
        /// reaches RequireResponse as a non-success status and fails instead of being followed to
        /// an unchecked address.
        /// </summary>
        public PatchSource(string manifestLocation, string channel)
            : this(manifestLocation, channel, new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, new NetworkPolicy())
        {
        }

        internal PatchSource(string manifestLocation, string channel, HttpMessageHandler handler, NetworkPolicy policy)
        {
            _network = policy;
            // The client timeout is infinite because every limit is enforced by the linked
            // cancellation sources in RetryAsync, SendHeadersAsync and CopyWithProgress. A finite
            // value here would cut off long payload transfers regardless of policy.
            _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            _channel = channel;
            Uri uri;
            // A string that is not an absolute URI is treated as a local path and made absolute
            // against the current directory. For example, "manifest.json" becomes a file URI,
            // which then passes validation only on the Staging channel.
            if (!Uri.TryCreate(manifestLocation, UriKind.Absolute, out uri)) uri = new Uri(Path.GetFullPath(manifestLocation));
            ValidateSourceUri(uri, channel);
            ManifestUri = uri;
            // ORs TLS 1.2 into a process-wide setting, keeping any protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        public static void ValidateSourceUri(Uri uri, string channel)
        {
            if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) throw new InvalidDataException("Credentials, query tokens and fragments are forbidden in patch URLs.");
            if (uri.IsFile)
            {
                if (channel != "Staging" || uri.IsUnc) throw new InvalidDataException("Local patch sources are staging-only; UNC is forbidden.");
                return;
            }
            if (uri.Scheme == Uri.UriSchemeHttps && ((channel == "Production") || (channel == "Staging" && uri.IsLoopback))) return;
            if (uri.Scheme == Uri.UriSchemeHttp && string.Equals(channel, "Staging", StringComparison.OrdinalIgnoreCase) && (uri.IsLoopback || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))) return;
            throw new InvalidDataException("Production patching requires HTTPS; staging HTTP is limited to localhost.");
        }

        public async Task<string> FetchManifestAsync(CancellationToken token)
        {
            // Caps manifest reads at 64 MiB. Because the limit is above 16 KiB, FetchTextAsync
            // also gives this fetch the longer MetadataAttempt limit.
            return await FetchTextAsync(64L * 1024 * 1024, token).ConfigureAwait(false);
        }

        public async Task<string> FetchSmallAsync(CancellationToken token)
        {
            // At exactly 16 KiB the limit is not greater than 16 * 1024, so this fetch uses
            // SmallAttempt (90 s by default) and is logged as "pointer".
            return await FetchTextAsync(16 * 1024, token).ConfigureAwait(false);
        }

        private async Task<string> FetchTextAsync(long maximumBytes, CancellationToken token)
        {
            // Local metadata is read once, with no retry and no attempt counting. The file length
            // is checked before reading, so an oversized file is never loaded.
            if (ManifestUri.IsFile)
            {
                if (new FileInfo(ManifestUri.LocalPath).Length > maximumBytes) throw new InvalidDataException("Release metadata exceeds its size limit.");
                return File.ReadAllText(ManifestUri.LocalPath, Encoding.UTF8);
            }
            // Both sizes share MetadataOverall as their total budget; only the per-attempt limit
            // differs.
            var limit = maximumBytes > 16 * 1024 ? _network.MetadataAttempt : _network.SmallAttempt;
            var overall = _network.MetadataOverall;
            Report("Network operation=" + (maximumBytes > 16 * 1024 ? "manifest" : "pointer") + " addressFamily=Windows-default");
            return await RetryAsync<string>(async attemptToken =>
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, ManifestUri))
                using (var response = await SendHeadersAsync(request, attemptToken).ConfigureAwait(false))
                {
                    // RequireResponse runs before the status test, so a retryable HTTP error
                    // becomes a PatchNetworkException and is retried. A non-200 success such as
                    // 204 falls through to the next line and throws InvalidDataException, which
                    // RetryAsync does not catch, so the fetch ends at once.
                    RequireResponse(response);
                    if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("Unexpected metadata response status.");
                    var length = response.Content.Headers.ContentLength;
                    // An advertised length over the limit is rejected before any body is read.
                    // When no length is sent, CopyWithProgress still stops once more than
                    // maximumBytes arrive.
                    if (length.HasValue && length.Value > maximumBytes) throw new InvalidDataException("Release metadata exceeds its size limit.");
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new MemoryStream())
                    {
                        await CopyWithProgress(input, output, 0, maximumBytes, null, attemptToken).ConfigureAwait(false);
                        // A body shorter than its Content-Length counts as a retryable
                        // interruption rather than corrupt data.
                        if (length.HasValue && output.Length != length.Value) throw new PatchNetworkException("Interrupted", "body", true);
                        // The decoder is set to throw on invalid UTF-8 instead of substituting
                        // characters. RetryAsync does not catch that exception, so bad bytes end
                        // the fetch without a retry.
                        return new UTF8Encoding(false, true).GetString(output.ToArray());
                    }
                }
            }, attemptLimit: limit, overallLimit: overall, token: token).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs operation until it succeeds, fails with a non-retryable error, reaches
        /// MaximumAttempts, or exceeds overallLimit. Each attempt gets a token that fires after
        /// attemptLimit or when the overall budget or the caller's token fires. A cancellation is
        /// then attributed by checking the caller's token first, the overall source second and the
        /// attempt deadline last.
        /// </summary>
        private async Task<T> RetryAsync<T>(Func<CancellationToken, Task<T>> operation, TimeSpan attemptLimit, TimeSpan overallLimit, CancellationToken token)
        {
            var watch = Stopwatch.StartNew();
            using (var overall = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                overall.CancelAfter(overallLimit);
                for (int attempt = 1; ; attempt++)
                {
                    // From this method, caller cancellation surfaces as OperationCanceledException
                    // rather than a PatchNetworkException, so callers can tell a user cancel from
                    // a timeout.
                    token.ThrowIfCancellationRequested();
                    if (overall.IsCancellationRequested) throw new PatchNetworkException("OverallTimeout", "overall", false);
                    Attempts++;
                    using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(overall.Token))
                    {
                        deadline.CancelAfter(attemptLimit);
                        PatchNetworkException exception;
                        try
                        {
                            var result = await operation(deadline.Token).ConfigureAwait(false);
                            // A result that arrives after the attempt deadline has fired is
                            // treated as a timeout. The exception is caught below and becomes a
                            // retryable TransferTimeout.
                            deadline.Token.ThrowIfCancellationRequested();
                            Report("Network completed attempt=" + attempt.ToString() + " elapsedMs=" + watch.ElapsedMilliseconds.ToString());
                            return result;
                        }
                        catch (Exception error) when (error is PatchNetworkException || error is OperationCanceledException || error is ObjectDisposedException)
                        {
                            var original = error;
                            // This check must come before the timeout checks because the caller's
                            // token also cancels both linked sources. Without it, a user cancel
                            // would be reported as OverallTimeout.
                            token.ThrowIfCancellationRequested();
                            // An OperationCanceledException or ObjectDisposedException not
                            // explained by any of the three tokens is rethrown unchanged, with no
                            // retry.
                            if (overall.IsCancellationRequested) exception = new PatchNetworkException("OverallTimeout", "overall", false, original);
                            else if (deadline.IsCancellationRequested) exception = new PatchNetworkException("TransferTimeout", "transfer", true, original);
                            else if (original is PatchNetworkException) exception = (PatchNetworkException)original;
                            else throw;
                        }
                        Report(NetworkDiagnostics.Summary(exception, attempt, watch.ElapsedMilliseconds));
                        // With MaximumAttempts at 3, the third failure is thrown even if
                        // retryable. A non-retryable failure such as Certificate or Challenge is
                        // thrown after the first.
                        if (!exception.Retryable || attempt >= _network.MaximumAttempts) throw exception;
                        // The server's Retry-After, already capped by RequireResponse, can only
                        // lengthen the wait. For example, attempt 1 normally waits 1000–1500 ms,
                        // but a 429 with Retry-After of 10 s makes the wait 10 s.
                        var delay = _network.Backoff(attempt); if (exception.RetryAfter > delay) delay = exception.RetryAfter;
                        Report("Network retry delayMs=" + ((long)delay.TotalMilliseconds).ToString());
                        // The wait counts against the overall budget. If the budget runs out
                        // during the delay, the failure is a non-retryable OverallTimeout in phase
                        // "backoff".
                        try { await Task.Delay(delay, overall.Token).ConfigureAwait(false); } catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); throw new PatchNetworkException("OverallTimeout", "backoff", false); }
                    }
                }
            }
        }

        /// <summary>
        /// Returns as soon as the headers arrive, because of ResponseHeadersRead; the body is read
        /// later under the inactivity limit. The Headers limit (45 s by default) covers connecting,
        /// the handshake and the wait for headers.
        /// </summary>
        private async Task<HttpResponseMessage> SendHeadersAsync(HttpRequestMessage request, CancellationToken token)
        {
            using (var headers = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                headers.CancelAfter(_network.Headers);
                try
                {
                    return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headers.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is WebException || ex is IOException || ex is OperationCanceledException || ex is ObjectDisposedException)
                {
                    // When the attempt or caller token has fired, the OperationCanceledException
                    // propagates unchanged so RetryAsync can label it by which source fired.
                    token.ThrowIfCancellationRequested();
                    if (headers.IsCancellationRequested) throw new PatchNetworkException("HeadersTimeout", "connect-or-headers", true, ex);
                    // Other transport exceptions are mapped to Dns, Tls, Certificate or Connection
                    // by walking their inner exceptions.
                    throw NetworkDiagnostics.Classify(ex, "connect-or-headers");
                }
            }
        }

        /// <summary>
        /// Returns only for a 2xx status without a challenge marker; every other response throws.
        /// The response line is logged before any decision, so failures also leave a trace.
        /// </summary>
        private void RequireResponse(HttpResponseMessage response)
        {
            var status = (int)response.StatusCode; var challenge = NetworkDiagnostics.IsChallenge(response);
            Report("Network response http=" + status.ToString() + " ray=" + NetworkDiagnostics.SafeRay(response) + " challenge=" + challenge.ToString());
            if (response.IsSuccessStatusCode && !challenge) return;
            // 408, 425, 429, 500, 502–504 and 520–524 are retryable. Other statuses, such as 403
            // or 404, fail immediately.
            var retryable = status == 408 || status == 425 || status == 429 || status == 500 || status == 502 || status == 503 || status == 504 || (status >= 520 && status <= 524);
            TimeSpan retryAfter = TimeSpan.Zero;
            var retry = response.Headers.RetryAfter;
            // A delta is used as given. A date is converted into the time remaining from now, and
            // a date already past is clamped to zero below.
            if (retry != null)
                retryAfter = retry.Delta ?? (retry.Date.HasValue ? retry.Date.Value - DateTimeOffset.UtcNow : TimeSpan.Zero);
            if (retryAfter < TimeSpan.Zero) retryAfter = TimeSpan.Zero;
            // A server asking for more than MaximumRetryAfter (60 s by default) is not waited for.
            // For example, a 503 with Retry-After 120 fails at once instead of being retried.
            if (retryAfter > _network.MaximumRetryAfter) retryable = false;
            // A challenge is never retryable, even when its status is in the retryable list.
            throw new PatchNetworkException(challenge ? "Challenge" : "Http", "headers", retryable && !challenge, null, status, NetworkDiagnostics.SafeRay(response), retryAfter);
        }

        /// <summary>
        /// Builds the URL of one payload named by a manifest. The manifest is authenticated before
        /// any of its fields are read, and its channel must equal this source's channel.
        /// </summary>
        public Uri ResolvePayload(PatchManifest manifest, string payloadPath)
        {
            ManifestSecurity.Authenticate(manifest);
            if (manifest.Channel != _channel) throw new InvalidDataException("Source channel differs from signed manifest.");
            PathSecurity.NormalizeRelativePath(payloadPath);
            Uri baseUri;
            if (!string.IsNullOrWhiteSpace(manifest.BaseUrl))
            {
                if (!Uri.TryCreate(manifest.BaseUrl.EndsWith("/") ? manifest.BaseUrl : manifest.BaseUrl + "/", UriKind.Absolute, out baseUri)) throw new InvalidDataException("Manifest baseUrl is invalid.");
                // Checked against the manifest's channel, which the check above has already
                // required to equal this source's channel.
                ValidateSourceUri(baseUri, manifest.Channel);
            }
            else baseUri = ManifestUri.IsFile ? new Uri(Path.GetDirectoryName(ManifestUri.LocalPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar) : new Uri(ManifestUri, ".");
            // Backslashes become slashes, and each segment is percent-escaped on its own, so
            // "data\a b.pak" becomes "data/a%20b.pak" while the separators stay literal. Escaping
            // leaves "." and ".." segments as they are.
            var escaped = string.Join("/", payloadPath.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
            var result = new Uri(baseUri, escaped);
            ValidateSourceUri(result, _channel);
            if (!result.AbsoluteUri.StartsWith(baseUri.AbsoluteUri, StringComparison.Ordinal)) throw new InvalidDataException("Payload URL escapes base.");
            return result;
        }


        /// <summary>
        /// Downloads into partialPath, resuming from whatever is already there. File sources copy
        /// once, with no retry. Network sources run TransferAsync under RetryAsync with
        /// PayloadAttempt and PayloadOverall (20 and 60 minutes by default). Each attempt re-reads
        /// the partial file's length, so a retry resumes where the failed attempt stopped.
        /// </summary>
        public async Task DownloadAsync(Uri source, string partialPath, long expectedSize, Action<long, long, double> progress, CancellationToken token)
        {
            ValidateSourceUri(source, _channel);
            PathSecurity.ResolveInsideRoot(Path.GetDirectoryName(partialPath), Path.GetFileName(partialPath));
            if (source.IsFile)
            {
                await TransferAsync(source, partialPath, expectedSize, progress, token).ConfigureAwait(false);
            }
            else
            {
                Report("Network operation=payload addressFamily=Windows-default");
                await RetryAsync<bool>(async attemptToken => { await TransferAsync(source, partialPath, expectedSize, progress, attemptToken).ConfigureAwait(false); return true; }, attemptLimit: _network.PayloadAttempt, overallLimit: _network.PayloadOverall, token: token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Brings partialPath to exactly expectedSize bytes. The existing length decides the start:
        /// a larger file is truncated to zero, an equal one returns at once, and a smaller one
        /// resumes from its length.
        /// </summary>
        private async Task TransferAsync(Uri source, string partialPath, long expectedSize, Action<long, long, double> progress, CancellationToken token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(partialPath));
            var existing = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;
            // File.Create truncates the oversized file to zero bytes so the download restarts from
            // scratch.
            if (existing > expectedSize) { using (File.Create(partialPath)) { } existing = 0; }
            // The existence test matters when expectedSize is 0. An absent file also has length 0,
            // but it still goes on to be created.
            if (existing == expectedSize && File.Exists(partialPath)) return;
            if (source.IsFile)
            {
                using (var input = new FileStream(source.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The local source must match the expected size before any byte is copied.
                    if (input.Length != expectedSize) throw new InvalidDataException("Local payload size differs from signed size.");
                    if (existing > input.Length) { File.Delete(partialPath); existing = 0; }
                    // Seeking to the existing length and appending lets a local copy resume just
                    // like a ranged HTTP request.
                    input.Position = existing;
                    using (var output = new FileStream(partialPath, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                        await CopyWithProgress(input, output, existing, input.Length, progress, token).ConfigureAwait(false);
                }
                return;
            }
            using (var request = new HttpRequestMessage(HttpMethod.Get, source))
            {
                // Requests an open-ended range starting at the first missing byte; for example,
                // 400 bytes already present gives "bytes=400-".
                if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
                using (var response = await SendHeadersAsync(request, token).ConfigureAwait(false))
                {
                    RequireResponse(response);
                    if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.PartialContent) throw new InvalidDataException("Unexpected payload response status.");
                    if (response.StatusCode == HttpStatusCode.PartialContent)
                    {
                        var range = response.Content.Headers.ContentRange;
                        // Only an exact continuation is accepted. With expectedSize 1000 and 400
                        // bytes present, the server must answer "bytes 400-999/1000". Any other
                        // range, or an unknown total, throws InvalidDataException, which is not
                        // retried.
                        if (range == null || range.Unit != "bytes" || range.From != existing || range.To != expectedSize - 1 || range.Length != expectedSize) throw new InvalidDataException("Invalid Content-Range; resume refused.");
                    }
                    // A 200 reply to a range request means the server sent the whole file. The
                    // partial file is therefore deleted and the full body is written from the
                    // start.
                    if (existing > 0 && response.StatusCode != HttpStatusCode.PartialContent) { File.Delete(partialPath); existing = 0; }
                    var remaining = expectedSize - existing;
                    // For example, resuming 400 of 1000 bytes expects a Content-Length of 600,
                    // while a full 200 response must state 1000.
                    if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != remaining) throw new InvalidDataException("Payload Content-Length differs from signed size.");
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new FileStream(partialPath, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                        await CopyWithProgress(input, output, existing, expectedSize, progress, token).ConfigureAwait(false);
                }
            }
            // A stream that ends early leaves the file short. This is reported as a retryable
            // interruption, so RetryAsync starts another attempt that resumes from the new length.
            if (!File.Exists(partialPath) || new FileInfo(partialPath).Length != expectedSize) throw new PatchNetworkException("Interrupted", "body", true);
        }

        /// <summary>
        /// Copies input to output until the stream ends, counting from current toward total. Each
        /// read must complete within the Inactivity limit (30 s by default), and that limit
        /// restarts for every chunk rather than covering the whole transfer.
        /// </summary>
        private async Task CopyWithProgress(Stream input, Stream output, long current, long total, Action<long, long, double> progress, CancellationToken token)
        {
            // Disposing the input when the token fires unblocks a pending read that does not
            // observe cancellation itself.
            using (token.Register(() => input.Dispose()))
            {
                // Reads 128 KiB at a time. start keeps the initial offset so the speed counts only
                // bytes moved in this call, not bytes resumed from disk.
                var buffer = new byte[128 * 1024]; var stopwatch = Stopwatch.StartNew(); long lastProgress = 0, start = current;
                while (true)
                {
                    int read; CancellationToken inactivityToken;
                    // A fresh linked source for each read restarts the inactivity timer after
                    // every successful chunk.
                    using (var idle = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        idle.CancelAfter(_network.Inactivity); inactivityToken = idle.Token;
                        using (inactivityToken.Register(() => input.Dispose()))
                        {
                            // Read failures are ranked: caller or attempt cancellation first, then
                            // the idle timer as a retryable InactivityTimeout, then transport
                            // classification.
                            try { read = await input.ReadAsync(buffer, 0, buffer.Length, idle.Token).ConfigureAwait(false); }
                            catch (Exception exception) when (exception is IOException || exception is OperationCanceledException || exception is ObjectDisposedException || exception is HttpRequestException || exception is WebException) { token.ThrowIfCancellationRequested(); if (idle.IsCancellationRequested) throw new PatchNetworkException("InactivityTimeout", "body", true, exception); throw NetworkDiagnostics.Classify(exception, "body"); }
                            token.ThrowIfCancellationRequested();
                            // Covers the case where the idle timer fired and disposed the stream
                            // but the read still returned normally.
                            if (idle.IsCancellationRequested) throw new PatchNetworkException("InactivityTimeout", "body", true);
                        }
                    }
                    if (read == 0) break;
                    // A read is rejected before any of it is written, so output never passes
                    // total. For example, with total 1000 and current 900, a 128-byte read throws
                    // although only 28 bytes are extra. InvalidDataException is not retried.
                    if (read > total - current) throw new InvalidDataException("Transfer exceeds signed size limit.");
                    await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                    current += read;
                    // Progress is reported at most about every 100 ms, and always when the last
                    // byte of total arrives.
                    if (current != total && stopwatch.ElapsedMilliseconds - lastProgress < 100) continue;
                    // Bytes per second for this call, with elapsed time floored at 0.1 s. For
                    // example, 5 MiB in 2 s gives 2.5 MiB/s, while 64 KiB after 0.02 s is divided
                    // by 0.1 s.
                    var speed = (current - start) / Math.Max(0.1, stopwatch.Elapsed.TotalSeconds);
                    if (progress != null) progress(current, total, speed);
                    lastProgress = stopwatch.ElapsedMilliseconds;
                }
                var file = output as FileStream;
                // For file output, Flush(true) also asks the operating system to write its buffers
                // to disk before the method returns.
                if (file != null) file.Flush(true);
            }
        }
        public void Dispose() { _http.Dispose(); }
    }

    /// <summary>
    /// Category drives FriendlyMessage and Retryable drives RetryAsync. Phase tells where the
    /// failure happened, and StatusCode, RayId and RetryAfter come from the HTTP response when
    /// there was one.
    /// </summary>
    public sealed class PatchNetworkException : IOException
    {
        public string Category { get; }
        public string Phase { get; }
        public bool Retryable { get; }
        public int StatusCode { get; }
        public string RayId { get; }
        public string TransportCode { get; }
        public TimeSpan RetryAfter { get; }
        internal PatchNetworkException(string category, string phase, bool retryable, Exception inner = null, int statusCode = 0, string rayId = "", TimeSpan? retryAfter = null)
            : base("Patch network failure: " + category + " (" + phase + ").", inner)
        { Category = category; Phase = phase; Retryable = retryable; StatusCode = statusCode; RayId = rayId; RetryAfter = retryAfter ?? TimeSpan.Zero; TransportCode = "None";
            // The first SocketException in the inner chain sets TransportCode and stops the walk.
            // A WebException sets it but lets the walk continue, so a deeper SocketException
            // replaces it. With neither present, the code stays "None".
            for (var current = inner; current != null; current = current.InnerException)
            {
                var socket = current as System.Net.Sockets.SocketException; if (socket != null) { TransportCode = "Socket." + socket.SocketErrorCode.ToString(); break; }
                var web = current as WebException; if (web != null) TransportCode = "Web." + web.Status.ToString();
            }
        }
    }
    /// <summary>
    /// The limits are mutable instance fields so each PatchSource can be given its own; the public
    /// constructor uses these defaults.
    /// </summary>
    internal sealed class NetworkPolicy
    {
        /// <summary>
        /// One shared generator, locked in Backoff because Random is not safe for concurrent use.
        /// </summary>
        private static readonly Random Random = new Random();
        internal TimeSpan Headers = TimeSpan.FromSeconds(45), Inactivity = TimeSpan.FromSeconds(30);
        internal TimeSpan SmallAttempt = TimeSpan.FromSeconds(90), MetadataAttempt = TimeSpan.FromMinutes(5), PayloadAttempt = TimeSpan.FromMinutes(20);
        internal TimeSpan MetadataOverall = TimeSpan.FromMinutes(10), PayloadOverall = TimeSpan.FromMinutes(60), MaximumRetryAfter = TimeSpan.FromSeconds(60);
        internal int MaximumAttempts = 3;
        /// <summary>
        /// Doubles from 1 s per attempt, caps at 8 s, and adds 0–500 ms of jitter. Attempt 1 gives
        /// 1000–1500 ms, attempt 2 gives 2000–2500 ms, and attempt 4 and later give 8000–8500 ms.
        /// </summary>
        internal Func<int, TimeSpan> Backoff = attempt => { lock (Random) return TimeSpan.FromMilliseconds(Math.Min(8000, 1000 * (1 << Math.Min(attempt - 1, 3))) + Random.Next(0, 501)); };
    }

    public static class NetworkDiagnostics
    {
        /// <summary>
        /// Returns the outermost PatchNetworkException in the inner-exception chain, or null if
        /// there is none.
        /// </summary>
        public static PatchNetworkException Find(Exception exception)
        {
            for (var current = exception; current != null; current = current.InnerException) { var typed = current as PatchNetworkException; if (typed != null) return typed; }
            return null;
        }

        /// <summary>
        /// Returns null when no PatchNetworkException is in the chain, so callers can show their
        /// own text for other errors.
        /// </summary>
        public static string FriendlyMessage(Exception exception)
        {
            var network = Find(exception); if (network == null) return null;
            switch (network.Category)
            {
                case "Dns": return "The patch hostname could not be resolved after automatic retries. Check your connection or contact support with the launcher log.";
                case "Tls": return "A secure connection to the patch server could not be established after automatic retries. See the launcher log.";
                case "Certificate": return "The patch server certificate could not be verified. Check your PC clock and Windows updates; do not disable certificate verification.";
                case "Challenge": return "The patch service returned a security challenge. Contact support with the request ID in the launcher log; repairing game files will not resolve it.";
                case "Http": return "The patch service returned HTTP " + network.StatusCode.ToString() + ". Please retry later or contact support with the launcher log.";
                case "HeadersTimeout": return "The patch server did not respond in time after automatic retries. This may be a connection or routing problem; see the launcher log.";
                case "InactivityTimeout": return "The patch download stopped receiving data. Automatic retries were exhausted; verified files are preserved. Retry when your connection is stable.";
                case "TransferTimeout":
                case "OverallTimeout": return "The patch download exceeded its time limit. Verified files are preserved. Retry on a stable connection; no repair is required solely for this timeout.";
                // Connection, Interrupted and any other category share this message.
                default: return "The patch connection was interrupted after automatic retries. Your installed files are preserved; retry or contact support with the launcher log.";
            }
        }

        /// <summary>
        /// Returns the first CF-Ray value only if it is 16–32 hex digits, optionally followed by a
        /// dash and three capital letters. Anything else becomes an empty string, so arbitrary
        /// header text never reaches logs or exceptions.
        /// </summary>
        internal static string SafeRay(HttpResponseMessage response)
        {
            IEnumerable<string> values;
            var raw = response.Headers.TryGetValues("CF-Ray", out values) ? values.FirstOrDefault() : "";
            return Regex.IsMatch(raw ?? "", @"\A[0-9a-fA-F]{16,32}(?:-[A-Z]{3})?\z") ? raw : "";
        }

        internal static bool IsChallenge(HttpResponseMessage response)
        {
            IEnumerable<string> values;
            // True when any cf-mitigated value is "challenge" in any letter case; RequireResponse
            // then fails the response even with a 2xx status.
            return response.Headers.TryGetValues("cf-mitigated", out values) && values.Any(v => string.Equals(v, "challenge", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Maps a transport exception to a category. A PatchNetworkException anywhere in the chain
        /// is returned as is, so an already classified failure keeps its category and retry
        /// decision.
        /// </summary>
        internal static PatchNetworkException Classify(Exception exception, string phase)
        {
            var already = Find(exception); if (already != null) return already;
            // This first full pass gives certificate failures precedence. An
            // AuthenticationException or TrustFailure at any depth yields a non-retryable
            // Certificate, even when it sits below another recognized error.
            for (var current = exception; current != null; current = current.InnerException) if (current is AuthenticationException || (current is WebException && ((WebException)current).Status == WebExceptionStatus.TrustFailure)) return new PatchNetworkException("Certificate", phase, false, exception);
            // The second pass stops at the first level it recognizes. A WebException with an
            // unlisted status is passed over, and the walk continues deeper.
            for (var current = exception; current != null; current = current.InnerException)
            {
                var web = current as WebException;
                if (web != null)
                    switch (web.Status)
                    {
                        case WebExceptionStatus.TrustFailure: return new PatchNetworkException("Certificate", phase, false, exception);
                        case WebExceptionStatus.NameResolutionFailure: case WebExceptionStatus.ProxyNameResolutionFailure: return new PatchNetworkException("Dns", phase, true, exception);
                        case WebExceptionStatus.SecureChannelFailure: return new PatchNetworkException("Tls", phase, true, exception);
                        case WebExceptionStatus.ConnectFailure: case WebExceptionStatus.ReceiveFailure: case WebExceptionStatus.SendFailure: case WebExceptionStatus.ConnectionClosed: case WebExceptionStatus.KeepAliveFailure: case WebExceptionStatus.Timeout: return new PatchNetworkException("Connection", phase, true, exception);
                    }
                if (current is AuthenticationException) return new PatchNetworkException("Certificate", phase, false, exception);
                var socket = current as System.Net.Sockets.SocketException;
                // HostNotFound, TryAgain and NoData count as Dns, and every other socket error as
                // Connection; both are retryable.
                if (socket != null) { var code = socket.SocketErrorCode; return new PatchNetworkException(code == System.Net.Sockets.SocketError.HostNotFound || code == System.Net.Sockets.SocketError.TryAgain || code == System.Net.Sockets.SocketError.NoData ? "Dns" : "Connection", phase, true, exception); }
            }
            // Unrecognized failures, such as a bare IOException, default to a retryable
            // Connection.
            return new PatchNetworkException("Connection", phase, true, exception);
        }

        internal static string Summary(PatchNetworkException e, int attempt, long elapsedMilliseconds)
        {
            // Produces one line per failure with fixed keys, written through Report before the
            // retry decision is made.
            return "Network category=" + e.Category + " phase=" + e.Phase + " attempt=" + attempt.ToString() + " elapsedMs=" + elapsedMilliseconds.ToString() + " transport=" + e.TransportCode + " http=" + e.StatusCode.ToString() + " ray=" + e.RayId + " retryable=" + e.Retryable.ToString();
        }
    }
}
