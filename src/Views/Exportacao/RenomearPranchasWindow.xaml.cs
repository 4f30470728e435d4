/*
 * Window shell that binds a RenomearPranchasViewModel built from the Revit document.
 */
using System.Windows;
using Autodesk.Revit.DB;
using Vellaren.ViewModels;

namespace Vellaren.Views.Exportacao
{
    public partial class RenomearPranchasWindow : Window
    {
        public RenomearPranchasWindow(Document doc)
        {
            InitializeComponent();
            var vm = new RenomearPranchasViewModel(doc);
            // The view model's close request closes this window.
            vm.SolicitarFechamento += () => Close();
            DataContext = vm;
        }
    }
}
