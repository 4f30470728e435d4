using System;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Vellaren.Services.PDF;
using Vellaren.Views.Shared;

namespace Vellaren.Commands.PDF;

[Transaction(TransactionMode.Manual)]
public class CortarPdfCommand : IExternalCommand
{
    /// <summary>
    /// Crops the first page of a chosen PDF to its content and places it on the active sheet in
    /// one transaction. Any other active view is refused before a file is asked for.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var licenca = LoginWindow.ObterLicenca();
        if (licenca is null) return Result.Cancelled;

        var uidoc = commandData.Application.ActiveUIDocument;
        if (uidoc.ActiveView is not ViewSheet prancha)
        {
            TaskDialog.Show("Vellaren", "Abra uma prancha antes de usar este comando: o PDF recortado é inserido na prancha ativa.");
            return Result.Cancelled;
        }

        var dlg = new OpenFileDialog { Title = "Selecionar PDF", Filter = "PDF (*.pdf)|*.pdf" };
        if (dlg.ShowDialog() != true) return Result.Cancelled;

        string recortado;
        try
        {
            recortado = CortarPdfService.RecortarPdf(dlg.FileName, 0, 4, 300, 10);
        }
        catch (Exception ex)
        {
            TaskDialog.Show("Vellaren", "Não foi possível recortar o PDF:\n" + ex.Message);
            return Result.Failed;
        }

        try
        {
            using var tx = new Transaction(uidoc.Document, "Inserir PDF recortado");
            tx.Start();
            CortarPdfService.ImportarPdfNoRevit(uidoc.Document, prancha, recortado, 0);
            tx.Commit();
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
        finally
        {
            // The image is imported into the model, so the temporary file is no longer needed.
            try { File.Delete(recortado); } catch { }
        }
        return Result.Succeeded;
    }
}
