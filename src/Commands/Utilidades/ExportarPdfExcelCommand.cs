using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Vellaren.Views.Shared;
using Vellaren.Views.Utilidades;

namespace Vellaren.Commands.Utilidades;

[Transaction(TransactionMode.Manual)]
public class ExportarPdfExcelCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var licenca = LoginWindow.ObterLicenca();
        if (licenca is null) return Result.Cancelled;

        new ExportarPdfExcelWindow(commandData.Application).ShowDialog();
        return Result.Succeeded;
    }
}
