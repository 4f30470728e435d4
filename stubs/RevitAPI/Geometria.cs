// Stand-in for Revit's API (Autodesk.Revit.DB geometry), not Revit itself: plain vector
// arithmetic, colours and curves as the add-in builds them.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>A point or vector in feet.</summary>
public class XYZ
{
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

    public static XYZ Zero => new(0, 0, 0);
    public static XYZ BasisX => new(1, 0, 0);
    public static XYZ BasisY => new(0, 1, 0);
    public static XYZ BasisZ => new(0, 0, 1);

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public double DistanceTo(XYZ other) => (this - other).GetLength();
    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);

    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator *(XYZ a, double f) => new(a.X * f, a.Y * f, a.Z * f);
    public static XYZ operator -(XYZ a) => new(-a.X, -a.Y, -a.Z);

    public XYZ Negate() => -this;

    public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;
    public XYZ CrossProduct(XYZ other) => new(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);

    public override string ToString() => $"({X}, {Y}, {Z})";
}

public class Color
{
    public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }

    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
}

public abstract class Curve
{
    public abstract XYZ GetEndPoint(int index);
}

public class Line : Curve
{
    private readonly XYZ _inicio, _fim;

    private Line(XYZ inicio, XYZ fim) { _inicio = inicio; _fim = fim; }

    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new(endpoint1, endpoint2);

    public override XYZ GetEndPoint(int index) => index == 0 ? _inicio : _fim;
}

/// <summary>Curves joined end to end, as a region's boundary.</summary>
public class CurveLoop : IEnumerable<Curve>
{
    private readonly List<Curve> _curvas = new();

    public void Append(Curve curve) => _curvas.Add(curve);

    /// <summary>Open unless the last curve ends where the first begins.</summary>
    public bool IsOpen() => _curvas.Count == 0 || _curvas[^1].GetEndPoint(1).DistanceTo(_curvas[0].GetEndPoint(0)) > 1e-6;

    public IEnumerator<Curve> GetEnumerator() => _curvas.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A rigid placement: three unit axes and an origin.</summary>
public class Transform
{
    public Transform(Transform source)
    {
        BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ; Origin = source.Origin;
    }

    private Transform() { }

    public static Transform Identity => new();

    public XYZ BasisX { get; set; } = XYZ.BasisX;
    public XYZ BasisY { get; set; } = XYZ.BasisY;
    public XYZ BasisZ { get; set; } = XYZ.BasisZ;
    public XYZ Origin { get; set; } = XYZ.Zero;

    public XYZ OfPoint(XYZ point) => Origin + OfVector(point);
    public XYZ OfVector(XYZ vector) => BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;

    /// <summary>The axes are orthonormal, so the inverse rotation is the transpose.</summary>
    public Transform Inverse
    {
        get
        {
            var t = new Transform
            {
                BasisX = new XYZ(BasisX.X, BasisY.X, BasisZ.X),
                BasisY = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y),
                BasisZ = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z),
            };
            t.Origin = -t.OfVector(Origin);
            return t;
        }
    }

    public static Transform CreateTranslation(XYZ vector) => new() { Origin = vector };

    /// <summary>Rotation about an axis through the origin, counter-clockwise, in radians.</summary>
    public static Transform CreateRotation(XYZ axis, double angle)
    {
        var k = axis * (1 / axis.GetLength());
        XYZ Girar(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
        return new Transform { BasisX = Girar(XYZ.BasisX), BasisY = Girar(XYZ.BasisY), BasisZ = Girar(XYZ.BasisZ) };
    }

    public static Transform operator *(Transform a, Transform b)
        => new() { BasisX = a.OfVector(b.BasisX), BasisY = a.OfVector(b.BasisY), BasisZ = a.OfVector(b.BasisZ), Origin = a.OfPoint(b.Origin) };
}

/// <summary>A box in the coordinates its transform places.</summary>
public class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;
}

public class UV
{
    public UV(double u, double v) { U = u; V = v; }

    public double U { get; }
    public double V { get; }
}

public class BoundingBoxUV
{
    public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }

    public UV Min { get; }
    public UV Max { get; }
}

public abstract class Location
{
}

public class LocationPoint : Location
{
    public LocationPoint(XYZ point) => Point = point;

    public XYZ Point { get; set; }
}

public class LocationCurve : Location
{
    public LocationCurve(Curve curve) => Curve = curve;

    public Curve Curve { get; set; }
}

public partial class Element
{
    /// <summary>Where the model places the element; set by the host for the elements it puts in.</summary>
    public Location? Location { get; set; }

    /// <summary>The host's side: the element's extent in model coordinates, as its geometry gives it.</summary>
    public BoundingBoxXYZ? BoundingBox { get; set; }

    public BoundingBoxXYZ? get_BoundingBox(View? view) => BoundingBox;
}
