/*
 * Tests the materials service and the external-event handler that edits materials. The constructor
 * makes three materials and uses Concreto twice and Vidro once, leaving Madeira unused. It also
 * makes _doc the active UI document and routes OnConcluido into _resposta. Each step sets the
 * handler's action and inputs, raises the event, then reads the reply. Those fields must therefore
 * be set before Raise, and they carry over into later steps.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Vellaren.Commands.Materiais;
using Vellaren.Services.Materiais;
using Xunit;

namespace Vellaren.Tests;

public class MateriaisTests
{
    private readonly Document _doc = new();
    private readonly Material _concreto, _vidro, _madeira;
    private readonly MateriaisEventHandler _handler = new();
    private readonly ExternalEvent _evento;
    /// <summary>
    /// Last ok flag and message from OnConcluido; null until the first raise.
    /// </summary>
    private (bool ok, string msg)? _resposta;

    public MateriaisTests()
    {
        _concreto = Novo("Concreto", new Color(200, 200, 200), 0);
        _vidro = Novo("Vidro", new Color(10, 120, 200), 60);
        _madeira = Novo("Madeira", new Color(150, 90, 40), 0);
        Usando(_concreto); Usando(_concreto); Usando(_vidro);

        // Makes _doc the active UI document before the external event is created.
        new ExternalCommandData().Application.ActiveUIDocument = new UIDocument(_doc);
        _evento = ExternalEvent.Create(_handler);
        _handler.OnConcluido = (ok, msg) => _resposta = (ok, msg);
    }

    private Material Novo(string nome, Color cor, int transparencia)
    {
        // Material.Create returns an id, so the element is fetched back to set its color and
        // transparency.
        var m = (Material)_doc.GetElement(Material.Create(_doc, nome))!;
        m.Color = cor;
        m.Transparency = transparencia;
        return m;
    }

    /// <summary>
    /// Adds a bare element whose material parameter points at m; these elements are the uses
    /// counted below.
    /// </summary>
    private void Usando(Material m)
        => _doc.AddElement(new Element()).AddParameter(new Parameter("Material", StorageType.ElementId, BuiltInParameter.MATERIAL_ID_PARAM)).Set(m.Id);

    [Fact]
    public void Coletar_lista_cor_transparencia_e_uso_e_os_sem_uso()
    {
        var lista = MateriaisService.Coletar(_doc);

        // Sorted by name. A transparency of 60 reads back as 0.6, and the use counts are 2, 0 and
        // 1.
        Assert.Equal(new[] { "Concreto 200,200,200 0 2", "Madeira 150,90,40 0 0", "Vidro 10,120,200 0.6 1" },
            lista.Select(m => $"{m.Nome} {m.CorRevit.Red},{m.CorRevit.Green},{m.CorRevit.Blue} {m.Transparencia} {m.UsoCount}"));
        Assert.Equal(new[] { _madeira.Id }, MateriaisService.ListarNaoUtilizados(_doc).Select(m => m.Id));
    }

    [Fact]
    public void Renomear_cor_duplicar_e_purgar_pelo_evento_alteram_o_documento()
    {
        _handler.AcaoAtual = MateriaisEventHandler.Acao.Renomear;
        _handler.MaterialId = _vidro.Id;
        _handler.NovoNome = "Vidro temperado";
        _evento.Raise();
        Assert.Equal((true, "Vidro temperado"), (_resposta!.Value.ok, _vidro.Name));

        _handler.AcaoAtual = MateriaisEventHandler.Acao.AlterarCor;
        (_handler.R, _handler.G, _handler.B) = ((byte)1, (byte)2, (byte)3);
        _evento.Raise();
        Assert.Equal((1, 2, 3), (_vidro.Color.Red, _vidro.Color.Green, _vidro.Color.Blue));

        ElementId? copia = null;
        _handler.AcaoAtual = MateriaisEventHandler.Acao.Duplicar;
        _handler.NovoNome = "Vidro fosco";
        // OnDuplicado is the only way the new id comes back.
        _handler.OnDuplicado = (id, _) => copia = id;
        _evento.Raise();
        Assert.Equal("Vidro fosco", _doc.GetElement(copia!)!.Name);

        _handler.AcaoAtual = MateriaisEventHandler.Acao.PurgarNaoUtilizados;
        // Madeira and the copy Vidro fosco are unused at this point, hence the count of 2.
        _handler.IdsParaPurgar = MateriaisService.ListarNaoUtilizados(_doc).Select(m => m.Id).ToList();
        _evento.Raise();
        Assert.Equal((true, "2 material(is) sem uso excluído(s)."), _resposta);
        Assert.Equal(new[] { "Concreto", "Vidro temperado" }, MateriaisService.Coletar(_doc).Select(m => m.Nome));
    }

    [Fact]
    public void Excluir_o_que_nao_pode_sair_e_renomear_para_nome_em_uso_respondem_falha()
    {
        // Deleting first leaves an id with no element, so the exclusion must fail.
        _doc.Delete(_madeira.Id);
        _handler.AcaoAtual = MateriaisEventHandler.Acao.Excluir;
        _handler.MaterialId = _madeira.Id;
        _evento.Raise();
        Assert.False(_resposta!.Value.ok);

        _handler.AcaoAtual = MateriaisEventHandler.Acao.Renomear;
        _handler.MaterialId = _vidro.Id;
        // Concreto is taken, so the rename is refused and the old name kept.
        _handler.NovoNome = "Concreto";
        _evento.Raise();
        Assert.False(_resposta!.Value.ok);
        Assert.Equal("Vidro", _vidro.Name);
    }

    [Fact]
    public void Selecionar_conta_os_elementos_e_capturar_exige_vista_3D()
    {
        _handler.AcaoAtual = MateriaisEventHandler.Acao.Selecionar;
        _handler.MaterialId = _concreto.Id;
        _evento.Raise();
        // Concreto is used by two elements. An unused material answers "nenhum".
        Assert.Equal((true, "2"), _resposta);
        _handler.MaterialId = _madeira.Id;
        _evento.Raise();
        Assert.Equal((true, "nenhum"), _resposta);

        string? imagem = null;
        _handler.OnImagemPronta = caminho => imagem = caminho;
        _handler.AcaoAtual = MateriaisEventHandler.Acao.IsolarECapturar;
        _handler.MaterialId = _concreto.Id;
        _evento.Raise();
        Assert.Equal((false, "Nenhuma vista 3D encontrada no projeto."), _resposta);

        var vista3d = _doc.AddElement(new View3D { Name = "{3D}" });
        // The same request raised again, now with a 3D view, writes the image and leaves no
        // isolation on the view.
        _evento.Raise();
        Assert.True(File.Exists(imagem));
        Assert.Null(vista3d.IsolatedElementIds);
    }
}
