/*
 * Tests the parameter view models. CriarParametroViewModel creates project parameters from a
 * preset or from a user-chosen name, type and category, refusing duplicates and blank names.
 * PreencherParametroViewModel lists the parameters common to the selection and writes a value
 * where it can. Results are read back from the document's ParameterBindings and from each
 * element's parameters.
 */
using Autodesk.Revit.DB;
using Vellaren.ViewModels;
using Xunit;

namespace Vellaren.Tests;

public class ParametrosTests
{
    private readonly Document _doc = new();

    /// <summary>
    /// Gives the element its category, then adds it to the document.
    /// </summary>
    private Element Novo(Element e, BuiltInCategory categoria)
    {
        e.Category = _doc.Settings.Categories[categoria];
        return _doc.AddElement(e);
    }

    [Fact]
    public void Preset_de_tipo_vincula_as_categorias_e_a_segunda_vez_e_recusada()
    {
        var tipoMovel = Novo(new ElementType { Name = "Mesa 120" }, BuiltInCategory.OST_Furniture);
        var movel = Novo(new Element { Name = "Mesa" }, BuiltInCategory.OST_Furniture);
        var parede = Novo(new ElementType { Name = "Parede 15" }, BuiltInCategory.OST_Walls);
        var vm = new CriarParametroViewModel(_doc);

        // The Código preset binds by type to Casework, Furniture and PlumbingFixtures. The
        // furniture type gets the parameter; its instance and the wall type do not.
        vm.PresetSelecionado = vm.Presets.First(p => p.Nome == "Código");
        vm.CriarCommand.Execute(null);

        Assert.Equal("Parâmetro \"Código\": Criado.", vm.Status);
        var it = _doc.ParameterBindings.ForwardIterator();
        Assert.True(it.MoveNext());
        var vinculo = Assert.IsType<TypeBinding>(it.Current);
        Assert.Equal(new[] { "Casework", "Furniture", "PlumbingFixtures" }, vinculo.Categories.Select(c => c.Name).Order());
        Assert.NotNull(tipoMovel.LookupParameter("Código"));
        Assert.Null(movel.LookupParameter("Código"));
        Assert.Null(parede.LookupParameter("Código"));

        // A second run with the same name is refused and leaves a single binding.
        vm.CriarCommand.Execute(null);
        Assert.Equal("O parâmetro \"Código\" já existe no projeto.", vm.Status);
        Assert.Equal(1, _doc.ParameterBindings.Size);
    }

    [Fact]
    public void Parametros_inteiro_e_sim_nao_sao_criados()
    {
        var vm = new CriarParametroViewModel(_doc);
        // A category must be picked; the first one is enough here.
        vm.Categorias[0].Selecionada = true;

        foreach (var (nome, tipo) in new[] { ("Andar", "Número Inteiro"), ("Acessível", "Sim/Não") })
        {
            vm.Nome = nome;
            vm.Tipo = tipo;
            vm.CriarCommand.Execute(null);
            Assert.Equal($"Parâmetro \"{nome}\": Criado.", vm.Status);
        }
        Assert.Equal(2, _doc.ParameterBindings.Size);
    }

    [Fact]
    public void Nome_vazio_e_recusado()
    {
        // A name of only spaces counts as empty, so nothing is bound.
        var vm = new CriarParametroViewModel(_doc) { Nome = "  " };
        vm.Categorias[0].Selecionada = true;

        vm.CriarCommand.Execute(null);

        Assert.Equal("Informe o nome do parâmetro.", vm.Status);
        Assert.Equal(0, _doc.ParameterBindings.Size);
    }

    [Fact]
    public void Preencher_grava_nos_que_tem_o_parametro_e_conta_os_ignorados()
    {
        Element ComComentario(bool somenteLeitura)
        {
            var e = Novo(new Element(), BuiltInCategory.OST_Doors);
            e.AddParameter(new Parameter("Comentários", StorageType.String, isReadOnly: somenteLeitura));
            return e;
        }
        var a = ComComentario(false);
        var b = ComComentario(false);
        // b gets an extra Altura parameter, so only Comentários is common to a and b.
        b.AddParameter(new Parameter("Altura", StorageType.Double));
        var leitura = ComComentario(true);
        var sem = Novo(new Element(), BuiltInCategory.OST_Windows);

        var soComuns = new PreencherParametroViewModel(_doc, new List<Element> { a, b });
        Assert.Equal(new[] { "Comentários" }, soComuns.Parametros.Select(p => p.Nome));

        // a and b are written. The read-only element and the window without the parameter make up
        // the two ignored, and the read-only value stays null.
        var vm = new PreencherParametroViewModel(_doc, new List<Element> { a, b, leitura, sem })
        {
            ParametroSelecionado = new ParametroItem { Nome = "Comentários", NomeInterno = "Comentários" },
            Valor = "Revisar",
        };
        vm.AplicarCommand.Execute(null);

        Assert.Equal("2 elemento(s) atualizado(s), 2 ignorado(s).", vm.Status);
        Assert.Equal(new[] { "Revisar", "Revisar", null }, new[] { a, b, leitura }.Select(e => e.LookupParameter("Comentários")!.AsString()));
    }
}
