/*
 * Wraps WebRequest calls for the launcher. One GET copies its XML body to disk through
 * FileHelper's per-node writer, and another hands its XML nodes to a callback. There are JSON and
 * XML POSTs, plus a zip GET extracted through FileHelper.DownLoadZip. Every call runs
 * synchronously on the calling thread and blocks until its response has been processed.
 */
using GameLauncher.File;
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Xml;

namespace GameLauncher
{
    /// <summary>
    /// http帮助类 GameLauncher.File
    /// </summary>
    public sealed class HttpHelper
    {
        /// <summary>
        /// Set once by the static constructor before first use; the private setter keeps it fixed.
        /// </summary>
        public static HttpHelper Instance { get; private set; }
        static HttpHelper()
        {
            Instance = new HttpHelper();
        }

        private HttpHelper()
        {
            // ServicePointManager is process-wide, so this limit on concurrent connections per
            // host applies to every request the launcher makes.
            ServicePointManager.DefaultConnectionLimit = 80;//设置连接数 防止下载文件被建立多个连接导致超时
        }

        /// <summary>
        /// 下载容量小于2g的文件
        /// </summary>
        /// <param name="destinationUrl">下载地址</param>
        /// <param name="downPath">保存路径</param>
        /// <param name="onDownFinish">下载完成回调</param>
        public void DownLoadFile(string destinationUrl, string downPath, Action onDownFinish)
        {
            WebRequest request = WebRequest.Create(destinationUrl);
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // Each streamed node goes straight to WriterXML, so the file at downPath is built
                // while the response is read.
                FileHelper.Instance.ReaderXML(response.GetResponseStream(), (reader) =>
                {
                    FileHelper.Instance.WriterXML(downPath, reader);
                });
                response.Close();
            }
            // Runs only when nothing threw, after the response is disposed and the writer has been
            // closed by the root end tag.
            if (onDownFinish != null)
            {
                onDownFinish();
            }
        }

        public void Request(string url, Action<XmlReader> onRequestFinish)
        {
            WebRequest request = WebRequest.Create(url);
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // onRequestFinish is called once per XML node, not once per response, so callers
                // must check NodeType and Name themselves.
                FileHelper.Instance.ReaderXML(response.GetResponseStream(), (reader) =>
                {
                    if(onRequestFinish != null)
                    {
                        onRequestFinish(reader);
                    }
                });
                response.Close();
            }
        }

        public void PostRequestJson(string url, string jsonContent)
        {
            try
            {
                // ContentLength must be the UTF-8 byte count, not the string length: ten
                // characters, two of them Chinese, encode to 14 bytes.
                var data = Encoding.UTF8.GetBytes(jsonContent);

                //声明一个HttpWebRequest请求
                var request = (HttpWebRequest)HttpWebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json;charset=utf-8";
                request.ContentLength = data.Length;

                //获取请求流
                var stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);

                // The response body is never read. Any failure, including a non-success status
                // that GetResponse raises as WebException, ends in the message box below rather
                // than reaching the caller.
                WebResponse response = request.GetResponse();

                if (response != null)
                {
                    response.Close();
                }
                stream.Flush();
                stream.Close();
                stream.Dispose();
                request.Abort();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// 下载容量小于2g的文件
        /// </summary>
        /// <param name="url">下载地址</param>
        /// <param name="onStream">下载完成回调 MemoryStream</param>
        /// <param name="onProgress">下载进度 下载字节总数 响应字节总数</param>
        public void PostRequest(string url, string contentType, string xmlContent, Action<System.IO.MemoryStream> onStream, Action<long, long> onProgress = null)
        {
            WebRequest request = WebRequest.Create(url);

            request.Method = "POST";
            request.ContentType = contentType;

            // With XmlResolver null, external resources referenced by xmlContent are not fetched
            // during parsing; malformed XML throws from LoadXml.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.XmlResolver = null;
            doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.LoadXml(xmlContent);
            System.IO.MemoryStream msdoc = new System.IO.MemoryStream();
            doc.Save(msdoc);
            // The length comes from the serialized document and has to be set before
            // GetRequestStream is called.
            request.ContentLength = msdoc.Length;
            System.IO.Stream newStream = request.GetRequestStream();
            byte[] postdata = msdoc.ToArray();
            newStream.Write(postdata, 0, postdata.Length);
            newStream.Close();
            msdoc.Flush();
            msdoc.Close();
            msdoc.Dispose();

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // -1 means the server sent no Content-Length; then nothing is read and onStream is
                // never called.
                if (response.ContentLength > -1)
                {
                    System.IO.Stream reader = response.GetResponseStream();

                    var memoryStream = new System.IO.MemoryStream();
                    var contentLen = response.ContentLength;//客户端请求响应内容总长度
                    var buf = new byte[8196];
                    long downloaded = 0;
                    // Reads until exactly ContentLength bytes arrive; for 20000 bytes and the
                    // 8196-byte buffer that is at least three reads, each reporting the running
                    // total against 20000.
                    while (contentLen > 0)
                    {
                        var len = reader.Read(buf, 0, buf.Length);
                        if (len == 0)
                        {
                            throw new System.IO.EndOfStreamException();//连接在内容读完前关闭
                        }
                        memoryStream.Write(buf, 0, len);
                        contentLen -= len;
                        if (onProgress != null)
                        {
                            onProgress(downloaded += len, response.ContentLength);
                        }
                    }
                    // Rewound so the callback reads from the start; it is not disposed here, so
                    // the callback owns it.
                    memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                    if (onStream != null)
                    {
                        onStream(memoryStream);
                    }
                }
            }
        }

        public void RequestZip(string url, string outputPath, string newest, Action<long, long> onProgress, Action<string, string> onFinish)
        {
            WebRequest request = WebRequest.Create(url);
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.ContentLength > -1)
                {
                    var stream = response.GetResponseStream();
                    FileHelper.Instance.DownLoadZip(stream, response.ContentLength, onProgress, outputPath);
                    if (onProgress != null)
                    {
                        // A final full-length call makes progress end at the total, whatever
                        // DownLoadZip reported along the way; newest is passed to onFinish
                        // untouched.
                        onProgress(response.ContentLength, response.ContentLength);
                    }
                    stream.Close();
                    if (onFinish != null)
                    {
                        onFinish(outputPath, newest);
                    }
                }
            }

        }
    }
}
