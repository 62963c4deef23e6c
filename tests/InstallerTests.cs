/*
 * Runs the built offline and online installers under Mono. Each run points the local application
 * data folder at a temporary directory. The offline test checks that verification unpacks nothing
 * and that an install-test runs the setup with --install-from. It checks the setup's file listing
 * and that one flipped byte makes verification fail. The online test checks that its self-test
 * unpacks exactly five payload files, each matching its embedded resource.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using FensaVio.Patcher.Core;
using Xunit;

namespace JalnoMex.Tests;

/// <summary>The built installers, run under Mono with their own local application data.</summary>
public class InstallerTests
{
    [Fact]
    public void OfflineInstallerVerifiesItsPayloadAndRunsSetupFromIt()
    {
        using var data = new TempDir();
        // Under Mono the local application data folder is XDG_DATA_HOME.
        var environment = new Dictionary<string, string> { ["XDG_DATA_HOME"] = data.Path };
        var installer = Path.Combine(Fixture.Built, "JalnoMexOfflineInstaller.exe");
        // The folder where the offline installer unpacks. It must stay empty after a verify-only
        // run, whether it passes or fails.
        var stages = Path.Combine(data.Path, "JalnoMex", "Installer", "Offline");

        Assert.Equal(0, Fixture.Run(installer, environment, "--verify-offline"));
        Assert.Empty(Directory.GetDirectories(stages));

        var log = data.File("smoke");
        Assert.Equal(0, Fixture.Run(installer, environment, "--install-test", log));
        var output = File.ReadAllText(log + ".installer-smoke.log");
        Assert.Contains("--install-from", output);
        // The setup lists each file it installs from with its size. Matching the Core DLL's size
        // ties the unpacked copy to the built one.
        Assert.Contains("FensaVio.Patcher.Core.dll " + new FileInfo(Path.Combine(Fixture.Built, "FensaVio.Patcher.Core.dll")).Length, output);

        // One payload byte changed: the part's hash no longer matches.
        var damaged = data.File("damaged/JalnoMexOfflineInstaller.exe");
        var bytes = File.ReadAllBytes(installer);
        // Flips the lowest bit of the byte 100 bytes from the end of the file.
        bytes[bytes.Length - 100] ^= 1;
        File.WriteAllBytes(damaged, bytes);
        // The damaged copy must exit with 1 and leave no unpacked folder.
        Assert.Equal(1, Fixture.Run(damaged, environment, "--verify-offline"));
        Assert.Empty(Directory.GetDirectories(stages));
    }

    [Fact]
    public void OnlineInstallerSelfTestUnpacksItsFivePayloadFiles()
    {
        using var data = new TempDir();
        var installer = Path.Combine(Fixture.Built, "JalnoMexInstaller.exe");

        Assert.Equal(0, Fixture.Run(installer, new Dictionary<string, string> { ["LOCALAPPDATA"] = data.Path }, "--self-test"));

        // The unpack folder is named by the first 24 hex characters of the installer's own
        // SHA-256.
        var folder = Path.Combine(data.Path, "JalnoMex", "Installer", "Bootstrap", HashUtility.Sha256File(installer).Substring(0, 24));
        var assembly = Assembly.LoadFile(installer);
        var names = new[] { "JalnoMexSetup.exe", "FensaVio.Patcher.Core.dll", "SEASON0_RELEASE_MANIFEST.json", "full-client-index.json", "installer.config.json" };
        Assert.Equal(names.Length, Directory.GetFiles(folder).Length);
        foreach (var name in names)
            using (var resource = assembly.GetManifestResourceStream("payload." + name))
            using (var copy = new MemoryStream())
            {
                resource.CopyTo(copy);
                // Each unpacked file must hash the same as the embedded resource "payload." plus
                // its name.
                Assert.Equal(Fixture.Sha(copy.ToArray()), HashUtility.Sha256File(Path.Combine(folder, name)));
            }
    }
}
