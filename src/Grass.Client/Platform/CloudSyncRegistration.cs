/*
 * Registers a folder as a Windows cloud-files sync root through StorageProviderSyncRootManager,
 * then connects to it with the native CfConnectSyncRoot so Explorer treats it as a cloud provider.
 * The root ID is built from the current user's SID, so each Windows account gets its own root. The
 * static connection key and flag are the process-wide record of the single open connection:
 * RegisterAsync and Unregister both call Disconnect first, so an earlier key is closed before it
 * is replaced or the root goes away. Failures are logged through App.Log and never thrown to
 * callers.
 */
using System.Runtime.InteropServices;

namespace Grass.Client.Platform;

public static class CloudSyncRegistration
{
    // CfApi constants for CF_CALLBACK_TYPE_NONE notification
    private const uint CF_CALLBACK_TYPE_NONE = 0xFFFFFFFF;
    private const uint CF_CONNECT_FLAG_NONE = 0;

    /// <summary>
    /// Holds the key returned by CfConnectSyncRoot. It is meaningful only while _isConnected is
    /// true, because the out parameter also writes it when the connect call fails.
    /// </summary>
    private static long _connectionKey;
    private static bool _isConnected;

    /// <summary>
    /// Sequential layout mirrors the native callback table entry: a callback type followed by a
    /// function pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CF_CALLBACK_REGISTRATION
    {
        public uint Type;
        public nint Callback;
    }

    /// <summary>
    /// Unicode marshalling passes the path as UTF-16. The int result is an HRESULT, and any
    /// non-negative value means success.
    /// </summary>
    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    private static extern int CfConnectSyncRoot(
        string SyncRootPath,
        CF_CALLBACK_REGISTRATION[] CallbackTable,
        nint CallbackContext,
        uint ConnectFlags,
        out long ConnectionKey);

    [DllImport("cldapi.dll")]
    private static extern int CfDisconnectSyncRoot(long ConnectionKey);

