// The start of the launcher on the Godot stand-in (stubs/Godot), in the engine's place: it builds
// the window's nodes as the launcher's scene holds them, calls _Ready children first, runs
// _Process and the deferred calls about 60 times a second until Quit, and exits with its code.
// With a window, this is the screen: it prints the window's visible text whenever it changes and
// takes commands on standard input, by node name:
//   press NAME | toggle NAME | type NAME TEXT | submit NAME | hover NAME | choose DIR
// The end of input closes the window. Headless, the launcher's terminal path owns the terminal.
using System.Collections.Concurrent;
using System.Diagnostics;
using Godot;
using PelleVik.Launcher.App;
using PelleVik.Launcher.App.Kit;

var tree = SceneTree.Current;
var headless = DisplayServer.GetName() == "headless";
var commands = new BlockingCollection<string?>();
if (!headless) new Thread(() => { string? line; while ((line = Console.ReadLine()) is not null) commands.Add(line); commands.Add(null); }) { IsBackground = true }.Start();

tree.Root.Enter();
var launcher = Scene.Launcher();
tree.Root.AddChild(launcher);
var clock = Stopwatch.StartNew();
double last = 0;
string shown = "";
Control? hovered = null;
while (tree.ExitCode is null)
{
	while (commands.TryTake(out var command))
		if (command is null) tree.Quit();
		else Do(command);
	var now = clock.Elapsed.TotalSeconds;
	tree.Frame(now - last);
	last = now;
	if (!headless && Screen() is var screen && screen != shown) Console.Write("---\n" + (shown = screen));
	Thread.Sleep(16);
}
return tree.ExitCode.Value;

// The visible text: labels, buttons and boxes, the open file dialog and the tooltip.
string Screen()
{
	var lines = Node.Below(tree.Root).Where(n => (string)n.Name != "" && (n is not CanvasItem item || item.IsVisibleInTree())).Select(n => n switch
	{
		Label label when label.Text != "" => $"{Named(n)}: {label.Text}",
		CheckBox box => $"{Named(n)}: [{(box.ButtonPressed ? "x" : " ")}] {box.Text}{(box.Disabled ? " (disabled)" : "")}",
		Button button => $"{Named(n)}: [{button.Text}]{(button.Disabled ? " (disabled)" : "")}",
		FileDialog { Visible: true } dialog => $"{Named(n)}: {dialog.Title} ({dialog.CurrentDir})",
		_ => null,
	}).OfType<string>().ToList();
	if (Tooltip.Shown is { } tip) lines.Add($"Tooltip: {tip.Name}{(tip.Sentence is { } sentence ? " — " + sentence : "")}");
	return string.Concat(lines.Select(l => l + "\n"));
}

// Nodes of the launcher's own scene go by their names; those of a scene inside it by that scene's too.
string Named(Node node) => node.Owner is { } owner && owner != launcher ? $"{owner.Name}/{node.Name}" : (string)node.Name;

void Do(string command)
{
	var (verb, rest) = command.Trim().Split(' ', 2) is [var v, .. var r] ? (v, r.FirstOrDefault() ?? "") : ("", "");
	var (name, text) = rest.Split(' ', 2) is [var n, .. var t] ? (n, t.FirstOrDefault() ?? "") : ("", "");
	var node = Node.Below(tree.Root).Where(n => n is not CanvasItem item || item.IsVisibleInTree())
		.FirstOrDefault(n => (string)n.Name != "" && (Named(n) == name || (string)n.Name == name));
	switch (verb, node)
	{
		case ("press" or "toggle", BaseButton button): button.Click(); break;
		case ("type", LineEdit field): field.Text = text; break;
		case ("submit", LineEdit field): field.Submit(); break;
		case ("hover", Control control):
			hovered?.Hover(false);
			(hovered = control).Hover(true);
			break;
		case ("choose", _) when Node.Below(tree.Root).OfType<FileDialog>().FirstOrDefault(d => d.Visible) is { } dialog: dialog.Choose(rest); break;
		default: Console.Error.WriteLine($"Can't {command}"); break;
	}
}

/// <summary>The window's nodes, with the names and types that Launcher and LauncherSetup look up.</summary>
static class Scene
{
	public static Launcher Launcher()
	{
		var launcher = new Launcher { Name = "Launcher" };
		var column = Add<Control>(launcher, launcher, "Column");
		foreach (var name in new[] { "Status", "Build" }) Add<Label>(column, launcher, name);
		Add<ProgressRing>(column, launcher, "Progress");
		foreach (var name in new[] { "Percent", "Rate" }) Add<Label>(column, launcher, name);
		Add<ToneLabel>(column, launcher, "Sector");
		Add<Button>(column, launcher, "Play").Text = "Play";
		Add<Button>(column, launcher, "Retry").Text = "Try again";
		var form = Add<Control>(column, launcher, "Form");
		Add<LineEdit>(form, launcher, "Name");
		Add<LineEdit>(form, launcher, "Password");
		Add<CheckBox>(form, launcher, "Create").Text = "New pilot";
		Add<Button>(form, launcher, "SignIn").Text = "Log in";
		var signedIn = Add<Control>(column, launcher, "SignedIn");
		Add<Label>(signedIn, launcher, "Pilot");
		Add<Button>(signedIn, launcher, "SignOut").Text = "Sign out";
		Add<Label>(column, launcher, "AccountStatus");
		Add<CheckBox>(column, launcher, "TestBuilds").Text = "Test builds";
		var settings = Add<Button>(column, launcher, "Settings");
		(settings.Text, settings.Visible) = ("Settings", false);

		var setup = Add<LauncherSetup>(launcher, launcher, "Setup");
		setup.Visible = false;
		Add<Label>(setup, setup, "Heading");
		var welcome = Add<Control>(setup, setup, "Welcome");
		Add<Label>(welcome, setup, "Folder");
		Add<Button>(welcome, setup, "Change").Text = "Change";
		Add<CheckBox>(welcome, setup, "Menu").Text = "Add to app menu";
		Add<CheckBox>(welcome, setup, "Shortcut").Text = "Add a desktop shortcut";
		Add<CheckBox>(welcome, setup, "Command").Text = "Add the pellevik command";
		var installing = Add<Control>(setup, setup, "Installing");
		foreach (var (name, text) in new[] { ("LauncherStep", "The launcher"), ("MenuStep", "App menu entry"), ("ShortcutStep", "Desktop shortcut"), ("CommandStep", "The pellevik command") })
			(Add<Button>(installing, setup, name).Text, installing.GetNode<Button>(name).Disabled) = (text, true);
		Add<ProgressRing>(installing, setup, "Ring");
		Add<Label>(installing, setup, "Percent");
		Add<Label>(installing, setup, "Status");
		Add<Label>(Add<Control>(setup, setup, "Remove"), setup, "Removes");
		Add<Label>(Add<Control>(setup, setup, "Data"), setup, "DataNote");
		Add<Label>(Add<Control>(setup, setup, "Removed"), setup, "RemovedNote");
		foreach (var name in new[] { "Primary", "Secondary" }) Add<Button>(setup, setup, name);
		Add<Button>(setup, setup, "Uninstall").Text = "Uninstall";
		return launcher;
	}

	static T Add<T>(Node parent, Node owner, string name) where T : Node, new()
	{
		var node = new T { Name = name, Owner = owner };
		parent.AddChild(node);
		return node;
	}
}
