/*
 * Tests DxfConsolidatorService, which merges per-sheet DXF files into one document with a layout
 * per sheet, and the per-sheet DWG and PDF exports. PranchaDxf writes a sheet whose model space
 * holds a diagonal border line and a label, plus one layout whose viewport is centred on that
 * line. XDaLinha reads back the start X of the i-th line in the merged model space. The
 * consolidation tests check layout names and order, placing each sheet after the previous one with
 * a gap, reporting of missing or unreadable files, and relative image paths. The export tests
 * build a Revit document with named sheets and inspect the files written.
 */
using Autodesk.Revit.DB;
using netDxf;
using netDxf.Entities;
using netDxf.Objects;
using Vellaren.Services.Export;
using Xunit;
using DxfLine = netDxf.Entities.Line;
using Viewport = netDxf.Entities.Viewport;

namespace Vellaren.Tests;

public class ExportacaoTests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own folder and never sees
    /// another's consolidado.dxf or sheet files.
    /// </summary>
    private readonly string _pasta = Directory.CreateTempSubdirectory("vellaren-export-").FullName;

    /// <summary>A sheet as a DXF: its border in model space and a layout whose viewport shows it.</summary>
    private string PranchaDxf(string nome, double minX, double largura)
    {
        var doc = new DxfDocument(netDxf.Header.DxfVersion.AutoCad2013);
        var model = doc.Blocks[netDxf.Blocks.Block.ModelSpace.Name]!;
        // The line runs from (minX, 0) to (minX + largura, 500), so the sheet's extents are
        // largura wide and 500 high.
        model.Entities.Add(new DxfLine(new Vector3(minX, 0, 0), new Vector3(minX + largura, 500, 0)));
        model.Entities.Add(new Text(nome, new Vector3(minX + 10, 10, 0), 5));
        // A new document's first layout other than Model receives the viewport.
        var layout = doc.Layouts.First(l => l.Name != "Model");
        layout.AssociatedBlock.Entities.Add(new Viewport { Center = new Vector3(420, 297, 0), Width = 800, Height = 560,
                                                           ViewCenter = new Vector2(minX + largura / 2, 250), ViewHeight = 560 });
        string caminho = Path.Combine(_pasta, nome + ".dxf");
        doc.Save(caminho);
        return caminho;
    }

    private static DxfConsolidatorService.EntradaPrancha Entrada(string caminho, string layout)
        => new() { CaminhoDxf = caminho, NomeLayout = layout };

    /// <summary>
    /// All merged sheets share one model space, so index 0 is the first sheet's border line and
    /// index 1 the second's.
    /// </summary>
    private static double XDaLinha(DxfDocument doc, int i)
        => doc.Blocks[netDxf.Blocks.Block.ModelSpace.Name]!.Entities.OfType<DxfLine>().ElementAt(i).StartPoint.X;

    [Fact]
    public void Consolidar_poe_um_layout_por_prancha_e_desloca_a_segunda()
    {
        var entradas = new[]
        {
            Entrada(PranchaDxf("A101", -500, 1000), "A101 - Planta"),
            Entrada(PranchaDxf("A102", 0, 800), "A102 - Corte"),
        };
        string saida = Path.Combine(_pasta, "consolidado.dxf");

        var erros = new DxfConsolidatorService().Consolidar(entradas, saida);

        Assert.Empty(erros);
        var doc = DxfDocument.Load(saida);
        Assert.Equal(new[] { "A101 - Planta", "A102 - Corte" }, doc.Layouts.Where(l => l.Name != "Model").Select(l => l.Name));
        // The first sheet starts at X = 0; the second after its width plus the 100 m gap.
        Assert.Equal(0, XDaLinha(doc, 0));
        // 1000 is the first sheet's width and 100000 the gap in drawing units. The second sheet's
        // own minimum is 0, so it moves by 101000.
        Assert.Equal(1000 + 100000, XDaLinha(doc, 1));
        var viewport = doc.Layouts["A102 - Corte"]!.AssociatedBlock.Entities.OfType<Viewport>().Single();
        // The viewport centre of 400 (0 + 800 / 2) moves by the same 101000.
        Assert.Equal(400 + 101000, viewport.ViewCenter.X);
    }

    [Fact]
    public void Prancha_ausente_ou_ilegivel_e_relatada_e_as_outras_mantem_o_lugar()
    {
        string ilegivel = Path.Combine(_pasta, "ilegivel.dxf");
        File.WriteAllText(ilegivel, "isto não é um DXF");
        var entradas = new[]
        {
            Entrada(Path.Combine(_pasta, "nao-existe.dxf"), "A100 - Capa"),
            Entrada(PranchaDxf("A101", 0, 1000), "A101 - Planta"),
            Entrada(ilegivel, "A102 - Corte"),
            Entrada(PranchaDxf("A103", 0, 600), "A103 - Fachada"),
        };
        string saida = Path.Combine(_pasta, "consolidado.dxf");

        var erros = new DxfConsolidatorService().Consolidar(entradas, saida);

        // Errors follow input order: first the missing file, named by its path, then the
        // unreadable one, named by its layout.
        Assert.Equal(2, erros.Count);
        Assert.Contains("nao-existe.dxf", erros[0]);
        Assert.Contains("A102 - Corte", erros[1]);
        var doc = DxfDocument.Load(saida);
        Assert.Equal(new[] { "A101 - Planta", "A103 - Fachada" }, doc.Layouts.Where(l => l.Name != "Model").Select(l => l.Name));
        // A101 still starts at 0 and A103 at 1000 + 100000, so the failed sheets take up no space.
        Assert.Equal(1000 + 100000, XDaLinha(doc, 1));
    }

    [Fact]
    public void Prancha_so_com_linha_horizontal_ocupa_seu_lugar()
    {
        var plana = new DxfDocument(netDxf.Header.DxfVersion.AutoCad2013);
        // This line has zero height. The test checks that such a sheet still takes up its 1000
        // width when the next sheet is placed.
        plana.Blocks[netDxf.Blocks.Block.ModelSpace.Name]!.Entities.Add(new DxfLine(new Vector3(0, 0, 0), new Vector3(1000, 0, 0)));
        string caminho = Path.Combine(_pasta, "A100.dxf");
        plana.Save(caminho);
        var entradas = new[] { Entrada(caminho, "A100 - Eixo"), Entrada(PranchaDxf("A101", 0, 800), "A101 - Planta") };
        string saida = Path.Combine(_pasta, "consolidado.dxf");

        Assert.Empty(new DxfConsolidatorService().Consolidar(entradas, saida));

        Assert.Equal(1000 + 100000, XDaLinha(DxfDocument.Load(saida), 1));
    }

    [Fact]
    public void Imagem_de_caminho_relativo_aponta_para_a_pasta_da_prancha()
    {
        var fonte = new DxfDocument(netDxf.Header.DxfVersion.AutoCad2013);
        // The image path is relative, and the output goes to a separate "saida" folder. The
        // expected path resolves it against the source DXF's folder.
        fonte.ImageDefinitions.Add(new ImageDefinition("logo", Path.Combine("img", "logo.png"), 100, 1, 50, 1, ImageResolutionUnits.NoUnits));
        string caminho = Path.Combine(_pasta, "A101.dxf");
        fonte.Save(caminho);
        string saida = Path.Combine(Directory.CreateDirectory(Path.Combine(_pasta, "saida")).FullName, "consolidado.dxf");

        new DxfConsolidatorService().Consolidar(new[] { Entrada(caminho, "A101 - Planta") }, saida);

        Assert.Equal(Path.Combine(_pasta, "img", "logo.png"), DxfDocument.Load(saida).ImageDefinitions["logo"]!.File);
    }

    private static Document DocumentoComPranchas(params string[] nomes)
    {
        var doc = new Document();
        foreach (var nome in nomes)
            ViewSheet.Create(doc, ElementId.InvalidElementId).Name = nome;
        return doc;
    }

    [Fact]
    public void ExportarIndividual_grava_um_dwg_por_prancha_com_os_nomes_dados()
    {
        var doc = DocumentoComPranchas("Planta", "Corte");
        var servico = new ExportDWGService(doc);

        // Names are matched to sheets by position, and each DWG takes the given name, not the
        // sheet's.
        var erros = servico.ExportarIndividual(servico.GetAllSheets(), _pasta, new[] { "Planta baixa", "Corte AA" });

        Assert.Empty(erros);
        Assert.Equal(new[] { "Corte AA.dwg", "Planta baixa.dwg" },
            Directory.GetFiles(_pasta, "*.dwg").Select(Path.GetFileName).Order());
    }

    [Fact]
    public void ExportPDFService_grava_um_pdf_por_prancha()
    {
        var doc = DocumentoComPranchas("Planta", "Corte");
        var sheets = new ExportDWGService(doc).GetAllSheets();

        var erros = new ExportPDFService(doc).ExportarIndividual(
            sheets.Select(s => (s, $"{s.SheetNumber} - {s.Name}")).ToList(), _pasta);

        Assert.Empty(erros);
        Assert.Equal(new[] { "A101 - Planta.pdf", "A102 - Corte.pdf" },
            Directory.GetFiles(_pasta, "*.pdf").Select(Path.GetFileName).Order());
        // The file must start with the PDF header, so real content was written.
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(_pasta, "A101 - Planta.pdf")));
    }

    [Fact]
    public void Prancha_cujo_arquivo_nao_pode_ser_gravado_e_relatada()
    {
        var doc = DocumentoComPranchas("Planta", "Corte");
        var sheets = new ExportDWGService(doc).GetAllSheets();
        // A folder holding the first sheet's file name keeps that file from being written.
        Directory.CreateDirectory(Path.Combine(_pasta, "A101 - Planta.pdf"));
        // A second blocking folder does the same for the DWG export's first file.
        Directory.CreateDirectory(Path.Combine(_pasta, "A101 - Planta.dwg"));
        var nomes = sheets.Select(s => $"{s.SheetNumber} - {s.Name}").ToList();

        // Zip pairs each sheet with its name, giving the tuple list that ExportarIndividual takes.
        var errosPdf = new ExportPDFService(doc).ExportarIndividual(sheets.Zip(nomes).ToList(), _pasta);
        var errosDwg = new ExportDWGService(doc).ExportarIndividual(sheets, _pasta, nomes);

        // Each export reports exactly one error, starting with the failed file's name. The second
        // PDF still exists, so one failure does not stop the rest.
        Assert.StartsWith("A101 - Planta", Assert.Single(errosPdf));
        Assert.StartsWith("A101 - Planta", Assert.Single(errosDwg));
        Assert.True(File.Exists(Path.Combine(_pasta, "A102 - Corte.pdf")));
    }
}
