/*
 * Installs a zip update package into an application folder from a WPF window, then restarts the
 * main application. The constructor parses the command line into a package path, a target folder
 * and two flags, and then does one of three things: starts the update at once after an elevated
 * restart, launches the main application directly, or shows version details and waits for the
 * Start button. PerformUpdateAsync runs the steps in order: possible elevation, waiting, process
 * termination, folder rename, backup, extraction, verification, restart and cleanup, each reported
 * through SetCurrentStep and SetProgress. All status text passes through AddStatusMessage, which
 * feeds the bound list, the LogOutput string and a log file in the temp folder. The bound
 * properties only read private fields, so each field change must be followed by OnPropertyChanged
 * with the property's name.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CHupdater
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Path of the zip package, taken from the first real argument. It is also where the new
        /// version label comes from, and the file is deleted after a successful install.
        /// </summary>
        private string _updateFilePath;
        /// <summary>
        /// Install folder built from the remaining arguments. MigrateInstallDirectory may replace
        /// it with a renamed path, so every step after that call reads the new value.
        /// </summary>
        private string _targetDirectory;
        /// <summary>
        /// Label only, filled once in the constructor by GetCurrentVersion; it is "Unknown" when no
        /// version can be read.
        /// </summary>
        private string _currentVersion;
        /// <summary>
        /// Label only, filled once in the constructor from the package file name.
        /// </summary>
        private string _newVersion;
        /// <summary>
        /// Text of the running step; SetCurrentStep changes it and also logs it.
        /// </summary>
        private string _currentStep;
        /// <summary>
        /// Percentage from 0 to 100. It is written through the Progress setter so the change
        /// notification is raised.
        /// </summary>
        private double _progress;
        /// <summary>
        /// When true, the bar shows activity without a value and UpdateTimeRemaining shows no
        /// estimate.
        /// </summary>
        private bool _isIndeterminate;
        private string _progressText;
        private string _timeRemainingText;
        /// <summary>
        /// Cleared once an update starts or when the arguments are missing. It is never set back to
        /// true, so a failed update cannot be started again from the same window.
        /// </summary>
        private bool _canStartUpdate = true;
        /// <summary>
        /// Cleared while an update runs and restored when the update fails.
        /// </summary>
        private bool _canCancel = true;
        /// <summary>
        /// Shown only once the Start button begins an update.
        /// </summary>
        private Visibility _warningVisibility = Visibility.Collapsed;
        /// <summary>
        /// Bound status list, trimmed to the newest 100 entries by AddStatusMessage.
        /// </summary>
        private ObservableCollection<string> _statusMessages;
        /// <summary>
        /// Created on each Start click; it ticks once a second to refresh the time estimate and is
        /// stopped when PerformUpdateAsync returns or throws.
        /// </summary>
        private DispatcherTimer _progressTimer;
        /// <summary>
        /// Set just before the timer starts; only UpdateTimeRemaining reads it.
        /// </summary>
        private DateTime _startTime;
        /// <summary>
        /// Set by the launch flag. When true, the constructor stops before the version lookup and
        /// starts the application instead of offering an update.
        /// </summary>
        private bool _shouldLaunchHunterUI = false;
        /// <summary>
        /// Every status entry joined with line breaks. Unlike _statusMessages, it is never trimmed.
        /// </summary>
        private string _logOutput = "";

        /// <summary>
        /// Sets up the window from the command line. It returns early for a self-relocation or for
        /// the launch flag; otherwise it fills all bound fields and raises their notifications so
        /// the bindings made by InitializeComponent pick them up.
        /// </summary>
        public MainWindow()
        {
            // Log immediately to file before anything else
            LogToFile("=== HunterUIUpdater Started ===");
            LogToFile($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            
            // ShouldMoveToTempDirectory returns false on every call, so construction always
            // continues past this branch.
            if (ShouldMoveToTempDirectory())
            {
                // Move to temp directory and restart
                MoveToTempDirectoryAndRestart();
                // Returning here skips InitializeComponent. The branch depends on
                // MoveToTempDirectoryAndRestart ending the process through Environment.Exit.
                return;
            }
            
            InitializeComponent();
            // The window is its own binding source, so XAML paths refer directly to the properties
            // below.
            DataContext = this;
            
            // Must exist before the first AddStatusMessage call, which adds to it. The earlier
            // LogToFile calls do not touch the collection, so they can run before this line.
            _statusMessages = new ObservableCollection<string>();
            
            // Log command line arguments for debugging
            var args = Environment.GetCommandLineArgs();
            // Index 0 holds the executable path, so a proper call has at least three entries:
            // executable, package and target folder.
            AddStatusMessage($"🔍 Command line arguments received: {args.Length}");
            for (int i = 0; i < args.Length; i++)
            {
                AddStatusMessage($"   [{i}]: {args[i]}");
            }
            
            // Example: launched as updater.exe C:\t\pkg_a_1.2.zip C:\Program Files\App without
            // quotes, the arguments are [exe, C:\t\pkg_a_1.2.zip, C:\Program, Files\App]. That is
            // four entries, so this branch runs.
            if (args.Length >= 3)
            {
                _updateFilePath = args[1];
                
                // Join remaining parts to handle directories with spaces, excluding special flags
                var targetDirParts = new System.Collections.Generic.List<string>();
                bool isElevated = false;
                // Starts at index 2. A flag is recognised wherever it appears after the package
                // path and is kept out of the folder parts.
                for (int i = 2; i < args.Length; i++)
                {
                    if (args[i] == "--launch-hunterui")
                    {
                        _shouldLaunchHunterUI = true;
                        AddStatusMessage("🚀 Launch HunterUI flag detected");
                    }
                    else if (args[i] == "--elevated")
                    {
                        isElevated = true;
                        AddStatusMessage("🔐 Elevated restart flag detected");
                    }
                    else
                    {
                        targetDirParts.Add(args[i]);
                    }
                }
                // Rejoins the split folder pieces with single spaces. In the example above,
                // "C:\Program" and "Files\App" become "C:\Program Files\App".
                _targetDirectory = string.Join(" ", targetDirParts);
                
                AddStatusMessage($"✅ Arguments parsed successfully");
                
                // If this was restarted with elevated rights, start update immediately
                if (isElevated)
                {
                    AddStatusMessage("🚀 Starting update immediately (elevated restart)");
                    // Both buttons are turned off before the automatic start so the user cannot
                    // start a second run or close the window halfway through.
                    _canStartUpdate = false;
                    _canCancel = false;
                    OnPropertyChanged("CanStartUpdate");
                    OnPropertyChanged("CanCancel");
                    // Start the update process immediately
                    _ = Dispatcher.InvokeAsync(async () =>
                    {
                        try
                        {
                            await PerformUpdateAsync();
                        }
                        catch
                        {
                            // PerformUpdateAsync has already logged the failure before rethrowing,
                            // so this handler only lets the user close the window.
                            _canCancel = true;
                            OnPropertyChanged("CanCancel");
                        }
                    });
                }
            }
            else
            {
                // Fewer than three arguments leave both paths null. StartUpdate_Click's validation
                // would reject the run anyway, and the Start button is also disabled here.
                AddStatusMessage("❌ ERROR: No update file or target directory provided");
                AddStatusMessage("❌ Usage: HunterUIUpdater.exe <update_file> <target_directory>");
                AddStatusMessage("❌ This updater must be started by HunterUI with proper arguments");
                _canStartUpdate = false;
                OnPropertyChanged("CanStartUpdate");
            }
            
            // If launching HunterUI directly, do that and exit
            if (_shouldLaunchHunterUI)
            {
                // The flag can only be set inside the argument branch, so _targetDirectory is
                // filled by the time LaunchHunterUIDirectly reads it.
                AddStatusMessage("🚀 Launch HunterUI flag detected - starting HunterUI directly");
                _currentStep = "Launching HunterUI...";
                _canStartUpdate = false;
                OnPropertyChanged("CanStartUpdate");
                OnPropertyChanged("CurrentStep");
                // Runs on a thread-pool thread. On success that method ends the process; otherwise
                // the window stays open showing its messages.
                _ = Task.Run(async () => await LaunchHunterUIDirectly());
                // Skips the version lookup and the notifications below, so the version labels stay
                // empty in this mode.
                return; // Skip normal update UI setup
            }
            
            // Reads from the target folder. When no target was given, Path.Combine throws on the
            // null path and the method's catch returns "Unknown".
            _currentVersion = GetCurrentVersion();
            _newVersion = GetNewVersionFromUpdateFile();
            _currentStep = "Ready to start update";
            
            AddStatusMessage($"🔍 Current version detected: {_currentVersion}");
            AddStatusMessage($"🔍 New version detected: {_newVersion}");
            AddStatusMessage($"🔍 Update file: {_updateFilePath}");
            AddStatusMessage($"🔍 Target directory: {_targetDirectory}");
            
            // Notify all properties that XAML needs
            _progressText = "0%";
            // These fields were assigned directly rather than through setters, so nothing has been
            // announced yet.
            _timeRemainingText = "";
            // Names are passed explicitly because, inside the constructor, CallerMemberName would
            // supply the constructor's name and not the property's.
            OnPropertyChanged("UpdateFilePath");
            OnPropertyChanged("TargetDirectory");
            OnPropertyChanged("CurrentVersion");
            OnPropertyChanged("NewVersion");
            OnPropertyChanged("CurrentStep");
            OnPropertyChanged("Progress");
            OnPropertyChanged("IsIndeterminate");
            OnPropertyChanged("ProgressText");
            OnPropertyChanged("TimeRemainingText");
            OnPropertyChanged("CanStartUpdate");
            OnPropertyChanged("CanCancel");
            OnPropertyChanged("WarningVisibility");
            OnPropertyChanged("StatusMessages");
            
            // Written last so the ready message follows the detected details in the list.
            AddStatusMessage("Update installer ready");
            AddStatusMessage($"Update file: {_updateFilePath}");
            AddStatusMessage($"Target directory: {_targetDirectory}");
        }

        // Properties for data binding
        public string UpdateFilePath => _updateFilePath;
        public string TargetDirectory => _targetDirectory;
        public string CurrentVersion => _currentVersion;
        public string NewVersion => _newVersion;
        public string CurrentStep => _currentStep;
        /// <summary>
        /// The only property with a setter that raises its own notification. The other properties
        /// are read-only views, and the code that changes their fields must announce the change
        /// itself.
        /// </summary>
        public double Progress 
        { 
            get => _progress;
            // Private, so only SetProgress and this class can move the bar.
            private set
            {
                _progress = value;
                OnPropertyChanged("Progress");
            }
        }
        public bool IsIndeterminate => _isIndeterminate;
        public string ProgressText => _progressText;
        public string TimeRemainingText => _timeRemainingText;
        public bool CanStartUpdate => _canStartUpdate;
        public bool CanCancel => _canCancel;
        public Visibility WarningVisibility => _warningVisibility;
        public ObservableCollection<string> StatusMessages => _statusMessages;
        /// <summary>
        /// Rebuilt on every AddStatusMessage call and announced at the end of that call.
        /// </summary>
        public string LogOutput => _logOutput;

        /// <summary>
        /// Logs one status line in three places: the bound list, the LogOutput text and the temp
        /// log file. Example: "Wait period completed" at 14:03:07 becomes "[14:03:07] Wait period
        /// completed". The file line then gets LogToFile's own date-and-milliseconds stamp in front
        /// of it.
        /// </summary>
        private void AddStatusMessage(string message)
        {
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            var logEntry = $"[{timestamp}] {message}";
            
            _statusMessages.Add(logEntry);
            // Grows by one line per call for the life of the window.
            _logOutput += logEntry + Environment.NewLine;
            
            // Also write to file for debugging
            LogToFile(logEntry);
            
            // Keep only last 100 messages
            while (_statusMessages.Count > 100)
            {
                // Drops the oldest entry first. One add per call means at most one removal in
                // practice, but the loop also handles a larger excess.
                _statusMessages.RemoveAt(0);
            }
            
            // Update log output binding
            OnPropertyChanged("LogOutput");
            
            // Auto-scroll to bottom
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // The scroll is queued at Background priority so it runs after layout has placed
                // the new item. The null check covers the named XAML element not being set.
                if (LogScrollViewer != null)
                {
                    LogScrollViewer.ScrollToEnd();
                }
            }));
        }
        
        /// <summary>
        /// Appends one line to a fixed log file in the user's temp folder, opening and closing the
        /// file on each call. Any I/O error is swallowed, so a logging failure cannot interrupt an
        /// update step.
        /// </summary>
        private void LogToFile(string message)
        {
            try
            {
                var logPath = Path.Combine(Path.GetTempPath(), "CHupdater.log");
                // The millisecond timestamp lets file entries from close steps, and from separate
                // process runs, be told apart.
                var logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}";
                File.AppendAllText(logPath, logEntry);
            }
            catch
            {
                // Ignore file logging errors
            }
        }

        /// <summary>
        /// Updates the bound step text and also records it as a status entry, so each step appears
        /// in the log history.
        /// </summary>
        private void SetCurrentStep(string step)
        {
            _currentStep = step;
            OnPropertyChanged("CurrentStep");
            AddStatusMessage(step);
        }

        /// <summary>
        /// Moves the bar and rebuilds its label. Example: SetProgress(72.6) shows "73%", while
        /// SetProgress(10, true) shows "Processing...". The value is still stored, even though an
        /// indeterminate bar does not display it.
        /// </summary>
        private void SetProgress(double progress, bool isIndeterminate = false)
        {
            // Goes through the property setter so the Progress notification fires. The other two
            // fields are announced by hand below.
            Progress = progress;
            _isIndeterminate = isIndeterminate;
            _progressText = isIndeterminate ? "Processing..." : $"{progress:F0}%";
            
            OnPropertyChanged("IsIndeterminate");
            OnPropertyChanged("ProgressText");
        }

        /// <summary>
        /// Estimates the remaining time by assuming the elapsed time grows linearly with the
        /// percentage. Example: 20 s elapsed at 40% gives a total of 20×100/40 = 50 s, so 30 s
        /// remain and the label shows "~00:30 remaining".
        /// </summary>
        private void UpdateTimeRemaining()
        {
            // Zero progress is excluded because the estimate divides by _progress. Indeterminate
            // phases give no meaningful rate, so the text is cleared instead.
            if (_progress > 0 && !_isIndeterminate)
            {
                var elapsed = DateTime.Now - _startTime;
                // Works in ticks (long) so the scaling keeps sub-second precision before it is
                // converted back to a TimeSpan.
                var remaining = TimeSpan.FromTicks((long)(elapsed.Ticks * 100L / _progress)) - elapsed;
                
                // At 100% the estimate equals the elapsed time, so the remainder is zero and
                // "Almost done..." is shown.
                if (remaining.TotalSeconds > 0)
                {
                    _timeRemainingText = $"~{remaining.Minutes:D2}:{remaining.Seconds:D2} remaining";
                }
                else
                {
                    _timeRemainingText = "Almost done...";
                }
            }
            else
            {
                _timeRemainingText = "";
            }
            
            OnPropertyChanged("TimeRemainingText");
        }

        /// <summary>
        /// An async void event handler. Exceptions from the update are caught here, because nothing
        /// else awaits this method.
        /// </summary>
        private async void StartUpdate_Click(object sender, RoutedEventArgs e)
        {
            LogToFile("=== StartUpdate_Click called ===");
            AddStatusMessage("🔄 Start Update button clicked");
            
            // Validate arguments first
            if (string.IsNullOrEmpty(_updateFilePath) || string.IsNullOrEmpty(_targetDirectory))
            {
                // Stops before any UI state changes, so both buttons keep their current state when
                // validation fails.
                AddStatusMessage("❌ Invalid arguments provided");
                AddStatusMessage("❌ Update file and target directory are required");
                AddStatusMessage($"❌ Update file: '{_updateFilePath}'");
                AddStatusMessage($"❌ Target directory: '{_targetDirectory}'");
                return;
            }
            
            AddStatusMessage("✅ Arguments validated");
            AddStatusMessage($"📁 Update file: {_updateFilePath}");
            AddStatusMessage($"📁 Target directory: {_targetDirectory}");
            // Existence is only logged here. A missing package is detected later, when
            // ExtractUpdateAsync throws FileNotFoundException.
            AddStatusMessage($"📁 Update file exists: {File.Exists(_updateFilePath)}");
            AddStatusMessage($"📁 Target directory exists: {Directory.Exists(_targetDirectory)}");
            
            // Locks the UI before the first await so a second click cannot start a parallel run.
            _canStartUpdate = false;
            _canCancel = false;
            _warningVisibility = Visibility.Visible;
            OnPropertyChanged("CanStartUpdate");
            OnPropertyChanged("CanCancel");
            OnPropertyChanged("WarningVisibility");
            
            // The start time is taken just before the timer starts, so the first tick already has
            // a valid base.
            _startTime = DateTime.Now;
            _progressTimer = new DispatcherTimer();
            _progressTimer.Interval = TimeSpan.FromSeconds(1);
            // The tick handler runs on the UI thread through DispatcherTimer, so it can raise
            // binding notifications directly.
            _progressTimer.Tick += (s, args) => UpdateTimeRemaining();
            _progressTimer.Start();
            
            try
            {
                // Returns only on failure paths or after Application.Current.Shutdown has been
                // requested. An elevated restart ends the process inside this call.
                await PerformUpdateAsync();
            }
            catch (Exception ex)
            {
                // Resets the step text and bar, and re-enables Cancel so the user can close the
                // window after a failure.
                AddStatusMessage($"❌ Update failed: {ex.Message}");
                SetCurrentStep("Update failed - see error details above");
                SetProgress(0, false);
                _canCancel = true;
                OnPropertyChanged("CanCancel");
            }
            finally
            {
                // Runs whether the update succeeded or threw, so the estimate stops changing.
                _progressTimer?.Stop();
            }
        }

        /// <summary>
        /// Runs the install steps in a fixed order. Processes are killed before the rename, backup
        /// and extraction so their files are not held open. The rename comes before the backup, so
        /// every later step uses the final folder path. The bar moves through 10, 20, 30–40, 40–70,
        /// 80, 90 and 100.
        /// </summary>
        private async Task PerformUpdateAsync()
        {
            try
            {
                LogToFile("=== PerformUpdateAsync started ===");
                AddStatusMessage("🚀 Starting update process...");
                
                // Check if we're copying to Program Files and request elevation if needed
                if (IsProgramFilesDirectory(_targetDirectory) && !IsRunningAsAdministrator())
                {
                    // Program Files needs administrator rights to write, so a non-elevated process
                    // relaunches itself instead of trying and failing with access errors.
                    AddStatusMessage("🔐 Program Files update detected - requesting elevated rights...");
                    // On success this call ends the process with Environment.Exit. On failure it
                    // throws into the catch below, so the return after it is reached only if
                    // neither happens.
                    await RestartWithElevatedRights();
                    return;
                }
                
                // Checked again only for the log message. Reaching this point means no elevation
                // was needed or it is already in place.
                if (IsRunningAsAdministrator())
                {
                    AddStatusMessage("✅ Running with administrator privileges - proceeding with update");
                }
                
                SetCurrentStep("Waiting for HunterUI to close completely...");
                // Indeterminate, because the next step is a fixed wait with nothing to measure.
                SetProgress(10, true);
                
                // Wait longer to ensure HunterUI has fully exited and released handles
                AddStatusMessage("⏳ Waiting 5 seconds for HunterUI to close...");
                // A fixed delay with no check on the main application; KillHunterUIProcessesAsync
                // handles anything still running afterwards.
                await Task.Delay(5000);
                AddStatusMessage("✅ Wait period completed");
                
                // Force kill any remaining HunterUI processes
                SetCurrentStep("Force killing any remaining HunterUI processes...");
                // Determinate again, so the time estimate resumes from here.
                SetProgress(20);
                // Includes its own 10-second pause, so at least 15 seconds pass before any file is
                // touched.
                await KillHunterUIProcessesAsync();
                
                // MIGRATION: Check if target directory is named "HunterUI" and rename to "CSARhunter"
                MigrateInstallDirectory();
                
                // Backup current files (skip if files are locked)
                SetCurrentStep("Creating backup of current installation...");
                // The backup step moves the bar itself from 30 to 40 as files are copied.
                SetProgress(30);
                // Task.Run moves the copy loop off the UI thread so the window keeps repainting
                // during large folders.
                await Task.Run(CreateBackupAsync);
                
                // Extract update files
                SetCurrentStep("Extracting update files...");
                // The extraction step moves the bar itself from 40 toward 70.
                SetProgress(40);
                // Any exception from extraction propagates out of Task.Run into the catch below
                // and fails the whole update.
                await Task.Run(ExtractUpdateAsync);
                
                SetCurrentStep("Verifying update installation...");
                // Jumps from the extraction range straight to 80; nothing runs between 70 and 80.
                SetProgress(80);
                // Throws if the application executable is absent after extraction, which aborts
                // the update before the package is deleted.
                await VerifyInstallationAsync();
                
                SetCurrentStep("Cleaning up and starting HunterUI...");
                // Errors inside the next call are caught there, so a failed launch does not turn a
                // completed install into a failure.
                SetProgress(90);
                // Deletes the package file, so it cannot be reused after this point.
                await CleanupAndRestartAsync();
                
                SetCurrentStep("✅ Update completed successfully!");
                // The bar reaches 100 here, and UpdateTimeRemaining then shows "Almost done...".
                SetProgress(100);
                
                // Logged after the launch attempt, even if that attempt only logged a warning.
                AddStatusMessage("HunterUI has been updated and restarted");
                
                // Clean up temporary directory if we're running from there
                await CleanupTempDirectoryAsync();
                
                // Wait a moment then close
                await Task.Delay(3000);
                // Runs after a 3-second pause so the final status stays visible before the window
                // closes.
                Application.Current.Shutdown();
                
            }
            catch (Exception ex)
            {
                // Every step failure lands here. The rethrow lets the caller re-enable Cancel, and
                // the automatic elevated start relies on that too.
                AddStatusMessage($"❌ Update failed: {ex.Message}");
                SetCurrentStep("Update failed - see error details above");
                SetProgress(0, false);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Migrates install directory from HunterUI to CSARhunter for existing users
        /// </summary>
        private void MigrateInstallDirectory()
        {
            // Renames an install folder that still has the old name to the new name in the same
            // parent folder. Every failure is caught, so _targetDirectory stays unchanged and the
            // update continues in the original folder.
            try
            {
                AddStatusMessage("🔍 Checking if install directory migration is needed...");
                LogToFile($"MigrateInstallDirectory: Checking target directory: {_targetDirectory}");
                
                // A missing folder is not treated as an error. Later steps run against the same
                // path and report their own failures.
                if (string.IsNullOrEmpty(_targetDirectory) || !Directory.Exists(_targetDirectory))
                {
                    AddStatusMessage("ℹ️ Migration skipped: Directory does not exist");
                    LogToFile($"MigrateInstallDirectory: Target directory empty or does not exist");
                    return;
                }
                
                // Get the directory name
                string directoryName = Path.GetFileName(_targetDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // The name was read after trimming trailing separators, because GetFileName of a
                // path ending in a separator returns an empty string. Example: "C:\Apps\Old\"
                // yields "Old".
                AddStatusMessage($"📁 Current directory name: '{directoryName}'");
                LogToFile($"MigrateInstallDirectory: Directory name: {directoryName}");
                
                // Check if it's named "HunterUI" (case-insensitive)
                if (!directoryName.Equals("HunterUI", StringComparison.OrdinalIgnoreCase))
                {
                    // Any name other than the old one, in any letter case, leaves the folder where
                    // it is.
                    AddStatusMessage($"✅ Migration not needed: Already using '{directoryName}'");
                    LogToFile($"MigrateInstallDirectory: Directory name is not HunterUI, skipping migration");
                    return; // Already correct name, no migration needed
                }
                
                // Get parent directory of the HunterUI folder
                string? parentDirectory = Path.GetDirectoryName(_targetDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // GetDirectoryName returns null for a root path such as "C:\", so a root install
                // folder cannot be renamed.
                if (string.IsNullOrEmpty(parentDirectory))
                {
                    AddStatusMessage("❌ Migration failed: Cannot determine parent directory");
                    LogToFile($"MigrateInstallDirectory: Parent directory is null or empty");
                    return;
                }
                
                // The new folder is a sibling of the old one. Example: C:\Apps plus the new name
                // gives C:\Apps\ followed by that name.
                string newPath = Path.Combine(parentDirectory, "CSARhunter");
                AddStatusMessage($"📋 Migration plan:");
                AddStatusMessage($"   FROM: {_targetDirectory}");
                AddStatusMessage($"   TO:   {newPath}");
                LogToFile($"MigrateInstallDirectory: Plan to migrate from '{_targetDirectory}' to '{newPath}'");
                
                // Check if new path already exists
                if (Directory.Exists(newPath))
                {
                    // An existing new-name folder wins. The update goes into that folder, and the
                    // old folder is left untouched beside it.
                    AddStatusMessage("⚠️ CSARhunter directory already exists - using that instead");
                    LogToFile($"MigrateInstallDirectory: Target directory already exists: {newPath}");
                    // Only the path changes here. Nothing is copied or merged from the old folder.
                    _targetDirectory = newPath;
                    OnPropertyChanged("TargetDirectory");
                    AddStatusMessage("✅ Switched target to existing CSARhunter directory");
                    return;
                }
                
                // Perform the migration
                AddStatusMessage("🔄 Migrating install directory from HunterUI to CSARhunter...");
                LogToFile($"MigrateInstallDirectory: Executing Directory.Move...");
                // A rename within the same volume. It can throw while files inside are still open,
                // which is one reason processes are killed before this step.
                Directory.Move(_targetDirectory, newPath);
                // Assigned only after Move succeeds, so a thrown Move leaves the old path in place
                // for the catch message.
                _targetDirectory = newPath;
                OnPropertyChanged("TargetDirectory");
                AddStatusMessage($"✅ Install directory migrated successfully!");
                AddStatusMessage($"   New location: {_targetDirectory}");
                LogToFile($"MigrateInstallDirectory: Migration successful. New target: {_targetDirectory}");
            }
            catch (Exception ex)
            {
                // Reports the failure but does not rethrow. The backup and extraction then target
                // the original folder.
                AddStatusMessage($"❌ Migration failed: {ex.Message}");
                AddStatusMessage($"   Continuing with original directory: {_targetDirectory}");
                LogToFile($"MigrateInstallDirectory EXCEPTION: {ex.GetType().Name}: {ex.Message}");
                LogToFile($"Stack trace: {ex.StackTrace}");
                // Don't fail the update, just continue with old directory
            }
        }

        /// <summary>
        /// Terminates every process running under either application name, then waits a fixed 10
        /// seconds. A failure on one process is logged and the loop moves on to the next. A failure
        /// of the lookup itself is logged without ending the update.
        /// </summary>
        private async Task KillHunterUIProcessesAsync()
        {
            try
            {
                LogToFile("=== KillHunterUIProcessesAsync started ===");
                // Kill both CSARhunter and HunterUI processes (during migration, both might be running)
                var csarProcesses = Process.GetProcessesByName("CSARhunter");
                // GetProcessesByName takes the name without the ".exe" extension. Both names are
                // searched because either folder layout may be running.
                var hunterUIProcesses = Process.GetProcessesByName("HunterUI");
                // Concatenated into one array so the count and the loop cover both names together.
                var processes = csarProcesses.Concat(hunterUIProcesses).ToArray();
                
                if (processes.Length > 0)
                {
                    AddStatusMessage($"Found {processes.Length} HunterUI process(es) to terminate");
                    
                    foreach (var process in processes)
                    {
                        try
                        {
                            // Kill ends the process without asking it to close, so unsaved state
                            // in that process is lost.
                            process.Kill();
                            // Waits at most 5 seconds per process. A process that has not exited
                            // by then is still reported as terminated.
                            process.WaitForExit(5000);
                            AddStatusMessage($"✅ Terminated process {process.Id}");
                        }
                        catch (Exception ex)
                        {
                            AddStatusMessage($"⚠️ Could not terminate process {process.Id}: {ex.Message}");
                        }
                    }
                }
                else
                {
                    AddStatusMessage("ℹ️ No HunterUI processes found");
                }
                
                // Wait additional time for file handles to be released
                AddStatusMessage("Waiting for file handles to be released...");
                // Always runs, even when no process was found, so this step takes at least 10
                // seconds.
                await Task.Delay(10000);
            }
            catch (Exception ex)
            {
                AddStatusMessage($"⚠️ Error killing processes: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies the current install into a fixed backup folder in the temp directory, keeping the
        /// relative layout, and moves the bar from 30 to 40. Any failure to copy a file is logged
        /// and skipped. A failure of the whole step, such as a missing target folder, is logged
        /// without stopping the update.
        /// </summary>
        private async Task CreateBackupAsync()
        {
            try
            {
                // A fixed folder name, so each run replaces the previous backup rather than
                // keeping several.
                var backupDir = Path.Combine(Path.GetTempPath(), "CSARhunter_Backup");
                if (Directory.Exists(backupDir))
                {
                    // The recursive delete clears files left from an earlier run before new copies
                    // are written.
                    Directory.Delete(backupDir, true);
                }
                Directory.CreateDirectory(backupDir);
                
                AddStatusMessage($"Created backup directory: {backupDir}");
                
                // Backup only files that can be backed up
                var files = Directory.GetFiles(_targetDirectory, "*", SearchOption.AllDirectories);
                // With zero files the loop never runs, so the division below is never reached with
                // a zero total.
                var totalFiles = files.Length;
                var currentFile = 0;
                var backedUpFiles = 0;
                
                foreach (var file in files)
                {
                    // Example: for C:\App\plugins\a.dll under C:\App, the relative path is
                    // plugins\a.dll. That file is copied to the backup folder's plugins\a.dll.
                    var relativePath = Path.GetRelativePath(_targetDirectory, file);
                    var backupPath = Path.Combine(backupDir, relativePath);
                    
                    var backupDirPath = Path.GetDirectoryName(backupPath);
                    // Subfolders are created from each file's path because the listing returns
                    // files only. Empty source folders are therefore not recreated.
                    if (!Directory.Exists(backupDirPath))
                    {
                        Directory.CreateDirectory(backupDirPath);
                    }
                    
                    try
                    {
                        // Overwrites any existing copy. The recursive delete above should already
                        // have removed it.
                        File.Copy(file, backupPath, true);
                        backedUpFiles++;
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        AddStatusMessage($"⚠️ Could not backup {Path.GetFileName(file)}: {ex.Message}");
                        // Continue - we'll overwrite this file anyway
                    }
                    catch (Exception ex)
                    {
                        AddStatusMessage($"⚠️ Could not backup {Path.GetFileName(file)}: {ex.Message}");
                    }
                    
                    currentFile++;
                    // Maps the copy count onto the 30–40 range. Example: after 50 of 200 files, 30
                    // + 50/200×10 = 32.5.
                    var progress = 30 + ((double)currentFile / totalFiles * 10); // 30-40% progress
                    SetProgress(progress);
                }
                
                AddStatusMessage($"✅ Backup created: {backedUpFiles} files backed up");
            }
            catch (Exception ex)
            {
                // Reached when, for example, GetFiles throws on a missing target folder. The
                // update carries on without a backup.
                AddStatusMessage($"⚠️ Warning: Some files could not be backed up: {ex.Message}");
                // Don't fail the update if backup fails
            }
        }

        /// <summary>
        /// Unpacks every file entry of the package into the target folder, overwriting existing
        /// files, and moves the bar from 40 toward 70. Entries that resolve outside the folder,
        /// access denials and other errors end the extraction with an exception. A file in use is
        /// skipped, and so is the running updater's own executable.
        /// </summary>
        private async Task ExtractUpdateAsync()
        {
            try
            {
                AddStatusMessage($"Extracting update from: {_updateFilePath}");
                AddStatusMessage($"To directory: {_targetDirectory}");
                
                // Checked up front so a missing package fails with a clear message before the
                // archive is opened.
                if (!File.Exists(_updateFilePath))
                {
                    throw new FileNotFoundException($"Update file not found: {_updateFilePath}");
                }
                
                // OpenRead gives read-only access, and the using block releases the package before
                // CleanupAndRestartAsync deletes it.
                using (var archive = ZipFile.OpenRead(_updateFilePath))
                {
                    var totalEntries = archive.Entries.Count;
                    var currentEntry = 0;
                    // The root is made absolute and given a trailing separator, so the prefix test
                    // below does not accept a sibling folder. Without the separator, root "C:\App"
                    // would match "C:\AppOld\x.dll".
                    var targetRoot = Path.GetFullPath(_targetDirectory);
                    if (!Path.EndsInDirectorySeparator(targetRoot))
                    {
                        targetRoot += Path.DirectorySeparatorChar;
                    }
                    
                    foreach (var entry in archive.Entries)
                    {
                        // Folder entries have an empty Name because their FullName ends with a
                        // slash. Folders are instead created from the file paths.
                        if (!string.IsNullOrEmpty(entry.Name)) // Skip directories
                        {
                            try
                            {
                                // GetFullPath resolves ".." segments before the prefix test.
                                // Example: "../x.dll" under C:\App\ becomes C:\x.dll, which fails
                                // the test and throws.
                                var destinationPath = Path.GetFullPath(Path.Combine(targetRoot, entry.FullName));
                                if (!destinationPath.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase))
                                {
                                    throw new IOException($"Entry '{entry.FullName}' resolves outside the target directory");
                                }
                                // Creating the parent here means nested entries extract even when
                                // the archive has no separate folder entries.
                                var destinationDir = Path.GetDirectoryName(destinationPath);
                                
                                if (!Directory.Exists(destinationDir))
                                {
                                    Directory.CreateDirectory(destinationDir);
                                }
                                
                                // Special handling for the updater executable - it's currently running
                                if (entry.Name.Equals("CHupdater.exe", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Resolves the running executable's full path. If no main
                                    // module is available, an empty string is used, which matches
                                    // no destination.
                                    var currentExePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                                    // Only the copy that is actually running is skipped. An entry
                                    // with the same name going to a different folder is extracted
                                    // normally.
                                    if (destinationPath.Equals(currentExePath, StringComparison.OrdinalIgnoreCase))
                                    {
                                        AddStatusMessage("⏭️ Skipping HunterUIUpdater.exe (current process)");
                                        // Counted as handled so the final count and the bar
                                        // include it.
                                        currentEntry++;
                                        continue;
                                    }
                                }
                                
                                try
                                {
                                    // The true argument overwrites files already in the target
                                    // folder.
                                    entry.ExtractToFile(destinationPath, true);
                                    currentEntry++;
                                }
                                catch (UnauthorizedAccessException ex)
                                {
                                    AddStatusMessage($"❌ Access denied for {entry.Name}: {ex.Message}");
                                    AddStatusMessage($"🔐 This update requires administrator privileges");
                                    // Rethrown with the destination path, so the first denied file
                                    // aborts the whole extraction.
                                    throw new UnauthorizedAccessException($"Access denied to {destinationPath}. Please run as administrator.", ex);
                                }
                                catch (IOException ex) when (ex.Message.Contains("being used by another process"))
                                {
                                    // The filter matches on the exception's message text, so only
                                    // a sharing violation with that wording is skipped. Any other
                                    // IOException reaches the catch below.
                                    AddStatusMessage($"⚠️ Skipping {entry.Name} - file in use: {ex.Message}");
                                    currentEntry++;
                                    continue; // Skip files that are in use
                                }
                                // Maps the count onto 40–70. Example: 50 of 100 entries gives 40 +
                                // 50/100×30 = 55. Folder entries are part of the total but never
                                // counted, so the bar can finish below 70.
                                var progress = 40 + ((double)currentEntry / totalEntries * 30); // 40-70% progress
                                SetProgress(progress);
                            }
                            catch (Exception ex)
                            {
                                // Logs which entry failed, then rethrows, so extraction stops at
                                // the first failing entry.
                                AddStatusMessage($"❌ Failed to extract {entry.Name}: {ex.Message}");
                                throw;
                            }
                        }
                    }
                    
                    // The count includes skipped entries, so it can exceed the number of files
                    // actually written.
                    AddStatusMessage($"✅ Extracted {currentEntry} files from update package");
                }
            }
            catch (Exception ex)
            {
                // The second log line shows that the step as a whole failed. The rethrow lets
                // PerformUpdateAsync mark the update as failed.
                AddStatusMessage($"❌ Extraction failed: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Checks that the application executable exists in the target folder and throws if it does
        /// not. It reports version.txt only when present; a missing version file is not an error.
        /// </summary>
        private async Task VerifyInstallationAsync()
        {
            try
            {
                // Check if main executable exists
                var hunterUIPath = Path.Combine(_targetDirectory, "CSARhunter.exe");
                // Checks existence only. A truncated or skipped executable from the extraction
                // still passes.
                if (File.Exists(hunterUIPath))
                {
                    AddStatusMessage("✅ HunterUI.exe found - installation verified");
                }
                else
                {
                    // This throw aborts PerformUpdateAsync before the package is deleted, so the
                    // package file stays available.
                    throw new FileNotFoundException("HunterUI.exe not found after extraction");
                }
                
                // Check if version file exists
                var versionPath = Path.Combine(_targetDirectory, "version.txt");
                if (File.Exists(versionPath))
                {
                    // Trim removes surrounding whitespace and line breaks so the logged version
                    // sits on one line.
                    var version = File.ReadAllText(versionPath).Trim();
                    AddStatusMessage($"✅ Version file updated: {version}");
                }
                
                // A fixed one-second pause with no further check.
                await Task.Delay(1000); // Brief verification pause
            }
            catch (Exception ex)
            {
                AddStatusMessage($"❌ Verification failed: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Deletes the package, then starts the installed executable with the target folder as its
        /// working directory. Every error, including a failed start, is only logged, so the overall
        /// update still counts as successful.
        /// </summary>
        private async Task CleanupAndRestartAsync()
        {
            try
            {
                // Clean up temporary update file
                if (File.Exists(_updateFilePath))
                {
                    // The package is removed before the launch attempt, even if the launch then
                    // fails.
                    File.Delete(_updateFilePath);
                    AddStatusMessage("✅ Temporary update file removed");
                }
                
                // Start the updated HunterUI
                var hunterUIPath = Path.Combine(_targetDirectory, "CSARhunter.exe");
                if (File.Exists(hunterUIPath))
                {
                    AddStatusMessage("🚀 Starting HunterUI...");
                    
                    // Shell execute starts the executable the way the Windows shell would,
                    // separate from this process.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = hunterUIPath,
                        WorkingDirectory = _targetDirectory,
                        UseShellExecute = true
                    };
                    
                    // Process.Start can return null with shell execute when no new process handle
                    // is produced, which is handled as a failed start.
                    var process = Process.Start(startInfo);
                    if (process != null)
                    {
                        AddStatusMessage("✅ HunterUI started successfully");
                    }
                    else
                    {
                        AddStatusMessage("⚠️ Failed to start HunterUI - please start manually");
                    }
                }
                else
                {
                    AddStatusMessage("❌ HunterUI.exe not found - cannot start application");
                }
                
                // A fixed two-second pause before the caller reports completion.
                await Task.Delay(2000); // Brief pause for cleanup
            }
            catch (Exception ex)
            {
                AddStatusMessage($"⚠️ Error during cleanup: {ex.Message}");
            }
        }

        /// <summary>
        /// Closes the application only after a Yes answer. CanCancel is cleared while an update
        /// runs, so this handler mainly serves the waiting state and the state after a failure.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // MessageBox.Show blocks until the user answers. Any answer other than Yes leaves the
            // window open.
            if (MessageBox.Show(
                "Are you sure you want to cancel the update? This may leave HunterUI in an inconsistent state.", 
                "Cancel Update", 
                MessageBoxButton.YesNo, 
                MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                Application.Current.Shutdown();
            }
        }

        private string GetCurrentVersion()
        {
            try
            {
                var exePath = Path.Combine(_targetDirectory, "CSARhunter.exe");
                if (File.Exists(exePath))
                {
                    var version = FileVersionInfo.GetVersionInfo(exePath);
                    // FileVersion can be null for a file without version resources, which falls
                    // back to ProductVersion and then to "Unknown".
                    var versionString = version.FileVersion ?? version.ProductVersion ?? "Unknown";
                    // Remove trailing .0 if present
                    if (versionString.EndsWith(".0"))
                    {
                        versionString = versionString.Substring(0, versionString.Length - 2);
                    }
                    return versionString;
                }
                
                // Reached only when the executable is missing.
                var versionFile = Path.Combine(_targetDirectory, "version.txt");
                if (File.Exists(versionFile))
                {
                    var versionString = File.ReadAllText(versionFile).Trim();
                    // Remove trailing .0 if present
                    if (versionString.EndsWith(".0"))
                    {
                        versionString = versionString.Substring(0, versionString.Length - 2);
                    }
                    return versionString;
                }
                
                return "Unknown";
            }
            catch
            {
                // Covers a null target folder, where Path.Combine throws, and read errors on
                // either source.
                return "Unknown";
            }
        }

        /// <summary>
        /// Takes the new version from the package file name. The file must exist, and its name
        /// without the extension must split on underscores into at least three parts; the last part
        /// is returned. Example: "app_update_1.4.2.zip" gives "1.4.2", while "app_1.4.2.zip" has
        /// only two parts and gives "Unknown".
        /// </summary>
        private string GetNewVersionFromUpdateFile()
        {
            try
            {
                if (string.IsNullOrEmpty(_updateFilePath) || !File.Exists(_updateFilePath))
                {
                    return "Unknown";
                }

                // Extract version from the file name parts separated by underscores
                var fileName = Path.GetFileNameWithoutExtension(_updateFilePath);
                // StringSplitOptions.None keeps empty parts, so a name ending in an underscore
                // returns an empty version string.
                var parts = fileName.Split('_', StringSplitOptions.None);
                if (parts.Length >= 3)
                {
                    // Extract the last version (after the final underscore)
                    return parts[parts.Length - 1];
                }
                
                return "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }

        // INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name. Calls made from methods pass the name
        /// explicitly, because CallerMemberName would supply the calling method's name instead.
        /// With no subscribers, the null-conditional call does nothing.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        /// <summary>
        /// Checks if the updater should move itself to a temporary directory to avoid blocking its own update
        /// </summary>
        private bool ShouldMoveToTempDirectory()
        {
            // Logs and returns false on every call, so the temp-folder relocation below is never
            // triggered by the constructor.
            LogToFile("Temp directory move disabled - running directly from main directory");
            return false;
        }
        
        /// <summary>
        /// Copies the updater to a temporary directory and restarts from there
        /// </summary>
        private void MoveToTempDirectoryAndRestart()
        {
            // Copies the running executable and its top-level dependencies into a new random
            // subfolder of the temp folder, relaunches from there with the same arguments, and
            // ends this process. Any failure is logged and the method returns, leaving this
            // instance running.
            try
            {
                LogToFile("=== Moving to temporary directory for self-update capability ===");
                
                // Get current executable path
                var currentExePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                // An empty module path gives an empty folder and file name. The File.Copy below
                // then throws into the catch.
                var currentDir = Path.GetDirectoryName(currentExePath) ?? "";
                var currentExeName = Path.GetFileName(currentExePath);
                
                // Create temp directory: %TEMP%\HunterUIUpdater_Temp\<random>\
                var tempDir = Path.Combine(Path.GetTempPath(), "HunterUIUpdater_Temp", Guid.NewGuid().ToString("N")[..8]);
                // The folder name uses the first eight hex characters of a new GUID, so each
                // relocation gets its own folder.
                Directory.CreateDirectory(tempDir);
                LogToFile($"Created temporary directory: {tempDir}");
                
                // Copy executable to temp directory
                var tempExePath = Path.Combine(tempDir, currentExeName);
                // Overwrites an existing copy of the same name in the new folder.
                File.Copy(currentExePath, tempExePath, true);
                LogToFile($"Copied updater to: {tempExePath}");
                
                // Copy all necessary dependencies (DLLs, config files, etc.)
                CopyDependencies(currentDir, tempDir);
                
                // Build command line from all current arguments
                var args = Environment.GetCommandLineArgs();
                // Skip(1) drops the executable path that GetCommandLineArgs puts first, leaving
                // only the real arguments.
                var newArgs = args.Skip(1).ToList();
                
                // Launch from temp directory
                var startInfo = new ProcessStartInfo(tempExePath, newArgs)
                {
                    WorkingDirectory = tempDir,
                    UseShellExecute = true
                };
                
                LogToFile($"Starting updater from temp directory with args: {string.Join(" ", newArgs)}");
                Process.Start(startInfo);
                
                // Exit this instance
                LogToFile("Exiting current instance - updater will continue from temporary directory");
                // Environment.Exit ends the process immediately, without the normal window
                // shutdown.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // Returns to the constructor, which then returns without calling
                // InitializeComponent.
                LogToFile($"Error moving to temporary directory: {ex.Message}");
                // Continue anyway - better to try than fail
            }
        }
        
        /// <summary>
        /// Copies necessary dependencies to the temporary directory
        /// </summary>
        private void CopyDependencies(string sourceDir, string targetDir)
        {
            // Copies files matching four extensions from the top level of the source folder,
            // overwriting existing copies. One try wraps all the loops, so the first failed copy
            // stops every later copy.
            try
            {
                // Copy .NET runtime dependencies and config files
                var patterns = new[] { "*.dll", "*.config", "*.json", "*.pdb" };
                
                foreach (var pattern in patterns)
                {
                    // TopDirectoryOnly means files in subfolders, such as per-language resource
                    // folders, are not copied.
                    var files = Directory.GetFiles(sourceDir, pattern, SearchOption.TopDirectoryOnly);
                    foreach (var file in files)
                    {
                        var fileName = Path.GetFileName(file);
                        var targetPath = Path.Combine(targetDir, fileName);
                        
                        File.Copy(file, targetPath, true);
                        LogToFile($"Copied dependency: {fileName}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogToFile($"Warning: Could not copy all dependencies: {ex.Message}");
                // Continue anyway - some deps might not be needed for updater UI
            }
        }
        
        /// <summary>
        /// Checks if a directory is in Program Files and requires elevated permissions
        /// </summary>
        private bool IsProgramFilesDirectory(string directory)
        {
            // Compares the start of the path with both Program Files locations, ignoring case.
            // Example: "C:\Program Files\App" matches "C:\Program Files". A null path throws
            // inside the try and yields false.
            try
            {
                // Resolved from the system rather than hard-coded, so localised or relocated
                // Program Files folders are still recognised.
                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                
                return directory.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase) ||
                       directory.StartsWith(programFilesX86, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any failure counts as "not Program Files", so no elevation is requested.
                return false;
            }
        }
        
        /// <summary>
        /// Checks if the current process is running with administrator privileges
        /// </summary>
        private bool IsRunningAsAdministrator()
        {
            // Checks whether the current token belongs to the Administrators role. With UAC
            // active, an administrator running without elevation gets false, which is what
            // triggers the restart. Any failure also returns false.
            try
            {
                // The using declaration disposes the identity when the method returns.
                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Restarts the updater with administrator privileges for Program Files operations
        /// </summary>
        private async Task RestartWithElevatedRights()
        {
            // Relaunches this executable through the runas verb, with the original arguments plus
            // the elevation flag, and ends this process once the new one starts. A null result, or
            // a declined UAC prompt that makes Process.Start throw, is logged and rethrown.
            try
            {
                LogToFile("=== Restarting with elevated rights for Program Files update ===");
                AddStatusMessage("🔐 Requesting administrator privileges...");
                
                // Get current executable path
                var currentExePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                
                // Build command line from all current arguments
                var args = Environment.GetCommandLineArgs();
                // GetCommandLineArgs returns arguments with their quotes removed. ArgumentList
                // quotes and escapes each one, so paths with spaces or a trailing backslash
                // survive as single arguments.
                var newArgs = args.Skip(1).ToList();
                // The constructor reads this flag and starts PerformUpdateAsync at once, so the
                // elevated instance needs no further click.
                newArgs.Add("--elevated"); // Add flag to indicate this is an elevated restart
                
                // The runas verb only takes effect with shell execute, which is why
                // UseShellExecute is true.
                var startInfo = new ProcessStartInfo(currentExePath, newArgs)
                {
                    UseShellExecute = true,
                    Verb = "runas" // This triggers UAC prompt
                };
                
                LogToFile($"Restarting updater with elevated rights: {currentExePath} {string.Join(" ", newArgs)}");
                AddStatusMessage("🔄 Restarting with elevated rights...");
                AddStatusMessage("⚠️ Please approve the UAC prompt to continue the update");
                
                // Start the elevated process
                var elevatedProcess = Process.Start(startInfo);
                // Start returns only after the user approves the prompt and the new process
                // exists.
                if (elevatedProcess != null)
                {
                    AddStatusMessage("✅ Elevated updater started successfully");
                    AddStatusMessage("🔄 This window will close immediately...");
                    // Environment.Exit follows at once, so the status lines above may never be
                    // painted in this window.
                    LogToFile("Elevated updater started, closing current instance");
                    
                    // Exit immediately to stop any further processing
                    Environment.Exit(0);
                }
                else
                {
                    // Thrown into the catch below, which rethrows it like any other launch
                    // failure.
                    throw new InvalidOperationException("Failed to start elevated process");
                }
            }
            catch (Exception ex)
            {
                LogToFile($"Error restarting with elevated rights: {ex.Message}");
                AddStatusMessage($"❌ Failed to restart with elevated rights: {ex.Message}");
                AddStatusMessage("💡 Please run HunterUI as administrator and try the update again");
                // The rethrow reaches PerformUpdateAsync's catch, which marks the update as
                // failed.
                throw;
            }
        }
        
        /// <summary>
        /// Cleans up the temporary directory after successful update
        /// </summary>
        private async Task CleanupTempDirectoryAsync()
        {
            // Acts only when the executable's folder path contains the temp path. It waits two
            // seconds, then deletes that folder; if that fails, it deletes the files one by one.
            // Every error is logged rather than thrown, so cleanup never fails an update.
            try
            {
                // Get current executable path
                var currentExePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                var currentDirectory = Path.GetDirectoryName(currentExePath) ?? "";
                
                // Check if we're running from a temp directory
                if (currentDirectory.Contains(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
                {
                    // Reached only for the relocated copy, since a normal install folder is not
                    // under the temp path.
                    AddStatusMessage("🧹 Cleaning up temporary directory...");
                    LogToFile($"Cleaning up temporary directory: {currentDirectory}");
                    
                    // Wait a bit to ensure all file handles are released
                    await Task.Delay(2000);
                    
                    // Try to delete the temp directory
                    try
                    {
                        // The recursive delete removes the whole folder, including subfolders, in
                        // one call.
                        Directory.Delete(currentDirectory, true);
                        AddStatusMessage("✅ Temporary directory cleaned up successfully");
                        LogToFile("Temporary directory deleted successfully");
                    }
                    catch (Exception ex)
                    {
                        // If directory deletion fails, try to delete individual files
                        AddStatusMessage($"⚠️ Could not delete temporary directory: {ex.Message}");
                        LogToFile($"Warning: Could not delete temp directory: {ex.Message}");
                        
                        // Try to delete files individually
                        try
                        {
                            // The fallback ignores errors on each file, so files in use stay
                            // behind and the others are removed.
                            foreach (var file in Directory.GetFiles(currentDirectory, "*", SearchOption.AllDirectories))
                            {
                                try
                                {
                                    File.Delete(file);
                                }
                                catch
                                {
                                    // Ignore individual file deletion errors
                                }
                            }
                            // Reported even when some files were not deleted, because per-file
                            // errors are not counted.
                            AddStatusMessage("✅ Temporary files cleaned up (directory may remain)");
                        }
                        catch
                        {
                            // Reached only when listing the files itself throws.
                            AddStatusMessage("⚠️ Some temporary files may remain - they will be cleaned up on next restart");
                        }
                    }
                }
                else
                {
                    LogToFile("Not running from temporary directory - no cleanup needed");
                }
            }
            catch (Exception ex)
            {
                // Don't fail the update if cleanup fails
                AddStatusMessage($"⚠️ Error during cleanup: {ex.Message}");
                // Also written to the log file, because the window may close before this status
                // line is seen.
                LogToFile($"Error during cleanup: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Launches HunterUI and exits the updater
        /// </summary>
        private async Task LaunchHunterUIDirectly()
        {
            // Starts the installed executable and, if a process object comes back, ends this
            // process after a three-second pause. A missing executable, a null result or an
            // exception leaves the window open with guidance in the status list.
            try
            {
                AddStatusMessage("🚀 Starting HunterUI directly...");
                
                // Uses the folder from the arguments as given. MigrateInstallDirectory does not
                // run in this mode, so no rename is applied.
                var hunterUIPath = Path.Combine(_targetDirectory, "CSARhunter.exe");
                
                if (File.Exists(hunterUIPath))
                {
                    AddStatusMessage($"📁 HunterUI path: {hunterUIPath}");
                    AddStatusMessage($"📁 Working directory: {_targetDirectory}");
                    
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = hunterUIPath,
                        WorkingDirectory = _targetDirectory,
                        UseShellExecute = true
                    };
                    
                    AddStatusMessage("🔄 Launching HunterUI process...");
                    // Shell execute with the install folder as working directory, matching how
                    // CleanupAndRestartAsync starts the application.
                    var process = Process.Start(startInfo);
                    
                    if (process != null)
                    {
                        AddStatusMessage($"✅ HunterUI started successfully (PID: {process.Id})");
                        AddStatusMessage("🔄 This window will close in 3 seconds...");
                        
                        // Wait a bit before closing
                        await Task.Delay(3000);
                        // Environment.Exit ends the process directly instead of
                        // Application.Current.Shutdown.
                        Environment.Exit(0);
                    }
                    else
                    {
                        // Process.Start returns null when shell execute produces no new process
                        // handle.
                        AddStatusMessage("❌ Process.Start returned null - failed to start HunterUI");
                        AddStatusMessage("💡 Please start HunterUI manually from the installation directory");
                    }
                }
                else
                {
                    // Shows the full path that was checked so a wrong target argument is visible
                    // in the list.
                    AddStatusMessage($"❌ HunterUI.exe not found at: {hunterUIPath}");
                    AddStatusMessage("💡 Please check the installation directory");
                }
            }
            catch (Exception ex)
            {
                // Also written to the log file so the failure is recorded even if the window is
                // closed right away.
                AddStatusMessage($"❌ Error starting HunterUI: {ex.Message}");
                LogToFile($"Error starting HunterUI: {ex.Message}");
            }
        }
    }
}
