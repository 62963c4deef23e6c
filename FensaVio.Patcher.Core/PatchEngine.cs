/*
 * Turns a signed release manifest into an installed client. FetchAndValidateManifestAsync parses
 * and authenticates the manifest and checks it against the recorded .patch/installed.json so it
 * cannot roll back. PlanAsync has PatchPlanner hash the live files, or TryFastCurrentPlan reuses a
 * saved receipt instead. ApplyAsync first recovers any unfinished transaction. It then stages each
 * stale file under .patch/staging, checks each obsolete file, and passes both to
 * SafeTransaction.Commit, whose callback re-hashes every managed file and writes installed.json.
 * installed.json is the state shared by these methods: rollback checks, delete planning and
 * receipts all read it, and only the commit callback and RememberFullVerification write it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Diagnostics;
using System.Linq;
namespace FensaVio.Patcher.Core;

public sealed class PatchEngine
{
    readonly string root;
    readonly PatchPolicy policy;
    public event Action<PatchProgress>? Progress;
    public event Action<string>? Log;
    /// <summary>
    /// Holds the relative path of every file ApplyAsync staged, in plan order. Nothing in this
    /// class clears it, so an engine used for several applies keeps adding to the same list.
    /// </summary>
    public List<string> DownloadedFiles { get; } = new();
    public PatchEngine(string gameRoot, PatchPolicy? policy = null)
    {
        root = Path.GetFullPath(gameRoot);
        this.policy = policy ?? new PatchPolicy();
        PathSecurity.ResolveInsideRoot(root, ".patch/check");
        Directory.CreateDirectory(root);
    }
    public async Task<PatchManifest> FetchAndValidateManifestAsync(PatchSource source, string channel, bool requireSignature, string? publicKeyXml, CancellationToken token)
    {
        Log?.Invoke("Manifest check started.");
        var manifest = ManifestSerializer.Read<PatchManifest>(await source.FetchManifestAsync(token));
        ManifestSecurity.Validate(manifest, channel, true);
        ManifestSecurity.Authenticate(manifest);
        await LauncherReceiptCompatibility.EnsureAsync(manifest, root, Log, token, ".patch").ConfigureAwait(false);
        CheckRollback(manifest);
        Log?.Invoke($"Authenticated schema {manifest.SchemaVersion} release {manifest.ReleaseVersion} protocol {manifest.ClientProtocolBuild} sequence {manifest.Sequence}.");
        return manifest;
    }
    /// <summary>
    /// Compares an incoming manifest with the recorded installed one. It returns without a check
    /// when nothing is recorded yet, so the first install accepts any sequence.
    /// </summary>
    void CheckRollback(PatchManifest m)
    {
        var existing = PathSecurity.ResolveInsideRoot(root, ".patch/installed.json");
        if (!File.Exists(existing)) return;
        var installed = ManifestSerializer.ReadPatchManifestFile(existing);
        ManifestSecurity.AuthenticateHistorical(installed);
        // Refuses a change of channel, a lower sequence, or an equal sequence with a different
        // signing payload. With installed sequence 12, an incoming 11 throws, and an incoming 12
        // passes only if its canonical payload is identical.
        if (installed.Channel != m.Channel || m.Sequence < installed.Sequence || (m.Sequence == installed.Sequence && ManifestSecurity.CanonicalSigningPayload(installed) != ManifestSecurity.CanonicalSigningPayload(m))) throw new InvalidDataException("Rollback or same-sequence manifest substitution refused.");
    }
    public Task<PatchPlan> PlanAsync(PatchManifest manifest, CancellationToken token)
    {
        ManifestSecurity.Authenticate(manifest);
        CheckRollback(manifest);
        var planner = new PatchPlanner(root, policy);
        // OverallBytes and OverallTotal carry file counts here, not bytes, because ScanProgress
        // reports completed files and the total file count.
        planner.ScanProgress += (done, count, path) => Progress?.Invoke(new PatchProgress { Phase = "Client verification", CurrentFile = path, OverallBytes = done, OverallTotal = count, Message = $"Verifying files {done} of {count}" });
        return planner.BuildAsync(manifest, token);
    }
    public PatchPlan? TryFastCurrentPlan(PatchManifest manifest)
    {
        // Returns null whenever the receipt cannot be used, and the caller must then run a full
        // PlanAsync. On success it reports every file valid without hashing any of them.
        if (!VerifiedInstallReceipt.TryUse(root, manifest))
            return null;
        return new PatchPlan { ValidFiles = manifest.Files.Count, VerifiedPayload = ManifestSecurity.CanonicalSigningPayload(manifest) };
    }
    public void RememberFullVerification(PatchManifest manifest, PatchPlan fullScan)
    {
        // Only a scan of the same signed payload that found every manifest file valid may be
        // recorded, so a partial or stale plan cannot create a receipt.
        if (fullScan is null || !fullScan.IsCurrent || fullScan.ValidFiles != manifest.Files.Count || fullScan.VerifiedPayload != ManifestSecurity.CanonicalSigningPayload(manifest))
            throw new InvalidDataException("A complete signed client scan is required.");
        var existing = PathSecurity.ResolveInsideRoot(root, ".patch/installed.json");
        var sequenceKnown = false;
        if (File.Exists(existing))
        {
            var old = ManifestSerializer.ReadPatchManifestFile(existing);
            ManifestSecurity.AuthenticateHistorical(old);
            // installed.json is rewritten only when it does not already describe this exact
            // channel, sequence and payload; the receipt is saved either way.
            sequenceKnown = old.Channel == manifest.Channel && old.Sequence == manifest.Sequence && ManifestSecurity.CanonicalSigningPayload(old) == ManifestSecurity.CanonicalSigningPayload(manifest);
        }
        if (!sequenceKnown)
            ManifestSerializer.WriteFile(existing, manifest);
        VerifiedInstallReceipt.Save(root, manifest, fullScan);
    }
    public Task<string> RecoverIncompleteTransactionAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Without a transaction journal there is nothing to recover, so no SafeTransaction is
        // created.
        if (!File.Exists(PathSecurity.ResolveInsideRoot(root, ".patch/transaction.json")))
            return Task.FromResult("NoRecoveryNeeded");
        using var transaction = new SafeTransaction(root, ".patch");
        transaction.Recover();
        return Task.FromResult("RecoveryChecked");
    }
    public async Task<PatchPlan> ApplyAsync(PatchManifest manifest, PatchSource? source, CancellationToken token, PatchPlan? precomputedPlan = null, string? preStagedRoot = null)
    {    
        ManifestSecurity.Authenticate(manifest);
        CheckRollback(manifest);
        using var transaction = new SafeTransaction(root, ".patch");
        // Recover runs before planning, so files left half-replaced by an interrupted commit are
        // dealt with before they are hashed.
        transaction.Recover();
        var canonical = ManifestSecurity.CanonicalSigningPayload(manifest);
        // A caller's plan is reused only when it was built from this exact signed payload. A null
        // plan or one from another manifest fails the comparison and triggers a fresh scan.
        var plan = precomputedPlan?.VerifiedPayload == canonical ? precomputedPlan : await PlanAsync(manifest, token);
        var downloadRequired = plan.Download.Sum(f => f.Size);
        // The requirement adds payload bytes, unpacked sizes, backup bytes and a 64 MiB margin.
        // For example, two files of 10 MiB payload and 30 MiB size, replacing 20 MiB on disk, need
        // 20+60+20+64 = 164 MiB. checked turns an overflow into an exception.
        EnsureDiskSpaceAt(root, checked(plan.DownloadBytes + downloadRequired + plan.BackupBytes + 64L * 1024 * 1024));
        EnsureGameNotRunning();
        string transactionDigest;
        // The hex SHA-256 of the canonical payload names the staging folder, so each release
        // stages into its own directory.
        using (var sha = System.Security.Cryptography.SHA256.Create())
            transactionDigest = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(ManifestSecurity.CanonicalSigningPayload(manifest)))).Replace("-", "");
        var changes = new List<SafeChange>();
        long overall = 0;
        foreach (var file in plan.Download)
        {
            token.ThrowIfCancellationRequested();
            var stagedRelative = $".patch/staging/{transactionDigest}/{file.Path}.ready";
            var staged = PathSecurity.ResolveInsideRoot(root, stagedRelative);
            Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
            var partial = PathSecurity.ResolveInsideRoot(root, stagedRelative + ".partial");
            try
            {
                if (preStagedRoot is not null)
                {
                    // Prepared payloads are checked against the final content size and hash, not
                    // the payload hash. The copy is hashed again so the staged file itself is
                    // proven.
                    var pre = PathSecurity.ResolveInsideRoot(preStagedRoot, file.Path + ".ready");
                    if (!File.Exists(pre) || new FileInfo(pre).Length != file.Size || !HashUtility.EqualsHash(HashUtility.Sha256File(pre), file.Sha256))
                        throw new InvalidDataException("Prepared payload SHA-256 mismatch: " + file.Path);
                    File.Copy(pre, staged, true);
                    if (!HashUtility.EqualsHash(HashUtility.Sha256File(staged), file.Sha256))
                        throw new InvalidDataException("Protected staging copy failed SHA-256 verification.");
                }
                else
                {
                    if (source is null) throw new InvalidDataException("A patch source is required without prepared payloads.");
                    // Overall progress is the payload bytes of finished files plus the current
                    // file's bytes, measured against the plan's total payload bytes.
                    await source.DownloadAsync(source.ResolvePayload(manifest, file.PayloadPath), partial, file.PayloadSize, (c, t, s) => Progress?.Invoke(new PatchProgress { Phase = "Downloading", CurrentFile = file.Path, CurrentBytes = c, CurrentTotal = t, OverallBytes = overall + c, OverallTotal = plan.DownloadBytes, BytesPerSecond = s, Message = $"Downloading {file.Path}" }), token);
                    var actual = HashUtility.Sha256File(partial);
                    // A download with a bad hash is deleted before throwing, so it is never
                    // reused.
                    if (!HashUtility.EqualsHash(actual, file.PayloadSha256)) { Log?.Invoke($"Payload hash mismatch: {file.Path} expected {file.PayloadSha256} actual {actual}"); File.Delete(partial); throw new InvalidDataException("Payload SHA-256 mismatch."); }
                    Progress?.Invoke(new PatchProgress { Phase = "Verifying", CurrentFile = file.Path, Message = "Verifying downloaded content..." });
                    await StagePayloadAsync(partial, staged, file, token);
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke($"Download/staging failed: {ex.GetType().Name}; file {file.Path}");
                throw;
            }
            changes.Add(new SafeChange { Target = file.Path, Staged = stagedRelative, NewHash = file.Sha256 });
            DownloadedFiles.Add(file.Path);
            // overall advances by the payload size, the same unit used for DownloadBytes in the
            // progress total.
            overall += file.PayloadSize;
        }
        foreach (var obsolete in plan.Delete)
        {
            var old = PathSecurity.ResolveInsideRoot(root, obsolete.Path);
            // An obsolete file is removed only if it still has the hash the plan saw. A file
            // edited since the scan aborts the whole apply before anything is committed.
            if (!File.Exists(old) || !HashUtility.EqualsHash(HashUtility.Sha256File(old), obsolete.Sha256))
                throw new IOException("Managed obsolete file changed before deletion.");
            changes.Add(new SafeChange { Target = obsolete.Path });
        }
        token.ThrowIfCancellationRequested();
        // The game is checked again just before the commit, because it could have been started
        // while the downloads ran.
        EnsureGameNotRunning();
        ManifestSecurity.Authenticate(manifest);
        Progress?.Invoke(new PatchProgress { Phase = "Committing", Message = "Applying verified files..." });
        Log?.Invoke($"Transaction {transactionDigest} replacing {changes.Count} managed files.");
        // The callback re-hashes every manifest file and confirms every planned deletion is gone.
        // It writes installed.json only after both checks pass.
        transaction.Commit(changes, null, () =>
        {
            Progress?.Invoke(new PatchProgress { Phase = "Final verification", Message = "Verifying installed content..." });
            foreach (var entry in manifest.Files)
            {
                var live = PathSecurity.ResolveInsideRoot(root, entry.Path);
                if (!File.Exists(live) || new FileInfo(live).Length != entry.Size || !HashUtility.EqualsHash(HashUtility.Sha256File(live), entry.Sha256)) throw new IOException("Final required-file validation failed.");
            }
            foreach (var obsolete in plan.Delete)
                if (File.Exists(PathSecurity.ResolveInsideRoot(root, obsolete.Path))) throw new IOException("Final obsolete-file removal failed.");
            ManifestSerializer.WriteFile(PathSecurity.ResolveInsideRoot(root, ".patch/installed.json"), manifest);
        });
        var verified = new PatchPlan { ValidFiles = manifest.Files.Count, VerifiedPayload = canonical };
        // When the commit callback has recorded this manifest, RememberFullVerification finds the
        // sequence already known and only saves the receipt.
        RememberFullVerification(manifest, verified);
        Log?.Invoke("Apply and final full SHA-256 verification completed: " + manifest.ReleaseVersion);
        return verified;
    }
    /// <summary>
    /// Rebuilds the final file from a downloaded payload. The payload hash is checked first, then
    /// the result's size and content hash.
    /// </summary>
    public static async Task StagePayloadAsync(string partial, string staged, PatchFileEntry entry, CancellationToken token)
    {
        PathSecurity.ResolveInsideRoot(Path.GetDirectoryName(staged)!, Path.GetFileName(staged));
        if (!HashUtility.EqualsHash(HashUtility.Sha256File(partial), entry.PayloadSha256)) throw new InvalidDataException("Payload SHA-256 mismatch.");
        // Any old staged file is removed first, because both branches below refuse to overwrite an
        // existing target.
        if (File.Exists(staged)) File.Delete(staged);
        if (entry.Compression == "gzip")
        {
            using var input = new GZipStream(File.OpenRead(partial), CompressionMode.Decompress);
            using var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var buffer = new byte[128 * 1024]; long total = 0;
            // Each read is bounded by the remaining signed size. With Size 1000 and 900 bytes
            // written, a 128-byte read exceeds the remaining 100 and throws before writing.
            while (true) { int count = await input.ReadAsync(buffer, 0, buffer.Length, token); if (count == 0) break; if (count > entry.Size - total) throw new InvalidDataException("Decompression exceeds signed size."); await output.WriteAsync(buffer, 0, count, token); total += count; }
            output.Flush(true);
        }
        else File.Copy(partial, staged, false);
        if (new FileInfo(staged).Length != entry.Size || !HashUtility.EqualsHash(HashUtility.Sha256File(staged), entry.Sha256))
            throw new InvalidDataException("Staged SHA-256 mismatch.");
    }
    /// <summary>
    /// availableOverride replaces the drive query. A negative requirement is refused outright, as
    /// well as one larger than the free space.
    /// </summary>
    public static void EnsureDiskSpaceAt(string targetRoot, long required, long? availableOverride = null)
    {
        var available = availableOverride ?? new DriveInfo(Path.GetPathRoot(Path.GetFullPath(targetRoot))!).AvailableFreeSpace;
        if (required < 0 || available < required)
            throw new IOException($"Not enough disk space for verified staging and backups. RequiredBytes={required} AvailableBytes={available}");
    }
    /// <summary>
    /// Throws on the first running process with the game's name and disposes that process handle.
    /// </summary>
    public void EnsureGameNotRunning() { foreach (var p in Process.GetProcessesByName("Neuz")) using (p) throw new System.IO.IOException("Neuz is running. Close the game before patching."); }
    /// <summary>
    /// The executable path is resolved inside the client root and started without the shell. It
    /// gets a fixed argument, and an environment variable carrying this process's id.
    /// </summary>
    public static System.Diagnostics.ProcessStartInfo CreateNeuzStartInfo(string clientRoot) => new()
    {
        FileName = PathSecurity.ResolveInsideRoot(clientRoot, "Neuz.exe"),
        Arguments = "sunkist",
        WorkingDirectory = Path.GetFullPath(clientRoot),
        UseShellExecute = false,
        EnvironmentVariables = { ["ECLIPSE_LAUNCHER_PID"] = Process.GetCurrentProcess().Id.ToString() }
    };
}

/// <summary>
/// Sorts manifest files into already-valid files and files to download, and picks which requested
/// deletions are allowed, while totalling the bytes needed for download and backup.
/// </summary>
public sealed class PatchPlanner(string gameRoot, PatchPolicy policy)
{
    readonly string _gameRoot = Path.GetFullPath(gameRoot);
    public event Action<int, int, string>? ScanProgress;
    public async Task<PatchPlan> BuildAsync(PatchManifest manifest, CancellationToken token)
    {
        ManifestSecurity.Authenticate(manifest);
        var plan = new PatchPlan { VerifiedPayload = ManifestSecurity.CanonicalSigningPayload(manifest) };
        int completed = 0;
        var sync = new object();
        // At most six files are hashed at once. The shared plan and counter change only under
        // sync.
        using var slots = new SemaphoreSlim(6);
        await Task.WhenAll(manifest.Files.Select(async entry =>
        {
            await slots.WaitAsync(token).ConfigureAwait(false);
            try
            {
                token.ThrowIfCancellationRequested();
                if (!policy.CanReplace(entry.Path)) throw new InvalidDataException("Manifest attempts to manage a protected file: " + entry.Path);
                var live = PathSecurity.ResolveInsideRoot(_gameRoot, entry.Path);
                // A file counts as valid only when it exists, has the signed length and has the
                // signed hash. The length check skips hashing when sizes differ.
                bool valid = File.Exists(live) && new FileInfo(live).Length == entry.Size && HashUtility.EqualsHash(await HashUtility.Sha256FileAsync(live, token).ConfigureAwait(false), entry.Sha256);
                lock (sync)
                {
                    if (valid) plan.ValidFiles++;
                    else { plan.Download.Add(entry); plan.DownloadBytes = checked(plan.DownloadBytes + entry.PayloadSize); if (File.Exists(live)) plan.BackupBytes = checked(plan.BackupBytes + new FileInfo(live).Length); }
                    completed++;
                    if (completed % 100 == 0 || completed == manifest.Files.Count) ScanProgress?.Invoke(completed, manifest.Files.Count, entry.Path);
                }
            }
            finally { slots.Release(); }
        })).ConfigureAwait(false);
        // Files finish in no fixed order, so the download list is sorted case-insensitively to
        // make staging order repeatable.
        plan.Download = plan.Download.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var entry in manifest.Delete)
        {
            if (!policy.CanDelete(entry.Path)) throw new InvalidDataException("Manifest delete is not allowed by local policy: " + entry.Path);
            var live = PathSecurity.ResolveInsideRoot(_gameRoot, entry.Path);
            // A delete entry is planned only when the file exists, the authenticated installed
            // manifest listed the same path with the same hash, and the live file still has that
            // hash. With no installed.json, nothing is deleted.
            if (File.Exists(live))
            {
                var old = PathSecurity.ResolveInsideRoot(_gameRoot, ".patch/installed.json");
                if (File.Exists(old))
                {
                    var installed = ManifestSerializer.ReadPatchManifestFile(old);
                    ManifestSecurity.AuthenticateHistorical(installed);
                    if (installed.Files.Any(f => string.Equals(f.Path, entry.Path, StringComparison.OrdinalIgnoreCase) && HashUtility.EqualsHash(f.Sha256, entry.Sha256)) && HashUtility.EqualsHash(HashUtility.Sha256File(live), entry.Sha256)) { plan.Delete.Add(entry); plan.BackupBytes += new FileInfo(live).Length; }
                }
            }
        }
        return plan;
    }
}
