/*
 * Tests that client options are read from a per-user copy under the redirected local application
 * data before the install root's copy, and that saving writes only the per-user copy. Tests that
 * the shipped launcher configuration loads with its expected values, and that user launcher
 * settings survive a save and load and fall back to defaults when the file is corrupt. Each test
 * that touches per-user storage first opens a TempDir with localAppData set, so LOCALAPPDATA
 * points at a private folder until that TempDir is disposed.
 */
using System.IO;
using System.Linq;
using System.Text;
using FensaVio.Patcher.Core;
using Xunit;

namespace JalnoMex.Tests;

/// <summary>The game client's options and the launcher's settings, kept under local application data.</summary>
public class OptionsTests
{
    [Fact]
    public void ReadPrefersThePerUserOptions()
    {
        // Created before any read so the per-user lookup lands in an empty private folder;
        // disposing it at the end of the test restores the previous LOCALAPPDATA.
        using var user = new TempDir(localAppData: true);
        using var root = new TempDir();
        root.File("neuz.ini", "resolution 800 600\r\n");
        // With no per-user file yet, the root file answers for resolution, and a key absent from
        // it (Sound) yields the supplied default.
        Assert.Equal("800 600", ClientOptions.Read(root.Path, "resolution", "1280 720"));
        Assert.Equal("1 1.0 1.0", ClientOptions.Read(root.Path, "Sound", "1 1.0 1.0"));
        // The per-user key is written in upper case and still matches the lookup of resolution, so
        // keys compare without regard to case, and the per-user value replaces the root's 800 600.
        user.File("JalnoMex/neuz.ini", "RESOLUTION 1920 1080\r\n");
        Assert.Equal("1920 1080", ClientOptions.Read(root.Path, "resolution", "1280 720"));
    }

    [Fact]
    public void SaveWritesTheOptionsKeepsTheSoundSwitchAndBomAndRefusesBadValues()
    {
        using var user = new TempDir(localAppData: true);
        using var root = new TempDir();
        // Written with a byte order mark so the test can check that the saved copy keeps one.
        File.WriteAllText(root.File("neuz.ini"), "resolution 800 600\r\nSound 0 1.0 1.0\r\nlanguage 1\r\n", new UTF8Encoding(true));

        ClientOptions.Save(root.Path, "1920 1080", true, 0.5, 0.8);

        var bytes = File.ReadAllBytes(Path.Combine(user.Path, "JalnoMex", "neuz.ini"));
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
        // Traced: resolution is replaced in place, Sound keeps its first field 0 while the two
        // volumes become 0.50 and 0.80, language is untouched, and fullscreen, absent before, is
        // appended as 1 for true.
        Assert.Equal("resolution 1920 1080\r\nSound 0 0.50 0.80\r\nlanguage 1\r\nfullscreen 1\r\n", Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
        // The root copy is unchanged, so Save writes only to the per-user folder.
        Assert.Equal("resolution 800 600\r\nSound 0 1.0 1.0\r\nlanguage 1\r\n", File.ReadAllText(root.File("neuz.ini")));

        // Each tuple breaks one rule: a resolution that is refused, a NaN volume, a volume above 1
        // and a volume below 0.
        foreach (var (resolution, effects, music) in new[] { ("1000 1000", 0.5, 0.5), ("1920 1080", double.NaN, 0.5), ("1920 1080", 0.5, 1.5), ("1920 1080", -0.1, 0.5) })
            Assert.Throws<InvalidDataException>(() => ClientOptions.Save(root.Path, resolution, false, effects, music));
    }

    [Fact]
    public void ShippedLauncherConfigurationLoads()
    {
        var configuration = LauncherConfiguration.Load(Path.Combine(Fixture.Built, "launcher.config.json"));
        Assert.True(configuration.RequireProductionSignature);
        Assert.False(configuration.AllowStagingChannel);
        Assert.Equal("Neuz.exe", configuration.GameExecutable);
        Assert.Equal("sunkist", configuration.GameArguments);
        // The shipped configuration carries an empty manifest public key, and each of the five
        // URLs checked next points at localhost over HTTPS.
        Assert.Equal("", configuration.ManifestPublicKeyXml);
        foreach (var url in new[] { configuration.ProductionManifestUrl, configuration.ProductionPointerUrl, configuration.StatusUrl, configuration.NewsUrl, configuration.WebsiteUrl })
            Assert.StartsWith("https://localhost/", url);
        // ValidateSourceUri throws on a refused URI, so reaching the end of the test means the
        // production manifest URL passes the Production rules.
        PatchSource.ValidateSourceUri(new System.Uri(configuration.ProductionManifestUrl), "Production");
    }

    [Fact]
    public void UserSettingsRoundTripAndFallBackWhenCorrupt()
    {
        using var user = new TempDir(localAppData: true);
        new UserLauncherSettings { GameDirectory = "/games/jalnomex", Channel = "Staging" }.Save();
        var loaded = UserLauncherSettings.LoadOrDefault("/default");
        Assert.Equal("/games/jalnomex", loaded.GameDirectory);
        Assert.Equal("Staging", loaded.Channel);

        // Overwriting the saved file with malformed JSON makes LoadOrDefault return the supplied
        // directory and the Production channel instead of throwing.
        File.WriteAllText(UserLauncherSettings.SettingsPath, "{ not json");
        loaded = UserLauncherSettings.LoadOrDefault("/default");
        Assert.Equal("/default", loaded.GameDirectory);
        Assert.Equal("Production", loaded.Channel);
    }
}
