using System.Text.Json;

namespace Grass.SyncEngine;

/// <summary>
/// Version vectors as the manifest stores them: JSON object text {"peerId": counter}, "{}" empty.
/// One version is newer than another when no counter is lower and one is higher; otherwise the
/// edits were concurrent.
/// </summary>
internal static class VersionVector
{
    public enum Order { Equal, Newer, Older, Concurrent }

    public static Dictionary<string, long> Parse(string? text) =>
        string.IsNullOrWhiteSpace(text) ? [] : JsonSerializer.Deserialize<Dictionary<string, long>>(text) ?? [];

    public static string Bump(string? text, string peerId)
    {
        var vector = Parse(text);
        vector[peerId] = vector.GetValueOrDefault(peerId) + 1;
        return JsonSerializer.Serialize(vector);
    }

    public static string Merge(string? a, string? b)
    {
        var merged = Parse(a);
        foreach (var (peer, counter) in Parse(b))
            merged[peer] = Math.Max(counter, merged.GetValueOrDefault(peer));
        return JsonSerializer.Serialize(merged);
    }

    /// <summary>How version a stands to version b.</summary>
    public static Order Compare(string? a, string? b)
    {
        var left = Parse(a);
        var right = Parse(b);
        var peers = left.Keys.Union(right.Keys).ToList();
        var anyHigher = peers.Any(p => left.GetValueOrDefault(p) > right.GetValueOrDefault(p));
        var anyLower = peers.Any(p => left.GetValueOrDefault(p) < right.GetValueOrDefault(p));
        return (anyHigher, anyLower) switch
        {
            (false, false) => Order.Equal,
            (true, false) => Order.Newer,
            (false, true) => Order.Older,
            _ => Order.Concurrent,
        };
    }

    /// <summary>A number that grows with every edit, for the backup's version.</summary>
    public static long Total(string? text) => Parse(text).Values.Sum();
}
