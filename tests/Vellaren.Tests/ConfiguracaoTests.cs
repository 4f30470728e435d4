/*
 * Checks that saving one user setting keeps the others and keeps values that contain "=", and that
 * the update check reports a manifest with a higher version but not one equal to the running
 * assembly's. The ServidorStandIn fixture serves its Pasta folder over loopback, so the test
 * writes JSON manifests there and requests them by URL.
 */
using Vellaren.Services.Settings;
using Vellaren.Services.Update;
using Xunit;

namespace Vellaren.Tests;

public class ConfiguracaoTests : IClassFixture<ServidorStandIn>
{
    private readonly ServidorStandIn _servidor;

    public ConfiguracaoTests(ServidorStandIn servidor) => _servidor = servidor;

    [Fact]
    public void Salvar_uma_chave_mantem_as_outras_e_valores_com_igual()
    {
        UserSettingsService.UltimaPastaDestino = "/projetos/a=b";
        UserSettingsService.UrlAtualizacao     = "http://127.0.0.1/manifesto.json?canal=beta";
        UserSettingsService.UltimaPastaDestino = "/projetos/c=d=e";

        Assert.Equal("/projetos/c=d=e", UserSettingsService.UltimaPastaDestino);
        Assert.Equal("http://127.0.0.1/manifesto.json?canal=beta", UserSettingsService.UrlAtualizacao);
    }

    [Fact]
    public async Task Manifesto_mais_novo_e_avisado_e_igual_nao()
    {
        // ToString(3) keeps major.minor.build, so igual.json carries exactly the three-part
        // version of the assembly under test.
        string atual = typeof(UpdateService).Assembly.GetName().Version!.ToString(3);
        File.WriteAllText(Path.Combine(_servidor.Pasta, "nova.json"), "{ \"versao\": \"99.0\", \"url\": \"http://127.0.0.1/v99\" }");
        File.WriteAllText(Path.Combine(_servidor.Pasta, "igual.json"), $"{{ \"versao\": \"{atual}\" }}");

        var nova = await UpdateService.VerificarAsync(_servidor.Endereco + "/nova.json");

        Assert.Equal("99.0", nova?.Versao);
        Assert.Null(await UpdateService.VerificarAsync(_servidor.Endereco + "/igual.json"));
    }
}
