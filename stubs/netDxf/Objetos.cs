// Replacement for the netDxf library, not the library itself: blocks, layouts with their plot
// settings, and image definitions.
using netDxf.Entities;

namespace netDxf.Blocks
{
    public class Block : DxfObjectComNome
    {
        public Block(string name) : base(name) { }

        /// <summary>The model-space block's name; every document has one.</summary>
        public static Block ModelSpace => new("*Model_Space");

        public Vector3 Origin { get; set; }
        public string Description { get; set; } = "";
        public List<EntityObject> Entities { get; } = new();
    }
}

namespace netDxf.Objects
{
    using netDxf.Blocks;

    public enum PlotPaperUnits { Inches = 0, Milimeters = 1, Pixels = 2 }

    public enum PlotRotation { NoRotation = 0, Degrees90 = 1, Degrees180 = 2, Degrees270 = 3 }

    public enum PlotType { LastScreenDisplay = 0, Drawing = 1, Extents = 2, Limits = 3, View = 4, Window = 5, Layout = 6 }

    [Flags]
    public enum PlotFlags
    {
        PlotViewportBorders = 1,
        ShowPlotStyles = 2,
        PlotCentered = 4,
        PlotHiddenLines = 8,
        UseStandardScale = 16,
        PlotPlotStyles = 32,
        DrawViewportsFirst = 512,
        PrintLineweights = 1024,
        UpdatePaper = 2048,
    }

    public struct PaperMargin
    {
        public PaperMargin(double left, double bottom, double right, double top) { Left = left; Bottom = bottom; Right = right; Top = top; }

        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Right { get; set; }
        public double Top { get; set; }
    }

    public class PlotSettings
    {
        public string PaperSizeName { get; set; } = "ISO_A4_(210.00_x_297.00_MM)";
        public string PlotterName { get; set; } = "none_device";
        public PaperMargin PaperMargin { get; set; } = new(7.5, 20, 7.5, 20);
        /// <summary>Width and height of the paper.</summary>
        public Vector2 PaperSize { get; set; } = new(210, 297);
        public PlotPaperUnits PaperUnits { get; set; } = PlotPaperUnits.Milimeters;
        public PlotRotation PaperRotation { get; set; } = PlotRotation.Degrees90;
        public PlotType PlotType { get; set; } = PlotType.Layout;
        public bool ScaleToFit { get; set; }
        public double PrintScaleNumerator { get; set; } = 1;
        public double PrintScaleDenominator { get; set; } = 1;
        public PlotFlags Flags { get; set; } = PlotFlags.DrawViewportsFirst | PlotFlags.PrintLineweights | PlotFlags.PlotPlotStyles | PlotFlags.UseStandardScale;
        public string CurrentStyleSheet { get; set; } = "";
    }

    /// <summary>A layout tab; paper-space layouts draw what their block holds.</summary>
    public class Layout : DxfObjectComNome
    {
        /// <summary>
        /// Every paper-space layout here gets a block named *Paper_Space. In netDxf and the DXF
        /// format, only one paper layout's block has that name, and the others carry a number after
        /// it.
        /// </summary>
        public Layout(string name) : base(name)
            => AssociatedBlock = new Block(name == "Model" ? Block.ModelSpace.Name : "*Paper_Space");

        public PlotSettings PlotSettings { get; set; } = new();
        public Block AssociatedBlock { get; internal set; }
        public bool IsPaperSpace => Name != "Model";
    }

    public enum ImageResolutionUnits { NoUnits = 0, Centimeters = 2, Inches = 5 }

    /// <summary>A raster file that image entities show; resolutions are pixels per unit.</summary>
    public class ImageDefinition : DxfObjectComNome
    {
        public ImageDefinition(string name, string file, int width, double horizontalResolution,
            int height, double verticalResolution, ImageResolutionUnits units) : base(name)
        {
            File = file;
            Width = width;
            Height = height;
            HorizontalResolution = horizontalResolution;
            VerticalResolution = verticalResolution;
            ResolutionUnits = units;
        }

        public string File { get; }
        public int Width { get; }
        public int Height { get; }
        public double HorizontalResolution { get; }
        public double VerticalResolution { get; }
        public ImageResolutionUnits ResolutionUnits { get; }
    }
}
