using System.Collections.Generic;

namespace PelleVik.Launcher.Look;

/// <summary>
/// One text role: pixel size, weight, tracking, and whether it is set in capitals.
/// </summary>
public sealed record TypeRole(string Name, int Size, int Weight, double Tracking, bool Upper);

/// <summary>
/// The type ramp: the size scale and the text roles built on it.
/// </summary>
public static class Type
{
    // Sizes are logical pixels.
    public const int Xs3 = 10;
    public const int Xs2 = 11;
    public const int Xs = 12;
    public const int Sm = 13;
    public const int Md = 14;
    public const int Lg = 15;
    public const int Xl = 16;
    public const int Xl2 = 18;
    public const int Xl3 = 22;
    public const int Xl4 = 24;
    public const int Xl5 = 27;
    public const int Xl6 = 32;
    public const int Xl7 = 40;

    public static readonly TypeRole Title = new("Title", Lg, 700, 0.16, true);
    public static readonly TypeRole Heading = new("Heading", Xs2, 600, 0.16, true);
    public static readonly TypeRole Subheading = new("Subheading", Md, 600, 0.0, false);
    public static readonly TypeRole Body = new("Body", Xs, 400, 0.0, false);
    public static readonly TypeRole Helper = new("Helper", Xs2, 400, 0.0, false);
    /// <summary>
    /// The Name string is "SmallLabel" even though the field is Label. Anything looking a role up
    /// by Name must use the string.
    /// </summary>
    public static readonly TypeRole Label = new("SmallLabel", Xs3, 600, 0.12, true);
    public static readonly TypeRole Readout = new("Readout", Md, 600, 0.04, false);

    /// <summary>
    /// Listed in declaration order. A new role only appears here if it is added to this array as
    /// well.
    /// </summary>
    public static readonly IReadOnlyList<TypeRole> Roles = new[] { Title, Heading, Subheading, Body, Helper, Label, Readout };
}
