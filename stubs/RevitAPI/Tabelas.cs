// Stand-in for Revit's API (schedules), not Revit itself: a schedule keeps its fields, sorting
// and column styles; its rows are not computed.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Holds a schedule's fields, sort fields and per-section column widths and cell styles in
    /// memory, and sizes the body section by the fields that are not hidden.
    /// </summary>
    public enum ScheduleFieldType { Instance, ElementType, Count }
    public enum ScheduleSortOrder { Ascending, Descending }
    public enum SectionType { None, Header, Body, Summary, Footer }
    public enum HorizontalAlignmentStyle { Left, Center, Right }

    public class SchedulableField
    {
        internal SchedulableField(ElementId parameterId) => ParameterId = parameterId;

        public ElementId ParameterId { get; }
    }

    public class ScheduleFieldId
    {
        internal ScheduleFieldId(int indice) => IntegerValue = indice;

        public int IntegerValue { get; }
    }

    public class ScheduleField
    {
        internal ScheduleField(ScheduleFieldId id, ScheduleFieldType tipo, ElementId parameterId, string titulo)
        {
            FieldId = id;
            FieldType = tipo;
            ParameterId = parameterId;
            ColumnHeading = titulo;
        }

        public ScheduleFieldId FieldId { get; }
        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        public string ColumnHeading { get; set; }
        public bool IsHidden { get; set; }
    }

    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder) { FieldId = fieldId; SortOrder = sortOrder; }

        public ScheduleFieldId FieldId { get; }
        public ScheduleSortOrder SortOrder { get; }
    }

    public class ScheduleDefinition
    {
        private readonly ViewSchedule _tabela;
        private readonly List<ScheduleField> _campos = new();
        private readonly List<ScheduleSortGroupField> _ordenacao = new();

        internal ScheduleDefinition(ViewSchedule tabela) => _tabela = tabela;

        public ElementId CategoryId { get; internal set; } = ElementId.InvalidElementId;
        public bool IncludeLinkedFiles { get; set; }
        public bool IsItemized { get; set; } = true;

        /// <summary>
        /// The parameters found on the category's elements and their types, and the project
        /// parameters bound to the category.
        /// </summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            var doc = _tabela.Document;
            // Fields come only from parameters of elements already in the category, so an empty
            // category gives no fields; Revit lists a category's schedulable fields whether or not
            // any element exists.
            var ids = doc.Elementos
                .Where(e => e.Category?.Id == CategoryId)
                .SelectMany(e => e.Parameters)
                .Select(p => p.Id)
                .Where(id => id != ElementId.InvalidElementId);
            return ids.Distinct().Select(id => new SchedulableField(id)).ToList();
        }

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            if (_campos.Any(c => c.ParameterId == schedulableField.ParameterId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field is already in the schedule.");
            return Adicionar(ScheduleFieldType.Instance, schedulableField.ParameterId);
        }

        public ScheduleField AddField(ScheduleFieldType fieldType) => Adicionar(fieldType, ElementId.InvalidElementId);

        private ScheduleField Adicionar(ScheduleFieldType tipo, ElementId parametro)
        {
            // Every heading starts empty here, and AddField(SchedulableField) always makes an
            // Instance field; Revit heads a new field with its parameter's name and keeps the
            // schedulable field's type.
            var campo = new ScheduleField(new ScheduleFieldId(_campos.Count), tipo, parametro, "");
            _campos.Add(campo);
            return campo;
        }

        public int GetFieldCount() => _campos.Count;
        public ScheduleField GetField(int index) => _campos[index];

        public void AddSortGroupField(ScheduleSortGroupField sortGroupField) => _ordenacao.Add(sortGroupField);
        public IList<ScheduleSortGroupField> GetSortGroupFields() => _ordenacao.ToList();
    }

    public class ViewSchedule : View
    {
        private TableData? _dados;

        public ViewSchedule() => Definition = new ScheduleDefinition(this);

        public ScheduleDefinition Definition { get; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            var tabela = Criar(document, new ViewSchedule(), "Schedule");
            tabela.Definition.CategoryId = categoryId;
            return tabela;
        }

        public TableData GetTableData() => _dados ??= new TableData(this);
    }

    public class TableData
    {
        private readonly TableSectionData _cabecalho, _corpo;

        internal TableData(ViewSchedule tabela)
        {
            _cabecalho = new TableSectionData(() => 1, () => 1);
            _corpo = new TableSectionData(() => 1, () => Enumerable.Range(0, tabela.Definition.GetFieldCount()).Count(i => !tabela.Definition.GetField(i).IsHidden));
        }

        public TableSectionData GetSectionData(SectionType sectionType)
            => sectionType == SectionType.Header ? _cabecalho : _corpo;
    }

    /// <summary>One section of a schedule: the column widths and cell styles set on it.</summary>
    public class TableSectionData
    {
        private readonly Func<int> _linhas, _colunas;
        private readonly Dictionary<int, double> _larguras = new();
        private readonly Dictionary<(int, int), TableCellStyle> _estilos = new();

        internal TableSectionData(Func<int> linhas, Func<int> colunas) { _linhas = linhas; _colunas = colunas; }

        public int NumberOfRows => _linhas();
        public int NumberOfColumns => _colunas();

        public void SetColumnWidth(int column, double width) => _larguras[Conferir(0, column).Item2] = width;
        public double GetColumnWidth(int column) => _larguras.TryGetValue(column, out var w) ? w : 0.1;

        public void SetCellStyle(int row, int column, TableCellStyle style) => _estilos[Conferir(row, column)] = style;
        public TableCellStyle GetTableCellStyle(int row, int column) => _estilos.TryGetValue((row, column), out var s) ? s : new TableCellStyle();

        private (int, int) Conferir(int linha, int coluna)
        {
            if (linha < 0 || linha >= NumberOfRows || coluna < 0 || coluna >= NumberOfColumns)
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The cell is outside the section.");
            return (linha, coluna);
        }
    }

    public class TableCellStyleOverrideOptions
    {
        public bool HorizontalAlignment { get; set; }
    }

    public class TableCellStyle
    {
        public HorizontalAlignmentStyle FontHorizontalAlignment { get; set; }

        /// <summary>
        /// The options are ignored in this stub; in Revit they mark which style settings, such as
        /// horizontal alignment, override the defaults.
        /// </summary>
        public void SetCellStyleOverrideOptions(TableCellStyleOverrideOptions helper) { }
    }

    public static class LabelUtils
    {
        /// <summary>The parameter's name as the user sees it; the stand-in has no translations.</summary>
        public static string GetLabelFor(BuiltInParameter parameterId) => parameterId.ToString();
    }
}

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// Revit's structural types live in this namespace; EsquadriasService.cs imports it and names
    /// none of them, so the stand-in holds no type of it yet.
    /// </summary>
    internal static class NamespaceAnchor
    {
    }
}
