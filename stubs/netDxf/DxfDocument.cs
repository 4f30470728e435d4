// Replacement for the netDxf library, not the library itself: the document, and the ASCII DXF
// reader and writer (header, tables, blocks, entities, layouts with plot settings, image
// definitions). What it writes it reads back with the same content.
using System.Globalization;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Objects;
using netDxf.Tables;

namespace netDxf
{
    public class DxfDocument
    {
        public DxfDocument(DxfVersion version = DxfVersion.AutoCad2013)
        {
            Version = version;
            Layers.Add(new Layer("0"));
            Linetypes.Add(Linetype.ByLayer);
            Linetypes.Add(Linetype.ByBlock);
            Linetypes.Add(Linetype.Continuous);
            TextStyles.Add(new TextStyle("Standard"));
            DimensionStyles.Add(new DimensionStyle("Standard"));
            var model = new Layout("Model");
            Blocks.Add(model.AssociatedBlock);
            Layouts.Add(model);
            Layouts.Add(new Layout("Layout1"));
        }

        public DxfVersion Version { get; set; }
        /// <summary>The file name, without folder or extension, the document was loaded from or last saved to.</summary>
        public string? Name { get; set; }

        public TableObjects<Layer> Layers { get; } = new();
        public TableObjects<Linetype> Linetypes { get; } = new();
        public TableObjects<TextStyle> TextStyles { get; } = new();
        public TableObjects<DimensionStyle> DimensionStyles { get; } = new();
        /// <summary>Model space and the named blocks; paper-space blocks belong to their layouts.</summary>
        public TableObjects<Block> Blocks { get; } = new();
        public TableObjects<Layout> Layouts { get; } = new();
        public TableObjects<ImageDefinition> ImageDefinitions { get; } = new();
        public VPort Viewport { get; } = new();

        public static DxfDocument Load(string file)
        {
            var doc = LeitorDxf.Ler(File.ReadAllLines(file));
            doc.Name = Path.GetFileNameWithoutExtension(file);
            return doc;
        }

        public void Save(string file)
        {
            using (var w = new DxfEscritor(file)) EscritorDxf.Escrever(this, w);
            Name = Path.GetFileNameWithoutExtension(file);
        }

        private static readonly Dictionary<DxfVersion, string> CodigosVersao = new()
        {
            [DxfVersion.AutoCad2000] = "AC1015", [DxfVersion.AutoCad2004] = "AC1018",
            [DxfVersion.AutoCad2007] = "AC1021", [DxfVersion.AutoCad2010] = "AC1024",
            [DxfVersion.AutoCad2013] = "AC1027", [DxfVersion.AutoCad2018] = "AC1032",
        };

        internal string CodigoVersao => CodigosVersao[Version];

        internal static DxfVersion VersaoDoCodigo(string codigo)
            => CodigosVersao.FirstOrDefault(p => p.Value == codigo, new(DxfVersion.AutoCad2013, "")).Key;
    }

    /// <summary>The group codes and values of one DXF object, in file order.</summary>
    internal sealed class GruposDxf
    {
        public GruposDxf(List<(int Codigo, string Valor)> todos) => Todos = todos;

        public List<(int Codigo, string Valor)> Todos { get; }

        public static double Num(string valor) => double.Parse(valor, NumberStyles.Float, CultureInfo.InvariantCulture);

        private string? Primeiro(int codigo) { foreach (var (c, v) in Todos) if (c == codigo) return v; return null; }

        public string Texto(int codigo, string padrao = "") => Primeiro(codigo) ?? padrao;
        public double Real(int codigo, double padrao = 0) => Primeiro(codigo) is string v ? Num(v) : padrao;
        public int Inteiro(int codigo, int padrao = 0) => Primeiro(codigo) is string v ? (int)Num(v) : padrao;
        public Vector3 Ponto(int codigo) => new(Real(codigo), Real(codigo + 10), Real(codigo + 20));

