/*
 * Shared helpers for the tests. TempDir gives each test a disposable folder and can point
 * LOCALAPPDATA at it, and Loopback serves HTTP on a free local port through a caller's handler.
 * Fixture builds file entries and manifests signed with a throwaway RSA key, copies the built
 * updater, runs it under Mono and snapshots folders by hash. LOCALAPPDATA is process-wide, so
 * parallel test execution is turned off for the whole assembly to keep one test's redirect out of
 * another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using FensaVio.Patcher.Core;
using Xunit;

// Some tests point LOCALAPPDATA, which is process-wide, at their own folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalnoMex.Tests;

/// <summary>
/// A temporary folder, removed on Dispose. As local application data it stands in LOCALAPPDATA
/// until then.
/// </summary>
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// A fresh GUID in N format keeps folders from different tests and runs from colliding.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jalnomex-" + Guid.NewGuid().ToString("N"));
    readonly bool localAppData;
    /// <summary>
    /// Read in the field initializer, before the constructor may change the variable, so Dispose
    /// can restore the value that was there first.
    /// </summary>
    readonly string previous = Environment.GetEnvironmentVariable("LOCALAPPDATA");
    public TempDir(bool localAppData = false)
    {
        Directory.CreateDirectory(Path);
        this.localAppData = localAppData;
        if (localAppData) Environment.SetEnvironmentVariable("LOCALAPPDATA", Path);
    }
    /// <summary>
    /// Parent folders are created and text is written only when given, so a null text just returns
    /// the full path for the caller to write or copy to; a path ending in a slash creates that
    /// folder itself.
    /// </summary>
    public string File(string relative, string text = null)
    {
        var full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
        if (text != null) System.IO.File.WriteAllText(full, text);
        return full;
    }
    public void Dispose()
    {
        // LOCALAPPDATA is restored before the delete, and a failed delete is swallowed so cleanup
        // cannot fail a test.
        if (localAppData) Environment.SetEnvironmentVariable("LOCALAPPDATA", previous);
        try { Directory.Delete(Path, true); } catch { }
    }
}

/// <summary>An HTTP server on this machine's loopback address that answers each request with a handler.</summary>
internal sealed class Loopback : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    public string Url { get; }
    public List<string> Requests { get; } = new();
    public Loopback(Action<HttpListenerContext> handle)
    {
        // Binding a TCP listener to port 0 lets the system choose a free port; the listener is
        // stopped again so HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        // The accept loop runs in the background and handles one request at a time; once Close
        // makes GetContextAsync throw, the loop returns.
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                // Each request is recorded as its path, a space and its Range header, which is
                // empty when absent; the lock guards the public list that tests read from their
                // own thread.
                lock (Requests) Requests.Add(context.Request.Url.AbsolutePath + " " + context.Request.Headers["Range"]);
                // A handler exception is swallowed and the response is still closed, so one
                // failing handler does not stop later requests.
                try { handle(context); } catch { }
                try { context.Response.Close(); } catch { }
            }
        });
    }
    public static void Send(HttpListenerContext context, int status, string body, bool chunked = false)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        // The body is sent either chunked or with a fixed Content-Length, never both.
        if (chunked) context.Response.SendChunked = true; else context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }
    public void Dispose() { try { listener.Close(); } catch { } }
}

internal static class Fixture
{
    /// <summary>The folder holding the built programs and the core library.</summary>
    public static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>A throwaway 3072-bit key: nothing it signs is trusted.</summary>
    public static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(3072) { PersistKeyInCsp = false };

    /// <summary>
    /// Uppercase hex with the dashes that BitConverter inserts removed.
    /// </summary>
    public static string Sha(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }

    public static PatchFileEntry Entry(string path, string content)
    {
        // With raw compression the payload is the file content itself, so the same UTF-8 byte
        // count and text hash fill both the file and payload fields.
        long size = Encoding.UTF8.GetByteCount(content);
        return new PatchFileEntry { Path = path, Size = size, Sha256 = HashUtility.Sha256Text(content), PayloadPath = path, PayloadSize = size, PayloadSha256 = HashUtility.Sha256Text(content), Compression = "raw" };
    }

    /// <summary>A complete Production manifest that passes Validate, signed by the throwaway key.</summary>
    public static PatchManifest Manifest(string keyId = TrustRoots.ProductionKeyId)
    {
        // Published a minute ago and expiring in seven days so it is fresh when the test runs; the
        // key id defaults to the production id, but the signature comes from the throwaway key.
        var manifest = new PatchManifest
        {
            SchemaVersion = 2, ReleaseVersion = "0.9.8", ReleaseId = "S0-0008", Channel = "Production", Sequence = 1,
            PublishedUtc = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("o"), ExpiresUtc = DateTimeOffset.UtcNow.AddDays(7).ToString("o"),
            MinimumLauncherVersion = "1.0.0", LatestLauncherVersion = "1.0.0", MinimumClientVersion = "S0-B8", ClientProtocolBuild = "S0-B8",
            PatchNotes = new PatchNotesInfo { Version = "0.9.8", Title = "t", Summary = "s", Date = "2026-12-18" },
            Maintenance = new MaintenanceInfo(), ServerStatus = new ServerStatusInfo { State = "Online", Message = "" },
            Files = [Entry("Neuz.exe", "neuz")], Delete = [], LauncherFiles = [],
            Signature = new ManifestSignatureInfo { Algorithm = "RSA-SHA256", KeyId = keyId },
            ReleaseIdentitySignature = new ManifestSignatureInfo { Algorithm = "RSA-SHA256", KeyId = keyId }
        };
        // Signing comes last, after every field is set, because the signed payloads are built from
        // the manifest's contents.
        return Sign(manifest);
    }

    public static PatchManifest Sign(PatchManifest manifest)
    {
        // Both signatures cover canonical text built from the manifest, so a manifest changed
        // after this call must be signed again, as UpdaterTests does after adding a launcher file.
        manifest.Signature.Value = SignText(ManifestSecurity.CanonicalSigningPayload(manifest));
        if (manifest.ReleaseIdentitySignature != null)
            manifest.ReleaseIdentitySignature.Value = SignText(ManifestSecurity.CanonicalReleaseIdentityPayload(manifest));
        return manifest;
    }

    /// <summary>
    /// SHA-256 signature from the throwaway key over the UTF-8 text, returned as Base64.
    /// </summary>
    public static string SignText(string text) => Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(text), CryptoConfig.MapNameToOID("SHA256")));

    /// <summary>Copies the built updater and the core library into a folder.</summary>
    public static string CopyUpdater(string folder)
    {
        Directory.CreateDirectory(folder);
        foreach (var name in new[] { "JalnoMexUpdater.exe", "FensaVio.Patcher.Core.dll" })
            System.IO.File.Copy(System.IO.Path.Combine(Built, name), System.IO.Path.Combine(folder, name), true);
        return System.IO.Path.Combine(folder, "JalnoMexUpdater.exe");
    }

    /// <summary>
    /// Runs a built exe under Mono with no display, so that no message box can open; returns its
    /// exit code. What it prints is read and dropped, so a full pipe cannot stall it.
    /// </summary>
    public static int Run(string exe, IDictionary<string, string> environment, params string[] args)
    {
        // Every argument, the exe included, is wrapped in double quotes so a path with spaces
        // stays one argument.
        var start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // With DISPLAY removed, the run has no display, so no window or dialog can wait for input.
        start.EnvironmentVariables.Remove("DISPLAY");
        foreach (var pair in environment ?? new Dictionary<string, string>()) start.EnvironmentVariables[pair.Key] = pair.Value;
        using var process = Process.Start(start);
        // The reads are started and not awaited; they keep draining both pipes while the process
        // runs.
        process.StandardOutput.ReadToEndAsync();
        process.StandardError.ReadToEndAsync();
        // After two minutes the process is killed and a TimeoutException naming the exe ends the
        // test.
        if (!process.WaitForExit(120_000)) { process.Kill(); throw new TimeoutException(exe); }
        return process.ExitCode;
    }

    /// <summary>Each file below a folder with its bytes' hash, to show that nothing changed.</summary>
    public static Dictionary<string, string> Snapshot(string folder) =>
        Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith("updater-error.log") && !f.EndsWith("operation.lock"))
            .ToDictionary(f => f, f => Sha(System.IO.File.ReadAllBytes(f)));
}
