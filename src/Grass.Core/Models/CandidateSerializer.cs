using System.Text.Json;
using System.Text.Json.Serialization;

namespace Grass.Core.Models;

/// <summary>
/// The one text form of a candidate list, so that the hub, the marketplace and pings all carry
/// the same JSON.
/// </summary>
public static class CandidateSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(IReadOnlyList<ConnectivityCandidate> candidates) =>
        JsonSerializer.Serialize(candidates, Options);

    /// <summary>
    /// Reads a candidates JSON array; a bare "host:port", as older peers announced, becomes one Host
    /// candidate. Anything unreadable gives an empty list.
    /// </summary>
    public static List<ConnectivityCandidate> ParseEndpoint(string endpoint)
    {
        var text = endpoint.Trim();
        if (text.StartsWith('['))
        {
            try { return JsonSerializer.Deserialize<List<ConnectivityCandidate>>(text, Options) ?? []; }
            catch (JsonException) { return []; }
        }

        var colon = text.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(text[(colon + 1)..], out var port))
            return [];
        return [new ConnectivityCandidate { Type = CandidateType.Host, Address = text[..colon], Port = port, Priority = 2 }];
    }
}
