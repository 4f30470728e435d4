using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Vellaren.Services.Materiais;

namespace Vellaren.Commands.Materiais;

/// <summary>
/// Runs the material window's requests inside Revit, where the model may be changed. The window
/// sets the action and its fields, then raises the external event; each action runs in its own
/// transaction on the active document and reports back through the callbacks.
/// </summary>
public class MateriaisEventHandler : IExternalEventHandler
{
    public enum Acao
    {
        Selecionar,
        Isolar,
        RestaurarVista,
        AplicarNaSeleção,
        Renomear,
        AlterarCor,
        AlterarTransparencia,
        Duplicar,
        Excluir,
        PurgarNaoUtilizados,
        IsolarECapturar,
    }

    public Acao AcaoAtual { get; set; }
    public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
    public List<ElementId> IdsParaPurgar { get; set; } = new();
    public string NovoNome { get; set; } = "";
    public byte R { get; set; }
    public byte G { get; set; }
    public byte B { get; set; }
    /// <summary>0 (opaque) to 100.</summary>
    public int Transparencia { get; set; }

    /// <summary>Success and a message; for Selecionar and Isolar the count as text, or "nenhum".</summary>
    public Action<bool, string> OnConcluido { get; set; } = (_, _) => { };
    /// <summary>The path of the captured image.</summary>
    public Action<string> OnImagemPronta { get; set; } = _ => { };
    /// <summary>The new material's id and the ids of every material after the copy.</summary>
    public Action<ElementId, List<ElementId>> OnDuplicado { get; set; } = (_, _) => { };

    public string GetName() => "Vellaren — Materiais";

    public void Execute(UIApplication app)
    {
        var uidoc = app.ActiveUIDocument;
        var doc = uidoc.Document;
        try
        {
            switch (AcaoAtual)
            {
                case Acao.Selecionar:
                {
                    var ids = IdsQueUsam(doc);
                    if (ids.Count > 0) uidoc.Selection.SetElementIds(ids);
                    OnConcluido(true, ids.Count > 0 ? ids.Count.ToString() : "nenhum");
                    break;
                }
                case Acao.Isolar:
                {
                    var ids = IdsQueUsam(doc);
                    if (ids.Count > 0)
                        EmTransacao(doc, "Isolar material", () => uidoc.ActiveView.IsolateElementsTemporary(ids));
                    OnConcluido(true, ids.Count > 0 ? ids.Count.ToString() : "nenhum");
                    break;
                }
                case Acao.RestaurarVista:
                    EmTransacao(doc, "Restaurar vista", () => uidoc.ActiveView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate));
                    OnConcluido(true, "");
                    break;

                case Acao.AplicarNaSeleção:
                {
                    int aplicados = 0;
                    var selecao = uidoc.Selection.GetElementIds();
                    EmTransacao(doc, "Aplicar material", () =>
                    {
                        foreach (var id in selecao)
                        {
                            var p = doc.GetElement(id)?.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                            if (p is { IsReadOnly: false } && p.Set(MaterialId)) aplicados++;
                        }
                    });
                    OnConcluido(aplicados > 0, selecao.Count == 0
                        ? "Nenhum elemento selecionado no Revit."
                        : $"Material aplicado a {aplicados} de {selecao.Count} elemento(s).");
                    break;
                }
                case Acao.Renomear:
                    EmTransacao(doc, "Renomear material", () => Material(doc).Name = NovoNome);
                    OnConcluido(true, "");
                    break;

                case Acao.AlterarCor:
                    EmTransacao(doc, "Alterar cor do material", () => Material(doc).Color = new Color(R, G, B));
                    OnConcluido(true, "");
                    break;

                case Acao.AlterarTransparencia:
                    EmTransacao(doc, "Alterar transparência do material", () => Material(doc).Transparency = Transparencia);
                    OnConcluido(true, "");
                    break;

                case Acao.Duplicar:
                {
                    Material? novo = null;
                    EmTransacao(doc, "Duplicar material", () => novo = Material(doc).Duplicate(NovoNome));
                    OnDuplicado(novo!.Id, new FilteredElementCollector(doc).OfClass(typeof(Material)).Select(m => m.Id).ToList());
                    break;
                }
                case Acao.Excluir:
                    EmTransacao(doc, "Excluir material", () => doc.Delete(MaterialId));
                    OnConcluido(true, "");
                    break;

                case Acao.PurgarNaoUtilizados:
                {
                    int excluidos = 0;
                    EmTransacao(doc, "Purgar materiais", () =>
                    {
                        foreach (var id in IdsParaPurgar)
                        {
                            try { doc.Delete(id); excluidos++; } catch { }
                        }
                    });
                    OnConcluido(true, $"{excluidos} material(is) sem uso excluído(s).");
                    break;
                }
                case Acao.IsolarECapturar:
                    OnImagemPronta(Capturar(doc));
                    break;
            }
        }
        catch (Exception ex)
        {
            OnConcluido(false, ex.Message);
        }
    }

    private Material Material(Document doc)
        => doc.GetElement(MaterialId) as Material ?? throw new InvalidOperationException("Material não encontrado no projeto.");

    private List<ElementId> IdsQueUsam(Document doc)
        => MateriaisService.ElementosQueUsam(doc, MaterialId).Select(e => e.Id).ToList();

    /// <summary>Isolates the material's elements in a 3D view, exports it as an image, then restores it.</summary>
    private string Capturar(Document doc)
    {
        var vista = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate)
            ?? throw new InvalidOperationException("Nenhuma vista 3D encontrada no projeto.");
        var ids = IdsQueUsam(doc);
        if (ids.Count == 0) throw new InvalidOperationException("Nenhum elemento usa este material.");

        string prefixo = Path.Combine(Path.GetTempPath(), $"vellaren_material_{Guid.NewGuid():N}");
        EmTransacao(doc, "Capturar material", () =>
        {
            vista.IsolateElementsTemporary(ids);
            var opcoes = new ImageExportOptions
            {
                FilePath = prefixo,
                ExportRange = ExportRange.SetOfViews,
                HLRandWFViewsFileType = ImageFileType.BMP,
                PixelSize = 1024,
            };
            opcoes.SetViewsAndSheets(new List<ElementId> { vista.Id });
            doc.ExportImage(opcoes);
            vista.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
        });

        // Revit may add the view's name to the file name, so the file is found by its prefix.
        return Directory.GetFiles(Path.GetDirectoryName(prefixo)!, Path.GetFileName(prefixo) + "*").FirstOrDefault()
            ?? throw new InvalidOperationException("A imagem não foi gerada.");
    }

    /// <summary>Commits when the change ran; a failure leaves the transaction to roll back.</summary>
    private static void EmTransacao(Document doc, string nome, Action alteracao)
    {
        using var t = new Transaction(doc, nome);
        t.Start();
        alteracao();
        t.Commit();
    }
}
