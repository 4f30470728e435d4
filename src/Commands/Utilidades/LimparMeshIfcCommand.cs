/*
 * Opens LimparMeshIfcWindow modally with the active document and view, and reports Succeeded once
 * it closes. It checks no license and no selection.
 */
using Vellaren.Views.Utilidades;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Vellaren.Commands.Utilidades;

[Transaction(TransactionMode.Manual)]
public class LimparMeshIfcCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uidoc = commandData.Application.ActiveUIDocument;
        var doc   = uidoc.Document;
        var view  = uidoc.ActiveView;
        new LimparMeshIfcWindow(doc, view).ShowDialog();
        return Result.Succeeded;
    }
}