        /// <summary>Every point of a repeated code, its Y and Z taken from the groups that follow.</summary>
        public List<Vector3> Pontos(int codigo)
        {
            var pontos = new List<Vector3>();
            foreach (var (c, v) in Todos)
            {
                if (c == codigo) pontos.Add(new Vector3(Num(v), 0, 0));
                else if (c == codigo + 10 && pontos.Count > 0) pontos[^1] = new Vector3(pontos[^1].X, Num(v), pontos[^1].Z);
                else if (c == codigo + 20 && pontos.Count > 0) pontos[^1] = new Vector3(pontos[^1].X, pontos[^1].Y, Num(v));
            }
            return pontos;
        }
    }

    internal sealed class DxfEscritor : IDisposable
    {
        private readonly StreamWriter _w;
        private int _proximoHandle = 0x20;

        public DxfEscritor(string file) => _w = new StreamWriter(file);

        public string NovoHandle() => (_proximoHandle++).ToString("X");
        public int HandleSeguinte => _proximoHandle;

        public void Par(int codigo, string valor) { _w.WriteLine(codigo.ToString().PadLeft(3)); _w.WriteLine(valor); }
        public void Par(int codigo, double valor) => Par(codigo, valor.ToString("R", CultureInfo.InvariantCulture));
        public void Par(int codigo, int valor) => Par(codigo, valor.ToString(CultureInfo.InvariantCulture));
        public void Ponto(int codigo, Vector3 p) { Par(codigo, p.X); Par(codigo + 10, p.Y); Par(codigo + 20, p.Z); }

        public void Dispose() => _w.Dispose();
    }

