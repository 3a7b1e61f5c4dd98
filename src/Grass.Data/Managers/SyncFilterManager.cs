/*
 * Stores path filter rules in sync_filters and decides whether a relative path should be left out
 * of syncing. Rules are added, toggled, removed and listed through the database. IsExcludedAsync
 * loads the enabled rules and passes them to the static IsExcluded, which callers that already
 * hold a list can call directly for each path. Only Exclude rules take part in matching. Matching
 * ignores case, and backslashes in both the path and the pattern become forward slashes.
 */
using Microsoft.Data.Sqlite;
using Grass.Core.Models;

namespace Grass.Data.Managers;

public class SyncFilterManager
{
    private readonly GrassDatabase _db;

    public SyncFilterManager(GrassDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// New rules start enabled. The filter type is stored as its enum name, and the batch returns
    /// last_insert_rowid() as the new id.
    /// </summary>
    public async Task<long> AddFilterAsync(string pattern, SyncFilterType filterType = SyncFilterType.Exclude)
    {
        var result = await _db.ExecuteScalarAsync(
            """
            INSERT INTO sync_filters (pattern, filter_type, enabled)
            VALUES (@pattern, @type, 1);
            SELECT last_insert_rowid();
            """,
            new SqliteParameter("@pattern", pattern),
            new SqliteParameter("@type", filterType.ToString()));
        return Convert.ToInt64(result);
    }

    public async Task RemoveFilterAsync(long id)
    {
        await _db.ExecuteAsync(
            "DELETE FROM sync_filters WHERE id = @id",
            new SqliteParameter("@id", id));
    }

    public async Task SetEnabledAsync(long id, bool enabled)
    {
        // enabled is written as 1 or 0, which the enabled = 1 query and MapFilter both expect.
        await _db.ExecuteAsync(
            "UPDATE sync_filters SET enabled = @enabled WHERE id = @id",
            new SqliteParameter("@enabled", enabled ? 1 : 0),
            new SqliteParameter("@id", id));
    }

    public async Task<List<SyncFilter>> GetAllFiltersAsync()
    {
        return await _db.QueryAsync(
            "SELECT id, pattern, filter_type, enabled, created_at FROM sync_filters ORDER BY id",
            MapFilter);
    }

    public async Task<List<SyncFilter>> GetEnabledFiltersAsync()
    {
        return await _db.QueryAsync(
            "SELECT id, pattern, filter_type, enabled, created_at FROM sync_filters WHERE enabled = 1 ORDER BY id",
            MapFilter);
    }

    public async Task<bool> IsExcludedAsync(string relativePath)
    {
        // Each call runs a fresh query, so code that checks many paths should load the list once
        // and call IsExcluded.
        var filters = await GetEnabledFiltersAsync();
        return IsExcluded(relativePath, filters);
    }

    /// <summary>
    /// Synchronous overload for callers that already have the filter list (hot‑path optimisation).
    /// </summary>
    public static bool IsExcluded(string relativePath, IReadOnlyList<SyncFilter> filters)
    {
        if (filters.Count == 0) return false;

        // Normalise path separators to forward slash for matching
        var normalised = relativePath.Replace('\\', '/');

        foreach (var filter in filters)
        {
            // Rules of any other filter type are skipped, so they never override an exclude rule.
            if (filter.FilterType != SyncFilterType.Exclude) continue;

            if (MatchesPattern(normalised, filter.Pattern))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A trailing slash is trimmed, so "build/" acts the same as "build". Without a star, "build"
    /// matches "build", "build/out/a.dll" and "src/build", but not "src/build/a.cs", because the
    /// leaf check looks only at the last segment.
    /// </summary>
    internal static bool MatchesPattern(string normalizedPath, string pattern)
    {
        // Normalise the pattern the same way
        var normalisedPattern = pattern.Replace('\\', '/').TrimEnd('/');

        // Exact folder match: pattern "build" matches folder named "build"
        // and anything inside it
        if (!normalisedPattern.Contains('*'))
        {
            // Exact match on the full relative path
            if (string.Equals(normalizedPath, normalisedPattern, StringComparison.OrdinalIgnoreCase))
                return true;

            // Match when the file is inside that folder
            if (normalizedPath.StartsWith(normalisedPattern + "/", StringComparison.OrdinalIgnoreCase))
                return true;

            // Also check just the leaf (file or folder name)
            var leaf = normalizedPath.Contains('/')
                ? normalizedPath[(normalizedPath.LastIndexOf('/') + 1)..]
                : normalizedPath;

            if (string.Equals(leaf, normalisedPattern, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        // Basic wildcard matching: "*.tmp" matches files ending with .tmp
        var fileName = normalizedPath.Contains('/')
            ? normalizedPath[(normalizedPath.LastIndexOf('/') + 1)..]
            : normalizedPath;

        // Convert simple glob to a check
        if (normalisedPattern.StartsWith('*'))
        {
            var suffix = normalisedPattern[1..]; // e.g. ".tmp"
            // For "*.tmp" the suffix is ".tmp", so "a/b/x.TMP" gives "x.TMP", which matches. A
            // bare "*" leaves an empty suffix, which every name ends with.
            return fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
        }
        if (normalisedPattern.EndsWith('*'))
        {
            var prefix = normalisedPattern[..^1]; // e.g. "Thumbs"
            return fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        // A star only in the middle, as in "a*b", reaches this point and matches nothing.
        return false;
    }

    private static SyncFilter MapFilter(SqliteDataReader reader)
    {
        return new SyncFilter
        {
            Id = reader.GetInt64(0),
            Pattern = reader.GetString(1),
            FilterType = Enum.TryParse<SyncFilterType>(reader.GetString(2), true, out var ft) ? ft : SyncFilterType.Exclude,
            Enabled = reader.GetInt32(3) == 1,
            CreatedAt = DateTime.Parse(reader.GetString(4)),
        };
    }
}
