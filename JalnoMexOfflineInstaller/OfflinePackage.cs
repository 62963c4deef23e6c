/*
 * Unpacks a payload appended to the running executable into a new folder under local application
 * data, then launches the setup program unpacked there. Main reads the embedded JSON layout and
 * finds the payload through a fixed 24-byte footer. It then passes each part in turn to Extract,
 * which copies that part's byte range and checks its size and SHA-256. The parts must cover the
 * payload contiguously, starting at offset zero. The command-line mode decides whether setup runs,
 * whether its output is logged, and whether the staging folder is deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace JalnoMexOfflineInstaller
{
    /// <summary>
    /// Offset counts from the start of the payload, not from the start of the executable, and
    /// Sha256 is compared as hex without regard to case.
    /// </summary>
    [DataContract]
    internal sealed class Part
    {
        [DataMember]
        public string Name;
        [DataMember]
        public long Offset;
        [DataMember]
        public long Size;
        [DataMember]
        public string Sha256;
    }

    /// <summary>
    /// PayloadBytes must equal both the sum of all part sizes and the distance from the payload
    /// start to the footer.
    /// </summary>
    [DataContract]
    internal sealed class Layout
    {
        [DataMember]
        public List<Part> Parts;
        [DataMember]
        public long PayloadBytes;
    }

    internal static class Program
    {
        /// <summary>
        /// Sixteen ASCII bytes that must match footer bytes 0 to 15 exactly.
        /// </summary>
        private static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("ECLIPSEOFFLINE01");
        /// <summary>
        /// Returns the SHA-256 as uppercase hex, with the dashes from BitConverter removed, so it
        /// can be compared directly with Part.Sha256.
        /// </summary>
        private static string Hash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", String.Empty);
        }
        /// <summary>
        /// Copies Size bytes, starting at baseOffset plus Offset, from the executable stream into
        /// root. It then rereads the written file to check its length and hash, and throws on any
        /// mismatch so that Main stops.
        /// </summary>
        private static void Extract(Stream self, long baseOffset, string root, Part p)
        {
            // Rejects parent segments, drive or rooted names and backslashes, so subfolders can
            // only be written with forward slashes.
            if (p.Offset < 0 || p.Size <= 0 || p.Name.Contains("..") || p.Name.Contains(":") || p.Name.StartsWith("/") || p.Name.Contains("\\"))
                throw new InvalidDataException("Invalid offline package layout.");
            string dest = Path.GetFullPath(Path.Combine(root, p.Name));
            if (!dest.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid offline path.");
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            self.Position = checked(baseOffset + p.Offset);
            // CreateNew makes a second part with an already used name throw instead of overwriting
            // the first file.
            using (FileStream output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[1024 * 1024];
                long remaining = p.Size;
                while (remaining > 0)
                {
                    // Reads at most 1 MiB per pass, so a 2.5 MiB part takes reads of 1, 1 and 0.5
                    // MiB. The cast cannot overflow because the minimum never exceeds the buffer
                    // length.
                    int read = self.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (read == 0) throw new EndOfStreamException("Incomplete offline installer.");
                    output.Write(buffer, 0, read);
                    remaining -= read;
                }
                output.Flush(true);
            }
            if (new FileInfo(dest).Length != p.Size || !String.Equals(Hash(dest), p.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Offline payload verification failed.");
        }
        [STAThread]
        private static int Main(string[] args)
        {
            string stage = null;
            try
            {
                // Only two argument shapes are accepted: --install-test followed by a log path, or
                // --verify-offline alone. Anything else throws before any folder is created.
                bool smoke = args.Length == 2 && args[0] == "--install-test";
                bool verifyOnly = args.Length == 1 && args[0] == "--verify-offline";
                if (args.Length != 0 && !smoke && !verifyOnly) throw new InvalidDataException("Unsupported installer arguments.");
                Layout layout;
                using (Stream manifest = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("OfflineLayout.json"))
                    layout = (Layout)new DataContractJsonSerializer(typeof(Layout)).ReadObject(manifest);
                // A new GUID folder for every run keeps runs apart, which Extract's CreateNew
                // depends on.
                stage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalnoMex", "Installer", "Offline", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(stage);
                using (FileStream self = File.OpenRead(System.Reflection.Assembly.GetExecutingAssembly().Location))
                {
                    if (self.Length < 24) throw new InvalidDataException("Missing offline payload.");
                    self.Position = self.Length - 24;
                    byte[] footer = new byte[24];
                    if (self.Read(footer, 0, 24) != 24) throw new EndOfStreamException();
                    for (int i = 0; i < Magic.Length; i++) if (footer[i] != Magic[i]) throw new InvalidDataException("Missing offline payload marker.");
                    // Bytes 16 to 23 hold the payload start. With a start of 1000 and PayloadBytes
                    // of 500, the file must be exactly 1524 bytes long.
                    long baseOffset = BitConverter.ToInt64(footer, 16);
                    if (baseOffset <= 0 || checked(baseOffset + layout.PayloadBytes + 24) != self.Length) throw new InvalidDataException("Offline installer length mismatch.");
                    long expected = 0;
                    foreach (Part part in layout.Parts)
                    {
                        // Parts must be listed in order with no gaps. Sizes 10 and 20 need offsets
                        // 0 and 10, and expected ends at 30.
                        if (part.Offset != expected) throw new InvalidDataException("Non-contiguous payload.");
                        expected = checked(expected + part.Size);
                        Extract(self, baseOffset, stage, part);
                    }
                    if (expected != layout.PayloadBytes) throw new InvalidDataException("Incomplete payload layout.");
                }
                if (verifyOnly) return 0;
                ProcessStartInfo start = new ProcessStartInfo { FileName = Path.Combine(stage, "JalnoMexSetup.exe"), WorkingDirectory = stage, UseShellExecute = false, CreateNoWindow = smoke };
                if (smoke)
                {
                    start.Arguments = "--install-from \"" + stage + "\" \"" + Path.GetFullPath(args[1]) + "\"";
                    start.RedirectStandardOutput = true;
                    start.RedirectStandardError = true;
                }
                using (Process child = Process.Start(start))
                {
                    if (child == null) throw new IOException("Installer could not start.");
                    if (smoke)
                    {
                        // Both pipes are read at the same time before waiting, so the child cannot
                        // stall on a full output buffer.
                        var output = child.StandardOutput.ReadToEndAsync();
                        var error = child.StandardError.ReadToEndAsync();
                        child.WaitForExit();
                        File.WriteAllText(Path.GetFullPath(args[1]) + ".installer-smoke.log", output.Result + error.Result);
                    }
                    else child.WaitForExit();
                    return child.ExitCode;
                }
            }
            catch (Exception ex)
            {
                // Test mode reports the failure by writing a file next to the given path instead
                // of showing a dialog.
                if (args.Length == 2 && args[0] == "--install-test")
                {
                    File.WriteAllText(Path.GetFullPath(args[1]) + ".installer-smoke-error.txt", ex.GetType().Name + ": " + ex.Message);
                    return 1;
                }
                if (args.Length == 1 && args[0] == "--verify-offline") return 1;
                MessageBox.Show("The offline installer could not verify or install its files. Ensure sufficient disk space and download a fresh copy from an official download mirror.\n\n" + ex.Message, "JalnoMex Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
            finally
            {
                // The staging folder is deleted only in the two test modes, so an interactive run
                // leaves the extracted files in place. stage stays null until the path is chosen,
                // so failures before that point skip the delete.
                if (args.Length != 0 && (args[0] == "--install-test" || args[0] == "--verify-offline") && stage != null && Directory.Exists(stage)) { try { Directory.Delete(stage, true); } catch { } }
            }
        }
    }
}
