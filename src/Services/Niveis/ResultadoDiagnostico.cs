/*
 * Holds the result of a diagnosis for a Revit Level: two values with their delta, and a list of
 * items that each carry a count and a risk. The totals are derived from that list.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Vellaren.Services.Niveis
{
    public class ItemDiagnostico
    {
        public string      Categoria { get; set; } = "";
        public string      Descricao { get; set; } = "";
        public int         Quantidade { get; set; }
        public RiscoNivel  Risco     { get; set; }
        public string      Detalhe   { get; set; } = "";
    }

    public class ResultadoDiagnostico
    {
        public Level?              Nivel         { get; set; }
        public double              CotaAtualM    { get; set; }
        public double              CotaNovaM     { get; set; }
        public double              DeltaM        { get; set; }
        public List<ItemDiagnostico> Itens       { get; set; } = new();
        /// <summary>
        /// Sums Quantidade rather than counting items, so one Alto item with Quantidade 3 adds 3.
        /// It is recomputed from Itens on every read.
        /// </summary>
        public int  TotalAlto  => Itens.Where(i => i.Risco == RiscoNivel.Alto).Sum(i => i.Quantidade);
        public int  TotalMedio => Itens.Where(i => i.Risco == RiscoNivel.Medio).Sum(i => i.Quantidade);
        public int  TotalBaixo => Itens.Where(i => i.Risco == RiscoNivel.Baixo).Sum(i => i.Quantidade);
    }
}
