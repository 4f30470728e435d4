/*
 * Binds the window to a view model supplied by the caller and closes the window when that view
 * model requests it.
 */
using System.Windows;
using Vellaren.ViewModels;

namespace Vellaren.Views.Utilidades;

public partial class NumerarVagasWindow : Window
{
    public NumerarVagasWindow(NumerarVagasViewModel vm)
    {
        InitializeComponent();
        vm.SolicitarFechamento += Close;
        DataContext = vm;
    }
}
