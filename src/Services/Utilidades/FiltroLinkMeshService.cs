/*
 * Hides elements of a linked model in a view by type name. The link is set to follow the host
 * view's graphics, a named parameter filter is found or created and added to the view once, and
 * the filter is overridden to fully transparent surfaces with thin colored lines. GrupoMesh groups
 * targets by category and type.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Vellaren.Services.Utilidades
{
    public class GrupoMesh
    {
        public string Categoria { get; set; } = "";
        public string TipoNome { get; set; } = "";
        public List<AlvoMesh> Alvos { get; set; } = new(); // elemento + link de origem
        /// <summary>
        /// Example: Categoria "Paredes" and TipoNome "Básica" give "Paredes  ·  Básica".
        /// </summary>
        public string Chave => Categoria + "  ·  " + TipoNome;
        public int Quantidade => Alvos.Count;
    }

    public static class FiltroLinkMeshService
    {
        private const string PREFIXO_FILTRO = "Vellaren - Ocultar IFC";

        /// <summary>
        /// Aplica na vista um filtro pelo nome do tipo informado, deixando as superfícies
        /// desses elementos transparentes e as linhas na cor indicada.
        /// </summary>
        public static void OcultarPorTipoNoLink(Document doc, View view, RevitLinkInstance link,
            string tipoNome, List<ElementId> categorias, Color cor)
        {
            // An empty category list falls back to Generic Models, so the filter always has a
            // category to apply to.
            if (categorias.Count == 0)
                categorias = new List<ElementId> { new ElementId(BuiltInCategory.OST_GenericModel) };

            var overridesLink = view.GetLinkOverrides(link.Id) ?? new RevitLinkGraphicsSettings();
            // ByHostView makes the link follow this view's graphics settings, including the filter
            // added below.
            overridesLink.ViewFilterType = LinkVisibility.ByHostView;
            view.SetLinkOverrides(link.Id, overridesLink);

            var filtro = EncontrarOuCriarFiltro(doc, tipoNome, categorias);
            // Checked first so a filter already on the view is not added again; its overrides are
            // still reset below.
            if (!view.GetFilters().Contains(filtro.Id))
                view.AddFilter(filtro.Id);

            var overrides = new OverrideGraphicSettings();
            overrides.SetSurfaceTransparency(100);
            overrides.SetSurfaceForegroundPatternVisible(false);
            overrides.SetProjectionLineWeight(1);
            overrides.SetProjectionLineColor(cor);
            overrides.SetCutLineWeight(1);
            overrides.SetCutLineColor(cor);
            view.SetFilterOverrides(filtro.Id, overrides);
        }

        private static ParameterFilterElement EncontrarOuCriarFiltro(Document doc, string tipoNome, List<ElementId> categorias)
        {
            // There is one filter per type name: tipoNome "X" gives "Vellaren - Ocultar IFC - X",
            // which is how later calls find the same filter.
            var nomeFiltro = PREFIXO_FILTRO + " - " + tipoNome;

            var existente = new FilteredElementCollector(doc)
                .OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>()
                .FirstOrDefault(f => f.Name == nomeFiltro);

            // A filter with that name is reused as it is, so categories passed on a later call do
            // not change it.
            if (existente != null) return existente;

            var regra = ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(-1002001), tipoNome, true);
            var filtroPorParametro = new ElementParameterFilter(regra);

            return ParameterFilterElement.Create(doc, nomeFiltro, categorias, filtroPorParametro);
        }
    }
}
