/*
 * Lets the user pick an .xlsx workbook, lists the named ranges read from it as checkable rows, and
 * exports the checked ones to PDF at a user-given scale. Choosing a file refills the shared _itens
 * collection. Each row's Selecionado notification re-runs AtualizarBotoes, which enables the
 * export button and sets the footer text. With one row checked, export asks for a save path and
 * opens the PDF. With several, each PDF is written next to the workbook and the folder is opened.
 * When a Revit application was supplied and the checkbox is ticked, each exported PDF is instead
 * imported into the active view.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.UI;
using Vellaren.Services.PDF;
using Vellaren.Services.Utilidades;
using Microsoft.Win32;

namespace Vellaren.Views.Utilidades
{
    /// <summary>
    /// Row model for one named range, used by ExportarPdfExcelWindow. Selecionado starts true, so
    /// every range read from a workbook is checked by default.
    /// </summary>
    public class PdfIntervalVM : INotifyPropertyChanged
    {
        private bool _selecionado = true;

        public IntervalNomeado Dados { get; set; }
        public string Nome { get; set; } = "";
        public string Resumo { get; set; } = "";

        public bool Selecionado
        {
            get => _selecionado;
            // Notifies even when the value does not change, so setting an already-checked row to
            // true still runs the window's handlers.
            set { _selecionado = value; OnChanged(nameof(Selecionado)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string p) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    public partial class ExportarPdfExcelWindow : System.Windows.Window
    {
        /// <summary>
        /// Bound as the list's ItemsSource. It is cleared and refilled each time a workbook is
        /// read.
        /// </summary>
        private readonly ObservableCollection<PdfIntervalVM> _itens = new ObservableCollection<PdfIntervalVM>();
        /// <summary>
        /// Stays empty until a file is chosen; AtualizarBotoes treats empty as no file and keeps
        /// export disabled.
        /// </summary>
        private string _caminhoXlsx = "";
        private readonly UIApplication _uiApp;

        public ExportarPdfExcelWindow(UIApplication uiApp = null)
        {
            InitializeComponent();
            ListaIntervalos.ItemsSource = _itens;
            _uiApp = uiApp;

            // The Revit application is optional. Without it the insert checkbox is hidden, and
            // BtnExportar_Click ignores the checkbox anyway.
            ChkInserirPrancha.Visibility = uiApp != null
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        private void BtnEscolherArquivo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Selecionar planilha Excel",
                Filter = "Excel (*.xlsx)|*.xlsx"
            };
            // Cancelling the dialog keeps the previous path and list untouched.
            if (dlg.ShowDialog() != true) return;

            _caminhoXlsx = dlg.FileName;
            TxtArquivo.Text = _caminhoXlsx;
            CarregarIntervalos();
        }

        private void CarregarIntervalos()
        {
            // Clearing first means an empty or failed read never leaves the previous workbook's
            // ranges on screen.
            _itens.Clear();
            TxtVazio.Visibility = System.Windows.Visibility.Collapsed;
            PnlResultado.Visibility = System.Windows.Visibility.Collapsed;

            try
            {
                var lista = TabelaExcelService.LerIntervalos(_caminhoXlsx);

                if (lista.Count == 0)
                {
                    TxtVazio.Visibility = System.Windows.Visibility.Visible;
                    TxtQtd.Text = "Nenhum intervalo nomeado encontrado neste arquivo.";
                    AtualizarBotoes();
                    return;
                }

                foreach (var i in lista)
                {
                    var vm = new PdfIntervalVM { Nome = i.Nome, Resumo = i.Resumo, Dados = i };
                    // A handler is attached to each row, so checking or unchecking any row
                    // recomputes the export button and footer.
                    vm.PropertyChanged += (_, _) => AtualizarBotoes();
                    _itens.Add(vm);
                }

                TxtQtd.Text = $"{lista.Count} intervalo(s) encontrado(s)";
                AtualizarBotoes();
            }
            catch (Exception ex)
            {
                // A read failure is only reported; the list stays empty and _caminhoXlsx already
                // holds the new path.
                System.Windows.MessageBox.Show("Erro ao ler arquivo: " + ex.Message,
                    "Erro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void AtualizarBotoes()
        {
            bool temArquivo = !string.IsNullOrEmpty(_caminhoXlsx);
            bool temSelecao = _itens.Any(i => i.Selecionado);
            // Export needs both a chosen file and at least one checked row.
            BtnExportar.IsEnabled = temArquivo && temSelecao;

            int qtd = _itens.Count(i => i.Selecionado);
            TxtRodape.Text = temSelecao
                ? $"{qtd} intervalo(s) selecionado(s) para exportar."
                : "Selecione um arquivo e os intervalos para exportar.";
        }

        private void BtnMarcarTodos_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Each assignment raises PropertyChanged, so AtualizarBotoes runs once per row.
            foreach (var i in _itens) i.Selecionado = true;
        }

        private void BtnDesmarcar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            foreach (var i in _itens) i.Selecionado = false;
        }

        private void BtnExportar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var selecionados = _itens.Where(i => i.Selecionado).ToList();
            if (!selecionados.Any()) return;

            // Insertion into Revit requires both the ticked checkbox and an application passed to
            // the constructor.
            bool inserirPranchas = ChkInserirPrancha.IsChecked == true && _uiApp != null;

            double escala = 1.0;
            // Commas are turned into dots and the text is parsed with the invariant culture, so
            // "1,5" and "1.5" both give 1.5. Unparseable, zero or negative input falls back to
            // 1.0.
            if (!double.TryParse(TxtEscala.Text.Replace(",", "."),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out escala) || escala <= 0)
                escala = 1.0;

            // With a single range, the user picks the output path, and the dialog suggests the
            // range name plus ".pdf".
            if (selecionados.Count == 1)
            {
                var sfd = new SaveFileDialog
                {
                    Title    = "Salvar PDF",
                    Filter   = "PDF (*.pdf)|*.pdf",
                    FileName = selecionados[0].Nome + ".pdf",
                    InitialDirectory = System.IO.Path.GetDirectoryName(_caminhoXlsx) ?? ""
                };
                if (sfd.ShowDialog() != true) return;

                // Disabled while exporting and re-enabled after the outcome is shown, whether or
                // not the export succeeded.
                BtnExportar.IsEnabled = false;
                var resultado = TabelaExcelPdfService.Exportar(_caminhoXlsx, selecionados[0].Dados, escala, sfd.FileName);

                if (resultado.Sucesso)
                {
                    TxtResultado.Text = $"PDF exportado:\n{resultado.CaminhoArquivo}\n{resultado.Debug}";
                    PnlResultado.Visibility = System.Windows.Visibility.Visible;

                    // The PDF is opened with the shell only when it is not being inserted into
                    // Revit. A failure to open it is ignored.
                    if (inserirPranchas)
                        InserirNaPrancha(resultado.CaminhoArquivo);
                    else
                        try { System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo(resultado.CaminhoArquivo) { UseShellExecute = true }); }
                        catch { }
                }
                else
                {
                    System.Windows.MessageBox.Show("Erro ao exportar PDF:\n" + resultado.Erro, "Erro",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }

                BtnExportar.IsEnabled = true;
            }
            else
            {
                // With several ranges there is no dialog. Range "Quadro1" is written as
                // "Quadro1.pdf" in the workbook's folder.
                string pastaBase = System.IO.Path.GetDirectoryName(_caminhoXlsx) ?? "";
                BtnExportar.IsEnabled = false;

                var resumo = new System.Text.StringBuilder();
                int ok = 0, erro = 0;

                // A failed range does not stop the loop. Each result adds one ✓ line with the path
                // or one ✗ line with the error.
                foreach (var item in selecionados)
                {
                    var outPath = System.IO.Path.Combine(pastaBase, item.Nome + ".pdf");
                    var r = TabelaExcelPdfService.Exportar(_caminhoXlsx, item.Dados, escala, outPath);

                    if (r.Sucesso) {
                        resumo.AppendLine($"✓  {r.CaminhoArquivo}");
                        ok++;
                        if (inserirPranchas) InserirNaPrancha(r.CaminhoArquivo);
                    }
                    else { resumo.AppendLine($"✗  {item.Nome}: {r.Erro}"); erro++; }
                }

                // For example, two successes and one failure give "2 PDF(s) exportado(s), 1
                // erro(s)." followed by the three result lines.
                TxtResultado.Text = $"{ok} PDF(s) exportado(s)" +
                    (erro > 0 ? $", {erro} erro(s)." : ".") + "\n\n" + resumo.ToString().TrimEnd();
                PnlResultado.Visibility = System.Windows.Visibility.Visible;

                // The folder is opened only when at least one PDF was written and none were sent
                // to Revit.
                if (ok > 0 && !inserirPranchas)
                    try { System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(pastaBase) { UseShellExecute = true }); }
                    catch { }

                BtnExportar.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs one Revit transaction per PDF and imports the file into the active view of the
        /// active document. Any exception, from the transaction or the import, becomes a warning,
        /// so the PDF export itself still counts as done.
        /// </summary>
        private void InserirNaPrancha(string pdfPath)
        {
            try
            {
                var doc  = _uiApp.ActiveUIDocument.Document;
                var view = doc.ActiveView;

                // The using declaration disposes the transaction when the block ends, including
                // when an exception skips the commit.
                using var tx = new Autodesk.Revit.DB.Transaction(doc, "Inserir PDF na prancha");
                tx.Start();
                CortarPdfService.ImportarPdfNoRevit(doc, view, pdfPath, 0);
                tx.Commit();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "PDF exportado, mas não foi possível inserir na prancha:\n" + ex.Message,
                    "Aviso",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }

        private void BtnFechar_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
    }
}
