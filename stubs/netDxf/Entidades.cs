// Replacement for the netDxf library, not the library itself: the drawing entities the add-in's
// DXF merge reads, clones and moves, each with its own DXF groups.
using netDxf.Blocks;
using netDxf.Tables;

namespace netDxf.Entities
{
    public abstract class EntityObject
    {
        public Layer Layer { get; set; } = new("0");
        public AciColor Color { get; set; } = AciColor.ByLayer;
        public Linetype Linetype { get; set; } = Linetype.ByLayer;

        internal abstract string TipoDxf { get; }

        /// <summary>A copy that shares no point list with this one.</summary>
        public virtual object Clone() => MemberwiseClone();

        /// <summary>Moves every point to M·p + translation.</summary>
        public abstract void TransformBy(Matrix3 transformation, Vector3 translation);

        internal abstract void Escrever(DxfEscritor w);
        internal abstract void Ler(GruposDxf g);

        protected static Vector3 T(Matrix3 m, Vector3 t, Vector3 p) => m * p + t;
        protected static Vector2 T(Matrix3 m, Vector3 t, Vector2 p) { var r = m * new Vector3(p.X, p.Y, 0) + t; return new Vector2(r.X, r.Y); }
    }

    public class Line : EntityObject
    {
        public Line() { }
        public Line(Vector3 startPoint, Vector3 endPoint) { StartPoint = startPoint; EndPoint = endPoint; }

        public Vector3 StartPoint { get; set; }
        public Vector3 EndPoint { get; set; }

        internal override string TipoDxf => "LINE";
        public override void TransformBy(Matrix3 m, Vector3 t) { StartPoint = T(m, t, StartPoint); EndPoint = T(m, t, EndPoint); }
        internal override void Escrever(DxfEscritor w) { w.Ponto(10, StartPoint); w.Ponto(11, EndPoint); }
        internal override void Ler(GruposDxf g) { StartPoint = g.Ponto(10); EndPoint = g.Ponto(11); }
    }

    public class Circle : EntityObject
    {
        public Vector3 Center { get; set; }
        public double Radius { get; set; }

        internal override string TipoDxf => "CIRCLE";
        /// <summary>
        /// Only the centre moves, and the radius stays as it was even when the matrix scales.
        /// netDxf's Circle.TransformBy also scales the radius, so an Arc inherits this difference
        /// too.
        /// </summary>
        public override void TransformBy(Matrix3 m, Vector3 t) => Center = T(m, t, Center);
        internal override void Escrever(DxfEscritor w) { w.Ponto(10, Center); w.Par(40, Radius); }
        internal override void Ler(GruposDxf g) { Center = g.Ponto(10); Radius = g.Real(40); }
    }

    public class Arc : Circle
    {
        /// <summary>Degrees, counter-clockwise.</summary>
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }

