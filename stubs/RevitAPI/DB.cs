// Stand-in for Revit's API (Autodesk.Revit.DB), not Revit itself: plain in-memory objects with
// only the members the add-in's files call.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>Id of an element; compared by value, as Revit does.</summary>
public class ElementId : IEquatable<ElementId>
{
    public static readonly ElementId InvalidElementId = new(-1L);

    public ElementId(long id) => Value = id;
    public ElementId(BuiltInParameter parameterId) => Value = (long)parameterId;
    public ElementId(BuiltInCategory categoryId) => Value = (long)categoryId;

    public long Value { get; }
    /// <summary>The 32-bit form older Revit versions expose.</summary>
    public int IntegerValue => (int)Value;

    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString();

    public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
}

/// <summary>An open project: it holds its elements, each under the id it gave it.</summary>
public partial class Document
{
    private readonly Dictionary<ElementId, Element> _elementos = new();
    private long _proximoId = 100000;

    public Document() => Create = new Autodesk.Revit.Creation.Document(this);

    public string Title { get; set; } = "Projeto";

    /// <summary>Makes new elements that Revit creates through the document.</summary>
    public Autodesk.Revit.Creation.Document Create { get; }

    public View? ActiveView { get; internal set; }

    public Element? GetElement(ElementId id) => id is not null && _elementos.TryGetValue(id, out var e) ? e : null;

    internal IEnumerable<Element> Elementos => _elementos.Values;

    /// <summary>
    /// The host's side: puts an element into the document, as the project template or the opened
    /// file would have it. The add-in creates elements through Revit's own Create methods.
    /// </summary>
    public T AddElement<T>(T element) where T : Element
    {
        element.Id = new ElementId(_proximoId++);
        element.Document = this;
        _elementos[element.Id] = element;
        return element;
    }

    /// <summary>Deletes the element and the elements that belong to it (a view's own elements).</summary>
    public ICollection<ElementId> Delete(ElementId elementId)
    {
        if (!_elementos.Remove(elementId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
        var apagados = new List<ElementId> { elementId };
        foreach (var dono in _elementos.Values.Where(e => e.OwnerViewId == elementId).ToList())
            apagados.AddRange(Delete(dono.Id));
        return apagados;
    }
}

public partial class Element
{
    private List<Parameter> _parametros = new();

    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public Document Document { get; internal set; } = null!;
    public virtual string Name { get; set; } = "";
    /// <summary>The view an annotation or detail element belongs to; invalid for model elements.</summary>
    public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
    /// <summary>The element's type; invalid for elements without one.</summary>
    internal ElementId TipoId { get; set; } = ElementId.InvalidElementId;

    public ElementId GetTypeId() => TipoId;

    /// <summary>
    /// The element's own parameters and those the project binds to its category: instance
    /// bindings reach instances, type bindings reach types.
    /// </summary>
    public IList<Parameter> Parameters
    {
        get
        {
            if (Document is not null && Category is not null)
            {
                var it = Document.ParameterBindings.ForwardIterator();
                while (it.MoveNext())
                {
                    var vinculo = (ElementBinding)it.Current;
                    bool alcanca = vinculo is TypeBinding == this is ElementType && vinculo.Categories.Contains(Category);
                    if (alcanca && _parametros.All(p => p.Definition != it.Key))
                        _parametros.Add(new Parameter(it.Key));
                }
            }
            return _parametros;
        }
    }

    public Parameter? get_Parameter(BuiltInParameter parameterId) => _parametros.FirstOrDefault(p => p.BuiltIn == parameterId);

    public Parameter? LookupParameter(string name) => Parameters.FirstOrDefault(p => p.Definition.Name == name);

    /// <summary>The host's side: gives the element a parameter, as its family or template would.</summary>
    public Parameter AddParameter(Parameter parameter)
    {
        _parametros.Add(parameter);
        return parameter;
    }

    /// <summary>A copy under a new id, with its own copies of the parameters.</summary>
    internal T Copiar<T>() where T : Element
    {
        var copia = (T)MemberwiseClone();
        copia._parametros = _parametros.Select(p => p.Copiar()).ToList();
        return Document.AddElement(copia);
    }
}

/// <summary>A type (family type, view type, text type...) that instances point at.</summary>
public class ElementType : Element
{
    /// <summary>Revit refuses a name already taken by a type of the same kind.</summary>
    public ElementType Duplicate(string name)
    {
        if (Document.Elementos.Any(e => e.GetType() == GetType() && e.Name == name))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{name}\" is already in use.");
        var copia = Copiar<ElementType>();
        copia.Name = name;
        return copia;
    }
}

/// <summary>A stored value of an element; a read-only one refuses to be set, as in Revit.</summary>
public class Parameter
{
    private object? _valor;

