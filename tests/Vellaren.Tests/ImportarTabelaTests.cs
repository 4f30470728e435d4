/*
 * Tests TabelaExcelService, which reads named ranges from an .xlsx workbook and draws one as a
 * drafting view of text notes, detail lines and filled regions. The constructor provides the
 * drafting view type, text type and fill type that the import needs. Da lists the elements of one
 * type owned by a view. The tests check the view name, texts, grid line counts, reimport into the
 * same view, and text spilling over empty cells.
 */
using Autodesk.Revit.DB;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Vellaren.Services.Utilidades;
using Xunit;

namespace Vellaren.Tests;

public class ImportarTabelaTests
{
    private readonly Document _doc = new();

    public ImportarTabelaTests()
    {
        _doc.AddElement(new ViewFamilyType { Name = "Vista de desenho", ViewFamily = ViewFamily.Drafting });
        _doc.AddElement(new TextNoteType { Name = "2.5mm Arial" });
        _doc.AddElement(new FilledRegionType { Name = "Sólido" });
    }

    private IEnumerable<T> Da<T>(View vista) => new FilteredElementCollector(_doc, vista.Id).OfType<T>();

    [Fact]
    public void Importar_cria_a_vista_TAB_com_textos_e_grade_e_reimportar_atualiza_a_mesma()
    {
        // The range named "Areas" in this helper workbook is a 3×2 table: a header row and two
        // data rows.
        string xlsx = PdfExcelTests.PlanilhaDeTeste(Directory.CreateTempSubdirectory().FullName);
        var areas = TabelaExcelService.LerIntervalos(xlsx).First(i => i.Nome == "Areas");

        var r = TabelaExcelService.Importar(_doc, xlsx, areas);

        Assert.True(r.Sucesso, r.Erro);
        var vista = Assert.IsType<ViewDrafting>(_doc.GetElement(r.ViewId));
        Assert.Equal("TAB_Areas", vista.Name);
        Assert.Equal(new[] { "Ambiente", "Área", "Sala", "20.5", "Quarto", "12" },
            Da<TextNote>(vista).Select(t => t.Text));
        // A 3×2 grid: 4 horizontal and 3 vertical lines, split per cell edge.
        Assert.Equal(4 * 2 + 3 * 3, Da<DetailLine>(vista).Count());

        // Passing the earlier view id reimports into that view. The counts stay at 6 texts and 17
        // lines, so the old content is replaced, not added to.
        var r2 = TabelaExcelService.Importar(_doc, xlsx, areas, r.ViewId);

        Assert.Equal(r.ViewId, r2.ViewId);
        Assert.Single(new FilteredElementCollector(_doc).OfClass(typeof(ViewDrafting)));
        Assert.Equal(6, Da<TextNote>(vista).Count());
        Assert.Equal(17, Da<DetailLine>(vista).Count());
    }

    [Fact]
    public void Texto_derrama_sobre_as_vazias_sem_linhas_dentro_e_fundo_vazio_nao_derrama()
    {
        string xlsx = Path.Combine(Directory.CreateTempSubdirectory().FullName, "faixa.xlsx");
        using (var pkg = new ExcelPackage())
        {
            var ws = pkg.Workbook.Worksheets.Add("Faixa");
            ws.Cells["A1"].Value = "Total geral das áreas";
            ws.Cells["A2"].Style.Fill.PatternType = ExcelFillStyle.Solid;
            ws.Cells["A2"].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.Yellow);
            // In A1:C2 only A1 has text and only A2 has a fill. Every other cell is empty.
            pkg.Workbook.Names.Add("Faixa", ws.Cells["A1:C2"]);
            pkg.SaveAs(new FileInfo(xlsx));
        }

        var r = TabelaExcelService.Importar(_doc, xlsx, TabelaExcelService.LerIntervalos(xlsx).Single());

        Assert.True(r.Sucesso, r.Erro);
        var vista = (View)_doc.GetElement(r.ViewId)!;
        // Row 1 is one block (2 + 2 lines); row 2 keeps its three cells (6 + 4 lines).
        Assert.Equal(14, Da<DetailLine>(vista).Count());
        // The table width is read as the largest end X among the grid lines.
        double largura = Da<DetailLine>(vista).Max(l => l.GeometryCurve.GetEndPoint(1).X);
        var fundo = Assert.Single(Da<FilledRegion>(vista)).GetBoundaries().Single().Select(c => c.GetEndPoint(0).X).ToList();
        // The fill covers only A2, a third of the table width, because a filled empty cell does
        // not spread into B2 and C2.
        Assert.Equal(largura / 3, fundo.Max() - fundo.Min(), 6);
    }
}
