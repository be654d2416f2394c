// Stand-in for the Google and Baidu tile services, which this machine cannot reach. The layer
// reaches it as its HTTP proxy (the ProxyURL setting), so it receives the services' own URLs. It
// reads x, y, z and the scale from them and answers a PNG tile drawn from those numbers; anything
// else gets 404.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TileServer
{
    public class TileHttpServer : IDisposable
    {
        private static readonly object DrawLock = new object();
        private readonly TcpListener _listener;
        private int _requestCount;

        /// <summary>
        /// Listens on 127.0.0.1 at the port; 0 takes a free one.
        /// </summary>
        public TileHttpServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public string ProxyUrl
        {
            get { return "http://127.0.0.1:" + Port + "/"; }
        }

        /// <summary>
        /// Requests received so far.
        /// </summary>
        public int RequestCount
        {
            get { return _requestCount; }
        }

        public static void Main(string[] args)
        {
            using (TileHttpServer server = new TileHttpServer(int.Parse(args[0])))
            {
                Console.WriteLine("Tile service stand-in at " + server.ProxyUrl);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                ServeRequest(client);
            }
            catch (IOException)
            {
                // The client went away before the answer was written.
            }
        }

        private void ServeRequest(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string requestLine = reader.ReadLine() ?? "";
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                Interlocked.Increment(ref _requestCount);

                string[] parts = requestLine.Split(' ');
                string url = parts.Length > 1 ? parts[1] : "";
                Match x = Regex.Match(url, @"(?<![A-Za-z])x=(-?\d+)");
                Match y = Regex.Match(url, @"(?<![A-Za-z])y=(-?\d+)");
                Match z = Regex.Match(url, @"(?<![A-Za-z])z=(\d+)");
                Match scale = Regex.Match(url, @"scaler?=(\d+)");
                if (!x.Success || !y.Success || !z.Success)
                {
                    Respond(stream, "404 Not Found", "text/plain", Encoding.ASCII.GetBytes("Not a tile: " + url));
                    return;
                }
                Respond(stream, "200 OK", "image/png", DrawTile(int.Parse(x.Groups[1].Value), int.Parse(y.Groups[1].Value),
                    int.Parse(z.Groups[1].Value), scale.Success ? int.Parse(scale.Groups[1].Value) : 1));
            }
        }

        /// <summary>
        /// A square of 256 x scale pixels in a colour made from x, y and z, with a dark border and
        /// the text "z/x/y".
        /// </summary>
        public static byte[] DrawTile(int x, int y, int z, int scale)
        {
            int size = 256 * scale;
            // libgdiplus draws text on one thread at a time only.
            lock (DrawLock)
            using (Bitmap bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, 12 * scale))
            using (MemoryStream png = new MemoryStream())
            {
                graphics.Clear(TileColor(x, y, z));
                graphics.DrawRectangle(Pens.DimGray, 0, 0, size - 1, size - 1);
                graphics.DrawString(z + "/" + x + "/" + y, font, Brushes.Black, 8 * scale, 8 * scale);
                bitmap.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        public static Color TileColor(int x, int y, int z)
        {
            return Color.FromArgb(255, 64 + ((x * 53 + z * 17) & 127), 64 + ((y * 97 + z * 29) & 127), 64 + (((x + y) * 31 + z * 71) & 127));
        }

        private static void Respond(Stream stream, string status, string contentType, byte[] body)
        {
            byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + contentType
                + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(header, 0, header.Length);
            stream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
