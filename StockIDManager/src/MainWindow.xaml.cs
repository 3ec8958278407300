/*
 * Runs a tray-resident WPF control panel for a local HTTP API. The API runs either as the Windows
 * service named by ServiceName or, when that service is not installed, as a hidden child process
 * started from a located executable. On load the window reads appsettings.json, applies the
 * Run-key auto-start state, builds the tray icon, starts two dispatcher timers and makes up to
 * five attempts to start the API. The 30-second timer polls /api/health and pushes API, database,
 * license and cloud state into indicator controls, while the 3-second timer reads recent inventory
 * history to feed the activity log and a daily counter. Configuration pages rewrite selected keys
 * of the same JSON file, and the cloud page logs in over HTTP to pick a branch whose API key is
 * then saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using Newtonsoft.Json.Linq;
using WinForms = System.Windows.Forms;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using Newtonsoft.Json;

namespace WelneRio.Manager
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Used to address the Windows service, as the process name searched for when the API runs
        /// as a plain process, and as the older value name in the Run key that LoadAutoStartSetting
        /// migrates to StartupValueName.
        /// </summary>
        private const string ServiceName = "StockIDAPI";
        /// <summary>
        /// Per-user autostart key under HKEY_CURRENT_USER; Windows launches the command stored in
        /// any value here at logon.
        /// </summary>
        private const string StartupRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string StartupValueName = "StockIDManager";

        /// <summary>
        /// Ticks every 30 seconds on the UI thread and refreshes every status indicator through
        /// CheckStatusAsync.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _statusTimer;
        /// <summary>
        /// Ticks every 3 seconds and polls inventory history through CheckSyncActivityAsync,
        /// independently of the status timer.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _syncLogTimer;
        /// <summary>
        /// Shared by health polling, history polling and all cloud requests, so every one of them
        /// is bounded by the same 5-second timeout.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _configPath;
        private readonly string _apiExePath;
        /// <summary>
        /// Number of sync entries logged since _syncCountDay; CheckSyncActivityAsync resets it to
        /// zero when the calendar day changes.
        /// </summary>
        private int _syncCountToday;
        private DateTime _syncCountDay = DateTime.Today;
        /// <summary>
        /// Port used for every localhost request. It changes only when the configuration is loaded
        /// or saved, not while the port text box is being edited.
        /// </summary>
        private string _currentPort = "5000";
        /// <summary>
        /// Rolling buffer holding at most the last 50 formatted log lines, all of which are shown
        /// in LogText.
        /// </summary>
        private readonly List<string> _logEntries = new();
        /// <summary>
        /// High-water mark of history timestamps already logged. Because it starts at construction
        /// time, history written before this launch is never reported.
        /// </summary>
        private DateTime _lastSyncCheck = DateTime.Now;
        private WinForms.NotifyIcon? _notifyIcon;
        /// <summary>
        /// Set only by ExitApplication; while it is false, closing the window just hides it.
        /// </summary>
        private bool _isExiting = false;
        /// <summary>
        /// Handle of the API when it was launched as a child process instead of a service;
        /// StopServiceAsync kills it and sets the field back to null.
        /// </summary>
        private Process? _apiProcess;
        /// <summary>
        /// Bearer token from the last successful cloud login, kept only in memory and cleared by
        /// CloudLogout_Click.
        /// </summary>
        private string? _cloudToken;
        /// <summary>
        /// Key that SaveCloudConfig_Click writes to the Cloud section; seeded from the
        /// configuration file and replaced whenever a branch is selected in the combo.
        /// </summary>
        private string? _cloudSelectedApiKey;

        public MainWindow()
        {
            InitializeComponent();
            // Five seconds caps every request, so a stopped or hung API makes a poll fail quickly
            // instead of blocking later ticks.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

            // _configPath must be assigned before GetApiExePath runs, because the executable
            // search uses the configuration file's folder.
            _configPath = GetConfigPath();
            _apiExePath = GetApiExePath();

            // Both timers are created here but started only in the Loaded handler, after the
            // configuration has set the port they poll.
            _statusTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30)
            };
            _statusTimer.Tick += async (s, e) => await CheckStatusAsync();

            _syncLogTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            _syncLogTimer.Tick += async (s, e) => await CheckSyncActivityAsync();

            // Runs once the XAML controls exist. Configuration is loaded first so _currentPort is
            // correct before the first health check, then the timers start, then the automatic
            // start is attempted.
            Loaded += async (s, e) =>
            {
                LoadConfiguration();
                LoadAutoStartSetting();
                InitializeNotifyIcon();
                ConfigureDebugFeatures();
                AddLogEntry("Aplicacion iniciada");
                await CheckStatusAsync();
                _statusTimer.Start();
                _syncLogTimer.Start();

                // Auto-iniciar servicio si no está corriendo
                if (!IsServiceRunning())
                {
                    AddLogEntry("Iniciando API automaticamente...");

                    // Intentar iniciar el servicio Windows con reintentos
                    bool started = false;
                    const int maxRetries = 5;

                    // At most five attempts, ending early once IsServiceRunning reports true. An
                    // attempt that throws nothing but leaves the API stopped still uses up one try
                    // and moves on to the next.
                    for (int retryCount = 0; retryCount < maxRetries && !started; retryCount++)
                    {
                        try
                        {
                            // Second and later attempts wait 3 seconds first; the log shows the
                            // human attempt number, so retryCount 1 prints 2/5.
                            if (retryCount > 0)
                            {
                                AddLogEntry($"Reintentando inicio ({retryCount + 1}/{maxRetries})...");
                                await Task.Delay(3000); // Esperar más tiempo entre reintentos
                            }

                            await StartServiceAsync();
                            // Gives the API two seconds to come up before the status check decides
                            // whether this attempt worked.
                            await Task.Delay(2000);
                            await CheckStatusAsync();
                            started = IsServiceRunning();
                        }
                        catch (Exception ex)
                        {
                            // ServiceController wraps the Win32 failure, so the inner message,
                            // which carries the system error text, is preferred over the outer
                            // one.
                            var innerErr = ex.InnerException?.Message ?? ex.Message;
                            // Errores de servicio marcado para borrar o no existente → reintentar
                            if (innerErr.Contains("1070") || innerErr.Contains("marked for deletion") ||
                                innerErr.Contains("1060") || innerErr.Contains("does not exist"))
                            {
                                // Matching is by substring of the message, so only these codes and
                                // English phrases count as transient; any other error ends the
                                // retries at once.
                                AddLogEntry("Servicio aun no disponible, esperando...");
                            }
                            else
                            {
                                AddLogEntry("Error al auto-iniciar: " + innerErr);
                                break; // Salir del bucle para otros errores
                            }
                        }
                    }

                    // Reached both when every attempt finished without the API running and when a
                    // non-transient error broke the loop early.
                    if (!started)
                    {
                        AddLogEntry("No se pudo iniciar el servicio automaticamente. Use el boton Iniciar.");
                    }
                }
            };

            Closing += MainWindow_Closing;

            // Only the displayed URLs follow the text box; _currentPort and the running API keep
            // the old port until SaveConfig_Click writes the new one.
            PortTextBox.TextChanged += (s, e) =>
            {
                var newUrl = "http://localhost:" + PortTextBox.Text;
                UrlText.Text = newUrl;
                UrlTextConfig.Text = newUrl;
            };
        }

        #region Debug Features

        private void ConfigureDebugFeatures()
        {
        }

        #endregion

        // ========== NAVEGACIÓN ==========

        private void NavInicio_Click(object sender, RoutedEventArgs e) => ShowPage("Inicio");
        private void NavConfig_Click(object sender, RoutedEventArgs e) => ShowPage("Config");
        private void NavNube_Click(object sender, RoutedEventArgs e) => ShowPage("Nube");
        private void NavLicencia_Click(object sender, RoutedEventArgs e) => ShowPage("Licencia");
        private void NavActividad_Click(object sender, RoutedEventArgs e) => ShowPage("Actividad");

        /// <summary>
        /// Collapses every page and resets every nav button to the normal style before activating
        /// one, so exactly one page shows; a name not in the switch leaves all pages hidden.
        /// </summary>
        private void ShowPage(string page)
        {
            PageInicio.Visibility = Visibility.Collapsed;
            PageConfig.Visibility = Visibility.Collapsed;
            PageNube.Visibility = Visibility.Collapsed;
            PageLicencia.Visibility = Visibility.Collapsed;
            PageActividad.Visibility = Visibility.Collapsed;

            NavInicio.Style = (Style)FindResource("NavButton");
            NavConfig.Style = (Style)FindResource("NavButton");
            NavNube.Style = (Style)FindResource("NavButton");
            NavLicencia.Style = (Style)FindResource("NavButton");
            NavActividad.Style = (Style)FindResource("NavButton");

            switch (page)
            {
                case "Inicio":
                    PageInicio.Visibility = Visibility.Visible;
                    NavInicio.Style = (Style)FindResource("NavButtonActive");
                    break;
                case "Config":
                    PageConfig.Visibility = Visibility.Visible;
                    NavConfig.Style = (Style)FindResource("NavButtonActive");
                    break;
                case "Nube":
                    PageNube.Visibility = Visibility.Visible;
                    NavNube.Style = (Style)FindResource("NavButtonActive");
                    break;
                case "Licencia":
                    PageLicencia.Visibility = Visibility.Visible;
                    NavLicencia.Style = (Style)FindResource("NavButtonActive");
                    break;
                case "Actividad":
                    PageActividad.Visibility = Visibility.Visible;
                    NavActividad.Style = (Style)FindResource("NavButtonActive");
                    break;
            }
        }

        // ========== SYSTEM TRAY ICON ==========

        private void InitializeNotifyIcon()
        {
            // Visible is set before any icon is assigned; the block below then picks the
            // executable's own icon, then an app.ico beside it, then the generic application icon.
            _notifyIcon = new WinForms.NotifyIcon
            {
                Text = "WelneRio Manager",
                Visible = true
            };

            try
            {
                // Reading MainModule can fail in some processes; the catch below makes that case
                // end at the system icon too.
                var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                System.Drawing.Icon? icon = null;
                if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                {
                    icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                }

                // Fallback: usar app.ico directamente si existe
                if (icon == null)
                {
                    var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
                    if (File.Exists(iconPath))
                    {
                        icon = new System.Drawing.Icon(iconPath);
                    }
                }

                _notifyIcon.Icon = icon ?? System.Drawing.SystemIcons.Application;
            }
            catch
            {
                _notifyIcon.Icon = System.Drawing.SystemIcons.Application;
            }

            // Tray menu mirrors the window's start and stop actions so the API can be controlled
            // while the window is hidden.
            var contextMenu = new WinForms.ContextMenuStrip();

            var showItem = new WinForms.ToolStripMenuItem("Mostrar Manager");
            showItem.Click += (s, e) => ShowWindow();
            contextMenu.Items.Add(showItem);

            contextMenu.Items.Add(new WinForms.ToolStripSeparator());

            var startItem = new WinForms.ToolStripMenuItem("Iniciar API");
            startItem.Click += async (s, e) => await StartApiFromTray();
            contextMenu.Items.Add(startItem);

            var stopItem = new WinForms.ToolStripMenuItem("Detener API");
            stopItem.Click += async (s, e) => await StopApiFromTray();
            contextMenu.Items.Add(stopItem);

            contextMenu.Items.Add(new WinForms.ToolStripSeparator());

            var exitItem = new WinForms.ToolStripMenuItem("Salir");
            exitItem.Click += (s, e) => ExitApplication();
            contextMenu.Items.Add(exitItem);

            _notifyIcon.ContextMenuStrip = contextMenu;

            // Double-clicking the tray icon restores the window, the same as the Mostrar Manager
            // item.
            _notifyIcon.DoubleClick += (s, e) => ShowWindow();
        }

        /// <summary>
        /// Closing from the title bar is cancelled and the window hidden, so the timers and tray
        /// icon keep running; only ExitApplication sets _isExiting, letting the shutdown close go
        /// through.
        /// </summary>
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_isExiting)
            {
                e.Cancel = true;
                Hide();
                _notifyIcon?.ShowBalloonTip(2000, "WelneRio Manager",
                    "La aplicación sigue ejecutándose en segundo plano",
                    WinForms.ToolTipIcon.None);
            }
        }

        /// <summary>
        /// Show alone leaves a minimized window minimized, so the state is reset to Normal and the
        /// window brought forward.
        /// </summary>
        private void ShowWindow()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Same start sequence as Start_Click, but results are reported through balloon tips
        /// because the window may be hidden.
        /// </summary>
        private async Task StartApiFromTray()
        {
            try
            {
                await StartServiceAsync();
                await Task.Delay(2000);
                await CheckStatusAsync();
                _notifyIcon?.ShowBalloonTip(2000, "WelneRio", "Servicio iniciado", WinForms.ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                _notifyIcon?.ShowBalloonTip(3000, "Error", ex.Message, WinForms.ToolTipIcon.Error);
            }
        }

        /// <summary>
        /// Mirrors StartApiFromTray with a one-second settle time before rechecking status.
        /// </summary>
        private async Task StopApiFromTray()
        {
            try
            {
                await StopServiceAsync();
                await Task.Delay(1000);
                await CheckStatusAsync();
                _notifyIcon?.ShowBalloonTip(2000, "WelneRio", "Servicio detenido", WinForms.ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                _notifyIcon?.ShowBalloonTip(3000, "Error", ex.Message, WinForms.ToolTipIcon.Error);
            }
        }

        /// <summary>
        /// The flag is set first because Shutdown closes the window, and MainWindow_Closing would
        /// otherwise cancel that close. Disposing the icon removes it from the tray at once.
        /// </summary>
        private void ExitApplication()
        {
            _isExiting = true;
            _notifyIcon?.Dispose();
            _notifyIcon = null;
            _statusTimer.Stop();
            _syncLogTimer.Stop();
            Application.Current.Shutdown();
        }

        // ========== CONFIGURACIÓN ==========

        private string GetConfigPath()
        {
            // Returns the first existing appsettings.json among the executable folder, a StockID
            // folder under Program Files and a sibling WelneRio folder. When none exists it still
            // returns the executable-folder path, so later reads skip it and saves report it as
            // missing.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;

            var paths = new[]
            {
                Path.Combine(baseDir, "appsettings.json"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "StockID", "appsettings.json"),
                Path.Combine(baseDir, "..", "WelneRio", "appsettings.json"),
            };

            foreach (var path in paths)
            {
                if (File.Exists(path))
                    return Path.GetFullPath(path);
            }

            return Path.GetFullPath(paths[0]);
        }

        /// <summary>
        /// Candidates are tried in order: beside this executable, beside the configuration file,
        /// then a publish output and a debug build output under the configuration folder.
        /// </summary>
        private string GetApiExePath()
        {
            var configDir = Path.GetDirectoryName(_configPath) ?? "";
            var exeDir = AppDomain.CurrentDomain.BaseDirectory;
            var paths = new[]
            {
                Path.Combine(exeDir, "StockIDAPI.exe"),
                Path.Combine(configDir, "StockIDAPI.exe"),
                Path.Combine(configDir, "bin", "Release", "net10.0", "win-x64", "publish", "StockIDAPI.exe"),
                Path.Combine(configDir, "bin", "Debug", "net10.0", "StockIDAPI.exe"),
            };

            foreach (var path in paths)
            {
                if (File.Exists(path))
                    return Path.GetFullPath(path);
            }

            // With no candidate present the first one is returned anyway, and StartServiceAsync
            // later throws FileNotFoundException naming it.
            return Path.GetFullPath(paths[0]);
        }

        /// <summary>
        /// Fills the port and database path on the configuration page and hands the parsed object
        /// to LoadCloudConfig. Any parse or I/O failure is logged and leaves the controls as they
        /// were.
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    var json = File.ReadAllText(_configPath);
                    var config = JObject.Parse(json);

                    var url = config["Kestrel"]?["Endpoints"]?["Http"]?["Url"]?.ToString();
                    if (!string.IsNullOrEmpty(url))
                    {
                        var uri = new Uri(url);
                        _currentPort = uri.Port.ToString();
                        PortTextBox.Text = _currentPort;
                        var displayUrl = "http://localhost:" + _currentPort;
                        UrlText.Text = displayUrl;
                        UrlTextConfig.Text = displayUrl;
                    }

                    // Preference order: the configured file if it exists, otherwise an
                    // auto-detected file, otherwise the configured path shown as is so the user
                    // can see and correct it.
                    var dbPath = config["Database"]?["Database"]?.ToString();
                    // Usar auto-detect si la ruta de config no existe
                    if (!string.IsNullOrEmpty(dbPath) && File.Exists(dbPath))
                    {
                        DbPathTextBox.Text = dbPath;
                    }
                    else
                    {
                        var detected = AutoDetectEleventaDb();
                        if (!string.IsNullOrEmpty(detected))
                        {
                            DbPathTextBox.Text = detected;
                            // Only the last folder name is logged; for a file inside C:\App\db the
                            // entry reads db.
                            AddLog("BD detectada: " + Path.GetDirectoryName(detected)?.Split('\\').LastOrDefault());
                        }
                        else if (!string.IsNullOrEmpty(dbPath))
                        {
                            DbPathTextBox.Text = dbPath; // Mostrar aunque no exista
                        }
                    }

                    // Cloud settings are read only when the file exists; without it the cloud page
                    // keeps its XAML defaults.
                    LoadCloudConfig(config);

                    AddLog("Configuración cargada");
                }
                else
                {
                    // Without a configuration file only the database path is guessed; the port
                    // stays at its default of 5000.
                    var detected = AutoDetectEleventaDb();
                    if (!string.IsNullOrEmpty(detected))
                    {
                        DbPathTextBox.Text = detected;
                        AddLog("BD auto-detectada");
                    }
                    AddLog("Usando configuración por defecto");
                }
            }
            catch (Exception ex)
            {
                AddLog("Error config: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first existing file from a fixed list of candidate .fdb locations, checked
        /// in order, or null when none exists.
        /// </summary>
        private string? AutoDetectEleventaDb()
        {
            var candidates = new[]
            {
                @"C:\Program Files (x86)\AbarrotesPDV\db\PDVDATA.FDB",
                @"C:\Program Files\AbarrotesPDV\db\PDVDATA.FDB",
                @"C:\Program Files (x86)\AbarrotesMultiCaja\db\PDVDATA.FDB",
                @"C:\Program Files\AbarrotesMultiCaja\db\PDVDATA.FDB",
                @"C:\Program Files (x86)\AbarrotesPDV\DATOS\ELEVENTA.FDB",
                @"C:\Program Files (x86)\AbarrotesMultiCaja\DATOS\ELEVENTA.FDB",
                @"C:\Program Files\AbarrotesPDV\DATOS\ELEVENTA.FDB",
                @"C:\Program Files\AbarrotesMultiCaja\DATOS\ELEVENTA.FDB",
                @"C:\Eleventa\DATOS\ELEVENTA.FDB",
                @"C:\Eleventa\db\PDVDATA.FDB"
            };
            foreach (var path in candidates)
            {
                if (File.Exists(path)) return path;
            }
            return null;
        }

        /// <summary>
        /// The toggle shows whether the Run key holds this manager's value. A value still stored
        /// under ServiceName is rewritten under StartupValueName with the current executable path
        /// in quotes, and the old value is deleted. Any registry error shows the toggle as off.
        /// </summary>
        private void LoadAutoStartSetting()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(StartupRegistryKey, true);
                var value = key?.GetValue(StartupValueName);
                var oldValue = key?.GetValue(ServiceName);

                // Migrar del nombre viejo al nuevo
                if (oldValue != null && value == null)
                {
                    var currentExePath = Process.GetCurrentProcess().MainModule?.FileName;
                    if (currentExePath != null)
                    {
                        key?.SetValue(StartupValueName, $"\"{currentExePath}\"");
                        key?.DeleteValue(ServiceName, false);
                        AddLogEntry("Migrado inicio automático: API → Manager");
                    }
                    // The toggle is checked even when the executable path was unavailable and the
                    // old value was left in place.
                    AutoStartToggle.IsChecked = true;
                }
                else
                {
                    AutoStartToggle.IsChecked = value != null;
                }
            }
            catch
            {
                AutoStartToggle.IsChecked = false;
            }
        }

        // ========== ESTADO ==========

        private async Task CheckStatusAsync()
        {
            // The service state is checked locally first, and only a running API is asked for
            // health. Any HTTP or JSON failure drops the database, license and cloud indicators to
            // their unknown state.
            var isRunning = IsServiceRunning();

            UpdateServiceButtons(isRunning);
            UpdateApiStatus(isRunning);

            if (isRunning)
            {
                try
                {
                    var health = await _httpClient.GetStringAsync($"http://localhost:{_currentPort}/api/health");
                    var data = JObject.Parse(health);
                    var dbConnected = data["databaseConnected"]?.Value<bool>() ?? false;
                    UpdateDbStatus(dbConnected);

                    // Actualizar estado de licencia
                    var licenseStatus = data["licenseStatus"]?.ToString();
                    // Missing fields default to zero or null, and a null licenseStatus is later
                    // shown as unknown.
                    var licenseDays = data["licenseDaysRemaining"]?.Value<int>() ?? 0;
                    var licenseExpiration = data["licenseExpiration"]?.Value<DateTime>();
                    UpdateLicenseStatus(licenseStatus, licenseDays, licenseExpiration);

                    // Actualizar estado de cloud
                    var cloud = data["cloud"];
                    if (cloud != null)
                    {
                        var cloudEnabled = cloud["enabled"]?.Value<bool>();
                        var cloudConnected = cloud["connected"]?.Value<bool>();
                        var cloudLastSync = cloud["lastSync"]?.ToString();
                        UpdateCloudStatus(cloudEnabled, cloudConnected, cloudLastSync);

                        // Initial sync status
                        var initialSync = cloud["initialSync"];
                        // When enabled is absent it is passed as false, which hides the initial
                        // sync card.
                        UpdateInitialSyncStatus(cloudEnabled ?? false, initialSync);
                    }
                    else
                    {
                        UpdateCloudStatus(false, null, null);
                        UpdateInitialSyncStatus(false, null);
                    }
                }
                catch
                {
                    // Reached when the health call times out, returns an error status or sends
                    // JSON that cannot be read; the API indicator keeps showing running because it
                    // comes from the service check.
                    UpdateDbStatus(null);
                    UpdateLicenseStatus(null, 0, null);
                    UpdateCloudStatus(null, null, null);
                    UpdateInitialSyncStatus(false, null);
                }
            }
            else
            {
                UpdateDbStatus(null);
                UpdateLicenseStatus(null, 0, null);
                UpdateCloudStatus(null, null, null);
                UpdateInitialSyncStatus(false, null);
            }
        }

        /// <summary>
        /// Reading Status throws when no service of that name is installed; the process-name check
        /// then covers the API running as a child or console process.
        /// </summary>
        private bool IsServiceRunning()
        {
            try
            {
                using var sc = new ServiceController(ServiceName);
                return sc.Status == ServiceControllerStatus.Running;
            }
            catch
            {
                // Servicio no existe, verificar si hay proceso de consola
                return Process.GetProcessesByName(ServiceName).Length > 0;
            }
        }

        private void UpdateServiceButtons(bool running)
        {
            // Going through Dispatcher.Invoke lets these updates come from the Exited handler's
            // thread as well as from the UI thread.
            Dispatcher.Invoke(() =>
            {
                StartButton.IsEnabled = !running;
                StopButton.IsEnabled = running;
                RestartButton.IsEnabled = running;
            });
        }

        private void UpdateApiStatus(bool running)
        {
            Dispatcher.Invoke(() =>
            {
                if (running)
                {
                    // Green means running and red means stopped; the sidebar indicator is always
                    // set together with the main one so both agree.
                    ApiStatusIndicator.Fill = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#22C55E")!);
                    ApiStatusText.Text = "En linea";
                    SidebarStatusIndicator.Fill = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#22C55E")!);
                    SidebarStatusText.Text = "En linea";
                }
                else
                {
                    ApiStatusIndicator.Fill = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#EF4444")!);
                    ApiStatusText.Text = "Detenido";
                    SidebarStatusIndicator.Fill = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#EF4444")!);
                    SidebarStatusText.Text = "Detenido";
                }
            });
        }

        private void UpdateDbStatus(bool? connected)
        {
            Dispatcher.Invoke(() =>
            {
                // Tri-state display: true is green, false red, and null grey for unknown or
                // unreachable.
                if (connected == true)
                {
                    DbStatusIndicator.Fill = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#22C55E")!);
                    DbStatusText.Text = "Conectada";
                }
                else if (connected == false)
                {
                    DbStatusIndicator.Fill = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#EF4444")!);
                    DbStatusText.Text = "Error";
                }
                else
                {
                    DbStatusIndicator.Fill = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#94A3B8")!);
                    DbStatusText.Text = "Desconocido";
                }
            });
        }

        private void UpdateLicenseStatus(string? status, int daysRemaining, DateTime? expiration)
        {
            Dispatcher.Invoke(() =>
            {
                string statusText;
                string statusColor;

                // Maps the API's license states to a color and label; any other value, including
                // null, falls to the grey unknown case.
                switch (status)
                {
                    case "active":
                        statusColor = "#22C55E";
                        statusText = "Activa";
                        break;
                    case "expiring_soon":
                        statusColor = "#F59E0B";
                        statusText = "Por expirar";
                        break;
                    case "expired":
                        statusColor = "#EF4444";
                        statusText = "Expirada";
                        break;
                    default:
                        statusColor = "#94A3B8";
                        statusText = "Desconocido";
                        break;
                }

                LicenseStatusIndicator.Fill = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString(statusColor)!);
                LicenseStatusText.Text = statusText;

                if (status != null)
                {
                    LicenseDaysText.Text = daysRemaining.ToString();

                    // The bar fills over a 60-day scale: 30 days gives 0.5 and 290 pixels, 90 days
                    // clamps to the full 580, and a negative count clamps to 0.
                    var progress = Math.Max(0, Math.Min(1, daysRemaining / 60.0));
                    double progressBarWidth = 580; // 600 - 20 padding
                    LicenseProgressBar.Width = progress * progressBarWidth;
                    LicenseProgressBar.Background = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString(statusColor)!);

                    // When the expiration date is missing, the previous expiration text is left on
                    // screen.
                    if (expiration.HasValue)
                    {
                        LicenseExpirationText.Text = $"Expira: {expiration.Value:dd/MM/yyyy}";
                    }
                }
                else
                {
                    // Cleared only when no status arrived, such as when the API is stopped or the
                    // health call failed.
                    LicenseDaysText.Text = "--";
                    LicenseProgressBar.Width = 0;
                    LicenseExpirationText.Text = "";
                }
            });
        }

        // ========== LOG ==========

        private void AddLog(string message)
        {
            AddLogEntry(message);
        }

        /// <summary>
        /// Every log write goes through the dispatcher so process output callbacks can log too.
        /// Once there are 50 entries, each new line drops the oldest, and the whole buffer is
        /// joined again into the text block.
        /// </summary>
        private void AddLogEntry(string message)
        {
            Dispatcher.Invoke(() =>
            {
                var entry = $"[{DateTime.Now:HH:mm:ss}] {message}";
                _logEntries.Add(entry);
                if (_logEntries.Count > 50)
                    _logEntries.RemoveAt(0);

                LogText.Text = string.Join("\n", _logEntries);
                LogScrollViewer.ScrollToBottom();
            });
        }

        /// <summary>
        /// Counts and logs inventory history newer than _lastSyncCheck. Any failure, including a
        /// stopped port or bad JSON, is swallowed, so the next tick simply tries again with the
        /// counters unchanged.
        /// </summary>
        private async Task CheckSyncActivityAsync()
        {
            if (!IsServiceRunning()) return;

            try
            {
                // Only the ten most recent entries are read per tick, so at most ten new entries
                // are counted in each 3-second interval.
                var response = await _httpClient.GetStringAsync($"http://localhost:{_currentPort}/api/inventario/historial?limite=10");
                var historial = JArray.Parse(response);
                // The reset happens before counting, so entries seen after midnight start the new
                // day's total.
                if (_syncCountDay != DateTime.Today)
                {
                    _syncCountDay = DateTime.Today;
                    _syncCountToday = 0;
                }

                foreach (var item in historial)
                {
                    var fecha = item["fecha"]?.Value<DateTime>() ?? DateTime.MinValue;
                    // With the mark at 10:00:00, entries at 10:00:05 and 09:59:00 log once and add
                    // one to the count; entries without a date become MinValue and are never
                    // counted.
                    if (fecha > _lastSyncCheck)
                    {
                        var codigo = item["codigoBarras"]?.ToString() ?? "?";
                        var cantidad = item["cantidad"]?.Value<double>() ?? 0;
                        var tipo = item["tipo"]?.ToString() ?? "Entrada";
                        // Negative quantities already carry their own minus sign, so only zero and
                        // positive values get a plus: 2 shows +2 and -3 shows -3.
                        var signo = cantidad >= 0 ? "+" : "";
                        AddLogEntry($"✓ Sync: {codigo} {signo}{cantidad:F0} ({tipo})");
                        _syncCountToday++;
                    }
                }

                if (historial.Count > 0)
                {
                    // The mark only moves forward, to the newest date in this batch; because the
                    // comparison above is strict, entries dated exactly at the mark are not logged
                    // again.
                    var maxFecha = historial.Max(x => x["fecha"]?.Value<DateTime>() ?? DateTime.MinValue);
                    if (maxFecha > _lastSyncCheck)
                        _lastSyncCheck = maxFecha;
                }

                Dispatcher.Invoke(() =>
                {
                    SyncCountText.Text = $"{_syncCountToday} hoy";
                    SyncCountDisplay.Text = _syncCountToday.ToString();
                });
            }
            catch { }
        }

        // ========== ACCIONES ==========

        private async void Start_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled while the start runs; the finally block rechecks status,
            // which sets every button to match the real state even after an error.
            try
            {
                StartButton.IsEnabled = false;
                AddLog("Iniciando servicio...");
                await StartServiceAsync();
                await Task.Delay(2000);
                await CheckStatusAsync();
                AddLog("Servicio iniciado");
            }
            catch (Exception ex)
            {
                AddLog("Error: " + ex.Message);
                ShowAdminError(ex.Message);
            }
            finally
            {
                await CheckStatusAsync();
            }
        }

        private async void Stop_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as Start_Click: the button is disabled during the stop and the final
            // status check restores the buttons.
            try
            {
                StopButton.IsEnabled = false;
                AddLog("Deteniendo servicio...");
                await StopServiceAsync();
                await Task.Delay(2000);
                await CheckStatusAsync();
                AddLog("Servicio detenido");
            }
            catch (Exception ex)
            {
                AddLog("Error: " + ex.Message);
                ShowAdminError(ex.Message);
            }
            finally
            {
                await CheckStatusAsync();
            }
        }

        private async void Restart_Click(object sender, RoutedEventArgs e)
        {
            // Stops and then starts with two-second pauses in between; an exception from either
            // step skips the rest and shows the administrator hint.
            try
            {
                RestartButton.IsEnabled = false;
                AddLog("Reiniciando servicio...");
                await StopServiceAsync();
                await Task.Delay(2000);
                await StartServiceAsync();
                await Task.Delay(2000);
                await CheckStatusAsync();
                AddLog("Servicio reiniciado");
            }
            catch (Exception ex)
            {
                AddLog("Error: " + ex.Message);
                ShowAdminError(ex.Message);
            }
            finally
            {
                await CheckStatusAsync();
            }
        }

        private void AutoStart_Click(object sender, RoutedEventArgs e)
        {
            // When checked, records this executable in the Run key and asks for elevation to set
            // the service start type to automatic; when unchecked, removes only the manager's
            // value. Registry errors flip the toggle back.
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(StartupRegistryKey, true);
                if (key == null)
                {
                    AddLog("Error: No se pudo acceder al registro");
                    return;
                }

                if (AutoStartToggle.IsChecked == true)
                {
                    var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                    if (exePath != null && File.Exists(exePath))
                    {
                        key.SetValue(StartupValueName, $"\"{exePath}\"");
                        AddLog("Inicio automático activado (Manager + Servicio)");

                        // Configurar servicio para inicio automático (inicia al boot)
                        try
                        {
                            // The runas verb needs UseShellExecute and brings up an elevation
                            // prompt; declining it throws and lands in the inner catch. The wait
                            // is capped at 5 seconds so the UI thread is not held longer.
                            var scProcess = new Process
                            {
                                StartInfo = new ProcessStartInfo
                                {
                                    FileName = "sc.exe",
                                    Arguments = "config StockIDAPI start= auto",
                                    UseShellExecute = true,
                                    WindowStyle = ProcessWindowStyle.Hidden,
                                    Verb = "runas"
                                }
                            };
                            scProcess.Start();
                            scProcess.WaitForExit(5000);
                        }
                        catch
                        {
                            AddLog("Nota: No se pudo configurar el servicio (requiere admin)");
                        }
                    }
                    else
                    {
                        // Without a usable executable path nothing is written to the Run key, so
                        // the toggle is unchecked to match.
                        AutoStartToggle.IsChecked = false;
                        AddLog("Error: Ejecutable del Manager no encontrado");
                    }

                    // Eliminar entrada de registro del servicio (el Manager lo maneja)
                    key.DeleteValue(ServiceName, false);
                }
                else
                {
                    key.DeleteValue(StartupValueName, false);
                    AddLog("Inicio automático desactivado");
                }
            }
            catch (Exception ex)
            {
                AddLog("Error registro: " + ex.Message);
                // Reverts the click: a checked toggle becomes unchecked and an unchecked one
                // becomes checked.
                AutoStartToggle.IsChecked = !AutoStartToggle.IsChecked;
            }
        }

        /// <summary>
        /// Starts the dialog in the folder of the current path if that folder exists, otherwise in
        /// the first existing common install folder. Picking a file only updates the text box;
        /// SaveConfig_Click is what writes it.
        /// </summary>
        private void BrowseDb_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Seleccionar base de datos Eleventa",
                Filter = "Firebird Database (*.fdb)|*.fdb|Todos los archivos (*.*)|*.*",
                DefaultExt = ".fdb",
                CheckFileExists = true
            };

            // Abrir en la carpeta actual si existe, o en carpetas comunes de Eleventa
            var currentPath = DbPathTextBox.Text;
            string? initialDir = null;

            if (!string.IsNullOrEmpty(currentPath))
            {
                var dir = Path.GetDirectoryName(currentPath);
                if (Directory.Exists(dir))
                    initialDir = dir;
            }

            if (string.IsNullOrEmpty(initialDir))
            {
                // Carpetas comunes de Eleventa
                var commonPaths = new[]
                {
                    @"C:\Program Files (x86)\AbarrotesPDV\db",
                    @"C:\Program Files (x86)\AbarrotesMultiCaja\db",
                    @"C:\Program Files (x86)\AbarrotesPDV\DATOS",
                    @"C:\Program Files (x86)\AbarrotesMultiCaja\DATOS",
                    @"C:\Program Files (x86)\AbarrotesPDV",
                    @"C:\Program Files (x86)\AbarrotesMultiCaja"
                };

                foreach (var path in commonPaths)
                {
                    if (Directory.Exists(path))
                    {
                        initialDir = path;
                        break;
                    }
                }
            }

            if (!string.IsNullOrEmpty(initialDir))
            {
                dialog.InitialDirectory = initialDir;
            }

            if (dialog.ShowDialog() == true)
            {
                DbPathTextBox.Text = dialog.FileName;
                AddLog("BD seleccionada: " + Path.GetFileName(dialog.FileName));
            }
        }

        private void ShowAdminError(string message)
        {
            // Every start, stop and restart failure ends here, since controlling an installed
            // service usually needs elevated rights.
            MessageBox.Show(
                $"Error: {message}\n\nSi el servicio está instalado, ejecute este programa como administrador.",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        /// <summary>
        /// Tries the installed service first and waits up to 30 seconds, off the UI thread, for
        /// Running. Only error 1060, service not installed, switches to launching the executable
        /// directly; any other failure, including a wait timeout, goes to the caller.
        /// </summary>
        private async Task StartServiceAsync()
        {
            // Intentar iniciar como servicio Windows primero
            try
            {
                using var sc = new ServiceController(ServiceName);
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    sc.Start();
                    await Task.Run(() => sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)));
                }
            }
            catch (InvalidOperationException ex) when (ex.InnerException is System.ComponentModel.Win32Exception { NativeErrorCode: 1060 })
            {
                // Servicio no existe, iniciar como proceso de consola
                if (File.Exists(_apiExePath))
                {
                    // Primero matar proceso existente si hay uno
                    var existingProcs = Process.GetProcessesByName(ServiceName);
                    // Processes with the API's name are killed first so that only the newly
                    // started one remains under that name; kill errors are ignored.
                    foreach (var proc in existingProcs)
                    {
                        try { proc.Kill(); await Task.Run(() => proc.WaitForExit(3000)); } catch { }
                    }

                    // Output is redirected with no window so each stdout and stderr line can be
                    // copied into the log; EnableRaisingEvents is required for Exited to fire.
                    _apiProcess = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = _apiExePath,
                            WorkingDirectory = Path.GetDirectoryName(_apiExePath),
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true
                        },
                        EnableRaisingEvents = true
                    };

                    // Capturar salida para log
                    _apiProcess.OutputDataReceived += (s, e) =>
                    {
                        if (!string.IsNullOrEmpty(e.Data))
                        {
                            Dispatcher.Invoke(() => AddLogEntry($"API: {e.Data}"));
                        }
                    };
                    _apiProcess.ErrorDataReceived += (s, e) =>
                    {
                        if (!string.IsNullOrEmpty(e.Data))
                        {
                            Dispatcher.Invoke(() => AddLogEntry($"API Error: {e.Data}"));
                        }
                    };
                    // Exited is raised on a thread-pool thread, so the log and status refresh are
                    // sent to the dispatcher, and the refresh is started without being awaited.
                    _apiProcess.Exited += (s, e) =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            AddLogEntry("API: Proceso terminado");
                            _ = CheckStatusAsync();
                        });
                    };

                    _apiProcess.Start();
                    // Asynchronous reading must begin after Start; the data events above are
                    // raised only once these calls are made.
                    _apiProcess.BeginOutputReadLine();
                    _apiProcess.BeginErrorReadLine();
                    AddLogEntry("API iniciada (embebida)");
                }
                else
                {
                    throw new FileNotFoundException($"Ejecutable no encontrado: {_apiExePath}");
                }
            }
        }

        /// <summary>
        /// Stops the service if it is running and returns. Otherwise it kills the tracked child
        /// process tree and then every process with the service name, logging failures instead of
        /// throwing them.
        /// </summary>
        private async Task StopServiceAsync()
        {
            var stoppedAsService = false;

            // Intentar detener como servicio Windows primero
            try
            {
                using var sc = new ServiceController(ServiceName);
                var status = sc.Status;
                if (status == ServiceControllerStatus.Running)
                {
                    sc.Stop();
                    await Task.Run(() => sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)));
                    stoppedAsService = true;
                    AddLogEntry("API detenida (servicio Windows)");
                }
            }
            catch (Exception ex)
            {
                AddLogEntry($"No se pudo detener como servicio: {ex.Message}");
            }

            if (stoppedAsService) return;

            // Detener proceso embebido específico si existe
            var stoppedEmbedded = false;
            if (_apiProcess != null && !_apiProcess.HasExited)
            {
                try
                {
                    _apiProcess.Kill(true); // true = incluir procesos hijos
                    await Task.Run(() => _apiProcess.WaitForExit(5000));
                    AddLogEntry("API detenida (proceso embebido)");
                    stoppedEmbedded = true;
                }
                catch (Exception ex)
                {
                    AddLogEntry($"Error al detener proceso embebido: {ex.Message}");
                }
                // The handle is dropped even when the kill failed, so any later stop relies on the
                // name search below.
                _apiProcess = null;
            }

            // Fallback: buscar y matar cualquier proceso con nombre del servicio
            var processes = Process.GetProcessesByName(ServiceName);
            foreach (var process in processes)
            {
                try
                {
                    process.Kill(true);
                    await Task.Run(() => process.WaitForExit(5000));
                    AddLogEntry($"Proceso {ServiceName} (PID {process.Id}) terminado");
                }
                catch (Exception ex)
                {
                    AddLogEntry($"Error al terminar PID {process.Id}: {ex.Message}");
                }
            }

            // Logged only when there was nothing to stop at all, neither a tracked child nor a
            // process found by name.
            if (processes.Length == 0 && !stoppedEmbedded)
            {
                AddLogEntry("No se encontró ningún proceso StockIDAPI activo");
            }
        }

        private void StartStop_Click(object sender, RoutedEventArgs e) { }

        private async void Refresh_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Manual refresh runs the same check as the 30-second timer, without waiting for the
            // next tick.
            AddLog("Actualizando...");
            await CheckStatusAsync();
        }

        // ========== CONFIGURACIÓN CLOUD ==========

        private void LoadCloudConfig(JObject config)
        {
            // Missing numbers fall back to 300 seconds and a batch of 500. A stored key goes into
            // _cloudSelectedApiKey and is shown masked: a 12-character key shows its first 8
            // characters plus three dots, while keys of 8 characters or fewer are shown whole.
            try
            {
                var cloud = config["Cloud"];
                if (cloud != null)
                {
                    var enabled = cloud["Enabled"]?.Value<bool>() ?? false;
                    CloudEnabledToggle.IsChecked = enabled;

                    CloudUrlTextBox.Text = cloud["CloudUrl"]?.ToString() ?? "";
                    CloudSyncIntervalTextBox.Text = (cloud["SyncIntervalSeconds"]?.Value<int>() ?? 300).ToString();
                    CloudBatchSizeTextBox.Text = (cloud["BatchSize"]?.Value<int>() ?? 500).ToString();

                    var apiKey = cloud["ApiKey"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(apiKey))
                    {
                        _cloudSelectedApiKey = apiKey;
                        var masked = apiKey.Length > 8 ? apiKey.Substring(0, 8) + "..." : apiKey;
                        CloudSucursalApiKeyLabel.Text = "API Key configurada: " + masked;
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog("Error cargando config cloud: " + ex.Message);
            }
        }

        /// <summary>
        /// Validates the URL and credentials, then posts them as JSON to /api/auth/login. On
        /// success it keeps the token in memory, fills the user labels and branch list, and swaps
        /// the login panel for the session panel. The button is restored in finally whatever the
        /// outcome.
        /// </summary>
        private async void CloudLogin_Click(object sender, RoutedEventArgs e)
        {
            // Trailing slashes are trimmed so the appended route always has a single slash between
            // host and path.
            var cloudUrl = CloudUrlTextBox.Text.Trim().TrimEnd('/');
            var email = CloudEmailTextBox.Text.Trim();
            var password = CloudPasswordBox.Password;

            if (string.IsNullOrEmpty(cloudUrl))
            {
                ShowCloudLoginError("Primero ingrese la URL del servidor Cloud");
                return;
            }
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                ShowCloudLoginError("Ingrese email y contraseña");
                return;
            }

            CloudLoginButton.IsEnabled = false;
            CloudLoginButton.Content = "Conectando...";
            HideCloudLoginError();

            try
            {
                // The anonymous object serializes with the property names email and password,
                // taken from the local variables.
                var loginData = new { email, password };
                var json = JsonConvert.SerializeObject(loginData);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{cloudUrl}/api/auth/login", content);
                var responseBody = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // Error bodies may not be JSON; a parse failure falls back to the numeric
                    // status code and reason phrase.
                    try
                    {
                        var err = JsonConvert.DeserializeObject<CloudApiResponse<object>>(responseBody);
                        ShowCloudLoginError(err?.Message ?? $"Error {(int)response.StatusCode}");
                    }
                    catch
                    {
                        ShowCloudLoginError($"Error {(int)response.StatusCode}: {response.ReasonPhrase}");
                    }
                    return;
                }

                var result = JsonConvert.DeserializeObject<CloudApiResponse<CloudAuthResponse>>(responseBody);
                // A 2xx reply can still carry Success false or no data; both are shown as login
                // errors and leave the session panel hidden.
                if (result?.Success != true || result.Data == null)
                {
                    ShowCloudLoginError(result?.Message ?? "Respuesta inesperada del servidor");
                    return;
                }

                var auth = result.Data;
                _cloudToken = auth.Token;

                CloudUserName.Text = auth.Nombre;
                CloudUserEmail.Text = auth.Email;
                // Upper-casing is culture-invariant so the role label does not depend on the
                // user's regional settings.
                CloudUserRole.Text = auth.Rol.ToUpperInvariant();

                CloudSucursalCombo.ItemsSource = auth.Sucursales;

                // Auto-seleccionar la sucursal que ya tiene la API Key configurada
                if (auth.Sucursales.Count > 0)
                {
                    // Setting SelectedIndex raises CloudSucursal_Changed, which overwrites
                    // _cloudSelectedApiKey. When no branch matches the stored key, index 0 is
                    // chosen and its key replaces the stored one.
                    var currentKey = _cloudSelectedApiKey;
                    var idx = auth.Sucursales.FindIndex(s => !string.IsNullOrEmpty(s.ApiKey) && s.ApiKey == currentKey);
                    CloudSucursalCombo.SelectedIndex = idx >= 0 ? idx : 0;
                }

                CloudLoginPanel.Visibility = Visibility.Collapsed;
                CloudSessionPanel.Visibility = Visibility.Visible;

                AddLog("Cloud: sesion iniciada como " + auth.Email);
            }
            catch (HttpRequestException httpEx)
            {
                ShowCloudLoginError("No se pudo conectar al servidor: " + httpEx.Message);
            }
            catch (TaskCanceledException)
            {
                ShowCloudLoginError("Tiempo de espera agotado. Verifique la URL del servidor.");
            }
            catch (Exception ex)
            {
                ShowCloudLoginError("Error: " + ex.Message);
            }
            finally
            {
                CloudLoginButton.IsEnabled = true;
                CloudLoginButton.Content = "Iniciar Sesion";
            }
        }

        private void CloudLogout_Click(object sender, RoutedEventArgs e)
        {
            // The token and branch list are cleared but _cloudSelectedApiKey is kept, so a later
            // save still writes the last selected key.
            _cloudToken = null;
            CloudPasswordBox.Password = "";
            CloudSucursalCombo.ItemsSource = null;
            CloudSucursalApiKeyLabel.Text = "";

            CloudSessionPanel.Visibility = Visibility.Collapsed;
            CloudLoginPanel.Visibility = Visibility.Visible;

            AddLog("Cloud: sesion cerrada");
        }

        private void CloudSucursal_Changed(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as after the list is cleared, changes nothing. An empty
            // ApiKey clears _cloudSelectedApiKey, which makes SaveCloudConfig_Click refuse to save
            // while cloud is enabled; non-empty keys use the same 8-character masking as
            // LoadCloudConfig.
            if (CloudSucursalCombo.SelectedItem is CloudSucursalInfo selected)
            {
                if (!string.IsNullOrEmpty(selected.ApiKey))
                {
                    _cloudSelectedApiKey = selected.ApiKey;
                    var masked = selected.ApiKey.Length > 8
                        ? selected.ApiKey.Substring(0, 8) + "..."
                        : selected.ApiKey;
                    CloudSucursalApiKeyLabel.Text = "API Key: " + masked;
                }
                else
                {
                    _cloudSelectedApiKey = null;
                    CloudSucursalApiKeyLabel.Text = "Sin permisos para ver la API Key (rol insuficiente)";
                }
            }
        }

        private async void CloudNewSucursal_Click(object sender, RoutedEventArgs e)
        {
            var cloudUrl = CloudUrlTextBox.Text.Trim().TrimEnd('/');
            // Needs a token from CloudLogin_Click; the name prompt, POST with the bearer token and
            // list refresh below all depend on it.
            if (string.IsNullOrEmpty(_cloudToken) || string.IsNullOrEmpty(cloudUrl))
            {
                MessageBox.Show("Debe iniciar sesion primero", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Dialog de nombre
            var dialog = new Window
            {
                Title = "Nueva Sucursal",
                Width = 400,
                Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#1E293B")!)
            };

            var panel = new StackPanel { Margin = new Thickness(20) };
            var label = new TextBlock
            {
                Text = "Nombre de la sucursal:",
                Foreground = new WpfSolidColorBrush(System.Windows.Media.Colors.White),
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 8)
            };
            var nombreBox = new TextBox
            {
                FontSize = 13,
                Padding = new Thickness(8, 6, 8, 6),
                Background = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#334155")!),
                Foreground = new WpfSolidColorBrush(System.Windows.Media.Colors.White),
                BorderThickness = new Thickness(0),
                CaretBrush = new WpfSolidColorBrush(System.Windows.Media.Colors.White)
            };
            var createBtn = new Button
            {
                Content = "Crear",
                Margin = new Thickness(0, 16, 0, 0),
                Padding = new Thickness(20, 10, 20, 10),
                Background = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#22C55E")!),
                Foreground = new WpfSolidColorBrush(System.Windows.Media.Colors.White),
                FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            // Only the Crear button sets DialogResult to true; closing the dialog any other way
            // makes ShowDialog return false and ends the method.
            createBtn.Click += (s2, e2) => { dialog.DialogResult = true; dialog.Close(); };

            panel.Children.Add(label);
            panel.Children.Add(nombreBox);
            panel.Children.Add(createBtn);
            dialog.Content = panel;
            nombreBox.Focus();

            if (dialog.ShowDialog() != true) return;

            var nombre = nombreBox.Text.Trim();
            if (string.IsNullOrEmpty(nombre))
            {
                MessageBox.Show("El nombre no puede estar vacio", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The body carries a single nombre property, already trimmed and checked as
                // non-empty.
                var bodyJson = JsonConvert.SerializeObject(new { nombre });
                var request = new HttpRequestMessage(HttpMethod.Post, $"{cloudUrl}/api/sucursales")
                {
                    Content = new StringContent(bodyJson, System.Text.Encoding.UTF8, "application/json")
                };
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _cloudToken);

                var response = await _httpClient.SendAsync(request);
                var responseBody = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    try
                    {
                        var err = JsonConvert.DeserializeObject<CloudApiResponse<object>>(responseBody);
                        MessageBox.Show(err?.Message ?? $"Error {(int)response.StatusCode}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    catch
                    {
                        MessageBox.Show($"Error {(int)response.StatusCode}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    return;
                }

                var result = JsonConvert.DeserializeObject<CloudApiResponse<CloudSucursalResponse>>(responseBody);
                if (result?.Success == true && result.Data != null)
                {
                    // Refresh the combo and select the new branch
                    await RefreshCloudSucursalesAsync(cloudUrl);

                    // Select the new sucursal
                    var combo = CloudSucursalCombo.ItemsSource as List<CloudSucursalInfo>;
                    if (combo != null)
                    {
                        var idx = combo.FindIndex(s => s.Id == result.Data.Id);
                        if (idx >= 0)
                            CloudSucursalCombo.SelectedIndex = idx;
                    }

                    AddLog("Cloud: sucursal '" + nombre + "' creada");
                    MessageBox.Show(
                        "Sucursal '" + nombre + "' creada exitosamente.",
                        "Sucursal Creada",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(result?.Message ?? "Error al crear sucursal", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al crear sucursal: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Non-success responses and unsuccessful payloads leave the current list untouched; only
        /// exceptions are logged. Callers are expected to hold a token, as CloudNewSucursal_Click
        /// checks before calling.
        /// </summary>
        private async Task RefreshCloudSucursalesAsync(string cloudUrl)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, $"{cloudUrl}/api/sucursales");
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _cloudToken!);
                var response = await _httpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<CloudApiResponse<List<CloudSucursalInfo>>>(body);
                    if (result?.Success == true && result.Data != null)
                    {
                        CloudSucursalCombo.ItemsSource = result.Data;
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog("Error refrescando sucursales: " + ex.Message);
            }
        }

        /// <summary>
        /// Errors for the login form are shown inline on the page instead of in a message box.
        /// </summary>
        private void ShowCloudLoginError(string message)
        {
            CloudLoginError.Text = message;
            CloudLoginError.Visibility = Visibility.Visible;
        }

        private void HideCloudLoginError()
        {
            CloudLoginError.Visibility = Visibility.Collapsed;
        }

        private void UpdateCloudStatus(bool? enabled, bool? connected, string? lastSync)
        {
            Dispatcher.Invoke(() =>
            {
                // Any enabled value other than true, including null when the API is down, shows
                // Deshabilitado.
                if (enabled != true)
                {
                    CloudStatusIndicator.Fill = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#94A3B8")!);
                    CloudStatusText.Text = "Deshabilitado";
                    CloudLastSyncText.Text = "";
                }
                else if (connected == true)
                {
                    CloudStatusIndicator.Fill = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#22C55E")!);
                    CloudStatusText.Text = "Conectado";
                    CloudLastSyncText.Text = !string.IsNullOrEmpty(lastSync) ? $"Ultima sync: {lastSync}" : "";
                }
                else
                {
                    CloudStatusIndicator.Fill = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#EF4444")!);
                    CloudStatusText.Text = "Desconectado";
                    CloudLastSyncText.Text = "";
                }
            });
        }

        private void UpdateInitialSyncStatus(bool cloudEnabled, JToken? initialSync)
        {
            Dispatcher.Invoke(() =>
            {
                // The card is hidden unless cloud is enabled and the health data has an
                // initialSync object. Completed shows a full bar; any products or sales sent means
                // in progress; neither means pending, and both of those use an indeterminate bar.
                if (!cloudEnabled || initialSync == null)
                {
                    InitialSyncCard.Visibility = Visibility.Collapsed;
                    return;
                }

                var completed = initialSync["completed"]?.Value<bool>() ?? false;
                var productsSent = initialSync["productsSent"]?.Value<int>() ?? 0;
                var salesSent = initialSync["salesSent"]?.Value<int>() ?? 0;

                if (completed)
                {
                    InitialSyncCard.Visibility = Visibility.Visible;
                    InitialSyncStatusText.Text = "Completada";
                    InitialSyncStatusText.Foreground = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#22C55E")!);
                    // N0 formatting adds the culture's group separators, so 12345 shows as 12,345
                    // in an English culture.
                    InitialSyncProductsText.Text = $"{productsSent:N0}";
                    InitialSyncSalesText.Text = $"{salesSent:N0}";
                    InitialSyncProgress.IsIndeterminate = false;
                    InitialSyncProgress.Value = 100;
                }
                else if (productsSent > 0 || salesSent > 0)
                {
                    InitialSyncCard.Visibility = Visibility.Visible;
                    InitialSyncStatusText.Text = "En progreso...";
                    InitialSyncStatusText.Foreground = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#F59E0B")!);
                    InitialSyncProductsText.Text = $"{productsSent:N0}";
                    InitialSyncSalesText.Text = $"{salesSent:N0}";
                    InitialSyncProgress.IsIndeterminate = true;
                }
                else
                {
                    InitialSyncCard.Visibility = Visibility.Visible;
                    InitialSyncStatusText.Text = "Pendiente";
                    InitialSyncStatusText.Foreground = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#94A3B8")!);
                    InitialSyncProductsText.Text = "0";
                    InitialSyncSalesText.Text = "0";
                    InitialSyncProgress.IsIndeterminate = true;
                }
            });
        }

        private void CloudEnabled_Click(object sender, RoutedEventArgs e)
        {
            // Actualizar estado visual - se aplicara al guardar y reiniciar
        }

        /// <summary>
        /// Validates the fields, then rewrites only the Cloud section of the existing configuration
        /// file. Other sections survive because the whole JSON is read, edited and written back.
        /// URL and key are required only when cloud is enabled, while the interval and batch limits
        /// always apply.
        /// </summary>
        private void SaveCloudConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var cloudUrl = CloudUrlTextBox.Text.Trim();
                var apiKey = _cloudSelectedApiKey ?? "";

                if (CloudEnabledToggle.IsChecked == true)
                {
                    if (string.IsNullOrEmpty(cloudUrl))
                    {
                        MessageBox.Show("Debe especificar la URL del servidor Cloud", "Error",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    if (string.IsNullOrEmpty(apiKey))
                    {
                        MessageBox.Show("Debe iniciar sesion y seleccionar una sucursal para obtener la API Key", "Error",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                // Minimums are 30 seconds and 10 items; 29 or non-numeric text is rejected before
                // anything is written.
                if (!int.TryParse(CloudSyncIntervalTextBox.Text, out int syncInterval) || syncInterval < 30)
                {
                    MessageBox.Show("Intervalo de sincronización inválido (mínimo 30 segundos)", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!int.TryParse(CloudBatchSizeTextBox.Text, out int batchSize) || batchSize < 10)
                {
                    MessageBox.Show("Tamaño de lote inválido (mínimo 10)", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The file is never created here; when it is missing, the user is shown the
                // expected path instead.
                if (File.Exists(_configPath))
                {
                    var json = File.ReadAllText(_configPath);
                    var config = JObject.Parse(json);

                    if (config["Cloud"] == null)
                    {
                        config["Cloud"] = new JObject();
                    }

                    // An indeterminate toggle state is stored as false.
                    config["Cloud"]["Enabled"] = CloudEnabledToggle.IsChecked ?? false;
                    config["Cloud"]["CloudUrl"] = cloudUrl;
                    config["Cloud"]["ApiKey"] = apiKey;
                    config["Cloud"]["SyncIntervalSeconds"] = syncInterval;
                    config["Cloud"]["BatchSize"] = batchSize;

                    File.WriteAllText(_configPath, config.ToString(Newtonsoft.Json.Formatting.Indented));

                    AddLog("Configuración Cloud guardada");
                    MessageBox.Show(
                        "Configuración Cloud guardada.\nReinicie el servicio para aplicar los cambios.",
                        "Guardado",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"Archivo no encontrado:\n{_configPath}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                AddLog("Error: " + ex.Message);
                MessageBox.Show($"Error al guardar:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Validates the port range and database path, then writes the Kestrel HTTP URL and the
        /// database path into the existing file, creating any missing nested objects along the way.
        /// </summary>
        private void SaveConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!int.TryParse(PortTextBox.Text, out int port) || port < 1 || port > 65535)
                {
                    MessageBox.Show("Puerto inválido (1-65535)", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var dbPath = DbPathTextBox.Text.Trim();
                if (string.IsNullOrEmpty(dbPath))
                {
                    MessageBox.Show("Debe especificar la ruta de la base de datos", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A database path that does not exist is saved only after the user answers Yes.
                if (!File.Exists(dbPath))
                {
                    var result = MessageBox.Show(
                        $"El archivo no existe:\n{dbPath}\n\n¿Desea guardar de todas formas?",
                        "Advertencia",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (result != MessageBoxResult.Yes)
                        return;
                }

                if (File.Exists(_configPath))
                {
                    var json = File.ReadAllText(_configPath);
                    var config = JObject.Parse(json);

                    if (config["Kestrel"] == null)
                    {
                        config["Kestrel"] = new JObject();
                    }
                    if (config["Kestrel"]["Endpoints"] == null)
                    {
                        config["Kestrel"]["Endpoints"] = new JObject();
                    }
                    if (config["Kestrel"]["Endpoints"]["Http"] == null)
                    {
                        config["Kestrel"]["Endpoints"]["Http"] = new JObject();
                    }

                    // Binds all interfaces on the chosen port; LoadConfiguration reads back only
                    // the port, so the displayed URL stays localhost.
                    config["Kestrel"]["Endpoints"]["Http"]["Url"] = $"http://0.0.0.0:{port}";

                    if (config["Database"] == null)
                    {
                        config["Database"] = new JObject();
                    }
                    config["Database"]["Database"] = dbPath;

                    File.WriteAllText(_configPath, config.ToString(Newtonsoft.Json.Formatting.Indented));

                    // Switching now makes health and history polls target the new port before the
                    // API has been restarted on it; until then those polls fail and database,
                    // license and cloud show as unknown.
                    _currentPort = port.ToString();

                    AddLog("Configuración guardada");
                    MessageBox.Show(
                        "Configuración guardada.\nReinicie el servicio para aplicar los cambios.",
                        "Guardado",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"Archivo no encontrado:\n{_configPath}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                AddLog("Error: " + ex.Message);
                MessageBox.Show($"Error al guardar:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UrlText_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Opens whatever URL the label currently shows, which follows the port text box even
            // before it is saved.
            OpenUrl(UrlText.Text);
        }

        private void OpenSwagger_Click(object sender, RoutedEventArgs e)
        {
            // Uses the saved port, not the text box, so it opens the API's root on the port the
            // polls also use.
            OpenUrl($"http://localhost:{_currentPort}");
        }

        private void OpenUrl(string url)
        {
            try
            {
                // Shell execution hands the URL to the system's default handler, normally the
                // browser; failures are only logged.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AddLog("Error al abrir: " + ex.Message);
            }
        }
    }
}
