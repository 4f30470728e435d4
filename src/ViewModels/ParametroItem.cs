namespace Vellaren.ViewModels
{
    /// <summary>
    /// One parameter offered for filling: Nome is shown, NomeInterno is looked up on each element.
    /// </summary>
    public class ParametroItem
    {
        public string Nome { get; set; } = "";
        public string NomeInterno { get; set; } = "";
    }
}
