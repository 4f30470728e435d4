/*
 * Row model for a sheet list. IsSelected and NomeArquivo raise PropertyChanged so a bound view
 * refreshes; RevitId, Number and Name raise nothing. Both notifying setters fire even when the new
 * value equals the old one.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace Vellaren.Models;

public class SheetItem : INotifyPropertyChanged
{
    private bool   _isSelected;
    private string _nomeArquivo = "";

    public bool      IsSelected   { get => _isSelected;  set { _isSelected   = value; Notify(nameof(IsSelected));   } }
    public string    NomeArquivo  { get => _nomeArquivo; set { _nomeArquivo  = value; Notify(nameof(NomeArquivo));  } }
    public ElementId RevitId      { get; set; } = ElementId.InvalidElementId;
    public string    Number       { get; set; } = "";
    public string    Name         { get; set; } = "";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
