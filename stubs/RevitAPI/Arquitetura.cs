// Stand-in for Revit's API (levels and rooms), not Revit itself.
namespace Autodesk.Revit.DB
{
    public partial class Level : Element
    {
    }

    public class SpatialElement : Element
    {
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public Level? Level => Document?.GetElement(LevelId) as Level;
        /// <summary>Square feet; zero for a room that is not placed or not enclosed.</summary>
        public double Area { get; set; }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>A room; its name and number are the ROOM_NAME and ROOM_NUMBER parameters.</summary>
    public class Room : SpatialElement
    {
    }
}
