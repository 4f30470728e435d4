/*
 * Lets the user pick groups of DirectShape elements in a Revit document and apply one cleanup
 * action to them in a given view. On load, groups gathered by LimparMeshService become checkable
 * items kept in _todos. A search box rebuilds the filtered _visiveis collection shown in the list,
 * while the summary and the button states follow the checked items in _todos. An action button
 * gathers the targets of every checked group, may ask for confirmation, and calls a service that
 * returns a count and an error list. It then reports the result and usually removes the checked
 * groups.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Vellaren.Services.Utilidades;

namespace Vellaren.Views.Utilidades;

public partial class LimparMeshIfcWindow : Window
{
    /// <summary>
    /// Line colors passed to TriangulacaoMeshService, one for the grey-line action and one for the
    /// white-line action.
    /// </summary>
    private static readonly Autodesk.Revit.DB.Color CorLinhaCinza  = new(191, 191, 191);
    private static readonly Autodesk.Revit.DB.Color CorLinhaBranca = new(255, 255, 255);

    private readonly Autodesk.Revit.DB.Document _doc;
    private readonly Autodesk.Revit.DB.View     _view;

    /// <summary>
    /// _todos is the master list of groups still pending. _visiveis is rebuilt from it on every
    /// filter and only decides what the list shows and what the mark and unmark buttons touch.
    /// </summary>
    private List<GrupoMeshItem> _todos = new();
    private ObservableCollection<GrupoMeshItem>            _visiveis = new();

    public LimparMeshIfcWindow(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View view)
    {
        _doc  = doc;
        _view = view;
        InitializeComponent();
        // Groups are gathered only once the window has loaded.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var grupos = LimparMeshService.ColetarGrupos(_doc);

        _todos = grupos.Select(g => new GrupoMeshItem
        {
            Categoria  = g.Categoria,
            TipoNome   = g.TipoNome,
            Quantidade = g.Quantidade,
            Alvos      = g.Alvos
        }).ToList();

        // Any property change on an item, such as checking it, recomputes the summary and the
        // button states.
        foreach (var item in _todos)
            item.PropertyChanged += (_, _) => AtualizarResumo();

        // With no groups the list is never filled and all action buttons stay disabled.
        if (_todos.Count == 0)
        {
            TxtVazio.Visibility = Visibility.Visible;
            TxtTotal.Text = "Nenhum elemento DirectShape encontrado.";
            AtualizarBotoes(0);
            return;
        }

        AplicarFiltro();
        AtualizarResumo();
    }

    private void AplicarFiltro()
    {
        // Search is case-insensitive because both sides are upper-cased. The null checks make a
        // missing box or missing text count as an empty search, which shows every group.
        var busca = TxtBusca?.Text?.Trim().ToUpperInvariant() ?? "";
        _visiveis = new ObservableCollection<GrupoMeshItem>(
            _todos.Where(g => string.IsNullOrEmpty(busca) ||
                              g.TipoNome.ToUpperInvariant().Contains(busca) ||
                              g.Categoria.ToUpperInvariant().Contains(busca)));

        ListaGrupos.ItemsSource = _visiveis;
        // The total counts every group in _todos, not only the filtered ones. For example, groups
        // of 3 and 5 elements report 8 even when the search shows only one of them.
        TxtTotal.Text = $"{_todos.Sum(g => g.Quantidade)} elementos DirectShape · {_todos.Count} tipo(s) no projeto";
    }

    private void AtualizarResumo()
    {
        // Selection is read from _todos, so checked groups hidden by the search still count here
        // and are still acted on.
        var sel   = _todos.Where(g => g.Selecionado).ToList();
        int total = sel.Sum(g => g.Quantidade);
        int tipos = sel.Count;

        // total counts elements, not groups, and the buttons are enabled only when it is above
        // zero.
        if (total == 0)
        {
            TxtResumo.Text = "Nenhum tipo selecionado.";
            TxtAviso.Text  = "Selecione os tipos que deseja tratar.";
        }
        else
        {
            TxtResumo.Text = $"{total} elemento(s) de {tipos} tipo(s) selecionados.";
            TxtAviso.Text  =
                "\U0001f7e0  Criar Máscara  — extrai o contorno do mesh e cria região de máscara branca. Triangulação some, contorno fica!\n" +
                "\U0001f7e2  Ocultar na vista  — some o elemento inteiro na vista atual.\n" +
                "\U0001f535  Só linhas  — oculta o preenchimento/mesh, mantém contornos.\n" +
                "\U0001f534  Excluir  — remove permanentemente. Pode deixar buracos nos cortes!";
        }
        AtualizarBotoes(total);
    }

    private void AtualizarBotoes(int qtd)
    {
        bool ativo = qtd > 0;
        BtnOcultar.IsEnabled           = ativo;
        BtnMascara.IsEnabled           = ativo;
        BtnSoLinhas.IsEnabled          = ativo;
        BtnLinhasInvisiveis.IsEnabled  = ativo;
        BtnLinhasCinza.IsEnabled       = ativo;
        BtnExcluir.IsEnabled           = ativo;
    }

    /// <summary>
    /// Flattens the targets of every checked group, including groups that the current search hides.
    /// </summary>
    private List<AlvoMesh> AlvosSelecionados() =>
        _todos.Where(g => g.Selecionado).SelectMany(g => g.Alvos).ToList();

    private void TxtBusca_TextChanged(object sender, TextChangedEventArgs e) => AplicarFiltro();

    /// <summary>
    /// Marking and unmarking touch only the groups currently visible under the search.
    /// </summary>
    private void BtnMarcarTodos_Click(object sender, RoutedEventArgs e)
    { foreach (var g in _visiveis) g.Selecionado = true; }

    private void BtnDesmarcar_Click(object sender, RoutedEventArgs e)
    { foreach (var g in _visiveis) g.Selecionado = false; }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnOcultar_Click(object sender, RoutedEventArgs e)
    {
        var alvos = AlvosSelecionados();
        // Each action returns early when nothing is checked.
        if (alvos.Count == 0) return;

        var (n, erros) = LimparMeshService.OcultarNaVista(_doc, _view, alvos);
        MostrarResultado(
            $"✓  {n} elemento(s) ocultados na vista ativa.\n" +
            $"Para mostrar novamente: V/G → Ocultos/substituídos → Mostrar elementos.",
            erros);
        // The checked groups leave the list whether or not errors were reported.
        RemoverSelecionados();
    }

    private void BtnMascara_Click(object sender, RoutedEventArgs e)
    {
        var alvos = AlvosSelecionados();
        if (alvos.Count == 0) return;

        var resultado = MessageBox.Show(
            "Criar Região de Máscara sobre a geometria selecionada?\n\n" +
            "O contorno horizontal do mesh IFC será extraído e uma máscara branca será criada sobre ele.\n\n" +
            "⚠ O processo pode demorar alguns segundos para terrenos grandes.\n" +
            "Certifique-se de ter um tipo 'Região de Máscara' no projeto (Anotar → Região → Máscara).",
            "Criar Máscara",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Information);

        if (resultado != MessageBoxResult.OK) return;

        var (n, erros) = MascaraMeshService.CriarMascaras(_doc, _view, alvos);
        MostrarResultado(
            $"✓  {n} região(ões) de máscara criada(s) nesta vista.\n" +
            $"A triangulação ficou coberta — só o contorno do caminho aparece.\n" +
            $"Para remover: selecione a máscara e Delete.",
            erros);

        // Groups are removed only when at least one mask was created, so on total failure they
        // stay checked for another try.
        if (n > 0) RemoverSelecionados();
    }

    private void BtnSoLinhas_Click(object sender, RoutedEventArgs e)
    {
        var alvos = AlvosSelecionados();
        if (alvos.Count == 0) return;

        var (n, erros) = LimparMeshService.OcultarSuperficies(_doc, _view, alvos);
        MostrarResultado(
            $"✓  Superfícies de {n} elemento(s) ocultadas nesta vista.\n" +
            $"Os contornos e linhas continuam visíveis.\n" +
            $"Para desfazer: V/G → Ocultos/substituídos → Remover substituição.",
            erros);
        RemoverSelecionados();
    }

    /// <summary>
    /// Both line actions share ExecutarApagarLinhas and differ only in the color and the wording
    /// shown to the user.
    /// </summary>
    private void BtnLinhas_Click(object sender, RoutedEventArgs e)
        => ExecutarApagarLinhas(CorLinhaBranca, "brancas", "Ideal quando o fundo por trás é branco puro.");

    private void BtnLinhasCinza_Click(object sender, RoutedEventArgs e)
        => ExecutarApagarLinhas(CorLinhaCinza, "cinza claro", "Ideal sobre fundo com hachura/tom — linha branca ficaria visível ali.");

    private void ExecutarApagarLinhas(Autodesk.Revit.DB.Color cor, string nomeCor, string dica)
    {
        var alvos = AlvosSelecionados();
        if (alvos.Count == 0) return;

        var resultado = MessageBox.Show(
            $"Ocultar visualmente a triangulacao dos itens selecionados nesta vista, com linhas {nomeCor}?\n\n" +
            "A geometria original sera mantida para cotas e referencias.\n" +
            "O Vellaren vai desenhar contornos externos limpos e deixar as linhas originais " +
            $"{nomeCor} nesta vista.\n" +
            $"{dica}\n\n" +
            "Recomendado testar primeiro em poucos itens ou somente no IFC desejado.",
            "Ocultar triangulacao",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Information);

        if (resultado != MessageBoxResult.OK) return;

        // The service reports processed items, created contour lines and errors separately.
        var (itens, linhas, erros) = TriangulacaoMeshService.OcultarTriangulacaoVisual(_doc, _view, alvos, cor);
        MostrarResultado(
            $"✓  Triangulacao ocultada visualmente ({nomeCor}) em {itens} item(ns) nesta vista.\n" +
            $"{linhas} linha(s) de contorno limpo criada(s).\n" +
            "A geometria original continua no modelo para cotas de nivel.",
            erros);
        RemoverSelecionados();
    }

    private void BtnExcluir_Click(object sender, RoutedEventArgs e)
    {
        var alvos = AlvosSelecionados();
        if (alvos.Count == 0) return;

        // total counts individual targets from all checked groups, so the confirmation states how
        // many will be deleted rather than how many groups.
        int total = alvos.Count;
        var resultado = MessageBox.Show(
            $"⚠  ATENÇÃO — Exclusão permanente!\n\n" +
            $"Serão excluídos {total} elemento(s) do modelo.\n" +
            $"Isso pode deixar buracos visíveis em cortes e seções.\n\n" +
            $"Recomendação: use 'Ocultar na vista' para resultado seguro.\n\n" +
            $"Deseja excluir mesmo assim?",
            "Confirmar exclusão permanente",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (resultado != MessageBoxResult.Yes) return;

        var (n, erros) = LimparMeshService.Excluir(_doc, alvos);
        MostrarResultado($"✓  {n} elemento(s) excluídos do modelo.", erros);
        RemoverSelecionados();
    }

    /// <summary>
    /// ToList snapshots the selection so that _todos is not modified while it is being enumerated.
    /// Re-filtering and refreshing the summary then bring the list, the totals and the buttons back
    /// in line.
    /// </summary>
    private void RemoverSelecionados()
    {
        foreach (var g in _todos.Where(g => g.Selecionado).ToList())
            _todos.Remove(g);
        AplicarFiltro();
        AtualizarResumo();
    }

    private void MostrarResultado(string msg, List<string> erros)
    {
        // Only the first three errors are listed after the error count. For example, 5 errors show
        // the count 5 and three messages. Any error also switches the icon to a warning.
        if (erros.Count > 0)
            msg += $"\n\n⚠  {erros.Count} erro(s):\n{string.Join("\n", erros.Take(3))}";
        MessageBox.Show(msg, "Limpar Mesh IFC", MessageBoxButton.OK,
            erros.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }
}
