/*
 * Checks a deserialized patch manifest and its RSA signatures before the launcher acts on it.
 * Validate enforces structure, channel, versions, freshness and per-file rules, and fills in a
 * missing InitialFiles list. CanonicalSigningPayload turns the manifest into fixed line-based
 * text; the signatures cover the UTF-8 bytes of that text. VerifySignature ties the parts
 * together: it checks the signature fields, runs Validate, gets the key from TrustRoots, and
 * verifies the main signature and, from 0.9.8 on, the release identity signature with the same
 * key. Authenticate and AuthenticateHistorical differ only in whether expiry is checked against
 * the current clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FensaVio.Patcher.Core
{
    public static class ManifestSecurity
    {
        /// <summary>
        /// Accepts exactly 64 hex digits in either case, the text form of a SHA-256 digest.
        /// </summary>
        private static readonly Regex HashPattern = new Regex("^[A-Fa-f0-9]{64}$", RegexOptions.Compiled);
        /// <summary>
        /// Matches IDs such as S0-0008 or S0-0008-HF2: four digits, then an optional hotfix suffix
        /// with one or more digits.
        /// </summary>
        private static readonly Regex ReleaseIdPattern = new Regex("^S0-[0-9]{4}(?:-HF[0-9]+)?$", RegexOptions.Compiled);

        public static bool RequiresSignedReleaseIdentity(string version)
        {
            Version parsed;
            return Version.TryParse(version, out parsed) && parsed.CompareTo(new Version(0, 9, 8)) >= 0;
        }

        public static void Validate(PatchManifest manifest, string expectedChannel, bool checkTime = true)
        {
            if (manifest == null) throw new InvalidDataException("Manifest could not be parsed.");
            if (manifest.SchemaVersion != 2) throw new InvalidDataException("Unsupported manifest schema; signed v2 is required.");
            if (!string.Equals(manifest.Channel, "Production", StringComparison.OrdinalIgnoreCase) && !string.Equals(manifest.Channel, "Staging", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Manifest channel is invalid.");
            if (!string.IsNullOrEmpty(expectedChannel) && !string.Equals(manifest.Channel, expectedChannel, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Manifest channel does not match launcher channel.");
            // Production needs a protocol build of 1 to 31 characters that starts with an
            // uppercase letter or digit. MinimumClientVersion must equal it exactly.
            if (string.Equals(manifest.Channel, "Production", StringComparison.OrdinalIgnoreCase) && (!Regex.IsMatch(manifest.ClientProtocolBuild ?? "", "^[A-Z0-9][A-Z0-9._-]{0,30}$")
                || manifest.MinimumClientVersion != manifest.ClientProtocolBuild))
                throw new InvalidDataException("Production compatible client build must be explicit and consistent.");
            Version parsedVersion;
            // One variable receives all three parses; only success matters. All three version
            // strings must be valid System.Version text.
            if (!Version.TryParse(manifest.ReleaseVersion, out parsedVersion) || !Version.TryParse(manifest.MinimumLauncherVersion, out parsedVersion) || !Version.TryParse(manifest.LatestLauncherVersion, out parsedVersion))
                throw new InvalidDataException("Manifest version fields are invalid.");
            // Manifests at 0.9.8 or later must carry a patterned release ID and an RSA-SHA256
            // identity signature under the main signature's key ID. Older manifests must carry
            // neither.
            if (RequiresSignedReleaseIdentity(manifest.ReleaseVersion))
            {
                if (!ReleaseIdPattern.IsMatch(manifest.ReleaseId ?? string.Empty)) throw new InvalidDataException("A valid signed release ID is required for this client version.");
                if (manifest.ReleaseVersion == "0.9.8" && manifest.ReleaseId != "S0-0008") throw new InvalidDataException("The 0.9.8 release ID must be S0-0008.");
                if (manifest.ReleaseIdentitySignature == null || manifest.ReleaseIdentitySignature.Algorithm != "RSA-SHA256" || manifest.ReleaseIdentitySignature.KeyId != manifest.Signature?.KeyId)
                    throw new InvalidDataException("Signed release identity is missing or inconsistent.");
            }
            else if (!string.IsNullOrEmpty(manifest.ReleaseId) || manifest.ReleaseIdentitySignature != null) throw new InvalidDataException("Legacy manifests cannot carry an unsigned release identity extension.");
            DateTimeOffset publishedUtc;
            if (!DateTimeOffset.TryParse(manifest.PublishedUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out publishedUtc))
                throw new InvalidDataException("Published timestamp is invalid.");
            DateTimeOffset expiryUtc;
            // Sequence must be at least 1, and publication may be at most 5 minutes ahead of the
            // clock. Expiry must fall after publication and within 31 days of it, so 31 days
            // passes and 31 days plus one second fails. When checkTime is true the expiry must
            // also be in the future. Timestamps without an offset are read as UTC.
            if (manifest.Sequence < 1 || !DateTimeOffset.TryParse(manifest.ExpiresUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out expiryUtc) || (checkTime && expiryUtc <= DateTimeOffset.UtcNow) || publishedUtc > DateTimeOffset.UtcNow.AddMinutes(5) || expiryUtc <= publishedUtc || expiryUtc - publishedUtc > TimeSpan.FromDays(31))
                throw new InvalidDataException("Manifest freshness or sequence is invalid.");
            if (manifest.Files == null || manifest.Delete == null || manifest.LauncherFiles == null) throw new InvalidDataException("Manifest collections are required.");
            // Validate changes its input here: a missing initialFiles member arrives as null
            // because the serializer skips property initializers. Later steps and the signing
            // payload then see an empty list.
            if (manifest.InitialFiles == null) manifest.InitialFiles = new List<PatchFileEntry>();
            // Allows at most three initial-only files, each from a fixed list of names. Names are
            // compared after normalization and lowercasing.
            if (manifest.InitialFiles.Count > 3 || manifest.InitialFiles.Any(f => !new[] { "jalnomexupdater.exe", "config.ini", "neuz.ini" }.Contains(PathSecurity.NormalizeRelativePath(f.Path).ToLowerInvariant())))
                throw new InvalidDataException("Unapproved initial-install-only file.");
            if (manifest.Maintenance == null || manifest.ServerStatus == null || manifest.PatchNotes == null) throw new InvalidDataException("Manifest status and patch notes are required.");
            if (string.Equals(manifest.Channel, "Production", StringComparison.OrdinalIgnoreCase) && !manifest.Files.Any(f => string.Equals(f.Path, "Neuz.exe", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Production manifest is missing the required Neuz payload.");
            // LauncherFiles is capped far lower (4) than the file and delete lists (100000 each).
            if (manifest.Files.Count > 100000 || manifest.LauncherFiles.Count > 4 || manifest.Delete.Count > 100000)
                throw new InvalidDataException("Manifest entry limit exceeded.");
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // One set spans all three file lists, so a path may appear only once across Files,
            // LauncherFiles and InitialFiles, ignoring case.
            foreach (PatchFileEntry file in manifest.Files.Concat(manifest.LauncherFiles).Concat(manifest.InitialFiles))
            {
                string normalized = PathSecurity.NormalizeRelativePath(file.Path);
                // PayloadPath goes through the same normalization, but the result is discarded.
                // Duplicate detection uses only Path.
                PathSecurity.NormalizeRelativePath(file.PayloadPath);
                if (!seen.Add(normalized)) throw new InvalidDataException("Duplicate manifest file path: " + normalized);
                // Both sizes must lie between 0 and 34359738368 inclusive, and both hashes must
                // match HashPattern.
                if (file.Size < 0 || file.Size > 34359738368L || file.PayloadSize < 0 || file.PayloadSize > 34359738368L || !HashPattern.IsMatch(file.Sha256 ?? string.Empty) || !HashPattern.IsMatch(file.PayloadSha256 ?? string.Empty))
                    throw new InvalidDataException("Invalid file metadata: " + normalized);
                string compression = (file.Compression ?? "raw").ToLowerInvariant();
                if (compression != "raw" && compression != "gzip") throw new InvalidDataException("Unsupported compression: " + compression);
                // A raw entry is stored as is, so its payload size and hash must equal the target
                // size and hash.
                if (compression == "raw" && (file.Size != file.PayloadSize || !HashUtility.EqualsHash(file.Sha256, file.PayloadSha256))) throw new InvalidDataException("Raw payload metadata differs.");
            }
            // Runs after every file entry is in the set, so the overlap check at the end sees all
            // three file lists.
            foreach (PatchDeleteEntry deletion in manifest.Delete)
            {
                string normalized = PathSecurity.NormalizeRelativePath(deletion.Path);
                if (!HashPattern.IsMatch(deletion.Sha256 ?? "")) throw new InvalidDataException("Explicit delete requires the old managed file hash.");
                // The "DELETE:" prefix keeps delete keys apart from file paths in the shared set.
                // A repeated delete path is still caught.
                if (!seen.Add("DELETE:" + normalized)) throw new InvalidDataException("Duplicate delete path: " + normalized);
                if (seen.Contains(normalized)) throw new InvalidDataException("Path cannot be updated and deleted in the same release: " + normalized);
            }
        }

        /// <summary>
        /// Each field goes on its own line in a fixed order with a name prefix. Each list is sorted
        /// by path ignoring case, and hashes are uppercased, so JSON member order and list order
        /// never change the signed bytes. A null string and an empty one produce identical output.
        /// </summary>
        public static string CanonicalSigningPayload(PatchManifest manifest)
        {
            List<string> lines = new List<string>();
            lines.Add("schema=" + manifest.SchemaVersion);
            lines.Add("protocol=" + Safe(manifest.ClientProtocolBuild));
            lines.Add("expires=" + Safe(manifest.ExpiresUtc));
            lines.Add("sequence=" + manifest.Sequence.ToString(CultureInfo.InvariantCulture));
            lines.Add("key=" + Safe(manifest.Signature?.KeyId));
            lines.Add("algorithm=" + Safe(manifest.Signature?.Algorithm));
            lines.Add("release=" + Safe(manifest.ReleaseVersion));
            lines.Add("channel=" + Safe(manifest.Channel));
            lines.Add("published=" + Safe(manifest.PublishedUtc));
            lines.Add("minLauncher=" + Safe(manifest.MinimumLauncherVersion));
            lines.Add("latestLauncher=" + Safe(manifest.LatestLauncherVersion));
            lines.Add("minClient=" + Safe(manifest.MinimumClientVersion));
            lines.Add("baseUrl=" + Safe(manifest.BaseUrl));
            lines.Add("previous=" + Safe(manifest.PreviousRelease));
            lines.Add("notes=" + Safe(manifest.PatchNotes?.Version) + "|" + Safe(manifest.PatchNotes?.Date) + "|" + Safe(manifest.PatchNotes?.Title) + "|" + Safe(manifest.PatchNotes?.Summary));
            // Enabled becomes "1" only when Maintenance exists and is true. A missing Maintenance
            // object gives "0" and two empty fields.
            lines.Add("maintenance=" + (manifest.Maintenance?.Enabled == true ? "1" : "0") + "|" + Safe(manifest.Maintenance?.Message) + "|" + Safe(manifest.Maintenance?.EstimatedEnd));
            lines.Add("status=" + Safe(manifest.ServerStatus?.State) + "|" + Safe(manifest.ServerStatus?.Message) + "|" + Safe(manifest.ServerStatus?.StatusUrl));
            foreach (PatchFileEntry file in (manifest.Files ?? new List<PatchFileEntry>()).OrderBy(value => value.Path, StringComparer.OrdinalIgnoreCase)) lines.Add("file=" + FileLine(file));
            foreach (PatchFileEntry file in (manifest.LauncherFiles ?? new List<PatchFileEntry>()).OrderBy(value => value.Path, StringComparer.OrdinalIgnoreCase)) lines.Add("launcher=" + FileLine(file));
            foreach (PatchFileEntry file in (manifest.InitialFiles ?? new List<PatchFileEntry>()).OrderBy(value => value.Path, StringComparer.OrdinalIgnoreCase)) lines.Add("initial=" + FileLine(file));
            foreach (PatchDeleteEntry deletion in (manifest.Delete ?? new List<PatchDeleteEntry>()).OrderBy(value => value.Path, StringComparer.OrdinalIgnoreCase)) lines.Add("delete=" + Safe(deletion.Path) + "|" + Safe(deletion.Sha256).ToUpperInvariant());
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Covers every signed field plus the release ID, so the identity signature binds the ID to
        /// this exact manifest content.
        /// </summary>
        public static string CanonicalReleaseIdentityPayload(PatchManifest manifest) { return CanonicalSigningPayload(manifest) + "\nreleaseId=" + Safe(manifest.ReleaseId); }

        /// <summary>
        /// Compression is lowercased and hashes are uppercased, matching the case-insensitive
        /// checks in Validate.
        /// </summary>
        private static string FileLine(PatchFileEntry entry) { return Safe(entry.Path) + "|" + entry.Size.ToString(CultureInfo.InvariantCulture) + "|" + Safe(entry.Sha256).ToUpperInvariant() + "|" + Safe(entry.PayloadPath) + "|" + entry.PayloadSize.ToString(CultureInfo.InvariantCulture) + "|" + Safe(entry.Compression).ToLowerInvariant() + "|" + (entry.Executable ? "1" : "0") + "|" + (entry.Critical ? "1" : "0") + "|" + Safe(entry.PayloadSha256).ToUpperInvariant(); }
        /// <summary>
        /// Backslash is escaped first, so the later escapes cannot be confused with literal text.
        /// "a|b" becomes "a\pb", while a literal "a\pb" becomes "a\\pb". A separator or newline
        /// inside a value therefore cannot fake another field or line.
        /// </summary>
        private static string Safe(string value) { return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("|", "\\p"); }

        /// <summary>
        /// Signature fields are checked before Validate, so an unsigned manifest fails with
        /// CryptographicException rather than a data error. Validate then runs against the
        /// manifest's own channel, which still limits it to Production or Staging.
        /// </summary>
        public static void VerifySignature(PatchManifest manifest, bool required, string publicKeyXml, bool checkTime = true)
        {
            if (manifest.Signature == null || string.IsNullOrWhiteSpace(manifest.Signature.Value)) throw new CryptographicException("A signed manifest is required in every environment.");
            if (!string.Equals(manifest.Signature.Algorithm, "RSA-SHA256", StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("Unsupported manifest signature algorithm.");
            Validate(manifest, manifest.Channel, checkTime);
            // The key XML comes from TrustRoots.Resolve for this channel and the signature's key
            // ID.
            publicKeyXml = TrustRoots.Resolve(manifest.Channel, manifest.Signature.KeyId);
            byte[] signature;
            try { signature = Convert.FromBase64String(manifest.Signature.Value); }
            catch (FormatException exception) { throw new CryptographicException("Manifest signature encoding is invalid.", exception); }
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of the persistent CSP key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKeyXml);
                // Keys below 3072 bits are rejected before any data is checked.
                if (rsa.KeySize < 3072) throw new CryptographicException("RSA key must be at least 3072 bits.");
                byte[] data = Encoding.UTF8.GetBytes(CanonicalSigningPayload(manifest));
                // The UTF-8 bytes of the canonical payload are checked with RSA and SHA-256, using
                // RSACryptoServiceProvider's PKCS#1 v1.5 padding.
                if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("Manifest signature verification failed.");
                if (RequiresSignedReleaseIdentity(manifest.ReleaseVersion))
                {
                    // Validate has already required ReleaseIdentitySignature to be present for
                    // these versions, so reading its Value here cannot hit a null object.
                    if (string.IsNullOrWhiteSpace(manifest.ReleaseIdentitySignature.Value)) throw new CryptographicException("Release identity signature is missing.");
                    byte[] identitySignature;
                    try { identitySignature = Convert.FromBase64String(manifest.ReleaseIdentitySignature.Value); }
                    catch (FormatException exception) { throw new CryptographicException("Release identity signature encoding is invalid.", exception); }
                    byte[] identityData = Encoding.UTF8.GetBytes(CanonicalReleaseIdentityPayload(manifest));
                    // The same RSA key verifies the identity payload, which Validate enforces by
                    // requiring both signatures to share a key ID.
                    if (!rsa.VerifyData(identityData, CryptoConfig.MapNameToOID("SHA256"), identitySignature)) throw new CryptographicException("Release identity signature verification failed.");
                }
            }
        }

        public static void Authenticate(PatchManifest manifest) { VerifySignature(manifest, true, null); }
        /// <summary>
        /// Skips only the check that expiry is still in the future. The publication window, the
        /// 5-minute skew limit and the signatures still apply.
        /// </summary>
        public static void AuthenticateHistorical(PatchManifest manifest) { VerifySignature(manifest, true, null, false); }
    }
}
