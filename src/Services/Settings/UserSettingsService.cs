using System;
using System.Collections.Generic;
using System.IO;

namespace Vellaren.Services.Settings
{
    public static class UserSettingsService
    {
        /// <summary>
        /// Per-user file under the roaming application data folder, one "key=value" pair per line.
        /// </summary>
        private static readonly string _settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Vellaren", "settings.txt");

        public static string? UltimaPastaDestino
        {
            get => Ler("UltimaPastaDestino");
            // A null value is stored as an empty string, so reading it back yields "" rather than
            // null.
            set => Salvar("UltimaPastaDestino", value ?? "");
        }

        /// <summary>Folder of the settings file; other per-user files live beside it.</summary>
        public static string Pasta => Path.GetDirectoryName(_settingsPath)!;

        /// <summary>Web API key of the sign-in service; none set means sign-in is not configured.</summary>
        public static string? FirebaseApiKey
        {
            get => Ler("FirebaseApiKey");
            set => Salvar("FirebaseApiKey", value ?? "");
        }

        /// <summary>Project whose database holds the licences.</summary>
        public static string? FirebaseProjeto
        {
            get => Ler("FirebaseProjeto");
            set => Salvar("FirebaseProjeto", value ?? "");
        }

        /// <summary>
        /// Optional address that the sign-in and database requests go through instead of the
        /// service's own hosts (an emulator or the stand-in server).
        /// </summary>
        public static string? FirebaseServidor
        {
            get => Ler("FirebaseServidor");
            set => Salvar("FirebaseServidor", value ?? "");
        }

        /// <summary>Address of the update manifest; none set means no update check.</summary>
        public static string? UrlAtualizacao
        {
            get => Ler("UrlAtualizacao");
            set => Salvar("UrlAtualizacao", value ?? "");
        }

        private static string? Ler(string chave)
        {
            try
            {
                if (!File.Exists(_settingsPath)) return null;
                var linhas = File.ReadAllLines(_settingsPath);
                foreach (var linha in linhas)
                {
                    // Splitting at the first '=' only keeps any further '=' inside the value, such
                    // as in paths.
                    var partes = linha.Split('=', 2);
                    // Keys are compared after trimming, and the first matching line wins.
                    if (partes.Length == 2 && partes[0].Trim() == chave)
                        return partes[1].Trim();
                }
            }
            catch { }
            return null;
        }

        private static void Salvar(string chave, string valor)
        {
            try
            {
                // Creates the "Vellaren" folder on first save, since WriteAllLines does not create
                // directories.
                Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
                var linhas = File.Exists(_settingsPath)
                    ? new List<string>(File.ReadAllLines(_settingsPath))
                    : new List<string>();

                bool encontrado = false;
                for (int i = 0; i < linhas.Count; i++)
                {
                    var partes = linhas[i].Split('=', 2);
                    if (partes.Length == 2 && partes[0].Trim() == chave)
                    {
                        linhas[i] = chave + "=" + valor;
                        encontrado = true;
                        break;
                    }
                }
                if (!encontrado) linhas.Add(chave + "=" + valor);
                // The whole file is rewritten, and lines with other keys are preserved unchanged.
                File.WriteAllLines(_settingsPath, linhas);
            }
            catch { }
        }
    }
}
