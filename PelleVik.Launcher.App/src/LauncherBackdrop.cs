using System;
using Godot;
using Godot.Collections;
using PelleVik.Launcher.App.Kit;
using PelleVik.Launcher.Look;

namespace PelleVik.Launcher.App;

/// <summary>
/// The menu's cinematic backdrop: the key art filling the window, black at the base so the UI
/// on top stays readable, slowly breathing larger and back as it drifts.
/// Pure decoration: never takes input.
/// </summary>
[Tool]
public partial class LauncherBackdrop : Control
{
    private static readonly Texture2D Art = GD.Load<Texture2D>("res://assets/keyart.jpg");

    /// <summary>One full drift cycle across the art, in seconds.</summary>
    private const double DriftTime = 90;

    /// <summary>How much larger the art grows at the peak of a drift cycle, as a fraction of its size.</summary>
    private const float Drift = 0.05f;

    /// <summary>
    /// Seconds since the backdrop woke up. A field rather than <c>OS.GetTicksMsec()</c> so the
    /// drift lives in the scene instance and carries over when the scripts are reloaded.
    /// </summary>
    private double time;

    /// <summary>
    /// Set in the constructor so clicks pass through to the menu drawn on top of the backdrop.
    /// </summary>
    public LauncherBackdrop() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Process(double delta)
    {
        // In the editor the time stays frozen so the scene shows a still frame, but it still
        // redraws on every frame to follow resizes.
        if (!Engine.IsEditorHint())
            time += delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), LauncherTheme.ToColor(Palette.Void));

        // Cover-fit: the art fills the window at its own aspect, anchored to the right edge and
        // centred vertically, growing slightly and back over each drift cycle.
        var art = Art.GetSize();
        // Max rather than Min makes the art cover the whole window and crop the overflow; e.g. art
        // 1920x1080 in a 1000x1000 window gives fit = max(0.52, 0.93) = 0.93.
        var fit = Mathf.Max(Size.X / art.X, Size.Y / art.Y);
        // Eases from 1 at time 0 up to 1 + Drift at half of DriftTime (45 s) and back, so the art
        // is never drawn smaller than the cover fit and no edge of the window shows through.
        var drift = 1 + Drift * (0.5f - 0.5f * Mathf.Cos((float)(time / DriftTime * Mathf.Tau)));
        var drawn = art * fit * drift;
        // An x of Size.X - drawn.X pins the right edge, so all cropping falls on the left, where
        // the menu covers it anyway.
        DrawTextureRect(Art, new Rect2(new Vector2(Size.X - drawn.X, (Size.Y - drawn.Y) * 0.5f), drawn), false);

        // Darken the left side, where the menu sits, and the bottom edge.
        var void_ = LauncherTheme.ToColor(Palette.Void);
        // The same colour at zero alpha, so each gradient fades only in opacity and does not blend
        // towards another hue.
        var clear = void_;
        clear.A = 0;
        Shade(Vector2.Zero, new Vector2(Size.X * 0.55f, Size.Y), void_ with { A = 0.85f }, clear, horizontal: true);
        Shade(new Vector2(0, Size.Y * 0.7f), Size, clear, void_ with { A = 0.7f }, horizontal: false);
        // And a lighter shade along the top.
        Shade(Vector2.Zero, new Vector2(Size.X, Size.Y * 0.15f), void_ with { A = 0.5f }, clear, horizontal: false);
    }

    /// <summary>Fills <paramref name="a"/>..<paramref name="b"/> shading across its long axis.</summary>
    private void Shade(Vector2 a, Vector2 b, Color from, Color to, bool horizontal) =>
        DrawPolygon(
            new[] { a, new Vector2(b.X, a.Y), b, new Vector2(a.X, b.Y) },
            horizontal ? new[] { from, to, to, from } : new[] { from, from, to, to });
}
