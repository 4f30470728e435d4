/*
 * Maps a CategoriaEsquadria and MaterialEsquadria pair to a prefix string. Each property holds one
 * overridable prefix with its default value. ObterPrefixo first resolves PortaAbrir1F and
 * PortaAbrir2F by material alone. It then sends PortaCorrer with CortaFogo to PortaCortaFogo.
 * Every other case is resolved by category alone, with a fixed fallback.
 */
namespace Vellaren.Services.Esquadrias
{
    public class PrefixoConfig
    {
        public string PortaMadeira { get; set; } = "PM";
        public string PortaAluminio { get; set; } = "PA";
        public string PortaVidro { get; set; } = "PV";
        public string PortaAco { get; set; } = "PAC";
        public string PortaCortaFogo { get; set; } = "CF";
        public string PortaPVC { get; set; } = "PPVC";
        public string PortaOutroMat { get; set; } = "P";
        public string PortaCorrer { get; set; } = "PC";
        public string PortaSanfonada { get; set; } = "PS";
        public string PortaBasculante { get; set; } = "PB";
        public string PortaPivotante { get; set; } = "PP";
        public string PortaDivisoria { get; set; } = "PD";
        public string PortaEnrolar { get; set; } = "PE";
        public string PortaEspecial { get; set; } = "PX";

        public string JanelaAbrir { get; set; } = "J";
        public string JanelaCorrer { get; set; } = "JC";
        public string JanelaBasculante { get; set; } = "JB";
        public string JanelaMaxim { get; set; } = "JM";
        public string JanelaGuilhotina { get; set; } = "JG";
        public string JanelaVeneziana { get; set; } = "JV";
        public string JanelaFix { get; set; } = "JF";
        public string JanelaEspecial { get; set; } = "JE";

        public string Catraca { get; set; } = "CA";

        public string ObterPrefixo(CategoriaEsquadria cat, MaterialEsquadria mat)
        {
            // PortaAbrir1F and PortaAbrir2F are the only categories that take the material-based
            // door branch.
            bool ehPorta = cat == CategoriaEsquadria.PortaAbrir1F
                || cat == CategoriaEsquadria.PortaAbrir2F;

            if (ehPorta)
            {
                // For these two categories only the material matters. For example, PortaAbrir2F
                // with Aluminio gives PortaAluminio ("PA" by default). Any material not listed,
                // including an unset one, gives PortaOutroMat ("P").
                return mat switch
                {
                    MaterialEsquadria.Madeira => PortaMadeira,
                    MaterialEsquadria.Aluminio => PortaAluminio,
                    MaterialEsquadria.Vidro => PortaVidro,
                    MaterialEsquadria.Aco => PortaAco,
                    MaterialEsquadria.CortaFogo => PortaCortaFogo,
                    MaterialEsquadria.PVC => PortaPVC,
                    _ => PortaOutroMat,
                };
            }

            // PortaAbrir1F and PortaAbrir2F already returned above, so only PortaCorrer with
            // CortaFogo reaches this return. That combination gets PortaCortaFogo instead of
            // PortaCorrer.
            if (mat == MaterialEsquadria.CortaFogo &&
                (cat == CategoriaEsquadria.PortaAbrir1F ||
                 cat == CategoriaEsquadria.PortaAbrir2F ||
                 cat == CategoriaEsquadria.PortaCorrer))
            {
                // With defaults, PortaCorrer with CortaFogo returns "CF". PortaCorrer with Madeira
                // skips this branch and returns "PC" from the switch below.
                return PortaCortaFogo;
            }

            // Material is ignored from here on. A JanelaCorrer returns JanelaCorrer ("JC")
            // whatever its material, and PortaCorrer arrives here only with a material other than
            // CortaFogo. Any category not listed returns the literal "E", which no property can
            // override.
            return cat switch
            {
                CategoriaEsquadria.PortaCorrer => PortaCorrer,
                CategoriaEsquadria.PortaSanfonada => PortaSanfonada,
                CategoriaEsquadria.PortaBasculante => PortaBasculante,
                CategoriaEsquadria.PortaPivotante => PortaPivotante,
                CategoriaEsquadria.PortaDivisoria => PortaDivisoria,
                CategoriaEsquadria.PortaEnrolar => PortaEnrolar,
                CategoriaEsquadria.PortaEspecial => PortaEspecial,
                CategoriaEsquadria.JanelaAbrir => JanelaAbrir,
                CategoriaEsquadria.JanelaCorrer => JanelaCorrer,
                CategoriaEsquadria.JanelaBasculante => JanelaBasculante,
                CategoriaEsquadria.JanelaMaxim => JanelaMaxim,
                CategoriaEsquadria.JanelaGuilhotina => JanelaGuilhotina,
                CategoriaEsquadria.JanelaVeneziana => JanelaVeneziana,
                CategoriaEsquadria.JanelaFix => JanelaFix,
                CategoriaEsquadria.JanelaEspecial => JanelaEspecial,
                CategoriaEsquadria.Catraca => Catraca,
                _ => "E",
            };
        }
    }
}
