// Stand-in for Revit's API (Autodesk.Revit.DB geometry), not Revit itself: plain vector
// arithmetic, colours and curves as the add-in builds them.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>A point or vector in feet.</summary>
public class XYZ
{
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

    public static XYZ Zero => new(0, 0, 0);

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public double DistanceTo(XYZ other) => (this - other).GetLength();
    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);

    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator *(XYZ a, double f) => new(a.X * f, a.Y * f, a.Z * f);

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

    public IEnumerator<Curve> GetEnumerator() => _curvas.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
