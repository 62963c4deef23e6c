/*
 * Extracts five files embedded as manifest resources into a per-user folder named after the
 * running executable's hash, checks each written file against the SHA-256 of its resource, then
 * runs the extracted setup program and returns its exit code. Main does the whole job, and Hash
 * serves both the folder name and the file checks. Any exception ends in a warning dialog and exit
 * code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace JalnoMexInstaller
{
    internal static class Program
    {
        /// <summary>
        /// Each name is read from the resource "payload." plus the name and written under the same
        /// file name. The first entry is the program launched after extraction.
        /// </summary>
        private static readonly string[] Names = new string[] {
            "JalnoMexSetup.exe",
            "FensaVio.Patcher.Core.dll",
            "SEASON0_RELEASE_MANIFEST.json",
            "full-client-index.json",
            "installer.config.json"
        };
        /// <summary>
        /// Returns the file's SHA-256 as 64 uppercase hex digits with the dashes removed, so
        /// BitConverter's "AB-CD" becomes "ABCD".
        /// </summary>
        private static string Hash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                string executable = Assembly.GetExecutingAssembly().Location;
                string local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
                // Falls back to the system's local application data folder when the variable is
                // empty, relative, or a UNC path starting with two backslashes.
                string root = string.IsNullOrWhiteSpace(local) || !Path.IsPathRooted(local) || local.StartsWith(@"\\", StringComparison.Ordinal)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                    : Path.GetFullPath(local);
                // The first 24 hex digits of the executable's hash give each distinct build its
                // own folder.
                string directory = Path.Combine(root, "JalnoMex", "Installer", "Bootstrap", Hash(executable).Substring(0, 24));
                Directory.CreateDirectory(directory);
                Assembly assembly = Assembly.GetExecutingAssembly();
                foreach (string name in Names)
                {
                    string target = Path.Combine(directory, name);
                    // Writing to a ".new" file and then moving it keeps a partly written copy from
                    // sitting under the final name.
                    string temp = target + ".new";
                    using (Stream source = assembly.GetManifestResourceStream("payload." + name))
                    {
                        if (source == null) throw new InvalidDataException("Installer payload is incomplete.");
                        using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            source.CopyTo(output);
                            output.Flush(true);
                        }
                    }
                    // File.Move throws if the destination already exists, so the old copy is
                    // deleted first.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(temp, target);
                    // The resource is opened again because the first stream was read to its end by
                    // the copy.
                    using (Stream source = assembly.GetManifestResourceStream("payload." + name))
                    using (SHA256 sha = SHA256.Create())
                    {
                        string expected = BitConverter.ToString(sha.ComputeHash(source)).Replace("-", "");
                        if (!string.Equals(expected, Hash(target), StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Installer payload verification failed.");
                    }
                }
                // A single "--self-test" argument stops after extraction and verification and
                // returns 0 without launching anything.
                if (args.Length == 1 && args[0] == "--self-test") return 0;
                Process child = Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(directory, "JalnoMexSetup.exe"),
                    WorkingDirectory = directory,
                    UseShellExecute = false
                });
                if (child == null) throw new IOException("Installer could not open.");
                child.WaitForExit();
                return child.ExitCode;
            }
            catch
            {
                // A missing resource, a hash mismatch or a failed launch all end here, and the
                // exception's details are not shown.
                MessageBox.Show("JalnoMex Setup could not open. Download a fresh installer from the JalnoMex website.", "JalnoMex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
        }
    }
}
