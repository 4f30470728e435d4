/*
 * Exports a cell range of an XLSX workbook to PDF by driving a hidden Excel instance through
 * late-bound COM, then reshaping the PDF Excel writes. Exportar opens the workbook read-only and
 * sets the print area to the range with tiny margins. It tries a paper size matching the range and
 * falls back to an orientation chosen by aspect plus a standard size. Excel exports to a temp
 * file, which Recortar turns into the final file: a single page is handed to
 * CortarPdfService.RecortarPdf, and several pages are stacked onto one page sized to the range.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Vellaren.Services.Utilidades;

/// <summary>Define a área de impressão no XLSX, exporta via Excel COM e recorta o PDF resultante.</summary>
public static class TabelaExcelPdfService
{
    /// <summary>
    /// Recortar hardcodes the resulting 2.88pt offset, so both values must change together.
    /// </summary>
    private const double MARG_INCH = 0.04;

    /// <summary>
    /// On any exception it returns an Erro result instead of throwing, and it rewrites English or
    /// Portuguese file-in-use messages into a hint to close the PDF.
    /// </summary>
    public static ResultadoExportPdf Exportar(
        string caminhoXlsx,
        IntervalNomeado intervalo,
        double fatorEscala,
        string caminhoSaida)
    {
        // A Guid-based name keeps concurrent exports from sharing a temp file.
        var tmp = Path.Combine(Path.GetTempPath(), $"vellaren_{Guid.NewGuid():N}.pdf");
        try
        {
            // Excel is looked up by ProgID, so a missing registration fails here before any COM
            // object is created.
            var excelType = Type.GetTypeFromProgID("Excel.Application");
            if (excelType == null)
                return Erro("Microsoft Excel não encontrado.");

            // These are declared outside the COM block because Recortar, which runs after Excel
            // quits, needs the measured range size.
            double contentW = 0, contentH = 0;
            string areaDebug = "";
            dynamic? excel = Activator.CreateInstance(excelType);
            try
            {
                excel.Visible = false;
                excel.DisplayAlerts = false;
                excel.ScreenUpdating = false;

                // Opening read-only with Close(false) below means the page-setup changes are never
                // saved to the source workbook.
                dynamic wb = excel.Workbooks.Open(caminhoXlsx, UpdateLinks: false, ReadOnly: true);
                try
                {
                    dynamic ws = wb.Sheets[intervalo.Planilha];
                    dynamic a = ws.Cells[intervalo.LinhaIni, intervalo.ColIni];
                    dynamic b = ws.Cells[intervalo.LinhaFim, intervalo.ColFim];
                    dynamic area = ws.Range[a, b];
                    contentW = (double)area.Width;
                    contentH = (double)area.Height;
                    // Restricting PrintArea to the range is what limits the export, because
                    // IgnorePrintAreas is passed as false below.
                    ws.PageSetup.PrintArea = area.Address;
                    double m = excel.InchesToPoints(MARG_INCH);
                    // Failures are swallowed so that a rejected property does not abort the
                    // export; it is switched back on at 80 before exporting.
                    try { excel.PrintCommunication = false; } catch { }
                    try
                    {
                        // A 1:1 zoom keeps printed points equal to the measured range size, which
                        // the custom paper size depends on.
                        ws.PageSetup.Zoom = 100;
                        ws.PageSetup.LeftMargin = m;
                        ws.PageSetup.RightMargin = m;
                        ws.PageSetup.TopMargin = m;
                        ws.PageSetup.BottomMargin = m;
                        ws.PageSetup.HeaderMargin = 0;
                        ws.PageSetup.FooterMargin = 0;

                        bool ajustou = false;
                        try
                        {
                            ws.PageSetup.PaperSize = 256; // xlPaperUser
                            ws.PageSetup.Orientation = 1; // xlPortrait
                            // For example, a 500×300pt range asks for 505.76×305.76pt paper.
                            ws.PageSetup.PaperWidth = contentW + 2 * m;
                            ws.PageSetup.PaperHeight = contentH + 2 * m;
                            // Excel may keep a different size without raising an error, so the
                            // width is read back and accepted within 10pt; an exception leaves
                            // ajustou false.
                            ajustou = Math.Abs((double)ws.PageSetup.PaperWidth - (contentW + 2 * m)) < 10;
                        }
                        catch { }

                        if (!ajustou)
                        {
                            // As a fallback, a range at least as wide as tall prints landscape
                            // (2); paper size 68 is tried first, with A3 if it is rejected.
                            bool paisagem = contentW >= contentH;
                            ws.PageSetup.Orientation = paisagem ? 2 : 1;
                            try { ws.PageSetup.PaperSize = 68; }
                            catch { try { ws.PageSetup.PaperSize = 8; /* A3 */ } catch { } }
                        }
                    }
                    catch { }
                    try { excel.PrintCommunication = true; } catch { }

                    areaDebug = $"contentW={contentW:F1} contentH={contentH:F1}";
                    ws.ExportAsFixedFormat(0, tmp, 0, false, false,
                        Type.Missing, Type.Missing, false);
                }
                finally
                {
                    // Closing and releasing in finally, along with Quit below, keeps a hidden
                    // Excel process from lingering after errors.
                    wb.Close(false);
                    Marshal.ReleaseComObject(wb);
                }
            }
            finally
            {
                excel.Quit();
                Marshal.ReleaseComObject(excel);
            }

            var recorteDebug = Recortar(tmp, caminhoSaida, contentW, contentH);
            return new ResultadoExportPdf { Sucesso = true, CaminhoArquivo = caminhoSaida, Debug = areaDebug + " | " + recorteDebug };
        }
        catch (Exception ex)
        {
            var msg = ex.Message;
            if (msg.Contains("being used by another process") || msg.Contains("usado por outro processo"))
                msg = "Feche o PDF antes de exportar novamente — o arquivo está aberto em outro programa.";
            return Erro(msg);
        }
        finally
        {
            // Cleanup errors are ignored so they cannot replace the returned result.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// custom only feeds the debug string; with 500pt content, a first page between 497.76 and
    /// 513.76pt wide counts as custom.
    /// </summary>
    private static string Recortar(string origem, string destino, double contentWpt, double contentHpt)
    {
        // Margem deixada pelo Excel em cada lado: 0.04in = 2.88pt.
        double offX = 2.88, offY = 2.88;

        using var src = PdfReader.Open(origem, PdfDocumentOpenMode.Import);
        int n = src.Pages.Count;
        var p0 = src.Pages[0];
        double sw = p0.Width.Point, sh = p0.Height.Point;
        bool custom = Math.Abs(sw - (contentWpt + 2 * offX)) < 8;
        var dbg = $"srcW={sw:F1} srcH={sh:F1} nPags={n} custom={custom}";

        if (n == 1)
        {
            // Página única: recorte vetorial com margem de 4px a 300dpi.
            string recortado = Vellaren.Services.PDF.CortarPdfService.RecortarPdf(origem, 0, 4, 300, 10);
            // The file returned by RecortarPdf is deleted even if the copy fails.
            try { File.Copy(recortado, destino, overwrite: true); }
            finally { try { File.Delete(recortado); } catch { } }
            dbg += " | VECTOR dpi=300 margemPx=4";
        }
        else
        {
            // Each source page adds its height minus both margins; for an 800pt page the step is
            // 794.24, and page i is drawn at i·794.24−2.88 so margins overlap and the content
            // stays continuous.
            double step = sh - 2 * offY;
            using var doc = new PdfDocument();
            var p = doc.AddPage();
            p.Width = new XUnit(contentWpt + 2, XGraphicsUnit.Point);
            p.Height = new XUnit(contentHpt + 2, XGraphicsUnit.Point);
            using (XGraphics gfx = XGraphics.FromPdfPage(p))
            {
                for (int i = 0; i < n; i++)
                {
                    double y = i * step;
                    XPdfForm form = XPdfForm.FromFile(origem);
                    form.PageIndex = i;
                    // The −offX shift hides the left margin; the page is 2pt larger than the
                    // content.
                    gfx.DrawImage(form, new XRect(-offX, y - offY, sw, sh));
                }
            }
            // The page's drawing is flushed when gfx is disposed, so the document is saved after.
            doc.Save(destino);
            dbg += $" | RASTER nPags={n}";
        }
        return dbg;
    }

    /// <summary>
    /// Only Erro is set, so Sucesso keeps its default.
    /// </summary>
    private static ResultadoExportPdf Erro(string msg) => new() { Erro = msg };
}
