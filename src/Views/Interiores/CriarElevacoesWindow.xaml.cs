/*
 * Runs a WPF dialog that collects the options for creating room views in a Revit document and
 * hands them back through Confirmado and Params. Loading the window fills every list and combo
 * from ElevacoesService queries on the same document. Picking source links rebuilds the room list
 * and the level and parameter combos, then applies the filters. Code that changes a source or
 * selection sets the shared _suprimirEventos flag, so handlers that check it do not refilter
 * partway through. Criar checks the input, parses the numeric boxes with fallback values, builds
 * CriarElevacoesParams, sets Confirmado to true and closes.
 */
using Vellaren.Services.Interiores;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Vellaren.Views.Interiores
{
    public partial class CriarElevacoesWindow : Window
    {
        /// <summary>
        /// Revit document that every Coletar* query in this window reads from.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// True while code itself replaces a list source or selection, so the handlers that check
        /// it skip their work; the link list, checkbox and button handlers do not check it.
        /// </summary>
        private bool _suprimirEventos;

        /// <summary>
        /// Set to true only after Params has been built in BtnCriar_Click; Cancel sets it to false,
        /// and closing the window any other way leaves it false.
        /// </summary>
        public bool Confirmado { get; private set; }
        /// <summary>
        /// Stays null unless the Criar button passes every check.
        /// </summary>
        public CriarElevacoesParams Params { get; private set; }

        // ── Estado ───────────────────────────────────────────────────────────

        private List<ElevacoesService.VinculoInfo> _vinculos = new();
        /// <summary>
        /// Subset of _roomsTodos that passes the current filters; this is the source of
        /// LstAmbientes.
        /// </summary>
        private List<RoomItem> _roomsFiltrados = new();
        /// <summary>
        /// Every room of all selected links, in room-number order, rebuilt whenever the link
        /// selection changes.
        /// </summary>
        private List<RoomItem> _roomsTodos = new();
        /// <summary>
        /// Values of the chosen parameter that a room must have to stay visible; an empty set turns
        /// this filter off in AplicarFiltros.
        /// </summary>
        private HashSet<string> _valoresIncluidos = new();
        private List<TemplateItem> _templates = new();
        /// <summary>
        /// Kept so the selected bancada labels can be turned back into elements in BtnCriar_Click.
        /// </summary>
        private List<Element> _bancadasDisponiveis = new();
        /// <summary>
        /// Name of the room parameter used for filtering, or null when no parameter is chosen.
        /// </summary>
        private string? _paramFiltroAtual = null;

        // ── Constructor ──────────────────────────────────────────────────────

        public CriarElevacoesWindow(Document doc)
        {
            _doc = doc;
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // CarregarVinculos selects the only link when there is exactly one, which raises
            // LstVinculos_SelectionChanged and fills the room list with no user action.
            CarregarVinculos();
            CarregarTemplates();
            CarregarTiposVistas();
            CarregarPranchas();
            CarregarTiposViewport();
            CarregarBancadas();
        }

        // ── Carregamento inicial ─────────────────────────────────────────────

        private void CarregarVinculos()
        {
            _vinculos = ElevacoesService.ColetarVinculos(_doc);
            LstVinculos.ItemsSource = _vinculos.Select(v => v.Label).ToList();
            if (_vinculos.Count == 1) LstVinculos.SelectedIndex = 0;
        }

        private void CarregarTemplates()
        {
            // The first entry has a null View, so a combo left at index 0 means no template;
            // TmplId turns it into InvalidElementId.
            _templates = new List<TemplateItem> { new(null, "<Nenhum>") };
            _templates.AddRange(
                ElevacoesService.ColetarTemplates(_doc)
                    .OrderBy(v => v.Name)
                    .Select(v => new TemplateItem(v, v.Name)));

            // All seven template combos share one list instance and all start on "<Nenhum>".
            foreach (var cmb in new[] { CmbTemplateLayout, CmbTemplatePB, CmbTemplatePF,
                                         CmbTemplatePE, CmbTemplatePH, CmbTemplateElev,
                                         CmbTemplateBancada })
            {
                cmb.ItemsSource = _templates;
                cmb.SelectedIndex = 0;
            }

            // Pré-seleciona o template 1:50 se existir
            var t = _templates.FirstOrDefault(t => t.Name.Contains("50"));
            // Matches the first template, in name order, whose name contains "50"; only the
            // elevation and floor-plan combos get it, and the other five stay on "<Nenhum>".
            if (t != null)
            {
                CmbTemplateElev.SelectedItem = t;
                CmbTemplatePB.SelectedItem = t;
            }
        }

        /// <summary>
        /// Each view-type list is sorted by name and starts on its first item when not empty; an
        /// empty list leaves the combo with no selection, and TipoId then gives InvalidElementId.
        /// </summary>
        private void CarregarTiposVistas()
        {
            // Elevação
            var elevTypes = ElevacoesService.ColetarTiposElevacao(_doc)
                .Select(v => new ElevTypeItem(v, v.Name))
                .OrderBy(t => t.Name).ToList();
            CmbTipoElevacao.ItemsSource = elevTypes;
            if (elevTypes.Any())
            {
                CmbTipoElevacao.SelectedIndex = 0;
                // An exact name match on "Elevação" takes priority over the alphabetical first
                // item.
                var sel = elevTypes.FirstOrDefault(t => t.Name == "Elevação");
                if (sel != null) CmbTipoElevacao.SelectedItem = sel;
            }

            // Plantas (floor plan)
            var pbTypes = ElevacoesService.ColetarTiposPlantaBaixa(_doc)
                .Select(v => new ElevTypeItem(v, v.Name))
                .OrderBy(t => t.Name).ToList();
            // These five combos share the floor-plan type list, so each picks its type from the
            // same set.
            foreach (var cmb in new[] { CmbTipoPlantaBaixa, CmbTipoLayout,
                                         CmbTipoPE, CmbTipoPH, CmbTipoBancadaPB })
            {
                cmb.ItemsSource = pbTypes;
                if (pbTypes.Any()) cmb.SelectedIndex = 0;
            }

            // Planta de forro (ceiling plan)
            var pfTypes = ElevacoesService.ColetarTiposPlantaForro(_doc)
                .Select(v => new ElevTypeItem(v, v.Name))
                .OrderBy(t => t.Name).ToList();
            CmbTipoPlantaForro.ItemsSource = pfTypes;
            if (pfTypes.Any()) CmbTipoPlantaForro.SelectedIndex = 0;

            // Corte (section) — bancadas
            var sectTypes = ElevacoesService.ColetarTiposSecao(_doc)
                .Select(v => new ElevTypeItem(v, v.Name))
                .OrderBy(t => t.Name).ToList();
            CmbTipoBancadaSecao.ItemsSource = sectTypes;
            if (sectTypes.Any()) CmbTipoBancadaSecao.SelectedIndex = 0;

            // 3D — bancadas
            var v3dTypes = ElevacoesService.ColetarTipos3D(_doc)
                .Select(v => new ElevTypeItem(v, v.Name))
                .OrderBy(t => t.Name).ToList();
            CmbTipoBancada3D.ItemsSource = v3dTypes;
            if (v3dTypes.Any()) CmbTipoBancada3D.SelectedIndex = 0;
        }

        private void CarregarBancadas()
        {
            var bancadas = ElevacoesService.ColetarBancadas(_doc);
            // The "Name  [Id]" label format, with two spaces, must stay the same as the one
            // rebuilt in BtnCriar_Click, or the selected bancadas can no longer be matched.
            LstBancadas.ItemsSource = bancadas.Select(e => $"{e.Name}  [{e.Id}]").ToList();
            // Every bancada starts selected.
            if (bancadas.Any()) LstBancadas.SelectAll();
            _bancadasDisponiveis = bancadas;
        }

        private void CarregarPranchas()
        {
            // The null-sheet first entry means the views are not placed on a sheet; Params.Sheet
            // is then null.
            var list = new List<PranchaItem> { new(null, "<Não inserir em prancha>") };
            list.AddRange(
                ElevacoesService.ColetarPranchas(_doc)
                    .OrderBy(sh => sh.SheetNumber)
                    .Select(sh => new PranchaItem(sh, $"{sh.SheetNumber} - {sh.Name}")));
            CmbPrancha.ItemsSource = list;
            CmbPrancha.SelectedIndex = 0;
        }

        private void CarregarTiposViewport()
        {
            // The null entry leaves the viewport type to Revit; ViewportTypeId then becomes
            // InvalidElementId.
            var vpList = new List<ViewportItem> { new(null, "<Padrão do Revit>") };
            vpList.AddRange(
                ElevacoesService.ColetarTiposViewport(_doc)
                    .OrderBy(et => et.Name)
                    .Select(et => new ViewportItem(et, et.Name)));
            CmbViewport.ItemsSource = vpList;
            CmbViewport.SelectedIndex = 0;

            // Pré-seleciona o tipo que contém "INT" se existir
            var internoType = vpList.FirstOrDefault(t => t.Name.Contains("INT"));
            // The match is case-sensitive and takes the first type in name order.
            if (internoType != null) CmbViewport.SelectedItem = internoType;
        }

        // ── Atualizar dados dependentes do vínculo ───────────────────────────

        private void AtualizarRoomsTodos()
        {
            // Selected labels are mapped back to _vinculos by label; if two links share a label,
            // both map to the first one.
            var vinculosSel = LstVinculos.SelectedItems
                .Cast<string>()
                .Select(label => _vinculos.FindIndex(v => v.Label == label))
                .Where(i => i >= 0).ToList();

            // Each RoomItem keeps its link instance and link document so the caller can tell which
            // link a room came from.
            _roomsTodos = vinculosSel
                .SelectMany(i => _vinculos[i].Rooms.Select(r =>
                {
                    var vinculo = _vinculos[i];
                    var nivel = r.Level?.Name ?? "";
                    var numero = r.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? "";
                    var nome = r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "Ambiente";
                    // Missing number or level shows as empty and a missing name as "Ambiente",
                    // e.g. "101  ·  Sala  [Térreo]".
                    var label = $"{numero}  ·  {nome}  [{nivel}]";
                    return new RoomItem(r, vinculo.Inst, vinculo.LinkDoc, label);
                }))
                .OrderBy(ri => ri.Room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? "")
                .ToList();

            // The order matters: the level and parameter combos must be rebuilt from the new
            // _roomsTodos before AplicarFiltros reads their selections.
            AtualizarComboNiveis();
            AtualizarComboParametros();
            AplicarFiltros();
        }

        private void AtualizarComboNiveis()
        {
            _suprimirEventos = true;
            var atual = CmbNivel.SelectedItem as string;
            var niveis = new List<string> { "<Todos os níveis>" };
            niveis.AddRange(
                _roomsTodos.Select(ri => ri.Room.Level?.Name ?? "Sem nível")
                           .Distinct().OrderBy(n => n));
            CmbNivel.ItemsSource = niveis;
            CmbNivel.SelectedItem = niveis.Contains(atual ?? "") ? atual : niveis[0];
            _suprimirEventos = false;
        }

        private void AtualizarComboParametros()
        {
            // Collects the names of writable string parameters across all rooms; the HashSet drops
            // names repeated between rooms.
            var paramNames = new HashSet<string>();
            foreach (var ri in _roomsTodos)
            {
                foreach (Parameter p in ri.Room.Parameters)
                {
                    // A parameter that throws while being inspected is skipped, so the rest of the
                    // rooms are still scanned.
                    try
                    {
                        if (p.StorageType == StorageType.String &&
                            !p.IsReadOnly &&
                            !string.IsNullOrWhiteSpace(p.Definition?.Name))
                            paramNames.Add(p.Definition!.Name);
                    }
                    catch { }
                }
            }

            _suprimirEventos = true;
            // As with levels, the previous parameter choice survives only if some room still has
            // that name.
            var atual = CmbParamNome.SelectedItem as string;
            var opcoes = new List<string> { "<Sem filtro por parâmetro>" };
            opcoes.AddRange(paramNames.OrderBy(n => n));
            CmbParamNome.ItemsSource = opcoes;
            CmbParamNome.SelectedItem = opcoes.Contains(atual ?? "") ? atual : opcoes[0];
            _suprimirEventos = false;

            // Called directly because the selection change above ran with handlers suppressed.
            AtualizarValoresParametro();
        }

        private void AtualizarValoresParametro()
        {
            _paramFiltroAtual = CmbParamNome.SelectedItem as string;
            // The placeholder entry or no selection turns the parameter filter off and clears its
            // value list.
            if (_paramFiltroAtual == "<Sem filtro por parâmetro>" || string.IsNullOrEmpty(_paramFiltroAtual))
            {
                _paramFiltroAtual = null;
                LstParamValores.ItemsSource = null;
                _valoresIncluidos.Clear();
                return;
            }

            // Only non-empty values are listed; once a filter is active, a room whose value is
            // empty or missing reads as "" and drops out.
            var valores = _roomsTodos
                .Select(ri => ri.Room.LookupParameter(_paramFiltroAtual)?.AsString() ?? "")
                .Where(v => !string.IsNullOrEmpty(v))
                .Distinct().OrderBy(v => v).ToList();

            _suprimirEventos = true;
            LstParamValores.ItemsSource = valores;
            // All values start selected, and _valoresIncluidos is set by hand because
            // LstParamValores_SelectionChanged is suppressed here.
            LstParamValores.SelectAll();
            _valoresIncluidos = new HashSet<string>(valores);
            _suprimirEventos = false;
        }

        // ── Filtros de ambientes ─────────────────────────────────────────────

        private void AplicarFiltros()
        {
            var nivelFiltro = CmbNivel.SelectedItem as string ?? "<Todos os níveis>";
            // A missing text box counts as empty text; both texts are upper-cased so matching
            // ignores case.
            var buscaTexto = TxtBuscaAmbiente?.Text?.Trim().ToUpper() ?? "";
            var prefixoNum = TxtFiltroNumero?.Text?.Trim().ToUpper() ?? "";

            // A room must pass every active filter: level, number prefix, parameter value and text
            // search on its label.
            _roomsFiltrados = _roomsTodos.Where(ri =>
            {
                if (nivelFiltro != "<Todos os níveis>")
                {
                    var nv = ri.Room.Level?.Name ?? "Sem nível";
                    if (nv != nivelFiltro) return false;
                }
                if (!string.IsNullOrEmpty(prefixoNum))
                {
                    var num = ri.Room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString()?.ToUpper() ?? "";
                    // Prefix match on the room number; for example prefix "1" keeps "101" and
                    // "12A" but not "210".
                    if (!num.StartsWith(prefixoNum)) return false;
                }
                // When the user deselects every value the set is empty, so this filter is skipped
                // and all rooms pass it.
                if (_paramFiltroAtual != null && _valoresIncluidos.Count > 0)
                {
                    var val = ri.Room.LookupParameter(_paramFiltroAtual)?.AsString() ?? "";
                    if (!_valoresIncluidos.Contains(val)) return false;
                }
                if (!string.IsNullOrEmpty(buscaTexto) &&
                    !ri.Label.ToUpper().Contains(buscaTexto)) return false;
                return true;
            }).ToList();

            _suprimirEventos = true;
            LstAmbientes.ItemsSource = _roomsFiltrados;
            // Every room that passes the filters becomes selected, so any earlier manual selection
            // in the room list is lost.
            LstAmbientes.SelectAll();
            _suprimirEventos = false;

            AtualizarContadores();
        }

        private void AtualizarContadores()
        {
            int visiveis = _roomsFiltrados.Count;
            int sel = LstAmbientes.SelectedItems.Count;
            // Four elevation views per room, plus one for each checked plan kind; e.g. 3 selected
            // rooms with Layout and Planta Baixa checked give 3 × 6 = 18 views.
            int tipos = 4
                + (ChkLayout?.IsChecked == true ? 1 : 0)
                + (ChkPlantaBaixa?.IsChecked == true ? 1 : 0)
                + (ChkPlantaForro?.IsChecked == true ? 1 : 0)
                + (ChkPontoEletrico?.IsChecked == true ? 1 : 0)
                + (ChkPontoHidro?.IsChecked == true ? 1 : 0);
            int vistas = sel * tipos;
            // Each selected bancada counts as four views, and only while the bancada checkbox is
            // on.
            int bancadas = ChkBancadas?.IsChecked == true
                ? (LstBancadas?.SelectedItems.Count ?? 0) * 4 : 0;

            TxtContagem.Text = $"{visiveis} ambiente(s)";
            TxtSelecionados.Text = $"{sel} selecionado(s) · {vistas} vistas";
            TxtResumoFinal.Text = sel > 0
                ? $"{sel} ambiente(s) → {vistas} vistas{(bancadas > 0 ? $" + {bancadas} bancadas" : "")}"
                : "Nenhum ambiente selecionado";
        }

        // ── Event handlers ───────────────────────────────────────────────────

        private void LstVinculos_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => AtualizarRoomsTodos();

        /// <summary>
        /// Level changes caused by AtualizarComboNiveis are ignored here through the suppression
        /// flag.
        /// </summary>
        private void CmbNivel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        { if (!_suprimirEventos) AplicarFiltros(); }

        private void TxtBusca_TextChanged(object sender, TextChangedEventArgs e)
        { if (!_suprimirEventos) AplicarFiltros(); }

        private void LstAmbientes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        { if (!_suprimirEventos) AtualizarContadores(); }

        private void CmbParamNome_SelectionChanged(object sender, SelectionChangedEventArgs e)
        { if (!_suprimirEventos) { AtualizarValoresParametro(); AplicarFiltros(); } }

        /// <summary>
        /// The checked values replace the whole set and not just the one that changed.
        /// </summary>
        private void LstParamValores_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suprimirEventos) return;
            _valoresIncluidos = new HashSet<string>(LstParamValores.SelectedItems.Cast<string>());
            AplicarFiltros();
        }

        private void ChkVista_Changed(object sender, RoutedEventArgs e) => AtualizarContadores();

        /// <summary>
        /// Null-checked because this handler can run before the panel exists; showing the panel
        /// does not change which bancadas are selected.
        /// </summary>
        private void ChkBancadas_Changed(object sender, RoutedEventArgs e)
        {
            if (PnlBancadas != null)
                PnlBancadas.Visibility = ChkBancadas.IsChecked == true
                    ? Visibility.Visible : Visibility.Collapsed;
            AtualizarContadores();
        }

        private void BtnSelBancadas_Click(object sender, RoutedEventArgs e)
        { LstBancadas.SelectAll(); AtualizarContadores(); }

        private void BtnDeselBancadas_Click(object sender, RoutedEventArgs e)
        { LstBancadas.UnselectAll(); AtualizarContadores(); }

        /// <summary>
        /// Setting index 0 raises CmbNivel_SelectionChanged, which refilters the rooms.
        /// </summary>
        private void BtnTodosNiveis_Click(object sender, RoutedEventArgs e)
        { if (CmbNivel.Items.Count > 0) CmbNivel.SelectedIndex = 0; }

        /// <summary>
        /// Selecting or clearing raises LstAmbientes_SelectionChanged, which refreshes the
        /// counters.
        /// </summary>
        private void BtnSelecionarTodos_Click(object sender, RoutedEventArgs e)
            => LstAmbientes.SelectAll();

        private void BtnDesmarcarTodos_Click(object sender, RoutedEventArgs e)
            => LstAmbientes.UnselectAll();

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        { Confirmado = false; Close(); }

        // Helper: nullable ElementId de selection
        private static ElementId TipoId(ElevTypeItem? it) => it?.Vft.Id ?? ElementId.InvalidElementId;
        /// <summary>
        /// Both helpers map a missing selection, or a placeholder entry with a null view, to
        /// InvalidElementId.
        /// </summary>
        private static ElementId TmplId(TemplateItem? it) => it?.View?.Id ?? ElementId.InvalidElementId;

        private void BtnCriar_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order and stop at the first failure: a source, then at least one room,
            // then an elevation type.
            if (!LstVinculos.SelectedItems.Cast<string>().Any())
            {
                MessageBox.Show("Selecione ao menos uma origem.", "Vellaren", MessageBoxButton.OK);
                return;
            }
            var rooms = LstAmbientes.SelectedItems.Cast<RoomItem>().ToList();
            if (rooms.Count == 0)
            {
                MessageBox.Show("Selecione ao menos um ambiente.", "Vellaren", MessageBoxButton.OK);
                return;
            }
            if (CmbTipoElevacao.SelectedItem is not ElevTypeItem)
            {
                MessageBox.Show("Selecione o Tipo de Elevação.", "Vellaren", MessageBoxButton.OK);
                return;
            }

            // Text that is not a whole number falls back to defaults: start 1, plan start 1, 3
            // digits, scale 50, bancada start 1.
            int numIni = int.TryParse(TxtNumInicio.Text, out var ni) ? ni : 1;
            int numIniPB = int.TryParse(TxtNumInicioPB.Text, out var ni2) ? ni2 : 1;
            int digs = int.TryParse(TxtDigitos.Text, out var dg) ? dg : 3;
            int escala = int.TryParse(TxtEscala.Text, out var es) ? es : 50;
            int numBanc = int.TryParse(TxtNumInicioBancada.Text, out var nb) ? nb : 1;
            string prefBanc = TxtPrefixoBancada.Text.Trim();

            // Bancadas selecionadas na lista
            var bancadasSel = LstBancadas.SelectedItems.Cast<string>()
                .Select(lbl =>
                {
                    // Rebuilds the same "Name  [Id]" label to find the element; labels with no
                    // match are dropped.
                    int idx = _bancadasDisponiveis.FindIndex(
                        b => $"{b.Name}  [{b.Id}]" == lbl);
                    return idx >= 0 ? _bancadasDisponiveis[idx] : null;
                })
                .Where(b => b != null).Select(b => b!).ToList();

            // All five plan kinds share numIniPB as their start number, while elevations use
            // numIni.
            Params = new CriarElevacoesParams
            {
                Rooms = rooms.Select(ri => (ri.Room, ri.Inst, ri.LinkDoc)).ToList(),
                Sheet = (CmbPrancha.SelectedItem as PranchaItem)?.Sheet,
                ViewportTypeId = (CmbViewport.SelectedItem as ViewportItem)?.Et?.Id
                                   ?? ElementId.InvalidElementId,
                NomeSequencial = true,
                NumDigitos = digs,
                Escala = escala,
                Bloco = TxtBloco.Text.Trim(),
                FaseProjeto = TxtFase.Text.Trim(),

                Layout = new TipoVistaParams
                {
                    Criar = ChkLayout.IsChecked == true,
                    Prefixo = TxtPrefixoLayout.Text.Trim(),
                    NumInicio = numIniPB,
                    TipoId = TipoId(CmbTipoLayout.SelectedItem as ElevTypeItem),
                    TemplateId = TmplId(CmbTemplateLayout.SelectedItem as TemplateItem),
                },
                PB = new TipoVistaParams
                {
                    Criar = ChkPlantaBaixa.IsChecked == true,
                    Prefixo = TxtPrefixoPB.Text.Trim(),
                    NumInicio = numIniPB,
                    TipoId = TipoId(CmbTipoPlantaBaixa.SelectedItem as ElevTypeItem),
                    TemplateId = TmplId(CmbTemplatePB.SelectedItem as TemplateItem),
                },
                PF = new TipoVistaParams
                {
                    Criar = ChkPlantaForro.IsChecked == true,
                    Prefixo = TxtPrefixoPF.Text.Trim(),
                    NumInicio = numIniPB,
                    TipoId = TipoId(CmbTipoPlantaForro.SelectedItem as ElevTypeItem),
                    TemplateId = TmplId(CmbTemplatePF.SelectedItem as TemplateItem),
                },
                PE = new TipoVistaParams
                {
                    Criar = ChkPontoEletrico.IsChecked == true,
                    Prefixo = TxtPrefixoPE.Text.Trim(),
                    NumInicio = numIniPB,
                    TipoId = TipoId(CmbTipoPE.SelectedItem as ElevTypeItem),
                    TemplateId = TmplId(CmbTemplatePE.SelectedItem as TemplateItem),
                },
                PH = new TipoVistaParams
                {
                    Criar = ChkPontoHidro.IsChecked == true,
                    Prefixo = TxtPrefixoPH.Text.Trim(),
                    NumInicio = numIniPB,
                    TipoId = TipoId(CmbTipoPH.SelectedItem as ElevTypeItem),
                    TemplateId = TmplId(CmbTemplatePH.SelectedItem as TemplateItem),
                },
                Elev = new TipoVistaParams
                {
                    Criar = true,
                    Prefixo = TxtPrefixo.Text.Trim(),
                    NumInicio = numIni,
                    TipoId = TipoId(CmbTipoElevacao.SelectedItem as ElevTypeItem),
                    TemplateId = TmplId(CmbTemplateElev.SelectedItem as TemplateItem),
                },

                Bancada = new BancadaParams
                {
                    Criar = ChkBancadas.IsChecked == true && bancadasSel.Count > 0,
                    PrefixoPlanta = prefBanc + "PB",
                    PrefixoCorte = prefBanc + "CO",
                    PrefixoFrontal = prefBanc + "FR",
                    Prefixo3D = prefBanc + "3D",
                    NumInicio = numBanc,
                    TemplateId = TmplId(CmbTemplateBancada.SelectedItem as TemplateItem),
                    FloorPlanTypeId = TipoId(CmbTipoBancadaPB.SelectedItem as ElevTypeItem),
                    SectionTypeId = TipoId(CmbTipoBancadaSecao.SelectedItem as ElevTypeItem),
                    View3DTypeId = TipoId(CmbTipoBancada3D.SelectedItem as ElevTypeItem),
                    Elementos = bancadasSel,
                },
            };

            // Set before Close so the caller sees the result once the window is closed.
            Confirmado = true;
            Close();
        }

        // ── Records auxiliares ───────────────────────────────────────────────

        private record RoomItem(Room Room, RevitLinkInstance Inst, Document LinkDoc, string Label)
        { public override string ToString() => Label; }

        /// <summary>
        /// Each record overrides ToString, so the lists and combos show Name or Label without a
        /// display template.
        /// </summary>
        private record TemplateItem(View? View, string Name)
        { public override string ToString() => Name; }

        private record ElevTypeItem(ViewFamilyType Vft, string Name)
        { public override string ToString() => Name; }

        private record ViewportItem(ElementType? Et, string Name)
        { public override string ToString() => Name; }

        private record PranchaItem(ViewSheet? Sheet, string Label)
        { public override string ToString() => Label; }
    }
}
