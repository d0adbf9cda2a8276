/*
 * Runs a loopback HTTP server on a background thread for tests. The constructor borrows a free
 * port from a TcpListener, then listens on it. Serve answers one request at a time until the
 * listener closes. Tests preload Files, read Requests to see which paths were fetched and in what
 * order, and set Missing to produce a truncated reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GameLauncher.Tests
{
    /// <summary>
    /// 测试用的本机http服务 GET返回Files中该路径的内容 POST原样返回请求体 Requests记录每次请求的路径 Missing大于0时声明的长度多出Missing字节 发完即断开
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        public long Missing;
        public string Url { get; }

        public LocalServer()
        {
            // Port 0 makes the system choose a free port, which is read and released for
            // HttpListener to claim.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port + "/";
            tcp.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var body = new MemoryStream();
                // Serve runs on its own thread, so adds are locked.
                lock (Requests)
                {
                    Requests.Add(context.Request.Url.AbsolutePath);
                }
                if (context.Request.HttpMethod == "POST")
                {
                    context.Request.InputStream.CopyTo(body);
                }
                else if (Files.TryGetValue(context.Request.Url.AbsolutePath, out byte[] file))
                {
                    body.Write(file, 0, file.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Declaring Missing extra bytes and then aborting leaves the client short; a
                // 20-byte body with Missing 100 is announced as 120.
                context.Response.ContentLength64 = body.Length + Missing;
                body.WriteTo(context.Response.OutputStream);
                if (Missing > 0)
                {
                    context.Response.Abort();
                    continue;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
