/*
 * Checks that add-in startup succeeds and builds the Vellaren ribbon tab. It compares each panel's
 * name and the command class behind each of its push buttons, in order, against a fixed list.
 */
using Autodesk.Revit.UI;
using Xunit;

namespace Vellaren.Tests;

public class InicioTests
{
    [Fact]
    public void OnStartup_monta_a_aba_com_os_paineis_e_botoes_em_ordem()
    {
        var ui = new UIControlledApplication();

        // OnStartup must return Succeeded before the tab is read back from ui.
        Assert.Equal(Result.Succeeded, new App.App().OnStartup(ui));

        // Each panel flattens to "Name: class1, class2". Only PushButton items are kept, so other
        // kinds of ribbon item are ignored. Moving a button or a panel breaks the comparison.
        var ribbon = ui.GetRibbonPanels("Vellaren").Select(p =>
            p.Name + ": " + string.Join(", ", p.GetItems().OfType<PushButton>().Select(b => b.ClassName)));
        Assert.Equal(new[]
        {
            "Conta: Vellaren.Commands.ContaCommand",
            "Interiores: Vellaren.Commands.Interiores.CriarElevacoesCommand, Vellaren.Commands.Esquadrias.EsquadriasCommand",
            "Materiais: Vellaren.Commands.Materiais.MateriaisCommand",
            "Exportação: Vellaren.Commands.ExportarDWGCommand, Vellaren.Commands.Exportacao.RenomearPranchasCommand, "
                + "Vellaren.Commands.PDF.CortarPdfCommand, Vellaren.Commands.Utilidades.ExportarPdfExcelCommand",
            "Parâmetros: Vellaren.Commands.Parametros.CriarParametroCommand, Vellaren.Commands.Utilidades.PreencherParametroCommand",
            "Utilidades: Vellaren.Commands.Utilidades.NumerarVagasCommand, Vellaren.Commands.Utilidades.LimparMeshIfcCommand, "
                + "Vellaren.Commands.Utilidades.ImportarTabelaExcelCommand, Vellaren.Commands.Niveis.DiagnosticoNiveisCommand, Vellaren.Commands.Niveis.AplicarPendenciaNivelCommand, "
                + "Vellaren.Commands.Niveis.MoverNiveisAcimaCommand",
        }, ribbon);
    }
}
