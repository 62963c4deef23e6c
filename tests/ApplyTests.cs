/*
 * Checks how the patch engine applies changes. It refuses a manifest that fails authentication,
 * expands gzip payloads only to their signed size and hash, and commits and rolls back a batch
 * through SafeTransaction. It also checks which targets each storage folder may commit, recovers
 * from a stopped journal and checks disk space. Each test builds its own TempDir root. In the
 * commit test, three transactions run one after another on one root. Each later batch relies on
 * the rollback before it having restored the old files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FensaVio.Patcher.Core;
using Xunit;

namespace JalnoMex.Tests;

/// <summary>Planning and applying, and the steps behind the signature check called directly.</summary>
public class ApplyTests
{
    [Fact]
    public async Task PlanAndApplyRefuseAnUntrustedManifestAndLeaveTheInstall()
    {
        using var root = new TempDir();
        root.File("Neuz.exe", "old neuz");
        // The snapshot is taken before both calls, so the equality check at the end shows that
        // neither the plan nor the apply changed any file under the root.
        var before = Fixture.Snapshot(root.Path);
        var engine = new PatchEngine(root.Path);
        await Assert.ThrowsAsync<CryptographicException>(() => engine.PlanAsync(Fixture.Manifest(), CancellationToken.None));
        await Assert.ThrowsAsync<CryptographicException>(() => engine.ApplyAsync(Fixture.Manifest(), null, CancellationToken.None));
        Assert.Equal(before, Fixture.Snapshot(root.Path));
    }

    [Fact]
    public async Task StagingExpandsGzipToTheSignedSizeAndHashOnly()
    {
        using var folder = new TempDir();
        var content = new string('z', 5000);
        var partial = folder.File("a.res.partial");
        // Disposing the GZipStream at the end of this block writes the gzip trailer. Reading the
        // file before that would give an incomplete payload.
        using (var gzip = new GZipStream(File.Create(partial), CompressionMode.Compress))
        {
            var bytes = Encoding.UTF8.GetBytes(content);
            gzip.Write(bytes, 0, bytes.Length);
        }
        var payload = File.ReadAllBytes(partial);
        // The payload fields always describe the real compressed file. Only the expanded Size and
        // Sha256 vary between calls, so each failure comes from checking the expanded output.
        PatchFileEntry Entry(long size, string sha) => new PatchFileEntry { Path = "data/a.res", Size = size, Sha256 = sha, PayloadSize = payload.Length, PayloadSha256 = Fixture.Sha(payload), Compression = "gzip" };

        var staged = folder.File("a.res.ready");
        await PatchEngine.StagePayloadAsync(partial, staged, Entry(5000, HashUtility.Sha256Text(content)), CancellationToken.None);
        Assert.Equal(content, File.ReadAllText(staged));

        // Expanding gives 5000 bytes but the entry signs only 4000, so staging must stop with the
        // size message.
        var failure = await Assert.ThrowsAsync<InvalidDataException>(() => PatchEngine.StagePayloadAsync(partial, staged, Entry(4000, HashUtility.Sha256Text(content)), CancellationToken.None));
        Assert.Contains("exceeds signed size", failure.Message);
        // The size is now right but the expected hash belongs to "other", so the size check passes
        // and the hash check fails.
        failure = await Assert.ThrowsAsync<InvalidDataException>(() => PatchEngine.StagePayloadAsync(partial, staged, Entry(5000, HashUtility.Sha256Text("other")), CancellationToken.None));
        Assert.Contains("Staged SHA-256", failure.Message);
    }

    /// <summary>
    /// Seeds one replace (a), one add (b, no existing target) and one delete (c, with no Staged or
    /// NewHash). The old and staged files are written again on each call, so every batch starts
    /// from the same bytes.
    /// </summary>
    static List<SafeChange> Changes(TempDir root, string storage)
    {
        root.File("data/a.res", "old a");
        root.File("data/c.res", "old c");
        root.File(storage + "/staging/a.ready", "new a");
        root.File(storage + "/staging/b.ready", "new b");
        return
        [
            new SafeChange { Target = "data/a.res", Staged = storage + "/staging/a.ready", NewHash = HashUtility.Sha256Text("new a") },
            new SafeChange { Target = "data/b.res", Staged = storage + "/staging/b.ready", NewHash = HashUtility.Sha256Text("new b") },
            new SafeChange { Target = "data/c.res" },
        ];
    }

    [Fact]
    public void CommitReplacesAddsAndDeletesAndRollsBackWhenCompletionFails()
    {
        using var root = new TempDir();
        using (var transaction = new SafeTransaction(root.Path, ".patch"))
            Assert.Throws<IOException>(() => transaction.Commit(Changes(root, ".patch"), null, () => throw new IOException("final check")));
        Assert.Equal("old a", File.ReadAllText(root.File("data/a.res")));
        Assert.False(File.Exists(root.File("data/b.res")));
        Assert.Equal("old c", File.ReadAllText(root.File("data/c.res")));
        // The rollback must leave no interrupted transaction behind for a later recovery to find.
        Assert.False(VerifiedInstallReceipt.HasInterruptedTransaction(root.Path));

        // Staged bytes that change after validation are undone with the rest of the batch.
        using (var transaction = new SafeTransaction(root.Path, ".patch"))
            Assert.Contains("Applied hash mismatch", Assert.Throws<InvalidDataException>(() => transaction.Commit(Changes(root, ".patch"), i => root.File(".patch/staging/b.ready", "bad b"))).Message);
        // The callback rewrote b's staged bytes as "bad b". The applied hash no longer matches,
        // and a's replacement is undone too.
        Assert.Equal("old a", File.ReadAllText(root.File("data/a.res")));
        Assert.False(File.Exists(root.File("data/b.res")));
        Assert.False(VerifiedInstallReceipt.HasInterruptedTransaction(root.Path));

        using (var transaction = new SafeTransaction(root.Path, ".patch"))
            transaction.Commit(Changes(root, ".patch"));
        Assert.Equal("new a", File.ReadAllText(root.File("data/a.res")));
        Assert.Equal("new b", File.ReadAllText(root.File("data/b.res")));
        // c had no staged file, so a successful commit removes it.
        Assert.False(File.Exists(root.File("data/c.res")));
        Assert.False(VerifiedInstallReceipt.HasInterruptedTransaction(root.Path));
    }

    [Fact]
    public void LauncherStorageCommitsOnlySelfUpdateTargets()
    {
        using var root = new TempDir();
        using var transaction = new SafeTransaction(root.Path, ".launcher-update");
        Assert.Throws<InvalidDataException>(() => transaction.Commit(Changes(root, ".launcher-update")));
        Assert.Equal("old a", File.ReadAllText(root.File("data/a.res")));

        root.File("JalnoMexLauncher.exe", "old launcher");
        root.File(".launcher-update/payloads/l.ready", "new launcher");
        // The launcher executable, staged under payloads, is a target this storage folder may
        // commit.
        transaction.Commit([new SafeChange { Target = "JalnoMexLauncher.exe", Staged = ".launcher-update/payloads/l.ready", NewHash = HashUtility.Sha256Text("new launcher") }]);
        Assert.Equal("new launcher", File.ReadAllText(root.File("JalnoMexLauncher.exe")));
    }

    [Fact]
    public async Task RecoveryRollsBackACommittingJournalAndRefusesAProtectedTarget()
    {
        using var root = new TempDir();
        var engine = new PatchEngine(root.Path);
        // An empty root has no journal, so recovery reports that nothing was needed.
        Assert.Equal("NoRecoveryNeeded", await engine.RecoverIncompleteTransactionAsync(CancellationToken.None));

        // A commit that stopped after replacing data/a.res: the backup holds the original bytes.
        root.File("data/a.res", "new a");
        root.File(".patch/backup/t/0.old", "old a");
        var journal = root.File(".patch/transaction.json");
        // Intent and HadOriginal are set, so recovery must copy the backup's old bytes back over
        // the new ones.
        var change = new SafeChange { Target = "data/a.res", Backup = ".patch/backup/t/0.old", HadOriginal = true, OldHash = HashUtility.Sha256Text("old a"), NewHash = HashUtility.Sha256Text("new a"), Intent = true };
        SafeTransaction.WriteJournal(journal, new SafeTransactionState { State = "Committing", Changes = [change] });
        // Recovery restores data/a.res and removes the journal once the rollback is checked.
        Assert.Equal("RecoveryChecked", await engine.RecoverIncompleteTransactionAsync(CancellationToken.None));
        Assert.Equal("old a", File.ReadAllText(root.File("data/a.res")));
        Assert.False(File.Exists(journal));

        // The same journal is pointed at neuz.ini, which the test treats as protected. Recover
        // must refuse it and keep the journal file.
        change.Target = "neuz.ini";
        SafeTransaction.WriteJournal(journal, new SafeTransactionState { State = "Committing", Changes = [change] });
        using (var transaction = new SafeTransaction(root.Path, ".patch"))
            Assert.Throws<InvalidDataException>(() => transaction.Recover());
        Assert.True(File.Exists(journal));
    }

    [Fact]
    public void DiskSpaceCheckRefusesNegativeAndUnavailableRequirements()
    {
        // Needing exactly the available amount passes: 100 of 100.
        PatchEngine.EnsureDiskSpaceAt(Path.GetTempPath(), 100, 100);
        // One byte more than available fails, and the message reports both numbers.
        Assert.Contains("RequiredBytes=101 AvailableBytes=100", Assert.Throws<IOException>(() => PatchEngine.EnsureDiskSpaceAt(Path.GetTempPath(), 101, 100)).Message);
        Assert.Throws<IOException>(() => PatchEngine.EnsureDiskSpaceAt(Path.GetTempPath(), -1, 100));
        // The two-argument form must pass for a one-byte requirement at the temp path.
        PatchEngine.EnsureDiskSpaceAt(Path.GetTempPath(), 1);
    }
}
