/*
 * Merges a list of single-sheet DXF files into one DXF. Each source is loaded and measured, then
 * its model-space content is shifted along X so the sheets sit side by side, and each sheet gets
 * its own paper-space layout whose viewports are shifted by the same amount. Consolidar runs three
 * passes (load, offsets, merge) over lists that stay index-aligned with the input; a sheet that
 * fails one pass is recorded as an error and skipped later. Layers, styles and blocks are merged
 * by name, so the first source to bring a name decides its definition. The output is saved once,
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using netDxf;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Objects;
using netDxf.Tables;

namespace Vellaren.Services.Export
{
    /// <summary>
    /// Consolida múltiplos arquivos DXF individuais em um único DXF com um layout
    /// por prancha. O conteúdo de cada prancha é deslocado horizontalmente no
    /// Model Space, ficando lado a lado, e cada layout aponta para a sua prancha.
    /// </summary>
    public class DxfConsolidatorService
    {
        /// <summary>
        /// Margem mínima extra entre pranchas consecutivas (em mm).
        /// Garante que nunca fiquem grudadas, mesmo se a prancha for muito estreita.
        /// </summary>
        private const double MargemMinimaEntrePranchas = 100000; // 100 metros em mm

        /// <summary>
        /// Consolida a lista de arquivos DXF em <paramref name="caminhoSaida"/>.
        /// </summary>
        public List<string> Consolidar(
            IList<EntradaPrancha> pranchas,
            string caminhoSaida,
            Action<int, int, string>? onProgresso = null)
        {
            // Per-sheet failures go into this list, which is returned instead of thrown, so one
            // bad sheet never stops the others. The output file is written even when some sheets
            // fail.
            var erros = new List<string>();
            // These two lists stay aligned with pranchas by index. Each loop iteration adds
            // exactly one entry to both, with null and BBox.Empty standing for a sheet that could
            // not be read, so later loops can use the same i.
            var documentosFonte = new List<DxfDocument?>();
            var bboxes = new List<BBox>();

            // ---- Carrega todos os DXF e calcula os bounding boxes ----
            for (int i = 0; i < pranchas.Count; i++)
            {
                var prancha = pranchas[i];
                // Progress is 1-based: the first sheet of three reports (1, 3, …).
                onProgresso?.Invoke(i + 1, pranchas.Count, $"Lendo: {prancha.NomeLayout}");

                if (!File.Exists(prancha.CaminhoDxf))
                {
                    erros.Add($"Arquivo não encontrado: {prancha.CaminhoDxf}");
                    documentosFonte.Add(null);
                    bboxes.Add(BBox.Empty);
                    continue;
                }

                try
                {
                    // The source document is kept in memory until the merge pass, because its
                    // entities are cloned from it there.
                    var doc = DxfDocument.Load(prancha.CaminhoDxf);
                    var bbox = CalcularBoundingBox(doc);
                    documentosFonte.Add(doc);
                    bboxes.Add(bbox);
                }
                catch (Exception ex)
                {
                    erros.Add($"Erro ao ler {prancha.NomeLayout}: {ex.Message}");
                    documentosFonte.Add(null);
                    bboxes.Add(BBox.Empty);
                }
            }

            // ---- Calcula o offset horizontal de cada prancha ----
            var offsetsX = new double[pranchas.Count];
            BBox bboxTotal = BBox.Empty;
            double cursorX = 0;

            for (int i = 0; i < pranchas.Count; i++)
            {
                if (!bboxes[i].IsValid)
                {
                    // A sheet with no measurable geometry, whether unread or with an empty model
                    // space, takes the current cursor as its offset and does not advance it, so it
                    // uses no horizontal room.
                    offsetsX[i] = cursorX;
                    continue;
                }

                // Subtracting MinX moves the sheet's left edge onto the cursor. For example, a box
                // from X 500 to 1500 with the cursor at 0 gets offset -500, so it lands at
                // 0..1000.
                offsetsX[i] = cursorX - bboxes[i].MinX;

                // The gap after a sheet is 20% of its width but never below the fixed minimum.
                // Continuing the example, a width of 1000 gives max(100000, 200) = 100000, so the
                // cursor moves to 101000. A 600000-wide sheet would get a gap of 120000 instead.
                double margem = Math.Max(MargemMinimaEntrePranchas, bboxes[i].Width * 0.20);
                cursorX += bboxes[i].Width + margem;

                // The shifted corners of each valid sheet are added to a union box, which is used
                // later to centre the model-space view on everything merged.
                bboxTotal.Expand(bboxes[i].MinX + offsetsX[i], bboxes[i].MinY);
                bboxTotal.Expand(bboxes[i].MaxX + offsetsX[i], bboxes[i].MaxY);
            }

            // ---- Documento de saída ----
            var docSaida = new DxfDocument(netDxf.Header.DxfVersion.AutoCad2013);

            // Remove os layouts padrão criados automaticamente, exceto o "Model"
            var layoutsPadrao = docSaida.Layouts.Where(l => l.Name != "Model").ToList();
            // Every layout except "Model" is removed, so the output ends up with only the layouts
            // created per sheet.
            foreach (var l in layoutsPadrao)
                docSaida.Layouts.Remove(l);

            // ---- Processa cada prancha ----
            for (int i = 0; i < pranchas.Count; i++)
            {
                var docFonte = documentosFonte[i];
                // The load error for this sheet is already recorded; it gets no model-space
                // content and no layout.
                if (docFonte == null) continue;

                var prancha = pranchas[i];
                onProgresso?.Invoke(i + 1, pranchas.Count, $"Mesclando: {prancha.NomeLayout}");

                try
                {
                    // Resources are copied before entities, so the layers, styles and blocks the
                    // cloned entities refer to are already in the output. Relative image paths are
                    // resolved against the folder of this sheet's source file.
                    CopiarRecursos(docFonte, docSaida, Path.GetDirectoryName(Path.GetFullPath(prancha.CaminhoDxf)));
                    // The same offset is used for the content and for the layout's viewports, so
                    // each layout still frames its own sheet after the shift.
                    CopiarModelSpace(docFonte, docSaida, offsetsX[i]);
                    CriarLayout(docFonte, docSaida, prancha.NomeLayout, offsetsX[i], bboxes[i]);
                }
                catch (Exception ex)
                {
                    // A failure here can leave a sheet partly merged, for example with resources
                    // copied but no layout.
                    erros.Add($"Erro ao consolidar {prancha.NomeLayout}: {ex.Message}");
                }
            }

            // ---- Centraliza o Model Space ----
            if (bboxTotal.IsValid)
            {
                // The initial model-space view centres on the union of all shifted sheets.
                docSaida.Viewport.ViewCenter = new Vector2(bboxTotal.CenterX, bboxTotal.CenterY);
                // The view is made 5% taller than the union, and at least 1.05 units tall, so a
                // flat drawing still gets a visible window.
                docSaida.Viewport.ViewHeight = Math.Max(bboxTotal.Height, 1) * 1.05;
            }

            // Saving happens outside any try, so a write failure propagates to the caller instead
            // of being added to the returned list.
            docSaida.Save(caminhoSaida);
            return erros;
        }

        // ===================================================================
        // BOUNDING BOX
        // ===================================================================

        private static BBox CalcularBoundingBox(DxfDocument doc)
        {
            // This box starts invalid and stays invalid if the model space is missing or holds no
            // entity type that ExpandBBox measures.
            var bb = BBox.Empty;

            // Only model-space entities are measured; paper-space content has no effect on the
            // offsets.
            var modelSpace = doc.Blocks[Block.ModelSpace.Name];
            if (modelSpace == null) return bb;

            foreach (var entity in modelSpace.Entities)
                ExpandBBox(ref bb, entity);

            return bb;
        }

        /// <summary>
        /// Grows the box by a few characteristic points per entity type rather than exact extents.
        /// Types not listed here leave the box unchanged.
        /// </summary>
        private static void ExpandBBox(ref BBox bb, EntityObject entity)
        {
            switch (entity)
            {
                case Line line:
                    bb.Expand(line.StartPoint.X, line.StartPoint.Y);
                    bb.Expand(line.EndPoint.X, line.EndPoint.Y);
                    break;

                case Arc arc:
                    // The whole circle's square is used, so the box holds the arc whatever its
                    // start and end angles.
                    bb.Expand(arc.Center.X - arc.Radius, arc.Center.Y - arc.Radius);
                    bb.Expand(arc.Center.X + arc.Radius, arc.Center.Y + arc.Radius);
                    break;

                case Circle circle:
                    bb.Expand(circle.Center.X - circle.Radius, circle.Center.Y - circle.Radius);
                    bb.Expand(circle.Center.X + circle.Radius, circle.Center.Y + circle.Radius);
                    break;

                case Polyline2D pl2d:
                    // Only vertex positions are used; bulged segments between vertices are not
                    // measured.
                    foreach (var v in pl2d.Vertexes)
                        bb.Expand(v.Position.X, v.Position.Y);
                    break;

                case Spline spline:
                    // A spline lies inside the convex hull of its control points, so their box
                    // encloses the curve.
                    foreach (var p in spline.ControlPoints)
                        bb.Expand(p.X, p.Y);
                    break;

                case Ellipse ellipse:
                    // The major axis length is used as the half-extent in every direction, giving
                    // a square that holds the ellipse at any rotation, though it can be larger
                    // than the ellipse.
                    bb.Expand(ellipse.Center.X - ellipse.MajorAxis, ellipse.Center.Y - ellipse.MajorAxis);
                    bb.Expand(ellipse.Center.X + ellipse.MajorAxis, ellipse.Center.Y + ellipse.MajorAxis);
                    break;

                case Insert insert:
                    // Only the insertion point counts; the block's own geometry is not measured.
                    // Texts below are handled the same way.
                    bb.Expand(insert.Position.X, insert.Position.Y);
                    break;

                case MText mtext:
                    bb.Expand(mtext.Position.X, mtext.Position.Y);
                    break;

                case Text text:
                    bb.Expand(text.Position.X, text.Position.Y);
                    break;

                case Hatch hatch:
                    foreach (var path in hatch.BoundaryPaths)
                    {
                        foreach (var edge in path.Edges)
                        {
                            // Hatch edge types not listed here, such as ellipse or spline edges,
                            // are not measured.
                            switch (edge)
                            {
                                case HatchBoundaryPath.Line l:
                                    bb.Expand(l.Start.X, l.Start.Y);
                                    bb.Expand(l.End.X, l.End.Y);
                                    break;
                                case HatchBoundaryPath.Polyline pl:
                                    foreach (var v in pl.Vertexes)
                                        bb.Expand(v.X, v.Y);
                                    break;
                                case HatchBoundaryPath.Arc a:
                                    bb.Expand(a.Center.X - a.Radius, a.Center.Y - a.Radius);
                                    bb.Expand(a.Center.X + a.Radius, a.Center.Y + a.Radius);
                                    break;
                            }
                        }
                    }
                    break;
            }
        }

        // ===================================================================
        // CÓPIA DE RECURSOS (layers, linetypes, blocos, estilos)
        // ===================================================================

        private static void CopiarRecursos(DxfDocument fonte, DxfDocument saida, string? pastaFonte)
        {
            // Each table is merged by name: an entry already in the output is kept, and a later
            // source's entry with the same name is skipped.
            foreach (var layer in fonte.Layers)
                if (!saida.Layers.Contains(layer.Name))
                    saida.Layers.Add((Layer)layer.Clone());

            foreach (var ltype in fonte.Linetypes)
                if (!saida.Linetypes.Contains(ltype.Name))
                    saida.Linetypes.Add((Linetype)ltype.Clone());

            foreach (var style in fonte.TextStyles)
                if (!saida.TextStyles.Contains(style.Name))
                    saida.TextStyles.Add((TextStyle)style.Clone());

            foreach (var ds in fonte.DimensionStyles)
                if (!saida.DimensionStyles.Contains(ds.Name))
                    saida.DimensionStyles.Add((DimensionStyle)ds.Clone());

            foreach (var block in fonte.Blocks)
            {
                // Names starting with "*" are, in DXF, the model and paper space blocks and
                // anonymous blocks. Model and paper content is handled by CopiarModelSpace and
                // CriarLayout.
                if (block.Name.StartsWith("*")) continue;
                if (saida.Blocks.Contains(block.Name)) continue;
                saida.Blocks.Add(ClonarBloco(block));
            }

            foreach (var imgDef in fonte.ImageDefinitions)
            {
                if (!saida.ImageDefinitions.Contains(imgDef.Name))
                {
                    string filePath = imgDef.File;
                    // A relative image path is resolved against the source DXF's folder, because
                    // the merged file is written elsewhere and would no longer find the image
                    // relative to itself.
                    if (!Path.IsPathRooted(filePath) && pastaFonte != null)
                        filePath = Path.GetFullPath(Path.Combine(pastaFonte, filePath));

                    // A new definition is built instead of cloned, so it can carry the resolved
                    // absolute path.
                    var novoImgDef = new ImageDefinition(
                        imgDef.Name, filePath,
                        imgDef.Width, imgDef.HorizontalResolution,
                        imgDef.Height, imgDef.VerticalResolution,
                        imgDef.ResolutionUnits);

                    saida.ImageDefinitions.Add(novoImgDef);
                }
            }
        }

        /// <summary>
        /// Rebuilds a block under the same name with clones of its entities. Entities that fail to
        /// clone are left out.
        /// </summary>
        private static Block ClonarBloco(Block original)
        {
            var novoBloco = new Block(original.Name)
            {
                Origin = original.Origin,
                Description = original.Description
            };

            foreach (var entity in original.Entities)
            {
                // Block contents are never shifted. Inserts of the block in model space are what
                // move, so block geometry stays relative to its own origin.
                var clonada = ClonarEntidade(entity, offsetX: 0);
                if (clonada != null) novoBloco.Entities.Add(clonada);
            }

            return novoBloco;
        }

        // ===================================================================
        // CÓPIA DO MODEL SPACE (com deslocamento horizontal)
        // ===================================================================

        private static void CopiarModelSpace(DxfDocument fonte, DxfDocument saida, double offsetX)
        {
            // Both documents are looked up by the model-space block's name. Entities are cloned
            // and appended in source order.
            var fonteModel = fonte.Blocks[Block.ModelSpace.Name];
            var saidaModel = saida.Blocks[Block.ModelSpace.Name];

            if (fonteModel == null) return;

            foreach (var entity in fonteModel.Entities)
            {
                // A null result means the clone or shift failed; that entity is skipped silently,
                // with no entry in the error list.
                var clonada = ClonarEntidade(entity, offsetX);
                if (clonada != null) saidaModel.Entities.Add(clonada);
            }
        }

        // ===================================================================
        // CRIAÇÃO DOS LAYOUTS (paper spaces com viewport apontando)
        // ===================================================================

        private static void CriarLayout(DxfDocument fonte, DxfDocument saida, string nomeLayout, double offsetX, BBox bb)
        {
            // Only the first non-Model layout of the source is used; any further layouts in a
            // source file are ignored.
            var layoutFonte = fonte.Layouts.FirstOrDefault(l => l.Name != "Model");

            // The layout is added before checking the source, so a sheet whose file has no
            // paper-space layout still gets an empty layout with its name.
            var layoutSaida = new Layout(SanitizarNomeLayout(nomeLayout));
            saida.Layouts.Add(layoutSaida);

            if (layoutFonte == null) return;

            layoutSaida.PlotSettings = ClonarPlotSettings(layoutFonte.PlotSettings);

            foreach (var entity in layoutFonte.AssociatedBlock.Entities)
            {
                try
                {
                    if (entity is Viewport vpOriginal)
                    {
                        // Viewports are rebuilt rather than cloned so the view centre can be moved
                        // by the sheet's offset. Paper-space position and size stay as in the
                        // source; only the model-space point being looked at moves.
                        var novaViewport = new Viewport
                        {
                            Center       = vpOriginal.Center,
                            Width        = vpOriginal.Width,
                            Height       = vpOriginal.Height,
                            ViewCenter   = new Vector2(
                                vpOriginal.ViewCenter.X + offsetX,
                                vpOriginal.ViewCenter.Y),
                            ViewHeight   = vpOriginal.ViewHeight,
                            TwistAngle   = vpOriginal.TwistAngle,
                            SnapAngle    = vpOriginal.SnapAngle,
                            Status       = vpOriginal.Status,
                            Layer        = vpOriginal.Layer,
                            Color        = vpOriginal.Color,
                            Linetype     = vpOriginal.Linetype,
                        };
                        layoutSaida.AssociatedBlock.Entities.Add(novaViewport);
                    }
                    else
                    {
                        // Other paper-space entities, such as title block lines and text, are
                        // cloned without a shift, because paper space is separate per layout.
                        var clonada = (EntityObject)entity.Clone();
                        layoutSaida.AssociatedBlock.Entities.Add(clonada);
                    }
                }
                catch { }
            }
        }

        // ===================================================================
        // HELPERS DE CLONE E TRANSFORMAÇÃO
        // ===================================================================

        private static EntityObject? ClonarEntidade(EntityObject entity, double offsetX)
        {
            // Clones the entity and, for a non-zero offset, moves it along X only, using an
            // identity matrix with a translation vector. A zero offset skips the transform.
            try
            {
                var clonada = (EntityObject)entity.Clone();
                if (offsetX != 0)
                    clonada.TransformBy(Matrix3.Identity, new Vector3(offsetX, 0, 0));
                return clonada;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the listed plot properties into a new object instead of sharing the source's
        /// instance with the output.
        /// </summary>
        private static PlotSettings ClonarPlotSettings(PlotSettings original)
        {
            return new PlotSettings
            {
                PaperSizeName        = original.PaperSizeName,
                PlotterName          = original.PlotterName,
                PaperMargin          = original.PaperMargin,
                PaperSize            = original.PaperSize,
                PaperUnits           = original.PaperUnits,
                PaperRotation        = original.PaperRotation,
                PlotType             = original.PlotType,
                ScaleToFit           = original.ScaleToFit,
                PrintScaleNumerator  = original.PrintScaleNumerator,
                PrintScaleDenominator = original.PrintScaleDenominator,
                Flags                = original.Flags,
                CurrentStyleSheet    = original.CurrentStyleSheet,
            };
        }

        /// <summary>
        /// Removes the listed characters, trims, and keeps at most 31 characters. For example,
        /// "A-101 - Planta: Térreo" becomes "A-101 - Planta Térreo".
        /// </summary>
        private static string SanitizarNomeLayout(string nome)
        {
            foreach (char c in new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' })
                nome = nome.Replace(c.ToString(), "");
            nome = nome.Trim();
            return nome.Length > 31 ? nome[..31] : nome;
        }

        // ===================================================================
        // MODELOS
        // ===================================================================

        public class EntradaPrancha
        {
            /// <summary>
            /// Consolidar checks that this path exists before loading. NomeLayout is used in
            /// progress and error messages and, after sanitizing, as the layout name.
            /// </summary>
            public string CaminhoDxf { get; set; } = "";
            public string NomeLayout { get; set; } = "";
        }

        /// <summary>
        /// Bounding box 2D simples.
        /// </summary>
        private struct BBox
        {
            /// <summary>
            /// Plain mutable fields, so Expand called on a variable or a ref parameter updates it
            /// in place.
            /// </summary>
            public double MinX;
            public double MinY;
            public double MaxX;
            public double MaxY;

            public double Width => MaxX - MinX;
            public double Height => MaxY - MinY;
            public double CenterX => (MinX + MaxX) / 2;
            public double CenterY => (MinY + MaxY) / 2;
            /// <summary>
            /// Empty() starts with Min above Max, so IsValid stays false until a point is added. A
            /// single point or a flat line is valid, with zero width or height.
            /// </summary>
            public bool IsValid => MinX <= MaxX && MinY <= MaxY;

            /// <summary>
            /// Min starts at the largest double and Max at the most negative one, so the first
            /// Expand sets all four edges to that point.
            /// </summary>
            public static BBox Empty => new BBox { MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue };

            /// <summary>
            /// Widens the box just enough to include the point; a point already inside changes
            /// nothing.
            /// </summary>
            public void Expand(double x, double y)
            {
                if (x < MinX) MinX = x;
                if (y < MinY) MinY = y;
                if (x > MaxX) MaxX = x;
                if (y > MaxY) MaxY = y;
            }
        }
    }
}
