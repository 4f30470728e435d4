/*
 * Backs a batch-edit dialog. On construction it summarises the selection and collects the writable
 * parameter names shared by every selected element. Aplicar then writes the typed text into the
 * chosen parameter of each element inside one transaction and reports counts through Status.
 * Closing is left to whoever handles SolicitarFechamento.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Vellaren.Commands;

namespace Vellaren.ViewModels
{
    public class PreencherParametroViewModel : INotifyPropertyChanged
    {
        private readonly Document _doc;
        private readonly List<Element> _elementos;
        private ParametroItem _parametroSelecionado;
        private string _valor = "";
        private string _status = "";

        public event Action SolicitarFechamento;
        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<ParametroItem> Parametros { get; } = new ObservableCollection<ParametroItem>();
        /// <summary>
        /// Element count plus sorted, distinct category names; elements with no category appear as
        /// "Sem categoria".
        /// </summary>
        public string ResumoSelecao { get; }

        public ParametroItem ParametroSelecionado
        {
            get => _parametroSelecionado;
            set { _parametroSelecionado = value; Notify(nameof(ParametroSelecionado)); }
        }

        public string Valor
        {
            get => _valor;
            set { _valor = value; Notify(nameof(Valor)); }
        }

        public string Status
        {
            get => _status;
            set { _status = value; Notify(nameof(Status)); Notify(nameof(TemStatus)); }
        }

        public bool TemStatus => !string.IsNullOrEmpty(_status);

        public ICommand AplicarCommand { get; }
        public ICommand FecharCommand { get; }

        public PreencherParametroViewModel(Document doc, List<Element> elementos)
        {
            _doc = doc;
            _elementos = elementos;

            var categorias = elementos.Select(e => e.Category?.Name ?? "Sem categoria").Distinct().OrderBy(n => n).ToList();
            ResumoSelecao = $"{elementos.Count} elemento(s) selecionado(s) · {string.Join(", ", categorias)}";

            AplicarCommand = new RelayCommand(_ => Aplicar());
            FecharCommand = new RelayCommand(_ => SolicitarFechamento?.Invoke());

            CarregarParametros();
        }

        private void CarregarParametros()
        {
            // Stays null until the first element seeds it. Later elements only remove names, so
            // the result is the intersection by parameter name.
            Dictionary<string, ParametroItem> comuns = null;

            foreach (var el in _elementos)
            {
                var daEste = new Dictionary<string, ParametroItem>();

                foreach (Parameter param in el.Parameters)
                {
                    // Read-only parameters and those with no storage are skipped, since they
                    // cannot be set later.
                    if (param.IsReadOnly || param.StorageType == StorageType.None) continue;
                    if (string.IsNullOrWhiteSpace(param.Definition?.Name)) continue;

                    var nome = param.Definition.Name;
                    // Names repeated within one element collapse to a single entry.
                    if (!daEste.ContainsKey(nome))
                        daEste[nome] = new ParametroItem { Nome = nome, NomeInterno = nome };
                }

                if (comuns == null)
                    comuns = daEste;
                else
                {
                    // mantém só os parâmetros comuns a todos os elementos selecionados
                    foreach (var k in comuns.Keys.Except(daEste.Keys).ToList())
                        comuns.Remove(k);
                }

                // Once nothing is shared, later elements cannot add names back, so the loop stops.
                // Example: A with {Comentários, Marca} and B with {Marca} leaves only Marca.
                if (comuns.Count == 0) break;
            }

            // An empty selection leaves comuns null and yields no parameters.
            foreach (var p in (comuns ?? new Dictionary<string, ParametroItem>()).Values.OrderBy(p => p.Nome))
                Parametros.Add(p);

            // Preselects the first name in alphabetical order.
            if (Parametros.Count > 0)
                ParametroSelecionado = Parametros[0];
        }

        private void Aplicar()
        {
            if (ParametroSelecionado == null)
            {
                Status = "Selecione um parâmetro.";
                return;
            }

            int ok = 0, ignorados = 0, erros = 0;

            using (var t = new Transaction(_doc, "Preencher parâmetro em lote"))
            {
                t.Start();

                foreach (var el in _elementos)
                {
                    try
                    {
                        // Looked up again by name on each element, because the chosen item holds
                        // only the name.
                        var param = el.LookupParameter(ParametroSelecionado.NomeInterno);
                        // Missing or read-only parameters and unparseable values count as ignored.
                        // Exceptions count as errors and do not stop the loop.
                        if (param == null || param.IsReadOnly) { ignorados++; continue; }

                        if (DefinirValor(param, Valor))
                            ok++;
                        else
                            ignorados++;
                    }
                    catch { erros++; }
                }

                // Committed even when some elements failed, so every successful write is kept.
                t.Commit();
            }

            // Example: ok 3, ignorados 1, erros 0 gives "3 elemento(s) atualizado(s), 1
            // ignorado(s)."
            Status = erros == 0
                ? $"{ok} elemento(s) atualizado(s){(ignorados > 0 ? $", {ignorados} ignorado(s)." : ".")}"
                : $"{ok} atualizado(s), {ignorados} ignorado(s), {erros} erro(s).";
        }

        /// <summary>
        /// Parses the text according to the parameter's storage type. When the text does not parse,
        /// it returns false and leaves the value untouched.
        /// </summary>
        private static bool DefinirValor(Parameter param, string valor)
        {
            switch (param.StorageType)
            {
                case StorageType.String:
                    // Text is written verbatim, including an empty string.
                    param.Set(valor);
                    return true;

                case StorageType.Integer:
                    // Integers and ids are parsed with the current culture.
                    if (int.TryParse(valor, out int i))
                    {
                        param.Set(i);
                        return true;
                    }
                    return false;

                case StorageType.Double:
                    // Commas become dots before an invariant parse, so "1,5" and "1.5" both give
                    // 1.5, while "1.234,5" becomes "1.234.5" and is rejected. The number goes to
                    // Set without conversion, that is, in Revit internal units.
                    if (double.TryParse(valor.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double d))
                    {
                        param.Set(d);
                        return true;
                    }
                    return false;

                case StorageType.ElementId:
                    // The text is taken as the numeric id of the target element.
                    if (long.TryParse(valor, out long lid))
                    {
                        param.Set(new ElementId(lid));
                        return true;
                    }
                    return false;

                default:
                    return false;
            }
        }

        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
