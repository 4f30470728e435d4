// Stand-in for Revit's API (Autodesk.Revit.DB annotation and detailing), not Revit itself: text
// notes, detail curves, filled regions, fill patterns, line styles and images are stored as the
// add-in creates them, each owned by its view.
namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter
    {
        INVALID = -1,
        TEXT_SIZE = -1006100,
        TEXT_FONT = -1006101,
        TEXT_STYLE_BOLD = -1006102,
        MATERIAL_ID_PARAM = -1001102,
        ALL_MODEL_MARK = -1001203,
        DOOR_WIDTH = -1001301,
        DOOR_HEIGHT = -1001300,
        WINDOW_WIDTH = -1001303,
        WINDOW_HEIGHT = -1001302,
        INSTANCE_SILL_HEIGHT_PARAM = -1001361,
        ALL_MODEL_TYPE_MARK = -1001405,
        SYMBOL_NAME_PARAM = -1002001,
        ALL_MODEL_TYPE_NAME = -1002002,
        ELEM_TYPE_PARAM = -1002052,
        ROOM_NAME = -1006920,
        ROOM_NUMBER = -1006921,
        VIEWER_BOUND_FAR_CLIPPING = -1007100,
        VIEWER_BOUND_OFFSET_FAR = -1007101,
        VIEW_REFERENCING_DETAIL = -1007102,
        LEVEL_PARAM = -1007200,
        FAMILY_LEVEL_PARAM = -1007201,
        GROUP_LEVEL = -1007202,
        WALL_BASE_CONSTRAINT = -1001107,
        WALL_HEIGHT_TYPE = -1001108,
        WALL_TOP_OFFSET = -1001109,
        WALL_BASE_OFFSET = -1001110,
        WALL_USER_HEIGHT_PARAM = -1001111,
        STAIRS_BASE_LEVEL_PARAM = -1007300,
        STAIRS_TOP_LEVEL_PARAM = -1007301,
        STAIRS_ACTUAL_RISER_HEIGHT = -1007302,
        STAIRS_ACTUAL_TREAD_DEPTH = -1007303,
    }

    public enum HorizontalTextAlignment { Left, Center, Right }

    public class TextNoteType : ElementType
    {
        /// <summary>Every text type carries its size (feet), font and bold flag.</summary>
        public TextNoteType()
        {
            AddParameter(new Parameter("Text Size", StorageType.Double, BuiltInParameter.TEXT_SIZE)).Set(2.5 / 304.8);
            AddParameter(new Parameter("Text Font", StorageType.String, BuiltInParameter.TEXT_FONT)).Set("Arial");
            AddParameter(new Parameter("Bold", StorageType.Integer, BuiltInParameter.TEXT_STYLE_BOLD)).Set(0);
        }
    }

    public class TextNote : Element
    {
        public string Text { get; set; } = "";
        public XYZ Coord { get; set; } = XYZ.Zero;
        public double Width { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, ElementId typeId)
            => document.AddElement(new TextNote { OwnerViewId = viewId, Coord = position, Width = width, Text = text, TipoId = typeId });
    }

    public class CurveElement : Element
    {
        public Curve GeometryCurve { get; internal set; } = null!;
        public Element? LineStyle { get; set; }
    }

    public class DetailCurve : CurveElement
    {
    }

    public class DetailLine : DetailCurve
    {
    }

    public class FillPattern
    {
        /// <summary>A pattern with no hatch lines: a solid fill.</summary>
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation hostOrientation) => Name = name;

        public string Name { get; }
        public bool IsSolidFill => true;
    }

    public enum FillPatternTarget { Drafting, Model }
    public enum FillPatternHostOrientation { ToView, ToHost }

    public class FillPatternElement : Element
    {
        private FillPattern _padrao = null!;

        public FillPattern GetFillPattern() => _padrao;

        public static FillPatternElement Create(Document document, FillPattern fillPattern)
            => document.AddElement(new FillPatternElement { _padrao = fillPattern, Name = fillPattern.Name });
    }

    public class FilledRegionType : ElementType
    {
        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public ElementId BackgroundPatternId { get; set; } = ElementId.InvalidElementId;
    }

    public class FilledRegion : Element
    {
        private IList<CurveLoop> _contornos = new List<CurveLoop>();

        public IList<CurveLoop> GetBoundaries() => _contornos;

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
            => document.AddElement(new FilledRegion { TipoId = typeId, OwnerViewId = viewId, _contornos = boundaries });
    }

    public enum GraphicsStyleType { Projection, Cut }

    /// <summary>A line style.</summary>
    public class GraphicsStyle : Element
    {
        public GraphicsStyleType GraphicsStyleType { get; set; }
    }

    public enum ImageTypeSource { Import, Link }

    public class ImageTypeOptions
    {
        /// <summary>
        /// This stub ignores the relative-path flag and source type, which Revit's ImageTypeOptions
        /// keeps as properties.
        /// </summary>
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType) => Path = path;

        public string Path { get; }
        /// <summary>1-based page of a PDF.</summary>
        public int PageNumber { get; set; } = 1;
        public double Resolution { get; set; } = 72;
    }

    public class ImageType : ElementType
    {
        public string Path { get; private set; } = "";
        public int PageNumber { get; private set; }

        public static ImageType Create(Document document, ImageTypeOptions options)
        {
            if (!File.Exists(options.Path))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The image file \"{options.Path}\" does not exist.");
            return document.AddElement(new ImageType
            {
                Path = options.Path, PageNumber = options.PageNumber, Name = System.IO.Path.GetFileName(options.Path),
            });
        }
    }

    public enum BoxPlacement { Center, TopLeft, TopRight, BottomLeft, BottomRight }

    public class ImagePlacementOptions
    {
        public ImagePlacementOptions(XYZ location, BoxPlacement alignment) { Location = location; PlacementPoint = alignment; }

        public XYZ Location { get; }
        public BoxPlacement PlacementPoint { get; }
    }

    public class ImageInstance : Element
    {
        public XYZ Location { get; private set; } = XYZ.Zero;

        public static ImageInstance Create(Document document, View view, ElementId imageTypeId, ImagePlacementOptions placementOptions)
            => document.AddElement(new ImageInstance { OwnerViewId = view.Id, TipoId = imageTypeId, Location = placementOptions.Location });
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>Revit's factory for elements made through <c>Document.Create</c>.</summary>
    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document _documento;

        internal Document(Autodesk.Revit.DB.Document documento) => _documento = documento;

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            // Any view is accepted here, whereas Revit refuses views that cannot hold detail
            // curves, such as 3D views.
            DetailCurve curva = geometryCurve is Line ? new DetailLine() : new DetailCurve();
            curva.OwnerViewId = view.Id;
            curva.GeometryCurve = geometryCurve;
            return _documento.AddElement(curva);
        }
    }
}
