/*
 * Checks the manifest and release-pointer security rules. It covers field validation per channel,
 * the canonical signing text, signature trust, and the order of the pointer's checks. It also
 * checks that a direct load without a pointer refuses an untrusted manifest. Fixture.Manifest()
 * passes Production validation but fails signature verification. Tests that need a signature that
 * verifies sign with the test key, and Authenticate still refuses that key as not trusted.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using FensaVio.Patcher.Core;
using Xunit;

namespace JalnoMex.Tests;

public class ManifestTests
{
    [Fact]
    public void ValidateAcceptsACompleteProductionManifestAndRefusesEachBrokenRule()
    {
        // The unchanged manifest must pass, so each failure below comes from its single change.
        ManifestSecurity.Validate(Fixture.Manifest(), "Production");

        // Each action breaks one rule on a fresh manifest. Examples: an expiry one second past 31
        // days after publishing, an expiry already past, and a payload size off by one.
        var broken = new Action<PatchManifest>[]
        {
            m => m.Channel = "Beta",
            m => m.ClientProtocolBuild = "S0-B9",
            m => m.LatestLauncherVersion = "latest",
            m => m.ReleaseId = "S0-0009",
            m => m.ReleaseIdentitySignature = null,
            m => m.ExpiresUtc = DateTimeOffset.Parse(m.PublishedUtc).AddDays(31).AddSeconds(1).ToString("o"),
            m => m.ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("o"),
            m => m.Files.Add(Fixture.Entry("neuz.EXE", "other")),
            m => m.Files[0].PayloadSize++,
            m => m.Delete.Add(new PatchDeleteEntry { Path = "Neuz.exe", Sha256 = m.Files[0].Sha256 }),
            m => m.InitialFiles.Add(Fixture.Entry("data/start.res", "x")),
        };
        foreach (var rule in broken)
        {
            var manifest = Fixture.Manifest();
            rule(manifest);
            Assert.Throws<InvalidDataException>(() => ManifestSecurity.Validate(manifest, "Production"));
        }
        // The same valid manifest fails when checked against the Staging channel.
        Assert.Throws<InvalidDataException>(() => ManifestSecurity.Validate(Fixture.Manifest(), "Staging"));
    }

    [Fact]
    public void CanonicalPayloadIgnoresListOrderAndEscapesSeparators()
    {
        var first = Fixture.Manifest();
        first.Files.Add(Fixture.Entry("data/a.res", "a"));
        var second = Fixture.Manifest();
        second.Files.Insert(0, Fixture.Entry("data/a.res", "a"));
        // The timestamps are copied so that the two manifests differ only in the order of their
        // file list.
        second.PublishedUtc = first.PublishedUtc;
        second.ExpiresUtc = first.ExpiresUtc;
        Assert.Equal(ManifestSecurity.CanonicalSigningPayload(first), ManifestSecurity.CanonicalSigningPayload(second));

        first.PatchNotes.Title = "a|b\\p\nc";
        // Escaping traced: "|" becomes \p, a backslash becomes \\, and a newline becomes \n, so
        // a|b\p⏎c is encoded as a\pb\\p\nc.
        Assert.Contains("notes=0.9.8|2026-12-18|a\\pb\\\\p\\nc|s\n", ManifestSecurity.CanonicalSigningPayload(first));
        // The second title is the already-escaped text. It is escaped again, so its payload must
        // differ, which shows that no two titles share one encoding.
        second.PatchNotes.Title = "a\\pb\\\\p\\nc";
        Assert.NotEqual(ManifestSecurity.CanonicalSigningPayload(first), ManifestSecurity.CanonicalSigningPayload(second));
    }

    [Fact]
    public void AuthenticateRefusesUnsignedUntrustedAndStagingManifests()
    {
        var unsigned = Fixture.Manifest();
        unsigned.Signature = null;
        // Removing the signature is refused even with schema version 1.
        unsigned.SchemaVersion = 1;
        Assert.Throws<CryptographicException>(() => ManifestSecurity.Authenticate(unsigned));

        var failure = Assert.Throws<CryptographicException>(() => ManifestSecurity.Authenticate(Fixture.Manifest()));
        Assert.Contains("verification failed", failure.Message);

        // Signed with the test key, this passes Staging validation, but Authenticate refuses the
        // key as not trusted.
        var staging = Fixture.Manifest(TrustRoots.TestKeyId);
        staging.Channel = "Staging";
        Fixture.Sign(staging);
        ManifestSecurity.Validate(staging, "Staging");
        failure = Assert.Throws<CryptographicException>(() => ManifestSecurity.Authenticate(staging));
        Assert.Contains("not trusted", failure.Message);
    }

    static ReleasePointer Pointer()
    {
        var pointer = new ReleasePointer
        {
            SchemaVersion = 1, Channel = "Production", ReleaseVersion = "0.9.8", ReleaseId = "S0-0008", Sequence = 1,
            ManifestFingerprint = ReleasePointer.Fingerprint(Fixture.Manifest()), ManifestUrl = "https://localhost/manifests/client/season0/current.json",
            PublishedUtc = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("o"), ExpiresUtc = DateTimeOffset.UtcNow.AddDays(1).ToString("o"),
            Signature = new ManifestSignatureInfo { Algorithm = "RSA-SHA256", KeyId = TrustRoots.ProductionKeyId },
            ReleaseIdentitySignature = new ManifestSignatureInfo { Algorithm = "RSA-SHA256", KeyId = TrustRoots.ProductionKeyId }
        };
        // Both signatures are made after every field is set, because each signing payload is built
        // from those fields.
        pointer.Signature.Value = Fixture.SignText(pointer.SigningPayload());
        pointer.ReleaseIdentitySignature.Value = Fixture.SignText(pointer.IdentitySigningPayload());
        return pointer;
    }

    [Fact]
    public void PointerChecksChannelAddressAndWindowBeforeItsSignature()
    {
        var url = "https://localhost/manifests/client/season0/current.json";
        Assert.Throws<InvalidDataException>(() => Pointer().Authenticate("Staging", url));
        Assert.Throws<InvalidDataException>(() => Pointer().Authenticate("Production", "https://localhost/other.json"));
        var stale = Pointer();
        stale.ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("o");
        Assert.Throws<InvalidDataException>(() => stale.Authenticate("Production", url));
        // The channel, address and time-window failures above come out as InvalidDataException.
        // Only a pointer that passes all three reaches the signature check, which raises
        // CryptographicException.
        Assert.Throws<CryptographicException>(() => Pointer().Authenticate("Production", url));
    }

    [Fact]
    public async Task LoadCurrentWithoutPointerFetchesAndRefusesAnUntrustedManifest()
    {
        var manifest = Fixture.Manifest(TrustRoots.TestKeyId);
        manifest.Channel = "Staging";
        var json = ManifestSerializer.Write(Fixture.Sign(manifest));
        using var server = new Loopback(c => Loopback.Send(c, 200, json));
        using var root = new TempDir();

        await Assert.ThrowsAsync<CryptographicException>(() => ReleasePointer.LoadCurrentAsync(
            null, server.Url + "current.json", "Staging", root.Path, new PatchEngine(root.Path), CancellationToken.None));
        // The request is logged with an empty Range value, so a full fetch was made.
        Assert.Contains("/current.json ", server.Requests);
        // After the refusal, no installed.json receipt may be written under .patch.
        Assert.False(File.Exists(Path.Combine(root.Path, ".patch", "installed.json")));
    }
}
