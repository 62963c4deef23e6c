/*
 * Runs the built updater as a separate process in its plan, elevated and recovery modes, with
 * inputs that must be refused: manifests signed by the throwaway key, or plans and staging folders
 * in the wrong place. Each test copies the updater and core library into place, snapshots the
 * install root, expects exit code 1, and reads the exception type from updater-error.log beside
 * the copied updater. A fresh snapshot is then compared with the first, so a refusal that changed
 * any file fails the test.
 */
using System.Collections.Generic;
using System.IO;
using FensaVio.Patcher.Core;
using Xunit;

namespace JalnoMex.Tests;

/// <summary>
/// The built updater, run under Mono in a temporary install root. The elevated modes check for
/// Administrator first, which Mono grants to root, as CI runs.
/// </summary>
public class UpdaterTests
{
    [Fact]
    public void PlanModeRefusesAnUntrustedPlanAndLeavesTheLauncher()
    {
        using var root = new TempDir();
        // File with no text creates .launcher-update/bootstrap and returns the path ending in x,
        // which CopyUpdater then creates as the updater's folder.
        var updater = Fixture.CopyUpdater(root.File(".launcher-update/bootstrap/x"));
        root.File("JalnoMexLauncher.exe", "old launcher");
        var entry = Fixture.Entry("JalnoMexLauncher.exe", "new launcher");
        // The staged payload sits under a folder named by the entry's SHA-256 and carries a .ready
        // suffix; the plan's file entry points to it.
        var staged = ".launcher-update/payloads/" + entry.Sha256 + "/JalnoMexLauncher.exe.ready";
        root.File(staged, "new launcher");
        var manifest = Fixture.Manifest();
        manifest.LauncherFiles.Add(entry);
        // Adding the launcher entry changes the signed content, so the manifest is signed again,
        // still with the throwaway key.
        Fixture.Sign(manifest);
        var plan = new SelfUpdatePlan { LauncherRoot = root.Path, RelaunchExecutable = "JalnoMexLauncher.exe", RelaunchArguments = "", Manifest = manifest };
        plan.Files.Add(new SelfUpdateFile { StagedPath = staged, TargetPath = "JalnoMexLauncher.exe", Sha256 = entry.Sha256 });
        var planPath = root.File(".launcher-update/update-plan.json");
        ManifestSerializer.WriteFile(planPath, plan);
        // Taken after every input file exists, so any change the updater makes shows up in the
        // comparison.
        var before = Fixture.Snapshot(root.Path);

        Assert.Equal(1, Fixture.Run(updater, null, "--plan", planPath));
        Assert.Contains("CryptographicException", File.ReadAllText(Path.Combine(Path.GetDirectoryName(updater), "updater-error.log")));
        Assert.Equal(before, Fixture.Snapshot(root.Path));

        // The same plan outside the installation storage is refused before it is looked at.
        var outside = root.File("update-plan.json");
        // The copy sits at the root, outside .launcher-update, and this run must fail with
        // InvalidDataException instead of the signature error.
        File.Copy(planPath, outside);
        Assert.Equal(1, Fixture.Run(updater, null, "--plan", outside));
        Assert.Contains("InvalidDataException", File.ReadAllText(Path.Combine(Path.GetDirectoryName(updater), "updater-error.log")));
    }

    /// <summary>
    /// Reads the log that a copied updater writes beside itself.
    /// </summary>
    static string Log(string updater) => File.ReadAllText(Path.Combine(Path.GetDirectoryName(updater), "updater-error.log"));

