using System.Runtime.CompilerServices;
using System.Windows;
using Vellaren.Services.Utilidades;

namespace Vellaren.ViewModels;

/// <summary>
/// Critério de ordenação da numeração de vagas.
/// </summary>
public enum OrdemVaga
{
    /// <summary>
    /// Members keep their ordinal values, so new criteria should be added at the end.
    /// </summary>
    XCrescente,
    YCrescente,
    YDecrescente,
    PorLinha
}
