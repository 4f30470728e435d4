// Stand-in for Revit's API (Autodesk.Revit.DB views), not Revit itself: views keep their name,
// scale and per-element graphic overrides; nothing is drawn.
namespace Autodesk.Revit.DB;

public partial class View : Element
{
    private readonly Dictionary<ElementId, OverrideGraphicSettings> _sobreposicoes = new();
    private string _nome = "";

    /// <summary>Revit refuses a name that another view of the same kind already has.</summary>
    public override string Name
    {
        get => _nome;
        set
        {
            if (Document is not null && this is not ViewSheet
                && Document.Elementos.Any(e => e != this && e.GetType() == GetType() && e.Name == value))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{value}\" is already in use.");
            _nome = value;
        }
    }

    public int Scale { get; set; } = 100;

    public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        => _sobreposicoes[elementId] = overrideGraphicSettings;

    public OverrideGraphicSettings GetElementOverrides(ElementId elementId)
        => _sobreposicoes.TryGetValue(elementId, out var o) ? o : new OverrideGraphicSettings();

    /// <summary>A name no view of this kind has yet: "{prefix} 1", "{prefix} 2"...</summary>
    internal static T Criar<T>(Document document, T view, string prefixo) where T : View
    {
        int n = 1;
        while (document.Elementos.Any(e => e.GetType() == typeof(T) && e.Name == $"{prefixo} {n}")) n++;
        view.Name = $"{prefixo} {n}";
        return document.AddElement(view);
    }
}

public class ViewSheet : View
{
    public string SheetNumber { get; set; } = "";

    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        => document.AddElement(new ViewSheet
        {
            SheetNumber = "A" + (document.Elementos.OfType<ViewSheet>().Count() + 101),
            Name = "Sem nome",
        });
}

public class ViewDrafting : View
{
    public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        => Criar(document, new ViewDrafting(), "Drafting View");
}

public enum ViewFamily { Invalid, Drafting, FloorPlan, CeilingPlan, Elevation, Section, ThreeDimensional, Sheet }

public class ViewFamilyType : ElementType
{
    public ViewFamily ViewFamily { get; set; }
}

/// <summary>How one element is drawn in one view, set piece by piece.</summary>
public class OverrideGraphicSettings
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
