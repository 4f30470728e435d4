/*
 * Holds one group of AlvoMesh targets with its category, type name and count. Only Selecionado
 * raises PropertyChanged, so a bound view sees selection changes but not edits to the other
 * properties.
 */
using Vellaren.Services.Utilidades;
using System.Collections.Generic;
using System.ComponentModel;

namespace Vellaren.Views.Utilidades
{
    public class GrupoMeshItem : INotifyPropertyChanged
    {
        public string Categoria { get; set; } = "";
        public string TipoNome  { get; set; } = "";
        public int    Quantidade { get; set; }
        public List<AlvoMesh> Alvos { get; set; } = new();

        private bool _selecionado;
        public bool Selecionado
        {
            get => _selecionado;
            set
            {
                // The event fires on every assignment, even when the new value equals the old one.
                _selecionado = value;
                OnChanged(nameof(Selecionado));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
