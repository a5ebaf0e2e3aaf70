// Stand-in for RhinoCommon's Rhino.Geometry Point3d, Vector3d, BoundingBox and TextDot (Rhino can't be had here).
namespace Rhino.Geometry;

public struct Point3d
{
    /// <summary>
    /// In this stub X, Y and Z are public fields; RhinoCommon's Point3d exposes them as properties.
    /// </summary>
    public double X, Y, Z;

    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public static Point3d Origin => new(0, 0, 0);

    public readonly double DistanceTo(Point3d other) => (other - this).Length;

    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);

    public override readonly string ToString() => $"{X},{Y},{Z}";
}

public struct Vector3d
{
    public double X, Y, Z;

    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public readonly double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>Scales to length 1; false (unchanged) for a zero vector.</summary>
    public bool Unitize()
    {
        var length = Length;
        if (length <= 0 || double.IsNaN(length)) return false;
        X /= length; Y /= length; Z /= length;
        return true;
    }

    /// <summary>Angle between the two vectors in radians (0..π); NaN if either is zero.</summary>
    public static double VectorAngle(Vector3d a, Vector3d b)
    {
        var lengths = a.Length * b.Length;
        if (lengths <= 0) return double.NaN;
        var cos = (a.X * b.X + a.Y * b.Y + a.Z * b.Z) / lengths;
        return Math.Acos(Math.Clamp(cos, -1.0, 1.0));
    }

    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);
    public static Vector3d operator *(Vector3d v, double t) => new(v.X * t, v.Y * t, v.Z * t);
    public static Vector3d operator *(double t, Vector3d v) => v * t;

    public override readonly string ToString() => $"{X},{Y},{Z}";
}

public struct BoundingBox
{
    public Point3d Min, Max;

    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

    /// <summary>Holds no point: Union with the first point makes it that point.</summary>
    public static BoundingBox Empty => new(
        new Point3d(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity),
        new Point3d(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity));

    public readonly bool IsValid =>
        double.IsFinite(Min.X) && double.IsFinite(Min.Y) && double.IsFinite(Min.Z) &&
        double.IsFinite(Max.X) && double.IsFinite(Max.Y) && double.IsFinite(Max.Z) &&
        Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

    public readonly Point3d Center => new((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);

    public readonly Vector3d Diagonal => Max - Min;

    public void Union(Point3d p)
    {
        Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
        Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
    }

    /// <summary>Grows every side by <paramref name="amount"/>; an invalid box stays as it is.</summary>
    public void Inflate(double amount)
    {
        if (!IsValid) return;
        var d = new Vector3d(amount, amount, amount);
        Min -= d;
        Max += d;
    }
}

/// <summary>
/// This TextDot is a plain class with text, point and font height; RhinoCommon's TextDot derives
/// from GeometryBase and so can be used as any geometry.
/// </summary>
public class TextDot
{
    public TextDot(string text, Point3d location) { Text = text; Point = location; }

    public string Text { get; set; }
    public Point3d Point { get; set; }
    public int FontHeight { get; set; } = 14;
}
