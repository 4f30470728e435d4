using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Vellaren.Services.Esquadrias;

namespace Vellaren.Commands.Esquadrias;

/// <summary>
/// Runs the opening window's requests inside Revit: writing the codes (and the schedules) or
/// showing one instance. The window sets the fields, then raises the external event.
/// </summary>
public class EsquadriasEventHandler : IExternalEventHandler
{
    public enum Acao
    {
        Aplicar,
        Zoom,
    }

    public Acao AcaoAtual { get; set; }
    public List<TipoEsquadria> Tipos { get; set; } = new();
    public bool CriarSchedule { get; set; }
    public string NomeBase { get; set; } = "ARQ";
    public ElementId IdParaZoom { get; set; } = ElementId.InvalidElementId;
    /// <summary>Success and a summary; a summary with errors contains "Erro". May be null.</summary>
    public Action<bool, string>? OnConcluido { get; set; }

    public string GetName() => "Vellaren — Quadro de Aberturas";

    public void Execute(UIApplication app)
    {
        var uidoc = app.ActiveUIDocument;
        try
        {
            if (AcaoAtual == Acao.Zoom)
            {
                uidoc.Selection.SetElementIds(new List<ElementId> { IdParaZoom });
                uidoc.ShowElements(IdParaZoom);
                OnConcluido?.Invoke(true, "");
                return;
            }

            var doc = uidoc.Document;
            var servico = new EsquadriasService();
            var (aplicados, pulados, erros) = servico.AplicarCodigos(doc, Tipos);
            var resumo = $"{aplicados} código(s) aplicado(s), {pulados} pulado(s).";

            if (CriarSchedule)
            {
                var quadros = servico.CriarSchedules(doc, NomeBase);
                resumo += $"\n{quadros.Count} quadro(s) criado(s): {string.Join(", ", quadros.Select(q => q.Name))}.";
            }

            if (erros.Count > 0)
                resumo += $"\n\nErros ({erros.Count}):\n" + string.Join("\n", erros);
            OnConcluido?.Invoke(erros.Count == 0, resumo);
        }
        catch (Exception ex)
        {
            OnConcluido?.Invoke(false, "Erro: " + ex.Message);
        }
    }
}
