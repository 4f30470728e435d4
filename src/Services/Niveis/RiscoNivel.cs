using Autodesk.Revit.DB;

namespace Vellaren.Services.Niveis;

/// <summary>
/// Severidade do impacto de mover um nível.
/// </summary>
public enum RiscoNivel
{
    /// <summary>
    /// Members are listed from most to least severe.
    /// </summary>
    Alto,

    Medio,

    Baixo,

    Info,
}
