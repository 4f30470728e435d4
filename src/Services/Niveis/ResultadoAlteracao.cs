#nullable disable
using System.Collections.Generic;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace Vellaren.Services.Niveis
{
    /// <summary>
    /// Faixa de vista (view range) salva de uma view: niveis e deslocamentos de topo, base e profundidade.
    /// </summary>
    public class InfoViewRangeSalvo
    {
        /// <summary>
        /// Starts as ElementId.InvalidElementId rather than null, so a record that was never filled
        /// can be told apart by comparing against that id.
        /// </summary>
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId TopLevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId BottomLevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId DepthLevelId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Offsets are in feet, the Revit API's internal length unit, so they can be written back
        /// without conversion.
        /// </summary>
        public double TopOffsetFt { get; set; }
        public double BottomOffsetFt { get; set; }
        public double DepthOffsetFt { get; set; }
    }

    /// <summary>
    /// Constraint de topo salvo de um elemento: nivel de topo, deslocamento e altura atual.
    /// </summary>
    public class ItemConstraintSalvo
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public ElementId TopConstraintId { get; set; } = ElementId.InvalidElementId;
        public double TopOffsetFt { get; set; }
        /// <summary>
        /// Height in feet, kept next to the top constraint so the element's height can be compared
        /// once its constraint is restored.
        /// </summary>
        public double AlturaAtualFt { get; set; }
    }

    /// <summary>
    /// Estado de um grupo salvo antes de desfazer: tipo original, nome, membros e constraints.
    /// </summary>
    public class InfoGrupoDesfeito
    {
        public ElementId TipoOriginalId { get; set; } = ElementId.InvalidElementId;
        public string NomeOriginal { get; set; } = "";
        /// <summary>
        /// Lists start empty instead of null, so callers can iterate or add without a null check.
        /// </summary>
        public List<ElementId> MembrosIds { get; set; } = new List<ElementId>();
        public List<ItemConstraintSalvo> ConstraintsSalvos { get; set; } = new List<ItemConstraintSalvo>();
    }

    /// <summary>Resultado de uma operacao de alterar niveis (mover).</summary>
    public class ResultadoAlteracao
    {
        public bool Sucesso { get; set; }
        // paredes
        public int ParedesLiberadas { get; set; }
        public int ParedesRestauradas { get; set; }
        // pisos
        public int PisosAfetados { get; set; }
        // grupos
        public int GruposComRisco { get; set; }
        public int GruposProtegidos { get; set; }
        public int GruposRestaurados { get; set; }
        public List<string> GruposTiposAfetados { get; set; } = new List<string>();
        // views
        public int ViewsProtegidas { get; set; }
        public int NiveisMovidos { get; set; }
        /// <summary>
        /// Shift is in metres, unlike the feet used by the saved records.
        /// </summary>
        public double DeltaM { get; set; }
        public List<string> Avisos { get; set; } = new List<string>();
        /// <summary>
        /// Left null when there is no error; Sucesso holds the outcome.
        /// </summary>
        public string Erro { get; set; }
    }
}
