using Autodesk.Revit.DB;

namespace Vellaren.Utils
{
    /// <summary>
    /// Helpers de compatibilidade para normalizar APIs do Revit entre versões
    /// (ex.: migração de ElementId.IntegerValue para ElementId.Value).
    /// </summary>
    public static class RevitCompat
    {
        /// <summary>Retorna o valor numérico do ElementId, independente da versão do Revit.</summary>
        public static long GetId(ElementId id) => id.Value;

        /// <summary>Cria um ElementId a partir de um inteiro.</summary>
        public static ElementId CreateId(int value) => new ElementId(value);
    }
}
