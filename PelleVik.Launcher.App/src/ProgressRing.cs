using System;
using Godot;
using PelleVik.Launcher.App.Kit;
using PelleVik.Launcher.Look;

namespace PelleVik.Launcher.App;

/// <summary>
/// A spinning ring arc in cyan with a hot tip.
/// When <see cref="Fraction"/> is set it becomes a determinate progress arc.
/// </summary>
[Tool]
public partial class ProgressRing : Control
{
    /// <summary>Null while indeterminate.</summary>
    public double? Fraction { get; set; }

    [Export] public float Thickness { get; set; } = 5f;
    private double time;

    public ProgressRing() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Process(double delta)
    {
        // Skips the clock while hidden, so the spin picks up where it stopped instead of jumping
        // ahead.
        if (!IsVisibleInTree()) return;
        time += delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var c = Size / 2f;
        // The radius leaves one thickness of margin so the stroke and its halo stay inside the
        // control; a control too small for that draws nothing.
        float r = MathF.Min(Size.X, Size.Y) / 2f - Thickness;
        if (r <= 0f) return;
        var cyan = LauncherTheme.ToColor(Palette.Shield);

        DrawArc(c, r, 0f, Mathf.Tau, 96, cyan with { A = 0.15f }, Thickness, true);
        DrawArc(c, r + Thickness - .5f, 0f, Mathf.Tau, 96, cyan with { A = 0.25f }, 1f, true);

        float start = -Mathf.Pi / 2f;
        if (Fraction is { } f)
        {
            // The fraction is clamped to 0..1 for the arc, but a value at or below zero draws no
            // arc and shows only the tip at the top.
            float end = start + Mathf.Tau * (float)Math.Clamp(f, 0d, 1d);
            if (f > 0d) DrawArc(c, r, start, end, 96, cyan, Thickness, true);
            var tip = c + r * new Vector2(Mathf.Cos(end), Mathf.Sin(end));
            DrawCircle(tip, Thickness * .9f, LauncherTheme.ToColor(Palette.ShieldHot));
            return;
        }

        // 2.4 radians a second, wrapped to one turn, so a full spin takes about 2.6 seconds and
        // the angle never grows without bound.
        float head = start + (float)(time * 2.4 % Mathf.Tau);
        DrawArc(c, r, head, head + 1.1f, 32, cyan, Thickness, true);
    }
}
