using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Vellaren.Views.Exportacao;
using Vellaren.Views.Shared;

namespace Vellaren.Commands.Exportacao;

[Transaction(TransactionMode.Manual)]
public class RenomearPranchasCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var licenca = LoginWindow.ObterLicenca();
        if (licenca is null) return Result.Cancelled;
        // Free users get the upgrade dialog instead of the tool.
        if (!licenca.EhPro)
        {
            UpgradeDialog.Mostrar("Renomear Pranchas",
                "Renomeie pranchas em lote: prefixo, sufixo ou buscar/substituir com preview ao vivo.");
            return Result.Cancelled;
        }

        var doc = commandData.Application.ActiveUIDocument.Document;
        new RenomearPranchasWindow(doc).ShowDialog();
        return Result.Succeeded;
    }
}
