/*
 * Exports Revit sheets in two ways: one DWG file per sheet into a chosen folder, or one DXF per
 * sheet into a temporary folder that is then merged by DxfConsolidatorService into a single
 * multi-layout DXF. Export options come from a named export setup when one is given and found,
 * otherwise from defaults. Both export paths return a list of error messages and keep going past
 * failures. Progress callbacks are followed by FlushDispatcher, so the WPF interface can redraw
 * during the long synchronous loop.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Vellaren.Services.Export
{
    public class ExportDWGService
    {
        private readonly Document _doc;

        public ExportDWGService(Document doc) => _doc = doc;

        /// <summary>
        /// Sheets are sorted by SheetNumber as text, so for example "A-10" comes before "A-2".
        /// </summary>
        public List<ViewSheet> GetAllSheets()
            => new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .OrderBy(s => s.SheetNumber)
                .ToList();

        public List<string> ListarConfiguracoesExportacao()
        {
            try
            {
                // Any failure, or a null from the API, yields an empty list instead of an
                // exception.
                return ExportDWGSettings.ListNames(_doc)?.ToList() ?? new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// A named setup that is missing or fails to load quietly falls back to the defaults below,
        /// with no error reported.
        /// </summary>
        private DWGExportOptions ObterOpcoesDwg(string? nomeConfiguracao)
        {
            if (!string.IsNullOrWhiteSpace(nomeConfiguracao))
            {
                try
                {
                    var settings = ExportDWGSettings.FindByName(_doc, nomeConfiguracao);
                    if (settings != null)
                        return settings.GetDWGExportOptions();
                }
                catch { }
            }

            var opcoes = new DWGExportOptions();
            opcoes.FileVersion = ACADVersion.R2018;
            opcoes.MergedViews = true;
            return opcoes;
        }

        /// <summary>
        /// Same fallback rule as for DWG, but the defaults here are the API's own DXF options.
        /// </summary>
        private DXFExportOptions ObterOpcoesDxf(string? nomeConfiguracao)
        {
            if (!string.IsNullOrWhiteSpace(nomeConfiguracao))
            {
                try
                {
                    var settings = ExportDWGSettings.FindByName(_doc, nomeConfiguracao);
                    if (settings != null)
                        return settings.GetDXFExportOptions();
                }
                catch { }
            }

            return new DXFExportOptions();
        }

        public List<string> ExportarEConsolidar(
            IEnumerable<ViewSheet> pranchas,
            string caminhoSaidaDxf,
            Action<string>? onStatus = null,
            string? nomeConfiguracao = null)
        {
            var lista = pranchas.ToList();
            var erros = new List<string>();

            // This is a fixed shared temp folder. Old .dxf files are cleared first so a file from
            // an earlier run is not mistaken for this run's output; a locked file is left there,
            // and its write time is kept so that it only counts once an export rewrites it.
            var pastaTemp = Path.Combine(Path.GetTempPath(), "VellarenDXF");
            Directory.CreateDirectory(pastaTemp);

            foreach (var arquivo in Directory.GetFiles(pastaTemp, "*.dxf"))
            {
                try { File.Delete(arquivo); } catch { }
            }
            // Only files that survived the deletion are listed here, mapped to their current write
            // times. The path key is compared case-insensitively, to match Windows file names.
            var antigos = Directory.GetFiles(pastaTemp, "*.dxf")
                .ToDictionary(f => f, File.GetLastWriteTimeUtc, StringComparer.OrdinalIgnoreCase);

            var opcoesDxf = ObterOpcoesDxf(nomeConfiguracao);
            var entradas = new List<DxfConsolidatorService.EntradaPrancha>();

            for (int i = 0; i < lista.Count; i++)
            {
                var sheet = lista[i];
                // The temporary file name comes from the sheet number alone, while the full number
                // and name are kept for messages and the layout name.
                var nome = Sanitizar(sheet.SheetNumber ?? "");
                var display = $"{sheet.SheetNumber} - {sheet.Name}";

                onStatus?.Invoke($"[{i + 1}/{lista.Count}] Exportando: {display}");
                FlushDispatcher();

                try
                {
                    var viewIds = new List<ElementId> { sheet.Id };

                    _doc.Export(
                        pastaTemp,
                        nome,
                        viewIds,
                        opcoesDxf);

                    // The export writes nome plus ".dxf" into the folder, so this is where its
                    // output is expected.
                    var dxfPath = Path.Combine(pastaTemp, nome + ".dxf");

                    // A file counts as this run's output if it did not exist before the run or if
                    // its write time has changed since.
                    if (File.Exists(dxfPath) &&
                        (!antigos.TryGetValue(dxfPath, out var antes) || File.GetLastWriteTimeUtc(dxfPath) != antes))
                    {
                        entradas.Add(new DxfConsolidatorService.EntradaPrancha
                        {
                            CaminhoDxf = dxfPath,
                            NomeLayout = display
                        });
                    }
                    else
                    {
                        erros.Add($"DXF não gerado: {display}");
                    }
                }
                catch (Exception ex)
                {
                    erros.Add($"Erro ao exportar {display}: {ex.Message}");
                }
            }

            // With nothing exported, consolidation is skipped and no output DXF is written. The
            // summary message is placed first in the list.
            if (entradas.Count == 0)
            {
                erros.Insert(0, "Nenhuma prancha foi exportada com sucesso.");
                return erros;
            }

            onStatus?.Invoke("Consolidando layouts...");
            FlushDispatcher();

            var consolidador = new DxfConsolidatorService();
            var errosConsolidacao = consolidador.Consolidar(
                entradas,
                caminhoSaidaDxf,
                onProgresso: (atual, total, nomeAtual) =>
                {
                    onStatus?.Invoke($"[{atual}/{total}] {nomeAtual}");
                    FlushDispatcher();
                });

            // Consolidation errors follow the export errors, so the list reads in processing
            // order.
            erros.AddRange(errosConsolidacao);
            return erros;
        }

        public List<string> ExportarIndividual(
            IEnumerable<ViewSheet> pranchas,
            string pastaDestino,
            IList<string>? nomesPersonalizados = null,
            Action<int, int, string>? onProgresso = null,
            string? nomeConfiguracao = null)
        {
            var erros = new List<string>();
            var lista = pranchas.ToList();

            Directory.CreateDirectory(pastaDestino);

            var opcoesDwg = ObterOpcoesDwg(nomeConfiguracao);

            for (int i = 0; i < lista.Count; i++)
            {
                var sheet = lista[i];
                // A custom name is used by position when the list is long enough; otherwise the
                // name is the sheet number plus the first 40 characters of the sheet name,
                // cleaned. Custom names are used as given, without cleaning.
                string nome = nomesPersonalizados != null && i < nomesPersonalizados.Count
                    ? nomesPersonalizados[i]
                    : Sanitizar($"{sheet.SheetNumber} - {sheet.Name.Substring(0, Math.Min(sheet.Name.Length, 40))}");

                onProgresso?.Invoke(i + 1, lista.Count, nome);

                try
                {
                    var viewIds = new List<ElementId> { sheet.Id };

                    // Export returns false when no file is written; that case is reported without
                    // an exception.
                    if (!_doc.Export(
                        pastaDestino,
                        nome,
                        viewIds,
                        opcoesDwg))
                        erros.Add($"{nome}: DWG não gerado.");
                }
                catch (Exception ex)
                {
                    erros.Add($"{nome}: {ex.Message}");
                }
            }

            return erros;
        }

        /// <summary>
        /// Invoking an empty action at Background priority returns only after work queued at higher
        /// priority, such as rendering, has run, so status text set just before shows on screen.
        /// </summary>
        private static void FlushDispatcher()
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() => { },
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Removes every character that is not allowed in file names and trims. For example,
        /// "A/101" becomes "A101".
        /// </summary>
        internal static string Sanitizar(string nome)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                nome = nome.Replace(c.ToString(), "");
            return nome.Trim();
        }
    }
}
