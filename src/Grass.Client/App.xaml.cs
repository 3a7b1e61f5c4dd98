/*
 * Starts, runs and shuts down the desktop sync client as a single-instance tray application, and
 * holds the handlers that connect its parts. Startup runs in a fixed order: install or update and
 * relaunch, sign in, prepare directories, keys and database, start the gRPC server, map a UPnP
 * port, start the sync engine, connect to the bootstrap hub, then wire backup, rebalance and shard
 * cleanup. Most state lives in static AppServices properties, so later steps depend on earlier
 * ones having set them, and several steps return early when a property is still null. Timers and
 * fire-and-forget tasks then drive heartbeats, NAT traversal, capacity checks, update checks and
 * tray updates until OnExit tears everything down in roughly reverse order.
 */
using System.Diagnostics;
using System.IO;
using Grass.Client.Platform;
using Grass.Client.Services;
using Grass.Client.Views;
using Grass.Core.Backup;
using Grass.Core.Crypto;
using Grass.Core.Interfaces;
using Grass.Core.Models;
using Grass.Core.Net;
using Grass.Data;
using Grass.Data.Managers;
using Grass.Bootstrap;
using Grass.Shared.DTOs;
using Grass.SyncEngine;
using Grass.Transport.Hosting;
using Grass.Transport.Security;
using Grass.Transport.Services;
using H.NotifyIcon;

namespace Grass.Client;

public partial class App : Application
{
    /// <summary>
    /// Used as both the initial delay and the repeat period of the background update timer, so the
    /// first background check runs ten minutes after startup and not at launch.
    /// </summary>
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Peers this node has already hole-punched toward. Membership stops a second punch to the same
    /// peer, makes the heartbeat set PeerTlsCredentials.SkipPortBound while pinging that peer, and
    /// makes ReportTelemetry report hole-punch reachability. An entry is removed only when the
    /// bootstrap hub reports the peer disconnected.
    /// </summary>
    private static readonly HashSet<string> _punchedPeers = new();

    /// <summary>
    /// One open punch socket per peer ID, kept alive so the NAT mapping it created stays open. A
    /// new punch to the same peer disposes the previous socket, a peer disconnect removes and
    /// disposes its socket, and OnExit disposes all of them.
    /// </summary>
    private static readonly Dictionary<string, System.Net.Sockets.Socket> _punchKeepAlive = new();

    /// <summary>
    /// Primary log under the per-user local application data folder. Its directory is created on
    /// demand by Log.
    /// </summary>
    private static readonly string _logPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Grass", "startup.log");

    /// <summary>
    /// Secondary log beside the executable. The constructor and OnStartup overwrite it before Log
    /// runs, and every write to it is wrapped in its own try so a read-only install folder never
    /// stops the primary log.
    /// </summary>
    private static readonly string _localLogPath = Path.Combine(AppContext.BaseDirectory, "grass.log");

    /// <summary>
    /// Holds the single-instance mutex for the life of the process. It is released and set to null
    /// before any relaunch, so the new process can take it, and OnExit releases it again only if it
    /// is still set.
    /// </summary>
    private static Mutex? _mutex;

    /// <summary>
    /// Set only once startup reaches its last stage, so the status and progress handlers check it
    /// for null before touching the icon.
    /// </summary>
    private TaskbarIcon? _trayIcon;
    /// <summary>
    /// Each timer is kept in a field so it stays referenced while it runs and so OnExit can dispose
    /// it. Most are created in StartBootstrapAsync through the current App instance, because that
    /// method is static.
    /// </summary>
    private System.Threading.Timer? _heartbeatTimer;
    private System.Threading.Timer? _serverHeartbeatTimer;
    private System.Threading.Timer? _upnpRenewalTimer;
    private System.Threading.Timer? _updateCheckTimer;
    private System.Threading.Timer? _capacityCheckTimer;

    /// <summary>
    /// Writes a single marker line to the local log, replacing any earlier content, so the time
    /// between process start and OnStartup can be measured. Failures are ignored because no UI
    /// exists yet.
    /// </summary>
    public App()
    {
        try { File.WriteAllText(_localLogPath, $"[{DateTime.Now:HH:mm:ss.fff}] [DEBUG] App constructor entered\n"); }
        catch { }
    }

    /// <summary>
    /// Log a message only when AppMode is Debug.
    /// </summary>
    internal static void LogVerbose(string message)
    {
        // The mode is read on every call, so verbose logging follows any change of
        // AppServices.Mode at once.
        if (AppServices.Mode == AppMode.Debug)
            Log(message);
    }

