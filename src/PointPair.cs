namespace City.Common.Bms
{
    /// <summary>
    /// A control point of a user-defined coordinate system: Pt1 is longitude/latitude, Pt2 the
    /// map x/y of the same place.
    /// </summary>
    public class PointPair
    {
        public PointD Pt1;
        public PointD Pt2;

        public PointPair(PointD Pt1, PointD Pt2)
        {
            this.Pt1 = Pt1;
            this.Pt2 = Pt2;
        }
    }
}
