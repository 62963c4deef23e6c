/*
 * Builds and signs release manifests. GenerateTest checks a staging tree against its allow-list,
 * hashes every listed file into a Staging-channel manifest and signs it with the test key.
 * SignProduction and SignTest each set signature metadata, validate the manifest, load a private
 * key through ReadPrivateKey, refuse any key whose public half is not the expected embedded key,
 * sign the canonical payloads and authenticate the result.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FensaVio.Patcher.Core
{
    public static class ReleaseGenerator
    {
        /// <summary>
        /// Create a synthetic staging fixture manifest signed with the test key.
        /// </summary>
        public static PatchManifest GenerateTest(string stagingRoot, string[] concreteClientAllowlist, string version, long sequence, string privateKeyPath)
        {
            // The trailing backslash makes the prefix test match only real descendants: with
            // staging C:\stage, a key at C:\stage2\k.xml is not counted as inside.
            string stagingFull = Path.GetFullPath(stagingRoot).TrimEnd('\\') + "\\";
            if (Path.GetFullPath(privateKeyPath).StartsWith(stagingFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Signing key must be outside staging.");
            // Runs in client mode, so every listed file exists, passes the secret scan, and no
            // unlisted file is present.
            ReleaseValidator.ValidateExactTree(stagingRoot, concreteClientAllowlist);
            PatchPolicy policy = new PatchPolicy();
            PatchManifest manifest = new PatchManifest
            {
                SchemaVersion = 2,
                ReleaseVersion = version,
                ReleaseId = ManifestSecurity.RequiresSignedReleaseIdentity(version) ? "S0-9999" : null,
                Sequence = sequence,
                Channel = "Staging",
                PublishedUtc = DateTimeOffset.UtcNow.ToString("o"),
                ExpiresUtc = DateTimeOffset.UtcNow.AddDays(7).ToString("o"),
                MinimumLauncherVersion = "1.0.0",
                LatestLauncherVersion = "1.0.0",
                MinimumClientVersion = "0.0.0",
                PatchNotes = new PatchNotesInfo { Version = version, Title = "Local fixture", Summary = "Synthetic local test; no game release.", Date = DateTime.UtcNow.ToString("yyyy-MM-dd") },
                Maintenance = new MaintenanceInfo(),
                ServerStatus = new ServerStatusInfo { State = "Unknown", Message = "Local test" },
                Files = new System.Collections.Generic.List<PatchFileEntry>(),
                Delete = new System.Collections.Generic.List<PatchDeleteEntry>(),
                LauncherFiles = new System.Collections.Generic.List<PatchFileEntry>()
            };
            // Sorting makes entry order independent of the order of the allow-list.
            foreach (string relative in concreteClientAllowlist.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                bool selfOwned = SelfUpdateSecurity.IsAllowed(relative);
                // config.ini and neuz.ini are matched case-insensitively and go only to
                // InitialFiles; this check wins over the self-update list.
                bool initialOnly = new[] { "config.ini", "neuz.ini" }.Contains(relative.ToLowerInvariant());
                // Every listed file must be replaceable by the patch policy, owned by the
                // self-updater, or one of the two initial-only files.
                if (!policy.CanReplace(relative) && !selfOwned && !initialOnly) throw new InvalidDataException("Client allowlist contains an unapproved preserved file.");
                string p = PathSecurity.ResolveInsideRoot(stagingRoot, relative);
                long size = new FileInfo(p).Length;
                string hash = HashUtility.Sha256File(p);
                // The payload is the file itself, uncompressed, so payload size and hash equal the
                // file's.
                PatchFileEntry entry = new PatchFileEntry {
                    Path = PathSecurity.NormalizeRelativePath(relative), Size = size, Sha256 = hash,
                    PayloadPath = PathSecurity.NormalizeRelativePath(relative), PayloadSize = size, PayloadSha256 = hash,
                    Compression = "raw", Critical = true, Executable = relative.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) };
                if (initialOnly)
                    manifest.InitialFiles.Add(entry);
                else if (selfOwned)
                    manifest.LauncherFiles.Add(entry);
                else
                    manifest.Files.Add(entry);
            }
            SignTest(manifest, privateKeyPath);
            return manifest;
        }

        public static string ReadPrivateKey(string path)
        {
            byte[] protectedBytes = File.ReadAllBytes(path);
            // A .dpapi suffix means the file is DPAPI-protected for the current user with no
            // entropy; any other file is read as plain key XML.
            byte[] key = path.EndsWith(".dpapi", StringComparison.OrdinalIgnoreCase)
                ? ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser)
                : protectedBytes;
            try { return Encoding.UTF8.GetString(key); }
            finally { Array.Clear(key, 0, key.Length); }
        }

        /// <summary>Production release-manager signing. Only Production manifests are accepted.</summary>
        public static void SignProduction(PatchManifest manifest, string path)
        {
            if (manifest.Channel != "Production") throw new InvalidDataException("Production signing channel mismatch.");
            // Signature metadata is set before validation, and the Value fields are filled only
            // after the key check passes.
            manifest.Signature = new ManifestSignatureInfo { Algorithm = "RSA-SHA256", KeyId = TrustRoots.ProductionKeyId };
            manifest.ReleaseIdentitySignature = ManifestSecurity.RequiresSignedReleaseIdentity(manifest.ReleaseVersion)
                ? new ManifestSignatureInfo { Algorithm = "RSA-SHA256", KeyId = TrustRoots.ProductionKeyId }
                : null;
            ManifestSecurity.Validate(manifest, "Production", true);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // PersistKeyInCsp false keeps the imported key from being stored in a key
                // container.
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(ReadPrivateKey(path));
                // Refuses keys under 3072 bits or whose public XML differs from the embedded
                // production key, so no signature is made with a wrong key.
                if (rsa.KeySize < 3072 || rsa.ToXmlString(false) != TrustRoots.ProductionPublicKey) throw new CryptographicException("Release key mismatch.");
                // SignData on RSACryptoServiceProvider produces a PKCS#1 v1.5 signature over the
                // SHA-256 hash of the UTF-8 canonical payload.
                manifest.Signature.Value = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(ManifestSecurity.CanonicalSigningPayload(manifest)), CryptoConfig.MapNameToOID("SHA256")));
                if (manifest.ReleaseIdentitySignature != null)
                    manifest.ReleaseIdentitySignature.Value = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(ManifestSecurity.CanonicalReleaseIdentityPayload(manifest)), CryptoConfig.MapNameToOID("SHA256")));
            }
            // Runs the finished manifest through ManifestSecurity.Authenticate before the caller
            // gets it back.
            ManifestSecurity.Authenticate(manifest);
        }

        /// <summary>Sign a non-production development manifest.</summary>
        public static void SignTest(PatchManifest manifest, string privateKeyPath)
        {
            // Only Staging manifests are accepted, keeping this path apart from SignProduction.
            if (manifest.Channel != "Staging") throw new InvalidDataException("Development signing tool cannot sign Production manifests.");
            manifest.Signature = new ManifestSignatureInfo { Algorithm = "RSA-SHA256", KeyId = TrustRoots.TestKeyId };
            manifest.ReleaseIdentitySignature = ManifestSecurity.RequiresSignedReleaseIdentity(manifest.ReleaseVersion)
                ? new ManifestSignatureInfo { Algorithm = "RSA-SHA256", KeyId = TrustRoots.TestKeyId }
                : null;
            ManifestSecurity.Validate(manifest, "Staging", true);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(ReadPrivateKey(privateKeyPath));
                // Uses the same size and public-key test as production signing, here against
                // TrustRoots.TestPublicKey.
                if (rsa.KeySize < 3072 || rsa.ToXmlString(false) != TrustRoots.TestPublicKey)
                    throw new CryptographicException("Key does not match embedded TEST trust root.");
                manifest.Signature.Value = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(ManifestSecurity.CanonicalSigningPayload(manifest)), CryptoConfig.MapNameToOID("SHA256")));
                if (manifest.ReleaseIdentitySignature != null)
                    manifest.ReleaseIdentitySignature.Value = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(ManifestSecurity.CanonicalReleaseIdentityPayload(manifest)), CryptoConfig.MapNameToOID("SHA256")));
            }
            ManifestSecurity.Authenticate(manifest);
        }
    }
}
