/*
 * Opens ExportarDWGWindow for the active document and passes it the license obtained through
 * LoginWindow. With no license it returns Cancelled; otherwise it returns Succeeded once the modal
 * window closes, whatever happened inside it.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Vellaren.Models;
using Vellaren.Services.Licenca;
using Vellaren.Views.Export;
using Vellaren.Views.Shared;

namespace Vellaren.Commands;

[Transaction(TransactionMode.Manual)]
public class ExportarDWGCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var licenca = ObterLicenca();
        if (licenca is null) return Result.Cancelled;

        var doc = commandData.Application.ActiveUIDocument.Document;

        var window = new ExportarDWGWindow(doc, licenca);
        window.ShowDialog();
        return Result.Succeeded;
    }

    private static LicencaInfo? ObterLicenca() => LoginWindow.ObterLicenca();
}
