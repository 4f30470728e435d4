/*
 * Shows a modal account panel for the license that LicencaCache holds, or ends as Cancelled when
 * nothing is cached. Execute reads the cache and passes the LicencaInfo to MostrarPainelConta.
 * MostrarPainelConta builds the WPF window in code, stacking the email, the plan line, an expiry
 * line or a spacer, a divider and a column of buttons. A non-Pro license also gets an upgrade
 * button that opens a web page. Every license gets a sign-out button, which clears the cache and
 * the FirebaseService session before closing.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Vellaren.Models;
using Vellaren.Services.Licenca;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace Vellaren.Commands;

[Transaction(TransactionMode.Manual)]
public class ContaCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
    {
        // The license comes from LicencaCache.Obter, not from LoginWindow.ObterLicenca. A null
        // result ends the command as Cancelled without showing any window.
        var cached = LicencaCache.Obter();
        if (cached is null) return Result.Cancelled;

        MostrarPainelConta(cached);
        return Result.Succeeded;
    }

    private static void MostrarPainelConta(LicencaInfo licenca)
    {
        var win = new Window
        {
            Title                 = "Vellaren — Minha Conta",
            Width                 = 380,
            Height                = 260,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode            = ResizeMode.NoResize,
            Background            = new SolidColorBrush(Color.FromRgb(10, 17, 35)),
        };

        var sp = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };

        // E-mail
        sp.Children.Add(new TextBlock
        {
            Text = licenca.Email, FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 6),
        });

        // Plano
        var planoColor = licenca.EhPro
            ? Color.FromRgb(52, 211, 153)
            : Color.FromRgb(148, 163, 184);
        // Pro and lifetime combine here: an active Pro license with PlanoOrigem "vitalicio" reads
        // "Plano Pro (vitalício)". Anything that is not EhPro reads "Plano Free", and that
        // includes an inactive license whose Plano is "pro".
        sp.Children.Add(new TextBlock
        {
            Text       = licenca.EhPro ? $"Plano Pro{(licenca.EhVitalicio ? " (vitalício)" : "")}" : "Plano Free",
            FontSize   = 13,
            Foreground = new SolidColorBrush(planoColor),
            Margin     = new Thickness(0, 0, 0, 4),
        });

        // Validade (Pro com prazo)
        if (licenca.Validade.HasValue && !licenca.EhVitalicio)
        {
            // ToLocalTime treats an Unspecified-kind value as UTC and leaves a Local-kind value
            // unchanged. So the date shown depends on how Validade was created.
            sp.Children.Add(new TextBlock
            {
                Text       = $"Válido até {licenca.Validade.Value.ToLocalTime():dd/MM/yyyy}",
                FontSize   = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin     = new Thickness(0, 0, 0, 20),
            });
        }
        else
        {
            // The empty Border keeps the same 20 units of space that the expiry line's bottom
            // margin would give. This way the divider sits at the same height in both cases.
            sp.Children.Add(new Border { Height = 20 });
        }

        sp.Children.Add(new Border
        {
            Height     = 1,
            Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            Margin     = new Thickness(0, 0, 0, 20)
        });

        var buttons = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Stretch };

        // Upgrade
        if (!licenca.EhPro)
        {
            var btnUpgrade = new Button
            {
                Content         = "Fazer upgrade para Pro →",
                Height          = 38,
                FontSize        = 13,
                FontWeight      = FontWeights.SemiBold,
                Background      = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                Foreground      = Brushes.White,
                BorderThickness = new Thickness(0),
                Margin          = new Thickness(0, 0, 0, 10),
                Cursor          = System.Windows.Input.Cursors.Hand
            };
            // The handler captures win, so a click closes this same dialog after the page is
            // launched. UseShellExecute = true makes Process.Start hand the web address to the
            // shell instead of trying to run it as an executable.
            btnUpgrade.Click += (_, _) =>
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo("https://vendor.example/plugin#planos")
                    { UseShellExecute = true });
                win.Close();
            };
            buttons.Children.Add(btnUpgrade);
        }

        // Sair da conta
        var btnSair = new Button
        {
            Content         = "Sair da conta",
            Height          = 36,
            FontSize        = 12,
            Background      = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            Foreground      = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            BorderThickness = new Thickness(0),
            Cursor          = System.Windows.Input.Cursors.Hand
        };
        btnSair.Click += (_, _) =>
        {
            // The cache is cleared, then the session, and only then does the window close. The
            // message box therefore appears after the panel is gone, not over it.
            LicencaCache.Limpar();
            FirebaseService.LimparSessao();
            win.Close();
            MessageBox.Show(
                "Sessão encerrada. Faça login novamente ao usar o plugin.",
                "Vellaren", MessageBoxButton.OK, MessageBoxImage.Information);
        };
        buttons.Children.Add(btnSair);

        sp.Children.Add(buttons);
        win.Content = sp;
        // ShowDialog blocks until the window closes, so Execute returns Succeeded only after the
        // user dismisses the panel by any route.
        win.ShowDialog();
    }
}
