/*
 * Draws a named range from an .xlsx workbook into a Revit drafting view as a table made of detail
 * lines, filled regions and text notes. LerIntervalos lists the workbook's named ranges. Importar
 * opens the chosen range and turns Excel column widths and row heights into metres. Inside one
 * transaction it then creates or clears the view, and DesenharTabela draws every cell.
 * DesenharTabela asks helpers to find or create the text, line and filled-region types it needs,
 * and those helpers change the document, so they must run inside that open transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace Vellaren.Services.Utilidades
{
    public static class TabelaExcelService
    {
        private const double FONT_SIZE_FALLBACK = 2.5; // mm papel, fallback sem info de font
        /// <summary>
        /// Left padding between a cell's left edge and its text, in metres (0.8 mm), converted to
        /// feet where used.
        /// </summary>
        private const double MARGEM_TEXTO_M      = 0.0008;

        /// <summary>
        /// Metres per unit of Excel column width; for example a width of 8.43 gives 8.43 × 0.001852
        /// ≈ 0.0156 m.
        /// </summary>
        private const double CHAR_TO_M = 0.001852; // Excel char → m
        private const double PT_TO_M   = 0.000353; // Pt → m

        /// <summary>
        /// Feet per metre; every length is kept in metres until it is multiplied by this just
        /// before it becomes Revit geometry.
        /// </summary>
        private static double MFt => 1.0 / 0.3048; // Revit API = pés

        /// <summary>
        /// Returns one entry per defined name whose address has the form Sheet!Range and whose
        /// sheet exists, sorted by name. Names that lack a '!' or point to a missing sheet are
        /// skipped, and so is any name whose parsing throws.
        /// </summary>
        public static List<IntervalNomeado> LerIntervalos(string caminhoXlsx)
        {
            var lista = new List<IntervalNomeado>();
            using var pkg = new ExcelPackage(new FileInfo(caminhoXlsx));
            var wb = pkg.Workbook;
            foreach (var nome in wb.Names)
            {
                try
                {
                    string addr = nome.Address;
                    if (string.IsNullOrWhiteSpace(addr)) continue;
                    var partes = addr.Split('!');
                    if (partes.Length < 2) continue;
                    // Quotes are trimmed because sheet names with spaces appear quoted in
                    // addresses, for example 'Plan 1'!A1:D10.
                    string sheet = partes[0].Trim('\'');
                    string rangeStr = partes[1];
                    var ws = wb.Worksheets[sheet];
                    if (ws == null) continue;
                    var range = ws.Cells[rangeStr];
                    lista.Add(new IntervalNomeado
                    {
                        Nome     = nome.Name,
                        Planilha = sheet,
                        LinhaIni = range.Start.Row,
                        LinhaFim = range.End.Row,
                        ColIni   = range.Start.Column,
                        ColFim   = range.End.Column
                    });
                }
                catch { }
            }
            return lista.OrderBy(i => i.Nome).ToList();
        }

        /// <summary>
        /// Imports one range and reports the outcome in a result object instead of throwing: any
        /// exception becomes Erro with the exception's message.
        /// </summary>
        public static ResultadoImportacao Importar(Document doc, string caminhoXlsx,
            IntervalNomeado intervalo, ElementId viewIdExistente = null, double fatorEscala = 1.0)
        {
            try
            {
                using var pkg = new ExcelPackage(new FileInfo(caminhoXlsx));
                var ws = pkg.Workbook.Worksheets[intervalo.Planilha];
                if (ws == null) return new ResultadoImportacao { Erro = $"Planilha '{intervalo.Planilha}' não encontrada." };

                // Clamps the scale to the range 0.1 to 5.0, so 8 becomes 5 and 0 becomes 0.1.
                double esc = Math.Max(0.1, Math.Min(5.0, fatorEscala));
                double[] largCols = CalcularLargurasColunas(ws, intervalo, esc);
                double[] altLinhas = CalcularAlturasLinhas(ws, intervalo, esc);

                // If anything throws before Commit, the using disposes the transaction unfinished,
                // and Revit rolls its changes back.
                using var tx = new Transaction(doc, $"VellaRen — Importar Tabela: {intervalo.Nome}");
                tx.Start();

                ViewDrafting view;
                // An existing view is reused only if the id resolves to a drafting view; that view
                // is emptied first so that earlier drawings don't overlap. Any other id falls
                // through to creating a new view.
                if (viewIdExistente != null && doc.GetElement(viewIdExistente) is ViewDrafting vExist)
                {
                    view = vExist;
                    LimparVista(doc, view);
                }
                else
                {
                    view = CriarDraftingView(doc, intervalo.Nome);
                }

                int celulas = DesenharTabela(doc, view, ws, intervalo, largCols, altLinhas, esc);
                tx.Commit();
                return new ResultadoImportacao { Sucesso = true, NomeVista = view.Name, Celulas = celulas, ViewId = view.Id };
            }
            catch (Exception ex) { return new ResultadoImportacao { Erro = ex.Message }; }
        }

        // ── Drafting View ─────────────────────────────────────────────────────

        private static ViewDrafting CriarDraftingView(Document doc, string nome)
        {
            // The first drafting ViewFamilyType is used; a document without one makes the import
            // fail through the exception.
            var fam = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting)
                ?? throw new InvalidOperationException("Nenhum tipo de vista de detalhe encontrado.");

            // Ensures the TAB_ prefix and a unique name: "Resumo" becomes "TAB_Resumo", or
            // "TAB_Resumo (1)", "TAB_Resumo (2)" and so on while those names are taken.
            string nomeBase = nome.StartsWith("TAB_") ? nome : $"TAB_{nome}";
            string nomeSeguro = nomeBase;
            int idx = 1;
            while (ExisteVista(doc, nomeSeguro)) nomeSeguro = $"{nomeBase} ({idx++})";

            var vista = ViewDrafting.Create(doc, fam.Id);
            vista.Name = nomeSeguro;
            // At scale 1, the paper millimetres computed for fonts and sizes match model lengths
            // in the view.
            vista.Scale = 1; // 1:1
            return vista;
        }

        private static bool ExisteVista(Document doc, string nome) =>
            new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting))
                .Any(v => v.Name == nome);

        /// <summary>
        /// Deletes the detail lines, text notes and filled regions owned by the view. The ids are
        /// gathered into a list first, so the deletions run after the collector has been read, and
        /// a failed delete does not stop the rest.
        /// </summary>
        private static void LimparVista(Document doc, ViewDrafting view)
        {
            var ids = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .Where(e => e is DetailLine || e is TextNote || e is FilledRegion)
                .Select(e => e.Id).ToList();
            foreach (var id in ids) { try { doc.Delete(id); } catch { } }
        }

        // ── Construção do mapa de merge (rápido, sem per-cell range) ─────────

        private struct Span { public int Row, Col; }

        /// <summary>
        /// Maps worksheet (row, column) to merge spans for the merges that overlap the range. The
        /// top-left cell gets the block size, and every other covered cell gets (0, 0). For
        /// example, merge B2:C3 gives (2,2) → {2,2} and (2,3), (3,2), (3,3) → {0,0}. Cells not in
        /// any merge are absent.
        /// </summary>
        private static Dictionary<(int, int), Span> BuildMergeMap(
            ExcelWorksheet ws, IntervalNomeado iv)
        {
            var map = new Dictionary<(int, int), Span>();
            if (ws.MergedCells == null) return map;
            foreach (var addr in ws.MergedCells)
            {
                try
                {
                    var r = ws.Cells[addr];
                    int rI = r.Start.Row, cI = r.Start.Column;
                    int rF = r.End.Row,   cF = r.End.Column;
                    if (rF < iv.LinhaIni || rI > iv.LinhaFim) continue;
                    if (cF < iv.ColIni  || cI > iv.ColFim)  continue;
                    map[(rI, cI)] = new Span { Row = rF - rI + 1, Col = cF - cI + 1 };
                    for (int row = rI; row <= rF; row++)
                        for (int col = cI; col <= cF; col++)
                            if (row != rI || col != cI) map[(row, col)] = new Span { Row = 0, Col = 0 };
                }
                catch { }
            }
            return map;
        }

        // ── Desenho ───────────────────────────────────────────────────────────

        private static int DesenharTabela(Document doc, ViewDrafting view, ExcelWorksheet ws,
            IntervalNomeado iv, double[] largCols, double[] altLinhas, double escala)
        {
            // Cell origin is at (0,0): x grows to the right and y grows downward as negative
            // values. xA and yA hold the nCols+1 and nRows+1 grid boundaries in feet.
            int celulasComTexto = 0;
            int nCols = iv.Colunas;
            int nRows = iv.Linhas;

            double[] xA = new double[nCols + 1];
            double[] yA = new double[nRows + 1];

            for (int c = 0; c <= nCols; c++)
                xA[c] = c == 0 ? 0 : xA[c - 1] + largCols[c - 1] * MFt;
            for (int r = 0; r <= nRows; r++)
                yA[r] = r == 0 ? 0 : yA[r - 1] - altLinhas[r - 1] * MFt;

            // Constrói mapa de merges UMA vez (muito mais rápido que Start.Row por célula)
            var mergeMap = BuildMergeMap(ws, iv);

            // These lookups may create types, so they run once per table, before the cell loop.
            ElementId tipoLinha = ObterTipoLinha(doc);
            ElementId solidFillId = GetSolidFillPatternId(doc);
            ElementId tipoRegiaoBase = ObterTipoRegiaoBase(doc, solidFillId);

            // Cache de ElementIds: evita colisão de nome ao recriar tipos
            var texCache = new Dictionary<(double, bool), ElementId>();

            // Edge sets in relative grid indices: gridH holds (row boundary, start column, end
            // column), and gridV holds (column boundary, start row, end row).
            var gridH = new HashSet<(int, int, int)>();
            var gridV = new HashSet<(int, int, int)>();

            for (int rRel = 0; rRel < nRows; rRel++)
            {
                // Columns before this index are covered by text spilled from a cell on their left.
                int spillAte = 0;
                for (int cRel = 0; cRel < nCols; cRel++)
                {
                    int r = iv.LinhaIni + rRel;
                    int c = iv.ColIni + cRel;

                    // Cells hidden inside a merge are skipped entirely; their merge's top-left
                    // cell draws the whole block.
                    if (mergeMap.TryGetValue((r, c), out var ms) && ms.Row == 0 && ms.Col == 0)
                        continue;

                    // A cell outside any merge gets the default Span (0,0) here, which the next
                    // lines treat as a 1×1 cell.
                    mergeMap.TryGetValue((r, c), out var span);
                    int rowSpan = span.Row > 0 ? span.Row : 1;
                    int colSpan = span.Col > 0 ? span.Col : 1;

                    // Spans are clipped to the range, so a merge that runs past the range's edge
                    // stops at its boundary.
                    int rFim = Math.Min(rRel + rowSpan, nRows);
                    int cFim = Math.Min(cRel + colSpan, nCols);

                    // Expansão de colunas ocultas (spill de texto em planilhas de orçamento)
                    // Estende o span se as próximas colunas:
                    //   • não têm merge
                    //   • estão vazias (sem valor)
                    bool derramada = cRel < spillAte;
                    // A non-empty, unmerged cell extends cFim over following cells of the row
                    // until it meets one hidden inside a merge or one with a value. Example: A has
                    // text, B and C are empty, D has a value, so A covers columns A to C and
                    // spillAte becomes 3.
                    if (colSpan == 1 && !string.IsNullOrWhiteSpace(ws.Cells[r, c].Value?.ToString()))
                    {
                        for (int cSpill = cRel + 1; cSpill < nCols; cSpill++)
                        {
                            int cSpillAbs = iv.ColIni + cSpill;
                            if (mergeMap.TryGetValue((r, cSpillAbs), out var ms2) && ms2.Row == 0 && ms2.Col == 0)
                                break; // tem merge, para
                            var cellSpill = ws.Cells[r, cSpillAbs];
                            var valSpill = cellSpill.Value;
                            if (valSpill != null && !string.IsNullOrWhiteSpace(valSpill.ToString()))
                                break; // não está vazia, para
                            cFim = cSpill + 1; // estende
                        }
                        spillAte = cFim;
                    }

                    // The cell's rectangle in feet: x0 to x1 left to right, y0 the top and y1 the
                    // bottom.
                    double x0 = xA[cRel], x1 = xA[cFim];
                    double y0 = yA[rRel], y1 = yA[rFim];

                    var cell = ws.Cells[r, c];
                    var corFundo = ObterCorFundo(cell);
                    if (corFundo != null && tipoRegiaoBase != null)
                        DesenharFundo(doc, view, x0, y1, x1, y0, corFundo, tipoRegiaoBase, solidFillId);

                    string texto = ObterTexto(cell);
                    if (!string.IsNullOrWhiteSpace(texto))
                    {
                        bool negrito = cell.Style.Font.Bold;
                        double fnt = cell.Style.Font.Size;
                        // A font size that is zero or negative is treated as 10 pt.
                        if (fnt <= 0) fnt = 10.0;

                        // Points become paper millimetres: 10 pt × 0.000353 × 1000 = 3.53 mm at
                        // scale 1, or 7.06 mm at scale 2.
                        double fontMm = fnt * PT_TO_M * 1000.0 * escala;

                        // Reutiliza tipo existente para (tamanho, bold)
                        var chaveTexto = (Math.Round(fontMm, 2), negrito);
                        if (!texCache.TryGetValue(chaveTexto, out ElementId tipoTexto))
                        {
                            tipoTexto = ObterTipoTexto(doc, fontMm, negrito);
                            texCache[chaveTexto] = tipoTexto;
                        }

                        var hAlign = cell.Style.HorizontalAlignment;
                        // General alignment follows Excel's default: double, int and long values
                        // go right and everything else goes left.
                        if (hAlign == ExcelHorizontalAlignment.General)
                            hAlign = cell.Value is double || cell.Value is int || cell.Value is long
                                ? ExcelHorizontalAlignment.Right
                                : ExcelHorizontalAlignment.Left;

                        double colLen = x1 - x0;
                        double pad = MARGEM_TEXTO_M * MFt;
                        double xTxt = x0 + pad;
                        double wrapWidth;
                        HorizontalTextAlignment revitAlign;

                        // The text point is always x0 plus the padding; Revit's alignment then
                        // places the text within wrapWidth.
                        if (hAlign == ExcelHorizontalAlignment.Center)
                        {
                            wrapWidth = Math.Max(colLen - pad, 0.01);
                            revitAlign = HorizontalTextAlignment.Center;
                        }
                        else if (hAlign == ExcelHorizontalAlignment.Right)
                        {
                            // Estimativa melhorada de expansão para números longos
                            wrapWidth = Math.Max(colLen * 1.15, 0.01);
                            revitAlign = HorizontalTextAlignment.Right;
                        }
                        else
                        {
                            if (cell.Style.WrapText)
                                wrapWidth = Math.Max(colLen - pad, 0.01);
                            else
                                wrapWidth = Math.Max(xA[nCols] - xTxt, 0.01);
                            revitAlign = HorizontalTextAlignment.Left;
                        }

                        // Alinha ao centro vertical da célula
                        double cellH = Math.Abs(y0 - y1);
                        double textH = fontMm / 1000.0 * MFt;
                        // Moves the note's top down to where a single line of the font's height
                        // sits centred in the cell; for a 0.005 m cell with 3.53 mm text, the top
                        // lands 0.735 mm below the cell top.
                        double yMid = y0 - cellH * 0.5 + textH * 0.5;
                        var tn = TextNote.Create(doc, view.Id, new XYZ(xTxt, yMid, 0), wrapWidth, texto, tipoTexto);
                        tn.HorizontalAlignment = revitAlign;

                        var corTxt = ObterCorTexto(cell);
                        if (corTxt != null)
                        {
                            // The text colour is applied as a per-element override on the note's
                            // projection line colour.
                            var ogs = new OverrideGraphicSettings();
                            ogs.SetProjectionLineColor(corTxt);
                            view.SetElementOverrides(tn.Id, ogs);
                        }

                        celulasComTexto++;
                    }

                    // The edges are kept as (boundary, start, end) tuples in sets. An edge shared
                    // by neighbouring cells is then drawn only once. Interior lines of a merged or
                    // spilled block are never added: a cell under spilled text adds no edges.
                    if (derramada) continue;
                    gridH.Add((rRel, cRel, cFim));
                    gridH.Add((rFim, cRel, cFim));
                    gridV.Add((cRel, rRel, rFim));
                    gridV.Add((cFim, rRel, rFim));
                }
            }

            foreach (var (rIdx, cI, cF) in gridH)
                DesenharLinha(doc, view, tipoLinha, new XYZ(xA[cI], yA[rIdx], 0), new XYZ(xA[cF], yA[rIdx], 0));
            foreach (var (cIdx, rI, rF) in gridV)
                DesenharLinha(doc, view, tipoLinha, new XYZ(xA[cIdx], yA[rI], 0), new XYZ(xA[cIdx], yA[rF], 0));

            return celulasComTexto;
        }

        /// <summary>
        /// Draws one detail line in the table's line style. Segments shorter than 0.001 ft are
        /// skipped, and creation errors are ignored so that one bad edge does not abort the table.
        /// </summary>
        private static void DesenharLinha(Document doc, ViewDrafting view,
            ElementId tipoLinha, XYZ p1, XYZ p2)
        {
            if (p1.DistanceTo(p2) < 0.001) return;
            try
            {
                var curva = Line.CreateBound(p1, p2);
                var linha = doc.Create.NewDetailCurve(view, curva);
                // The thin style found for the table; without one the default style stays.
                if (doc.GetElement(tipoLinha) is GraphicsStyle estilo) linha.LineStyle = estilo;
            }
            catch { }
        }

        /// <summary>
        /// Fills a rectangle with the base region type and, through view overrides, makes its
        /// foreground solid and both pattern colours equal to the cell colour. Failures are
        /// swallowed, so a cell just loses its background.
        /// </summary>
        private static void DesenharFundo(Document doc, ViewDrafting view,
            double x0, double y0, double x1, double y1, Color cor, ElementId tipoId, ElementId solidId)
        {
            try
            {
                var pts = new List<XYZ>
                {
                    new XYZ(x0, y0, 0), new XYZ(x1, y0, 0),
                    new XYZ(x1, y1, 0), new XYZ(x0, y1, 0)
                };
                var loop = new CurveLoop();
                for (int i = 0; i < pts.Count; i++)
                    loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));

                var fr = FilledRegion.Create(doc, tipoId, view.Id, new List<CurveLoop> { loop });
                var ogs = new OverrideGraphicSettings();
                ogs.SetSurfaceForegroundPatternColor(cor);
                ogs.SetSurfaceBackgroundPatternColor(cor);
                ogs.SetSurfaceForegroundPatternVisible(true);
                ogs.SetSurfaceForegroundPatternId(solidId);
                view.SetElementOverrides(fr.Id, ogs);
            }
            catch { }
        }

        // ── Dimensões ─────────────────────────────────────────────────────────

        private static double[] CalcularLargurasColunas(ExcelWorksheet ws, IntervalNomeado iv, double esc)
        {
            var a = new double[iv.Colunas];
            for (int i = 0; i < iv.Colunas; i++)
            {
                double cw = ws.Column(iv.ColIni + i).Width;
                if (cw <= 0) cw = ws.DefaultColWidth > 0 ? ws.DefaultColWidth : 8.43;
                a[i] = Math.Max(0.006, cw * CHAR_TO_M * esc);
            }
            return a;
        }

        /// <summary>
        /// Heights in metres: a non-positive height falls back to the sheet default, then to 15 pt.
        /// Example: 15 × 0.000353 = 0.0053 m, scaled and kept at least 3 mm.
        /// </summary>
        private static double[] CalcularAlturasLinhas(ExcelWorksheet ws, IntervalNomeado iv, double esc)
        {
            var a = new double[iv.Linhas];
            for (int i = 0; i < iv.Linhas; i++)
            {
                double rh = ws.Row(iv.LinhaIni + i).Height;
                if (rh <= 0) rh = ws.DefaultRowHeight > 0 ? ws.DefaultRowHeight : 15.0;
                a[i] = Math.Max(0.003, rh * PT_TO_M * esc);
            }
            return a;
        }

        // ── Cores e texto ─────────────────────────────────────────────────────

        private static string ObterTexto(ExcelRange cell)
        {
            try
            {
                var val = cell.Value;
                if (val == null) return "";

                // Tratamento de números para respeitar porcentagens e formatação
                if (val is double d)
                {
                    string fmt = cell.Style.Numberformat.Format ?? "";
                    // Percent formats multiply by 100: 0.125 with "0.00%" gives "12.50%", and with
                    // "0%" gives "12.5%". "0.00" is tested before "0.0" because the longer pattern
                    // also contains the shorter.
                    if (fmt.Contains("%"))
                    {
                        double pct = d * 100.0;
                        if (fmt.Contains("0.00")) return pct.ToString("0.00") + "%";
                        if (fmt.Contains("0.0")) return pct.ToString("0.0") + "%";
                        return pct.ToString("0.##") + "%";
                    }
                    // Formats with two decimals use N2, and a thousands separator without decimals
                    // N0. The result follows the current culture's separators.
                    if (fmt.Contains("0.00") || fmt.Contains("#,##0.00")) return d.ToString("N2");
                    if (fmt.Contains("0.0")) return d.ToString("0.0");
                    if (fmt.Contains("#,##")) return d.ToString("N0");
                    return d.ToString("0.##");
                }

                // Values that aren't doubles (text, dates, integers and so on) use their plain
                // ToString.
                return val.ToString() ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Background colour of a cell: null for no fill pattern. Otherwise the background RGB is
        /// tried first, then the pattern RGB, each only if it has 8 hex digits and isn't one of the
        /// two excluded values.
        /// </summary>
        private static Color ObterCorFundo(ExcelRange cell)
        {
            try
            {
                var fill = cell.Style.Fill;
                if (fill.PatternType == ExcelFillStyle.None) return null;
                var rgb = fill.BackgroundColor.Rgb;
                if (!string.IsNullOrWhiteSpace(rgb) && rgb.Length == 8 && rgb != "00000000" && rgb != "FFFFFFFF")
                {
                    var c = ParseHex(rgb);
                    if (c != null) return c;
                }
                rgb = fill.PatternColor.Rgb;
                if (!string.IsNullOrWhiteSpace(rgb) && rgb.Length == 8 && rgb != "00000000" && rgb != "FFFFFFFF")
                    return ParseHex(rgb);
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Font colour of a cell, or null when it is missing, not 8 hex digits, or one of the two
        /// excluded values; null leaves the note in its type's colour.
        /// </summary>
        private static Color ObterCorTexto(ExcelRange cell)
        {
            try
            {
                var rgb = cell.Style.Font.Color.Rgb;
                if (string.IsNullOrWhiteSpace(rgb) || rgb.Length != 8) return null;
                if (rgb == "00000000" || rgb == "FF000000") return null;
                return ParseHex(rgb);
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads an 8-digit ARGB string, skipping the first two digits, and returns null when all
        /// three channels are 255 or the text doesn't parse.
        /// </summary>
        private static Color ParseHex(string hex)
        {
            try
            {
                byte r = Convert.ToByte(hex.Substring(2, 2), 16);
                byte g = Convert.ToByte(hex.Substring(4, 2), 16);
                byte b = Convert.ToByte(hex.Substring(6, 2), 16);
                if (r == 255 && g == 255 && b == 255) return null;
                return new Color(r, g, b);
            }
            catch { return null; }
        }

        // ── Tipos do Revit ────────────────────────────────────────────────────

        private static ElementId ObterTipoLinha(Document doc)
        {
            var gs = new FilteredElementCollector(doc).OfClass(typeof(GraphicsStyle))
                .Cast<GraphicsStyle>()
                .FirstOrDefault(g => g.GraphicsStyleType == GraphicsStyleType.Projection &&
                    g.Name.IndexOf("Thin", StringComparison.OrdinalIgnoreCase) >= 0);
            return gs?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Finds or creates a text type named by size and weight, for example VellaRen_3.5mm_Bold
        /// for 3.53 mm bold, since the name uses one decimal place. A new type copies the existing
        /// type whose size is closest, then gets the size, Arial font and bold flag set on it.
        /// </summary>
        private static ElementId ObterTipoTexto(Document doc, double fontSizeMm, bool negrito)
        {
            double sizeFt = fontSizeMm / 1000.0 * MFt; // mm papel → pés Revit

            var tipos = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();

            if (tipos.Count == 0)
                throw new InvalidOperationException("Nenhum tipo de texto encontrado no documento.");

            // Nome exato incluindo bold: cobre todas as combinações de tamanho/bold
            string nomeExato = $"VellaRen_{fontSizeMm:0.0}mm{(negrito ? "_Bold" : "")}";
            var existingExact = tipos.FirstOrDefault(t => t.Name == nomeExato);
            if (existingExact != null) return existingExact.Id;

            var melhor = tipos.OrderBy(t =>
            {
                var p = t.get_Parameter(BuiltInParameter.TEXT_SIZE);
                // Types without a size parameter sort last, so they are chosen only if no type has
                // one.
                return p == null ? double.MaxValue : Math.Abs(p.AsDouble() - sizeFt);
            }).First();

            var dup = melhor.Duplicate(nomeExato) as TextNoteType;
            if (dup != null)
            {
                dup.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(sizeFt);
                dup.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set("Arial");
                dup.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.Set(negrito ? 1 : 0);
                return dup.Id;
            }
            // If the duplicate isn't a TextNoteType, the closest existing type is used unchanged.
            return melhor.Id;
        }

        /// <summary>
        /// Returns the first solid fill pattern, or the invalid id; the callers then leave pattern
        /// ids unset.
        /// </summary>
        private static ElementId GetSolidFillPatternId(Document doc)
        {
            var solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>().FirstOrDefault(fp => fp.GetFillPattern().IsSolidFill);
            return solid?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Reuses or creates the region type VellaRen_Tabela_Fundo and points its patterns at the
        /// solid fill each time. It returns null when the document has no filled-region type, and
        /// then backgrounds are not drawn.
        /// </summary>
        private static ElementId ObterTipoRegiaoBase(Document doc, ElementId solidFillId)
        {
            var allTypes = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
            var found = allTypes.FirstOrDefault(t => t.Name == "VellaRen_Tabela_Fundo");
            if (found != null)
            {
                if (solidFillId != ElementId.InvalidElementId)
                {
                    found.ForegroundPatternId = solidFillId;
                    found.BackgroundPatternId = solidFillId;
                }
                return found.Id;
            }

            var basic = allTypes.FirstOrDefault();
            if (basic == null) return null;

            // The first existing region type serves as the template; its other settings are
            // carried into the copy.
            var dup = basic.Duplicate("VellaRen_Tabela_Fundo") as FilledRegionType;
            if (dup != null)
            {
                if (solidFillId != ElementId.InvalidElementId)
                {
                    dup.ForegroundPatternId = solidFillId;
                    dup.BackgroundPatternId = solidFillId;
                }
                return dup.Id;
            }
            return null;
        }
    }
}
