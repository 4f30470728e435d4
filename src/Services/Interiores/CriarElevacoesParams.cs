using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Vellaren.Services.Interiores;

/// <summary>The choices of the "Criar Elevações" window, handed to ElevacoesService.Executar.</summary>
public class CriarElevacoesParams
{
    /// <summary>Each room with the link it comes from (null for the open file) and its document.</summary>
    public List<(Room Room, RevitLinkInstance? Inst, Document LinkDoc)> Rooms { get; set; } = new();
    /// <summary>The sheet the new views go on; null places none.</summary>
    public ViewSheet? Sheet { get; set; }
    public ElementId ViewportTypeId { get; set; } = ElementId.InvalidElementId;
    /// <summary>Links shown in the views of linked rooms; empty leaves the others as they are.</summary>
    public List<ElementId> LinksVisiveis { get; set; } = new();

    public bool NomeSequencial { get; set; } = true;
    public int NumDigitos { get; set; } = 3;
    public int Escala { get; set; } = 50;
    public string Bloco { get; set; } = "";
    public string FaseProjeto { get; set; } = "";

    public TipoVistaParams Layout { get; set; } = new();
    public TipoVistaParams PB { get; set; } = new();
    public TipoVistaParams PF { get; set; } = new();
    public TipoVistaParams PE { get; set; } = new();
    public TipoVistaParams PH { get; set; } = new();
    public TipoVistaParams Elev { get; set; } = new();
    public BancadaParams Bancada { get; set; } = new();
}

/// <summary>One kind of view to create per room: whether, its type, template and name.</summary>
public class TipoVistaParams
{
    public bool Criar { get; set; }
    public string Prefixo { get; set; } = "";
    public int NumInicio { get; set; } = 1;
    public ElementId TipoId { get; set; } = ElementId.InvalidElementId;
    public ElementId TemplateId { get; set; } = ElementId.InvalidElementId;
}

/// <summary>The casework views: a plan, two sections and a 3D view per chosen element.</summary>
public class BancadaParams
{
    public bool Criar { get; set; }
    public List<Element> Elementos { get; set; } = new();
    public string PrefixoPlanta { get; set; } = "PB";
    public string PrefixoCorte { get; set; } = "CO";
    public string PrefixoFrontal { get; set; } = "FR";
    public string Prefixo3D { get; set; } = "3D";
    public int NumInicio { get; set; } = 1;
    public ElementId TemplateId { get; set; } = ElementId.InvalidElementId;
    public ElementId FloorPlanTypeId { get; set; } = ElementId.InvalidElementId;
    public ElementId SectionTypeId { get; set; } = ElementId.InvalidElementId;
    public ElementId View3DTypeId { get; set; } = ElementId.InvalidElementId;
}
