/*
 * Tests the license service against the server whose address comes from the ServidorStandIn
 * fixture. A refused login gives the Portuguese message and stores no session. A refused license
 * read or refresh gives nothing. An empty API key is reported as not configured. The plan and
 * module rules of LicencaInfo are checked directly. The settings are static, so each test sets
 * what it needs before calling.
 */
using Vellaren.Models;
using Vellaren.Services.Licenca;
using Vellaren.Services.Settings;
using Xunit;

namespace Vellaren.Tests;

public class LicencaTests : IClassFixture<ServidorStandIn>
{
    private readonly ServidorStandIn _servidor;

    public LicencaTests(ServidorStandIn servidor) => _servidor = servidor;

    /// <summary>
    /// Runs first in each test that reaches the server, because the settings are static and another
    /// test may have emptied the key.
    /// </summary>
    private void ConfigurarServidor()
    {
        UserSettingsService.FirebaseApiKey   = "chave-de-teste";
        UserSettingsService.FirebaseProjeto  = "projeto-de-teste";
        UserSettingsService.FirebaseServidor = _servidor.Endereco;
    }

    [Fact]
    public async Task Login_recusado_pelo_servidor_da_mensagem_em_portugues_e_nao_salva_sessao()
    {
        ConfigurarServidor();
        // Clears any session a previous test stored, so the null check below shows this login
        // saved none.
        FirebaseService.LimparSessao();

        var (sessao, erro) = await FirebaseService.LoginAsync("usuario@exemplo.com", "senha");

        Assert.Null(sessao);
        Assert.Equal("E-mail ou senha incorretos.", erro);
        Assert.Null(FirebaseService.CarregarSessao());
    }

    [Fact]
    public async Task Leitura_da_licenca_e_refresh_recusados_nao_dao_licenca()
    {
        ConfigurarServidor();
        // The session is built by hand with arbitrary tokens, so no login is needed before reading
        // the license.
        var sessao = new SessaoFirebase { IdToken = "t", RefreshToken = "r", Uid = "u1" };

        var (licenca, erro) = await FirebaseService.GetLicencaAsync(sessao);

        Assert.Null(licenca);
        Assert.Equal("Acesso à licença negado. Entre em contato com o suporte.", erro);
        Assert.Null(await FirebaseService.RefreshAsync(sessao));
    }

    [Fact]
    public async Task Sem_configuracao_o_login_diz_que_nao_esta_configurado()
    {
        // Only the key is emptied. Since it is static, it stays empty for any later test that does
        // not call ConfigurarServidor.
        UserSettingsService.FirebaseApiKey = "";

        var (sessao, erro) = await FirebaseService.LoginAsync("usuario@exemplo.com", "senha");

        Assert.Null(sessao);
        Assert.Contains("não está configurado", erro);
    }

    [Fact]
    public void Regras_do_plano_e_dos_modulos()
    {
        // EhPro needs Ativo and a plan of exactly "pro". "Pro" fails, so the match is
        // case-sensitive.
        Assert.True(new LicencaInfo { Ativo = true, Plano = "pro" }.EhPro);
        Assert.False(new LicencaInfo { Ativo = true, Plano = "Pro" }.EhPro);
        Assert.False(new LicencaInfo { Ativo = false, Plano = "pro" }.EhPro);
        // EhVitalicio depends only on PlanoOrigem here; Ativo is left at its default.
        Assert.True(new LicencaInfo { PlanoOrigem = "vitalicio" }.EhVitalicio);

        Assert.True(new LicencaInfo { Ativo = true, Modulos = ["dwg"] }.TemModulo("dwg"));
        Assert.False(new LicencaInfo { Ativo = true, Modulos = ["dwg"] }.TemModulo("pdf"));
        // An inactive license grants no module, even one it lists and even with plan "pro".
        Assert.False(new LicencaInfo { Ativo = false, Plano = "pro", Modulos = ["dwg"] }.TemModulo("dwg"));
    }
}
