// Stand-in for Revit's API (Autodesk.Revit.DB), not Revit itself: plain in-memory objects with
// only the members the add-in's files call.
namespace Autodesk.Revit.DB;

/// <summary>Id of an element; compared by value, as Revit does.</summary>
public class ElementId : IEquatable<ElementId>
{
    public static readonly ElementId InvalidElementId = new(-1L);

    public ElementId(long id) => Value = id;

    public long Value { get; }

    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString();

    public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
}
