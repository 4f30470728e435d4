/*
 * Plain data for one parameter preset, with defaults so a new instance is usable without setting
 * every property.
 */
using System.Collections.Generic;

namespace Vellaren.Services.Parametros
{
    public class ParametroPreset
    {
        public string Nome { get; set; } = "";
        public string Tipo { get; set; } = "Texto";
        public string Grupo { get; set; } = "Dados de Identidade";
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<string> Categorias { get; set; } = new();
        public bool Instancia { get; set; } = true;
        public string Descricao { get; set; } = "";
    }
}
