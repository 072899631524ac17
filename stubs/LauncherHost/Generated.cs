// What Godot's source generators write for the real build, where a file of the app needs it.
using Godot;

namespace PelleVik.Launcher.App.Kit;

partial class ToneLabel
{
	public new class PropertyName : Label.PropertyName
	{
		public static readonly StringName Tone = "Tone";
	}
}
