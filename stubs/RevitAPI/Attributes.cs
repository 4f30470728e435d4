// Stand-in for Revit's API (Autodesk.Revit.Attributes), not Revit itself.
namespace Autodesk.Revit.Attributes;

public enum TransactionMode
{
    Automatic,
    Manual,
    ReadOnly,
}

[AttributeUsage(AttributeTargets.Class)]
public class TransactionAttribute : Attribute
{
    public TransactionAttribute(TransactionMode mode) => Mode = mode;

    public TransactionMode Mode { get; }
}
