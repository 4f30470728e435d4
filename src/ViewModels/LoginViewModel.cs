/*
 * Backs a login screen: it holds the e-mail and password fields, runs sign-in or a password-reset
 * request through FirebaseService, and reports the result as Erro or Mensagem text. EntrarAsync
 * chains login, licence lookup and an active-licence check, and raises LoginSucesso and then
 * SolicitarFechamento only when all three pass. Logando is true while a request runs, and
 * PodeLogar, its negation, is the can-execute condition of both commands. Each setter raises
 * PropertyChanged for itself and for any flag derived from it.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Vellaren.Commands;
using Vellaren.Services.Licenca;

namespace Vellaren.ViewModels
{
    public class LoginViewModel : INotifyPropertyChanged
    {
        private string _email    = "";
        private string _senha    = "";
        private string _erro     = "";
        private string _mensagem = "";
        private bool   _logando;

        public string Email    { get => _email;    set { _email    = value; Notify(); } }
        public string Senha    { get => _senha;    set { _senha    = value; Notify(); } }
        /// <summary>
        /// TemErro is computed from _erro and has no setter, so it must be notified here or
        /// bindings on it stay stale.
        /// </summary>
        public string Erro     { get => _erro;     set { _erro     = value; Notify(); Notify(nameof(TemErro)); } }
        public bool   Logando  { get => _logando;  set { _logando  = value; Notify(); Notify(nameof(PodeLogar)); } }
        public string Mensagem { get => _mensagem; set { _mensagem = value; Notify(); Notify(nameof(TemMensagem)); } }
        public bool TemErro     => !string.IsNullOrEmpty(_erro);
        public bool TemMensagem => !string.IsNullOrEmpty(_mensagem);
        public bool PodeLogar   => !_logando;

        // Disparado quando login é aprovado
        public event Action<Models.LicencaInfo> LoginSucesso;
        public event Action SolicitarFechamento;

        public ICommand EntrarCommand  { get; }
        public ICommand EsqueciCommand { get; }

        public LoginViewModel()
        {
            // Both commands use PodeLogar as their can-execute check, so neither is meant to run
            // while a request is in progress.
            EntrarCommand  = new RelayCommand(async () => await EntrarAsync(),   () => PodeLogar);
            EsqueciCommand = new RelayCommand(async () => await EsqueciAsync(),  () => PodeLogar);
        }

        private async Task EsqueciAsync()
        {
            Erro = ""; Mensagem = "";
            // The e-mail is checked before Logando is set, so an empty field never enters the busy
            // state.
            if (string.IsNullOrWhiteSpace(Email)) { Erro = "Digite seu e-mail acima para receber o link de redefinição."; return; }
            Logando = true;
            try
            {
                var res = await FirebaseService.EnviarResetSenhaAsync(Email.Trim());
                // The service returns null on success and an error text otherwise.
                if (res != null) { Erro = res; return; }
                Mensagem = "E-mail enviado! Verifique sua caixa de entrada.";
            }
            finally { Logando = false; }
        }

        private async Task EntrarAsync()
        {
            Erro     = "";
            Mensagem = "";
            // Logando is set inside the sequence guarded by finally, so every early return below
            // still clears it.
            Logando  = true;

            try
            {
                if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Senha))
                { Erro = "Preencha e-mail e senha."; return; }

                var (sess, erroLogin) = await FirebaseService.LoginAsync(Email.Trim(), Senha);
                // The service's own message is preferred, with a generic text when it gives none.
                if (sess == null) { Erro = erroLogin ?? "Erro ao entrar."; return; }

                var (licenca, erroLic) = await FirebaseService.GetLicencaAsync(sess);
                if (licenca == null) { Erro = erroLic ?? "Sem licença."; return; }
                // A licence that was found but is inactive is still rejected.
                if (!licenca.Ativo)  { Erro = "Licença inativa ou expirada. Entre em contato com o suporte."; return; }

                // Dispara event e fecha a View via SolicitarFechamento
                LoginSucesso?.Invoke(licenca);
                // LoginSucesso fires before the close request, so subscribers receive the licence
                // before the view goes away.
                SolicitarFechamento?.Invoke();
            }
            catch (Exception ex)
            {
                // Exceptions from the service calls become error text instead of escaping the
                // async command.
                Erro = "Erro inesperado: " + ex.Message;
            }
            finally
            {
                Logando = false;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        private void Notify([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
