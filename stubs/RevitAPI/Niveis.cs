// Stand-in for Revit's API (walls, groups, level moves and plan view ranges), not Revit itself.
// A wall's base and top are its WALL_BASE_CONSTRAINT / WALL_HEIGHT_TYPE parameters; when a
// transaction that moved levels is committed, a wall left with no height makes Revit refuse the
// whole change, and the levels go back.
namespace Autodesk.Revit.DB
{
    public class Wall : Element
    {
    }

    public class GroupType : ElementType
    {
    }

    public class Group : Element
    {
        private List<ElementId> _membros = new();

        public GroupType GroupType
        {
            get => (GroupType)Document.GetElement(TipoId)!;
            set => ChangeTypeId(value.Id);
        }

        public IList<ElementId> GetMemberIds() => _membros.ToList();

        /// <summary>Deletes the group and leaves its members loose.</summary>
        public ICollection<ElementId> UngroupMembers()
        {
            foreach (var id in _membros)
                if (Document.GetElement(id) is Element e) e.GroupId = ElementId.InvalidElementId;
            var membros = _membros.ToList();
            Document.Delete(Id);
            return membros;
        }

        internal static Group Criar(Document document, ICollection<ElementId> membros)
        {
            int n = document.Elementos.OfType<GroupType>().Count() + 1;
            var tipo = document.AddElement(new GroupType { Name = $"Grupo {n}" });
            var grupo = document.AddElement(new Group { _membros = membros.ToList(), TipoId = tipo.Id });
            foreach (var id in membros)
            {
                var e = document.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("A member does not exist.");
                if (e.GroupId != ElementId.InvalidElementId)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("An element is already in a group.");
                e.GroupId = grupo.Id;
            }
            return grupo;
        }
    }

    public partial class Element
    {
        /// <summary>The group the element belongs to; invalid when it is in none.</summary>
        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;
    }

    public partial class Level
    {
        private double _elevacao;

        /// <summary>Feet above the project origin; a move is checked when its transaction commits.</summary>
        public double Elevation
        {
            get => _elevacao;
            set
            {
                Document?.TransacaoAberta?.NiveisMovidos.TryAdd(this, _elevacao);
                _elevacao = value;
            }
        }
    }

    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, ViewDepthPlane }

    /// <summary>A plan's view range: a level and an offset (feet) for each plane.</summary>
    public class PlanViewRange
    {
        private readonly Dictionary<PlanViewPlane, (ElementId Nivel, double Offset)> _planos = new();

        internal PlanViewRange(ElementId nivel)
        {
            _planos[PlanViewPlane.TopClipPlane] = (nivel, 2.3 / 0.3048);
            _planos[PlanViewPlane.CutPlane] = (nivel, 1.2 / 0.3048);
            _planos[PlanViewPlane.BottomClipPlane] = (nivel, 0);
            _planos[PlanViewPlane.ViewDepthPlane] = (nivel, 0);
        }

        private PlanViewRange(PlanViewRange outra) => _planos = new(outra._planos);

        public ElementId GetLevelId(PlanViewPlane planViewPlane) => _planos[planViewPlane].Nivel;
        public double GetOffset(PlanViewPlane planViewPlane) => _planos[planViewPlane].Offset;
        public void SetLevelId(PlanViewPlane planViewPlane, ElementId levelId) => _planos[planViewPlane] = (levelId, GetOffset(planViewPlane));
        public void SetOffset(PlanViewPlane planViewPlane, double offset) => _planos[planViewPlane] = (GetLevelId(planViewPlane), offset);

        internal PlanViewRange Copia() => new(this);
    }

    public partial class ViewPlan
    {
        private PlanViewRange? _alcance;

        /// <summary>A copy: changes take effect through SetViewRange.</summary>
        public PlanViewRange GetViewRange() => (_alcance ??= new PlanViewRange(GenLevel?.Id ?? ElementId.InvalidElementId)).Copia();

        public void SetViewRange(PlanViewRange newViewRange) => _alcance = newViewRange.Copia();
    }

    public partial class Transaction
    {
        internal Dictionary<Level, double> NiveisMovidos { get; } = new();

        /// <summary>The wall that a level move left with no height, if any.</summary>
        private Wall? ParedeSemAltura()
        {
            double Cota(Element parede, BuiltInParameter nivel, BuiltInParameter offset)
                => ((Level)_documento.GetElement(parede.get_Parameter(nivel)!.AsElementId())!).Elevation
                   + (parede.get_Parameter(offset)?.AsDouble() ?? 0);
            bool Preso(Element parede, BuiltInParameter nivel)
                => _documento.GetElement(parede.get_Parameter(nivel)?.AsElementId() ?? ElementId.InvalidElementId) is Level;

            return _documento.Elementos.OfType<Wall>().FirstOrDefault(w =>
                Preso(w, BuiltInParameter.WALL_BASE_CONSTRAINT) && Preso(w, BuiltInParameter.WALL_HEIGHT_TYPE)
                && Cota(w, BuiltInParameter.WALL_HEIGHT_TYPE, BuiltInParameter.WALL_TOP_OFFSET)
                   <= Cota(w, BuiltInParameter.WALL_BASE_CONSTRAINT, BuiltInParameter.WALL_BASE_OFFSET));
        }

        /// <summary>Puts moved levels back where they were.</summary>
        private void DesfazerNiveis()
        {
            foreach (var (nivel, antes) in NiveisMovidos.ToList()) nivel.Elevation = antes;
            NiveisMovidos.Clear();
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        public Group NewGroup(ICollection<ElementId> elementIds) => Group.Criar(_documento, elementIds);
    }
}
