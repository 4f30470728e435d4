/*
 * Collects every parking element that is not a type once, at construction, with its position and
 * current Mark, and keeps Preview filled with the number each space would get. Any change to
 * prefix, digits, starting number or order re-sorts the spaces and refills Preview. Clicked ids
 * passed to AplicarOrdemManual replace the position sort until Ordem is set again. Numerar writes
 * the same numbers Preview shows into Mark inside one transaction, then refreshes the preview.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Vellaren.Commands;

namespace Vellaren.ViewModels
{
    /// <summary>One parking space in the preview: its current Mark and the one it will get.</summary>
    public class VagaItem
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Ordenadas compares this with a tolerance converted from metres by dividing by 0.3048, so
        /// positions are read in feet.
        /// </summary>
        public XYZ Posicao { get; set; } = XYZ.Zero;
        public string NumeroAtual { get; set; } = "";
        /// <summary>
        /// Overwritten on every preview refresh. It only holds what Numerar would write.
        /// </summary>
        public string NumeroNovo { get; set; } = "";
    }

    /// <summary>
    /// Numbers the parking spaces (their Mark) in an order by position or in the order the user
    /// clicks them, with a prefix and zero-fill.
    /// </summary>
    public class NumerarVagasViewModel : INotifyPropertyChanged
    {
        /// <summary>Spaces whose Y differs by less than this share a row (metres).</summary>
        private const double ToleranciaLinhaM = 1.0;

        private readonly Document _doc;
        private readonly List<VagaItem> _vagas;
        /// <summary>
        /// Null means sort by _ordem. Otherwise it holds distinct, known ids in click order, and
        /// only those spaces appear in the preview and get numbered.
        /// </summary>
        private List<ElementId>? _ordemManual;
        private string _prefixo = "";
        /// <summary>
        /// The Digitos setter keeps this at 1 or more.
        /// </summary>
        private int _digitos = 2;
        private int _numeroInicial = 1;
        private OrdemVaga _ordem = OrdemVaga.PorLinha;
        private string _status = "";

        public event Action SolicitarFechamento;
        public event PropertyChangedEventHandler PropertyChanged;

        public List<KeyValuePair<OrdemVaga, string>> Ordens { get; } = new()
        {
            new(OrdemVaga.XCrescente,   "X crescente (esquerda → direita)"),
            new(OrdemVaga.YCrescente,   "Y crescente (baixo → cima)"),
            new(OrdemVaga.YDecrescente, "Y decrescente (cima → baixo)"),
            new(OrdemVaga.PorLinha,     "Por linhas (de cima, esquerda → direita)"),
        };

        public ObservableCollection<VagaItem> Preview { get; } = new ObservableCollection<VagaItem>();

        /// <summary>
        /// Each setter refreshes the preview at once. For example, setting Digitos to 0 stores 1.
        /// </summary>
        public string Prefixo       { get => _prefixo;       set { _prefixo = value ?? "";         Notify(nameof(Prefixo));       AtualizarPreview(); } }
        public int    Digitos       { get => _digitos;       set { _digitos = Math.Max(1, value);  Notify(nameof(Digitos));       AtualizarPreview(); } }
        public int    NumeroInicial { get => _numeroInicial; set { _numeroInicial = value;         Notify(nameof(NumeroInicial)); AtualizarPreview(); } }

        /// <summary>Choosing an order by position drops a manual order.</summary>
        public OrdemVaga Ordem
        {
            get => _ordem;
            // Clearing _ordemManual before the notifications makes TextoOrdem report the position
            // order.
            set { _ordem = value; _ordemManual = null; Notify(nameof(Ordem)); Notify(nameof(TextoOrdem)); AtualizarPreview(); }
        }

        public string TextoOrdem => _ordemManual != null
            ? $"Ordem manual: {_ordemManual.Count} vaga(s) clicada(s)"
            : Ordens.First(o => o.Key == _ordem).Value;

        /// <summary>Set when the user asks to click the spaces; the command picks and reopens the window.</summary>
        public bool PrecisaPickManual { get; set; }

        public int TotalVagas => _vagas.Count;

        public string Status
        {
            get => _status;
            set { _status = value; Notify(nameof(Status)); Notify(nameof(TemStatus)); }
        }
        public bool TemStatus => !string.IsNullOrEmpty(_status);

        public ICommand NumerarCommand { get; }
        public ICommand PickManualCommand { get; }
        public ICommand FecharCommand { get; }

        public NumerarVagasViewModel(Document doc)
        {
            _doc = doc;
            // A space with no Mark parameter, or an empty one, starts with NumeroAtual as "".
            _vagas = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Parking)
                .WhereElementIsNotElementType()
                .Select(e => new VagaItem
                {
                    Id          = e.Id,
                    Posicao     = Posicao(e),
                    NumeroAtual = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "",
                })
                .ToList();

            NumerarCommand    = new RelayCommand(_ => Numerar());
            // The window only closes here. PrecisaPickManual tells the caller to run the pick and
            // then call AplicarOrdemManual.
            PickManualCommand = new RelayCommand(_ => { PrecisaPickManual = true; SolicitarFechamento?.Invoke(); });
            FecharCommand     = new RelayCommand(_ => SolicitarFechamento?.Invoke());

            // The preview is still refreshed, so it ends up empty.
            if (_vagas.Count == 0) Status = "Nenhuma vaga de estacionamento encontrada no projeto.";
            AtualizarPreview();
        }

        private static XYZ Posicao(Element e)
        {
            // Falls back to the bounding-box centre, then to the origin. Spaces with neither all
            // sort as if at (0,0,0).
            if (e.Location is LocationPoint lp) return lp.Point;
            var bb = e.get_BoundingBox(null);
            return bb != null ? (bb.Min + bb.Max) * 0.5 : XYZ.Zero;
        }

        /// <summary>The clicked order becomes the order; an empty list leaves the order as it was.</summary>
        public void AplicarOrdemManual(List<ElementId> ids)
        {
            // Drops ids not collected at construction and repeated clicks, keeping first
            // occurrences. Clicks A, B, A, then an unknown id, give A, B.
            var conhecidas = ids.Where(id => _vagas.Any(v => v.Id == id)).Distinct().ToList();
            if (conhecidas.Count == 0)
            {
                Status = "Nenhuma vaga clicada — a ordem anterior foi mantida.";
                return;
            }
            _ordemManual = conhecidas;
            Notify(nameof(TextoOrdem));
            Status = $"Ordem manual com {conhecidas.Count} vaga(s). Confira a prévia e clique em Numerar.";
            AtualizarPreview();
        }

        private List<VagaItem> Ordenadas()
        {
            if (_ordemManual != null)
                return _ordemManual.Select(id => _vagas.First(v => v.Id == id)).ToList();

            switch (_ordem)
            {
                // In each position order, ties on the main coordinate are broken by the other one.
                case OrdemVaga.XCrescente:   return _vagas.OrderBy(v => v.Posicao.X).ThenBy(v => v.Posicao.Y).ToList();
                case OrdemVaga.YCrescente:   return _vagas.OrderBy(v => v.Posicao.Y).ThenBy(v => v.Posicao.X).ToList();
                case OrdemVaga.YDecrescente: return _vagas.OrderByDescending(v => v.Posicao.Y).ThenBy(v => v.Posicao.X).ToList();
            }

            // Por linhas: from the top, a space joins the row while its Y is within the tolerance
            // of the row's first space; each row runs left to right.
            double tolerancia = ToleranciaLinhaM / 0.3048;
            var linhas = new List<List<VagaItem>>();
            foreach (var v in _vagas.OrderByDescending(v => v.Posicao.Y))
            {
                // Each space is compared with the row's first, highest space, so a slow slope
                // cannot stretch a row. With a tolerance of about 3.28 ft, Ys of 10 and 9 share a
                // row, while 6.5 (3.5 below 10) starts a new one.
                if (linhas.Count == 0 || linhas[^1][0].Posicao.Y - v.Posicao.Y > tolerancia) linhas.Add(new List<VagaItem>());
                linhas[^1].Add(v);
            }
            // Rows stay top to bottom, and each row is sorted by ascending X.
            return linhas.SelectMany(l => l.OrderBy(v => v.Posicao.X)).ToList();
        }

        /// <summary>
        /// With prefix "V", start 1, three digits and i = 4, this gives "V005". Longer numbers are
        /// not cut: 1234 with two digits stays "1234".
        /// </summary>
        private string Numero(int i) => Prefixo + (NumeroInicial + i).ToString().PadLeft(Digitos, '0');

        private void AtualizarPreview()
        {
            // VagaItem raises no change events, so the list is cleared and refilled to make the
            // view show the new NumeroNovo values.
            Preview.Clear();
            var ordenadas = Ordenadas();
            for (int i = 0; i < ordenadas.Count; i++)
            {
                ordenadas[i].NumeroNovo = Numero(i);
                Preview.Add(ordenadas[i]);
            }
        }

        /// <summary>Writes the numbers to each space's Mark in one transaction.</summary>
        private void Numerar()
        {
            // No state has changed since the last refresh, so this order matches what Preview
            // shows.
            var ordenadas = Ordenadas();
            if (ordenadas.Count == 0) { Status = "Nenhuma vaga de estacionamento encontrada no projeto."; return; }

            int ok = 0;
            using (var t = new Transaction(_doc, "Numerar vagas"))
            {
                t.Start();
                for (int i = 0; i < ordenadas.Count; i++)
                {
                    var marca = _doc.GetElement(ordenadas[i].Id)?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    // Spaces deleted since collection, or whose Mark is missing or read-only, are
                    // skipped. The index still advances, so their numbers are left as gaps.
                    if (marca == null || marca.IsReadOnly) continue;
                    marca.Set(Numero(i));
                    // Keeps the in-memory item in step with the document without reading it back.
                    ordenadas[i].NumeroAtual = Numero(i);
                    ok++;
                }
                t.Commit();
            }

            AtualizarPreview();
            // For example, with 10 spaces and 8 written, this reports 8 numbered and 2 without an
            // editable Mark.
            Status = ok == ordenadas.Count
                ? $"{ok} vaga(s) numerada(s)."
                : $"{ok} vaga(s) numerada(s); {ordenadas.Count - ok} sem o parâmetro Marca editável.";
        }

        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
