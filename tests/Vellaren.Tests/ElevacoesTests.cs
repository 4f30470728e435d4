/*
 * Exercises ElevacoesService against an in-memory Revit Document that the constructor seeds with
 * elevation, floor plan and ceiling plan view types, a ground level and one existing floor plan.
 * Ambiente adds rooms sized in metres and converted to feet by M. Parametros wraps rooms with
 * elevation naming "EL-" from 1 with three digits. Each test runs Executar and then reads the
 * created views back by collector, checking names, counts, crop boxes, sheet placement, rooms from
 * linked models and workbench sections.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Vellaren.Services.Interiores;
using Xunit;

namespace Vellaren.Tests;

public class ElevacoesTests
{
    /// <summary>
    /// Feet per metre (about 3.2808), because Revit lengths are in feet: 5 m becomes about 16.404
    /// ft.
    /// </summary>
    private const double M = 1 / 0.3048;
    private readonly Document _doc = new();
    private readonly ViewFamilyType _elevacao, _planta, _forro;
    private readonly Level _terreo;

    public ElevacoesTests()
    {
        _elevacao = _doc.AddElement(new ViewFamilyType { Name = "Elevação", ViewFamily = ViewFamily.Elevation });
        _planta = _doc.AddElement(new ViewFamilyType { Name = "Planta", ViewFamily = ViewFamily.FloorPlan });
        _forro = _doc.AddElement(new ViewFamilyType { Name = "Forro", ViewFamily = ViewFamily.CeilingPlan });
        _terreo = _doc.AddElement(new Level { Name = "Térreo", Elevation = 0 });
        // This plan is the first ViewPlan in the document, which is why
        // Plantas_so_dos_tipos_pedidos skips one plan before reading what the service created.
        ViewPlan.Create(_doc, _planta.Id, _terreo.Id);
    }

    /// <summary>A room of the given size in metres, its corner at (x, y), 2.80 m high.</summary>
    private static Room Ambiente(Document doc, Level nivel, string numero, string nome, double x, double y, double larg, double prof)
    {
        // The location point is the box centre: a 5 × 4 room at (0, 0) sits at (2.5, 2) m. Area is
        // 20 m² times M², so it is in square feet.
        var room = doc.AddElement(new Room
        {
            LevelId = nivel.Id, Area = larg * prof * M * M,
            Category = doc.Settings.Categories[BuiltInCategory.OST_Rooms],
            Location = new LocationPoint(new XYZ((x + larg / 2) * M, (y + prof / 2) * M, 0)),
            BoundingBox = new BoundingBoxXYZ { Min = new XYZ(x * M, y * M, 0), Max = new XYZ((x + larg) * M, (y + prof) * M, 2.8 * M) },
        });
        // Number and name are set through the built-in ROOM_NUMBER and ROOM_NAME parameters; the
        // link test's expected view name shows them as "01 - Sala".
        room.AddParameter(new Parameter("Número", StorageType.String, BuiltInParameter.ROOM_NUMBER)).Set(numero);
        room.AddParameter(new Parameter("Nome", StorageType.String, BuiltInParameter.ROOM_NAME)).Set(nome);
        return room;
    }

    /// <summary>
    /// Elevations use the elevation type, start at 1 and pad to 3 digits, giving EL-001. Plans,
    /// sheet and workbench stay unset unless a test adds them.
    /// </summary>
    private CriarElevacoesParams Parametros(params (Room, RevitLinkInstance?, Document)[] rooms) => new()
    {
        Rooms = rooms.ToList(),
        NumDigitos = 3,
        Elev = new TipoVistaParams { Criar = true, Prefixo = "EL-", NumInicio = 1, TipoId = _elevacao.Id },
    };

    /// <summary>
    /// Only views whose ViewType is Elevation are kept, so workbench sections are not counted. The
    /// tests read the collector's order as creation order.
    /// </summary>
    private List<ViewSection> Elevacoes() => new FilteredElementCollector(_doc).OfClass(typeof(ViewSection))
        .Cast<ViewSection>().Where(v => v.ViewType == ViewType.Elevation).ToList();

    [Fact]
    public void Dois_ambientes_dao_quatro_elevacoes_cada_em_sequencia_recortadas_e_na_prancha()
    {
        var sala = Ambiente(_doc, _terreo, "01", "Sala", 0, 0, 5, 4);
        var quarto = Ambiente(_doc, _terreo, "02", "Quarto", 6, 0, 3, 3);
        var prancha = ViewSheet.Create(_doc, ElementId.InvalidElementId);
        var p = Parametros((sala, null, _doc), (quarto, null, _doc));
        p.Sheet = prancha;

        // Two rooms with four faces each give 8 created views.
        var (criados, erros, detalhes) = new ElevacoesService().Executar(_doc, p);

        Assert.Equal((8, 0), (criados, erros));
        Assert.Empty(detalhes);
        var elevacoes = Elevacoes();
        // Names run EL-001 to EL-008 with no gap, so numbering carries on from one room to the
        // next.
        Assert.Equal(Enumerable.Range(1, 8).Select(i => $"EL-{i:000}"), elevacoes.Select(v => v.Name));
        // The first looks west: its width is the room's depth (4 m) plus 0.18 m a side, its
        // height from 0.12 m below the floor to 0.50 m above the 2.80 m ceiling.
        var crop = elevacoes[0].CropBox;
        // 4.36 = 4 + 2 × 0.18. The third argument is the decimal precision of the double overload
        // of Assert.Equal.
        Assert.Equal(4.36 * M, crop.Max.X - crop.Min.X, 6);
        // 3.30 = 2.80 + 0.50. Both ends are in feet via M, and Tolerancia compares each within
        // 1e-6.
        Assert.Equal((-0.12 * M, 3.30 * M), (crop.Min.Y, crop.Max.Y), new Tolerancia());
        Assert.True(elevacoes[0].CropBoxActive);
        // Every elevation must be placed on the sheet as a viewport. Both sides are compared as
        // sets, so order does not matter.
        Assert.Equal(elevacoes.Select(v => v.Id).ToHashSet(),
            prancha.GetAllViewports().Select(id => ((Viewport)_doc.GetElement(id)!).ViewId).ToHashSet());
    }

    [Fact]
    public void Plantas_so_dos_tipos_pedidos()
    {
        var sala = Ambiente(_doc, _terreo, "01", "Sala", 0, 0, 5, 4);
        var p = Parametros((sala, null, _doc));
        p.PB = new TipoVistaParams { Criar = true, Prefixo = "PB", TipoId = _planta.Id };
        p.PF = new TipoVistaParams { Criar = false, Prefixo = "PF", TipoId = _forro.Id };

        new ElevacoesService().Executar(_doc, p);

        // Skip(1) drops the plan made in the constructor. Only PB is expected, because PF has
        // Criar false.
        var plantas = new FilteredElementCollector(_doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Skip(1).ToList();
        var pb = Assert.Single(plantas);
        Assert.Equal(("PB001", ViewType.FloorPlan), (pb.Name, pb.ViewType));
        // The crop reaches 0.25 m past each side of the 5 m room width, so it runs from -0.25 to
        // 5.25.
        Assert.Equal((-0.25 * M, 5.25 * M), (pb.CropBox.Min.X, pb.CropBox.Max.X), new Tolerancia());
    }

    [Fact]
    public void Ambiente_de_vinculo_e_tratado_pelo_vinculo()
    {
        var vinculado = new Document { Title = "Arquitetura" };
        var nivelVinculo = vinculado.AddElement(new Level { Name = "Térreo", Elevation = 0 });
        var sala = Ambiente(vinculado, nivelVinculo, "01", "Sala", 0, 0, 5, 4);
        // The link moves the linked model 100 m along X, so the room centre at 2.5 m lies at 102.5
        // m in host coordinates.
        var link = _doc.AddElement(new RevitLinkInstance(vinculado, Transform.CreateTranslation(new XYZ(100 * M, 0, 0))) { Name = "Arquitetura.rvt" });

        // The expected label puts "[Vínculo]" and two spaces before the instance name.
        var vinculos = ElevacoesService.ColetarVinculos(_doc);
        var info = Assert.Single(vinculos);
        Assert.Equal("[Vínculo]  Arquitetura.rvt", info.Label);
        // The room goes in with its link instance and its own document, so its geometry has to
        // pass through the link transform.
        var (criados, erros, _) = new ElevacoesService().Executar(_doc, Parametros((info.Rooms[0], link, vinculado)));

        Assert.Equal((4, 0), (criados, erros));
        // The east-looking elevation (index 2) spans the room's depth around the moved centre.
        var leste = Elevacoes()[2].CropBox;
        Assert.Equal(102.5 * M, leste.Transform.Origin.X, 6);
        Assert.Equal(4.36 * M, leste.Max.X - leste.Min.X, 6);
    }

    [Fact]
    public void Vista_de_vinculo_sem_numeracao_sequencial_leva_o_nome_do_vinculo()
    {
        var vinculado = new Document { Title = "Arquitetura" };
        var nivelVinculo = vinculado.AddElement(new Level { Name = "Térreo", Elevation = 0 });
        var sala = Ambiente(vinculado, nivelVinculo, "01", "Sala", 0, 0, 5, 4);
        var link = _doc.AddElement(new RevitLinkInstance(vinculado) { Name = "Arquitetura.rvt : 2 : <Não compartilhado>" });
        var p = Parametros((sala, link, vinculado));
        p.NomeSequencial = false;

        new ElevacoesService().Executar(_doc, p);

        // The colons and angle brackets of the instance name are dropped. The name joins INT, the
        // link name, the room number, the room name and face letter A with " - ".
        Assert.Equal("INT - Arquitetura.rvt  2  Não compartilhado - 01 - Sala - A", Elevacoes()[0].Name);
    }

    [Fact]
    public void Cortes_da_bancada_sao_verticais_um_em_x_e_outro_em_y()
    {
        var tipoCorte = _doc.AddElement(new ViewFamilyType { Name = "Corte", ViewFamily = ViewFamily.Section });
        // The workbench is 2 m long, 0.6 m deep and 0.9 m high. No rooms are passed, so only its
        // sections are made.
        var bancada = _doc.AddElement(new Element { Name = "Bancada",
            BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(2 * M, 0.6 * M, 0.9 * M) } });
        var p = Parametros();
        p.Bancada = new BancadaParams { Criar = true, Elementos = { bancada }, SectionTypeId = tipoCorte.Id };

        new ElevacoesService().Executar(_doc, p);

        var cortes = new FilteredElementCollector(_doc).OfClass(typeof(ViewSection)).Cast<ViewSection>()
            .Select(v => v.CropBox.Transform).ToList();
        Assert.Equal(2, cortes.Count);
        // BasisY.Z of 1 makes each section's up direction vertical. The next check puts the first
        // section's right direction along X and the second's along Y.
        Assert.All(cortes, t => Assert.Equal(1, t.BasisY.Z, 6));
        Assert.Equal((1, 1), (cortes[0].BasisX.X, cortes[1].BasisX.Y), new Tolerancia());
    }

    /// <summary>
    /// Compares pairs of doubles item by item within 1e-6. GetHashCode returns a constant, so
    /// hashing never separates two near-equal pairs.
    /// </summary>
    private class Tolerancia : IEqualityComparer<(double, double)>
    {
        public bool Equals((double, double) a, (double, double) b) => Math.Abs(a.Item1 - b.Item1) < 1e-6 && Math.Abs(a.Item2 - b.Item2) < 1e-6;
        public int GetHashCode((double, double) obj) => 0;
    }
}
