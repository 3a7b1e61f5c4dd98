/*
 * Computes the folder and file paths the app uses. Shared locations sit under local application
 * data and the user profile, and per-user locations need a signed-in user. SetUserContext stores
 * the email and display name in static fields for the whole process. Until it is called, SyncRoot,
 * UserAppData and every path built on them throw. EnsureDirectories creates the folders, and
 * MigrateIfNeeded moves a single-user layout kept directly under AppData and GrassRoot into the
 * per-user layout.
 */
namespace Grass.Data;

public static class GrassPaths
{
    public static string AppData => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Grass");

    public static string GrassRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Grass");

    public static string LogsDir => Path.Combine(AppData, "logs");
    public static string ShardsDir => Path.Combine(AppData, "shards");

    private static string? _userEmail;
    private static string? _userDisplayName;

    public static bool IsUserContextSet => _userEmail != null;

    public static void SetUserContext(string email, string displayName)
    {
        _userEmail = email.ToLowerInvariant();
        _userDisplayName = displayName.Trim();
    }

    /// <summary>
    /// Folder name for the user's sync folder: "Full Name email@example.com"
    /// </summary>
    private static string UserFolderName => $"{_userDisplayName} {_userEmail}";

    /// <summary>
    /// User-specific root folder — this is what gets synced across all devices
    /// Example: ~/Grass/John Smith john@example.com/
    /// </summary>
    public static string SyncRoot
    {
        get
        {
            if (!IsUserContextSet)
                throw new InvalidOperationException("User context not set. Call SetUserContext() after authentication.");
            return Path.Combine(GrassRoot, UserFolderName);
        }
    }

    /// <summary>
    /// This path is keyed by email alone, so a changed display name keeps the same database and
    /// keys but yields a different SyncRoot.
    /// </summary>
    public static string UserAppData
    {
        get
        {
            if (!IsUserContextSet)
                throw new InvalidOperationException("User context not set. Call SetUserContext() after authentication.");
            return Path.Combine(AppData, "users", _userEmail!);
        }
    }

    public static string DatabasePath => Path.Combine(UserAppData, "grass.db");
    public static string KeysDir => Path.Combine(UserAppData, "keys");
    public static string HistoryDir => Path.Combine(UserAppData, "history");
    public static string TrashDir => Path.Combine(UserAppData, "trash");

    /// <summary>
    /// Needs no user context, so it can run before sign-in.
    /// </summary>
    public static void EnsureSharedDirectories()
    {
        foreach (var dir in new[] { AppData, LogsDir, ShardsDir })
        {
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        if (!Directory.Exists(GrassRoot))
            Directory.CreateDirectory(GrassRoot);
    }

    public static void EnsureUserDirectories()
    {
        if (!IsUserContextSet)
            throw new InvalidOperationException("User context not set. Call SetUserContext() after authentication.");

        foreach (var dir in new[] { UserAppData, KeysDir, HistoryDir, TrashDir })
        {
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        if (!Directory.Exists(SyncRoot))
            Directory.CreateDirectory(SyncRoot);
    }

    /// <summary>
    /// Creates the per-user folders only when a user is set, so it can be called both before and
    /// after sign-in.
    /// </summary>
    public static void EnsureDirectories()
    {
        EnsureSharedDirectories();
        if (IsUserContextSet)
            EnsureUserDirectories();
    }

    public static void MigrateIfNeeded()
    {
        if (!IsUserContextSet)
            return;

        var oldDb = Path.Combine(AppData, "grass.db");
        var oldKeys = Path.Combine(AppData, "keys");
        var oldHistory = Path.Combine(AppData, "history");
        var oldTrash = Path.Combine(AppData, "trash");

        // Runs only while a legacy database exists and the per-user one does not. Once the move
        // below succeeds, later calls return here.
        if (!File.Exists(oldDb) || File.Exists(DatabasePath))
            return;

        EnsureUserDirectories();
        File.Move(oldDb, DatabasePath);
        MoveDirectoryContents(oldKeys, KeysDir);
        MoveDirectoryContents(oldHistory, HistoryDir);
        MoveDirectoryContents(oldTrash, TrashDir);

        // Move synced files from GrassRoot into the user's sync folder
        var files = Directory.GetFiles(GrassRoot);
        foreach (var file in files)
        {
            var dest = Path.Combine(SyncRoot, Path.GetFileName(file));
            // File.Move throws if a file with that name already exists in SyncRoot, and the
            // remaining moves then do not happen.
            File.Move(file, dest);
        }

        var dirs = Directory.GetDirectories(GrassRoot);
        foreach (var dir in dirs)
        {
            // Names containing '@' are per-user sync folders, and SyncRoot is one of them, so it
            // is never moved into itself.
            var name = Path.GetFileName(dir);
            if (!name.Contains('@'))  // Skip other users' sync folders
            {
                var dest = Path.Combine(SyncRoot, name);
                if (!Directory.Exists(dest))
                    Directory.Move(dir, dest);
            }
        }
    }

    /// <summary>
    /// Moves top-level files and folders one by one. Any item whose name already exists at the
    /// destination stays in the source, and the source folder itself is not removed.
    /// </summary>
    private static void MoveDirectoryContents(string source, string destination)
    {
        if (!Directory.Exists(source))
            return;

        Directory.CreateDirectory(destination);

        foreach (var file in Directory.GetFiles(source))
        {
            var dest = Path.Combine(destination, Path.GetFileName(file));
            if (!File.Exists(dest))
                File.Move(file, dest);
        }

        foreach (var dir in Directory.GetDirectories(source))
        {
            var dest = Path.Combine(destination, Path.GetFileName(dir));
            if (!Directory.Exists(dest))
                Directory.Move(dir, dest);
        }
    }
}
