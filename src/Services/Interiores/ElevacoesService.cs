/*
 * Creates interior documentation views in a Revit document for chosen rooms, taken from the host
 * file or from loaded links, and for selected casework elements. Static Coletar methods gather the
 * rooms, view types, templates, sheets and viewport types a caller offers for choice. Executar
 * then runs a fixed sequence of transactions: it creates plans and four-way elevations per room,
 * then casework plans, sections and 3D views, then crops the room plans, then crops the elevations
 * from floor to ceiling, and finally packs the new views onto one sheet. Room coordinates from a
 * link are carried into host coordinates by the link instance's total transform, which travels
 * with each created view id in the crop lists. Errors per room, element, view or viewport are
 * caught and gathered as text lines, so one failure does not stop the batch.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Vellaren.Services.Interiores;

// ── Serviço principal ─────────────────────────────────────────────────────────

public class ElevacoesService
{
    /// <summary>
    /// Fallback drawing scale (1:50) used when the parameters give a scale of zero or less, both
    /// when creating views and when sizing them on the sheet.
    /// </summary>
    private const int ESCALA = 50;
    /// <summary>
    /// Extra height added above the room's bounding-box top when cropping elevations; 0.50 m is
    /// about 1.640 ft.
    /// </summary>
    private const double OFFSET_TETO_M = 0.50;
    /// <summary>
    /// Extra depth below the room's bounding-box bottom in elevation crops; 0.12 m is about 0.394
    /// ft.
    /// </summary>
    private const double OFFSET_PISO_M = 0.12;
    /// <summary>
    /// Horizontal margin added on each side of the room's extent in elevation crops; 0.18 m is
    /// about 0.591 ft.
    /// </summary>
    private const double MARGEM_LAT_M = 0.18;
    /// <summary>
    /// Margin added around the room's plan extent when cropping room plans; 0.25 m is about 0.820
    /// ft.
    /// </summary>
    private const double MARGEM_PLANTA_M = 0.25;
    /// <summary>
    /// 4 m is about 13.12 ft; the same depth sets both the far-clip offset and the crop box's Z
    /// range, so the two stay aligned.
    /// </summary>
    private const double PROF_VISTA_M = 4.0;  // profundidade das vistas de elevação (metros)
    /// <summary>
    /// These parameters are looked up by name on each view; SetParam skips a view that lacks the
    /// parameter or has it read-only.
    /// </summary>
    private const string PARAM_FASE = "Fase de Projeto";
    private const string PARAM_BLOCO = "Bloco";
    private const string PARAM_AMBIENTE = "Ambiente";
    /// <summary>
    /// Indexed by the elevation marker slot 0 to 3, so each of the four views gets one letter in
    /// descriptive names.
    /// </summary>
    private static readonly string[] DIRECOES = { "A", "B", "C", "D" };

    // ── Conversões ────────────────────────────────────────────────────────────

    private static double MToFt(double m) => m / 0.3048;

    // ── API auxiliar para a UI ────────────────────────────────────────────────

    /// <summary>Lista os vínculos Revit e o documento principal como itens selecionáveis.</summary>
    public static List<VinculoInfo> ColetarVinculos(Document doc)
    {
        // Entries come in order: the host document first, if it has usable rooms, then one entry
        // per loaded link instance that has any; a document with no usable rooms gives no entry.
        var result = new List<VinculoInfo>();

        // Only rooms with positive area and a location are kept, which leaves out rooms with no
        // area or no location.
        var mainRooms = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .Cast<Room>()
            .Where(r => r.Area > 0 && r.Location != null)
            .ToList();

        if (mainRooms.Count > 0)
            result.Add(new VinculoInfo(null, doc, $"[Arquivo atual]  {doc.Title}", mainRooms));

        var links = new FilteredElementCollector(doc)
            .OfClass(typeof(RevitLinkInstance))
            .Cast<RevitLinkInstance>();

        foreach (var inst in links)
        {
            // An unloaded link returns no document and is skipped.
            var linkDoc = inst.GetLinkDocument();
            if (linkDoc == null) continue;
            var rooms = new FilteredElementCollector(linkDoc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .Cast<Room>()
                .Where(r => r.Area > 0 && r.Location != null)
                .ToList();
            if (rooms.Count == 0) continue;
            string linkName;
            // Reading the instance name can throw; the link document's title is used instead.
            try { linkName = inst.Name; } catch { linkName = linkDoc.Title; }
            result.Add(new VinculoInfo(inst, linkDoc, $"[Vínculo]  {linkName}", rooms));
        }
        return result;
    }

    /// <summary>
    /// Reading ViewFamily is guarded, so a type that throws on access is left out instead of
    /// failing the whole list; the same pattern repeats in the other type collectors.
    /// </summary>
    public static List<ViewFamilyType> ColetarTiposElevacao(Document doc) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .Where(vft => { try { return vft.ViewFamily == ViewFamily.Elevation; } catch { return false; } })
            .ToList();

    public static List<ViewFamilyType> ColetarTiposPlantaBaixa(Document doc) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .Where(vft => { try { return vft.ViewFamily == ViewFamily.FloorPlan; } catch { return false; } })
            .ToList();

    public static List<ViewFamilyType> ColetarTiposPlantaForro(Document doc) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .Where(vft => { try { return vft.ViewFamily == ViewFamily.CeilingPlan; } catch { return false; } })
            .ToList();

    /// <summary>
    /// Returns every view flagged as a template, of any view type.
    /// </summary>
    public static List<View> ColetarTemplates(Document doc) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(View))
            .Cast<View>()
            .Where(v => { try { return v.IsTemplate; } catch { return false; } })
            .ToList();

    public static List<ViewSheet> ColetarPranchas(Document doc) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .ToList();

    /// <summary>Coleta tipos de Viewport compatíveis com o projeto.</summary>
    public static List<ElementType> ColetarTiposViewport(Document doc)
    {
        // Keyed by type id, so the same type appears once.
        var dict = new Dictionary<ElementId, ElementType>();

        // Valid viewport types are read from an existing viewport, so a project with no viewport
        // on any sheet yields an empty list.
        var amostra = new FilteredElementCollector(doc)
            .OfClass(typeof(Viewport))
            .Cast<Viewport>()
            .FirstOrDefault();

        if (amostra != null)
        {
            try
            {
                // Any failure here keeps whatever types were gathered so far and returns without
                // error.
                var validIds = amostra.GetValidTypes();
                foreach (var tid in validIds)
                {
                    if (doc.GetElement(tid) is ElementType et && !dict.ContainsKey(tid))
                        dict[tid] = et;
                }
            }
            catch { }
        }

        return dict.Values.ToList();
    }

    // ── Bancadas ──────────────────────────────────────────────────────────────

    /// <summary>Lista elementos de bancada do tipo Casework no projeto.</summary>
    public static List<Element> ColetarBancadas(Document doc) =>
        new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Casework)
            .WhereElementIsNotElementType()
            .Where(e => e.Location != null)
            .OrderBy(e => e.Name)
            .ToList();

    /// <summary>
    /// Section types feed CriarSecaoBancada; the 3D types below feed the casework isometric view.
    /// </summary>
    public static List<ViewFamilyType> ColetarTiposSecao(Document doc) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .Where(vft => { try { return vft.ViewFamily == ViewFamily.Section; } catch { return false; } })
            .ToList();

    public static List<ViewFamilyType> ColetarTipos3D(Document doc) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .Where(vft => { try { return vft.ViewFamily == ViewFamily.ThreeDimensional; } catch { return false; } })
            .ToList();

    // ── Execução principal ────────────────────────────────────────────────────

    public (int criados, int erros, List<string> detalhes) Executar(
        Document doc, CriarElevacoesParams p, IProgress<string>? progress = null)
    {
        // Counts only room-level failures; casework, crop and sheet failures add text to erros but
        // do not raise this count.
        int totalErros = 0;
        var erros = new List<string>();
        // Each created elevation is queued with its room and link transform, so its crop can be
        // set in a later transaction.
        var cropElevacoes = new List<(ElementId ViewId, Room Room, Transform linkTf)>();
        // Room plans are queued the same way for AplicarCropPlanta.
        var viewCrop = new List<(ElementId ViewId, Room Room, Transform linkTf)>();
        // Every created view in creation order; this list drives both the returned count and the
        // sheet placement order.
        var vistasCriadas = new List<(string nome, ElementId id)>();

        // Collected once and reused for each elevation's link visibility settings.
        var todosLinks = new FilteredElementCollector(doc)
            .OfClass(typeof(RevitLinkInstance))
            .Cast<RevitLinkInstance>()
            .ToList();
        int escala = p.Escala > 0 ? p.Escala : ESCALA;

        // Each plan kind and the elevations keep their own running number, passed by ref so
        // numbering continues from room to room.
        int numL = p.Layout.NumInicio;
        int numB = p.PB.NumInicio;
        int numF = p.PF.NumInicio;
        int numE = p.PE.NumInicio;
        int numH = p.PH.NumInicio;
        int numSeq = p.Elev.NumInicio;

        // All room views are created inside this single transaction; a room that throws part way
        // keeps the views it already made, since the catch below rolls nothing back.
        using (var tx = new Transaction(doc, "Criar Vistas Internas"))
        {
            tx.Start();

            foreach (var (room, inst, linkDoc) in p.Rooms)
            {
                try
                {
                    // Host rooms have no instance and take the identity transform, so the same
                    // code handles host and linked rooms.
                    var linkTf = inst?.GetTotalTransform() ?? Transform.Identity;

                    // A room with no name value gets the literal parameter name as its label.
                    string nomeAmbiente = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? PARAM_AMBIENTE;
                    string numeroAmbiente = room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? "";

                    progress?.Report($"Criando: {numeroAmbiente} - {nomeAmbiente}");

                    // Piso e teto a partir do BoundingBox da Room
                    var (floorElevMaybe, ceilingElevMaybe) = GetFloorCeiling(room, linkTf);

                    // Without a bounding box there is no floor height to place the marker, so the
                    // room is counted as an error and skipped.
                    if (floorElevMaybe == null)
                    {
                        erros.Add($"{nomeAmbiente} | BoundingBox não encontrado");
                        totalErros++;
                        continue;
                    }

                    // The room's location point is moved into host coordinates and then set to
                    // floor height; a room without a point location uses the origin.
                    var pt = (room.Location as LocationPoint)?.Point ?? XYZ.Zero;
                    var ptCenter = linkTf.OfPoint(pt);
                    var elevationPoint = new XYZ(ptCenter.X, ptCenter.Y, floorElevMaybe.Value);

                    // The level is searched in the host document by nearest elevation, so a linked
                    // room lands on the host level closest to its transformed floor.
                    var hostLevel = FindClosestLevel(doc, floorElevMaybe.Value);
                    if (hostLevel == null)
                    {
                        erros.Add($"{nomeAmbiente} | Nível não encontrado");
                        totalErros++;
                        continue;
                    }

                    // An elevation marker needs an existing floor plan to host its views, so a
                    // room is skipped when no floor plan is found, even if only plans were
                    // requested.
                    var floorPlanId = FindFloorPlan(doc, hostLevel);
                    if (floorPlanId == ElementId.InvalidElementId)
                    {
                        erros.Add($"{nomeAmbiente} | Planta não encontrada");
                        totalErros++;
                        continue;
                    }

                    // Each call returns at once when its kind is disabled or has no type, and
                    // advances its counter only when a view is made.
                    CriarPlanta(doc, p.Layout, ref numL, hostLevel, escala, p, nomeAmbiente, vistasCriadas, viewCrop, room, linkTf, "LA");
                    CriarPlanta(doc, p.PB, ref numB, hostLevel, escala, p, nomeAmbiente, vistasCriadas, viewCrop, room, linkTf, "PB");
                    CriarPlanta(doc, p.PF, ref numF, hostLevel, escala, p, nomeAmbiente, vistasCriadas, viewCrop, room, linkTf, "PF");
                    CriarPlanta(doc, p.PE, ref numE, hostLevel, escala, p, nomeAmbiente, vistasCriadas, viewCrop, room, linkTf, "PE");
                    CriarPlanta(doc, p.PH, ref numH, hostLevel, escala, p, nomeAmbiente, vistasCriadas, viewCrop, room, linkTf, "PH");

                    if (p.Elev.Criar && p.Elev.TipoId != ElementId.InvalidElementId)
                    {
                        // The marker is placed at the room's point at floor height, with the run's
                        // scale.
                        var marker = ElevationMarker.CreateElevationMarker(doc, p.Elev.TipoId, elevationPoint, escala);

                        // Slots 0 to 3 give the four directions A to D.
                        for (int dir = 0; dir < 4; dir++)
                        {
                            var view = marker.CreateElevation(doc, floorPlanId, dir);
                            // numSeq advances only in sequential naming mode; descriptive names
                            // are built from link name, room number, room name and direction.
                            string nomeVista = GerarNome(p, ref numSeq, dir, inst, linkDoc, numeroAmbiente, nomeAmbiente);
                            SetViewName(view, nomeVista);
                            AplicarTemplate(view, p.Elev.TemplateId);
                            AplicarVisibilidadeLinks(view, todosLinks, inst, linkDoc, p.LinksVisiveis);
                            SetParam(view, PARAM_FASE, p.FaseProjeto);
                            SetParam(view, PARAM_BLOCO, p.Bloco);
                            SetParam(view, PARAM_AMBIENTE, nomeAmbiente);
                            // Floor and ceiling heights are stored on the view as text for later
                            // lookup.
                            SalvarRoomData(view, inst, room, linkTf);
                            vistasCriadas.Add((nomeVista, view.Id));
                            cropElevacoes.Add((view.Id, room, linkTf));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The name is read again here because nomeAmbiente is out of scope in the
                    // catch.
                    string nomeRoom = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "?";
                    erros.Add($"{nomeRoom} | {ex.Message}");
                    totalErros++;
                }
            }

            // Commits even when some rooms failed, keeping the views that succeeded.
            tx.Commit();
        }

        // ── Bancadas: criar plantas, cortes e 3D ──────────────────────────────
        if (p.Bancada.Criar && p.Bancada.Elementos.Count > 0)
        {
            // One counter serves all casework elements; the plan, both sections and the 3D view of
            // one element share its suffix.
            int numBancada = p.Bancada.NumInicio;

            using var txBancada = new Transaction(doc, "Criar Vistas de Bancadas");
            txBancada.Start();

            foreach (var elem in p.Bancada.Elementos)
            {
                try
                {
                    progress?.Report($"Bancada: {elem.Name}");
                    // Passing null asks for the element's model bounding box; an element without
                    // one is skipped and uses up no number.
                    var bb = elem.get_BoundingBox(null);
                    if (bb == null) continue;

                    // For example NumDigitos 3 and numBancada 7 give "007", and the next element
                    // gets "008"; the number is used up even when no view for this element
                    // succeeds.
                    string suf = (numBancada++).ToString().PadLeft(p.NumDigitos, '0');

                    // Planta da bancada
                    if (p.Bancada.FloorPlanTypeId != ElementId.InvalidElementId)
                    {
                        // The plan goes on the level nearest the element's bottom.
                        var level = FindClosestLevel(doc, bb.Min.Z);
                        if (level != null)
                        {
                            var plan = ViewPlan.Create(doc, p.Bancada.FloorPlanTypeId, level.Id);
                            plan.Scale = escala;
                            SetViewName(plan, $"{p.Bancada.PrefixoPlanta}{suf}");
                            AplicarTemplate(plan, p.Bancada.TemplateId);
                            AplicarCropBancada(plan, bb);
                            SetParam(plan, PARAM_FASE, p.FaseProjeto);
                            SetParam(plan, PARAM_BLOCO, p.Bloco);
                            vistasCriadas.Add((plan.Name, plan.Id));
                        }
                    }

                    // Cortes da bancada
                    if (p.Bancada.SectionTypeId != ElementId.InvalidElementId)
                    {
                        // false gives the longitudinal cut and true the transverse one; a null
                        // result means creation failed and is skipped.
                        var sec1 = CriarSecaoBancada(doc, p.Bancada.SectionTypeId, bb, false);
                        if (sec1 != null)
                        {
                            sec1.Scale = escala;
                            SetViewName(sec1, $"{p.Bancada.PrefixoCorte}{suf}");
                            AplicarTemplate(sec1, p.Bancada.TemplateId);
                            SetParam(sec1, PARAM_FASE, p.FaseProjeto);
                            SetParam(sec1, PARAM_BLOCO, p.Bloco);
                            vistasCriadas.Add((sec1.Name, sec1.Id));
                        }

                        var sec2 = CriarSecaoBancada(doc, p.Bancada.SectionTypeId, bb, true);
                        if (sec2 != null)
                        {
                            sec2.Scale = escala;
                            SetViewName(sec2, $"{p.Bancada.PrefixoFrontal}{suf}");
                            AplicarTemplate(sec2, p.Bancada.TemplateId);
                            SetParam(sec2, PARAM_FASE, p.FaseProjeto);
                            SetParam(sec2, PARAM_BLOCO, p.Bloco);
                            vistasCriadas.Add((sec2.Name, sec2.Id));
                        }
                    }

                    // 3D da bancada
                    if (p.Bancada.View3DTypeId != ElementId.InvalidElementId)
                    {
                        // The isometric view is limited by a section box around the element,
                        // padded 0.10 m (about 0.328 ft) on every side.
                        var v3d = View3D.CreateIsometric(doc, p.Bancada.View3DTypeId);
                        SetViewName(v3d, $"{p.Bancada.Prefixo3D}{suf}");
                        AplicarTemplate(v3d, p.Bancada.TemplateId);

                        // Section box com folga
                        double folga = MToFt(0.10);
                        var sbBounds = new BoundingBoxXYZ
                        {
                            Min = new XYZ(bb.Min.X - folga, bb.Min.Y - folga, bb.Min.Z - folga),
                            Max = new XYZ(bb.Max.X + folga, bb.Max.Y + folga, bb.Max.Z + folga),
                        };
                        v3d.SetSectionBox(sbBounds);
                        // If the section box cannot be switched on, the error is ignored and the
                        // view is still kept.
                        try { v3d.IsSectionBoxActive = true; } catch { }
                        SetParam(v3d, PARAM_FASE, p.FaseProjeto);
                        SetParam(v3d, PARAM_BLOCO, p.Bloco);
                        vistasCriadas.Add((v3d.Name, v3d.Id));
                    }
                }
                catch (Exception ex)
                {
                    // Casework failures add a detail line but do not raise totalErros.
                    erros.Add($"Bancada {elem.Name} | {ex.Message}");
                }
            }

            txBancada.Commit();
        }

        // Crops run only after the creation transaction has committed, in their own transaction;
        // each queued id is fetched again and skipped if it is not a plan.
        if (viewCrop.Count > 0)
        {
            using var txCropPlanta = new Transaction(doc, "Ajustar Crops das Plantas");
            txCropPlanta.Start();

            foreach (var (viewId, room, linkTf) in viewCrop)
            {
                try
                {
                    var elem = doc.GetElement(viewId);
                    if (elem is ViewPlan vp)
                        AplicarCropPlanta(vp, room, linkTf);
                }
                catch (Exception ex) { erros.Add($"Crop planta: {ex.Message}"); }
            }

            txCropPlanta.Commit();
        }

        // This transaction always opens, even with an empty queue, and then commits with no
        // changes.
        using (var txCrop = new Transaction(doc, "Ajustar Crops das Elevações"))
        {
            txCrop.Start();

            foreach (var (viewId, room, linkTf) in cropElevacoes)
            {
                try
                {
                    // Each elevation is cropped to the floor and ceiling of the room whose marker
                    // made it.
                    var elem = doc.GetElement(viewId);
                    if (elem is View v)
                        AplicarCrop(v, room, linkTf);
                }
                catch (Exception ex) { erros.Add($"Crop: {ex.Message}"); }
            }

            txCrop.Commit();
        }

        // ── Colocar vistas na prancha ──────────────────────────────────────────
        if (p.Sheet != null && vistasCriadas.Count > 0)
        {
            progress?.Report("Inserindo nas pranchas...");

            // Ids of views already placed on any sheet; these are left off this sheet and take no
            // space in the layout.
            var existingViewportViewIds = new HashSet<ElementId>(
                new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .SelectMany(sh =>
                    {
                        try
                        {
                            return sh.GetAllViewports()
                                     .Select(id => (doc.GetElement(id) as Viewport)!.ViewId);
                        }
                        catch { return Enumerable.Empty<ElementId>(); }
                    }));

            // The same scale rule as for creation; dividing a crop size in model feet by it gives
            // the size on paper.
            double escalaViewport = p.Escala > 0 ? p.Escala : ESCALA;

            // Área útil da prancha a partir do Outline
            double limiteEsq, limiteDir, limiteInf, limiteSup;

            // The usable area is the sheet outline shrunk by 15 mm on the left, bottom and top and
            // by 65 mm on the right; all values are in sheet feet.
            try
            {
                limiteEsq = p.Sheet.Outline.Min.U + MToFt(0.015);
                limiteDir = p.Sheet.Outline.Max.U - MToFt(0.065);
                limiteInf = p.Sheet.Outline.Min.V + MToFt(0.015);
                limiteSup = p.Sheet.Outline.Max.V - MToFt(0.015);
            }
            catch
            {
                // Fallback caso o Outline falhe (ex: prancha sem formato de página definido)
                limiteEsq = 0.0;
                // The fallback area is 0.80 m wide by 0.55 m high, measured from the sheet origin.
                limiteDir = MToFt(0.80);
                limiteInf = 0.0;
                limiteSup = MToFt(0.55);
            }

            // Gaps between neighbouring views: 15 mm across and 20 mm between rows.
            double folgaX = MToFt(0.015);
            double folgaY = MToFt(0.02);

            // Placement starts at the top-left corner of the usable area and fills rows left to
            // right, moving down by one row height at each break.
            double curX = limiteEsq;
            double curY = limiteSup;
            double maxHeightInLine = 0;

            using var txSheet = new Transaction(doc, "Inserir Vistas na Prancha");
            txSheet.Start();

            foreach (var (nome, viewId) in vistasCriadas)
            {
                try
                {
                    if (existingViewportViewIds.Contains(viewId)) continue;

                    var viewElem = doc.GetElement(viewId) as View;

                    double viewW, viewH;
                    try
                    {
                        // Paper size is the crop box extent divided by scale: a 16.4 ft (5 m) wide
                        // crop at 1:50 takes 0.328 ft (100 mm). Without a readable crop box, a
                        // default size of 100 mm by 70 mm is used.
                        var crop = viewElem.CropBox;
                        viewW = Math.Abs(crop.Max.X - crop.Min.X) / escalaViewport;
                        viewH = Math.Abs(crop.Max.Y - crop.Min.Y) / escalaViewport;
                    }
                    catch { viewW = MToFt(0.10); viewH = MToFt(0.07); }

                    // Quebra de linha
                    if (curX + viewW > limiteDir && curX > limiteEsq)
                    {
                        // The break is skipped while the row is still empty (curX at the left
                        // edge), so a view wider than the area still goes first in its row; the
                        // row drops by the tallest view in it plus the gap.
                        curX = limiteEsq;
                        curY -= (maxHeightInLine + folgaY);
                        maxHeightInLine = 0;
                    }

                    // Viewport.Create takes the view's center, so the top-left slot is turned into
                    // a center point.
                    double cx = curX + viewW / 2.0;
                    double cy = curY - viewH / 2.0;

                    // Parar se não couber na vertical
                    if (cy - viewH / 2.0 < limiteInf) break;

                    // Reached only when the view fits vertically; the first view that does not fit
                    // ends placement for every view after it.
                    var viewport = Viewport.Create(doc, p.Sheet.Id, viewId, new XYZ(cx, cy, 0));

                    // Aplica o tipo do viewport
                    if (p.ViewportTypeId != ElementId.InvalidElementId)
                    {
                        // A type that cannot be applied leaves the viewport with its default type.
                        try { viewport.ChangeTypeId(p.ViewportTypeId); } catch { }
                    }

                    // The cursor moves right by the view width plus the gap, and the row height
                    // tracks the tallest view placed in the row.
                    curX += (viewW + folgaX);
                    if (viewH > maxHeightInLine) maxHeightInLine = viewH;
                }
                catch (Exception ex)
                {
                    // A failure leaves the cursor unchanged, so the next view takes the same slot.
                    erros.Add($"Prancha: {nome} | {ex.Message}");
                }
            }

            txSheet.Commit();
        }

        // The count is of the views actually created: plans, elevations and casework views.
        return (vistasCriadas.Count, totalErros, erros);
    }

    // ── Planta baixa ──────────────────────────────────────────────────────────

    private static void CriarPlanta(
        Document doc, TipoVistaParams tp,
        ref int contador, Level hostLevel, int escala,
        CriarElevacoesParams p, string nome,
        List<(string, ElementId)> lista,
        List<(ElementId, Room, Transform)> cropList,
        Room room, Transform linkTf, string tag)
    {
        // Nothing is created when this plan kind is disabled or has no view type.
        if (!tp.Criar || tp.TipoId == ElementId.InvalidElementId) return;
        try
        {
            var plan = ViewPlan.Create(doc, tp.TipoId, hostLevel.Id);
            plan.Scale = escala;
            // The counter is read for this name and then incremented; if ViewPlan.Create throws
            // first, the number is not used up. For example prefix "PB", counter 1 and NumDigitos
            // 2 give "PB01".
            string nomeVista = $"{tp.Prefixo}{contador++.ToString().PadLeft(p.NumDigitos, '0')}";
            SetViewName(plan, nomeVista);
            AplicarTemplate(plan, tp.TemplateId);
            SetParam(plan, PARAM_FASE, p.FaseProjeto);
            SetParam(plan, PARAM_BLOCO, p.Bloco);
            SetParam(plan, PARAM_AMBIENTE, nome);
            lista.Add((nomeVista, plan.Id));
            // The crop is applied later from this queue, after the creation transaction commits.
            cropList.Add((plan.Id, room, linkTf));
        }
        catch (Exception) { }
    }
    /// <summary>
    /// The template is assigned and then cleared in the same step, so the view ends with no
    /// template attached. An invalid id leaves the view as created, and any exception is ignored.
    /// </summary>
    private static void AplicarTemplate(View view, ElementId templateId)
    {
        if (templateId == ElementId.InvalidElementId) return;
        try { view.ViewTemplateId = templateId; view.ViewTemplateId = ElementId.InvalidElementId; }
        catch { }
    }

    // ── Crop bancada ──────────────────────────────────────────────────────────

    private static void AplicarCropBancada(ViewPlan view, BoundingBoxXYZ bb)
    {
        // Only X and Y come from the element box, widened by 0.1 m (about 0.328 ft); the crop's
        // existing Z range is kept, and any failure leaves the view uncropped.
        try
        {
            double folga = MToFt(0.1); // 10cm folga
            var cropStart = view.CropBox;
            var newCrop = new BoundingBoxXYZ();
            newCrop.Min = new XYZ(bb.Min.X - folga, bb.Min.Y - folga, cropStart.Min.Z);
            newCrop.Max = new XYZ(bb.Max.X + folga, bb.Max.Y + folga, cropStart.Max.Z);

            view.CropBox = newCrop;
            view.CropBoxActive = true;
        }
        catch { }
    }

    /// <summary>
    /// Builds a section through the center of the box in a local frame where X runs across the
    /// view, Y runs up and Z gives depth, and returns null on any failure. Half-extents are padded
    /// by 0.1 m, so a box 6 ft wide gives local X from -3.328 to 3.328 ft.
    /// </summary>
    private static ViewSection CriarSecaoBancada(Document doc, ElementId sectionTypeId,
        BoundingBoxXYZ bb, bool transversal)
    {
        try
        {
            double folga = MToFt(0.1);
            double midX = (bb.Min.X + bb.Max.X) / 2.0;
            double midY = (bb.Min.Y + bb.Max.Y) / 2.0;
            double midZ = (bb.Min.Z + bb.Max.Z) / 2.0;

            // Dimensões do bounding box
            double width = (bb.Max.X - bb.Min.X) / 2.0 + folga;
            // depth and height are padded half-extents along model Y and Z, matching width along
            // model X.
            double depth = (bb.Max.Y - bb.Min.Y) / 2.0 + folga;
            double height = (bb.Max.Z - bb.Min.Z) / 2.0 + folga;

            Transform t;
            BoundingBoxXYZ sectionBox;

            if (!transversal)
            {
                // Corte longitudinal: turning the axes 90° about X makes the view's Y the model's
                // Z, so the cut is vertical and the view looks along model Y.
                t = Transform.CreateRotation(XYZ.BasisX, Math.PI / 2);
                // The frame is centred on the box; the box's Z runs from 0 to twice folga (about
                // 0.656 ft), so the view shows only a thin depth starting at the cut plane through
                // the center.
                t.Origin = new XYZ(midX, midY, midZ);
                sectionBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(-width, -height, 0),
                    Max = new XYZ(width, height, folga * 2),
                };
            }
            else
            {
                // Corte transversal: girado 90°
                t = Transform.CreateRotation(XYZ.BasisZ, Math.PI / 2) * Transform.CreateRotation(XYZ.BasisX, Math.PI / 2);
                // The extra turn about Z makes local X follow model Y, so this box is sized by
                // depth instead of width, while local Y still follows model Z.
                t.Origin = new XYZ(midX, midY, midZ);
                sectionBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(-depth, -height, 0),
                    Max = new XYZ(depth, height, folga * 2),
                };
            }
            sectionBox.Transform = t;

            // CreateSection reads position and orientation from the box's transform, and Min/Max
            // in that local frame.
            return ViewSection.CreateSection(doc, sectionTypeId, sectionBox);
        }
        catch { return null; }
    }
    // ── Piso e teto da Room ───────────────────────────────────────────────────

    private static (double? floorElev, double? ceilingElev) GetFloorCeiling(
        Room room, Transform linkTf)
    {
        // Only Z is transformed, with X and Y at zero: for a link shifted up 10 ft, a box from 0
        // to 9 ft gives floor 10 and ceiling 19 in host terms. A missing or flat box, or an
        // exception, returns both values null, and callers test only floorElev.
        try
        {
            var bb = room.get_BoundingBox(null);
            if (bb != null && bb.Max.Z > bb.Min.Z)
            {
                double floor = linkTf.OfPoint(new XYZ(0, 0, bb.Min.Z)).Z;
                double ceiling = linkTf.OfPoint(new XYZ(0, 0, bb.Max.Z)).Z;
                return (floor, ceiling);
            }
        }
        catch { }
        return (null, null);
    }

    // ── Crop planta ───────────────────────────────────────────────────────────

    private static void AplicarCropPlanta(ViewPlan view, Room room,
        Transform linkTf)
    {
        // A null view returns at once; any failure inside leaves the view uncropped.
        if (view == null) return;
        try
        {
            // The box is in the room's own document coordinates, so each of its four bottom
            // corners is moved into host coordinates before the extent is taken; this keeps the
            // crop covering the room when the link is rotated.
            var roomBb = room.get_BoundingBox(null);
            if (roomBb == null) return;

            double margem = MToFt(MARGEM_PLANTA_M);
            var corners = new List<XYZ>();
            foreach (double x in new[] { roomBb.Min.X, roomBb.Max.X })
                foreach (double y in new[] { roomBb.Min.Y, roomBb.Max.Y })
                    corners.Add(linkTf.OfPoint(new XYZ(x, y, roomBb.Min.Z)));

            // Example: corners spanning X 0 to 20 ft give a crop from -0.820 to 20.820 ft.
            double minX = corners.Min(p => p.X) - margem;
            double maxX = corners.Max(p => p.X) + margem;
            double minY = corners.Min(p => p.Y) - margem;
            double maxY = corners.Max(p => p.Y) + margem;

            // The plan's existing crop Z is kept; only the XY window changes.
            var cropStart = view.CropBox;
            var newCrop = new BoundingBoxXYZ();
            newCrop.Min = new XYZ(minX, minY, cropStart.Min.Z);
            newCrop.Max = new XYZ(maxX, maxY, cropStart.Max.Z);

            view.CropBox = newCrop;
            view.CropBoxActive = true;
            view.CropBoxVisible = true;
        }
        catch { }
    }

    // ── Crop elevação: do piso até o teto da Room ─────────────────────────────

    private static void AplicarCrop(View view, Room room,
        Transform linkTf)
    {
        // Room boxes without height yield no floor value and leave the elevation's crop untouched.
        if (view == null) return;
        var (floorElev, ceilingElev) = GetFloorCeiling(room, linkTf);
        if (floorElev == null) return;

        try
        {
            // The far clip parameter is set to the value 2 and the far offset to 4 m (about 13.12
            // ft), where these exist and are writable; failures here do not stop the crop.
            var paramRecorteDistante = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING);
            var paramOffsetDistante = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);

            if (paramRecorteDistante != null && !paramRecorteDistante.IsReadOnly) paramRecorteDistante.Set(2);
            if (paramOffsetDistante != null && !paramOffsetDistante.IsReadOnly) paramOffsetDistante.Set(MToFt(PROF_VISTA_M));
        }
        catch { }

        // The crop box is in the view's own frame; its inverse carries host points into view
        // coordinates, where X runs across the elevation.
        var cropStart = view.CropBox;
        var t = cropStart.Transform;
        var inv = t.Inverse;

        // If the room box cannot be read, the marker's default horizontal extent is kept.
        double minX = cropStart.Min.X;
        double maxX = cropStart.Max.X;

        try
        {
            var roomBb = room.get_BoundingBox(null);
            if (roomBb != null)
            {
                // All eight box corners pass through the link transform and then the view
                // transform, so the range covers the room as seen from this direction. For
                // example, corners at view X 2 to 14 ft give 1.409 to 14.591 ft with the 0.591 ft
                // margin.
                var allX = new List<double>();
                foreach (double x in new[] { roomBb.Min.X, roomBb.Max.X })
                    foreach (double y in new[] { roomBb.Min.Y, roomBb.Max.Y })
                        foreach (double z in new[] { roomBb.Min.Z, roomBb.Max.Z })
                        {
                            var ptWorld = linkTf.OfPoint(new XYZ(x, y, z));
                            var ptView = inv.OfPoint(ptWorld);
                            allX.Add(ptView.X);
                        }

                if (allX.Count > 0)
                {
                    double m = MToFt(MARGEM_LAT_M);
                    minX = allX.Min() - m;
                    maxX = allX.Max() + m;
                }
            }
        }
        catch { }

        // The same frame is kept. Y spans floor minus 0.394 ft to ceiling plus 1.640 ft, so floor
        // 10 and ceiling 19 give 9.606 to 20.640 ft, and Z spans -13.12 ft up to the marker plane
        // at 0.
        var newCrop = new BoundingBoxXYZ();
        newCrop.Transform = t;
        newCrop.Min = new XYZ(minX, floorElev.Value - MToFt(OFFSET_PISO_M), -MToFt(PROF_VISTA_M));
        newCrop.Max = new XYZ(maxX, ceilingElev.Value + MToFt(OFFSET_TETO_M), 0.0);

        view.CropBox = newCrop;
        view.CropBoxActive = true;
        view.CropBoxVisible = true;
    }
    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>Nível com a elevação mais próxima.</summary>
    private static Level FindClosestLevel(Document doc, double elevation)
    {
        // Ties keep collector order; levels at 0, 10 and 20 ft with elevation 12 give the 10 ft
        // level. A document with no level gives null.
        var levels = new FilteredElementCollector(doc)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .ToList();

        if (!levels.Any()) return null;

        return levels.OrderBy(l => Math.Abs(l.Elevation - elevation)).First();
    }

    /// <summary>
    /// Tries in order a plan on this level, then a plan whose level has the same name, then the
    /// plan whose level elevation is nearest. Plans without a level sort last with a distance of
    /// 99999, and the invalid id is returned only when the document has no non-template floor plan.
    /// </summary>
    private static ElementId FindFloorPlan(Document doc, Level level)
    {
        var plans = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewPlan))
            .Cast<ViewPlan>()
            .Where(vp => !vp.IsTemplate && vp.ViewType == ViewType.FloorPlan)
            .ToList();

        // 1. Match exato por nível
        var exact = plans.FirstOrDefault(vp =>
            vp.GenLevel?.Id == level.Id);
        if (exact != null) return exact.Id;

        // 2. Match por nome
        var byName = plans.FirstOrDefault(vp =>
            vp.GenLevel?.Name == level.Name);
        if (byName != null) return byName.Id;

        // 3. Match por proximidade de elevação
        var closest = plans
            .OrderBy(vp => vp.GenLevel != null
                ? Math.Abs(vp.GenLevel.Elevation - level.Elevation)
                : 99999)
            .FirstOrDefault();

        return closest?.Id ?? ElementId.InvalidElementId;
    }

    /// <summary>
    /// Sequential mode returns prefix plus the padded counter and advances the counter, e.g. prefix
    /// "EL", counter 12 and 3 digits give "EL012". Otherwise "INT", link name, room number, room
    /// name and direction letter are joined with " - ", empty parts dropped, e.g. "INT - 101 - Sala
    /// - C" when the link name is empty.
    /// </summary>
    private static string GerarNome(CriarElevacoesParams p, ref int contador,
        int dir, RevitLinkInstance inst, Document linkDoc, string numero, string nome)
    {
        if (p.NomeSequencial)
            return $"{p.Elev.Prefixo}{contador++.ToString().PadLeft(p.NumDigitos, '0')}";

        string nomeLink = "";
        // For a host room the instance is null and the document title is used; any exception
        // leaves the link part empty.
        try { nomeLink = inst?.Name ?? linkDoc.Title; } catch { }

        return string.Join(" - ",
            new[] { "INT", nomeLink, numero, nome, DIRECOES[dir] }
            .Where(s => !string.IsNullOrEmpty(s)));
    }

    private static void SetViewName(View vista, string nome)
    {
        // Revit refuses these characters in view names; a link's name such as
        // "Arquitetura.rvt : 2 : <Não compartilhado>" holds some of them.
        foreach (char c in @"\:{}[]|;<>?`~")
            nome = nome.Replace(c.ToString(), "");
        // The cleaned name is tried first, then with -1, -2 and so on, for up to 100 attempts, the
        // last being -99; a name already in use makes the setter throw. If every attempt fails,
        // the view keeps the name it was created with.
        string nomeFinal = nome;
        int tentativa = 1;

        while (tentativa <= 100)
        {
            try { vista.Name = nomeFinal; break; }
            catch { nomeFinal = $"{nome}-{tentativa++}"; }
        }
    }

    private static void SetParam(View vista, string paramName, string valor)
    {
        // Null or empty values are not written, so blank values leave the parameter as it was.
        if (string.IsNullOrEmpty(valor)) return;
        try
        {
            var param = vista.LookupParameter(paramName);
            if (param != null && !param.IsReadOnly)
                param.Set(valor);
        }
        catch { }
    }

    /// <summary>
    /// Does nothing for host rooms, or when the document has no link instances.
    /// </summary>
    private static void AplicarVisibilidadeLinks(
        View vista, List<RevitLinkInstance> todos, RevitLinkInstance? instAtual,
        Document linkDoc, List<ElementId> linksVisiveis)
    {
        if (instAtual == null || !todos.Any()) return;

        try
        {
            // Instances are matched by linked document title: other instances of the same file as
            // this room's link are hidden, so only the room's own copy shows. Instances of other
            // files are shown or hidden by the chosen list, and left as they are when that list is
            // empty.
            string tituloAtual = "";
            try { tituloAtual = linkDoc.Title; } catch { }

            var esconder = new List<ElementId>();
            var mostrar = new List<ElementId>();

            foreach (var outro in todos)
            {
                string titulo = "";
                try { titulo = outro.GetLinkDocument()?.Title ?? ""; } catch { }

                if (titulo == tituloAtual)
                {
                    // O próprio vínculo aberto sempre aparece na vista dele
                    if (outro.Id == instAtual.Id)
                        mostrar.Add(outro.Id);
                    else
                        esconder.Add(outro.Id);
                }
                else if (linksVisiveis.Count > 0)
                {
                    // Respeita a lista escolhida pelo usuário
                    if (linksVisiveis.Contains(outro.Id))
                        mostrar.Add(outro.Id);
                    else
                        esconder.Add(outro.Id);
                }
            }

            // Hide and unhide run in separate guarded calls, so a failure in one still lets the
            // other run.
            if (esconder.Count > 0)
                try { vista.HideElements(esconder); } catch { }
            if (mostrar.Count > 0)
                try { vista.UnhideElements(mostrar); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Stores "ROOM_DATA|instance id|room id|floor|ceiling", with heights in feet to four decimals,
    /// in the view's referencing-detail parameter when it is writable. For example
    /// "ROOM_DATA|-1|312456|10.0000|19.0000" is written for a host room, where -1 marks a room with
    /// no link instance.
    /// </summary>
    private static void SalvarRoomData(
        View vista, RevitLinkInstance inst,
        Room room,
        Transform linkTf)
    {
        try
        {
            var (floorElev, ceilingElev) = GetFloorCeiling(room, linkTf);
            if (floorElev == null) return;

            long instId, roomId;
            // Value is read first; IntegerValue is the fallback when reading Value throws.
            try { instId = inst?.Id.Value ?? -1L; }
            catch { try { instId = inst?.Id.IntegerValue ?? -1; } catch { instId = -1L; } }
            try { roomId = room.Id.Value; }
            catch { roomId = room.Id.IntegerValue; }

            string encoded = $"ROOM_DATA|{instId}|{roomId}|{floorElev:F4}|{ceilingElev:F4}";

            var param = vista.get_Parameter(BuiltInParameter.VIEW_REFERENCING_DETAIL);
            if (param != null && !param.IsReadOnly)
                param.Set(encoded);
        }
        catch { }
    }

    // ── DTOs ──────────────────────────────────────────────────────────────────

    public record VinculoInfo(
        RevitLinkInstance Inst,
        Document LinkDoc,
        string Label,
        List<Room> Rooms);
}
