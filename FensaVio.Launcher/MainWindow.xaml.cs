/*
 * Drives the launcher window through a single state machine: after loading, it reads
 * configuration, recovers any interrupted client or launcher transaction, loads the current signed
 * manifest and builds a patch plan. A launcher that needs updating is replaced first; otherwise
 * missing or damaged game files are applied, either in-process or by an elevated helper when the
 * install folder is not writable. Every result ends in SetState, which also decides which buttons
 * are enabled from the current state and the last public server status. Long work runs on pool
 * threads, and its progress is marshalled back to the UI thread. A shared CancellationTokenSource
 * is replaced for each operation and cancelled by the Cancel button or on close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FensaVio.Patcher.Core;

namespace FensaVio.Launcher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Every screen the launcher can show. Only the states listed in IsBusy lock the buttons.
        /// Everything else, including ERROR, UPDATE_REQUIRED and LauncherUpdate, leaves Check,
        /// Repair and Settings usable.
        /// </summary>
        private enum LauncherState
        {
            INITIALIZING,
            CHECKING_FOR_UPDATES,
            UPDATE_REQUIRED,
            DOWNLOADING,
            VERIFYING_DOWNLOAD,
            APPLYING_UPDATE,
            VERIFYING_CLIENT,
            REPAIR_REQUIRED,
            READY_TO_PLAY,
            ERROR,
            MAINTENANCE,
            ServerUnavailable,
            LauncherUpdate
        }

        /// <summary>
        /// Loaded once in InitializeAsync and never replaced. The link buttons cope with it being
        /// null, because loading can fail.
        /// </summary>
        private LauncherConfiguration _config;
        /// <summary>
        /// Replaced whole when the settings dialog is accepted. GameDirectory and Channel decide
        /// every path and manifest location used below.
        /// </summary>
        private UserLauncherSettings _settings;
        /// <summary>
        /// The manifest and the plan are cleared at the start of each refresh, so a failed check
        /// cannot leave an older release looking verified.
        /// </summary>
        private PatchManifest _manifest;
        private PatchPlan _plan;
        private LauncherState _state = LauncherState.INITIALIZING;
        /// <summary>
        /// Shared by the current operation, the Cancel button and the Closed handler. RefreshAsync
        /// and ApplyAsync each install a fresh source before starting work.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// True while an operation owns the UI. While it is true, SetState disables Check, Repair
        /// and Play and enables Cancel, the status timer skips its poll, and progress callbacks are
        /// accepted only in this condition.
        /// </summary>
        private bool IsBusy
        {
            get
            {
                return new[]
                {
                    LauncherState.INITIALIZING,
                    LauncherState.CHECKING_FOR_UPDATES,
                    LauncherState.DOWNLOADING,
                    LauncherState.VERIFYING_DOWNLOAD,
                    LauncherState.APPLYING_UPDATE,
                    LauncherState.VERIFYING_CLIENT
                }.Contains(_state);
            }
        }

        /// <summary>
        /// Last public status text. It is overwritten by every status fetch, and a missing status
        /// becomes "UNKNOWN" again. Both the Play button and SetAvailabilityState consult it.
        /// </summary>
        private string _publicStatus = "UNKNOWN";
        /// <summary>
        /// Ticks on the UI thread. The handler below skips the poll while an operation is running,
        /// so status changes cannot interrupt a scan.
        /// </summary>
        private readonly DispatcherTimer _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };

        public MainWindow()
        {
            InitializeComponent();
            // Shrinks the window to fit small screens. For example, with a 1280x600 work area, the
            // height drops from 680 to 600 and the width stays 1080.
            Height = Math.Min(Height, SystemParameters.WorkArea.Height);
            Width = Math.Min(Width, SystemParameters.WorkArea.Width);
            // Starts in a busy state, so action buttons stay disabled until the first refresh
            // settles.
            SetState(LauncherState.INITIALIZING, "INITIALIZING", "Preparing the launcher...");
            _statusTimer.Tick += async (o, e) =>
            {
                if (!IsBusy) await RefreshPublicInfoAsync(false);
            };
            // Initialisation waits for Loaded so the named controls exist before any state text or
            // progress is written.
            Loaded += async (sender, args) => await InitializeAsync();
            Closed += (sender, args) =>
            {
                // Cancelling here stops any download or verification still running on a pool
                // thread once the window is gone.
                if (_cts != null) _cts.Cancel();
                _statusTimer.Stop();
            };
        }

        /// <summary>
        /// Loads configuration, fixes the game directory to the launcher's own folder, then runs
        /// the first refresh before fetching news. Any failure before the refresh lands in the
        /// catch below. RefreshAsync reports its own errors.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                var configurationPath = Path.Combine(baseDirectory, "launcher.config.json");
                _config = LauncherConfiguration.Load(configurationPath);
                _settings = new UserLauncherSettings();
                // JalnoMex installs the launcher inside the game directory.
                _settings.GameDirectory = baseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                // Every start uses Production. Only the settings dialog can switch to Staging for
                // the rest of the session.
                _settings.Channel = "Production";
                LauncherLog.Write("Launcher " + Assembly.GetExecutingAssembly().GetName().Version + " initialized.");
                // The timer starts before the first refresh. Ticks that arrive during the refresh
                // are skipped by the IsBusy check.
                _statusTimer.Start();
                VersionText.Text = "Launcher " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                await RefreshAsync();
                // Not awaited, so the first news fetch cannot hold up the window. It runs only
                // after the refresh has finished.
                _ = RefreshPublicInfoAsync(true);
            }
            catch (Exception exception)
            {
                ShowFriendlyError("Launcher configuration could not be loaded.", exception);
            }
        }

        /// <summary>
        /// Full check pipeline: recover interrupted transactions, load and authenticate the current
        /// release, update the launcher if needed, plan the client, and then either decide
        /// availability or apply updates. When ApplyAsync runs, it calls back into this method, so
        /// the cycle repeats until the plan is current or an error state is shown.
        /// </summary>
        private async Task RefreshAsync(bool forceFullVerification = false)
        {
            _manifest = null;
            _plan = null;
            SetState(LauncherState.CHECKING_FOR_UPDATES, "CHECKING CLIENT", "Reading the signed release manifest...");
            // Any operation still running on the previous token is cancelled before a new source
            // takes its place.
            if (_cts != null) _cts.Cancel();
            _cts = new CancellationTokenSource();
            try
            {
                // An interrupted client transaction can only be finished from here when the folder
                // is writable. Otherwise the elevated helper completes it before any new manifest
                // is read.
                if (VerifiedInstallReceipt.HasInterruptedTransaction(_settings.GameDirectory) && !CanWriteInstallRoot())
                    await RecoverProtectedTransactionAsync("--elevated-recover-client");
                // A leftover launcher-update transaction file means a self-update stopped midway.
                // It is recovered in-process or through the elevated helper, depending on write
                // access.
                if (File.Exists(Path.Combine(_settings.GameDirectory,
                    ".launcher-update", "transaction.json")))
                {
                    if (CanWriteInstallRoot())
                    {
                        using (var transaction = new SafeTransaction(_settings.GameDirectory, ".launcher-update"))
                            transaction.Recover();
                    }
                    else
                    {
                        await RecoverProtectedTransactionAsync("--elevated-recover-launcher");
                    }
                }
                // Any value other than "Staging" (case-insensitive) becomes Production, so the two
                // URL choices below are the only possibilities.
                var channel = NormalizeChannel(_settings.Channel);
                // Staging passes a null pointer URL to the release loader, while Production passes
                // its configured pointer.
                string location = (channel == "Production") ? _config.ProductionManifestUrl : _config.StagingManifestUrl;
                var releaseEngine = CreateEngine();
                // The engine's own interrupted transaction is recovered before the manifest is
                // loaded, so planning sees a consistent install.
                await Task.Run(() => releaseEngine.RecoverIncompleteTransactionAsync(_cts.Token));
                _manifest = await ReleasePointer.LoadCurrentAsync(channel == "Production" ? _config.ProductionPointerUrl : null,
                    location, channel, _settings.GameDirectory, releaseEngine, _cts.Token, LauncherLog.Write);
                await LauncherReceiptCompatibility.EnsureAsync(_manifest,
                    AppDomain.CurrentDomain.BaseDirectory, LauncherLog.Write, _cts.Token, ".launcher-update");
                // Fills notes and status from the manifest first. The later public status fetch
                // overwrites the status fields.
                BindManifest();
                var currentLauncher = Assembly.GetExecutingAssembly().GetName().Version;
                // LauncherFilesNeedRepair hashes every launcher file, so it runs on a pool thread
                // to keep the window responsive.
                bool launcherRepair = await Task.Run(() =>
                    LauncherGate.RequiresLauncherUpdate(_manifest, currentLauncher, LauncherFilesNeedRepair()));
                // The launcher is updated before any game files are checked, and this method
                // returns, so an outdated launcher never plans or applies a client update.
                if (launcherRepair)
                {
                    SetState(LauncherState.LauncherUpdate, "LAUNCHER UPDATE REQUIRED", "Installing the signed launcher update before checking game files.");
                    await StageLauncherUpdateAsync();
                    return;
                }
                var clientEngine = CreateEngine();
                // The quick plan is skipped when Repair forces a full scan. A null result from the
                // quick path falls through to the full plan below.
                if (!forceFullVerification)
                    _plan = await Task.Run(() => clientEngine.TryFastCurrentPlan(_manifest));
                if (_plan == null)
                {
                    _plan = await Task.Run(() => clientEngine.PlanAsync(_manifest, _cts.Token));
                    // Only a current result is remembered, so a later quick check can trust it. A
                    // plan that still needs downloads is never recorded as verified.
                    if (_plan.IsCurrent) clientEngine.RememberFullVerification(_manifest, _plan);
                }
                // Public status is refreshed before the availability decision, so READY_TO_PLAY
                // reflects the latest server state.
                await RefreshPublicInfoAsync(false);
                if (_plan.IsCurrent)
                {
                    // False says that no client transaction is pending, which is true here because
                    // any interrupted one was recovered above.
                    var state = LauncherGate.Evaluate(_manifest, _plan, currentLauncher, false);
                    if (!state.CanPlay)
                        SetState(LauncherState.ERROR, "ATTENTION REQUIRED", state.Reason);
                    else
                        SetAvailabilityState();
                    return;
                }
                // The count shown comes from the plan's download list, for example "12 files
                // require download or repair", before applying begins.
                SetState(LauncherState.UPDATE_REQUIRED, "UPDATE REQUIRED", _plan.Download.Count + " files require download or repair.");
                await ApplyAsync();
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves ERROR so the button reads RETRY. The plan was not confirmed
                // current.
                SetState(LauncherState.ERROR, "CHECK PAUSED", "Retry to validate the client before playing.");
            }
            catch (Exception exception)
            {
                ShowFriendlyError(FriendlyMessage(exception), exception);
            }
        }

        /// <summary>
        /// Each engine is bound to the current game directory. Its progress events arrive on worker
        /// threads, so they are posted to the dispatcher instead of touching controls directly.
        /// </summary>
        private PatchEngine CreateEngine()
        {
            var engine = new PatchEngine(_settings.GameDirectory);
            engine.Log += LauncherLog.Write;
            engine.Progress += progress =>
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateProgress(progress)));
            };
            return engine;
        }

        private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            // The Play button can fire only when enabled, but the state is re-checked because the
            // state may have changed since the click was queued.
            if (_state == LauncherState.READY_TO_PLAY)
                await LaunchGameAsync();
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsBusy)
                await RefreshAsync();
        }

        /// <summary>
        /// Downloads and commits the planned files, then re-runs RefreshAsync so the final state
        /// comes from a fresh plan and not from the apply result.
        /// </summary>
        private async Task ApplyAsync()
        {
            if (_manifest == null)
            {
                // Without a manifest there is nothing signed to apply. The refresh reloads it and
                // comes back here only if files are still out of date.
                await RefreshAsync();
                return;
            }
            // The old source is disposed and replaced, giving this apply its own cancellation
            // scope.
            if (_cts != null) _cts.Dispose();
            _cts = new CancellationTokenSource();
            SetState(LauncherState.DOWNLOADING, "UPDATING", "Preparing verified files...");
            try
            {
                if (!CanWriteInstallRoot())
                {
                    // The elevated path downloads as the user and commits through the helper. The
                    // refresh afterwards verifies what the helper installed.
                    await ApplyWithElevationAsync();
                    await RefreshAsync();
                    return;
                }
                var channel = NormalizeChannel(_settings.Channel);
                string location = (channel == "Production") ? _config.ProductionManifestUrl : _config.StagingManifestUrl;
                using (var source = CreateNetworkSource(location, channel))
                {
                    var engine = CreateEngine();
                    // The existing plan is passed in so the engine can reuse it rather than
                    // rescanning. The source is disposed when the apply returns.
                    _plan = await Task.Run(() => engine.ApplyAsync(_manifest, source, _cts.Token, _plan));
                }
                await RefreshAsync();
            }
            catch (OperationCanceledException)
            {
                // A cancelled apply lands in UPDATE_REQUIRED, which is not busy, so Check and
                // Repair become available again.
                SetState(LauncherState.UPDATE_REQUIRED, "UPDATE PAUSED", "Reopen the launcher to resume safely.");
            }
            catch (Exception exception)
            {
                ShowFriendlyError(FriendlyMessage(exception), exception);
            }
        }

        private async void RepairButton_Click(object sender, RoutedEventArgs e)
        {
            // Repair uses the same pipeline but forces the full scan instead of the remembered
            // quick verification.
            if (!IsBusy)
                await RefreshAsync(true);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling only signals the token. The running operation's own catch block picks the
            // resulting state.
            if (_cts != null) _cts.Cancel();
        }

        /// <summary>
        /// Before starting the game, it confirms that the release is still current, that the quick
        /// verification still holds, that the server allows play and that no client transaction is
        /// pending. Only then does it launch and close the launcher.
        /// </summary>
        private async Task LaunchGameAsync()
        {
            SetState(LauncherState.CHECKING_FOR_UPDATES, "CHECKING RELEASE", "Confirming the signed current release...");
            try
            {
                var channel = NormalizeChannel(_settings.Channel);
                string location = channel == "Production" ? _config.ProductionManifestUrl : _config.StagingManifestUrl;
                var latest = await ReleasePointer.LoadCurrentAsync(channel == "Production" ? _config.ProductionPointerUrl : null,
                    location, channel, _settings.GameDirectory, CreateEngine(), _cts.Token, LauncherLog.Write);
                await LauncherReceiptCompatibility.EnsureAsync(latest,
                    AppDomain.CurrentDomain.BaseDirectory, LauncherLog.Write, _cts.Token, ".launcher-update");
                // Comparing canonical signing payloads detects any new or changed release. If one
                // is found, a full refresh runs instead of launching.
                if (ManifestSecurity.CanonicalSigningPayload(latest) != ManifestSecurity.CanonicalSigningPayload(_manifest))
                {
                    await RefreshAsync();
                    return;
                }
                // Only the remembered quick verification is used here. A null result means the
                // install is not known to be verified, so a repair is requested instead of a long
                // scan.
                _plan = CreateEngine().TryFastCurrentPlan(_manifest);
                if (_plan == null)
                {
                    SetState(LauncherState.REPAIR_REQUIRED, "REPAIR REQUIRED", "Installed verification is missing or incomplete. Run Repair Client.");
                    return;
                }
            }
            catch (Exception exception)
            {
                ShowFriendlyError("The signed release check failed. Please retry.", exception);
                return;
            }
            // Status is fetched again right before launching, so maintenance or an outage that
            // began after READY_TO_PLAY still blocks play.
            await RefreshPublicInfoAsync(false);
            if (!PublicStatusGate.AllowsPlay(_publicStatus))
            {
                SetAvailabilityState();
                return;
            }
            // A client transaction file in .patch is reported to the gate as pending, which lets
            // it refuse play mid-update.
            var gateState = LauncherGate.Evaluate(_manifest, _plan,
                Assembly.GetExecutingAssembly().GetName().Version,
                File.Exists(Path.Combine(_settings.GameDirectory, ".patch", "transaction.json")));
            if (!gateState.CanPlay)
            {
                SetState(LauncherState.UPDATE_REQUIRED, "REPAIR REQUIRED", gateState.Reason);
                return;
            }
            try
            {
                // The executable path is resolved through the root-containment helper before its
                // existence is checked.
                string executable = PathSecurity.ResolveInsideRoot(_settings.GameDirectory, "Neuz.exe");
                if (!File.Exists(executable))
                    throw new FileNotFoundException("Neuz.exe is missing. Run Verify / Repair.", executable);
                using (Process game = Process.Start(PatchEngine.CreateNeuzStartInfo(_settings.GameDirectory)))
                {
                    if (game == null) throw new IOException("Windows did not start the game process.");
                    // The 1800 ms wait catches a client that exits at once, so its exit code is
                    // shown instead of silently closing the launcher.
                    await Task.Delay(1800);
                    if (game.HasExited) throw new IOException("The game closed immediately after launch (exit code " + game.ExitCode + ").");
                }
                LauncherLog.Write("Launched " + Path.GetFileName(executable) + " with the configured game argument.");
                // The launcher closes only after the game process has survived the startup delay.
                // Disposing the Process object does not end the game.
                Close();
            }
            catch (Exception exception)
            {
                ShowFriendlyError("The game could not be launched. Run Verify / Repair, then retry.", exception);
            }
        }

        /// <summary>
        /// Tests write access by creating and deleting a uniquely named probe file. Permission and
        /// I/O errors mean not writable, and the probe is removed even when the check fails.
        /// </summary>
        private bool CanWriteInstallRoot()
        {
            string probe = Path.Combine(_settings.GameDirectory, ".eclipse-write-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (File.Create(probe)) { }
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
            finally { try { if (File.Exists(probe)) File.Delete(probe); } catch { } }
        }

        /// <summary>
        /// Runs the helper with administrator rights to finish an interrupted transaction, waiting
        /// up to 10 minutes (600000 ms). A timeout or a non-zero exit throws, which stops the
        /// refresh before any manifest is loaded.
        /// </summary>
        private async Task RecoverProtectedTransactionAsync(string approvedMode)
        {
            // Only the two recovery modes passed by RefreshAsync are accepted, so no other
            // argument string can reach an elevated process.
            if (approvedMode != "--elevated-recover-client" && approvedMode != "--elevated-recover-launcher")
                throw new InvalidDataException("Unapproved protected recovery mode.");
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = PathSecurity.ResolveInsideRoot(_settings.GameDirectory, "JalnoMexUpdater.exe");
            start.Arguments = approvedMode;
            start.WorkingDirectory = _settings.GameDirectory;
            start.UseShellExecute = true;
            // With UseShellExecute, the "runas" verb makes Windows show the elevation prompt. If
            // the user declines, Process.Start throws and the refresh reports an error.
            start.Verb = "runas";
            using (Process elevated = Process.Start(start))
            {
                if (elevated == null)
                    throw new IOException("Windows did not start the protected recovery helper.");
                if (!await Task.Run(() => elevated.WaitForExit(checked((int)TimeSpan.FromMinutes(10).TotalMilliseconds))))
                    throw new TimeoutException("The protected client recovery did not finish.");
                if (elevated.ExitCode != 0)
                    throw new IOException("The protected client recovery failed.");
            }
            LauncherLog.Write("Protected client transaction recovered by the approved update helper.");
        }

        /// <summary>
        /// Downloads and verifies every planned file into a per-user staging folder named by the
        /// manifest fingerprint, writes the signed manifest next to them, and then has the elevated
        /// helper commit them. Because the folder name depends on the release, an interrupted run
        /// resumes with the files already staged.
        /// </summary>
        private async Task ApplyWithElevationAsync()
        {
            if (_plan == null || _manifest == null)
                throw new InvalidDataException("A signed update plan is required.");
            ManifestSecurity.Authenticate(_manifest);
            string manifestFingerprint = ReleasePointer.Fingerprint(_manifest);
            string preparedRoot = Path.Combine(UserDataPaths.JalnoMex, "Updater", "staging",
                manifestFingerprint);
            Directory.CreateDirectory(preparedRoot);
            // Required space is the payload bytes plus the installed sizes plus 64 MiB of
            // headroom. For example, 200 MiB of downloads and 500 MiB of files need 764 MiB. The
            // checked sum throws instead of wrapping on overflow.
            PatchEngine.EnsureDiskSpaceAt(preparedRoot,
                checked(_plan.DownloadBytes + _plan.Download.Sum(f => f.Size) + 64L * 1024 * 1024), null);
            using (PatchSource source = CreateNetworkSource(_config.ProductionManifestUrl, "Production"))
            {
                // Counts payload bytes already handled, both skipped and downloaded, so overall
                // progress continues from where earlier files left off.
                long completed = 0;
                foreach (PatchFileEntry entry in _plan.Download)
                {
                    _cts.Token.ThrowIfCancellationRequested();
                    string ready = PathSecurity.ResolveInsideRoot(preparedRoot, entry.Path + ".ready");
                    // A staged file with the right size and SHA-256 is kept from an earlier run.
                    // Its payload size still counts toward progress.
                    if (File.Exists(ready) && new FileInfo(ready).Length == entry.Size &&
                        HashUtility.EqualsHash(HashUtility.Sha256File(ready), entry.Sha256)) { completed += entry.PayloadSize; continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(ready));
                    string partial = ready + ".partial";
                    // The running total is copied into the loop, so each progress callback adds
                    // the bytes of the current file to the total reached before that file started.
                    long offset = completed;
                    await source.DownloadAsync(source.ResolvePayload(_manifest, entry.PayloadPath), partial, entry.PayloadSize,
                        (current, total, speed) => Dispatcher.BeginInvoke(new Action(() => UpdateProgress(new PatchProgress
                        {
                            Phase = "Downloading", CurrentFile = entry.Path,
                            CurrentBytes = current, CurrentTotal = total,
                            OverallBytes = offset + current, OverallTotal = _plan.DownloadBytes,
                            BytesPerSecond = speed, Message = "Downloading verified update before Windows approval..."
                        }))), _cts.Token);
                    // The staging step turns the downloaded payload into the verified ".ready"
                    // file the helper expects.
                    await PatchEngine.StagePayloadAsync(partial, ready, entry, _cts.Token);
                    completed += entry.PayloadSize;
                }
            }
            // The helper receives the signed manifest with the staged files, so it can
            // authenticate what it commits.
            ManifestSerializer.WriteFile(Path.Combine(preparedRoot, "signed-manifest.json"), _manifest);
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = PathSecurity.ResolveInsideRoot(_settings.GameDirectory, "JalnoMexUpdater.exe");
            // The staging path is quoted because the per-user folder may contain spaces.
            start.Arguments = "--elevated-client-update \"" + preparedRoot + "\"";
            start.WorkingDirectory = _settings.GameDirectory;
            start.UseShellExecute = true;
            start.Verb = "runas";
            using (Process elevated = Process.Start(start))
            {
                if (elevated == null)
                    throw new IOException("Windows did not start the elevated updater.");
                // The state becomes busy while the helper runs, so Check and Repair stay disabled
                // until it exits.
                SetState(LauncherState.APPLYING_UPDATE, "APPLYING UPDATE", "Waiting for the verified update to finish...");
                // Waits up to 30 minutes (1800000 ms, which fits an int). A timeout throws and
                // warns the user not to play, because the helper may still be writing.
                bool exited = await Task.Run(() => elevated.WaitForExit(checked((int)TimeSpan.FromMinutes(30).TotalMilliseconds)));
                if (!exited) throw new TimeoutException("The update has not finished. Do not start the game until it completes.");
                if (elevated.ExitCode != 0) throw new IOException("The verified update did not complete. Retry or run Repair Client.");
            }
        }

        /// <summary>
        /// Self-update path. If the install is not writable, the protected variant runs. Otherwise
        /// launcher files are staged under .launcher-update, a plan is written, a copied updater is
        /// started and this launcher shuts down so its files can be replaced.
        /// </summary>
        private async Task StageLauncherUpdateAsync()
        {
            if (!CanWriteInstallRoot())
            {
                await StageProtectedLauncherUpdateAsync();
                return;
            }
            var channel = NormalizeChannel(_settings.Channel);
            // Production self-update runs only when the configuration requires signatures.
            // Otherwise the user is told and the state stays LauncherUpdate.
            if (channel == "Production" && !_config.RequireProductionSignature)
            {
                MessageBox.Show("Production self-update is disabled until the owner provisions the trusted manifest signing key.", "JalnoMex", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (_manifest == null || _manifest.LauncherFiles == null || _manifest.LauncherFiles.Count == 0)
            {
                MessageBox.Show("This manifest requires a newer launcher but contains no verified launcher payloads.", "JalnoMex", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            SetState(LauncherState.DOWNLOADING, "UPDATING LAUNCHER", "Staging verified launcher files...");
            try
            {
                string launcherRoot = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                string installedPath = Path.Combine(launcherRoot, ".launcher-update/installed.json");
                // If the installed record already shows this sequence and the files verify,
                // another update would loop forever, so it fails with a metadata error.
                if (File.Exists(installedPath) && ManifestSerializer.ReadPatchManifestFile(installedPath).Sequence == _manifest.Sequence
                    && !LauncherFilesNeedRepair())
                    throw new InvalidDataException("This launcher update was already applied; release metadata needs correction.");
                // Space needed is the payload plus the final size of every launcher file, plus the
                // current size of the files being replaced, plus 64 MiB. For example, one 10 MiB
                // payload with a 20 MiB result over an 18 MiB existing file needs 112 MiB.
                PatchEngine.EnsureDiskSpaceAt(launcherRoot,
                    checked(_manifest.LauncherFiles.Sum(f => checked(f.PayloadSize + f.Size))
                    + _manifest.LauncherFiles.Sum(f => File.Exists(Path.Combine(launcherRoot, f.Path))
                        ? new FileInfo(Path.Combine(launcherRoot, f.Path)).Length : 0L)
                    + 64L * 1024 * 1024), null);
                // The manifest is authenticated before anything is downloaded or written under
                // .launcher-update.
                ManifestSecurity.Authenticate(_manifest);
                string updateRoot = PathSecurity.ResolveInsideRoot(launcherRoot, ".launcher-update");
                Directory.CreateDirectory(updateRoot);
                string location = (channel == "Production") ? _config.ProductionManifestUrl : _config.StagingManifestUrl;
                // The process id lets the updater wait for this launcher to exit. The relaunch
                // executable is started once the files have been swapped.
                var plan = new SelfUpdatePlan
                {
                    LauncherProcessId = Process.GetCurrentProcess().Id, LauncherRoot = launcherRoot,
                    RelaunchExecutable = "JalnoMexLauncher.exe", RelaunchArguments = "",
                    Manifest = _manifest
                };
                using (var source = CreateNetworkSource(location, channel))
                {
                    foreach (PatchFileEntry entry in _manifest.LauncherFiles)
                    {
                        string targetName = PathSecurity.NormalizeRelativePath(entry.Path);
                        if (!SelfUpdateSecurity.IsAllowed(targetName)) throw new InvalidDataException("Launcher target is not permitted.");
                        // Staged files are grouped under their SHA-256, so different contents with
                        // the same name never collide.
                        string stagedRelative = ".launcher-update/payloads/" + entry.Sha256 + "/" + targetName + ".ready";
                        string staged = PathSecurity.ResolveInsideRoot(launcherRoot, stagedRelative);
                        string partial = staged + ".partial";
                        Directory.CreateDirectory(Path.GetDirectoryName(staged));
                        await source.DownloadAsync(source.ResolvePayload(_manifest, entry.PayloadPath), partial, entry.PayloadSize,
                            (current, total, speed) => Dispatcher.BeginInvoke(new Action(() => UpdateProgress(new PatchProgress
                            {
                                Phase = "Launcher update", CurrentFile = entry.Path,
                                CurrentBytes = current, CurrentTotal = total,
                                OverallBytes = current, OverallTotal = total,
                                BytesPerSecond = speed, Message = "Downloading verified launcher update..."
                            }))), _cts.Token);
                        await PatchEngine.StagePayloadAsync(partial, staged, entry, _cts.Token);
                        // Each staged file is checked again for size and hash, and deleted on
                        // mismatch, so the plan only lists verified content.
                        if (new FileInfo(staged).Length != entry.Size || !HashUtility.EqualsHash(HashUtility.Sha256File(staged), entry.Sha256))
                        {
                            File.Delete(staged);
                            throw new InvalidDataException("Launcher payload failed verification: " + entry.Path);
                        }
                        plan.Files.Add(new SelfUpdateFile
                        {
                            StagedPath = stagedRelative,
                            TargetPath = targetName,
                            Sha256 = entry.Sha256
                        });
                    }
                }
                // The completed plan is validated before it is written, so the updater never
                // receives a plan that fails validation.
                SelfUpdateSecurity.ValidatePlan(plan);
                string planPath = Path.Combine(updateRoot, "update-plan.json");
                ManifestSerializer.WriteFile(planPath, plan);
                string stableUpdater = Path.Combine(launcherRoot, "JalnoMexUpdater.exe");
                if (!File.Exists(stableUpdater))
                    throw new FileNotFoundException("The stable launcher updater is missing.", stableUpdater);
                // The updater and core library are copied to a new random folder and run from
                // there, so the originals in the launcher root can be replaced while the copy
                // runs.
                string bootstrap = PathSecurity.ResolveInsideRoot(launcherRoot,
                    ".launcher-update/bootstrap/" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(bootstrap);
                File.Copy(stableUpdater, Path.Combine(bootstrap, "JalnoMexUpdater.exe"));
                File.Copy(Path.Combine(launcherRoot, "FensaVio.Patcher.Core.dll"), Path.Combine(bootstrap, "FensaVio.Patcher.Core.dll"));
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(bootstrap, "JalnoMexUpdater.exe"),
                    Arguments = "--plan \"" + planPath + "\"",
                    WorkingDirectory = bootstrap,
                    UseShellExecute = false
                });
                // Shutting down releases this launcher's files. The updater, started without
                // elevation, takes over from here.
                Application.Current.Shutdown();
            }
            catch (Exception exception)
            {
                // Every file written so far is under .launcher-update, which is why the message
                // says the current launcher is intact.
                ShowFriendlyError(FriendlyMessage(exception) + " Your current launcher was preserved.", exception);
            }
        }

        /// <summary>
        /// Copies patch notes, server state, version line and maintenance notice from the manifest
        /// into the UI. A null server state shows as "Unknown" in grey. Colour matching ignores
        /// case, so "online" gets the green dot.
        /// </summary>
        private void BindManifest()
        {
            NotesTitle.Text = _manifest.PatchNotes.Title;
            NotesDate.Text = _manifest.PatchNotes.Date + "   |   " + _manifest.PatchNotes.Version;
            NotesSummary.Text = _manifest.PatchNotes.Summary;
            ServerStatusText.Text = (_manifest.ServerStatus.State ?? "Unknown").ToUpperInvariant();
            string state = _manifest.ServerStatus.State ?? "Unknown";
            StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                state.Equals("Online", StringComparison.OrdinalIgnoreCase) ? "#63B989" :
                state.Equals("Maintenance", StringComparison.OrdinalIgnoreCase) ? "#DAA454" :
                state.Equals("Offline", StringComparison.OrdinalIgnoreCase) ? "#D96A60" : "#AFA99D"));
            VersionText.Text = "Client build " + (_manifest.ClientProtocolBuild ?? "Unspecified") +
                "   |   Launcher " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) +
                "   |   Season 0";
            MaintenanceText.Text = _manifest.Maintenance.Enabled
                ? _manifest.Maintenance.Message + (string.IsNullOrWhiteSpace(_manifest.Maintenance.EstimatedEnd) ? "" : "\nExpected: " + _manifest.Maintenance.EstimatedEnd)
                : "";
        }

        /// <summary>
        /// Turns engine progress into state and bar updates. Callbacks arriving when no operation
        /// is busy are dropped, so a late BeginInvoke cannot overwrite a final state. Phases not
        /// listed here keep the current state.
        /// </summary>
        private void UpdateProgress(PatchProgress progress)
        {
            if (!IsBusy) return;
            if (progress.Phase == "Client verification") SetState(LauncherState.VERIFYING_CLIENT, "VERIFYING CLIENT", progress.Message);
            else if (progress.Phase == "Downloading") SetState(LauncherState.DOWNLOADING, "DOWNLOADING", progress.Message ?? "Downloading verified files...");
            else if (progress.Phase == "Verifying") SetState(LauncherState.VERIFYING_DOWNLOAD, "VERIFYING DOWNLOAD", progress.Message ?? "Verifying staged content...");
            else if (progress.Phase == "Committing") SetState(LauncherState.APPLYING_UPDATE, "APPLYING UPDATE", progress.Message ?? "Applying verified files...");
            else if (progress.Phase == "Final verification") SetState(LauncherState.VERIFYING_CLIENT, "VERIFYING CLIENT", "Checking the installed client...");
            StatusText.Text = progress.Message ?? progress.Phase;
            CurrentFileText.Text = (string.IsNullOrWhiteSpace(progress.CurrentFile) ? progress.Phase : progress.CurrentFile);
            FileProgress.Value = Percentage(progress.CurrentBytes, progress.CurrentTotal);
            OverallProgress.Value = Percentage(progress.OverallBytes, progress.OverallTotal);
            // During client verification, the overall counters hold file counts, for example "120
            // / 400 files", not bytes.
            OverallSizeText.Text = (progress.Phase == "Client verification")
                ? progress.OverallBytes + " / " + progress.OverallTotal + " files"
                : FormatBytes(progress.OverallBytes) + " / " + FormatBytes(progress.OverallTotal);
            // A zero or negative speed means hashing rather than downloading, so the verification
            // notice is shown instead.
            SpeedText.Text = progress.BytesPerSecond > 0 ? FormatBytes((long)progress.BytesPerSecond) + "/s" : "SHA-256 verification active";
        }

        /// <summary>
        /// The single place where the state changes. Button availability is always derived from the
        /// new state, and Play also needs a public status that the gate accepts. Each transition is
        /// logged.
        /// </summary>
        private void SetState(LauncherState state, string title, string status)
        {
            _state = state;
            StateTitle.Text = title;
            StatusText.Text = status;
            bool busy = IsBusy;
            RepairButton.IsEnabled = !busy;
            CancelButton.IsEnabled = busy;
            UpdateButton.IsEnabled = !busy;
            UpdateButton.Content = (state == LauncherState.ERROR) ? "RETRY" : "CHECK FOR UPDATES";
            PrimaryButton.IsEnabled = state == LauncherState.READY_TO_PLAY && PublicStatusGate.AllowsPlay(_publicStatus);
            PrimaryButton.Content = "PLAY";
            LauncherLog.Write("State " + state);
        }

        /// <summary>
        /// Every network source logs its diagnostics to the launcher log. Callers dispose it with
        /// using.
        /// </summary>
        private static PatchSource CreateNetworkSource(string location, string channel)
        {
            var source = new PatchSource(location, channel);
            source.Diagnostic += LauncherLog.Write;
            return source;
        }

        /// <summary>
        /// Shows a simple message and logs only safe details: the diagnostic fields, the exception
        /// type name, and any "HTTP status NNN" text found in the inner-exception chain. A network
        /// diagnostic replaces the caller's message.
        /// </summary>
        private void ShowFriendlyError(string message, Exception exception)
        {
            var diagnostic = NetworkDiagnostics.Find(exception);
            if (diagnostic != null)
            {
                LauncherLog.Write("Network final category=" + diagnostic.Category + " phase=" + diagnostic.Phase + " transport=" + diagnostic.TransportCode + " http=" + diagnostic.StatusCode + " ray=" + diagnostic.RayId);
                message = NetworkDiagnostics.FriendlyMessage(exception);
            }
            LauncherLog.Write("Operation failed: " + exception.GetType().Name);
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                // Only the three-digit status match is logged, for example "HTTP status 503",
                // never the full exception message.
                var match = System.Text.RegularExpressions.Regex.Match(current.Message ?? "",
                    "HTTP status (\\d{3})");
                if (match.Success)
                    LauncherLog.Write(match.Value);
            }
            SetState(LauncherState.ERROR, "ATTENTION REQUIRED", message);
            CurrentFileText.Text = "See the local launcher log for technical details.";
        }

        /// <summary>
        /// Maps exceptions to user text. Checks run in order: network diagnosis, then exception
        /// types, then keywords in the message, then a generic fallback. A message mentioning both
        /// "signature" and "hash" is therefore reported as an authentication failure.
        /// </summary>
        private static string FriendlyMessage(Exception exception)
        {
            string networkMessage = NetworkDiagnostics.FriendlyMessage(exception);
            if (networkMessage != null) return networkMessage;
            string message = exception.Message ?? "";
            if (exception is System.Security.Cryptography.CryptographicException)
                return "The release manifest could not be authenticated. No files were changed.";
            if (exception is UnauthorizedAccessException)
                return "The launcher cannot write to this installation. Check folder permissions and retry.";
            if (message.IndexOf("signature", StringComparison.OrdinalIgnoreCase) >= 0)
                return "The release manifest could not be authenticated. No files were changed.";
            if (message.IndexOf("disk space", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // A message such as "RequiredBytes=2147483648 AvailableBytes=1073741824" becomes
                // "needs 2.0 GB … 1.0 GB is available". Without those fields, the generic disk
                // text is used.
                var match = System.Text.RegularExpressions.Regex.Match(message,
                    @"RequiredBytes=(\d+) AvailableBytes=(\d+)");
                if (match.Success)
                    return "This update needs " + FormatBytes(long.Parse(match.Groups[1].Value))
                        + " of free space; " + FormatBytes(long.Parse(match.Groups[2].Value)) + " is available. Free space and retry.";
                return "There is not enough disk space to stage this update safely. Free space and retry.";
            }
            if (message.IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("running", StringComparison.OrdinalIgnoreCase) >= 0) return "Close JalnoMex and retry the update.";
            if (message.IndexOf("hash", StringComparison.OrdinalIgnoreCase) >= 0) return "A downloaded file failed verification. Your existing file was preserved; retry the update.";
            // HTTP failures are checked last, so a network error whose text mentions a lock or a
            // hash gets that message instead.
            if (exception is HttpRequestException) return "Cannot reach the patch server. Check your connection and retry.";
            return "The update could not be completed safely. Retry or run Verify / Repair.";
        }

        /// <summary>
        /// Settings cannot be changed during an operation. Accepting the dialog replaces the
        /// settings and starts a refresh without waiting for it.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusy) return;
            var window = new SettingsWindow(_settings, _config) { Owner = this };
            if (window.ShowDialog() == true)
            {
                _settings = window.Settings;
                _ = RefreshAsync();
            }
        }

        private void Website_Click(object sender, RoutedEventArgs e)
        {
            // Each link falls back to a built-in address when configuration failed to load.
            OpenUrl(_config?.WebsiteUrl ?? "https://game.example/");
        }

        private void CreateAccount_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(_config?.CreateAccountUrl ?? "https://game.example/register");
        }

        private void PatchNotes_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(_config?.PatchNotesUrl ?? "https://game.example/patch-notes");
        }

        private void Community_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(_config?.DiscordUrl ?? "https://discord.gg/example");
        }

        /// <summary>
        /// Opens only absolute https links without user info. Anything else, such as an http link,
        /// shows a notice instead. If the browser cannot be opened, only the host name is shown to
        /// the user.
        /// </summary>
        private static void OpenUrl(string url)
        {
            Uri destination;
            if (!Uri.TryCreate(url, UriKind.Absolute, out destination)
                || destination.Scheme != Uri.UriSchemeHttps
                || !string.IsNullOrEmpty(destination.UserInfo))
            {
                MessageBox.Show("This link is unavailable. Please try again later.", "JalnoMex");
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(destination.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                LauncherLog.Write("External link could not open: " + exception.GetType().Name);
                MessageBox.Show("Your browser could not be opened. Visit " + destination.Host + " in your browser.",
                    "JalnoMex");
            }
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            // The window has no system frame, so these buttons call SystemCommands to minimise,
            // maximise, restore and close.
            SystemCommands.MinimizeWindow(this);
        }

        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
            else SystemCommands.MaximizeWindow(this);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Returns true as soon as a launcher file is missing or differs in size or SHA-256. A path
        /// outside the allowed set throws instead. Files are resolved under the game directory,
        /// which is the launcher folder.
        /// </summary>
        private bool LauncherFilesNeedRepair()
        {
            foreach (PatchFileEntry entry in _manifest.LauncherFiles)
            {
                if (!SelfUpdateSecurity.IsAllowed(entry.Path))
                    throw new InvalidDataException("Unapproved launcher file.");
                string fullPath = PathSecurity.ResolveInsideRoot(_settings.GameDirectory, entry.Path);
                if (!File.Exists(fullPath) || new FileInfo(fullPath).Length != entry.Size
                    || !HashUtility.EqualsHash(HashUtility.Sha256File(fullPath), entry.Sha256)) return true;
            }
            return false;
        }

        /// <summary>
        /// Fetches public status and, when asked, news. It then re-checks whether a
        /// playable-looking state still passes the gate. Dot colours compare exact uppercase
        /// values, unlike BindManifest.
        /// </summary>
        private async Task RefreshPublicInfoAsync(bool news)
        {
            if (_config == null) return;
            var status = await PublicInfo.FetchStatusAsync(_config.StatusUrl);
            _publicStatus = status?.State ?? "UNKNOWN";
            ServerStatusText.Text = _publicStatus;
            MaintenanceText.Text = status?.Message ?? "";
            StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                _publicStatus == "ONLINE" ? "#63B989" : _publicStatus == "MAINTENANCE" ? "#DAA454" : _publicStatus == "OFFLINE" ? "#D96A60" : "#AFA99D"));
            // Runtime availability must not erase a security or update blocker during a re-scan.
            if (_state == LauncherState.READY_TO_PLAY || _state == LauncherState.MAINTENANCE || _state == LauncherState.ServerUnavailable)
            {
                // Blockers can arrive after launch readiness; never leave a verify/update failure in a playable state.
                var blocker = _plan == null ? null : LauncherGate.Evaluate(_manifest, _plan,
                    Assembly.GetExecutingAssembly().GetName().Version, false);
                // With no plan there is no blocker to evaluate. Only READY_TO_PLAY is then demoted
                // to ERROR, and MAINTENANCE or ServerUnavailable stay as they are.
                if (blocker != null && blocker.CanPlay)
                    SetAvailabilityState();
                else if (_state == LauncherState.READY_TO_PLAY)
                    SetState(LauncherState.ERROR, "ATTENTION REQUIRED", blocker?.Reason ?? "Client verification is required.");
            }
            if (news)
            {
                // News is fetched only on the initial call. A null result keeps the patch notes
                // taken from the manifest.
                var latest = await PublicInfo.FetchNewsAsync(_config.NewsUrl);
                if (latest != null)
                {
                    NotesTitle.Text = latest.Title;
                    NotesDate.Text = latest.Date;
                    NotesSummary.Text = latest.Summary;
                }
            }
        }

        /// <summary>
        /// Used when the install folder is not writable. Launcher files are downloaded into a
        /// per-user folder named by the manifest fingerprint, and helper copies are taken from that
        /// verified content. The helper then gets the game folder, the staging folder and this
        /// process id, and the launcher closes.
        /// </summary>
        private async Task StageProtectedLauncherUpdateAsync()
        {
            ManifestSecurity.Authenticate(_manifest);
            string stageRoot = Path.Combine(UserDataPaths.JalnoMex, "Updater", "launcher",
                ReleasePointer.Fingerprint(_manifest));
            Directory.CreateDirectory(stageRoot);
            PatchEngine.EnsureDiskSpaceAt(stageRoot,
                checked(_manifest.LauncherFiles.Sum(f => checked(f.Size + f.PayloadSize)) + 64L * 1024 * 1024), null);
            SetState(LauncherState.DOWNLOADING, "UPDATING LAUNCHER", "Downloading verified launcher files before Windows approval...");
            using (PatchSource source = CreateNetworkSource(_config.ProductionManifestUrl, "Production"))
            {
                foreach (PatchFileEntry entry in _manifest.LauncherFiles)
                {
                    _cts.Token.ThrowIfCancellationRequested();
                    if (!SelfUpdateSecurity.IsAllowed(entry.Path))
                        throw new InvalidDataException("Unapproved launcher target.");
                    string ready = PathSecurity.ResolveInsideRoot(stageRoot, "launcher/" + entry.Path + ".ready");
                    // A ".ready" file with the right size and hash is reused, so a retry only
                    // downloads what is missing or damaged.
                    if (!File.Exists(ready) || new FileInfo(ready).Length != entry.Size
                        || !HashUtility.EqualsHash(HashUtility.Sha256File(ready), entry.Sha256))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(ready));
                        string partial = ready + ".partial";
                        await source.DownloadAsync(source.ResolvePayload(_manifest, entry.PayloadPath), partial, entry.PayloadSize,
                            (current, total, speed) => Dispatcher.BeginInvoke(new Action(() => UpdateProgress(new PatchProgress
                            {
                                Phase = "Launcher update", CurrentFile = entry.Path,
                                CurrentBytes = current, CurrentTotal = total,
                                OverallBytes = current, OverallTotal = total,
                                BytesPerSecond = speed, Message = "Downloading signed launcher file..."
                            }))), _cts.Token);
                        await PatchEngine.StagePayloadAsync(partial, ready, entry, _cts.Token);
                    }
                }
            }
            ManifestSerializer.WriteFile(Path.Combine(stageRoot, "signed-manifest.json"), _manifest);
            string bootstrap = PathSecurity.ResolveInsideRoot(stageRoot, "bootstrap");
            Directory.CreateDirectory(bootstrap);
            foreach (string name in new[] { "JalnoMexUpdater.exe", "FensaVio.Patcher.Core.dll" })
            {
                // Single throws if the manifest lists a helper file zero or several times, so the
                // bootstrap never runs with an ambiguous source.
                PatchFileEntry entry = _manifest.LauncherFiles.Single(f =>
                    f.Path.Equals(name, StringComparison.OrdinalIgnoreCase));
                string ready = PathSecurity.ResolveInsideRoot(stageRoot, "launcher/" + name + ".ready");
                // The staged copy is hashed again right before it is copied into the bootstrap
                // folder that will be executed.
                if (!HashUtility.EqualsHash(HashUtility.Sha256File(ready), entry.Sha256))
                    throw new InvalidDataException("Prepared launcher helper is not signed content.");
                File.Copy(ready, Path.Combine(bootstrap, name), true);
            }
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = Path.Combine(bootstrap, "JalnoMexUpdater.exe");
            start.Arguments = "--protected-launcher-update \"" + _settings.GameDirectory + "\" \"" + stageRoot + "\" "
                + Process.GetCurrentProcess().Id;
            start.WorkingDirectory = bootstrap;
            start.UseShellExecute = false;
            using (Process helper = Process.Start(start))
            {
                if (helper == null) throw new IOException("Windows did not start the launcher update helper.");
            }
            LauncherLog.Write("Verified launcher payload staged outside the protected installation.");
            Close();
        }

        /// <summary>
        /// Turns the last public status into the final idle state: maintenance, offline,
        /// unconfirmed, or ready. The plan must already be current before this is called.
        /// </summary>
        private void SetAvailabilityState()
        {
            if (_publicStatus == "MAINTENANCE")
            {
                SetState(LauncherState.MAINTENANCE, "MAINTENANCE", "Play is unavailable during maintenance.");
            }
            else if (_publicStatus == "OFFLINE")
            {
                SetState(LauncherState.ServerUnavailable, "SERVER OFFLINE", "The game server is offline. Updates and repair remain available.");
            }
            else if (!PublicStatusGate.AllowsPlay(_publicStatus))
            {
                SetState(LauncherState.ServerUnavailable, "STATUS UNAVAILABLE", "Game availability could not be confirmed. Please check again shortly.");
            }
            else
            {
                SetState(LauncherState.READY_TO_PLAY, "READY TO PLAY", "Client verified.");
            }
        }

        private static string NormalizeChannel(string value)
        {
            return string.Equals(value, "Staging", StringComparison.OrdinalIgnoreCase) ? "Staging" : "Production";
        }

        private static double Percentage(long current, long total)
        {
            // Clamps to 0–100 and returns 0 when the total is 0 or less. For example, 50 of 200
            // gives 25, and 250 of 200 gives 100.
            return total > 0 ? Math.Max(0d, Math.Min(100d, current * 100d / total)) : 0d;
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches TB. For example, 1536
        /// gives "1.5 KB" and 1023 gives "1023 B". Negative values show as "0 B", and invariant
        /// culture always uses a dot as the decimal separator.
        /// </summary>
        private static string FormatBytes(long value)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double number = Math.Max(0L, value);
            int index = 0;
            while (number >= 1024d && index < units.Length - 1)
            {
                number /= 1024d;
                index++;
            }
            return number.ToString(index == 0 ? "0" : "0.0", System.Globalization.CultureInfo.InvariantCulture) + " " + units[index];
        }
    }
}
