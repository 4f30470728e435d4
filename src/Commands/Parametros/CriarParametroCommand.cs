using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Vellaren.Views.Parametros;

namespace Vellaren.Commands.Parametros;

[Transaction(TransactionMode.Manual)]
public class CriarParametroCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument.Document;
        new CriarParametroWindow(doc).ShowDialog();
        return Result.Succeeded;
    }
}
