// Stand-in for Revit's API (Autodesk.Revit.DB views), not Revit itself: views keep their name,
// scale and per-element graphic overrides; nothing is drawn.
namespace Autodesk.Revit.DB;

public partial class View : Element
{
    private readonly Dictionary<ElementId, OverrideGraphicSettings> _sobreposicoes = new();
    private string _nome = "";

    /// <summary>
    /// Revit refuses a name that another view of the same kind already has, and one that holds
    /// any of \ : { } [ ] | ; &lt; &gt; ? ` ~. Braces are let through here, so that a test can
    /// build the views Revit names itself, such as "{3D}".
    /// </summary>
    public override string Name
    {
        get => _nome;
        set
        {
            if (value.IndexOfAny(@"\:[]|;<>?`~".ToCharArray()) >= 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{value}\" holds a character that names cannot hold.");
            if (Document is not null && this is not ViewSheet && Document.Elementos.Any(e => e != this
                    && e.GetType() == GetType() && ((View)e).ViewType == ViewType && e.Name == value))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{value}\" is already in use.");
            _nome = value;
        }
    }

    public ViewType ViewType { get; protected set; } = ViewType.Undefined;

    /// <summary>The crop region; its transform places the view's own axes in the model.</summary>
    public BoundingBoxXYZ CropBox { get; set; } = new() { Min = new XYZ(-50, -50, -50), Max = new XYZ(50, 50, 50) };
    public bool CropBoxActive { get; set; }
    public bool CropBoxVisible { get; set; }

    /// <summary>Only a view template may be assigned; invalid clears it.</summary>
    public ElementId ViewTemplateId
    {
        get => _modelo;
        set
        {
            if (value != ElementId.InvalidElementId && Document.GetElement(value) is not View { IsTemplate: true })
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a view template.");
            _modelo = value;
        }
    }
    private ElementId _modelo = ElementId.InvalidElementId;

    private readonly HashSet<ElementId> _ocultos = new();

    public void HideElements(ICollection<ElementId> elementIds) => _ocultos.UnionWith(elementIds);
    public void UnhideElements(ICollection<ElementId> elementIds) => _ocultos.ExceptWith(elementIds);
    public bool IsElementHidden(ElementId elementId) => _ocultos.Contains(elementId);

    public int Scale { get; set; } = 100;

    public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        => _sobreposicoes[elementId] = overrideGraphicSettings;

    public OverrideGraphicSettings GetElementOverrides(ElementId elementId)
        => _sobreposicoes.TryGetValue(elementId, out var o) ? o : new OverrideGraphicSettings();

    /// <summary>A name no view of this kind has yet: "{prefix} 1", "{prefix} 2"...</summary>
    internal static T Criar<T>(Document document, T view, string prefixo, ElementId? tipoId = null) where T : View
    {
        int n = 1;
        while (document.Elementos.Any(e => e is View v && e.GetType() == typeof(T) && v.ViewType == view.ViewType && e.Name == $"{prefixo} {n}")) n++;
        view.Name = $"{prefixo} {n}";
        view.TipoId = tipoId ?? ElementId.InvalidElementId;
        view.Category = document.Settings.Categories[BuiltInCategory.OST_Views];
        return document.AddElement(view);
    }

    /// <summary>The view family type, refused when it is not of the family asked for.</summary>
    internal static ViewFamilyType Tipo(Document document, ElementId viewFamilyTypeId, params ViewFamily[] familias)
        => document.GetElement(viewFamilyTypeId) is ViewFamilyType t && familias.Contains(t.ViewFamily)
            ? t
            : throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not of the right kind.");
}

public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, Section, ThreeD, DraftingView, DrawingSheet, Schedule }

public partial class ViewPlan : View
{

    /// <summary>A floor or ceiling plan of the level, as the view family type says.</summary>
    public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
    {
        var tipo = Tipo(document, viewFamilyTypeId, ViewFamily.FloorPlan, ViewFamily.CeilingPlan);
        var nivel = document.GetElement(levelId) as Level
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The level does not exist in the document.");
        var plano = new ViewPlan { GenLevel = nivel, ViewType = tipo.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : ViewType.FloorPlan };
        return Criar(document, plano, nivel.Name, viewFamilyTypeId);
    }
}

public class ViewSection : View
{
    /// <summary>A section whose crop is the given box; its transform's Z axis points at the viewer.</summary>
    public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
    {
        Tipo(document, viewFamilyTypeId, ViewFamily.Section);
        var corte = new ViewSection { ViewType = ViewType.Section, CropBox = sectionBox, CropBoxActive = true };
        return Criar(document, corte, "Section", viewFamilyTypeId);
    }

    internal static ViewSection Elevacao(Document document, ElementId tipoId, BoundingBoxXYZ caixa)
        => Criar(document, new ViewSection { ViewType = ViewType.Elevation, CropBox = caixa }, "Elevation", tipoId);
}

/// <summary>The marker of up to four elevations looking out from one point.</summary>
public class ElevationMarker : Element
{
    private XYZ _ponto = XYZ.Zero;
    private readonly ElementId?[] _vistas = new ElementId?[4];

    public int CurrentViewCount => _vistas.Count(v => v is not null);

    public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
    {
        View.Tipo(document, viewFamilyTypeId, ViewFamily.Elevation);
        return document.AddElement(new ElevationMarker { _ponto = origin, TipoId = viewFamilyTypeId });
    }

