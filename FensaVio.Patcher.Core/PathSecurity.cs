/*
 * Turns relative paths from manifests into absolute paths under an install root and rejects
 * anything that could point elsewhere. NormalizeRelativePath checks the text alone.
 * ResolveInsideRoot then joins it to the root, confirms the full path is still under the root, and
 * rejects reparse points on the target file and on every existing ancestor directory.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Cryptography;

namespace FensaVio.Patcher.Core
{
    public static class PathSecurity
    {
        public static string NormalizeRelativePath(string relative)
        {
            if (string.IsNullOrWhiteSpace(relative)) throw new InvalidDataException("Manifest path is empty.");
            // Backslashes become forward slashes first, so every later check sees one separator,
            // and the returned string uses '/'.
            string value = relative.Replace('\\', '/');
            // The 200-character limit applies after that rewrite. Leading or trailing whitespace
            // is rejected, not trimmed.
            if (value.Length > 200 || value != value.Trim()) throw new InvalidDataException("Unsafe path length or whitespace.");
            if (value.StartsWith("/", StringComparison.Ordinal) || value.StartsWith("//", StringComparison.Ordinal)
                || Path.IsPathRooted(value) || value.IndexOf(':') >= 0)
                throw new InvalidDataException("Absolute, drive, or UNC paths are forbidden: " + relative);
            string[] parts = value.Split('/');
            foreach (string part in parts)
            {
                // Empty segments also catch doubled or trailing slashes, such as "a//b" or "a/".
                if (part.Length == 0 || part == "." || part == "..") throw new InvalidDataException("Path traversal or empty segment is forbidden: " + relative);
                if (part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("Invalid path characters: " + relative);
                if (part.EndsWith(".") || part.EndsWith(" ") || part.Contains("%")) throw new InvalidDataException("Ambiguous Windows or URL path.");
                // Only the text before the first dot is tested, so "nul.txt" and "com1.log" are
                // rejected while "console" passes.
                if (Regex.IsMatch(part.Split('.')[0].ToUpperInvariant(), "^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])$"))
                    throw new InvalidDataException("Windows device name is forbidden.");
            }
            return string.Join("/", parts);
        }

        public static string ResolveInsideRoot(string root, string relative)
        {
            string normalized = NormalizeRelativePath(relative);
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullTarget = Path.GetFullPath(Path.Combine(fullRoot, normalized.Replace('/', Path.DirectorySeparatorChar)));
            // Adding the separator to the root stops a sibling folder such as "C:\GameX" from
            // passing for root "C:\Game". The comparison ignores case.
            if (!fullTarget.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Path escapes game root: " + relative);
            EnsureNoReparseAncestor(fullRoot, fullTarget);
            if (File.Exists(fullTarget) && (File.GetAttributes(fullTarget) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Reparse-point patch files are forbidden: " + relative);
            return fullTarget;
        }

        /// <summary>
        /// Walks up from the target's parent to the top of the path, not only to the install root,
        /// so a link above the root is rejected too. Directories that do not exist yet are skipped.
        /// </summary>
        private static void EnsureNoReparseAncestor(string root, string target)
        {
            string current = Path.GetDirectoryName(target);
            while (!string.IsNullOrEmpty(current))
            {
                if (Directory.Exists(current) && (new DirectoryInfo(current).Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Reparse-point patch paths are forbidden: " + current);
                current = Path.GetDirectoryName(current);
            }
        }
    }
}