    /// <summary>
    /// Appends one timestamped line to both log files and never throws. The first call in the
    /// process truncates both files, so each run starts a fresh log, and every later call appends.
    /// </summary>
    internal static void Log(string message)
    {
        // The timestamp has millisecond precision, for example [14:03:07.125] followed by the
        // message, which makes it possible to order lines written by timers and background tasks.
        var line = $"[{DateTime.Now:HH:mm:ss.fff}] {message}";
        try
        {
            // The null-forgiving operator relies on _logPath always having a parent folder, which
            // holds because it is built by combining a folder path with two further segments.
            var dir = Path.GetDirectoryName(_logPath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // _logCleared is static and set only after the first write succeeds. If the primary
            // write throws, the flag stays false and the next call tries the truncating write
            // again.
            if (!_logCleared)
            {
                File.WriteAllText(_logPath, line + Environment.NewLine);
                // This truncation also discards the marker lines that the constructor and
                // OnStartup wrote, so the local log keeps only lines from Log onward.
                try { File.WriteAllText(_localLogPath, line + Environment.NewLine); } catch { }
                _logCleared = true;
            }
            else
            {
                // Appends reopen the file on each call. The outer catch swallows any failure, so
                // lines can be lost but logging never breaks the caller.
                File.AppendAllText(_logPath, line + Environment.NewLine);
                try { File.AppendAllText(_localLogPath, line + Environment.NewLine); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Shared by all Log calls in the process and never reset, so truncation happens once per run.
    /// </summary>
    private static bool _logCleared;

    /// <summary>
    /// Runs the whole startup sequence as async void. Any exception that escapes a step reaches the
    /// catch at the end, which shows the error and shuts down. Each early return follows a Shutdown
    /// call, either because another instance is running, the app relaunched itself from a new
    /// location or version, or sign-in was cancelled.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Write to local app dir early for timing diagnosis (this is separate from Log())
        try { File.WriteAllText(_localLogPath, $"[{DateTime.Now:HH:mm:ss.fff}] [DEBUG] App.OnStartup entered\n"); }
        catch (Exception ex) { GrassDialog.Show($"Cannot write debug log:\n{_localLogPath}\n{ex.Message}", "Grass Debug"); }

        // Marking dispatcher exceptions as handled keeps the UI thread and the tray app running
        // after an error in a handler. The error is only written to the log.
        DispatcherUnhandledException += (_, args) =>
        {
            Log($"[UNHANDLED] {args.Exception}");
            args.Handled = true;
        };
        // Domain-level exceptions cannot be marked as handled here, so this handler only logs them
        // before the runtime acts on them.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Log($"[DOMAIN UNHANDLED] {args.ExceptionObject}");
        };
        // SetObserved stops unobserved exceptions from the many fire-and-forget Task.Run calls
        // from escalating, and the exception is logged first.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log($"[TASK UNHANDLED] {args.Exception}");
            args.SetObserved();
        };

        try
        {
            // Ensure single instance
            Log("[Startup] Checking single instance...");
            // The initiallyOwned argument makes this process the owner when the named mutex is
            // new. createdNew is false when another process already created it, which is treated
            // as a running instance.
            _mutex = new Mutex(true, "GrassFileSync_SingleInstance", out var createdNew);
            if (!createdNew)
            {
                // The handle is disposed without ReleaseMutex because this process never owned it,
                // and clearing the field stops OnExit from trying to release it.
                _mutex.Dispose();
                _mutex = null;
                GrassDialog.Show("Grass is already running.", "Grass");
                Shutdown();
                return;
            }
            LogVerbose("[Startup] Single instance OK.");

            // The base call comes after the single-instance check, so a second instance shuts down
            // before any base startup behaviour runs.
            base.OnStartup(e);

            // Create directory structure
            Log("[Startup] Ensuring shared directories...");
            // Shared directories are created before the install and update checks, which may
            // depend on them.
            GrassPaths.EnsureSharedDirectories();
            LogVerbose("[Startup] Shared directories OK.");

            // Check if we should install to local programs before updating
            Log("[Startup] Checking install location...");
            var appVersionForInstall = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
            // A non-null return means the app was copied to an install location and must run from
            // there. This process then gives up the mutex, starts the installed copy and exits.
            var installedPath = UpdateService.InstallSelf(
                appVersionForInstall, Log);
            if (installedPath != null)
            {
                Log($"[Startup] Installed — launching from {installedPath}");
                // The mutex is released before Process.Start so that the new process finds it free
                // and does not report an already running instance.
                _mutex?.ReleaseMutex(); _mutex?.Dispose(); _mutex = null;
                Process.Start(new ProcessStartInfo { FileName = installedPath, UseShellExecute = true });
                Shutdown();
                return;
            }
            LogVerbose("[Startup] Install location OK.");

            // Check for updates before proceeding
            Log("[Startup] Checking for updates...");
            var appVersion = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
            // The API client is used before sign-in, so the update check cannot require an
            // authenticated user.
            var updateService = new UpdateService(AppServices.Api, appVersion, Log);
            // Old versions are cleaned up before checking for a new one.
            updateService.CleanupOldVersions();
            // A non-null result is the path of an updated executable that is already in place, and
            // it is launched the same way as the installed copy above.
            var updatedExe = await updateService.CheckAndApplyAsync();
            if (updatedExe != null)
            {
                Log($"[Startup] Update applied — launching {updatedExe}");
                _mutex?.ReleaseMutex(); _mutex?.Dispose(); _mutex = null;
                Process.Start(new ProcessStartInfo { FileName = updatedExe, UseShellExecute = true });
                Shutdown();
                return;
            }
            LogVerbose("[Startup] Update check complete (no update or disabled).");

            // Try to load saved auth, or show login
            Log("[Startup] Checking saved auth...");
            // Saved credentials skip the login window. Otherwise the dialog is modal and only a
            // true result counts as signed in, so a closed or cancelled window shuts the app down.
            if (!AppServices.Auth.TryLoadSaved())
            {
                Log("[Startup] No saved auth, showing login window...");
                var authWindow = new AuthWindow(AppServices.Api, AppServices.Auth);
                var result = authWindow.ShowDialog();
                if (result != true)
                {
                    Log("[Startup] Auth cancelled, shutting down.");
                    Shutdown();
                    return;
                }
            }

            Log("[Startup] Authenticated.");
            LogVerbose($"[Startup] Auth complete — UserId={AppServices.UserId}");

            // Refresh the JWT if it's expired or expiring soon
            if (AppServices.AuthToken != null)
                AppServices.Api.SetAuthToken(AppServices.AuthToken);
            // The auth service is attached whether or not a token was loaded, so the API client
            // can refresh or use credentials later. A failed refresh is not fatal, because per the
            // log message the refresh is retried when a request returns 401.
            AppServices.Api.SetAuthService(AppServices.Auth);
            Log("[Startup] Refreshing auth token...");
            if (await AppServices.Api.TryRefreshTokenAsync())
                Log("[Startup] Token refreshed.");
            else
                Log("[Startup] Token refresh failed — will retry on 401.");

            // Set user context for data directories
            var displayName = $"{AppServices.Auth.FirstName} {AppServices.Auth.LastName}".Trim();
            // FirstName and LastName are joined and trimmed, so when both are empty the string is
            // blank and the email is used, and when the email is also null the name is User.
            if (string.IsNullOrEmpty(displayName))
                displayName = AppServices.UserEmail ?? "User";
            // The user context must be set before migration and before EnsureUserDirectories,
            // because per-user paths such as the keys, database and sync folders are resolved
            // after it.
            GrassPaths.SetUserContext(AppServices.UserEmail, displayName);
            Log($"[Startup] User context: {displayName} ({AppServices.UserEmail})");

            // Migrate existing user data if needed
            GrassPaths.MigrateIfNeeded();

            // Ensure per-user directories exist
            Log("[Startup] Ensuring user directories...");
            GrassPaths.EnsureUserDirectories();
            LogVerbose("[Startup] User directories OK.");

            // Register auto-start
            Log("[Startup] Registering auto-start...");
            // Auto-start, firewall and cloud provider registration all run on every launch, not
            // only the first.
            AutoStart.Register();
            LogVerbose("[Startup] Auto-start OK.");

            // Ensure firewall rule
            Log("[Startup] Ensuring firewall rule...");
            // The firewall step receives Log so that its own progress goes to the startup log.
            FirewallRule.EnsureRule(Log);
            LogVerbose("[Startup] Firewall rule OK.");

            // Register as cloud sync provider
            Log("[Startup] Registering cloud sync provider...");
            // The provider is registered for the Grass root, which contains the sync folder. The
            // user is told to move files out of the root itself into that folder.
            await CloudSyncRegistration.RegisterAsync(GrassPaths.GrassRoot);
            Log("[Startup] Cloud sync provider OK.");

            // Initialize database + key manager
            Log("[Startup] Initializing core services...");
            // Sets AppServices.Identity and AppServices.Database. Every later step that checks
            // these for null is skipped if this step failed, although a failure here normally
            // throws into the fatal catch.
            await InitializeCoreServicesAsync();

            // Wire diagnostic logging on database managers only in Debug mode
            if (AppServices.Mode == AppMode.Debug) AppServices.Database.Log = msg => LogVerbose(msg);

            // In Debug mode the database log is routed through LogVerbose, which checks the mode
            // again on every call.
            Log("[Startup] Core services initialized.");

            // Start shard store
            AppServices.ShardStore = new Grass.Core.Backup.ShardStore(GrassPaths.ShardsDir);
            // The shard store must exist before the gRPC server is built, because the server
            // receives it as a constructor argument.
            LogVerbose("[Startup] Shard store initialized.");

            // Check for stray files in root — warn user if any files got past the gate
            CheckStrayFiles();

            // Watch Grass root for stray files added while Grass is running
            StartRootFileWatcher();
            // The stray file check and the root watcher both catch their own errors, so a problem
            // with the root folder never stops startup.
            LogVerbose("[Startup] Root watcher: DONE. Calling FetchStunServersAsync...");

            // Fetch STUN servers from API
            Log("[Startup] Fetching STUN servers...");
            // STUN servers are cached before the gRPC server and bootstrap start, because
            // candidate gathering and NAT detection read only the cached list.
            await FetchStunServersAsync();
            LogVerbose("[Startup] FetchStunServersAsync: DONE. Calling StartGrpcServerAsync...");

            // Start gRPC server
            Log("[Startup] Starting gRPC server...");
            // Afterwards the port is read from the server's BoundPort and not from configuration,
            // which is why UPnP mapping and candidate gathering come after this call. A start
            // failure is rethrown and ends startup through the fatal catch.
            await StartGrpcServerAsync();

            // After gRPC binds, capture actual port and start UPnP
            AppServices.GrpcPort = AppServices.GrpcServer?.BoundPort ?? 0;
            Log($"[Startup] gRPC server bound to port {AppServices.GrpcPort}");

            // UPnP failure is only logged, and UpnpActive stays false, which later makes peer
            // discovery fall back to hole-punching.
            await TryUpnpMappingAsync();
            LogVerbose("[Startup] UPnP: DONE. Calling StartSyncEngineAsync...");

            // Start sync engine (must be before bootstrap — peers need SyncService registered)
            Log("[Startup] Starting sync engine...");
            // The sync engine must be running before bootstrap, because bootstrap events such as
            // SyncRequested and ReadyForConnect call into AppServices.SyncEngine right away.
            await StartSyncEngineAsync();
            LogVerbose("[Startup] StartSyncEngineAsync: DONE. Calling StartBootstrapAsync...");

            // Start bootstrap (SignalR + peer discovery) — AFTER sync engine so sync requests can be handled
            Log("[Startup] Starting bootstrap...");
            // Bootstrap creates AppServices.PeerConnection, which the backup coordinator needs. If
            // bootstrap is skipped for lack of identity or auth, the coordinator is not created
            // either.
            await StartBootstrapAsync();
            LogVerbose("[Startup] StartBootstrapAsync: DONE. Calling InitializeBackupCoordinatorAsync...");

            // Initialize backup coordinator
            Log("[Startup] Initializing backup coordinator...");
            // Creates the backup coordinator and rebalance service, wires shard cleanup and
            // reconciles the local shard table with the server.
            await InitializeBackupCoordinatorAsync();
            LogVerbose("[Startup] Backup coordinator: DONE. Applying saved capacity...");

            // Apply saved storage capacity (set via Settings window)
            await ApplySavedCapacityAsync();
            // Saved capacity is applied after the gRPC server exists, because it sets
            // OfferedCapacityBytes on that server's sync service.
            LogVerbose("[Startup] Saved capacity: DONE.");

            // Run shard integrity scan in background — check all stored shards exist on disk
            _ = Task.Run(RunShardIntegrityScanAsync);

            // Detect NAT type in background (after startup, non-blocking)
            _ = Task.Run(DetectNatTypeAsync);
            // The integrity scan and NAT detection run on thread-pool threads. Startup does not
            // wait for them, so the tray icon appears before they finish.
            LogVerbose("[Startup] NAT detection: DONE.");

            // Create tray icon
            Log("[Startup] Creating tray icon...");
            // The icon is declared as an application resource, and the cast relies on that
            // resource being a TaskbarIcon.
            _trayIcon = (TaskbarIcon)FindResource("GrassTrayIcon");
            // Green is the idle colour. OnSyncStatusChanged later switches between blue, yellow
            // and green.
            _trayIcon.Icon = TrayIconHelper.CreateTrayIcon("green");
            // The tooltip shows the number of connected peers at this moment. Discovery and
            // disconnect events refresh it later.
            _trayIcon.ToolTipText = GetIdleTooltip();
            // An icon declared as a resource is never loaded into a visual tree, so it is created here.
            _trayIcon.ForceCreate(enablesEfficiencyMode: false);

            // Check for updates periodically (every 10 minutes)
            _updateCheckTimer = new System.Threading.Timer(
                async _ => await CheckForUpdateInBackgroundAsync(),
                null, UpdateCheckInterval, UpdateCheckInterval);

            // The update timer created just above first fires after the full interval, so startup
            // itself never relaunches the app through it.
            Log("[Startup] Ready.");
        }
        catch (Exception ex)
        {
            // Any exception from a step that does not catch its own errors ends here. The message
            // and stack trace are shown in a dialog and the app shuts down.
            Log($"[Startup] FATAL: {ex}");
            GrassDialog.Show($"Startup failed:\n\n{ex.Message}\n\n{ex.StackTrace}", "Grass Error");
            Shutdown();
        }
    }

    /// <summary>
    /// Loads or creates the node's key pair, loads or creates the database key, and opens the
    /// database. When protected key files cannot be decrypted, they are deleted and created again
    /// instead of failing startup.
    /// </summary>
    private static async Task InitializeCoreServicesAsync()
    {
        // The protector encrypts the key files on disk, so decryption fails when the files come
        // from another machine or profile.
        var dataProtector = new DpapiProtector();
        var keyManager = new KeyManager(GrassPaths.KeysDir, dataProtector);

        // Keys are loaded only when they exist. Otherwise a new identity is generated and stored,
        // which happens on first launch.
        if (keyManager.KeysExist())
        {
            try
            {
                AppServices.Identity = await keyManager.LoadIdentityAsync();
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // DPAPI decryption failed — typically happens when VM is cloned to a new machine
                // (different entropy/machine key). Regenerate keys.
                Log($"[Startup] DPAPI decryption failed (cloned machine?), regenerating keys: {ex.Message}");
                // Only the two identity key files are deleted before regenerating. The result is a
                // new identity, replacing the one that could not be read.
                File.Delete(Path.Combine(GrassPaths.KeysDir, "private.key"));
                File.Delete(Path.Combine(GrassPaths.KeysDir, "public.key"));
                AppServices.Identity = await keyManager.GenerateKeysAsync();
            }
        }
        else
        {
            AppServices.Identity = await keyManager.GenerateKeysAsync();
        }

        // The database key is fetched separately from the identity, with the same
        // delete-and-recreate recovery.
        byte[] dbKey;
        try
        {
            dbKey = await keyManager.GetOrCreateDatabaseKeyAsync();
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            Log($"[Startup] DB key DPAPI decryption failed, regenerating: {ex.Message}");
            var dbKeyFile = Path.Combine(GrassPaths.KeysDir, "db.key");
            if (File.Exists(dbKeyFile)) File.Delete(dbKeyFile);
            // After db.key is deleted, GetOrCreate finds no file and creates a new key. A second
            // CryptographicException is not caught and ends startup.
            dbKey = await keyManager.GetOrCreateDatabaseKeyAsync();
        }
        // The database is opened or created at DatabasePath with the key just obtained, and the
        // initialized instance is published for every later step.
        AppServices.Database = new DatabaseInitializer(GrassPaths.DatabasePath, dbKey).Initialize();
    }

    /// <summary>
    /// Warns once at startup about files placed directly in the Grass root, where they are neither
    /// synced nor backed up. Any error, such as missing access, is only logged.
    /// </summary>
    private static void CheckStrayFiles()
    {
        try
        {
            var grassRoot = GrassPaths.GrassRoot;
            if (!Directory.Exists(grassRoot)) return;

            // GetFiles lists only files at the top level of the root, so the sync folder and other
            // subfolders never count as stray.
            var strayFiles = Directory.GetFiles(grassRoot); // only files, not subdirs
            if (strayFiles.Length > 0)
            {
                // The dialog names the sync folder by its last path segment, so the user knows
                // where to move the files.
                var syncFolderName = Path.GetFileName(GrassPaths.SyncRoot);
                GrassDialog.Show(
                    $"{strayFiles.Length} file(s) found in your Grass root folder are not being backed up. " +
                    $"Move them into your \"{syncFolderName}\" folder to sync and back them up.",
                    "Files Not Backed Up");
            }
        }
        catch (Exception ex)
        {
            Log($"[Startup] Stray file check failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Watches the Grass root for new files while the app runs and warns about each one,
    /// complementing the one-time CheckStrayFiles. A setup failure is logged and the app runs
    /// without the watcher.
    /// </summary>
    private void StartRootFileWatcher()
    {
        try
        {
            var grassRoot = GrassPaths.GrassRoot;
            if (!Directory.Exists(grassRoot)) return;

            // The watcher is kept in a field so it stays alive, and OnExit disposes it. It looks
            // only at the top level and raises events only for file name changes.
            _rootWatcher = new FileSystemWatcher(grassRoot)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName,
                EnableRaisingEvents = true
            };

            // Events arrive on a thread-pool thread. File.Exists skips events whose path is no
            // longer a file, such as a file removed again before the handler ran.
            _rootWatcher.Created += (_, args) =>
            {
                if (File.Exists(args.FullPath))
                {
                    // The dialog must be shown on the UI thread, so the call goes through Invoke.
                    // The watcher thread waits until the dispatched call returns.
                    Dispatcher.Invoke(() =>
                    {
                        var syncFolderName = Path.GetFileName(GrassPaths.SyncRoot);
                        GrassDialog.Show(
                            $"The file \"{args.Name}\" was placed in your Grass root folder and will not be backed up. " +
                            $"Move it into your \"{syncFolderName}\" folder to sync and back it up.",
                            "File Not Backed Up");
                    });
                }
            };

            Log("[Startup] Root file watcher started.");
        }
        catch (Exception ex)
        {
            Log($"[Startup] Root watcher setup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Field order in the file does not matter, so these members, declared after their first use,
    /// work like the fields above.
    /// </summary>
    private FileSystemWatcher? _rootWatcher;
    private System.Threading.Timer? _reannounceTimer;
    /// <summary>
    /// Records whether the app has already entered ActivityGate for the current syncing period, so
    /// each Enter gets one matching Exit.
    /// </summary>
    private static bool _syncActive;

    /// <summary>
    /// Runs on the update timer. It checks for and applies an update, waits until no sync or backup
    /// is active, then relaunches into the new executable. Every exception is caught so the timer
    /// keeps running.
    /// </summary>
    private async Task CheckForUpdateInBackgroundAsync()
    {
        try
        {
            Log("[Update] Background update check...");
            // A new UpdateService is built on each tick with the current assembly version, so no
            // state from an earlier check carries over.
            var appVersion = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
            var updateService = new UpdateService(
                AppServices.Api, appVersion, Log);
            var newExe = await updateService.CheckAndApplyAsync();

            if (newExe != null)
            {
                // Wait for any active operations — never interrupt mid-sync
                if (!ActivityGate.IsIdle)
                {
                    // ActivityGate is entered during syncing and backups, so this wait keeps a
                    // relaunch from interrupting a transfer.
                    Log("[Update] Waiting for active operations to complete...");
                    // Waits at most five minutes. If activity is still going on, the method
                    // returns and the next tick, ten minutes later, runs the whole check again.
                    var idle = await ActivityGate.WaitForIdleAsync(TimeSpan.FromMinutes(5));
                    if (!idle)
                    {
                        Log("[Update] Timed out waiting for idle — deferring update to next cycle.");
                        return;
                    }
                }

                Log($"[Update] Background update ready — relaunching from {newExe}");
                // Relaunch and Shutdown run on the UI thread, because Shutdown has to be called
                // from the application's dispatcher and this method runs on a timer thread.
                await Dispatcher.InvokeAsync(() =>
                {
                    _mutex?.ReleaseMutex();
                    _mutex?.Dispose();
                    _mutex = null;
                    Process.Start(new ProcessStartInfo { FileName = newExe, UseShellExecute = true });
                    Shutdown();
                });
            }
        }
        catch (Exception ex)
        {
            Log($"[Update] Background check failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Tears down in a fixed order: stop the watcher and timers first so no callback starts new
    /// work, then release network resources, stop the hub, engine and server, and dispose the
    /// database last because the earlier services still use it. The handler is async void, so
    /// base.OnExit runs only after all awaited steps.
    /// </summary>
    protected override async void OnExit(ExitEventArgs e)
    {
        _rootWatcher?.Dispose();

        // Stop timers fast
        _heartbeatTimer?.Dispose(); _heartbeatTimer = null;
        // Each timer field is cleared after disposal so no later code sees a disposed timer.
        _serverHeartbeatTimer?.Dispose(); _serverHeartbeatTimer = null;
        _upnpRenewalTimer?.Dispose(); _upnpRenewalTimer = null;
        _updateCheckTimer?.Dispose(); _updateCheckTimer = null;
        _capacityCheckTimer?.Dispose(); _capacityCheckTimer = null;
        _reannounceTimer?.Dispose(); _reannounceTimer = null;

        // Release UPnP mapping (best-effort, gateway may not respond)
        if (AppServices.UpnpMapper != null && AppServices.GrpcPort > 0)
        {
            // Mapping is removed only when UPnP mapping succeeded and a real port was bound.
            // Failures are ignored so an unreachable gateway cannot hold up shutdown, and the
            // mapper is disposed either way.
            try { await AppServices.UpnpMapper.DeleteMappingAsync(AppServices.GrpcPort); }
            catch { /* gateway unreachable is expected — don't block shutdown */ }
            AppServices.UpnpMapper.Dispose();
        }

        // Dispose punch keep-alive sockets (releases NAT source ports)
        foreach (var sock in _punchKeepAlive.Values)
            sock.Dispose();
        // Clearing the dictionary after disposal stops anything from using a closed socket.
        _punchKeepAlive.Clear();

        // Disconnect from the bootstrap hub
        if (AppServices.Bootstrap != null)
            await AppServices.Bootstrap.DisconnectAsync();

        // Stop sync engine
        if (AppServices.SyncEngine != null)
            await AppServices.SyncEngine.StopAsync();

        // Rebalance is stopped before disposal so no cycle is running when its resources go.
        AppServices.RebalanceService?.Stop();
        AppServices.RebalanceService?.Dispose();
        AppServices.Cleanup?.Dispose();
        AppServices.SyncEngine?.Dispose();

        // Stop gRPC server
        if (AppServices.GrpcServer != null)
            await AppServices.GrpcServer.StopAsync();

        // The cloud provider connection is closed after the gRPC server stops and before the
        // database is disposed.
        CloudSyncRegistration.Disconnect();

        AppServices.Database?.Dispose();
        _trayIcon?.Dispose();
        // After any relaunch path the mutex is already null, and the null-conditional calls then
        // do nothing.
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();

        base.OnExit(e);
    }

    /// <summary>
    /// Refreshes the local STUN server cache from the API. The cache is replaced only when the API
    /// succeeds with at least one server. Otherwise the existing cache stays as it is and its size
    /// is logged, and if the database is missing the method does nothing.
    /// </summary>
    private static async Task FetchStunServersAsync()
    {
        if (AppServices.Database == null) return;
        try
        {
            var stunManager = new StunServerManager(AppServices.Database);
            var apiResult = await AppServices.Api.GetStunServersAsync();
            if (apiResult.Success)
            {
                // If Data is null, the lifted comparison is false, so a successful but empty
                // response falls through to the keep-cache path.
                if (apiResult.Data?.Servers.Count > 0)
                {
                    await stunManager.CacheServersAsync(apiResult.Data.Servers);
                    Log($"[Startup] Cached {apiResult.Data.Servers.Count} STUN servers");
                    return;
                }
            }
            // API unreachable or empty — log but preserve existing cache
            var count = await stunManager.GetServerCountAsync();
            Log($"[Startup] API unreachable, using {count} cached STUN servers");
        }
        catch (Exception ex)
        {
            Log($"[Startup] Failed to fetch STUN servers: {ex.Message}");
        }
    }

    /// <summary>
    /// Tries to forward the bound gRPC port through a UPnP gateway. On success it publishes the
    /// mapper, sets UpnpActive and schedules hourly renewal. On any failure it leaves UpnpActive
    /// false, and peer discovery then uses hole-punching instead.
    /// </summary>
    private async Task TryUpnpMappingAsync()
    {
        try
        {
            Log("[UPnP] Discovering gateway...");
            var mapper = new UpnpPortMapper { Log = Log };
            // Discovery waits at most five seconds, so a network without a gateway delays startup
            // only briefly.
            if (await mapper.DiscoverAsync(TimeSpan.FromSeconds(5)))
            {
                // The same description and the same 7200 value are passed again on renewal, so
                // every renewal asks for the same mapping.
                if (await mapper.CreateMappingAsync(AppServices.GrpcPort, "Grass P2P", 7200))
                {
                    // The mapper is stored so OnExit can delete the mapping and dispose it.
                    AppServices.UpnpMapper = mapper;
                    AppServices.UpnpActive = true;
                    Log($"[UPnP] Port {AppServices.GrpcPort} mapped successfully");

                    // Start background renewal timer (every 1 hour)
                    _upnpRenewalTimer = new System.Threading.Timer(async _ =>
                    {
                        // Renewal exceptions are caught inside the callback, so a failed renewal
                        // is only logged and the timer keeps firing.
                        try
                        {
                            await mapper.RenewAsync(AppServices.GrpcPort, "Grass P2P", 7200);
                        }
                        catch (Exception ex)
                        {
                            Log($"[UPnP] Renewal failed: {ex.Message}");
                        }
                    }, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
                }
                else
                {
                    Log("[UPnP] Gateway found but mapping failed");
                    // A mapper that was discovered but not used is disposed here. The renewal
                    // timer is created only on the success path.
                    mapper.Dispose();
                }
            }
            else
            {
                Log("[UPnP] No gateway found, falling back to hole-punch");
                mapper.Dispose();
            }
        }
        catch (Exception ex)
        {
            Log($"[UPnP] Discovery failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Reports to the API server how many bytes this node stores for others, plus the client
    /// version. It runs every ten minutes, first one minute after bootstrap. Errors are logged and
    /// never thrown.
    /// </summary>
    private static async Task ServerHeartbeatAsync()
    {
        try
        {
            if (AppServices.Identity == null || AppServices.Api == null) return;

            // Calculate actual stored shard bytes
            long usedBytes = 0;
            // Size is the sum of every file under ShardsDir, subfolders included. If enumeration
            // fails, the count stays zero and the heartbeat is still sent.
            try
            {
                var shardsDir = GrassPaths.ShardsDir;
                if (Directory.Exists(shardsDir))
                    usedBytes = new DirectoryInfo(shardsDir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            }
            catch { }

            // ToString(3) sends major, minor and build only, so two builds that differ only in
            // revision report the same version.
            var request = new HeartbeatRequest
            {
                PeerId = AppServices.Identity.PeerId,
                UsedBytes = usedBytes,
                ClientVersion = typeof(App).Assembly.GetName().Version?.ToString(3)
            };
            var result = await AppServices.Api.SendHeartbeatAsync(request);
            if (!result.Success)
                Log($"[ServerHeartbeat] Failed: {result.ErrorMessage}");
        }
        catch (Exception ex)
        {
            Log($"[ServerHeartbeat] Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Pings every discovered peer marked as outbound-reachable and records the result on the peer
    /// connection service, which updates reachability over time. It runs every 30 seconds, first 15
    /// seconds after bootstrap. Peers not yet marked reachable are skipped.
    /// </summary>
    private static async Task HeartbeatAsync()
    {
        // The services are copied to locals once, so a property changing mid-loop does not affect
        // this run, and the method returns if any of them is missing.
        var peerConn = AppServices.PeerConnection;
        var transport = AppServices.PeerTransport;
        var identity = AppServices.Identity;
        if (peerConn == null || transport == null || identity == null) return;

        foreach (var peer in peerConn.GetDiscoveredPeers())
        {
            if (peer.OutboundReachable)
            {
                try
                {
                    // The transport addresses a peer as its ID and endpoint joined by an at sign,
                    // the same form used by discovery and by cleanup.
                    var peerUri = $"{peer.PeerId}@{peer.ExternalEndpoint}";
                    // Each ping gets its own 10-second timeout, so one unresponsive peer delays
                    // the loop by at most that long.
                    using var cts = new CancellationTokenSource(10000);
                    // SkipPortBound is set while pinging only for peers reached through a hole
                    // punch. It is a static flag on the credentials class, and the finally block
                    // always resets it, even when the ping throws.
                    var skipPB = _punchedPeers.Contains(peer.PeerId);
                    if (skipPB)
                        PeerTlsCredentials.SkipPortBound = true;
                    try
                    {
                        // Send candidates with heartbeat ping
                        var success = await transport.PingAsync(peerUri, identity.PeerId, AppServices.LocalCandidatesJson, cts.Token);
                        // The local candidates go with each ping, so the remote peer's ping
                        // handler can refresh how to reach this node.
                        peerConn.RecordOutboundPing(peer.PeerId, success);
                        Log($"[Heartbeat] Ping {peer.PeerId[..8]}... at {peer.ExternalEndpoint}: {(success ? "OK" : "FAIL")}");
                    }
                    finally
                    {
                        if (skipPB)
                            PeerTlsCredentials.SkipPortBound = false;
                    }
                }
                catch (Exception ex)
                {
                    // An exception counts as a failed ping, so a peer that throws is treated the
                    // same as one that does not answer.
                    peerConn.RecordOutboundPing(peer.PeerId, false);
                    Log($"[Heartbeat] Ping {peer.PeerId[..8]}... EXCEPTION: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Opens a TCP hole punch from the bound gRPC port toward a peer's server-reflexive address,
    /// keeps the punch socket alive, and, if a SYN went out, tells the peer over the hub to connect
    /// back to this node's external endpoint. Errors are logged only.
    /// </summary>
    private static async Task PunchAndSignalAsync(string targetPeerId, string targetHost, int targetPort)
    {
        try
        {
            var grpcPort = AppServices.GrpcPort;
            // The punch originates from the gRPC port, so the NAT mapping it creates points at the
            // port the server listens on. The 2000 value is passed straight to the puncher.
            var (synSent, punchSocket) = await TcpHolePuncher.PunchAsync(grpcPort, targetHost, targetPort, 2000, msg => Log(msg));
            if (punchSocket != null)
            {
                // A repeated punch to the same peer replaces its socket, and the old one is
                // disposed so its port is released.
                if (_punchKeepAlive.TryGetValue(targetPeerId, out var old))
                    old.Dispose();
                _punchKeepAlive[targetPeerId] = punchSocket;
                Log($"[NAT] Keeping punch socket alive for NAT mapping ({punchSocket.LocalEndPoint} → {punchSocket.RemoteEndPoint})");
            }

            // Signalling needs both a sent SYN and a hub connection. When a SYN was sent but
            // Bootstrap is null, nothing is signalled or reported.
            if (synSent && AppServices.Bootstrap != null)
            {
                // Tell the target peer our endpoint so they can connect to us
                var myEndpoint = $"{AppServices.ExternalIp}:{grpcPort}";
                await AppServices.Bootstrap.NotifyReadyForConnectAsync(targetPeerId, myEndpoint);
                Log($"[NAT] Punched and signaled {targetPeerId[..8]}... to connect to {myEndpoint}");
                ReportTelemetry(targetPeerId, "hole-punch", "outbound", true);
            }
            else if (!synSent)
            {
                Log($"[NAT] Punch to {targetPeerId[..8]}... failed (SYN not sent)");
                ReportTelemetry(targetPeerId, "hole-punch", "outbound", false);
            }
        }
        catch (Exception ex)
        {
            // The prefix length is limited to the ID length here, so a short peer ID cannot throw
            // while the failure is logged.
            Log($"[NAT] PunchAndSignal failed for {targetPeerId.Substring(0, Math.Min(8, targetPeerId.Length))}...: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs in the background after startup. It classifies the NAT using the cached STUN servers,
    /// stores the result, and, if bootstrap is up, re-advertises candidates carrying the new NAT
    /// type and registers with the marketplace. Marketplace registration at startup happens only
    /// through this path.
    /// </summary>
    private static async Task DetectNatTypeAsync()
    {
        if (AppServices.Database == null) return;

        try
        {
            Log("[NAT] Starting NAT type detection...");
            var stunManager = new StunServerManager(AppServices.Database);
            var servers = await stunManager.GetCachedServersAsync();
            // Classification needs at least two STUN servers. With fewer, the method returns
            // before changing DetectedNatType or registering with the marketplace.
            if (servers.Count < 2)
            {
                Log("[NAT] Not enough STUN servers for NAT detection (need 2+)");
                return;
            }

            var natType = await NatDetector.DetectAsync(servers);
            // Stored before the candidates are re-gathered, because GatherCandidatesAsync copies
            // DetectedNatType into the server-reflexive candidate.
            AppServices.DetectedNatType = natType;
            Log($"[NAT] Detected NAT type: {natType}");

            // Update DB with detected NAT type
            if (AppServices.Identity != null)
            {
                // This node's own peer record gets the NAT type as a string, the same form used
                // for remote peers in OnPeerDiscovered.
                var peerManager = new PeerManager(AppServices.Database);
                await peerManager.UpdateNatTypeAsync(AppServices.Identity.PeerId, natType.ToString());
            }

            // Re-advertise candidates with updated NatType
            if (AppServices.Bootstrap != null && AppServices.GrpcPort > 0)
            {
                // Re-gathering runs STUN again and updates AppServices.ExternalIp, so the hub, the
                // heartbeat candidates and the peer connection service all get the newest address.
                var updatedCandidates = await GatherCandidatesAsync(AppServices.GrpcPort);
                await AppServices.Bootstrap.UpdateCandidatesAsync(updatedCandidates);
                AppServices.LocalCandidatesJson = CandidateSerializer.Serialize(updatedCandidates);
                AppServices.PeerConnection?.LocalExternalIp = AppServices.ExternalIp;
                Log($"[NAT] Re-advertised {updatedCandidates.Count} candidates with NAT type {natType}");

                // Update marketplace registration with new NAT type
                await RegisterWithMarketplaceAsync(updatedCandidates, natType);
            }
        }
        catch (Exception ex)
        {
            Log($"[NAT] NAT detection failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Registers or refreshes this node as a backup peer with the server. Offered capacity is the
    /// free space on the shards drive, and the first candidate is the primary endpoint. It does
    /// nothing without an identity or authentication, and errors are logged only.
    /// </summary>
    private static async Task RegisterWithMarketplaceAsync(
        List<ConnectivityCandidate> candidates,
        NatType natType)
    {
        if (AppServices.Identity == null || !AppServices.IsAuthenticated) return;

        try
        {
            var candidatesJson = CandidateSerializer.Serialize(candidates);
            // GetPathRoot returns null only when the path is null, and the C: fallback keeps
            // DriveInfo from receiving a null name.
            var driveInfo = new DriveInfo(Path.GetPathRoot(GrassPaths.ShardsDir) ?? "C:");
            // This reports raw free space, unlike ReRegisterCapacityAsync, which reports the
            // configured offered capacity.
            var capacityBytes = driveInfo.AvailableFreeSpace;

            // The first candidate is the server-reflexive one whenever STUN succeeded, because
            // GatherCandidatesAsync adds it first. With no candidates, the endpoint is empty.
            var request = new RegisterBackupPeerRequest
            {
                PeerId = AppServices.Identity.PeerId,
                Endpoint = candidates.FirstOrDefault()?.ToString() ?? "",
                CapacityBytes = capacityBytes,
                CandidatesJson = candidatesJson,
                NatType = natType.ToString(),
                ClientVersion = typeof(App).Assembly.GetName().Version?.ToString(3)
            };

            var result = await AppServices.Api.RegisterBackupPeerAsync(request);
            if (result.Success)
                Log($"[Marketplace] Registered as backup peer (capacity={capacityBytes / (1024 * 1024)}MB, NAT={natType})");
            else
                Log($"[Marketplace] Registration failed: {result.ErrorMessage}");
        }
        catch (Exception ex)
        {
            Log($"[Marketplace] Registration failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Connects to the SignalR hub for peer discovery and signalling. It gathers candidates,
    /// creates the peer connection service, wires every hub event before connecting, joins accepted
    /// share groups, and then starts the periodic timers. Errors during connection are logged, and
    /// the timers still start if the peer connection service was created.
    /// </summary>
    private static async Task StartBootstrapAsync()
    {
        if (AppServices.Identity == null || !AppServices.IsAuthenticated)
        {
            Log("[Bootstrap] Skipped: identity or auth missing");
            return;
        }

        try
        {
            // Build candidates (external IP from STUN — avoids VPN interface selection)
            var candidates = await GatherCandidatesAsync(AppServices.GrpcPort);
            // Each candidate is logged so the addresses advertised to other peers can be checked.
            foreach (var c in candidates)
                Log($"[Bootstrap] Candidate: {c}");

            Log($"[Bootstrap] Peer ID: {AppServices.Identity.PeerId[..Math.Min(8, AppServices.Identity.PeerId.Length)]}...");
            Log($"[Bootstrap] User ID: {AppServices.UserId}");

            // Seed local peer state for heartbeat
            AppServices.LocalCandidatesJson = CandidateSerializer.Serialize(candidates);
            // Created here and published to AppServices. The heartbeat, backup coordinator,
            // rebalance service and gRPC ping handler all depend on it.
            AppServices.PeerConnection = new PeerConnectionService(AppServices.Identity.PeerId);
            AppServices.PeerConnection.LocalExternalIp = AppServices.ExternalIp;

            // Create and connect bootstrap service
            var hubUrl = $"{AppServices.ServerBaseUrl}/hubs/peers";
            Log($"[Bootstrap] Connecting to {hubUrl}");

            // The token provider reads AppServices.AuthToken on every call, so reconnects use the
            // current token after a refresh.
            AppServices.Bootstrap = new Grass.Bootstrap.SignalRBootstrapService(
                hubUrl, AppServices.Identity.PeerId, candidates,
                () => Task.FromResult(AppServices.AuthToken));
            AppServices.Bootstrap.Log = Log;

            // Wire event handlers
            AppServices.Bootstrap.PeerDiscovered += OnPeerDiscovered;

            // A disconnected peer loses its punch state, so a later rediscovery may punch again.
            // Its keep-alive socket is closed, and the shards it held are marked lost in the
            // background so rebalancing can replace them.
            AppServices.Bootstrap.PeerDisconnected += (peerId) =>
            {
                AppServices.PeerConnection?.OnPeerDisconnected(peerId);
                _punchedPeers.Remove(peerId);
                if (_punchKeepAlive.Remove(peerId, out var sock))
                    sock.Dispose();
                Log($"[Bootstrap] Peer disconnected: {peerId[..Math.Min(8, peerId.Length)]}...");
                UpdateTrayTooltip();
                // Database work runs off the hub callback thread, so the event returns without
                // waiting on the database.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (AppServices.Database != null)
                        {
                            await new ShardManager(AppServices.Database).MarkPeerShardsLostAsync(peerId);
                            Log($"[Rebalance] Marked shards on {peerId[..Math.Min(8, peerId.Length)]}... as lost");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"[Rebalance] MarkShardsLost failed: {ex.Message}");
                    }
                });
            };

            // The hub only signals that a marketplace peer exists. After a five-second delay, the
            // handler asks the API for peers and registers their candidates with the peer
            // connection service, so the next rebalance cycle can reach them.
            AppServices.Bootstrap.MarketplacePeerAvailable += () =>
            {
                Log("[Marketplace] New marketplace peer available — will be picked up by next rebalance cycle");
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(5000);
                        // The request asks for as many peers as there are erasure-coding shards,
                        // with a 64 MiB shard size, and lists no current peers.
                        var result = await AppServices.Api.GetMarketplacePeersAsync(new MarketplacePeerRequest
                        {
                            ExcludePeerId = AppServices.Identity.PeerId,
                            CurrentPeers = [],
                            NeededCount = ErasureCoding.TotalShards,
                            ShardSizeBytes = 64L * 1024 * 1024
                        });
                        if (result.Success && result.Data != null)
                        {
                            foreach (var peer in result.Data)
                                AppServices.PeerConnection?.OnPeerDiscovered(peer.PeerId, peer.CandidatesJson);
                            Log($"[Marketplace] Registered {result.Data.Count} marketplace peers for next rebalance cycle");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"[Marketplace] Peer registration failed: {ex.Message}");
                    }
                });
            };

            // Server evicted shards because it needs the space for new data
            AppServices.Bootstrap.ShardsEvicted += (fileHash, indices) =>
            {
                // The fingerprint is cut to at most eight characters, so a short hash cannot throw
                // while the event is logged.
                Log($"[Backup] ShardsEvicted notification: {fileHash[..Math.Min(8, fileHash.Length)]}... " +
                    $"indices=[{string.Join(",", indices)}]");
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (AppServices.Database != null)
                        {
                            // For each evicted index, the first assignment that is stored or
                            // verified is marked lost. Assignments in other states are left alone,
                            // and an index with no such assignment is skipped.
                            var sm = new ShardManager(AppServices.Database);
                            foreach (var index in indices)
                            {
                                // Get the shard assignment to find which peer owns it
                                var shards = await sm.GetShardsForFileAsync(fileHash);
                                var match = shards.FirstOrDefault(s => s.ShardIndex == index
                                    && s.Status is "stored" or "verified");
                                if (match != null)
                                {
                                    await sm.UpdateStatusAsync(fileHash, index, match.PeerId, "lost");
                                    Log($"[Backup] Marked shard {index} of {fileHash[..8]}... as lost on peer {match.PeerId[..8]}...");
                                }
                            }

                            // Force immediate marketplace refresh
                            await AppServices.Api.SetRebalanceStatusAsync(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"[Backup] ShardsEvicted handler failed: {ex.Message}");
                    }
                });
            };

            // Another peer wants to sync — reconcile with it
            AppServices.Bootstrap.SyncRequested += (senderPeerId) =>
            {
                // The sender's best endpoint is resolved from the peer connection service.
                // Reconcile runs only when an endpoint is known and the sync engine is running.
                // Otherwise the request is logged and dropped.
                Log($"[Bootstrap] Sync requested by {senderPeerId[..Math.Min(8, senderPeerId.Length)]}...");
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // This blocks the pool thread on the endpoint lookup until it completes.
                        var endpoint = AppServices.PeerConnection?.GetBestEndpointAsync(senderPeerId).GetAwaiter().GetResult();
                        if (endpoint != null && AppServices.SyncEngine != null)
                        {
                            await AppServices.SyncEngine.ReconcileWithPeerAsync(senderPeerId, endpoint);
                        }
                        else
                        {
                            Log($"[Bootstrap] Cannot reconcile — peer {senderPeerId[..Math.Min(8, senderPeerId.Length)]}... endpoint not found");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"[Bootstrap] Sync request reconcile failed: {ex.Message}");
                    }
                });
            };

            // Remote peer completed their NAT punch, connect to their endpoint
            AppServices.Bootstrap.ReadyForConnect += (peerId, endpoint) =>
            {
                // Another peer has punched its NAT and asks this node to connect to the given
                // endpoint. A successful ping marks the peer reachable and starts reconcile, and
                // without UPnP this node punches back once, so both directions open.
                Log($"[NAT] Peer {peerId[..Math.Min(8, peerId.Length)]}... opened NAT, connecting to {endpoint}");
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var peerUri = $"{peerId}@{endpoint}";
                        // Connecting through a freshly opened NAT gets 15 seconds, more than the
                        // heartbeat's 10, and SkipPortBound is set for this ping and reset in the
                        // finally block.
                        using var cts = new CancellationTokenSource(15000);
                        PeerTlsCredentials.SkipPortBound = true;
                        bool success;
                        try
                        {
                            // The null-forgiving operators rely on the gRPC server step having
                            // created PeerTransport and on Identity being checked at the top of
                            // this method.
                            success = await AppServices.PeerTransport!.PingAsync(peerUri, AppServices.Identity!.PeerId, cts.Token);
                        }
                        finally { PeerTlsCredentials.SkipPortBound = false; }

                        if (success)
                        {
                            Log($"[NAT] Connected to {peerId[..8]}... through opened NAT at {endpoint}");
                            ReportTelemetry(peerId, "nat-traversal", "outbound", true);
                            AppServices.PeerConnection?.MarkOutboundReachable(peerId);
                            if (AppServices.SyncEngine != null)
                            {
                                await AppServices.SyncEngine.ReconcileWithPeerAsync(peerId, endpoint);
                            }
                            // Alternating punch: if UPnP not active, punch THIS node too
                            // so both sides can reach each other
                            if (!AppServices.UpnpActive)
                            {
                                // The punch back targets the peer's server-reflexive candidate.
                                // The peer is added to _punchedPeers before punching, so repeated
                                // ReadyForConnect events punch at most once.
                                var candidates = AppServices.PeerConnection?.GetCandidates(peerId);
                                var contactCandidate = candidates?.FirstOrDefault(c => c.Type == CandidateType.ServerReflex);
                                if (contactCandidate != null && !_punchedPeers.Contains(peerId))
                                {
                                    _punchedPeers.Add(peerId);
                                    await PunchAndSignalAsync(peerId, contactCandidate.Address, contactCandidate.Port);
                                }
                            }
                        }
                        else
                        {
                            Log($"[NAT] Failed to connect to {peerId[..8]}... at {endpoint}");
                            ReportTelemetry(peerId, "nat-traversal", "outbound", false);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"[NAT] ReadyForConnect handler failed: {ex.Message}");
                    }
                });
            };

            // Connect (now with event handlers already wired)
            await AppServices.Bootstrap.ConnectAsync(AppServices.UserId);
            // Events were wired before ConnectAsync, so no discovery or signal sent during
            // connection is lost. IsConnected is logged because a failed connection can still
            // return without throwing.
            Log($"[Bootstrap] Connected: {AppServices.Bootstrap.IsConnected}");
            LogVerbose($"[Bootstrap] SignalR state after connect: {(AppServices.Bootstrap.IsConnected ? "Connected" : "Disconnected")}");

            // Fetch existing shares from API and join their groups
            var sharesResult = await AppServices.Api.ListSharesAsync();
            // Only shares with status accepted are joined. Failure to list shares is logged, and
            // the rest of the method continues.
            if (sharesResult.Success && sharesResult.Data != null)
            {
                var acceptedShares = sharesResult.Data.Where(s => s.Status == "accepted").ToList();
                Log($"[Bootstrap] Joining {acceptedShares.Count} share groups");
                foreach (var share in acceptedShares)
                {
                    LogVerbose($"[Bootstrap] Joining share group: {share.ShareId}");
                    await AppServices.Bootstrap.JoinShareGroupAsync(share.ShareId);
                }
            }
            else
            {
                Log($"[Bootstrap] ListShares: success={sharesResult.Success}");
            }
        }
        catch (Exception ex)
        {
            Log($"[Bootstrap] FAILED: {ex.Message}");
        }

        // Start heartbeat
        if (AppServices.PeerConnection != null)
        {
            // The method is static, so the timers are stored on the running App instance reached
            // through Current, where OnExit can dispose them.
            if (Current is App appInstance)
            {
                // First ping after 15 seconds, then every 30. Each tick starts a new async
                // callback, so a slow tick can overlap the next one.
                appInstance._heartbeatTimer = new System.Threading.Timer(async _ => await HeartbeatAsync(), null,
                    TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30));
                // Server heartbeat every 10 minutes (marketplace lastSeen)
                appInstance._serverHeartbeatTimer = new System.Threading.Timer(async _ => await ServerHeartbeatAsync(), null,
                    TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(10));
                // Capacity check after 1 hour, then daily — re-measures drive, enforces limits
                appInstance._capacityCheckTimer = new System.Threading.Timer(async _ => await EnforceStorageCapacityAsync(), null,
                    TimeSpan.FromHours(1), TimeSpan.FromHours(24));
                // Re-announce every 5 minutes, reconnecting if the connection dropped
                appInstance._reannounceTimer = new System.Threading.Timer(async _ =>
                {
                    // Every five minutes an existing connection is re-announced and a dropped one
                    // is re-established. A reconnect tick does not re-announce, and errors are
                    // only logged.
                    try
                    {
                        if (AppServices.Bootstrap == null) return;
                        if (!AppServices.Bootstrap.IsConnected)
                        {
                            LogVerbose("[Bootstrap] Not connected — attempting to establish connection...");
                            await AppServices.Bootstrap.EnsureConnectedAsync();
                            return;
                        }
                        LogVerbose("[Bootstrap] Periodic re-announce...");
                        await AppServices.Bootstrap.ReannounceAsync();
                    }
                    catch (Exception ex) { Log($"[Bootstrap] Re-announce failed: {ex.Message}"); }
                }, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
            }
        }
    }

    /// <summary>
    /// Handles a peer reported by the hub. It records the peer's candidates, logs a summary, then
    /// in the background stores the peer and tries, in order, a direct ping, passive UPnP
    /// reachability, and finally a hole punch. The first method that applies ends the attempt.
    /// </summary>
    private static void OnPeerDiscovered(string peerId, string endpointJson)
    {
        AppServices.PeerConnection?.OnPeerDiscovered(peerId, endpointJson);
        // The endpoint JSON is parsed a second time here to log and decide on the server-reflexive
        // and host candidates.
        var candidates = CandidateSerializer.ParseEndpoint(endpointJson);
        var srCandidate = candidates.FirstOrDefault(c => c.Type == CandidateType.ServerReflex);
        var hostCandidate = candidates.FirstOrDefault(c => c.Type == CandidateType.Host);
        // The best endpoint comes from the peer connection service after it has recorded this
        // peer's candidates. Until then the placeholder unknown is used and stored.
        var selectedEndpoint = AppServices.PeerConnection?.GetBestEndpointAsync(peerId).GetAwaiter().GetResult() ?? "(unknown)";
        // Two nodes behind the same NAT report the same STUN address. For example, two machines
        // whose server-reflexive addresses are both the same public IP count as the same network,
        // and no punch is tried between them.
        var sameNetwork = srCandidate != null && srCandidate.Address == AppServices.ExternalIp;

        Log($"[Bootstrap] Peer discovered: {peerId[..Math.Min(8, peerId.Length)]}... " +
            $"with {candidates.Count} candidates" +
            $" | SR: {(srCandidate != null ? $"{srCandidate.Address}:{srCandidate.Port}" : "none")}" +
            $" | Host: {(hostCandidate != null ? $"{hostCandidate.Address}:{hostCandidate.Port}" : "none")}" +
            $" | NAT: {srCandidate?.NatType ?? "none"} | Same network: {sameNetwork} | Selected: {selectedEndpoint}");
        UpdateTrayTooltip();

        _ = Task.Run(async () =>
        {
            try
            {
                if (AppServices.Database != null)
                {
                    var peerManager = new PeerManager(AppServices.Database);
                    // The selected endpoint and the peer's advertised NAT type are saved, so the
                    // peer's record stays current on every discovery.
                    await peerManager.AddOrUpdateDiscoveredPeerAsync(peerId, selectedEndpoint);
                    var natType = srCandidate?.NatType;
                    if (natType != null)
                        await peerManager.UpdateNatTypeAsync(peerId, natType);
                }

                // Try a direct connection first
                var peerUri = $"{peerId}@{selectedEndpoint}";
                // A direct attempt gets only three seconds, so unreachable peers quickly fall
                // through to the NAT steps. Exceptions count as failure.
                var directSuccess = false;
                try
                {
                    using var directCts = new CancellationTokenSource(3000);
                    directSuccess = await AppServices.PeerTransport!.PingAsync(peerUri, AppServices.Identity!.PeerId, directCts.Token);
                }
                catch { }

                // On success the peer is marked outbound-reachable, which makes the heartbeat
                // include it, and reconcile runs against the selected endpoint. LAN success is
                // reported under its own telemetry label.
                if (directSuccess)
                {
                    var method = sameNetwork ? "direct (LAN)" : "direct";
                    Log($"[Bootstrap] Direct connect to {peerId[..8]}... succeeded");
                    ReportTelemetry(peerId, method, "outbound", true);
                    AppServices.PeerConnection?.MarkOutboundReachable(peerId);
                    if (AppServices.SyncEngine != null)
                        await AppServices.SyncEngine.ReconcileWithPeerAsync(peerId, selectedEndpoint);
                    return;
                }

                Log($"[Bootstrap] Direct connect to {peerId[..8]}... failed");
                ReportTelemetry(peerId, "direct", "outbound", false);

                // With UPnP active, this node's port is forwarded and the peer can connect in, so
                // no punch is tried and passive reachability is reported as a success.
                if (AppServices.UpnpActive)
                {
                    Log($"[Bootstrap] UPnP active — port forwarded, skipping punch for {peerId[..8]}...");
                    ReportTelemetry(peerId, "upnp-passive", "outbound", true);
                    return;
                }

                // Punching needs the peer's server-reflexive candidate, a different public
                // address, and no earlier punch. For example, a peer first seen from another
                // network is punched once, and its next discovery skips the punch.
                if (srCandidate != null && !sameNetwork && !_punchedPeers.Contains(peerId))
                {
                    _punchedPeers.Add(peerId);
                    await PunchAndSignalAsync(peerId, srCandidate.Address, srCandidate.Port);
                    return;
                }

                if (sameNetwork)
                    Log("[Bootstrap] Same network — direct should work, skipping NAT punch");
            }
            catch (Exception ex)
            {
                Log($"[Bootstrap] Connect to {peerId[..Math.Min(8, peerId.Length)]}... failed: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Builds this node's connectivity candidates: server-reflexive first with priority 0, then the
    /// host LAN address with priority 2, both on the bound gRPC port. Each is added independently,
    /// so a failure in one still leaves the other, and the list may be empty.
    /// </summary>
    private static async Task<List<ConnectivityCandidate>> GatherCandidatesAsync(int grpcPort)
    {
        var candidates = new List<ConnectivityCandidate>();

        // Server-reflexive via STUN (highest priority — actual external IP from our perspective)
        try
        {
            // Also publishes the address as AppServices.ExternalIp. When STUN fails, this address
            // is the LAN address, so the server-reflexive candidate then carries a LAN address.
            var externalIp = await GetExternalIpAddressAsync();
            AppServices.ExternalIp = externalIp;
            candidates.Add(new ConnectivityCandidate
            {
                Type = CandidateType.ServerReflex,
                Address = externalIp,
                Port = grpcPort,
                Priority = 0,
                NatType = AppServices.DetectedNatType.ToString()
            });
        }
        catch (Exception ex)
        {
            Log($"[Candidates] STUN probe failed: {ex.Message}");
        }

        // Host (LAN IP — useful for same-network peers)
        try
        {
            // The host candidate carries no NAT type. Only the server-reflexive candidate copies
            // DetectedNatType.
            var lanIp = GetLanIpAddress();
            candidates.Add(new ConnectivityCandidate
            {
                Type = CandidateType.Host,
                Address = lanIp,
                Port = grpcPort,
                Priority = 2
            });
        }
        catch (Exception ex)
        {
            Log($"[Candidates] LAN IP detection failed: {ex.Message}");
        }

        return candidates;
    }

    /// <summary>
    /// Returns the IPv4 address of the interface the OS would use for outbound traffic, falling
    /// back to the first address from PeerConnectionService.GetLocalAddresses, then to loopback.
    /// </summary>
    private static string GetLanIpAddress()
    {
        // UDP socket trick: connect to a public IP (doesn't actually send data)
        // The OS picks the correct outbound interface, which gives us the best LAN IP.
        // This avoids VPN/virtual adapters grabbing priority over the real NIC.
        try
        {
            using var socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            // Connect on a UDP socket only sets the default remote endpoint and picks a route. No
            // packet is sent, and LocalEndPoint then shows the chosen interface address.
            socket.Connect("8.8.8.8", 80);
            var endPoint = (System.Net.IPEndPoint)socket.LocalEndPoint!;
            return endPoint.Address.ToString();
        }
        catch
        {
            // Fallback: first address that passes the filter
            var addresses = PeerConnectionService.GetLocalAddresses();
            // Loopback is the final fallback, so the method always returns some address.
            return addresses.FirstOrDefault()?.ToString() ?? "127.0.0.1";
        }
    }

    /// <summary>
    /// Asks only the first cached STUN server for this node's mapped address and returns its IP.
    /// Without a database, cached servers or a STUN reply, it returns the LAN address, so the
    /// caller always gets a string.
    /// </summary>
    private static async Task<string> GetExternalIpAddressAsync()
    {
        // Use STUN to discover the public IP address
        try
        {
            if (AppServices.Database != null)
            {
                var stunManager = new StunServerManager(AppServices.Database);
                var stunServers = await stunManager.GetCachedServersAsync();
                if (stunServers.Count > 0)
                {
                    // No other cached server is tried if this one gives no answer, and a null
                    // result falls through to the LAN fallback.
                    var result = await StunClient.GetMappedAddressAsync(stunServers[0]);
                    if (result != null)
                    {
                        Log($"[Bootstrap] STUN external IP: {result.Address}");
                        return result.Address.ToString();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log($"[Bootstrap] STUN probe failed: {ex.Message}");
        }

        // Fallback to LAN IP if STUN fails
        return GetLanIpAddress();
    }

    /// <summary>Fire-and-forget telemetry report — never blocks connection flow.</summary>
    private static void ReportTelemetry(string peerId, string method, string direction, bool success, string? error = null)
    {
        // Reachability is computed when the report is made, not when it is sent: upnp when UPnP is
        // active, else hole-punch if any peer has been punched, else unknown. For example, with no
        // UPnP and one punched peer, every report says hole-punch.
        var reachability = AppServices.UpnpActive ? "upnp" : (_punchedPeers.Count > 0 ? "hole-punch" : "unknown");
        // The signature matches BackupCoordinator.OnTransferAttempt, which is assigned this
        // method. Every exception is swallowed, so telemetry cannot disturb a connection attempt.
        _ = Task.Run(async () =>
        {
            try
            {
                await AppServices.Api.ReportConnectionEventAsync(new ReportConnectionRequest
                {
                    PeerId = peerId,
                    NatType = AppServices.DetectedNatType.ToString(),
                    ConnectionMethod = method,
                    Direction = direction,
                    Success = success,
                    ErrorReason = error,
                    SessionId = AppServices.SessionId,
                    LocalReachability = reachability
                });
            }
            catch { /* best-effort telemetry */ }
        });
    }

    /// <summary>
    /// Builds the peer-facing gRPC server and the outbound transport from the same TLS credentials
    /// built on the node's identity. It supplies the server with callbacks into the sync engine,
    /// the file system, the peer connection service and the API, then starts it. A start failure is
    /// logged and rethrown.
    /// </summary>
    private async Task StartGrpcServerAsync()
    {
        if (AppServices.Identity == null || AppServices.Database == null) return;

        var config = new TransportConfig();

        var credentials = new PeerTlsCredentials(AppServices.Identity);
        // This copies the value of AppServices.GrpcPort at this moment. OnStartup sets that
        // property from BoundPort only after this method returns.
        credentials.LocalGrpcPort = AppServices.GrpcPort;
        credentials.Log = Log;
        AppServices.Credentials = credentials;

        AppServices.GrpcServer = new GrpcServerHost(
            config, credentials,
            () =>
            {
                // The manifest callback is synchronous, so it blocks on the async manifest query.
                // Before the sync engine exists it returns an empty manifest.
                if (AppServices.SyncEngine == null) return Array.Empty<ManifestEntry>();
                return AppServices.SyncEngine.ManifestManager.GetAllAsync().GetAwaiter().GetResult();
            },
            (filePath) =>
            {
                // Resolves a peer-supplied relative path and returns it only when it stays under
                // the sync root and the file exists. With root C:\Grass\Sync, docs\a.txt resolves
                // to C:\Grass\Sync\docs\a.txt and is served, while ..\SyncOld\a.txt resolves to
                // C:\Grass\SyncOld\a.txt and fails the prefix test. The appended separator is what
                // rejects such sibling folders.
                var syncRoot = Path.GetFullPath(GrassPaths.SyncRoot);
                var fullPath = Path.GetFullPath(Path.Combine(syncRoot, filePath));
                // The comparison ignores case, matching how Windows compares paths.
                if (!fullPath.StartsWith(Path.TrimEndingDirectorySeparator(syncRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return null;
                if (!File.Exists(fullPath))
                    return null;
                return fullPath;
            },
            () => Array.Empty<PeerEndpoint>(),
            AppServices.Database,
            AppServices.Identity.PeerId,
            (fp, sha, pid, vv, del) =>
            {
                // Remote changes are handed to the engine without awaiting, so the gRPC call
                // returns at once. Pushed files are awaited, so the caller waits for them to be
                // handled.
                if (AppServices.SyncEngine != null)
                    _ = AppServices.SyncEngine.HandleRemoteChangeAsync(fp, sha, pid, vv, del);
            },
            AppServices.ShardStore,
            storageRoot: GrassPaths.SyncRoot,
            handlePushedFile: async (fp, sha, pid, vv, meta) =>
            {
                if (AppServices.SyncEngine != null)
                    await AppServices.SyncEngine.HandlePushedFileAsync(fp, sha, pid, vv, meta);
            },
            handlePing: (remotePeerId, candidatesJson) =>
            {
                // An inbound ping counts as proof the peer can reach this node. When it carries
                // candidates, they refresh the peer's record just as a hub discovery would.
                AppServices.PeerConnection?.RecordInboundPing(remotePeerId);
                if (candidatesJson != null)
                    AppServices.PeerConnection?.OnPeerDiscovered(remotePeerId, candidatesJson);
                Log($"[Ping] Received from {remotePeerId[..Math.Min(8, remotePeerId.Length)]}...");
            },
            confirmStorage: async (fileHash, shardIndex, shardSizeBytes) =>
            {
                // After storing a shard for another peer, the node confirms it to the server with
                // the remaining free space on the shards drive. Failure is logged and does not
                // affect the stored shard.
                try
                {
                    var driveInfo = new DriveInfo(Path.GetPathRoot(GrassPaths.ShardsDir) ?? "C:");
                    await AppServices.Api.ConfirmStorageAsync(new ConfirmStorageRequest
                    {
                        PeerId = AppServices.Identity.PeerId,
                        FileHash = fileHash,
                        ShardIndex = shardIndex,
                        ShardSizeBytes = shardSizeBytes,
                        RemainingCapacityBytes = driveInfo.AvailableFreeSpace
                    });
                    Log($"[Marketplace] Confirmed storage: shard {shardIndex} of {fileHash[..8]}...");
                }
                catch (Exception ex)
                {
                    Log($"[Marketplace] Confirm storage failed: {ex.Message}");
                }
            });

        // The outbound transport shares the credentials object, so the static SkipPortBound flag
        // and the identity apply to both directions.
        AppServices.PeerTransport = new GrpcPeerTransport(credentials);

        try
        {
            await AppServices.GrpcServer.StartAsync();
        }
        catch (Exception ex)
        {
            // Startup stops here, so no server that is not running is advertised or mapped.
            Log($"[gRPC] Server failed to start: {ex.Message}");
            throw;
        }

    }

    /// <summary>
    /// Creates the sync engine over the sync, history and trash folders, wires its events and peer
    /// callbacks, starts the cleanup service on its version history and trash, and then starts the
    /// engine. If the engine fails to start, it is disposed and AppServices.SyncEngine is left
    /// null.
    /// </summary>
    private async Task StartSyncEngineAsync()
    {
        if (AppServices.Database == null || AppServices.PeerTransport == null || AppServices.Identity == null)
            return;

        var engine = new GrassSyncEngine(
            AppServices.Database,
            AppServices.PeerTransport,
            GrassPaths.SyncRoot,
            GrassPaths.HistoryDir,
            GrassPaths.TrashDir,
            AppServices.Identity.PeerId);

        // Status and progress events update the tray and ActivityGate. These handlers marshal to
        // the UI thread themselves.
        engine.StatusChanged += OnSyncStatusChanged;
        engine.TransferProgressChanged += OnTransferProgress;
        engine.Log = Log;
        // The engine sees every discovered peer with its external endpoint, whether or not that
        // peer is marked reachable. It sees none before bootstrap has created the peer connection
        // service.
        engine.GetConnectedPeers = () =>
        {
            var pc = AppServices.PeerConnection;
            if (pc == null) return [];
            return pc.GetDiscoveredPeers()
                .Select(p => (p.PeerId, p.ExternalEndpoint))
                .ToList();
        };
        // Lets the engine ask a peer over the hub to start a sync. The peer then receives it as
        // SyncRequested and reconciles back.
        engine.RequestSyncViaPeer = async peerId =>
        {
            if (AppServices.Bootstrap != null)
                await AppServices.Bootstrap.RequestSyncAsync(peerId);
        };

        // Root-level folder protection: notify user when folder rename/delete is reverted
        engine.RootFolderProtected += (_, args) =>
        {
            // The engine reports a reverted rename or delete of a root-level folder. The sync
            // folder itself gets its own wording, and any other root-level folder is named in the
            // message.
            Dispatcher.Invoke(() =>
            {
                var syncFolderName = Path.GetFileName(GrassPaths.SyncRoot);
                string message;
                // The comparison ignores case, so a folder name differing from the sync folder
                // only in case still gets the sync folder wording.
                if (string.Equals(args.FolderName, syncFolderName, StringComparison.OrdinalIgnoreCase))
                {
                    message = args.Operation == "renamed"
                        ? "Your Grass sync folder cannot be renamed.\n\nThe rename has been reverted."
                        : "Your Grass sync folder cannot be deleted.\n\nThe folder has been restored. Your files will recover from your peers shortly.";
                }
                else
                {
                    message = args.Operation == "renamed"
                        ? $"The folder \"{args.FolderName}\" is a root-level synced folder and cannot be renamed.\n\nThe rename has been reverted."
                        : $"The folder \"{args.FolderName}\" is a root-level synced folder and cannot be deleted.\n\nThe folder has been restored. Its contents will recover from your peers shortly.";
                }
                GrassDialog.Show(message, "Folder Protected");
            });
        };

        // Published before StartAsync, so the gRPC callbacks can reach the engine during startup.
        AppServices.SyncEngine = engine;

        // Start cleanup service (auto-trim old versions / trash)
        var cleanup = new CleanupService(
            engine.VersionHistory, engine.TrashManager,
            AppServices.Auth.RetentionDays) { Log = Log };
        // Retention days come from the signed-in account. The service trims history and trash
        // older than that.
        cleanup.Start();
        AppServices.Cleanup = cleanup;

        try
        {
            await engine.StartAsync();
        }
        catch (Exception ex)
        {
            // Unpublished, so that no remote change or reconcile reaches an engine that is not
            // running; the pages then show it as not running.
            Log($"[Sync] Engine failed to start: {ex.Message}");
            AppServices.SyncEngine = null;
            engine.Dispose();
        }
    }

    /// <summary>
    /// Creates the backup coordinator that erasure-codes files to marketplace peers, the rebalance
    /// service that repairs shard placement, and the shard cleanup hooks. It then brings the local
    /// shard table up to date with the server. It returns without doing anything if any required
    /// service is missing.
    /// </summary>
    private static async Task InitializeBackupCoordinatorAsync()
    {
        if (AppServices.PeerTransport == null || AppServices.PeerConnection == null ||
            AppServices.ShardStore == null || AppServices.Identity == null ||
            AppServices.Database == null)
            return;

        var keyManager = new KeyManager(GrassPaths.KeysDir, new DpapiProtector());
        // A new KeyManager over the same key folder returns the database key stored by
        // InitializeCoreServicesAsync. The coordinator and rebalance service receive that key.
        var dbKey = await keyManager.GetOrCreateDatabaseKeyAsync();

        AppServices.BackupCoordinator = new BackupCoordinator(
            AppServices.PeerTransport!, AppServices.PeerConnection!,
            AppServices.ShardStore!, dbKey, AppServices.Identity!.PeerId);
        AppServices.BackupCoordinator.Log = Log;
        AppServices.BackupCoordinator.OnTransferAttempt = ReportTelemetry;
        // After a backup, every stored or verified shard of the file is marked stale, because the
        // new distribution replaces it. Only the successful new entries are recorded as stored and
        // pushed to the server, and the balance flag is reported last.
        AppServices.BackupCoordinator.OnBackupComplete = async result =>
        {
            try
            {
                var sm = new ShardManager(AppServices.Database!);

                // Old shards of this file are superseded by the new distribution
                var existingShards = await sm.GetShardsForFileAsync(result.FileHash);
                foreach (var shard in existingShards.Where(s => s.Status is "stored" or "verified"))
                    await sm.MarkStaleAsync(shard.FileHash, shard.ShardIndex, shard.PeerId);
                // The logged count covers every existing assignment of the file, including ones
                // already not stored or verified.
                if (existingShards.Count > 0)
                    Log($"[Backup] Marked {existingShards.Count} old shards as stale for {result.FileHash[..8]}...");

                foreach (var entry in result.Entries.Where(e => e.Success))
                {
                    await sm.AssignShardAsync(result.FileHash, entry.ShardIndex, entry.PeerId, result.Metadata.ShardSize, entry.ShardHash);
                    await sm.UpdateStatusAsync(result.FileHash, entry.ShardIndex, entry.PeerId, "stored");
                }
                // Assignments are written before the server push, so a failed push still leaves
                // the local table recording where the shards went.
                Log($"[Backup] Recorded {result.Entries.Count(e => e.Success)} shards in local DB for {result.FileHash[..8]}...");

                var pushRequest = new PushShardMapRequest
                {
                    FileHash = result.FileHash,
                    RelativePath = result.Metadata.RelativePath,
                    Version = result.Metadata.Version,
                    Entries = result.Entries
                        .Where(e => e.Success)
                        .Select(e => new ShardMapEntryDto
                        {
                            ShardIndex = e.ShardIndex,
                            PeerId = e.PeerId,
                            ShardSize = result.Metadata.ShardSize,
                            ShardHash = e.ShardHash
                        })
                        .ToList()
                };
                await AppServices.Api.PushShardMapAsync(pushRequest);
                Log($"[Backup] Shard map pushed to server for {result.FileHash[..8]}...");

                try
                {
                    var unbalanced = await sm.HasUnbalancedShardsAsync();
                    // A failure to report balance has its own catch, so it does not hide a shard
                    // map push that already succeeded.
                    await AppServices.Api.SetRebalanceStatusAsync(unbalanced);
                    if (unbalanced)
                        Log("[Backup] Shards unbalanced — reported needsRebalance to server");
                }
                catch (Exception ex)
                {
                    Log($"[Backup] Failed to report rebalance status: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                Log($"[Backup] Failed to push shard map to server: {ex.Message}");
            }
        };
        // Supplies peers for a backup. It sends the server every peer that already holds any of
        // this user's shards, then asks the marketplace for as many peers as there are
        // erasure-coding shards. It throws when none come back, so the coordinator does not
        // distribute to an empty list.
        AppServices.BackupCoordinator.GetBackupPeers = async () =>
        {
            long shardSize = 64L * 1024 * 1024;
            var currentPeers = new List<string>();
            try
            {
                // A null since value asks for the full shard map. If that fails, the list of
                // current peers is empty and the request still goes out.
                var shardMap = await AppServices.Api.GetShardMapAsync(null);
                if (shardMap.Success && shardMap.Data != null)
                {
                    currentPeers = shardMap.Data
                        .SelectMany(sm => sm.Entries)
                        .Select(e => e.PeerId)
                        .Distinct()
                        .ToList();
                }
            }
            catch { }

            var request = new MarketplacePeerRequest
            {
                ExcludePeerId = AppServices.Identity!.PeerId,
                CurrentPeers = currentPeers,
                NeededCount = ErasureCoding.TotalShards,
                ShardSizeBytes = shardSize
            };
            var result = await AppServices.Api.GetMarketplacePeersAsync(request);
            if (!result.Success || result.Data == null || result.Data.Count == 0)
                throw new InvalidOperationException($"Marketplace returned no peers: {result.ErrorMessage}");

            var peers = new List<PeerInfo>();
            foreach (var peer in result.Data)
            {
                // Each returned peer's candidates are registered first, so the transport can
                // resolve endpoints for peers never seen on the hub.
                AppServices.PeerConnection?.OnPeerDiscovered(peer.PeerId, peer.CandidatesJson);
                peers.Add(new PeerInfo { PeerId = peer.PeerId, LastSeen = DateTime.UtcNow });
            }
            Log($"[Marketplace] Got {peers.Count} peers ({result.Data.Count(p => p.IsExisting)} existing, {result.Data.Count(p => !p.IsExisting)} new)");
            return peers;
        };

        // Wire backup into sync engine
        if (AppServices.SyncEngine != null)
        {
            // Each backup holds ActivityGate for its whole duration, so a background update waits
            // for it. The finally block always exits the gate, even when the backup throws or is
            // cancelled.
            AppServices.SyncEngine.BackupFileAsync = async (fileData, relativePath, version, ct) =>
            {
                if (AppServices.BackupCoordinator == null) return;
                ActivityGate.Enter();
                try
                {
                    await AppServices.BackupCoordinator.BackupAndDistributeAsync(fileData, relativePath, version, ct);
                }
                finally
                {
                    ActivityGate.Exit();
                }
            };
        }

        // Create and start rebalance service
        var shardManager = new ShardManager(AppServices.Database!);
        // The adapter presents the shard manager as the repository the rebalance service expects.
        var shardRepo = new ShardRepositoryAdapter(shardManager);
        var rebalanceService = new RebalanceService(
            AppServices.PeerTransport!, AppServices.PeerConnection!,
            AppServices.ShardStore!, dbKey, AppServices.Identity!.PeerId,
            shardRepo);
        // A cycle is logged only when it was not skipped and did not end healthy, which keeps
        // healthy fifteen-minute cycles out of the log.
        rebalanceService.CycleCompleted += result =>
        {
            if (!result.WasSkipped && result.Status != RebalanceStatus.Healthy)
                Log($"[Rebalance] Cycle: {result.Status}, files={result.FilesProcessed}, " +
                    $"repaired={result.ShardsRepaired}, failed={result.ShardsFailed}, " +
                    $"under-replicated={result.UnderReplicatedCount}");
        };
        // After each cycle, the server's needs-rebalance flag is set to whether the local shard
        // table is still unbalanced, so a repaired state clears it.
        rebalanceService.OnCycleComplete = async result =>
        {
            try
            {
                if (AppServices.Database != null)
                {
                    var stillUnbalanced = await new ShardManager(AppServices.Database).HasUnbalancedShardsAsync();
                    await AppServices.Api.SetRebalanceStatusAsync(stillUnbalanced);
                    if (!stillUnbalanced)
                        Log("[Rebalance] All files balanced (1:1) — cleared needsRebalance");
                }
            }
            catch (Exception ex) { Log($"[Rebalance] Post-cycle balance check failed: {ex.Message}"); }
        };
        // A shard whose hash does not match is reported to the server with the peer, file hash and
        // shard index. The report runs in the background, and any failure is only logged.
        rebalanceService.OnShardHashMismatch = (peerId, fileHash, shardIndex) =>
        {
            Log($"[Rebalance] SHARD HASH MISMATCH: peer={peerId[..Math.Min(8, peerId.Length)]}..., file={fileHash[..Math.Min(8, fileHash.Length)]}..., idx={shardIndex}");
            // Report accusation to server
            _ = Task.Run(async () =>
            {
                try
                {
                    await AppServices.Api.ReportPeerAsync(peerId, $"shard_hash_mismatch:{fileHash}:{shardIndex}");
                }
                catch (Exception ex) { Log($"[Rebalance] Failed to report peer: {ex.Message}"); }
            });
        };
        // The service starts before the shard sync below, so its first cycle may run against the
        // table as it was before that sync.
        rebalanceService.Start();
        AppServices.RebalanceService = rebalanceService;
        Log("[Startup] Rebalance service started (15-min cycle)");

        // Wire shard cleanup into cleanup service
        if (AppServices.Cleanup != null)
        {
            // Cleanup uses the same shard manager and transport, so it can delete stale shards
            // from remote peers.
            AppServices.Cleanup.ShardManager = shardManager;
            AppServices.Cleanup.PeerTransport = AppServices.PeerTransport;
            // Returns the peer ID and endpoint joined by an at sign, or null when no endpoint is
            // known, which lets cleanup skip unreachable peers.
            AppServices.Cleanup.ResolvePeerEndpoint = peerId =>
            {
                var endpoint = AppServices.PeerConnection?.GetBestEndpointAsync(peerId).GetAwaiter().GetResult();
                return endpoint != null ? $"{peerId}@{endpoint}" : null;
            };
            // After stale shards are deleted from peers, the server is told, so its map drops them
            // too.
            AppServices.Cleanup.OnStaleShardsDeleted = async deletedShards =>
            {
                var entries = deletedShards.Select(s => new StaleShardEntry(s.FileHash, s.ShardIndex, s.PeerId)).ToList();
                await AppServices.Api.DeleteStaleShardsAsync(new DeleteStaleShardsRequest { Entries = entries });
            };
            Log("[Startup] Shard cleanup wired into cleanup service");
        }

        // Reconcile shard map with server — catch shards that changed while we were offline.
        // On startup, use incremental changes since last sync. Falls back to full fetch
        // if no previous sync time is recorded (first launch or DB reset).
        try
        {
            // The last sync time is stored as a round-trip string and parsed back as UTC. With no
            // stored value, since is null and the full map is fetched, which happens on first
            // launch.
            var settings = new SettingsManager(AppServices.Database!);
            var lastSync = await settings.GetAsync("last_shard_sync");
            DateTime? since = lastSync != null
                ? DateTime.Parse(lastSync).ToUniversalTime()
                : null;

            var serverShardMap = await AppServices.Api.GetShardMapAsync(since);
            if (serverShardMap.Success && serverShardMap.Data != null && serverShardMap.Data.Count > 0)
            {
                int upsertCount = 0, staleCount = 0;
                foreach (var file in serverShardMap.Data)
                {
                    foreach (var entry in file.Entries)
                    {
                        // Entries the server marks stale are marked stale locally. All other
                        // entries are assigned and set to stored, so the local table follows the
                        // server for each file returned.
                        if (entry.IsStale)
                        {
                            await shardManager.MarkStaleAsync(file.FileHash, entry.ShardIndex, entry.PeerId);
                            staleCount++;
                        }
                        else
                        {
                            await shardManager.AssignShardAsync(file.FileHash, entry.ShardIndex, entry.PeerId, entry.ShardSize, entry.ShardHash);
                            await shardManager.UpdateStatusAsync(file.FileHash, entry.ShardIndex, entry.PeerId, "stored");
                            upsertCount++;
                        }
                    }
                }
                // For example, two files with four active and two stale entries log 4 active, 2
                // stale, 2 files.
                Log($"[Startup] Shard sync: {upsertCount} active, {staleCount} stale ({serverShardMap.Data.Count} files, since={lastSync ?? "full"})");

                // Report needsRebalance if local shard DB shows unbalanced files
                var unbalanced = await shardManager.HasUnbalancedShardsAsync();
                await AppServices.Api.SetRebalanceStatusAsync(unbalanced);
                if (unbalanced)
                    Log("[Startup] Shards unbalanced — reported needsRebalance to server");
            }
            else
            {
                // An empty or failed response is logged as no changes, and the timestamp below
                // still advances.
                Log($"[Startup] No shard changes since last sync ({lastSync ?? "never"})");
            }

            // Record this sync time for next startup
            await settings.SetAsync("last_shard_sync", DateTime.UtcNow.ToString("o"));
        }
        catch (Exception ex)
        {
            // An exception skips the timestamp update, so the next startup asks for changes since
            // the same earlier point again.
            Log($"[Startup] Shard sync failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Restores the offered storage capacity from settings onto the gRPC sync service. The setting
    /// defaults to -1 when missing, and then nothing is applied. A saved 0 is applied as 0 bytes
    /// offered.
    /// </summary>
    private static async Task ApplySavedCapacityAsync()
    {
        if (AppServices.Database == null || AppServices.GrpcServer == null) return;
        try
        {
            var settings = new SettingsManager(AppServices.Database);
            var savedBytes = await settings.GetLongAsync("storage.offered_bytes", -1);
            if (savedBytes >= 0)
            {
                AppServices.GrpcServer.SyncService.OfferedCapacityBytes = savedBytes;
                // Shown in binary gigabytes with no decimals, so 53687091200 bytes logs as 50 GB.
                Log($"[Startup] Applied saved storage capacity: {savedBytes / (1024.0 * 1024 * 1024):F0} GB");
            }
        }
        catch (Exception ex)
        {
            Log($"[Startup] Failed to apply saved capacity: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs an hour after bootstrap and then daily. It caps the offered capacity at what the drive
    /// allows, prunes stored shards above the new cap, and re-registers capacity with the server.
    /// An offered value of zero or less means storage is off and nothing is checked.
    /// </summary>
    private static async Task EnforceStorageCapacityAsync()
    {
        if (AppServices.Database == null || AppServices.GrpcServer == null) return;
        try
        {
            var settings = new SettingsManager(AppServices.Database);
            var offeredBytes = await settings.GetLongAsync("storage.offered_bytes", -1);
            if (offeredBytes <= 0)
            {
                Log("[CapacityCheck] Storage disabled or not configured — skipping");
                return;
            }

            // Measure current drive
            var driveInfo = new DriveInfo(Path.GetPathRoot(GrassPaths.SyncRoot)!);
            // Max allowed = larger of 30% of drive size and 50% of free space
            var thirtyPercentOfTotal = (long)(driveInfo.TotalSize * 0.3);
            // The cap is the larger of 30% of the drive and half of the free space. On a 500 GB
            // drive with 100 GB free, these are 150 GB and 50 GB, so the cap is 150 GB.
            var halfOfFree = (long)(driveInfo.AvailableFreeSpace * 0.5);
            var maxAllowed = Math.Max(thirtyPercentOfTotal, halfOfFree);

            Log($"[CapacityCheck] Offered: {offeredBytes / (1024.0 * 1024 * 1024):F1} GB, " +
                $"Drive max: {maxAllowed / (1024.0 * 1024 * 1024):F1} GB " +
                $"(total: {driveInfo.TotalSize / (1024.0 * 1024 * 1024):F0} GB, " +
                $"free: {driveInfo.AvailableFreeSpace / (1024.0 * 1024 * 1024):F0} GB)");

            // Offers within the cap are left alone and nothing is re-registered. Continuing the
            // example, an offer of 120 GB stays, while 200 GB is lowered to 150 GB.
            if (offeredBytes <= maxAllowed)
            {
                Log("[CapacityCheck] Within limits — no adjustment needed");
                return;
            }

            // ── Clamp the offered capacity ──
            Log($"[CapacityCheck] Clamping from {offeredBytes / (1024.0 * 1024 * 1024):F1} GB " +
                $"to {maxAllowed / (1024.0 * 1024 * 1024):F1} GB");
            // The new value is saved before it is applied, so the next startup restores the capped
            // value.
            offeredBytes = maxAllowed;
            await settings.SetLongAsync("storage.offered_bytes", offeredBytes);
            AppServices.GrpcServer.SyncService.OfferedCapacityBytes = offeredBytes;

            // ── Prune excess shards ──
            var storedForOthers = AppServices.ShardStore?.GetTotalStorageUsed() ?? 0;
            // Shards held for others are pruned only when the shard store's total is above the new
            // cap.
            if (storedForOthers > offeredBytes)
            {
                Log($"[CapacityCheck] Stored-for-others ({storedForOthers / (1024.0 * 1024 * 1024):F1} GB) " +
                    $"exceeds new capacity — pruning...");
                await PruneExcessShardsInBackgroundAsync(offeredBytes, storedForOthers);
            }

            // ── Re-register with server ──
            await ReRegisterCapacityAsync(offeredBytes);

            Log("[CapacityCheck] Enforcement complete");
        }
        catch (Exception ex)
        {
            Log($"[CapacityCheck] Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes stored shards until at least the excess has been freed, then reports the deleted
    /// shards to the server. It goes through one folder per file hash under ShardsDir and takes
    /// shards from the end of the collected list.
    /// </summary>
    private static async Task PruneExcessShardsInBackgroundAsync(long newCapacity, long storedForOthers)
    {
        if (AppServices.ShardStore == null || AppServices.Identity == null) return;

        // For example, holding 10.1 GB against a new cap of 10.0 GB gives an excess of 0.1 GB,
        // about 107 MB.
        var excessBytes = storedForOthers - newCapacity;
        Log($"[CapacityCheck] Pruning {excessBytes / (1024.0 * 1024 * 1024):F2} GB of shards...");

        var shardsDir = GrassPaths.ShardsDir;
        if (!Directory.Exists(shardsDir)) return;

        // Collect all stored shards with their sizes
        var allShards = new List<(string fileHash, int index, int size)>();
        // Each subfolder name is taken as a file hash, and its indices and sizes come from the
        // shard store, not from the file system.
        foreach (var fileHashDir in Directory.GetDirectories(shardsDir))
        {
            var fileHash = Path.GetFileName(fileHashDir);
            foreach (var index in AppServices.ShardStore.GetStoredShardIndices(fileHash))
            {
                // Sizes are cast to int, which holds for shards of a few tens of megabytes each.
                var size = (int)AppServices.ShardStore.GetShardSize(fileHash, index);
                allShards.Add((fileHash, index, size));
            }
        }

        // Evict starting from the end of the collected list
        allShards.Reverse();

        var evicted = new List<(string fileHash, int index, int size)>();
        long evictedBytes = 0;

        foreach (var shard in allShards)
        {
            // The check runs before each removal, so the freed total can go past the excess by up
            // to one shard. With 64 MiB shards and 100 MB of excess, two shards go, freeing 128
            // MiB.
            if (evictedBytes >= excessBytes) break;
            AppServices.ShardStore.RemoveShard(shard.fileHash, shard.index);
            evicted.Add(shard);
            evictedBytes += shard.size;
        }

        if (evicted.Count > 0)
        {
            try
            {
                // Each eviction is reported with its hash, index and size, so the server can
                // update its map. Reporting errors are logged and the shards stay deleted.
                var request = new EvictShardsRequest
                {
                    PeerId = AppServices.Identity.PeerId,
                    Entries = evicted.Select(e => new EvictedShardEntry(e.fileHash, e.index, e.size)).ToList()
                };
                var evictResult = await AppServices.Api.EvictShardsAsync(request);
                if (evictResult.Success)
                    Log($"[CapacityCheck] Reported {evicted.Count} evicted shards to server");
                else
                    Log($"[CapacityCheck] Failed to report evictions: {evictResult.ErrorMessage}");
            }
            catch (Exception ex)
            {
                Log($"[CapacityCheck] Failed to report evictions: {ex.Message}");
            }
        }

        Log($"[CapacityCheck] Pruned {evicted.Count} shards ({evictedBytes / (1024.0 * 1024 * 1024):F2} GB)");
    }

    /// <summary>
    /// Registers this node with the server again using the offered capacity and the current
    /// candidates, NAT type and version. The endpoint is built from the peer ID, the external IP
    /// with a placeholder when none is known, and the gRPC port.
    /// </summary>
    private static async Task ReRegisterCapacityAsync(long offeredBytes)
    {
        if (AppServices.Identity == null) return;
        try
        {
            var currentVersion = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
            var request = new RegisterBackupPeerRequest
            {
                PeerId = AppServices.Identity.PeerId,
                Endpoint = $"{AppServices.Identity.PeerId}@{AppServices.ExternalIp ?? "0.0.0.0"}:{AppServices.GrpcPort}",
                CapacityBytes = offeredBytes,
                CandidatesJson = AppServices.LocalCandidatesJson,
                NatType = AppServices.DetectedNatType.ToString(),
                ClientVersion = currentVersion
            };
            var result = await AppServices.Api.RegisterBackupPeerAsync(request);
            if (result.Success)
                Log($"[CapacityCheck] Re-registered capacity with server: {offeredBytes / (1024.0 * 1024 * 1024):F1} GB");
            else
                Log($"[CapacityCheck] Failed to re-register: {result.ErrorMessage}");
        }
        catch (Exception ex)
        {
            Log($"[CapacityCheck] Failed to re-register: {ex.Message}");
        }
    }
    /// <summary>
    /// Runs once in the background at startup. For every file with backed-up shards, it checks that
    /// each stored or verified shard assigned to this node is still on disk. Missing shards are
    /// marked lost and reported to the server, and a rebalance is requested.
    /// </summary>
    private static async Task RunShardIntegrityScanAsync()
    {
        if (AppServices.ShardStore == null || AppServices.Database == null || AppServices.Identity == null) return;

        try
        {
            Log("[ShardIntegrity] Starting shard integrity scan...");
            var shardManager = new ShardManager(AppServices.Database!);

            // Get all files we've stored shards for (from our DB)
            var backedUpFiles = await shardManager.GetAllBackedUpFileHashesAsync();
            var lostShards = new List<(string FileHash, int ShardIndex, string PeerId)>();

            // The directory check comes after the file hashes are read. When ShardsDir is missing,
            // the scan ends without marking anything.
            if (!Directory.Exists(GrassPaths.ShardsDir))
            {
                Log("[ShardIntegrity] No shards directory — scan complete");
                return;
            }

            foreach (var fileHash in backedUpFiles)
            {
                var shards = await shardManager.GetShardsForFileAsync(fileHash);
                // Only shards assigned to this node's own peer ID are checked, since only those
                // can be looked for in the local store.
                foreach (var shard in shards.Where(s =>
                    s.Status is "stored" or "verified" &&
                    s.PeerId == AppServices.Identity!.PeerId))
                {
                    // Check if shard file exists on disk
                    if (!AppServices.ShardStore.HasShard(fileHash, shard.ShardIndex))
                    {
                        await shardManager.UpdateStatusAsync(fileHash, shard.ShardIndex, shard.PeerId, "lost");
                        lostShards.Add((fileHash, shard.ShardIndex, shard.PeerId));
                        Log($"[ShardIntegrity] Shard missing from disk: {fileHash[..8]}.../{shard.ShardIndex}");
                    }
                }
            }

            if (lostShards.Count > 0)
            {
                Log($"[ShardIntegrity] Found {lostShards.Count} lost shards — reporting to server");
                try
                {
                    var entries = lostShards.Select(s => new StaleShardEntry(s.FileHash, s.ShardIndex, s.PeerId)).ToList();
                    // Lost shards are reported through the stale-shard endpoint, so the server
                    // drops them from its map.
                    await AppServices.Api.DeleteStaleShardsAsync(new DeleteStaleShardsRequest { Entries = entries });
                    Log($"[ShardIntegrity] Reported {lostShards.Count} lost shards to server");
                }
                catch (Exception ex)
                {
                    Log($"[ShardIntegrity] Failed to report lost shards: {ex.Message}");
                }
                // The rebalance flag is set whether or not the report succeeded, and a failure
                // here is ignored.
                try { await AppServices.Api.SetRebalanceStatusAsync(true); } catch { }
            }
            else
            {
                Log("[ShardIntegrity] All shards intact");
            }
        }
        catch (Exception ex)
        {
            Log($"[ShardIntegrity] Scan failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Turns engine status changes into ActivityGate entry and exit and into the tray icon colour
    /// and tooltip. The gate changes only when syncing starts or stops, so repeated Syncing events
    /// count once. For example, Syncing, Syncing, Idle gives one Enter and one Exit.
    /// </summary>
    private void OnSyncStatusChanged(object? sender, SyncStatusChangedEventArgs e)
    {
        // Tell ActivityGate when we enter/exit syncing state
        if (e.Status == SyncStatus.Syncing && !_syncActive)
        {
            _syncActive = true;
            ActivityGate.Enter();
        }
        else if (e.Status != SyncStatus.Syncing && _syncActive)
        {
            _syncActive = false;
            ActivityGate.Exit();
        }

        // Error messages are logged here, before the UI thread shows them, so they are kept even
        // when no tray icon exists.
        if (e.Status == SyncStatus.Error)
            Log($"[Tray] Status -> Error: {e.Message}");

        Dispatcher.Invoke(() =>
        {
            if (_trayIcon == null) return;

            // Syncing shows blue, Error shows yellow with the message, and every other status
            // shows green with the idle peer-count tooltip.
            var (color, tooltip) = e.Status switch
            {
                SyncStatus.Syncing => ("blue", "Grass - Syncing..."),
                SyncStatus.Error => ("yellow", $"Grass - Error: {e.Message}"),
                _ => ("green", GetIdleTooltip())
            };

            _trayIcon.Icon = TrayIconHelper.CreateTrayIcon(color);
            _trayIcon.ToolTipText = tooltip;
        });
    }

    /// <summary>
    /// Replaces the tooltip with the current file name and how many bytes have moved so far. The
    /// next status change restores the idle or syncing text.
    /// </summary>
    private void OnTransferProgress(object? sender, Grass.Core.Interfaces.TransferProgress e)
    {
        Dispatcher.Invoke(() =>
        {
            if (_trayIcon == null) return;

            var fileName = Path.GetFileName(e.FilePath);
            var sent = FormatBytes(e.BytesTransferred);
            var total = FormatBytes(e.TotalSize);
            _trayIcon.ToolTipText = $"Grass - Syncing: {fileName} ({sent} / {total})";
        });
    }

    /// <summary>
    /// Formats a byte count with binary units and one decimal. For example, 1536 gives 1.5 KB,
    /// 1048576 gives 1.0 MB, and 1023 stays as 1023 B.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
        if (bytes >= 1024L * 1024)
            return $"{bytes / (1024.0 * 1024):F1} MB";
        if (bytes >= 1024L)
            return $"{bytes / 1024.0:F1} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// Refreshes the idle tooltip from any thread by dispatching to the UI thread. It is called on
    /// peer discovery and disconnect, and it runs even while syncing, so it can replace the syncing
    /// text with the idle text.
    /// </summary>
    private static void UpdateTrayTooltip()
    {
        if (Current is App app)
            app.Dispatcher.Invoke(() =>
            {
                if (app._trayIcon != null)
                    app._trayIcon.ToolTipText = GetIdleTooltip();
            });
    }

    private static string GetIdleTooltip()
    {
        // Before bootstrap creates the peer connection service, the count is zero and the no-peers
        // text is shown.
        var connected = AppServices.PeerConnection?.ConnectedPeerCount ?? 0;
        // One peer reads as 1 peer and any other positive count adds an s, for example 3 peers.
        return connected <= 0 ? "Grass - Watching (no peers)" : $"Grass - Synced ({connected} peer{(connected == 1 ? "" : "s")})";
    }

    /// <summary>
    /// Opens the Grass root in the shell, not the sync folder inside it, because UseShellExecute
    /// lets the shell open a folder path.
    /// </summary>
    public static void OpenSyncFolder()
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = GrassPaths.GrassRoot,
            UseShellExecute = true
        });
    }
}
