using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using PelleVik.Launcher.App.Kit;
using PelleVik.Launcher.Look;

namespace PelleVik.Launcher.App;

/// <summary>Installs the launcher: the desktop steps, then one inside it.</summary>
[Tool]
public partial class LauncherSetup : Control
{
	/// <summary>Which page is on show.</summary>
	public enum Page { Welcome, Settings, Installing, Uninstall, Data, Removed }

	public event Action<InstallRecord>? Installed;
	public event Action? Closed;
	public event Action? UninstallAsked;

	private Control welcome = null!, installing = null!;
	private Control remove = null!, data = null!, removed = null!;
	private Label heading = null!, folder = null!, status = null!, percent = null!;
	private Label removes = null!, dataNote = null!, removedNote = null!;
	private Button change = null!, menu = null!, shortcut = null!, command = null!;
	private Button primary = null!, secondary = null!, uninstall = null!;
	private Button launcherStep = null!, menuStep = null!, shortcutStep = null!, commandStep = null!;
	private ProgressRing ring = null!;
	private FileDialog? picker;

	private InstallChoices choices = new("", true, true, true);
	private Page page = Page.Welcome;
	private DesktopInstall? desktop;
	private Func<InstallFlow>? makeFlow;
	private InstallFlow? flow;
	private Task? work;
	private InstallRecord? record;

	public override void _Ready()
	{
		welcome = GetNode<Control>("%Welcome");
		installing = GetNode<Control>("%Installing");
		remove = GetNode<Control>("%Remove");
		data = GetNode<Control>("%Data");
		removed = GetNode<Control>("%Removed");
		heading = GetNode<Label>("%Heading");
		folder = GetNode<Label>("%Folder");
		status = GetNode<Label>("%Status");
		percent = GetNode<Label>("%Percent");
		removes = GetNode<Label>("%Removes");
		dataNote = GetNode<Label>("%DataNote");
		removedNote = GetNode<Label>("%RemovedNote");
		change = GetNode<Button>("%Change");
		menu = GetNode<Button>("%Menu");
		shortcut = GetNode<Button>("%Shortcut");
		command = GetNode<Button>("%Command");
		Tooltip.Attach(change, () => record is null
			? Tip.Plain("Change folder", "Choose where PelleVik is installed.")
			: Tip.Plain("Change folder", "To move PelleVik, uninstall it, then install it again."));
		Tooltip.Attach(folder, () => Tip.Plain("Install folder", choices.Root));
		Tooltip.Attach(menu, () => Tip.Plain("Add to app menu", "Start PelleVik from your desktop's menu, like any other game."));
		Tooltip.Attach(shortcut, () => Tip.Plain("Add a desktop shortcut", "Start PelleVik from an icon on your desktop."));
		Tooltip.Attach(command, () => Tip.Plain("Add the pellevik command", "Start the launcher from a terminal."));
		primary = GetNode<Button>("%Primary");
		secondary = GetNode<Button>("%Secondary");
		uninstall = GetNode<Button>("%Uninstall");
		launcherStep = GetNode<Button>("%LauncherStep");
		menuStep = GetNode<Button>("%MenuStep");
		shortcutStep = GetNode<Button>("%ShortcutStep");
		commandStep = GetNode<Button>("%CommandStep");
		ring = GetNode<ProgressRing>("%Ring");

		// The installer is a themed dialog of its own, not the default GUI
		// grey. In the editor it paints the same dark look the game paints in.
		if (Engine.IsEditorHint())
		{
			Theme = LauncherTheme.Theme;
			// A sample root so the editor preview has a folder to show.
			choices = new InstallChoices("~/.local/share/PelleVik", true, true, true);
			Show(Page.Welcome);
			return;
		}

		primary.Pressed += Primary;
		secondary.Pressed += Secondary;
		// The uninstall button does nothing if no install record is known.
		uninstall.Pressed += () => { if (record is { } gone) OpenUninstall(gone); };
		change.Pressed += PickFolder;
		foreach (var box in new[] { menu, shortcut, command })
			box.Toggled += _ => Show(page);
	}

	/// <summary>Hand over the integration and a way to start an install.</summary>
	public void Use(DesktopInstall desktop, Func<InstallFlow> flow)
	{
		this.desktop = desktop;
		makeFlow = flow;
	}

	/// <summary>Show the installer: welcome for a new install, settings otherwise.</summary>
	public void Open(InstallChoices start, InstallRecord? existing)
	{
		choices = start;
		record = existing;
		menu.ButtonPressed = start.Menu;
		shortcut.ButtonPressed = start.Shortcut;
		command.ButtonPressed = start.Command;
		status.Text = "";
		Visible = true;
		Show(existing is null ? Page.Welcome : Page.Settings);
	}

