// Stand-in for Revit's API (Autodesk.Revit.DB categories), not Revit itself. The ids are
// Revit's own numbers, so code that compares or builds a category id by number meets them.
using System.Collections;

namespace Autodesk.Revit.DB;

public enum BuiltInCategory
{
    INVALID = -1,
    OST_Walls = -2000011,
    OST_Windows = -2000014,
    OST_Doors = -2000023,
    OST_Floors = -2000032,
    OST_Ceilings = -2000038,
    OST_Furniture = -2000080,
    OST_Columns = -2000100,
    OST_Stairs = -2000120,
    OST_GenericModel = -2000151,
    OST_Rooms = -2000160,
    OST_CurtainWallPanels = -2000170,
    OST_Views = -2000279,
    OST_Viewports = -2000510,
    OST_Casework = -2001000,
    OST_PlumbingFixtures = -2001160,
    OST_Parking = -2001180,
    OST_StructuralColumns = -2001330,
    OST_Sheets = -2003100,
}

public class Category
{
    internal Category(BuiltInCategory categoria)
    {
        Id = new ElementId((long)categoria);
        Name = categoria.ToString().Replace("OST_", "");
    }

    public ElementId Id { get; }
    public string Name { get; }
    public bool AllowsBoundParameters => true;
    internal BuiltInCategory BuiltIn => (BuiltInCategory)Id.Value;
}

/// <summary>The document's categories, one object per built-in category.</summary>
public class Categories
{
    private readonly Dictionary<BuiltInCategory, Category> _categorias = new();

    public Category this[BuiltInCategory categoryId]
    {
        get
        {
            if (!_categorias.TryGetValue(categoryId, out var c)) _categorias[categoryId] = c = new Category(categoryId);
            return c;
        }
    }
}

public class Settings
{
    public Categories Categories { get; } = new();
}

public class CategorySet : IEnumerable<Category>
{
    private readonly List<Category> _categorias = new();

    public bool IsEmpty => _categorias.Count == 0;

    public bool Insert(Category category)
    {
        if (_categorias.Contains(category)) return false;
        _categorias.Add(category);
        return true;
    }

    public bool Contains(Category category) => _categorias.Contains(category);

    public IEnumerator<Category> GetEnumerator() => _categorias.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class Document
{
    public Settings Settings { get; } = new();
}

public partial class Element
{
    /// <summary>Set by the host for the elements it puts in; null for elements without one.</summary>
    public Category? Category { get; set; }
}
