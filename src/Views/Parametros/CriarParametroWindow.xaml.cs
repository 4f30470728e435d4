/*
 * Binds the window to a new view model over the Revit document, whose close request closes the
 * window.
 */
using System.Windows;
using Autodesk.Revit.DB;
using Vellaren.ViewModels;

namespace Vellaren.Views.Parametros;

public partial class CriarParametroWindow : Window
{
    public CriarParametroWindow(Document doc)
    {
        InitializeComponent();
        var vm = new CriarParametroViewModel(doc);
        vm.SolicitarFechamento += Close;
        DataContext = vm;
    }
}
