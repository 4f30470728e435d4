/*
 * Reports what moving one level to a new elevation would affect, without changing the Revit
 * document. Analisar converts the level's elevation from feet to meters and takes the difference
 * from the requested value. If that difference is under 1 mm it stops at once; otherwise it finds
 * the next level up by elevation. It then calls the category analyzers in a fixed order, and each
 * one appends ItemDiagnostico entries to the shared resultado.Itens list. Most analyzers catch
 * exceptions per element or per category, so an unreadable element is skipped or reported
 * generically rather than aborting the whole diagnosis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Vellaren.Services.Niveis
{
    /// <summary>
    /// Analisa o impacto de alterar a cota de um nível no projeto Revit.
    ///
    /// Este serviço apenas coleta informações para o diagnóstico — não altera nada.
    /// </summary>
    public static class DiagnosticoNiveisService
    {
        /// <summary>
        /// Revit stores lengths in decimal feet, and 0.3048 is the exact meters-per-foot factor
        /// used by both conversions below.
        /// </summary>
        private const double FtToM = 0.3048;

        /// <summary>
        /// Feet to meters, e.g. 10 ft → 3.048 m.
        /// </summary>
        private static double FtM(double ft) => ft * FtToM;
        /// <summary>
        /// Meters to feet, used when a meter delta must be added to a Revit elevation.
        /// </summary>
        private static double MFt(double m)  => m  / FtToM;

        // ================================================================
        //  NÍVEIS DISPONÍVEIS NO PROJETO
        // ================================================================

        public static List<Level> ColetarNiveis(Document doc) =>
            new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();

        // ================================================================
        //  DIAGNÓSTICO
        // ================================================================

        public static ResultadoDiagnostico Analisar(
            Document doc,
            Level    nivel,
            double   novaCotaM)
        {
            // The requested elevation arrives in meters, so the current one is converted to the
            // same unit before subtracting.
            double cotaAtualM = FtM(nivel.Elevation);
            // A positive delta raises the level. Example: 3.048 m → 3.138 m gives +0.090 m.
            double deltaM     = novaCotaM - cotaAtualM;

            var resultado = new ResultadoDiagnostico
            {
                Nivel      = nivel,
                CotaAtualM = cotaAtualM,
                CotaNovaM  = novaCotaM,
                DeltaM     = deltaM
            };

            // Differences below 1 mm count as no change, so the result then holds only this Info
            // item and none of the analyzers run.
            if (Math.Abs(deltaM) < 0.001)
            {
                resultado.Itens.Add(new ItemDiagnostico
                {
                    Risco      = RiscoNivel.Info,
                    Categoria  = "Sem alteração",
                    Descricao  = "A nova cota é igual à atual.",
                    Quantidade = 0
                });
                return resultado;
            }

            // Levels sorted by ascending elevation, so the entry after the chosen one is the next
            // level up.
            var niveis      = ColetarNiveis(doc);
            // FindIndex returns -1 if the level is not among the collected levels, and then
            // nivelAcima stays null.
            int idx         = niveis.FindIndex(l => l.Id == nivel.Id);
            // The topmost level, or a level not found in the list, has no level above.
            Level? nivelAcima = (idx >= 0 && idx < niveis.Count - 1) ? niveis[idx + 1] : null;

            // Current floor-to-floor height in meters, or 0 when no level exists above.
            double pedireitoAtualM = nivelAcima != null ? FtM(nivelAcima.Elevation - nivel.Elevation) : 0;
            // Raising this level shrinks the gap to the level above. Example: 3.000 m with Δ
            // +0.090 m becomes 2.910 m.
            double pedireitoNovoM  = pedireitoAtualM - deltaM;

            // The pé-direito line is reported only when there is a level above to measure against.
            if (nivelAcima != null)
            {
                resultado.Itens.Add(new ItemDiagnostico
                {
                    Risco     = RiscoNivel.Info,
                    Categoria = "Pé-direito",
                    Descricao = $"Pé-direito entre '{nivel.Name}' e '{nivelAcima.Name}'",
                    Quantidade = 1,
                    Detalhe = $"{pedireitoAtualM:F3} m  →  {pedireitoNovoM:F3} m  (Δ {deltaM:+0.000;-0.000} m)"
                });
            }

            // The call order fixes the order of items in resultado.Itens: groups, stairs, walls,
            // floors, ceilings, then doors, windows and columns. Only the stair and wall checks
            // need the delta.
            AnalisarGrupos(doc, nivel, nivelAcima, resultado);
            AnalisarEscadas(doc, nivel, nivelAcima, deltaM, resultado);
            AnalisarParedes(doc, nivel, deltaM, resultado);
            AnalisarPisos(doc, nivel, resultado);
            AnalisarForros(doc, nivel, resultado);
            AnalisarElementosGerais(doc, nivel, resultado);

            // The result keeps the current and new elevations and the delta together with every
            // item found.
            return resultado;
        }

        // ================================================================
        //  GRUPOS
        // ================================================================

        private static void AnalisarGrupos(
            Document doc, Level nivel, Level? nivelAcima, ResultadoDiagnostico resultado)
        {
            // Collects group instances in the whole document; the level filter is applied in
            // memory below.
            var gruposDoDoc = new FilteredElementCollector(doc)
                .OfClass(typeof(Group))
                .Cast<Group>()
                .ToList();

            // With no groups, neither the hosted-group check nor the top-constraint check can find
            // anything.
            if (!gruposDoDoc.Any()) return;

            // Grupos hospedados neste nível
            var gruposNesteNivel = gruposDoDoc
                .Where(g =>
                {
                    // A group whose level parameter cannot be read is treated as not hosted on
                    // this level instead of failing the diagnosis.
                    try
                    {
                        // Matches groups whose GROUP_LEVEL points at the chosen level.
                        return g.get_Parameter(BuiltInParameter.GROUP_LEVEL)
                            ?.AsElementId() == nivel.Id;
                    }
                    catch { return false; }
                })
                .ToList();

            if (gruposNesteNivel.Any())
            {
                // Buckets instances by type name. Types whose name cannot be read all fall into
                // the single "?" bucket.
                var tipos = gruposNesteNivel
                    .GroupBy(g =>
                    {
                        try { return doc.GetElement(g.GetTypeId())?.Name ?? "?"; }
                        catch { return "?"; }
                    });

                // Builds a summary such as "Tipo A (3x), ? (1x)".
                string resumoTipos = string.Join(", ",
                    tipos.Select(t => $"{t.Key} ({t.Count()}x)"));

                // Hosted groups are always High risk, whatever the count.
                resultado.Itens.Add(new ItemDiagnostico
                {
                    Risco      = RiscoNivel.Alto,
                    Categoria  = "Grupos",
                    Descricao  = "Instâncias de grupo hospedadas neste nível",
                    Quantidade = gruposNesteNivel.Count,
                    Detalhe    = $"Tipos: {resumoTipos}\n" +
                                 $"⚠ Podem criar novos tipos de grupo ou excluir elementos internos ao ser alterado."
                });
            }

            // Paredes dentro de grupos com Top Constraint no nível logo acima
            if (nivelAcima != null)
            {
                // Scans every group in the document, not only those hosted on this level, because
                // the test is on member walls.
                var gruposComParedesAfetadas = gruposDoDoc
                    .Where(g =>
                    {
                        try
                        {
                            // Member ids that no longer resolve to an element are dropped before
                            // the wall test.
                            var membros = g.GetMemberIds()
                                .Select(id => doc.GetElement(id))
                                .Where(e => e != null);
                            // A group is counted once, however many of its walls stand on this
                            // level and are tied to the level above.
                            return membros.Any(e =>
                                e.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)
                                    ?.AsElementId() == nivelAcima.Id &&
                                e.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)
                                    ?.AsElementId() == nivel.Id);
                        }
                        catch { return false; }
                    })
                    .ToList();

                // Only added when at least one group qualifies; the quantity is a count of groups,
                // not of walls.
                if (gruposComParedesAfetadas.Any())
                {
                    // The description names the level above, because the wall tops are tied to it.
                    resultado.Itens.Add(new ItemDiagnostico
                    {
                        Risco      = RiscoNivel.Alto,
                        Categoria  = "Grupos — Top Constraint",
                        Descricao  = $"Grupos com paredes cuja altura é travada ao nível '{nivelAcima.Name}'",
                        Quantidade = gruposComParedesAfetadas.Count,
                        Detalhe    = $"⚠ A altura das paredes dentro desses grupos será alterada automaticamente pelo Revit."
                    });
                }
            }
        }

        // ================================================================
        //  ESCADAS
        // ================================================================

        private static void AnalisarEscadas(
            Document doc, Level nivel, Level? nivelAcima,
            double deltaM, ResultadoDiagnostico resultado)
        {
            // Any failure while collecting or filtering stairs ends this analysis with no stair
            // items at all.
            try
            {
                // Stair instances only; stair types are excluded.
                var todasEscadas = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Stairs)
                    .WhereElementIsNotElementType()
                    .ToList();

                // Filtra por nível base (nível da escada OU nível logo acima, onde
                // o topo da escada pode estar amarrado)
                var escadas = todasEscadas.Where(e =>
                {
                    // Both level parameters are read once per stair for the filter below.
                    var paramLevel   = e.get_Parameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM);
                    var paramTopLvl  = e.get_Parameter(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM);
                    // A stair qualifies when its base or top is on this level.
                    if (paramLevel?.AsElementId() == nivel.Id)    return true;
                    if (paramTopLvl?.AsElementId() == nivel.Id)   return true;
                    // It also qualifies when its base or top is on the level above. Such a stair
                    // is listed, but its expected height change computed below is zero.
                    if (nivelAcima != null &&
                        (paramLevel?.AsElementId()  == nivelAcima.Id ||
                         paramTopLvl?.AsElementId() == nivelAcima.Id))
                        return true;
                    return false;
                }).ToList();

                // With no matching stairs there is nothing to add.
                if (!escadas.Any()) return;

                foreach (var escada in escadas)
                {
                    // Each stair has its own try, so one unreadable stair becomes a generic High
                    // item and the loop goes on.
                    try
                    {
                        // Actual riser height and tread depth, both in feet.
                        var paramEspelho = escada.get_Parameter(BuiltInParameter.STAIRS_ACTUAL_RISER_HEIGHT);
                        var paramProfPiso = escada.get_Parameter(BuiltInParameter.STAIRS_ACTUAL_TREAD_DEPTH);

                        Parameter? paramRiser = null;
                        // The riser count is taken from the first integer parameter whose name
                        // contains RISER or ESPELHO, in any letter case.
                        foreach (Parameter p in escada.Parameters)
                        {
                            string up = p.Definition?.Name?.ToUpperInvariant() ?? "";
                            if ((up.Contains("RISER") || up.Contains("ESPELHO")) &&
                                p.StorageType == StorageType.Integer)
                            { paramRiser = p; break; }
                        }

                        // Any missing value defaults to 0, and that drives the checks below to
                        // fail.
                        double espelhoM   = paramEspelho    != null ? FtM(paramEspelho.AsDouble())    : 0;
                        double profPisoM  = paramProfPiso    != null ? FtM(paramProfPiso.AsDouble())    : 0;
                        int    numEspelhos = paramRiser      != null ? paramRiser.AsInteger()            : 0;

                        // Expected riser after the change, taking the current flight height (riser
                        // height × riser count) minus the shift when the stair starts on this
                        // level, plus it when the stair ends on it; a stair tied only to the level
                        // above keeps its height. Example: 17.5 cm × 18 = 3.150 m; with the base
                        // at Δ +0.090 m the new height is 3.060 m and each riser becomes 17.0 cm.
                        double variacao       = (escada.get_Parameter(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM)?.AsElementId() == nivel.Id ? deltaM : 0)
                                              - (escada.get_Parameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM)?.AsElementId() == nivel.Id ? deltaM : 0);
                        // New flight height in meters. It equals the current height only when the
                        // stair is tied solely to the level above.
                        double alturaNova     = espelhoM * numEspelhos + variacao;
                        // With no riser count the new riser is 0, which falls outside the 16–18 cm
                        // range and forces High risk.
                        double espelhoNovoM   = numEspelhos > 0 ? alturaNova / numEspelhos : 0;
                        // Inclusive range 0.160–0.180 m, e.g. 17.0 cm passes and 15.9 cm fails.
                        bool   espelhoNormOk  = espelhoNovoM >= 0.160 && espelhoNovoM <= 0.180;
                        // Blondel value 2×riser + tread. Example: 17.0 cm and 29.0 cm give 63.0
                        // cm, inside the range; 17.0 cm and 28.0 cm give 62.0 cm, outside.
                        double blondelNovo    = 2 * espelhoNovoM + profPisoM;
                        // An unread tread depth (0) always fails Blondel, even if the arithmetic
                        // would pass.
                        bool   blondelOk      = profPisoM > 0 && blondelNovo >= 0.630 && blondelNovo <= 0.650;

                        // A stair is never reported below Medium: it is Medium when both checks
                        // pass and High otherwise.
                        var risco = (espelhoNormOk && blondelOk) ? RiscoNivel.Medio : RiscoNivel.Alto;

                        var detalhe = new StringBuilder();
                        // Values are shown in centimeters with one decimal.
                        detalhe.AppendLine($"Espelho atual: {espelhoM * 100:F1} cm  →  novo: {espelhoNovoM * 100:F1} cm");
                        detalhe.AppendLine(espelhoNormOk
                            ? "✓ Espelho dentro da norma (16–18 cm)"
                            : "⚠ Espelho FORA da norma NBR 9077/9050 (16–18 cm) — rever número de espelhos.");

                        // Without a tread depth the Blondel line is replaced by a warning that it
                        // was not checked.
                        if (profPisoM > 0)
                        {
                            detalhe.AppendLine($"Blondel (2×espelho + piso de {profPisoM * 100:F1} cm): {blondelNovo * 100:F1} cm");
                            detalhe.Append(blondelOk
                                ? "✓ Dentro da fórmula de Blondel (63–65 cm)"
                                : "⚠ FORA da fórmula de Blondel (63–65 cm) — o piso precisará ser ajustado junto com o espelho.");
                        }
                        else
                        {
                            detalhe.Append("⚠ Profundidade do piso não lida — Blondel não verificado.");
                        }

                        resultado.Itens.Add(new ItemDiagnostico
                        {
                            Risco      = risco,
                            Categoria  = "Escada",
                            Descricao  = $"Escada '{escada.Name}' — {numEspelhos} espelhos",
                            Quantidade = 1,
                            Detalhe    = detalhe.ToString()
                        });
                    }
                    catch
                    {
                        // Reached when any read or calculation for this stair throws; the stair is
                        // still counted as one High item.
                        resultado.Itens.Add(new ItemDiagnostico
                        {
                            Risco      = RiscoNivel.Alto,
                            Categoria  = "Escada",
                            Descricao  = "Escada vinculada ao nível (dados não lidos)",
                            Quantidade = 1,
                            Detalhe    = "⚠ Verificar manualmente após a alteração."
                        });
                    }
                }
            }
            catch { }
        }

        // ================================================================
        //  PAREDES
        // ================================================================

        private static void AnalisarParedes(
            Document doc, Level nivel, double deltaM, ResultadoDiagnostico resultado)
        {
            // ------------------------------------------------------------------
            // 1) Paredes que têm este nível como TOP CONSTRAINT (WALL_HEIGHT_TYPE)
            //    — a altura será recalculada automaticamente pelo Revit.
            // ------------------------------------------------------------------
            var paredesComTopConstraint = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Walls)
                .WhereElementIsNotElementType()
                .Where(e =>
                {
                    // Walls whose top-constraint parameter cannot be read are treated as not tied
                    // to this level.
                    try
                    {
                        return e.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)
                                    ?.AsElementId() == nivel.Id;
                    }
                    catch { return false; }
                })
                .ToList();

            // Walls with their top on this level are split by group membership into two separate
            // items.
            if (paredesComTopConstraint.Any())
            {
                // A GroupId other than InvalidElementId means the wall belongs to a group
                // instance.
                var paredesEmGrupo = paredesComTopConstraint
                    .Where(e => e.GroupId != ElementId.InvalidElementId)
                    .Count();
                // Every wall not in a group is free, so the two counts add up to the total.
                var paredesLivres = paredesComTopConstraint.Count - paredesEmGrupo;

                // Each item is added only when its count is nonzero.
                if (paredesLivres > 0)
                {
                    resultado.Itens.Add(new ItemDiagnostico
                    {
                        Risco      = RiscoNivel.Medio,
                        Categoria  = "Paredes (livres)",
                        Descricao  = "Paredes com Top Constraint neste nível — altura será ajustada",
                        Quantidade = paredesLivres,
                        Detalhe    = "Protegido automaticamente: 'Alterar com Segurança' trava a altura real antes de mover e restaura depois."
                    });
                }

                if (paredesEmGrupo > 0)
                {
                    resultado.Itens.Add(new ItemDiagnostico
                    {
                        Risco      = RiscoNivel.Medio,
                        Categoria  = "Paredes (em grupos)",
                        Descricao  = "Paredes dentro de grupos com Top Constraint neste nível",
                        Quantidade = paredesEmGrupo,
                        Detalhe    = "Protegido automaticamente: 'Alterar com Segurança' desagrupa, protege e reagrupa com o mesmo tipo."
                    });
                }
            }

            // ------------------------------------------------------------------
            // 2) Paredes cujo BASE LEVEL (WALL_BASE_CONSTRAINT) é este nível
            //    — incluindo as que têm TOP LEVEL (WALL_HEIGHT_TYPE) amarrado em
            //    OUTRO nível fixo. Mover este nível poderia tentar subir a base
            //    acima ou descer abaixo do topo travado elevando um erro
            //    silencioso ou quebrando o projeto.
            // ------------------------------------------------------------------
            var paredesComBase = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Walls)
                .WhereElementIsNotElementType()
                .OfType<Wall>()
                .Where(e =>
                {
                    // Walls whose base parameter cannot be read are left out.
                    try
                    {
                        return e.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)
                                    ?.AsElementId() == nivel.Id;
                    }
                    catch { return false; }
                })
                .ToList();

            // Walls based on this level always produce a Low item, whatever their top is tied to.
            if (paredesComBase.Any())
            {
                // Note: não dá para bloquear a operação, mas avisamos para o
                // usuário saber que essas paredes vão mover com o nível.
                var paredesEmGrupo = paredesComBase
                    .Where(e => e.GroupId != ElementId.InvalidElementId)
                    .Count();
                // Free walls are counted as the total minus those inside groups, for the detail
                // line.
                var paredesLivres = paredesComBase.Count - paredesEmGrupo;

                resultado.Itens.Add(new ItemDiagnostico
                {
                    Risco      = RiscoNivel.Baixo,
                    Categoria  = "Paredes (base no nível)",
                    Descricao  = "Paredes com base neste nível — vão mover junto com o nível",
                    Quantidade = paredesComBase.Count,
                    Detalhe    = $"{paredesLivres} livres · {paredesEmGrupo} em grupos."
                });

                // -----------------------------------------------------------
                //  Paredes com BASE neste nível e TOP amarrado em
                //  OUTRO nível fixo (ex.: Piso A.C.) — mover este nível pode
                //  deslocar a base acima do topo travado e o Revit recusa
                //  com "A alteração faria a altura de uma parede resultante
                //  ser menor que o mínimo". Aqui verificamos e avisamos antes.
                // -----------------------------------------------------------
                var invertidas = new List<(string nome, double alturaResultanteM)>();
                // Each wall based on this level is checked for a top tied to a different level
                // whose elevation stays fixed.
                foreach (var p in paredesComBase)
                {
                    try
                    {
                        // Walls whose top parameter is missing or unconnected (InvalidElementId)
                        // have no fixed top to collide with.
                        ElementId? topId = p.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId();
                        if (topId == null || topId == ElementId.InvalidElementId) continue;
                        // Top neste mesmo nível não é problema (mover move junto)
                        if (topId == nivel.Id) continue;
                        // Skips tops that do not resolve to a Level element.
                        if (!(doc.GetElement(topId) is Level topLevel)) continue;

                        // Top offset in feet, or 0 when the parameter is absent.
                        double offset = p.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0;
                        // The new base elevation is the current elevation plus the shift,
                        // converted back to feet, plus the wall's base offset. This keeps it in
                        // the same units as topLevel.Elevation and the offset.
                        double baseNovaElev = nivel.Elevation + MFt(deltaM)
                            + (p.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0);
                        // Fixed top elevation in feet, including its offset.
                        double topReal     = topLevel.Elevation + offset;
                        // Resulting height in feet. Example: level at 10 ft, Δ +0.5 m (1.640 ft),
                        // offsets 0, top level at 11 ft gives −0.640 ft, reported as −19.5 cm.
                        double alturaRes   = topReal - baseNovaElev;

                        // The threshold is in feet because alturaRes is: 0.030 ft is about 9.1 mm.
                        // Only the value shown to the user is converted to meters.
                        if (alturaRes <= 0.030)
                            invertidas.Add((p.Name, FtM(alturaRes)));
                    }
                    catch { }
                }

                // The detail lists at most five walls by name, then a count of the rest, e.g. 8
                // walls show five lines plus "... e mais 3".
                if (invertidas.Any())
                {
                    string info = "⚠ O Revit vai RECUSAR mover o nível — altura resultante inválida.\n" +
                                  string.Join("\n", invertidas.Take(5).Select(x =>
                                      $"  '{x.nome}': nova altura {x.alturaResultanteM * 100:F1} cm")) +
                                  (invertidas.Count > 5 ? $"\n  ... e mais {invertidas.Count - 5}" : "") +
                                  "\nAjuste manualmente o topo dessas paredes (ou o offset) antes de tentar mover o nível.";

                    // High risk, because the message states the level move will be refused while
                    // these walls remain as they are.
                    resultado.Itens.Add(new ItemDiagnostico
                    {
                        Risco      = RiscoNivel.Alto,
                        Categoria  = "Paredes (topo preso a outro nível fixo)",
                        Descricao  = $"{invertidas.Count} parede(s) com base neste nível e topo travado em um nível diferente que não vai mover",
                        Quantidade = invertidas.Count,
                        Detalhe    = info
                    });
                }
            }
        }

        // ================================================================
        //  PISOS  (nível de hospedagem lido em LEVEL_PARAM)
        // ================================================================

        private static void AnalisarPisos(Document doc, Level nivel, ResultadoDiagnostico resultado)
        {
            // Floors are matched by LEVEL_PARAM alone; instances without it do not match.
            var pisos = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Floors)
                .WhereElementIsNotElementType()
                .Where(e =>
                {
                    try
                    {
                        var p = e.get_Parameter(BuiltInParameter.LEVEL_PARAM);
                        return p?.AsElementId() == nivel.Id;
                    }
                    catch { return false; }
                })
                .ToList();

            // With no floors on this level there is nothing to add.
            if (!pisos.Any()) return;

            // The count of floors inside groups decides the risk and fills the detail line.
            int emGrupo = pisos.Count(e => e.GroupId != ElementId.InvalidElementId);

            // Medium when any floor is inside a group, Low otherwise.
            resultado.Itens.Add(new ItemDiagnostico
            {
                Risco      = emGrupo > 0 ? RiscoNivel.Medio : RiscoNivel.Baixo,
                Categoria  = "Pisos",
                Descricao  = "Pisos hospedados neste nível",
                Quantidade = pisos.Count,
                Detalhe    = $"{pisos.Count - emGrupo} livres · {emGrupo} em grupos."
            });
        }

        // ================================================================
        //  FORROS  (nível de hospedagem lido em LEVEL_PARAM)
        // ================================================================

        private static void AnalisarForros(Document doc, Level nivel, ResultadoDiagnostico resultado)
        {
            // Ceilings are matched the same way as floors, through LEVEL_PARAM.
            var forros = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Ceilings)
                .WhereElementIsNotElementType()
                .Where(e =>
                {
                    try
                    {
                        var p = e.get_Parameter(BuiltInParameter.LEVEL_PARAM);
                        return p?.AsElementId() == nivel.Id;
                    }
                    catch { return false; }
                })
                .ToList();

            // With no ceilings on this level there is nothing to add.
            if (!forros.Any()) return;

            // The count of ceilings inside groups decides the risk and fills the detail line.
            int emGrupo = forros.Count(e => e.GroupId != ElementId.InvalidElementId);

            // Medium when any ceiling is inside a group, Low otherwise.
            resultado.Itens.Add(new ItemDiagnostico
            {
                Risco      = emGrupo > 0 ? RiscoNivel.Medio : RiscoNivel.Baixo,
                Categoria  = "Forros/Tetos",
                Descricao  = "Forros hospedados neste nível",
                Quantidade = forros.Count,
                Detalhe    = $"{forros.Count - emGrupo} livres · {emGrupo} em grupos."
            });
        }

        // ================================================================
        //  OUTROS ELEMENTOS (portas, janelas, pilares)
        // ================================================================

        private static void AnalisarElementosGerais(
            Document doc, Level nivel, ResultadoDiagnostico resultado)
        {
            // Each entry pairs a category with the label used as the item's category and
            // description.
            var checks = new[]
            {
                (bic: BuiltInCategory.OST_Doors,   nome: "Portas"),
                (bic: BuiltInCategory.OST_Windows,  nome: "Janelas"),
                (bic: BuiltInCategory.OST_Columns,  nome: "Pilares"),
                (bic: BuiltInCategory.OST_StructuralColumns, nome: "Pilares estruturais"),
            };

            // Each category gets its own item, and one that throws is skipped without stopping the
            // others.
            foreach (var (bic, nome) in checks)
            {
                // A failure in collecting or filtering drops only the current category.
                try
                {
                    var elementos = new FilteredElementCollector(doc)
                        .OfCategory(bic)
                        .WhereElementIsNotElementType()
                        .Where(e =>
                        {
                            try
                            {
                                // Checks both FAMILY_LEVEL_PARAM and LEVEL_PARAM, because these
                                // categories may expose their level through either one; matching
                                // either is enough.
                                var p1 = e.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
                                var p2 = e.get_Parameter(BuiltInParameter.LEVEL_PARAM);
                                return p1?.AsElementId() == nivel.Id || p2?.AsElementId() == nivel.Id;
                            }
                            catch { return false; }
                        })
                        .ToList();

                    // Categories with no matching elements add no item.
                    if (!elementos.Any()) continue;
                    int emGrupo = elementos.Count(e => e.GroupId != ElementId.InvalidElementId);
                    // Always Low risk, even when some elements are inside groups. The grouped
                    // count appears only in the detail.
                    resultado.Itens.Add(new ItemDiagnostico
                    {
                        Risco      = RiscoNivel.Baixo,
                        Categoria  = nome,
                        Descricao  = $"{nome} hospedados neste nível",
                        Quantidade = elementos.Count,
                        Detalhe    = $"{elementos.Count - emGrupo} livres · {emGrupo} em grupos."
                    });
                }
                catch { }
            }
        }
    }
}
