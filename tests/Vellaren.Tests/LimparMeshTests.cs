/*
 * Tests the mesh cleanup services on an in-memory document that holds a floor plan on level
 * Térreo. The cases cover grouping DirectShapes and IFC links by category and type, hiding and
 * deleting only the chosen groups, and creating masking filled regions from mesh outlines. They
 * also check that closed slabs are outlined by their top face only, that whole links are cut at
 * the view's cut plane, and Douglas-Peucker simplification. Each test gets a fresh document from
 * the constructor. Grupos adds a fixed mix of elements that the tests then index by position.
 */
using Autodesk.Revit.DB;
using Vellaren.Services.Utilidades;
using Xunit;

namespace Vellaren.Tests;

public class LimparMeshTests
{
    private readonly Document _doc = new();
    private readonly ViewPlan _planta;

    public LimparMeshTests()
    {
        var nivel = _doc.AddElement(new Level { Name = "Térreo" });
        // The plan needs a FloorPlan view family type and a level. The tests hide, mask and draw
        // in this view.
        _planta = ViewPlan.Create(_doc, _doc.AddElement(new ViewFamilyType { ViewFamily = ViewFamily.FloorPlan }).Id, nivel.Id);
    }

    /// <summary>A flat square of mesh, two triangles, side in feet, corner at the origin.</summary>
    private static GeometryElement Quadrado(double lado) => new(new[]
    {
        new Mesh(new[]
        {
            new[] { XYZ.Zero, new XYZ(lado, 0, 0), new XYZ(lado, lado, 0) },
            new[] { XYZ.Zero, new XYZ(lado, lado, 0), new XYZ(0, lado, 0) },
        }),
    });

    /// <summary>A closed slab: its top square at z1, facing up, and its bottom at z0, facing down.</summary>
    private static GeometryElement Laje(double lado, double z0, double z1) => new(new[]
    {
        new Mesh(new[]
        {
            new[] { new XYZ(0, 0, z1), new XYZ(lado, 0, z1), new XYZ(lado, lado, z1) },
            new[] { new XYZ(0, 0, z1), new XYZ(lado, lado, z1), new XYZ(0, lado, z1) },
            new[] { new XYZ(0, 0, z0), new XYZ(lado, lado, z0), new XYZ(lado, 0, z0) },
            new[] { new XYZ(0, 0, z0), new XYZ(0, lado, z0), new XYZ(lado, lado, z0) },
        }),
    });

    /// <summary>
    /// Reuses the DirectShapeType with this name if one exists, so two "IfcSlab" shapes share one
    /// type and fall into one group. Each shape gets the 10-foot square mesh.
    /// </summary>
    private static DirectShape Forma(Document doc, string tipo, BuiltInCategory categoria)
    {
        var t = doc.Elementos().OfType<DirectShapeType>().FirstOrDefault(x => x.Name == tipo)
                ?? doc.AddElement(new DirectShapeType { Name = tipo });
        var forma = doc.AddElement(new DirectShape { Category = doc.Settings.Categories[categoria], Geometry = Quadrado(10) });
        forma.SetTypeId(t.Id);
        return forma;
    }

    /// <summary>
    /// Adds two IfcSlab floors, one IfcWall wall, a native floor with no DirectShape type, and a
    /// link to a document holding one IfcSite shape, then collects the groups. Calling it twice in
    /// one test would add a second set.
    /// </summary>
    private List<GrupoMesh> Grupos()
    {
        Forma(_doc, "IfcSlab", BuiltInCategory.OST_Floors);
        Forma(_doc, "IfcSlab", BuiltInCategory.OST_Floors);
        Forma(_doc, "IfcWall", BuiltInCategory.OST_Walls);
        _doc.AddElement(new Element { Name = "Piso nativo", Category = _doc.Settings.Categories[BuiltInCategory.OST_Floors] });
        var terreno = new Document { Title = "Terreno" };
        Forma(terreno, "IfcSite", BuiltInCategory.OST_GenericModel);
        _doc.AddElement(new RevitLinkInstance(terreno) { Name = "Terreno.ifc" });
        return LimparMeshService.ColetarGrupos(_doc);
    }

    [Fact]
    public void Coletar_agrupa_por_tipo_e_deixa_de_fora_o_nativo()
    {
        // Keys join source, category and type name. The native floor is absent. The link yields
        // two groups: one for the shape inside it and one for the whole link. This order is what
        // the other tests index by.
        Assert.Equal(new[]
        {
            "[DirectShape] Floors  ·  IfcSlab 2",
            "[DirectShape] Walls  ·  IfcWall 1",
            "[Vínculo IFC · Terreno.ifc] GenericModel  ·  IfcSite 1",
            "[Vínculo IFC] Modelo vinculado (inteiro)  ·  Terreno.ifc 1",
        }, Grupos().Select(g => $"{g.Chave} {g.Quantidade}"));
    }

