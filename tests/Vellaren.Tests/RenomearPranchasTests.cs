/*
 * Tests the sheet-renaming view model on three sheets created fresh for each test. The tests check
 * the NomeNovo preview, the names written by RenomearCommand, and the Status message.
 */
using Autodesk.Revit.DB;
using Vellaren.ViewModels;
using Xunit;

namespace Vellaren.Tests;

public class RenomearPranchasTests
{
    private readonly Document _doc = new();

    public RenomearPranchasTests()
    {
        foreach (var nome in new[] { "Planta Térreo", "Planta Cobertura", "Corte AA" })
            ViewSheet.Create(_doc, ElementId.InvalidElementId).Name = nome;
    }

    /// <summary>
    /// Reads the names back from the document, and the assertions expect them in creation order.
    /// </summary>
    private IEnumerable<string> Nomes() => new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Select(e => e.Name);

    [Fact]
    public void Prefixo_e_sufixo_renomeiam_so_as_selecionadas()
    {
        var vm = new RenomearPranchasViewModel(_doc);
        // Deselects Planta Cobertura, so only the first and third sheets should change and the
        // count is 2.
        vm.Pranchas[1].Selecionada = false;
        vm.Prefixo = "EX-";
        vm.Sufixo = " (R1)";

        Assert.Equal("EX-Planta Térreo (R1)", vm.Pranchas[0].NomeNovo);
        vm.RenomearCommand.Execute(null);

        Assert.Equal(new[] { "EX-Planta Térreo (R1)", "Planta Cobertura", "EX-Corte AA (R1)" }, Nomes());
        Assert.Equal("2 prancha(s) renomeada(s) com sucesso.", vm.Status);
        Assert.Equal("", vm.Prefixo);
    }

    [Fact]
    public void Buscar_e_substituir_mostra_a_previa_e_renomeia()
    {
        var vm = new RenomearPranchasViewModel(_doc) { ModoBuscarSubstituir = true };
        // Lowercase "planta" still matches "Planta", so the search is expected to ignore case, and
        // Corte AA has no match and is left out of the count.
        vm.Buscar = "planta";
        vm.Substituir = "Planta Baixa";

        Assert.Equal(new[] { "Planta Baixa Térreo", "Planta Baixa Cobertura", "Corte AA" }, vm.Pranchas.Select(p => p.NomeNovo));
        vm.RenomearCommand.Execute(null);

        Assert.Equal(new[] { "Planta Baixa Térreo", "Planta Baixa Cobertura", "Corte AA" }, Nomes());
        Assert.Equal("2 prancha(s) renomeada(s) com sucesso.", vm.Status);
    }

    [Fact]
    public void Nome_vazio_ou_igual_nao_renomeia_e_sem_selecao_avisa()
    {
        var vm = new RenomearPranchasViewModel(_doc) { ModoBuscarSubstituir = true };
        vm.Buscar = "Corte AA";
        // Replacing the whole name with empty text would leave a blank name, and the other two
        // sheets keep their names, so nothing is renamed and the count is 0.
        vm.Substituir = "";

        vm.RenomearCommand.Execute(null);

        Assert.Equal(new[] { "Planta Térreo", "Planta Cobertura", "Corte AA" }, Nomes());
        Assert.Equal("0 prancha(s) renomeada(s) com sucesso.", vm.Status);

        vm.LimparSelecaoCommand.Execute(null);
        vm.RenomearCommand.Execute(null);
        Assert.Equal("Nenhuma prancha selecionada.", vm.Status);
    }
}
