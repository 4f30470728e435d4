/*
 * Drives a sheet-renaming dialog. Every sheet in the document becomes a PranchaItem, and each
 * change of mode or text recomputes the preview name of all items. Renomear writes the previews of
 * the selected items in one transaction, then clears the active mode's inputs so the previews fall
 * back to the current names.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Vellaren.Commands;

namespace Vellaren.ViewModels
{
    /// <summary>
    /// One sheet row: NomeAtual is the base for previews and NomeNovo is the name that will be
    /// written.
    /// </summary>
    public class PranchaItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public ElementId RevitId { get; set; } = ElementId.InvalidElementId;
        public string Numero { get; set; } = "";
        public string NomeAtual { get; set; } = "";

        /// <summary>
        /// Sheets start selected, so a rename applies to all of them unless the user clears some.
        /// </summary>
        private bool _selecionada = true;
        private string _nomeNovo = "";

        public bool Selecionada { get => _selecionada; set { _selecionada = value; Notify(nameof(Selecionada)); } }
        public string NomeNovo  { get => _nomeNovo;   set { _nomeNovo = value;   Notify(nameof(NomeNovo));   } }
    }

    public class RenomearPranchasViewModel : INotifyPropertyChanged
    {
        private readonly Document _doc;

        private bool _modoPrefixoSufixo = true;
        private string _prefixo = "";
        private string _sufixo = "";
        private string _buscar = "";
        private string _substituir = "";
        private string _status = "";

        public event Action SolicitarFechamento;
        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<PranchaItem> Pranchas { get; } = new ObservableCollection<PranchaItem>();

        public bool ModoPrefixoSufixo
        {
            get => _modoPrefixoSufixo;
            // Both mode properties share one field, and either setter notifies both so paired
            // option controls stay in sync.
            set { _modoPrefixoSufixo = value; Notify(nameof(ModoPrefixoSufixo)); Notify(nameof(ModoBuscarSubstituir)); AtualizarPreview(); }
        }
        public bool ModoBuscarSubstituir
        {
            get => !_modoPrefixoSufixo;
            set { _modoPrefixoSufixo = !value; Notify(nameof(ModoPrefixoSufixo)); Notify(nameof(ModoBuscarSubstituir)); AtualizarPreview(); }
        }

        public string Prefixo    { get => _prefixo;    set { _prefixo    = value; Notify(nameof(Prefixo));    AtualizarPreview(); } }
        public string Sufixo     { get => _sufixo;     set { _sufixo     = value; Notify(nameof(Sufixo));     AtualizarPreview(); } }
        public string Buscar     { get => _buscar;     set { _buscar     = value; Notify(nameof(Buscar));     AtualizarPreview(); } }
        public string Substituir { get => _substituir; set { _substituir = value; Notify(nameof(Substituir)); AtualizarPreview(); } }

        public string Status
        {
            get => _status;
            set { _status = value; Notify(nameof(Status)); Notify(nameof(TemStatus)); }
        }
        public bool TemStatus => !string.IsNullOrEmpty(_status);

        /// <summary>
        /// Recounted on every read; the item change handlers raise its notification.
        /// </summary>
        public int QtdSelecionadas => Pranchas.Count(p => p.Selecionada);
        public string TextoRenomear => $"Renomear {QtdSelecionadas} prancha(s)";

        public ICommand SelecionarTodasCommand { get; }
        public ICommand LimparSelecaoCommand { get; }
        public ICommand RenomearCommand { get; }
        public ICommand FecharCommand { get; }

        public RenomearPranchasViewModel(Document doc)
        {
            _doc = doc;
            SelecionarTodasCommand = new RelayCommand(_ => SetTodasSelecionadas(true));
            LimparSelecaoCommand   = new RelayCommand(_ => SetTodasSelecionadas(false));
            RenomearCommand        = new RelayCommand(_ => Renomear());
            FecharCommand          = new RelayCommand(_ => SolicitarFechamento?.Invoke());
            CarregarPranchas();
        }

        private void CarregarPranchas()
        {
            // Sorted by sheet number as text, so "A10" comes before "A2".
            var sheets = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .OrderBy(s => s.SheetNumber)
                .ToList();

            foreach (var sheet in sheets)
            {
                var item = new PranchaItem
                {
                    RevitId    = sheet.Id,
                    Numero     = sheet.SheetNumber,
                    NomeAtual  = sheet.Name,
                    NomeNovo   = sheet.Name
                };
                // Any change on an item, including preview updates, refreshes the count and the
                // button text.
                item.PropertyChanged += (_, _) => { Notify(nameof(QtdSelecionadas)); Notify(nameof(TextoRenomear)); };
                Pranchas.Add(item);
            }
        }

        private void AtualizarPreview()
        {
            // Unselected sheets are previewed too; only Renomear looks at the selection.
            foreach (var p in Pranchas)
                p.NomeNovo = CalcularNomeNovo(p.NomeAtual);
        }

        private string CalcularNomeNovo(string nomeAtual)
        {
            // Example: Prefixo "X-" and Sufixo "-R1" turn "Planta" into "X-Planta-R1".
            if (ModoPrefixoSufixo)
                return Prefixo + nomeAtual + Sufixo;
            // An empty search leaves the name unchanged.
            if (string.IsNullOrEmpty(Buscar)) return nomeAtual;
            // The search text is escaped and dollar signs in the replacement are doubled, so both
            // are taken literally. Matching ignores case and replaces every occurrence: "Planta
            // Baixa" with Buscar "planta" and Substituir "Corte" gives "Corte Baixa".
            return Regex.Replace(nomeAtual, Regex.Escape(Buscar), Substituir.Replace("$", "$$"), RegexOptions.IgnoreCase);
        }

        private void Renomear()
        {
            var selecionadas = Pranchas.Where(p => p.Selecionada).ToList();
            if (selecionadas.Count == 0) { Status = "Nenhuma prancha selecionada."; return; }

            int ok = 0, erros = 0;

            using (var t = new Transaction(_doc, "Renomear pranchas"))
            {
                t.Start();
                foreach (var item in selecionadas)
                {
                    try
                    {
                        // Sheets no longer in the document, blank previews and unchanged names are
                        // skipped and count neither as renamed nor as errors.
                        if (_doc.GetElement(item.RevitId) is not ViewSheet sheet) continue;
                        var novoNome = item.NomeNovo;
                        if (string.IsNullOrWhiteSpace(novoNome) || novoNome == item.NomeAtual) continue;
                        sheet.Name = novoNome;
                        // NomeAtual is updated so the next preview builds on the new name.
                        item.NomeAtual = novoNome;
                        ok++;
                    }
                    catch { erros++; }
                }
                // Committed even after errors, so every successful rename is kept.
                t.Commit();
            }

            // Clearing the inputs reruns the preview through each setter; only the active mode's
            // fields are reset.
            if (ModoPrefixoSufixo) { Prefixo = ""; Sufixo = ""; }
            else { Buscar = ""; Substituir = ""; }

            AtualizarPreview();
            Status = erros == 0 ? $"{ok} prancha(s) renomeada(s) com sucesso." : $"{ok} renomeada(s), {erros} erro(s).";
        }

        private void SetTodasSelecionadas(bool valor)
        {
            // Each item setter already triggers the count refresh; the calls below also cover an
            // empty list.
            foreach (var p in Pranchas) p.Selecionada = valor;
            Notify(nameof(QtdSelecionadas));
            Notify(nameof(TextoRenomear));
        }

        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
