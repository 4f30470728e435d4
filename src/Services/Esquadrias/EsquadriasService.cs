/*
 * Collects door, window and curtain-panel types from the host document and from every loaded link.
 * It sorts them into a category, a leaf count and a material by keyword matching on their names,
 * then orders and numbers them. AutoNumerar fills CodigoNovo on each visible item. AplicarCodigos
 * then reads PodeRenomear, NomeNovo, NomeDuplicacao, Ocultar and CodigoNovo to rename or duplicate
 * types and write the code into a type text parameter. CriarSchedules builds three schedules that
 * show that parameter, or a built-in fallback when it is absent. The detection and ordering
 * helpers are static and touch no document. Writing and schedule creation each run inside their
 * own transactions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Vellaren.Services.Esquadrias
{
    /// <summary>
    /// Serviço universal: coleta portas/janelas de qualquer família (nativa ou custom),
    /// normaliza, agrupa, auto-numera e aplica códigos nos tipos.
    /// </summary>
    public partial class EsquadriasService
    {
        /// <summary>
        /// Parameter name used both to write codes and to find the schedule column.
        /// GarantirParametro creates a parameter with this same name, so all three must agree.
        /// </summary>
        private const string PARAM_CODIGO = "Código";

        /// <summary>
        /// Chooses which width, height and sill fields a schedule gets and which column-width table
        /// applies. Especial is used for curtain wall panels.
        /// </summary>
        private enum TipoTabela
        {
            Porta = 0,
            Janela = 1,
            Especial = 2,
        }

        // =====================================================================
        // COLETA
        // =====================================================================

        public static List<TipoEsquadria> ColetarTipos(Document doc)
        {
            // Host types are collected first with temPrefixo true; types from links follow with
            // temPrefixo false, in collector order.
            var lista = new List<TipoEsquadria>();

            // Documento principal
            lista.AddRange(ColetarDoDocumento(doc, "Arquivo atual", temPrefixo: true));

            // Arquivos Revit vinculados (vínculos), sem prefixo
            var links = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>();

            foreach (var link in links)
            {
                // GetLinkDocument returns null for a link that is not loaded, so that link
                // contributes nothing.
                Document? linkDoc = link.GetLinkDocument();
                if (linkDoc == null) continue;

                string origem;
                // If reading the instance name throws, the linked document title is used, so every
                // link still gets an origin label.
                try   { origem = link.Name; }
                catch { origem = linkDoc.Title; }

                lista.AddRange(ColetarDoDocumento(linkDoc, $"[Vínculo] {origem}", temPrefixo: false));
            }

            return lista;
        }

        // =====================================================================
        // DETECÇÃO INTELIGENTE
        // =====================================================================

        private static CategoriaEsquadria DetectarCategoria(
            string familia, string tipo,
            BuiltInCategory bic,
            double largura, int folhas)
        {
            // Every test below is a substring check on the lowercased "familia tipo" text, and the
            // first match wins. For example, family "Janela" with type "Maxim-ar 60x60" becomes
            // "janela maxim-ar 60x60" and returns JanelaMaxim.
            string full = (familia + " " + tipo).ToLower();
            string tLow = tipo.ToLower();
            bool isPorta = bic == BuiltInCategory.OST_Doors;
            bool isJanela = bic == BuiltInCategory.OST_Windows;

            // Painéis de cortina: com "port" no nome → porta especial,
            // senão janela especial.
            if (bic == BuiltInCategory.OST_CurtainWallPanels)
                return full.Contains("port")
                    ? CategoriaEsquadria.PortaEspecial
                    : CategoriaEsquadria.JanelaEspecial;

            // Shutter keywords are tested before sliding ones, so "veneziana de correr" becomes
            // JanelaVeneziana, not JanelaCorrer.
            if (isJanela)
            {
                // Veneziana
                if (full.Contains("veneziana") || full.Contains("persiana")
                    || full.Contains("shutter") || full.Contains("vene ")
                    || full.Contains("-vene"))
                    return CategoriaEsquadria.JanelaVeneziana;

                // Correr
                bool isSlid = tLow.Contains("-cor") || tLow.Contains("_cor");
                // The "-cor"/"_cor" markers are checked on the type name alone, while the word
                // tests use family and type together.
                if (isSlid || full.Contains("correr") || full.Contains("desliz") || full.Contains("slid"))
                    return CategoriaEsquadria.JanelaCorrer;

                if (full.Contains("bascul")) return CategoriaEsquadria.JanelaBasculante;
                if (full.Contains("maxim") || full.Contains("max-ar") || full.Contains("maxar"))
                    return CategoriaEsquadria.JanelaMaxim;
                if (full.Contains("guilhotin") || full.Contains("hung") || full.Contains("vertical"))
                    return CategoriaEsquadria.JanelaGuilhotina;
                if (full.Contains("fix") || full.Contains("caixilho fix") || full.Contains("vidro fix"))
                    return CategoriaEsquadria.JanelaFix;
                // With no keyword match, three or more leaves are treated as sliding; anything
                // else falls back to a hinged window.
                if (folhas >= 3)
                    return CategoriaEsquadria.JanelaCorrer;
                return CategoriaEsquadria.JanelaAbrir;
            }

            // "persiana" is a roll-up door here, whereas for windows it meant a shutter; the
            // category decides which list sees it first.
            if (isPorta)
            {
                // Abertura genérica vence qualquer inferência: é o "vão
                // recortado" da alvenaria, nunca porta de arquitetura.
                if (tLow == "abertura" || familia.Equals("ABERTURA", StringComparison.OrdinalIgnoreCase))
                    return CategoriaEsquadria.PortaEspecial;

                // Catraca/Acesso controlado
                if (full.Contains("catraca") || full.Contains("torniquete") || full.Contains("acesso cont"))
                    return CategoriaEsquadria.Catraca;
                if (full.Contains("enrolar") || full.Contains("rolar") || full.Contains("enrol")
                    || full.Contains("roll up") || full.Contains("rollup") || full.Contains("persiana"))
                    return CategoriaEsquadria.PortaEnrolar;
                if (full.Contains("divis") || full.Contains("painel mov") || full.Contains("partition"))
                    return CategoriaEsquadria.PortaDivisoria;

                // isAbrir only serves to stop the three-leaf fallback below from turning a marked
                // hinged door into a sliding one.
                bool isAbrir = tLow.Contains("-abr") || tLow.Contains("_abr");
                bool isSlid = tLow.Contains("-cor") || tLow.Contains("_cor") || tLow.Contains("-desliz") || tLow.Contains("-slid");

                if (full.Contains("sanfon") || full.Contains("dobr") || full.Contains("accordion"))
                    return CategoriaEsquadria.PortaSanfonada;
                if (full.Contains("bascul") || full.Contains("levant") || full.Contains("seccional") || full.Contains("garagem"))
                    return CategoriaEsquadria.PortaBasculante;
                if (full.Contains("pivot") || full.Contains("pivô"))
                    return CategoriaEsquadria.PortaPivotante;
                // Sliding keywords are tested before leaf count, so "Porta correr 2fl" becomes
                // PortaCorrer rather than PortaAbrir2F.
                if (isSlid || full.Contains("correr") || full.Contains("desliz") || full.Contains("slid"))
                    return CategoriaEsquadria.PortaCorrer;
                if (full.Contains("portão") || full.Contains("portao") || full.Contains("cancela") || full.Contains("gradil"))
                    return CategoriaEsquadria.PortaEspecial;
                // Example: type "p-abr-3fl" with folhas 3 has isAbrir true, so it skips this rule
                // and the next one returns PortaAbrir2F.
                if (folhas >= 3 && !isAbrir)
                    return CategoriaEsquadria.PortaCorrer;
                if (folhas >= 2 || full.Contains("2 folha") || full.Contains("2fh") || full.Contains("2fl") || full.Contains("duas") || full.Contains("dupla") || full.Contains("french"))
                    return CategoriaEsquadria.PortaAbrir2F;
                return CategoriaEsquadria.PortaAbrir1F;
            }

            // Any category other than doors, windows and curtain panels becomes Outro.
            return CategoriaEsquadria.Outro;
        }

        public static int DetectarFolhas(string familia, string nome)
        {
            // Larger counts are tested first, so the first count whose keyword appears decides.
            // For example, "janela 4 fl 200x120" returns 4.
            string full = (familia + " " + nome).ToLower();

            // Mais folhas tem prioridade
            if (full.Contains("5fl") || full.Contains("5 fl") || full.Contains("5fls") || full.Contains("cinco"))
                return 5;
            if (full.Contains("4fl") || full.Contains("4 fl") || full.Contains("4fls") || full.Contains("quatro"))
                return 4;
            if (full.Contains("3fl") || full.Contains("3 fl") || full.Contains("3fls") || full.Contains("três") || full.Contains("tres"))
                return 3;
            if (full.Contains("2fl") || full.Contains("2 fl") || full.Contains("2fls") || full.Contains("02fl")
                || full.Contains("duas") || full.Contains("dupla") || full.Contains("french"))
                return 2;
            // Names with no leaf keyword count as one leaf, so the result is never below 1.
            return 1;
        }

        public static MaterialEsquadria DetectarMaterial(string familia, string tipo, string caixilho, string desc)
        {
            // All four texts are joined and lowercased, and the materials are tested in a fixed
            // order where the first hit wins. For example, "vidro corta-fogo" returns CortaFogo,
            // because that test runs before Vidro.
            string full = (familia + " " + tipo + " " + caixilho + " " + desc).ToLower();

            if (full.Contains("corta") || full.Contains("cf ") || full.Contains("pcf") || full.Contains("fire"))
                return MaterialEsquadria.CortaFogo;
            if (full.Contains("pvc") || full.Contains("upvc"))
                return MaterialEsquadria.PVC;
            if (full.Contains("aço") || full.Contains("aco ") || full.Contains(" aco") || full.Contains("steel") || full.Contains("metalic") || full.Contains("metálic"))
                return MaterialEsquadria.Aco;
            if (full.Contains("vidro") || full.Contains("glass") || full.Contains("vid ") || full.Contains("_vid") || full.Contains("-vid") || full.Contains("glazed"))
                return MaterialEsquadria.Vidro;
            // Shutter keywords count as aluminium, but only when no earlier material matched.
            if (full.Contains("alum") || full.Contains(" alu") || full.Contains("_alu") || full.Contains("-alu") || full.Contains("veneziana") || full.Contains("vene"))
                return MaterialEsquadria.Aluminio;
            if (full.Contains("mad") || full.Contains("mdf") || full.Contains("wood") || full.Contains("carpint") || full.Contains("pm ") || full.Contains("_pm") || full.Contains("-pm"))
                return MaterialEsquadria.Madeira;
            return MaterialEsquadria.Outro;
        }

        // =====================================================================
        // ORDENAÇÃO + NUMERAÇÃO
        // =====================================================================

        public static List<TipoEsquadria> Ordenar(List<TipoEsquadria> lista)
        {
            // Sorts by category group first. The material key only applies to hinged doors
            // (IsPortaAbrir); for every other category it is 0, so material does not split them.
            return lista
                .OrderBy(t => CodigoSortGroup(t.Categoria))
                .ThenBy(t => IsPortaAbrir(t.Categoria) ? MaterialSortGroup(t.Material) : 0)
                .ThenBy(t => t.Folhas)
                .ThenBy(t => t.Largura)
                .ThenBy(t => t.Altura)
                .ThenBy(t => t.NomeAtual)
                .ToList();
        }

        internal static int CodigoSortGroup(CategoriaEsquadria c)
        {
            // Both hinged categories share group 0, so Ordenar separates them by material and then
            // by leaf count. Unlisted categories, including Outro, sort last with 18.
            return c switch
            {
                CategoriaEsquadria.PortaAbrir1F     => 0,
                CategoriaEsquadria.PortaAbrir2F     => 0,
                CategoriaEsquadria.PortaCorrer      => 2,
                CategoriaEsquadria.PortaSanfonada   => 3,
                CategoriaEsquadria.PortaBasculante  => 4,
                CategoriaEsquadria.PortaPivotante   => 5,
                CategoriaEsquadria.PortaDivisoria   => 6,
                CategoriaEsquadria.PortaEnrolar     => 7,
                CategoriaEsquadria.PortaEspecial    => 8,
                CategoriaEsquadria.JanelaAbrir      => 9,
                CategoriaEsquadria.JanelaCorrer     => 10,
                CategoriaEsquadria.JanelaBasculante => 11,
                CategoriaEsquadria.JanelaMaxim      => 12,
                CategoriaEsquadria.JanelaGuilhotina => 13,
                CategoriaEsquadria.JanelaVeneziana  => 14,
                CategoriaEsquadria.JanelaFix        => 15,
                CategoriaEsquadria.JanelaEspecial   => 16,
                CategoriaEsquadria.Catraca          => 17,
                _                                   => 18,
            };
        }

        internal static int MaterialSortGroup(MaterialEsquadria m)
        {
            // Gives the material order used only inside the hinged-door group. Outro and any
            // unlisted value go last with 6.
            return m switch
            {
                MaterialEsquadria.Madeira   => 0,
                MaterialEsquadria.Aluminio  => 1,
                MaterialEsquadria.Vidro     => 2,
                MaterialEsquadria.Aco       => 3,
                MaterialEsquadria.CortaFogo => 4,
                MaterialEsquadria.PVC       => 5,
                _                           => 6,
            };
        }

        internal static bool IsPortaAbrir(CategoriaEsquadria c)
        {
            // Ordenar uses this to decide whether material is a sort key.
            return c == CategoriaEsquadria.PortaAbrir1F || c == CategoriaEsquadria.PortaAbrir2F;
        }

        /// <summary>
        /// Auto-numera por prefixo (categoria+material). Começa em (prefixo 01).
        /// Tipos com folhas > 1 começam num deslocamento de 10 por folha extra.
        /// Tipos com Ocultar=true são excluídos do sequenciamento.
        /// </summary>
        public static void AutoNumerar(List<TipoEsquadria> lista, PrefixoConfig cfg)
        {
            // Hidden types are left out and keep whatever CodigoNovo they had. Within a prefix,
            // sorting by leaves, width, height and name makes the numbers rise with size.
            var visiveis = lista.Where(t => !t.Ocultar)
                .OrderBy(t => cfg.ObterPrefixo(t.Categoria, t.Material))
                .ThenBy(t => t.Folhas)
                .ThenBy(t => t.Largura)
                .ThenBy(t => t.Altura)
                .ThenBy(t => t.NomeAtual)
                .ToList();

            // Keeps one counter per prefix and offset band. Band 0 starts at 1; any other band
            // starts at its offset, so two-leaf hinged doors under "P" begin at P10.
            var contadores = new Dictionary<(string PrefixoGrupo, int OffsetFolhas), int>();
            // A band that runs past ten types (ten single-leaf doors, say) reaches the first code
            // of the next band, so a code already given is skipped.
            var usados = new HashSet<string>();

            foreach (var t in visiveis)
            {
                string grupo = cfg.ObterPrefixo(t.Categoria, t.Material);
                int offset = ComputarOffsetFolhas(t);

                var key = (grupo, offset);
                if (!contadores.ContainsKey(key))
                    contadores[key] = offset == 0 ? 1 : offset;

                // Post-increment hands out the current number. The loop skips numbers already
                // used: with eleven one-leaf doors (P01–P11), the two-leaf band tries P10 and P11
                // and lands on P12.
                int idx = contadores[key]++;
                while (!usados.Add($"{grupo}{idx:D2}")) idx = contadores[key]++;
                // D2 pads to two digits only, so number 100 becomes "P100".
                t.CodigoNovo = $"{grupo}{idx:D2}"; // sem hífen: "D01", "P01", "J01", "JV01"
            }
        }

        private static int ComputarOffsetFolhas(TipoEsquadria t)
        {
            // Hinged doors: 1 leaf gives 0 and 2 leaves give 10.
            if (t.Categoria == CategoriaEsquadria.PortaAbrir1F || t.Categoria == CategoriaEsquadria.PortaAbrir2F)
            {
                // 1fl=0, 2fls=10
                return (t.Folhas - 1) * 10;
            }
            // One or two sliding leaves share band 0. For three leaves, Max keeps 3, giving
            // (3-1)*10 = 20; four leaves give 30.
            if (t.Categoria == CategoriaEsquadria.PortaCorrer)
            {
                // até 2folhas=0, 3folhas=20, 4folhas=30 ...
                int folhasN = Math.Max(2, t.Folhas);
                return (folhasN == 2) ? 0 : (folhasN - 1) * 10;
            }
            // Every other category uses the hinged formula, so a three-leaf window starts at 20.
            return (t.Folhas - 1) * 10;
        }

        // =====================================================================
        // APLICAÇÃO (escrita nos tipos)
        // =====================================================================

        public (int Aplicados, int Pulados, List<string> Erros) AplicarCodigos(
            Document doc, List<TipoEsquadria> lista)
        {
            // Every item ends up counted once, as either applied or skipped. Errors are collected
            // separately, so one item can add an error and still be counted as applied.
            int aplicados = 0, pulados = 0;
            var erros = new List<string>();

            // Runs in its own transaction before the main one opens, so the parameter already
            // exists when the codes are written.
            GarantirParametro(doc, PARAM_CODIGO);

            // All renames, duplicates and writes share one transaction. Each item's failure is
            // caught inside the loop, so one bad type does not undo the others.
            using (var tx = new Transaction(doc, "Aplicar Códigos de Esquadrias"))
            {
                tx.Start();
                foreach (var e in lista)
                {
                    // Items marked as not renameable, or with no type, are skipped without an
                    // error entry.
                    if (!e.PodeRenomear || e.Tipo == null) { pulados++; continue; }
                    try
                    {
                        // The type is fetched again by id from this document; an id that does not
                        // resolve to an ElementType here counts as skipped.
                        if (!(doc.GetElement(e.Tipo.Id) is ElementType tipo))
                        {
                            pulados++;
                            continue;
                        }

                        // 1) Rename the original type (if a new name was typed)
                        if (!string.IsNullOrWhiteSpace(e.NomeNovo) && e.NomeNovo != tipo.Name)
                        {
                            // A failed rename is only logged, and the code is still written to the
                            // type under its old name.
                            try
                            {
                                tipo.Name = e.NomeNovo;
                            }
                            catch (Exception renameEx)
                            {
                                erros.Add($"Renomear '{e.NomeAtual}': {renameEx.Message}");
                            }
                        }

                        // 2) Choose target type — duplicate if requested
                        ElementType target = tipo;
                        if (!string.IsNullOrWhiteSpace(e.NomeDuplicacao))
                        {
                            try
                            {
                                // When a duplicate is made, the code goes onto the new type and
                                // the original keeps its previous code. If duplication throws, the
                                // code falls back onto the original.
                                target = tipo.Duplicate(e.NomeDuplicacao) ?? tipo;
                            }
                            catch (Exception dupEx)
                            {
                                erros.Add($"Duplicar '{e.NomeAtual}' → '{e.NomeDuplicacao}': {dupEx.Message}");
                                target = tipo;
                            }
                        }

                        // 3) Write Código (empty string when Ocultar)
                        var pCodigo = target.LookupParameter(PARAM_CODIGO);
                        // A hidden item writes an empty string, which clears any earlier code, and
                        // counts as skipped.
                        if (pCodigo != null && !pCodigo.IsReadOnly)
                        {
                            pCodigo.Set(e.Ocultar ? "" : e.CodigoNovo);
                            if (!e.Ocultar) aplicados++; else pulados++;
                        }
                        else
                        {
                            // A missing or read-only parameter is reported per item and counted as
                            // skipped.
                            erros.Add($"{e.NomeAtual} — parâmetro 'Código' não encontrado ou somente leitura");
                            pulados++;
                        }
                    }
                    catch (Exception ex)
                    {
                        erros.Add($"{e.NomeAtual} — {ex.Message}");
                        pulados++;
                    }
                }
                // The commit happens even when errors were logged, keeping every write that
                // succeeded.
                tx.Commit();
            }
            return (aplicados, pulados, erros);
        }

        public List<ViewSchedule> CriarSchedules(Document doc, string nomeBase)
        {
            var criadas = new List<ViewSchedule>();

            // Three fixed schedules; each title is nomeBase plus an em dash and the suffix.
            var specs = new[]
            {
                ("Quadro de Portas",             BuiltInCategory.OST_Doors,              TipoTabela.Porta),
                ("Quadro de Janelas",            BuiltInCategory.OST_Windows,            TipoTabela.Janela),
                ("Quadro de Esquadrias Especiais", BuiltInCategory.OST_CurtainWallPanels, TipoTabela.Especial),
            };

            foreach (var (sufixo, cat, tipoTab) in specs)
            {
                string titulo = nomeBase + " — " + sufixo;
                var sch = CriarUmaSchedule(doc, cat, titulo, tipoTab);
                // A null result, from a failure before the schedule existed, is left out of the
                // returned list.
                if (sch != null) criadas.Add(sch);
            }
            return criadas;
        }

        private ViewSchedule? CriarUmaSchedule(Document doc, BuiltInCategory cat, string titulo, TipoTabela tipoTab)
        {
            // The lookup is an exact name match on the title. Deleting the match inside the
            // transaction means a rerun replaces the schedule instead of failing on a duplicate
            // name.
            var existing = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .FirstOrDefault(v => v.Name == titulo);

            using (var tx = new Transaction(doc, "Criar: " + titulo))
            {
                tx.Start();
                ViewSchedule? sch = null;
                // The outer catch swallows any failure, so whatever columns were added before it
                // are still committed.
                try
                {
                    if (existing != null) doc.Delete(existing.Id);
                    sch = ViewSchedule.CreateSchedule(doc, new ElementId(cat));
                    sch.Name = titulo;

                    // Inclui instâncias vindas de arquivos vinculados (Revit Link)
                    try { sch.Definition.IncludeLinkedFiles = true; } catch { }

                    // Coluna Código (real)
                    var fCodigo = sch.Definition.GetSchedulableFields()
                        .FirstOrDefault(f => ObterNomeCampo(doc, f) == PARAM_CODIGO);
                    // Holds whichever field became the code column, either the named parameter or
                    // the fallback; it later drives the visible grouping.
                    ScheduleField? colCodigo = null;
                    // The field is found by display name through ObterNomeCampo, so it must be
                    // named exactly "Código".
                    if (fCodigo != null)
                    {
                        try { colCodigo = sch.Definition.AddField(fCodigo); colCodigo.ColumnHeading = PARAM_CODIGO; } catch { }
                    }

                    // Fallback: sem campo "Código", usa um parâmetro nativo
                    // como coluna Código.
                    if (colCodigo == null)
                    {
                        // Looks up a fixed built-in parameter id and heads it as "Código" when the
                        // named parameter is not available.
                        var fMark = sch.Definition.GetSchedulableFields()
                            .FirstOrDefault(f => f.ParameterId == new ElementId((BuiltInParameter)(-1001405)));
                        if (fMark != null)
                        {
                            try { colCodigo = sch.Definition.AddField(fMark); colCodigo.ColumnHeading = PARAM_CODIGO; } catch { }
                        }
                    }

                    // Larguras
                    if (tipoTab == TipoTabela.Porta)
                    {
                        // Each Add helper returns null instead of throwing, so a field the
                        // category lacks simply leaves the column out.
                        AdicionarCampoBip(sch, BuiltInParameter.DOOR_WIDTH, "Largura");
                    }
                    else if (tipoTab == TipoTabela.Janela)
                    {
                        AdicionarCampoBip(sch, BuiltInParameter.WINDOW_WIDTH, "Largura");
                    }
                    else
                    {
                        // Especial: tenta os BIPs de largura com fallback por nome de campo.
                        AdicionarCampoBipFallback(sch, "Largura",
                            BuiltInParameter.DOOR_WIDTH, BuiltInParameter.WINDOW_WIDTH);
                    }

                    // Altura
                    if (tipoTab == TipoTabela.Porta)
                    {
                        AdicionarCampoBip(sch, BuiltInParameter.DOOR_HEIGHT, "Altura");
                    }
                    else if (tipoTab == TipoTabela.Janela)
                    {
                        AdicionarCampoBip(sch, BuiltInParameter.WINDOW_HEIGHT, "Altura");
                    }
                    else
                    {
                        AdicionarCampoBipFallback(sch, "Altura",
                            BuiltInParameter.DOOR_HEIGHT, BuiltInParameter.WINDOW_HEIGHT);
                    }

                    // Peitoril só em janelas
                    if (tipoTab == TipoTabela.Janela)
                    {
                        // The sill column exists only in the window schedule, which is why the
                        // window width table below has one more entry.
                        AdicionarCampoBip(sch, (BuiltInParameter)(-1001361), "Peitoril");
                    }

                    // Caixilho / Descrição — procura por nome exato ou substring
                    // no nome do campo.
                    AdicionarCampoPorNome(sch, "Caixilho", "Caixilho");
                    // Name matching is exact first, then substring, so these columns depend on how
                    // parameters are named in the project.
                    AdicionarCampoPorNome(sch, "Descrição", "Descrição");

                    // Contagem
                    try
                    {
                        // Together with IsItemized set to false below, this column shows how many
                        // instances fall in each grouped row.
                        var fQtd = sch.Definition.AddField(ScheduleFieldType.Count);
                        fQtd.ColumnHeading = "Qtd";
                    }
                    catch { }

                    // Ordenação por campo oculto
                    try
                    {
                        // This hidden field is added as a sort key before the code key, so it
                        // sorts first and the code only orders rows that tie on it.
                        var fMark = sch.Definition.GetSchedulableFields()
                            .FirstOrDefault(f => f.ParameterId == new ElementId((BuiltInParameter)(-1002052)));
                        if (fMark != null)
                        {
                            var colMark = sch.Definition.AddField(fMark);
                            colMark.IsHidden = true;
                            var hsf = new ScheduleSortGroupField(colMark.FieldId, ScheduleSortOrder.Ascending);
                            sch.Definition.AddSortGroupField(hsf);
                        }
                    }
                    catch { }

                    // Agrupamento visível por Código
                    if (colCodigo != null)
                    {
                        try
                        {
                            var sgf = new ScheduleSortGroupField(colCodigo.FieldId, ScheduleSortOrder.Ascending);
                            sch.Definition.AddSortGroupField(sgf);
                        }
                        catch { }
                    }

                    // With itemizing off, instances with equal values collapse into one row, and
                    // the count column gives their number.
                    try { sch.Definition.IsItemized = false; } catch { }

                    // Largura de cada coluna + alinhamento das células.
                    try { AjustarTabelaAparencia(sch, tipoTab); } catch { }
                }
                catch { }

                // The commit also runs after a swallowed failure, keeping a partly built schedule.
                if (tx.HasStarted()) tx.Commit();
                return sch;
            }
        }

        // =====================================================================
        // HELPERS
        // =====================================================================

        /// <summary>
        /// Extrai largura ou altura de um Type (BIP do tipo → instância → 0).
        /// Tenta o BIP primário; se falhar tenta o fallback.
        /// </summary>
        private static double GetParamMetros(ElementType tipo, Element inst,
            BuiltInParameter bip1, BuiltInParameter bip2)
        {
            // Lookup order is type bip1, type bip2, instance bip1, then instance bip2. The first
            // parameter found wins, even if its value is zero.
            var p = tipo.get_Parameter(bip1)
                ?? tipo.get_Parameter(bip2)
                ?? inst.get_Parameter(bip1)
                ?? inst.get_Parameter(bip2);
            // Converts internal feet to metres; for example, 3 ft gives 0.9144 m. If no parameter
            // is found, the result is 0.
            return p?.AsDouble() * 0.3048 ?? 0;
        }

        private static void GarantirParametro(Document doc, string nome)
        {
            // Vincula o parâmetro aos tipos de OST_Doors e OST_Windows quando o projeto não o
            // tem; CriarParametroService faz o vínculo dentro da transação aberta aqui.
            try
            {
                // An existing parameter ends the method early. Every exception is swallowed, so
                // AplicarCodigos carries on and reports a missing parameter per item.
                if (Parametros.CriarParametroService.ParamJaExiste(doc, nome)) return;
                using var tx = new Transaction(doc, "Criar parâmetro " + nome);
                tx.Start();
                var (ok, _) = Parametros.CriarParametroService.CriarParametro(doc, nome, "Texto",
                    "Dados de Identidade", new List<string> { "Portas", "Janelas" }, instancia: false);
                // If the service reports failure, the transaction is rolled back so no partial
                // binding is left behind.
                if (ok) tx.Commit(); else tx.RollBack();
            }
            catch { }
        }

        /// <summary>
        /// Largura de coluna em metros + alinhamento das células.
        /// </summary>
        private static void AjustarTabelaAparencia(ViewSchedule sch, TipoTabela tipoTab)
        {
            // Widths are listed in metres and converted to the feet the schedule API expects.
            const double FtToM = 0.3048;
            double mToFt(double m) => m / FtToM;

            var data    = sch.GetTableData();

            var bodySec   = data.GetSectionData(SectionType.Body);
            var headerSec = data.GetSectionData(SectionType.Header);

            int cols = bodySec.NumberOfColumns;
            // An empty body has no columns to size or style.
            if (cols == 0) return;

            // Index 0 is zero in both tables, so the first column keeps its width. The window
            // table has one more entry for the extra sill column.
            double[] widthsM = tipoTab == TipoTabela.Janela
                ? new double[] { 0.000, 0.025, 0.020, 0.020, 0.020, 0.045, 0.080, 0.018 }
                : new double[] { 0.000, 0.025, 0.020, 0.020, 0.045, 0.080, 0.018 };

            // Columns beyond the table's length keep their default width.
            for (int c = 0; c < cols && c < widthsM.Length; c++)
            {
                if (widthsM[c] > 0) bodySec.SetColumnWidth(c, mToFt(widthsM[c]));
            }

            // Cell style com alinhamento horizontal — linhas do cabeçalho + primeira linha do corpo
            var cs = new TableCellStyle();
            // Only horizontal alignment is overridden, so the cells keep their other style
            // settings.
            var ov = new TableCellStyleOverrideOptions { HorizontalAlignment = true };
            cs.SetCellStyleOverrideOptions(ov);
            cs.FontHorizontalAlignment = HorizontalAlignmentStyle.Left;

            int rows = headerSec.NumberOfRows;
            for (int r = 0; r < rows; r++)
            {
                for (int c2 = 0; c2 < cols; c2++)
                {
                    try { headerSec.SetCellStyle(r, c2, cs); } catch { }
                }
            }
            // In the body, only row 0 is left-aligned.
            for (int c2 = 0; c2 < cols; c2++)
            {
                try { bodySec.SetCellStyle(0, c2, cs); } catch { }
            }
        }

        private ScheduleField? AdicionarCampoBipFallback(ViewSchedule sch, string nomeColuna, params BuiltInParameter[] bips)
        {
            // The parameters are tried in order, and the first one the schedule offers becomes the
            // column.
            foreach (var bip in bips)
            {
                var col = AdicionarCampoBip(sch, bip, nomeColuna);
                if (col != null) return col;
            }
            // Último recurso: procura por nome que contenha a coluna (ex.: "Largura" casa "Largura do vão")
            try
            {
                // As a last resort, takes the first schedulable field whose name contains the
                // column text, ignoring case.
                var sf = sch.Definition.GetSchedulableFields()
                    .FirstOrDefault(f =>
                        ObterNomeCampo(sch.Document, f).IndexOf(nomeColuna, StringComparison.OrdinalIgnoreCase) >= 0);
                if (sf != null)
                {
                    var col = sch.Definition.AddField(sf);
                    col.ColumnHeading = nomeColuna;
                    return col;
                }
            }
            catch { }
            return null;
        }

        private ScheduleField? AdicionarCampoBip(ViewSchedule sch, BuiltInParameter bip, string nomeColuna)
        {
            try
            {
                var eid = new ElementId(bip);
                // Returns null when the category offers no field for this parameter, or when
                // adding the field throws.
                var sf = sch.Definition.GetSchedulableFields().FirstOrDefault(f => f.ParameterId == eid);
                if (sf == null) return null;
                var col = sch.Definition.AddField(sf);
                col.ColumnHeading = nomeColuna;
                return col;
            }
            catch { return null; }
        }

        private ScheduleField? AdicionarCampoPorNome(ViewSchedule sch, string paramNome, string coluna)
        {
            try
            {
                var fields = sch.Definition.GetSchedulableFields().ToList();
                // Match exato primeiro, depois por substring
                var sf = fields.FirstOrDefault(f =>
                    string.Equals(ObterNomeCampo(sch.Document, f), paramNome, StringComparison.OrdinalIgnoreCase));
                sf ??= fields.FirstOrDefault(f =>
                    ObterNomeCampo(sch.Document, f).IndexOf(paramNome, StringComparison.OrdinalIgnoreCase) >= 0);
                if (sf == null) return null;
                var col = sch.Definition.AddField(sf);
                col.ColumnHeading = coluna;
                return col;
            }
            catch { return null; }
        }

        private static string ObterNomeCampo(Document doc, SchedulableField f)
        {
            try
            {
                var id = f.ParameterId;
                // Negative ids are built-in parameters and get their display label in the UI
                // language. Other ids are parameter elements, and their element name is used.
                if (id.Value < 0) return LabelUtils.GetLabelFor((BuiltInParameter)id.Value);
                // An unresolved element or any exception yields "". That never equals "Código" and
                // never contains a non-empty search text, so such fields are never picked.
                return doc.GetElement(id)?.Name ?? "";
            }
            catch { return ""; }
        }
    }
}
