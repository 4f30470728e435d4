/*
 * Tests EsquadriasService and EsquadriasEventHandler on a document that the constructor seeds with
 * door and window types of several families, sizes and instance counts. Tipo builds each
 * FamilySymbol with width and height converted from metres to feet and adds its instances. Coletar
 * runs ColetarTipos and then Ordenar, and the tests assert on that order. They follow the pipeline
 * from collection, through category, material and leaf count, AutoNumerar codes by prefix, and
 * applying codes and schedules through an external event, to types from linked models being listed
 * but never renamed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Vellaren.Commands.Esquadrias;
using Vellaren.Services.Esquadrias;
using Xunit;

namespace Vellaren.Tests;

public class EsquadriasTests
{
    private readonly Document _doc = new();

    public EsquadriasTests()
    {
        // The first test's expected strings show what these family and type names yield: Madeira
        // material, "Dupla" as two leaves, "Correr" as sliding, and Maxim-ar as JanelaMaxim with
        // material Outro.
        Tipo(_doc, BuiltInCategory.OST_Doors, "Porta Madeira", "P 90x210", 0.9, 2.1, instancias: 2);
        Tipo(_doc, BuiltInCategory.OST_Doors, "Porta Madeira", "P 80x210", 0.8, 2.1, instancias: 1);
        Tipo(_doc, BuiltInCategory.OST_Doors, "Porta Madeira", "Dupla 160x210", 1.6, 2.1, instancias: 1);
        Tipo(_doc, BuiltInCategory.OST_Doors, "Porta de Correr Alumínio", "2fls 160x210", 1.6, 2.1, instancias: 1);
        Tipo(_doc, BuiltInCategory.OST_Windows, "Janela Correr Alumínio", "120x120", 1.2, 1.2, instancias: 3, peitoril: 1.0);
        // A type with no instances is still collected, with zero instance ids.
        Tipo(_doc, BuiltInCategory.OST_Windows, "Janela Maxim-ar", "60x60", 0.6, 0.6, instancias: 0);
    }

    private static FamilySymbol Tipo(Document doc, BuiltInCategory categoria, string familia, string nome,
        double larguraM, double alturaM, int instancias, double peitoril = 0)
    {
        bool janela = categoria == BuiltInCategory.OST_Windows;
        var simbolo = doc.AddElement(new FamilySymbol
        {
            Name = nome,
            Family = doc.AddElement(new Family { Name = familia }),
            Category = doc.Settings.Categories[categoria],
        });
        // Windows and doors keep their size in different built-in parameters, so the id is chosen
        // by category. The value is stored in feet: 0.9 m becomes about 2.953 ft.
        simbolo.AddParameter(new Parameter("Largura", StorageType.Double, janela ? BuiltInParameter.WINDOW_WIDTH : BuiltInParameter.DOOR_WIDTH)).Set(larguraM / 0.3048);
        simbolo.AddParameter(new Parameter("Altura", StorageType.Double, janela ? BuiltInParameter.WINDOW_HEIGHT : BuiltInParameter.DOOR_HEIGHT)).Set(alturaM / 0.3048);
        for (int i = 0; i < instancias; i++)
        {
            var inst = doc.AddElement(new FamilyInstance(simbolo));
            // Sill height goes on each instance, not on the type. The Peitoril of 1.00 collected
            // for the 120x120 window comes from these instances.
            if (peitoril > 0) inst.AddParameter(new Parameter("Peitoril", StorageType.Double, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)).Set(peitoril / 0.3048);
        }
        return simbolo;
    }

    private List<TipoEsquadria> Coletar() => EsquadriasService.Ordenar(EsquadriasService.ColetarTipos(_doc));

    [Fact]
    public void Coletar_da_tamanhos_em_metros_categoria_folhas_e_material()
    {
        var tipos = Coletar();

        // Expected order: one-leaf hinged doors narrowest first, then the double door, then the
        // sliding door, then windows.
        Assert.Equal(new[]
        {
            "P 80x210 PortaAbrir1F Madeira 1fl 0.80x2.10 p0.00 1inst",
            "P 90x210 PortaAbrir1F Madeira 1fl 0.90x2.10 p0.00 2inst",
            "Dupla 160x210 PortaAbrir2F Madeira 2fl 1.60x2.10 p0.00 1inst",
            "2fls 160x210 PortaCorrer Aluminio 2fl 1.60x2.10 p0.00 1inst",
            "120x120 JanelaCorrer Aluminio 1fl 1.20x1.20 p1.00 3inst",
            "60x60 JanelaMaxim Outro 1fl 0.60x0.60 p0.00 0inst",
        }, tipos.Select(t => FormattableString.Invariant(
            $"{t.NomeAtual} {t.Categoria} {t.Material} {t.Folhas}fl {t.Largura:0.00}x{t.Altura:0.00} p{t.Peitoril:0.00} {t.InstanciaIds.Count}inst")));
        // Every type of the host document can be renamed. Only linked types cannot, as the last
        // test checks.
        Assert.All(tipos, t => Assert.True(t.PodeRenomear));
    }

    [Fact]
    public void AutoNumerar_usa_os_prefixos_em_ordem_de_tamanho_e_folhas()
    {
        var tipos = Coletar();

        EsquadriasService.AutoNumerar(tipos, new PrefixoConfig { JanelaMaxim = "MX" });

        // Each prefix counts on its own with two digits: the two one-leaf doors get PM01 and PM02
        // and the double door PM10. The custom MX replaces the JanelaMaxim prefix, which defaults
        // to JM in the next test.
        Assert.Equal(new[] { "PM01", "PM02", "PM10", "PC01", "JC01", "MX01" }, tipos.Select(t => t.CodigoNovo));
    }

    [Fact]
    public void AutoNumerar_com_dez_portas_de_uma_folha_nao_repete_o_codigo_da_dupla()
    {
        // Widths run from 0.6 to 1.5 m. Numbered one by one, ten one-leaf doors would reach PM10,
        // the code the previous test gives the double door. All 11 codes must be distinct.
        var tipos = Enumerable.Range(0, 10).Select(i => new TipoEsquadria
            { Categoria = CategoriaEsquadria.PortaAbrir1F, Material = MaterialEsquadria.Madeira, Largura = 0.6 + i * 0.1 }).ToList();
        tipos.Add(new TipoEsquadria { Categoria = CategoriaEsquadria.PortaAbrir2F, Material = MaterialEsquadria.Madeira, Folhas = 2, Largura = 1.6 });

        EsquadriasService.AutoNumerar(tipos, new PrefixoConfig());

        Assert.Equal(11, tipos.Select(t => t.CodigoNovo).Distinct().Count());
    }

    [Fact]
    public void Aplicar_cria_o_parametro_Codigo_grava_nos_tipos_e_cria_os_quadros()
    {
        var tipos = Coletar();
        EsquadriasService.AutoNumerar(tipos, new PrefixoConfig());
        // The hidden first type is skipped, so its Código stays empty and the message counts 1
        // skipped.
        tipos[0].Ocultar = true;
        // The handler is raised without arguments, so the document under test is set as the active
        // UIDocument beforehand.
        new ExternalCommandData().Application.ActiveUIDocument = new UIDocument(_doc);
        var handler = new EsquadriasEventHandler { Tipos = tipos, CriarSchedule = true, NomeBase = "ARQ" };
        (bool ok, string msg)? resposta = null;
        handler.OnConcluido = (ok, msg) => resposta = (ok, msg);

        // The assertions run right after Raise, so the handler has finished by then. OnConcluido
        // has stored its outcome in resposta.
        ExternalEvent.Create(handler).Raise();

        Assert.True(resposta!.Value.ok, resposta.Value.msg);
        Assert.StartsWith("5 código(s) aplicado(s), 1 pulado(s).", resposta.Value.msg);
        // JM01 comes from the default JanelaMaxim prefix, because this run passes a plain
        // PrefixoConfig.
        Assert.Equal(new[] { "", "PM02", "PM10", "PC01", "JC01", "JM01" },
            tipos.Select(t => t.Tipo!.LookupParameter("Código")!.AsString()));
        var quadros = new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().ToList();
        // Three schedules are named NomeBase, an em dash and a title. Order() sorts the names, so
        // creation order does not matter.
        Assert.Equal(new[] { "ARQ — Quadro de Esquadrias Especiais", "ARQ — Quadro de Janelas", "ARQ — Quadro de Portas" },
            quadros.Select(q => q.Name).Order());
        var portas = quadros.Single(q => q.Name.EndsWith("Portas")).Definition;
        Assert.Equal(new[] { "Código", "Largura", "Altura", "Qtd" },
            Enumerable.Range(0, portas.GetFieldCount()).Select(i => portas.GetField(i).ColumnHeading));
    }

    [Fact]
    public void Tipos_de_vinculo_sao_listados_e_nao_sao_renomeados()
    {
        var vinculado = new Document { Title = "Estrutura" };
        var tipoVinculo = Tipo(vinculado, BuiltInCategory.OST_Doors, "Porta Aço", "PCF 90x210", 0.9, 2.1, instancias: 1);
        // The link instance makes the linked document's types visible to ColetarTipos.
        _doc.AddElement(new RevitLinkInstance(vinculado) { Name = "Estrutura.rvt" });

        var tipos = Coletar();
        var doVinculo = Assert.Single(tipos, t => !t.PodeRenomear);
        Assert.Equal(("[Vínculo] Estrutura.rvt", CategoriaEsquadria.PortaAbrir1F, MaterialEsquadria.CortaFogo),
            (doVinculo.Origem, doVinculo.Categoria, doVinculo.Material));

        doVinculo.NomeNovo = "Renomeada";
        // AplicarCodigos returns the applied count, the skipped count and the error list. The
        // linked type is skipped without error, and its Name stays the same despite NomeNovo.
        var (_, pulados, erros) = new EsquadriasService().AplicarCodigos(_doc, new List<TipoEsquadria> { doVinculo });

        Assert.Equal((1, 0), (pulados, erros.Count));
        Assert.Equal("PCF 90x210", tipoVinculo.Name);
    }
}