    [Fact]
    public void Ocultar_e_excluir_agem_so_nos_grupos_escolhidos()
    {
        var grupos = Grupos();
        var lajes = grupos[0].Alvos;
        var paredes = grupos[1].Alvos;
        var doLink = grupos[2].Alvos;

        // Passes the two slabs plus the shape inside the link. Only the two slabs count as hidden;
        // the linked target produces the single note instead.
        var (ocultos, notas) = LimparMeshService.OcultarNaVista(_doc, _planta, lajes.Concat(doLink).ToList());

        Assert.Equal(2, ocultos);
        Assert.Single(notas);
        Assert.All(lajes, a => Assert.True(_planta.IsElementHidden(a.Id)));
        // The wall was not passed in, so it stays visible.
        Assert.False(_planta.IsElementHidden(paredes[0].Id));

        // Deleting the wall group must leave both slabs in the document.
        var (excluidos, _) = LimparMeshService.Excluir(_doc, paredes);

        Assert.Equal(1, excluidos);
        Assert.Null(_doc.GetElement(paredes[0].Id));
        Assert.All(lajes, a => Assert.NotNull(_doc.GetElement(a.Id)));
    }

    [Fact]
    public void Mascara_e_criada_do_contorno_do_mesh_com_o_tipo_Regiao_de_Mascara()
    {
        // The masking region below must end up with this type, matched by its name.
        var mascara = _doc.AddElement(new FilledRegionType { Name = "Região de Máscara" });
        var forma = Forma(_doc, "IfcSlab", BuiltInCategory.OST_Floors);

        var (criadas, erros) = MascaraMeshService.CriarMascaras(_doc, _planta, new List<AlvoMesh> { new(forma.Id) });

        Assert.Equal(1, criadas);
        Assert.Empty(erros);
        // The region is searched for in the plan view only, so it must belong to that view.
        var regiao = Assert.Single(new FilteredElementCollector(_doc, _planta.Id).OfClass(typeof(FilledRegion)).Cast<FilledRegion>());
        Assert.Equal(mascara.Id, regiao.GetTypeId());
        var contorno = Assert.Single(regiao.GetBoundaries());
        // The two-triangle square gives one closed loop of four edges; the shared diagonal does
        // not appear in it.
        Assert.Equal(4, contorno.Count());
        Assert.False(contorno.IsOpen());
    }

    [Fact]
    public void Laje_fechada_da_contorno_so_pela_face_de_cima()
    {
        _doc.AddElement(new FilledRegionType { Name = "Região de Máscara" });
        var laje = Forma(_doc, "IfcSlab", BuiltInCategory.OST_Floors);
        // Swaps in a closed 10-foot slab from z 0 to 1. Its top and bottom project onto the same
        // square.
        laje.Geometry = Laje(10, 0, 1);
        var alvos = new List<AlvoMesh> { new(laje.Id) };

        // One mask and four outline curves, not eight, show that only the upward face is traced.
        Assert.Equal(1, MascaraMeshService.CriarMascaras(_doc, _planta, alvos).criadas);
        Assert.Equal(4, TriangulacaoMeshService.OcultarTriangulacaoVisual(_doc, _planta, alvos, new Color(0, 0, 0)).Contornos);
    }

    [Fact]
    public void Vinculo_inteiro_usa_o_plano_de_corte_da_vista()
    {
        _doc.AddElement(new FilledRegionType { Name = "Região de Máscara" });
        var vinculado = new Document { Title = "Arquitetura" };
        var bancada = Forma(vinculado, "IfcFurniture", BuiltInCategory.OST_GenericModel);
        // 0.6 to 0.9 m high: near the 1.2 m cut plane, far below the 2.3 m top of the view range.
        bancada.Geometry = Laje(10, 2, 3);
        bancada.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 2), Max = new XYZ(10, 10, 3) };
        // The target is the whole link instance, not the shape inside the linked document.
        var alvos = new List<AlvoMesh> { new(_doc.AddElement(new RevitLinkInstance(vinculado) { Name = "Arquitetura.ifc" }).Id) };

        Assert.Equal(1, MascaraMeshService.CriarMascaras(_doc, _planta, alvos).criadas);
        Assert.Equal(4, TriangulacaoMeshService.OcultarTriangulacaoVisual(_doc, _planta, alvos, new Color(0, 0, 0)).Contornos);
        var contorno = new FilteredElementCollector(_doc, _planta.Id).OfClass(typeof(DetailCurve)).Cast<DetailCurve>().First();
        // Curves sit at the cut height: 1.2 m / 0.3048 ≈ 3.937 feet, checked to six decimals, not
        // at the shape's own 2 to 3 feet.
        Assert.Equal(1.2 / 0.3048, contorno.GeometryCurve.GetEndPoint(0).Z, 6);
    }

    [Fact]
    public void DouglasPeucker_mantem_cantos_e_tira_pontos_alinhados()
    {
        // A closed square of side 2, with extra collinear points at (1,0) and (2,1). The first and
        // last points coincide.
        var pontos = new List<XYZ>
        {
            new(0, 0, 0), new(1, 0, 0), new(2, 0, 0), new(2, 1, 0), new(2, 2, 0), new(0, 2, 0), new(0, 0, 0),
        };

        // The extra points lie on their chords, at distance 0, so a 0.16 tolerance drops them
        // while every corner stays.
        var simples = ContornoSimplificador.DouglasPeucker(pontos, 0.16);

        // Both ends are kept, so the closing point appears twice.
        Assert.Equal(new[] { "0,0", "2,0", "2,2", "0,2", "0,0" }, simples.Select(p => $"{p.X},{p.Y}"));
    }
}

/// <summary>
/// Forma uses this to look for an existing type among all of a document's elements, through an
/// unfiltered collector.
/// </summary>
internal static class DocumentoDeTeste
{
    public static IEnumerable<Element> Elementos(this Document doc) => new FilteredElementCollector(doc);
}
