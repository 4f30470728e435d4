/*
 * Opens PreencherParametroWindow for the elements currently selected in Revit. When nothing is
 * selected, it shows a notice and returns Cancelled.
 */
using Vellaren.Views.Utilidades;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Vellaren.Commands.Utilidades;

[Transaction(TransactionMode.Manual)]
public class PreencherParametroCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uidoc  = commandData.Application.ActiveUIDocument;
        var doc    = uidoc.Document;
        var selIds = uidoc.Selection.GetElementIds();

        if (selIds is null || selIds.Count == 0)
        {
            TaskDialog.Show("Vellaren",
                "Selecione ao menos um elemento no Revit antes de abrir este comando.");
            return Result.Cancelled;
        }

        // Ids that no longer resolve to an element are dropped. The window can therefore receive
        // fewer elements than were selected, possibly none.
        var elementos = selIds
            .Select(id => doc.GetElement(id))
            .Where(e => e is not null)
            .ToList();

        new PreencherParametroWindow(doc, elementos).ShowDialog();
        return Result.Succeeded;
    }
}
