/*
 * Wraps one material record as a bindable row, copying its values once at construction. Name,
 * colour and transparency are editable and raise change notifications. The other display members
 * (brush, RGB bytes, usage label and colours) are computed from the copied fields on every read.
 */
using System.Windows;
using System.Windows.Media;
using Vellaren.Services;
using Vellaren.Services.Materiais;

namespace Vellaren.Views.Materiais;

public class MaterialRow : System.ComponentModel.INotifyPropertyChanged
{
    private string  _nome;
    private Color _cor;
    private double  _transparencia;

    public MaterialRow(InfoMaterial m)
    {
        Id              = m.Id;
        _nome           = m.Nome;
        Classe          = m.Classe;
        _cor            = m.Cor;
        _transparencia  = m.Transparencia;
        UsoCount        = m.UsoCount;
    }

    public Autodesk.Revit.DB.ElementId Id { get; }
    public string Classe { get; }
    public int    UsoCount { get; }

    public string Nome
    {
        get => _nome;
        set { _nome = value; Notify(nameof(Nome)); }
    }

    public Color Cor
    {
        get => _cor;
        // CorBrush is derived from _cor and has no setter, so it is announced here too; otherwise
        // bound brushes keep showing the old colour.
        set { _cor = value; Notify(nameof(Cor)); Notify(nameof(CorBrush)); }
    }

    public double Transparencia
    {
        get => _transparencia;
        set { _transparencia = value; Notify(nameof(Transparencia)); }
    }

    public SolidColorBrush CorBrush => new(_cor);
    public byte CorR => _cor.R;
    public byte CorG => _cor.G;
    public byte CorB => _cor.B;

    public string UsoLabel => UsoCount != 0 ? $"{UsoCount}" : "0";

    /// <summary>
    /// Any nonzero count, including a negative one, gets a fill at 15% opacity; only zero gets the
    /// opaque fill.
    /// </summary>
    public Brush UsoBackground =>
        UsoCount != 0
            ? new SolidColorBrush(Color.FromRgb(0x14, 0xB8, 0xA6)) { Opacity = 0.15 }
            : new SolidColorBrush(Color.FromRgb(0x1E, 0x29, 0x3B));

    public Brush UsoForeground =>
        UsoCount != 0
            ? new SolidColorBrush(Color.FromRgb(0x14, 0xB8, 0xA6))
            : new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69));

    #region INotifyPropertyChanged

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Does nothing when no handler is attached.
    /// </summary>
    private void Notify(string p) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));

    #endregion
}
