using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Vellaren.Views.Materiais;
using Vellaren.Views.Shared;

namespace Vellaren.Commands.Materiais;

[Transaction(TransactionMode.Manual)]
public class MateriaisCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var licenca = LoginWindow.ObterLicenca();
        if (licenca is null) return Result.Cancelled;
        // Free users get the upgrade dialog instead of the tool.
        if (!licenca.EhPro)
        {
            UpgradeDialog.Mostrar("Gerenciador de Materiais",
                "Gerencie, edite, duplique e transfira materiais entre projetos.");
            return Result.Cancelled;
        }

        var doc = commandData.Application.ActiveUIDocument.Document;
        // The window stays open while Revit is used, and asks for model changes through the event.
        var handler = new MateriaisEventHandler();
        var evento  = ExternalEvent.Create(handler);
        new MateriaisWindow(doc, evento, handler).Show();
        return Result.Succeeded;
    }
}
