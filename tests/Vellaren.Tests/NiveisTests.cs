/*
 * Tests the level services on a document with levels at 0, 3 and 6 m and a plan on Pavimento 1. It
 * also holds a free wall and a grouped wall, both from Térreo to Pavimento 1 with a 0.1 m top
 * offset, a group on Pavimento 1, and an in-place wall. Analisar reports a risk per category for
 * moving a level. Executar moves the level, releasing and restoring wall constraints and groups,
 * and leaves everything unchanged when the move is refused. ExecutarMoverAcima also shifts the
 * levels above by the same amount. Pending level changes pass between files, matched by title.
 */
using Autodesk.Revit.DB;
using Vellaren.Services.Niveis;
using Xunit;

namespace Vellaren.Tests;

public class NiveisTests
{
    /// <summary>
    /// Metres to feet: 1 m is 1 / 0.3048 ≈ 3.2808 ft, the unit the document values are stored in.
    /// </summary>
    private const double M = 1 / 0.3048;
    private readonly Document _doc = new();
    private readonly Level _terreo, _p1, _p2;
    private readonly Wall _livre, _agrupada;
    private readonly Group _grupo;

    public NiveisTests()
    {
        _terreo = Nivel("Térreo", 0);
        _p1 = Nivel("Pavimento 1", 3);
        _p2 = Nivel("Pavimento 2", 6);
        var planta = _doc.AddElement(new ViewFamilyType { ViewFamily = ViewFamily.FloorPlan });
        ViewPlan.Create(_doc, planta.Id, _p1.Id);

        _livre = Parede(_terreo, _p1);
        _agrupada = Parede(_terreo, _p1);
        _grupo = _doc.Create.NewGroup(new List<ElementId> { _agrupada.Id });
        _grupo.AddParameter(new Parameter("Nível", StorageType.ElementId, BuiltInParameter.GROUP_LEVEL)).Set(_p1.Id);
        // An in-place wall: an element of the walls category that is not a Wall.
        var noLocal = _doc.AddElement(new FamilySymbol { Category = _doc.Settings.Categories[BuiltInCategory.OST_Walls] });
        _doc.AddElement(new FamilyInstance(noLocal));
    }

    private Level Nivel(string nome, double cotaM) => _doc.AddElement(new Level { Name = nome, Elevation = cotaM * M });

    private Element Escada(string nome, Level baseNivel, Level topo)
    {
        var escada = _doc.AddElement(new Element { Name = nome, Category = _doc.Settings.Categories[BuiltInCategory.OST_Stairs] });
        escada.AddParameter(new Parameter("Base", StorageType.ElementId, BuiltInParameter.STAIRS_BASE_LEVEL_PARAM)).Set(baseNivel.Id);
        escada.AddParameter(new Parameter("Topo", StorageType.ElementId, BuiltInParameter.STAIRS_TOP_LEVEL_PARAM)).Set(topo.Id);
        // Each riser is 3 m / 18 = 16.67 cm and each tread 30 cm; 18 risers fill a 3 m storey.
        escada.AddParameter(new Parameter("Espelho", StorageType.Double, BuiltInParameter.STAIRS_ACTUAL_RISER_HEIGHT)).Set(3.0 / 18 * M);
        escada.AddParameter(new Parameter("Piso", StorageType.Double, BuiltInParameter.STAIRS_ACTUAL_TREAD_DEPTH)).Set(0.30 * M);
        escada.AddParameter(new Parameter("Número de espelhos", StorageType.Integer)).Set(18);
        return escada;
    }

    private Wall Parede(Level baseNivel, Level topo)
    {
        var w = _doc.AddElement(new Wall { Category = _doc.Settings.Categories[BuiltInCategory.OST_Walls] });
        w.AddParameter(new Parameter("Base", StorageType.ElementId, BuiltInParameter.WALL_BASE_CONSTRAINT)).Set(baseNivel.Id);
        // Height 3.1 m is the 3 m storey plus the 0.1 m top offset.
        w.AddParameter(new Parameter("Topo", StorageType.ElementId, BuiltInParameter.WALL_HEIGHT_TYPE)).Set(topo.Id);
        w.AddParameter(new Parameter("Deslocamento do topo", StorageType.Double, BuiltInParameter.WALL_TOP_OFFSET)).Set(0.1 * M);
        w.AddParameter(new Parameter("Altura", StorageType.Double, BuiltInParameter.WALL_USER_HEIGHT_PARAM)).Set(3.1 * M);
        return w;
    }

    [Fact]
    public void Diagnostico_de_subir_o_nivel_aponta_paredes_grupos_e_escada_fora_da_norma()
    {
        Escada("Escada 1", _p1, _p2);

        // Moving Pavimento 1 to 3.30 m leaves 6 − 3.30 = 2.70 m of headroom above it. The stair
        // above drops to 2.70 / 18 = 15 cm risers, outside the norm.
        var r = DiagnosticoNiveisService.Analisar(_doc, _p1, 3.30);

        var itens = r.Itens.ToDictionary(i => i.Categoria);
        // Free walls are medium risk. The grouped wall is counted on its own line, and its group
        // is high risk.
        Assert.Equal((RiscoNivel.Medio, 1), (itens["Paredes (livres)"].Risco, itens["Paredes (livres)"].Quantidade));
        Assert.Equal(1, itens["Paredes (em grupos)"].Quantidade);
        Assert.Equal((RiscoNivel.Alto, 1), (itens["Grupos"].Risco, itens["Grupos"].Quantidade));
        Assert.Equal(RiscoNivel.Alto, itens["Escada"].Risco);
        Assert.Contains("FORA da norma", itens["Escada"].Detalhe);
        Assert.Contains("2.700 m", itens["Pé-direito"].Detalhe);
    }

