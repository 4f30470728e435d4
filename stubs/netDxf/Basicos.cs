// Replacement for the netDxf library, not the library itself: vectors, the 3x3 matrix, colours and
// the name-keyed collections the add-in's DXF merge calls.
using System.Collections;

namespace netDxf
{
    public struct Vector2
    {
        public Vector2(double x, double y) { X = x; Y = y; }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Vector3
    {
        public Vector3(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    /// <summary>Row-major 3x3 matrix; entities are transformed as M·p + translation.</summary>
    public class Matrix3
    {
        private readonly double[] _m;

        public Matrix3(double m11, double m12, double m13, double m21, double m22, double m23, double m31, double m32, double m33)
            => _m = new[] { m11, m12, m13, m21, m22, m23, m31, m32, m33 };

        public static Matrix3 Identity => new(1, 0, 0, 0, 1, 0, 0, 0, 1);

        public static Vector3 operator *(Matrix3 m, Vector3 v) => new(
            m._m[0] * v.X + m._m[1] * v.Y + m._m[2] * v.Z,
            m._m[3] * v.X + m._m[4] * v.Y + m._m[5] * v.Z,
            m._m[6] * v.X + m._m[7] * v.Y + m._m[8] * v.Z);

        /// <summary>Rotation in the XY plane, in degrees, that the matrix applies.</summary>
        internal double RotacaoGraus => Math.Atan2(_m[3], _m[0]) * 180 / Math.PI;
    }

    /// <summary>AutoCAD colour index; 256 is "by layer", 0 "by block".</summary>
    public class AciColor
    {
        public AciColor(short index) => Index = index;

        public short Index { get; set; }

        public static AciColor ByLayer => new(256);
        public static AciColor ByBlock => new(0);
    }

    /// <summary>Something stored under a unique name in a document's collection.</summary>
    public abstract class DxfObjectComNome
    {
        protected DxfObjectComNome(string name) => Name = name;

        public string Name { get; internal set; }
    }

    /// <summary>Objects of a document kept by name; names compare without case, as in DXF.</summary>
    public class TableObjects<T> : IEnumerable<T> where T : DxfObjectComNome
    {
        private readonly List<T> _itens = new();

        public T? this[string name] => _itens.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

        public int Count => _itens.Count;

        public bool Contains(string name) => this[name] is not null;

        /// <summary>A name that is already present is refused.</summary>
        public T Add(T item)
        {
            if (Contains(item.Name))
                throw new ArgumentException($"An object named \"{item.Name}\" already exists.", nameof(item));
            _itens.Add(item);
            return item;
        }

        public bool Remove(T item) => _itens.Remove(item);

        public IEnumerator<T> GetEnumerator() => _itens.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace netDxf.Header
{
    public enum DxfVersion
    {
        AutoCad2000,
        AutoCad2004,
        AutoCad2007,
        AutoCad2010,
        AutoCad2013,
        AutoCad2018,
    }
}
