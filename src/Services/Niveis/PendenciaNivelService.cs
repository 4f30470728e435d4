using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Vellaren.Services.Settings;

namespace Vellaren.Services.Niveis
{
    /// <summary>A level change made in one file, to be applied in the project's other files.</summary>
    public class PendenciaNivel
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string ArquivoOrigem { get; set; } = "";
        public string NivelOrigemNome { get; set; } = "";
        public double CotaAntigaM { get; set; }
        public double CotaNovaM { get; set; }
        public double DeltaM => CotaNovaM - CotaAntigaM;
        public DateTime CriadoEm { get; set; } = DateTime.Now;
        /// <summary>The files the change has already been applied to.</summary>
        public List<string> AplicadoEm { get; set; } = new();
    }

    /// <summary>
    /// Keeps the pending level changes in a file beside the add-in's settings, so a change made in
    /// one Revit instance can be applied in another one that has a linked file of the project open.
    /// </summary>
    public static class PendenciaNivelService
    {
        private static string Caminho => Path.Combine(UserSettingsService.Pasta, "pendencias_niveis.json");

        /// <summary>Files are told apart by their title, the name Revit shows for them.</summary>
        private static string Arquivo(Document doc) => doc.Title;

        public static void Registrar(Document doc, string nivelNome, double cotaAntigaM, double cotaNovaM)
        {
            var lista = Ler();
            lista.Add(new PendenciaNivel
            {
                ArquivoOrigem   = Arquivo(doc),
                NivelOrigemNome = nivelNome,
                CotaAntigaM     = cotaAntigaM,
                CotaNovaM       = cotaNovaM,
            });
            Gravar(lista);
        }

        /// <summary>The changes made in other files and not yet applied to this one, oldest first.</summary>
        public static List<PendenciaNivel> ListarPendentesParaEsteArquivo(Document doc)
        {
            string arquivo = Arquivo(doc);
            return Ler()
                .Where(p => p.ArquivoOrigem != arquivo && !p.AplicadoEm.Contains(arquivo))
                .OrderBy(p => p.CriadoEm)
                .ToList();
        }

        public static void MarcarAplicado(Document doc, string id)
        {
            var lista = Ler();
            var pendencia = lista.FirstOrDefault(p => p.Id == id);
            if (pendencia == null || pendencia.AplicadoEm.Contains(Arquivo(doc))) return;
            pendencia.AplicadoEm.Add(Arquivo(doc));
            Gravar(lista);
        }

        private static List<PendenciaNivel> Ler()
        {
            try
            {
                return File.Exists(Caminho)
                    ? JsonSerializer.Deserialize<List<PendenciaNivel>>(File.ReadAllText(Caminho)) ?? new()
                    : new();
            }
            catch { return new(); }
        }

        private static void Gravar(List<PendenciaNivel> lista)
        {
            Directory.CreateDirectory(UserSettingsService.Pasta);
            File.WriteAllText(Caminho, JsonSerializer.Serialize(lista, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
