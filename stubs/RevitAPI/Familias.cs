// Stand-in for Revit's API (families, their types and instances, linked files), not Revit itself.
namespace Autodesk.Revit.DB;

public class Family : Element
{
}

/// <summary>A family type (a door or window size, say); its instances point at it.</summary>
public class FamilySymbol : ElementType
{
    public Family? Family { get; set; }
    public string FamilyName => Family?.Name ?? "";
}

public class FamilyInstance : Element
{
    /// <summary>The host's side: an instance of the type, in the type's category.</summary>
    public FamilyInstance(FamilySymbol symbol)
    {
        TipoId = symbol.Id;
        Category = symbol.Category;
    }

    public FamilySymbol Symbol => (FamilySymbol)Document.GetElement(TipoId)!;
}

/// <summary>A linked Revit file placed in the project.</summary>
public class RevitLinkInstance : Element
{
    private readonly Document? _documento;

    private readonly Transform _posicao;

    /// <summary>
    /// The host's side: a link to that document (null: not loaded), placed by the transform
    /// (none: at the origin).
    /// </summary>
    public RevitLinkInstance(Document? linkDocument, Transform? placement = null)
    {
        _documento = linkDocument;
        _posicao = placement ?? Transform.Identity;
    }

    public Document? GetLinkDocument() => _documento;

    /// <summary>Maps the linked file's coordinates into the host's.</summary>
    public Transform GetTotalTransform() => new(_posicao);
}
