using System.Collections.Generic;
using System.Linq;

namespace PelleVik.Launcher.Look;

/// <summary>
/// The emblem glyph: three shield prows riding inward spirals on a slow turn.
/// Both the "still" mark and the "falling" mark that curve into it are on this file,
/// rendered from the same <see cref="Spiral"/> function so they can never drift apart.
/// Geometry is authored in a 64-unit viewBox; callers scale.
/// </summary>
public static class Emblem
{
    /// <summary>Centre of the 64-unit viewBox the geometry below is authored in.</summary>
    public const double C = 32;

    /// <summary>Radius that reads as the horizon of the sphere.</summary>
    public const double Horizon = 9.5;

    /// <summary>
    /// Angles below are written in degrees and converted here. The trig calls and the spiral all
    /// work in radians.
    /// </summary>
    private const double Deg = Math.PI / 180;
    private const int Arms = 3;
    private const double ArmTurn = 225 * Deg;                 // each arm sweeps 225 degrees inward
    private const double FallR0 = 27.0;                       // how far out the falling ships begin
    private const double FallA0 = 200 * Deg;
    private const double FallTurn = 225 * Deg;
    public const double FallTime = 7.5;                     // seconds for one ship to cross the sphere
    public const double TurnRate = 5.0;                     // the mark turns in place, degrees a second, forever

    /// <summary>The number of falling prows.</summary>
    public const int Ships = 3;

    /// <summary>An equiangular spiral from (r0, a0) to (r1, a0 + turn): tight leading edge, flaring wake. Returns the decay rate and the point at normalized time t along it.</summary>
    public static (double K, Func<double, SpiralPoint> At) Spiral(double r0, double r1, double a0, double turn)
    {
        // The decay rate is chosen so that r reaches r1 exactly at t = 1. For the falling spiral,
        // ln(27 / 9.5) ≈ 1.045 over 225° ≈ 3.927 rad gives k ≈ 0.266. If r0 equals r1, k is 0 and
        // the path is a circle. r1 must be nonzero and share r0's sign, or the log is undefined.
        double k = Math.Log(r0 / r1) / turn;
        return (k, t =>
        {
            // Radius shrinks exponentially with angle, so equal steps in t sweep equal angles but
            // cover less ground as the arm tightens.
            double r = r0 * Math.Exp(-k * t * turn), a = a0 + t * turn;
            return new SpiralPoint(t, r, a, C + r * Math.Cos(a), C + r * Math.Sin(a));
        });
    }

    /// <summary>The three wakes behind the still mark, as the two edges of a tapering ribbon.</summary>
    public static IReadOnlyList<(IReadOnlyList<(double, double)> Inner, IReadOnlyList<(double, double)> Outer)> Streams(int steps = 80)
    {
        var arms = new List<(IReadOnlyList<(double, double)> Inner, IReadOnlyList<(double, double)> Outer)>();
        for (int f = 0; f < Arms; f++)
        {
            // The three arms start 120° apart, at -60°, 60° and 180°, and each runs from radius 30
            // in to 10.1.
            var (_, at) = Spiral(30, 10.1, (f * 120 - 60) * Deg, ArmTurn);
            var c = Enumerable.Range(0, steps + 1).Select(j => at((double)j / steps)).ToArray();
            var inner = new List<(double, double)>();
            var outer = new List<(double, double)>();
            for (int s = 0; s < c.Length; s++)
            {
                // Each point's direction comes from its two neighbours. At the two ends the index
                // is clamped, so the difference becomes one-sided there.
                var (_, _, _, xb, yb) = c[Math.Min(s + 1, c.Length - 1)];
                var (_, _, _, xa, ya) = c[Math.Max(s - 1, 0)];
                // The floor on the length keeps the division finite if two neighbouring samples
                // coincide.
                double ln = Math.Max(1e-9, Math.Sqrt((xb - xa) * (xb - xa) + (yb - ya) * (yb - ya)));
                // (nx, ny) is the unit normal to the local direction. The half-width tapers
                // linearly from 1.7 at the outer start to 0.45 at the inner end.
                double nx = -(yb - ya) / ln, ny = (xb - xa) / ln, half = (3.4 + -2.5 * s / (c.Length - 1)) / 2;
                inner.Add((c[s].X + nx * half, c[s].Y + ny * half));
                outer.Add((c[s].X - nx * half, c[s].Y - ny * half));
            }
            arms.Add((inner, outer));
        }
        return arms;
    }

