using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Vellaren.Views.Utilidades;

namespace Vellaren.Commands.Utilidades;

[Transaction(TransactionMode.Manual)]
public class ImportarTabelaExcelCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument.Document;
        new ImportarTabelaExcelWindow(doc).ShowDialog();
        return Result.Succeeded;
    }
}
