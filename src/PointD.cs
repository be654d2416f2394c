namespace City.Common.Bms
{
    /// <summary>
    /// A point with double coordinates.
    /// </summary>
    public struct PointD
    {
        public double X;
        public double Y;

        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// A rectangle given by its top-left corner and its size; Y grows upward, so the bottom is
    /// TopLeft.Y - Height.
    /// </summary>
    public struct RectangleD
    {
        public PointD TopLeft;
        public double Width;
        public double Height;
    }
}
