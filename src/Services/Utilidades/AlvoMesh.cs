/*
 * Identifies an element to process and, optionally, the link instance that holds it; a null link
 * id becomes InvalidElementId, which DentroDeLink reads as a host element.
 */
using Autodesk.Revit.DB;

namespace Vellaren.Services.Utilidades
{
    public readonly struct AlvoMesh
    {
        public ElementId Id { get; }
        public ElementId LinkInstanceId { get; }
        public bool DentroDeLink => LinkInstanceId != ElementId.InvalidElementId;

        public AlvoMesh(ElementId id, ElementId linkInstanceId = null)
        {
            Id = id;
            LinkInstanceId = linkInstanceId ?? ElementId.InvalidElementId;
        }
    }
}