        internal override string TipoDxf => "ARC";
        public override void TransformBy(Matrix3 m, Vector3 t)
        {
            base.TransformBy(m, t);
            StartAngle += m.RotacaoGraus;
            EndAngle += m.RotacaoGraus;
        }
        internal override void Escrever(DxfEscritor w) { base.Escrever(w); w.Par(50, StartAngle); w.Par(51, EndAngle); }
        internal override void Ler(GruposDxf g) { base.Ler(g); StartAngle = g.Real(50); EndAngle = g.Real(51); }
    }

    public class Ellipse : EntityObject
    {
        public Vector3 Center { get; set; }
        /// <summary>Full lengths of the axes, as the merge reads them.</summary>
        public double MajorAxis { get; set; }
        public double MinorAxis { get; set; }
        /// <summary>Direction of the major axis, in degrees.</summary>
        public double Rotation { get; set; }

        internal override string TipoDxf => "ELLIPSE";
        public override void TransformBy(Matrix3 m, Vector3 t) { Center = T(m, t, Center); Rotation += m.RotacaoGraus; }
        /// <summary>
        /// The ellipse is always written whole, with parameters 0 to 2π. This stub has no start or
        /// end angle, whereas netDxf's Ellipse keeps both and writes them out.
        /// </summary>
        internal override void Escrever(DxfEscritor w)
        {
            double a = Rotation * Math.PI / 180, r = MajorAxis / 2;
            w.Ponto(10, Center);
            w.Ponto(11, new Vector3(r * Math.Cos(a), r * Math.Sin(a), 0));
            w.Par(40, MajorAxis == 0 ? 1 : MinorAxis / MajorAxis);
            w.Par(41, 0.0);
            w.Par(42, 2 * Math.PI);
        }
        internal override void Ler(GruposDxf g)
        {
            Center = g.Ponto(10);
            var eixo = g.Ponto(11);
            MajorAxis = 2 * Math.Sqrt(eixo.X * eixo.X + eixo.Y * eixo.Y);
            MinorAxis = MajorAxis * g.Real(40, 1);
            Rotation = Math.Atan2(eixo.Y, eixo.X) * 180 / Math.PI;
        }
    }

    public class Polyline2DVertex
    {
        public Polyline2DVertex(Vector2 position, double bulge = 0) { Position = position; Bulge = bulge; }

        public Vector2 Position { get; set; }
        public double Bulge { get; set; }
    }

    /// <summary>LWPOLYLINE.</summary>
    public class Polyline2D : EntityObject
    {
        public List<Polyline2DVertex> Vertexes { get; set; } = new();
        public bool IsClosed { get; set; }

        internal override string TipoDxf => "LWPOLYLINE";
        public override object Clone()
        {
            var c = (Polyline2D)base.Clone();
            c.Vertexes = Vertexes.Select(v => new Polyline2DVertex(v.Position, v.Bulge)).ToList();
            return c;
        }
        public override void TransformBy(Matrix3 m, Vector3 t) { foreach (var v in Vertexes) v.Position = T(m, t, v.Position); }
        internal override void Escrever(DxfEscritor w)
        {
            w.Par(90, Vertexes.Count);
            w.Par(70, IsClosed ? 1 : 0);
            foreach (var v in Vertexes)
            {
                w.Par(10, v.Position.X); w.Par(20, v.Position.Y);
                if (v.Bulge != 0) w.Par(42, v.Bulge);
            }
        }
        internal override void Ler(GruposDxf g)
        {
            IsClosed = (g.Inteiro(70) & 1) == 1;
            foreach (var (codigo, valor) in g.Todos)
            {
                if (codigo == 10) Vertexes.Add(new Polyline2DVertex(new Vector2(GruposDxf.Num(valor), 0)));
                else if (codigo == 20 && Vertexes.Count > 0) Vertexes[^1].Position = new Vector2(Vertexes[^1].Position.X, GruposDxf.Num(valor));
                else if (codigo == 42 && Vertexes.Count > 0) Vertexes[^1].Bulge = GruposDxf.Num(valor);
            }
        }
    }

    public class Spline : EntityObject
    {
        public List<Vector3> ControlPoints { get; set; } = new();
        public short Degree { get; set; } = 3;

        internal override string TipoDxf => "SPLINE";
        public override object Clone() { var c = (Spline)base.Clone(); c.ControlPoints = new List<Vector3>(ControlPoints); return c; }
        public override void TransformBy(Matrix3 m, Vector3 t) => ControlPoints = ControlPoints.Select(p => T(m, t, p)).ToList();
        internal override void Escrever(DxfEscritor w)
        {
            // Clamped uniform knots: degree + 1 zeros, the inner knots, degree + 1 ones.
            int n = ControlPoints.Count, grau = Math.Min(Degree, (short)Math.Max(n - 1, 1));
            int nos = n + grau + 1;
            w.Par(70, 8); w.Par(71, grau); w.Par(72, nos); w.Par(73, n); w.Par(74, 0);
            for (int i = 0; i < nos; i++)
                w.Par(40, i <= grau ? 0.0 : i >= n ? 1.0 : (double)(i - grau) / (n - grau));
            foreach (var p in ControlPoints) w.Ponto(10, p);
        }
        /// <summary>
        /// Only the degree and the control points are read back, and any knots in the file are
        /// dropped. netDxf's Spline keeps the knot vector it reads.
        /// </summary>
        internal override void Ler(GruposDxf g)
        {
            Degree = (short)g.Inteiro(71, 3);
            ControlPoints = g.Pontos(10);
        }
    }

    public class Insert : EntityObject
    {
        public Insert(Block block) => Block = block;

        public Block Block { get; internal set; }
        public Vector3 Position { get; set; }
        public Vector3 Scale { get; set; } = new(1, 1, 1);
        public double Rotation { get; set; }

        internal override string TipoDxf => "INSERT";
        /// <summary>
        /// Scale is left untouched by the matrix, whereas netDxf's Insert.TransformBy also
        /// recomputes the scale from the transformation.
        /// </summary>
        public override void TransformBy(Matrix3 m, Vector3 t) { Position = T(m, t, Position); Rotation += m.RotacaoGraus; }
        internal override void Escrever(DxfEscritor w)
        {
            w.Par(2, Block.Name); w.Ponto(10, Position);
            w.Par(41, Scale.X); w.Par(42, Scale.Y); w.Par(43, Scale.Z); w.Par(50, Rotation);
        }
        internal override void Ler(GruposDxf g)
        {
            // The block is a new, empty Block that carries only the name from group 2. netDxf's
            // reader instead links the insert to the document's block of that name, entities
            // included.
            Block = new Block(g.Texto(2));
            Position = g.Ponto(10);
            Scale = new Vector3(g.Real(41, 1), g.Real(42, 1), g.Real(43, 1));
            Rotation = g.Real(50);
        }
    }

    public class Text : EntityObject
    {
        public Text() { }
        public Text(string value, Vector3 position, double height) { Value = value; Position = position; Height = height; }

        public string Value { get; set; } = "";
        public Vector3 Position { get; set; }
        public double Height { get; set; } = 1;
        public double Rotation { get; set; }

        internal override string TipoDxf => "TEXT";
        /// <summary>
        /// Height is not changed by a scaling matrix here, while netDxf's Text.TransformBy rescales
        /// it.
        /// </summary>
        public override void TransformBy(Matrix3 m, Vector3 t) { Position = T(m, t, Position); Rotation += m.RotacaoGraus; }
        internal override void Escrever(DxfEscritor w) { w.Ponto(10, Position); w.Par(40, Height); w.Par(1, Value); w.Par(50, Rotation); }
        internal override void Ler(GruposDxf g) { Position = g.Ponto(10); Height = g.Real(40, 1); Value = g.Texto(1); Rotation = g.Real(50); }
    }

    public class MText : EntityObject
    {
        public string Value { get; set; } = "";
        public Vector3 Position { get; set; }
        public double Height { get; set; } = 1;
        public double RectangleWidth { get; set; }

        internal override string TipoDxf => "MTEXT";
        public override void TransformBy(Matrix3 m, Vector3 t) => Position = T(m, t, Position);
        internal override void Escrever(DxfEscritor w) { w.Ponto(10, Position); w.Par(40, Height); w.Par(41, RectangleWidth); w.Par(1, Value); }
        internal override void Ler(GruposDxf g) { Position = g.Ponto(10); Height = g.Real(40, 1); RectangleWidth = g.Real(41); Value = g.Texto(1); }
    }

    public class HatchBoundaryPath
    {
        public HatchBoundaryPath(IEnumerable<Edge> edges) => Edges = edges.ToList();

        public List<Edge> Edges { get; }

        public abstract class Edge
        {
            internal abstract Edge Mover(Matrix3 m, Vector3 t);
        }

        public class Line : Edge
        {
            public Vector2 Start { get; set; }
            public Vector2 End { get; set; }

            internal override Edge Mover(Matrix3 m, Vector3 t) => new Line { Start = Mov(m, t, Start), End = Mov(m, t, End) };
        }

        public class Arc : Edge
        {
            public Vector2 Center { get; set; }
            public double Radius { get; set; }
            public double StartAngle { get; set; }
            public double EndAngle { get; set; }
            public bool IsCounterclockwise { get; set; } = true;

            internal override Edge Mover(Matrix3 m, Vector3 t) => new Arc
            {
                Center = Mov(m, t, Center), Radius = Radius, IsCounterclockwise = IsCounterclockwise,
                StartAngle = StartAngle + m.RotacaoGraus, EndAngle = EndAngle + m.RotacaoGraus,
            };
        }

        /// <summary>A closed polyline path; each vertex's Z holds its bulge.</summary>
        public class Polyline : Edge
        {
            public Vector3[] Vertexes { get; set; } = Array.Empty<Vector3>();
            public bool IsClosed { get; set; } = true;

            internal override Edge Mover(Matrix3 m, Vector3 t) => new Polyline
            {
                IsClosed = IsClosed,
                Vertexes = Vertexes.Select(v => { var p = Mov(m, t, new Vector2(v.X, v.Y)); return new Vector3(p.X, p.Y, v.Z); }).ToArray(),
            };
        }

        private static Vector2 Mov(Matrix3 m, Vector3 t, Vector2 p) { var r = m * new Vector3(p.X, p.Y, 0) + t; return new Vector2(r.X, r.Y); }
    }

    public class Hatch : EntityObject
    {
        public string PatternName { get; set; } = "SOLID";
        public List<HatchBoundaryPath> BoundaryPaths { get; set; } = new();

        internal override string TipoDxf => "HATCH";
        public override object Clone()
        {
            var c = (Hatch)base.Clone();
            c.BoundaryPaths = BoundaryPaths.Select(p => new HatchBoundaryPath(p.Edges.Select(e => e.Mover(Matrix3.Identity, default)))).ToList();
            return c;
        }
        public override void TransformBy(Matrix3 m, Vector3 t)
            => BoundaryPaths = BoundaryPaths.Select(p => new HatchBoundaryPath(p.Edges.Select(e => e.Mover(m, t)))).ToList();

        internal override void Escrever(DxfEscritor w)
        {
            w.Ponto(10, default); w.Ponto(210, new Vector3(0, 0, 1));
            w.Par(2, PatternName); w.Par(70, PatternName == "SOLID" ? 1 : 0); w.Par(71, 0);
            w.Par(91, BoundaryPaths.Count);
            foreach (var caminho in BoundaryPaths)
            {
                if (caminho.Edges.Count == 1 && caminho.Edges[0] is HatchBoundaryPath.Polyline pl)
                {
                    w.Par(92, 2); w.Par(72, 1); w.Par(73, pl.IsClosed ? 1 : 0); w.Par(93, pl.Vertexes.Length);
                    foreach (var v in pl.Vertexes) { w.Par(10, v.X); w.Par(20, v.Y); w.Par(42, v.Z); }
                }
                else
                {
                    w.Par(92, 1); w.Par(93, caminho.Edges.Count);
                    foreach (var aresta in caminho.Edges)
                    {
                        if (aresta is HatchBoundaryPath.Line l)
                        {
                            w.Par(72, 1); w.Par(10, l.Start.X); w.Par(20, l.Start.Y); w.Par(11, l.End.X); w.Par(21, l.End.Y);
                        }
                        else if (aresta is HatchBoundaryPath.Arc a)
                        {
                            w.Par(72, 2); w.Par(10, a.Center.X); w.Par(20, a.Center.Y); w.Par(40, a.Radius);
                            w.Par(50, a.StartAngle); w.Par(51, a.EndAngle); w.Par(73, a.IsCounterclockwise ? 1 : 0);
                        }
                    }
                }
                w.Par(97, 0);
            }
            w.Par(75, 0); w.Par(76, 1); w.Par(98, 0);
        }

        internal override void Ler(GruposDxf g)
        {
            PatternName = g.Texto(2, "SOLID");
            var grupos = g.Todos;
            int i = grupos.FindIndex(p => p.Codigo == 91);
            if (i < 0) return;
            int caminhos = (int)GruposDxf.Num(grupos[i].Valor);
            i++;
            double Prox(int codigo) { while (grupos[i].Codigo != codigo) i++; return GruposDxf.Num(grupos[i++].Valor); }

            for (int c = 0; c < caminhos; c++)
            {
                int tipo = (int)Prox(92);
                if ((tipo & 2) != 0)
                {
                    Prox(72); bool fechado = Prox(73) == 1; int n = (int)Prox(93);
                    var vertices = new Vector3[n];
                    for (int k = 0; k < n; k++)
                    {
                        double x = Prox(10), y = Prox(20);
                        double bojo = grupos[i].Codigo == 42 ? GruposDxf.Num(grupos[i++].Valor) : 0;
                        vertices[k] = new Vector3(x, y, bojo);
                    }
                    BoundaryPaths.Add(new HatchBoundaryPath(new[] { new HatchBoundaryPath.Polyline { Vertexes = vertices, IsClosed = fechado } }));
                }
                else
                {
                    int n = (int)Prox(93);
                    var arestas = new List<HatchBoundaryPath.Edge>();
                    for (int k = 0; k < n; k++)
                    {
                        if ((int)Prox(72) == 1)
                            arestas.Add(new HatchBoundaryPath.Line { Start = new Vector2(Prox(10), Prox(20)), End = new Vector2(Prox(11), Prox(21)) });
                        else
                            arestas.Add(new HatchBoundaryPath.Arc
                            {
                                Center = new Vector2(Prox(10), Prox(20)), Radius = Prox(40),
                                StartAngle = Prox(50), EndAngle = Prox(51), IsCounterclockwise = Prox(73) == 1,
                            });
                    }
                    BoundaryPaths.Add(new HatchBoundaryPath(arestas));
                }
            }
        }
    }

    [Flags]
    public enum ViewportStatusFlags
    {
        /// <summary>
        /// Only three of netDxf's viewport status bits are named. Any other bits read from group 90
        /// still survive the cast in Ler and are written back unchanged.
        /// </summary>
        UcsIconVisibility = 32,
        GridMode = 512,
        CurrentlyAlwaysEnabled = 32768,
    }

    /// <summary>A paper-space window onto model space.</summary>
    public class Viewport : EntityObject
    {
        /// <summary>Centre on the paper.</summary>
        public Vector3 Center { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>Model-space point shown at the centre.</summary>
        public Vector2 ViewCenter { get; set; }
        public double ViewHeight { get; set; }
        public double TwistAngle { get; set; }
        public double SnapAngle { get; set; }
        public ViewportStatusFlags Status { get; set; } = ViewportStatusFlags.CurrentlyAlwaysEnabled;

        internal override string TipoDxf => "VIEWPORT";
        public override void TransformBy(Matrix3 m, Vector3 t) => Center = T(m, t, Center);
        internal override void Escrever(DxfEscritor w)
        {
            w.Ponto(10, Center); w.Par(40, Width); w.Par(41, Height);
            w.Par(12, ViewCenter.X); w.Par(22, ViewCenter.Y);
            w.Par(45, ViewHeight); w.Par(50, SnapAngle); w.Par(51, TwistAngle); w.Par(90, (int)Status);
        }
        internal override void Ler(GruposDxf g)
        {
            Center = g.Ponto(10); Width = g.Real(40); Height = g.Real(41);
            ViewCenter = new Vector2(g.Real(12), g.Real(22));
            ViewHeight = g.Real(45); SnapAngle = g.Real(50); TwistAngle = g.Real(51);
            Status = (ViewportStatusFlags)g.Inteiro(90);
        }
    }
}
