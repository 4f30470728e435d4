using System;
using System.IO;
using Autodesk.Revit.DB;
using Docnet.Core;
using Docnet.Core.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Vellaren.Services.PDF;

/// <summary>
/// Recorta as margens brancas de uma página de PDF e a insere no Revit como imagem.
/// </summary>
public static class CortarPdfService
{
    /// <summary>
    /// Writes a new temporary PDF holding page <paramref name="pagina"/> (0-based) cropped to its
    /// non-white content plus <paramref name="margemPx"/> pixels. The page is rasterised at
    /// <paramref name="dpi"/> only to find the content; the output keeps the page's vectors. A
    /// pixel counts as white when every channel is within <paramref name="tolerancia"/> of 255.
    /// </summary>
    public static string RecortarPdf(string pdf, int pagina, int margemPx, int dpi, int tolerancia)
    {
        int esq, topo, dir, base_, largPx, altPx;
        using (var leitor = DocLib.Instance.GetDocReader(pdf, new PageDimensions(dpi / 72.0)))
        using (var pag = leitor.GetPageReader(pagina))
        {
            largPx = pag.GetPageWidth();
            altPx  = pag.GetPageHeight();
            (esq, topo, dir, base_) = LimitesDoConteudo(pag.GetImage(), largPx, altPx, tolerancia);
        }

        using var origem = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
        var pagOrigem = origem.Pages[pagina];
        double sw = pagOrigem.Width.Point, sh = pagOrigem.Height.Point;
        // Pixels back to points on the same grid the page was rendered on.
        double ptX = sw / largPx, ptY = sh / altPx;

        // A blank page keeps its full size.
        if (dir < esq) { esq = 0; topo = 0; dir = largPx - 1; base_ = altPx - 1; }
        double x0 = Math.Max(0, (esq - margemPx) * ptX);
        double y0 = Math.Max(0, (topo - margemPx) * ptY);
        double x1 = Math.Min(sw, (dir + 1 + margemPx) * ptX);
        double y1 = Math.Min(sh, (base_ + 1 + margemPx) * ptY);

        string destino = Path.Combine(Path.GetTempPath(), $"vellaren_recorte_{Guid.NewGuid():N}.pdf");
        using var doc = new PdfDocument();
        var p = doc.AddPage();
        p.Width  = new XUnit(x1 - x0, XGraphicsUnit.Point);
        p.Height = new XUnit(y1 - y0, XGraphicsUnit.Point);
        using (XGraphics gfx = XGraphics.FromPdfPage(p))
        {
            XPdfForm form = XPdfForm.FromFile(pdf);
            form.PageIndex = pagina;
            // The whole source page is drawn shifted so the content's corner lands at the origin;
            // what falls outside the new page is cut off.
            gfx.DrawImage(form, new XRect(-x0, -y0, sw, sh));
        }
        doc.Save(destino);
        return destino;
    }

    /// <summary>
    /// Bounds, in pixels, of the pixels that are not white once composited on white. The render
    /// leaves unpainted areas transparent, so transparency counts as white.
    /// </summary>
    private static (int esq, int topo, int dir, int base_) LimitesDoConteudo(byte[] bgra, int larg, int alt, int tolerancia)
    {
        int esq = larg, topo = alt, dir = -1, base_ = -1;
        for (int y = 0; y < alt; y++)
        {
            for (int x = 0; x < larg; x++)
            {
                int i = (y * larg + x) * 4;
                int a = bgra[i + 3];
                if (a == 0) continue;
                bool branco = true;
                for (int c = 0; c < 3 && branco; c++)
                {
                    int sobreBranco = (bgra[i + c] * a + 255 * (255 - a)) / 255;
                    branco = sobreBranco >= 255 - tolerancia;
                }
                if (branco) continue;
                if (x < esq) esq = x;
                if (x > dir) dir = x;
                if (y < topo) topo = y;
                if (y > base_) base_ = y;
            }
        }
        return (esq, topo, dir, base_);
    }

    /// <summary>
    /// Places page <paramref name="pagina"/> of the PDF on the view as an image, centred on the
    /// view's origin. Runs inside the caller's transaction.
    /// </summary>
    public static ImageInstance ImportarPdfNoRevit(Document doc, View view, string pdf, int pagina)
    {
        var opcoes = new ImageTypeOptions(pdf, false, ImageTypeSource.Import)
        {
            PageNumber = pagina + 1,
            Resolution = 300,
        };
        var tipo = ImageType.Create(doc, opcoes);
        return ImageInstance.Create(doc, view, tipo.Id, new ImagePlacementOptions(XYZ.Zero, BoxPlacement.Center));
    }
}
