using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Vellaren.Views.Esquadrias;
using Vellaren.Views.Shared;

namespace Vellaren.Commands.Esquadrias;

[Transaction(TransactionMode.Manual)]
public class EsquadriasCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var licenca = LoginWindow.ObterLicenca();
        if (licenca is null) return Result.Cancelled;
        // Free users get the upgrade dialog instead of the tool.
        if (!licenca.EhPro)
        {
            UpgradeDialog.Mostrar("Quadro de Aberturas",
                "Numeração automática de portas e janelas. Cria quadro de aberturas no Revit.");
            return Result.Cancelled;
        }

        var doc = commandData.Application.ActiveUIDocument.Document;
        // The window stays open while Revit is used, and asks for model changes through the event.
        var handler = new EsquadriasEventHandler();
        var evento  = ExternalEvent.Create(handler);
        new EsquadriasWindow(doc, evento, handler).Show();
        return Result.Succeeded;
    }
}
