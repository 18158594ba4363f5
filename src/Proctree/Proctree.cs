using System;
using System.Collections.Generic;

namespace Proctree;

/// <summary>A point or direction in engine units, Y up</summary>
public readonly record struct Vector3(double X, double Y, double Z)
{
    internal Vector3 Add(Vector3 other) => new(X + other.X, Y + other.Y, Z + other.Z);

    internal Vector3 Scale(double factor) => new(X * factor, Y * factor, Z * factor);

    internal Vector3 Cross(Vector3 other) =>
        new(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);

    internal Vector3 Unit()
    {
        double length = Math.Sqrt(X * X + Y * Y + Z * Z);
        return length > 1e-12 ? Scale(1 / length) : new(0, 1, 0);
    }
}

/// <summary>Indices of a face's corners - a quad whose C and D are equal is a triangle</summary>
public readonly record struct Face(int A, int B, int C, int D);

/// <summary>What shapes a tree: each is described beside its input in BouquetTreeProperties</summary>
public sealed class Properties
{
    public int Seed { get; init; }
    public int Segments { get; init; }
    public int Levels { get; init; }
    public double TreeSteps { get; init; }
    public double TrunkLength { get; init; }
    public double ClimbRate { get; init; }
    public double InitialBranchLength { get; init; }
    public double LengthFalloffFactor { get; init; }
    public double LengthFalloffPower { get; init; }
    public double ClumpMax { get; init; }
    public double ClumpMin { get; init; }
    public double BranchFactor { get; init; }
    public double DropAmount { get; init; }
    public double BranchPitch { get; init; }
    public double SweepAmount { get; init; }
    public double CrownExpansion { get; init; }
    public double TrunkKink { get; init; }
    public double TwistRate { get; init; }
    public double TaperRate { get; init; }
    public double RadiusFalloffRate { get; init; }
    public double MaxRadius { get; init; }
    public double RootSpread { get; init; }
    public double TwigScale { get; init; }
    /// <summary>Leaves per branch tip, or null for none</summary>
    public int? LeafCount { get; init; }
    public double LeafDepth { get; init; }
    public double LeafAspect { get; init; }
    public double LeafOrientation { get; init; }
    public bool RadialBranching { get; init; }
}

/// <summary>One tree, built at once from its properties: a bark shell and leaf triangles</summary>
public sealed class Tree
{
    readonly Properties p;
    readonly int sides;
    readonly Vector3 sweep;
    ulong branching, leafing;

    /// <summary>The bark shell's corners; the trunk's foot is at the origin</summary>
    public List<Vector3> Vertices { get; } = new();

    /// <summary>The bark shell's faces, facing outward</summary>
    public List<Face> Faces { get; } = new();

    public List<Vector3> LeafVertices { get; } = new();

    /// <summary>One triangle per leaf, its D equal to its C</summary>
    public List<Face> LeafFaces { get; } = new();

    /// <summary>Per leaf, from 0 deep in the canopy to 1 in the light</summary>
    public List<double> LeafShades { get; } = new();

    public Tree(Properties properties)
    {
        p = properties;
        sides = Math.Max(3, p.Segments);
        branching = unchecked((ulong)p.Seed);
        leafing = ~branching;
        double turn = Next(ref branching) * 2 * Math.PI;
        double lean = Next(ref branching) * 2 * Math.PI;
        sweep = new Vector3(Math.Cos(lean), 0, Math.Sin(lean)).Scale(p.SweepAmount);
        // The first segment rises straight to the first fork; each climbed one after
        // sheds a limb, or a whorl of them, at its foot.
        var point = new Vector3(0, p.TrunkLength, 0);
        var direction = new Vector3(0, 1, 0);
        double length = p.ClimbRate;
        int ring = Ring(new Vector3(0, 0, 0), direction, p.MaxRadius * p.RootSpread);
        int steps = (int)Math.Ceiling(Math.Max(p.TreeSteps, 0));
        for (int step = 0; step < steps; step++)
        {
            double kink = p.TrunkKink * (2 * Next(ref branching) - 1);
            direction = new Vector3(kink, 1, p.TrunkKink * (2 * Next(ref branching) - 1)).Unit();
            double radius = p.MaxRadius * Math.Pow(p.TaperRate, step);
            int above = Ring(point, direction, radius);
            Tube(ring, above);
            ring = above;
            double limb = p.InitialBranchLength * Math.Pow(Math.Max(1 + p.CrownExpansion, 0), step);
            double angle = turn + step * p.TwistRate;
            if (!p.RadialBranching)
            {
                Branch(point, Limb(angle), limb, radius * p.RadiusFalloffRate, p.Levels);
            }
            else
            {
                for (int spoke = 0; spoke < p.Levels; spoke++)
                {
                    Branch(point, Limb(angle + 2 * Math.PI * spoke / p.Levels), limb,
                        radius * p.RadiusFalloffRate, 0);
                }
            }
            length = p.ClimbRate * Math.Min(1, p.TreeSteps - step);
            point = point.Add(direction.Scale(length));
        }
        Tip(ring, point, direction, length);
    }

