using System.Drawing;

namespace City.Common.Bms
{
    /// <summary>
    /// A tile being drawn: its image once ready and the map bounds it is drawn into.
    /// </summary>
    public class TileDrawingInfo
    {
        public Image Image;
        public TileDrawingState State = TileDrawingState.Requesting;
        public int Level;
        public int Row;
        public int Col;
        public double XMin;
        public double XMax;
        public double YMin;
        public double YMax;
    }
}
