/*
 * Backs the form that creates one project parameter. The constructor fills Categorias from the
 * keys of CriarParametroService.CategoriasMap, and picking a preset copies its name, type, group,
 * binding and categories into the form. CriarCommand checks the trimmed name, then runs
 * CriarParametroService.CriarParametro inside a transaction it opens itself, committing or rolling
 * back by the result. Status reports each outcome, and FecharCommand raises SolicitarFechamento
 * for the view to close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Vellaren.Commands;
using Vellaren.Services.Parametros;

namespace Vellaren.ViewModels
{
    /// <summary>One category the new parameter can be bound to.</summary>
    public class CategoriaItem : INotifyPropertyChanged
    {
        private bool _selecionada;

        public string Nome { get; set; } = "";
        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged.
        /// </summary>
        public bool Selecionada { get => _selecionada; set { _selecionada = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selecionada))); } }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Creates a project parameter from a preset or from the form: name, data type, group,
    /// instance or type, and the categories it is bound to.
    /// </summary>
    public class CriarParametroViewModel : INotifyPropertyChanged
    {
        private readonly Document _doc;
        private ParametroPreset _presetSelecionado;
        private string _nome = "";
        /// <summary>
        /// Type and group start at the first entry of the service's lists, which must not be empty
        /// when this class is created.
        /// </summary>
        private string _tipo = CriarParametroService.Tipos[0];
        private string _grupo = CriarParametroService.Grupos[0];
        /// <summary>
        /// New parameters are instance parameters until changed.
        /// </summary>
        private bool _instancia = true;
        private string _status = "";

        public event Action SolicitarFechamento;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns the service's own lists on each read.
        /// </summary>
        public List<ParametroPreset> Presets => CriarParametroService.Presets;
        public List<string> Tipos => CriarParametroService.Tipos;
        public List<string> Grupos => CriarParametroService.Grupos;
        public ObservableCollection<CategoriaItem> Categorias { get; } = new ObservableCollection<CategoriaItem>();

        /// <summary>Choosing a preset fills the whole form with it; the form stays editable.</summary>
        public ParametroPreset PresetSelecionado
        {
            get => _presetSelecionado;
            set
            {
                _presetSelecionado = value;
                Notify(nameof(PresetSelecionado));
                // Clearing the preset keeps whatever the form already holds.
                if (value == null) return;
                Nome = value.Nome;
                Tipo = value.Tipo;
                Grupo = value.Grupo;
                Instancia = value.Instancia;
                // Categories not named by the preset are unchecked, so the selection matches the
                // preset exactly.
                foreach (var c in Categorias) c.Selecionada = value.Categorias.Contains(c.Nome);
            }
        }

        public string Nome      { get => _nome;      set { _nome = value;      Notify(nameof(Nome)); } }
        public string Tipo      { get => _tipo;      set { _tipo = value;      Notify(nameof(Tipo)); } }
        public string Grupo     { get => _grupo;     set { _grupo = value;     Notify(nameof(Grupo)); } }
        /// <summary>
        /// DeTipo is notified too, so both radio buttons bound to this pair refresh together.
        /// </summary>
        public bool   Instancia { get => _instancia; set { _instancia = value; Notify(nameof(Instancia)); Notify(nameof(DeTipo)); } }
        /// <summary>
        /// Setting DeTipo goes through Instancia, keeping a single stored value.
        /// </summary>
        public bool   DeTipo    { get => !_instancia; set => Instancia = !value; }

        public string Status
        {
            get => _status;
            set { _status = value; Notify(nameof(Status)); Notify(nameof(TemStatus)); }
        }
        /// <summary>
        /// Derived from Status and notified by its setter.
        /// </summary>
        public bool TemStatus => !string.IsNullOrEmpty(_status);

        public ICommand CriarCommand { get; }
        public ICommand FecharCommand { get; }

        public CriarParametroViewModel(Document doc)
        {
            _doc = doc;
            foreach (var nome in CriarParametroService.CategoriasMap.Keys)
                Categorias.Add(new CategoriaItem { Nome = nome });
            CriarCommand  = new RelayCommand(_ => Criar());
            FecharCommand = new RelayCommand(_ => SolicitarFechamento?.Invoke());
        }

        private void Criar()
        {
            // A null name from the binding counts as empty; the trimmed name is what gets checked
            // and created.
            var nome = (Nome ?? "").Trim();
            if (nome.Length == 0) { Status = "Informe o nome do parâmetro."; return; }
            // Both checks run before any transaction is opened, so a failed check changes nothing
            // in the document.
            if (CriarParametroService.ParamJaExiste(_doc, nome)) { Status = $"O parâmetro \"{nome}\" já existe no projeto."; return; }

            var categorias = Categorias.Where(c => c.Selecionada).Select(c => c.Nome).ToList();

            // The service opens no transaction of its own.
            using var t = new Transaction(_doc, $"Criar parâmetro {nome}");
            t.Start();
            var (ok, msg) = CriarParametroService.CriarParametro(_doc, nome, Tipo, Grupo, categorias, Instancia);
            // RollBack undoes any part of the parameter the service created before reporting
            // failure.
            if (ok) t.Commit(); else t.RollBack();

            // The window stays open after success, so another parameter can be created.
            Status = ok ? $"Parâmetro \"{nome}\": {msg}." : $"Não foi possível criar \"{nome}\": {msg}";
        }

        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
