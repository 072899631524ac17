using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using PelleVik.Launch;
using PelleVik.Update;

namespace PelleVik.Launcher;

/// <summary>What the player asked for, by naming where the game goes.</summary>
/// <param name="Root">The install folder.</param>
/// <param name="Menu">Put PelleVik in the application menu, with its icon.</param>
/// <param name="Shortcut">Put an icon on the desktop.</param>
/// <param name="Command">Put a <c>pellevik</c> command on the user's <c>PATH</c>.</param>
public sealed record InstallChoices(string Root, bool Menu = true, bool Shortcut = true, bool Command = true);

/// <summary>What an install left behind, kept in <c>install.json</c> inside the install folder itself.</summary>
/// <param name="Format">The layout, so a file written by a build that uses other paths is not mistaken for this one.</param>
/// <param name="Root">The folder that was chosen.</param>
/// <param name="Menu">Whether it made an application-menu entry.</param>
/// <param name="Shortcut">Whether it made a desktop icon.</param>
/// <param name="Command">Whether it made the <c>pellevik</c> command.</param>
/// <param name="Files">Every file it wrote apart from the record itself, so uninstalling removes exactly those.</param>
public sealed record InstallRecord(int Format, string Root, bool Menu, bool Shortcut, bool Command, string[] Files)
{
    /// <summary>The only layout this build knows how to read.</summary>
    public const int CurrentFormat = 1;

    /// <summary>Where a record lives inside a folder.</summary>
    public static string PathIn(string root) => Path.Combine(root, "install.json");

