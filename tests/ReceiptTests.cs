/*
 * Tests that the verified-install receipt and the play gates accept nothing signed by the
 * throwaway fixture key. With such a manifest the receipt is not used, the engine gives no fast
 * plan, the compatibility step throws and leaves every file as it was, and the gates refuse play.
 * Other cases check that a transaction journal is reported as interrupted and blocks the receipt,
 * and that a lower-case online status allows play while maintenance or null does not.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using FensaVio.Patcher.Core;
using Xunit;

namespace JalnoMex.Tests;

/// <summary>The verified-install receipt and the play gates.</summary>
public class ReceiptTests
{
    [Fact]
    public void ReceiptIsNotUsedForAnUntrustedManifestNorDuringATransaction()
    {
        using var user = new TempDir(localAppData: true);
        using var root = new TempDir();
        var manifest = Fixture.Manifest();
        root.File("Neuz.exe", "neuz");
        // The receipt holds the same manifest that is passed in, but it is signed by the throwaway
        // key, so TryUse returns false and the engine gives no fast plan.
        ManifestSerializer.WriteFile(root.File(".patch/installed.json"), manifest);
        Assert.False(VerifiedInstallReceipt.TryUse(root.Path, manifest));
        Assert.Null(new PatchEngine(root.Path).TryFastCurrentPlan(manifest));

        // Any file at this journal path is enough for HasInterruptedTransaction to report an
        // interrupted transaction.
        root.File(".launcher-update/transaction.json", "\"journal\"");
        Assert.True(VerifiedInstallReceipt.HasInterruptedTransaction(root.Path));
        Assert.False(VerifiedInstallReceipt.TryUse(root.Path, manifest));
    }

    [Fact]
    public async Task ReceiptCompatibilityRefusesAnUntrustedManifest()
    {
        using var root = new TempDir();
        ManifestSerializer.WriteFile(root.File(".launcher-update/installed.json"), Fixture.Manifest());
        // Comparing snapshots taken before and after shows that the refused manifest left every
        // file untouched.
        var before = Fixture.Snapshot(root.Path);
        await Assert.ThrowsAsync<CryptographicException>(() => LauncherReceiptCompatibility.EnsureAsync(Fixture.Manifest(), root.Path, null, CancellationToken.None));
        Assert.Equal(before, Fixture.Snapshot(root.Path));
    }

    [Fact]
    public void GatesDenyPlayWithoutATrustedManifestOrAnOnlineServer()
    {
        var launcher = new Version(1, 0, 0);
        // A null manifest gives the "not verified" reason.
        Assert.Equal("Patch status has not been verified.", LauncherGate.Evaluate(null, new PatchPlan(), launcher, false).Reason);
        var untrusted = LauncherGate.Evaluate(Fixture.Manifest(), new PatchPlan(), launcher, false);
        Assert.False(untrusted.CanPlay);
        Assert.Equal("Manifest authenticity or freshness failed.", untrusted.Reason);
        Assert.Throws<CryptographicException>(() => LauncherGate.RequiresLauncherUpdate(Fixture.Manifest(), launcher, false));

        // A lower-case online status allows play, while maintenance and a null status deny it.
        Assert.True(PublicStatusGate.AllowsPlay("online"));
        Assert.False(PublicStatusGate.AllowsPlay("MAINTENANCE"));
        Assert.False(PublicStatusGate.AllowsPlay(null));
    }
}
