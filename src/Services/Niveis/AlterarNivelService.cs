/*
 * Changes the elevation of Revit levels while keeping dependent walls, groups and plan views in
 * place. It either sets one level to an absolute height (Executar) or shifts a level and every
 * later level in the list by a delta (ExecutarMoverAcima). Each public method first widens the
 * view range of the plans on the affected levels in its own transaction. It then calls an internal
 * method that detaches walls whose top constraint is the level, ungroups groups containing such
 * walls, moves the level(s), and then reattaches and regroups. A finally block restores the saved
 * view ranges whether the internal step returns or throws. Per-element failures become warnings in
 * the shared ResultadoAlteracao instead of aborting the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Vellaren.Services.Niveis
{
    public static class AlterarNivelService
    {
        /// <summary>
        /// Metres per foot. Revit's internal lengths are in feet, so every metre value is converted
        /// with MFt before being written and with FtM when read.
        /// </summary>
        private const double FtToM = 0.3048;

        // Quanto (em metros) o alcance de visão das plantas do nível envolvido
        // na mudança (e dos vizinhos) é alargado temporariamente, para cima e
        // para baixo, para manter visível o que estiver em qualquer outra cota.
        // Sem isso, elementos saem das respectivas vistas (ficam fora do
        // "view range").
        private const double AlargamentoM = 50.0;

        /// <summary>
        /// Metres to feet. For example, 3.0 m becomes 3.0 / 0.3048 ≈ 9.843 ft.
        /// </summary>
        private static double MFt(double m)  => m / FtToM;
        private static double FtM(double ft) => ft * FtToM;

        // ══════════════════════════════════════════
        //  Executar
        // ══════════════════════════════════════════

        public static ResultadoAlteracao Executar(Document doc, Level nivel, double novaCotaM)
        {
            // The delta is computed from the current elevation before anything moves. For example,
            // a level at 9.843 ft (3.0 m) with novaCotaM 6.0 gives DeltaM 3.0.
            var resultado = new ResultadoAlteracao
            {
                DeltaM = novaCotaM - FtM(nivel.Elevation)
            };

            try
            {
                // O nível acima é estimado pela ORDEM dos níveis (índice na lista
                // de elevações) em vez de comparar cotas — comparar cotas em
                // milímetro cria falso-positivo com níveis muito próximos.
                var niveisOrdenados = DiagnosticoNiveisService
                                              .ColetarNiveis(doc);
                // FindIndex returns -1 if the level is not in the list. In that case both
                // neighbours stay null and only the level's own plans are widened; there is no
                // early exit here, unlike ExecutarMoverAcima.
                int idxNivel = niveisOrdenados.FindIndex(l => l.Id == nivel.Id);
                // The next entry is taken as the level above and the previous entry as the level
                // below. This relies on ColetarNiveis returning levels ordered from bottom to top.
                var nivelAcima  = idxNivel >= 0 && idxNivel < niveisOrdenados.Count - 1
                                    ? niveisOrdenados[idxNivel + 1] : null;
                var nivelAbaixo = idxNivel > 0
                                    ? niveisOrdenados[idxNivel - 1] : null;

                var plantasParaAlargar = ColetarPlantasParaAlargar(doc, nivel, nivelAcima, nivelAbaixo);

                List<InfoViewRangeSalvo> viewRangesSalvos = new();
                // The widening is committed in its own transaction before any wall or level
                // change. This way the views already cover a wide band when the elevation changes.
                if (plantasParaAlargar.Any())
                {
                    using var txViews = new Transaction(doc, "VellaRen — Alargar alcance de visão (temp)");
                    txViews.Start();
                    viewRangesSalvos = AlargarAlcanceDeVisao(doc, plantasParaAlargar, resultado.Avisos);
                    txViews.Commit();
                    // This counts only the views whose range was actually changed, not every plan
                    // collected. Views that failed were turned into warnings.
                    resultado.ViewsProtegidas = viewRangesSalvos.Count;
                }

                // The finally block restores view ranges both after a normal return and when
                // ExecutarInterno throws. A thrown exception still reaches the outer catch
                // afterwards.
                try
                {
                    return ExecutarInterno(doc, nivel, novaCotaM, resultado);
                }
                finally
                {
                    if (viewRangesSalvos.Any())
                    {
                        // Restoration has its own catch so that a failure here adds a warning
                        // instead of replacing the result or hiding an exception from the inner
                        // step.
                        try
                        {
                            using var txViewsRestore = new Transaction(doc, "VellaRen — Restaurar alcance de visão");
                            txViewsRestore.Start();
                            RestaurarAlcanceDeVisao(doc, viewRangesSalvos, resultado.Avisos);
                            txViewsRestore.Commit();
                        }
                        catch (Exception exRest)
                        {
                            resultado.Avisos.Add("Falha ao restaurar alcance de visão de alguma planta: " + exRest.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches failures in collecting levels or plans, in widening, and anything
                // rethrown past the finally block. Counters already filled in stay in the result.
                resultado.Sucesso = false;
                resultado.Erro    = ex.Message;
                return resultado;
            }
        }

        /// <summary>
        /// The order matters: walls and groups are collected and freed while they still reference
        /// the level, the level is moved, and then everything is reattached. Each phase commits its
        /// own transaction, so a later failure cannot undo an earlier phase. That is why the move
        /// failure path restores explicitly.
        /// </summary>
        private static ResultadoAlteracao ExecutarInterno(Document doc, Level nivel, double novaCotaM, ResultadoAlteracao resultado)
        {
            try
            {
                // ── Coleta ANTES de mover ──
                var paredesTop = ColetarParedesTopConstraint(doc, nivel);
                // This reports the number of candidate walls found, even if LiberarTopConstraint
                // later returns null or throws for some of them.
                resultado.ParedesLiberadas = paredesTop.Count;

                // Fills only the report fields GruposComRisco and GruposTiposAfetados; it does not
                // modify the model.
                ColetarGruposAfetados(doc, nivel, resultado);

                var gruposParaProteger = ColetarGruposParaProteger(doc, nivel);
                resultado.GruposProtegidos = gruposParaProteger.Count;

                // ── Libera paredes: top constraint → Unconnected e guarda o
                //    nivel+offset originais pra poder restaurar depois. ──
                var constraintsSalvos = new List<ItemConstraintSalvo>();
                // Each wall has its own try, so one failing wall becomes a warning while the
                // others are still detached in the same transaction.
                if (paredesTop.Any())
                {
                    using var tx = new Transaction(doc, "VellaRen — Liberar constraints (temp)");
                    tx.Start();
                    foreach (var wall in paredesTop)
                    {
                        try
                        {
                            var salvo = LiberarTopConstraint(doc, wall, nivel);
                            if (salvo != null) constraintsSalvos.Add(salvo);
                        }
                        catch (Exception ex) { resultado.Avisos.Add($"Parede {wall.Id}: {ex.Message}"); }
                    }
                    tx.Commit();
                }

                // ── Desagrupa grupos que serão afetados: paredes ficam
                //    elegíveis pra mover com o nível; o tipo original do
                //    grupo fica salvo pra restaurar/reagrupar depois. ──
                var gruposDesfeitos = new List<InfoGrupoDesfeito>();
                if (gruposParaProteger.Any())
                {
                    using var tx = new Transaction(doc, "VellaRen — Proteger grupos (temp)");
                    tx.Start();
                    foreach (var grupo in gruposParaProteger)
                    {
                        try
                        {
                            // The type id and name are read before UngroupMembers. They are needed
                            // afterwards to restore the original type and to label warnings.
                            var tipo = grupo.GroupType;
                            var info = new InfoGrupoDesfeito
                            {
                                TipoOriginalId = tipo.Id,
                                NomeOriginal   = tipo.Name
                            };

                            // The returned member ids are kept so the same elements can be passed
                            // to NewGroup when regrouping.
                            var membros = grupo.UngroupMembers();
                            info.MembrosIds = membros.Cast<ElementId>().ToList();

                            // Grouped walls were excluded by ColetarParedesTopConstraint, so walls
                            // anchored to the level inside groups are detached here. Their saved
                            // state goes into the group's own ConstraintsSalvos, not into
                            // constraintsSalvos.
                            foreach (var mid in info.MembrosIds)
                            {
                                if (doc.GetElement(mid) is Wall w)
                                {
                                    var tcParam = w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                                    if (tcParam?.AsElementId() == nivel.Id)
                                    {
                                        var salvoW = LiberarTopConstraint(doc, w, nivel);
                                        if (salvoW != null) info.ConstraintsSalvos.Add(salvoW);
                                    }
                                }
                            }

                            gruposDesfeitos.Add(info);
                        }
                        catch (Exception ex)
                        {
                            resultado.Avisos.Add($"Grupo {grupo.Id}: falhou ao desagrupar — {ex.Message}");
                        }
                    }
                    tx.Commit();
                }

                // ── Move o nível ──
                try
                {
                    using var tx = new Transaction(doc, "VellaRen — Alterar nível");
                    tx.Start();
                    // The elevation is set as an absolute value in feet, converted from the
                    // requested metres.
                    nivel.Elevation = MFt(novaCotaM);
                    tx.Commit();
                }
                catch (Exception exMove)
                {
                    // The detach and ungroup transactions are already committed, so walls and
                    // groups must be put back explicitly before the error is returned.
                    RestaurarParedesEGrupos(doc, nivel, constraintsSalvos, gruposDesfeitos, resultado);
                    resultado.Sucesso = false;
                    resultado.Erro = "O Revit não permitiu mover o nível: " + exMove.Message +
                                     "\nParedes e grupos já foram restaurados ao estado original — nada ficou quebrado.";
                    return resultado;
                }

                // ── Restaura o top constraint original das paredes e
                //    regrupa os grupos afetados. ──
                RestaurarParedesEGrupos(doc, nivel, constraintsSalvos, gruposDesfeitos, resultado);

                // ── Conta os pisos soltos (fora de grupo) hospedados no nível ──
                resultado.PisosAfetados = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Floors)
                    .WhereElementIsNotElementType()
                    .Count(e =>
                    {
                        try
                        {
                            // This is only a report: it counts ungrouped floors whose level
                            // parameter is this level, evaluated after the move. Floors whose
                            // parameter cannot be read count as not affected.
                            return e.GroupId == ElementId.InvalidElementId &&
                                   e.get_Parameter(BuiltInParameter.LEVEL_PARAM)?.AsElementId() == nivel.Id;
                        }
                        catch { return false; }
                    });
                resultado.Sucesso       = true;
            }
            catch (Exception ex)
            {
                resultado.Sucesso = false;
                resultado.Erro    = ex.Message;
            }

            return resultado;
        }

        // ══════════════════════════════════════════
        //  Executar: Mover níveis acima
        // ══════════════════════════════════════════

        /// <summary>
        /// Move o nível inicial e TODOS os acima dele em <paramref name="deltaM"/>
        /// (positivo sobe, NEGATIVO desce). Paredes ancoradas no nível inicial
        /// são liberadas e restauradas, e os grupos afetados são desagrupados
        /// e reagrupados.
        /// </summary>
        public static ResultadoAlteracao ExecutarMoverAcima(Document doc, Level nivelInicial, double deltaM)
        {
            // Here DeltaM is the requested shift itself, not a difference from a target elevation.
            var resultado = new ResultadoAlteracao { DeltaM = deltaM };

            try
            {
                var niveisOrdenados = DiagnosticoNiveisService
                                              .ColetarNiveis(doc);
                int idx = niveisOrdenados.FindIndex(l => l.Id == nivelInicial.Id);
                // Unlike Executar, a level missing from the list stops the operation before any
                // view or element is changed.
                if (idx < 0)
                {
                    resultado.Sucesso = false;
                    resultado.Erro    = "Nível inicial não encontrado.";
                    return resultado;
                }

                // Níveis a mover: o inicial + todos os acima, na ordem bruta das cotas.
                var niveisParaMover = niveisOrdenados.Skip(idx).ToList();

                // Plantas a alargar temporariamente: o do andar de baixo +
                // todos os que serão movidos (incluindo o inicial). Garante que
                // nada saia do alcance de visão antes e depois do movimento.
                var niveisAlargar = new List<ElementId>();
                // The level just below the starting one is also widened, unless the starting level
                // is the first in the list. The overload taking an id list is used because the set
                // of levels is variable.
                if (idx > 0) niveisAlargar.Add(niveisOrdenados[idx - 1].Id);
                niveisAlargar.AddRange(niveisParaMover.Select(l => l.Id));
                var plantasParaAlargar = ColetarPlantasParaAlargar(doc, niveisAlargar);
                List<InfoViewRangeSalvo> viewRangesSalvos = new();
                if (plantasParaAlargar.Any())
                {
                    using var txViews = new Transaction(doc, "VellaRen — Alargar alcance de visão (temp)");
                    txViews.Start();
                    viewRangesSalvos = AlargarAlcanceDeVisao(doc, plantasParaAlargar, resultado.Avisos);
                    txViews.Commit();
                    resultado.ViewsProtegidas = viewRangesSalvos.Count;
                }

                try
                {
                    return ExecutarMoverAcimaInterno(doc, nivelInicial, niveisParaMover, deltaM, resultado);
                }
                finally
                {
                    if (viewRangesSalvos.Any())
                    {
                        try
                        {
                            using var txRest = new Transaction(doc, "VellaRen — Restaurar alcance de visão");
                            txRest.Start();
                            RestaurarAlcanceDeVisao(doc, viewRangesSalvos, resultado.Avisos);
                            txRest.Commit();
                        }
                        catch (Exception exRest)
                        {
                            resultado.Avisos.Add("Falha ao restaurar alcance de visão de alguma planta: " + exRest.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                resultado.Sucesso = false;
                resultado.Erro    = ex.Message;
                return resultado;
            }
        }

        /// <summary>
        /// Follows the same steps as ExecutarInterno, but only walls and groups anchored to the
        /// starting level are freed and restored. Walls topped at the higher moved levels keep
        /// their constraints. No floor count is made here.
        /// </summary>
        private static ResultadoAlteracao ExecutarMoverAcimaInterno(
            Document doc,
            Level nivelInicial,
            List<Level> niveisParaMover,
            double deltaM,
            ResultadoAlteracao resultado)
        {
            try
            {
                // ── Coleta ANTES de mover ──
                var paredesTop = ColetarParedesTopConstraint(doc, nivelInicial);
                resultado.ParedesLiberadas = paredesTop.Count;

                ColetarGruposAfetados(doc, nivelInicial, resultado);
                var gruposParaProteger = ColetarGruposParaProteger(doc, nivelInicial);
                resultado.GruposProtegidos = gruposParaProteger.Count;

                // ── Libera paredes e grupos antes de mover ──
                var constraintsSalvos = new List<ItemConstraintSalvo>();
                if (paredesTop.Any())
                {
                    using var tx = new Transaction(doc, "VellaRen — Liberar constraints (temp)");
                    tx.Start();
                    foreach (var wall in paredesTop)
                    {
                        try
                        {
                            var salvo = LiberarTopConstraint(doc, wall, nivelInicial);
                            if (salvo != null) constraintsSalvos.Add(salvo);
                        }
                        catch (Exception ex) { resultado.Avisos.Add($"Parede {wall.Id}: {ex.Message}"); }
                    }
                    tx.Commit();
                }

                var gruposDesfeitos = new List<InfoGrupoDesfeito>();
                if (gruposParaProteger.Any())
                {
                    using var tx = new Transaction(doc, "VellaRen — Proteger grupos (temp)");
                    tx.Start();
                    foreach (var grupo in gruposParaProteger)
                    {
                        try
                        {
                            var tipo = grupo.GroupType;
                            var info = new InfoGrupoDesfeito
                            {
                                TipoOriginalId = tipo.Id,
                                NomeOriginal   = tipo.Name
                            };

                            var membros = grupo.UngroupMembers();
                            info.MembrosIds = membros.Cast<ElementId>().ToList();

                            foreach (var mid in info.MembrosIds)
                            {
                                if (doc.GetElement(mid) is Wall w)
                                {
                                    var tcParam = w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                                    if (tcParam?.AsElementId() == nivelInicial.Id)
                                    {
                                        var salvoW = LiberarTopConstraint(doc, w, nivelInicial);
                                        if (salvoW != null) info.ConstraintsSalvos.Add(salvoW);
                                    }
                                }
                            }

                            gruposDesfeitos.Add(info);
                        }
                        catch (Exception ex)
                        {
                            resultado.Avisos.Add($"Grupo {grupo.Id}: falhou ao desagrupar — {ex.Message}");
                        }
                    }
                    tx.Commit();
                }

                // ── Move os níveis (as paredes ancoradas já foram
                //    desconectadas na etapa anterior). ──
                try
                {
                    using var tx = new Transaction(doc, "VellaRen — Mover níveis");
                    tx.Start();
                    foreach (var n in niveisParaMover)
                    {
                        // Every level is shifted relative to its own elevation inside a single
                        // transaction. For example, a deltaM of -0.5 subtracts about 1.640 ft from
                        // each level. If an assignment throws, the using block disposes the
                        // uncommitted transaction, so no partial move is kept.
                        n.Elevation += MFt(deltaM);
                    }
                    tx.Commit();
                    // This is set only after the commit succeeds, so it stays unset when the move
                    // fails.
                    resultado.NiveisMovidos = niveisParaMover.Count;
                }
                catch (Exception exMove)
                {
                    RestaurarParedesEGrupos(doc, nivelInicial, constraintsSalvos, gruposDesfeitos, resultado);
                    resultado.Sucesso = false;
                    resultado.Erro    = "O Revit não permitiu mover os níveis: " + exMove.Message +
                                        "\nParedes e grupos já foram restaurados ao estado original — nada ficou quebrado.";
                    return resultado;
                }

                // ── Restaura estado das paredes e regrupa ──
                RestaurarParedesEGrupos(doc, nivelInicial, constraintsSalvos, gruposDesfeitos, resultado);

                resultado.Sucesso = true;
                return resultado;
            }
            catch (Exception ex)
            {
                resultado.Sucesso = false;
                resultado.Erro    = ex.Message;
                return resultado;
            }
        }

        // ══════════════════════════════════════════
        //  Helpers — coleta pré-mudança
        // ══════════════════════════════════════════

        /// <summary>
        /// Coleta grupos que contêm paredes ancoradas (top constraint) ao nível
        /// que será alterado.
        ///
        /// Grupos vão ser DESAGRUPADOS antes da mudança pra evitar o erro do
        /// Revit: "Group type cannot be modified when the Level changes."
        /// Após a mudança, todos são regrupados.
        /// </summary>
        private static List<Group> ColetarGruposParaProteger(Document doc, Level nivel)
        {
            // Selects groups with at least one member wall whose top constraint is the level. A
            // group that throws while being inspected is left out and is not ungrouped. This test
            // is narrower than the one in ColetarGruposAfetados, which is used only for reporting.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Group))
                .Cast<Group>()
                .Where(g =>
                {
                    try
                    {
                        // Algum membro é parede ancorada no nível
                        return g.GetMemberIds()
                            .Select(id => doc.GetElement(id))
                            .OfType<Wall>()
                            .Any(w => w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)
                                    ?.AsElementId() == nivel.Id);
                    }
                    catch { return false; }
                })
                .ToList();
        }

        /// <summary>
        /// Plantas que terão o alcance de visão alargado para não perder os
        /// elementos que, com a mudança de cota, caem fora da projeção.
        ///
        /// Inclui o nível envolvido, o nível acima e o abaixo.
        /// </summary>
        private static List<ViewPlan> ColetarPlantasParaAlargar(Document doc, Level nivel, Level? nivelAcima, Level? nivelAbaixo)
        {
            // The level itself is always included; the neighbours are added only when they exist.
            var ids = new List<ElementId> { nivel.Id };
            if (nivelAcima  != null) ids.Add(nivelAcima.Id);
            if (nivelAbaixo != null) ids.Add(nivelAbaixo.Id);
            return ColetarPlantasParaAlargar(doc, ids);
        }

        private static List<ViewPlan> ColetarPlantasParaAlargar(Document doc, IEnumerable<ElementId> niveisAlvo)
        {
            // The HashSet removes duplicate level ids and makes the per-view lookup cheap. View
            // templates and plans without a generating level are skipped.
            var alvo = new HashSet<ElementId>(niveisAlvo);
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>()
                .Where(v =>
                {
                    try
                    {
                        return !v.IsTemplate && v.GenLevel != null && alvo.Contains(v.GenLevel.Id);
                    }
                    catch { return false; }
                })
                .ToList();
        }

        /// <summary>
        /// Alarga o <see cref="PlanViewRange"/> de cada planta: o topo passa a
        /// ULTRAPASSAR o nível da vista (offset POSITIVO) e a base (Bottom) e a
        /// profundidade (Depth) são baixadas na mesma magnitude. Os valores
        /// originais são guardados para restauração.
        /// </summary>
        private static List<InfoViewRangeSalvo> AlargarAlcanceDeVisao(
            Document doc,
            List<ViewPlan> plantas,
            List<string> avisos)
        {
            var salvos = new List<InfoViewRangeSalvo>();
            foreach (var view in plantas)
            {
                try
                {
                    // Changes to vr take effect only when it is written back with SetViewRange
                    // below.
                    var vr = view.GetViewRange();

                    // The level id and offset of all three planes are saved. The widening changes
                    // only the offsets, but restoration writes both so each plane returns exactly
                    // to its original setting.
                    var salvo = new InfoViewRangeSalvo
                    {
                        ViewId           = view.Id,
                        TopLevelId       = vr.GetLevelId(PlanViewPlane.TopClipPlane),
                        TopOffsetFt      = vr.GetOffset(PlanViewPlane.TopClipPlane),
                        BottomLevelId    = vr.GetLevelId(PlanViewPlane.BottomClipPlane),
                        BottomOffsetFt   = vr.GetOffset(PlanViewPlane.BottomClipPlane),
                        DepthLevelId     = vr.GetLevelId(PlanViewPlane.ViewDepthPlane),
                        DepthOffsetFt    = vr.GetOffset(PlanViewPlane.ViewDepthPlane),
                    };

                    // Offsets are in feet relative to each plane's own level. For 50 m that is
                    // about 164.04 ft above the top plane's level, and the same distance below for
                    // the bottom and depth planes.
                    vr.SetOffset(PlanViewPlane.TopClipPlane,     MFt(AlargamentoM));
                    vr.SetOffset(PlanViewPlane.BottomClipPlane,  -MFt(AlargamentoM));
                    vr.SetOffset(PlanViewPlane.ViewDepthPlane,   -MFt(AlargamentoM));

                    view.SetViewRange(vr);
                    // A view is recorded only after SetViewRange succeeds. A view that failed here
                    // is therefore never touched by RestaurarAlcanceDeVisao.
                    salvos.Add(salvo);
                }
                catch (Exception ex)
                {
                    avisos.Add($"Vista '{view.Name}': não foi possível alargar alcance de visão — {ex.Message}");
                }
            }
            return salvos;
        }

        private static void RestaurarAlcanceDeVisao(
            Document doc,
            List<InfoViewRangeSalvo> salvos,
            List<string> avisos)
        {
            foreach (var s in salvos)
            {
                try
                {
                    // Views deleted in the meantime, or no longer plans, are skipped silently.
                    if (doc.GetElement(s.ViewId) is not ViewPlan view) continue;
                    var vr = view.GetViewRange();
                    vr.SetLevelId(PlanViewPlane.TopClipPlane,   s.TopLevelId);
                    vr.SetOffset(PlanViewPlane.TopClipPlane,    s.TopOffsetFt);
                    vr.SetLevelId(PlanViewPlane.BottomClipPlane, s.BottomLevelId);
                    vr.SetOffset(PlanViewPlane.BottomClipPlane,  s.BottomOffsetFt);
                    vr.SetLevelId(PlanViewPlane.ViewDepthPlane,   s.DepthLevelId);
                    vr.SetOffset(PlanViewPlane.ViewDepthPlane,    s.DepthOffsetFt);
                    view.SetViewRange(vr);
                }
                catch (Exception ex)
                {
                    avisos.Add($"Vista {s.ViewId}: falha ao restaurar alcance de visão original — {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Only walls outside groups are returned, and walls that throw during inspection are
        /// skipped. Grouped walls are handled through ungrouping instead.
        /// </summary>
        private static List<Wall> ColetarParedesTopConstraint(Document doc, Level nivel)
        {
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Walls)
                .WhereElementIsNotElementType()
                .OfType<Wall>()
                .Where(w =>
                {
                    try
                    {
                        if (w.GroupId != ElementId.InvalidElementId) return false;
                        var param = w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                        return param?.AsElementId() == nivel.Id;
                    }
                    catch { return false; }
                })
                .ToList();
        }

        /// <summary>
        /// Libera a parede do link com o nível (top constraint → Unconnected),
        /// salva o nível+offset originais e fixa a altura desconectada na
        /// altura física atual da parede.
        /// </summary>
        private static ItemConstraintSalvo? LiberarTopConstraint(Document doc, Wall wall, Level nivel)
        {
            var paramTC = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
            var paramTO = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);
            var paramU  = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);

            // Returns null when the top constraint cannot be changed. Callers then drop the wall,
            // so it is neither detached nor restored.
            if (paramTC == null || paramTC.IsReadOnly) return null;

            // The saved constraint is the level passed in, not a value read from the wall; callers
            // pass only walls already matched to it. A missing top offset parameter is saved as 0.
            var salvo = new ItemConstraintSalvo
            {
                Id             = wall.Id,
                TopConstraintId = nivel.Id,
                TopOffsetFt    = paramTO?.AsDouble() ?? 0.0
            };

            // Captura a altura física atual antes de soltar a constraint.
            try
            {
                // The height comes from the model bounding box, which is why null is passed as the
                // view. For example, Min.Z 0 and Max.Z 9.843 give 9.843 ft. If there is no box,
                // the unconnected height parameter is used instead.
                var bb = wall.get_BoundingBox(null);
                if (bb != null) salvo.AlturaAtualFt = bb.Max.Z - bb.Min.Z;
                else if (paramU != null) salvo.AlturaAtualFt = paramU.AsDouble();
            }
            catch
            {
                // If reading the box throws and there is no unconnected height parameter, 2.8 m
                // (about 9.186 ft) is used.
                salvo.AlturaAtualFt = paramU?.AsDouble() ?? MFt(2.8);
            }

            // Desanexa: top constraint = Unconnected
            paramTC.Set(ElementId.InvalidElementId);

            // Fixa a altura desconectada na altura física capturada.
            if (paramU != null && !paramU.IsReadOnly)
            {
                // The unconnected height is set after detaching so the wall keeps its captured
                // physical height while the level moves.
                paramU.Set(salvo.AlturaAtualFt);
            }

            return salvo;
        }

        /// <summary>
        /// Reattaches the wall to the saved level and top offset. Because the level has already
        /// moved, the wall's top follows the new elevation plus the original offset.
        /// </summary>
        private static void RestaurarTopConstraint(Document doc, ItemConstraintSalvo salvo)
        {
            // Walls that no longer exist are skipped without a warning.
            if (doc.GetElement(salvo.Id) is not Wall wall) return;

            var paramTC = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
            var paramTO = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);
            if (paramTC == null || paramTC.IsReadOnly) return;

            paramTC.Set(salvo.TopConstraintId);
            if (paramTO != null && !paramTO.IsReadOnly)
                paramTO.Set(salvo.TopOffsetFt);
        }

        /// <summary>
        /// Restaura o estado original das paredes (soltas para permitir o move
        /// do nível) e regrupa os grupos desfeitos, assumindo a nova cota.
        /// </summary>
        private static void RestaurarParedesEGrupos(
            Document doc,
            Level nivel,
            List<ItemConstraintSalvo> constraintsSalvos,
            List<InfoGrupoDesfeito> gruposDesfeitos,
            ResultadoAlteracao resultado)
        {
            // Free walls are reattached in one transaction. ParedesRestauradas counts every wall
            // that did not throw, including ones RestaurarTopConstraint skipped because they were
            // deleted or read-only.
            if (constraintsSalvos.Any())
            {
                using var tx = new Transaction(doc, "VellaRen — Restaurar constraints");
                tx.Start();
                int ok = 0;
                foreach (var salvo in constraintsSalvos)
                {
                    try
                    {
                        RestaurarTopConstraint(doc, salvo);
                        ok++;
                    }
                    catch (Exception ex)
                    {
                        resultado.Avisos.Add($"Restaurar parede {salvo.Id}: {ex.Message}");
                    }
                }
                tx.Commit();
                resultado.ParedesRestauradas = ok;
            }

            // For each group, its walls are reattached before the members are regrouped, all
            // inside one transaction.
            if (gruposDesfeitos.Any())
            {
                using var tx = new Transaction(doc, "VellaRen — Restaurar e reagrupar");
                tx.Start();
                foreach (var info in gruposDesfeitos)
                {
                    try
                    {
                        foreach (var salvo in info.ConstraintsSalvos)
                            RestaurarTopConstraint(doc, salvo);

                        // Deleted members are dropped, so a group can be rebuilt from fewer
                        // elements than it had before.
                        var idsValidos = info.MembrosIds
                            .Where(id => doc.GetElement(id) != null)
                            .ToList();

                        if (idsValidos.Count == 0)
                        {
                            resultado.Avisos.Add($"Grupo '{info.NomeOriginal}': nenhum membro restante — não foi possível reagrupar.");
                            continue;
                        }

                        // NewGroup creates a new group type. The group is then switched to the
                        // original type, and the new type is deleted when it differs; a failed
                        // deletion is ignored.
                        var novoGrupo = doc.Create.NewGroup(idsValidos);

                        var tipoNovoId  = novoGrupo.GroupType.Id;
                        var tipoOriginal = doc.GetElement(info.TipoOriginalId) as GroupType;
                        if (tipoOriginal != null)
                        {
                            novoGrupo.GroupType = tipoOriginal;
                            if (tipoNovoId != tipoOriginal.Id)
                            {
                                try { doc.Delete(tipoNovoId); } catch { }
                            }
                        }
                        else
                        {
                            resultado.Avisos.Add($"Grupo '{info.NomeOriginal}': tipo original não encontrado — reagrupado como novo tipo.");
                        }

                        // This is counted even when the original type was missing and the group
                        // kept the new type.
                        resultado.GruposRestaurados++;
                    }
                    catch (Exception ex)
                    {
                        resultado.Avisos.Add($"Grupo '{info.NomeOriginal}': falhou ao reagrupar — {ex.Message}. " +
                            "Os elementos ficaram soltos (sem grupo) — verifique manualmente.");
                    }
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Report only: it counts groups whose group level is this level, or that have any member
        /// whose level parameter is this level. Any failure is swallowed, leaving the report fields
        /// at their defaults.
        /// </summary>
        private static void ColetarGruposAfetados(Document doc, Level nivel, ResultadoAlteracao resultado)
        {
            try
            {
                var grupos = new FilteredElementCollector(doc)
                    .OfClass(typeof(Group))
                    .Cast<Group>()
                    .Where(g =>
                    {
                        try
                        {
                            if (g.get_Parameter(BuiltInParameter.GROUP_LEVEL)?.AsElementId() == nivel.Id)
                                return true;

                            return g.GetMemberIds()
                                .Select(id => doc.GetElement(id))
                                .Where(e => e != null)
                                .Any(e => e!.get_Parameter(BuiltInParameter.LEVEL_PARAM)?.AsElementId() == nivel.Id);
                        }
                        catch { return false; }
                    })
                    .ToList();

                resultado.GruposComRisco     = grupos.Count;
                // Type names are deduplicated and sorted, with "?" used when a name cannot be
                // read. For example, groups of types B, A and A give the list A, B.
                resultado.GruposTiposAfetados = grupos
                    .Select(g => { try { return doc.GetElement(g.GetTypeId())?.Name ?? "?"; } catch { return "?"; } })
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();
            }
            catch { }
        }
    }
}
