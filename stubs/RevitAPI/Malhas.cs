// Stand-in for Revit's API (imported geometry, view filters and link graphics), not Revit
// itself. Geometry is what the host puts on an element; the stand-in only hands it back, moved
// by instance transforms, and computes nothing a renderer would.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class DirectShapeType : ElementType
    {
    }

    /// <summary>Geometry imported as is (IFC, say).</summary>
    public class DirectShape : Element
    {
        public void SetTypeId(ElementId typeId) => TipoId = typeId;
    }

    /// <summary>An imported or linked CAD file.</summary>
    public class ImportInstance : Element
    {
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public abstract class GeometryObject
    {
        internal abstract GeometryObject Mover(Transform t);
    }

    public class GeometryElement : IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objetos;

        /// <summary>The host's side: the element's geometry.</summary>
        public GeometryElement(IEnumerable<GeometryObject> objects) => _objetos = objects.ToList();

        public IEnumerator<GeometryObject> GetEnumerator() => _objetos.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal GeometryElement Mover(Transform t) => new(_objetos.Select(o => o.Mover(t)));
    }

    public class MeshTriangle
    {
        private readonly XYZ[] _vertices;

        internal MeshTriangle(XYZ[] vertices) => _vertices = vertices;

        public XYZ get_Vertex(int idx) => _vertices[idx];
    }

    public class Mesh : GeometryObject
    {
        private readonly List<XYZ[]> _triangulos;

        /// <summary>The host's side: the triangles, three vertices each.</summary>
        public Mesh(IEnumerable<XYZ[]> triangles) => _triangulos = triangles.ToList();

        public int NumTriangles => _triangulos.Count;

        public MeshTriangle get_Triangle(int idx) => new(_triangulos[idx]);

        internal override GeometryObject Mover(Transform t) => new Mesh(_triangulos.Select(v => v.Select(t.OfPoint).ToArray()));
    }

    public class Edge
    {
        private readonly Curve _curva;

        internal Edge(Curve curva) => _curva = curva;

        public Curve AsCurve() => _curva;
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> _arestas;

        internal EdgeArray(IEnumerable<Edge> arestas) => _arestas = arestas.ToList();

        public int Size => _arestas.Count;

        public IEnumerator<Edge> GetEnumerator() => _arestas.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A planar face: its normal and its boundary loops.</summary>
    public class Face
    {
        private readonly XYZ _normal;
        private readonly List<List<Curve>> _contornos;

        /// <summary>The host's side: a plane face with its normal and edge loops.</summary>
        public Face(XYZ normal, IEnumerable<IEnumerable<Curve>> edgeLoops)
        {
            _normal = normal;
            _contornos = edgeLoops.Select(l => l.ToList()).ToList();
        }

        public XYZ ComputeNormal(UV point) => _normal;

        public IEnumerable<EdgeArray> EdgeLoops => _contornos.Select(l => new EdgeArray(l.Select(c => new Edge(c)))).ToList();

        internal Face Mover(Transform t)
            => new(t.OfVector(_normal), _contornos.Select(l => l.Select(c => (Curve)Line.CreateBound(t.OfPoint(c.GetEndPoint(0)), t.OfPoint(c.GetEndPoint(1))))));
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _faces;

        internal FaceArray(IEnumerable<Face> faces) => _faces = faces.ToList();

        public int Size => _faces.Count;

        public IEnumerator<Face> GetEnumerator() => _faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Solid : GeometryObject
    {
        /// <summary>The host's side: a solid bounded by these faces.</summary>
        public Solid(IEnumerable<Face> faces) => Faces = new FaceArray(faces);

        public FaceArray Faces { get; }

        internal override GeometryObject Mover(Transform t) => new Solid(Faces.Select(f => f.Mover(t)));
    }

    /// <summary>A placed copy of a symbol's geometry.</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly Transform _posicao;
        private readonly GeometryElement _simbolo;

        /// <summary>The host's side: the symbol's geometry placed by the transform.</summary>
        public GeometryInstance(Transform transform, GeometryElement symbolGeometry) { _posicao = transform; _simbolo = symbolGeometry; }

        /// <summary>The symbol's geometry in model coordinates, then moved by the transform given.</summary>
        public GeometryElement GetInstanceGeometry(Transform transform) => _simbolo.Mover(transform * _posicao);

        internal override GeometryObject Mover(Transform t) => new GeometryInstance(t * _posicao, _simbolo);
    }

    public partial class Element
    {
        /// <summary>The host's side: the element's geometry, as its family or import gives it.</summary>
        public GeometryElement? Geometry { get; set; }

        /// <summary>
        /// The options are ignored: the geometry the host set comes back at every detail level and
        /// with every flag, whereas Revit computes the geometry according to them.
        /// </summary>
        public GeometryElement? get_Geometry(Options options) => Geometry;

        /// <summary>Model and view-specific elements of this view can be hidden in it.</summary>
        public bool CanBeHidden(View view) => OwnerViewId == ElementId.InvalidElementId || OwnerViewId == view.Id;
    }

    public enum LinkVisibility { ByHostView, ByLinkView, Custom }

    public class RevitLinkGraphicsSettings
    {
        public LinkVisibility ViewFilterType { get; set; } = LinkVisibility.ByHostView;
    }

    public abstract class ElementFilter
    {
    }

    public abstract class FilterRule
    {
    }

    public class FilterStringRule : FilterRule
    {
        internal FilterStringRule(ElementId parametro, string valor, bool diferencaMaiusculas)
        {
            ParameterId = parametro;
            RuleString = valor;
            CaseSensitive = diferencaMaiusculas;
        }

        public ElementId ParameterId { get; }
        public string RuleString { get; }
        public bool CaseSensitive { get; }
    }

    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId parameter, string value, bool caseSensitive) => new FilterStringRule(parameter, value, caseSensitive);
    }

    public class ElementParameterFilter : ElementFilter
    {
        public ElementParameterFilter(FilterRule rule) => Rule = rule;

        public FilterRule Rule { get; }
    }

    /// <summary>A view filter: categories and a rule on a parameter.</summary>
    public class ParameterFilterElement : Element
    {
        public ICollection<ElementId> Categories { get; private set; } = new List<ElementId>();
        public ElementFilter? ElementFilter { get; private set; }

        /// <summary>Revit refuses a filter name that is already used.</summary>
        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            // Only the name is checked here, whereas Revit also refuses categories that cannot be
            // filtered.
            if (document.Elementos.Any(e => e is ParameterFilterElement && e.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"A filter named \"{name}\" already exists.");
            return document.AddElement(new ParameterFilterElement { Name = name, Categories = categories.ToList(), ElementFilter = elementFilter });
        }
    }

    public partial class View
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings?> _filtros = new();
        private readonly Dictionary<ElementId, RevitLinkGraphicsSettings> _vinculos = new();

        public Level? GenLevel { get; protected set; }

        public ICollection<ElementId> GetFilters() => _filtros.Keys.ToList();

        /// <summary>Revit refuses a filter the view already has.</summary>
        public void AddFilter(ElementId filterElementId)
        {
            if (_filtros.ContainsKey(filterElementId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is already applied to the view.");
            _filtros[filterElementId] = null;
        }

        public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (!_filtros.ContainsKey(filterElementId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");
            _filtros[filterElementId] = overrideGraphicSettings;
        }

        /// <summary>
        /// A filter added but given no overrides gives null here, where Revit returns default
        /// settings, and a filter the view does not have also gives null, where Revit throws an
        /// ArgumentException.
        /// </summary>
        public OverrideGraphicSettings? GetFilterOverrides(ElementId filterElementId) => _filtros.GetValueOrDefault(filterElementId);

        public RevitLinkGraphicsSettings? GetLinkOverrides(ElementId linkId) => _vinculos.GetValueOrDefault(linkId);

        public void SetLinkOverrides(ElementId linkId, RevitLinkGraphicsSettings linkDisplaySettings) => _vinculos[linkId] = linkDisplaySettings;
    }

    public partial class OverrideGraphicSettings
    {
        public int SurfaceTransparency { get; private set; }
        public int ProjectionLineWeight { get; private set; } = -1;
        public int CutLineWeight { get; private set; } = -1;
        public Color? CutLineColor { get; private set; }

        /// <summary>
        /// None of these setters checks its value, whereas Revit throws an
        /// ArgumentOutOfRangeException for a transparency outside 0 to 100 or for a line weight
        /// that is not a valid pen number.
        /// </summary>
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) { SurfaceTransparency = transparency; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int lineWeight) { ProjectionLineWeight = lineWeight; return this; }
        public OverrideGraphicSettings SetCutLineWeight(int lineWeight) { CutLineWeight = lineWeight; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
    }
}
