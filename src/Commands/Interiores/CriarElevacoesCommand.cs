using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Vellaren.Services.Interiores;
using Vellaren.Views.Interiores;
using Vellaren.Views.Shared;

namespace Vellaren.Commands.Interiores;

[Transaction(TransactionMode.Manual)]
public class CriarElevacoesCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var licenca = LoginWindow.ObterLicenca();
        if (licenca is null) return Result.Cancelled;
        // Free users get the upgrade dialog instead of the tool.
        if (!licenca.EhPro)
        {
            UpgradeDialog.Mostrar("Criar Elevações",
                "Gera 4 elevações por ambiente com crop automático, nome sequencial e inserção em prancha.");
            return Result.Cancelled;
        }

        var doc = commandData.Application.ActiveUIDocument.Document;
        var janela = new CriarElevacoesWindow(doc);
        janela.ShowDialog();
        if (!janela.Confirmado) return Result.Cancelled;

        // The service opens its own transactions.
        var (criados, erros, detalhes) = new ElevacoesService().Executar(doc, janela.Params);

        string resumo = $"{criados} vista(s) criada(s), {erros} erro(s).";
        if (detalhes.Count > 0) resumo += "\n\n" + string.Join("\n", detalhes);
        TaskDialog.Show("Vellaren — Criar Elevações", resumo);
        return Result.Succeeded;
    }
}
