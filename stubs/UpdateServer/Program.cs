// Stand-in for the launcher's update server and log server, for trying the launcher on this machine.
// GET answers with the file at that path under the folder, with its Content-Length, or 404; POST answers 200 and prints the body.
// Usage: dotnet run --project stubs/UpdateServer -- PORT FOLDER
using System;
using System.IO;
using System.Net;

namespace UpdateServer
{
    /// <summary>
    /// 更新服务器与日志服务器的替身
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("serving " + folder + " on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                string path = Path.Combine(folder, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/'));
                if (request.HttpMethod == "POST")
                {
                    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                    {
                        Console.WriteLine("POST " + request.Url.AbsolutePath + " " + reader.ReadToEnd());
                    }
                }
                else if (File.Exists(path))
                {
                    byte[] data = File.ReadAllBytes(path);
                    response.ContentLength64 = data.Length;
                    response.OutputStream.Write(data, 0, data.Length);
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.Close();
            }
        }
    }
}
