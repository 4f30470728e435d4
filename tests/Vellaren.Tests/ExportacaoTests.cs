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
    private readonly string _pasta = Directory.CreateTempSubdirectory("vellaren-export-").FullName;

    /// <summary>A sheet as a DXF: its border in model space and a layout whose viewport shows it.</summary>
    private string PranchaDxf(string nome, double minX, double largura)
    {
        var doc = new DxfDocument(netDxf.Header.DxfVersion.AutoCad2013);
        var model = doc.Blocks[netDxf.Blocks.Block.ModelSpace.Name]!;
        model.Entities.Add(new DxfLine(new Vector3(minX, 0, 0), new Vector3(minX + largura, 500, 0)));
        model.Entities.Add(new Text(nome, new Vector3(minX + 10, 10, 0), 5));
        var layout = doc.Layouts.First(l => l.Name != "Model");
        layout.AssociatedBlock.Entities.Add(new Viewport { Center = new Vector3(420, 297, 0), Width = 800, Height = 560,
                                                           ViewCenter = new Vector2(minX + largura / 2, 250), ViewHeight = 560 });
        string caminho = Path.Combine(_pasta, nome + ".dxf");
        doc.Save(caminho);
        return caminho;
    }

    private static DxfConsolidatorService.EntradaPrancha Entrada(string caminho, string layout)
        => new() { CaminhoDxf = caminho, NomeLayout = layout };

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
        Assert.Equal(1000 + 100000, XDaLinha(doc, 1));
        var viewport = doc.Layouts["A102 - Corte"]!.AssociatedBlock.Entities.OfType<Viewport>().Single();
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

        Assert.Equal(2, erros.Count);
        Assert.Contains("nao-existe.dxf", erros[0]);
        Assert.Contains("A102 - Corte", erros[1]);
        var doc = DxfDocument.Load(saida);
        Assert.Equal(new[] { "A101 - Planta", "A103 - Fachada" }, doc.Layouts.Where(l => l.Name != "Model").Select(l => l.Name));
        Assert.Equal(1000 + 100000, XDaLinha(doc, 1));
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
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(_pasta, "A101 - Planta.pdf")));
    }
}
