/*
 * Stand-in for JalnoMexSetup.exe, the setup program that both installers unpack and start. The
 * real setup is a program of its own and is not part of this project. This stand-in installs
 * nothing: it prints the arguments it received and each file (relative path and size) of the
 * folder it installs from, which is the folder after --install-from when given, else its own
 * folder, and exits 0.
 */
using System;
using System.IO;

namespace JalnoMexSetup
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("JalnoMexSetup stand-in arguments: " + string.Join(" ", args));
            int from = Array.IndexOf(args, "--install-from");
            string source = Path.GetFullPath(from >= 0 && from + 1 < args.Length ? args[from + 1] : AppDomain.CurrentDomain.BaseDirectory);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                Console.WriteLine(file.Substring(source.TrimEnd(Path.DirectorySeparatorChar).Length + 1) + " " + new FileInfo(file).Length);
            return 0;
        }
    }
}
