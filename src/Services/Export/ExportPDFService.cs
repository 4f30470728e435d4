/*
 * Exports each given sheet as its own PDF in the destination folder, using a file name chosen by
 * the caller after removing characters that are invalid in file names. The PDF options are fixed:
 * colour, high raster quality, 300 DPI, 100% zoom, with scope boxes, crop boundaries and reference
 * planes hidden. Failures are collected per sheet and returned, and the remaining sheets are still
 * exported.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;

namespace Vellaren.Services.Export
{
    public class ExportPDFService
    {
        private readonly Document _doc;

        public ExportPDFService(Document doc) => _doc = doc;

        public List<string> ExportarIndividual(
            IList<(ViewSheet sheet, string nomePdf)> pranchas,
            string pastaDestino,
            Action<int, int, string>? onProgresso = null)
        {
            var erros = new List<string>();
            Directory.CreateDirectory(pastaDestino);

            for (int i = 0; i < pranchas.Count; i++)
            {
                var (sheet, nomePdf) = pranchas[i];
                var nome = Sanitizar(nomePdf);
                onProgresso?.Invoke(i + 1, pranchas.Count, nome);

                try
                {
                    // A new options object is made for each sheet because FileName is set on it
                    // per export.
                    var opcoes = CriarOpcoes();
                    opcoes.FileName = nome;
                    // Export answers false, without throwing, when the file is not written.
                    if (!_doc.Export(pastaDestino, new List<ElementId> { sheet.Id }, opcoes))
                        erros.Add($"{nome}: PDF não gerado.");
                }
                catch (Exception ex)
                {
                    erros.Add($"{nome}: {ex.Message}");
                }
            }

            return erros;
        }

        private static PDFExportOptions CriarOpcoes()
        {
            return new PDFExportOptions
            {
                PaperFormat = ExportPaperFormat.Default,
                ColorDepth = ColorDepthType.Color,
                RasterQuality = RasterQualityType.High,
                ZoomType = ZoomType.Zoom,
                ZoomPercentage = 100,
                ExportQuality = PDFExportQualityType.DPI300,
                HideScopeBoxes = true,
                HideCropBoundaries = true,
                HideReferencePlane = true,
                MaskCoincidentLines = true,
                StopOnError = false
            };
        }

        /// <summary>
        /// Same cleaning rule as the DWG service: invalid file name characters are removed, then
        /// the name is trimmed.
        /// </summary>
        private static string Sanitizar(string nome)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                nome = nome.Replace(c.ToString(), "");
            return nome.Trim();
        }
    }
}
