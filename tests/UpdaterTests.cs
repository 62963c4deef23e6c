using System.Collections.Generic;
using System.IO;
using FensaVio.Patcher.Core;
using Xunit;

namespace JalnoMex.Tests;

/// <summary>The built updater, run under Mono in a temporary install root.</summary>
public class UpdaterTests
{
    [Fact]
    public void PlanModeRefusesAnUntrustedPlanAndLeavesTheLauncher()
    {
        using var root = new TempDir();
        var updater = Fixture.CopyUpdater(root.File(".launcher-update/bootstrap/x"));
        root.File("JalnoMexLauncher.exe", "old launcher");
        var entry = Fixture.Entry("JalnoMexLauncher.exe", "new launcher");
        var staged = ".launcher-update/payloads/" + entry.Sha256 + "/JalnoMexLauncher.exe.ready";
        root.File(staged, "new launcher");
        var manifest = Fixture.Manifest();
        manifest.LauncherFiles.Add(entry);
        Fixture.Sign(manifest);
        var plan = new SelfUpdatePlan { LauncherRoot = root.Path, RelaunchExecutable = "JalnoMexLauncher.exe", RelaunchArguments = "", Manifest = manifest };
        plan.Files.Add(new SelfUpdateFile { StagedPath = staged, TargetPath = "JalnoMexLauncher.exe", Sha256 = entry.Sha256 });
        var planPath = root.File(".launcher-update/update-plan.json");
        ManifestSerializer.WriteFile(planPath, plan);
        var before = Fixture.Snapshot(root.Path);

        var result = Fixture.Run(updater, null, "--plan", planPath);

        Assert.Equal(1, result.Code);
        Assert.Contains("CryptographicException", File.ReadAllText(Path.Combine(Path.GetDirectoryName(updater), "updater-error.log")));
        Assert.Equal(before, Fixture.Snapshot(root.Path));

        // The same plan outside the installation storage is refused before it is looked at.
        var outside = root.File("update-plan.json");
        File.Copy(planPath, outside);
        Assert.Equal(1, Fixture.Run(updater, null, "--plan", outside).Code);
        Assert.Contains("InvalidDataException", File.ReadAllText(Path.Combine(Path.GetDirectoryName(updater), "updater-error.log")));
    }
}
