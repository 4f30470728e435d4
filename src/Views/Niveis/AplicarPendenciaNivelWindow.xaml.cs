/*
 * Shows pending level-elevation changes, each carrying an origin file name and level, and applies
 * a chosen one to a level of the open Revit document. On load it fetches the pending items and the
 * document's levels. Selecting an item opens a panel with a suggested local level and the new
 * elevation in meters. Applying asks for confirmation, runs AlterarNivelService.Executar, and on
 * success marks the item applied and reloads. The list's selected index is used directly as the
 * index into _pendencias, so the two must stay in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Vellaren.Services.Niveis;
using Autodesk.Revit.DB;

namespace Vellaren.Views.Niveis
{
    public partial class AplicarPendenciaNivelWindow : Window
    {
        private readonly Document _doc;
        private List<PendenciaNivel> _pendencias = new();
        private List<Level> _niveis = new();

        public AplicarPendenciaNivelWindow(Document doc)
        {
            _doc = doc;
            InitializeComponent();
            // Loading waits for the Loaded event, so the list controls exist before they are
            // filled.
            Loaded += (_, _) => CarregarPendencias();
        }

        private void CarregarPendencias()
        {
            _pendencias = PendenciaNivelService.ListarPendentesParaEsteArquivo(_doc);
            _niveis = DiagnosticoNiveisService.ColetarNiveis(_doc);

            // One formatted line per pending item, in the same order, so a list index maps
            // straight onto _pendencias.
            LstPendencias.ItemsSource = _pendencias.Select(FormatarItem).ToList();
            PnlAplicar.Visibility = Visibility.Collapsed;

            if (_pendencias.Count == 0)
            {
                // The placeholder sits at index 0 while _pendencias is empty; the index checks in
                // the handlers make selecting it do nothing.
                LstPendencias.ItemsSource = new List<string>
                {
                    "Nenhuma alteração pendente para este arquivo."
                };
            }
        }

        private static string FormatarItem(PendenciaNivel p)
        {
            // Negative values already print their own minus sign, so only "+" is added; zero shows
            // as "+0.000".
            var sinal = p.DeltaM >= 0 ? "+" : "";
            return $"De '{p.ArquivoOrigem}' — nível '{p.NivelOrigemNome}': {p.CotaAntigaM:F3} m → {p.CotaNovaM:F3} m  (Δ {sinal}{p.DeltaM:F3} m)  " +
                   $"— {p.CriadoEm:dd/MM/yyyy HH:mm}";
        }

        private void LstPendencias_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var idx = LstPendencias.SelectedIndex;
            if (idx < 0 || idx >= _pendencias.Count)
            {
                PnlAplicar.Visibility = Visibility.Collapsed;
                return;
            }

            var p = _pendencias[idx];

            CmbNivelLocal.ItemsSource = _niveis;

            // tenta pré-selecionar um nível com o mesmo nome do arquivo de origem
            var porNome = _niveis.FirstOrDefault(l =>
                l.Name.Equals(p.NivelOrigemNome, StringComparison.OrdinalIgnoreCase));
            // The name match ignores case; with no match the first level is offered, and with no
            // levels the selection is null, which makes Aplicar return early.
            CmbNivelLocal.SelectedItem = porNome ?? _niveis.FirstOrDefault();

            // Written with the invariant culture so that BtnAplicar_Click, which parses with the
            // same culture, reads the prefilled text back unchanged.
            TxtNovaCotaLocal.Text = p.CotaNovaM.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);

            TxtAvisoAplicar.Text = porNome != null
                ? $"Nível '{porNome.Name}' pré-selecionado por ter o mesmo nome — confira se é o correspondente certo antes de aplicar."
                : "Nenhum nível com nome igual encontrado neste arquivo — escolha manualmente o correspondente.";

            PnlAplicar.Visibility = Visibility.Visible;
        }

        private void BtnAplicar_Click(object sender, RoutedEventArgs e)
        {
            var idx = LstPendencias.SelectedIndex;
            if (idx < 0 || idx >= _pendencias.Count) return;

            var nivelLocal = CmbNivelLocal.SelectedItem as Level;
            if (nivelLocal == null) return;

            // Text that cannot be parsed makes the click return silently, with no message. Float
            // takes no thousands separator, so "3,25" is refused rather than read as 325.
            if (!double.TryParse(TxtNovaCotaLocal.Text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double novaM))
                return;

            var p = _pendencias[idx];

            // Revit's Elevation is in feet; multiplying by 0.3048 gives meters, e.g. 10 ft becomes
            // 3.048 m.
            var cotaAtualLocalM = nivelLocal.Elevation * 0.3048;
            // The change shown is against this file's current elevation, not the origin's DeltaM;
            // e.g. 3.048 m to 3.200 m gives +0.152 m.
            var deltaLocal = novaM - cotaAtualLocalM;
            var sinalLocal = deltaLocal >= 0 ? "+" : "";

            // confirmação antes de aplicar — mesma proteção do "Alterar com Segurança"
            var confirm = MessageBox.Show(
                $"Aplicar a pendência de '{p.ArquivoOrigem}' no nível '{nivelLocal.Name}' deste arquivo?\n\n" +
                $"  Cota atual aqui:  {cotaAtualLocalM:F3} m\n" +
                $"  Nova cota:        {novaM:F3} m\n" +
                $"  Variação:         {sinalLocal}{deltaLocal:F3} m\n\n" +
                "Mesma proteção do 'Alterar com Segurança': paredes, grupos e cotas de plantas baixas.\n\n" +
                "Deseja continuar?",
                "Aplicar Alteração Pendente",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes) return;

            // Disabling the button blocks a second click while the change runs.
            BtnAplicar.IsEnabled = false;
            BtnAplicar.Content = "Processando...";

            try
            {
                var resultado = AlterarNivelService.Executar(_doc, nivelLocal, novaM);

                if (resultado.Sucesso)
                {
                    // The item is marked applied only after a successful change, so a failed
                    // attempt leaves it pending.
                    PendenciaNivelService.MarcarAplicado(_doc, p.Id);

                    var msg = $"✓ Nível '{nivelLocal.Name}' alterado com sucesso.\n\n" +
                              $"{resultado.ParedesLiberadas} parede(s) protegida(s) · " +
                              $"{resultado.GruposProtegidos} grupo(s) protegido(s) · " +
                              $"{resultado.ViewsProtegidas} planta(s) com cota protegida.";
                    // At most five warnings are listed, keeping the message box a readable size.
                    if (resultado.Avisos.Count > 0)
                        msg += $"\n\n⚠ {resultado.Avisos.Count} aviso(s):\n" +
                               string.Join("\n", resultado.Avisos.Take(5));

                    MessageBox.Show(msg, "Vellaren — Concluído", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Reloading re-queries the pending items and levels and hides the panel.
                    CarregarPendencias();
                }
                else
                {
                    MessageBox.Show("Não foi possível aplicar: " + resultado.Erro,
                        "Vellaren — Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                // Runs in finally so the button comes back even if the service throws.
                BtnAplicar.IsEnabled = true;
                BtnAplicar.Content = "Aplicar com Segurança";
            }
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
