using System.Text.Json.Serialization;

namespace Vellaren.Models;

/// <summary>
/// A signed-in session as the sign-in service returned it; saved to disk so the next Revit start
/// signs in silently.
/// </summary>
public class SessaoFirebase
{
    public string   IdToken      { get; set; } = "";
    public string   RefreshToken { get; set; } = "";
    public string   Uid          { get; set; } = "";
    public string   Email        { get; set; } = "";
    /// <summary>UTC instant after which the id token is refused.</summary>
    public DateTime ExpiraEm     { get; set; }

    [JsonIgnore]
    public bool Expirada => DateTime.UtcNow >= ExpiraEm;
}
