/*
 * A window for moving a chosen Revit level, and every level after it in the list that
 * DiagnosticoNiveisService.ColetarNiveis returns, by a delta given in metres. Analisar fills
 * _niveisParaMover and shows a preview. Mover asks for confirmation, hands the start level and
 * delta to AlterarNivelService.ExecutarMoverAcima, and on success writes one PendenciaNivelService
 * record per moved level. Changing the start level clears the analysis, so Analisar must run again
 * before Mover is enabled.
 */
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Vellaren.Services.Niveis;
namespace Vellaren.Views.Niveis
{
    public partial class MoverNiveisAcimaWindow : Window
    {
        private readonly Document _doc;
        /// <summary>
        /// Every level from ColetarNiveis, in the order that method returns; the combo box and the
        /// slicing in Analisar both depend on this order.
        /// </summary>
        private List<Level> _todosNiveis = new List<Level>();
        /// <summary>
        /// The start level plus every level after it in _todosNiveis; it stays empty until Analisar
        /// runs and is cleared whenever the selection changes.
        /// </summary>
        private List<Level> _niveisParaMover = new List<Level>();

        public MoverNiveisAcimaWindow(Document doc)
        {
            _doc = doc;
            InitializeComponent();
            // The level list is loaded only when the window is shown, not in the constructor.
            Loaded += (_, _) => CarregarNiveis();
        }

        // ─── Carga ───

        private void CarregarNiveis()
        {
            _todosNiveis = DiagnosticoNiveisService.ColetarNiveis(_doc);
            CmbNivelInicial.ItemsSource = _todosNiveis;
            if (_todosNiveis.Count > 0)
                CmbNivelInicial.SelectedIndex = 0;
        }

        // ─── Análise ───

        private void CmbNivelInicial_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A new start level discards the analysis, so Mover waits for Analisar again and the
            // pending records are written for the levels that actually move.
            _niveisParaMover = new List<Level>();
            BtnMover.IsEnabled = false;
            TxtResumo.Text = "";
            LstNiveis.ItemsSource = null;
        }