	/// <summary>Show the uninstaller for an install.</summary>
	public void OpenUninstall(InstallRecord existing)
	{
		record = existing;
		Visible = true;
		status.Text = "";
		Show(Page.Uninstall);
	}

	/// <summary>Ask whether the game and pilot data go too.</summary>
	public void Uninstall() => Show(Page.Data);

	private void Show(Page next)
	{
		page = next;
		welcome.Visible = next is Page.Welcome or Page.Settings;
		installing.Visible = next == Page.Installing;
		remove.Visible = next == Page.Uninstall;
		data.Visible = next == Page.Data;
		removed.Visible = next == Page.Removed;
		// Only the settings page offers the way to uninstall.
		uninstall.Visible = next == Page.Settings;
		// Where it will land is settled once it is in; changing it then means
		// moving PelleVik, which goes through removing.
		change.Disabled = record is not null;
		folder.Text = Tidy(choices.Root);
		ring.Visible = next == Page.Installing;
		percent.Visible = ring.Visible;
		secondary.Visible = next != Page.Removed;
		(heading.Text, primary.Text, secondary.Text) = next switch
		{
			Page.Welcome => ("Install", "Install", "Not now"),
			Page.Settings => ("Settings", "Apply", "Back"),
			Page.Installing => ("Installing", "Install", "Back"),
			Page.Uninstall => ("Uninstall", "Uninstall", "Cancel"),
			Page.Data => ("Game and pilot data", "Keep them", "Remove them"),
			_ => ("Uninstalled", "Close", ""),
		};
		primary.Visible = next != Page.Installing;
		// Back is locked while an install is running; _Process keeps it in step after that.
		secondary.Disabled = next == Page.Installing && work is not null && !work.IsCompleted;
		// What the launcher itself will remove, from what the install put in.
		if (next == Page.Uninstall && record is { } there)
		{
			var gone = new List<string> { "the launcher" };
			if (there.Menu) gone.Add("its app menu entry");
			if (there.Shortcut) gone.Add("the desktop shortcut");
			if (there.Command) gone.Add("the pellevik command");
			removes.Text = "Removes " + Join(gone) + ".";
		}
		// Page.Data only opens for an install record, so guard the binding so
		// the nullable analysis holds and a missing record never crashes here.
		if (next == Page.Data && record is { } havingPlayed)
		{
			// A size of zero or less is left out of the note rather than shown as a size.
			var size = DesktopInstall.GameSize(havingPlayed.Root);
			dataNote.Text = "Also remove the game" + (size > 0 ? $" ({TransferRate.Size(size)})" : "")
				+ " and your pilot data: your login, settings and key bindings? Your pilot stays in the sector.";
		}
		if (next == Page.Removed)
			removedNote.Text = removeData
				? "PelleVik was removed."
				: $"The launcher was removed. The game and your pilot data are still in {Tidy(record?.Root ?? "")}.";
		// Mirror the boxes into the summary so it names only what was asked for.
		foreach (var (row, on) in new (Button, bool)[]
			{ (menuStep, menu.ButtonPressed), (shortcutStep, shortcut.ButtonPressed), (commandStep, command.ButtonPressed) })
			row.Visible = on;
	}

	/// <summary>
	/// One part reads as is; three read as "a, b and c". An empty list would fail, but the
	/// uninstall list always starts with the launcher.
	/// </summary>
	private static string Join(List<string> parts) => parts.Count == 1
		? parts[0]
		: string.Join(", ", parts[..^1]) + " and " + parts[^1];

	/// <summary>Spell the home folder as "~"; paths on a button should read like a path.</summary>
	private static string Tidy(string path)
	{
		var home = System.Environment.GetEnvironmentVariable("HOME");
		// Requiring more than one character skips an empty HOME or a HOME of "/", which would
		// otherwise turn every path into "~...". The "/" after home keeps /home/ab from matching
		// /home/abc.
		return home is { Length: > 1 } && path.StartsWith(home + "/", StringComparison.Ordinal)
			? "~" + path[home.Length..]
			: path;
	}

	private void Primary()
	{
		switch (page)
		{
			case Page.Welcome:
			case Page.Settings:
			// After a failure the primary button reads Try again and simply runs the install once
			// more.
			case Page.Installing: // Try again sits where Install was
				Install();
				break;
			case Page.Uninstall:
				UninstallAsked?.Invoke();
				break;
			case Page.Data:
				Remove(false);
				break;
			case Page.Removed:
				GetTree().Quit(0);
				break;
		}
	}

	private void Secondary()
	{
		switch (page)
		{
			case Page.Installing:
				Show(record is null ? Page.Welcome : Page.Settings);
				break;
			case Page.Data:
				Remove(true);
				break;
			default:
				Visible = false;
				Closed?.Invoke();
				break;
		}
	}