    internal static class EscritorDxf
    {
        public static void Escrever(DxfDocument doc, DxfEscritor w)
        {
            var paineis = doc.Layouts.Where(l => l.IsPaperSpace).ToList();
            for (int i = 0; i < paineis.Count; i++)
                paineis[i].AssociatedBlock.Name = i == 0 ? "*Paper_Space" : $"*Paper_Space{i - 1}";
            var model = doc.Blocks[Block.ModelSpace.Name] ?? doc.Blocks.Add(Block.ModelSpace);
            var blocos = doc.Blocks.Concat(paineis.Select(l => l.AssociatedBlock)).ToList();
            foreach (var e in blocos.SelectMany(b => b.Entities)) GarantirTabelas(doc, e);
            var registros = blocos.ToDictionary(b => b, _ => w.NovoHandle());

            // Only $ACADVER is written here, and the reader takes back only that variable. netDxf
            // writes and reads many more header variables, such as $HANDSEED and the insertion
            // units, so any other header setting is lost on a save and load here.
            w.Par(0, "SECTION"); w.Par(2, "HEADER");
            w.Par(9, "$ACADVER"); w.Par(1, doc.CodigoVersao);
            w.Par(0, "ENDSEC");

            w.Par(0, "SECTION"); w.Par(2, "TABLES");
            Tabela(w, "VPORT", new[] { doc.Viewport }, (_, v) =>
            {
                w.Par(2, "*Active"); w.Par(70, 0);
                w.Par(12, v.ViewCenter.X); w.Par(22, v.ViewCenter.Y); w.Par(40, v.ViewHeight);
            });
            Tabela(w, "LTYPE", doc.Linetypes, (_, l) =>
            {
                w.Par(2, l.Name); w.Par(70, 0); w.Par(3, l.Description); w.Par(72, 65);
                w.Par(73, l.Segments.Count); w.Par(40, l.Segments.Sum(Math.Abs));
                foreach (var s in l.Segments) { w.Par(49, s); w.Par(74, 0); }
            });
            // Layer flags are always written as 0, and no lineweight, plot or transparency value
            // is kept, so a frozen or locked layer comes back as an ordinary one. netDxf writes
            // and reads those layer states.
            Tabela(w, "LAYER", doc.Layers, (_, l) => { w.Par(2, l.Name); w.Par(70, 0); w.Par(62, l.Color.Index); w.Par(6, l.Linetype.Name); });
            // Every text style is written with height 0, width factor 1 and only its font file,
            // and only the font file is read back. netDxf keeps the style's height, width factor,
            // oblique angle and its other settings.
            Tabela(w, "STYLE", doc.TextStyles, (_, s) => { w.Par(2, s.Name); w.Par(70, 0); w.Par(40, 0.0); w.Par(41, 1.0); w.Par(3, s.FontFile); });
            Tabela(w, "DIMSTYLE", doc.DimensionStyles, (_, d) => { w.Par(2, d.Name); w.Par(70, 0); });
            Tabela(w, "BLOCK_RECORD", blocos, (h, b) => { w.Par(2, b.Name); }, b => registros[b]);
            w.Par(0, "ENDSEC");

            w.Par(0, "SECTION"); w.Par(2, "BLOCKS");
            foreach (var b in blocos)
            {
                w.Par(0, "BLOCK"); w.Par(5, w.NovoHandle()); w.Par(330, registros[b]); w.Par(8, "0");
                w.Par(2, b.Name); w.Par(70, 0); w.Ponto(10, b.Origin); w.Par(3, b.Name); w.Par(4, b.Description);
                if (b != model) foreach (var e in b.Entities) Entidade(w, e, registros[b]);
                w.Par(0, "ENDBLK"); w.Par(5, w.NovoHandle()); w.Par(330, registros[b]); w.Par(8, "0");
            }
            w.Par(0, "ENDSEC");

            w.Par(0, "SECTION"); w.Par(2, "ENTITIES");
            foreach (var e in model.Entities) Entidade(w, e, registros[model]);
            w.Par(0, "ENDSEC");

            w.Par(0, "SECTION"); w.Par(2, "OBJECTS");
            var imagens = doc.ImageDefinitions.ToDictionary(i => i, _ => w.NovoHandle());
            w.Par(0, "DICTIONARY"); w.Par(5, w.NovoHandle()); w.Par(100, "AcDbDictionary");
            foreach (var (img, h) in imagens) { w.Par(3, img.Name); w.Par(350, h); }
            foreach (var (img, h) in imagens)
            {
                w.Par(0, "IMAGEDEF"); w.Par(5, h); w.Par(100, "AcDbRasterImageDef"); w.Par(90, 0);
                w.Par(1, img.File); w.Par(10, (double)img.Width); w.Par(20, (double)img.Height);
                w.Par(11, 1 / img.HorizontalResolution); w.Par(21, 1 / img.VerticalResolution);
                w.Par(280, 1); w.Par(281, (int)img.ResolutionUnits);
            }
            int ordem = 0;
            foreach (var layout in doc.Layouts)
            {
                var p = layout.PlotSettings;
                w.Par(0, "LAYOUT"); w.Par(5, w.NovoHandle()); w.Par(100, "AcDbPlotSettings");
                w.Par(1, ""); w.Par(2, p.PlotterName); w.Par(4, p.PaperSizeName); w.Par(6, "");
                w.Par(40, p.PaperMargin.Left); w.Par(41, p.PaperMargin.Bottom); w.Par(42, p.PaperMargin.Right); w.Par(43, p.PaperMargin.Top);
                w.Par(44, p.PaperSize.X); w.Par(45, p.PaperSize.Y);
                w.Par(142, p.PrintScaleNumerator); w.Par(143, p.PrintScaleDenominator);
                w.Par(70, (int)p.Flags); w.Par(72, (int)p.PaperUnits); w.Par(73, (int)p.PaperRotation); w.Par(74, (int)p.PlotType);
                w.Par(7, p.CurrentStyleSheet); w.Par(75, p.ScaleToFit ? 0 : 16);
                w.Par(100, "AcDbLayout"); w.Par(1, layout.Name); w.Par(70, 1); w.Par(71, ordem++);
                w.Par(330, registros[layout.IsPaperSpace ? layout.AssociatedBlock : model]);
            }
            w.Par(0, "ENDSEC");
            w.Par(0, "EOF");
        }

