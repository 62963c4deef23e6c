/*
 * Keeps one launcher per installation by deriving an install key from the launcher folder and
 * holding both a named mutex and an exclusive lock file under that key; an elevated update handoff
 * skips both. If a Neuz process is already running, it tries to start one more client after
 * checking the signed current release, launcher files, install plan and public status. Any failed
 * check or exception falls back to the normal main window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Threading.Tasks;
using FensaVio.Patcher.Core;

namespace FensaVio.Launcher
{
    public partial class App { Mutex instance; FileStream installLock;
        internal static bool ElevatedUpdateHandoff { get; private set; }
        /// <summary>
        /// OnExplicitShutdown keeps the app alive through the awaits below, before any window
        /// exists.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e) { ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            // Set only when the single argument matches and the process runs as Administrator; a
            // plain user passing the flag still takes the normal path.
            ElevatedUpdateHandoff = e.Args.Length==1 && e.Args[0]=="--elevated-launcher-update" && new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            // Upper-casing the full, trimmed path makes "C:\Games\X\" and "c:\games\x" give the
            // same 64-character hex key for the mutex and lock file.
            string install; using (var sha=SHA256.Create()) install=BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(root.ToUpperInvariant()))).Replace("-","");
            // The mutex is requested as owned; ok is false when another launcher for the same key
            // already holds it.
            if(!ElevatedUpdateHandoff){bool ok; instance = new Mutex(true, "Local\\JalnoMex-"+install, out ok);
                if(!ok){MessageBox.Show("JalnoMex is already open for this installation.", "JalnoMex"); Shutdown(); return;}
                try { string lockDir=Path.Combine(UserDataPaths.JalnoMex,"Launcher","locks"); Directory.CreateDirectory(lockDir);
                    // FileShare.None keeps the file exclusively open until OnExit, so a second
                    // opener fails and reaches the catch.
                    installLock=new FileStream(Path.Combine(lockDir, install+".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch { MessageBox.Show("The launcher could not secure this installation. Please close the other launcher and retry.", "JalnoMex"); Shutdown(); return; }
            }
            base.OnStartup(e);
            try {
                // A true result means a client was started, so the launcher exits without showing
                // a window.
                if (!ElevatedUpdateHandoff && Process.GetProcessesByName("Neuz").Any() && await TryLaunchAdditionalClientAsync(root)) {
                    Shutdown(); return;
                }
            } catch (Exception ex) { LauncherLog.Write("Direct-launch check deferred to launcher: " + ex.GetType().Name); }
            // Switching modes only after MainWindow is assigned makes closing that window end the
            // app.
            var main=new MainWindow(); MainWindow=main; ShutdownMode=ShutdownMode.OnMainWindowClose; main.Show();
        }
        /// <summary>
        /// Every failed gate returns false rather than throwing, leaving the caller to show the
        /// launcher.
        /// </summary>
        static async Task<bool> TryLaunchAdditionalClientAsync(string root) {
            var config = LauncherConfiguration.Load(Path.Combine(root,"launcher.config.json"));
            var engine=new PatchEngine(root); var release=await ReleasePointer.LoadCurrentAsync(config.ProductionPointerUrl,config.ProductionManifestUrl,"Production",root,engine,System.Threading.CancellationToken.None);
            // True when any listed launcher file is not allowed, missing, of the wrong size or of
            // a different SHA-256.
            var current=Assembly.GetExecutingAssembly().GetName().Version; bool selfUpdate=release.LauncherFiles.Any(f=>!SelfUpdateSecurity.IsAllowed(f.Path) || !File.Exists(PathSecurity.ResolveInsideRoot(root,f.Path)) || new FileInfo(PathSecurity.ResolveInsideRoot(root,f.Path)).Length!=f.Size || !HashUtility.EqualsHash(HashUtility.Sha256File(PathSecurity.ResolveInsideRoot(root,f.Path)),f.Sha256));
            if(LauncherGate.RequiresLauncherUpdate(release,current,selfUpdate)) return false;
            var plan=engine.TryFastCurrentPlan(release); if(!LauncherGate.Evaluate(release,plan,current,VerifiedInstallReceipt.HasInterruptedTransaction(root)).CanPlay) return false;
            var status=await PublicInfo.FetchStatusAsync(config.StatusUrl); if(!PublicStatusGate.AllowsPlay(status.State)) return false;
            using (var game=Process.Start(PatchEngine.CreateNeuzStartInfo(root))) {
                // A client that exits within 1.8 seconds counts as a failed launch; disposing the
                // Process object releases only the handle, not the game.
                if(game==null) return false; await Task.Delay(1800); if(game.HasExited) return false;
            }
            LauncherLog.Write("Additional game client launched after signed fast release check.");
            return true;
        }
        /// <summary>
        /// Both are null after an elevated handoff, hence the null-conditional disposal.
        /// </summary>
        protected override void OnExit(ExitEventArgs e) { installLock?.Dispose(); instance?.Dispose(); base.OnExit(e); }
    }
}
