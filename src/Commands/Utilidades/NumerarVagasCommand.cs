/*
 * Runs a Pro-only numbering tool that alternates between a WPF window and picking in Revit. The
 * shared NumerarVagasViewModel carries state across rounds. When the window closes with
 * PrecisaPickManual set, the command runs a pick loop in the model, passes the picked ids to
 * AplicarOrdemManual, clears the flag and reopens the window. The loop ends when a window closes
 * without the flag.
 */
using Vellaren.ViewModels;
using Vellaren.Views.Shared;
using Vellaren.Views.Utilidades;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Vellaren.Commands.Utilidades;

[Transaction(TransactionMode.Manual)]
public class NumerarVagasCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var licenca = LoginWindow.ObterLicenca();
        if (licenca is null) return Result.Cancelled;
        if (!licenca.EhPro)
        {
            UpgradeDialog.Mostrar("Numeração de Vagas",
                "Numera automaticamente as vagas de estacionamento por posição, com prefixo e zero-fill configuráveis.");
            return Result.Cancelled;
        }

        var uidoc = commandData.Application.ActiveUIDocument;
        var vm    = new NumerarVagasViewModel(uidoc.Document);

        // Modo manual: faz os picks no Revit e volta para a janela via WPF
        while (true)
        {
            new NumerarVagasWindow(vm).ShowDialog();

            if (!vm.PrecisaPickManual) break;

            var manualIds = FazerPickManual(uidoc);
            vm.AplicarOrdemManual(manualIds);
            // Resetting the flag here is what lets the loop end. If it stayed true, every later
            // close of the window would start another pick round.
            vm.PrecisaPickManual = false;
        }

        return Result.Succeeded;
    }

    private static List<ElementId> FazerPickManual(UIDocument uidoc)
    {
        var ids    = new List<ElementId>();
        var filter = new VagaSelectionFilter();
        try
        {
            while (true)
            {
                // Picking repeats until ESC, and the prompt counts from the next position: after
                // two picks it asks for #3. Nothing stops the same element from being picked
                // twice, and it then appears twice in the list.
                int n   = ids.Count + 1;
                var ref_ = uidoc.Selection.PickObject(
                    ObjectType.Element, filter,
                    $"Clique na vaga #{n}  ·  ESC para terminar");
                ids.Add(ref_.ElementId);
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* ESC encerra */ }
        return ids;
    }
}

internal class VagaSelectionFilter : ISelectionFilter
{
    private const long CatParkingId = -2001180L;

    /// <summary>
    /// Only elements whose category id equals CatParkingId can be picked. Elements with no category
    /// are rejected through the null-conditional.
    /// </summary>
    public bool AllowElement(Element elem)
        => elem.Category?.Id.Value == CatParkingId;

    public bool AllowReference(Reference reference, XYZ position) => false;
}