    /// <summary>
    /// For example, a user SID "S-1-5-21-…" gives "Grass!S-1-5-21-…!Personal". Registration,
    /// removal and lookup all use this same string, so they match only within the same Windows
    /// account.
    /// </summary>
    private static string GetSyncRootId()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var sid = identity.User!.Value;
        return $"Grass!{sid}!Personal";
    }

    /// <summary>
    /// Every exception is caught and logged, so awaiting this task never reports a failure. Callers
    /// that need the outcome can check IsRegistered afterwards.
    /// </summary>
    public static async Task RegisterAsync(string syncRootPath)
    {
        try
        {
            // The folder has to exist before GetFolderFromPathAsync can return a StorageFolder for
            // it.
            if (!Directory.Exists(syncRootPath))
                Directory.CreateDirectory(syncRootPath);

            var syncRootId = GetSyncRootId();

            // Unregister any previous registration for this ID
            try
            {
                // Removing any existing root with this ID first means Register applies the current
                // settings instead of running into the old entry.
                Windows.Storage.Provider.StorageProviderSyncRootManager.Unregister(syncRootId);
            }
            catch { /* Not registered — fine */ }

            var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(syncRootPath);

            // Resolve the app icon for Explorer
            var iconResource = GetIconResource();
            App.Log($"[CfApi] Registering with icon: {iconResource}");

            // Full hydration, always-full population and last-write-time in-sync rules are passed
            // as fixed values. Context stores the sync root path as UTF-8 bytes.
            Windows.Storage.Provider.StorageProviderSyncRootManager.Register(
                new Windows.Storage.Provider.StorageProviderSyncRootInfo
                {
                    Id = syncRootId,
                    Path = folder,
                    DisplayNameResource = "Grass",
                    IconResource = iconResource,
                    HydrationPolicy = Windows.Storage.Provider.StorageProviderHydrationPolicy.Full,
                    HydrationPolicyModifier = Windows.Storage.Provider.StorageProviderHydrationPolicyModifier.None,
                    PopulationPolicy = Windows.Storage.Provider.StorageProviderPopulationPolicy.AlwaysFull,
                    InSyncPolicy = Windows.Storage.Provider.StorageProviderInSyncPolicy.FileLastWriteTime | Windows.Storage.Provider.StorageProviderInSyncPolicy.DirectoryLastWriteTime,
                    Version = "1.0.0",
                    ShowSiblingsAsGroup = false,
                    HardlinkPolicy = Windows.Storage.Provider.StorageProviderHardlinkPolicy.None,
                    Context = Windows.Security.Cryptography.CryptographicBuffer.ConvertStringToBinary(syncRootPath, Windows.Security.Cryptography.BinaryStringEncoding.Utf8)
                });

            App.Log("[CfApi] Sync root registered successfully");

            // Connect to sync root so Explorer shows Grass as a cloud drive
            Disconnect();
            // The Disconnect call just before this closes any earlier connection, so its key is
            // not overwritten and left open. A table whose only entry has the NONE type registers
            // no callbacks, because that entry also ends the table.
            var callbacks = new CF_CALLBACK_REGISTRATION[]
            {
                new() { Type = CF_CALLBACK_TYPE_NONE, Callback = nint.Zero }
            };

            var hr = CfConnectSyncRoot(syncRootPath, callbacks, nint.Zero, CF_CONNECT_FLAG_NONE, out _connectionKey);
            // On failure _isConnected stays false, so Disconnect will not pass the stale key that
            // was written to _connectionKey.
            if (hr >= 0)
            {
                _isConnected = true;
                App.Log("[CfApi] Connected to sync root");
            }
            else
            {
                App.Log($"[CfApi] CfConnectSyncRoot failed: 0x{hr:X8}");
            }
        }
        catch (Exception ex)
        {
            App.Log($"[CfApi] Registration failed: {ex.Message}");
        }
    }

    public static void Disconnect()
    {
        // The flag makes repeated calls harmless. The HRESULT from CfDisconnectSyncRoot is
        // ignored, and the flag is cleared either way.
        if (_isConnected)
        {
            CfDisconnectSyncRoot(_connectionKey);
            _isConnected = false;
            App.Log("[CfApi] Disconnected from sync root");
        }
    }

    public static void Unregister()
    {
        try
        {
            // The connection is closed before the root is unregistered. If unregistering then
            // throws, the process is already disconnected and only a log entry records the
            // failure.
            Disconnect();
            Windows.Storage.Provider.StorageProviderSyncRootManager.Unregister(GetSyncRootId());
            App.Log("[CfApi] Sync root unregistered");
        }
        catch (Exception ex)
        {
            App.Log($"[CfApi] Unregister failed: {ex.Message}");
        }
    }

    public static bool IsRegistered()
    {
        try
        {
            var roots = Windows.Storage.Provider.StorageProviderSyncRootManager.GetCurrentSyncRoots();
            var grassId = GetSyncRootId();
            foreach (var root in roots)
            {
                // IDs are compared without regard to case. An exception while listing the roots
                // also returns false, so false can mean either "not registered" or "could not
                // query".
                if (string.Equals(root.Id, grassId, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tries three icon sources in order: the bundled .ico copied to local app data, then the first
    /// icon resource of the executable, then a system resource string.
    /// </summary>
    private static string GetIconResource()
    {
        // Deploy the .ico to a known location so CF API can reference it
        var iconDest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Grass", "grass.ico");
        try
        {
            // Looks for Assets\grass.ico beside the executing assembly. If no directory can be
            // resolved, or the file is absent, the code falls through to the next source.
            var exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            if (exeDir != null)
            {
                var iconSource = Path.Combine(exeDir, "Assets", "grass.ico");
                if (File.Exists(iconSource))
                {
                    var destDir = Path.GetDirectoryName(iconDest)!;
                    if (!Directory.Exists(destDir))
                        Directory.CreateDirectory(destDir);

                    // The icon is overwritten on every registration, so a newer bundled icon
                    // replaces the deployed copy.
                    File.Copy(iconSource, iconDest, overwrite: true);
                    App.Log($"[CfApi] Deployed icon to {iconDest}");
                    return iconDest;
                }
                App.Log($"[CfApi] Icon not found at {iconSource}");
            }
        }
        catch (Exception ex)
        {
            App.Log($"[CfApi] Icon deploy failed: {ex.Message}");
        }

        // Fallback: use the running exe's own icon (first icon)
        var exePath = Environment.ProcessPath;
        // Any process path containing "dotnet" skips the exe icon, so running under the dotnet
        // host does not use the host's icon. For example, "C:\dotnet-tools\grass.exe" would also
        // be skipped.
        if (!string.IsNullOrEmpty(exePath) && !exePath.Contains("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            App.Log($"[CfApi] Using exe icon: {exePath},0");
            return $"{exePath},0";
        }

        // Last resort: known-good Windows icon
        App.Log("[CfApi] Falling back to system icon");
        return @"%SystemRoot%\system32\imageres.dll,-1043";
    }
}