        private void BtnAnalisar_Click(object sender, RoutedEventArgs e)
        {
            // If no level is selected, nothing happens.
            if (CmbNivelInicial.SelectedItem is not Level nivelInicial) return;

            // The delta is parsed with the invariant culture, so "0.72" is accepted, while "0,72"
            // typed in a comma-decimal locale fails and triggers the warning.
            if (!double.TryParse(TxtDelta.Text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double deltaM))
            {
                MessageBox.Show("Informe um delta válido (ex: 0.72 ou -0.72).",
                    "Vellaren", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int idx = _todosNiveis.FindIndex(l => l.Id == nivelInicial.Id);
            // If idx is 2, Skip drops the first two levels, and the selected level and everything
            // after it are kept.
            _niveisParaMover = _todosNiveis.Skip(idx).ToList();

            // idx is also the number of levels that stay fixed, so _todosNiveis[naoMover - 1] is
            // the fixed neighbour just before the start level.
            int naoMover = idx;
            // A plus sign is added only for a non-negative delta, because a negative number
            // already prints its own minus sign.
            string sinal = deltaM >= 0 ? "+" : "";

            TxtResumo.Text =
                $"{_niveisParaMover.Count} nível(is) vão mover {sinal}{deltaM:F3} m. " +
                (naoMover > 0
                    ? $"Fronteira de risco: entre '{_todosNiveis[naoMover - 1].Name}' (fixo) e '{nivelInicial.Name}' (move)."
                    : "Esse é o nível mais baixo do projeto — sem vizinho abaixo, sem fronteira de risco.");

            LstNiveis.ItemsSource = _niveisParaMover.Select(l =>
            {
                // Revit stores Elevation in feet. For example, 10 ft × 0.3048 = 3.048 m, and with
                // a delta of 0.72 the preview shows 3.768 m.
                double atual = l.Elevation * 0.3048;
                double novo = atual + deltaM;
                return $"'{l.Name}': {atual:F3} m  →  {novo:F3} m";
            }).ToList();

            BordAviso.Visibility = Visibility.Visible;
            TxtAviso.Text =
                "⚠ Testado apenas por análise de código, não em Revit ao vivo. " +
                "Teste numa cópia do projeto antes de usar em produção.\n" +
                "⚠ Escadas, corrimãos e cotas em corte/elevação não são protegidos.\n" +
                "Só a fronteira (primeiro nível da lista) recebe proteção de parede/grupo — os demais sobem juntos, sem risco relativo.";

            BtnMover.IsEnabled = true;
        }

        // ─── Mover ───

        private void BtnMover_Click(object sender, RoutedEventArgs e)
        {
            if (CmbNivelInicial.SelectedItem is not Level nivelInicial) return;
            // A parse failure returns silently here, because Analisar has already shown the
            // warning for bad input.
            if (!double.TryParse(TxtDelta.Text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double deltaM)) return;

            if (_niveisParaMover.Count == 0) return;

            string sinal = deltaM >= 0 ? "+" : "";
            var resultado = MessageBox.Show(
                $"Mover '{nivelInicial.Name}' e mais {_niveisParaMover.Count - 1} nível(is) acima em {sinal}{deltaM:F3} m?\n\n" +
                $"O processo irá:\n" +
                $"  1. Alargar temporariamente o Alcance de Visão das plantas envolvidas\n" +
                $"  2. Proteger paredes/grupos só na fronteira com o nível de baixo (fixo)\n" +
                $"  3. Mover todos os níveis selecionados pelo mesmo delta, numa única operação\n" +
                $"  4. Restaurar restrições, reagrupar e devolver o Alcance de Visão original\n\n" +
                $"Se o Revit recusar mover algum nível, tudo é restaurado automaticamente antes do erro.\n\n" +
                $"Deseja continuar?",
                "Mover Nível e os Acima",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (resultado != MessageBoxResult.Yes) return;

            // The button is disabled before the long operation. If the move fails it stays
            // disabled, so Analisar has to run again.
            BtnMover.IsEnabled = false;
            BtnMover.Content = "Processando...";

            try
            {
                var res = AlterarNivelService.ExecutarMoverAcima(_doc, nivelInicial, deltaM);

                if (res.Sucesso)
                {
                    foreach (var n in _niveisParaMover)
                    {
                        // Elevation is read again after the service has moved the level, so this
                        // is the new height. The old height is worked out backwards: 3.768 − 0.72
                        // = 3.048 m.
                        var cotaNovaM = n.Elevation * 0.3048;
                        var cotaAntM = cotaNovaM - deltaM;
                        PendenciaNivelService.Registrar(_doc, n.Name, cotaAntM, cotaNovaM);
                    }

                    string msg = $"✓ {res.NiveisMovidos} nível(is) movido(s) com sucesso ({sinal}{deltaM:F3} m).\n\n" +
                                 $"{res.ParedesLiberadas} parede(s) protegida(s) na fronteira · {res.GruposProtegidos} grupo(s) protegido(s) · {res.ViewsProtegidas} planta(s) com cota protegida.";
                    if (res.Avisos.Count > 0)
                        msg += $"\n\n⚠ {res.Avisos.Count} aviso(s):\n" + string.Join("\n", res.Avisos.Take(5));

                    MessageBox.Show(msg, "Vellaren — Concluído", MessageBoxButton.OK, MessageBoxImage.Information);
                    // The levels are reloaded so the combo box shows the moved elevations, and
                    // then the preview and warning panel are cleared.
                    CarregarNiveis();
                    BtnMover.IsEnabled = false;
                    TxtResumo.Text = "";
                    LstNiveis.ItemsSource = null;
                    BordAviso.Visibility = Visibility.Collapsed;
                }
                else
                {
                    MessageBox.Show("Não foi possível mover: " + res.Erro,
                        "Vellaren — Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                // The button caption is restored whether the move succeeds, fails, or throws an
                // exception.
                BtnMover.Content = "Mover com Segurança";
            }
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