    /// <summary>The choices, recovered from a record so changing only what an install uses does not mean naming its folder again.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public InstallChoices Choices => new(Root, Menu, Shortcut, Command);

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The record in a folder, or <c>null</c> when it is absent, unreadable or of another format.</summary>
    public static InstallRecord? Read(string root)
    {
        try
        {
            var record = JsonSerializer.Deserialize<InstallRecord>(File.ReadAllBytes(PathIn(root)), Json);
            // A record from another format, with an empty root or with no file list is treated as
            // absent, so later code can rely on Files being non-null.
            return record is { Format: CurrentFormat, Root.Length: > 0, Files: not null } ? record : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}

/// <summary>Adds PelleVik to the desktop and takes it away again: the start script, the command, the menu entry, the desktop icon and the application icons, each written only when its contents change.</summary>
public sealed class DesktopInstall
{
    /// <summary>The name the start script, the command, the menu entry and the icons carry.</summary>
    public const string Name = "pellevik";

    /// <summary>How a player with no installed launcher installs the game.</summary>
    public const string OneLiner = "curl -fsSL https://downloads.example/install.sh | bash";

    /// <summary>The icon sizes the desktop is given.</summary>
    public static readonly int[] IconSizes = new[] { 16, 24, 32, 48, 64, 128, 256, 512 };

    private readonly IDesktopTools tools;
    private bool changed;

    public DesktopInstall(DesktopPlaces places, IDesktopTools tools)
    {
        Places = places;
        this.tools = tools;
    }

    /// <summary>Where the desktop keeps its menu, icons, commands and data on this machine.</summary>
    public DesktopPlaces Places { get; }

    /// <summary>The start script inside an install folder.</summary>
    public static string Starter(string root) => Path.Combine(root, "launcher", Name);

    public string Command => Path.Combine(Places.Bin, Name);
    public string MenuEntry => Path.Combine(Places.Applications, $"{Name}.desktop");
    public string Shortcut => Path.Combine(Places.Desktop, $"{Name}.desktop");
    public string Icon(int size) => Path.Combine(Places.Icons, $"{size}x{size}", "apps", $"{Name}.png");

    /// <summary>The record of the install in <paramref name="root"/>, or, without a root, the one in the default folder, otherwise the one the locator file points at.</summary>
    public InstallRecord? Find(string? root = null)
    {
        if (root is not null) { return InstallRecord.Read(Path.GetFullPath(root)); }

        // The default folder is checked before the locator, so an install there wins even when a
        // locator names another folder.
        if (InstallRecord.Read(Places.DefaultRoot) is { } onRecord) { return onRecord; }

        try
        {
            if (!File.Exists(Places.Locator)) { return null; }

            var pointed = File.ReadAllText(Places.Locator).Trim();
            // Only an absolute path is trusted from the locator. A relative or empty line yields
            // no record rather than being resolved against the current folder.
            return pointed.Length > 0 && Path.IsPathRooted(pointed) ? InstallRecord.Read(pointed) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Whether a <c>PATH</c> value contains the command folder, ignoring a trailing slash.</summary>
    public bool CommandOnPath(string? path) => (path ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries).Any(dir => Path.TrimEndingDirectorySeparator(dir) == Path.TrimEndingDirectorySeparator(Places.Bin));

    /// <summary>Writes the lot, removes what a previous layout of this install left behind, and records what it wrote.</summary>
    public InstallRecord Apply(InstallChoices choices, string entry, IReadOnlyDictionary<int, byte[]> icons, InstallRecord? previous = null)
    {
        var root = Path.GetFullPath(choices.Root);
        var starter = Starter(root);
        var written = new List<string>();
        // The changed flag is reset on every call, because it is an instance field that Link,
        // WriteIfChanged and RemoveOwned all set.
        changed = false;

        WriteIfChanged(starter, Encoding.UTF8.GetBytes(StarterScript(root, entry)), executable: true);
        written.Add(starter);

        // The command is recorded only when Link reports that it owns the path. A foreign file
        // there is then never put in the record or removed later.
        if (choices.Command && Link(Command, starter)) { written.Add(Command); }

        if (choices.Menu || choices.Shortcut)
        {
            // Icons are written in size order, so the written list and the record stay in the same
            // order on every run.
            foreach (var (size, bytes) in icons.OrderBy(i => i.Key))
            {
                var file = Icon(size);
                WriteIfChanged(file, bytes, executable: false);
                written.Add(file);
            }
        }

        var desktopEntry = Encoding.UTF8.GetBytes(DesktopEntry(starter));
        if (choices.Menu)
        {
            WriteIfChanged(MenuEntry, desktopEntry, executable: false);
            written.Add(MenuEntry);
        }

        if (choices.Shortcut)
        {
            WriteIfChanged(Shortcut, desktopEntry, executable: true);
            // The gio metadata marks the desktop icon as trusted, so file managers that honour it
            // can launch the icon without a prompt.
            tools.Run("gio", new[] { "set", Shortcut, "metadata::trusted", "true" });
            written.Add(Shortcut);
        }

        // An install outside the default folder leaves a locator file naming its folder, so it can be found again.
        if (root != Path.GetFullPath(Places.DefaultRoot))
        {
            var path = Places.Locator;
            var bytes = Encoding.UTF8.GetBytes(root + "\n");
            WriteIfChanged(path, bytes, executable: false);
            written.Add(path);
        }

        // Whatever the previous layout owned that this one does not is removed.
        IEnumerable<string> obsolete = previous is { } previousRecord ? previousRecord.Files.Except(written) : Array.Empty<string>();
        foreach (var stale in obsolete) { RemoveOwned(stale, starter); }

        var record = new InstallRecord(InstallRecord.CurrentFormat, root, choices.Menu, choices.Shortcut, choices.Command, written.ToArray());
        // The record file is itself not in Files, so RemoveOwned never touches it; Uninstall
        // deletes it separately.
        WriteIfChanged(InstallRecord.PathIn(root), JsonSerializer.SerializeToUtf8Bytes(record, InstallRecord.Json), executable: false);

        // The menu and icon caches are rebuilt only when something was written, linked or removed,
        // so a repeat install with nothing new runs no tools.
        if (changed) { RefreshMenus(); }

        return record;
    }

    /// <summary>Removes what an install made and the launcher folder. When the calling process runs from inside the launcher folder, its own folder is kept and handed to the desktop tools to remove after the process has exited.</summary>
    public void Uninstall(InstallRecord record, bool removeData, string? running = null)
    {
        var root = record.Root;
        var launcher = Path.Combine(root, "launcher");

        // The folder the calling process runs from, only when it lies inside the launcher folder.
        var us = running is null ? null : Path.GetDirectoryName(Path.GetFullPath(running));
        // Only a running folder inside the launcher folder needs to be kept. A process started
        // from elsewhere lets the whole folder go at once.
        if (us is not null && !Inside(launcher, us)) { us = null; }

        // Exactly the files this install owns; a desktop file that no longer starts this install is left alone.
        foreach (var file in record.Files) { RemoveOwned(file, Starter(root)); }

        if (us is null) { Delete(launcher); }
        else { DeleteAllBut(launcher, us); }

        Delete(InstallRecord.PathIn(root));
        Delete(Places.LauncherData);

        if (removeData)
        {
            Delete(Path.Combine(root, "game"));
            Delete(TestBuilds.Home(root, "staging"));

            var names = new[] { LauncherLogin.PathIn(root), LaunchTicket.PathIn(root), GameWire.PathIn(root), ReopenLauncher.PathIn(root), TestBuilds.PathIn(root) };
            foreach (var name in names) { Delete(name); }

            Delete(Places.GameData);
        }

        // The install folder itself goes once nothing is left in it.
        try
        {
            // Directory.Delete without recursion removes only an empty folder, and the emptiness
            // check makes that explicit. Leftover user files keep the folder in place.
            if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any()) { Directory.Delete(root); }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        RefreshMenus();

        if (us is not null)
        {
            // The running folder and the folders above it up to the install root are handed over,
            // so the desktop tools can remove each once it is empty after this process exits.
            tools.RemoveAfterExit(Environment.ProcessId, us, Parents(us, root).ToArray());
        }
    }

    private static bool Inside(string folder, string path)
    {
        var relative = Path.GetRelativePath(folder, path);
        // A relative path of "." means the two are the same folder, which does not count as
        // inside. A leading ".." or a rooted result means path lies outside folder, for example on
        // another root.
        return relative != "." && !relative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relative);
    }

    // Every folder from the parent of <paramref name="folder"/> up to and including <paramref name="root"/>.
    private static IEnumerable<string> Parents(string folder, string root)
    {
        // Stops once the next parent is shorter than root, so root itself is the last one yielded.
        // This relies on root having no trailing separator and on folder lying under it. With
        // folder /r/launcher/builds/a and root /r, it yields /r/launcher/builds, then /r/launcher,
        // then /r.
        for (var dir = Path.GetDirectoryName(folder); dir is not null && dir.Length >= root.Length; dir = Path.GetDirectoryName(dir))
        {
            yield return dir;
        }
    }

    /// <summary>Empties a folder except the one folder this process is running in and the folders on the way down to it.</summary>
    private static void DeleteAllBut(string folder, string keep)
    {
        if (!Directory.Exists(folder)) { return; }

        // The entries are listed in full before any are deleted, so removing them does not disturb
        // the enumeration.
        foreach (var entry in Directory.EnumerateFileSystemEntries(folder).ToList())
        {
            // The folder this process is running in is never removed by this pass.
            if (entry == keep) { continue; }

            // A folder that holds the kept folder is emptied around it; anything else goes.
            if (keep.StartsWith(entry + Path.DirectorySeparatorChar, StringComparison.Ordinal)) { DeleteAllBut(entry, keep); }
            else { Delete(entry); }
        }
    }

    /// <summary>How many bytes the installed game and a staged test build take.</summary>
    public static long GameSize(string root)
    {
        // Either folder may be missing and is then skipped. Any IO or permission failure while
        // walking them reports 0 rather than a partial sum.
        try { return new[] { Path.Combine(root, "game"), Path.Combine(TestBuilds.Home(root, "staging"), "game") }.Where(Directory.Exists).Sum(folder => new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }

    private void RefreshMenus()
    {
        if (Directory.Exists(Places.Applications)) { tools.Run("update-desktop-database", new[] { "-q", Places.Applications }); }
        if (Directory.Exists(Places.Icons)) { tools.Run("gtk-update-icon-cache", new[] { "-q", "-t", "-f", Places.Icons }); }
    }

    /// <summary>The start script: it reads <c>current.json</c> to find the current launcher build and starts it, headless when asked or when there is no display.</summary>
    public static string StarterScript(string root, string entry) =>
        "#!/bin/sh\n" +
        "# Starts the PelleVik launcher installed in this folder. The launcher updates itself into a new folder under\n" +
        "# builds/ and names it in current.json, so this reads current.json each time instead of naming one build.\n" +
        "#   pellevik               start the launcher\n" +
        "#   pellevik --install     repair the install, or change what it adds\n" +
        "#   pellevik --uninstall   remove PelleVik\n" +
        $"launcher={ShellQuote(Path.Combine(root, "launcher"))}\n" +
        "build=$(sed -n 's/.*\"directory\" *: *\"\\([^\"/]*\\)\".*/\\1/p' \"$launcher/current.json\" 2>/dev/null)\n" +
        $"entry=\"$launcher/builds/$build/\"{ShellQuote(entry)}\n" +
        "if [ -z \"$build\" ] || [ ! -x \"$entry\" ]; then\n" +
        "  echo \"pellevik: the launcher in $launcher is missing or damaged.\" >&2\n" +
        $"  echo \"Install it again with: {OneLiner}\" >&2\n" +
        "  exit 1\n" +
        "fi\n" +
        "text=\n" +
        "for arg in \"$@\"; do\n" +
        "  [ \"$arg\" = --text ] && text=1\n" +
        "done\n" +
        "[ -z \"${DISPLAY:-}${WAYLAND_DISPLAY:-}\" ] && text=1\n" +
        "if [ -n \"$text\" ]; then\n" +
        "  exec \"$entry\" --headless --quiet -- \"$@\"\n" +
        "fi\n" +
        "exec \"$entry\" -- \"$@\"\n";

    /// <summary>The menu entry and desktop icon, both starting <paramref name="starter"/>.</summary>
    public static string DesktopEntry(string starter) =>
        "[Desktop Entry]\n" +
        "Type=Application\n" +
        "Version=1.5\n" +
        "Name=PelleVik\n" +
        "GenericName=Space RPG\n" +
        "Comment=Command a frigate in an online space RPG\n" +
        $"Exec={ExecQuote(starter)}\n" +
        $"Icon={Name}\n" +
        "Terminal=false\n" +
        "Categories=Game;RolePlaying;\n" +
        "Keywords=space;rpg;mmo;online;frigate;\n" +
        "StartupNotify=true\n" +
        "StartupWMClass=PelleVik Launcher\n";

    /// <summary>A path quoted for the <c>Exec</c> key of a desktop entry: quoted, with reserved characters escaped, field codes doubled, and then escaped once more as a string value.</summary>
    public static string ExecQuote(string path)
    {
        var quoted = new StringBuilder("\"");
        foreach (var c in path)
        {
            // The first pass escapes the characters the desktop entry spec reserves inside a
            // quoted argument, and doubles % so it is not read as a field code. The Replace below then
            // doubles every backslash, because the whole value is itself unescaped as a string. A
            // path containing a$b becomes "a\\$b" in the file.
            if (c is '"' or '$' or '\\' or '`') { quoted.Append('\\'); }
            quoted.Append(c == '%' ? "%%" : c.ToString());
        }

        return quoted.Append('"').ToString().Replace("\\", "\\\\", StringComparison.Ordinal);
    }

    /// <summary>
    /// Single quotes are closed, an escaped quote is inserted, and the quotes are reopened. It's'x
    /// becomes 'It'\''s'\''x'.
    /// </summary>
    private static string ShellQuote(string value) => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    /// <summary>Points <paramref name="link"/> at <paramref name="target"/>, unless a real file is already there. Returns whether the link is ours.</summary>
    private bool Link(string link, string target)
    {
        var info = new FileInfo(link);
        // A link that already points at the starter is kept as it is and counts as ours without
        // being written again.
        if (info.LinkTarget == target) { return true; }
        // A regular file already at the command path belongs to someone else, so it is left alone
        // and not recorded.
        if (info.Exists && info.LinkTarget is null) { return false; }

        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        // The link is made under a temporary name and then moved over the old one, so the command
        // path is never briefly missing. Any leftover temporary from an earlier failed run is
        // deleted first.
        var temporary = link + ".new";
        File.Delete(temporary);
        File.CreateSymbolicLink(temporary, target);
        File.Move(temporary, link, overwrite: true);
        changed = true;
        return true;
    }

    private void WriteIfChanged(string path, byte[] bytes, bool executable)
    {
        var mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead
            | (executable ? UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute : UnixFileMode.None);

        // A symlink at the path is always replaced, even when its target holds the same bytes, so
        // the install owns a real file there. An equal real file only has its mode corrected and
        // does not count as a change.
        if (File.Exists(path) && new FileInfo(path).LinkTarget is null && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes))
        {
            if (!OperatingSystem.IsWindows() && File.GetUnixFileMode(path) != mode) { File.SetUnixFileMode(path, mode); }
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temporary file and then moving it means a reader never sees a
            // half-written file.
            var temporary = path + ".new";
            File.WriteAllBytes(temporary, bytes);
            if (!OperatingSystem.IsWindows()) { File.SetUnixFileMode(temporary, mode); }
            File.Move(temporary, path, overwrite: true);
            changed = true;
        }
    }

    /// <summary>Removes a file this install made: a link only when it points at the starter, a desktop entry only when it still starts it.</summary>
    private void RemoveOwned(string path, string starter)
    {
        try
        {
            var info = new FileInfo(path);
            if (info.LinkTarget is { } target)
            {
                // A link pointing anywhere else is left in place, since something other than this
                // install owns it.
                if (target == starter)
                {
                    info.Delete();
                    changed = true;
                }

                return;
            }

            if (!info.Exists) { return; }
            // A desktop file is removed only while its Exec line still starts this install's
            // starter, so an entry the user or another install rewrote survives.
            if (path.EndsWith(".desktop", StringComparison.Ordinal) && !File.ReadAllText(path).Contains("Exec=" + ExecQuote(starter), StringComparison.Ordinal)) { return; }

            info.Delete();
            changed = true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static void Delete(string path)
    {
        try
        {
            // A directory symlink is deleted as a link; recursing into it would delete the files
            // it points at.
            if (Directory.Exists(path) && new DirectoryInfo(path).LinkTarget is null) { Directory.Delete(path, recursive: true); }
            else if (File.Exists(path) || new FileInfo(path).LinkTarget is not null) { File.Delete(path); }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>What the installer is on screen: what is happening and one bit of text about it. <see cref="Fraction"/> is derived from <see cref="Done"/> and <see cref="Total"/>.</summary>
/// <param name="State">Where the install is.</param>
/// <param name="Status">What is happening, as a sentence.</param>
/// <param name="Done">Bytes placed so far.</param>
/// <param name="Total">Bytes expected, if known; <c>0</c> when not.</param>
public sealed record InstallView(InstallState State, string Status, long Done = 0, long Total = 0)
{
    /// <summary><see cref="Done"/> as a fraction of <see cref="Total"/>, or <see langword="null"/> when <see cref="Total"/> is not known.</summary>
    public double? Fraction => Total <= 0 ? null : Math.Clamp((double)Done / Total, 0.0, 1.0);
}
