// Stand-in for Revit's API (materials, temporary isolation, 3D views and image export), not
// Revit itself. An element uses a material when one of its parameters holds the material's id;
// an exported image is a plain 1×1 bitmap, since nothing is rendered.
namespace Autodesk.Revit.DB;

public class Material : Element
{
    private string _nome = "";

    /// <summary>Revit refuses a name another material already has.</summary>
    public override string Name
    {
        get => _nome;
        set
        {
            if (Document is not null && Document.Elementos.Any(e => e != this && e is Material && e.Name == value))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{value}\" is already in use.");
            _nome = value;
        }
    }

    public Color Color { get; set; } = new(127, 127, 127);
    /// <summary>0 (opaque) to 100.</summary>
    public int Transparency { get; set; }
    public string MaterialClass { get; set; } = "";

    public static ElementId Create(Document document, string name)
    {
        var material = new Material();
        document.AddElement(material).Name = name;
        return material.Id;
    }

    public Material Duplicate(string name)
    {
        if (Document.Elementos.Any(e => e is Material && e.Name == name))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{name}\" is already in use.");
        var copia = Copiar<Material>();
        copia._nome = name;
        return copia;
    }
}

public partial class Element
{
    /// <summary>The materials named by the element's parameters.</summary>
    public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        => _parametros.Where(p => p.StorageType == StorageType.ElementId && Document.GetElement(p.AsElementId()) is Material)
            .Select(p => p.AsElementId()).Distinct().ToList();
}

public enum TemporaryViewMode { TemporaryHideIsolate }

public partial class View
{
    private HashSet<ElementId>? _isolados;

    public bool IsTemplate { get; set; }

    /// <summary>The elements shown while a temporary isolation is on; null when none is.</summary>
    public IReadOnlyCollection<ElementId>? IsolatedElementIds => _isolados;

    public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => _isolados = new HashSet<ElementId>(elementIds);

    public void DisableTemporaryViewMode(TemporaryViewMode mode) => _isolados = null;
}

public enum ImageFileType { BMP, JPEGLossless, PNG }
public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }

public class ImageExportOptions
{
    private List<ElementId> _vistas = new();

    public string FilePath { get; set; } = "";
    public ExportRange ExportRange { get; set; }
    public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
    public int PixelSize { get; set; } = 512;

    public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) => _vistas = new List<ElementId>(viewsAndSheets);

    internal IReadOnlyList<ElementId> Vistas => _vistas;
}

public partial class Document
{
    /// <summary>Writes one image for the view, at FilePath plus the type's extension.</summary>
    public void ExportImage(ImageExportOptions options)
    {
        if (options.ExportRange == ExportRange.SetOfViews && !options.Vistas.Any(id => GetElement(id) is View))
            throw new Autodesk.Revit.Exceptions.ArgumentException("No view to export.");
        if (options.HLRandWFViewsFileType != ImageFileType.BMP)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The stand-in writes bitmaps only.");
        // A 1×1 white 24-bit bitmap: file header, info header, one padded pixel row.
        var bmp = new byte[58];
        "BM"u8.CopyTo(bmp);
        BitConverter.GetBytes(58).CopyTo(bmp, 2);
        BitConverter.GetBytes(54).CopyTo(bmp, 10);
        BitConverter.GetBytes(40).CopyTo(bmp, 14);
        BitConverter.GetBytes(1).CopyTo(bmp, 18);
        BitConverter.GetBytes(1).CopyTo(bmp, 22);
        BitConverter.GetBytes((short)1).CopyTo(bmp, 26);
        BitConverter.GetBytes((short)24).CopyTo(bmp, 28);
        bmp[54] = bmp[55] = bmp[56] = 255;
        File.WriteAllBytes(options.FilePath + ".bmp", bmp);
    }
}