        private static void Tabela<T>(DxfEscritor w, string nome, IEnumerable<T> itens, Action<string, T> corpo, Func<T, string>? handle = null)
        {
            w.Par(0, "TABLE"); w.Par(2, nome); w.Par(5, w.NovoHandle());
            foreach (var item in itens)
            {
                string h = handle?.Invoke(item) ?? w.NovoHandle();
                w.Par(0, nome); w.Par(nome == "DIMSTYLE" ? 105 : 5, h);
                corpo(h, item);
            }
            w.Par(0, "ENDTAB");
        }

        private static void Entidade(DxfEscritor w, EntityObject e, string dono)
        {
            // For each entity only layer, ACI colour and line type are written. netDxf also writes
            // lineweight, transparency, line type scale, visibility, true colour and extended
            // data, and none of these survive here.
            w.Par(0, e.TipoDxf); w.Par(5, w.NovoHandle()); w.Par(330, dono); w.Par(100, "AcDbEntity");
            w.Par(8, e.Layer.Name);
            if (e.Color.Index != 256) w.Par(62, e.Color.Index);
            if (!string.Equals(e.Linetype.Name, "ByLayer", StringComparison.OrdinalIgnoreCase)) w.Par(6, e.Linetype.Name);
            e.Escrever(w);
        }

        /// <summary>Layers and line types that entities name are written to the tables too.</summary>
        private static void GarantirTabelas(DxfDocument doc, EntityObject e)
        {
            if (!doc.Layers.Contains(e.Layer.Name)) doc.Layers.Add(e.Layer);
            if (!doc.Linetypes.Contains(e.Linetype.Name)) doc.Linetypes.Add(e.Linetype);
            if (!doc.Linetypes.Contains(e.Layer.Linetype.Name)) doc.Linetypes.Add(e.Layer.Linetype);
        }
    }

    internal static class LeitorDxf
    {
        /// <summary>
        /// Only these entity types are read. Any other, such as POINT, SOLID, 3DFACE, POLYLINE,
        /// DIMENSION or LEADER, gets null from Entidade and is dropped without error, whereas
        /// netDxf reads those into entities.
        /// </summary>
        private static readonly Dictionary<string, Func<EntityObject>> Tipos = new()
        {
            ["LINE"] = () => new Line(), ["CIRCLE"] = () => new Circle(), ["ARC"] = () => new Arc(),
            ["ELLIPSE"] = () => new Ellipse(), ["LWPOLYLINE"] = () => new Polyline2D(), ["SPLINE"] = () => new Spline(),
            ["INSERT"] = () => new Insert(new Block("")), ["TEXT"] = () => new Text(), ["MTEXT"] = () => new MText(),
            ["HATCH"] = () => new Hatch(), ["VIEWPORT"] = () => new Viewport(),
        };

        public static DxfDocument Ler(string[] linhas)
        {
            var pares = new List<(int, string)>();
            // Every line pair is taken as ASCII text with an integer code. A binary DXF, which
            // netDxf can load, fails here with a FormatException from int.Parse on its first line.
            for (int i = 0; i + 1 < linhas.Length; i += 2)
                pares.Add((int.Parse(linhas[i].Trim(), CultureInfo.InvariantCulture), linhas[i + 1].Trim()));
            if (!pares.Contains((0, "SECTION"))) throw new InvalidDataException("The file is not a DXF drawing.");

            // Objects are split at each code 0: its value is the object's type, the groups follow.
            var objetos = new List<(string Tipo, GruposDxf Grupos)>();
            foreach (var (codigo, valor) in pares)
            {
                if (codigo == 0) objetos.Add((valor, new GruposDxf(new())));
                else if (objetos.Count > 0) objetos[^1].Grupos.Todos.Add((codigo, valor));
            }

            var doc = new DxfDocument();
            foreach (var l in doc.Layouts.ToList()) doc.Layouts.Remove(l);
            var model = doc.Blocks[Block.ModelSpace.Name]!;
            var blocosPorNome = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase) { [model.Name] = model };
            var registros = new Dictionary<string, string>();
            var nomesImagens = new Dictionary<string, string>();
            var layouts = new List<GruposDxf>();
            var inserts = new List<Insert>();
            string secao = "";
            Block? blocoAtual = null;

