using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using Vellaren.Services.Settings;

namespace Vellaren.Services.Update;

/// <summary>The update manifest: <c>{ "versao": "1.2.0", "url": "..." }</c>.</summary>
public record ManifestoAtualizacao(string Versao, string? Url);

public static class UpdateService
{
    /// <summary>
    /// Returns at once; the manifest is read on the thread pool and any failure is silent, so
    /// Revit's start never waits on or fails for the network.
    /// </summary>
    public static void ChecarEmBackground()
    {
        string? url = UserSettingsService.UrlAtualizacao;
        if (string.IsNullOrWhiteSpace(url)) return;

        _ = Task.Run(async () =>
        {
            try
            {
                var nova = await VerificarAsync(url);
                if (nova is not null) Avisar(nova);
            }
            catch { }
        });
    }

    /// <summary>The manifest when its version is newer than this add-in's; otherwise null.</summary>
    public static async Task<ManifestoAtualizacao?> VerificarAsync(string url)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var manifesto = JsonSerializer.Deserialize<ManifestoAtualizacao>(
            await http.GetStringAsync(url), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        if (manifesto is null || !Version.TryParse(manifesto.Versao, out var remota)) return null;
        var atual = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
        return Normalizar(remota) > Normalizar(atual) ? manifesto : null;
    }

    /// <summary>"1.2" and "1.2.0.0" are the same version.</summary>
    private static Version Normalizar(Version v)
        => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static void Avisar(ManifestoAtualizacao nova)
    {
        string texto = $"Uma nova versão do Vellaren ({nova.Versao}) está disponível.";
        if (!string.IsNullOrWhiteSpace(nova.Url)) texto += $"\n\nBaixe em: {nova.Url}";
        MessageBox.Show(texto, "Vellaren — Atualização", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
