namespace PelleVik.Launcher.Look;

/// <summary>One pose of a falling element: its offset, rotation, scale,
/// stretch and opacity.</summary>
public readonly record struct FallPose(
    double X, double Y, double Rotate, double Scale, double Stretch, double Opacity);
