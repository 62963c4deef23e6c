/*
 * Decides which files may ship in a client or server release and checks a staging folder against
 * an exact list. IsAllowed applies path-only deny rules, ValidateFile adds an existence check and
 * a secret scan of text formats, and ValidateExactTree runs ValidateFile on every listed path and
 * then rejects any unlisted file or reparse point found on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace FensaVio.Patcher.Core
{
    /// <summary>
    /// Production release allow-list. Entries are concrete, repository-relative file paths only.
    /// Server header files (.h) are accepted only from an approved list under resource/.
    /// </summary>
    public static class ReleaseValidator
    {
        /// <summary>
        /// Matched against whole lowercase path segments, so a folder named debug is refused but
        /// debugger is not.
        /// </summary>
        private static readonly string[] BadSegments = new[] {
            "source","rebalance documentation","results history","deployment snapshots","backups","_local_backups",
            ".git",".vs","obj","debug","release","node_modules","website","migrations","gm","admin" };
        private static readonly string[] BadExtensions = new[] {
            ".sql",".cpp",".c",".cs",".vcxproj",".sln",".obj",".pch",".pdb",".idb",".ilk",".tlog",
            ".dmp",".mdmp",".bak",".key",".pem",".pfx",".ps1",".bat",".cmd" };

        public static bool IsAllowed(string relative, bool server = false)
        {
            string rel = PathSecurity.NormalizeRelativePath(relative).ToLowerInvariant();
            string name = Path.GetFileName(rel);
            string[] segments = rel.Split('/');
            // The server flag exempts only the migrations segment; for example, server path
            // Migrations/001.sql passes here and again at the extension rule because it starts
            // with migrations/ and ends in .sql, while the same client path is refused here.
            if (segments.Any(s => BadSegments.Contains(s) && !(server && s == "migrations")))
                return false;
            if (name.StartsWith(".env") || name.Contains("private") || name.Contains("credential") || name.Contains("password") || name.Contains("snapshot"))
                return false;
            if (BadExtensions.Contains(Path.GetExtension(rel)) && (!server || !rel.StartsWith("migrations/") || !rel.EndsWith(".sql")))
                return false;
            if (!server)
            {
                if (rel.EndsWith(".h") || rel.StartsWith("server/") || rel.Contains("worlddialog") || name.Contains("worldserver") ||
                    name.Contains("database") || name.Contains("accountserver") || name.Contains("certifier") || name.Contains("gmtool"))
                    return false;
            }
            // Client releases may contain only three named executables, and only at the release
            // root, since the whole relative path is compared.
            if (!server && rel.EndsWith(".exe") && rel != "neuz.exe"
                && rel != "jalnomexlauncher.exe" && rel != "jalnomexupdater.exe")
                return false;
            if (server && (name == "neuz.exe" || name.StartsWith("jalnomexlauncher"))) return false;
            // A server header is accepted only when it is under resource/ and its file name is in
            // this list; any other .h is refused.
            if (server && rel.EndsWith(".h") && (!rel.StartsWith("resource/") || !new[] { "define.h", "defineneuz.h", "definequest.h", "definejob.h", "defineitem.h", "defineworld.h", "defineitemkind.h", "lang.h", "defineobj.h", "defineattribute.h", "defineskill.h", "definetext.h", "definesound.h", "resdata.h", "wndstyle.h", "definelordskill.h", "definehonor.h", "continentdef.h", "definemapcomboboxdata.h", "defineitemgrade.h", "defineitemtype.h" }.Contains(name)))
                return false;
            return true;
        }

        public static void ValidateFile(string root, string relative, bool server = false)
        {
            if (!IsAllowed(relative, server)) throw new InvalidDataException("Prohibited release file: " + relative);
            string path = PathSecurity.ResolveInsideRoot(root, relative);
            if (!File.Exists(path)) throw new FileNotFoundException("Allowlisted file is missing.", relative);
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // Only these text formats are scanned; binaries skip the secret check.
            if (new[] { ".json", ".xml", ".ini", ".cfg", ".config", ".txt", ".sql" }.Contains(ext))
            {
                FileInfo info = new FileInfo(path);
                // Text over 16 MiB is refused outright rather than scanned.
                if (info.Length > 16 * 1024 * 1024) throw new InvalidDataException("Text config too large for secret validation.");
                string text = File.ReadAllText(path);
                // Flags PEM private-key headers, RSA XML containing a private D element, and
                // password, pwd, secret, token or api key assignments; the message never includes
                // the matched text.
                if (Regex.IsMatch(text, @"(?i)(BEGIN (?:RSA |EC |OPENSSH )?PRIVATE KEY|<RSAKeyValue>[\s\S]*<D>|(?:password|pwd|secret|token|api[_-]?key)[""']?\s*[=:]\s*[""']?[^\s""',;}]+)"))
                    throw new InvalidDataException("SECRET_PRESENT in release text config; value redacted.");
            }
        }

        public static void ValidateExactTree(string root, string[] allowlist, bool server = false)
        {
            // Paths are compared case-insensitively after normalization, so A.txt and a.txt count
            // as one entry and trip the duplicate check.
            HashSet<string> expected = new HashSet<string>(allowlist.Select(PathSecurity.NormalizeRelativePath), StringComparer.OrdinalIgnoreCase);
            if (expected.Count != allowlist.Length) throw new InvalidDataException("Duplicate allowlist entry.");
            foreach (string p in expected) ValidateFile(root, p, server);
            Stack<string> folders = new Stack<string>();
            folders.Push(Path.GetFullPath(root));
            while (folders.Count > 0)
            {
                foreach (string entry in Directory.EnumerateFileSystemEntries(folders.Pop()))
                {
                    // For root C:\stage and entry C:\stage\data\a.txt this yields data/a.txt; the
                    // trimmed root length plus one skips the separator.
                    string rel = entry.Substring(Path.GetFullPath(root).TrimEnd('\\').Length + 1).Replace('\\', '/');
                    PathSecurity.ResolveInsideRoot(root, rel);
                    // Reparse points are rejected before directories are pushed, so junctions and
                    // symbolic links are never followed.
                    if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse release entry.");
                    if (Directory.Exists(entry)) folders.Push(entry);
                    else if (!expected.Contains(rel)) throw new InvalidDataException("Unallowlisted file in release staging: " + rel);
                }
            }
        }
    }
}