    /// <summary>One frame of the falling prows on the sphere at normalized time t (0 spawn, 1 settled).</summary>
    public static FallPose Fall(double t)
    {
        // This spiral runs from FallR0 to Horizon, so a ship settles on the horizon radius at t =
        // 1.
        var (k, at) = Spiral(FallR0, Horizon, FallA0, FallTurn);
        var (_, r, a, x, y) = at(t);
        // This is the derivative of (r cos a, r sin a) with respect to a, using dr/da = -k r. It
        // is the direction of travel along the spiral.
        double tx = -k * r * Math.Cos(a) - r * Math.Sin(a), ty = -k * r * Math.Sin(a) + r * Math.Cos(a);
        // The arguments are swapped and negated so that 0° points toward -y, where the prow's nose
        // sits at (0, -32).
        double turn = Math.Atan2(tx, -ty) / Deg;     // turn the ship nose to its direction of travel
        // Scale starts at 0.24 and shrinks with r^0.8. The third value grows from 1 to 2.6.
        // Opacity fades to 0 over the last 12% of t and is also dimmed by up to 30%. For example,
        // at t = 0.94 it is 0.5 × 0.718 ≈ 0.36.
        return new FallPose(x, y, turn, 0.24 * Math.Pow(r / FallR0, 0.8), 1 + 1.6 * Math.Pow(t, 2.5), Math.Min(1, (1 - t) / 0.12) * (1 - 0.3 * t));
    }

    /// <summary>The falling prows at a wall-clock time, evenly spaced, for the intro view.</summary>
    public static IEnumerable<FallPose> Falling(double time) => Enumerable.Range(0, Ships).Select(i =>
    {
        // Offsets of i/3 space the ships evenly in phase, and % 1 wraps each cycle. This assumes
        // time ≥ 0: a negative u would make Pow return NaN. Raising u to 1.45 slows the start. At
        // time 3.75, ship 0 has u = 0.5 and t ≈ 0.37.
        double u = (time / FallTime + i / (double)Ships) % 1, t = Math.Pow(u, 1.45);
        var p = Fall(t);
        // Opacity ramps up over the first 6% of the cycle, multiplying the fade-out already
        // applied in Fall.
        return p with { Opacity = p.Opacity * Math.Min(1, u / 0.06) };             // burns in as it leaves the wake
    });

    /// <summary>The in-place turn at a wall-clock time: the mark turns at <see cref="TurnRate"/> degrees a second forever.</summary>
    public static double Turn(double time) => -time * TurnRate % 360;

    /// <summary>Spiral positions (0..1) of the prows in the still mark.</summary>
    public static readonly double[] StillShips = { 0.02, 0.42, 0.72 };

    /// <summary>One prow in its own frame: a bevelled dart nose over a tapered core, the two swept lower sponsons, and the two stabilizer spikes. Five polygons total.</summary>
    public static readonly IReadOnlyList<IReadOnlyList<(double X, double Y)>> Ship = BuildShip();

    /// <summary>A lower sponson, which sweeps behind and forward of the core, classic prow wing geometry. <paramref name="k"/> is -1 or 1 for port or starboard.</summary>
    internal static (double, double)[] Sponson(int k) => new (double, double)[]
    {
        (k * 6, -1.0), (k * 17, 5.5), (k * 17, 14.0), (k * 6, 15.0),
    };

    /// <summary>The stabilizer spike over one side's tip, drawn with the sponson so the two read as one wing. <paramref name="k"/> is the same sign as in <see cref="Sponson"/>.</summary>
    internal static (double, double)[] Spike(int k) => new[]
    {
        (k * 16.4, -5.0), (k * 21.6, -5.0), (k * 22.4, -2.5), (k * 22.4, 18.5),
        (k * 21.2, 21.0), (k * 16.8, 21.0), (k * 15.6, 18.5), (k * 15.6, -2.5),
    };

    /// <summary>Builds the prow, sponson and spike polygons, shifted down by 5.5 units.</summary>
    private static IReadOnlyList<IReadOnlyList<(double, double)>> BuildShip()
    {
        var prow = new (double, double)[]
        {
            (0, -32), (4.2, -21), (6.4, -4), (6.4, 13), (4.6, 21), (-4.6, 21), (-6.4, 13), (-6.4, -4), (-4.2, -21),
        };
        // The polygons are listed in drawing order: the core first, then the sponsons and spikes
        // over it.
        return new[] { prow, Sponson(-1), Sponson(1), Spike(-1), Spike(1) }
            .Select(poly =>
            {
                var outl = new List<(double, double)>();
                // The 5.5-unit shift moves the whole outline from nose -32..tail 21 to
                // -26.5..26.5, centring it on the origin.
                outl.AddRange(poly.Select(p => (p.Item1, p.Item2 + 5.5)));
                return (IReadOnlyList<(double, double)>)outl;
            })
            .ToList();
    }

    public readonly record struct SpiralPoint(double T, double R, double A, double X, double Y);
}
