/*
 * Drives the sheet export window. The constructor lists the export configurations with "(Padrão)"
 * first, loads every sheet from ExportDWGService as a selected SheetItem with a sanitised file
 * name, and restores the last destination folder. Exportar checks the selection, folder and
 * formats, then runs the DWG, DXF and PDF exports in that order, gathering error strings and
 * reporting progress through Status. With no errors it shows a summary and asks the view to close;
 * otherwise it lists the errors and the window stays open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Vellaren.Commands;
using Vellaren.Models;
using Vellaren.Services.Export;
using Vellaren.Services.Settings;

namespace Vellaren.ViewModels
{
    /// <summary>
    /// Exports the chosen sheets as one DWG each, one consolidated DXF with a layout per sheet,
    /// and/or one PDF each, into the destination folder, which is remembered between sessions.
    /// </summary>
    public class ExportarViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Label for the entry that stands for no named configuration; Exportar turns it into null.
        /// </summary>
        private const string ConfiguracaoPadrao = "(Padrão)";

        private readonly Document _doc;
        /// <summary>
        /// One service instance per window, used both to list the sheets and configurations and to
        /// export.
        /// </summary>
        private readonly ExportDWGService _dwgService;

        private string _pastaDestino;
        private string _configuracaoSelecionada = ConfiguracaoPadrao;
        private string _nomeDxfConsolidado;
        private bool _exportarDwg = true;
        private bool _exportarDxf;
        private bool _exportarPdf;
        private string _status = "";

        public event Action SolicitarFechamento;
        public event PropertyChangedEventHandler PropertyChanged;

        public LicencaInfo? Licenca { get; }

        public ObservableCollection<SheetItem> Pranchas { get; } = new ObservableCollection<SheetItem>();
        public List<string> Configuracoes { get; }

        public string ConfiguracaoSelecionada
        {
            get => _configuracaoSelecionada;
            set { _configuracaoSelecionada = value; Notify(nameof(ConfiguracaoSelecionada)); }
        }

        public string PastaDestino
        {
            get => _pastaDestino;
            set { _pastaDestino = value; Notify(nameof(PastaDestino)); }
        }

        public string NomeDxfConsolidado
        {
            get => _nomeDxfConsolidado;
            set { _nomeDxfConsolidado = value; Notify(nameof(NomeDxfConsolidado)); }
        }

        public bool ExportarDwgIndividual { get => _exportarDwg; set { _exportarDwg = value; Notify(nameof(ExportarDwgIndividual)); } }
        public bool ExportarDxfConsolidado { get => _exportarDxf; set { _exportarDxf = value; Notify(nameof(ExportarDxfConsolidado)); } }
        public bool ExportarPdfIndividual { get => _exportarPdf; set { _exportarPdf = value; Notify(nameof(ExportarPdfIndividual)); } }

        public string Status
        {
            get => _status;
            set { _status = value; Notify(nameof(Status)); Notify(nameof(TemStatus)); }
        }
        public bool TemStatus => !string.IsNullOrEmpty(_status);

        public int QtdSelecionadas => Pranchas.Count(p => p.IsSelected);

        public ICommand SelecionarTodasCommand { get; }
        public ICommand LimparSelecaoCommand { get; }
        public ICommand EscolherPastaCommand { get; }
        public ICommand ExportarCommand { get; }

        public ExportarViewModel(Document doc, LicencaInfo? licenca)
        {
            _doc = doc;
            Licenca = licenca;
            _dwgService = new ExportDWGService(doc);
            // With no saved folder the field is empty, so Exportar asks for a folder.
            _pastaDestino = UserSettingsService.UltimaPastaDestino ?? "";
            // The consolidated DXF is named after the project title until edited.
            _nomeDxfConsolidado = Sanitizar(doc.Title);

            Configuracoes = new List<string> { ConfiguracaoPadrao };
            // The default entry stays first, ahead of the configurations the document has.
            Configuracoes.AddRange(_dwgService.ListarConfiguracoesExportacao());

            foreach (var sheet in _dwgService.GetAllSheets())
            {
                var item = new SheetItem
                {
                    RevitId     = sheet.Id,
                    Number      = sheet.SheetNumber,
                    Name        = sheet.Name,
                    NomeArquivo = Sanitizar($"{sheet.SheetNumber} - {sheet.Name}"),
                    IsSelected  = true,
                };
                // Any property change on a sheet re-raises QtdSelecionadas, which recounts the
                // list, so the shown count follows each checkbox.
                item.PropertyChanged += (_, _) => Notify(nameof(QtdSelecionadas));
                Pranchas.Add(item);
            }

            SelecionarTodasCommand = new RelayCommand(_ => SetTodasSelecionadas(true));
            LimparSelecaoCommand   = new RelayCommand(_ => SetTodasSelecionadas(false));
            EscolherPastaCommand   = new RelayCommand(_ => EscolherPasta());
            ExportarCommand        = new RelayCommand(_ => Exportar());
        }

        private void SetTodasSelecionadas(bool valor)
        {
            // Each item raises its own change, so the count is re-notified once per sheet.
            foreach (var p in Pranchas) p.IsSelected = valor;
        }

        private void EscolherPasta()
        {
            // Null means the picker was cancelled, and the current folder is kept.
            var pasta = FolderPickerService.PickFolder();
            if (pasta != null) PastaDestino = pasta;
        }

        private void Exportar()
        {
            // Sheets are looked up again by id, and ids that no longer resolve to a ViewSheet are
            // dropped without a message.
            var selecionadas = Pranchas.Where(p => p.IsSelected)
                .Select(p => (item: p, sheet: _doc.GetElement(p.RevitId) as ViewSheet))
                .Where(p => p.sheet != null)
                .ToList();

            // The checks run in this order, and only the first failing one is reported.
            if (selecionadas.Count == 0) { Status = "Nenhuma prancha selecionada."; return; }
            if (string.IsNullOrWhiteSpace(PastaDestino)) { Status = "Escolha a pasta de destino."; return; }
            if (!ExportarDwgIndividual && !ExportarDxfConsolidado && !ExportarPdfIndividual)
            { Status = "Escolha ao menos um formato de saída."; return; }

            // The folder is remembered as soon as the checks pass, even if the export then fails.
            UserSettingsService.UltimaPastaDestino = PastaDestino;
            string? configuracao = ConfiguracaoSelecionada == ConfiguracaoPadrao ? null : ConfiguracaoSelecionada;
            var sheets = selecionadas.Select(p => p.sheet!).ToList();
            // An edited name is sanitised again; a blank one falls back to "number - name". The
            // names stay aligned with sheets by index.
            var nomes = selecionadas.Select(p => string.IsNullOrWhiteSpace(p.item.NomeArquivo)
                ? Sanitizar($"{p.item.Number} - {p.item.Name}") : Sanitizar(p.item.NomeArquivo)).ToList();
            var erros = new List<string>();

            try
            {
                // Progress shows as, for example, "[2/5] DWG: A02 - Planta".
                if (ExportarDwgIndividual)
                    erros.AddRange(_dwgService.ExportarIndividual(sheets, PastaDestino, nomes,
                        (atual, total, nome) => Status = $"[{atual}/{total}] DWG: {nome}", configuracao));

                if (ExportarDxfConsolidado)
                {
                    string nomeDxf = Sanitizar(NomeDxfConsolidado);
                    // A name that is empty after sanitising becomes "Pranchas", giving
                    // Pranchas.dxf in the destination folder.
                    if (string.IsNullOrEmpty(nomeDxf)) nomeDxf = "Pranchas";
                    erros.AddRange(_dwgService.ExportarEConsolidar(sheets,
                        Path.Combine(PastaDestino, nomeDxf + ".dxf"), s => Status = s, configuracao));
                }

                // Zip pairs each sheet with its file name by position.
                if (ExportarPdfIndividual)
                    erros.AddRange(new ExportPDFService(_doc).ExportarIndividual(sheets.Zip(nomes).ToList(), PastaDestino,
                        (atual, total, nome) => Status = $"[{atual}/{total}] PDF: {nome}"));
            }
            catch (Exception ex)
            {
                // An exception ends the try block, so the formats after the one that threw are not
                // exported; its message joins the error list.
                erros.Add(ex.Message);
            }

            if (erros.Count == 0)
            {
                // The count is of sheets sent, not of files written; with DWG and PDF both chosen,
                // 3 sheets still report 3.
                Status = $"{sheets.Count} prancha(s) exportada(s) para {PastaDestino}.";
                MessageBox.Show(Status, "Vellaren", MessageBoxButton.OK, MessageBoxImage.Information);
                // The window closes only when every chosen format finished without errors.
                SolicitarFechamento?.Invoke();
            }
            else
            {
                // Each error string is one line of the message box that follows.
                Status = $"Exportação concluída com {erros.Count} erro(s).";
                MessageBox.Show(string.Join("\n", erros), "Vellaren — Erros na exportação",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Uses the service's sanitiser, so names typed here follow the same rules as the names it
        /// builds.
        /// </summary>
        private static string Sanitizar(string nome) => ExportDWGService.Sanitizar(nome);

        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