            foreach (var (tipo, g) in objetos)
            {
                if (tipo == "SECTION")
                {
                    // Header variables carry no code 0, so they come with the section's own groups.
                    secao = g.Texto(2);
                    int v = g.Todos.IndexOf((9, "$ACADVER"));
                    if (v >= 0 && v + 1 < g.Todos.Count) doc.Version = DxfDocument.VersaoDoCodigo(g.Todos[v + 1].Valor);
                    continue;
                }
                if (tipo == "ENDSEC") { secao = ""; continue; }

                if (secao == "TABLES")
                {
                    string nome = g.Texto(2);
                    switch (tipo)
                    {
                        case "VPORT" when nome.Equals("*Active", StringComparison.OrdinalIgnoreCase):
                            doc.Viewport.ViewCenter = new Vector2(g.Real(12), g.Real(22));
                            doc.Viewport.ViewHeight = g.Real(40, 1);
                            break;
                        case "LTYPE":
                            var lt = doc.Linetypes[nome] ?? doc.Linetypes.Add(new Linetype(nome));
                            lt.Description = g.Texto(3);
                            lt.Segments = g.Todos.Where(p => p.Codigo == 49).Select(p => GruposDxf.Num(p.Valor)).ToList();
                            break;
                        case "LAYER":
                            var layer = doc.Layers[nome] ?? doc.Layers.Add(new Layer(nome));
                            layer.Color = new AciColor((short)g.Inteiro(62, 7));
                            layer.Linetype = doc.Linetypes[g.Texto(6, "Continuous")] ?? Linetype.Continuous;
                            break;
                        case "STYLE":
                            (doc.TextStyles[nome] ?? doc.TextStyles.Add(new TextStyle(nome))).FontFile = g.Texto(3);
                            break;
                        case "DIMSTYLE":
                            if (!doc.DimensionStyles.Contains(nome)) doc.DimensionStyles.Add(new DimensionStyle(nome));
                            break;
                        case "BLOCK_RECORD":
                            registros[g.Texto(5)] = nome;
                            break;
                    }
                }
                else if (secao == "BLOCKS")
                {
                    if (tipo == "BLOCK")
                    {
                        string nome = g.Texto(2);
                        blocoAtual = blocosPorNome.TryGetValue(nome, out var b) ? b : new Block(nome);
                        blocoAtual.Origin = g.Ponto(10);
                        blocoAtual.Description = g.Texto(4);
                        blocosPorNome[nome] = blocoAtual;
                        if (!nome.StartsWith("*")) doc.Blocks.Add(blocoAtual);
                    }
                    else if (tipo == "ENDBLK") blocoAtual = null;
                    else if (blocoAtual is not null && Entidade(doc, tipo, g, inserts) is EntityObject e) blocoAtual.Entities.Add(e);
                }
                else if (secao == "ENTITIES")
                {
                    if (Entidade(doc, tipo, g, inserts) is not EntityObject e) continue;
                    if (g.Inteiro(67) == 1)
                    {
                        if (!blocosPorNome.TryGetValue("*Paper_Space", out var papel)) blocosPorNome["*Paper_Space"] = papel = new Block("*Paper_Space");
                        papel.Entities.Add(e);
                    }
                    else model.Entities.Add(e);
                }
                else if (secao == "OBJECTS")
                {
                    switch (tipo)
                    {
                        case "DICTIONARY":
                            for (int i = 0; i + 1 < g.Todos.Count; i++)
                                if (g.Todos[i].Codigo == 3 && g.Todos[i + 1].Codigo is 350 or 360)
                                    nomesImagens[g.Todos[i + 1].Valor] = g.Todos[i].Valor;
                            break;
                        case "IMAGEDEF":
                            string h = g.Texto(5);
                            string arquivo = g.Texto(1);
                            doc.ImageDefinitions.Add(new ImageDefinition(
                                nomesImagens.TryGetValue(h, out var n) ? n : Path.GetFileNameWithoutExtension(arquivo), arquivo,
                                (int)g.Real(10), 1 / g.Real(11, 1), (int)g.Real(20), 1 / g.Real(21, 1),
                                (ImageResolutionUnits)g.Inteiro(281)));
                            break;
                        case "LAYOUT":
                            layouts.Add(g);
                            break;
                    }
                }
            }

