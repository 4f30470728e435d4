/*
 * Lists the door and window types collected from a Revit document in a grid grouped by kind, and
 * lets the user edit each row's code, frame, description, family, material, hidden flag and name.
 * Each EsquadriaRow wraps one TipoEsquadria and keeps its own editable copies of those fields, so
 * grid edits stay in the rows until SincronizarRows writes them back onto the matching types.
 * Applying changes and zooming to an instance go through the shared EsquadriasEventHandler: the
 * window fills the handler's fields, then raises the ExternalEvent so Revit runs the handler
 * afterwards rather than inside the click. Recarregar rebuilds both the type list and the rows, so
 * any edits not yet synced are dropped.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Vellaren.Commands.Esquadrias;
using Vellaren.Services.Esquadrias;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Vellaren.Views.Esquadrias
{
    /// <summary>
    /// Row model for the grid: the constructor copies the editable values of a TipoEsquadria, and
    /// each setter raises PropertyChanged. The wrapped Tipo itself is left unchanged until the
    /// window's SincronizarRows copies these values back.
    /// </summary>
    public class EsquadriaRow : INotifyPropertyChanged
    {
        private string _codigoNovo;
        private string _caixilho;
        private string _descricao;
        private string _familia;
        private string _nomeAtual;
        private MaterialEsquadria _material;
        private bool _ocultar;

        public TipoEsquadria Tipo { get; }

        public EsquadriaRow(TipoEsquadria t)
        {
            Tipo         = t;
            _codigoNovo  = t.CodigoNovo;
            _caixilho    = t.Caixilho;
            _descricao   = t.Descricao;
            _familia     = t.Familia;
            _nomeAtual   = t.NomeAtual;
            _material    = t.Material;
            _ocultar     = t.Ocultar;
        }

        /// <summary>
        /// Enumerates every declared MaterialEsquadria value, in the order Enum.GetValues returns
        /// them, which is sorted by underlying value.
        /// </summary>
        public static IEnumerable<MaterialEsquadria> MateriaisDisponiveis
            => System.Enum.GetValues(typeof(MaterialEsquadria)).Cast<MaterialEsquadria>();

        /// <summary>
        /// True only when the type has at least one instance id. BtnLocalizar_Click checks it
        /// before taking the first id, so First() never runs on an empty list.
        /// </summary>
        public bool PodeLocalizar => Tipo.InstanciaIds.Count > 0;

        /// <summary>
        /// Grouping key for the grid view. Door categories map to "PORTAS", window categories to
        /// "JANELAS" and Catraca to its own group. Any category not listed here falls into
        /// "ESPECIAIS". The value is computed and raises no change notification, so a row changes
        /// group only when the view is rebuilt.
        /// </summary>
        public string GrupoLabel
        {
            get
            {
                switch (Tipo.Categoria)
                {
                    case CategoriaEsquadria.PortaAbrir1F:
                    case CategoriaEsquadria.PortaAbrir2F:
                    case CategoriaEsquadria.PortaCorrer:
                    case CategoriaEsquadria.PortaBasculante:
                    case CategoriaEsquadria.PortaSanfonada:
                    case CategoriaEsquadria.PortaPivotante:
                    case CategoriaEsquadria.PortaEspecial:
                    case CategoriaEsquadria.PortaDivisoria:
                    case CategoriaEsquadria.PortaEnrolar:
                        return "PORTAS";
                    case CategoriaEsquadria.JanelaAbrir:
                    case CategoriaEsquadria.JanelaCorrer:
                    case CategoriaEsquadria.JanelaBasculante:
                    case CategoriaEsquadria.JanelaFix:
                    case CategoriaEsquadria.JanelaMaxim:
                    case CategoriaEsquadria.JanelaGuilhotina:
                    case CategoriaEsquadria.JanelaVeneziana:
                    case CategoriaEsquadria.JanelaEspecial:
                        return "JANELAS";
                    case CategoriaEsquadria.Catraca:
                        return "CONTROLE DE ACESSO";
                    default:
                        return "ESPECIAIS";
                }
            }
        }

        /// <summary>
        /// Display text for the category; any category not listed shows as "Outro".
        /// </summary>
        public string CategoriaLabel
        {
            get
            {
                switch (Tipo.Categoria)
                {
                    case CategoriaEsquadria.PortaAbrir1F:    return "Porta 1 Folha";
                    case CategoriaEsquadria.PortaAbrir2F:    return "Porta 2 Folhas";
                    case CategoriaEsquadria.PortaCorrer:     return "Porta Correr";
                    case CategoriaEsquadria.PortaSanfonada:  return "Porta Sanfonada";
                    case CategoriaEsquadria.PortaBasculante: return "Porta Basculante";
                    case CategoriaEsquadria.PortaPivotante:  return "Porta Pivotante";
                    case CategoriaEsquadria.PortaDivisoria:  return "Porta Divisória";
                    case CategoriaEsquadria.PortaEnrolar:    return "Porta de Enrolar";
                    case CategoriaEsquadria.PortaEspecial:   return "Porta Especial";
                    case CategoriaEsquadria.JanelaAbrir:     return "Janela Abrir";
                    case CategoriaEsquadria.JanelaCorrer:    return "Janela Correr";
                    case CategoriaEsquadria.JanelaBasculante:return "Janela Basculante";
                    case CategoriaEsquadria.JanelaMaxim:     return "Janela Maxim-ar";
                    case CategoriaEsquadria.JanelaGuilhotina:return "Janela Guilhotina";
                    case CategoriaEsquadria.JanelaVeneziana: return "Janela Veneziana";
                    case CategoriaEsquadria.JanelaFix:       return "Janela Fixa";
                    case CategoriaEsquadria.JanelaEspecial:  return "Janela Especial";
                    case CategoriaEsquadria.Catraca:         return "Catraca";
                    default:                                  return "Outro";
                }
            }
        }

        /// <summary>
        /// The edited name lives only in the row, while Tipo.NomeAtual keeps the name that was
        /// collected. SincronizarRows compares the two to decide whether a rename is needed.
        /// </summary>
        public string NomeAtual
        {
            get => _nomeAtual;
            set { _nomeAtual = value; NotifyChanged(nameof(NomeAtual)); }
        }
        /// <summary>
        /// These read-through properties come straight from Tipo and raise no notifications. A
        /// change made to Tipo after the row exists only shows once the grid redraws.
        /// </summary>
        public int Folhas      => Tipo.Folhas;
        public string MarcaTipo => Tipo.MarcaTipo;
        public string CodigoAtual => Tipo.CodigoAtual;
        public string Origem   => Tipo.Origem;
        /// <summary>
        /// Zero or negative dimensions show as a dash. Positive ones are formatted with two
        /// decimals in the current culture, so 0.8 becomes "0.80", or "0,80" under a comma-decimal
        /// culture.
        /// </summary>
        public string LarguraStr  => Tipo.Largura  > 0 ? Tipo.Largura.ToString("0.00")  : "—";
        public string AlturaStr   => Tipo.Altura   > 0 ? Tipo.Altura.ToString("0.00")   : "—";
        public string PeitorilStr => Tipo.Peitoril > 0 ? Tipo.Peitoril.ToString("0.00") : "—";

        public bool Ocultar
        {
            get => _ocultar;
            // RowOpacity is derived from _ocultar, so it is notified as well, letting the grid
            // fade the row as soon as the flag changes.
            set { _ocultar = value; NotifyChanged(nameof(Ocultar)); NotifyChanged(nameof(RowOpacity)); }
        }
        /// <summary>
        /// Hidden rows are drawn at 35% opacity and stay in the grid.
        /// </summary>
        public double RowOpacity => _ocultar ? 0.35 : 1.0;

        public MaterialEsquadria Material
        {
            get => _material;
            set { _material = value; NotifyChanged(nameof(Material)); }
        }

        public string Familia
        {
            get => _familia;
            set { _familia = value; NotifyChanged(nameof(Familia)); }
        }

        public string CodigoNovo
        {
            get => _codigoNovo;
            set { _codigoNovo = value; NotifyChanged(nameof(CodigoNovo)); }
        }

        public string Caixilho
        {
            get => _caixilho;
            set { _caixilho = value; NotifyChanged(nameof(Caixilho)); }
        }

        public string Descricao
        {
            get => _descricao;
            set { _descricao = value; NotifyChanged(nameof(Descricao)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyChanged(string p)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    public partial class EsquadriasWindow : Window
    {
        private readonly Document     _doc;
        private readonly ExternalEvent _externalEvent;
        private readonly EsquadriasEventHandler _handler;

        /// <summary>
        /// Recarregar replaces these two fields together. Each row wraps one of the same
        /// TipoEsquadria instances held in _tipos, which is what the lookups in SincronizarRows and
        /// BtnAutoNumerar_Click rely on.
        /// </summary>
        private List<TipoEsquadria>  _tipos  = new List<TipoEsquadria>();
        private ObservableCollection<EsquadriaRow> _rows = new ObservableCollection<EsquadriaRow>();

        public EsquadriasWindow(
            Document doc,
            ExternalEvent externalEvent,
            EsquadriasEventHandler handler)
        {
            _doc           = doc;
            _externalEvent = externalEvent;
            _handler       = handler;
            InitializeComponent();
            // Collection runs once the window has loaded.
            Loaded += (_, _) => Recarregar();
        }

        private void Recarregar()
        {
            TxtStatus.Text = "Coletando esquadrias...";
            // The list is ordered before the rows are built, so the grid shows rows in that order
            // within each group.
            _tipos = EsquadriasService.Ordenar(EsquadriasService.ColetarTipos(_doc));
            _rows  = new ObservableCollection<EsquadriaRow>(_tipos.Select(t => new EsquadriaRow(t)));
            var cvs = new CollectionViewSource { Source = _rows };
            cvs.GroupDescriptions.Add(new PropertyGroupDescription(nameof(EsquadriaRow.GrupoLabel)));
            GridEsquadrias.ItemsSource = cvs.View;
            // Types with PodeRenomear false are counted as linked and read-only. For example, 40
            // types with 6 from links show "40 tipo(s) — 6 em vínculos (somente leitura)".
            TxtStatus.Text = $"{_tipos.Count} tipo(s) — {_tipos.Count(t => !t.PodeRenomear)} em vínculos (somente leitura)";
        }

        /// <summary>
        /// A blank or whitespace-only box gives the fallback; otherwise the trimmed text is used,
        /// so " PM2 " gives "PM2".
        /// </summary>
        private static string Pref(TextBox tb, string fallback)
            => string.IsNullOrWhiteSpace(tb.Text) ? fallback : tb.Text.Trim();

        /// <summary>
        /// Reads the current prefix for every category from its text box, using the built-in
        /// default wherever a box is left empty.
        /// </summary>
        private PrefixoConfig ObterConfig() => new PrefixoConfig
        {
            PortaMadeira       = Pref(TxtPrefPM,  "PM"),
            PortaAluminio      = Pref(TxtPrefPA,  "PA"),
            PortaVidro         = Pref(TxtPrefPV,  "PV"),
            PortaCortaFogo     = Pref(TxtPrefPCF, "CF"),
            PortaOutroMat      = Pref(TxtPrefPOut,"P"),
            PortaCorrer        = Pref(TxtPrefPC,  "PC"),
            PortaSanfonada     = Pref(TxtPrefPS,  "PS"),
            PortaBasculante    = Pref(TxtPrefPB,  "PB"),
            PortaPivotante     = Pref(TxtPrefPP,  "PP"),
            PortaDivisoria     = Pref(TxtPrefPD,  "PD"),
            PortaEnrolar       = Pref(TxtPrefPEnr,"PE"),
            PortaEspecial      = Pref(TxtPrefPX,  "PX"),
            JanelaAbrir        = Pref(TxtPrefJ,   "J"),
            JanelaCorrer       = Pref(TxtPrefJC,  "JC"),
            JanelaBasculante   = Pref(TxtPrefJB,  "JB"),
            JanelaMaxim        = Pref(TxtPrefJM,  "JM"),
            JanelaGuilhotina   = Pref(TxtPrefJG,  "JG"),
            JanelaVeneziana    = Pref(TxtPrefJV,  "JV"),
            JanelaFix          = Pref(TxtPrefJF,  "JF"),
            JanelaEspecial     = Pref(TxtPrefJE,  "JE"),
            Catraca            = Pref(TxtPrefCA,  "CA"),
        };

        /// <summary>
        /// Numbers the types in memory only, without touching the model. Each row then copies its
        /// Tipo's new code. n counts every row whose Tipo is found in _tipos, not only the rows
        /// whose code changed.
        /// </summary>
        private void BtnAutoNumerar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Pushes the grid's current values into the types first, so AutoNumerar sees
                // hand-typed codes, materials and hidden flags rather than the values collected at
                // load.
                SincronizarRows();
                EsquadriasService.AutoNumerar(_tipos, ObterConfig());
                int n = 0;
                foreach (var row in _rows)
                {
                    var t = _tipos.FirstOrDefault(x => x == row.Tipo);
                    if (t != null) { row.CodigoNovo = t.CodigoNovo; n++; }
                }
                ((CollectionView)GridEsquadrias.Items).Refresh();
                TxtStatus.Text = $"Auto-numeração concluída — {n} itens numerados.";
            }
            catch (System.Exception ex)
            {
                // On failure only the exception message is shown. Codes already copied into rows
                // before the error stay in place.
                MessageBox.Show("Erro na numeração:\n" + ex.Message, "Vellaren",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnRecarregar_Click(object sender, RoutedEventArgs e) => Recarregar();
        private void BtnCancelar_Click(object sender, RoutedEventArgs e)   => Close();

        /// <summary>
        /// Syncs the rows, then hands the whole type list to the handler. An empty schedule name
        /// becomes "ARQ".
        /// </summary>
        private void BtnAplicar_Click(object sender, RoutedEventArgs e)
        {
            SincronizarRows();

            var nomeBase = TxtNomeSchedule.Text.Trim();
            if (string.IsNullOrEmpty(nomeBase)) nomeBase = "ARQ";

            // Every handler field is set before Raise, because the handler reads them only when
            // Revit later runs it.
            _handler.AcaoAtual     = EsquadriasEventHandler.Acao.Aplicar;
            _handler.Tipos         = _tipos;
            _handler.CriarSchedule = ChkCriarSchedule.IsChecked == true;
            _handler.NomeBase      = nomeBase;
            _handler.OnConcluido   = (sucesso, msg) =>
            {
                // The completion callback updates WPF controls, so Dispatcher.Invoke runs it on
                // the window's thread.
                Dispatcher.Invoke(() =>
                {
                    // No dialog appears for an empty message. A message containing "Erro" gets the
                    // error icon, and any other message gets the information icon.
                    if (!string.IsNullOrEmpty(msg))
                        MessageBox.Show(msg, "Vellaren — Quadro de Aberturas",
                            MessageBoxButton.OK,
                            msg.Contains("Erro") ? MessageBoxImage.Error : MessageBoxImage.Information);
                    TxtStatus.Text = sucesso ? "Códigos aplicados com sucesso." : "Erro ao aplicar.";
                });
            };
            _externalEvent.Raise();
            // This status is set right after Raise. The completion callback replaces it with the
            // final result.
            TxtStatus.Text = "Aplicando códigos...";
        }
        
/// <summary>
/// The button's DataContext is the row it sits in. The view zooms to the first instance of that
/// type only.
/// </summary>
private void BtnLocalizar_Click(object sender, RoutedEventArgs e)
{
    if ((sender as FrameworkElement)?.DataContext is not EsquadriaRow row) return;
    if (!row.PodeLocalizar) return;
    _handler.AcaoAtual  = EsquadriasEventHandler.Acao.Zoom;
    _handler.IdParaZoom = row.Tipo.InstanciaIds.First();
    // Clearing the callback stops one left over from an earlier Aplicar from showing a message
    // after the zoom.
    _handler.OnConcluido = null;
    _externalEvent.Raise();
}
/// <summary>
/// Copies each row's edits onto its TipoEsquadria. It must run before numbering or applying, since
/// both of those read only the types.
/// </summary>
private void SincronizarRows()
        {
            foreach (var row in _rows)
            {
                var t = _tipos.FirstOrDefault(x => x == row.Tipo);
                if (t != null)
                {
                    t.CodigoNovo = row.CodigoNovo;
                    t.Caixilho   = row.Caixilho;
                    t.Descricao  = row.Descricao;
                    t.Familia    = row.Familia;
                    t.Material   = row.Material;
                    t.Ocultar    = row.Ocultar;
                    // Sinaliza renomeação de tipo apenas se o nome realmente mudou
                    t.NomeNovo   = row.NomeAtual != t.NomeAtual ? row.NomeAtual : null;
                }
            }
        }

        /// <summary>
        /// Duplication only records the requested name on the type; the copy is made in the model
        /// when Aplicar runs. Asking again replaces the earlier name, and cancelling or leaving the
        /// name blank changes nothing.
        /// </summary>
        private void BtnDuplicar_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not EsquadriaRow row) return;
            if (!row.Tipo.PodeRenomear)
            {
                MessageBox.Show(
                    "Não é possível duplicar tipos de arquivos vinculados.",
                    "Vellaren", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // For a type named "P1" the suggested name is "P1 (cópia)".
            var sugestao = row.NomeAtual + " (cópia)";
            var nome = MostrarInputDialog("Duplicar tipo", "Novo nome para o tipo:", sugestao);
            if (string.IsNullOrWhiteSpace(nome)) return;
            row.Tipo.NomeDuplicacao = nome;
            MessageBox.Show(
                $"Duplicação de '{row.NomeAtual}' agendada.\n" +
                $"Será criada como '{nome}' ao clicar em Aplicar Códigos.",
                "Vellaren", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Builds a small modal prompt in code. It returns the trimmed text when OK is pressed and
        /// null when the window is closed any other way.
        /// </summary>
        private static string MostrarInputDialog(string titulo, string prompt, string valorInicial)
        {
            var win = new Window
            {
                Title             = titulo,
                Width             = 420,
                Height            = 140,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode        = ResizeMode.NoResize,
                Background        = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(15, 23, 42))
            };
            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(16) };
            var lbl = new System.Windows.Controls.Label { Content = prompt,
                Foreground = System.Windows.Media.Brushes.LightGray };
            var txt = new System.Windows.Controls.TextBox
            {
                Text   = valorInicial,
                Margin = new System.Windows.Thickness(0, 6, 0, 10),
                Padding = new System.Windows.Thickness(6, 4, 6, 4)
            };
            var btn = new System.Windows.Controls.Button
            {
                Content = "OK", Width = 80,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                IsDefault = true
            };
            // Setting DialogResult closes the dialog and makes ShowDialog return true. Because
            // IsDefault is set, pressing Enter does the same.
            btn.Click += (_, _) => { win.DialogResult = true; };

            panel.Children.Add(lbl);
            panel.Children.Add(txt);
            panel.Children.Add(btn);
            win.Content = panel;
            // Focusing the box and selecting its text means typing replaces the suggested name
            // outright.
            txt.Focus();
            txt.SelectAll();

            return win.ShowDialog() == true ? txt.Text.Trim() : null;
        }
    }
}
