/*
 * Tests NumerarVagasViewModel on six parking spaces and one floor. Each numbering order writes
 * marks with prefix, zero padding and start number. A manual order replaces the computed one,
 * while an empty list keeps it. A project without spaces is reported and left unwritten. Escritas
 * recovers the order by sorting the written marks, which works because all marks share one prefix
 * and width.
 */
using Autodesk.Revit.DB;
using Vellaren.ViewModels;
using Xunit;

namespace Vellaren.Tests;

public class NumerarVagasTests
{
    private const double M = 1 / 0.3048;
    private readonly Document _doc = new();
    private readonly Dictionary<string, Element> _vagas = new();

    public NumerarVagasTests()
    {
        // Two rows of three spaces, 2.5 m apart; the top row is slightly uneven.
        foreach (var (nome, x, y) in new[] { ("a", 0, 10.3), ("b", 2.5, 10.0), ("c", 5, 10.2), ("d", 0, 0.0), ("e", 2.5, 0.1), ("f", 5, 0.0) })
        {
            var vaga = _doc.AddElement(new Element
            {
                Name = nome,
                Category = _doc.Settings.Categories[BuiltInCategory.OST_Parking],
                Location = new LocationPoint(new XYZ(x * M, y * M, 0)),
            });
            vaga.AddParameter(new Parameter("Marca", StorageType.String, BuiltInParameter.ALL_MODEL_MARK));
            _vagas[nome] = vaga;
        }
        // A floor that must not be numbered; the status still counts only 6.
        _doc.AddElement(new Element { Name = "piso", Category = _doc.Settings.Categories[BuiltInCategory.OST_Floors] });
    }

    /// <summary>The spaces' names in the order of the numbers written on them.</summary>
    private string Escritas() => string.Concat(_vagas.Values
        .OrderBy(v => v.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.AsString()).Select(v => v.Name));

    /// <summary>
    /// XCrescente: columns by x, each bottom to top. YCrescente: y 0, 0, 0.1, 10.0, 10.2, 10.3
    /// gives d f e b c a. YDecrescente is the plain reverse of y. PorLinha reads the uneven top row
    /// as one row, left to right, then the bottom.
    /// </summary>
    [Theory]
    [InlineData(OrdemVaga.XCrescente, "daebfc")]
    [InlineData(OrdemVaga.YCrescente, "dfebca")]
    [InlineData(OrdemVaga.YDecrescente, "acbedf")]
    [InlineData(OrdemVaga.PorLinha, "abcdef")]
    public void Numera_na_ordem_pedida_com_prefixo_e_zeros(OrdemVaga ordem, string esperado)
    {
        var vm = new NumerarVagasViewModel(_doc) { Prefixo = "V-", Digitos = 3, NumeroInicial = 7, Ordem = ordem };

        vm.NumerarCommand.Execute(null);

        Assert.Equal(esperado, Escritas());
        // The first space in the order gets 7, written as V-007 with three digits.
        Assert.Equal("V-007", _vagas[esperado[..1]].get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.AsString());
        Assert.Equal("6 vaga(s) numerada(s).", vm.Status);
    }

    [Fact]
    public void Ordem_manual_e_a_escrita_e_lista_vazia_mantem_a_anterior()
    {
        var vm = new NumerarVagasViewModel(_doc) { Ordem = OrdemVaga.XCrescente };

        // An empty manual list leaves the preview in XCrescente order.
        vm.AplicarOrdemManual(new List<ElementId>());
        Assert.Equal("daebfc", string.Concat(vm.Preview.Select(p => _doc.GetElement(p.Id)!.Name)));

        // The numbering then follows the given ids exactly.
        vm.AplicarOrdemManual(new[] { "f", "a", "c", "b", "e", "d" }.Select(n => _vagas[n].Id).ToList());
        vm.NumerarCommand.Execute(null);

        Assert.Equal("facbed", Escritas());
    }

    [Fact]
    public void Sem_vagas_avisa_e_nao_grava()
    {
        var vazio = new Document();
        var vm = new NumerarVagasViewModel(vazio);

        // With no spaces, nothing is written and the preview stays empty.
        vm.NumerarCommand.Execute(null);

        Assert.Equal("Nenhuma vaga de estacionamento encontrada no projeto.", vm.Status);
        Assert.Empty(vm.Preview);
    }
}
