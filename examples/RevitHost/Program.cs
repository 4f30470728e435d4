// The host's part of Revit, not Revit: reads the add-in manifest, loads the assembly it names,
// creates the application class and calls OnStartup with the Revit stand-in, prints the ribbon it
// built, and checks that each button's class resolves to an IExternalCommand, as Revit does when
// the button is clicked. Then OnShutdown.
//
//   dotnet run --project examples/RevitHost [-- path/to/Vellaren.addin]
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.UI;

string manifesto = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "Vellaren.addin"));
Console.WriteLine($"Manifesto: {manifesto}");

int falhas = 0;
foreach (var addin in XDocument.Load(manifesto).Root!.Elements("AddIn"))
{
    if ((string?)addin.Attribute("Type") != "Application") continue;

    // Revit takes a relative assembly path from the manifest's folder.
    string caminho = Path.Combine(Path.GetDirectoryName(manifesto)!, (string)addin.Element("Assembly")!);
    string classe = (string)addin.Element("FullClassName")!;
    var app = (IExternalApplication)Activator.CreateInstance(Assembly.LoadFrom(caminho).GetType(classe, true)!)!;

    var ui = new UIControlledApplication();
    Result inicio = app.OnStartup(ui);
    Console.WriteLine($"{classe}.OnStartup: {inicio}");
    if (inicio != Result.Succeeded) falhas++;

    foreach (string aba in ui.RibbonTabNames)
    {
        Console.WriteLine($"Aba \"{aba}\"");
        foreach (var painel in ui.GetRibbonPanels(aba))
        {
            Console.WriteLine($"  Painel \"{painel.Name}\"");
            foreach (var item in painel.GetItems().OfType<PushButton>())
            {
                Type? tipo = Assembly.LoadFrom(item.AssemblyName).GetType(item.ClassName);
                bool ok = tipo is not null && typeof(IExternalCommand).IsAssignableFrom(tipo);
                if (!ok) falhas++;
                string texto = item.ItemText.Replace('\n', ' ');
                Console.WriteLine($"    [{item.Name}] {texto} -> {item.ClassName}{(ok ? "" : "  (classe ausente)")}");
            }
        }
    }

    Console.WriteLine($"{classe}.OnShutdown: {app.OnShutdown(ui)}");
}

return falhas == 0 ? 0 : 1;
