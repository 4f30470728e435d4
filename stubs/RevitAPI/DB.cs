// Stand-in for Revit's API (Autodesk.Revit.DB), not Revit itself: plain in-memory objects with
// only the members the add-in's files call.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>Id of an element; compared by value, as Revit does.</summary>
public class ElementId : IEquatable<ElementId>
{
    public static readonly ElementId InvalidElementId = new(-1L);

    public ElementId(long id) => Value = id;

    public long Value { get; }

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

    public string Title { get; set; } = "Projeto";

    public Element? GetElement(ElementId id) => id is not null && _elementos.TryGetValue(id, out var e) ? e : null;

    internal IEnumerable<Element> Elementos => _elementos.Values;

    internal T Adicionar<T>(T elemento) where T : Element
    {
        elemento.Id = new ElementId(_proximoId++);
        elemento.Document = this;
        _elementos[elemento.Id] = elemento;
        return elemento;
    }
}

public class Element
{
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public Document Document { get; internal set; } = null!;
    public virtual string Name { get; set; } = "";
}

/// <summary>The document's elements that pass every filter applied so far.</summary>
public class FilteredElementCollector : IEnumerable<Element>
{
    private IEnumerable<Element> _elementos;

    public FilteredElementCollector(Document document) => _elementos = document.Elementos;

    /// <summary>Matches the class and its subclasses.</summary>
    public FilteredElementCollector OfClass(Type type)
    {
        _elementos = _elementos.Where(type.IsInstanceOfType);
        return this;
    }

    public IEnumerator<Element> GetEnumerator() => _elementos.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class View : Element
{
}

public class ViewSheet : View
{
    public string SheetNumber { get; set; } = "";

    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        => document.Adicionar(new ViewSheet { SheetNumber = "A" + (document.Elementos.OfType<ViewSheet>().Count() + 101) });
}

public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

/// <summary>Changes to a document are made between Start and Commit; one at a time per document.</summary>
public class Transaction : IDisposable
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

    public TransactionStatus Start()
    {
        if (_documento.TransacaoAberta is not null)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open in this document.");
        _documento.TransacaoAberta = this;
        return _status = TransactionStatus.Started;
    }

    public TransactionStatus Commit() => Encerrar(TransactionStatus.Committed);

    public TransactionStatus RollBack() => Encerrar(TransactionStatus.RolledBack);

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
