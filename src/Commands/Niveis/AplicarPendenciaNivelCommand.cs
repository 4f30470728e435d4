using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Vellaren.Views.Niveis;

namespace Vellaren.Commands.Niveis;

[Transaction(TransactionMode.Manual)]
public class AplicarPendenciaNivelCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument.Document;
        new AplicarPendenciaNivelWindow(doc).ShowDialog();
        return Result.Succeeded;
    }
}
