using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Vellaren.Services.Materiais
{
    /// <summary>One material as the list shows it.</summary>
    public class InfoMaterial
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Nome { get; set; } = "";
        public string Classe { get; set; } = "";
        /// <summary>The material's colour as Revit stores it; Cor is the same colour for WPF.</summary>
        public Color CorRevit { get; set; } = new Color(127, 127, 127);
        public System.Windows.Media.Color Cor => System.Windows.Media.Color.FromRgb(CorRevit.Red, CorRevit.Green, CorRevit.Blue);
        /// <summary>0 (opaque) to 1.</summary>
        public double Transparencia { get; set; }
        /// <summary>How many elements of the project use the material.</summary>
        public int UsoCount { get; set; }
    }

    public static class MateriaisService
    {
        /// <summary>Every material of the document, by name, with how many elements use it.</summary>
        public static List<InfoMaterial> Coletar(Document doc)
        {
            var usos = new Dictionary<ElementId, int>();
            foreach (var el in ElementosQueUsam(doc, null))
                foreach (var id in el.GetMaterialIds(false))
                    usos[id] = usos.TryGetValue(id, out var n) ? n + 1 : 1;

            return new FilteredElementCollector(doc)
                .OfClass(typeof(Material))
                .Cast<Material>()
                .OrderBy(m => m.Name)
                .Select(m => new InfoMaterial
                {
                    Id            = m.Id,
                    Nome          = m.Name,
                    Classe        = m.MaterialClass ?? "",
                    CorRevit      = m.Color,
                    Transparencia = m.Transparency / 100.0,
                    UsoCount      = usos.TryGetValue(m.Id, out var n) ? n : 0,
                })
                .ToList();
        }

        public static List<InfoMaterial> ListarNaoUtilizados(Document doc)
            => Coletar(doc).Where(m => m.UsoCount == 0).ToList();

        /// <summary>
        /// The model elements (not types) that use the material; with no material given, every
        /// element that could use one.
        /// </summary>
        public static List<Element> ElementosQueUsam(Document doc, ElementId? materialId)
            => new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .Where(e => e is not Material && (materialId == null || e.GetMaterialIds(false).Contains(materialId)))
                .ToList();
    }
}
