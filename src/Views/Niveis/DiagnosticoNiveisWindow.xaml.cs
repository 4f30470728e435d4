/*
 * This is the code-behind for a Revit window that checks and then applies a change to a level's
 * height, with heights entered and shown in metres. On load it fills a level picker from
 * DiagnosticoNiveisService. Any edit to the level or height clears the previous analysis and
 * disables the apply button. Analisar runs the diagnostic service and turns each finding into an
 * ItemDiagnosticoVM row with risk-based brushes. Alterar asks for confirmation, runs
 * AlterarNivelService and records the change through PendenciaNivelService on success. It then
 * re-analyses and shows the outcome panel.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Vellaren.Services.Niveis;
using Color = System.Windows.Media.Color;

namespace Vellaren.Views.Niveis
{
    /// <summary>
    /// Modelo de linha para exibição principal da ListView de diagnóstico.
    /// Mostra categoria, descrição resumida, quantidade e risco com cor.
    /// </summary>
    public class ItemDiagnosticoVM
    {
        public string Categoria { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string Detalhe { get; set; } = "";
        public int Quantidade { get; set; }
        public RiscoNivel Risco { get; set; }

        /// <summary>
        /// Each risk level maps to its own brush, and any other value gets a neutral fallback. A
        /// new brush is built on every read rather than cached.
        /// </summary>
        public SolidColorBrush CorRisco => Risco switch
        {
            RiscoNivel.Alto => new SolidColorBrush(Color.FromRgb(220, 38, 38)),
            RiscoNivel.Medio => new SolidColorBrush(Color.FromRgb(217, 119, 6)),
            RiscoNivel.Baixo => new SolidColorBrush(Color.FromRgb(5, 150, 105)),
            _ => new SolidColorBrush(Color.FromRgb(75, 85, 99)),
        };

        /// <summary>
        /// This is the background brush for the category badge, using the same risk-to-colour
        /// mapping as CorRisco.
        /// </summary>
        public SolidColorBrush CorFundoCategoria => Risco switch
        {
            RiscoNivel.Alto => new SolidColorBrush(Color.FromRgb(69, 12, 12)),
            RiscoNivel.Medio => new SolidColorBrush(Color.FromRgb(69, 37, 2)),
            RiscoNivel.Baixo => new SolidColorBrush(Color.FromRgb(2, 44, 34)),
            _ => new SolidColorBrush(Color.FromRgb(30, 41, 59)),
        };

        /// <summary>
        /// This is the badge text brush, chosen per risk so it stays readable on the matching
        /// CorFundoCategoria background.
        /// </summary>
        public SolidColorBrush CorTextoCategoria => Risco switch
        {
            RiscoNivel.Alto => new SolidColorBrush(Color.FromRgb(252, 165, 165)),
            RiscoNivel.Medio => new SolidColorBrush(Color.FromRgb(252, 211, 107)),
            RiscoNivel.Baixo => new SolidColorBrush(Color.FromRgb(110, 231, 183)),
            _ => new SolidColorBrush(Color.FromRgb(148, 163, 184)),
        };

        /// <summary>
        /// The quantity is hidden when it is zero or negative, so findings without a count show no
        /// number.
        /// </summary>
        public Visibility VisibQtd => Quantidade > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public partial class DiagnosticoNiveisWindow : Window
    {
        /// <summary>
        /// The Revit document is captured once and passed to every service call the window makes.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// This holds the latest analysis result. It is reset to null whenever the level or the
        /// typed height changes, so a stale analysis is never paired with new input.
        /// </summary>
        private ResultadoDiagnostico? _ultimoDiagnostico;
        /// <summary>
        /// The list view is bound to this collection once, in OnLoaded. Later analyses clear and
        /// refill it rather than replacing it, so the binding stays valid.
        /// </summary>
        private ObservableCollection<ItemDiagnosticoVM> _itens
            = new ObservableCollection<ItemDiagnosticoVM>();

        public DiagnosticoNiveisWindow(Document doc)
        {
            _doc = doc;
            InitializeComponent();
            // Data is loaded in Loaded rather than in the constructor, so the named controls exist
            // before they are filled.
            Loaded += OnLoaded;
        }

        // ── Inicialização ─────────────────────────────────────────────

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var todos = DiagnosticoNiveisService.ColetarNiveis(_doc);
            CmbNivel.ItemsSource   = todos;
            // Selecting index 0 raises SelectionChanged, which fills both height boxes. An empty
            // document leaves the picker unselected and Analisar disabled.
            CmbNivel.SelectedIndex = todos.Count > 0 ? 0 : -1;
            ListaItens.ItemsSource = _itens;
        }

        // ── Eventos de entrada ────────────────────────────────────────

        private void CmbNivel_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            if (CmbNivel.SelectedItem is Level lvl)
            {
                // Level.Elevation is in Revit's internal feet, so multiplying by 0.3048 gives
                // metres; for example, 9.8425 ft becomes 3.000 m.
                var cota = lvl.Elevation * 0.3048;
                TxtCotaAtual.Text = cota.ToString("F3",
                    CultureInfo.InvariantCulture);
                // The new height starts equal to the current one, so an untouched analysis has a
                // zero delta and Alterar stays off.
                TxtNovaCota.Text  = cota.ToString("F3",
                    CultureInfo.InvariantCulture);
            }
            // Changing the level invalidates any earlier analysis, so Alterar must wait for a
            // fresh Analisar.
            _ultimoDiagnostico = null;
            BtnAlterar.IsEnabled = false;
            PnlResultado.Visibility = Visibility.Collapsed;
            ValidarEntrada();
        }

        private void TxtNovaCota_TextChanged(object sender,
            TextChangedEventArgs e)
        {
            // Every keystroke invalidates the analysis in the same way, so an applied height
            // always matches an analysed one.
            _ultimoDiagnostico = null;
            BtnAlterar.IsEnabled = false;
            PnlResultado.Visibility = Visibility.Collapsed;
            ValidarEntrada();
        }

        private void ValidarEntrada()
        {
            // Parsing uses the invariant culture, so only a dot is accepted as the decimal
            // separator; NumberStyles.Float takes no thousands separator, so "3,25" is refused
            // rather than read as 325.
            bool valido = CmbNivel.SelectedItem is Level &&
                          double.TryParse(TxtNovaCota.Text,
                              NumberStyles.Float,
                              CultureInfo.InvariantCulture,
                              out _);
            // Only Analisar depends on valid input here. Alterar is enabled solely by a successful
            // analysis.
            BtnAnalisar.IsEnabled = valido;
        }

        // ── Analisar ──────────────────────────────────────────────────

        private void BtnAnalisar_Click(object sender, RoutedEventArgs e)
        {
            // These checks repeat the validation and return quietly if the input became invalid
            // after the button was enabled.
            if (!(CmbNivel.SelectedItem is Level nivel)) return;
            if (!double.TryParse(TxtNovaCota.Text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double novaCotaMetros))
                return;

            try
            {
                _ultimoDiagnostico = DiagnosticoNiveisService
                    .Analisar(_doc, nivel, novaCotaMetros);

                ExibirDiagnostico(_ultimoDiagnostico);
                // Applying is allowed only when the analysed change exceeds one millimetre. For
                // example, 3.0004 m against 3.000 m gives 0.0004 and keeps the button disabled.
                BtnAlterar.IsEnabled =
                    Math.Abs(_ultimoDiagnostico.DeltaM) > 0.001;
            }
            catch (Exception ex)
            {
                // If Analisar throws, the assignment above never happens, so _ultimoDiagnostico
                // keeps its earlier value and only a message box reports the failure.
                MessageBox.Show($"Erro ao analisar: {ex.Message}", "Erro",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── Exibir diagnóstico ────────────────────────────────────────

        private void ExibirDiagnostico(ResultadoDiagnostico resultado)
        {
            // Clearing first ensures that rows from a previous level or height never mix with the
            // new findings.
            _itens.Clear();
            // The outcome panel of an earlier change is hidden so it doesn't look like it belongs
            // to this analysis.
            PnlResultado.Visibility = Visibility.Collapsed;
            TxtVazio.Visibility     = Visibility.Collapsed;

            foreach (var item in resultado.Itens)
            {
                _itens.Add(new ItemDiagnosticoVM
                {
                    Risco      = item.Risco,
                    Categoria  = item.Categoria,
                    Descricao  = item.Descricao,
                    Quantidade = item.Quantidade,
                    Detalhe    = item.Detalhe
                });
            }

            // The empty-state text appears only when the service returned no findings.
            if (_itens.Count == 0)
                TxtVazio.Visibility = Visibility.Visible;

            BordResumo.Visibility = Visibility.Visible;
            TxtQtdAlto.Text  = $"🔴 {resultado.TotalAlto} alto";
            TxtQtdMedio.Text = $"🟡 {resultado.TotalMedio} médio";
            TxtQtdBaixo.Text = $"🟢 {resultado.TotalBaixo} baixo";

            var delta  = resultado.DeltaM;
            // Negative numbers carry their own minus sign, so only a plus is added. For example,
            // 0.25 shows as "+0.250" and -0.1 shows as "-0.100".
            var sinal  = delta >= 0 ? "+" : "";
            TxtResumoGeral.Text =
                $"Δ {sinal}{delta:F3} m  —  {resultado.Nivel.Name}";

            // The footer reflects the most severe tier present. Any high-risk item gives the
            // warning with its count, otherwise any medium item gives the moderate note, and
            // otherwise it shows the low-risk note.
            TxtRodape.Text = resultado.TotalAlto > 0
                ? $"⚠  {resultado.TotalAlto} item(ns) de risco alto. Verifique antes de alterar."
                : resultado.TotalMedio > 0
                    ? "Risco moderado. Verifique os itens amarelos e clique em Alterar com Segurança."
                    : "Baixo risco. Pode clicar em Alterar com Segurança.";
        }

        // ── Alterar ───────────────────────────────────────────────────

        private void BtnAlterar_Click(object sender, RoutedEventArgs e)
        {
            if (!(CmbNivel.SelectedItem is Level nivel)) return;
            if (!double.TryParse(TxtNovaCota.Text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double novaCotaMetros))
                return;

            // The delta is recomputed from the level's current elevation instead of the stored
            // analysis. For example, going from 3.000 m to 3.250 m gives +0.250.
            var deltaM = novaCotaMetros - nivel.Elevation * 0.3048;
            var sinal  = deltaM >= 0 ? "+" : "";

            var confirmacao = MessageBox.Show(
                $"Confirmar alteração do nível '{nivel.Name}'?\n\n" +
                $"  Cota atual:  {nivel.Elevation * 0.3048:F3} m\n" +
                $"  Nova cota:   {novaCotaMetros:F3} m\n" +
                $"  Variação:    {sinal}{deltaM:F3} m\n\n" +
                "O processo irá:\n" +
                "  1. Alargar temporariamente o Alcance de Visão das plantas deste nível e vizinhos\n" +
                "     (evita que o Revit apague cotas/tags de elementos que saírem da faixa visível)\n" +
                "  2. Liberar restrições de paredes livres e de paredes dentro de grupos\n" +
                "  3. Alterar a cota do nível\n" +
                "  4. Restaurar restrições, reagrupar (mesmo tipo) e devolver o Alcance de Visão original\n\n" +
                "⚠ Escadas e corrimãos dentro de grupos NÃO são protegidos — revise manualmente.\n" +
                "⚠ Cotas em vistas de corte/elevação também não são protegidas — só plantas baixas.\n\n" +
                "Recomendado: teste primeiro em uma cópia do projeto antes de usar em produção.\n\nDeseja continuar?",
                "Alterar Nível com Segurança",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes leaves the model untouched.
            if (confirmacao != MessageBoxResult.Yes) return;

            // Both buttons are disabled while the service runs, so a second click cannot start an
            // overlapping change.
            BtnAlterar.IsEnabled  = false;
            BtnAnalisar.IsEnabled = false;
            BtnAlterar.Content    = "Processando...";

            // The old height is captured before Executar, because afterwards nivel.Elevation may
            // already read the new value.
            var cotaAntigaM = nivel.Elevation * 0.3048;

            try
            {
                var resultadoAlt = AlterarNivelService.Executar(
                    _doc, nivel, novaCotaMetros);

                // Grava no projeto o registro da alteração do nível.
                if (resultadoAlt.Sucesso)
                    PendenciaNivelService.Registrar(
                        _doc, nivel.Name, cotaAntigaM, novaCotaMetros);

                // Após alterar, mostra a cota que o nível tem de fato (a antiga, se o Revit
                // recusou) e reanalisa
                TxtCotaAtual.Text = (nivel.Elevation * 0.3048).ToString("F3",
                    CultureInfo.InvariantCulture);
                // After a success the level sits at the new height, so this re-analysis reports a
                // zero delta; keeping the Alterar button disabled prevents the same change from
                // being applied twice without a new analysis.
                _ultimoDiagnostico = DiagnosticoNiveisService
                    .Analisar(_doc, nivel, novaCotaMetros);
                ExibirDiagnostico(_ultimoDiagnostico);
                // Shown after the re-analysis, which hides the result panel.
                ExibirResultadoAlteracao(resultadoAlt, nivel.Name);
                BtnAlterar.IsEnabled = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao alterar: {ex.Message}", "Erro",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // After an exception the button is enabled again so the user can retry the same
                // height.
                BtnAlterar.IsEnabled = true;
            }
            finally
            {
                // The finally block restores the label and Analisar on both success and failure.
                BtnAlterar.Content    = "Alterar com Segurança";
                BtnAnalisar.IsEnabled = true;
            }
        }

        private void ExibirResultadoAlteracao(
            ResultadoAlteracao resultado, string nomeNivel)
        {
            // The panel is made visible before the branch, so errors and successes both appear in
            // it.
            PnlResultado.Visibility = Visibility.Visible;

            // On failure, a red border and the service's message are shown, falling back to a
            // generic text when Erro is null. The group notice is hidden and the method returns
            // before the success summary.
            if (!resultado.Sucesso)
            {
                // Erro
                PnlResultado.SetValue(Border.BorderBrushProperty,
                    new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(220, 38, 38)));
                TxtResultadoTitulo.Text  = "Erro na operação";
                TxtResultadoDetalhe.Text = resultado.Erro ?? "Erro desconhecido.";
                BordAvisoGrupos.Visibility = Visibility.Collapsed;
                return;
            }

            // Sucesso
            var delta  = resultado.DeltaM;
            var sinal  = delta >= 0 ? "+" : "";

            TxtResultadoTitulo.Text =
                $"✓  Nível '{nomeNivel}' alterado com sucesso  ({sinal}{delta:F3} m)";

            var sb = new System.Text.StringBuilder();
            // The view-range line appears only when at least one plan view was adjusted.
            if (resultado.ViewsProtegidas > 0)
                sb.AppendLine(
                    $"• {resultado.ViewsProtegidas} planta(s) com Alcance de Visão " +
                    $"alargado e restaurado (protege cotas/tags)");
            // The released and restored wall counts are always listed, even at zero, so the user
            // can compare them.
            sb.AppendLine(
                $"• {resultado.ParedesLiberadas} parede(s) com restrição " +
                $"liberada temporariamente");
            sb.AppendLine(
                $"• {resultado.ParedesRestauradas} parede(s) com restrição " +
                $"restaurada automaticamente");
            // This is shown as restored/protected, for example 2/3, so a group that was not
            // regrouped is visible.
            if (resultado.GruposProtegidos > 0)
                sb.AppendLine(
                    $"• {resultado.GruposRestaurados}/{resultado.GruposProtegidos} grupo(s) com " +
                    $"parede interna protegida e reagrupada automaticamente");
            if (resultado.PisosAfetados > 0)
                sb.AppendLine(
                    $"• {resultado.PisosAfetados} piso(s) livre(s) " +
                    $"realocados com o nível");
            if (resultado.Avisos.Count > 0)
                sb.AppendLine(
                    $"• {resultado.Avisos.Count} aviso(s) — veja detalhes abaixo");

            // TrimEnd drops the newline left by the last AppendLine.
            TxtResultadoDetalhe.Text = sb.ToString().TrimEnd();

            // Aviso informativo sobre grupos sinalizados na análise
            // (escadas/corrimãos dentro de grupo exigem revisão manual).
            if (resultado.GruposComRisco > 0)
            {
                BordAvisoGrupos.Visibility = Visibility.Visible;
                // At most five type names are listed, and "..." is appended when more exist. For
                // example, seven types show the first five followed by "...".
                var tipos = resultado.GruposTiposAfetados.Count > 0
                    ? string.Join(", ",
                        resultado.GruposTiposAfetados.Take(5)) +
                      (resultado.GruposTiposAfetados.Count > 5 ? "..." : "")
                    : "não identificados";

                TxtAvisoGrupos.Text =
                    $"ℹ  {resultado.GruposComRisco} grupo(s) foram sinalizados nesta análise.\n" +
                    $"Tipos: {tipos}\n\n" +
                    "Paredes internas com restrição de altura nesse nível já foram " +
                    "protegidas automaticamente (mesmo tratamento das paredes livres).\n" +
                    "⚠ Escadas, corrimãos e outros elementos dentro de grupos NÃO são " +
                    "protegidos — revise manualmente qualquer escada dentro de grupo " +
                    "hospedado neste nível.";
            }
            else
            {
                // The notice is hidden explicitly so a warning from an earlier change does not
                // carry over.
                BordAvisoGrupos.Visibility = Visibility.Collapsed;
            }
        }

        // ── Fechar ────────────────────────────────────────────────────

        private void BtnFechar_Click(object sender, RoutedEventArgs e)
            => Close();
    }
}
