using PelleVik.Launch;

namespace PelleVik.Launcher;

/// <summary>Whether Play may start the installed game. Play starts the
/// verified build, not whatever the server now offers, so a sector whose
/// universe has moved past this copy cannot be joined from here. Held
/// instead, says so, and is offered again once the two agree.</summary>
public static class PlayHold
{
    /// <summary>
    /// Shown only while the installed build and the online sector disagree on schema or protocol.
    /// </summary>
    public const string Held =
        "The sector has been updated, and this version can't join it yet. "
        + "Its update is on the way: check again in a few minutes.";

    /// <summary>The held-back message while playing this entry can't reach
    /// this sector, or none: the wire must describe this entry, the sector
    /// must be online and state both its schema and protocol, and either of
    /// them must differ from the build's. A status without both holds
    /// nothing.</summary>
    public static string? Holds(GameWire? wire, string? entry, SectorStatus sector) =>
        wire is not null && entry is not null && SamePath(wire.Entry, entry)
            && sector is { Online: true }
            && sector.Schema is { } schema && sector.Protocol is { } protocol
            && (schema != wire.Schema || protocol != wire.Protocol)
            ? Held : null;

    /// <summary>
    /// Full paths, case-insensitive on Windows only, so the wire describes this entry however
    /// either path is written.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
