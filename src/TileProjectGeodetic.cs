namespace City.Common.Bms
{
    /// <summary>
    /// Reprojects a tile from the tile service's coordinates into WGS84 longitude/latitude.
    /// </summary>
    public static class TileProjectGeodetic
    {
        /// <summary>
        /// Sets XMin..YMax to the longitude/latitude bounds of the tile wxMin..wyMax.
        /// </summary>
        public static void CalcRect(TileMeta tileMeta, ref TileProjectInfo tpi)
        {
            TileProject.CalcBounds(tpi, tileMeta.ToWgs);
        }

        /// <summary>
        /// Resamples Original into Project over the longitude/latitude bounds of the tile.
        /// </summary>
        public static void Excute(TileMeta tileMeta, ref TileProjectInfo tpi)
        {
            CalcRect(tileMeta, ref tpi);
            tpi.Project = TileProject.Resample(tpi, tileMeta.FromWgs);
        }
    }
}
