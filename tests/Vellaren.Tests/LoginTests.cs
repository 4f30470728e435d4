/*
 * Tests LoginViewModel against the server at the ServidorStandIn fixture's address. A missing
 * password is caught before any request. A refused login shows the server's message and raises
 * neither success nor close. The forgot-password command first asks for the e-mail, then reports
 * it sent. Each test polls Logando, because the commands give no task to await.
 */
using Vellaren.Services.Settings;
using Vellaren.ViewModels;
using Xunit;

namespace Vellaren.Tests;

public class LoginTests : IClassFixture<ServidorStandIn>
{
    /// <summary>
    /// The settings are static, so each test instance sets them before any command runs.
    /// </summary>
    public LoginTests(ServidorStandIn servidor)
    {
        UserSettingsService.FirebaseApiKey   = "chave-de-teste";
        UserSettingsService.FirebaseProjeto  = "projeto-de-teste";
        UserSettingsService.FirebaseServidor = servidor.Endereco;
    }

    /// <summary>The commands run async void, so the test waits for the request to end.</summary>
    private static async Task Esperar(LoginViewModel vm)
    {
        // Polls every 20 ms up to 500 times, about ten seconds, then fails if the request is still
        // running.
        for (int i = 0; i < 500 && vm.Logando; i++) await Task.Delay(20);
        Assert.False(vm.Logando);
    }

    [Fact]
    public async Task Entrar_sem_senha_pede_os_campos_e_nao_chama_o_servidor()
    {
        var vm = new LoginViewModel { Email = "usuario@exemplo.com" };
        bool sucesso = false;
        // The flag catches a success event raised by mistake.
        vm.LoginSucesso += _ => sucesso = true;

        vm.EntrarCommand.Execute(null);
        await Esperar(vm);

        Assert.Equal("Preencha e-mail e senha.", vm.Erro);
        Assert.False(sucesso);
    }

    [Fact]
    public async Task Entrar_recusado_pelo_servidor_mostra_o_erro_e_nao_loga()
    {
        var vm = new LoginViewModel { Email = "usuario@exemplo.com", Senha = "senha" };
        bool sucesso = false, fechou = false;
        vm.LoginSucesso += _ => sucesso = true;
        vm.SolicitarFechamento += () => fechou = true;

        vm.EntrarCommand.Execute(null);
        await Esperar(vm);

        Assert.Equal("E-mail ou senha incorretos.", vm.Erro);
        // PodeLogar is true again after the refusal, so the user can retry.
        Assert.True(vm.PodeLogar);
        Assert.False(sucesso || fechou);
    }

    [Fact]
    public async Task Esqueci_a_senha_pede_o_email_e_depois_envia()
    {
        var vm = new LoginViewModel();

        // With no e-mail yet, the prompt lands in Erro and nothing is sent.
        vm.EsqueciCommand.Execute(null);
        await Esperar(vm);
        Assert.Equal("Digite seu e-mail acima para receber o link de redefinição.", vm.Erro);

        vm.Email = "usuario@exemplo.com";
        vm.EsqueciCommand.Execute(null);
        await Esperar(vm);
        // The later success clears the earlier prompt from Erro.
        Assert.Equal("", vm.Erro);
        Assert.Equal("E-mail enviado! Verifique sua caixa de entrada.", vm.Mensagem);
    }
}