    /// <summary>
    /// The elevation at index 0 to 3 looks west, north, east and south in turn. Its crop
    /// transform has X to the viewer's right, Y up and Z towards the viewer, with the origin at
    /// the marker on the ground plane, so crop Y values are model heights.
    /// </summary>
    public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
    {
        if (index < 0 || index > 3 || _vistas[index] is not null)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The index is taken or out of range.");
        if (document.GetElement(viewPlanId) is not ViewPlan)
            throw new Autodesk.Revit.Exceptions.ArgumentException("Elevations are created in a plan view.");
        XYZ[] olhando = { new(-1, 0, 0), new(0, 1, 0), new(1, 0, 0), new(0, -1, 0) };
        var d = olhando[index];
        var caixa = new BoundingBoxXYZ
        {
            Transform = Transform.Identity,
            Min = new XYZ(-10, 0, -20),
            Max = new XYZ(10, 10, 0),
        };
        caixa.Transform.BasisX = d.CrossProduct(XYZ.BasisZ);
        caixa.Transform.BasisY = XYZ.BasisZ;
        caixa.Transform.BasisZ = -d;
        caixa.Transform.Origin = new XYZ(_ponto.X, _ponto.Y, 0);
        var vista = ViewSection.Elevacao(document, TipoId, caixa);
        _vistas[index] = vista.Id;
        return vista;
    }
}

/// <summary>A view placed on a sheet.</summary>
public class Viewport : Element
{
    public ElementId SheetId { get; private set; } = ElementId.InvalidElementId;
    public ElementId ViewId { get; private set; } = ElementId.InvalidElementId;
    public XYZ BoxCenter { get; private set; } = XYZ.Zero;

    public XYZ GetBoxCenter() => BoxCenter;

    /// <summary>Revit places a non-legend view on one sheet only.</summary>
    public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
    {
        if (document.GetElement(viewSheetId) is not ViewSheet || document.GetElement(viewId) is not View)
            throw new Autodesk.Revit.Exceptions.ArgumentException("A sheet and a view of the document are needed.");
        if (document.Elementos.OfType<Viewport>().Any(v => v.ViewId == viewId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The view is already placed on a sheet.");
        var tipo = document.Elementos.OfType<ElementType>().FirstOrDefault(t => t.Category?.Id.Value == (long)BuiltInCategory.OST_Viewports);
        return document.AddElement(new Viewport
        {
            SheetId = viewSheetId, ViewId = viewId, BoxCenter = point, OwnerViewId = viewSheetId,
            TipoId = tipo?.Id ?? ElementId.InvalidElementId,
        });
    }

    /// <summary>The viewport types of the document.</summary>
    public ICollection<ElementId> GetValidTypes()
        => Document.Elementos.OfType<ElementType>().Where(t => t.Category?.Id.Value == (long)BuiltInCategory.OST_Viewports).Select(t => t.Id).ToList();
}

public partial class Element
{
    public ElementId ChangeTypeId(ElementId typeId)
    {
        if (Document.GetElement(typeId) is not ElementType)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a type.");
        TipoId = typeId;
        return Id;
    }
}

public class ViewSheet : View
{
    public string SheetNumber { get; set; } = "";

    /// <summary>The title block's paper: A1 landscape, in feet.</summary>
    public BoundingBoxUV Outline => new(0, 0, 841 / 304.8, 594 / 304.8);

    public ICollection<ElementId> GetAllViewports()
        => Document.Elementos.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();

    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        => document.AddElement(new ViewSheet
        {
            SheetNumber = "A" + (document.Elementos.OfType<ViewSheet>().Count() + 101),
            Name = "Sem nome",
            ViewType = ViewType.DrawingSheet,
            Category = document.Settings.Categories[BuiltInCategory.OST_Sheets],
        });
}

public class ViewDrafting : View
{
    public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        => Criar(document, new ViewDrafting { ViewType = ViewType.DraftingView }, "Drafting View", viewFamilyTypeId);
}

public class View3D : View
{
    private BoundingBoxXYZ _caixa = new();

    public bool IsSectionBoxActive { get; set; }

    public void SetSectionBox(BoundingBoxXYZ boundingBox) => _caixa = boundingBox;
    public BoundingBoxXYZ GetSectionBox() => _caixa;

    public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
    {
        View.Tipo(document, viewFamilyTypeId, ViewFamily.ThreeDimensional);
        return Criar(document, new View3D { ViewType = ViewType.ThreeD }, "3D View", viewFamilyTypeId);
    }
}

public enum ViewFamily { Invalid, Drafting, FloorPlan, CeilingPlan, Elevation, Section, ThreeDimensional, Sheet }

public class ViewFamilyType : ElementType
{
    public ViewFamily ViewFamily { get; set; }
}

/// <summary>How one element is drawn in one view, set piece by piece.</summary>
public partial class OverrideGraphicSettings
{
    public Color? ProjectionLineColor { get; private set; }
    public Color? SurfaceForegroundPatternColor { get; private set; }
    public Color? SurfaceBackgroundPatternColor { get; private set; }
    public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
    public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;

    public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color color) { SurfaceBackgroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { IsSurfaceForegroundPatternVisible = visible; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { SurfaceForegroundPatternId = fillPatternId; return this; }
}
