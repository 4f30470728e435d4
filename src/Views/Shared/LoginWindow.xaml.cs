using System.Windows;
using Vellaren.Models;
using Vellaren.Services.Licenca;
using Vellaren.ViewModels;

namespace Vellaren.Views.Shared;

public partial class LoginWindow : Window
{
    private readonly LoginViewModel _vm = new();

    public LoginWindow()
    {
        InitializeComponent();
        // A successful sign-in fills the cache, so every later command finds the licence.
        _vm.LoginSucesso        += LicencaCache.Definir;
        _vm.SolicitarFechamento += Close;
        DataContext = _vm;
    }

    /// <summary>
    /// The cached licence, or the one a sign-in in this window gets; null when the user closes the
    /// window without signing in.
    /// </summary>
    public static LicencaInfo? ObterLicenca()
    {
        var licenca = LicencaCache.Obter();
        if (licenca is not null) return licenca;

        new LoginWindow().ShowDialog();
        return LicencaCache.Obter();
    }

    // PasswordBox.Password cannot be bound, so it is copied into the view model as it is typed.
    private void TxtSenha_PasswordChanged(object sender, RoutedEventArgs e) => _vm.Senha = TxtSenha.Password;
}
