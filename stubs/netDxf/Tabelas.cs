// Replacement for the netDxf library, not the library itself: the table entries (layers, line
// types, text and dimension styles).
namespace netDxf.Tables
{
    public abstract class TableObject : DxfObjectComNome
    {
        protected TableObject(string name) : base(name) { }

        public virtual object Clone() => MemberwiseClone();
    }

    public class Layer : TableObject
    {
        public Layer(string name) : base(name) { }

        public AciColor Color { get; set; } = new(7);
        public Linetype Linetype { get; set; } = Linetype.Continuous;

        public override object Clone()
        {
            var c = (Layer)base.Clone();
            c.Color = new AciColor(Color.Index);
            return c;
        }
    }

    public class Linetype : TableObject
    {
        public Linetype(string name, string description = "") : base(name) => Description = description;

        public string Description { get; set; }
        /// <summary>Dash lengths: positive drawn, negative gap, zero a dot.</summary>
        public List<double> Segments { get; set; } = new();

        public static Linetype ByLayer => new("ByLayer");
        public static Linetype ByBlock => new("ByBlock");
        public static Linetype Continuous => new("Continuous", "Solid line");

        public override object Clone()
        {
            var c = (Linetype)base.Clone();
            c.Segments = new List<double>(Segments);
            return c;
        }
    }

    public class TextStyle : TableObject
    {
        public TextStyle(string name, string fontFile = "arial.ttf") : base(name) => FontFile = fontFile;

        public string FontFile { get; set; }
    }

    public class DimensionStyle : TableObject
    {
        public DimensionStyle(string name) : base(name) { }
    }
}

namespace netDxf.Tables
{
    /// <summary>The "*Active" view of model space: what is shown when the file opens.</summary>
    public class VPort
    {
        public Vector2 ViewCenter { get; set; }
        public double ViewHeight { get; set; } = 1;
    }
}