    [Fact]
    public void ElevatedClientUpdateRefusesThePreparedManifestAndLeavesTheGameFiles()
    {
        using var root = new TempDir();
        var updater = Fixture.CopyUpdater(root.Path);
        // The shipped launcher configuration is copied into the root beside the updater.
        File.Copy(Path.Combine(Fixture.Built, "launcher.config.json"), root.File("launcher.config.json"));
        root.File("Neuz.exe", "old neuz");
        using var prepared = new TempDir();
        prepared.File("Neuz.exe.ready", "neuz");
        // The prepared folder lies outside the root and holds a ready payload and a manifest
        // signed by the throwaway key; the run must fail with CryptographicException.
        ManifestSerializer.WriteFile(prepared.File("signed-manifest.json"), Fixture.Manifest());
        var before = Fixture.Snapshot(root.Path);

        Assert.Equal(1, Fixture.Run(updater, null, "--elevated-client-update", prepared.Path));
        Assert.Contains("CryptographicException", Log(updater));
        Assert.Equal(before, Fixture.Snapshot(root.Path));
    }

    /// <summary>
    /// Runs once for each recovery mode, each with its own state folder.
    /// </summary>
    [Theory]
    [InlineData("--elevated-recover-client", ".patch")]
    [InlineData("--elevated-recover-launcher", ".launcher-update")]
    public void RecoveryRefusesAReceiptThatIsNotAuthenticAndKeepsTheJournal(string mode, string folder)
    {
        using var root = new TempDir();
        var updater = Fixture.CopyUpdater(root.Path);
        ManifestSerializer.WriteFile(root.File(folder + "/installed.json"), Fixture.Manifest());
        var journal = root.File(folder + "/transaction.json");
        // A receipt together with a journal in the Committing state is what recovery finds; the
        // journal is part of the snapshot, so the test fails if recovery removes or rewrites it.
        SafeTransaction.WriteJournal(journal, new SafeTransactionState { State = "Committing" });
        var before = Fixture.Snapshot(root.Path);

        Assert.Equal(1, Fixture.Run(updater, null, mode));
        Assert.Contains("CryptographicException", Log(updater));
        Assert.Equal(before, Fixture.Snapshot(root.Path));
    }

    [Fact]
    public void ProtectedLauncherChainStepsStopAtTheirFirstGuard()
    {
        using var user = new TempDir();
        // LOCALAPPDATA is set only in the child processes' environment, so this TempDir is made
        // without redirecting the test process.
        var environment = new Dictionary<string, string> { ["LOCALAPPDATA"] = user.Path };
        using var root = new TempDir();
        Fixture.CopyUpdater(root.Path);
        using var elsewhere = new TempDir();
        // A trailing slash makes File create the stage folder itself and return its path.
        var stage = elsewhere.File("stage/");
        var before = Fixture.Snapshot(root.Path);

        // The watcher's staging folder lies outside JalnoMex/Updater/launcher.
        var watcher = Fixture.CopyUpdater(Path.Combine(stage, "bootstrap"));
        Assert.Equal(1, Fixture.Run(watcher, environment, "--protected-launcher-update", root.Path, stage, "12345"));
        Assert.Contains("InvalidDataException", Log(watcher));

        // The apply step runs from somewhere other than the install root.
        var apply = Fixture.CopyUpdater(elsewhere.File("copy/"));
        // Each step gets its own copy of the updater, so each reads its own log.
        Assert.Equal(1, Fixture.Run(apply, environment, "--elevated-launcher-apply", root.Path, stage));
        Assert.Contains("InvalidDataException", Log(apply));

        // The commit step gets a staging folder outside JalnoMex/Updater/launcher.
        var commit = Fixture.CopyUpdater(elsewhere.File("commit/"));
        Assert.Equal(1, Fixture.Run(commit, environment, "--elevated-launcher-commit", root.Path, stage, "12345"));
        Assert.Contains("InvalidDataException", Log(commit));

        // No commit-process-id was written, so the commit step stopped before recording a process.
        Assert.False(File.Exists(Path.Combine(stage, "commit-process-id")));
        Assert.Equal(before, Fixture.Snapshot(root.Path));
        // Snapshot lists only files, so this check catches an empty .launcher-update folder that
        // the comparison above would miss.
        Assert.False(Directory.Exists(Path.Combine(root.Path, ".launcher-update")));
    }
}
