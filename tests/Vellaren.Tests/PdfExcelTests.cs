/*
 * Tests the PDF and Excel services on real files in a temporary folder that each test instance
 * creates. A drawn PDF is cropped and measured, a blank PDF is placed on a Revit sheet inside an
 * open transaction, and an EPPlus workbook is read back as named ranges.
 */
using Autodesk.Revit.DB;
using OfficeOpenXml;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Vellaren.Services.PDF;
using Vellaren.Services.Utilidades;
using Xunit;

namespace Vellaren.Tests;

public class PdfExcelTests
{
    private readonly string _pasta = Directory.CreateTempSubdirectory("vellaren-pdfexcel-").FullName;

    [Fact]
    public void RecortarPdf_deixa_so_o_conteudo_mais_a_margem()
    {
        string origem = Path.Combine(_pasta, "a4.pdf");
        using (var doc = new PdfDocument())
        {
            var pagina = doc.AddPage();
            pagina.Width = XUnit.FromPoint(595);
            pagina.Height = XUnit.FromPoint(842);
            using (var gfx = XGraphics.FromPdfPage(pagina))
                gfx.DrawRectangle(XBrushes.Black, 20, 30, 100, 50);
            doc.Save(origem);
        }

        string recortado = CortarPdfService.RecortarPdf(origem, 0, 4, 300, 10);

        using var resultado = PdfReader.Open(recortado, PdfDocumentOpenMode.Import);
        var p = resultado.Pages[0];
        // 4 px at 300 dpi is 0.96 pt on each side; a pixel (0.24 pt) of rounding is allowed.
        Assert.InRange(p.Width.Point, 100 + 2 * 0.96 - 0.5, 100 + 2 * 0.96 + 0.5);
        Assert.InRange(p.Height.Point, 50 + 2 * 0.96 - 0.5, 50 + 2 * 0.96 + 0.5);
    }

    [Fact]
    public void ImportarPdfNoRevit_poe_a_imagem_na_vista_dentro_da_transacao_aberta()
    {
        string pdf = Path.Combine(_pasta, "p.pdf");
        using (var doc = new PdfDocument()) { doc.AddPage(); doc.Save(pdf); }
        var revit = new Document();
        var prancha = ViewSheet.Create(revit, ElementId.InvalidElementId);

        using (var tx = new Transaction(revit, "teste"))
        {
            tx.Start();
            // The test starts the transaction itself and expects the service to add the image
            // inside it.
            CortarPdfService.ImportarPdfNoRevit(revit, prancha, pdf, 0);
            tx.Commit();
        }

        var imagem = Assert.Single(new FilteredElementCollector(revit, prancha.Id).OfClass(typeof(ImageInstance)));
        var tipo = (ImageType)revit.GetElement(imagem.GetTypeId())!;
        // The page index passed in is 0, and the image type is expected to report page number 1.
        Assert.Equal((pdf, 1), (tipo.Path, tipo.PageNumber));
    }

    /// <summary>A workbook with a 3×2 named range "Areas" on sheet "Quadro" (B2:C4) and one on "Resumo".</summary>
    internal static string PlanilhaDeTeste(string pasta)
    {
        string caminho = Path.Combine(pasta, "quadro.xlsx");
        using var pkg = new ExcelPackage();
        var ws = pkg.Workbook.Worksheets.Add("Quadro");
        ws.Cells["B2"].Value = "Ambiente"; ws.Cells["C2"].Value = "Área";
        ws.Cells["B3"].Value = "Sala";     ws.Cells["C3"].Value = 20.5;
        ws.Cells["B4"].Value = "Quarto";   ws.Cells["C4"].Value = 12.0;
        pkg.Workbook.Names.Add("Areas", ws.Cells["B2:C4"]);
        // The sheet name contains a space, so the read-back check also covers such names being
        // returned whole.
        var resumo = pkg.Workbook.Worksheets.Add("Resumo total");
        resumo.Cells["A1"].Value = "Total";
        pkg.Workbook.Names.Add("Total", resumo.Cells["A1:D1"]);
        pkg.SaveAs(new FileInfo(caminho));
        return caminho;
    }

    [Fact]
    public void LerIntervalos_lista_os_nomes_com_planilha_e_limites()
    {
        var intervalos = TabelaExcelService.LerIntervalos(PlanilhaDeTeste(_pasta));

        // Rows and columns are one-based: B2:C4 gives rows 2–4 and columns 2–3, and A1:D1 gives
        // row 1 and columns 1–4.
        Assert.Equal(new[] { "Areas|Quadro|2-4|2-3", "Total|Resumo total|1-1|1-4" },
            intervalos.Select(i => $"{i.Nome}|{i.Planilha}|{i.LinhaIni}-{i.LinhaFim}|{i.ColIni}-{i.ColFim}"));
    }
}
