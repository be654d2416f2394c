/*
 * Draws a map tile layer onto the host display and converts points between the layer's map
 * coordinates and longitude/latitude. A draw call picks a rendering path by device type, chooses
 * one tile level from the display scale, turns the visible map area into tile columns and rows,
 * and passes them to a TileRequester. The requester's callbacks project each arriving tile into
 * the configured coordinate system and mark it in a shared list. The drawing thread polls that
 * list under a lock, painting and disposing ready tiles until every tile has settled, the user
 * breaks, or responses stop for too long. The configuration held in _config sets the coordinate
 * type, offsets, restricted bounds, timeout and tile scale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using GISRENDERLib;
using Region = System.Drawing.Region;
using Image = System.Drawing.Image;

namespace City.Common.Bms
{
	/// <summary>
	/// TileLayer 代表地图图层，提供地图绘制、坐标转换控制功能。
	/// </summary>
	public class TileLayer
	{
        /// <summary>
        /// 地图图层名称，请设置为反应图层内容的名称
        /// </summary>
	    public string LayerName;

        /// <summary>
        /// 受限范围
        /// </summary>
        public Envelope MapBound;

        public bool ZoomScaleChanged;

	    /// <summary>
        /// 构造一个地图图层对象
        /// </summary>
        /// <param name="layerUrl"></param>
		public TileLayer(string layerUrl)
		{
		    // The Url setter must run first: it fixes _tileType, which CreateMeta needs, and may
		    // set _configScheme from a fourth comma field. ReloadConfig then needs both _tileMeta
		    // and _configScheme, so these steps cannot be reordered. An unrecognized URL throws
		    // ArgumentException and the object is never constructed.
		    Url = layerUrl;

            // Construction starts in Original coordinates; UpdateConfig, reached through
            // ReloadConfig, replaces this when the configuration enables a projection.
            _coordType = CoordType.Original;
			_tileMeta = TileMeta.CreateMeta(_tileType);
            ReloadConfig();
		}

	    /// <summary>
        /// 控制地图绘制
        /// </summary>
        /// <param name="pDisplay">绘制设备</param>
		public void Draw(IDisplay pDisplay)
		{
            // A Draw call that arrives while another is in progress returns at once without
            // drawing. _isDrawing is cleared in the finally block, so a draw that throws does not
            // block later ones.
            if (_isDrawing)
                return;
            _isDrawing = true;
            // Per-draw flags are reset here so that settings from an earlier bitmap or
            // CIV_TILE_DRAWING draw do not carry over: projection runs in parallel again, cache
            // writes are on, and the cancel result starts false.
            _lastDrawCanceled = false;
            _limitCpuCore = false;

            _noWriteCache = false;
            // When a configuration scheme is named, projected tiles are never read from the disk
            // cache during this draw and are reprojected from the original tile each time; cache
            // writes still follow _noWriteCache.
            _noReadCache = !string.IsNullOrEmpty(_configScheme);

		    // The field must be set before any drawing path runs, because GetFitLodLevel,
		    // IsTimedOut, UpdateLastResponseTime and MiddleDrawing read it rather than a
		    // parameter.
		    _drawingDisplay = pDisplay;
			if (_drawingDisplay == null)
			{
				_isDrawing = false;
				return;
			}

            // User breaks stay off unless the window path below enables them, so printer, bitmap
            // and file output cannot be cut short by UserBreak.Check, and intermediate refreshes
            // happen only for window drawing.
            UserBreak.Enable(false);
            _allowMiddleDraw = false;
		    try
				{
                    // When the display carries the CIV_TILE_DRAWING property, it is treated as
                    // bitmap output at scale 1 for this draw, with projection serialized and cache
                    // writes off, whatever its DC type says.
                    object obj = ((IDisplayProperty)_drawingDisplay).get_PropertyValue("CIV_TILE_DRAWING");
                    if (obj != null)
                    {
                        _limitCpuCore = true;
                        _noWriteCache = true;
                        _tileScale = 1.0;
                        DrawBitmap(pDisplay);
                    }
                    else
                    {
                        DeviceType deviceType = DeviceType.WINDOW;
                        ((IDisplayDrv)_drawingDisplay).GetDCType(ref deviceType);
                        _log.WriteLog("请求使用 " + deviceType + " 绘制");
                        
                        // Window output is the only interactive case: it can be cancelled and
                        // shows partial progress. Bitmap output serializes projection and skips
                        // cache writes, while EPS and PS output go through the same raster-file
                        // path as IMAGE. Any other device type draws nothing, and the finally
                        // block still resets the state.
                        switch (deviceType)
                        {
                            case DeviceType.WINDOW:
                                UserBreak.Enable(true);
                                _allowMiddleDraw = true;
                                // LastDrawCanceled reports this flag, which is set when DrawRect
                                // stopped on a user break.
                                DrawWindow(pDisplay, out _lastDrawCanceled);
                                break;
                            case DeviceType.PRINTER:
                                DrawPrinter(pDisplay);
                                break;
                            case DeviceType.BITMAP:
                                _limitCpuCore = true;
                                _noWriteCache = true;
                                DrawBitmap(pDisplay);
                                break;
                            case DeviceType.EPS:
                                DrawEPS(pDisplay);
                                break;
                            case DeviceType.PS:
                                DrawPS(pDisplay);
                                break;
                            case DeviceType.IMAGE:
                                DrawRasterFile(pDisplay);
                                break;
                            default:
                                return;
                        }
                    }
				}
				catch (Exception ex)
				{
                    // Exceptions from every drawing path end here and are only logged, not passed
                    // on to the caller.
                    _log.WriteLog("绘制异常：" + ex.Message);
				}
				finally
				{
                    _drawingDisplay = null;
                    // Restores the configured tile scale after a CIV_TILE_DRAWING draw set it to
                    // 1. Resetting _drawingDisplay means it refers to a display only while a draw
                    // is in progress.
                    _tileScale = _config.HighResolution;
					_isDrawing = false;
				}
		}

        /// <summary>
        /// 坐标转换，将地图坐标转换为地理坐标（经纬度）。
        /// </summary>
        /// <param name="xy">地图坐标</param>
        /// <returns>坐标转换的结果</returns>
        public PointD XyToLb(PointD xy)
        {
            // Converts according to _coordType and is the inverse of LbToXy. For GeoCoord only the
            // offsets are added; for example, X = 116.2 with _xOffset = 0.3 gives 116.5. For the
            // projected types the raw point goes to _coordTrans. For Original the offsets are
            // added before TileMeta turns tile coordinates into WGS values.
            PointD result = xy;
            switch (_coordType)
            {
                case CoordType.GeoCoord:
                    result.X = result.X + _xOffset;
                    result.Y = result.Y + _yOffset;
                    break;
                case CoordType.GaussCoord:
                case CoordType.UserDefineCoord:
                case CoordType.Param74Coord:
                    _coordTrans.GaussToWgs(xy.X, xy.Y, out result.X, out result.Y);
                    break;
                case CoordType.Original:
                    _tileMeta.ToWgs(xy.X + _xOffset, xy.Y + _yOffset, out result.X, out result.Y);
                    break;
            }
            return result;
        }

	    /// <summary>
        /// 坐标转换，将地理坐标（经纬度）转换为地图坐标。
        /// </summary>
        /// <param name="lb">地理坐标</param>
        /// <returns>坐标转换的结果</returns>
		public PointD LbToXy(PointD lb)
		{
		    // For Original, WGS values become tile coordinates and then the offsets are
		    // subtracted. This mirrors XyToLb, so a round trip returns the starting point as far
		    // as ToWgs and FromWgs invert each other.
		    PointD result = lb;
            switch (_coordType)
            {
                case CoordType.GeoCoord:
                    result.X = result.X - _xOffset;
                    result.Y = result.Y - _yOffset;
		            break;
                case CoordType.GaussCoord:
                case CoordType.UserDefineCoord:
                case CoordType.Param74Coord:
                    _coordTrans.WgsToGauss(lb.X, lb.Y, out result.X, out result.Y);
                    break;
                case CoordType.Original:
                    _tileMeta.FromWgs(lb.X, lb.Y, out result.X, out result.Y);
                    result.X = result.X - _xOffset;
                    result.Y = result.Y - _yOffset;
                    break;
			}
            return result;
		}

        /// <summary>
        /// 图层 URL
        /// </summary>
        public string Url
        {
            get
            {
                // Joins four fields with commas: the stored URL, the tile type name, the layer
                // name and the scheme, with a null scheme printed as an empty field. Passing this
                // string back to the setter restores all four, provided the first field still
                // contains a recognized host, because the host check runs on the whole string
                // before it is split.
                return string.Format("{0},{1},{2},{3}", _deprecatedUrl, _tileType, LayerName, _configScheme);
            }
            set
            {
                // The host and query fragments are checked on the whole value first and set the
                // tile type and a default layer name. A recognized host with none of the listed
                // fragments leaves _tileType and LayerName as they were. Any other value throws
                // before anything is stored.
                string url = value;

                if (url.Contains("google.cn"))
                {
                    if (url.Contains("lyrs=s"))
                    {
                        _tileType = TileType.GoogleSatellite;
                        LayerName = "谷歌卫星影像";
                    }
                    else if (url.Contains("lyrs=m"))
                    {
                        _tileType = TileType.GoogleVector;
                        LayerName = "谷歌矢量地图";
                    }
                    else if (url.Contains("lyrs=h"))
                    {
                        _tileType = TileType.GoogleRoadName;
                        LayerName = "谷歌道路地名";
                    }
                }
                else if (url.Contains("map.bdimg.com"))
                {
                    if (url.Contains("type=sate"))
                    {
                        _tileType = TileType.BaiduSatellite;
                        LayerName = "百度卫星影像";
                    }
                    else if (url.Contains("styles=pl"))
                    {
                        _tileType = TileType.BaiduVector;
                        LayerName = "百度矢量地图";
                    }
                    else if (url.Contains("styles=sl"))
                    {
                        _tileType = TileType.BaiduRoadName;
                        LayerName = "百度道路地名";
                    }
                }
                else
                {
                    throw new ArgumentException("不识别的图层 URL: " + url);
                }

                _deprecatedUrl = url;

                // A value with at least four comma-separated fields is taken as the getter's
                // format, and its fields override the URL, tile type, layer name and scheme set
                // above. Enum.Parse ignores case here and throws ArgumentException for an unknown
                // type name, after _deprecatedUrl already holds the whole value. With three or
                // fewer fields the whole value stays as the URL and the scheme is left unchanged.
                string[] urlParts = url.Split(',');
                if (urlParts.Length > 3)
                {
                    _deprecatedUrl = urlParts[0];
                    _tileType = (TileType) Enum.Parse(typeof (TileType), urlParts[1], true);
                    LayerName = urlParts[2];
                    _configScheme = urlParts[3];
                }
            }
        }

        /// <summary>
        /// 上一次绘制是否被取消
        /// </summary>
        public bool LastDrawCanceled
        {
           get { return _lastDrawCanceled; }
        }

		/// <summary>
		/// 瓦片地图分辨率列表
		/// </summary>
		public double[] Resolutions
		{
			get { return _tileMeta.Resolutions; }
		}

		/// <summary>
		/// 瓦片图类型
		/// </summary>
        public TileType TileType
        {
            get { return _tileType; }
        }

	    /// <summary>
        /// 瓦片图元信息对象
        /// </summary>
	    public TileMeta TileMeta
	    {
	        get { return _tileMeta; }
	    }

        /// <summary>
        /// 坐标转换类型
        /// </summary>
        public CoordType CoordType
        {
            get { return _coordType; }
        }

        /// <summary>
        /// 配置信息
        /// </summary>
        public Config Config
        {
            get { return _config; }
        }

        /// <summary>
        /// 配置方案
        /// </summary>
        public string ConfigScheme
        {
            get { return _configScheme; }
            // Setting the scheme reloads nothing by itself. ReloadConfig and SaveConfig read it
            // when they run, and Draw checks it to decide whether cache reads are allowed.
            set { _configScheme = value; }
        }

	    /// <summary>
	    /// Fills MapBound from four space-separated numbers, read as XMin YMin XMax YMax in
	    /// longitude/latitude and expressed in the map coordinates of the current _coordType, which
	    /// is why UpdateConfig calls this only after building the transform. An empty string or "0"
	    /// uses the built-in box. Fewer than four fields throw IndexOutOfRangeException, and
	    /// non-numeric fields throw FormatException.
	    /// </summary>
	    private void CalcBound(string boundBox)
		{
            if (string.IsNullOrEmpty(boundBox) || boundBox == "0")
                boundBox = "73 3 136 54";

            Envelope mapBox = new Envelope();
            string[] nums = boundBox.Split(' ');

            mapBox.XMin = double.Parse(nums[0]);
            mapBox.YMin = double.Parse(nums[1]);
            mapBox.XMax = double.Parse(nums[2]);
            mapBox.YMax = double.Parse(nums[3]);

            switch (_coordType)
            {
                case CoordType.Original:
                    {
                        // Here (rb, lt) holds the (XMin, YMin) corner and (lb, rt) holds the
                        // (XMax, YMax) corner. Minimum and maximum are taken after conversion, so
                        // the result is a valid envelope whichever way FromWgs orients the axes.
                        // No offsets are applied because UpdateConfig leaves them zero whenever
                        // the type is Original.
                        double lt = mapBox.YMin;
                        double rt = mapBox.YMax;
                        double rb = mapBox.XMin;
                        double lb = mapBox.XMax;

                        double xlt, xrb;
                        double ylt, yrb;

                        _tileMeta.FromWgs(rb, lt, out xlt, out ylt);
                        _tileMeta.FromWgs(lb, rt, out xrb, out yrb);

                        // wgs84(lt, rb) --> tile(xlt, ylt)
                        // wgs84(rt, lb) --> tile(xrb, yrb)
                        
                        MapBound = new Envelope
                        {
                            XMin = Math.Min(xlt, xrb),
                            XMax = Math.Max(xlt, xrb),
                            YMin = Math.Min(ylt, yrb),
                            YMax = Math.Max(ylt, yrb)
                        };
                    }
                    break;
                case CoordType.GeoCoord:
                    // Geographic bounds are used exactly as configured, without the offsets.
                    MapBound = mapBox;
                    break;
                case CoordType.GaussCoord:
                case CoordType.UserDefineCoord:
                case CoordType.Param74Coord:
                    {
                        double lt = mapBox.YMin;
                        double rt = mapBox.YMax;
                        double rb = mapBox.XMin;
                        double lb = mapBox.XMax;

                        double x, y;
                        double xMin, xMax, yMin, yMax;

                        x = y = 0;
                        // The first converted corner seeds both the running minimum and the
                        // running maximum, and each later corner can only widen them.
                        _coordTrans.WgsToGauss(rb, lt, out x, out y);
                        xMin = xMax = x;
                        yMin = yMax = y;

                        // 四个角点变换后取外包矩形
                        _coordTrans.WgsToGauss(lb, rt, out x, out y);
                        xMin = xMin > x ? x : xMin;
                        xMax = xMax > x ? xMax : x;
                        yMin = yMin > y ? y : yMin;
                        yMax = yMax > y ? yMax : y;

                        _coordTrans.WgsToGauss(lb, lt, out x, out y);
                        xMin = xMin > x ? x : xMin;
                        xMax = xMax > x ? xMax : x;
                        yMin = yMin > y ? y : yMin;
                        yMax = yMax > y ? yMax : y;

                        _coordTrans.WgsToGauss(rb, rt, out x, out y);
                        xMin = xMin > x ? x : xMin;
                        xMax = xMax > x ? xMax : x;
                        yMin = yMin > y ? y : yMin;
                        yMax = yMax > y ? yMax : y;

                        MapBound = new Envelope
                        {
                            XMin = xMin,
                            XMax = xMax,
                            YMin = yMin,
                            YMax = yMax
                        };
                    }
                    break;
            }
		}

        /// <summary>
        /// Paints onto the window DC either just the invalidated areas or the whole device
        /// rectangle. Both branches flip Y, set a clip, convert device bounds to map bounds with
        /// DpToLp and hand them to DrawRect. canceled is true only when DrawRect stopped on a user
        /// break. A zero DC handle returns without drawing and without a cancel.
        /// </summary>
        private void DrawWindow(IDisplay pDisplay, out bool canceled)
        {
            canceled = false;
            IScreenDisplay display = (IScreenDisplay)pDisplay;
            if (display.hCurrentDC == 0)
                return;

            Envelope dispRect = new Envelope(), devRect = new Envelope(), clientRect = new Envelope();
            pDisplay.DisplayTransformation.GetDispRect(ref dispRect);
            pDisplay.DisplayTransformation.GetDeviceRect(ref devRect);
            pDisplay.DisplayTransformation.GetClientRect(ref clientRect);

            // A client rectangle under one pixel in both width and height counts as unset. It is
            // then replaced below by the Graphics visible bounds and written back to the
            // transformation, so the Y flip and clip use a real size.
            bool isClientZero = false;
            if (clientRect.YMax - clientRect.YMin < 1 && clientRect.XMax - clientRect.XMin < 1)
                isClientZero = true;

            bool perfectMatch;
            // The level is chosen once for the whole draw, so every tile requested here comes from
            // one level; this lets DrawRect detect duplicates by column and row alone.
            int level = GetFitLodLevel(pDisplay, out perfectMatch);
            
            Envelope invalidateRect, invalidateRect2;
            invalidateRect = new Envelope();
            invalidateRect2 = new Envelope();
            display.GetInvalidateRect(ref invalidateRect, ref invalidateRect2);

            // A partial redraw happens when at least one of the two invalidated rectangles has
            // positive width and height; otherwise the else branch repaints the whole device
            // rectangle.
            if (invalidateRect.XMax - invalidateRect.XMin > 0 && invalidateRect.YMax - invalidateRect.YMin > 0
                    || invalidateRect2.XMax - invalidateRect2.XMin > 0 && invalidateRect2.YMax - invalidateRect2.YMin > 0)
            {
                // 两个刷新区域共用一侧的角点时，去掉第二个区域中与第一个重叠的部分
                if (Math.Abs(invalidateRect.XMin - invalidateRect2.XMin) < 0.0001 && Math.Abs(invalidateRect.YMin - invalidateRect2.YMin) < 0.0001
                    || Math.Abs(invalidateRect.XMin - invalidateRect2.XMin) < 0.0001 && Math.Abs(invalidateRect.YMax - invalidateRect2.YMax) < 0.0001)
                {
                    // Example: a first rectangle (0,0)-(100,50) and a second (0,0)-(300,20) share
                    // XMin and YMin, so the second becomes (100,0)-(300,20) and the two no longer
                    // cover the same pixels. The next branch handles the mirror case, where they
                    // share XMax.
                    invalidateRect2.XMin = invalidateRect.XMax;
                }
                else if (Math.Abs(invalidateRect.XMax - invalidateRect2.XMax) < 0.0001 && Math.Abs(invalidateRect.YMax - invalidateRect2.YMax) < 0.0001
                    || Math.Abs(invalidateRect.XMax - invalidateRect2.XMax) < 0.0001 && Math.Abs(invalidateRect.YMin - invalidateRect2.YMin) < 0.0001)
                {
                    invalidateRect2.XMax = invalidateRect.XMin;
                }

                using (Graphics canvas = Graphics.FromHdc((IntPtr)display.hCurrentDC))
                {
                    canvas.PageUnit = GraphicsUnit.Pixel;

                    if (isClientZero)
                    {
                        clientRect = new Envelope
                        {
                            XMin = 0,
                            YMin = 0,
                            XMax = canvas.VisibleClipBounds.Width,
                            YMax = canvas.VisibleClipBounds.Height
                        };

                        pDisplay.DisplayTransformation.SetClientRect(ref clientRect);
                    }

                    Envelope invalidateMapRect, invalidateMapRect2;
                    invalidateMapRect = new Envelope();
                    invalidateMapRect2 = new Envelope();
                    // Each invalidated rectangle is converted corner by corner after rounding to
                    // whole device pixels. DrawRect skips any result without positive width and
                    // height, which is how an unused second rectangle drops out.
                    pDisplay.DisplayTransformation.DpToLp((int)Math.Round(invalidateRect.XMin), (int)Math.Round(invalidateRect.YMin), ref invalidateMapRect.XMin, ref invalidateMapRect.YMin);
                    pDisplay.DisplayTransformation.DpToLp((int)Math.Round(invalidateRect.XMax), (int)Math.Round(invalidateRect.YMax), ref invalidateMapRect.XMax, ref invalidateMapRect.YMax);
                    pDisplay.DisplayTransformation.DpToLp((int)Math.Round(invalidateRect2.XMin), (int)Math.Round(invalidateRect2.YMin), ref invalidateMapRect2.XMin, ref invalidateMapRect2.YMin);
                    pDisplay.DisplayTransformation.DpToLp((int)Math.Round(invalidateRect2.XMax), (int)Math.Round(invalidateRect2.YMax), ref invalidateMapRect2.XMax, ref invalidateMapRect2.YMax);

                    // The clip is the union of both invalidated rectangles, limited to the client
                    // area, so tiles that reach past the damaged parts repaint only inside them.
                    Region clipRegion =
                        new Region(new RectangleF((float)invalidateRect2.XMin, (float)invalidateRect2.YMin, (float)(invalidateRect2.XMax - invalidateRect2.XMin), (float)(invalidateRect2.YMax - invalidateRect2.YMin)));
                    clipRegion.Union(new RectangleF((float)invalidateRect.XMin, (float)invalidateRect.YMin, (float)(invalidateRect.XMax - invalidateRect.XMin), (float)(invalidateRect.YMax - invalidateRect.YMin)));
                    clipRegion.Intersect(new RectangleF(0, 0, (float)(clientRect.XMax - clientRect.XMin), (float)(clientRect.YMax - clientRect.YMin)));

                    canvas.SmoothingMode = SmoothingMode.AntiAlias;
                    canvas.CompositingMode = CompositingMode.SourceOver;
                    canvas.InterpolationMode = InterpolationMode.Bilinear;
                    // Together these two calls map a drawn y to clientHeight − y, because the
                    // translation is prepended to the scale. With a 600-pixel client, y = 0 lands
                    // on the bottom edge and y = 600 on the top edge.
                    canvas.ScaleTransform(1, -1);
                    canvas.TranslateTransform(0, -(float)(clientRect.YMax - clientRect.YMin));
                    canvas.SetClip(clipRegion, CombineMode.Intersect);
                    // Nearest-neighbour sampling is used when the display scale is within 5% of
                    // the level resolution, where tiles map almost pixel for pixel; otherwise
                    // bilinear sampling smooths the resampling.
                    if (perfectMatch)
                        canvas.InterpolationMode = InterpolationMode.NearestNeighbor;

                    // Both map rectangles go to a single DrawRect call, so tiles they share are
                    // requested and painted once.
                    canceled = !DrawRect(canvas, pDisplay.DisplayTransformation, display.Resolution, level, new Envelope[] { invalidateMapRect, invalidateMapRect2 });
                    clipRegion.Dispose();
                }
            }
            else
            {
                using (Graphics canvas = Graphics.FromHdc((IntPtr)display.hCurrentDC))
                {
                    canvas.PageUnit = GraphicsUnit.Pixel;

                    if (isClientZero)
                    {
                        clientRect = new Envelope
                        {
                            XMin = 0,
                            YMin = 0,
                            XMax = canvas.VisibleClipBounds.Width,
                            YMax = canvas.VisibleClipBounds.Height
                        };

                        pDisplay.DisplayTransformation.SetClientRect(ref clientRect);
                    }

                    Region clipRegion =
                        new Region(new RectangleF((float)devRect.XMin, (float)devRect.YMin, (float)(devRect.XMax - devRect.XMin), (float)(devRect.YMax - devRect.YMin)));
                    clipRegion.Intersect(new RectangleF(0, 0, (float)(clientRect.XMax - clientRect.XMin), (float)(clientRect.YMax - clientRect.YMin)));

                    canvas.SmoothingMode = SmoothingMode.AntiAlias;
                    canvas.CompositingMode = CompositingMode.SourceOver;
                    canvas.InterpolationMode = InterpolationMode.Bilinear;

                    canvas.ScaleTransform(1, -1);
                    canvas.TranslateTransform(0, -(float)(clientRect.YMax - clientRect.YMin));
                    canvas.SetClip(clipRegion, CombineMode.Intersect);
                    // The full repaint uses a stricter test. Nearest-neighbour sampling also needs
                    // a tile scale of 1 and a display resolution within 0.01 of
                    // 3.7795275590551185, the value at which GetFitLodLevel's factor Resolution ×
                    // 25.4 / 96 equals 1.
                    if (perfectMatch && _tileScale == 1 && Math.Abs(display.Resolution - 3.7795275590551185) < 0.01)
                        canvas.InterpolationMode = InterpolationMode.NearestNeighbor;

                    // The clip region's bounds are the visible bounds; libgdiplus reports
                    // VisibleClipBounds of a rectangular clip wrongly under the Y flip.
                    RectangleF visibleBounds = clipRegion.GetBounds(canvas);
                    Envelope visibleRect, visibleMapRect;
                    visibleRect = new Envelope();
                    visibleMapRect = new Envelope();
                    visibleRect.XMin = visibleBounds.Left;
                    visibleRect.YMin = visibleBounds.Top;
                    visibleRect.XMax = visibleBounds.Right;
                    visibleRect.YMax = visibleBounds.Bottom;
                    // The visible device bounds become the single map rectangle to fill, rounded
                    // to whole pixels like the partial path.
                    pDisplay.DisplayTransformation.DpToLp((int)Math.Round(visibleRect.XMin), (int)Math.Round(visibleRect.YMin), ref visibleMapRect.XMin, ref visibleMapRect.YMin);
                    pDisplay.DisplayTransformation.DpToLp((int)Math.Round(visibleRect.XMax), (int)Math.Round(visibleRect.YMax), ref visibleMapRect.XMax, ref visibleMapRect.YMax);

                    canceled = !DrawRect(canvas, pDisplay.DisplayTransformation, display.Resolution, level, visibleMapRect);
                    clipRegion.Dispose();
                }
            }
        }

        /// <summary>
        /// Follows the same full-area steps as the window's full repaint. The DrawRect result is
        /// ignored, since Draw has disabled user breaks for printers, and bilinear sampling is kept
        /// however well the level matches.
        /// </summary>
        private void DrawPrinter(IDisplay pDisplay)
        {
            IScreenDisplay display = (IScreenDisplay)pDisplay;
            if (display.hCurrentDC == 0)
                return;

            Envelope dispRect = new Envelope(), devRect = new Envelope(), clientRect = new Envelope();
            pDisplay.DisplayTransformation.GetDispRect(ref dispRect);
            pDisplay.DisplayTransformation.GetDeviceRect(ref devRect);
            pDisplay.DisplayTransformation.GetClientRect(ref clientRect);

            bool isClientZero = false;
            if (clientRect.YMax - clientRect.YMin < 1 && clientRect.XMax - clientRect.XMin < 1)
                isClientZero = true;

            bool perfectMatch;
            int level = GetFitLodLevel(pDisplay, out perfectMatch);

            using (Graphics canvas = Graphics.FromHdc((IntPtr)display.hCurrentDC))
            {
                canvas.PageUnit = GraphicsUnit.Pixel;

                if (isClientZero)
                {
                    clientRect = new Envelope
                    {
                        XMin = 0,
                        YMin = 0,
                        XMax = canvas.VisibleClipBounds.Width,
                        YMax = canvas.VisibleClipBounds.Height
                    };

                    pDisplay.DisplayTransformation.SetClientRect(ref clientRect);
                }

                Region clipRegion =
                    new Region(new RectangleF((float)devRect.XMin, (float)devRect.YMin, (float)(devRect.XMax - devRect.XMin), (float)(devRect.YMax - devRect.YMin)));
                clipRegion.Intersect(new RectangleF(0, 0, (float)(clientRect.XMax - clientRect.XMin), (float)(clientRect.YMax - clientRect.YMin)));

                canvas.SmoothingMode = SmoothingMode.AntiAlias;
                canvas.CompositingMode = CompositingMode.SourceOver;
                canvas.InterpolationMode = InterpolationMode.Bilinear;

                canvas.ScaleTransform(1, -1);
                canvas.TranslateTransform(0, -(float)(clientRect.YMax - clientRect.YMin));
                canvas.SetClip(clipRegion, CombineMode.Intersect);

                RectangleF visibleBounds = clipRegion.GetBounds(canvas);
                Envelope visibleRect, visibleMapRect;
                visibleRect = new Envelope();
                visibleMapRect = new Envelope();
                visibleRect.XMin = visibleBounds.Left;
                visibleRect.YMin = visibleBounds.Top;
                visibleRect.XMax = visibleBounds.Right;
                visibleRect.YMax = visibleBounds.Bottom;
                pDisplay.DisplayTransformation.DpToLp((int)Math.Round(visibleRect.XMin), (int)Math.Round(visibleRect.YMin), ref visibleMapRect.XMin, ref visibleMapRect.YMin);
                pDisplay.DisplayTransformation.DpToLp((int)Math.Round(visibleRect.XMax), (int)Math.Round(visibleRect.YMax), ref visibleMapRect.XMax, ref visibleMapRect.YMax);

                DrawRect(canvas, pDisplay.DisplayTransformation, display.Resolution, level, visibleMapRect);
            }
        }

        /// <summary>
        /// Draws the whole display rectangle onto a bitmap DC with nearest-neighbour sampling and
        /// no clip. A display without a DC handle falls back to DrawRasterFile, which renders into
        /// its own bitmaps and hands them over as image files.
        /// </summary>
        private void DrawBitmap(IDisplay pDisplay)
        {
            IScreenDisplay display = (IScreenDisplay)pDisplay;
            if (display.hCurrentDC == 0)
            {
                DrawRasterFile(pDisplay);
                return;
            }
            Envelope dispRect = new Envelope(), devRect = new Envelope(), clientRect = new Envelope();
            
            pDisplay.DisplayTransformation.GetDispRect(ref dispRect);
            pDisplay.DisplayTransformation.GetDeviceRect(ref devRect);
            pDisplay.DisplayTransformation.GetClientRect(ref clientRect);

            // An unset client rectangle is replaced by the device rectangle and written back, so
            // the Y flip below uses the device height.
            if (clientRect.YMax - clientRect.YMin < 1 && clientRect.XMax - clientRect.XMin < 1)
            {
                clientRect = devRect;
                pDisplay.DisplayTransformation.SetClientRect(ref clientRect);
            }

            bool perfectMatch;
            int level = GetFitLodLevel(pDisplay, out perfectMatch);

            using (Graphics canvas = Graphics.FromHdc((IntPtr)display.hCurrentDC))
            {
                canvas.PageUnit = GraphicsUnit.Pixel;

                canvas.SmoothingMode = SmoothingMode.AntiAlias;
                canvas.CompositingMode = CompositingMode.SourceOver;
                canvas.InterpolationMode = InterpolationMode.NearestNeighbor;

                canvas.ScaleTransform(1, -1);
                canvas.TranslateTransform(0, -(float)(clientRect.YMax - clientRect.YMin));

                DrawRect(canvas, pDisplay.DisplayTransformation, display.Resolution, level, dispRect);
            }
        }

        /// <summary>
        /// Renders the display area into in-memory bitmaps of at most 4 * 1024 * 1024 pixels each
        /// by splitting the device rectangle into a grid. Each piece goes to the display as a
        /// temporary TIFF placed at its device position. It serves IMAGE output, EPS and PS output
        /// through DrawEPS and DrawPS, and bitmap displays that have no DC.
        /// </summary>
        private void DrawRasterFile(IDisplay pDisplay)
        {
            Envelope dispRect = new Envelope(), devRect = new Envelope();
            
            pDisplay.DisplayTransformation.GetDispRect(ref dispRect);
            pDisplay.DisplayTransformation.GetDeviceRect(ref devRect);
            // Rounding gives whole-pixel edges, so the grid pieces below have integer sizes that
            // add up exactly to the device width and height.
            devRect.XMin = Math.Round(devRect.XMin);
            devRect.XMax = Math.Round(devRect.XMax);
            devRect.YMin = Math.Round(devRect.YMin);
            devRect.YMax = Math.Round(devRect.YMax);

            double dispToDevWidth = devRect.XMax - devRect.XMin;
            double dispToDevHeight = devRect.YMax - devRect.YMin;
            // A zero-sized device area returns without requesting tiles, and so does a zero-sized
            // display area below; together they keep stepX and stepY finite.
            if (dispToDevWidth < double.Epsilon || dispToDevHeight < double.Epsilon)
                return;

            double dispWidth = dispRect.XMax - dispRect.XMin;
            double dispHeight = dispRect.YMax - dispRect.YMin;
            if (dispWidth < double.Epsilon || dispHeight < double.Epsilon)
                return;

            bool perfectMatch;
            int level = GetFitLodLevel(pDisplay, out perfectMatch);

            // Map units per device pixel; for example, a display 2000 units wide on 1000 pixels
            // gives stepX = 2.
            double stepX = dispWidth / dispToDevWidth;
            double stepY = dispHeight / dispToDevHeight;

            int maxColl = 1, maxRow = 1;
            // Each pass checks the piece size for the current grid. Over the limit, it adds a
            // column when pieces are wider than tall and a row otherwise. Example: 5000×3000 is
            // 15,000,000 pixels; two columns give 2500×3000 = 7,500,000; another row gives
            // 2500×1500 = 3,750,000, under 4,194,304, so a 2×2 grid is drawn. More than 2048
            // pieces raise OutOfMemoryException.
            while (true)
            {
                int collWidth = (int)Math.Ceiling(dispToDevWidth / maxColl);
                int rowWidth = (int)Math.Ceiling(dispToDevHeight / maxRow);
                
                if (collWidth * rowWidth > 4 * 1024 * 1024)
                {
                    if (collWidth > rowWidth)
                        maxColl++;
                    else
                        maxRow++;

                    if (maxColl * maxRow > 2048)
                        throw new OutOfMemoryException();
                }
                else
                {
                    try
                    {
                        for (int i = 0; i < maxColl; i++)
                        {
                            for (int j = 0; j < maxRow; j++)
                            {
                                Envelope deviceRect, rasterMapRect;
                                deviceRect = new Envelope();
                                rasterMapRect = new Envelope();

                                deviceRect.XMin = devRect.XMin + i * collWidth;
                                deviceRect.XMax = deviceRect.XMin + collWidth;
                                deviceRect.YMin = devRect.YMin + j * rowWidth;
                                deviceRect.YMax = deviceRect.YMin + rowWidth;

                                // The last column or row is cut back to the device edge because
                                // the ceiling in the piece size can overshoot. For example, 1001
                                // pixels in two columns gives 501-pixel pieces, and the second
                                // would end at 1002 before this clip.
                                if (deviceRect.XMax > devRect.XMax)
                                    deviceRect.XMax = devRect.XMax;
                                if (deviceRect.YMax > devRect.YMax)
                                    deviceRect.YMax = devRect.YMax;

                                int rasterWidth = (int)(deviceRect.XMax - deviceRect.XMin);
                                int rasterHeight = (int)(deviceRect.YMax - deviceRect.YMin);

                                // A piece's map rectangle starts at its pixel offset times the
                                // step. For example, the second 501-pixel column with stepX = 2
                                // starts 1002 units right of the display's XMin.
                                rasterMapRect.XMin = dispRect.XMin + (deviceRect.XMin - devRect.XMin) * stepX;
                                rasterMapRect.XMax = rasterMapRect.XMin + rasterWidth * stepX;
                                rasterMapRect.YMin = dispRect.YMin + (deviceRect.YMin - devRect.YMin) * stepY;
                                rasterMapRect.YMax = rasterMapRect.YMin + rasterHeight * stepY;

                                // A separate transformation per piece maps its bitmap pixels
                                // (0,0)-(width,height) onto its map rectangle, so DrawRect treats
                                // the piece as a complete display.
                                DisplayTransformationClass displayTransform = new DisplayTransformationClass();

                                Envelope deviceRect1;
                                deviceRect1 = new Envelope();
                                deviceRect1.XMin = 0;
                                deviceRect1.YMin = 0;
                                deviceRect1.XMax = rasterWidth;
                                deviceRect1.YMax = rasterHeight;
                                displayTransform.SetDeviceRect(ref deviceRect1);
                                // 使用逐步计算方式，以避免坐标缓慢偏移造成奇怪问题
                                displayTransform.SetDispRect(ref rasterMapRect);

                                using (Bitmap bitmap = new Bitmap(rasterWidth, rasterHeight, PixelFormat.Format32bppArgb))
                                {
                                    bool drawn = true;
                                    using (Graphics canvas = Graphics.FromImage(bitmap))
                                    {
                                        canvas.PageUnit = GraphicsUnit.Pixel;

                                        canvas.SmoothingMode = SmoothingMode.AntiAlias;
                                        canvas.CompositingMode = CompositingMode.SourceOver;
                                        canvas.InterpolationMode = InterpolationMode.Bilinear;

                                        canvas.ScaleTransform(1, -1);
                                        // The bitmap's own height is used, so the Y flip matches
                                        // the window paths, with y = 0 at the bitmap's bottom
                                        // edge.
                                        canvas.TranslateTransform(0, -canvas.VisibleClipBounds.Height);

                                        if (perfectMatch)
                                            canvas.InterpolationMode = InterpolationMode.NearestNeighbor;

                                        try
                                        {
                                            DrawRect(canvas, displayTransform, ((IScreenDisplay)pDisplay).Resolution, level, rasterMapRect);
                                        }
                                        catch
                                        {
                                            // A piece whose drawing throws is left out of the
                                            // output, and the remaining pieces are still drawn.
                                            drawn = false;
                                        }
                                    }

                                    if (!drawn)
                                        continue;

                                    // Each strip goes through a uniquely named TIFF in the temp
                                    // folder, because the display takes images by file path. The
                                    // file is deleted after it is passed on, or when that fails.
                                    string tempFile = System.IO.Path.GetTempPath();
                                    tempFile = System.IO.Path.Combine(tempFile, Guid.NewGuid() + ".tif");
                                    try
                                    {
                                        bitmap.Save(tempFile, ImageFormat.Tiff);
                                        // The image is placed at the piece's device position with
                                        // its pixel size; the last argument is passed as 0.
                                        pDisplay.DispImageFile(tempFile, rasterWidth, rasterHeight, deviceRect.XMin, deviceRect.YMin, (short)0);
                                    }
                                    finally
                                    {
                                        File.Delete(tempFile);
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        throw;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// EPS output is rendered as raster images through DrawRasterFile rather than as vector
        /// data.
        /// </summary>
        private void DrawEPS(IDisplay pDisplay)
        {
            DrawRasterFile(pDisplay);
        }

        /// <summary>
        /// PS output takes the same raster-file path as EPS.
        /// </summary>
        private void DrawPS(IDisplay pDisplay)
        {
            DrawRasterFile(pDisplay);
        }
        
        /// <summary>
        /// Wraps a single rectangle so both callers share the array version.
        /// </summary>
        private bool DrawRect(Graphics graphics, ITransformation transformation, double resolution, int level, Envelope dispRect)
        {
            return DrawRect(graphics, transformation, resolution, level, new Envelope[] { dispRect });
        }

        /// <summary>
        /// Requests every tile covering the given map rectangles at one level, then polls while
        /// tiles arrive on requester threads and paints each ready one. It returns false only on a
        /// user break. A timeout, an exception inside the poll loop or a failed tile still returns
        /// true, with whatever was painted. When there is nothing to request it returns true
        /// without starting a requester.
        /// </summary>
        private bool DrawRect(Graphics graphics, ITransformation transformation, double resolution, int level, Envelope[] dispRects)
        {
            List<TileRequestInfo> tilesToDraw = new List<TileRequestInfo>();
            foreach (var rect in dispRects)
            {
                // A rectangle without positive width and height adds no tiles.
                if (rect.XMax <= rect.XMin || rect.YMax <= rect.YMin)
                    continue;
                tilesToDraw.AddRange(GetRequestTiles(level, rect));
            }

            if (tilesToDraw.Count < 1)
                return true;
            
            int i;
            // Walks from the end and removes an entry when an earlier one has the same column and
            // row, so the first occurrence survives. Level is not compared because every entry has
            // the level passed in. For example, [(3,5), (4,5), (3,5)] becomes [(3,5), (4,5)]. The
            // cost grows with the square of the count.
            for (i = tilesToDraw.Count - 1; i >= 0; i--)
            {
                for (int j = i - 1; j >= 0; j--)
                {
                    if (tilesToDraw[i].Col == tilesToDraw[j].Col && tilesToDraw[i].Row == tilesToDraw[j].Row)
                    {
                        tilesToDraw.RemoveAt(i);
                        break;
                    }
                }
            }

            // Example: a resolution of 11.81 gives 11.81 / 3.7795… = 3.125, rounded up to 4. With
            // _tileScale = 2 the larger value, 4, is kept, and the tile type's maximum then caps
            // it. A resolution at or below 3.7795… gives 1, so the configured _tileScale decides.
            double scale = Math.Ceiling(Math.Max(resolution / 3.7795275590551185, 1));
            var maxScale = _tileMeta.GetMaxHighResolution(_tileType);
            foreach (var item in tilesToDraw)
            {
                item.Scale = Math.Min(maxScale, Math.Max(scale, _tileScale));
            }

            // A fresh list is built for each call, and the handlers look tiles up in whichever
            // list the field holds. Every entry starts as Requesting, so IsEveryDrawingReady waits
            // for it.
            _drawingTiles = new List<TileDrawingInfo>();
            foreach (var req in tilesToDraw)
            {
                TileDrawingInfo tdi = new TileDrawingInfo();
                tdi.Image = null;
                tdi.State = TileDrawingState.Requesting;
                tdi.Level = req.Level;
                tdi.Col = req.Col;
                tdi.Row = req.Row;
                _drawingTiles.Add(tdi);
            }

            // Proxy and custom URLs come from the current configuration section. The handlers are
            // attached before StartRequests, so responses raised after the start reach them.
            TileRequester tr = new TileRequester(_tileType, _tileMeta, tilesToDraw.ToArray(), this._config.Current.ProxyUrl, this._config.Current.CustomUrl);
            tr.TileReadyEvent += new TileReadyHandler(HandleTileReady);
            tr.TileFailedEvent += new TileFailedHandler(HandleTileFailed);
            tr.StartRequests();

            DateTime entime = DateTime.Now;

            // The timeout clock starts here and is reset by every accepted tile in
            // HandleTileReady, so IsTimedOut measures the time since the last response, not the
            // total drawing time.
            UpdateLastResponseTime();
            while (true)
            {
                try
                {
                    // Sleeping 1 ms per pass keeps the wait from spinning the CPU while responses
                    // arrive on other threads.
                    Thread.Sleep(1);
                    
                    if (IsAnyDrawingReady())
                        DrawList(graphics, transformation);

                    // A user break aborts the pending requests and returns false at once; tiles
                    // already painted stay on the canvas.
                    if (UserBreak.Check())
                    {
                        tr.AbortRequests();
                        return false;
                    }

                    // Once 200 ms have passed since the requests started, every pass asks the
                    // window to show partial progress.
                    if (_allowMiddleDraw && (DateTime.Now - entime) > TimeSpan.FromMilliseconds(200))
                    {
                        MiddleDrawing();
                    }
                }
                catch { }

                // The timeout check and the completion check run even after an exception in the
                // block above, because that exception is discarded.
                if (IsTimedOut())
                {
                    _log.WriteLog("DrawRect：瓦片绘制时间超时，退出绘制");
                    tr.AbortRequests();
                    break;
                }

                // The loop ends when no entry is still Requesting. Ready, Drawn and Failed all
                // count as settled, so failed tiles do not hold the loop open.
                if (IsEveryDrawingReady())
                {
                    _log.WriteLog("DrawRect：所有瓦片绘制处理完成");
                    break;
                }
            }

            // A final pass paints tiles that became Ready between the last poll and the exit.
            DrawList(graphics, transformation);
            // When the whole wait took under 200 ms, the loop never reached its partial-progress
            // call, so one is made here.
            if (_allowMiddleDraw && (DateTime.Now - entime) < TimeSpan.FromMilliseconds(200)) MiddleDrawing();
            return true;
        }
        
        /// <summary>
        /// Paints each Ready tile that has an image at its envelope converted to device pixels,
        /// then marks it Drawn and disposes the image, so each tile is painted once even though
        /// this runs many times per draw. The list is copied under the lock and iterated outside
        /// it, so handler threads are not held up during drawing; the entries themselves are
        /// shared.
        /// </summary>
        private void DrawList(Graphics graphics, ITransformation transformation)
        {
            List<TileDrawingInfo> drawingTiles = null;
            lock (_drawingTiles)
            {
                drawingTiles = new List<TileDrawingInfo>(_drawingTiles);
            }

            // The first pass only counts drawable tiles for the debug log.
            int i = 0;
            foreach (var tile in drawingTiles)
            {
                TileDrawingInfo tdi = tile;
                if (tdi.State != TileDrawingState.Ready)
                    continue;
                if (tdi.Image == null)
                    continue;

                i++;                
            }

            _log.WriteLog("当前绘制瓦片有效数量：" + i);
            foreach (var tile in drawingTiles)
            {
                TileDrawingInfo tdi = tile;
                // A user break stops painting part way; unpainted Ready tiles keep their images
                // and state.
                if (UserBreak.Check())
                    return;

                if (tdi.State != TileDrawingState.Ready)
                    continue;
                if (tdi.Image == null)
                    continue;

                double xMin = 0, yMin = 0, xMax = 0, yMax = 0;
                // The envelope's top-left (XMin, YMax) and bottom-right (XMax, YMin) corners are
                // converted to device points. For Original and GeoCoord the offsets are subtracted
                // to move from tile or geographic space into map space, matching LbToXy; projected
                // tiles are already in map space.
                switch (_coordType)
                {
                    case CoordType.Original:
                    case CoordType.GeoCoord:
                        transformation.LpToDp2(tdi.XMin - _xOffset, tdi.YMax - _yOffset, ref xMin, ref yMin);
                        transformation.LpToDp2(tdi.XMax - _xOffset, tdi.YMin - _yOffset, ref xMax, ref yMax);
                        break;
                    case CoordType.GaussCoord:
                    case CoordType.UserDefineCoord:
                    case CoordType.Param74Coord:
                        transformation.LpToDp2(tdi.XMin, tdi.YMax, ref xMin, ref yMin);
                        transformation.LpToDp2(tdi.XMax, tdi.YMin, ref xMax, ref yMax);
                        break;
                }

                try
                {
                    RectangleF rectDest = new RectangleF((float)xMin, (float)yMin, (float)(xMax - xMin), (float)(yMax - yMin));
                    graphics.DrawImage(tdi.Image, rectDest,
                                       new RectangleF(0, 0, tdi.Image.Width, tdi.Image.Height), GraphicsUnit.Pixel);
                }
                catch (Exception ex)
                {
                    _log.WriteLog("地图绘制异常：" + ex.ToString());
                }
                // The state change and disposal happen even when DrawImage threw, so a tile that
                // fails to paint is not tried again.
                tile.State = TileDrawingState.Drawn;
                tile.Image.Dispose();
                tile.Image = null;
            }
        }

        /// <summary>
        /// Asks the screen display to show what has been painted so far. It does nothing outside
        /// window drawing or when no draw is in progress.
        /// </summary>
        private void MiddleDrawing()
        {
            if (!_allowMiddleDraw)
                return;
            IScreenDisplay display = (IScreenDisplay)_drawingDisplay;
            if (display == null)
                return;
            display.MiddleDrawing();
        }

        /// <summary>
        /// Returns false for an empty list, as IsEveryDrawingReady does; DrawRect only polls when
        /// the list has entries.
        /// </summary>
        private bool IsAnyDrawingReady()
        {
            lock (_drawingTiles)
            {
                if (_drawingTiles.Count < 1)
                {
                    return false;
                }

                foreach (var tdi in _drawingTiles)
                {
                    if (tdi.State == TileDrawingState.Ready)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A list counts as finished only when it has entries and none is still Requesting.
        /// </summary>
        private bool IsEveryDrawingReady()
        {
            lock (_drawingTiles)
            {
                if (_drawingTiles.Count < 1)
                {
                    return false;
                }

                foreach (var tdi in _drawingTiles)
                {
                    if (tdi.State == TileDrawingState.Requesting)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The timestamp is written by handler threads and read by the drawing thread, so both
        /// sides lock the same display object.
        /// </summary>
        private void UpdateLastResponseTime()
        {
            lock (_drawingDisplay)
            {
                _lastResponseTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Decides whether the wait has gone on too long since the last response. A
        /// CIV_TILE_DRAWING display never times out. Window drawing uses _renderTimeOut, and other
        /// output types use _printerTimeout. An unknown device type throws
        /// InvalidOperationException, which propagates out of DrawRect.
        /// </summary>
        private bool IsTimedOut()
        {
            lock (_drawingDisplay)
            {
                object obj = ((IDisplayProperty)_drawingDisplay).get_PropertyValue("CIV_TILE_DRAWING");
                if (obj != null)
                {
                    return false;
                }

                DeviceType deviceType = DeviceType.WINDOW;
                ((IDisplayDrv)_drawingDisplay).GetDCType(ref deviceType);
                
                switch (deviceType)
                {
                    case DeviceType.WINDOW:
                        if (DateTime.Now - _lastResponseTime > TimeSpan.FromMilliseconds(_renderTimeOut))
                            return true;
                        break;
                    case DeviceType.PRINTER:
                    case DeviceType.IMAGE:
                    case DeviceType.BITMAP:
                    case DeviceType.PS:
                    case DeviceType.EPS:
                        if (DateTime.Now - _lastResponseTime > TimeSpan.FromMilliseconds(_printerTimeout))
                            return true;
                        break;
                    default:
                        throw new InvalidOperationException();
                }
            }
            return false;
        }

        /// <summary>
        /// 重新加载配置文件
        /// </summary>
        public void ReloadConfig()
        {
            // Without a configuration file the layer falls back to defaults.
            if (!File.Exists(Config.ConfigFilePath))
            {
                ResetConfig();
                return;
            }

            // Loads the section named by _configScheme. A failed load shows a message box and
            // continues with defaults, and UpdateConfig then applies whichever configuration
            // resulted. Exceptions from UpdateConfig itself, such as an unknown projection type
            // name, are not caught here.
            try
            {
                _config = Config.Load(Config.ConfigFilePath, _configScheme);
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(string.Format("加载配置文件失败：{0}。\n错误信息：{1}", Config.ConfigFilePath, e.Message));
                _config = new Config();
            }
            UpdateConfig();
        }

        /// <summary>
        /// 重置配置
        /// </summary>
	    public void ResetConfig()
	    {
	        // Replaces the configuration with defaults and applies them at once.
	        _config = new Config();
            UpdateConfig();
	    }

        /// <summary>
        /// 更新配置
        /// </summary>
	    public void UpdateConfig()
	    {
	        // Pushes the current configuration into the layer: debug logging, coordinate type and
	        // offsets, the transform objects, rectification on the tile metadata, MapBound, the
	        // render timeout and the tile scale. It runs after every load, reset and import, and
	        // changes made to _config in other ways take effect only once it is called.
	        _log.Enabled = _config.EnableDebug;

            // Enum.Parse is case-sensitive here and throws ArgumentException for a name that is
            // not a CoordType member.
            if (_config.Current.EnableProjection)
                _coordType = (CoordType)Enum.Parse(typeof(CoordType), _config.Current.Projection.Type);
            else
                _coordType = CoordType.Original;
            _tileMeta.EnableRectification = _config.Current.Rectification;

	        EllipseType ellipse;
            switch (_coordType)
            {
                case CoordType.Original:
                    _xOffset = 0;
                    _yOffset = 0;
                    break;
                case CoordType.GeoCoord:
                    _xOffset = _config.Current.Projection.GeoCoord.XOffset;
                    _yOffset = _config.Current.Projection.GeoCoord.YOffset;
                    break;
                case CoordType.GaussCoord:
                    // 设置变换
                    ellipse = (EllipseType)Enum.Parse(typeof(EllipseType), _config.Current.Projection.GaussCoord.EllipseType); // ellipse 目前未使用
                    // The Gauss transform and the TileProject that resamples tiles are rebuilt
                    // from the central meridian and offsets, and the same offsets are kept in
                    // _xOffset and _yOffset for the conversions.
                    _coordTrans = new PureGaussCoordTrans(_tileMeta,
                        _config.Current.Projection.GaussCoord.MiddleLine,
                        _config.Current.Projection.GaussCoord.XOffset,
                        _config.Current.Projection.GaussCoord.YOffset
                        );
                    _tileProject = new TileProject(_tileMeta, _coordTrans);
                    _xOffset = _config.Current.Projection.GaussCoord.XOffset;
                    _yOffset = _config.Current.Projection.GaussCoord.YOffset;
                    break;
                case CoordType.UserDefineCoord:
                    // A user-defined system needs at least two point pairs. With fewer, the layer
                    // falls back to Original coordinates, without offsets, and leaves the previous
                    // transform in place.
                    if (_config.Current.Projection.UserCoord.PointPairs.Count < 2)
                    {
                        _coordType = CoordType.Original;
                        _xOffset = 0;
                        _yOffset = 0;
                    }
                    else
                    {
                        ellipse = (EllipseType)Enum.Parse(typeof(EllipseType), _config.Current.Projection.UserCoord.EllipseType);
                        _coordTrans = new LocalCoordTrans(_tileMeta,
                            _config.Current.Projection.UserCoord.PointPairs,
                            ellipse,
                            _config.Current.Projection.UserCoord.XOffset,
                            _config.Current.Projection.UserCoord.YOffset,
                            _config.Current.Projection.UserCoord.MiddleLine
                            );
                        _tileProject = new TileProject(_tileMeta, _coordTrans);
                        _xOffset = _config.Current.Projection.UserCoord.XOffset;
                        _yOffset = _config.Current.Projection.UserCoord.YOffset;
                    }
                    break;
                case CoordType.Param74Coord:
                    // The Param74 transform is built from the tile metadata alone, and a
                    // TileProject is built on it as in the other projected cases.
                    _coordTrans = new Param74CoordTrans(_tileMeta);
                    _tileProject = new TileProject(_tileMeta, _coordTrans);
                    break;
            }
            
            // 注意：
            // 限位计算需要坐标变换对象。
            // 因此必须再上面代码执行后调用。
            CalcBound(_config.Current.RestoreBox);
            // Configured render timeout and high-resolution factor replace the defaults. Draw
            // uses a factor of 1 only while it draws for CIV_TILE_DRAWING.
            _renderTimeOut = _config.RenderTimeOut;
            _tileScale = _config.HighResolution;
	    }

        /// <summary>
        /// 导出配置
        /// </summary>
	    public void SaveConfig()
	    {
            // Writes _config to the shared configuration path under the current scheme. Errors are
            // shown in a message box and not rethrown.
            try
            {
                _config.SaveFile(Config.ConfigFilePath, _configScheme);
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(string.Format("保存配置文件失败：{0}。\n错误信息：{1}", Config.ConfigFilePath, e.Message));
            }
	    }

        /// <summary>
        /// Loads a file into the existing configuration object without a scheme name, then applies
        /// it. UpdateConfig runs even when the load failed, so the layer reapplies whatever _config
        /// holds afterwards.
        /// </summary>
        public void ImportConfig(string fileName)
	    {
            try
            {
                _config.LoadFile(fileName, null);
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(string.Format("导入配置文件失败：{0}。\n错误信息：{1}", fileName, e.Message));
            }
            UpdateConfig();
	    }

        /// <summary>
        /// Writes the configuration to the given file without a scheme name; unlike SaveConfig it
        /// leaves the shared configuration path alone.
        /// </summary>
        public void ExportConfig(string fileName)
	    {
            try
            {
                _config.SaveFile(fileName, null);
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(string.Format("导出配置文件失败：{0}。\n错误信息：{1}", fileName, e.Message));
            }
	    }

	    /// <summary>
	    /// Works out map units per device pixel, adjusts the value for device resolution and
	    /// coordinate system, and asks TileMeta for the matching level. perfectMatch is set when
	    /// the value is within 5% of that level's resolution on either side. The device type comes
	    /// from _drawingDisplay, so this works only while Draw is running.
	    /// </summary>
	    private int GetFitLodLevel(IDisplay pDisplay, out bool perfectMatch)
        {
            perfectMatch = false;

            // 计算显示范围每个设备像素对应的地图单位距离
            Envelope dispRect = new Envelope(), devRect = new Envelope();
            pDisplay.DisplayTransformation.GetDeviceRect(ref devRect);
            pDisplay.DisplayTransformation.GetDispRect(ref dispRect);
            double dispWidth = dispRect.XMax - dispRect.XMin;
            double deviceWidth = devRect.XMax - devRect.XMin;

            // Example: 2000 map units across 1000 device pixels gives 2 units per pixel before the
            // adjustments below.
            double dispToDev = dispWidth / deviceWidth;

            DeviceType deviceType = DeviceType.WINDOW;
            ((IDisplayDrv)_drawingDisplay).GetDCType(ref deviceType);
            IScreenDisplay display = (IScreenDisplay)pDisplay;

            switch (deviceType)
            {
                case DeviceType.WINDOW:
                case DeviceType.BITMAP:
                case DeviceType.PS:
                case DeviceType.EPS:
                    // At a resolution of 3.7795275590551185 the factor Resolution × 25.4 / 96
                    // equals 1 and leaves the value unchanged; at twice that resolution the value
                    // doubles.
                    dispToDev *= display.Resolution * 25.4 / 96;
                    break;
                case DeviceType.PRINTER:
                case DeviceType.IMAGE:
                    dispToDev *= display.Resolution * 25.4 / 96;
                    // Printer and image output at a resolution of at least 23.58… halve the value,
                    // and at least 11.77… scale it by 0.7, lowering the number passed to
                    // MatchLevel.
                    if (display.Resolution >= 23.582677165354333)
                        dispToDev *= 0.5;
                    else if (display.Resolution >= 11.771653543307087)
                        dispToDev *= 0.7;
                    break;
            }

            switch (_coordType)
            {
                case CoordType.Original:
                    break;
                case CoordType.GaussCoord:
                case CoordType.UserDefineCoord:
                case CoordType.Param74Coord:
                    // 计算中心矩形范围内的投影后的比例
                    Envelope rect;
                    rect = new Envelope();
                    // The factor is sampled on a small square of side dispToDev / 2 whose (XMax,
                    // YMax) corner is the display centre, and CalcResolutionFactor scales the
                    // value for the projection there.
                    rect.XMin = (dispRect.XMin + dispRect.XMax) / 2 - dispToDev / 2;
                    rect.XMax = rect.XMin + dispToDev / 2;
                    rect.YMin = (dispRect.YMin + dispRect.YMax) / 2 - dispToDev / 2;
                    rect.YMax = rect.YMin + dispToDev / 2;

                    dispToDev *= _tileProject.CalcResolutionFactor(rect.XMin, rect.YMin, rect.XMax, rect.YMax);
                    break;
                case CoordType.GeoCoord:
                    // Degrees per pixel become Mercator units per pixel through the Mercator width
                    // divided by 360 degrees.
                    dispToDev *= (TileMeta.MercatorXMax - TileMeta.MercatorXMin) / 360.0;
                    break;
                default:
                    throw new InvalidOperationException();
            }

            int level = _tileMeta.MatchLevel(dispToDev);
            // Example: with dispToDev = 2.06 and a matched resolution of 2.0, bi = 1.03 and
            // perfectMatch is set; 2.2 gives 1.1 and it stays false.
            double bi = dispToDev / _tileMeta.Resolutions[level];
            if (bi >= 1.0 && bi < 1.05)
                perfectMatch = true;
            else if (bi < 1.0 && bi > 0.95)
                perfectMatch = true;

            return level;
        }

        /// <summary>
        /// 根据瓦片的级数以及屏幕的范围计算出所需要请求的瓦片的列表
        /// </summary>
        /// <param name="lodLevel"></param>
        /// <param name="dispRect"></param>
        /// <returns></returns>
        private List<TileRequestInfo> GetRequestTiles(int lodLevel, Envelope dispRect)
        {
            // 判断级数是否合法
            if(lodLevel < 0 || lodLevel >= _tileMeta.LodCount)
            {
                throw new ArgumentException("请求的瓦片级不合法");
            }

            // 计算需要请求的范围（地理坐标）
            double x1 = dispRect.XMin, y1 = dispRect.YMin, x2 = dispRect.XMax, y2 = dispRect.YMax;
            double xMin = 0, yMin = 0, xMax = 0, yMax = 0;

            // The map-space rectangle is first turned into a longitude/latitude rectangle for the
            // current coordinate type, and CalcRequestTiles then lists the tiles covering it.
            switch (_coordType)
            {
                case CoordType.Original:
                    // For Original the two corners go through the offsets and ToWgs, as in XyToLb.
                    _tileMeta.ToWgs(x1+_xOffset, y1+_yOffset, out xMin, out yMin);
                    _tileMeta.ToWgs(x2+_xOffset, y2+_yOffset, out xMax, out yMax);
                    break;
                case CoordType.GeoCoord:
                    xMin = dispRect.XMin + _xOffset;
                    xMax = dispRect.XMax + _xOffset;
                    yMin = dispRect.YMin + _yOffset;
                    yMax = dispRect.YMax + _yOffset;
                    break;
                case CoordType.GaussCoord:
                case CoordType.UserDefineCoord:
                case CoordType.Param74Coord:
                    {
                        double x3, y3, x4, y4;
                        x3 = y3 = x4 = y4 = 0;
                        // The two diagonal corners seed the extent, then the other two corners
                        // widen it, each only on the sides it is paired with: x3 and y3 can lower
                        // the minimums, and x4 and y4 can raise the maximums.
                        _coordTrans.GaussToWgs(x1, y1, out x3, out y3);
                        _coordTrans.GaussToWgs(x2, y2, out x4, out y4);
                        xMin = x3;
                        xMax = x4;
                        yMin = y3;
                        yMax = y4;

                        _coordTrans.GaussToWgs(x1, y2, out x3, out y4);
                        _coordTrans.GaussToWgs(x2, y1, out x4, out y3);
                        xMin = xMin < x3 ? xMin : x3;
                        xMax = xMax > x4 ? xMax : x4;
                        yMin = yMin < y3 ? yMin : y3;
                        yMax = yMax > y4 ? yMax : y4;
                        // Example: with MiddleLine = 117 the band runs from 111 to 123. A request
                        // spanning 105 to 110 yields no tiles, and one spanning 110 to 115 is cut
                        // to 111 to 115.
                        if (xMax < _coordTrans.MiddleLine - 6)
                        {
                            // 落到中线左侧区域外的不考虑了(6度带会落入两个点的拼接区影像断裂)
                            return new List<TileRequestInfo>();
                        }
                        if (xMin > _coordTrans.MiddleLine + 6)
                        {
                            // 落到中线右侧区域外的不考虑了
                            return new List<TileRequestInfo>();
                        }
                        if (xMin < _coordTrans.MiddleLine - 6)
                            xMin = _coordTrans.MiddleLine - 6;
                        if (xMax > _coordTrans.MiddleLine + 6)
                            xMax = _coordTrans.MiddleLine + 6;
                    }
                    break;
            }

            RectangleD rect;
            rect = new RectangleD();
            // The top-left corner is (xMin, yMax); CalcRequestTiles recovers yMin as the top minus
            // the height.
            rect.TopLeft.X = xMin;
            rect.TopLeft.Y = yMax;
            rect.Width = xMax - xMin;
            rect.Height = yMax - yMin;
            return CalcRequestTiles(rect, lodLevel);
        }

        /// <summary>
        /// Clamps the extent to TileMeta's longitude and latitude limits, converts its corners to
        /// tile coordinates and lists every tile in the inclusive column and row ranges. A level
        /// out of range throws IndexOutOfRangeException.
        /// </summary>
        private List<TileRequestInfo> CalcRequestTiles(RectangleD mapExtent, int lodLevel)
        {
            if (lodLevel < 0 || lodLevel >= _tileMeta.LodCount)
            {
                throw new IndexOutOfRangeException("请求计算的瓦片级别不合法");
            }

            double xMin = mapExtent.TopLeft.X;
            double xMax = mapExtent.TopLeft.X + mapExtent.Width;
            double yMax = mapExtent.TopLeft.Y;
            double yMin = mapExtent.TopLeft.Y - mapExtent.Height;

            // 得到的计算范围要控制在瓦片可以表达的范围内。
            if (xMin < TileMeta.LongitudeMin)
                xMin = TileMeta.LongitudeMin;
            if (xMax > TileMeta.LongitudeMax)
                xMax = TileMeta.LongitudeMax;
            if (yMax > TileMeta.LatitudeMax)
                yMax = TileMeta.LatitudeMax;
            if (yMin < TileMeta.LatitudeMin)
                yMin = TileMeta.LatitudeMin;

            double resolution = _tileMeta.Resolutions[lodLevel];
            // Tile span in tile units is the resolution times TileSize pixels; for example, 2 ×
            // 256 = 512.
            double rectSize = resolution * _tileMeta.TileSize;

            List<TileRequestInfo> tileRequests = new List<TileRequestInfo>();
            
            double x1, x2, y2, y3;
            _tileMeta.FromWgs(xMin, yMax, out x1, out y3);
            _tileMeta.FromWgs(xMax, yMin, out x2, out y2);

            // Example: with XOrigin = −1000 and a 512-unit span, x1 = 100 falls in column
            // floor(1100 / 512) = 2 and x2 = 1200 in column floor(2200 / 512) = 4, so columns 2 to
            // 4 are requested.
            int xStart = (int)Math.Floor((x1 - _tileMeta.XOrigin) / rectSize);
            int xEnd = (int)Math.Floor((x2 - _tileMeta.XOrigin) / rectSize);

            int yStart, yEnd;
            // With YReverse, row indices grow with the tile Y coordinate from YOrigin. Otherwise
            // they grow downward from YOrigin, so the top edge y3 gives the first row.
            if (_tileMeta.YReverse)
            {
                yStart = (int)Math.Floor((y2 - _tileMeta.YOrigin) / rectSize);
                yEnd = (int)Math.Floor((y3 - _tileMeta.YOrigin) / rectSize);
			}
			else
			{
                yStart = (int)Math.Floor((_tileMeta.YOrigin - y3) / rectSize);
                yEnd = (int)Math.Floor((_tileMeta.YOrigin - y2) / rectSize);
			}
            
            // Both ends are inclusive; if an end index is below its start, nothing is added and
            // the list is empty.
            for (int i = xStart; i <= xEnd; i++)
            {
                for (int j = yStart; j <= yEnd; j++)
                {
                    TileRequestInfo tq = new TileRequestInfo();
                    tq.Col = i;
                    tq.Row = j;
                    tq.Level = lodLevel;
                    tileRequests.Add(tq);
                }
            }

            return tileRequests;
        }

        /// <summary>
        /// 根据给定请求时的信息，查找正在绘制过程中的瓦片。
        /// </summary>
        /// <param name="tile"></param>
        /// <returns></returns>
        private TileDrawingInfo FindDrawingTile(TileRequestInfo tile)
        {
            // A linear search by level, row and column. It returns null when the tile is not in
            // the current list, and the handlers then ignore that response.
            lock (_drawingTiles)
            {
                foreach (TileDrawingInfo tdi in _drawingTiles)
                {
                    if (tdi.Level == tile.Level && tdi.Row == tile.Row && tdi.Col == tile.Col)
                    {
                        return tdi;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Opens the tile image according to how the requester stored it, and returns null for any
        /// other storage kind. ProjectTile disposes whatever this returns, including the tile's own
        /// TileImage in the bitmap case.
        /// </summary>
        private Image LoadOriginalTileImage(TileRequestInfo tile)
        {
            switch (tile.StoreType)
            {
                case TileStoreType.BitmapStore:
                    return tile.TileImage;
                case TileStoreType.MemoryStore:
                    // GDI+ needs the stream for the image's lifetime, so it is left open.
                    return Image.FromStream(new MemoryStream(tile.TileBytes));
                case TileStoreType.FileStore:
                    // Reading the whole file into memory first means the image keeps no handle on
                    // the cached file.
                    return Image.FromStream(new MemoryStream(File.ReadAllBytes(tile.TilePath)));
                default:
                    return null;
            }
        }

        /// <summary>
        /// 处理瓦片准备就绪后的事件（应答线程）
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandleTileReady(object sender, TileEventHandlerArgs e)
        {
            // 如果是错误则直接返回
            TileRequestInfo tri = e.Tri;
            // Runs on a requester thread for each arriving tile. Responses without request info,
            // or not in the Ready state, are dropped without resetting the timeout clock. Accepted
            // responses reset the clock before projection starts.
            if (tri == null)
                return;
            if (tri.TileStatus != TileRequestState.Ready)
                return;

            UpdateLastResponseTime();

            TileDrawingInfo tdi = FindDrawingTile(tri);
            if (tdi == null)
                return;

            // 将获得的地图瓦片转换为用户自定义投影
            if (_limitCpuCore)
            {
                lock (_criticalProjection)
                {
                    ProjectTile(tri, tdi);
                }
            }
            else
            {
                ProjectTile(tri, tdi);
            }

            // A tile becomes Ready only with an image. A failed projection leaves Image null and
            // the tile is marked Failed, which still lets the poll loop finish.
            if (tdi.Image != null)
                tdi.State = TileDrawingState.Ready;
            else
                tdi.State = TileDrawingState.Failed;
        }

        /// <summary>
        /// Marks a failed tile so the poll loop stops waiting on it; unlike HandleTileReady, it
        /// does not reset the timeout clock.
        /// </summary>
        private void HandleTileFailed(object sender, TileEventHandlerArgs e)
        {
            // 如果是错误则直接返回
            TileRequestInfo tri = e.Tri;
            if (tri == null)
                return;

            TileDrawingInfo tdi = FindDrawingTile(tri);
            if (tdi == null)
                return;

            tdi.Image = null;
            tdi.State = TileDrawingState.Failed;
        }

        /// <summary>
        /// Turns a received tile into a drawable image plus the envelope to draw it at, according
        /// to the coordinate type. Any exception is logged and leaves Image null, which
        /// HandleTileReady turns into Failed.
        /// </summary>
        private void ProjectTile(TileRequestInfo tri, TileDrawingInfo tdi)
        {
            try
            {
                Envelope tileEnvelope = _tileMeta.GetTileRect(tri.Level, tri.Row, tri.Col);
                string tileCachePath;

                // 缓存原始瓦片
                if (!_noWriteCache && tri.StoreType == TileStoreType.MemoryStore)
                {
                    tileCachePath = TileHelper.GetTileCachePath(tri, CoordType.Original);

                    if (!File.Exists(tileCachePath))
                        TileHelper.CacheTile(tri.TileBytes, tri, CoordType.Original);
                }
            
                switch (_coordType)
                {
                    case CoordType.Original:
                        {
                            Image sourceImage = LoadOriginalTileImage(tri);

                            // The tile is copied into a bitmap 4 pixels larger, leaving a 2-pixel
                            // transparent border, and the envelope is widened by 2.5 pixel widths
                            // on every side. Example: a 256-pixel tile spanning 512 units has 2
                            // units per pixel, so each side grows by 5 units and the image is 260
                            // pixels wide.
                            Bitmap resampleImage = new Bitmap(sourceImage.Width + 4, sourceImage.Height + 4, PixelFormat.Format32bppArgb);
                            using (Graphics graphics = Graphics.FromImage(resampleImage))
                            {
                                graphics.DrawImage(sourceImage, 2, 2, sourceImage.Width, sourceImage.Height);
                            }

                            double pixelEnvelopeSize = (tileEnvelope.XMax - tileEnvelope.XMin) / sourceImage.Width;
                            sourceImage.Dispose();

                            tdi.XMin = tileEnvelope.XMin - 2.5 * pixelEnvelopeSize;
                            tdi.XMax = tileEnvelope.XMax + 2.5 * pixelEnvelopeSize;
                            tdi.YMin = tileEnvelope.YMin - 2.5 * pixelEnvelopeSize;
                            tdi.YMax = tileEnvelope.YMax + 2.5 * pixelEnvelopeSize;
                            tdi.Image = resampleImage;
                        }
                        break;
                    case CoordType.GeoCoord:
                        {
                            TileProjectInfo tpi = new TileProjectInfo();
                            tpi.Level = tri.Level;
                            tpi.X = tri.Col;
                            tpi.Y = tri.Row;
                            tpi.Scale = tri.Scale;
                            tpi.wxMin = tileEnvelope.XMin;
                            tpi.wxMax = tileEnvelope.XMax;
                            tpi.wyMax = tileEnvelope.YMax;
                            tpi.wyMin = tileEnvelope.YMin;

                            // The cached projected image is read unless a scheme is named. On a
                            // hit only the envelope is computed. On a miss the tile is reprojected
                            // from the original, which is then disposed, and the result is cached
                            // when writes are allowed.
                            if (!_noReadCache)
                                tpi.Project = TileHelper.LoadCache(tri, _coordType);
                            if (tpi.Project != null)
                            {
                                TileProjectGeodetic.CalcRect(_tileMeta, ref tpi);
                            }
                            else
                            {
                                tpi.Original = LoadOriginalTileImage(tri);
                                TileProjectGeodetic.Excute(_tileMeta, ref tpi);
                                tpi.Original.Dispose();

                                if (!_noWriteCache && tpi.Project != null)
                                    TileHelper.CacheTile(tpi.Project, tri, _coordType);
                            }

                            tdi.Image = tpi.Project;
                            tdi.XMin = tpi.XMin;
                            tdi.XMax = tpi.XMax;
                            tdi.YMin = tpi.YMin;
                            tdi.YMax = tpi.YMax;
                        }
                        break;
                    case CoordType.GaussCoord:
                    case CoordType.UserDefineCoord:
                    case CoordType.Param74Coord:
                        {
                            TileProjectInfo tpi = new TileProjectInfo();
                            tpi.Level = tri.Level;
                            tpi.X = tri.Col;
                            tpi.Y = tri.Row;
                            tpi.Scale = tri.Scale;
                            tpi.wxMin = tileEnvelope.XMin;
                            tpi.wxMax = tileEnvelope.XMax;
                            tpi.wyMax = tileEnvelope.YMax;
                            tpi.wyMin = tileEnvelope.YMin;
                            
                            // The cache logic matches the GeoCoord case, with the configured
                            // TileProject doing the resampling.
                            if (!_noReadCache)
                                tpi.Project = TileHelper.LoadCache(tri, _coordType);
                            if (tpi.Project != null)
                            {
                                _tileProject.CalcRect(ref tpi);
                            }
                            else
                            {
                                tpi.Original = LoadOriginalTileImage(tri);
                                _tileProject.SamplingQuick(ref tpi);
                                tpi.Original.Dispose();

                                if (!_noWriteCache && tpi.Project != null)
                                    TileHelper.CacheTile(tpi.Project, tri, _coordType);
                            }

                            tdi.Image = tpi.Project;
                            tdi.XMin = tpi.XMin;
                            tdi.XMax = tpi.XMax;
                            tdi.YMin = tpi.YMin;
                            tdi.YMax = tpi.YMax;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                _log.WriteLog("地图绘制异常：" + ex.ToString());
                tdi.Image = null;
            }
        }

        /// <summary>
        /// Two envelopes count as equal when all four sides differ by less than 0.000001.
        /// </summary>
        private bool RectEqual(Envelope rec1, Envelope rec2)
        {
            return Math.Abs(rec1.XMin - rec2.XMin) < 0.000001
                   && Math.Abs(rec1.XMax - rec2.XMax) < 0.000001
                   && Math.Abs(rec1.YMax - rec2.YMax) < 0.000001
                   && Math.Abs(rec1.YMin - rec2.YMin) < 0.000001;
        }

        /// <summary>
        /// 投影的瓦片当前绘制信息保存列表
        /// </summary>
        private List<TileDrawingInfo> _drawingTiles = null;
        /// <summary>
        /// Result of the latest Draw; only window drawing can set it to true.
        /// </summary>
        private bool _lastDrawCanceled = false;
        /// <summary>
        /// Replaced by the configured render timeout in UpdateConfig; IsTimedOut uses it for window
        /// drawing.
        /// </summary>
        private int _renderTimeOut = 20000; // 默认 20秒
        /// <summary>
        /// IsTimedOut uses this for every non-window device type; it is set only here.
        /// </summary>
        private int _printerTimeout = 60000; // 默认 60秒
        /// <summary>
        /// Draw sets it to true for window drawing and to false for every other path; it gates
        /// MiddleDrawing.
        /// </summary>
        private bool _allowMiddleDraw = false;

        /// <summary>
        /// Guards Draw against starting while a draw is already running.
        /// </summary>
        private bool _isDrawing = false;

        /// <summary>
        /// The display of the draw in progress, null otherwise; it also serves as the lock for the
        /// response timestamp.
        /// </summary>
        private IDisplay _drawingDisplay = null;

        /// <summary>
        /// Kept when the URL has a recognized host but none of its fragments match, and the value
        /// is not in the four-field form.
        /// </summary>
        private TileType _tileType = TileType.AnyMap;
        private TileMeta _tileMeta = null;
        private CoordType _coordType = CoordType.Original;

        /// <summary>
        /// Built by UpdateConfig for the projected types and used by the point conversions,
        /// CalcBound and GetRequestTiles.
        /// </summary>
        private CoordTrans _coordTrans = null;
        private TileProject _tileProject = null;

        private bool _limitCpuCore = false;
		/// <summary>
		/// Only its identity matters: it is the lock object that serializes projection when
		/// _limitCpuCore is set.
		/// </summary>
		private string _criticalProjection = "单核投影";
        private AutoResetEvent _autoDispEvent = new AutoResetEvent(false);

        private DebugLog _log = DebugLog.Log;
        /// <summary>
        /// A default until UpdateConfig sets the configured high-resolution factor; DrawRect uses
        /// it as the lower bound of the scale requested per tile.
        /// </summary>
        private double _tileScale = 2;
        /// <summary>
        /// Both cache flags are set again at the start of every Draw.
        /// </summary>
        private bool _noWriteCache = false;
        private bool _noReadCache = false;

        private Config _config;
        private string _configScheme;
        /// <summary>
        /// The URL as given, or just its first field when the four-field form was used.
        /// </summary>
        private string _deprecatedUrl;

        /// <summary>
        /// The offsets are added going from map to tile or geographic values and subtracted going
        /// back; UpdateConfig sets them to zero for Original.
        /// </summary>
        private double _xOffset;
        private double _yOffset;

        /// <summary>
        /// Time of the last accepted tile, read by IsTimedOut under the lock on _drawingDisplay.
        /// </summary>
        private DateTime _lastResponseTime;
	}
}
