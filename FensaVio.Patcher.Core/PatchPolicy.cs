/*
 * Sorts relative client paths into user-owned, ignored, replaceable, deletable and launch-required
 * files, using the lowercase normalized path against fixed lists. PatchPlanner relies on
 * CanReplace and CanDelete to refuse manifest entries.
 */
using System;
using System.IO;
namespace FensaVio.Patcher.Core;

public sealed class PatchPolicy
{
    /// <summary>
    /// Prefixes match the start of the whole lowercase path, while exact names must equal the whole
    /// path, so they apply only at the root.
    /// </summary>
    static readonly string[] MutablePrefixes = ["logs/", ".launcher-update/", "log/", "screenshots/", "screenshot/", "capture/", ".patch/"];
    static readonly string[] MutableExact = ["config.ini", "neuz.ini", "reginfo.dat", "resolution", "launcher.settings.json", "launcher.log"];
    static readonly string[] RequiredRoot = [
        "neuz.exe", "data.res", "datasub1.res", "datasub2.res", "flyff.a", "dsetup.dll", "mfc80.dll", "mfc80u.dll",
        "mfcm80.dll", "mfcm80u.dll", "msvcm80.dll", "msvcp80.dll", "msvcr80.dll", "mss32.dll", "mssmp3.asi",
        "mssogg.asi", "neuzd.dll", "microsoft.vc80.crt.manifest", "microsoft.vc80.mfc.manifest"
    ];

    public bool IsUserMutable(string relative)
    {
        var p = PathSecurity.NormalizeRelativePath(relative).ToLowerInvariant();
        foreach (var exact in MutableExact) if (p == exact) return true;
        foreach (var prefix in MutablePrefixes) if (p.StartsWith(prefix, StringComparison.Ordinal)) return true;
        return false;
    }
    public bool IsIgnored(string relative)
    {
        var p = Path.GetFileName(PathSecurity.NormalizeRelativePath(relative).ToLowerInvariant());
        // Only the file name is tested, so a matching name in any subfolder is ignored.
        return p == "updater.exe" || p == "- start game.bat" || p == "flyffengtest.ini" || p.EndsWith(".bak") || p.EndsWith(".old") || p.EndsWith(".bk") || p.StartsWith("neuz.exe.pre-") || p.StartsWith("propitem.txt.pre-") || p.Contains(".fix-");
    }
    /// <summary>
    /// A path is replaceable only if every other category rejects it, including files that
    /// SelfUpdateSecurity accepts and any launcher.config.json.
    /// </summary>
    public bool CanReplace(string relative) => !IsUserMutable(relative) && !IsIgnored(relative) && ReleaseValidator.IsAllowed(relative, false) && !PathSecurity.NormalizeRelativePath(relative).StartsWith(".launcher-update/", StringComparison.OrdinalIgnoreCase) && !SelfUpdateSecurity.IsAllowed(relative) && !Path.GetFileName(relative).Equals("launcher.config.json", StringComparison.OrdinalIgnoreCase);
    public bool CanDelete(string relative)
    {
        var p = PathSecurity.NormalizeRelativePath(relative).ToLowerInvariant();
        // Files at the root are never deletable. For example, "data/old.res" can pass, while
        // "old.dll" is refused.
        if (!CanReplace(p) || p.IndexOf('/') < 0) return false;
        return true;
    }
    /// <summary>
    /// This matches whole paths against root names only, so a copy under a subfolder does not
    /// count.
    /// </summary>
    public bool IsRequiredAtLaunch(string relative)
    {
        var p = PathSecurity.NormalizeRelativePath(relative).ToLowerInvariant();
        foreach (var root in RequiredRoot) if (p == root) return true;
        return false;
    }
}
