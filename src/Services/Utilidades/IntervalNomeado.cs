/*
 * Two plain data holders: one describes a named workbook range by sheet and inclusive row and
 * column bounds, and the other carries an import's outcome with its cell count, error text and
 * Revit view.
 */
using Autodesk.Revit.DB;

namespace Vellaren.Services.Utilidades
{
    // Intervalo nomeado do workbook.
    public class IntervalNomeado
    {
        public string Nome     { get; set; } = "";
        public string Planilha { get; set; } = "";
        public int LinhaIni { get; set; }
        public int LinhaFim { get; set; }
        public int ColIni   { get; set; }
        public int ColFim   { get; set; }
        /// <summary>
        /// Bounds are inclusive, so rows 3 to 7 give 5, and equal bounds give 1.
        /// </summary>
        public int Linhas   => LinhaFim - LinhaIni + 1;
        public int Colunas  => ColFim  - ColIni  + 1;
        public string Resumo => $"{Planilha}  ·  {Linhas} linhas × {Colunas} colunas";
    }

    // Resultado de uma importação.
    public class ResultadoImportacao
    {
        public bool        Sucesso   { get; set; }
        public int         Celulas   { get; set; }
        public string      Erro      { get; set; }
        public ElementId   ViewId    { get; set; }
        public string      NomeVista { get; set; } = "";
    }
}
