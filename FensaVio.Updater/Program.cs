/*
 * Runs the updater in one of several command-line modes: a `--plan` self-update, an elevated
 * game-file apply, elevated transaction recovery, and a three-process chain for a launcher
 * installed in a protected location. In that chain, an unelevated watcher running from the staging
 * bootstrap starts an elevated apply step from the install root. The apply step copies
 * hash-checked helper files into a protected bootstrap folder and starts the commit step from
 * there. The watcher learns the commit process ID through a `commit-process-id` file in the
 * staging folder. Each mode authenticates signed manifests again and compares canonical signing
 * payloads and SHA-256 hashes before it changes files. Any exception ends in the shared error log
 * and message box, with exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using FensaVio.Patcher.Core;

namespace FensaVio.Updater;

internal static class Program
{
    /// <summary>
    /// Windows Forms requires a single-threaded apartment, and the message box in the error path
    /// runs on this thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Each mode must match both its flag and an exact argument count; any other shape
            // falls through to the `--plan` check and fails there with exit code 1.
            if (args.Length == 2 && args[0] == "--elevated-client-update")
                return ApplyApprovedClientUpdate(args[1]);
            if (args.Length == 1 && args[0] == "--elevated-recover-client")
                return RecoverProtectedTransaction(".patch");
            if (args.Length == 1 && args[0] == "--elevated-recover-launcher")
                return RecoverProtectedTransaction(".launcher-update");
            if (args.Length == 4 && args[0] == "--protected-launcher-update")
                return WatchProtectedLauncherUpdate(args[1], args[2], args[3]);
            if (args.Length == 3 && args[0] == "--elevated-launcher-apply")
                return StartProtectedLauncherCommit(args[1], args[2]);

            if (args.Length == 4 && args[0] == "--elevated-launcher-commit")
                return CommitProtectedLauncherUpdate(args[1], args[2], args[3]);

            if (args.Length != 2 || args[0] != "--plan")
                throw new InvalidDataException("A verified self-update plan is required.");
            var plan = ManifestSerializer.ReadFile<SelfUpdatePlan>(args[1]);
            // The updater may run either from the install root or from a copy under
            // `.launcher-update/bootstrap/<folder>`.
            var currentBootstrap = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var bootstrapParent = Directory.GetParent(currentBootstrap);
            // For example, a base directory of `C:\Games\X\.launcher-update\bootstrap\abc` has
            // parent `bootstrap` and grandparent `.launcher-update`, so root becomes `C:\Games\X`;
            // any other location uses the base directory itself as root.
            var root = bootstrapParent != null &&
                       bootstrapParent.Name == "bootstrap" &&
                       bootstrapParent.Parent!.Name == ".launcher-update"
                ? bootstrapParent.Parent!.Parent!.FullName
                : currentBootstrap;
            var requiredPlan = PathSecurity.ResolveInsideRoot(
                root,
                ".launcher-update/update-plan.json");
            if (!string.Equals(
                Path.GetFullPath(args[1]),
                requiredPlan,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Updater plan must be in its installation storage.");
            // Waits for the launcher to exit before its files are touched, then completes any
            // earlier interrupted `.launcher-update` transaction before the new plan is validated
            // and applied.
            WaitForLauncher(plan.LauncherProcessId);
            using (var recovery = new SafeTransaction(root, ".launcher-update"))
                recovery.Recover();
            SelfUpdateSecurity.ValidatePlan(plan, root);
            SelfUpdateSecurity.Apply(plan, root);
            if (!string.IsNullOrWhiteSpace(plan.RelaunchExecutable))
            {
                // The relaunch target is resolved inside `plan.LauncherRoot`, not inside the
                // detected root.
                var executable = PathSecurity.ResolveInsideRoot(plan.LauncherRoot, plan.RelaunchExecutable);
                Process.Start(new ProcessStartInfo
                {
                    FileName = executable,
                    Arguments = plan.RelaunchArguments ?? "",
                    WorkingDirectory = plan.LauncherRoot,
                    UseShellExecute = false
                });
            }
            // The plan file is deleted only after a successful apply and relaunch, so a failed run
            // leaves it in place.
            File.Delete(args[1]);
            return 0;
        }
        catch (Exception ex)
        {
            try
            {
                // Only a UTC timestamp and the exception type name are logged, next to the running
                // executable; any failure to write the log is ignored so the message box still
                // appears.
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater-error.log"),
                    DateTime.UtcNow.ToString("o") + " " + ex.GetType().Name + Environment.NewLine);
            }
            catch { }
            System.Windows.Forms.MessageBox.Show("The launcher update could not be completed. The existing launcher was preserved. See updater-error.log for details.", "JalnoMex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Applies game files from a prepared folder, but only if the signed manifest there is still
    /// the release that the production pointer names. Root is the directory of the running
    /// executable.
    /// </summary>
    private static int ApplyApprovedClientUpdate(string preparedRoot)
    {
        var root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var launcher = PathSecurity.ResolveInsideRoot(root, "JalnoMexLauncher.exe");
        var configuration = LauncherConfiguration.Load(PathSecurity.ResolveInsideRoot(root, "launcher.config.json"));
        var engine = new PatchEngine(root);
        var prepared = ManifestSerializer.ReadPatchManifestFile(PathSecurity.ResolveInsideRoot(preparedRoot, "signed-manifest.json"));
        ManifestSecurity.Authenticate(prepared);
        var current = ReleasePointer.LoadCurrentAsync(
            configuration.ProductionPointerUrl,
            configuration.ProductionManifestUrl,
            "Production",
            root,
            engine,
            CancellationToken.None).GetAwaiter().GetResult();
        // Equal canonical signing payloads mean the prepared manifest and the freshly loaded
        // current release describe the same signed content.
        if (ManifestSecurity.CanonicalSigningPayload(prepared) != ManifestSecurity.CanonicalSigningPayload(current))
            throw new InvalidDataException("Prepared update is no longer the signed current release.");
        // The version of the installed launcher assembly is checked against the current release;
        // an outdated launcher blocks game-file updates until the launcher itself is updated.
        if (LauncherGate.RequiresLauncherUpdate(current, System.Reflection.AssemblyName.GetAssemblyName(launcher).Version!, false))
            throw new InvalidDataException("Update the launcher before applying game files.");
        // Applies the freshly loaded `current` manifest, whose payload was just shown equal to the
        // prepared one, with `preparedRoot` as the file source.
        engine.ApplyAsync(current, null, CancellationToken.None, null, preparedRoot).GetAwaiter().GetResult();
        return 0;
    }

    private static int RecoverProtectedTransaction(string transactionFolder)
    {
        // Administrator membership is checked first, then the folder is limited to the two
        // transaction scopes that `Main` passes.
        RequireAdministrator();
        if (transactionFolder != ".patch" &&
            transactionFolder != ".launcher-update")
            throw new InvalidDataException("Unapproved transaction recovery scope.");

        var root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // The launcher receipt takes precedence; the game-file receipt is used only when the
        // launcher receipt does not exist.
        var receipt = PathSecurity.ResolveInsideRoot(root,
            ".launcher-update/installed.json");
        if (!File.Exists(receipt))
            receipt = PathSecurity.ResolveInsideRoot(root,
                ".patch/installed.json");
        var installed = ManifestSerializer.ReadPatchManifestFile(receipt);
        ManifestSecurity.AuthenticateHistorical(installed);
        // The channel comparison is ordinal, so only the exact string `Production` passes.
        if (!string.Equals(installed.Channel, "Production", StringComparison.Ordinal))
            throw new InvalidDataException("Protected recovery requires a production installation.");
        using (var transaction = new SafeTransaction(root, transactionFolder))
            transaction.Recover();
        return 0;
    }

    /// <summary>
    /// Unelevated watcher in the protected launcher update. It waits for the launcher, triggers the
    /// elevated apply step, waits for the commit process, then verifies the result and restarts the
    /// launcher.
    /// </summary>
    private static int WatchProtectedLauncherUpdate(string root, string stageRoot, string processIdText)
    {
        if (!int.TryParse(processIdText, out var launcherPid) || launcherPid <= 0)
            throw new InvalidDataException("A launcher process ID is required.");
        var approvedStaging = Path.Combine(
            UserDataPaths.JalnoMex,
            "Updater",
            "launcher");
        // `stageRoot` must be strictly below the per-user `Updater\launcher` folder; the folder
        // itself does not count.
        if (!IsInside(stageRoot, approvedStaging))
            throw new InvalidDataException("Invalid launcher update location.");
        var helperRoot = AppDomain.CurrentDomain.BaseDirectory
            .TrimEnd(Path.DirectorySeparatorChar);
        // The watcher must be running from `<stageRoot>\bootstrap`, so it can only act on the
        // staging folder it was prepared in.
        if (!string.Equals(
            Path.GetFullPath(helperRoot).TrimEnd('\\'),
            PathSecurity.ResolveInsideRoot(stageRoot, "bootstrap").TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Launcher update watcher is outside the prepared staging directory.");
        WaitForLauncher(launcherPid);
        var elevatedHelper = PathSecurity.ResolveInsideRoot(root, "JalnoMexUpdater.exe");
        var commitPidPath = PathSecurity.ResolveInsideRoot(stageRoot, "commit-process-id");
        // A stale process-ID file is removed first, so only an ID written by this run's apply step
        // can be read below.
        if (File.Exists(commitPidPath)) File.Delete(commitPidPath);
        // The `runas` verb with shell execution raises the Windows elevation prompt; declining it
        // makes `Process.Start` fail, and that failure reaches the error handler in `Main`.
        var info = new ProcessStartInfo
        {
            FileName = elevatedHelper,
            Arguments = "--elevated-launcher-apply \"" + root + "\" \"" + stageRoot + "\"",
            WorkingDirectory = root,
            UseShellExecute = true,
            Verb = "runas"
        };
        // The apply step gets 30 seconds and must exit with code 0.
        using (var apply = Process.Start(info))
        if (apply is null || !apply.WaitForExit(30_000) || apply.ExitCode != 0)
            throw new IOException("The protected launcher update was not approved or could not start.");
        if (!File.Exists(commitPidPath) ||
            !int.TryParse(File.ReadAllText(commitPidPath), out var commitProcessId) ||
            commitProcessId <= 0)
            throw new IOException("The protected launcher commit did not start.");
        try
        {
            // The commit may take up to 30 minutes; an `ArgumentException` here means no process
            // with that ID is running anymore.
            using var commitProcess = Process.GetProcessById(commitProcessId);
            if (!commitProcess.WaitForExit((int)TimeSpan.FromMinutes(30).TotalMilliseconds))
                throw new TimeoutException("The protected launcher commit did not finish.");
        }
        catch (ArgumentException)
        {
            // The short-lived handoff process has already exited.
        }
        var prepared = ManifestSerializer.ReadPatchManifestFile(
            PathSecurity.ResolveInsideRoot(stageRoot, "signed-manifest.json"));
        ManifestSecurity.Authenticate(prepared);
        var committed = ManifestSerializer.ReadPatchManifestFile(
            PathSecurity.ResolveInsideRoot(root, ".launcher-update/installed.json"));
        ManifestSecurity.AuthenticateHistorical(committed);
        // The receipt written into the install root must carry the same signed payload as the
        // staged manifest, or the commit is treated as failed.
        if (ManifestSecurity.CanonicalSigningPayload(committed) !=
            ManifestSecurity.CanonicalSigningPayload(prepared))
            throw new InvalidDataException("The protected launcher update did not commit the signed release.");
        // Every launcher file listed in the signed manifest is checked in place by existence, byte
        // size and SHA-256 before the launcher is started.
        foreach (var file in prepared.LauncherFiles)
        {
            var installedFile = PathSecurity.ResolveInsideRoot(root, file.Path);
            if (!File.Exists(installedFile) ||
                new FileInfo(installedFile).Length != file.Size ||
                !HashUtility.EqualsHash(HashUtility.Sha256File(installedFile), file.Sha256))
                throw new InvalidDataException("A launcher file failed final verification.");
        }
        Process.Start(new ProcessStartInfo
        {
            FileName = PathSecurity.ResolveInsideRoot(root, "JalnoMexLauncher.exe"),
            WorkingDirectory = root,
            UseShellExecute = false
        });
        return 0;
    }

    /// <summary>
    /// Elevated apply step, run from the install root. It makes the commit helper run from a copy
    /// whose hashes match the installed signed receipt, then exits so that the commit can proceed.
    /// </summary>
    private static int StartProtectedLauncherCommit(string root, string stageRoot)
    {
        RequireAdministrator();
        var helperRoot = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        if (!string.Equals(
            Path.GetFullPath(root).TrimEnd('\\'),
            Path.GetFullPath(helperRoot).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Elevated updater must start from the protected installation.");
        var receipt = PathSecurity.ResolveInsideRoot(root, ".launcher-update/installed.json");
        if (!File.Exists(receipt))
            receipt = PathSecurity.ResolveInsideRoot(root, ".patch/installed.json");
        var installed = ManifestSerializer.ReadPatchManifestFile(receipt);
        ManifestSecurity.AuthenticateHistorical(installed);
        // The protected folder is named by the fingerprint of the installed release, so the commit
        // step can recompute and check the same path.
        var protectedRoot = PathSecurity.ResolveInsideRoot(root,
            ".launcher-update/bootstrap/" + ReleasePointer.Fingerprint(installed));
        Directory.CreateDirectory(protectedRoot);
        foreach (var name in new[] { "JalnoMexUpdater.exe", "FensaVio.Patcher.Core.dll" })
        {
            // `Single` throws if the receipt lists the file zero times or more than once.
            var expected = installed.LauncherFiles.Single(file => file.Path == name);
            var installedFile = PathSecurity.ResolveInsideRoot(root, name);
            // Each file is hashed both before and after copying, so both the source and the copy
            // must match the receipt.
            if (!HashUtility.EqualsHash(HashUtility.Sha256File(installedFile), expected.Sha256))
                throw new InvalidDataException("Installed update helper does not match the signed release.");
            var destination = Path.Combine(protectedRoot, name);
            File.Copy(installedFile, destination, true);
            if (!HashUtility.EqualsHash(HashUtility.Sha256File(destination), expected.Sha256))
                throw new InvalidDataException("Protected helper copy failed verification.");
        }
        // This process's own ID is passed on, so the commit step waits for the apply step to exit
        // before it changes files.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = Path.Combine(protectedRoot, "JalnoMexUpdater.exe"),
            Arguments = "--elevated-launcher-commit \"" + root + "\" \"" + stageRoot + "\" " +
                        Process.GetCurrentProcess().Id,
            WorkingDirectory = protectedRoot,
            UseShellExecute = false
        }) ?? throw new IOException("Windows did not start the protected commit helper.");
        var commitProcessIdPath = PathSecurity.ResolveInsideRoot(stageRoot, "commit-process-id");
        // The watcher reads this file to find and wait for the commit process.
        File.WriteAllText(commitProcessIdPath, process.Id.ToString());
        return 0;
    }

    /// <summary>
    /// Elevated commit step, which runs only from the protected bootstrap. It checks the staged
    /// release against the installed receipt and the live production pointer, copies each file into
    /// the install root, and applies them as a self-update plan.
    /// </summary>
    private static int CommitProtectedLauncherUpdate(string root, string stageRoot, string processIdText)
    {
        RequireAdministrator();
        if (!int.TryParse(processIdText, out var parentPid) || parentPid <= 0)
            throw new InvalidDataException("The elevated parent process ID is invalid.");
        var approved = Path.Combine(UserDataPaths.JalnoMex, "Updater", "launcher");
        if (!IsInside(stageRoot, approved))
            throw new InvalidDataException("Unapproved launcher staging location.");
        var bootstrapRoot = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var installedPath = PathSecurity.ResolveInsideRoot(root,
            ".launcher-update/installed.json");
        if (!File.Exists(installedPath))
            installedPath = PathSecurity.ResolveInsideRoot(root,
                ".patch/installed.json");
        if (!File.Exists(installedPath))
            throw new InvalidDataException("The installed launcher release receipt is missing.");
        var installed = ManifestSerializer.ReadPatchManifestFile(installedPath);
        ManifestSecurity.AuthenticateHistorical(installed);
        if (!string.Equals(installed.Channel, "Production", StringComparison.Ordinal))
            throw new InvalidDataException("Protected update requires a production launcher.");
        var protectedBootstrap = PathSecurity.ResolveInsideRoot(root,
            ".launcher-update/bootstrap/" + ReleasePointer.Fingerprint(installed));
        // The running executable's folder must equal the bootstrap folder derived from the
        // installed receipt's fingerprint.
        if (!string.Equals(
            Path.GetFullPath(bootstrapRoot).TrimEnd('\\'),
            Path.GetFullPath(protectedBootstrap).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Commit helper must run from the verified protected bootstrap.");
        // Waits for the apply step, whose ID arrived as an argument.
        WaitForLauncher(parentPid);

        var prepared = ManifestSerializer.ReadPatchManifestFile(
            PathSecurity.ResolveInsideRoot(stageRoot, "signed-manifest.json"));
        ManifestSecurity.Authenticate(prepared);
        // The staging folder name must equal the fingerprint of the staged manifest, which ties
        // the folder to exactly one signed release.
        var preparedRoot = Path.Combine(approved, ReleasePointer.Fingerprint(prepared));
        if (!string.Equals(Path.GetFullPath(stageRoot).TrimEnd('\\'), Path.GetFullPath(preparedRoot).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Staging directory does not match the signed release.");
        // The sequence must strictly increase: with installed sequence 41, a prepared sequence of
        // 41 is rejected and 42 is accepted.
        if (!string.Equals(prepared.Channel, "Production", StringComparison.Ordinal) ||
            prepared.Sequence <= installed.Sequence)
            throw new InvalidDataException("Launcher update sequence is not newer than installed release.");

        // Re-discover the current release immediately before commit.
        var configPath = PathSecurity.ResolveInsideRoot(stageRoot, "launcher/launcher.config.json.ready");
        // The staged configuration is checked against its signed manifest entry before use, so the
        // pointer and manifest URLs below come from the release being installed.
        var configEntry = prepared.LauncherFiles.Single(file => file.Path == "launcher.config.json");
        if (new FileInfo(configPath).Length != configEntry.Size ||
            !HashUtility.EqualsHash(HashUtility.Sha256File(configPath), configEntry.Sha256))
            throw new InvalidDataException("Signed launcher configuration failed verification.");
        var configuration = LauncherConfiguration.Load(configPath);
        var engine = new PatchEngine(root);
        var current = ReleasePointer.LoadCurrentAsync(configuration.ProductionPointerUrl,
            configuration.ProductionManifestUrl,
            "Production",
            root,
            engine,
            CancellationToken.None).GetAwaiter().GetResult();
        if (ManifestSecurity.CanonicalSigningPayload(prepared) !=
            ManifestSecurity.CanonicalSigningPayload(current))
            throw new InvalidDataException("Prepared launcher update is no longer current.");
        // `LauncherProcessId` is 0 in this plan.
        var plan = new SelfUpdatePlan { LauncherProcessId = 0, LauncherRoot = root, RelaunchExecutable = "JalnoMexLauncher.exe", RelaunchArguments = "", Manifest = prepared };
        foreach (var file in prepared.LauncherFiles)
        {
            // Targets are limited by `SelfUpdateSecurity.IsAllowed`, and each staged `.ready` file
            // must exist and match the signed size and hash.
            if (!SelfUpdateSecurity.IsAllowed(file.Path)) throw new InvalidDataException("Unapproved launcher target.");
            var readyFile = PathSecurity.ResolveInsideRoot(stageRoot, "launcher/" + file.Path + ".ready");
            if (!File.Exists(readyFile) || new FileInfo(readyFile).Length != file.Size ||
                !HashUtility.EqualsHash(HashUtility.Sha256File(readyFile), file.Sha256))
                throw new InvalidDataException("Prepared launcher file failed verification.");
            // The copy goes inside the install root, keyed by hash. For example,
            // `launcher.config.json` becomes
            // `.launcher-update/payloads/<Sha256>/launcher.config.json.ready`, and the plan stores
            // this relative path.
            var staged = ".launcher-update/payloads/" + file.Sha256 + "/" + file.Path + ".ready";
            var destination = PathSecurity.ResolveInsideRoot(root, staged);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(readyFile, destination, true);
            // The copy is hashed again after writing, so only bytes that match the signed hash are
            // added to the plan.
            if (!HashUtility.EqualsHash(HashUtility.Sha256File(destination), file.Sha256))
                throw new InvalidDataException("Copied launcher file failed verification.");
            plan.Files.Add(new SelfUpdateFile { StagedPath = staged, TargetPath = file.Path, Sha256 = file.Sha256 });
        }
        // Uses the same apply routine as the `--plan` mode, with the plan that was just built.
        SelfUpdateSecurity.Apply(plan, root);
        return 0;
    }

    private static void RequireAdministrator()
    {
        // This checks the process token's role, so an unelevated process run by an administrator
        // account fails this check.
        var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("Protected launcher apply requires Windows Administrator approval.");
    }

    /// <summary>
    /// Reports whether a path is strictly below a parent after full-path normalisation and
    /// trailing-separator trimming, compared case-insensitively.
    /// </summary>
    private static bool IsInside(string path, string parent)
    {
        var child = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var root = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Appending the separator stops prefix matches on sibling names: `C:\a\bc` is not inside
        // `C:\a\b`, and `C:\a\b` itself is also not inside.
        return child.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static void WaitForLauncher(int processId)
    {
        // An ID of zero or less means there is no process to wait for.
        if (processId <= 0) return;
        try
        {
            using var process = Process.GetProcessById(processId);
            // An `ArgumentException` from `GetProcessById` means no process with that ID is
            // running, which counts as already exited; a process still running after 30 seconds
            // throws.
            if (!process.WaitForExit(30_000)) throw new IOException("Launcher did not exit for self-update.");
        }
        catch (ArgumentException) { }
    }
}
