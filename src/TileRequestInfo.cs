/*
 * Holds one tile request's key (type, level, row, column and scale) with its status and result, in
 * TileBytes for MemoryStore or TilePath for FileStore, as TileRequester sets them.
 */
using System;

using System.Drawing;
using System.Windows.Forms;

namespace City.Common.Bms
{
    /// <summary>
    /// 瓦片请求
    /// </summary>
    public class TileRequestInfo
    {
        public TileType TileType = TileType.AnyMap;
        public Int32 Level = 0;
        public Int32 Row = 0;
        public Int32 Col = 0;

        public double Scale = 1d;
        public TileRequestState TileStatus = TileRequestState.NotReady;

        public TileStoreType StoreType = TileStoreType.MemoryStore;
        public byte[] TileBytes = null;
        public string TilePath = null;
        public Image TileImage = null;
    }
}