            foreach (var g in layouts)
            {
                // Groups after "100 AcDbLayout" are the layout's own; those before, its plot settings.
                int corte = g.Todos.IndexOf((100, "AcDbLayout"));
                var plot = new GruposDxf(corte < 0 ? g.Todos : g.Todos.Take(corte).ToList());
                var proprio = new GruposDxf(corte < 0 ? new() : g.Todos.Skip(corte).ToList());
                var layout = new Layout(proprio.Texto(1, "Layout"))
                {
                    PlotSettings = new PlotSettings
                    {
                        PlotterName = plot.Texto(2), PaperSizeName = plot.Texto(4),
                        PaperMargin = new PaperMargin(plot.Real(40), plot.Real(41), plot.Real(42), plot.Real(43)),
                        PaperSize = new Vector2(plot.Real(44), plot.Real(45)),
                        PrintScaleNumerator = plot.Real(142, 1), PrintScaleDenominator = plot.Real(143, 1),
                        Flags = (PlotFlags)plot.Inteiro(70), PaperUnits = (PlotPaperUnits)plot.Inteiro(72),
                        PaperRotation = (PlotRotation)plot.Inteiro(73), PlotType = (PlotType)plot.Inteiro(74),
                        CurrentStyleSheet = plot.Texto(7), ScaleToFit = plot.Inteiro(75, 16) == 0,
                    },
                };
                if (layout.IsPaperSpace && registros.TryGetValue(proprio.Texto(330), out var nomeBloco)
                    && blocosPorNome.TryGetValue(nomeBloco, out var bloco))
                    layout.AssociatedBlock = bloco;
                else if (!layout.IsPaperSpace)
                    layout.AssociatedBlock = model;
                doc.Layouts.Add(layout);
            }
            if (!doc.Layouts.Contains("Model")) doc.Layouts.Add(new Layout("Model") { AssociatedBlock = model });

            foreach (var insert in inserts)
                if (blocosPorNome.TryGetValue(insert.Block.Name, out var b)) insert.Block = b;
            return doc;
        }

        private static EntityObject? Entidade(DxfDocument doc, string tipo, GruposDxf g, List<Insert> inserts)
        {
            if (!Tipos.TryGetValue(tipo, out var criar)) return null;
            var e = criar();
            string camada = g.Texto(8, "0");
            e.Layer = doc.Layers[camada] ?? doc.Layers.Add(new Layer(camada));
            // Group 420 true colour is never read, so an entity keeps only its ACI index, while
            // netDxf's AciColor can also carry an RGB colour.
            e.Color = new AciColor((short)g.Inteiro(62, 256));
            string tipoLinha = g.Texto(6, "ByLayer");
            e.Linetype = doc.Linetypes[tipoLinha] ?? new Linetype(tipoLinha);
            e.Ler(g);
            if (e is Insert i) inserts.Add(i);
            return e;
        }
    }
}
