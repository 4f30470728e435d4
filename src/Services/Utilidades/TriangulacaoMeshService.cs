using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellaren.Services.Utilidades
{
    /// <summary>
    /// Triangulação visual de fachadas IFC representadas como Mesh.
    ///
    /// Extrai as arestas de contorno reais dos triângulos e faces, junta-as em contornos
    /// (CurveLoop) e cria DetailCurve no plano da vista. As linhas do Mesh recebem override
    /// de cor/peso, e o Mesh original não é alterado.
    /// </summary>
    public static class TriangulacaoMeshService
    {
        // Tolerancias de costura do contorno
        private const double SNAP_TOL = 0.003;
        private const double MIN_SEG = 0.01;    // pés: segmento mínimo aceito no contorno
        private const double MIN_AREA = 0.01;   // pés²: loop com menos área = artefato, ignorado
        private const int MAX_ERROS = 8;

        /// <summary>
        /// Ocultar Triangulacao Visual. Edita o documento do Revit.
        /// </summary>
        public static (int MeshesOcultos, int Contornos, List<string> Erros) OcultarTriangulacaoVisual(
            Document doc, View view, List<AlvoMesh> alvos, Color cor)
        {
            int meshes = 0, contornos = 0;
            var erros = new List<string>();
            using (var t = new Transaction(doc, "Ocultar triangulacao Mesh IFC"))
            {
                t.Start();

                foreach (var grupo in alvos.GroupBy(a => a.LinkInstanceId))
                {
                    if (grupo.Key == ElementId.InvalidElementId)
                    {
                        // Meshes do próprio modelo (sem link): overrides + contornos direto
                        foreach (var alvo in grupo)
                        {
                            try
                            {
                                var elem = doc.GetElement(alvo.Id);
                                if (elem == null) continue;
                                // An id in the host model that is itself a link instance means the
                                // whole link: outlines for all its DirectShapes crossing the
                                // reference height, and the override on the instance.
                                if (elem is RevitLinkInstance rli)
                                {
                                    contornos += CriarContornosDoLinkInteiro(rli, doc, view, erros);
                                    AplicarLinhasInvisiveis(view, rli.Id, cor);
                                }
                                else
                                {
                                    contornos += CriarContornosDoElemento(elem, Transform.Identity, doc, view, erros);
                                    AplicarLinhasInvisiveis(view, elem.Id, cor);
                                }
                                meshes++;
                            }
                            catch (Exception ex) { AdicionarErro(erros, $"id {alvo.Id}: {ex.Message}"); }
                        }
                        // Host-model targets are fully handled here; the link-specific path below
                        // is skipped for them.
                        continue;
                    }

                    // The link instance is looked up twice; both lookups must succeed, and an
                    // unloaded link yields a null document.
                    var linkDoc = (doc.GetElement(grupo.Key) as RevitLinkInstance)?.GetLinkDocument();
                    var link = doc.GetElement(grupo.Key) as RevitLinkInstance;
                    if (link == null || linkDoc == null)
                    {
                        AdicionarErro(erros, "Vinculo nao encontrado (pode ter sido removido/recarregado).");
                        continue;
                    }
                    var transform = link.GetTotalTransform();

                    // Targets are grouped by type name inside the link, so each type gets one
                    // filter covering the categories of its elements. Elements that can't be read
                    // are dropped first.
                    foreach (var porTipo in grupo
                        .Select(a => new { Alvo = a, Elem = SafeGetElement(linkDoc, a.Id) })
                        .Where(x => x.Elem != null)
                        .GroupBy(x => LimparMeshService.ObterNomeTipo(linkDoc, x.Elem)))
                    {
                        // Um filtro por Tipo dentro do link
                        var categorias = porTipo
                            .Select(x => x.Elem.Category?.Id)
                            .Where(c => c != null)
                            .Distinct()
                            .ToList();
                        try
                        {
                            // A filter failure is logged but does not stop the outlines for that
                            // type from being drawn.
                            FiltroLinkMeshService.OcultarPorTipoNoLink(
                                doc, view, link, porTipo.Key, categorias!, cor);
                        }
                        catch (Exception ex)
                        {
                            AdicionarErro(erros,
                                $"Filtro '{porTipo.Key}': {ex.Message}");
                        }

                        foreach (var x in porTipo)
                        {
                            try
                            {
                                contornos += CriarContornosDoElemento(
                                    x.Elem, transform, doc, view, erros);
                                meshes++;
                            }
                            catch (Exception ex)
                            {
                                AdicionarErro(erros, $"id {x.Alvo.Id} (no link): {ex.Message}");
                            }
                        }
                    }
                }
                // Everything runs in one transaction. Per-element exceptions are caught, so
                // partial results are committed together with the error list.
                t.Commit();
                return (meshes, contornos, erros);
            }
        }

        /// <summary>
        /// Obter Elemento de forma segura.
        /// </summary>
        private static Element? SafeGetElement(Document doc, ElementId id)
        {
            try { return doc.GetElement(id); }
            catch { return null; }
        }

        /// <summary>
        /// Aplica override de linhas (peso 1 + cor) de projeção e corte ao elemento na vista.
        /// </summary>
        private static void AplicarLinhasInvisiveis(View view, ElementId id, Color cor)
        {
            var ogs = new OverrideGraphicSettings();
            // Weight 1 plus the given color, for both projection and cut lines, fades the mesh
            // edges rather than hiding the element.
            ogs.SetProjectionLineWeight(1);
            ogs.SetProjectionLineColor(cor);
            ogs.SetCutLineWeight(1);
            ogs.SetCutLineColor(cor);
            view.SetElementOverrides(id, ogs);
        }

        /// <summary>
        /// Cria contornos para todos os DirectShapes do link cuja altura cruza o plano da vista.
        /// </summary>
        private static int CriarContornosDoLinkInteiro(RevitLinkInstance link, Document hostDoc, View view, List<string> erros)
        {
            var linkDoc = link.GetLinkDocument();
            if (linkDoc == null) return 0;
            var transform = link.GetTotalTransform();
            var nivelCorte = ObterElevacaoCorte(view);
            int total = 0;

            foreach (var e in new FilteredElementCollector(linkDoc)
                         .OfClass(typeof(DirectShape))
                         .WhereElementIsNotElementType()
                         .Cast<Element>())
            {
                try
                {
                    var bb = e.get_BoundingBox(null);
                    if (bb == null) continue;
                    // Only the Z of the box corners is transformed. This gives the element's
                    // height range in host coordinates, on the assumption that the link transform
                    // does not tilt Z.
                    var zMin = transform.OfPoint(new XYZ(0, 0, bb.Min.Z)).Z;
                    var zMax = transform.OfPoint(new XYZ(0, 0, bb.Max.Z)).Z;
                    // One foot of slack on each side, so elements just above or below the
                    // reference height still get outlines.
                    if (nivelCorte < zMin - 1.0 || nivelCorte > zMax + 1.0) continue; // nao cruza o corte
                    total += CriarContornosDoElemento(e, transform, hostDoc, view, erros);
                }
                catch (Exception ex) { AdicionarErro(erros, $"Elemento do link ignorado: {ex.Message}"); }
            }
            return total;
        }

        /// <summary>
        /// Cria as DetailCurves de contorno de um elemento. Edita o documento do Revit.
        /// </summary>
        private static int CriarContornosDoElemento(Element elem, Transform transform, Document hostDoc, View view, List<string> erros)
        {
            var geomOpts = new Options()
            {
                ComputeReferences = false,
                DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false
            };
            var geom = elem.get_Geometry(geomOpts);
            if (geom == null) return 0;

            // Aresta contada em uma única face = aresta de limite; em duas = interna.
            // Acima de 60000 arestas o elemento é ignorado para não travar o Revit.
            var arestas = new Dictionary<string, (XYZ p0, XYZ p1, int count)>();
            ColetarArestasHorizontais(geom, transform, arestas);
            // Counted after collection, so a very dense mesh is still fully traversed once; the
            // limit only prevents the quadratic loop stitching.
            if (arestas.Count > ContornoSimplificador.MAX_ARESTAS_TOTAL)
            {
                AdicionarErro(erros, $"'{elem.Name}': mesh com {arestas.Count} arestas — acima do limite de " +
                    $"seguranca ({ContornoSimplificador.MAX_ARESTAS_TOTAL}). Elemento ignorado para evitar travar o Revit.");
                return 0;
            }

            var arestasHorizontais = arestas.Values
                .Where(e => e.count == 1)
                .Select(e => Line.CreateBound(e.p0, e.p1))
                .ToList();
            // A closed outline needs at least three boundary edges.
            if (arestasHorizontais.Count < 3) return 0;

            var loops = FormarLoops(arestasHorizontais, ObterElevacaoCorte(view));
            int criados = 0;
            foreach (var loop in loops)
            {
                foreach (var segmento in loop)
                {
                    // A failure creating one segment is logged and the other segments are still
                    // created, so a loop can end up only partly drawn.
                    try { hostDoc.Create.NewDetailCurve(view, segmento); criados++; }
                    catch (Exception ex) { AdicionarErro(erros, $"Contorno ignorado: {ex.Message}"); }
                }
            }
            return criados;
        }

        /// <summary>
        /// Varre Solid, Mesh e GeometryInstance recursivamente e conta, por aresta projetada,
        /// em quantas faces/triângulos ela aparece.
        /// </summary>
        private static void ColetarArestasHorizontais(GeometryElement geom, Transform transform, Dictionary<string, (XYZ p0, XYZ p1, int count)> edgeCounts)
        {
            foreach (var geomObj in geom)
            {
                switch (geomObj)
                {
                    case Solid solid when solid.Faces.Size > 0:
                        foreach (Face face in solid.Faces)
                            ProcessarFace(face, transform, edgeCounts);
                        break;
                    case Mesh mesh:
                        ProcessarMesh(mesh, transform, edgeCounts);
                        break;
                    case GeometryInstance gi:
                        // GetInstanceGeometry(transform) already places the nested geometry in
                        // host coordinates, so the recursion passes Identity to avoid applying the
                        // link transform twice.
                        ColetarArestasHorizontais(gi.GetInstanceGeometry(transform),
                            Transform.Identity, edgeCounts);
                        break;
                }
            }
        }

        /// <summary>
        /// Processar Face: adiciona as arestas de faces voltadas para cima.
        /// </summary>
        private static void ProcessarFace(Face face, Transform transform, Dictionary<string, (XYZ p0, XYZ p1, int count)> edgeCounts)
        {
            try
            {
                // The normal is sampled only at UV (0.5, 0.5). Curved faces are judged by that one
                // point, and faces whose sampled normal points down are skipped.
                var normal = transform.OfVector(face.ComputeNormal(new UV(0.5, 0.5)));
                if (normal.Z < 0.3) return;  // ignora faces sem projeção vertical relevante
                foreach (EdgeArray loop in face.EdgeLoops)
                    foreach (Edge edge in loop)
                    {
                        var curve = edge.AsCurve();
                        AdicionarAresta(transform.OfPoint(curve.GetEndPoint(0)),
                                        transform.OfPoint(curve.GetEndPoint(1)), edgeCounts);
                    }
            }
            catch { }
        }

        /// <summary>
        /// Processar Mesh: adiciona as arestas dos triângulos com projeção vertical relevante.
        /// </summary>
        private static void ProcessarMesh(Mesh mesh, Transform transform, Dictionary<string, (XYZ p0, XYZ p1, int count)> edgeCounts)
        {
            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                try
                {
                    var tri = mesh.get_Triangle(i);
                    var p0 = transform.OfPoint(tri.get_Vertex(0));
                    var p1 = transform.OfPoint(tri.get_Vertex(1));
                    var p2 = transform.OfPoint(tri.get_Vertex(2));
                    var normal = (p1 - p0).CrossProduct(p2 - p0);
                    // A cross product this small means a degenerate triangle with collinear or
                    // coincident vertices, which has no usable normal.
                    if (normal.GetLength() < 1e-9) continue;
                    // Downward triangles, such as the underside of a closed panel or slab, are
                    // skipped as downward faces are in ProcessarFace; kept, they would count every
                    // outline edge twice.
                    if (normal.Z < 0) continue;
                    // Keeps triangles whose unit normal has Z of at least 0.3, roughly within 72.5
                    // degrees of vertical. Steep facade triangles project to slivers and would
                    // only add noise.
                    if (normal.Z < 0.3 * normal.GetLength()) continue;  // ignora triângulos sem projeção vertical relevante
                    AdicionarAresta(p0, p1, edgeCounts);
                    AdicionarAresta(p1, p2, edgeCounts);
                    AdicionarAresta(p2, p0, edgeCounts);
                }
                catch { }
            }
        }

        /// <summary>
        /// Adicionar Aresta projetada em planta e incrementar sua contagem.
        /// </summary>
        private static void AdicionarAresta(XYZ p0, XYZ p1, Dictionary<string, (XYZ p0, XYZ p1, int count)> edgeCounts)
        {
            // Z is dropped before keying, so edges stacked at different heights over the same plan
            // line count as one edge.
            var a = new XYZ(p0.X, p0.Y, 0);
            var b = new XYZ(p1.X, p1.Y, 0);
            // Edges shorter than 0.01 ft in plan, such as near-vertical ones, are not counted at
            // all.
            if (a.DistanceTo(b) < 0.01) return;
            var key = ChaveAresta(a, b);
            if (edgeCounts.TryGetValue(key, out var existing))
                edgeCounts[key] = (existing.p0, existing.p1, existing.count + 1);
            else
                edgeCounts[key] = (a, b, 1);
        }

        /// <summary>
        /// Gerar ChaveAresta independente do sentido da aresta.
        /// </summary>
        private static string ChaveAresta(XYZ a, XYZ b)
        {
            var ka = $"{a.X:F4},{a.Y:F4}";
            var kb = $"{b.X:F4},{b.Y:F4}";
            // Ordinal ordering of the two endpoint strings makes the key direction-independent:
            // (1,2)->(3,4) and (3,4)->(1,2) both give "1.0000,2.0000|3.0000,4.0000".
            return string.Compare(ka, kb, StringComparison.Ordinal) < 0 ? $"{ka}|{kb}" : $"{kb}|{ka}";
        }

        /// <summary>
        /// Formar Loops fechados a partir das arestas de contorno.
        /// </summary>
        private static List<CurveLoop> FormarLoops(List<Line> arestas, double z)
        {
            var loops = new List<CurveLoop>();
            var restantes = new List<Line>(arestas);

            while (restantes.Count >= 3)
            {
                var cadeia = new List<Line> { restantes[0] };
                restantes.RemoveAt(0);
                var inicio = cadeia[0].GetEndPoint(0);
                var fim = cadeia[0].GetEndPoint(1);

                bool avancou = true;
                // Grows the chain by attaching any remaining line whose endpoint lies within
                // SNAP_TOL of the chain's end. Lines are reversed as needed so the chain stays
                // head-to-tail. The loop stops when the chain closes or no line attaches.
                while (avancou && fim.DistanceTo(inicio) > SNAP_TOL)
                {
                    avancou = false;
                    for (int i = 0; i < restantes.Count; i++)
                    {
                        var c = restantes[i];
                        var a = c.GetEndPoint(0);
                        var b = c.GetEndPoint(1);
                        if (fim.DistanceTo(a) < SNAP_TOL)
                        { cadeia.Add(Line.CreateBound(a, b)); fim = b; }
                        else if (fim.DistanceTo(b) < SNAP_TOL)
                        { cadeia.Add(Line.CreateBound(b, a)); fim = a; }
                        else continue;
                        restantes.RemoveAt(i);
                        avancou = true;
                        break;
                    }
                }

                // Só aceita ciclos fechados
                if (fim.DistanceTo(inicio) > (SNAP_TOL * 10) || cadeia.Count < 3) continue;

                try
                {
                    // Each segment contributes its start point and the last segment also its end,
                    // so the list repeats the first point at the end, as Douglas-Peucker and the
                    // segment loop below expect. All points are lifted to the view's reference
                    // height.
                    var pontos = cadeia.Select(l => new XYZ(l.GetEndPoint(0).X, l.GetEndPoint(0).Y, z)).ToList();
                    var ult = cadeia[cadeia.Count - 1];
                    pontos.Add(new XYZ(ult.GetEndPoint(1).X, ult.GetEndPoint(1).Y, z));
                    pontos = ContornoSimplificador.DouglasPeucker(pontos, ContornoSimplificador.TOLERANCIA_PADRAO_FT);
                    // Loop com mais de 300 segmentos após simplificação é descartado
                    if (pontos.Count - 1 > ContornoSimplificador.MAX_SEGMENTOS_POR_LOOP) continue;
                    var loop = new CurveLoop();
                    // Segments no longer than MIN_SEG are skipped. If that leaves a gap, IsOpen
                    // below rejects the loop.
                    for (int i = 0; i < pontos.Count - 1; i++)
                    {
                        var p0 = pontos[i];
                        var p1 = pontos[i + 1];
                        if (p0.DistanceTo(p1) > MIN_SEG)
                            loop.Append(Line.CreateBound(p0, p1));
                    }
                    // The shoelace area uses only each curve's start point, so it is the area in
                    // plan. Loops of MIN_AREA (0.01 sq ft) or less are discarded.
                    if (!loop.IsOpen() && CalcularArea(loop) > MIN_AREA)
                        loops.Add(loop);
                }
                catch { }
            }
            return loops;
        }

        /// <summary>
        /// Calcular Área do loop em planta.
        /// </summary>
        private static double CalcularArea(CurveLoop loop)
        {
            double area = 0;
            var pontos = loop.Select(c => c.GetEndPoint(0)).ToList();
            for (int i = 0; i < pontos.Count; i++)
            {
                var p0 = pontos[i];
                var p1 = pontos[(i + 1) % pontos.Count];
                area += (p0.X * p1.Y) - (p1.X * p0.Y);
            }
            return Math.Abs(area) / 2;
        }

        /// <summary>
        /// Obter Elevacao de referência da vista em planta.
        /// </summary>
        private static double ObterElevacaoCorte(View view)
        {
            try
            {
                if (view is ViewPlan plan)
                {
                    var range = plan.GetViewRange();
                    // Reference height = level elevation plus the cut plane offset of the view
                    // range. Non-plan views, or any failure, give 0.
                    return (view.GenLevel?.Elevation ?? 0) + range.GetOffset(PlanViewPlane.CutPlane);
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Adicionar Erro.
        /// </summary>
        private static void AdicionarErro(List<string> erros, string mensagem)
        {
            // Keeps at most MAX_ERROS (8) messages; later errors are silently dropped, though
            // processing continues.
            if (erros.Count < MAX_ERROS) erros.Add(mensagem);
        }
    }
}