    Vector3 Limb(double angle)
    {
        double level = Math.Cos(p.BranchPitch);
        return new Vector3(level * Math.Cos(angle), Math.Sin(p.BranchPitch), level * Math.Sin(angle))
            .Add(sweep).Unit();
    }

    /// <summary>A straight branch and, while forks remain, its two children at its end</summary>
    void Branch(Vector3 start, Vector3 direction, double length, double radius, int forks)
    {
        var end = start.Add(direction.Scale(length));
        int ring = Ring(start, direction, radius);
        if (forks <= 0)
        {
            Tip(ring, end, direction, length);
            return;
        }
        double thin = radius * p.RadiusFalloffRate;
        Tube(ring, Ring(end, direction, thin));
        double child = p.LengthFalloffFactor * Math.Pow(length, p.LengthFalloffPower);
        var side = Around(direction, Next(ref branching) * 2 * Math.PI);
        var drop = new Vector3(0, -p.DropAmount * (p.Levels - forks + 1) / p.Levels, 0);
        for (int sign = -1; sign <= 1; sign += 2)
        {
            double clump = p.ClumpMin + (p.ClumpMax - p.ClumpMin) * Next(ref branching);
            var heading = direction.Scale(clump).Add(side.Scale(sign * (1 - clump) * p.BranchFactor / 3));
            Branch(end, heading.Add(drop).Add(sweep).Unit(), child, thin, forks - 1);
        }
    }

    /// <summary>Closes a branch in a point and hangs its leaves there</summary>
    void Tip(int ring, Vector3 end, Vector3 direction, double length)
    {
        int apex = Vertices.Count;
        Vertices.Add(end);
        for (int side = 0; side < sides; side++)
        {
            Faces.Add(new Face(ring + side, ring + (side + 1) % sides, apex, apex));
        }
        if (p.LeafCount is not int count)
        {
            return;
        }
        int total = (int)Math.Round(count * (1 + p.LeafDepth), MidpointRounding.AwayFromZero);
        double phase = Next(ref leafing) * 2 * Math.PI;
        for (int leaf = 0; leaf < total; leaf++)
        {
            // The first leaves crowd the tip; those the depth adds sit further back.
            bool inner = leaf >= count;
            double back = inner ? 0.3 + 0.6 * Next(ref leafing) : 0.3 * leaf / count;
            var stem = end.Add(direction.Scale(-back * length));
            var side = Around(direction, phase + leaf * Math.PI * (1 + 2 * p.LeafOrientation / total));
            var across = direction.Cross(side).Scale(p.TwigScale / 4);
            var reach = side.Add(direction.Scale(p.LeafAspect)).Unit().Scale(p.TwigScale);
            int first = LeafVertices.Count;
            LeafVertices.Add(stem.Add(across.Scale(-1)));
            LeafVertices.Add(stem.Add(across));
            LeafVertices.Add(stem.Add(reach));
            LeafFaces.Add(new Face(first, first + 1, first + 2, first + 2));
            LeafShades.Add(inner ? 0.4 * Next(ref leafing) : 0.4 + 0.6 * Next(ref leafing));
        }
    }

    /// <summary>Adds a ring of corners round an axis and gives the index of its first</summary>
    int Ring(Vector3 center, Vector3 axis, double radius)
    {
        int first = Vertices.Count;
        for (int side = 0; side < sides; side++)
        {
            Vertices.Add(center.Add(Around(axis, 2 * Math.PI * side / sides).Scale(radius)));
        }
        return first;
    }

    void Tube(int below, int above)
    {
        for (int side = 0; side < sides; side++)
        {
            int next = (side + 1) % sides;
            Faces.Add(new Face(below + side, below + next, above + next, above + side));
        }
    }

    /// <summary>The unit direction at an angle round an axis, counter-clockwise seen from its tip</summary>
    static Vector3 Around(Vector3 axis, double angle)
    {
        var u = axis.Cross(Math.Abs(axis.Y) < 0.9 ? new Vector3(0, 1, 0) : new Vector3(1, 0, 0)).Unit();
        return u.Scale(Math.Cos(angle)).Add(axis.Cross(u).Scale(Math.Sin(angle)));
    }

    /// <summary>The next number from 0 to 1 in a seeded sequence, the same on every runtime</summary>
    static double Next(ref ulong state)
    {
        unchecked
        {
            ulong z = state += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return ((z ^ (z >> 31)) >> 11) * (1.0 / (1UL << 53));
        }
    }
}
