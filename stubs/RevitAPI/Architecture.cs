// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture), not Revit itself.
namespace Autodesk.Revit.DB.Architecture;

/// <summary>
/// Revit's architectural elements live in this namespace; ResultadoExportPdf.cs imports it and
/// names none of them, so the stand-in holds no type of it yet.
/// </summary>
internal static class NamespaceAnchor
{
}
