using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellaren.Services.Utilidades
{
    /// <summary>
    /// Builds opaque masking regions in a plan view over the upward-facing outline of mesh or solid
    /// geometry, from host elements, whole links, or elements picked inside a link. Units are Revit
    /// internal feet.
    /// </summary>
    public static class MascaraMeshService
    {
        /// <summary>
        /// Endpoint tolerance when chaining edges into loops, in feet. At 0.003 ft, about 0.9 mm,
        /// ends closer than this count as the same point.
        /// </summary>
        private const double SNAP_FT       = 0.003;
        /// <summary>
        /// Loops whose XY area is at or below this, in square feet, are dropped as degenerate.
        /// </summary>
        private const double MIN_AREA      = 0.01;
        /// <summary>
        /// Elements with more distinct horizontal edges than this are skipped whole so the loop
        /// search, which is quadratic in edge count, stays bounded.
        /// </summary>
        private const int GEOM_MAX_ARESTAS  = ContornoSimplificador.MAX_ARESTAS_TOTAL;
        /// <summary>
        /// A simplified loop with more vertices than this is discarded rather than drawn.
        /// </summary>
        private const int GEOM_MAX_VERTICES = ContornoSimplificador.MAX_SEGMENTOS_POR_LOOP;

        /// <summary>
        /// Returns how many regions were created plus one message per element, loop or link that
        /// failed. Failures never abort the transaction, so partial results are committed.
        /// </summary>
        public static (int criadas, List<string> erros) CriarMascaras(
            Document doc, View view, List<AlvoMesh> alvos)
        {
            // Without a masking-like fill type nothing can be created, so this returns before
            // opening a transaction.
            var tipo = EncontrarTipoMascara(doc);
            if (tipo == null)
                return (0, new List<string>
                {
                    "Nenhum tipo de Regiao de Mascara encontrado no projeto.\n" +
                    "Crie uma Regiao de Mascara qualquer na vista para registrar o tipo, depois tente novamente."
                });

            // The cut height is absolute: level elevation plus the view's cut plane offset. It is 0
            // for non-plan views.
            double corteZ = ObterElevacaoCorte(view);
            int criadas = 0;
            var erros = new List<string>();

            using var t = new Transaction(doc, "Criar Mascaras sobre Mesh IFC");
            t.Start();

            // Targets are grouped by link instance so each link is resolved once. InvalidElementId
            // marks targets in the host document.
            var grupos = alvos.GroupBy(a => a.LinkInstanceId);

            foreach (var grupo in grupos)
            {
                if (grupo.Key == ElementId.InvalidElementId)
                {
                    // Elementos do documento principal
                    foreach (var alvo in grupo)
                    {
                        try
                        {
                            var el = doc.GetElement(alvo.Id);
                            // A host target that is itself a link instance means every DirectShape
                            // in that link.
                            if (el is RevitLinkInstance rl)
                                criadas += ProcessarLink(rl, doc, view.Id, tipo.Id, corteZ, erros);
                            else if (el != null)
                                criadas += ProcessarElemento(el, Transform.Identity,
                                    doc, view.Id, tipo.Id, corteZ, erros);
                        }
                        catch (Exception ex) { erros.Add($"id {alvo.Id}: {ex.Message}"); }
                    }
                    continue;
                }

                var linkInst = doc.GetElement(grupo.Key) as RevitLinkInstance;
                var linkDoc  = linkInst?.GetLinkDocument();
                if (linkInst == null || linkDoc == null)
                {
                    erros.Add("Vínculo não encontrado (pode ter sido removido/recarregado).");
                    continue;
                }

                var transform = linkInst.GetTotalTransform();

                foreach (var alvo in grupo)
                {
                    try
                    {
                        var elem = linkDoc.GetElement(alvo.Id);
                        if (elem == null) continue;
                        var bbPre = elem.get_BoundingBox(null);
                        if (bbPre != null)
                        {
                            // Only Z of the transformed box corners is tested, which assumes the
                            // link transform keeps Z separable from XY (no tilt).
                            double zLink0 = transform.OfPoint(new XYZ(0,0,bbPre.Min.Z)).Z;
                            double zLink1 = transform.OfPoint(new XYZ(0,0,bbPre.Max.Z)).Z;
                            // Elements whose transformed height range does not come within 1 ft of
                            // the cut plane are skipped.
                            if (corteZ < zLink0 - 1.0 || corteZ > zLink1 + 1.0) continue;
                        }
                        criadas += ProcessarElemento(elem, transform,
                            doc, view.Id, tipo.Id, corteZ, erros);
                    }
                    catch (Exception ex) { erros.Add($"id {alvo.Id} (no link): {ex.Message}"); }
                }
            }

            t.Commit();
            return (criadas, erros);
        }

        // ── Processa todos os DirectShapes de um arquivo vinculado ────────────
        private static int ProcessarLink(
            RevitLinkInstance link, Document hostDoc,
            ElementId viewId, ElementId tipoId, double corteZ, List<string> erros)
        {
            var linkDoc   = link.GetLinkDocument();
            if (linkDoc == null) return 0;
            var transform = link.GetTotalTransform();
            int total     = 0;

            var shapes = new FilteredElementCollector(linkDoc)
                .OfClass(typeof(DirectShape))
                .WhereElementIsNotElementType()
                .Cast<Element>();

            foreach (var elem in shapes)
            {
                try
                {
                    // Elements without a bounding box are skipped here. In the picked-element path
                    // they are processed anyway.
                    var bbPre = elem.get_BoundingBox(null);
                    if (bbPre == null) continue;
                    double zLink0 = transform.OfPoint(new XYZ(0,0,bbPre.Min.Z)).Z;
                    double zLink1 = transform.OfPoint(new XYZ(0,0,bbPre.Max.Z)).Z;
                    if (corteZ < zLink0 - 1.0 || corteZ > zLink1 + 1.0) continue;
                    total += ProcessarElemento(elem, transform,
                        hostDoc, viewId, tipoId, corteZ, erros);
                }
                catch (Exception ex) { erros.Add($"'{elem.Name}' (no link): {ex.Message}"); }
            }

            return total;
        }

        // ── Extrai arestas de uma geometria e cria regiões de mascara ─────────
        private static int ProcessarElemento(
            Element elem, Transform transform,
            Document hostDoc, ElementId viewId, ElementId tipoId,
            double corteZ, List<string> erros)
        {
            var opt  = new Options
            {
                ComputeReferences       = false,
                DetailLevel             = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false,
            };
            var geom = elem.get_Geometry(opt);
            if (geom == null) return 0;

            // Key is the rounded XY segment, value counts how many upward faces share it. Interior
            // triangle edges appear twice, and outline edges once.
            var edgeCounts = new Dictionary<string, (Line line, int count)>();
            ColetarArestasFacesHorizontais(geom, transform, edgeCounts);

            if (edgeCounts.Count > GEOM_MAX_ARESTAS)
            {
                erros.Add($"'{elem.Name}': mesh com {edgeCounts.Count} arestas — acima do limite de segurança " +
                          $"({GEOM_MAX_ARESTAS}). Elemento ignorado para evitar travar o Revit.");
                return 0;
            }

            // Apenas arestas unicas = bordas do footprint (count == 1)
            var bordas = edgeCounts.Values
                .Where(e => e.count == 1)
                .Select(e => e.line)
                .ToList();

            // Fewer than three outline edges cannot close a polygon.
            if (bordas.Count < 3) return 0;

            var loops = FormLoops(bordas, corteZ);

            int criadas = 0;
            foreach (var loop in loops)
            {
                try
                {
                    // One region is made per loop, so holes become separate filled regions rather
                    // than openings.
                    FilledRegion.Create(hostDoc, tipoId, viewId, new List<CurveLoop> { loop });
                    criadas++;
                }
                catch (Exception ex) { erros.Add($"Loop: {ex.Message}"); }
            }

            return criadas;
        }

        // ── Percorre geometria recursivamente, coletando arestas de faces horizontais ─
        private static void ColetarArestasFacesHorizontais(
            GeometryElement geom, Transform t,
            Dictionary<string, (Line line, int count)> edgeCounts)
        {
            foreach (var obj in geom)
            {
                if (obj is Solid solid)
                {
                    if (solid.Faces.Size == 0) continue;
                    ProcessarSolid(solid, t, edgeCounts);
                }
                else if (obj is Mesh mesh)
                {
                    ProcessarMesh(mesh, t, edgeCounts);
                }
                else if (obj is GeometryInstance inst)
                {
                    // Geometria de tipo/familia: a instancia ja recebe o transform atual,
                    // entao a recursao segue com a identidade
                    var instGeom = inst.GetInstanceGeometry(t);
                    ColetarArestasFacesHorizontais(instGeom, Transform.Identity, edgeCounts);
                }
            }
        }

        private static void ProcessarSolid(
            Solid solid, Transform t,
            Dictionary<string, (Line line, int count)> edgeCounts)
        {
            foreach (Face face in solid.Faces)
            {
                try
                {
                    // The normal is sampled only at the face's mid-parameter, which is exact for
                    // planar faces but only approximate for curved ones.
                    var n = face.ComputeNormal(new UV(0.5, 0.5));
                    // A transformed normal Z below 0.3 (about 72° from vertical) rejects walls and
                    // downward faces.
                    if (t.OfVector(n).Z < 0.3) continue; // aceita pisos levemente inclinados no mesh

                    foreach (EdgeArray loop in face.EdgeLoops)
                        foreach (Edge edge in loop)
                            AdicionarAresta(edge.AsCurve(), t, edgeCounts);
                }
                catch { /* face sem normal válida */ }
            }
        }

        private static void ProcessarMesh(
            Mesh mesh, Transform t,
            Dictionary<string, (Line line, int count)> edgeCounts)
        {
            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                try
                {
                    var tri = mesh.get_Triangle(i);
                    var v0  = t.OfPoint(tri.get_Vertex(0));
                    var v1  = t.OfPoint(tri.get_Vertex(1));
                    var v2  = t.OfPoint(tri.get_Vertex(2));

                    var normal = (v1 - v0).CrossProduct(v2 - v0);
                    if (normal.GetLength() < 1e-9) continue;
                    // Downward triangles, such as the underside of a closed slab, are skipped as
                    // downward faces are in ProcessarSolid; kept, they would count every outline
                    // edge twice.
                    if (normal.Z < 0) continue;
                    // Aceita superfícies levemente inclinadas (pisos IFC/Lumion raramente são
                    // puramente horizontais no mesh) — exigimos apenas que a componente Z
                    // domine (>= 30% do vetor normal), descartando paredes verticais puras.
                    if (normal.Z < 0.3 * normal.GetLength()) continue;

                    AdicionarLinha(v0, v1, edgeCounts);
                    AdicionarLinha(v1, v2, edgeCounts);
                    AdicionarLinha(v2, v0, edgeCounts);
                }
                catch { /* triângulo degenerado */ }
            }
        }

        private static void AdicionarAresta(
            Curve curve, Transform t,
            Dictionary<string, (Line line, int count)> edgeCounts)
        {
            try
            {
                var p0 = t.OfPoint(curve.GetEndPoint(0));
                var p1 = t.OfPoint(curve.GetEndPoint(1));
                AdicionarLinha(p0, p1, edgeCounts);
            }
            catch { /* aresta inválida */ }
        }

        private static void AdicionarLinha(
            XYZ p0, XYZ p1,
            Dictionary<string, (Line line, int count)> edgeCounts)
        {
            var a = new XYZ(p0.X, p0.Y, 0);
            var b = new XYZ(p1.X, p1.Y, 0);
            // Segments shorter than 0.001 ft after flattening to XY (vertical or tiny edges) are
            // ignored.
            if (a.DistanceTo(b) < 0.001) return;

            // Rounding to 4 decimals (0.0001 ft) lets coincident edges from adjacent triangles
            // merge despite float noise.
            string key = ChaveAresta(a, b);
            if (edgeCounts.TryGetValue(key, out var existing))
                edgeCounts[key] = (existing.line, existing.count + 1);
            else
            {
                try   { edgeCounts[key] = (Line.CreateBound(a, b), 1); }
                catch  { /* linha degenerada */ }
            }
        }

        /// <summary>
        /// Endpoints are sorted so A→B and B→A map to the same key, making shared edges count twice
        /// regardless of direction.
        /// </summary>
        private static string ChaveAresta(XYZ p0, XYZ p1)
        {
            var k0 = $"{p0.X:F4},{p0.Y:F4}";
            var k1 = $"{p1.X:F4},{p1.Y:F4}";
            return string.Compare(k0, k1, StringComparison.Ordinal) < 0
                ? $"{k0}|{k1}"
                : $"{k1}|{k0}";
        }

        // Constrói CurveLoops a partir de uma lista de arestas soltas, unindo pontas
        // com SNAP_FT de tolerância.
        private static List<CurveLoop> FormLoops(List<Line> arestas, double z)
        {
            var loops = new List<CurveLoop>();
            var restantes = new List<Line>(arestas);

            // Greedy chaining: each pass seeds a chain with the first remaining edge and extends
            // it by endpoint matching. Chain edges are consumed even if the chain never closes.
            while (restantes.Count >= 3)
            {
                var cadeia = new List<Line>();
                cadeia.Add(restantes[0]);
                restantes.RemoveAt(0);

                // Ponto inicial e final efetivos da cadeia (ainda não-reorientada)
                var startPt = cadeia[0].GetEndPoint(0);
                var currEnd = cadeia[0].GetEndPoint(1);

                bool progresso = true;
                // The loop stops when the chain returns within SNAP_FT of its start or no
                // remaining edge touches its end. The search is linear per step, quadratic
                // overall.
                while (progresso && currEnd.DistanceTo(startPt) > SNAP_FT)
                {
                    progresso = false;
                    for (int i = 0; i < restantes.Count; i++)
                    {
                        var rl = restantes[i];
                        var p0 = rl.GetEndPoint(0);
                        var p1 = rl.GetEndPoint(1);

                        if (currEnd.DistanceTo(p0) < SNAP_FT)
                        {
                            // Each matched edge is re-created oriented head-to-tail so the chain
                            // is continuously directed.
                            cadeia.Add(Line.CreateBound(p0, p1));
                            currEnd = p1;
                        }
                        else if (currEnd.DistanceTo(p1) < SNAP_FT)
                        {
                            cadeia.Add(Line.CreateBound(p1, p0));
                            currEnd = p0;
                        }
                        else continue;

                        restantes.RemoveAt(i);
                        progresso = true;
                        break;
                    }
                }

                // Closure accepts a gap up to 0.03 ft, ten times SNAP_FT, since growth may stop
                // short of the start point.
                if (currEnd.DistanceTo(startPt) <= 0.03 && cadeia.Count >= 3)
                {
                    try
                    {
                        var pts = cadeia
                            .Select(l => new XYZ(l.GetEndPoint(0).X,
                                                 l.GetEndPoint(0).Y, z))
                            .ToList();

                        var lastL = cadeia[cadeia.Count - 1];
                        // The final endpoint is appended so the list is a closed ring (first ≈
                        // last) before simplification.
                        pts.Add(new XYZ(lastL.GetEndPoint(1).X,
                                        lastL.GetEndPoint(1).Y, z));

                        // Douglas-Peucker with a 0.16 ft (about 5 cm) tolerance reduces
                        // triangulated outlines to a few vertices.
                        pts = ContornoSimplificador.DouglasPeucker(pts, ContornoSimplificador.TOLERANCIA_PADRAO_FT);

                        // The count excludes the duplicated closing point. Inside the try,
                        // continue skips only this loop.
                        if (pts.Count - 1 > GEOM_MAX_VERTICES) continue; // loop artificial

                        var loop = new CurveLoop();
                        for (int i = 0; i < pts.Count - 1; i++)
                        {
                            var a = pts[i]; var b = pts[i + 1];
                            // Consecutive points closer than 0.001 ft are skipped to avoid
                            // zero-length lines, which Line.CreateBound rejects.
                            if (a.DistanceTo(b) > 0.001)
                                loop.Append(Line.CreateBound(a, b));
                        }

                        // Valida que o loop final é utilizável antes de pendurar na lista
                        // (FilledRegion.Create reclama de "identical end points" em caso
                        // de sobras degeneradas que passaram pelos filtros acima).
                        if (!loop.IsOpen() && CalcularArea(loop) > MIN_AREA)
                            loops.Add(loop);
                    }
                    catch { /* loop inválido */ }
                }
                // Se loop incompleto, as arestas da cadeia já foram consumidas
                // (removidas de restantes) — descartar para evitar ruído
            }

            return loops;
        }

        /// <summary>Shoelace simplificado (projetado em XY) — só pra descartar loops degenerados.</summary>
        private static double CalcularArea(CurveLoop loop)
        {
            double area = 0;
            // Start points of all curves form the ring. Absolute value makes orientation
            // irrelevant, and Z is ignored.
            var pts = loop.Select(c => c.GetEndPoint(0)).ToList();
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                area += a.X * b.Y - b.X * a.Y;
            }
            return Math.Abs(area) / 2.0;
        }

        private static double ObterElevacaoCorte(View view)
        {
            try
            {
                if (view is ViewPlan planView)
                {
                    var range  = planView.GetViewRange();
                    var lv     = view.GenLevel;
                    double lvZ = lv?.Elevation ?? 0;
                    double cpZ = range.GetOffset(PlanViewPlane.CutPlane);
                    // With no associated level, only the offset is used, i.e. level elevation 0.
                    return lvZ + cpZ;
                }
            }
            catch { }
            return 0;
        }

        // ── Encontra tipo de mascara carregado no projeto ─────────────────────
        private static FilledRegionType EncontrarTipoMascara(Document doc)
        {
            // The first fill type whose name contains any term wins, ignoring case and accents, so
            // "Região de Máscara" matches. Collector order decides among several matches.
            string[] termos = { "mascara", "mask", "opaco", "masking" };
            return new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .FirstOrDefault(t => termos.Any(k => System.Globalization.CultureInfo.InvariantCulture.CompareInfo.IndexOf(
                    t.Name, k, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0));
        }
    }
}
