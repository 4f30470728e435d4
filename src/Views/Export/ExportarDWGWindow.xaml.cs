/*
 * Window shell that builds the export view model from the Revit document and optional licence,
 * then binds it as DataContext.
 */
using System.Windows;
using Vellaren.ViewModels;

namespace Vellaren.Views.Export
{
    public partial class ExportarDWGWindow : Window
    {
        public ExportarDWGWindow(Autodesk.Revit.DB.Document doc,
                                 Vellaren.Models.LicencaInfo licenca = null)
        {
            InitializeComponent();
            var vm = new ExportarViewModel(doc, licenca);
            // Lets the view model close this window when it raises its close request.
            vm.SolicitarFechamento += () => Close();
            DataContext = vm;
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