	private void Install()
	{
		// A second press while a run is still going is ignored, so only one flow ever runs at a
		// time; a finished or failed task lets Try again start a fresh flow.
		if (makeFlow is null || work is { IsCompleted: false }) return;
		choices = choices with
		{
			Menu = menu.ButtonPressed,
			Shortcut = shortcut.ButtonPressed,
			Command = command.ButtonPressed,
		};
		var run = flow = makeFlow();
		var chosen = choices;
		// The flow runs on a thread-pool thread; _Process polls flow.Now each frame instead of
		// being called back. The flow and choices are captured in locals so a later Install or
		// picker change cannot swap them under the running task.
		work = Task.Run(() => run.RunAsync(chosen));
		Show(Page.Installing);
	}

	private bool removeData;

	private void Remove(bool alsoData)
	{
		if (desktop is null || record is null) return;
		removeData = alsoData;
		// Uninstall runs synchronously on the main thread, and the removed page appears only after
		// it returns.
		desktop.Uninstall(record, alsoData, OS.GetExecutablePath());
		Show(Page.Removed);
	}

	/// <summary>
	/// Pick where PelleVik goes. A folder not already named PelleVik
	/// gets a PelleVik folder of its own inside it.
	/// </summary>
	private void PickFolder()
	{
		if (picker is null)
		{
			// The dialog is built once and reused, so its handler is wired only once.
			picker = new FileDialog { FileMode = FileDialog.FileModeEnum.OpenDir, Access = FileDialog.AccessEnum.Filesystem, Title = "Install PelleVik in" };
			picker.UseNativeDialog = false;
			picker.DirSelected += dir => {
				// Picking ~/Games gives ~/Games/PelleVik, while picking ~/Games/PelleVik keeps
				// it as is. The trailing slash is trimmed so GetFileName sees the last folder
				// name.
				choices = choices with { Root = System.IO.Path.GetFileName(dir.TrimEnd('/')) == "PelleVik"
					? dir
					: System.IO.Path.Combine(dir, "PelleVik") };
				Show(page);
			};
			AddChild(picker);
		}
		// The picker opens on the parent of the current root, falling back to / when there is
		// none.
		picker.CurrentDir = System.IO.Path.GetDirectoryName(choices.Root) ?? "/";
		picker.PopupCentered(new(720, 480));
	}

	public override void _Process(double delta)
	{
		// In the editor nothing is wired up, so there is nothing to follow.
		if (Engine.IsEditorHint() || page != Page.Installing || flow is null) return;
		var view = flow.Now;
		status.Text = view.Status;
		// A finished install shows a full ring even if the last reported fraction fell short.
		ring.Fraction = view.State == InstallState.Done ? 1.0 : view.Fraction;
		percent.Text = ring.Fraction is { } fraction ? $"{fraction * 100:0}%" : "";
		// The launcher step is done once copying is over, unless the run failed before an entry
		// existed.
		Step(launcherStep, view.State == InstallState.Copying ? StepState.Active
			: view.State == InstallState.Failed && flow.Entry is null ? StepState.Failed
			: StepState.Done);
		var settingUp = view.State switch { InstallState.Copying => StepState.Waiting, InstallState.Adding => StepState.Active,
			InstallState.Done => StepState.Done, _ => StepState.Failed };
		// A failure with no entry yet means the launcher step itself failed, so the desktop steps
		// never started and stay waiting rather than showing red.
		if (view.State == InstallState.Failed && flow.Entry is null) settingUp = StepState.Waiting;
		// Only the boxes the user asked for are next.
		foreach (var box in new[] { menuStep, shortcutStep, commandStep }) Step(box, settingUp);
		secondary.Disabled = work is { IsCompleted: false };
		if (view.State == InstallState.Failed)
		{
			primary.Text = "Try again";
			// Try again only appears once the task has really ended, so it cannot start a run
			// beside a failing one.
			primary.Visible = work?.IsCompleted == true;
			ring.Visible = percent.Visible = false;
		}
		else if (view.State == InstallState.Done && work?.IsCompleted == true && flow.Record is { } done)
		{
			// Clearing the flow stops this method from raising Installed again on the next frame.
			flow = null;
			record = done;
			Visible = false;
			Installed?.Invoke(done);
		}
	}

	private enum StepState { Waiting, Active, Done, Failed }

	/// <summary>Where a step of the install stands.</summary>
	private static void Step(Button row, StepState state)
	{
		Rgb colour = state switch
		{
			StepState.Active => Palette.ShieldHot,
			StepState.Done => Palette.Friendly,
			StepState.Failed => Palette.Hostile,
			_ => Palette.Dim,
		};
		row.AddThemeColorOverride("font_disabled_color", LauncherTheme.ToColor(colour));
		row.AddThemeColorOverride("icon_disabled_color", LauncherTheme.ToColor(colour));
	}
}
