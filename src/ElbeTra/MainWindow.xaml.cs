/*
 * Runs a game launcher window that keeps a local game folder in step with a server and then starts
 * one of two game executables. The constructor refuses a second launcher process and does a
 * one-time wipe keyed on a marker file. It then creates the launcher and game folders, migrates or
 * creates version.json and options.json, and wires the image watcher, dot timer, debug terminal
 * and download handler. Once the window loads, CheckForUpdates compares the server's version.json
 * with the local one, downloads and unpacks changed archives, and moves Status to Ready or Failed.
 * Every Status change re-templates the play button, and PlayButton_Click then enforces the game
 * instance limit, launches the chosen executable and shuts the launcher down.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using GameLauncher.Handlers.Download;
using GameLauncher.Utils;
using System.Text.Json;

namespace GameLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One client shared by every call, used only for the HEAD requests in GetFileSize; the
        /// archive downloads themselves go through _downloadHandler.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();
        /// <summary>
        /// Set only when the first command-line argument is exactly --autoStart, compared
        /// case-sensitively; CheckAutoStartOption can clear it later, but nothing in this class
        /// sets it from the options file alone.
        /// </summary>
        private bool _autoStartEnabled = false;
        /// <summary>
        /// One-shot latch so the automatic Play click fires at most once per run, even when Status
        /// passes through Ready again after a retry, a reinstall or a terminal-triggered check.
        /// </summary>
        private bool _autoStartTriggered = false;
        /// <summary>
        /// These names serve both as local file names and as the remote names handed to the
        /// download handler and the mirror lookup, so renaming one changes both sides.
        /// </summary>
        private const string VersionFileName = "version.json";
        private const string OptionsFileName = "options.json";
        private const string DataFileName = "data.zip";
        private const string ClientFileName = "client.zip";
        private const string MiscFileName = "misc.zip";
        /// <summary>
        /// Shown in the launcher-update message box and opened in the default browser by
        /// HandleLauncherUpdateRequired.
        /// </summary>
        private const string DownloadPageUrl = "https://elbetra.example/downloadpage";

        /// <summary>
        /// Roaming application data folder plus ElbeTra; the first-launch wipe and
        /// ClearElbeTraCache work on a further ElbeTra folder nested inside it, while Clear Data
        /// walks its direct children.
        /// </summary>
        private readonly string _appDataPath;
        private readonly string _gamePath;
        private readonly string _launcherPath;
        /// <summary>
        /// Full paths of version.json and options.json inside the launcher folder, fixed once in
        /// the constructor and read by the settings, version and news methods.
        /// </summary>
        private readonly string _versionFile;
        private readonly string _optionsFile;
        /// <summary>
        /// Stays null when the images folder does not exist, which is why the close handlers
        /// dispose it through a null-conditional call.
        /// </summary>
        private FileSystemWatcher _imageWatcher;
        private DispatcherTimer _dotAnimationTimer;
        /// <summary>
        /// Number of dots appended to the checking message, cycling through 0 to 3.
        /// </summary>
        private int _dotCount = 0;
        /// <summary>
        /// Null until InitializeTerminal finds the terminal enabled; TerminalLog writes through a
        /// null-conditional call, so every log line written before that point, or with the terminal
        /// disabled, goes nowhere.
        /// </summary>
        private TerminalWindow _terminalWindow;
        private MirrorConfig _mirrorConfig;
        private DownloadHandler _downloadHandler;
        private TerminalManager _terminalManager;
        /// <summary>
        /// Backing field for Status; writing it directly, as the constructor does, skips the button
        /// refresh that the property setter performs.
        /// </summary>
        private LauncherStatus _status;

        /// <summary>
        /// Every assignment, even of the same value, re-runs UpdateButtonState, which marshals onto
        /// the UI thread and may fire the one-time auto-start once the value is Ready.
        /// </summary>
        internal LauncherStatus Status
        {
            get => _status;
            set
            {
                _status = value;
                UpdateButtonState();
            }
        }

        /// <summary>
        /// Steps run in a fixed order: the instance check comes first so a second launcher exits
        /// before touching any file, the first-launch wipe runs before InitializeDirectories so the
        /// folders it deletes are recreated right after, and InitializeFiles precedes
        /// LoadGraphicsSettings so options.json exists when it is read.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Check command line arguments for auto-start
            var args = Environment.GetCommandLineArgs();
            // Only args[1] is inspected, since args[0] is the executable path; --autoStart in any
            // later position is ignored.
            if (args.Length > 1 && args[1] == "--autoStart")
            {
                _autoStartEnabled = true;
                // At this point _terminalWindow is still null, so this TerminalLog call writes
                // nothing.
                TerminalLog("Auto-start mode enabled via command line");
            }

            // Check for multiple launcher instances
            if (!CanLaunchLauncher())
            {
                // Shutdown only queues the application exit, so the return is what stops the rest
                // of the constructor; the readonly path fields stay unset in that case.
                MessageBox.Show("Another launcher is already running.\n\nOnly one launcher instance is allowed at a time.", 
                    "Launcher Already Running", MessageBoxButton.OK, MessageBoxImage.Warning);
                Application.Current.Shutdown();
                return;
            }

            // Written to the field rather than the property, so UpdateButtonState does not run
            // yet; the deferred call at the end of the constructor applies the disabled template.
            _status = LauncherStatus.Checking;

            // _launcherPath and _gamePath come from AppConfig, while _appDataPath is derived here
            // from the roaming application data folder.
            _appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElbeTra");
            _launcherPath = AppConfig.LauncherPath;
            _gamePath = AppConfig.GamePath;
            _versionFile = Path.Combine(_launcherPath, VersionFileName);
            _optionsFile = Path.Combine(_launcherPath, OptionsFileName);

            // Check if this is first launch and game folder has leftover files
            CheckFirstLaunchAndCleanGameFolder();

            InitializeDirectories();
            InitializeFiles();
            LoadGraphicsSettings();
            InitializeImageWatcher();
            InitializeDotAnimation();
            InitializeTerminal();
            InitializeDownloadSystem();

            // Initialize button state
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Queued at Loaded priority, so the template swap runs only after the constructor
                // has returned and the dispatcher reaches loading work.
                UpdateButtonState();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Refreshes the news line, fades the whole window from transparent to opaque over one
        /// second, and starts the update check without awaiting it; CheckForUpdates is async void,
        /// so it returns at its first await and the fade keeps running meanwhile.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateNewsText();

            var fadeInAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(1)
            };
            BeginAnimation(OpacityProperty, fadeInAnimation);

            CheckForUpdates();
        }

        /// <summary>
        /// Uses lastDataId.txt in the launcher folder as a first-run marker. When it is missing,
        /// running games are killed, the nested ElbeTra folder under the app data path and the
        /// whole game folder are deleted, and the marker is written so later starts skip all of
        /// this. The method runs from the constructor before InitializeTerminal, so its TerminalLog
        /// calls produce nothing and only the Console lines can leave a trace.
        /// </summary>
        private void CheckFirstLaunchAndCleanGameFolder()
        {
            try
            {
                // Ensure launcher directory exists
                System.IO.Directory.CreateDirectory(_launcherPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to create launcher directory: {ex.Message}");
            }

            // Check for lastDataId.txt in the launcher directory
            var lastDataIdPath = Path.Combine(_launcherPath, "lastDataId.txt");
            
            Console.WriteLine($"[DEBUG] Checking lastDataId.txt at: {lastDataIdPath}");
            Console.WriteLine($"[DEBUG] File exists: {File.Exists(lastDataIdPath)}");
            
            if (!File.Exists(lastDataIdPath))
            {
                // This is the first launch - clean up BOTH game folder AND ElbeTra subfolder
                Console.WriteLine($"[DEBUG] First launch detected - cleaning game folder and creating lastDataId.txt");
                TerminalLog("First launch detected - cleaning game folder and creating lastDataId.txt");

                // Close any running game instances
                CloseGameInstances();
                // Blocks the UI thread for two seconds so the killed game processes can release
                // their file handles before deletion starts.
                Thread.Sleep(2000); // Give time for processes to fully close

                // Clean the ElbeTra subfolder in appdata on first launch
                var elbetraSubfolder = Path.Combine(_appDataPath, "ElbeTra");
                Console.WriteLine($"[DEBUG] Checking ElbeTra subfolder at: {elbetraSubfolder}");
                Console.WriteLine($"[DEBUG] ElbeTra subfolder exists: {Directory.Exists(elbetraSubfolder)}");
                
                if (Directory.Exists(elbetraSubfolder))
                {
                    try
                    {
                        Console.WriteLine($"[DEBUG] Removing ElbeTra subfolder on first launch: {elbetraSubfolder}");
                        TerminalLog($"Removing ElbeTra subfolder on first launch: {elbetraSubfolder}");

                        // Try multiple times if files are locked
                        for (int i = 0; i < 5; i++)
                        {
                            try
                            {
                                // Delete all files and subdirectories
                                var files = Directory.GetFiles(elbetraSubfolder, "*", SearchOption.AllDirectories);
                                // Both lists are captured before anything is deleted, so the later
                                // passes work from this snapshot rather than from the live folder
                                // contents.
                                var directories = Directory.GetDirectories(elbetraSubfolder, "*", SearchOption.AllDirectories);

                                TerminalLog($"Found {files.Length} files and {directories.Length} directories to remove in ElbeTra subfolder");

                                // Delete files first
                                foreach (var file in files)
                                {
                                    try
                                    {
                                        // Resets ReadOnly and other attributes first because
                                        // File.Delete throws on a read-only file.
                                        File.SetAttributes(file, FileAttributes.Normal);
                                        File.Delete(file);
                                    }
                                    catch (Exception ex)
                                    {
                                        TerminalLog($"Failed to delete file {Path.GetFileName(file)}: {ex.Message}");
                                    }
                                }

                                // Delete directories from deepest to shallowest
                                foreach (var dir in directories.OrderByDescending(d => d.Length))
                                {
                                    try
                                    {
                                        Directory.Delete(dir, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        TerminalLog($"Failed to delete directory {Path.GetFileName(dir)}: {ex.Message}");
                                    }
                                }

                                // Finally delete the main ElbeTra subfolder
                                if (Directory.Exists(elbetraSubfolder))
                                {
                                    // Unlike ClearDirectory, this pass removes the root folder
                                    // too; InitializeDirectories recreates the game folder
                                    // immediately after this method returns.
                                    Directory.Delete(elbetraSubfolder, true);
                                }

                                TerminalLog($"ElbeTra subfolder cleaned successfully on first launch");
                                break; // Success, exit retry loop
                            }
                            catch (Exception ex)
                            {
                                // i runs from 0 to 4, so the first four failures wait a second and
                                // retry, and the fifth is only logged before the method moves on
                                // to the game folder.
                                if (i < 4)
                                {
                                    TerminalLog($"Retry {i + 1}/5 for ElbeTra subfolder - waiting before retry...");
                                    System.Threading.Thread.Sleep(1000); // Wait 1 second
                                }
                                else
                                {
                                    TerminalLog($"Error cleaning ElbeTra subfolder on first launch after 5 retries: {ex.Message}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        TerminalLog($"Error cleaning ElbeTra subfolder on first launch: {ex.Message}");
                    }
                }
                else
                {
                    TerminalLog($"ElbeTra subfolder doesn't exist, nothing to clean");
                }

                // Clean the game directory on first launch
                if (Directory.Exists(_gamePath))
                {
                    try
                    {
                        TerminalLog($"Removing game folder on first launch: {_gamePath}");

                        // Try multiple times if files are locked
                        for (int i = 0; i < 5; i++)
                        {
                            try
                            {
                                // Delete all files and subdirectories
                                var files = Directory.GetFiles(_gamePath, "*", SearchOption.AllDirectories);
                                var directories = Directory.GetDirectories(_gamePath, "*", SearchOption.AllDirectories);

                                TerminalLog($"Found {files.Length} files and {directories.Length} directories to remove");

                                // Delete files first
                                foreach (var file in files)
                                {
                                    try
                                    {
                                        File.SetAttributes(file, FileAttributes.Normal);
                                        File.Delete(file);
                                    }
                                    catch (Exception ex)
                                    {
                                        TerminalLog($"Failed to delete file {Path.GetFileName(file)}: {ex.Message}");
                                    }
                                }

                                // Delete directories from deepest to shallowest
                                foreach (var dir in directories.OrderByDescending(d => d.Length))
                                {
                                    try
                                    {
                                        Directory.Delete(dir, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        TerminalLog($"Failed to delete directory {Path.GetFileName(dir)}: {ex.Message}");
                                    }
                                }

                                // Finally delete the main directory
                                if (Directory.Exists(_gamePath))
                                {
                                    Directory.Delete(_gamePath, true);
                                }

                                TerminalLog($"Game folder cleaned successfully on first launch");
                                break; // Success, exit retry loop
                            }
                            catch (Exception ex)
                            {
                                if (i < 4)
                                {
                                    TerminalLog($"Retry {i + 1}/5 - waiting before retry...");
                                    System.Threading.Thread.Sleep(1000); // Wait 1 second
                                }
                                else
                                {
                                    TerminalLog($"Error cleaning game folder on first launch after 5 retries: {ex.Message}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        TerminalLog($"Error cleaning game folder on first launch: {ex.Message}");
                    }
                }
                else
                {
                    TerminalLog($"Game folder doesn't exist, nothing to clean");
                }

                // Create lastDataId.txt with initial value
                try
                {
                    Console.WriteLine($"[DEBUG] Attempting to create lastDataId.txt at: {lastDataIdPath}");
                    // Only the marker's existence gates the wipe; its content is read back solely
                    // for the check below. If writing it fails, the whole wipe runs again on the
                    // next start.
                    File.WriteAllText(lastDataIdPath, "0.0.1");
                    Console.WriteLine($"[DEBUG] Successfully created lastDataId.txt with value: 0.0.1");
                    TerminalLog($"Created lastDataId.txt with value: 0.0.1");
                    
                    // Verify the file was actually created
                    if (File.Exists(lastDataIdPath))
                    {
                        var content = File.ReadAllText(lastDataIdPath);
                        Console.WriteLine($"[DEBUG] Verified lastDataId.txt content: {content}");
                    }
                    else
                    {
                        Console.WriteLine($"[ERROR] lastDataId.txt was not created despite no exception!");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Failed to create lastDataId.txt: {ex.Message}");
                    Console.WriteLine($"[ERROR] Stack trace: {ex.StackTrace}");
                    TerminalLog($"Failed to create lastDataId.txt: {ex.Message}");
                }
            }
            else
            {
                Console.WriteLine($"[DEBUG] lastDataId.txt already exists - skipping first launch cleanup");
                TerminalLog("lastDataId.txt already exists - skipping first launch cleanup");
            }
        }

        /// <summary>
        /// CreateDirectory does nothing when a folder already exists, so this is also how the game
        /// folder comes back after the first-launch wipe. SaveLauncherPath then records the running
        /// executable's path in options.json.
        /// </summary>
        private void InitializeDirectories()
        {
            System.IO.Directory.CreateDirectory(_launcherPath);
            System.IO.Directory.CreateDirectory(_gamePath);
            SaveLauncherPath();
        }

        /// <summary>
        /// Brings version.json and options.json into existence: a legacy key:value text file is
        /// migrated when its JSON counterpart is missing, otherwise defaults are written, and JSON
        /// files that already exist are left alone. Afterwards the launcher version is stamped, the
        /// auto-start option is applied and the news line is refreshed, all of which read the files
        /// just written.
        /// </summary>
        private void InitializeFiles()
        {
            // Migrate old version.txt (key:value) to version.json if needed.
            var legacyVersionFile = Path.Combine(_launcherPath, "version.txt");
            // Migrates only when the JSON file is absent and the text file exists; success deletes
            // the text file so this runs once, while a failure leaves the JSON file missing and
            // the defaults below are written instead.
            if (!File.Exists(_versionFile) && File.Exists(legacyVersionFile))
            {
                try
                {
                    var legacy = ParseVersionFile(File.ReadAllText(legacyVersionFile));
                    // The legacy keys are version, data, client and lastUpdate; each missing one
                    // takes the default shown, and cacheVersion starts at 0 because the text
                    // format had none.
                    string launcherVersion = legacy.GetValueOrDefault("version", "0.0.2");
                    string dataFiles = legacy.GetValueOrDefault("data", "0.0.0");
                    string clientExe = legacy.GetValueOrDefault("client", "0.0.0");
                    string lastUpdate = legacy.GetValueOrDefault("lastUpdate", "0");
                    File.WriteAllText(_versionFile,
                        BuildVersionJson(launcherVersion, dataFiles, clientExe, lastUpdate, "0"));
                    File.Delete(legacyVersionFile);
                    TerminalLog("Migrated version.txt to version.json");
                }
                catch (Exception ex)
                {
                    TerminalLog($"Failed to migrate version.txt: {ex.Message}");
                }
            }

            // Data and client at 0.0.0 make both archives compare as outdated in CheckForUpdates,
            // so a fresh install downloads everything; lastupdate 0 makes the news line show its
            // waiting text.
            if (!File.Exists(_versionFile))
            {
                File.WriteAllText(_versionFile,
                    BuildVersionJson("0.0.2", "0.0.0", "0.0.0", "0", "0"));
            }

            // Migrate old options.txt to options.json if needed.
            var legacyOptionsFile = Path.Combine(_launcherPath, "options.txt");
            if (!File.Exists(_optionsFile) && File.Exists(legacyOptionsFile))
            {
                try
                {
                    var legacyOptions = ParseVersionFile(File.ReadAllText(legacyOptionsFile));
                    string graphics = legacyOptions.GetValueOrDefault("graphics", "0");
                    // A legacy file without enableAutoStart migrates as 1, which leaves auto-start
                    // governed by the command-line flag alone.
                    string enableAutoStart = legacyOptions.GetValueOrDefault("enableAutoStart", "1");
                    string launcherPath = legacyOptions.GetValueOrDefault("launcherPath", "");
                    File.WriteAllText(_optionsFile,
                        SerializeOptions(new Dictionary<string, string>
                        {
                            ["graphics"] = graphics,
                            ["enableAutoStart"] = enableAutoStart,
                            ["launcherPath"] = launcherPath
                        }));
                    File.Delete(legacyOptionsFile);
                    TerminalLog("Migrated options.txt to options.json");
                }
                catch (Exception ex)
                {
                    TerminalLog($"Failed to migrate options.txt: {ex.Message}");
                }
            }

            // Defaults choose OpenGL as graphics 0 and leave auto-start allowed; SerializeOptions
            // writes both values as JSON numbers.
            if (!File.Exists(_optionsFile))
            {
                File.WriteAllText(_optionsFile,
                    SerializeOptions(new Dictionary<string, string>
                    {
                        ["graphics"] = "0",
                        ["enableAutoStart"] = "1",
                        ["launcherPath"] = ""
                    }));
            }

            // UpdateLauncherVersion rewrites a file that must already exist, and
            // CheckAutoStartOption reads options.json so a stored 0 can cancel the command-line
            // flag before any Status change reaches UpdateButtonState.
            UpdateLauncherVersion(); // Update launcher version in version.json
            CheckAutoStartOption(); // Check if auto-start is enabled
            UpdateNewsText(); // Update news text with version and timestamp
        }

        /// <summary>
        /// Picks a ControlTemplate resource by status and swaps it onto PlayButton, marshalled
        /// through Dispatcher.Invoke so Status can be set from any thread. Both download statuses
        /// share the update template, and Checking falls into the disabled one along with any
        /// unlisted value. A missing resource makes FindResource throw, which is caught and
        /// appended to debug.log.
        /// </summary>
        private void UpdateButtonState()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    string buttonStyle = _status switch
                    {
                        LauncherStatus.Ready => "PlayButtonTemplatePlay",
                        LauncherStatus.Failed => "PlayButtonTemplateRetry",
                        LauncherStatus.DownloadingGame => "PlayButtonTemplateUpdate",
                        LauncherStatus.DownloadingUpdate => "PlayButtonTemplateUpdate",
                        LauncherStatus.Checking => "PlayButtonTemplateDisabled",
                        _ => "PlayButtonTemplateDisabled"
                    };

                    PlayButton.Template = (System.Windows.Controls.ControlTemplate)FindResource(buttonStyle);

                    // Check for auto-start after button state is updated
                    if (_autoStartEnabled && !_autoStartTriggered && _status == LauncherStatus.Ready)
                    {
                        _autoStartTriggered = true;
                        TerminalLog("Auto-start triggered - automatically clicking Play button with launcher flag");

                        // Small delay to ensure UI is fully loaded
                        Task.Delay(500).ContinueWith(_ =>
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                PlayButton_Click(null, null);
                            });
                        });
                    }
                }
                catch (Exception ex)
                {
                    LogError($"Failed to update button state: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Reads graphics from options.json and checks exactly one of the two toggle buttons: only
        /// the value 1 selects DirectX, while 0, any other value, a missing key or a missing file
        /// select OpenGL. Setting IsChecked to true can raise the Checked handlers, which write the
        /// same value back through SaveGraphicsSettings. On a read error a message box appears and
        /// OpenGL is checked.
        /// </summary>
        private void LoadGraphicsSettings()
        {
            try
            {
                bool openGLSelected = true;

                if (File.Exists(_optionsFile))
                {
                    var options = ParseJsonToDictionary(File.ReadAllText(_optionsFile));
                    if (options.TryGetValue("graphics", out var value))
                    {
                        // Example: graphics stored as the JSON number 1 comes back from
                        // ParseJsonToDictionary as the text 1, so openGLSelected becomes false and
                        // the DirectX button is checked.
                        openGLSelected = value != "1";
                    }
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (OpenGLButton != null && DirectXButton != null)
                    {
                        if (openGLSelected)
                        {
                            OpenGLButton.IsChecked = true;
                            DirectXButton.IsChecked = false;
                        }
                        else
                        {
                            DirectXButton.IsChecked = true;
                            OpenGLButton.IsChecked = false;
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error reading settings: {ex.Message}");
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (OpenGLButton != null && DirectXButton != null)
                    {
                        OpenGLButton.IsChecked = true;
                        DirectXButton.IsChecked = false;
                    }
                });
            }
        }

        /// <summary>
        /// Reads the whole options.json, replaces only graphics and writes it back, so launcherPath
        /// and enableAutoStart survive the save; SerializeOptions stores the value as a JSON
        /// number, and any int other than 1 is written as 0.
        /// </summary>
        private void SaveGraphicsSettings(int value)
        {
            try
            {
                if (string.IsNullOrEmpty(_optionsFile))
                {
                    MessageBox.Show("Error: Settings file path not initialized!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var options = new Dictionary<string, string>();
                if (File.Exists(_optionsFile))
                {
                    options = ParseJsonToDictionary(File.ReadAllText(_optionsFile));
                }
                options["graphics"] = value.ToString();
                File.WriteAllText(_optionsFile, SerializeOptions(options));
                TerminalLog($"Graphics settings saved: {value}");
            }
            catch (Exception ex)
            {
                TerminalLog($"Error saving graphics settings: {ex.Message}");
                MessageBox.Show($"Error saving settings: {ex.Message}");
            }
        }

        /// <summary>
        /// The two buttons act as a pair: checking one unchecks the other, and the choice is saved
        /// only when options.json already exists, which keeps a Checked event raised before the
        /// constructor has set _optionsFile or created the file from writing anything.
        /// </summary>
        private void OpenGLButton_Checked(object sender, RoutedEventArgs e)
        {
            if (DirectXButton != null)
            {
                DirectXButton.IsChecked = false;
            }

            if (_optionsFile != null && File.Exists(_optionsFile))
            {
                SaveGraphicsSettings(0);
            }
        }

        /// <summary>
        /// Counterpart of OpenGLButton_Checked that saves graphics 1, which GetGraphicsExecutable
        /// later maps to ElbeTra_dx.exe.
        /// </summary>
        private void DirectXButton_Checked(object sender, RoutedEventArgs e)
        {
            if (OpenGLButton != null)
            {
                OpenGLButton.IsChecked = false;
            }

            if (_optionsFile != null && File.Exists(_optionsFile))
            {
                SaveGraphicsSettings(1);
            }
        }

        /// <summary>
        /// Drives the whole update pass on the UI thread: fetch the server version.json, compare it
        /// with the local one, then stop for a launcher update, finish as up to date, or download
        /// the changed archives and replace the local version.json with the server text. Being
        /// async void, callers cannot await it, and errors inside the try end in Status Failed,
        /// which shows the retry template. It is started from window load, the retry button, the
        /// terminal, Clear Data and the reinstall prompt.
        /// </summary>
        private async void CheckForUpdates()
        {
            TerminalLog("=== Starting update check ===");
            
            // If the game is already running, skip updates and let the user launch
            if (IsGameRunning())
            {
                UpdateStatus("Game already running...");
                Status = LauncherStatus.Ready; // Allow user to play
                SettingsPanel.Visibility = Visibility.Visible;
                PlayButton.Cursor = Cursors.Hand;
                TerminalLog("Game is running - skipping updates, ready to launch another instance");
                return;
            }

            // Normal update flow when no game is running
            UpdateStatus("Checking version");
            Status = LauncherStatus.Checking; // Ensure button is disabled during checking
            SettingsPanel.Visibility = Visibility.Hidden;
            TerminalLog("Updating...");

            // DotAnimationTimer_Tick only animates while the status is Checking, and the full
            // yellow bar stays visible until a download or the final update replaces it.
            _dotAnimationTimer.Start();
            UpdateProgressBarWithYellow();

            try
            {
                // A network failure here throws into the catch below and ends in Failed. A
                // malformed reply does not throw: ParseJsonToDictionary returns an empty
                // dictionary, every local version then differs from null, and all archives are
                // queued.
                var onlineVersionContent = await _downloadHandler.DownloadTextFile(VersionFileName);
                TerminalLog($"Raw version.json content from server:");
                TerminalLog(onlineVersionContent);

                var onlineVersions = ParseJsonToDictionary(onlineVersionContent);
                TerminalLog($"Parsed online versions: {string.Join(", ", onlineVersions.Select(kv => $"{kv.Key}={kv.Value}"))}");

                // ALWAYS read the current local version.json first (before any updates)
                var originalLocalVersionContent = File.ReadAllText(_versionFile);
                var originalLocalVersions = ParseJsonToDictionary(originalLocalVersionContent);
                TerminalLog($"Parsed original local versions: {string.Join(", ", originalLocalVersions.Select(kv => $"{kv.Key}={kv.Value}"))}");

                // Check if this is first run (version.json might have 0.0.0 values)
                if ((originalLocalVersions.ContainsKey("dataFiles") && originalLocalVersions["dataFiles"] == "0.0.0") ||
                    (originalLocalVersions.ContainsKey("clientExe") && originalLocalVersions["clientExe"] == "0.0.0"))
                {
                    TerminalLog("First run detected - keeping local version.json with 0.0.0 values for initial download");
                }

                // ALWAYS update launcher version display with original local version
                if (originalLocalVersions.ContainsKey("launcherVersion"))
                {
                    // Shows the locally stamped launcher version before any download; after a
                    // successful download the label switches to the server's value.
                    VersionText.Text = "v" + originalLocalVersions["launcherVersion"];
                }
                else
                {
                    TerminalLog("WARNING: 'launcherVersion' key not found in local versions, using default");
                    VersionText.Text = "v0.0.0"; // Fallback if launcherVersion doesn't exist
                }

                // Check for launcher updates FIRST
                bool launcherNeedsUpdate = false;
                // Versions are compared as plain strings, so any difference counts, not only a
                // higher number: online 0.0.3 or 0.0.1 against local 0.0.2 both require a launcher
                // update. Because UpdateLauncherVersion stamps 0.0.2 into the local file at every
                // start, the server value must equal that exact text for the check to continue.
                if (onlineVersions.ContainsKey("launcherVersion"))
                {
                    string onlineLauncherVersion = onlineVersions["launcherVersion"];
                    string localLauncherVersion = originalLocalVersions.GetValueOrDefault("launcherVersion", "");
                    
                    if (onlineLauncherVersion != localLauncherVersion)
                    {
                        TerminalLog($"Launcher update needed: {localLauncherVersion} -> {onlineLauncherVersion}");
                        launcherNeedsUpdate = true;
                    }
                    else
                    {
                        TerminalLog($"Launcher is up to date: {localLauncherVersion}");
                    }
                }
                else
                {
                    TerminalLog("WARNING: 'launcherVersion' key not found in online version.json");
                }
                
                // HandleLauncherUpdateRequired shows a notice, opens the download page and shuts
                // the launcher down, so nothing below runs and the status stays Checking.
                if (launcherNeedsUpdate)
                {
                    HandleLauncherUpdateRequired();
                    return;
                }

                // Check for cache version update (requires cache clear)
                bool cacheNeedsClear = false;
                // A local file without cacheVersion yields null, which never equals the server
                // string, so a server cacheVersion forces one cache clear in that case; a server
                // file without the key never triggers a clear.
                if (onlineVersions.ContainsKey("cacheVersion"))
                {
                    cacheNeedsClear = originalLocalVersions.GetValueOrDefault("cacheVersion") != onlineVersions["cacheVersion"];
                    if (cacheNeedsClear)
                    {
                        TerminalLog($"Cache update needed: {originalLocalVersions.GetValueOrDefault("cacheVersion", "missing")} -> {onlineVersions["cacheVersion"]}");
                    }
                }

                var filesToUpdate = new List<string>();
                long totalSize = 0;

                // Pairs each version key with its archive; the order of this array is the download
                // order, client before data.
                var filesToCheck = new[]
                {
                    ("clientExe", ClientFileName),
                    ("dataFiles", DataFileName),
                };

                foreach (var (key, fileName) in filesToCheck)
                {
                    // Compare ALL versions from original local vs online
                    if (!originalLocalVersions.ContainsKey(key) || originalLocalVersions.GetValueOrDefault(key) != onlineVersions.GetValueOrDefault(key))
                    {
                        TerminalLog($"File {fileName} needs update: {originalLocalVersions.GetValueOrDefault(key, "missing")} -> {onlineVersions.GetValueOrDefault(key)}");
                        filesToUpdate.Add(fileName);
                        totalSize += await GetFileSize(fileName);
                    }
                    else
                    {
                        TerminalLog($"File {fileName} is up to date: {onlineVersions.GetValueOrDefault(key)}");
                    }
                }

                // Check for misc.zip if client or data updates are available (misc always follows those updates)
                if (filesToUpdate.Count > 0 && !filesToUpdate.Contains(MiscFileName))
                {
                    TerminalLog($"misc.zip will be updated alongside client/data");
                    filesToUpdate.Add(MiscFileName);
                    totalSize += await GetFileSize(MiscFileName);
                }

                // With nothing to download, the server text is written locally only when a cache
                // clear happened; otherwise the local version.json stays exactly as it was.
                if (filesToUpdate.Count == 0)
                {
                    _dotAnimationTimer.Stop();
                    TerminalLog("All files are up to date!");
                    
                    // Clear cache if cacheVersion was updated
                    if (cacheNeedsClear)
                    {
                        ClearElbeTraCache();
                        // Update local version.json with new cache version after clearing cache
                        File.WriteAllText(_versionFile, onlineVersionContent);
                        TerminalLog("Updated local version.json with online version after cache clear");
                        UpdateNewsText();
                    }
                    
                    UpdateStatus("Your client is up to date!");
                    Status = LauncherStatus.Ready;
                    PlayButton.Cursor = Cursors.Hand;
                    SettingsPanel.Visibility = Visibility.Visible;
                    return;
                }

                TerminalLog($"Files to update: {string.Join(", ", filesToUpdate)}");

                // downloadedSize tells the download handler how many bytes earlier archives
                // already contributed. Example: sizes of 100, 400 and 10 MB give a total of 510;
                // data.zip starts at offset 100 and misc.zip at 500. Each size is fetched again
                // with a second HEAD after its download rather than kept from the first pass.
                long downloadedSize = 0;
                // If one archive fails, DownloadAndInstallFile rethrows and the loop stops;
                // archives finished before it have already had their key written, so the next
                // check re-queues only the rest, plus misc.
                foreach (var fileName in filesToUpdate)
                {
                    if (fileName == ClientFileName)
                    {
                        await DownloadAndInstallFile("clientExe", onlineVersions.GetValueOrDefault("clientExe"), totalSize, downloadedSize);
                    }
                    else if (fileName == DataFileName)
                    {
                        await DownloadAndInstallFile("dataFiles", onlineVersions.GetValueOrDefault("dataFiles"), totalSize, downloadedSize);
                    }
                    else if (fileName == MiscFileName)
                    {
                        // The empty version string is never used, because DownloadAndInstallFile
                        // skips UpdateVersionInFile for misc.
                        await DownloadAndInstallFile("misc", "", totalSize, downloadedSize); // misc.zip doesn't have a version key
                    }
                    downloadedSize += await GetFileSize(fileName);
                }

                _dotAnimationTimer.Stop();
                
                // Clear cache if cacheVersion was updated
                if (cacheNeedsClear)
                {
                    ClearElbeTraCache();
                }
                
                // Update local version.json with online version after successful download
                File.WriteAllText(_versionFile, onlineVersionContent);
                TerminalLog("Updated local version.json with online version after successful download");
                UpdateStatus("Your client is up to date!");
                Status = LauncherStatus.Ready;
                SettingsPanel.Visibility = Visibility.Visible;
                UpdateNewsText(); // Update news text after update
                TerminalLog("=== Update check completed successfully ===");

                // Shows the bar at full width and swaps the yellow checking image back to the
                // normal filled image.
                UpdateProgressBar(1.0);
                App.Current.Dispatcher.Invoke(() =>
                {
                    ProgressImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/images/filled_bar.png", UriKind.Relative)
                    );
                });
                UpdateStatusSpeed("");
                UpdateStatusPercent("100%");
                PlayButton.Cursor = Cursors.Hand;
                // Update launcher version display with new online version after update
                if (onlineVersions.ContainsKey("launcherVersion"))
                {
                    VersionText.Text = "v" + onlineVersions["launcherVersion"];
                }
                else
                {
                    TerminalLog("WARNING: 'launcherVersion' key not found in online versions");
                    VersionText.Text = "v0.0.0";
                }
            }
            catch (Exception ex)
            {
                _dotAnimationTimer.Stop();
                LogError($"Update check failed: {ex.Message}");
                TerminalLog($"=== Update check failed: {ex.Message} ===");
                Status = LauncherStatus.Failed;
                SettingsPanel.Visibility = Visibility.Hidden;
                PlayButton.Cursor = Cursors.Hand;
                UpdateStatus("Connection failed");
            }
        }

        /// <summary>
        /// Process.ProcessName carries no .exe extension, so elbetra_gl and elbetra_dx match
        /// ElbeTra_gl.exe and ElbeTra_dx.exe case-insensitively. Any error, for one process or
        /// overall, counts as not running, which lets the update check proceed.
        /// </summary>
        private bool IsGameRunning()
        {
            try
            {
                var gameProcesses = new[] { "elbetra_gl", "elbetra_dx" };
                foreach (var process in Process.GetProcesses())
                {
                    try
                    {
                        foreach (var gameProcess in gameProcesses)
                        {
                            if (process.ProcessName.Equals(gameProcess, StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                    }
                    catch
                    {
                        // Process might have exited or access denied
                        continue;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Asks each mirror URL in turn with a HEAD request and returns the first Content-Length
        /// header found; mirrors that throw or send no length are skipped. When none answers, 0 is
        /// returned, so the archive adds nothing to the progress totals instead of stopping the
        /// update.
        /// </summary>
        private async Task<long> GetFileSize(string fileName)
        {
            var urls = await _mirrorConfig.GetMirrorUrls(fileName);

            foreach (var url in urls)
            {
                try
                {
                    var response = await HttpClient.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
                    if (response.Content.Headers.ContentLength.HasValue)
                    {
                        return response.Content.Headers.ContentLength.Value;
                    }
                }
                catch (Exception ex)
                {
                    TerminalLog($"Failed to get size for {fileName} from {url}: {ex.Message}");
                }
            }
            return 0;
        }

        /// <summary>
        /// Installs one archive into the game folder: removes what it will replace, downloads
        /// through _downloadHandler with the running byte offset for progress, unpacks the client
        /// and misc archives and deletes their zips, then records the new version for the two
        /// versioned types. data.zip is kept as a file in the game folder, which
        /// CheckGameFilesIntegrity expects. Errors are logged, shown in the status line and
        /// rethrown so CheckForUpdates ends in Failed.
        /// </summary>
        private async Task DownloadAndInstallFile(string fileType, string newVersion, long totalSize, long downloadedSize)
        {
            var fileName = fileType switch
            {
                "dataFiles" => DataFileName,
                "clientExe" => ClientFileName,
                "misc" => MiscFileName,
                _ => null
            };
            // An unknown type returns before the status changes, so nothing is downloaded or
            // recorded.
            if (fileName == null) return;

            // Set again for every archive, so the button keeps the update template and the
            // settings stay hidden for the whole download loop.
            Status = LauncherStatus.DownloadingUpdate;
            SettingsPanel.Visibility = Visibility.Hidden;

            var fileDisplayName = fileType switch
            {
                "dataFiles" => "data",
                "clientExe" => "client",
                "misc" => "misc",
                _ => "files"
            };
            UpdateStatus($"Downloading {fileDisplayName}...");

            // Download goes to the game folder
            var localFilePath = Path.Combine(_gamePath, fileName);

            try
            {
                // Only top-level files are removed in this step, so files that came from the other
                // archives and anything in subfolders stay until extraction overwrites them.
                if (fileType == "dataFiles" && System.IO.File.Exists(localFilePath))
                {
                    // Only delete data files here - client and misc are overwritten by extraction
                    System.IO.File.Delete(localFilePath);
                }
                else if (fileType == "clientExe")
                {
                    // Only delete exe files in client download - let client overwrite misc DLLs
                    var exeFiles = System.IO.Directory.GetFiles(_gamePath, "*.exe", System.IO.SearchOption.TopDirectoryOnly);
                    foreach (var exeFile in exeFiles)
                    {
                        System.IO.File.Delete(exeFile);
                    }
                }
                else if (fileType == "misc")
                {
                    // Delete DLL files before extracting misc
                    var dllFiles = System.IO.Directory.GetFiles(_gamePath, "*.dll", System.IO.SearchOption.TopDirectoryOnly);
                    foreach (var dllFile in dllFiles)
                    {
                        System.IO.File.Delete(dllFile);
                    }
                }

                // The download is written into the game folder itself, at the same path that the
                // pre-deletion step cleared for data.zip.
                await _downloadHandler.DownloadFile(fileName, localFilePath, totalSize, downloadedSize);

                if (fileType == "clientExe" || fileType == "misc")
                {
                    // overwriteFiles true lets the archive replace files that survived the
                    // deletion step, such as files in subfolders or types other than exe and dll.
                    System.IO.Compression.ZipFile.ExtractToDirectory(localFilePath, _gamePath, overwriteFiles: true);
                    System.IO.File.Delete(localFilePath);
                }

                // Update version info in version.json (misc has no version key, dataFiles/clientExe do)
                if (fileType != "misc")
                {
                    // Writes the key into version.json right away, keeping the file in step with
                    // each finished archive even if a later one fails.
                    UpdateVersionInFile(fileType, newVersion);
                }
            }
            catch (Exception ex)
            {
                LogError($"Failed to download {fileDisplayName}: {ex.Message}");
                UpdateStatus("Download failed");
                throw;
            }
        }

        private void UpdateStatusSpeed(string speed)
        {
            Application.Current.Dispatcher.Invoke(() => StatusSpeed.Text = speed);
        }

        private void UpdateStatusPercent(string percent)
        {
            Application.Current.Dispatcher.Invoke(() => StatusPercent.Text = percent);
        }

        /// <summary>
        /// Called by the download handler with a fraction; the bar image keeps a fixed width of 360
        /// and a horizontal ScaleTransform shows the fraction, so 0.25 draws 90 units. The source
        /// is reset on each call, which also replaces the yellow checking image.
        /// </summary>
        private void UpdateProgressBar(double scaleX)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                ProgressImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("/images/filled_bar.png", UriKind.Relative)
                );
                ProgressImage.Width = 360;
                ProgressImage.RenderTransform = new ScaleTransform(scaleX, 1);
            });
        }

        /// <summary>
        /// Shows the whole yellow bar at scale 1 while the version check is in progress.
        /// </summary>
        private void UpdateProgressBarWithYellow()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                ProgressImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("/images/filled_bar_yellow.png", UriKind.Relative)
                );
                ProgressImage.Width = 360;
                ProgressImage.RenderTransform = new ScaleTransform(1.0, 1);
            });
        }

        /// <summary>
        /// Reads the legacy key:value text format used only by the migrations in InitializeFiles.
        /// Lines are split on newlines and then on colons, and only lines with exactly one colon
        /// are kept, both sides trimmed, which also drops a trailing carriage return. Example:
        /// data: 1.2.3 gives data = 1.2.3, while a value holding a second colon gives three parts
        /// and the line is skipped; a repeated key keeps its last value.
        /// </summary>
        private Dictionary<string, string> ParseVersionFile(string content)
        {
            var versions = new Dictionary<string, string>();
            TerminalLog($"Parsing version file content (length: {content.Length}):");
            
            foreach (var line in content.Split('\n'))
            {
                TerminalLog($"Processing line: '{line}'");
                var parts = line.Split(':');
                if (parts.Length == 2)
                {
                    var key = parts[0].Trim();
                    var value = parts[1].Trim();
                    versions[key] = value;
                    TerminalLog($"Added version: {key} = {value}");
                }
                else if (!string.IsNullOrWhiteSpace(line))
                {
                    TerminalLog($"Skipping malformed line: '{line}' (parts: {parts.Length})");
                }
            }
            
            TerminalLog($"Final parsed versions count: {versions.Count}");
            return versions;
        }

        // Flat key/value JSON parser. Reads any value kind (string, number, bool)
        // and normalises everything to its raw string form.
        private static Dictionary<string, string> ParseJsonToDictionary(string content)
        {
            // Only the top-level properties of an object root are read; nested objects and arrays
            // come back as their raw JSON text, booleans as true or false, and a JSON null as the
            // text null. A duplicate key keeps its last value. Invalid JSON, a null string or a
            // non-object root all end with an empty dictionary.
            var result = new Dictionary<string, string>();
            try
            {
                using var doc = JsonDocument.Parse(content);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    var value = prop.Value;
                    result[prop.Name] = value.ValueKind switch
                    {
                        JsonValueKind.String => value.GetString() ?? "",
                        JsonValueKind.Number => value.GetRawText(),
                        _ => value.GetRawText(),
                    };
                }
            }
            catch (Exception)
            {
                // Silently ignore malformed JSON – caller will fall back to defaults.
            }
            return result;
        }


        /// <summary>
        /// Writes the fixed five-key version.json layout; any other key from the file being
        /// rewritten is not carried over. Null versions become 0.0.0 and a null cacheVersion
        /// becomes 0, and lastupdate is stored as a JSON number: the text 1700000000 becomes that
        /// number, while an empty or non-numeric text becomes 0.
        /// </summary>
        private static string BuildVersionJson(string launcherVersion, string dataFiles, string clientExe, string lastUpdate, string cacheVersion = "0")
        {
            long lastUpdateLong = long.TryParse(lastUpdate, out long parsedLastUpdate) ? parsedLastUpdate : 0;
            var payload = new Dictionary<string, object>
            {
                ["launcherVersion"] = launcherVersion ?? "0.0.0",
                ["clientExe"] = clientExe ?? "0.0.0",
                ["dataFiles"] = dataFiles ?? "0.0.0",
                ["cacheVersion"] = cacheVersion ?? "0",
                ["lastupdate"] = lastUpdateLong,
            };
            return JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        }

        // graphics, enableAutoStart go out as JSON numbers (1/0); launcherPath stays a string.
        private static string SerializeOptions(Dictionary<string, string> options)
        {
            // Only the exact text 1 becomes the number 1; 0, true, an empty string or a null value
            // all become 0. Every other key is written as a string, with null turned into an empty
            // string, so unknown keys read from the file survive a save.
            var payload = new Dictionary<string, object>();
            foreach (var kv in options)
            {
                if (kv.Key == "graphics" || kv.Key == "enableAutoStart")
                {
                    payload[kv.Key] = kv.Value == "1" ? 1 : 0;
                }
                else
                {
                    payload[kv.Key] = kv.Value ?? "";
                }
            }
            return JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Read, change one key, rewrite: the other keys keep their stored values or take defaults,
        /// and the lowercase lastupdate key read here matches the one BuildVersionJson writes.
        /// Example: with dataFiles 1.0.0 stored, passing clientExe and 2.1.0 writes clientExe 2.1.0
        /// and leaves dataFiles at 1.0.0; a null newVersion is written as 0.0.0.
        /// </summary>
        private void UpdateVersionInFile(string key, string newVersion)
        {
            var versions = new Dictionary<string, string>();
            if (File.Exists(_versionFile))
            {
                versions = ParseJsonToDictionary(File.ReadAllText(_versionFile));
            }
            versions[key] = newVersion;
            File.WriteAllText(_versionFile, BuildVersionJson(
                versions.GetValueOrDefault("launcherVersion", "0.0.2"),
                versions.GetValueOrDefault("dataFiles", "0.0.0"),
                versions.GetValueOrDefault("clientExe", "0.0.0"),
                versions.GetValueOrDefault("lastupdate", "0"),
                versions.GetValueOrDefault("cacheVersion", "0")
            ));
        }

        /// <summary>
        /// Appends a line stamped with local time to debug.log in the launcher folder and echoes it
        /// to the terminal, so errors are kept even when the terminal is disabled. An I/O error
        /// while appending is not caught here and reaches the caller.
        /// </summary>
        private void LogError(string message)
        {
            var logPath = Path.Combine(_launcherPath, "debug.log");
            var logEntry = $"{DateTime.Now}: {message}";
            File.AppendAllText(logPath, logEntry + "\n");
            TerminalLog($"ERROR: {message}");
        }

        /// <summary>
        /// Runs the update check once the window's content has first been rendered.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            CheckForUpdates();
        }

        /// <summary>
        /// Acts on the current status: Ready launches the game, Failed restarts the update check,
        /// and Checking or either download status does nothing. Launching first enforces the
        /// two-instance limit, then picks the executable from the graphics option, starts it from
        /// the game folder and shuts the launcher down after half a second. A missing executable
        /// offers a full reinstall instead.
        /// </summary>
        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (Status == LauncherStatus.Ready)
            {
                // Check if we can launch a new game instance
                bool canLaunch = await CanLaunchGameAsync();
                if (!canLaunch)
                {
                    // Ask user if they want to close existing instances
                    TerminalLog("Maximum game instances reached - prompting user");

                    var result = MessageBox.Show(
                        "Maximum game instances reached (2/2).\n\nDo you want to close existing game instances and launch a new one?",
                        "Maximum Game Instances Reached",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        TerminalLog("User chose to close instances");
                        CloseGameInstances();

                        // Wait and check again
                        await Task.Delay(2000);
                        // The recheck comes after killing and a two-second wait, plus the second
                        // inside CanLaunchGameAsync; if still at the limit, the launch is
                        // abandoned but the launcher stays open.
                        if (!await CanLaunchGameAsync())
                        {
                            TerminalLog("Still cannot launch after closing instances");
                            MessageBox.Show("Unable to close game instances. Please close them manually and try again.", "Cannot Close Instances", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        TerminalLog("Instances closed, proceeding with launch");
                    }
                    else
                    {
                        TerminalLog("User chose not to close instances, cancelling launch");
                        // Declining does not merely cancel the launch; the whole launcher shuts
                        // down.
                        Application.Current.Shutdown();
                        return;
                    }
                }

                string graphicsExecutable = GetGraphicsExecutable();
                string game = Path.Combine(_gamePath, graphicsExecutable);

                TerminalLog($"Attempting to launch game: {graphicsExecutable}");

                // A missing executable for the selected renderer is treated as a broken install;
                // the other renderer's executable is not tried.
                if (System.IO.File.Exists(game))
                {
                    try
                    {
                        TerminalLog($"Game executable found: {game}");
                        TerminalLog("Starting game process with launcher flag...");
                        // Started directly rather than through the shell, with the game folder as
                        // working directory and the same fixed argument on every launch.
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = game,
                            WorkingDirectory = _gamePath,
                            Arguments = "--l4unch3dbyupd4ter",
                            UseShellExecute = false
                        };

                        var process = Process.Start(startInfo);
                        if (process != null)
                        {
                            TerminalLog($"Game launched successfully (PID: {process.Id}) with launcher flag");

                            // Close launcher after successful game launch
                            await Task.Delay(500); // Brief delay to ensure game starts
                            TerminalLog("Closing launcher...");
                            // Shutdown happens only after Process.Start returned a process; a
                            // thrown error instead shows the launch error box and keeps the
                            // launcher open.
                            Application.Current.Shutdown();
                        }
                        else
                        {
                            throw new Exception("Process.Start returned null");
                        }
                    }
                    catch (Exception ex)
                    {
                        var errorMessage = $"Failed to launch game: {ex.Message}";
                        TerminalLog($"ERROR: {errorMessage}");
                        MessageBox.Show(errorMessage, "Launch Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    TerminalLog($"Game file not found: {graphicsExecutable} - files are corrupted or missing");

                    var result = MessageBox.Show(
                        "Game files are corrupted or missing.\n\n" +
                        "Do you want to reinstall the game?\n\n" +
                        "This will:\n" +
                        "- Close all running game instances\n" +
                        "- Delete all game files\n" +
                        "- Download fresh files from server",
                        "Game Files Corrupted",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (result == MessageBoxResult.Yes)
                    {
                        // Clean game directory and set version to 0 to force reinstall
                        CleanGameDirectory();
                        // CleanGameDirectory empties the folder but keeps it; with both archive
                        // versions back at 0.0.0, every archive compares as outdated, so
                        // CheckForUpdates downloads client, data and misc again.
                        File.WriteAllText(_versionFile, BuildVersionJson("0.0.2", "0.0.0", "0.0.0", "0", "0"));
                        TerminalLog("Reset version.json to force full download");
                        TerminalLog("Starting full reinstall...");
                        CheckForUpdates();
                    }
                    else
                    {
                        TerminalLog("User chose not to reinstall, cannot launch game");
                    }
                }
            }
            else if (Status == LauncherStatus.Failed)
            {
                // Retry mode - restart update check
                TerminalLog("Retry button clicked - starting update check");
                CheckForUpdates();
            }
        }

        /// <summary>
        /// After confirmation, kills games, empties the game folder, empties every direct subfolder
        /// of the roaming ElbeTra folder except one named launcher, deletes the files at its top
        /// level, resets version.json and starts a new update check. Folders are emptied but kept.
        /// An uncaught error shows a message and skips the remaining steps, including the version
        /// reset.
        /// </summary>
        private void ClearDataButton_Click(object sender, RoutedEventArgs e)
        {
            // Confirm with user before clearing data
            var result = MessageBox.Show(
                "This will delete all files from:\n" +
                $"- Game folder: {_gamePath}\n" +
                $"- ElbeTra folder: {_appDataPath}\n\n" +
                "This action cannot be undone!\n\n" +
                "Do you want to continue?",
                "Clear Data",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    TerminalLog("=== Clearing Data ===");
                    
                    // Close any running instances first
                    CloseGameInstances();
                    // Blocks the UI thread for a second so killed processes can release their
                    // files before deletion.
                    Thread.Sleep(1000); // Give time for processes to close

                    // Clear game directory
                    if (System.IO.Directory.Exists(_gamePath))
                    {
                        TerminalLog($"Clearing game folder: {_gamePath}");
                        ClearDirectory(_gamePath);
                    }

                    // Clear ElbeTra directory (but keep the launcher folder)
                    if (System.IO.Directory.Exists(_appDataPath))
                    {
                        TerminalLog($"Clearing ElbeTra folder: {_appDataPath}");
                        var directories = System.IO.Directory.GetDirectories(_appDataPath);
                        foreach (var dir in directories)
                        {
                            // Don't delete the launcher directory
                            if (Path.GetFileName(dir) != "launcher")
                            {
                                ClearDirectory(dir);
                            }
                        }
                        
                        // Also clear files in the root ElbeTra directory
                        var files = System.IO.Directory.GetFiles(_appDataPath);
                        foreach (var file in files)
                        {
                            try
                            {
                                System.IO.File.SetAttributes(file, System.IO.FileAttributes.Normal);
                                System.IO.File.Delete(file);
                                TerminalLog($"Deleted file: {Path.GetFileName(file)}");
                            }
                            catch (Exception ex)
                            {
                                TerminalLog($"Failed to delete file {file}: {ex.Message}");
                            }
                        }
                    }

                    // Reset version.json to force fresh download
                    System.IO.File.WriteAllText(_versionFile, BuildVersionJson("0.0.2", "0.0.0", "0.0.0", "0", "0"));
                    TerminalLog("Reset version.json to force full download");

                    MessageBox.Show("Data cleared successfully!\n\nThe launcher will now check for updates.", 
                        "Clear Data Complete", 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Information);

                    TerminalLog("Data cleared successfully");
                    
                    // Check for updates to restart the process
                    CheckForUpdates();
                }
                catch (Exception ex)
                {
                    TerminalLog($"Error clearing data: {ex.Message}");
                    MessageBox.Show($"Error clearing data: {ex.Message}", 
                        "Error", 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Empties the ElbeTra folder nested in the roaming ElbeTra folder, the same one the
        /// first-launch wipe deletes, but keeps the folder itself. Errors are only logged, so
        /// CheckForUpdates goes on to store the server version.json and the new cache version
        /// counts as applied either way.
        /// </summary>
        private void ClearElbeTraCache()
        {
            try
            {
                TerminalLog("=== Clearing ElbeTra cache ===");
                
                // Clear the ElbeTra cache subfolder inside the app data folder
                var elbetraPath = Path.Combine(_appDataPath, "ElbeTra");

                if (System.IO.Directory.Exists(elbetraPath))
                {
                    TerminalLog($"Clearing cache folder: {elbetraPath}");
                    ClearDirectory(elbetraPath);
                    TerminalLog("Cache cleared successfully");
                }
                else
                {
                    TerminalLog("Cache folder does not exist, nothing to clear");
                }
            }
            catch (Exception ex)
            {
                TerminalLog($"Error clearing cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes everything under a folder but not the folder itself: files first with attributes
        /// reset, then subfolders deepest first. Each failure is logged and skipped, so one locked
        /// file does not stop the rest, and the method returns nothing telling the caller whether
        /// anything remained.
        /// </summary>
        private void ClearDirectory(string directoryPath)
        {
            if (!System.IO.Directory.Exists(directoryPath))
            {
                TerminalLog($"Directory doesn't exist: {directoryPath}");
                return;
            }

            // Get all files and subdirectories
            var files = System.IO.Directory.GetFiles(directoryPath, "*", System.IO.SearchOption.AllDirectories);
            var directories = System.IO.Directory.GetDirectories(directoryPath, "*", System.IO.SearchOption.AllDirectories);

            TerminalLog($"Found {files.Length} files and {directories.Length} directories to remove in {directoryPath}");

            // Delete files first
            foreach (var file in files)
            {
                try
                {
                    System.IO.File.SetAttributes(file, System.IO.FileAttributes.Normal);
                    System.IO.File.Delete(file);
                }
                catch (Exception ex)
                {
                    TerminalLog($"Failed to delete file {file}: {ex.Message}");
                }
            }

            // Delete directories from deepest to shallowest
            foreach (var dir in directories.OrderByDescending(d => d.Length))
            {
                try
                {
                    System.IO.Directory.Delete(dir, true);
                }
                catch (Exception ex)
                {
                    TerminalLog($"Failed to delete directory {dir}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Maps graphics 0 to ElbeTra_gl.exe and any other stored value to ElbeTra_dx.exe. A
        /// missing file or missing key falls back to the OpenGL executable, and so does a read
        /// error, after a warning box.
        /// </summary>
        private string GetGraphicsExecutable()
        {
            try
            {
                if (System.IO.File.Exists(_optionsFile))
                {
                    var options = ParseJsonToDictionary(System.IO.File.ReadAllText(_optionsFile));
                    if (options.TryGetValue("graphics", out var value))
                    {
                        return value == "0" ? "ElbeTra_gl.exe" : "ElbeTra_dx.exe";
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error reading graphics settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return "ElbeTra_gl.exe"; // Default to OpenGL
        }

        private void MinimizeWindow(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            TerminalLog("Close button clicked - shutting down launcher");
            // Shutdown only begins the application exit; the following Environment.Exit ends the
            // process at once, so nothing after it runs.
            Application.Current.Shutdown();
            Environment.Exit(0); // Force exit to ensure terminal also closes
        }

        /// <summary>
        /// Watches png files directly inside the images folder next to the executable and reloads
        /// matching images on screen when one changes. Watcher events arrive on thread-pool
        /// threads, which is why OnImageChanged marshals to the dispatcher. Without an images
        /// folder nothing is watched and _imageWatcher stays null.
        /// </summary>
        private void InitializeImageWatcher()
        {
            try
            {
                var imagesPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "images");
                if (System.IO.Directory.Exists(imagesPath))
                {
                    _imageWatcher = new FileSystemWatcher(imagesPath)
                    {
                        Filter = "*.png",
                        IncludeSubdirectories = false,
                        EnableRaisingEvents = true
                    };

                    _imageWatcher.Changed += OnImageChanged;
                    _imageWatcher.Created += OnImageChanged;
                    _imageWatcher.Deleted += OnImageChanged;
                    _imageWatcher.Renamed += OnImageChanged;
                }
            }
            catch (Exception ex)
            {
                LogError($"Failed to initialize image watcher: {ex.Message}");
            }
        }

        /// <summary>
        /// The timer is created stopped; CheckForUpdates starts it, and every path after that start
        /// stops it again, while the game-already-running shortcut never starts it.
        /// </summary>
        private void InitializeDotAnimation()
        {
            _dotAnimationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _dotAnimationTimer.Tick += DotAnimationTimer_Tick;
        }

        /// <summary>
        /// TerminalManager decides whether the debug terminal exists at all; when it is disabled,
        /// _terminalWindow stays null and every TerminalLog call is dropped. When enabled, the
        /// shared TerminalWindow instance is wired to ExecuteCommand and the banner is written; log
        /// calls made earlier in the constructor are not replayed.
        /// </summary>
        private void InitializeTerminal()
        {
            // The manager gets TerminalLog as its log sink, which writes nothing until
            // _terminalWindow is assigned a few lines below.
            _terminalManager = new TerminalManager(TerminalLog);

            if (!_terminalManager.IsTerminalEnabled)
            {
                return;
            }

            _terminalWindow = TerminalWindow.Instance;
            _terminalWindow.SetCommandHandler(ExecuteCommand);

            TerminalLog("=== ElbeTra Launcher Debug Terminal ===");
            TerminalLog("Press Ctrl+Alt+T to toggle this window");
            TerminalLog("Press ESC to hide terminal");
            TerminalLog("Type commands at the bottom and press Enter");
            TerminalLog("Available commands:");
            TerminalLog("  Help() - Show all commands");
            TerminalLog("  checklauncherinstances() - Check launcher instances");
            TerminalLog("  checkgamefiles() - Check game files integrity");
            TerminalLog("Terminal initialized successfully");
            TerminalLog("===============================");
        }

        /// <summary>
        /// The download handler receives the window's status, speed, percent and progress-bar
        /// methods as callbacks, each of which marshals to the UI thread itself, so the handler can
        /// report from any thread. This must run before CheckForUpdates, which uses both objects
        /// without null checks.
        /// </summary>
        private void InitializeDownloadSystem()
        {
            _mirrorConfig = new MirrorConfig();
            _downloadHandler = new DownloadHandler(
                TerminalLog,
                UpdateStatus,
                UpdateStatusSpeed,
                UpdateStatusPercent,
                UpdateProgressBar
            );

            TerminalLog("Download system initialized");
            TerminalLog("ElbeTra Server configured");
        }

        /// <summary>
        /// Handles one line typed in the terminal. A line with parentheses is first split at its
        /// first opening parenthesis to look for addmirror, which only prints a notice; everything
        /// else is matched as the whole lowercased line, so CheckUpdates() and checkupdates both
        /// work, while a space inside the parentheses or any argument makes it unknown. Exceptions
        /// from a command are logged instead of reaching the terminal.
        /// </summary>
        private void ExecuteCommand(string command)
        {
            TerminalLog($"Executing command: {command}");

            try
            {
                if (command.Contains("(") && command.Contains(")"))
                {
                    var parts = command.Split('(');
                    var func = parts[0].ToLower();
                    var args = parts[1].Replace(")", "").Split(',');

                    if (func == "addmirror")
                    {
                        TerminalLog("Mirror system has been removed. All downloads use the main server.");
                        return;
                    }
                }

                switch (command.ToLower())
                {
                    case "checkupdates":
                    case "checkupdates()":
                        TerminalLog("Starting update check...");
                        CheckForUpdates();
                        break;
                    case "clear":
                    case "clear()":
                        _terminalWindow?.Clear();
                        _terminalWindow?.WriteLine("Terminal cleared by command");
                        break;
                    case "help":
                    case "help()":
                        ShowHelp();
                        break;
                    case "status":
                    case "status()":
                        ShowStatus();
                        break;
                    case "version":
                    case "version()":
                        ShowVersion();
                        break;
                    case "testautostart":
                    case "testautostart()":
                        TestAutoStart();
                        break;
                    case "checkinstances":
                    case "checkinstances()":
                        CheckGameInstances();
                        break;
                    case "checklauncherinstances":
                    case "checklauncherinstances()":
                        CheckLauncherInstances();
                        break;
                    case "checkgamefiles":
                    case "checkgamefiles()":
                        CheckGameFilesIntegrity();
                        break;
                    default:
                        TerminalLog($"Unknown command: {command}");
                        TerminalLog("Type 'help()' for available commands");
                        break;
                }
            }
            catch (Exception ex)
            {
                TerminalLog($"Error executing command '{command}': {ex.Message}");
            }
        }

        /// <summary>
        /// Prints a command list; the switch in ExecuteCommand is what decides which names actually
        /// run.
        /// </summary>
        private void ShowHelp()
        {
            TerminalLog("=== Available Commands ===");
            TerminalLog("CheckUpdates() - Check for game updates");
            TerminalLog("Status() - Show launcher status");
            TerminalLog("Version() - Show version information");
            TerminalLog("TestAutoStart() - Test auto-start functionality");
            TerminalLog("CheckInstances() - Check running game instances");
            TerminalLog("Clear() - Clear terminal output");
            TerminalLog("Help() - Show this help message");
            TerminalLog("==========================");
        }

        /// <summary>
        /// Reads _status directly, so it shows the value even when it was set without going through
        /// the Status property.
        /// </summary>
        private void ShowStatus()
        {
            TerminalLog("=== Launcher Status ===");
            TerminalLog($"Current Status: {_status}");
            TerminalLog($"Game Path: {_gamePath}");
            TerminalLog($"Launcher Path: {_launcherPath}");
            TerminalLog($"Download Handler: {(_downloadHandler != null ? "Initialized" : "Not initialized")}");
            TerminalLog("Server: ElbeTra Server");
            TerminalLog("======================");
        }

        /// <summary>
        /// Prints fixed text only; nothing here is read from version.json.
        /// </summary>
        private void ShowVersion()
        {
            TerminalLog("=== Version Information ===");
            TerminalLog($"ElbeTra Launcher v1.0");
            TerminalLog($"Target Framework: .NET Core 3.1");
            TerminalLog($"Server: ElbeTra Server");
            TerminalLog("===========================");
        }

        /// <summary>
        /// Reports the in-memory auto-start flags next to the stored enableAutoStart value, which
        /// ParseJsonToDictionary returns as the text 1 or 0. It only reads and changes nothing.
        /// </summary>
        private void TestAutoStart()
        {
            TerminalLog("=== Auto-Start Test ===");
            TerminalLog($"Auto-start enabled: {_autoStartEnabled}");
            TerminalLog($"Auto-start triggered: {_autoStartTriggered}");
            TerminalLog($"Current status: {Status}");

            // Check options.json for enableAutoStart
            if (File.Exists(_optionsFile))
            {
                var options = ParseJsonToDictionary(File.ReadAllText(_optionsFile));
                if (options.TryGetValue("enableAutoStart", out var value))
                {
                    TerminalLog($"enableAutoStart in options.json: {value}");
                }
            }
            else
            {
                TerminalLog("options.json not found");
            }

            TerminalLog("======================");
        }

        // Check if we can launch a new game instance
        private async Task<bool> CanLaunchGameAsync()
        {
            // Counts running elbetra_gl and elbetra_dx processes and allows a launch while fewer
            // than two exist: with one of each running the count is 2, 2 < 2 is false, and
            // PlayButton_Click asks to close them. The launcher's own process, the listed system
            // process names and processes named ElbeTra are skipped before matching. If listing
            // processes fails, the launch is allowed.
            try
            {
                // Wait a bit for any launching processes to become visible in process list
                await Task.Delay(1000);

                int maxInstances = 2;
                int currentInstances = 0;
                var gameProcesses = new[] { "elbetra_gl", "elbetra_dx" };

                // Get current process ID to exclude it from count
                int currentProcessId = Process.GetCurrentProcess().Id;

                // Critical system processes that must NEVER be counted
                var criticalSystemProcesses = new[] { "GameInputSvc", "GameBar", "GameBarFTServer" };

                foreach (var process in Process.GetProcesses())
                {
                    try
                    {
                        // Skip current launcher process
                        if (process.Id == currentProcessId)
                        {
                            continue;
                        }

                        // Skip critical system processes regardless of case
                        bool isSystemProcess = false;
                        foreach (var criticalProcess in criticalSystemProcesses)
                        {
                            if (process.ProcessName.Equals(criticalProcess, StringComparison.OrdinalIgnoreCase))
                            {
                                isSystemProcess = true;
                                break;
                            }
                        }
                        if (isSystemProcess)
                        {
                            continue;
                        }

                        // Skip standalone ElbeTra.exe launcher instances - they should not count toward game instances
                        // Those are covered by checklauncherinstances() command
                        if (process.ProcessName.Equals("ElbeTra", StringComparison.OrdinalIgnoreCase))
                        {
                            continue; // This is likely a launcher instance, not a game instance
                        }

                        foreach (var gameProcess in gameProcesses)
                        {
                            if (process.ProcessName.Equals(gameProcess, StringComparison.OrdinalIgnoreCase))
                            {
                                currentInstances++;
                                break;
                            }
                        }
                    }
                    catch
                    {
                        // Process might have exited or access denied
                        continue;
                    }
                }

                var canLaunch = currentInstances < maxInstances;
                if (!canLaunch)
                {
                    TerminalLog($"Cannot launch: {currentInstances}/{maxInstances} game instances already running");
                }
                return canLaunch;
            }
            catch (Exception ex)
            {
                TerminalLog($"Error checking if can launch game: {ex.Message}");
                return true; // Default to allowing launch on error
            }
        }

        /// <summary>
        /// Terminal diagnostic that lists game processes with their PIDs and whether a new one
        /// would fit under the same limit of two. Unlike CanLaunchGameAsync it sleeps
        /// synchronously, blocking the calling thread for a second, and skips only the launcher's
        /// own process.
        /// </summary>
        private void CheckGameInstances()
        {
            TerminalLog("=== Game Instances Check ===");

            try
            {
                int maxInstances = 2;
                TerminalLog($"Maximum allowed instances: {maxInstances}");

                // Wait a bit to ensure any recently closed processes are properly reported
                TerminalLog("Waiting 1 second for processes to close...");
                System.Threading.Thread.Sleep(1000);

                var runningProcesses = new List<string>();
                var gameProcesses = new[] { "elbetra_gl", "elbetra_dx" };

                // Get current process ID to exclude it from count
                int currentProcessId = Process.GetCurrentProcess().Id;

                foreach (var process in Process.GetProcesses())
                {
                    try
                    {
                        // Skip current launcher process
                        if (process.Id == currentProcessId)
                        {
                            continue;
                        }

                        foreach (var gameProcess in gameProcesses)
                        {
                            if (process.ProcessName.Equals(gameProcess, StringComparison.OrdinalIgnoreCase))
                            {
                                runningProcesses.Add($"{process.ProcessName} (PID: {process.Id})");
                                break;
                            }
                        }
                    }
                    catch
                    {
                        // Process might have exited or access denied
                        continue;
                    }
                }
                var currentInstances = runningProcesses.Count;
                TerminalLog($"Current running instances: {currentInstances}");

                if (currentInstances > 0)
                {
                    TerminalLog("Running game processes:");
                    foreach (var processInfo in runningProcesses)
                    {
                        TerminalLog($"  - {processInfo}");
                    }
                }
                else
                {
                    TerminalLog("No game instances currently running");
                }

                TerminalLog($"Can launch new instance: {(currentInstances < maxInstances ? "Yes" : "No")}");
            }
            catch (Exception ex)
            {
                TerminalLog($"Error checking game instances: {ex.Message}");
            }

            TerminalLog("=============================");
        }

        /// <summary>
        /// Diagnostic counterpart of CanLaunchLauncher: it lists other processes named ElbeTra,
        /// reports their count plus one for the current process, and answers Yes only when no other
        /// one exists.
        /// </summary>
        private void CheckLauncherInstances()
        {
            TerminalLog("=== Launcher Instances Check ===");

            try
            {
                int maxInstances = 1;
                TerminalLog($"Maximum allowed launcher instances: {maxInstances}");

                var runningProcesses = new List<string>();

                // Get current process ID to exclude it from count
                int currentProcessId = Process.GetCurrentProcess().Id;

                foreach (var process in Process.GetProcesses())
                {
                    try
                    {
                        // Skip current launcher process
                        if (process.Id == currentProcessId)
                        {
                            continue;
                        }

                        if (process.ProcessName.Equals("ElbeTra", StringComparison.OrdinalIgnoreCase))
                        {
                            runningProcesses.Add($"{process.ProcessName} (PID: {process.Id})");
                        }
                    }
                    catch
                    {
                        // Process might have exited or access denied
                        continue;
                    }
                }

                var currentInstances = runningProcesses.Count;
                TerminalLog($"Current running launcher instances: {currentInstances + 1} (including current)");

                if (currentInstances > 0)
                {
                    TerminalLog("Running launcher processes:");
                    foreach (var processInfo in runningProcesses)
                    {
                        TerminalLog($"  - {processInfo}");
                    }
                }
                else
                {
                    TerminalLog("No other launcher instances currently running");
                }

                TerminalLog($"Can launch new launcher: {(currentInstances < maxInstances ? "Yes" : "No")}");
            }
            catch (Exception ex)
            {
                TerminalLog($"Error checking launcher instances: {ex.Message}");
            }

            TerminalLog("=================================");
        }

        // Close running game instances
        private void CloseGameInstances()
        {
            // Kills every elbetra_gl or elbetra_dx process and waits up to five seconds for each
            // to exit, so the call can block the UI thread for several seconds when many run. A
            // process that cannot be killed is logged and the rest are still tried; closedCount
            // counts only kills that did not throw.
            try
            {
                var gameProcesses = new[] { "elbetra_gl", "elbetra_dx" };

                // Get current process ID to exclude it
                int currentProcessId = Process.GetCurrentProcess().Id;

                int closedCount = 0;

                foreach (var process in Process.GetProcesses())
                {
                    try
                    {
                        // Skip current launcher process
                        if (process.Id == currentProcessId)
                        {
                            continue;
                        }

                        foreach (var gameProcess in gameProcesses)
                        {
                            if (process.ProcessName.Equals(gameProcess, StringComparison.OrdinalIgnoreCase))
                            {
                                TerminalLog($"Closing game process: {process.ProcessName} (PID: {process.Id})");
                                process.Kill();
                                process.WaitForExit(5000); // Wait up to 5 seconds for exit
                                closedCount++;
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        TerminalLog($"Error closing process {process.ProcessName}: {ex.Message}");
                    }
                }

                TerminalLog($"Closed {closedCount} game instances");
            }
            catch (Exception ex)
            {
                TerminalLog($"Error closing game instances: {ex.Message}");
            }
        }

        // Check if we can launch a new launcher instance
        private bool CanLaunchLauncher()
        {
            // Counts other processes whose name is exactly ElbeTra, case-insensitive and excluding
            // this one by PID, and refuses when at least one exists: one other launcher gives
            // currentInstances 1, logged as 2/2, and the constructor then shuts down. Errors while
            // listing processes allow the start.
            try
            {
                int maxInstances = 1;
                
                // Get current process ID to exclude it from count
                int currentProcessId = Process.GetCurrentProcess().Id;

                int currentInstances = 0;
                foreach (var process in Process.GetProcesses())
                {
                    try
                    {
                        // Skip current launcher process
                        if (process.Id == currentProcessId)
                        {
                            continue;
                        }

                        if (process.ProcessName.Equals("ElbeTra", StringComparison.OrdinalIgnoreCase))
                        {
                            currentInstances++;
                        }
                    }
                    catch
                    {
                        // Process might have exited or access denied
                        continue;
                    }
                }

                TerminalLog($"Current launcher instances: {currentInstances + 1}/{maxInstances + 1} (including current)");

                if (currentInstances >= maxInstances)
                {
                    var error = $"Maximum launcher instances reached ({currentInstances + 1}/{maxInstances + 1}). Only one launcher can be running at a time.";
                    TerminalLog($"ERROR: {error}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                TerminalLog($"Error checking launcher instances: {ex.Message}");
                return true; // Default to allowing launch on error
            }
        }

        // Check if game files integrity is compromised
        private bool CheckGameFilesIntegrity()
        {
            // Checks that five named files exist directly in the game folder: data.zip, which
            // DownloadAndInstallFile keeps as a file, both executables and two DLLs. Only presence
            // is tested, not size or content. The terminal command ignores the returned bool, so
            // the outcome is visible only in the log lines.
            try
            {
                TerminalLog("=== Checking game files integrity ===");

                var requiredFiles = new[] { DataFileName, "ElbeTra_dx.exe", "ElbeTra_gl.exe", "libEGL.dll", "libGLESv2.dll" };
                var missingFiles = new List<string>();

                foreach (var requiredFile in requiredFiles)
                {
                    var filePath = Path.Combine(_gamePath, requiredFile);
                    if (!System.IO.File.Exists(filePath))
                    {
                        missingFiles.Add(requiredFile);
                        TerminalLog($"Missing required file: {requiredFile}");
                    }
                    else
                    {
                        TerminalLog($"Found required file: {requiredFile}");
                    }
                }

                if (missingFiles.Count > 0)
                {
                    TerminalLog($"Game files integrity check FAILED - {missingFiles.Count} files missing");
                    TerminalLog($"Missing files: {string.Join(", ", missingFiles)}");
                    return false;
                }

                TerminalLog("Game files integrity check PASSED - all required files present");
                return true;
            }
            catch (Exception ex)
            {
                TerminalLog($"Error checking game files integrity: {ex.Message}");
                return false;
            }
        }

        // Clean game directory by removing all files and folders
        private void CleanGameDirectory()
        {
            // Empties the game folder for a reinstall while keeping the folder itself, after
            // killing running games and waiting a second. Unlike the first-launch wipe there is no
            // retry: a locked file is logged and left behind.
            try
            {
                TerminalLog("=== Cleaning game directory ===");

                if (!System.IO.Directory.Exists(_gamePath))
                {
                    TerminalLog("Game directory doesn't exist, nothing to clean");
                    return;
                }

                // Close any running game instances first
                CloseGameInstances();
                Thread.Sleep(1000); // Give time for processes to close

                // Get all files and subdirectories
                var files = System.IO.Directory.GetFiles(_gamePath, "*", System.IO.SearchOption.AllDirectories);
                var directories = System.IO.Directory.GetDirectories(_gamePath, "*", System.IO.SearchOption.AllDirectories);

                TerminalLog($"Found {files.Length} files and {directories.Length} directories to remove");

                // Delete files first
                foreach (var file in files)
                {
                    try
                    {
                        System.IO.File.SetAttributes(file, System.IO.FileAttributes.Normal);
                        System.IO.File.Delete(file);
                        TerminalLog($"Deleted file: {Path.GetFileName(file)}");
                    }
                    catch (Exception ex)
                    {
                        TerminalLog($"Failed to delete file {file}: {ex.Message}");
                    }
                }

                // Delete directories from deepest to shallowest
                foreach (var dir in directories.OrderByDescending(d => d.Length))
                {
                    try
                    {
                        if (dir != _gamePath) // Don't delete the main game directory itself
                        {
                            System.IO.Directory.Delete(dir, true);
                            TerminalLog($"Deleted directory: {Path.GetFileName(dir)}");
                        }
                    }
                    catch (Exception ex)
                    {
                        TerminalLog($"Failed to delete directory {dir}: {ex.Message}");
                    }
                }

                TerminalLog("Game directory cleaned successfully");
            }
            catch (Exception ex)
            {
                TerminalLog($"Error cleaning game directory: {ex.Message}");
            }
        }

        /// <summary>
        /// Animates only while the field is Checking; _dotCount cycles 1, 2, 3, 0, giving one, two,
        /// three and then no dots after the message, one step every 500 ms. Ticks during downloads
        /// leave the status line to the download handler.
        /// </summary>
        private void DotAnimationTimer_Tick(object sender, EventArgs e)
        {
            if (_status == LauncherStatus.Checking)
            {
                _dotCount = (_dotCount + 1) % 4;
                var dots = new string('.', _dotCount);
                UpdateStatus($"Checking version{dots}");
            }
        }

        /// <summary>
        /// Deletions are ignored, and so is a change whose file is already gone when this runs;
        /// otherwise the file name becomes the /images/ path the controls use. For a rename,
        /// FullPath holds the new name, since RenamedEventArgs derives from FileSystemEventArgs.
        /// </summary>
        private void OnImageChanged(object sender, FileSystemEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (e.ChangeType != WatcherChangeTypes.Deleted && System.IO.File.Exists(e.FullPath))
                    {
                        var fileName = System.IO.Path.GetFileName(e.FullPath);
                        RefreshSpecificImage("/images/" + fileName);
                    }
                }
                catch (Exception ex)
                {
                    LogError($"Failed to refresh images: {ex.Message}");
                }
            });
        }

        private void RefreshSpecificImage(string imagePath)
        {
            RefreshImageSource(imagePath);
        }

        /// <summary>
        /// Reloads a fixed list of window images through the same path a watcher event takes;
        /// TestRefreshAllImages is its caller.
        /// </summary>
        private void RefreshImageSources()
        {
            RefreshImageSource("/images/background.png");
            RefreshImageSource("/images/logo.png");
            RefreshImageSource("/images/minimize_button.png");
            RefreshImageSource("/images/close_button.png");
            RefreshImageSource("/images/hover_settings.png");
            RefreshImageSource("/images/opengl_on.png");
            RefreshImageSource("/images/opengl_off.png");
            RefreshImageSource("/images/directx_on.png");
            RefreshImageSource("/images/directx_off.png");
            RefreshImageSource("/images/empty_bar.png");
            RefreshImageSource("/images/filled_bar.png");
            RefreshImageSource("/images/failed_bar.png");
            RefreshImageSource("/images/playbutton_disabled.png");
            RefreshImageSource("/images/playbutton_retry.png");
            RefreshImageSource("/images/playbutton_play.png");
            RefreshImageSource("/images/playbutton_update.png");
            RefreshImageSource("/images/filled_bar_yellow.png");
        }

        /// <summary>
        /// Builds a new bitmap from the relative path plus a ?t= query holding the current tick
        /// count, so each refresh uses a URI different from any earlier one. OnLoad reads the image
        /// completely during EndInit, and Freeze makes the bitmap immutable before it is handed to
        /// the controls.
        /// </summary>
        private void RefreshImageSource(string imagePath)
        {
            try
            {
                var newUri = new Uri(imagePath + "?t=" + DateTime.Now.Ticks.ToString(), UriKind.Relative);

                var newBitmap = new System.Windows.Media.Imaging.BitmapImage();
                newBitmap.BeginInit();
                newBitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                newBitmap.UriSource = newUri;
                newBitmap.EndInit();
                newBitmap.Freeze();

                UpdateImageControls(imagePath, newBitmap);
            }
            catch (Exception ex)
            {
                LogError($"Failed to refresh image {imagePath}: {ex.Message}");
            }
        }

        private void UpdateImageControls(string imagePath, System.Windows.Media.Imaging.BitmapImage newBitmap)
        {
            try
            {
                UpdateImageControlsRecursive(this, imagePath, newBitmap);
            }
            catch (Exception ex)
            {
                LogError($"Failed to update image controls: {ex.Message}");
            }
        }

        /// <summary>
        /// Walks the whole visual tree depth first and replaces the source of every Image whose
        /// current BitmapImage URI contains the file name. The match is by substring, so an image
        /// already refreshed once, whose URI now ends in a ?t= query, still matches on the next
        /// change; sources of other types are skipped.
        /// </summary>
        private void UpdateImageControlsRecursive(DependencyObject parent, string imagePath, System.Windows.Media.Imaging.BitmapImage newBitmap)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

                if (child is System.Windows.Controls.Image imageControl)
                {
                    var fileName = System.IO.Path.GetFileName(imagePath);
                    if (imageControl.Source is System.Windows.Media.Imaging.BitmapImage currentImage &&
                        (currentImage.UriSource?.OriginalString ?? "").Contains(fileName))
                    {
                        imageControl.Source = null;
                        imageControl.Source = newBitmap;
                    }
                }

                UpdateImageControlsRecursive(child, imagePath, newBitmap);
            }
        }

        /// <summary>
        /// Marshals to the UI thread with a synchronous Invoke so the download handler can call it
        /// from a worker thread; on the UI thread itself Invoke runs the action directly.
        /// </summary>
        private void UpdateStatus(string message)
        {
            Application.Current.Dispatcher.Invoke(() => StatusText.Text = message);
        }

        /// <summary>
        /// Single sink for all log lines; with the terminal disabled or not yet created it does
        /// nothing.
        /// </summary>
        private void TerminalLog(string message)
        {
            _terminalWindow?.WriteLine(message);
        }

        /// <summary>
        /// Formatting overload; a call with only a message binds to the single-argument version, so
        /// braces in plain messages never reach string.Format.
        /// </summary>
        private void TerminalLog(string message, params object[] args)
        {
            TerminalLog(string.Format(message, args));
        }

        /// <summary>
        /// The message box blocks until dismissed; the page is then opened through the shell so the
        /// default browser handles it, and the launcher shuts down whether or not that succeeded.
        /// </summary>
        private void HandleLauncherUpdateRequired()
        {
            TerminalLog("=== Launcher Update Required ===");
            
            _dotAnimationTimer.Stop();
            
            // Show message box to user
            MessageBox.Show(
                "A new version of the launcher is available.\n\n" +
                "To play, download the new client from:\n" +
                $"{DownloadPageUrl}",
                "Launcher update required",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            
            // Open the download page
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = DownloadPageUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                TerminalLog($"Failed to open download page: {ex.Message}");
            }

            // Close the launcher
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Public hook that reloads every listed window image at once.
        /// </summary>
        public void TestRefreshAllImages()
        {
            RefreshImageSources();
        }

        /// <summary>
        /// The hotkey test is a static method on TerminalManager, and the instance check only
        /// ensures terminal setup has run. Marking the event handled stops later handlers from
        /// acting on it, while the base call still runs.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (_terminalManager != null && TerminalManager.IsTerminalHotkey(e))
            {
                ToggleTerminal();
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Does nothing while the terminal is disabled; otherwise flips the terminal window between
        /// hidden and shown, activating it when shown.
        /// </summary>
        private void ToggleTerminal()
        {
            if (_terminalManager == null || !_terminalManager.IsTerminalEnabled)
            {
                return;
            }

            if (_terminalWindow != null)
            {
                if (_terminalWindow.IsVisible)
                {
                    _terminalWindow.Hide();
                    TerminalLog("Terminal hidden.");
                }
                else
                {
                    _terminalWindow.Show();
                    _terminalWindow.Activate();
                    TerminalLog("Terminal shown.");
                }
            }
        }

        /// <summary>
        /// Records the full path of the running executable under launcherPath in options.json,
        /// merging with what is already stored. It runs from InitializeDirectories before
        /// InitializeFiles, so on a machine without options.json this call creates the file with
        /// launcherPath as its only key.
        /// </summary>
        private void SaveLauncherPath()
        {
            try
            {
                var launcherPath = Process.GetCurrentProcess().MainModule.FileName;
                var options = new Dictionary<string, string>();
                if (File.Exists(_optionsFile))
                {
                    options = ParseJsonToDictionary(File.ReadAllText(_optionsFile));
                }
                options["launcherPath"] = launcherPath;
                File.WriteAllText(_optionsFile, SerializeOptions(options));
                TerminalLog($"Launcher path saved to options.json: {launcherPath}");
            }
            catch (Exception ex)
            {
                TerminalLog($"Failed to save launcher path: {ex.Message}");
            }
        }

        /// <summary>
        /// Options can only turn auto-start off: 0 clears the command-line flag, while 1, a missing
        /// key or any other value leaves it as the command line set it. Example: started with
        /// --autoStart and enableAutoStart 0, the flag becomes false and UpdateButtonState never
        /// clicks Play.
        /// </summary>
        private void CheckAutoStartOption()
        {
            try
            {
                if (File.Exists(_optionsFile))
                {
                    var options = ParseJsonToDictionary(File.ReadAllText(_optionsFile));
                    if (options.TryGetValue("enableAutoStart", out var value))
                    {
                        if (value == "1" && _autoStartEnabled)
                        {
                            TerminalLog("Auto-start is enabled in options and command line");
                        }
                        else if (value == "0")
                        {
                            _autoStartEnabled = false;
                            TerminalLog("Auto-start is disabled in options");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TerminalLog($"Failed to check auto-start option: {ex.Message}");
            }
        }

        /// <summary>
        /// Stamps the launcher's built-in version 0.0.2 into version.json at every start, keeping
        /// the other keys; CheckForUpdates compares the server's launcherVersion against this
        /// stamped value.
        /// </summary>
        private void UpdateLauncherVersion()
        {
            try
            {
                var currentLauncherVersion = "0.0.2";

                // Always update launcher version in version.json
                var versions = new Dictionary<string, string>();
                if (File.Exists(_versionFile))
                {
                    versions = ParseJsonToDictionary(File.ReadAllText(_versionFile));
                }
                versions["launcherVersion"] = currentLauncherVersion;
                File.WriteAllText(_versionFile, BuildVersionJson(
                    currentLauncherVersion,
                    versions.GetValueOrDefault("dataFiles", "0.0.0"),
                    versions.GetValueOrDefault("clientExe", "0.0.0"),
                    versions.GetValueOrDefault("lastupdate", "0"),
                    versions.GetValueOrDefault("cacheVersion", "0")
                ));
                TerminalLog($"Launcher version updated to: {currentLauncherVersion}");
            }
            catch (Exception ex)
            {
                TerminalLog($"Failed to update launcher version: {ex.Message}");
            }
        }

        /// <summary>
        /// Fades the hovered image to 0.8 over 150 ms with a fresh storyboard, and MouseLeave runs
        /// the reverse to 1.0. An animation without From starts at the current animated value, so a
        /// quick leave reverses from wherever the fade had reached.
        /// </summary>
        private void OptionsIcon_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.Image image)
            {
                var animation = new DoubleAnimation
                {
                    To = 0.8,
                    Duration = TimeSpan.FromMilliseconds(150)
                };
                var storyboard = new Storyboard();
                Storyboard.SetTarget(animation, image);
                Storyboard.SetTargetProperty(animation, new PropertyPath("Opacity"));
                storyboard.Children.Add(animation);
                storyboard.Begin();
            }
        }

        private void OptionsIcon_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.Image image)
            {
                var animation = new DoubleAnimation
                {
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(150)
                };
                var storyboard = new Storyboard();
                Storyboard.SetTarget(animation, image);
                Storyboard.SetTargetProperty(animation, new PropertyPath("Opacity"));
                storyboard.Children.Add(animation);
                storyboard.Begin();
            }
        }

        /// <summary>
        /// Dims the icon to 0.7 and adds a white glow, drawn as a zero-depth drop shadow;
        /// MouseLeave restores full opacity and removes the effect.
        /// </summary>
        private void DiscordIcon_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.Image image)
            {
                var animation = new DoubleAnimation
                {
                    To = 0.7,
                    Duration = TimeSpan.FromMilliseconds(150)
                };
                image.BeginAnimation(OpacityProperty, animation);

                var dropShadow = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.White,
                    BlurRadius = 3,
                    ShadowDepth = 0,
                    Opacity = 0.8
                };
                image.Effect = dropShadow;
            }
        }

        private void DiscordIcon_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.Image image)
            {
                var animation = new DoubleAnimation
                {
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(150)
                };
                image.BeginAnimation(OpacityProperty, animation);
                image.Effect = null;
            }
        }

        /// <summary>
        /// Same hover treatment as DiscordIcon_MouseEnter, undone by FacebookIcon_MouseLeave.
        /// </summary>
        private void FacebookIcon_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.Image image)
            {
                var animation = new DoubleAnimation
                {
                    To = 0.7,
                    Duration = TimeSpan.FromMilliseconds(150)
                };
                image.BeginAnimation(OpacityProperty, animation);

                var dropShadow = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.White,
                    BlurRadius = 3,
                    ShadowDepth = 0,
                    Opacity = 0.8
                };
                image.Effect = dropShadow;
            }
        }

        private void FacebookIcon_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.Image image)
            {
                var animation = new DoubleAnimation
                {
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(150)
                };
                image.BeginAnimation(OpacityProperty, animation);
                image.Effect = null;
            }
        }

        /// <summary>
        /// Opens the address through the shell so the default browser handles it; a failure shows a
        /// message box instead of throwing.
        /// </summary>
        private void DiscordIcon_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://discord.gg/INVITE_CODE",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening Discord: {ex.Message}");
            }
        }

        private void FacebookIcon_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.facebook.com/ElbeTra2",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening Facebook: {ex.Message}");
            }
        }

        /// <summary>
        /// Same hover treatment as the other social icons, undone by NewsIcon_MouseLeave.
        /// </summary>
        private void NewsIcon_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.Image image)
            {
                var animation = new DoubleAnimation
                {
                    To = 0.7,
                    Duration = TimeSpan.FromMilliseconds(150)
                };
                image.BeginAnimation(OpacityProperty, animation);

                var dropShadow = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.White,
                    BlurRadius = 3,
                    ShadowDepth = 0,
                    Opacity = 0.8
                };
                image.Effect = dropShadow;
            }
        }

        private void NewsIcon_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.Image image)
            {
                var animation = new DoubleAnimation
                {
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(150)
                };
                image.BeginAnimation(OpacityProperty, animation);
                image.Effect = null;
            }
        }

        private void NewsIcon_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://discord.com/channels/SERVER_ID/CHANNEL_ID",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening Discord News: {ex.Message}");
            }
        }

        /// <summary>
        /// Installs a new white drop shadow at opacity 0 on each enter and animates it to 0.6 while
        /// the button fades to 0.8. MouseLeave animates whichever effect is on the button at that
        /// moment back to 0, so the shadow stays attached but invisible until the next enter
        /// replaces it.
        /// </summary>
        private void OpenGLButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.Primitives.ToggleButton button)
            {
                var effect = new DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.White,
                    BlurRadius = 2,
                    ShadowDepth = 1,
                    Opacity = 0
                };
                button.Effect = effect;

                var storyboard = new Storyboard();
                var opacityAnimation = new DoubleAnimation
                {
                    To = 0.8,
                    Duration = TimeSpan.FromMilliseconds(150)
                };
                var blurAnimation = new DoubleAnimation
                {
                    To = 0.6,
                    Duration = TimeSpan.FromMilliseconds(150)
                };

                Storyboard.SetTarget(opacityAnimation, button);
                Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));
                Storyboard.SetTarget(blurAnimation, effect);
                Storyboard.SetTargetProperty(blurAnimation, new PropertyPath("Opacity"));

                storyboard.Children.Add(opacityAnimation);
                storyboard.Children.Add(blurAnimation);
                storyboard.Begin();
            }
        }

        private void OpenGLButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.Primitives.ToggleButton button)
            {
                var storyboard = new Storyboard();
                var opacityAnimation = new DoubleAnimation
                {
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(150)
                };
                var blurAnimation = new DoubleAnimation
                {
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(150)
                };

                Storyboard.SetTarget(opacityAnimation, button);
                Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));
                // Targets the shadow that MouseEnter attached; the effect is faded out but not
                // removed from the button.
                Storyboard.SetTarget(blurAnimation, button.Effect);
                Storyboard.SetTargetProperty(blurAnimation, new PropertyPath("Opacity"));

                storyboard.Children.Add(opacityAnimation);
                storyboard.Children.Add(blurAnimation);
                storyboard.Begin();
            }
        }

        /// <summary>
        /// Same hover scheme as OpenGLButton_MouseEnter, applied to the DirectX toggle.
        /// </summary>
        private void DirectXButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.Primitives.ToggleButton button)
            {
                var effect = new DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.White,
                    BlurRadius = 2,
                    ShadowDepth = 1,
                    Opacity = 0
                };
                button.Effect = effect;

                var storyboard = new Storyboard();
                var opacityAnimation = new DoubleAnimation
                {
                    To = 0.8,
                    Duration = TimeSpan.FromMilliseconds(150)
                };
                var blurAnimation = new DoubleAnimation
                {
                    To = 0.6,
                    Duration = TimeSpan.FromMilliseconds(150)
                };

                Storyboard.SetTarget(opacityAnimation, button);
                Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));
                Storyboard.SetTarget(blurAnimation, effect);
                Storyboard.SetTargetProperty(blurAnimation, new PropertyPath("Opacity"));

                storyboard.Children.Add(opacityAnimation);
                storyboard.Children.Add(blurAnimation);
                storyboard.Begin();
            }
        }

        private void DirectXButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.Primitives.ToggleButton button)
            {
                var storyboard = new Storyboard();
                var opacityAnimation = new DoubleAnimation
                {
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(150)
                };
                var blurAnimation = new DoubleAnimation
                {
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(150)
                };

                Storyboard.SetTarget(opacityAnimation, button);
                Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));
                Storyboard.SetTarget(blurAnimation, button.Effect);
                Storyboard.SetTargetProperty(blurAnimation, new PropertyPath("Opacity"));

                storyboard.Children.Add(opacityAnimation);
                storyboard.Children.Add(blurAnimation);
                storyboard.Begin();
            }
        }

        /// <summary>
        /// Builds the news line from clientExe and lastupdate in version.json, reading lastupdate
        /// as Unix seconds and showing it as dd.MM.yyyy | HH:mm. The DateTime taken from
        /// DateTimeOffset.FromUnixTimeSeconds carries the UTC clock time, so the time shown is UTC.
        /// A zero, negative, missing or non-numeric timestamp shows the waiting text, and clientExe
        /// defaults to 0.0.1 when absent.
        /// </summary>
        private void UpdateNewsText()
        {
            try
            {
                TerminalLog("UpdateNewsText() called");

                if (NewsText == null)
                {
                    TerminalLog("NewsText not ready yet, skipping...");
                    return;
                }

                var clientVersion = "0.0.1";
                long lastUpdateTimestamp = 0;

                TerminalLog($"Reading version file: {_versionFile}");
                if (File.Exists(_versionFile))
                {
                    var versions = ParseJsonToDictionary(File.ReadAllText(_versionFile));
                    TerminalLog($"Found {versions.Count} keys in version file");
                    if (versions.TryGetValue("clientExe", out var clientExe))
                    {
                        clientVersion = clientExe;
                        TerminalLog($"Found client version: {clientVersion}");
                    }
                    if (versions.TryGetValue("lastupdate", out var lastUpdateValue))
                    {
                        if (long.TryParse(lastUpdateValue, out var parsedTimestamp))
                        {
                            lastUpdateTimestamp = parsedTimestamp;
                            TerminalLog($"Found lastupdate timestamp: {lastUpdateTimestamp}");
                        }
                    }
                }
                else
                {
                    TerminalLog($"Version file does not exist: {_versionFile}");
                }

                DateTime lastUpdate;
                if (lastUpdateTimestamp > 0)
                {
                    lastUpdate = DateTimeOffset.FromUnixTimeSeconds(lastUpdateTimestamp).DateTime;
                }
                else
                {
                    lastUpdate = DateTime.MinValue;
                    TerminalLog("lastUpdate timestamp is 0 - will show placeholder text");
                }

                string newsText;
                if (lastUpdateTimestamp > 0)
                {
                    var dateStr = lastUpdate.ToString("dd.MM.yyyy");
                    var timeStr = lastUpdate.ToString("HH:mm");
                    newsText = $"Client Update (v{clientVersion}) - {dateStr} | {timeStr}";
                }
                else
                {
                    newsText = "Waiting for initial update...";
                }

                NewsText.Text = newsText;
                UpdateNewsImage(lastUpdateTimestamp);
                TerminalLog($"NewsText updated successfully: '{newsText}'");
                TerminalLog($"NewsText current value: '{NewsText.Text}'");
            }
            catch (Exception ex)
            {
                NewsText.Text = "Loading...";
                TerminalLog($"Error updating NewsText: {ex.Message}");
                TerminalLog($"Stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Picks one of five news images from the timestamp: modulo 5 plus 1 gives 1 to 5 for a
        /// non-negative value, so 0 gives news_image_1 and 1234 gives news_image_5. The element is
        /// looked up by name and skipped if it is absent.
        /// </summary>
        private void UpdateNewsImage(long timestamp)
        {
            try
            {
                var imageNumber = (int)(timestamp % 5) + 1;
                TerminalLog($"Updating news image to: news_image_{imageNumber}.png (based on timestamp: {timestamp})");

                var newsImage = FindName("NewsImage") as System.Windows.Controls.Image;
                if (newsImage != null)
                {
                    newsImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri($"/images/news_image_{imageNumber}.png", UriKind.Relative));
                    TerminalLog($"News image updated to: news_image_{imageNumber}.png");
                }
                else
                {
                    TerminalLog("NewsImage element not found in XAML");
                }
            }
            catch (Exception ex)
            {
                TerminalLog($"Error updating news image: {ex.Message}");
            }
        }

        /// <summary>
        /// Disposes the watcher, stops the timer and closes the terminal window before the base
        /// handler runs; OnClosed repeats the same calls.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            TerminalLog("Window closing - cleaning up resources");
            _imageWatcher?.Dispose();
            _dotAnimationTimer?.Stop();
            _terminalWindow?.Close();
            base.OnClosing(e);
        }

        /// <summary>
        /// Ends with Environment.Exit, so the process terminates as soon as this window has closed,
        /// whatever other windows are open and whatever the application shutdown mode is.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            TerminalLog("Window closed - final cleanup");
            _imageWatcher?.Dispose();
            _dotAnimationTimer?.Stop();
            _terminalWindow?.Close();
            base.OnClosed(e);
            Environment.Exit(0);
        }
    }
}
