/*
 * Runs PatchSource on the Staging channel against a loopback HTTP server. The tests check manifest
 * fetches and retries, resumed downloads, size limits, source address rules and friendly error
 * messages. Each test starts its own server and passes a handler that routes by request path or
 * Range header. The server records each request as the path and its Range value, and the tests
 * check that record. Retries use a 10 ms backoff so the retry test finishes quickly.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FensaVio.Patcher.Core;
using Xunit;

namespace JalnoMex.Tests;

/// <summary>PatchSource on the Staging channel against a loopback server.</summary>
public class DownloadTests
{
    /// <summary>
    /// Redirects and cookies are off in the handler. The fixed 10 ms backoff keeps the retry
    /// between attempts short.
    /// </summary>
    static PatchSource Source(string url) => new PatchSource(url, "Staging",
        new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false },
        new NetworkPolicy { Backoff = _ => TimeSpan.FromMilliseconds(10) });

    [Fact]
    public async Task ManifestFetchReturnsTheServedTextAndRetriesOnlyRetryableStatuses()
    {
        // Counts hits on busy.json. Interlocked is used because the server callback may run on
        // another thread.
        int calls = 0;
        using var server = new Loopback(c =>
        {
            // missing.json always gets 404, busy.json gets 503 only on its first hit, and every
            // other path gets the manifest text.
            if (c.Request.Url.AbsolutePath == "/missing.json") Loopback.Send(c, 404, "no");
            else if (c.Request.Url.AbsolutePath == "/busy.json" && Interlocked.Increment(ref calls) == 1) Loopback.Send(c, 503, "busy");
            else Loopback.Send(c, 200, "{\"release\":\"0.9.8\"}");
        });

        using (var source = Source(server.Url + "manifest.json"))
            Assert.Equal("{\"release\":\"0.9.8\"}", await source.FetchManifestAsync(CancellationToken.None));

        using (var source = Source(server.Url + "busy.json"))
        {
            Assert.Equal("{\"release\":\"0.9.8\"}", await source.FetchManifestAsync(CancellationToken.None));
            // Two attempts: the first gets 503 and is retried, and the second succeeds.
            Assert.Equal(2, source.Attempts);
        }

        using (var source = Source(server.Url + "missing.json"))
        {
            var failure = await Assert.ThrowsAsync<PatchNetworkException>(() => source.FetchManifestAsync(CancellationToken.None));
            Assert.Equal("Http", failure.Category);
            Assert.Equal(404, failure.StatusCode);
            // A 404 is not retried, so only one attempt is made and the failure is reported under
            // the Http category.
            Assert.Equal(1, source.Attempts);
        }
    }

    [Fact]
    public async Task DownloadResumesWithARangeAndAcceptsOnlyTheExactContinuation()
    {
        const string payload = "0123456789";
        string contentRange = "bytes 4-9/10";
        using var server = new Loopback(c =>
        {
            if (c.Request.Headers["Range"] == "bytes=4-")
            {
                c.Response.AddHeader("Content-Range", contentRange);
                Loopback.Send(c, 206, payload.Substring(4));
            }
            else Loopback.Send(c, 200, payload);
        });
        using var folder = new TempDir();
        // The partial file already holds 4 of the 10 bytes, so the resume must ask for "bytes=4-".
        var partial = folder.File("payload.partial", "0123");
        using var source = Source(server.Url + "payload.bin");

        await source.DownloadAsync(new Uri(server.Url + "payload.bin"), partial, 10, null, CancellationToken.None);
        Assert.Equal(payload, File.ReadAllText(partial));
        Assert.Contains("/payload.bin bytes=4-", server.Requests);

        // The total in the Content-Range now says 11 while the signed size is 10. The continuation
        // no longer matches exactly and must be refused.
        contentRange = "bytes 4-9/11";
        // The first download completed the file, so it is cut back to 4 bytes to force another
        // resume.
        File.WriteAllText(partial, "0123");
        await Assert.ThrowsAsync<InvalidDataException>(() => source.DownloadAsync(new Uri(server.Url + "payload.bin"), partial, 10, null, CancellationToken.None));
    }

    [Fact]
    public async Task DownloadRefusesABodyLongerThanTheSignedSize()
    {
        // A chunked body has no Content-Length, so the 200000-byte limit has to be applied to the
        // bytes actually received.
        using var server = new Loopback(c => Loopback.Send(c, 200, new string('x', 300_000), chunked: true));
        using var folder = new TempDir();
        using var source = Source(server.Url + "payload.bin");
        var failure = await Assert.ThrowsAsync<InvalidDataException>(() =>
            source.DownloadAsync(new Uri(server.Url + "payload.bin"), folder.File("payload.partial"), 200_000, null, CancellationToken.None));
        Assert.Contains("exceeds signed size", failure.Message);
    }

    [Fact]
    public void SourceAddressesFollowTheChannelRules()
    {
        // Accepted: https for Production, and for Staging only localhost, loopback IP or file
        // addresses.
        PatchSource.ValidateSourceUri(new Uri("https://cdn.example/m.json"), "Production");
        PatchSource.ValidateSourceUri(new Uri("http://localhost:8080/m.json"), "Staging");
        PatchSource.ValidateSourceUri(new Uri("https://127.0.0.1/m.json"), "Staging");
        PatchSource.ValidateSourceUri(new Uri("file:///srv/m.json"), "Staging");
        // Refused: plain http in Production (even localhost), non-local hosts in Staging, file in
        // Production, and any query, user info or fragment.
        foreach (var (uri, channel) in new[] {
            ("http://cdn.example/m.json", "Production"), ("http://localhost/m.json", "Production"),
            ("https://cdn.example/m.json", "Staging"), ("http://cdn.example/m.json", "Staging"),
            ("file:///srv/m.json", "Production"), ("https://cdn.example/m.json?token=1", "Production"),
            ("https://user:pw@cdn.example/m.json", "Production"), ("https://cdn.example/m.json#x", "Production") })
            Assert.Throws<InvalidDataException>(() => PatchSource.ValidateSourceUri(new Uri(uri), channel));
    }

    [Fact]
    public void FriendlyMessageFollowsTheNetworkCategory()
    {
        // An exception that is not network-related gives no friendly message.
        Assert.Null(NetworkDiagnostics.FriendlyMessage(new IOException("disk")));
        // The PatchNetworkException is found as the inner exception, and its 503 status appears in
        // the text.
        Assert.Contains("HTTP 503", NetworkDiagnostics.FriendlyMessage(new InvalidOperationException("x", new PatchNetworkException("Http", "headers", true, null, 503))));
        Assert.Contains("hostname", NetworkDiagnostics.FriendlyMessage(new PatchNetworkException("Dns", "connect-or-headers", true)));
        Assert.Contains("certificate", NetworkDiagnostics.FriendlyMessage(new PatchNetworkException("Certificate", "connect-or-headers", false)));
        Assert.Contains("time limit", NetworkDiagnostics.FriendlyMessage(new PatchNetworkException("OverallTimeout", "overall", false)));
        Assert.Contains("interrupted", NetworkDiagnostics.FriendlyMessage(new PatchNetworkException("Interrupted", "body", true)));
    }
}
