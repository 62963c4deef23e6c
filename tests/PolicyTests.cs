/*
 * Tests the path rules that decide what the patcher may touch, using plain inputs and expected
 * verdicts. PatchPolicy is checked for user-owned, ignored, launch-required, replaceable and
 * deletable paths, and PathSecurity for resolving relative paths inside an install root.
 * ReleaseValidator is checked against its client and server allowlists and its exact-tree check,
 * which stage files in a temporary folder. ReleaseGenerator is checked for its order of checks and
 * for reading a private key from plain XML or a DPAPI-protected file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using FensaVio.Patcher.Core;
using Xunit;

namespace JalnoMex.Tests;

/// <summary>Path rules, the patch policy and the release tools.</summary>
public class PolicyTests
{
    [Fact]
    public void PolicySortsPathsIntoItsCategories()
    {
        var policy = new PatchPolicy();
        // The same file name counts as user-owned at the root but not under data, so the rule
        // looks at the whole relative path, not just the file name.
        Assert.True(policy.IsUserMutable("neuz.ini"));
        Assert.True(policy.IsUserMutable("Screenshots/a.png"));
        Assert.False(policy.IsUserMutable("data/neuz.ini"));
        Assert.True(policy.IsIgnored("data/Updater.exe"));
        Assert.True(policy.IsIgnored("data/a.res.bak"));
        Assert.True(policy.IsRequiredAtLaunch("Neuz.exe"));
        Assert.False(policy.IsRequiredAtLaunch("data/Neuz.exe"));

        Assert.True(policy.CanReplace("Neuz.exe"));
        // Backslash separators are accepted, so data\a.res is treated like data/a.res.
        Assert.True(policy.CanReplace("data\\a.res"));
        // Each refused path stands for one kind of file: user settings, logs, backups, the
        // launcher and its core library, launcher configuration, launcher staging, debug output
        // and an unknown executable; the path is the assertion message so a failure names it.
        foreach (var path in new[] { "neuz.ini", "logs/a.txt", "a.old", "JalnoMexLauncher.exe", "FensaVio.Patcher.Core.dll", "data/launcher.config.json", ".launcher-update/a", "debug/a.res", "tool.exe" })
            Assert.False(policy.CanReplace(path), path);
        // Deletion is narrower than replacement: a data resource may be removed, but a library and
        // a log may not.
        Assert.True(policy.CanDelete("data/a.res"));
        Assert.False(policy.CanDelete("a.dll"));
        Assert.False(policy.CanDelete("logs/a.txt"));
    }

    [Fact]
    public void PathSecurityRefusesPathsThatCouldLeaveTheRoot()
    {
        using var root = new TempDir();
        // A valid path with a backslash resolves to the platform-joined full path under the root.
        Assert.Equal(Path.Combine(root.Path, "data", "a.res"), PathSecurity.ResolveInsideRoot(root.Path, "data\\a.res"));
        // Each entry is refused for its own reason: parent traversal, an absolute or UNC root, a
        // drive letter, an empty segment, a leading space, reserved device names with or without
        // extension, a segment ending in a dot, a percent escape, and a length of 201.
        foreach (var path in new[] { "../a", "data/../../a", "/etc/passwd", "\\\\server\\share", "C:/a", "a//b", " a", "data/nul.txt", "COM1", "data./a", "a%2e", new string('a', 201) })
            Assert.Throws<InvalidDataException>(() => PathSecurity.ResolveInsideRoot(root.Path, path));
        // A 200-character name is accepted, so with the 201 case above the length limit falls
        // between 200 and 201.
        Assert.Equal(200, PathSecurity.NormalizeRelativePath(new string('a', 200)).Length);
    }

    [Fact]
    public void ReleaseValidatorAllowsClientAndServerPathsByTheirOwnRules()
    {
        foreach (var path in new[] { "Neuz.exe", "JalnoMexUpdater.exe", "data/a.res", "debugger/a.res" })
            Assert.True(ReleaseValidator.IsAllowed(path), path);
        foreach (var path in new[] { "tool.exe", "data/tool.exe", "Debug/a.res", "migrations/001.sql", "a.h", "server/a.res", "private.txt", "data/.env", "a.pdb" })
            Assert.False(ReleaseValidator.IsAllowed(path), path);
        // The second argument switches to the server rules, under which SQL under migrations,
        // resource/define.h and tool.exe are allowed.
        foreach (var path in new[] { "migrations/001.sql", "resource/define.h", "tool.exe" })
            Assert.True(ReleaseValidator.IsAllowed(path, true), path);
        // Client executables and the same kinds of file at other paths fail the server rules, so
        // the two rule sets are separate rather than one widening the other.
        foreach (var path in new[] { "Neuz.exe", "JalnoMexLauncher.exe", "resource/other.h", "define.h", "data/001.sql" })
            Assert.False(ReleaseValidator.IsAllowed(path, true), path);
    }

    [Fact]
    public void ExactTreeRefusesUnlistedSecretAndMissingFiles()
    {
        using var stage = new TempDir();
        stage.File("Neuz.exe", "neuz");
        stage.File("data/a.ini", "volume=1");
        var listed = new[] { "Neuz.exe", "data/a.ini" };
        // A tree that matches the list exactly passes with no exception.
        ReleaseValidator.ValidateExactTree(stage.Path, listed);

        stage.File("data/b.res", "b");
        // An unlisted extra file fails with a message naming it unallowlisted; it is deleted
        // afterwards so the next case has only one fault.
        Assert.Contains("Unallowlisted", Assert.Throws<InvalidDataException>(() => ReleaseValidator.ValidateExactTree(stage.Path, listed)).Message);
        File.Delete(stage.File("data/b.res"));

        // The file is listed, but content that looks like a password assignment trips the secret
        // scan.
        stage.File("data/a.ini", "password = hunter2");
        Assert.Contains("SECRET_PRESENT", Assert.Throws<InvalidDataException>(() => ReleaseValidator.ValidateExactTree(stage.Path, listed)).Message);

        stage.File("data/a.ini", "volume=1");
        // A listed file missing from the stage throws FileNotFoundException rather than
        // InvalidDataException.
        Assert.Throws<FileNotFoundException>(() => ReleaseValidator.ValidateExactTree(stage.Path, new[] { "Neuz.exe", "data/a.ini", "data/c.res" }));
    }

    [Fact]
    public void GenerateTestChecksTheTreeThenRefusesAKeyThatIsNotTheTestRoot()
    {
        using var keys = new TempDir();
        var key = keys.File("key.xml", Fixture.Key.ToXmlString(true));
        using var stage = new TempDir();
        stage.File("Neuz.exe", "neuz");
        stage.File("extra.res", "x");
        // The unlisted extra file makes generation fail with InvalidDataException while the key is
        // still one it would refuse.
        Assert.Throws<InvalidDataException>(() => ReleaseGenerator.GenerateTest(stage.Path, new[] { "Neuz.exe" }, "0.9.9", 1, key));

        File.Delete(stage.File("extra.res"));
        // With the tree fixed, the throwaway key is refused because it is not the test trust root,
        // which shows that the tree check runs first.
        var failure = Assert.Throws<CryptographicException>(() => ReleaseGenerator.GenerateTest(stage.Path, new[] { "Neuz.exe" }, "0.9.9", 1, key));
        Assert.Contains("TEST trust root", failure.Message);
    }

    [Fact]
    public void ReadPrivateKeyReadsPlainXmlAndDpapiFiles()
    {
        using var keys = new TempDir();
        var xml = Fixture.Key.ToXmlString(true);
        Assert.Equal(xml, ReleaseGenerator.ReadPrivateKey(keys.File("key.xml", xml)));
        var dpapi = keys.File("key.xml.dpapi");
        // The protected form is the UTF-8 XML protected for the current user with no extra
        // entropy; ReadPrivateKey must return the same text from it.
        File.WriteAllBytes(dpapi, ProtectedData.Protect(Encoding.UTF8.GetBytes(xml), null, DataProtectionScope.CurrentUser));
        Assert.Equal(xml, ReleaseGenerator.ReadPrivateKey(dpapi));
    }
}
