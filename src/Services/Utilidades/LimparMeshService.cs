/*
 * Gathers mesh-like elements (DirectShapes and imports in the host document, plus IFC-named link
 * instances and the DirectShapes inside their loaded documents) into groups keyed by origin,
 * category and type name. A caller picks groups and passes their targets to one of three actions:
 * hide in a view, make surfaces transparent, or delete. Each action opens and commits its own
 * transaction and returns how many targets it handled, along with notes. Targets flagged as inside
 * a link are counted and reported in a note but never acted on.
 */
using System.Linq;
using Autodesk.Revit.DB;

namespace Vellaren.Services.Utilidades;

public static class LimparMeshService
{
    public static List<GrupoMesh> ColetarGrupos(Document doc)
    {
        var grupos = new Dictionary<string, GrupoMesh>();

        // Targets with the same origin, category and type share one group. For example, two
        // DirectShapes in category "Generic Models" with type "X" both land under key
        // "DirectShape|Generic Models|X", shown as "[DirectShape] Generic Models".
        void Adicionar(AlvoMesh alvo, string origem, string cat, string tipo)
        {
            var chave = $"{origem}|{cat}|{tipo}";
            if (!grupos.TryGetValue(chave, out var g))
            {
                g = new GrupoMesh { Categoria = $"[{origem}] {cat}", TipoNome = tipo };
                grupos[chave] = g;
            }
            g.Alvos.Add(alvo);
        }

        foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).WhereElementIsNotElementType())
        {
            // If reading a single element throws, that element is skipped without a note.
            try { Adicionar(new AlvoMesh(e.Id, null), "DirectShape", e.Category?.Name ?? "Sem cat", ObterNomeTipo(doc, e)); }
            catch { }
        }

        foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).WhereElementIsNotElementType())
        {
            try { Adicionar(new AlvoMesh(e.Id, null), "Import", e.Category?.Name ?? "Sem cat", ObterNomeTipo(doc, e)); }
            catch { }
        }

        foreach (RevitLinkInstance lk in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).WhereElementIsNotElementType())
        {
            try
            {
                string nome = lk.Name ?? "";
                // Because the second test is case-insensitive, a link is kept whenever its name
                // contains "ifc" in any casing.
                if (!nome.Contains(".ifc", StringComparison.OrdinalIgnoreCase) &&
                    !nome.Contains("IFC", StringComparison.OrdinalIgnoreCase)) continue;

                // The link instance itself becomes a host-level target, so the whole link can be
                // hidden or deleted.
                Adicionar(new AlvoMesh(lk.Id, null), "Vínculo IFC", "Modelo vinculado (inteiro)", nome);

                Document ldoc = lk.GetLinkDocument();
                // An unloaded link has no document, so only the whole-link entry is recorded for
                // it.
                if (ldoc == null) continue;

                foreach (var e in new FilteredElementCollector(ldoc).OfClass(typeof(DirectShape)).WhereElementIsNotElementType())
                {
                    try
                    {
                        // These targets carry the link's id where host targets pass null. Their
                        // origin includes the link name, so each link's pieces form separate
                        // groups.
                        Adicionar(new AlvoMesh(e.Id, lk.Id),
                            "Vínculo IFC · " + nome,
                            e.Category?.Name ?? "Sem cat",
                            ObterNomeTipo(ldoc, e));
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Sorted by the bracketed category label, then by type name.
        return grupos.Values
            .OrderBy(g => g.Categoria).ThenBy(g => g.TipoNome)
            .ToList();
    }

    /// <summary>
    /// Tries the type element's name first, then the ALL_MODEL_TYPE_NAME parameter (giving "" when
    /// its string is null), and falls back to "(sem tipo)".
    /// </summary>
    public static string ObterNomeTipo(Document doc, Element e)
    {
        try
        {
            var tipo = doc.GetElement(e.GetTypeId());
            if (tipo != null && !string.IsNullOrWhiteSpace(tipo.Name)) return tipo.Name;
        }
        catch { }

        try
        {
            var p = e.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME);
            if (p != null) return p.AsString() ?? "";
        }
        catch { }

        return "(sem tipo)";
    }

    public static (int aplicados, List<string> notas) OcultarNaVista(
        Document doc,
        View view,
        List<AlvoMesh> alvos)
    {
        int aplicados = 0;
        var notas = new List<string>();

        int pulados = alvos.Count(a => a.DentroDeLink);
        if (pulados > 0)
            notas.Add($"{pulados} peça(s) dentro de vínculo ignorada(s): a API do Revit não permite ocultar um elemento individual de um link a partir do documento hospedeiro. Oculte o vínculo inteiro, ou use Criar Máscara / Apagar linhas para essas peças.");

        // Only host elements that still resolve and report CanBeHidden for this view are kept. A
        // lookup that throws counts as not hideable.
        var ids = alvos
            .Where(a => !a.DentroDeLink)
            .Select(a => a.Id)
            .Where(id => { try { var e = doc.GetElement(id); return e != null && e.CanBeHidden(view); } catch { return false; } })
            .ToList();

        if (ids.Count == 0)
        {
            // The generic note is added only when no link note already explains the empty result.
            if (notas.Count == 0) notas.Add("Nenhum elemento pode ser ocultado nesta vista.");
            return (0, notas);
        }

        using var t = new Transaction(doc, "Ocultar Mesh IFC na Vista");
        t.Start();

        try
        {
            // The whole batch is hidden in one call. If it throws, aplicados stays 0, the message
            // becomes a note, and the transaction is still committed.
            view.HideElements(ids);
            aplicados = ids.Count;
        }
        catch (Exception ex) { notas.Add(ex.Message); }

        t.Commit();
        return (aplicados, notas);
    }

    public static (int aplicados, List<string> notas) OcultarSuperficies(
        Document doc,
        View view,
        List<AlvoMesh> alvos)
    {
        int aplicados = 0;
        var notas = new List<string>();

        int pulados = alvos.Count(a => a.DentroDeLink);
        if (pulados > 0)
            notas.Add($"{pulados} peça(s) dentro de vínculo ignorada(s): não é possível sobrescrever gráfico de um elemento individual de um link. Use Criar Máscara / Apagar linhas para essas peças.");

        // Full surface transparency with the foreground pattern turned off.
        var semLinha = new OverrideGraphicSettings();
        semLinha.SetSurfaceTransparency(100);
        semLinha.SetSurfaceForegroundPatternVisible(false);

        using var t = new Transaction(doc, "Ocultar superfícies Mesh IFC");
        t.Start();

        foreach (var a in alvos.Where(x => !x.DentroDeLink))
        {
            try
            {
                // Overrides are applied one element at a time, so one failure is noted without
                // stopping the rest.
                view.SetElementOverrides(a.Id, semLinha);
                aplicados++;
            }
            catch (Exception ex) { notas.Add(ex.Message); }
        }

        t.Commit();
        return (aplicados, notas);
    }

    public static (int aplicados, List<string> notas) Excluir(
        Document doc,
        List<AlvoMesh> alvos)
    {
        int aplicados = 0;
        var notas = new List<string>();

        int pulados = alvos.Count(a => a.DentroDeLink);
        if (pulados > 0)
            notas.Add($"{pulados} peça(s) dentro de vínculo ignorada(s): não é possível excluir um elemento individual de um link a partir do documento hospedeiro. Exclua o vínculo inteiro, ou edite o arquivo vinculado diretamente.");

        using var t = new Transaction(doc, "Excluir Mesh IFC");
        t.Start();

        foreach (var a in alvos.Where(x => !x.DentroDeLink))
        {
            // aplicados counts only Delete calls that did not throw.
            try { doc.Delete(a.Id); aplicados++; }
            catch (Exception ex) { notas.Add(ex.Message); }
        }

        t.Commit();
        return (aplicados, notas);
    }
}
