using System.Text.Json;

namespace PelleVik.Launcher;

/// <summary>What the sector's status page says: whether the world is up,
/// who is in it, and the protocol and schema it runs. Absence of any of
/// it — the server is older, the status endpoint a different shape, the
/// request failed — is unknown, never offline or empty.</summary>
public sealed record SectorStatus(bool Online, int Pilots, int? Protocol = null, string? Schema = null)
{
    /// <summary>Online, how many pilots are in it, and the protocol and
    /// schema where the page gives them. A page without a pilot count is
    /// unknown.</summary>
    public static SectorStatus Parse(string json)
    {
        try
        {
            // A null page is parsed as an empty string, which throws JsonException and so ends as
            // Unknown.
            using var doc = JsonDocument.Parse(json ?? "");
            var root = doc.RootElement;
            // The pilot count is what marks a real status page; a non-object or a missing or
            // non-integer count is Unknown rather than an empty world.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("pilots", out var pilots)
                || pilots.ValueKind != JsonValueKind.Number || !pilots.TryGetInt32(out var fleet))
                return Unknown;
            // An absent or non-integer protocol stays null, and so does a schema that is missing,
            // not a string, or empty; both stay unknown, never wrong.
            int? protocol = root.TryGetProperty("protocol", out var version)
                && version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out var number) ? number : null;
            var schema = root.TryGetProperty("schema", out var shape)
                && shape.ValueKind == JsonValueKind.String
                && shape.GetString() is { Length: > 0 } named ? named : null;
            return new SectorStatus(true, fleet, protocol, schema);
        }
        catch (JsonException)
        {
            return Unknown;
        }
    }

    /// <summary>
    /// Unknown is shown as offline, since Online is false.
    /// </summary>
    public static readonly SectorStatus Unknown = new(false, 0);

    /// <summary>The status line the launcher shows.</summary>
    public string Says => Named("Sector");

    /// <summary>
    /// Singular only for exactly one pilot: 1 gives "1 pilot", 0 or 5 give "pilots".
    /// </summary>
    public string Named(string name) => !Online ? name + " offline"
        : Pilots == 1 ? name + " online · 1 pilot" : $"{name} online · {Pilots} pilots";
}
