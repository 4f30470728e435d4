using Vellaren.Models;

namespace Vellaren.Services.Licenca;

/// <summary>
/// The licence of the signed-in user, in memory for the Revit session. Set from the background
/// sign-in thread and read by the commands on Revit's thread.
/// </summary>
public static class LicencaCache
{
    private static readonly object _trava = new();
    private static LicencaInfo? _licenca;

    public static LicencaInfo? Obter()
    {
        lock (_trava) return _licenca;
    }

    public static void Definir(LicencaInfo licenca)
    {
        lock (_trava) _licenca = licenca;
    }

    public static void Limpar()
    {
        lock (_trava) _licenca = null;
    }
}