    [Fact]
    public void Escada_que_chega_ao_nivel_ganha_altura_e_a_que_parte_do_nivel_acima_nao_muda()
    {
        Escada("Escada 1", _terreo, _p1);
        Escada("Escada 2", _p2, Nivel("Cobertura", 9));

        // At 3.09 m the lower stair's risers become 3.09 / 18 ≈ 17.2 cm, medium risk. The stair
        // from Pavimento 2 to Cobertura keeps 3 / 18 ≈ 16.7 cm.
        var r = DiagnosticoNiveisService.Analisar(_doc, _p1, 3.09);

        var escadas = r.Itens.Where(i => i.Categoria == "Escada").ToList();
        Assert.Contains("novo: 17.2 cm", escadas[0].Detalhe);
        Assert.Equal(RiscoNivel.Medio, escadas[0].Risco);
        Assert.Contains("novo: 16.7 cm", escadas[1].Detalhe);
    }

    [Fact]
    public void Alterar_muda_a_cota_e_devolve_restricoes_e_grupos()
    {
        // Saved to check that the group comes back with the same type.
        var tipoGrupo = _grupo.GetTypeId();

        var r = AlterarNivelService.Executar(_doc, _p1, 3.30);

        Assert.True(r.Sucesso, r.Erro);
        Assert.Equal(3.30, _p1.Elevation / M, 6);
        // One wall is released and restored, and one group is protected and restored.
        Assert.Equal((1, 1, 1, 1), (r.ParedesLiberadas, r.ParedesRestauradas, r.GruposProtegidos, r.GruposRestaurados));
        foreach (var w in new[] { _livre, _agrupada })
            Assert.Equal((_p1.Id, 0.1), (w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)!.AsElementId(), w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)!.AsDouble() / M), new Iguais());
        var grupo = Assert.Single(new FilteredElementCollector(_doc).OfClass(typeof(Group)).Cast<Group>());
        Assert.Equal((tipoGrupo, _agrupada.Id), (grupo.GetTypeId(), grupo.GetMemberIds().Single()));
        // Exactly one group type remains afterwards.
        Assert.Single(new FilteredElementCollector(_doc).OfClass(typeof(GroupType)));
    }

    [Fact]
    public void Movimento_recusado_pelo_Revit_deixa_tudo_como_estava()
    {
        // This wall from Pavimento 1 to Pavimento 2 makes 6.50 m, above Pavimento 2, a move that
        // is refused.
        Parede(_p1, _p2);

        var r = AlterarNivelService.Executar(_doc, _p1, 6.50);

        Assert.False(r.Sucesso);
        Assert.StartsWith("O Revit não permitiu mover o nível", r.Erro);
        // After the refusal, the elevation, the free wall's top constraint and the grouped wall's
        // membership are unchanged.
        Assert.Equal(3.0, _p1.Elevation / M, 6);
        Assert.Equal(_p1.Id, _livre.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)!.AsElementId());
        Assert.NotEqual(ElementId.InvalidElementId, _agrupada.GroupId);
    }

    [Fact]
    public void Mover_acima_desloca_o_nivel_e_os_de_cima_pelo_mesmo_delta()
    {
        // Adds 0.5 m to Pavimento 1 and every level above it while Térreo stays. The 2 counts
        // Pavimento 1 and Pavimento 2.
        var r = AlterarNivelService.ExecutarMoverAcima(_doc, _p1, 0.5);

        Assert.True(r.Sucesso, r.Erro);
        Assert.Equal(2, r.NiveisMovidos);
        Assert.Equal(new[] { 0.0, 3.5, 6.5 }, new[] { _terreo, _p1, _p2 }.Select(l => Math.Round(l.Elevation / M, 6)));
    }

    [Fact]
    public void Pendencia_registrada_aparece_no_outro_arquivo_ate_ser_aplicada()
    {
        // A unique suffix keeps these titles apart from pending items registered by other tests or
        // runs.
        string sufixo = Guid.NewGuid().ToString("N");
        var documentacao = new Document { Title = "Documentação " + sufixo };
        var arquitetura = new Document { Title = "Arquitetura " + sufixo };

        PendenciaNivelService.Registrar(documentacao, "Pavimento 1", 3.0, 3.3);

        // The file that registered a change does not list it as pending for itself.
        Assert.DoesNotContain(PendenciaNivelService.ListarPendentesParaEsteArquivo(documentacao),
            p => p.ArquivoOrigem.EndsWith(sufixo));
        var pendencia = Assert.Single(PendenciaNivelService.ListarPendentesParaEsteArquivo(arquitetura),
            p => p.ArquivoOrigem == documentacao.Title);
        // The delta is 3.3 − 3.0 = 0.3 m, rounded to hide floating-point error.
        Assert.Equal(("Pavimento 1", 0.3), (pendencia.NivelOrigemNome, Math.Round(pendencia.DeltaM, 6)));

        PendenciaNivelService.MarcarAplicado(arquitetura, pendencia.Id);

        Assert.DoesNotContain(PendenciaNivelService.ListarPendentesParaEsteArquivo(arquitetura), p => p.Id == pendencia.Id);
    }

    private class Iguais : IEqualityComparer<(ElementId, double)>
    {
        public bool Equals((ElementId, double) a, (ElementId, double) b) => a.Item1 == b.Item1 && Math.Abs(a.Item2 - b.Item2) < 1e-9;
        /// <summary>
        /// A constant hash makes every comparison fall through to Equals and its tolerance.
        /// </summary>
        public int GetHashCode((ElementId, double) obj) => 0;
    }
}
