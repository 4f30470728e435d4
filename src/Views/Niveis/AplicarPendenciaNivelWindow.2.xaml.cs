using System.Windows;
using System.Windows.Media;
using Vellaren.Services.Niveis;

namespace Vellaren.Views.Niveis
{
    /// <summary>
    /// Modelo de linha para exibição principal da ListView de diagnóstico.
    /// Mostra categoria, descrição resumida, quantidade e risco com cor.
    /// </summary>
    public class ItemDiagnosticoVM
    {
        /// <summary>
        /// Row model for the diagnostic list; all three colours depend only on Risco.
        /// </summary>
        public string Categoria { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string Detalhe { get; set; } = "";
        public int Quantidade { get; set; }
        public RiscoNivel Risco { get; set; }

        /// <summary>
        /// Each read builds a new brush; a risk value outside the three cases gets the neutral
        /// fallback colour, here and in the two properties below.
        /// </summary>
        public SolidColorBrush CorRisco => Risco switch
        {
            RiscoNivel.Alto => new SolidColorBrush(Color.FromRgb(220, 38, 38)),
            RiscoNivel.Medio => new SolidColorBrush(Color.FromRgb(217, 119, 6)),
            RiscoNivel.Baixo => new SolidColorBrush(Color.FromRgb(5, 150, 105)),
            _ => new SolidColorBrush(Color.FromRgb(75, 85, 99)),
        };

        public SolidColorBrush CorFundoCategoria => Risco switch
        {
            RiscoNivel.Alto => new SolidColorBrush(Color.FromRgb(69, 12, 12)),
            RiscoNivel.Medio => new SolidColorBrush(Color.FromRgb(69, 37, 2)),
            RiscoNivel.Baixo => new SolidColorBrush(Color.FromRgb(2, 44, 34)),
            _ => new SolidColorBrush(Color.FromRgb(30, 41, 59)),
        };

        public SolidColorBrush CorTextoCategoria => Risco switch
        {
            RiscoNivel.Alto => new SolidColorBrush(Color.FromRgb(252, 165, 165)),
            RiscoNivel.Medio => new SolidColorBrush(Color.FromRgb(252, 211, 107)),
            RiscoNivel.Baixo => new SolidColorBrush(Color.FromRgb(110, 231, 183)),
            _ => new SolidColorBrush(Color.FromRgb(148, 163, 184)),
        };

        /// <summary>
        /// The quantity is hidden when it is zero or negative.
        /// </summary>
        public Visibility VisibQtd => Quantidade > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
