/*
 * Holds a user's license data. An inactive license is never Pro and grants no module. An active
 * Pro license grants every module regardless of Modulos, and the Plano and PlanoOrigem comparisons
 * are case-sensitive.
 */
namespace Vellaren.Models;

public class LicencaInfo
{
    public string  Uid         { get; set; } = "";
    public string  Email       { get; set; } = "";
    public bool    Ativo       { get; set; }
    public string  Plano       { get; set; } = "";
    public string  PlanoOrigem { get; set; } = "";
    public List<string>  Modulos  { get; set; } = [];
    public DateTime? Validade  { get; set; }

    public bool EhPro      => Ativo && Plano == "pro";
    public bool EhVitalicio => PlanoOrigem == "vitalicio";

    public bool TemModulo(string modulo) => Ativo && (EhPro || Modulos.Contains(modulo));
}