    /// <summary>The host's side: a built-in or family parameter.</summary>
    public Parameter(string name, StorageType storageType, BuiltInParameter builtIn = BuiltInParameter.INVALID, bool isReadOnly = false)
    {
        Definition = new InternalDefinition(name);
        StorageType = storageType;
        BuiltIn = builtIn;
        IsReadOnly = isReadOnly;
    }

    /// <summary>A project parameter bound to the element's category.</summary>
    internal Parameter(Definition definition)
    {
        Definition = definition;
        StorageType = definition.StorageType;
    }

    public Definition Definition { get; }
    /// <summary>A built-in parameter's number, or the project parameter's element.</summary>
    public ElementId Id => BuiltIn != BuiltInParameter.INVALID ? new ElementId(BuiltIn) : Definition.ElementoId;
    public StorageType StorageType { get; }
    public bool IsReadOnly { get; }
    public bool HasValue => _valor is not null;
    internal BuiltInParameter BuiltIn { get; } = BuiltInParameter.INVALID;

    public double AsDouble() => _valor is double d ? d : 0;
    public int AsInteger() => _valor is int i ? i : 0;
    public string? AsString() => _valor as string;
    public ElementId AsElementId() => _valor as ElementId ?? ElementId.InvalidElementId;

    public bool Set(double value) => Guardar(StorageType.Double, value);
    public bool Set(int value) => Guardar(StorageType.Integer, value);
    public bool Set(string value) => Guardar(StorageType.String, value);
    public bool Set(ElementId value) => Guardar(StorageType.ElementId, value);

    private bool Guardar(StorageType tipo, object valor)
    {
        if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
        if (tipo != StorageType) return false;
        _valor = valor;
        return true;
    }

    internal Parameter Copiar() => (Parameter)MemberwiseClone();
}

/// <summary>The document's elements that pass every filter applied so far.</summary>
public class FilteredElementCollector : IEnumerable<Element>
{
    private IEnumerable<Element> _elementos;

    public FilteredElementCollector(Document document) => _elementos = document.Elementos;

    /// <summary>Only the elements that belong to the view.</summary>
    public FilteredElementCollector(Document document, ElementId viewId) => _elementos = document.Elementos.Where(e => e.OwnerViewId == viewId);

    /// <summary>Matches the class and its subclasses.</summary>
    public FilteredElementCollector OfClass(Type type)
    {
        _elementos = _elementos.Where(type.IsInstanceOfType);
        return this;
    }

    public FilteredElementCollector OfCategory(BuiltInCategory category)
    {
        _elementos = _elementos.Where(e => e.Category?.Id.Value == (long)category);
        return this;
    }

    public FilteredElementCollector WhereElementIsNotElementType()
    {
        _elementos = _elementos.Where(e => e is not ElementType);
        return this;
    }

    public IEnumerator<Element> GetEnumerator() => _elementos.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

/// <summary>Changes to a document are made between Start and Commit; one at a time per document.</summary>
public partial class Transaction : IDisposable
{
    private readonly Document _documento;
    private TransactionStatus _status = TransactionStatus.Uninitialized;

    public Transaction(Document document, string name)
    {
        _documento = document;
        Name = name;
    }

    public string Name { get; }

    public TransactionStatus GetStatus() => _status;

    public bool HasStarted() => _status != TransactionStatus.Uninitialized;

    public TransactionStatus Start()
    {
        if (_documento.TransacaoAberta is not null)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open in this document.");
        _documento.TransacaoAberta = this;
        return _status = TransactionStatus.Started;
    }

    /// <summary>Refused, with the moved levels put back, when a move left a wall with no height.</summary>
    public TransactionStatus Commit()
    {
        if (_status == TransactionStatus.Started && NiveisMovidos.Count > 0 && ParedeSemAltura() is Wall parede)
        {
            RollBack();
            throw new Autodesk.Revit.Exceptions.InvalidOperationException(
                $"The wall {parede.Id} would have a height of zero or less.");
        }
        NiveisMovidos.Clear();
        return Encerrar(TransactionStatus.Committed);
    }

    public TransactionStatus RollBack()
    {
        DesfazerNiveis();
        return Encerrar(TransactionStatus.RolledBack);
    }

    private TransactionStatus Encerrar(TransactionStatus status)
    {
        if (_status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
        _documento.TransacaoAberta = null;
        return _status = status;
    }

    /// <summary>A transaction still open when disposed is rolled back.</summary>
    public void Dispose()
    {
        if (_status == TransactionStatus.Started) RollBack();
    }
}

public partial class Document
{
    internal Transaction? TransacaoAberta { get; set; }
}

/// <summary>What a pick returns: the element clicked.</summary>
public class Reference
{
    public Reference(ElementId elementId) => ElementId = elementId;

    public ElementId ElementId { get; }
}
