/*
 * Verifies that GrassPaths moves an old single-user layout into per-user folders once a user
 * context is set. The class points HOME and XDG_DATA_HOME at a temporary folder for each test and
 * restores them afterwards.
 */
using Grass.Data;

namespace Grass.Tests;

/// <summary>GrassPaths reads the user profile and local app data from the environment.</summary>
public class GrassPathsTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the old values are captured before
    /// being overwritten.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("grass-home-").FullName;
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public GrassPathsTests()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_home, "data"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
        Directory.Delete(_home, true);
    }

    [Fact]
    public void OldSingleUserLayoutMovesIntoTheUsersFolders()
    {
        var appData = Path.Combine(_home, "data", "Grass");
        var grassRoot = Path.Combine(_home, "Grass");
        Directory.CreateDirectory(Path.Combine(appData, "keys"));
        File.WriteAllText(Path.Combine(appData, "grass.db"), "db");
        File.WriteAllText(Path.Combine(appData, "keys", "db.key"), "key");
        Directory.CreateDirectory(Path.Combine(grassRoot, "Photos"));
        // A folder already named like another user's sync root, which must stay where it is.
        Directory.CreateDirectory(Path.Combine(grassRoot, "Bo Other bo@x.org"));
        File.WriteAllText(Path.Combine(grassRoot, "notes.txt"), "n");

        GrassPaths.SetUserContext("Ann@X.org", " Ann Lee ");
        GrassPaths.MigrateIfNeeded();

        Assert.Equal(Path.Combine(grassRoot, "Ann Lee ann@x.org"), GrassPaths.SyncRoot);
        Assert.Equal(Path.Combine(appData, "users", "ann@x.org", "grass.db"), GrassPaths.DatabasePath);
        Assert.Equal("db", File.ReadAllText(GrassPaths.DatabasePath));
        Assert.Equal("key", File.ReadAllText(Path.Combine(GrassPaths.KeysDir, "db.key")));
        Assert.True(File.Exists(Path.Combine(GrassPaths.SyncRoot, "notes.txt")));
        Assert.True(Directory.Exists(Path.Combine(GrassPaths.SyncRoot, "Photos")));
        Assert.True(Directory.Exists(Path.Combine(grassRoot, "Bo Other bo@x.org")));
        // The database is moved, not copied, so nothing remains at the old path.
        Assert.False(File.Exists(Path.Combine(appData, "grass.db")));
    }
}
