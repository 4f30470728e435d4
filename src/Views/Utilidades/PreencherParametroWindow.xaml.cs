/*
 * Binds the window to a view model built from the document and the given elements, and closes the
 * window when the view model asks.
 */
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Vellaren.ViewModels;

namespace Vellaren.Views.Utilidades;

public partial class PreencherParametroWindow : Window
{
    public PreencherParametroWindow(Document doc, List<Element> elementos)
    {
        InitializeComponent();
        var vm = new PreencherParametroViewModel(doc, elementos);
        vm.SolicitarFechamento += Close;
        DataContext = vm;
    }
}
