/*
 * Brings an old install receipt up to date when it has no release identity but its version needs
 * one. The receipt is replaced by a manifest whose signature and canonical signing payload match
 * it exactly, after the original bytes are kept under legacy/ and named by their SHA-256.
 * EnsureAsync first offers the authenticated current manifest as that proof. Otherwise it builds
 * the URL of a historical manifest on the production source, fetches it and tries again.
 * ReceiptPath limits every read and write to two receipt folders inside the launcher root.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace FensaVio.Patcher.Core {
    public static class LauncherReceiptCompatibility {
        /// <summary>
        /// Returns true only for a receipt with neither a release id nor an identity signature, and
        /// whose version needs a signed identity. Every other receipt is authenticated as
        /// historical here, so an invalid one throws instead of returning false.
        /// </summary>
        private static bool NeedsProof(PatchManifest prior) {
            if (prior == null) throw new InvalidDataException("Launcher receipt is missing.");
            if (!string.IsNullOrEmpty(prior.ReleaseId) || prior.ReleaseIdentitySignature != null) {
                ManifestSecurity.AuthenticateHistorical(prior);
                return false;
            }
            if (!ManifestSecurity.RequiresSignedReleaseIdentity(prior.ReleaseVersion)) {
                ManifestSecurity.AuthenticateHistorical(prior);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A match needs both signatures present, with the same algorithm, key id and value, and
        /// canonical signing payloads that are equal as strings. If either signature is missing the
        /// result is false.
        /// </summary>
        private static bool SameSignedContent(PatchManifest prior, PatchManifest proof) {
            return prior.Signature != null && proof.Signature != null
                && prior.Signature.Algorithm == proof.Signature.Algorithm
                && prior.Signature.KeyId == proof.Signature.KeyId
                && prior.Signature.Value == proof.Signature.Value
                && ManifestSecurity.CanonicalSigningPayload(prior) == ManifestSecurity.CanonicalSigningPayload(proof);
        }

        private static string ReceiptPath(string root, string folder) {
            // Only these two folder names pass, so the result is always installed.json in .patch
            // or .launcher-update under the root, after the containment and reparse checks.
            if (folder != ".patch" && folder != ".launcher-update") throw new InvalidDataException("Unapproved installation receipt scope.");
            return PathSecurity.ResolveInsideRoot(root, folder + "/installed.json");
        }

        internal static bool RestoreFromProof(string launcherRoot, PatchManifest proof, string folder = ".launcher-update") {
            // The proof is authenticated before the disk is touched, so an unauthenticated proof
            // throws rather than returning false.
            ManifestSecurity.AuthenticateHistorical(proof);
            string path = ReceiptPath(launcherRoot, folder);
            if (!File.Exists(path)) return false;
            using (SafeTransaction transaction = new SafeTransaction(launcherRoot, folder)) {
                // A transaction.json in this folder marks an unfinished transaction, and the
                // receipt is not rewritten until it has been recovered.
                if (File.Exists(PathSecurity.ResolveInsideRoot(launcherRoot, folder + "/transaction.json"))) {
                    throw new IOException("Complete existing launcher transaction recovery before receipt compatibility restoration.");
                }
                PatchManifest prior = ManifestSerializer.ReadPatchManifestFile(path);
                // Receipts that already carry an identity, or whose version does not need one, are
                // left as they are.
                if (!NeedsProof(prior)) return false;
                if (!SameSignedContent(prior, proof)) return false;
                byte[] original = File.ReadAllBytes(path);
                string digest;
                // The digest is 64 uppercase hex characters with the dashes removed, and it names
                // the preserved copy.
                using (SHA256 sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(original)).Replace("-", "");
                string preserved = PathSecurity.ResolveInsideRoot(launcherRoot, folder + "/legacy/" + digest + ".json");
                Directory.CreateDirectory(Path.GetDirectoryName(preserved));
                // A copy with this digest name from an earlier run is reused only if its hash
                // still matches. Otherwise the restore stops before the receipt is overwritten.
                if (File.Exists(preserved)) {
                    if (!HashUtility.EqualsHash(HashUtility.Sha256File(preserved), digest)) throw new IOException("Preserved launcher receipt differs.");
                } else {
                    // CreateNew fails if the file has appeared in the meantime, and Flush(true)
                    // forces the bytes to disk before the receipt is replaced.
                    using (FileStream stream = new FileStream(preserved, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                        stream.Write(original, 0, original.Length); stream.Flush(true);
                    }
                }
                // The receipt is overwritten only after the original has been kept. It is then
                // read back and authenticated, so a bad write throws.
                ManifestSerializer.WriteFile(path, proof);
                ManifestSecurity.AuthenticateHistorical(ManifestSerializer.ReadPatchManifestFile(path));
                return true;
            }
        }

        public static async Task EnsureAsync(PatchManifest current, string launcherRoot, Action<string> diagnostic, CancellationToken token, string folder = ".launcher-update") {
            ManifestSecurity.Authenticate(current);
            string path = ReceiptPath(launcherRoot, folder);
            if (!File.Exists(path)) return;
            PatchManifest prior = ManifestSerializer.ReadPatchManifestFile(path);
            // NeedsProof also throws when a receipt that has an identity fails historical
            // authentication.
            if (!NeedsProof(prior)) return;
            token.ThrowIfCancellationRequested();
            if (RestoreFromProof(launcherRoot, current, folder)) {
                diagnostic?.Invoke("Installation receipt restored from exact authenticated current manifest; original preserved."); return;
            }
            Version version;
            // Only a Production receipt with version 0.9.x, where x is 0 to 9999, and a positive
            // sequence gets a historical lookup. A bare "0.9" parses with Build -1 and is
            // rejected.
            if (prior.Channel != "Production" || !Version.TryParse(prior.ReleaseVersion, out version)
                || version.Major != 0 || version.Minor != 9 || version.Build < 0 || version.Build > 9999 || prior.Sequence < 1) {
                throw new InvalidDataException("Unsupported historical launcher receipt; no identity is inferred.");
            }
            // When the receipt has the same version as current, current's release id is reused.
            // Otherwise the id comes from the build: 0.9.42 gives S0-0042.
            string historicalId = prior.ReleaseVersion == current.ReleaseVersion ? current.ReleaseId : "S0-" + version.Build.ToString("D4", CultureInfo.InvariantCulture);
            Uri baseUri;
            if (!Uri.TryCreate(current.BaseUrl, UriKind.Absolute, out baseUri)) throw new InvalidDataException("Historical manifest origin is missing.");
            // The base URL taken from current is checked as a Production source before any request
            // is built from it.
            PatchSource.ValidateSourceUri(baseUri, "Production");
            // With id S0-0042 and sequence 7, the relative part is
            // manifests/client/season0/versions/S0-0042-seq7/current.json. Under Uri resolution a
            // base without a trailing slash loses its last segment.
            Uri historicalUri = new Uri(
                baseUri,
                "manifests/client/season0/versions/" + historicalId + "-seq" + prior.Sequence.ToString(CultureInfo.InvariantCulture) + "/current.json");
            using (PatchSource source = new PatchSource(historicalUri.AbsoluteUri, "Production")) {
                // The caller's diagnostic handler also receives the source's own messages.
                source.Diagnostic += diagnostic;
                PatchManifest proof = ManifestSerializer.Read<PatchManifest>(await source.FetchManifestAsync(token).ConfigureAwait(false));
                token.ThrowIfCancellationRequested();
                // RestoreFromProof authenticates the fetched manifest and needs the exact
                // signature and payload. A false result here becomes an error, because no proof is
                // left to try.
                if (!RestoreFromProof(launcherRoot, proof, folder)) throw new InvalidDataException("Authenticated historical manifest differs from the preserved launcher receipt.");
            }
            diagnostic?.Invoke("Installation receipt restored from exact authenticated immutable manifest; original preserved.");
        }
    }
}
