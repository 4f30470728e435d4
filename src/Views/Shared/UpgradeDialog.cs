/*
 * Builds and shows, entirely in code, a modal window telling the user that a named feature belongs
 * to the paid plan. Mostrar assembles a two-row grid. The top row holds a stack with a badge, a
 * title quoting the feature name, an optional description and a fixed list of paid features. The
 * bottom row is a footer with two buttons. One button opens the upgrade page in the default
 * browser and closes the window, and the other only closes it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Vellaren.Views.Shared;

/// <summary>
/// Dialog visual bonito exibido quando usuario FREE tenta usar recurso paid.
/// </summary>
public static class UpgradeDialog
{
    /// <summary>
    /// Target handed to the shell when the upgrade button is clicked.
    /// </summary>
    private const string UrlUpgrade = "https://vellaren.example/plugin";

    /// <summary>
    /// nomeRecurso is wrapped in quotation marks inside the title, and descricao adds a paragraph
    /// only when it is not null, empty or whitespace.
    /// </summary>
    public static void Mostrar(string nomeRecurso, string descricao = "")
    {
        var win = new Window
        {
            Title = "Vellaren — Recurso exclusivo Pro",
            Width = 460,
            Height = 310,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(10, 17, 35))
        };

        var grid = new Grid();
        // Row 0 takes all remaining height for the content and row 1 sizes to the footer, which
        // keeps the buttons at the bottom of the fixed 460×310 window.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Content area
        var content = new StackPanel
        {
            Margin = new Thickness(32, 30, 32, 20)
        };

        // PRO badge
        var badge = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 0, 16),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = "VELLAREN PRO",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            }
        };
        content.Children.Add(badge);

        // Titulo
        content.Children.Add(new TextBlock
        {
            Text = "“" + nomeRecurso + "” é exclusivo do plano Pro",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });

        // Descricao
        if (!string.IsNullOrWhiteSpace(descricao))
        {
            content.Children.Add(new TextBlock
            {
                Text = descricao,
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 20)
            });
        }

        // Features
        string[] featuresPro = {
            "✓  Criar Elevações automáticas (4 vistas por ambiente)",
            "✓  Quadro de Aberturas com numeração automática",
            "✓  Exportar DWG / DXF / PDF ilimitado",
            "✓  Renomear Pranchas em lote",
            "✓  Numeração de Vagas de Estacionamento",
            "✓  Gerenciador de Materiais avançado"
        };
        // Each paid-feature string becomes its own text line with a small top margin.
        foreach (var f in featuresPro)
        {
            content.Children.Add(new TextBlock
            {
                Text = f,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 210, 160)),
                Margin = new Thickness(0, 3, 0, 0)
            });
        }

        // The content goes in the stretching row 0, and the footer goes in the auto-sized row 1
        // below it.
        Grid.SetRow(content, 0);
        grid.Children.Add(content);

        // Footer
        var footer = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(17, 24, 46)),
            Padding = new Thickness(32, 14, 32, 14)
        };

        var footerStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var btnUpgrade = new Button
        {
            Content = "Ver planos →",
            Width = 140,
            Height = 36,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 0, 10, 0),
            Cursor = Cursors.Hand
        };
        btnUpgrade.Click += (_, _) =>
        {
            // UseShellExecute is needed so the address is passed to the system's default handler
            // instead of being treated as an executable path.
            Process.Start(new ProcessStartInfo(UrlUpgrade) { UseShellExecute = true });
            win.Close();
        };

        // IsCancel lets the Escape key activate this button, so Escape also dismisses the dialog.
        var btnClose = new Button
        {
            Content = "Fechar",
            Width = 80,
            Height = 36,
            FontSize = 13,
            IsCancel = true
        };
        btnClose.Click += (_, _) => win.Close();

        footerStack.Children.Add(btnUpgrade);
        footerStack.Children.Add(btnClose);
        footer.Child = footerStack;

        Grid.SetRow(footer, 1);
        grid.Children.Add(footer);

        win.Content = grid;
        // ShowDialog blocks the caller until either button or the window's own close box dismisses
        // the window.
        win.ShowDialog();
    }
}
