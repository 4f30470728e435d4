/*
 * Lets the user pick an .xlsx file, lists its named ranges, and imports, resyncs or exports the
 * chosen ones to PDF. CarregarIntervalos reads the ranges through TabelaExcelService and marks
 * each one Nova or Existente by looking for a drafting view with the matching name. Executar sends
 * each selected range to TabelaExcelService.Importar, and BtnExportarPdf_Click sends them to
 * TabelaExcelPdfService.Exportar. The shared _itens collection backs the list, and every selection
 * change reruns AtualizarBotoes. Every action reads _caminhoXlsx, so a file must be chosen first.
 */
using Autodesk.Revit.DB;
using Vellaren.Services.Utilidades;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace Vellaren.Views.Utilidades
{
    public partial class ImportarTabelaExcelWindow : Window
    {
        private readonly Document _doc;
        /// <summary>
        /// An empty string means no file has been chosen yet, and AtualizarBotoes keeps every
        /// action button disabled in that state.
        /// </summary>
        private string _caminhoXlsx = "";
        /// <summary>
        /// Bound as the list's ItemsSource, so Clear and Add here update the window directly.
        /// </summary>
        private ObservableCollection<IntervalVM> _itens = new();

        public ImportarTabelaExcelWindow(Document doc)
        {
            _doc = doc;
            InitializeComponent();
            ListaIntervalos.ItemsSource = _itens;
            Loaded += (_, _) => MarcarVistasExistentes();
        }

        private void BtnEscolherArquivo_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Selecionar planilha Excel",
                Filter = "Excel (*.xlsx)|*.xlsx",
            };
            if (dlg.ShowDialog() != true) return;

            _caminhoXlsx = dlg.FileName;
            TxtArquivo.Text = _caminhoXlsx;
            CarregarIntervalos();
        }

        /// <summary>
        /// Rebuilds the list from scratch on each file choice and hides the empty and result panels
        /// first, so nothing from a previous file stays on screen. If reading throws, only a
        /// message box is shown and the list stays empty.
        /// </summary>
        private void CarregarIntervalos()
        {
            _itens.Clear();
            TxtVazio.Visibility = Visibility.Collapsed;
            PnlResultado.Visibility = Visibility.Collapsed;

            try
            {
                var intervalos = TabelaExcelService.LerIntervalos(_caminhoXlsx);
                // With no ranges the list stays empty; AtualizarBotoes then disables the buttons
                // and resets the footer.
                if (intervalos.Count == 0)
                {
                    TxtVazio.Visibility = Visibility.Visible;
                    TxtQtdIntervalos.Text = "Nenhum intervalo nomeado encontrado neste arquivo.";
                    AtualizarBotoes();
                    return;
                }

                // Drafting views are matched to ranges by the name the import gives them (TAB_ and
                // the range name); when two views share a name, the one enumerated last wins.
                var viewsExistentes = new Dictionary<string, ElementId>();
                foreach (var v in new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewDrafting))
                    .Cast<ViewDrafting>())
                    viewsExistentes[v.Name] = v.Id;

                foreach (var iv in intervalos)
                {
                    var vm = new IntervalVM
                    {
                        Nome = iv.Nome,
                        Resumo = iv.Resumo,
                        Planilha = iv.Planilha,
                        Dados = iv,
                    };

                    // The lookup key gets the TAB_ prefix only when the range name lacks it:
                    // "Pilares" looks for "TAB_Pilares", while "TAB_Vigas" looks for "TAB_Vigas"
                    // unchanged.
                    if (viewsExistentes.TryGetValue(iv.Nome.StartsWith("TAB_") ? iv.Nome : $"TAB_{iv.Nome}", out var viewId))
                    {
                        vm.Status = "Existente";
                        vm.ViewId = viewId;
                        // Existing views start unticked and new ones ticked, so a plain import by
                        // default creates only what is missing.
                        vm.Selecionado = false;
                    }
                    else
                    {
                        vm.Status = "Nova";
                        vm.Selecionado = true;
                    }

                    // The handler is attached only after Status and Selecionado are set, so
                    // building the item does not trigger a refresh for every row.
                    vm.PropertyChanged += (_, _) => AtualizarBotoes();
                    _itens.Add(vm);
                }

                TxtQtdIntervalos.Text = $"{intervalos.Count} intervalo(s) encontrado(s)";
                AtualizarBotoes();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao ler arquivo: " + ex.Message, "Erro",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void MarcarVistasExistentes() { /* já marcado em CarregarIntervalos */ }

        /// <summary>
        /// Derives all button states and the footer from the current selection. For example, three
        /// ticked items with one Existente enable Importar, Sincronizar and Exportar PDF, and the
        /// footer reads "3 selecionado(s) — 2 nova(s), 1 existente(s).".
        /// </summary>
        private void AtualizarBotoes()
        {
            var selecionados = _itens.Where(i => i.Selecionado).ToList();
            var temSel       = selecionados.Any();
            var temArquivo   = !string.IsNullOrEmpty(_caminhoXlsx);

            BtnImportar.IsEnabled   = temArquivo && temSel;
            // Sync needs at least one ticked item that already has a view, because only those
            // carry a ViewId to update.
            BtnSincronizar.IsEnabled = temArquivo && selecionados.Any(i => i.Status == "Existente" && i.Selecionado);
            BtnExportarPdf.IsEnabled = temArquivo && temSel;

            var novos     = selecionados.Count(i => i.Status == "Nova");
            var existentes = selecionados.Count(i => i.Status == "Existente");

            TxtRodape.Text = temSel
                ? $"{selecionados.Count} selecionado(s) — {novos} nova(s), {existentes} existente(s)."
                : "Selecione um arquivo e os intervalos que deseja importar.";
        }

        /// <summary>
        /// Each assignment raises PropertyChanged, so AtualizarBotoes runs once per item.
        /// </summary>
        private void BtnMarcarTodos_Click(object sender, RoutedEventArgs e)
        {
            foreach (var i in _itens) i.Selecionado = true;
        }

        private void BtnDesmarcar_Click(object sender, RoutedEventArgs e)
        {
            foreach (var i in _itens) i.Selecionado = false;
        }

        private void BtnImportar_Click(object sender, RoutedEventArgs e)
        {
            Executar(syncOnly: false);
        }

        private void BtnSincronizar_Click(object sender, RoutedEventArgs e)
        {
            Executar(syncOnly: true);
        }

        private void Executar(bool syncOnly)
        {
            // In sync mode the selection is narrowed to Existente items; a plain import sends
            // every ticked item, Existente ones included.
            var selecionados = _itens.Where(i => i.Selecionado)
                .Where(i => !syncOnly || i.Status == "Existente")
                .ToList();

            if (!selecionados.Any()) return;

            double escala = 1.0;
            // Commas become dots before an invariant-culture parse, so "1,5" and "1.5" both give
            // 1.5. Text that does not parse, zero and negative values all fall back to 1.0.
            if (!double.TryParse(TxtEscala.Text.Replace(",", "."),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out escala) || escala <= 0)
                escala = 1.0;

            // Both buttons stay disabled while the loop runs; AtualizarBotoes re-enables them
            // afterwards from the new state.
            BtnImportar.IsEnabled   = false;
            BtnSincronizar.IsEnabled = false;

            var sb = new StringBuilder();
            int ok = 0, erros = 0;

            foreach (var item in selecionados)
            {
                // A ViewId is passed only when syncing; a plain import passes null.
                var r = TabelaExcelService.Importar(_doc, _caminhoXlsx, item.Dados,
                    syncOnly ? item.ViewId : null, escala);

                if (r.Sucesso)
                {
                    sb.AppendLine($"✓  {r.NomeVista}  ({r.Celulas} células)");
                    // A successful item becomes Existente with the returned view id, so a later
                    // Sincronizar can target it without reloading the file.
                    item.Status = "Existente";
                    item.ViewId = r.ViewId;
                    ok++;
                }
                else
                {
                    sb.AppendLine($"✗  {item.Nome}  — {r.Erro}");
                    erros++;
                }
            }

            var acao = syncOnly ? "Sincronização concluída" : "Importação concluída";
            // With ok = 2 and erros = 1, the summary reads "Importação concluída: 2 vista(s)
            // criada(s)/atualizada(s), 1 erro(s).", followed by one line per range.
            TxtResultado.Text = $"{acao}: {ok} vista(s) criada(s)/atualizada(s)" +
                                (erros > 0 ? $", {erros} erro(s)." : ".") +
                                "\n\n" + sb.ToString().TrimEnd();
            PnlResultado.Visibility = Visibility.Visible;
            AtualizarBotoes();
        }

        private void BtnExportarPdf_Click(object sender, RoutedEventArgs e)
        {
            // Export takes every ticked range, whatever its status, and uses the same scale
            // parsing as Executar.
            var selecionados = _itens.Where(i => i.Selecionado).ToList();
            if (!selecionados.Any()) return;

            double escala = 1.0;
            if (!double.TryParse(TxtEscala.Text.Replace(",", "."),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out escala) || escala <= 0)
                escala = 1.0;

            string pastaDestino = "";

            // A single range lets the user choose the file name and folder, starting from the
            // spreadsheet's folder. Several ranges skip the dialog and are written as Nome.pdf
            // next to the spreadsheet.
            if (selecionados.Count == 1)
            {
                var dlg = new SaveFileDialog
                {
                    Title = "Salvar PDF",
                    Filter = "PDF (*.pdf)|*.pdf",
                    FileName = selecionados[0].Nome + ".pdf",
                    InitialDirectory = Path.GetDirectoryName(_caminhoXlsx) ?? "",
                };
                if (dlg.ShowDialog() != true) return;

                BtnExportarPdf.IsEnabled = false;
                var r = TabelaExcelPdfService.Exportar(_caminhoXlsx,
                    selecionados[0].Dados, escala, dlg.FileName);

                if (r.Sucesso)
                {
                    TxtResultado.Text = $"PDF exportado: {r.CaminhoArquivo}";
                    PnlResultado.Visibility = Visibility.Visible;
                    // Opens the PDF with the shell's default application; if that fails the export
                    // still counts as done.
                    try { Process.Start(new ProcessStartInfo(r.CaminhoArquivo) { UseShellExecute = true }); }
                    catch { /* ignora se não conseguir abrir */ }
                }
                else
                    MessageBox.Show("Erro ao exportar PDF:\n" + r.Erro, "Erro",
                        MessageBoxButton.OK, MessageBoxImage.Error);

                // Re-enabled here because this branch returns before the shared re-enable at the
                // end.
                BtnExportarPdf.IsEnabled = true;
                return;
            }

            // Múltiplos: pasta única; cada intervalo vira um PDF
            pastaDestino = Path.GetDirectoryName(_caminhoXlsx) ?? "";

            BtnExportarPdf.IsEnabled = false;
            var sb = new StringBuilder();
            int okCount = 0, errCount = 0;

            foreach (var item in selecionados)
            {
                // Each PDF is named after its range, so two selected ranges with the same Nome
                // would target the same path.
                var pdfPath = System.IO.Path.Combine(pastaDestino, item.Nome + ".pdf");
                var r = TabelaExcelPdfService.Exportar(_caminhoXlsx, item.Dados, escala, pdfPath);
                if (r.Sucesso) { sb.AppendLine($"✓  {r.CaminhoArquivo}"); okCount++; }
                else           { sb.AppendLine($"✗  {item.Nome}: {r.Erro}"); errCount++; }
            }

            TxtResultado.Text = $"PDFs exportados: {okCount} arquivo(s)" +
                                (errCount > 0 ? $", {errCount} erro(s)." : ".") +
                                "\n\n" + sb.ToString().TrimEnd();
            PnlResultado.Visibility = Visibility.Visible;

            // The folder is opened only when at least one PDF was written, and any failure to open
            // it is ignored.
            if (okCount > 0)
                try { Process.Start(new ProcessStartInfo(pastaDestino) { UseShellExecute = true }); }
                catch { }

            BtnExportarPdf.IsEnabled = true;
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
