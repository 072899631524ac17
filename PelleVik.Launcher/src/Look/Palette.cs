namespace PelleVik.Launcher.Look;

/// <summary>One colour as the launcher hands it around: channels plus alpha, convertible to 0..1 floats for any GPU colour type.</summary>
public readonly record struct Rgb(byte R, byte G, byte B, byte A = 255)
{
    /// <summary>
    /// Only the low 24 bits are read, as 0xRRGGBB, and the byte casts drop anything above them.
    /// Alpha is always opaque.
    /// </summary>
    public static Rgb Hex(uint rgb) => new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// Alpha is clamped to 0..1 before scaling. Math.Round rounds midpoints to even. For example,
    /// 0.72 × 255 = 183.6 rounds to 184, which is 0xB8.
    /// </summary>
    public Rgb WithAlpha(double a) => this with { A = (byte)Math.Round(Math.Clamp(a, 0.0, 1.0) * 255) };

    /// <summary>0..1 floats, in R,G,B,A order, for a GPU colour type assembled by whoever needs it.</summary>
    public (float R, float G, float B, float A) Unit => (R / 255f, G / 255f, B / 255f, A / 255f);
}

/// <summary>
/// The launcher's colours as concrete components.
/// </summary>
public static class Palette
{
    // TYPE + IDENTITY
    public static readonly Rgb Shield = Rgb.Hex(0x5FC8FF);        // shield-blue  #5FC8FF the primary action
    /// <summary>
    /// The hex comments give the component bytes. Keep each comment in step with its value when
    /// editing.
    /// </summary>
    public static readonly Rgb ShieldHot = Rgb.Hex(0xC4EFFF);     // #C4EFFF
    public static readonly Rgb Hostile = Rgb.Hex(0xFF5F4D);       // #FF5F4D       quit / destructive
    public static readonly Rgb Friendly = Rgb.Hex(0x6FE0A8);      // #6FE0A8       Online / Ready / done

    // CHROME
    public static readonly Rgb Text = Rgb.Hex(0xD8E6F5);          // #D8E6F5       body text
    public static readonly Rgb Dim = Rgb.Hex(0x7F93AA);           // #7F93AA       labels
    public static readonly Rgb Edge = Rgb.Hex(0x78B4E6);          // #78B4E6       borders
    public static readonly Rgb Panel = Rgb.Hex(0x080E18);         // #080E18       menu card
    public static readonly Rgb Void = Rgb.Hex(0x02050B);          // #02050B       deep shadow

    // AURA
    public static readonly Rgb Hot = Rgb.Hex(0xE8F8FF);           // #E8F8FF       soft core ember

    // COMPONENT FILLS
    public static readonly Rgb Glass = Panel.WithAlpha(0.72);                        // #080E18 B8 (Panel, 0.72)
    /// <summary>
    /// These fills give alpha as a raw byte, unlike the WithAlpha entries, so the fraction is not
    /// rounded.
    /// </summary>
    public static readonly Rgb Field = new(0x03, 0x09, 0x11, 0xB3);                  // #030911 B3 (solid field)
    /// <summary>
    /// 0.22 × 255 = 56.1 rounds to 56, which is 0x38.
    /// </summary>
    public static readonly Rgb GlassEdge = Edge.WithAlpha(0.22);                     // #78B4E6 38 (hairline)
    public static readonly Rgb ChipOn = new(0x16, 0x2C, 0x26, 0xEB);                 // #162C26 EB (on chip fill)
    public static readonly Rgb Button = new(0x0D, 0x17, 0x25, 0xF0);                 // #0D1725 F0
    public static readonly Rgb Clear = new(0, 0, 0, 0);                              // #00000000 (transparent)

    // The holo card behind the intro copy: its face gradients, its edge+corner rim, and its grid wash.
    public static readonly Rgb HoloTop = new(0x12, 0x34, 0x54, 0x5C);                // #123454 5C
    public static readonly Rgb HoloMid = new(0x06, 0x12, 0x20, 0x9E);                // #061220 9E
    public static readonly Rgb HoloBottom = new(0x04, 0x0C, 0x16, 0xB3);             // #040C16 B3
    // The login card on the menu: its own face gradients, dropped heavier over the composited
    // backdrop, so the menu reads hard back from the background.
    public static readonly Rgb MenuGlass = new(0x08, 0x0D, 0x16, 0xCC);              // #080D16 (0.8 over the menu backdrop)
    public static readonly Rgb HoloMenuTop = new(0x10, 0x2C, 0x48, 0x80);            // #102C48 80
    public static readonly Rgb HoloMenuMid = new(0x06, 0x0F, 0x1B, 0xB8);            // #060F1B B8
    public static readonly Rgb HoloMenuBottom = new(0x05, 0x0C, 0x16, 0xCC);         // #050C16 CC
    /// <summary>
    /// 0.36 × 255 = 91.8 rounds to 92, which is 0x5C.
    /// </summary>
    public static readonly Rgb HoloEdge = Shield.WithAlpha(0.36);                    // #5FC8FF 5C (hairline)
    public static readonly Rgb HoloLines = new(0x8C, 0xD7, 0xFF, 0x0B);              // #8CD7FF 0B (the grid)
    public static readonly Rgb HoloCorner = new(0xAA, 0xE4, 0xFF, 0xBF);             // #AAE4FF BF (bracket glow)

    // Event flare on the primary button's bottom edge.
    public static readonly Rgb Flare = Shield.WithAlpha(0.95);                       // #5FC8FF F2 (0.95)
}
