/*
 * Checks and applies a launcher self-update. A plan naming staged payloads is checked against its
 * authenticated manifest and the existing launcher receipt, then committed through a
 * SafeTransaction whose final step rewrites the receipt. Apply validates twice, before and after
 * recovering any interrupted transaction.
 */
using System;
using System.IO;
using System.Linq;

namespace FensaVio.Patcher.Core
{
    public static class SelfUpdateSecurity
    {
        /// <summary>
        /// The normalized, lower-cased target is compared with these lower-case names, so only
        /// these four top-level files can be replaced and any subfolder path is refused.
        /// </summary>
        private static readonly string[] AllowedTargets = {
            "jalnomexlauncher.exe", "fensavio.patcher.core.dll", "launcher.config.json",
            "jalnomexupdater.exe"
        };
        public static bool IsAllowed(string path) { return AllowedTargets.Contains(PathSecurity.NormalizeRelativePath(path).ToLowerInvariant()); }

        public static void ValidatePlan(SelfUpdatePlan plan) { ValidatePlan(plan, plan?.LauncherRoot); }
        public static void ValidatePlan(SelfUpdatePlan plan, string expectedRoot)
        {
            if (plan == null || plan.Manifest == null || plan.Files == null || plan.Files.Count == 0)
                throw new InvalidDataException("Signed self-update manifest is required.");
            // Both roots are made full and stripped of trailing backslashes before a
            // case-insensitive compare, so "C:\L\" equals "c:\l".
            if (!string.Equals(Path.GetFullPath(plan.LauncherRoot).TrimEnd('\\'), Path.GetFullPath(expectedRoot).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Helper root differs from its installation.");
            ManifestSecurity.Authenticate(plan.Manifest);
            string receipt = PathSecurity.ResolveInsideRoot(expectedRoot, ".launcher-update/installed.json");
            if (File.Exists(receipt))
            {
                PatchManifest prior = ManifestSerializer.ReadPatchManifestFile(receipt);
                ManifestSecurity.AuthenticateHistorical(prior);
                // Rollback rule: the channel must match and the sequence may not drop. An equal
                // sequence is allowed only with the identical signed payload, which permits
                // reinstalling the same release.
                if (prior.Channel != plan.Manifest.Channel || prior.Sequence > plan.Manifest.Sequence
                    || (prior.Sequence == plan.Manifest.Sequence && ManifestSecurity.CanonicalSigningPayload(prior) != ManifestSecurity.CanonicalSigningPayload(plan.Manifest)))
                    throw new InvalidDataException("Launcher rollback refused.");
            }
            // The relaunch target must be exactly this name, compared case-sensitively, and
            // arguments are not allowed.
            if (plan.RelaunchExecutable != "JalnoMexLauncher.exe" || !string.IsNullOrEmpty(plan.RelaunchArguments))
                throw new InvalidDataException("Self-update relaunch command is not permitted.");
            // The plan must have as many files as the manifest has launcher files, with no two
            // targets that differ only in case. Each target must then match a manifest entry
            // below.
            if (plan.Files.Count != plan.Manifest.LauncherFiles.Count || plan.Files.Select(f => f.TargetPath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != plan.Files.Count)
                throw new InvalidDataException("Self-update set differs from signed manifest.");
            foreach (SelfUpdateFile file in plan.Files)
            {
                if (!IsAllowed(file.TargetPath) || !file.StagedPath.StartsWith(".launcher-update/payloads/", StringComparison.Ordinal))
                    throw new InvalidDataException("Unapproved launcher target or staging location.");
                // The lookup is ordinal and case-sensitive. SingleOrDefault throws if the manifest
                // lists the same path twice.
                PatchFileEntry authority = plan.Manifest.LauncherFiles.SingleOrDefault(f => f.Path == file.TargetPath);
                if (authority == null || !HashUtility.EqualsHash(authority.Sha256, file.Sha256)) throw new InvalidDataException("Self-update file not authenticated by manifest.");
                string staged = PathSecurity.ResolveInsideRoot(expectedRoot, file.StagedPath);
                // The staged size and hash are checked against the manifest entry, not against the
                // plan's own values.
                if (!File.Exists(staged) || new FileInfo(staged).Length != authority.Size || !HashUtility.EqualsHash(HashUtility.Sha256File(staged), authority.Sha256)) throw new InvalidDataException("Self-update staged hash mismatch.");
            }
        }

        public static void Apply(SelfUpdatePlan plan, string expectedRoot, Action<int> afterReplace = null)
        {
            ValidatePlan(plan, expectedRoot);
            using (SafeTransaction transaction = new SafeTransaction(expectedRoot, ".launcher-update"))
            {
                // Recover runs first so an interrupted earlier update is settled. The plan is then
                // validated again against the files and receipt that recovery left.
                transaction.Recover(); ValidatePlan(plan, expectedRoot);
                // The receipt write is handed to Commit as a callback, and afterReplace is passed
                // through unchanged.
                transaction.Commit(plan.Files.Select(f => new SafeChange { Target = f.TargetPath, Staged = f.StagedPath, NewHash = f.Sha256 }).ToList(), afterReplace,
                    () => ManifestSerializer.WriteFile(PathSecurity.ResolveInsideRoot(expectedRoot, ".launcher-update/installed.json"), plan.Manifest));
            }
        }
    }
}
