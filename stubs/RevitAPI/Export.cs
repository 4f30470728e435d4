// Stand-in for Revit's export API, not Revit itself: a sheet exported to DWG, DXF or PDF is
// written as a minimal file that holds the sheet's number and name, on a sheet of a fixed size,
// so the code that reads the files back runs. No view is rendered.
using System.Globalization;
using System.Text;

namespace Autodesk.Revit.DB;

public enum ACADVersion { R2007, R2010, R2013, R2018 }

public class DWGExportOptions
{
    public ACADVersion FileVersion { get; set; } = ACADVersion.R2018;
    public bool MergedViews { get; set; }
}

public class DXFExportOptions : DWGExportOptions
{
}

/// <summary>A saved DWG/DXF export setup of the project.</summary>
public class ExportDWGSettings : Element
{
    public static IList<string> ListNames(Document document)
        => new FilteredElementCollector(document).OfClass(typeof(ExportDWGSettings)).Select(e => e.Name).ToList();

    public static ExportDWGSettings? FindByName(Document document, string name)
        => new FilteredElementCollector(document).OfClass(typeof(ExportDWGSettings)).Cast<ExportDWGSettings>().FirstOrDefault(e => e.Name == name);

    public DWGExportOptions GetDWGExportOptions() => new();
    public DXFExportOptions GetDXFExportOptions() => new();
}

public enum ExportPaperFormat { Default }
public enum ColorDepthType { BlackLine, GrayScale, Color }
public enum RasterQualityType { Low, Medium, High, Presentation }
public enum ZoomType { FitToPage, Zoom }
public enum PDFExportQualityType { DPI72, DPI144, DPI300, DPI600 }

public class PDFExportOptions
{
    public string FileName { get; set; } = "";
    public ExportPaperFormat PaperFormat { get; set; }
    public ColorDepthType ColorDepth { get; set; }
    public RasterQualityType RasterQuality { get; set; }
    public ZoomType ZoomType { get; set; }
    public int ZoomPercentage { get; set; } = 100;
    public PDFExportQualityType ExportQuality { get; set; }
    public bool HideScopeBoxes { get; set; }
    public bool HideCropBoundaries { get; set; }
    public bool HideReferencePlane { get; set; }
    public bool MaskCoincidentLines { get; set; }
    public bool StopOnError { get; set; }
}

public partial class Document
{
    /// <summary>Size of every sheet the stand-in exports: A1 landscape, in millimetres.</summary>
    private const double LarguraFolhaMm = 841, AlturaFolhaMm = 594;

    public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
    {
        var folha = Folha(views);
        string texto = $"{folha.SheetNumber} - {folha.Name}";
        if (options is DXFExportOptions)
            return Gravar(() => File.WriteAllText(Path.Combine(folder, name + ".dxf"), DxfDaFolha(texto)));
        // Only DWG's version tag (AC1032 is 2018) leads; the drawing itself is not encoded.
        return Gravar(() => File.WriteAllText(Path.Combine(folder, name + ".dwg"), "AC1032\n" + texto + "\n"));
    }

    public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
    {
        var folha = Folha(viewIds);
        return Gravar(() => File.WriteAllBytes(Path.Combine(folder, options.FileName + ".pdf"), PdfDaFolha($"{folha.SheetNumber} - {folha.Name}")));
    }

    /// <summary>An output file that cannot be written (locked, or a folder of that name) makes the export answer false.</summary>
    private static bool Gravar(Action gravar)
    {
        try { gravar(); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private ViewSheet Folha(IEnumerable<ElementId> views)
        => views.Select(GetElement).OfType<ViewSheet>().FirstOrDefault()
           ?? throw new ArgumentException("The views to export are not sheets of this document.");

    /// <summary>The sheet's border as four lines and its number and name as text.</summary>
    private static string DxfDaFolha(string texto)
    {
        var sb = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
        string N(double v) => v.ToString(CultureInfo.InvariantCulture);
        (double, double)[] cantos = { (0, 0), (LarguraFolhaMm, 0), (LarguraFolhaMm, AlturaFolhaMm), (0, AlturaFolhaMm) };
        for (int i = 0; i < 4; i++)
        {
            var (x1, y1) = cantos[i];
            var (x2, y2) = cantos[(i + 1) % 4];
            sb.Append($"0\nLINE\n8\n0\n10\n{N(x1)}\n20\n{N(y1)}\n30\n0\n11\n{N(x2)}\n21\n{N(y2)}\n31\n0\n");
        }
        sb.Append($"0\nTEXT\n8\n0\n10\n20\n20\n20\n30\n0\n40\n5\n1\n{texto}\n");
        sb.Append("0\nENDSEC\n0\nEOF\n");
        return sb.ToString();
    }

    /// <summary>A one-page PDF the size of the sheet with its number and name written on it.</summary>
    private static byte[] PdfDaFolha(string texto)
    {
        string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        double largura = LarguraFolhaMm / 25.4 * 72, altura = AlturaFolhaMm / 25.4 * 72;
        var escapado = new StringBuilder();
        foreach (byte b in Encoding.Latin1.GetBytes(texto))
            escapado.Append(b is (byte)'(' or (byte)')' or (byte)'\\' || b > 126 ? $"\\{Convert.ToString(b, 8).PadLeft(3, '0')}" : ((char)b).ToString());
        string conteudo = $"BT /F1 24 Tf 56 56 Td ({escapado}) Tj ET";
        string[] objetos =
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(largura)} {N(altura)}] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
            $"<< /Length {conteudo.Length} >>\nstream\n{conteudo}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var posicoes = new List<int>();
        for (int i = 0; i < objetos.Length; i++)
        {
            posicoes.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objetos[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objetos.Length + 1}\n0000000000 65535 f \n");
        foreach (int p in posicoes) pdf.Append($"{p:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objetos.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
