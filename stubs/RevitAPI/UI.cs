// Stand-in for Revit's UI API (Autodesk.Revit.UI), not Revit itself: the ribbon is kept as plain
// lists so a host can print it; a command is only created when the host resolves a button.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1,
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    /// <summary>What Revit hands a command when its button is clicked.</summary>
    public class ExternalCommandData
    {
        public UIApplication Application { get; set; } = new();
    }

    public class UIApplication
    {
        /// <summary>The running application: the one external events run in.</summary>
        public UIApplication() => Atual = this;

        internal static UIApplication? Atual { get; private set; }

        /// <summary>Null when no document is open.</summary>
        public UIDocument? ActiveUIDocument { get; set; }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>
    /// Lets a modeless window ask Revit to run a handler. Revit runs it when it is next idle; with
    /// no other work in the stand-in, that is at once.
    /// </summary>
    public class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler) => _handler = handler;

        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);

        public ExternalEventRequest Raise()
        {
            if (UIApplication.Atual is null) return ExternalEventRequest.Denied;
            _handler.Execute(UIApplication.Atual);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() { }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection.Documento = document;
        }

        public Document Document { get; }

        public Autodesk.Revit.UI.Selection.Selection Selection { get; } = new();

        /// <summary>Brings the element into view; the stand-in draws nothing, so nothing moves.</summary>
        public void ShowElements(ElementId elementId)
        {
            if (Document.GetElement(elementId) is null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
        }

        public View? ActiveView
        {
            get => Document.ActiveView;
            set => Document.ActiveView = value;
        }
    }

    public enum TaskDialogResult { None, Ok, Cancel, Close }

    /// <summary>Revit's message box; the stand-in writes the message to the console.</summary>
    public static class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine($"[{title}] {mainInstruction}");
            return TaskDialogResult.Close;
        }
    }

    /// <summary>The elements a failed command may hand back to Revit to highlight.</summary>
    public class ElementSet
    {
    }

    /// <summary>The application as an add-in sees it at startup: it owns the ribbon.</summary>
    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _abas = new();

        /// <summary>Revit refuses a tab name that already exists.</summary>
        public void CreateRibbonTab(string tabName)
        {
            if (_abas.ContainsKey(tabName))
                throw new ArgumentException($"A tab named \"{tabName}\" already exists.", nameof(tabName));
            _abas[tabName] = new List<RibbonPanel>();
        }

        /// <summary>Revit refuses a panel on a tab that was never created.</summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_abas.TryGetValue(tabName, out var paineis))
                throw new ArgumentException($"No tab named \"{tabName}\" exists.", nameof(tabName));
            var painel = new RibbonPanel(panelName);
            paineis.Add(painel);
            return painel;
        }

        /// <summary>The tabs in creation order, as the host draws them.</summary>
        public IReadOnlyCollection<string> RibbonTabNames => _abas.Keys;

        public List<RibbonPanel> GetRibbonPanels(string tabName)
            => _abas.TryGetValue(tabName, out var paineis) ? new List<RibbonPanel>(paineis) : new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _itens = new();

        internal RibbonPanel(string name) => Name = name;

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var item = itemData switch
            {
                PushButtonData p => new PushButton(p),
                _ => throw new ArgumentException("Unsupported ribbon item.", nameof(itemData)),
            };
            _itens.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => new List<RibbonItem>(_itens);
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) => Name = name;

        public string Name { get; }
        public string ToolTip { get; set; } = "";
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Text { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(RibbonItemData data)
        {
            Name = data.Name;
            ToolTip = data.ToolTip;
        }

        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data)
        {
            ItemText = data.Text;
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
        }

        public string ItemText { get; set; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    /// <summary>
    /// Revit's UI event arguments live in this namespace; App.cs imports it and subscribes to none,
    /// so the stand-in holds no event type yet.
    /// </summary>
    internal static class NamespaceAnchor
    {
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>
    /// The elements the user has selected in the open view, and the clicks the user makes when
    /// asked to pick: the host queues them, as a mouse would deliver them.
    /// </summary>
    public class Selection
    {
        private List<ElementId> _ids = new();
        private readonly Queue<ElementId> _cliques = new();

        /// <summary>The host's side: the elements the user will click, in order; then ESC.</summary>
        public void EnqueuePicks(IEnumerable<ElementId> elementIds)
        {
            foreach (var id in elementIds) _cliques.Enqueue(id);
        }

        /// <summary>
        /// The next click on an element the filter allows; clicks the filter refuses do nothing,
        /// as in Revit. ESC (no more clicks) throws OperationCanceledException.
        /// </summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            while (_cliques.Count > 0)
            {
                var id = _cliques.Dequeue();
                if (Documento?.GetElement(id) is Element e && selectionFilter.AllowElement(e)) return new Reference(id);
            }
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user cancelled the pick.");
        }

        internal Document? Documento { get; set; }

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_ids);

        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = new List<ElementId>(elementIds);
    }
}
