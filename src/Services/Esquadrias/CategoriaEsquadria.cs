/*
 * Types doors, windows and turnstiles by their opening kind, with an Outro fallback for each enum,
 * plus the material an opening is made of.
 */
using Autodesk.Revit.DB;

namespace Vellaren.Services.Esquadrias;

public enum CategoriaEsquadria
{
    PortaAbrir1F,
    PortaAbrir2F,
    PortaCorrer,
    PortaBasculante,
    PortaSanfonada,
    PortaPivotante,
    PortaEspecial,
    PortaDivisoria,
    PortaEnrolar,
    JanelaAbrir,
    JanelaCorrer,
    JanelaBasculante,
    JanelaFix,
    JanelaMaxim,
    JanelaGuilhotina,
    JanelaVeneziana,
    JanelaEspecial,
    Catraca,
    Outro,
}

public enum MaterialEsquadria
{
    Madeira,
    Aluminio,
    Vidro,
    Aco,
    CortaFogo,
    PVC,
    Outro,
}
