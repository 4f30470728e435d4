/*
 * Carries the outcome of a PDF export as settable properties: a success flag, file path, error
 * text and debug text.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.Exceptions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Vellaren.Services.Utilidades
{
    public class ResultadoExportPdf
    {
        public bool Sucesso { get; set; }
        public string CaminhoArquivo { get; set; }
        public string Erro { get; set; }
        public string Debug { get; set; }
    }
}
