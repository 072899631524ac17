/*
 * Draws an animated emblem each frame from Emblem's geometry, laid out in a 64-unit square that is
 * scaled to the control's smaller side and centred. Layers go in order: rotating stream quads,
 * faint cyan rings, falling ships, then the dark disc and its hot rim on top. _Process advances
 * the clock only at runtime, so the editor keeps the starting time. When Alive is false, the
 * streams are unrotated and the ships come from Emblem's fixed set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using PelleVik.Launcher.App.Kit;
using PelleVik.Launcher.Look;

namespace PelleVik.Launcher.App.Kit;

/// <summary>
/// The game's emblem: a void disc inside a cyan/hot orbital band, ships
/// falling through it. Drawn rather than shown as art because it moves.
/// Path data is <see cref="Emblem"/>'s.
/// </summary>
[Tool]
public partial class EmblemView : Control
{
    /// <summary>
    /// Built on the first draw and shared by every instance.
    /// </summary>
    private static IReadOnlyList<(IReadOnlyList<(double X, double Y)> Inner, IReadOnlyList<(double X, double Y)> Outer)> streams;

    public bool Alive { get; set; } = true;
    /// <summary>
    /// The editor never advances this, so its preview shows the frame at this time.
    /// </summary>
    private double time = 2.6;

    public EmblemView() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Process(double delta)
    {
        if (!Alive || !IsVisibleInTree() || Engine.IsEditorHint()) return;
        // Each frame moves the clock at most 0.05 s, so a long stall does not make the animation
        // jump.
        time += Math.Min(delta, .05);
        QueueRedraw();
    }

    public override void _Draw()
    {
        streams ??= Emblem.Streams(80);
        // For example, a 128×96 control gives k = 1.5 and origin (16, 0).
        float k = MathF.Min(Size.X, Size.Y) / 64f;
        var origin = (Size - new Vector2(64f, 64f) * k) / 2f;
        Vector2 ToScreen(double x, double y) => origin + new Vector2((float)x, (float)y) * k;

        var hot = Palette.Hot;
        var cyan = Palette.Shield;
        var centre = ToScreen(Emblem.C, Emblem.C);
        float turn = Mathf.DegToRad(Alive ? (float)Emblem.Turn(time) : 0f);

        foreach (var (inner, outer) in streams)
            for (int i = 0; i + 1 < inner.Count; i++)
            {
                // Each quad joins two consecutive inner points with the matching outer points and
                // is then turned about the centre.
                var poly = new[] {
                    ToScreen(inner[i].X, inner[i].Y),
                    ToScreen(inner[i+1].X, inner[i+1].Y),
                    ToScreen(outer[i+1].X, outer[i+1].Y),
                    ToScreen(outer[i].X, outer[i].Y)
                }.Select(RotateAbout).ToArray();
                DrawPolygon(poly, poly.Select(p =>
                {
                    // d is the design-unit distance over 30, so 0.30 is 9 units out and 0.55 is
                    // 16.5.
                    float d = (p - centre).Length() / k / 30f;
                    // Hot glow centre, cyan band, fading ends.
                    if (d <= .30) return LauncherTheme.ToColor(hot.WithAlpha(.95));
                    if (d <= .55) return Mix(hot.WithAlpha(.95), cyan.WithAlpha(.75), (d - .30) / .25);
                    return Mix(cyan.WithAlpha(.75), cyan.WithAlpha(0), Math.Min(1, (d - .55) / .45));
                }).ToArray());
            }

        // Thirteen rings from 9.5 to 15.5 units; alpha rises to 0.55 over the first fifth, falls
        // after, and is halved when drawn.
        for (float d = 9.5f; d < 16f; d += .5f)
        {
            float t = (d - 9.5f) / 6.5f;
            float a = t < .2f ? t / .2f * .55f : .55f * (1f - (t - .2f) / .8f);
            DrawArc(centre, d * k, 0, Mathf.Tau, 64, LauncherTheme.ToColor(cyan.WithAlpha(a * .5)), .5f * k, true);
        }

        foreach (var f in Alive ? Emblem.Falling(time) : Emblem.StillShips.Select(Emblem.Fall))
        {
            if (f.Opacity <= .01) continue;
            // Scale and stretch come first, then rotation, then translation, all in design units;
            // k is applied per point below.
            var xf = Transform2D.Identity
                .Scaled(new Vector2((float)f.Scale, (float)(f.Scale * f.Stretch)))
                .Rotated(Mathf.DegToRad((float)f.Rotate))
                .Translated(new Vector2((float)f.X, (float)f.Y));
            var col = LauncherTheme.ToColor(cyan.WithAlpha(f.Opacity));
            foreach (var poly in Emblem.Ship)
            {
                var tri = poly.Select(p => origin + (xf * new Vector2((float)p.X, (float)p.Y)) * k).ToArray();
                DrawColoredPolygon(tri, col);
            }
        }

        // The void itself, then its hot rim, drawn last so the streams run into it.
        DrawCircle(centre, (float)(Emblem.Horizon * k), LauncherTheme.ToColor(Palette.Void));
        DrawArc(centre, (float)(10.4 * k), 0f, Mathf.Tau, 96, LauncherTheme.ToColor(hot), 1.6f * k, true);

        // Only the streams turn; the ships stay put.
        Vector2 RotateAbout(Vector2 p) => centre + (p - centre).Rotated(turn);
    }

    private static Color Mix(Rgb a, Rgb b, double t)
    {
        // Clamping keeps colours past either end of a ramp from extrapolating.
        t = Math.Clamp(t, 0, 1);
        return LauncherTheme.ToColor(a).Lerp(LauncherTheme.ToColor(b), (float)t);
    }
}
