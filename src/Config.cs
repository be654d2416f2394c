/*
 * Loads and saves viewer settings in an XML file and manages tile cache folders under the
 * executable's folder. LoadFile first reads global values into the instance fields and Current,
 * trying the /GoogleMapConfig root and then any root element. If a scheme name is given and found,
 * it builds a new ConfigScheme from that Scheme element, fills each missing value from the global
 * one, and replaces Current with it. SaveFile updates an existing file in place and writes either
 * the global block, with a second copy under a Google child, or one named Scheme element. The
 * private Get helpers share one lookup rule, and the static helpers build cache folder paths.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace City.Common.Bms
{
    /// <summary>
    /// Holds the global settings and the active scheme. The field initializers are the defaults,
    /// and they stay whenever the file lacks a value or a value fails to parse.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Read from the Encode element's inner text. Only the global branch of SaveFile writes it
        /// back.
        /// </summary>
        public string Encode = "";
        /// <summary>
        /// Stays at 3000 when the RenderTimeOut element is missing or its text is not a whole
        /// number.
        /// </summary>
        public int RenderTimeOut = 3000;
        /// <summary>
        /// Taken from the "open" attribute of the Debug element. SaveFile writes it as "True" or
        /// "False", which bool.TryParse reads back.
        /// </summary>
        public bool EnableDebug = false;
        /// <summary>
        /// The one value that SaveFile writes at the root in both its global and scheme modes.
        /// </summary>
        public int HighResolution = 2;
        /// <summary>
        /// LoadFile replaces this with a new object when a scheme is loaded. A reference to the old
        /// ConfigScheme held elsewhere then keeps the global values.
        /// </summary>
        public ConfigScheme Current = new ConfigScheme();
       

        /// <summary>
        /// The config file sits in the folder of the running executable. For example,
        /// "C:\App\viewer.exe" gives "C:\App\JallaLor_Config.xml".
        /// </summary>
        public static string ConfigFilePath
        {
            get
            {
                // Trimming both kinds of separator leaves exactly one backslash before the file
                // name, whether or not BaseDirectory ends in one.
                string sPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                return sPath + "\\JallaLor_Config.xml";
            }
        }
        /// <summary>
        /// Returns the cache root plus a subfolder for the tile type. The four provider-level types
        /// give one folder level, and the layer types give a nested folder such as &lt;provider
        /// folder&gt;\satellite_image\. Any value not listed, such as TileType.AnyMap, leaves tail
        /// empty, so the cache root itself comes back.
        /// </summary>
        public static string GetTileBufferPath(TileType tileType)
        {
            string sPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            sPath = sPath + "\\GarnebexWMTSCache\\";
            // Starts empty so that an unmatched enum value adds nothing to the root path.
            string tail = "";
            switch (tileType)
            {
                case TileType.GoogleMap: tail = "googlemap\\"; break;
                case TileType.BaiduMap: tail = "baidumap\\"; break;
                case TileType.Tianditu: tail = "tianditu\\"; break;
                case TileType.AMap: tail = "amap\\"; break;
                case TileType.GoogleVector: tail = "googlemap\\vector_map\\"; break;
                case TileType.GoogleSatellite: tail = "googlemap\\satellite_image\\"; break;
                case TileType.GoogleRoadName: tail = "googlemap\\roadname_data\\"; break;
                case TileType.BaiduVector: tail = "baidumap\\vector_map\\"; break;
                case TileType.BaiduSatellite: tail = "baidumap\\satellite_image\\"; break;
                case TileType.BaiduRoadName: tail = "baidumap\\roadname_data\\"; break;
                case TileType.TiandituVector: tail = "tianditu\\vector_map\\"; break;
                case TileType.TiandituVectorLabel: tail = "tianditu\\vector_label\\"; break;
                case TileType.TiandituSatellite: tail = "tianditu\\satellite_image\\"; break;
                case TileType.TiandituSatelliteLabel: tail = "tianditu\\satellite_label\\"; break;
                case TileType.AMapVector: tail = "amap\\vector_map\\"; break;
                case TileType.AMapSatellite: tail = "amap\\satellite_image\\"; break;
                case TileType.AMapRoadName: tail = "amap\\roadname_data\\"; break;
            }
            // The result always ends in a backslash, because both the root and every tail end in
            // one.
            return sPath + tail;
        }
        /// <summary>
        /// Empties a cache folder but keeps the folder itself. Returns false only when the folder
        /// does not exist. It still returns true when some deletes failed, because those exceptions
        /// are swallowed.
        /// </summary>
        public static bool ClearTileBuffer(TileType tileType)
        {
            string sPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            sPath = sPath + "\\GarnebexWMTSCache\\";
            // Only the four provider-level types narrow the target. AnyMap, and any other value
            // that the switch does not list, leave the whole cache root as the target.
            if (tileType != TileType.AnyMap)
            {
                switch (tileType)
                {
                    case TileType.GoogleMap: sPath += "googlemap\\"; break;
                    case TileType.BaiduMap: sPath += "baidumap\\"; break;
                    case TileType.Tianditu: sPath += "tianditu\\"; break;
                    case TileType.AMap: sPath += "amap\\"; break;
                }
            }
            if (!Directory.Exists(sPath)) return false;
            foreach (string file in Directory.GetFiles(sPath))
            {
                // A file that cannot be deleted, for example one that is locked, is skipped and
                // the loop goes on.
                try { File.Delete(file); }
                catch { }
            }
            foreach (string dir in Directory.GetDirectories(sPath))
            {
                // Deletes each subfolder recursively. A failure leaves that subfolder in place,
                // and the rest are still tried.
                try { Directory.Delete(dir, true); }
                catch { }
            }
            return true;
        }
        /// <summary>
        /// Lists the name attribute of each Scheme element directly under the root, whatever the
        /// root is called, in document order. Schemes without a name or with an empty name are
        /// skipped. Duplicate names are all kept.
        /// </summary>
        public static string[] GetSchemeNames(string filePath)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                // A missing or malformed file leaves doc empty, so the loop below finds nothing
                // and an empty array comes back rather than an exception.
                doc.Load(filePath);
            }
            catch { }
            List<string> lst = new List<string>();
            foreach (XmlNode schemeNode in doc.SelectNodes("/*/Scheme"))
            {
                string schemeName = null;
                // A null path means the Scheme element itself is read.
                if (!GetString(schemeNode, null, "name", ref schemeName)) continue;
                if (string.IsNullOrEmpty(schemeName)) continue;
                lst.Add(schemeName);
            }
            return lst.ToArray();
        }

        /// <summary>
        /// Starts from a new instance, so any value the file lacks keeps its field default.
        /// </summary>
        public static Config Load(string filePath, string schemeName = null)
        {
            Config obj = new Config();
            obj.LoadFile(filePath, schemeName);
            return obj;
        }
        /// <summary>
        /// Only overwrites values that the file supplies. Calling it on an instance that was
        /// already loaded keeps earlier values for anything this file lacks. A load failure is
        /// swallowed and leaves doc empty, so every lookup misses and nothing changes.
        /// </summary>
        public void LoadFile(string filePath, string schemeName = null)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(filePath);
            }
            catch { }

            if (!GetString(doc, "/GoogleMapConfig/Encode", null, ref Encode))
                GetString(doc, "/*/Encode", null, ref Encode);
            if (!GetString(doc, "/GoogleMapConfig/ProxyURL", null, ref Current.ProxyUrl))
                GetString(doc, "/*/ProxyURL", null, ref Current.ProxyUrl);
            if (!GetBoolean(doc, "/GoogleMapConfig/Rectification", "use", ref Current.Rectification))
                GetBoolean(doc, "/*/Rectification", "use", ref Current.Rectification);
            if (!GetString(doc, "/GoogleMapConfig/RestoreBox", null, ref Current.RestoreBox))
                GetString(doc, "/*/RestoreBox", null, ref Current.RestoreBox);
            if (!GetInt32(doc, "/GoogleMapConfig/RenderTimeOut", null, ref RenderTimeOut))
                GetInt32(doc, "/*/RenderTimeOut", null, ref RenderTimeOut);
            if (!GetBoolean(doc, "/GoogleMapConfig/Debug", "open", ref EnableDebug))
                GetBoolean(doc, "/*/Debug", "open", ref EnableDebug);
            if (!GetInt32(doc, "/GoogleMapConfig/HighResolution", null, ref HighResolution))
                GetInt32(doc, "/*/HighResolution", null, ref HighResolution);
            // The fallback looks under a Google child, which is where SaveFile writes its second
            // copy of CustomUrl.
            if (!GetString(doc, "/GoogleMapConfig/CustomUrl", null, ref Current.CustomUrl))
                GetString(doc, "/*/Google/CustomUrl", null, ref Current.CustomUrl);

            // The DynamicProject element supplies the projection switch and type through its "use"
            // and "type" attributes.
            XmlNode node = doc.SelectSingleNode("/GoogleMapConfig/DynamicProject");
            if (node == null)
                node = doc.SelectSingleNode("/*/Google/DynamicProject");
            if (node != null)
            {
                // A missing or unparsable attribute leaves the earlier value in place.
                GetBoolean(node, null, "use", ref Current.EnableProjection);
                GetString(node, null, "type", ref Current.Projection.Type);
            }
            // In the main layout GeoCoord sits inside DynamicProject. In the fallback it sits
            // directly under Google, which matches the layout that SaveFile writes there.
            XmlNode geoNode = doc.SelectSingleNode("/GoogleMapConfig/DynamicProject/GeoCoord");
            if (geoNode == null)
                geoNode = doc.SelectSingleNode("/*/Google/GeoCoord");
            if (geoNode != null)
            {
                GetDouble(geoNode, null, "xoffset", ref Current.Projection.GeoCoord.XOffset);
                GetDouble(geoNode, null, "yoffset", ref Current.Projection.GeoCoord.YOffset);
            }
            // Same two layouts as GeoCoord. Each of the five attributes falls back on its own.
            XmlNode gaussNode = doc.SelectSingleNode("/GoogleMapConfig/DynamicProject/GaussCoord");
            if (gaussNode == null)
                gaussNode = doc.SelectSingleNode("/*/Google/GaussCoord");
            if (gaussNode != null)
            {
                GetString(gaussNode, null, "ellipsetype", ref Current.Projection.GaussCoord.EllipseType);
                GetDouble(gaussNode, null, "middleline", ref Current.Projection.GaussCoord.MiddleLine);
                GetDouble(gaussNode, null, "xoffset", ref Current.Projection.GaussCoord.XOffset);
                GetDouble(gaussNode, null, "yoffset", ref Current.Projection.GaussCoord.YOffset);
                GetString(gaussNode, null, "referencepoint", ref Current.Projection.GaussCoord.ReferencePoint);
            }
            // UserDefineCoord uses the same pair of layouts. Its point pairs are read from
            // PointsPair/PointPair beneath it.
            XmlNode userDefNode = doc.SelectSingleNode("/GoogleMapConfig/DynamicProject/UserDefineCoord");
            if (userDefNode == null)
                userDefNode = doc.SelectSingleNode("/*/Google/UserDefineCoord");
            if (userDefNode != null)
            {
                GetString(userDefNode, null, "ellipsetype", ref Current.Projection.UserCoord.EllipseType);
                GetDouble(userDefNode, null, "middleline", ref Current.Projection.UserCoord.MiddleLine);
                GetDouble(userDefNode, null, "xoffset", ref Current.Projection.UserCoord.XOffset);
                GetDouble(userDefNode, null, "yoffset", ref Current.Projection.UserCoord.YOffset);
                // The pairs in the file replace the ones held, so loading twice keeps one copy.
                XmlNodeList nodes = userDefNode.SelectNodes("PointsPair/PointPair");
                if (nodes != null)
                {
                    // Clearing happens only when the element is found. A file without
                    // UserDefineCoord leaves the held pairs untouched.
                    Current.Projection.UserCoord.PointPairs.Clear();
                    foreach (XmlNode ppNode in nodes)
                    {
                        // Pt1 takes the longitude and latitude attributes, and Pt2 takes the x and
                        // y attributes. A missing attribute leaves that coordinate as a new PointD
                        // holds it.
                        PointD Pt1 = new PointD();
                        PointD Pt2 = new PointD();
                        GetDouble(ppNode, null, "longitude", ref Pt1.X);
                        GetDouble(ppNode, null, "latitude", ref Pt1.Y);
                        GetDouble(ppNode, null, "x", ref Pt2.X);
                        GetDouble(ppNode, null, "y", ref Pt2.Y);
                        Current.Projection.UserCoord.PointPairs.Add(new PointPair(Pt1, Pt2));
                    }
                }
            }

            // Without a scheme name, Current keeps the global values just read.
            if (string.IsNullOrEmpty(schemeName)) return;
            XmlNode sNode = null; 
            // Matches with a case-sensitive comparison among the Scheme children of whatever the
            // root is. The first match wins, so later schemes with the same name are ignored.
            foreach (XmlNode schemeNode in doc.SelectNodes("/*/Scheme"))
            {
                string schemeName2 = null;
                if (!GetString(schemeNode, null, "name", ref schemeName2)) continue;
                if (string.Compare(schemeName, schemeName2) != 0) continue;
                sNode = schemeNode;
                break;
            }
            // An unknown scheme name leaves Current holding the global values.
            if (sNode == null) return;
            // At this point Current still holds the globals, so each value below comes from the
            // scheme element or, failing that, is copied from the global one.
            ConfigScheme scheme = new ConfigScheme();
            // For RestoreBox, ProxyUrl and CustomUrl an empty string counts as missing. For
            // example, <RestoreBox/> in a scheme gives "", which falls back to the global
            // RestoreBox. The projection strings below accept an empty value as it stands.
            if (!GetString(sNode, "RestoreBox", null, ref scheme.RestoreBox) || string.IsNullOrEmpty(scheme.RestoreBox)) scheme.RestoreBox = Current.RestoreBox;
            if (!GetString(sNode, "ProxyURL", null, ref scheme.ProxyUrl) || string.IsNullOrEmpty(scheme.ProxyUrl)) scheme.ProxyUrl = Current.ProxyUrl;
            // Boolean and double values fall back when the element or attribute is missing or the
            // text does not parse.
            if (!GetBoolean(sNode, "Rectification", "use", ref scheme.Rectification)) scheme.Rectification = Current.Rectification;
            if (!GetString(sNode, "CustomUrl", null, ref scheme.CustomUrl) || string.IsNullOrEmpty(scheme.CustomUrl)) scheme.CustomUrl = Current.CustomUrl;
            if (!GetBoolean(sNode, "DynamicProject", "use", ref scheme.EnableProjection)) scheme.EnableProjection = Current.EnableProjection;
            if (!GetString(sNode, "DynamicProject", "type", ref scheme.Projection.Type)) scheme.Projection.Type = Current.Projection.Type;
            // In a scheme, GeoCoord, GaussCoord and UserDefineCoord are direct children of the
            // Scheme element, not of DynamicProject. This matches what the scheme branch of
            // SaveFile writes.
            if (!GetDouble(sNode, "GeoCoord", "xoffset", ref scheme.Projection.GeoCoord.XOffset)) scheme.Projection.GeoCoord.XOffset = Current.Projection.GeoCoord.XOffset;
            if (!GetDouble(sNode, "GeoCoord", "yoffset", ref scheme.Projection.GeoCoord.YOffset)) scheme.Projection.GeoCoord.YOffset = Current.Projection.GeoCoord.YOffset;
            if (!GetString(sNode, "GaussCoord", "ellipsetype", ref scheme.Projection.GaussCoord.EllipseType)) scheme.Projection.GaussCoord.EllipseType = Current.Projection.GaussCoord.EllipseType;
            if (!GetDouble(sNode, "GaussCoord", "middleline", ref scheme.Projection.GaussCoord.MiddleLine)) scheme.Projection.GaussCoord.MiddleLine = Current.Projection.GaussCoord.MiddleLine;
            if (!GetDouble(sNode, "GaussCoord", "xoffset", ref scheme.Projection.GaussCoord.XOffset)) scheme.Projection.GaussCoord.XOffset = Current.Projection.GaussCoord.XOffset;
            if (!GetDouble(sNode, "GaussCoord", "yoffset", ref scheme.Projection.GaussCoord.YOffset)) scheme.Projection.GaussCoord.YOffset = Current.Projection.GaussCoord.YOffset;
            if (!GetString(sNode, "GaussCoord", "referencepoint", ref scheme.Projection.GaussCoord.ReferencePoint)) scheme.Projection.GaussCoord.ReferencePoint = Current.Projection.GaussCoord.ReferencePoint;
            if (!GetString(sNode, "UserDefineCoord", "ellipsetype", ref scheme.Projection.UserCoord.EllipseType)) scheme.Projection.UserCoord.EllipseType = Current.Projection.UserCoord.EllipseType;
            if (!GetDouble(sNode, "UserDefineCoord", "middleline", ref scheme.Projection.UserCoord.MiddleLine)) scheme.Projection.UserCoord.MiddleLine = Current.Projection.UserCoord.MiddleLine;
            if (!GetDouble(sNode, "UserDefineCoord", "xoffset", ref scheme.Projection.UserCoord.XOffset)) scheme.Projection.UserCoord.XOffset = Current.Projection.UserCoord.XOffset;
            if (!GetDouble(sNode, "UserDefineCoord", "yoffset", ref scheme.Projection.UserCoord.YOffset)) scheme.Projection.UserCoord.YOffset = Current.Projection.UserCoord.YOffset;
            {
                // Pairs under the scheme replace the global ones. The global list is copied when
                // the scheme has none.
                XmlNodeList nodes = sNode.SelectNodes("UserDefineCoord/PointsPair/PointPair");
                // Example: with 2 global pairs, a scheme with no PointPair elements ends with
                // those 2 pairs. A scheme with 1 pair ends with only that 1 pair.
                if (nodes.Count > 0)
                {
                    foreach (XmlNode ppNode in nodes)
                    {
                        PointD Pt1 = new PointD();
                        PointD Pt2 = new PointD();
                        GetDouble(ppNode, null, "longitude", ref Pt1.X);
                        GetDouble(ppNode, null, "latitude", ref Pt1.Y);
                        GetDouble(ppNode, null, "x", ref Pt2.X);
                        GetDouble(ppNode, null, "y", ref Pt2.Y);
                        scheme.Projection.UserCoord.PointPairs.Add(new PointPair(Pt1, Pt2));
                    }
                } else {
                    // The scheme's list starts empty on a new ConfigScheme, so it ends holding
                    // just the global entries.
                    scheme.Projection.UserCoord.PointPairs.AddRange(Current.Projection.UserCoord.PointPairs);
                }
            }
            // The values from the scheme take effect only here, after every field has been
            // resolved.
            Current = scheme;
        }

        /// <summary>
        /// Reads the existing file first, so elements this method does not touch, and other
        /// schemes, survive the save. Each element is looked up and created only when it is
        /// missing, so repeated saves do not duplicate elements.
        /// </summary>
        public void SaveFile(string filePath, string schemeName = null)
        {
            XmlDocument doc = new XmlDocument();
            try 
            {
                // A missing file or one that fails to parse leaves doc empty. The code below then
                // builds a fresh root.
                if (File.Exists(filePath)) doc.Load(filePath);
            }
            catch { }

            XmlNode root = doc.SelectSingleNode("/GoogleMapConfig");
            if (root == null)
                doc.RemoveAll();
            if (root == null)
                root = doc.AppendChild(doc.CreateElement("GoogleMapConfig"));
            // Written before the branch, so HighResolution is saved in both the global and the
            // scheme modes.
            XmlElement node = (XmlElement)root.SelectSingleNode("HighResolution");
            if (node == null) node = (XmlElement)root.AppendChild(doc.CreateElement("HighResolution"));
            node.InnerText = HighResolution.ToString();

            // Global mode writes root-level elements from the instance fields and Current.
            // Existing Scheme elements are left as they are.
            if (string.IsNullOrEmpty(schemeName))
            {
                XmlNode encNode = root.SelectSingleNode("Encode");
                if (encNode == null)
                    encNode = root.AppendChild(doc.CreateElement("Encode"));
                encNode.InnerText = Encode;
                
                XmlNode proxyNode = root.SelectSingleNode("ProxyURL");
                if (proxyNode == null)
                    proxyNode = root.AppendChild(doc.CreateElement("ProxyURL"));
                proxyNode.InnerText = Current.ProxyUrl;
                
                XmlElement rectNode = (XmlElement)root.SelectSingleNode("Rectification");
                if (rectNode == null)
                    rectNode = (XmlElement)root.AppendChild(doc.CreateElement("Rectification"));
                // bool.ToString gives "True" or "False", which GetBoolean parses back without
                // regard to case.
                rectNode.SetAttribute("use", Current.Rectification.ToString());

                XmlNode restoreNode = root.SelectSingleNode("RestoreBox");
                if (restoreNode == null)
                    restoreNode = root.AppendChild(doc.CreateElement("RestoreBox"));
                restoreNode.InnerText = Current.RestoreBox;
                XmlNode timeoutNode = root.SelectSingleNode("RenderTimeOut");
                if (timeoutNode == null)
                    timeoutNode = root.AppendChild(doc.CreateElement("RenderTimeOut"));
                timeoutNode.InnerText = RenderTimeOut.ToString();
                XmlElement debugNode = (XmlElement)root.SelectSingleNode("Debug");
                if (debugNode == null)
                    debugNode = (XmlElement)root.AppendChild(doc.CreateElement("Debug"));
                debugNode.SetAttribute("open", EnableDebug.ToString());
                XmlElement customNode = (XmlElement)root.SelectSingleNode("CustomUrl");
                if (customNode == null)
                    customNode = (XmlElement)root.AppendChild(doc.CreateElement("CustomUrl"));
                customNode.InnerText = Current.CustomUrl;
                // The base URLs come from Current. The global form and the Google copy both
                // receive them.
                XmlNode mapNode = root.SelectSingleNode("MapBaseUrl");
                if (mapNode == null)
                    mapNode = root.AppendChild(doc.CreateElement("MapBaseUrl"));
                mapNode.InnerText = Current.MapUrl;
                XmlNode satelliteNode = root.SelectSingleNode("SatelliteBaseUrl");
                if (satelliteNode == null)
                    satelliteNode = root.AppendChild(doc.CreateElement("SatelliteBaseUrl"));
                satelliteNode.InnerText = Current.SatelliteUrl;
                XmlNode roadnameNode = root.SelectSingleNode("RoadNameBaseUrl");
                if (roadnameNode == null)
                    roadnameNode = root.AppendChild(doc.CreateElement("RoadNameBaseUrl"));
                roadnameNode.InnerText = Current.RoadNameUrl;
                // GeoCoord, GaussCoord and UserDefineCoord go inside DynamicProject, which is the
                // layout that LoadFile's first lookups expect.
                XmlNode projectNode = root.SelectSingleNode("DynamicProject");
                if (projectNode == null)
                    projectNode = root.AppendChild(doc.CreateElement("DynamicProject"));
                ((XmlElement)projectNode).SetAttribute("use", Current.EnableProjection.ToString());
                ((XmlElement)projectNode).SetAttribute("type", Current.Projection.Type);
                XmlElement geoNode = (XmlElement)projectNode.SelectSingleNode("GeoCoord");
                if (geoNode == null)
                    geoNode = (XmlElement)projectNode.AppendChild(doc.CreateElement("GeoCoord"));
                // double.ToString here and double.TryParse in GetDouble both use the current
                // culture, so the text reads back on a machine with the same culture settings.
                geoNode.SetAttribute("xoffset", Current.Projection.GeoCoord.XOffset.ToString());
                geoNode.SetAttribute("yoffset", Current.Projection.GeoCoord.YOffset.ToString());
                XmlElement gaussNode = (XmlElement)projectNode.SelectSingleNode("GaussCoord");
                if (gaussNode == null)
                    gaussNode = (XmlElement)projectNode.AppendChild(doc.CreateElement("GaussCoord"));
                gaussNode.SetAttribute("middleline", Current.Projection.GaussCoord.MiddleLine.ToString());
                gaussNode.SetAttribute("ellipsetype", Current.Projection.GaussCoord.EllipseType);
                gaussNode.SetAttribute("xoffset", Current.Projection.GaussCoord.XOffset.ToString());
                gaussNode.SetAttribute("yoffset", Current.Projection.GaussCoord.YOffset.ToString());
                gaussNode.SetAttribute("referencepoint", Current.Projection.GaussCoord.ReferencePoint);
                XmlElement userdefNode = (XmlElement)projectNode.SelectSingleNode("UserDefineCoord");
                if (userdefNode == null)
                    userdefNode = (XmlElement)projectNode.AppendChild(doc.CreateElement("UserDefineCoord"));
                userdefNode.SetAttribute("middleline", Current.Projection.UserCoord.MiddleLine.ToString());
                userdefNode.SetAttribute("ellipsetype", Current.Projection.UserCoord.EllipseType);
                userdefNode.SetAttribute("xoffset", Current.Projection.UserCoord.XOffset.ToString());
                userdefNode.SetAttribute("yoffset", Current.Projection.UserCoord.YOffset.ToString());
                XmlNode pairsNode = userdefNode.SelectSingleNode("PointsPair");
                if (pairsNode == null)
                    pairsNode = userdefNode.AppendChild(doc.CreateElement("PointsPair"));
                // RemoveAll drops the old PointPair children, so the list is rewritten rather than
                // appended to. For example, 5 pairs in the file and 3 held leave 3 after the save.
                pairsNode.RemoveAll();
                for (int i = 0; i < Current.Projection.UserCoord.PointPairs.Count; i++)
                {
                    PointD Pt1 = Current.Projection.UserCoord.PointPairs[i].Pt1;
                    PointD Pt2 = Current.Projection.UserCoord.PointPairs[i].Pt2;
                    XmlElement pairNode = (XmlElement)pairsNode.AppendChild(doc.CreateElement("PointPair"));
                    pairNode.SetAttribute("longitude", Pt1.X.ToString());
                    pairNode.SetAttribute("latitude", Pt1.Y.ToString());
                    pairNode.SetAttribute("x", Pt2.X.ToString());
                    pairNode.SetAttribute("y", Pt2.Y.ToString());
                }
                //兼容老程序
                XmlNode googleNode = root.SelectSingleNode("Google");
                // In the Google copy, GeoCoord, GaussCoord and UserDefineCoord sit directly under
                // Google rather than inside its DynamicProject. These are the paths that
                // LoadFile's fallback lookups read.
                if (googleNode == null)
                    googleNode = root.AppendChild(doc.CreateElement("Google"));
                customNode = (XmlElement)googleNode.SelectSingleNode("CustomUrl");
                if (customNode == null)
                    customNode = (XmlElement)googleNode.AppendChild(doc.CreateElement("CustomUrl"));
                customNode.InnerText = Current.CustomUrl;
                mapNode = googleNode.SelectSingleNode("MapBaseUrl");
                if (mapNode == null)
                    mapNode = googleNode.AppendChild(doc.CreateElement("MapBaseUrl"));
                mapNode.InnerText = Current.MapUrl;
                satelliteNode = googleNode.SelectSingleNode("SatelliteBaseUrl");
                if (satelliteNode == null)
                    satelliteNode = googleNode.AppendChild(doc.CreateElement("SatelliteBaseUrl"));
                satelliteNode.InnerText = Current.SatelliteUrl;
                roadnameNode = googleNode.SelectSingleNode("RoadNameBaseUrl");
                if (roadnameNode == null)
                    roadnameNode = googleNode.AppendChild(doc.CreateElement("RoadNameBaseUrl"));
                roadnameNode.InnerText = Current.RoadNameUrl;
                projectNode = googleNode.SelectSingleNode("DynamicProject");
                if (projectNode == null)
                    projectNode = googleNode.AppendChild(doc.CreateElement("DynamicProject"));
                ((XmlElement)projectNode).SetAttribute("use", Current.EnableProjection.ToString());
                ((XmlElement)projectNode).SetAttribute("type", Current.Projection.Type);
                // The same local variables are reused. From here on they point at children of
                // googleNode, not of the root.
                geoNode = (XmlElement)googleNode.SelectSingleNode("GeoCoord");
                if (geoNode == null)
                    geoNode = (XmlElement)googleNode.AppendChild(doc.CreateElement("GeoCoord"));
                geoNode.SetAttribute("xoffset", Current.Projection.GeoCoord.XOffset.ToString());
                geoNode.SetAttribute("yoffset", Current.Projection.GeoCoord.YOffset.ToString());
                gaussNode = (XmlElement)googleNode.SelectSingleNode("GaussCoord");
                if (gaussNode == null)
                    gaussNode = (XmlElement)googleNode.AppendChild(doc.CreateElement("GaussCoord"));
                gaussNode.SetAttribute("middleline", Current.Projection.GaussCoord.MiddleLine.ToString());
                gaussNode.SetAttribute("ellipsetype", Current.Projection.GaussCoord.EllipseType);
                gaussNode.SetAttribute("xoffset", Current.Projection.GaussCoord.XOffset.ToString());
                gaussNode.SetAttribute("yoffset", Current.Projection.GaussCoord.YOffset.ToString());
                gaussNode.SetAttribute("referencepoint", Current.Projection.GaussCoord.ReferencePoint);
                userdefNode = (XmlElement)googleNode.SelectSingleNode("UserDefineCoord");
                if (userdefNode == null)
                    userdefNode = (XmlElement)googleNode.AppendChild(doc.CreateElement("UserDefineCoord"));
                userdefNode.SetAttribute("middleline", Current.Projection.UserCoord.MiddleLine.ToString());
                userdefNode.SetAttribute("ellipsetype", Current.Projection.UserCoord.EllipseType);
                userdefNode.SetAttribute("xoffset", Current.Projection.UserCoord.XOffset.ToString());
                userdefNode.SetAttribute("yoffset", Current.Projection.UserCoord.YOffset.ToString());
                pairsNode = userdefNode.SelectSingleNode("PointsPair");
                if (pairsNode == null)
                    pairsNode = userdefNode.AppendChild(doc.CreateElement("PointsPair"));
                // Clears old pairs so that this copy lists exactly the held pairs, just like the
                // root copy.
                pairsNode.RemoveAll();
                for (int i = 0; i < Current.Projection.UserCoord.PointPairs.Count; i++)
                {
                    PointD Pt1 = Current.Projection.UserCoord.PointPairs[i].Pt1;
                    PointD Pt2 = Current.Projection.UserCoord.PointPairs[i].Pt2;
                    XmlElement pairNode = (XmlElement)pairsNode.AppendChild(doc.CreateElement("PointPair"));
                    pairNode.SetAttribute("longitude", Pt1.X.ToString());
                    pairNode.SetAttribute("latitude", Pt1.Y.ToString());
                    pairNode.SetAttribute("x", Pt2.X.ToString());
                    pairNode.SetAttribute("y", Pt2.Y.ToString());
                }
            }
            else
            {
                // Looks for the scheme among the root's Scheme children with the same
                // case-sensitive match that LoadFile uses.
                XmlNode sNode = null;
                foreach (XmlNode schemeNode in root.SelectNodes("Scheme"))
                {
                    string schemeName2 = null;
                    if (!GetString(schemeNode, null, "name", ref schemeName2)) continue;
                    if (string.Compare(schemeName, schemeName2) != 0) continue;
                    sNode = schemeNode;
                    break;
                }
                // A new scheme is appended at the end of the root with its name attribute set.
                // GetSchemeNames then lists it.
                if (sNode == null)
                {
                    sNode = root.AppendChild(doc.CreateElement("Scheme"));
                    (sNode as XmlElement).SetAttribute("name", schemeName);
                }

                // Scheme mode writes only the values a scheme can override. Encode, RenderTimeOut,
                // EnableDebug and the base URLs stay global and are not written here.
                XmlNode restoreNode = sNode.SelectSingleNode("RestoreBox");
                if (restoreNode == null)
                    restoreNode = sNode.AppendChild(doc.CreateElement("RestoreBox"));
                restoreNode.InnerText = Current.RestoreBox;

                XmlNode proxyNode = sNode.SelectSingleNode("ProxyURL");
                if (proxyNode == null)
                    proxyNode = sNode.AppendChild(doc.CreateElement("ProxyURL"));
                proxyNode.InnerText = Current.ProxyUrl;
                XmlElement rectNode = (XmlElement)sNode.SelectSingleNode("Rectification");
                if (rectNode == null)
                    rectNode = (XmlElement)sNode.AppendChild(doc.CreateElement("Rectification"));
                rectNode.SetAttribute("use", Current.Rectification.ToString());
                
                XmlElement customNode = (XmlElement)sNode.SelectSingleNode("CustomUrl");
                if (customNode == null)
                    customNode = (XmlElement)sNode.AppendChild(doc.CreateElement("CustomUrl"));
                customNode.InnerText = Current.CustomUrl;
                XmlElement projectNode = (XmlElement)sNode.SelectSingleNode("DynamicProject");
                if (projectNode == null)
                    projectNode = (XmlElement)sNode.AppendChild(doc.CreateElement("DynamicProject"));
                projectNode.SetAttribute("use", Current.EnableProjection.ToString());
                projectNode.SetAttribute("type", Current.Projection.Type);
                // Placed directly under the Scheme element, where LoadFile's scheme lookups read
                // GeoCoord, GaussCoord and UserDefineCoord.
                XmlElement geoNode = (XmlElement)sNode.SelectSingleNode("GeoCoord");
                if (geoNode == null)
                    geoNode = (XmlElement)sNode.AppendChild(doc.CreateElement("GeoCoord"));
                geoNode.SetAttribute("xoffset", Current.Projection.GeoCoord.XOffset.ToString());
                geoNode.SetAttribute("yoffset", Current.Projection.GeoCoord.YOffset.ToString());
                XmlElement gaussNode = (XmlElement)sNode.SelectSingleNode("GaussCoord");
                if (gaussNode == null)
                    gaussNode = (XmlElement)sNode.AppendChild(doc.CreateElement("GaussCoord"));
                gaussNode.SetAttribute("middleline", Current.Projection.GaussCoord.MiddleLine.ToString());
                gaussNode.SetAttribute("ellipsetype", Current.Projection.GaussCoord.EllipseType);
                gaussNode.SetAttribute("xoffset", Current.Projection.GaussCoord.XOffset.ToString());
                gaussNode.SetAttribute("yoffset", Current.Projection.GaussCoord.YOffset.ToString());
                gaussNode.SetAttribute("referencepoint", Current.Projection.GaussCoord.ReferencePoint);
                XmlElement userdefNode = (XmlElement)sNode.SelectSingleNode("UserDefineCoord");
                if (userdefNode == null)
                    userdefNode = (XmlElement)sNode.AppendChild(doc.CreateElement("UserDefineCoord"));
                userdefNode.SetAttribute("middleline", Current.Projection.UserCoord.MiddleLine.ToString());
                userdefNode.SetAttribute("ellipsetype", Current.Projection.UserCoord.EllipseType);
                userdefNode.SetAttribute("xoffset", Current.Projection.UserCoord.XOffset.ToString());
                userdefNode.SetAttribute("yoffset", Current.Projection.UserCoord.YOffset.ToString());
                XmlNode pairsNode = userdefNode.SelectSingleNode("PointsPair");
                if (pairsNode == null)
                    pairsNode = userdefNode.AppendChild(doc.CreateElement("PointsPair"));
                // Rewrites this scheme's pairs from Current. A scheme saved with an empty list has
                // no PointPair elements, so on the next load it inherits the global pairs.
                pairsNode.RemoveAll();
                for (int i = 0; i < Current.Projection.UserCoord.PointPairs.Count; i++)
                {
                    PointD Pt1 = Current.Projection.UserCoord.PointPairs[i].Pt1;
                    PointD Pt2 = Current.Projection.UserCoord.PointPairs[i].Pt2;
                    XmlElement pairNode = (XmlElement)pairsNode.AppendChild(doc.CreateElement("PointPair"));
                    pairNode.SetAttribute("longitude", Pt1.X.ToString());
                    pairNode.SetAttribute("latitude", Pt1.Y.ToString());
                    pairNode.SetAttribute("x", Pt2.X.ToString());
                    pairNode.SetAttribute("y", Pt2.Y.ToString());
                }
            }
            // Unlike the load above, a failure here is not caught, so an error such as an
            // unwritable path reaches the caller.
            doc.Save(filePath);
        }
        /// <summary>
        /// The Get helpers return false and leave the value unchanged when the node or attribute is
        /// missing or does not parse. An empty path means the given node itself, and an empty
        /// attribute means its inner text.
        /// </summary>
        private static bool GetBoolean(XmlNode root, string path, string attribute, ref bool value)
        {
            XmlNode node = null;
            if (string.IsNullOrEmpty(path)) node = root;
            else node = root.SelectSingleNode(path);
            if (node == null) return false;
            bool parsed;
            // bool.TryParse accepts "true" or "false" in any case, with surrounding white space.
            // Text such as "1" or "yes" fails and keeps the old value.
            if (string.IsNullOrEmpty(attribute)) { if (!bool.TryParse(node.InnerText, out parsed)) return false; }
            else if (node.Attributes[attribute] == null || !bool.TryParse(node.Attributes[attribute].Value, out parsed)) return false;
            value = parsed;
            return true;
        }
        private static bool GetDouble(XmlNode root, string path, string attribute, ref double value)
        {
            XmlNode node = null;
            if (string.IsNullOrEmpty(path)) node = root;
            else node = root.SelectSingleNode(path);
            if (node == null) return false;
            double parsed;
            // Parsing follows the current culture, so a decimal separator that differs from it
            // makes the parse fail and keeps the old value.
            if (string.IsNullOrEmpty(attribute)) { if (!double.TryParse(node.InnerText, out parsed)) return false; }
            else if (node.Attributes[attribute] == null || !double.TryParse(node.Attributes[attribute].Value, out parsed)) return false;
            value = parsed;
            return true;
        }
        private static bool GetString(XmlNode root, string path, string attribute, ref string value)
        {
            XmlNode node = null;
            if (string.IsNullOrEmpty(path)) node = root;
            else node = root.SelectSingleNode(path);
            if (node == null) return false;
            // Unlike the other helpers, reading inner text never fails once the node exists. An
            // empty element returns true with "", which is why LoadFile checks for empty strings
            // on some fields.
            if (string.IsNullOrEmpty(attribute)) value = node.InnerText;
            else
            {
                // Only a missing attribute returns false. An attribute that is present but empty
                // returns true and sets value to "".
                if (node.Attributes[attribute] == null) return false;
                else value = node.Attributes[attribute].Value;
            }
            return true;
        }
        private static bool GetInt32(XmlNode root, string path, string attribute, ref int value)
        {
            XmlNode node = null;
            if (string.IsNullOrEmpty(path)) node = root;
            else node = root.SelectSingleNode(path);
            if (node == null) return false;
            int parsed;
            // Decimal text such as "3000.5", or a number outside the int range, fails to parse, so
            // the old value is kept.
            if (string.IsNullOrEmpty(attribute)) { if (!int.TryParse(node.InnerText, out parsed)) return false; }
            else if (node.Attributes[attribute] == null || !int.TryParse(node.Attributes[attribute].Value, out parsed)) return false;
            value = parsed;
            return true;
        }
    }

}
