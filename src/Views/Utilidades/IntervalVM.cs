/*
 * Row model for a named range that also carries a sheet name, a status text and a Revit view id,
 * each change raising PropertyChanged for binding. Selecionado starts false, so rows begin
 * unchecked.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;
using Vellaren.Services.Utilidades;

namespace Vellaren.Views.Utilidades
{
    public class IntervalVM : INotifyPropertyChanged
    {
        private bool _selecionado;

        public IntervalNomeado Dados { get; set; }
        public string Nome    { get; set; } = "";
        public string Resumo  { get; set; } = "";
        public string Planilha { get; set; } = "";
        private string _status = "Nova";
        private ElementId _viewId;

        public string Status
        {
            get => _status;
            // CorStatus is derived from Status, so its change is announced here as well to keep
            // the bound colour in step.
            set { _status = value; OnChanged(nameof(Status)); OnChanged(nameof(CorStatus)); }
        }

        /// <summary>
        /// "Existente" gives an amber brush; any other text, including the default "Nova", gives
        /// green. A new brush is created on every read.
        /// </summary>
        public System.Windows.Media.SolidColorBrush CorStatus =>
            Status == "Existente"
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 150, 105));

        public ElementId ViewId
        {
            get => _viewId;
            set { _viewId = value; OnChanged(nameof(ViewId)); }
        }

        public bool Selecionado
        {
            get => _selecionado;
            set { _selecionado = value; OnChanged(nameof(Selecionado)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string p) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
