/*
 * Downloads a batch of map tiles without blocking the caller. StartRequests hands the work to the
 * thread pool, where tiles already cached on disk are marked ready first and every other tile gets
 * its own asynchronous HTTP request with a 5 second timeout. A JPEG, PNG or GIF response puts the
 * bytes on the tile and raises TileReadyEvent; errors and other content start a fresh request
 * until a retry limit is passed, and then TileFailedEvent fires. _rss holds in-flight attempts
 * under a lock, and _stopRequested, set by AbortRequests, stops further requests and events. All
 * events are raised on pool threads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.IO;

using System.Windows.Forms;

namespace City.Common.Bms
{
    public class TileEventHandlerArgs : EventArgs
    {
        public readonly TileRequestInfo Tri;

        public TileEventHandlerArgs(TileRequestInfo tile)
        {
            this.Tri = tile;
        }
    }

    public class TileRequester
    {
        TileType _tileType = TileType.AnyMap;

        public event TileReadyHandler    TileReadyEvent;
        public event TileFailedHandler   TileFailedEvent;

        /// <summary>
        /// Copied from the constructor argument, but the TileRequestInfo objects are shared, so
        /// status, path and bytes are written back onto the caller's objects.
        /// </summary>
        List<TileRequestInfo> _tris = new List<TileRequestInfo>();
        TileMeta _tileMeta = null;

        /// <summary>
        /// One attempt for one tile; each retry builds a new instance with RetryTimes one higher.
        /// </summary>
        public class RequestState
        {
            public TileRequestInfo Tile = null;
            public HttpWebRequest Request = null;
            public Int32 RetryTimes = 0;
        }

        /// <summary>
        /// In-flight attempts, guarded by lock(_rss); DoRetry retries an attempt only if it can
        /// still remove it from here.
        /// </summary>
        List<RequestState> _rss = new List<RequestState>();
        bool _stopRequested = false;
        string _proxyUrl = null;
        string _customUrl = null;

        public TileRequester(TileType tileType, TileMeta tileMeta, TileRequestInfo[] tris, string proxyUrl, string customUrl)
        {
            _tileType = tileType;
            _tileMeta = tileMeta;

            _proxyUrl = proxyUrl;
            _customUrl = customUrl;

            _tris.AddRange(tris);
            // Raises the process-wide connection limit to at least 32 so many tile requests can
            // run in parallel; a higher existing value is kept.
            if (ServicePointManager.DefaultConnectionLimit < 32)
                ServicePointManager.DefaultConnectionLimit = 32;
        }

        public void StartRequests()
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.RequestTilesAsync));
        }

        public void AbortRequests()
        {
            // Only sets the flag: requests already sent keep running, but their results raise no
            // events.
            _stopRequested = true;
        }

        private void OnTileCached(object state)
        {
            try
            {
                // Handler exceptions are swallowed here; cached and downloaded tiles raise the
                // same TileReadyEvent.
                if (TileReadyEvent == null || _stopRequested)
                {
                    return;
                }
                else
                {
                    TileReadyEvent(this, new TileEventHandlerArgs(state as TileRequestInfo));
                }
            }
            catch { }
        }

        private void OnTileReady(object state)
        {
            try
            {
                if (TileReadyEvent == null || _stopRequested)
                {
                    return;
                }
                else
                {
                    TileReadyEvent(this, new TileEventHandlerArgs(state as TileRequestInfo));
                }
            }
            catch { }
        }

        private void OnTileFailed(object state)
        {
            try
            {
                if (TileFailedEvent == null || _stopRequested)
                {
                    return;
                }
                else
                {
                    TileFailedEvent(this, new TileEventHandlerArgs(state as TileRequestInfo));
                }
            }
            catch { }
        }

        // 线程方法，请求地图切片
        private void RequestTilesAsync(Object state)
        {
            // 已经有缓存的地图切片从地图切片请求接口列表中剔除
            for (int i = _tris.Count - 1; i >= 0; i--)
            {
                if (_stopRequested)
                {
                    break;
                }

                // A tile whose cache file exists for CoordType.Original is marked Ready with
                // StoreType FileStore and reported on its own pool thread, so the second pass
                // skips it.
                var tri = _tris[i];
                tri.TileType = _tileType;
                var strTileFile = TileHelper.GetTileCachePath(tri, CoordType.Original);
                if (File.Exists(strTileFile))
                {
                    tri.TilePath = strTileFile;
                    tri.StoreType = TileStoreType.FileStore;
                    tri.TileStatus = TileRequestState.Ready;
                    if (TileReadyEvent != null)
                    {
                        System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(this.OnTileCached), tri);
                    }
                }
            }

            // The second pass sends one request per tile not yet Ready; RequestTile returns false
            // when no URL can be built or the request cannot start, and such a tile fails at once
            // without retrying.
            for (int i = 0; i < _tris.Count; i++)
            {
                if (_stopRequested)
                {
                    return;
                }

                var tri = _tris[i];

                if (tri.TileStatus == TileRequestState.Ready)
                {
                    continue;
                }

                if (!RequestTile(tri)) DoFail(new RequestState { Tile = tri });
            }
        }

        // 每个切片单独发送异步请求，请求完成时会主动发出回调消息
        private bool RequestTile(TileRequestInfo tri, int retryTimes = 0)
        {
             string urlTemplate;
            tri.TileType = _tileType;

            // A custom URL template, when given, takes the place of the metadata's template for
            // every tile type.
            if (string.IsNullOrEmpty(_customUrl))
            {
                urlTemplate = _tileMeta.GetBaseUrl(tri.TileType);
                if (string.IsNullOrEmpty(urlTemplate)) return false;
            }
            else
            {
                urlTemplate = _customUrl;
            }
            
            // 生成切片请求地址
            string url = _tileMeta.GenarateUrl(urlTemplate, tri.Level, tri.Row, tri.Col, tri.Scale);

            if (string.IsNullOrEmpty(url)) return false;

            RequestState rs = new RequestState { RetryTimes = retryTimes };

            // 设置请求参数
            try
            {
                rs.Request = _tileMeta.CreateHttpWebRequest(url, _proxyUrl);
            }
            catch (Exception ex)
            {
                // An invalid URL shows a message box from a worker thread; the caller then fails
                // the tile, as for every false return.
                MessageBox.Show("URL 格式有误：" + url + Environment.NewLine + ex.Message);
                return false;
            }

            rs.Tile = tri;

            // Added before BeginGetResponse so that a callback that runs at once can still find
            // and remove it.
            lock (_rss)
            {
                _rss.Add(rs);
            }

            // 发送异步请求
            IAsyncResult result;
            try
            {
                result = (IAsyncResult)rs.Request.BeginGetResponse(new AsyncCallback(RespCallback), rs);
                // After 5000 ms without completion TimeoutCallback aborts the request, which makes
                // RespCallback see a WebException and retry or fail; executeOnlyOnce is true, so
                // the wait fires once.
                ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle, new WaitOrTimerCallback(TimeoutCallback), rs, 5000, true);
                return true;
            }
            catch
            {
                // If sending throws, the attempt is withdrawn and the caller fails the tile.
                lock (_rss)
                {
                    _rss.Remove(rs);
                }
                return false;
            }
        }

        // 线程方法，停止请求
        private void AbortTilesAsync(Object state)
        {
            if (_rss == null) return;
            lock (_rss)
            {
                foreach (RequestState rs in _rss)
                {
                    try
                    {
                        if (rs.Request != null) rs.Request.Abort();
                    }
                    catch { }
                }

                _rss.Clear();
            }
        }

        // 重试切片下载
        private void DoRetry(RequestState rs)
        {
            bool bRemoved = false;
            lock (_rss)
            {
                // The removal decides ownership: if the attempt was already gone, or a stop was
                // requested, nothing is retried.
                bRemoved = _rss.Remove(rs);
            }

            if (!_stopRequested && bRemoved)
            {
                // A retry that cannot even start fails the tile with the old attempt's state.
                if (!RequestTile(rs.Tile, rs.RetryTimes + 1)) DoFail(rs);
            }
        }

        // 请求切片下载失败
        private void DoFail(RequestState rs)
        {
            lock (_rss)
            {
                _rss.Remove(rs);
            }

            // The Failed status is set even after a stop request; only the event is held back
            // then.
            rs.Tile.TileStatus = TileRequestState.Failed;

            OnTileFailed(rs.Tile);
        }

        // HTTP请求返回事件
        private void RespCallback(IAsyncResult asyncResult)
        {
            try
            {
                RequestState rs = (RequestState)asyncResult.AsyncState;
                HttpWebRequest request = rs.Request;

                WebResponse response = null;
                Stream stream = null;
                long contentLength = 0;
                string contentType = null;

                try
                {
                    response = request.EndGetResponse(asyncResult);
                    stream = response.GetResponseStream();
                    contentLength = response.ContentLength;
                    contentType = response.ContentType;

                    // After a stop the response is closed and the tile gets neither a status
                    // change nor an event.
                    if (_stopRequested)
                    {
                        response.Close();
                        return;
                    }
                }
                catch (WebException e)
                {
                    // A cancel, including the timeout abort, and other web errors fail after more
                    // than 5 retries.
                    switch (e.Status)
                    {
                        case WebExceptionStatus.RequestCanceled:
                            if (rs.RetryTimes > 5) DoFail(rs); else DoRetry(rs);
                            break;
                        default:
                            // Worked count: the first attempt has RetryTimes 0, retries follow
                            // through RetryTimes 6, and that one fails, seven attempts in all.
                            if (rs.RetryTimes > 5) DoFail(rs); else DoRetry(rs);
                            break;
                    }

                    if (response != null) response.Close();
                    return;
                }
                catch
                {
                    // Non-web errors use a limit of 30: RetryTimes 0 through 31, 32 attempts, the
                    // last of which fails.
                    if (rs.RetryTimes > 30) DoFail(rs); else DoRetry(rs);
                    if (response != null) response.Close();
                    return;
                }

                // A text, JSON or XML body is taken as a failed tile rather than image data, and
                // retried under the 30 limit.
                if (contentType.Contains("text") || contentType.Contains("json") || contentType.Contains("xml"))
                {
                    if (rs.RetryTimes > 30) DoFail(rs); else DoRetry(rs);
                    if (response != null) response.Close();
                    return;
                }
                else if (contentType.Contains("image/jpeg") || contentType.Contains("image/png") || contentType.Contains("image/gif"))
                {
                    byte[] bytes = null;
                    try
                    {
                        using (BinaryReader br = new BinaryReader(stream))
                        {
                            // With a known length exactly that many bytes are read; when the
                            // server sends no length (ContentLength -1) the whole stream is copied
                            // instead.
                            if (response.ContentLength >= 0)
                            {
                                bytes = br.ReadBytes((int)response.ContentLength);
                            }
                            else
                            {
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    stream.CopyTo(ms);
                                    bytes = ms.ToArray();
                                }
                            }
                        }
                        response.Close();
                    }
                    catch
                    {
                        if (rs.RetryTimes > 30) DoFail(rs); else DoRetry(rs);
                        if (response != null) response.Close();
                        return;
                    }

                    // Removed before the tile is marked Ready, so the attempt is no longer in
                    // flight when the event fires.
                    lock (_rss)
                    {
                        _rss.Remove(rs);
                    }

                    rs.Tile.StoreType = TileStoreType.MemoryStore;
                    rs.Tile.TileBytes = bytes;
                    rs.Tile.TileStatus = TileRequestState.Ready;

                    OnTileReady(rs.Tile);
                }
                else
                {
                    // Any other content type is retried under the same 30 limit.
                    if (rs.RetryTimes > 30) DoFail(rs); else DoRetry(rs);
                    if (response != null) response.Close();
                    return;
                }
            }
            catch (System.Exception ex)
            {
                // An exception that reaches this point is only logged, and this attempt then
                // brings the tile no retry, failure or event.
                DebugLog.Log.WriteLog(ex.Message);
            }
        }

        // 超时处理
        private void TimeoutCallback(object state, bool timedOut)
        {
            // A completed request also signals the wait handle; only a real timeout aborts.
            if (!timedOut) return;
            
            RequestState rs = (RequestState)state;
            if (rs.Request != null) rs.Request.Abort();
        }
    }
}
