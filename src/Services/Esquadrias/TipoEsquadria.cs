using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Vellaren.Services.Esquadrias;

/// <summary>
/// One door, window or curtain-panel type with its instances, as collected and as edited in the
/// window. Rows refer to it by reference, so it is a class.
/// </summary>
public class TipoEsquadria
{
    public ElementType? Tipo { get; set; }
    public List<ElementId> InstanciaIds { get; set; } = new();
    /// <summary>"Arquivo atual" or the link it came from.</summary>
    public string Origem { get; set; } = "";
    /// <summary>False for types of linked files, which are listed but never written.</summary>
    public bool PodeRenomear { get; set; }

    public string Familia { get; set; } = "";
    public string NomeAtual { get; set; } = "";
    public string MarcaTipo { get; set; } = "";
    public CategoriaEsquadria Categoria { get; set; }
    public MaterialEsquadria Material { get; set; }
    public int Folhas { get; set; } = 1;
    /// <summary>Metres.</summary>
    public double Largura { get; set; }
    public double Altura { get; set; }
    public double Peitoril { get; set; }
    public string Caixilho { get; set; } = "";
    public string Descricao { get; set; } = "";

    public string CodigoAtual { get; set; } = "";
    public string CodigoNovo { get; set; } = "";
    /// <summary>New type name typed in the grid; null leaves the name.</summary>
    public string? NomeNovo { get; set; }
    /// <summary>Name of a copy to make on apply; the code then goes to the copy.</summary>
    public string? NomeDuplicacao { get; set; }
    /// <summary>Left out of the numbering and its code cleared on apply.</summary>
    public bool Ocultar { get; set; }
}
