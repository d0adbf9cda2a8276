/*
 * Moves HTTP response bodies onto disk. ReaderXML drives a callback once per XML node. WriterXML,
 * fed by that callback, keeps one shared writer open from the root start tag to the root end tag,
 * so only one document can be written at a time. DownLoadZip buffers a whole zip download in
 * memory, then extracts its files under an output folder, skipping entries whose resolved path
 * leaves that folder.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace GameLauncher.File
{
    /// <summary>
    /// 文件辅助类
    /// </summary>
    public sealed class FileHelper
    {
        /// <summary>
        /// Single shared instance; the xmlWrite state lives on it, so all XML copying goes through
        /// this one object.
        /// </summary>
        public static FileHelper Instance { get; } = new FileHelper();
        private FileHelper() { }

        /// <summary>
        /// 读xml
        /// </summary>
        /// <param name="readStream"></param>
        /// <param name="onXmlReader"></param>
        public void ReaderXML(Stream readStream, Action<System.Xml.XmlReader> onXmlReader)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreComments = true;//忽略文档里面的注释
            XmlReader reader = XmlReader.Create(readStream, settings);
            // The callback runs once per node, comments excluded, with the reader positioned on
            // that node; the reader is closed only after the last node has been handled.
            while (reader.Read())
            {
                onXmlReader(reader);
            }
            reader.Close();
        }

        private XmlWriter xmlWrite;//DownLoadFile逐个节点调用WriterXML 写同一个文件 根节点开始时创建 结束时关闭

        public void WriterXML(string fileName, XmlReader reader)
        {

            System.Xml.XmlWriterSettings writeSettings = new System.Xml.XmlWriterSettings();
            writeSettings.Encoding = Encoding.UTF8;
            // A depth-0 element creates or overwrites the file at fileName and copies the root
            // name; root attributes are not written.
            if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.Depth == 0)
            {
                xmlWrite = XmlWriter.Create(fileName, writeSettings);
                xmlWrite.WriteStartElement(reader.Name);
            }

            switch (reader.NodeType)
            {
                case System.Xml.XmlNodeType.Element:
                    bool check = true;
                    // After the start tag, the loop steps through the element's attributes;
                    // attribute nodes are not Element nodes, so they write nothing, and attribute
                    // values are never copied.
                    do
                    {
                        if (reader.NodeType == System.Xml.XmlNodeType.Element)
                        {
                            if (reader.Depth == 1)
                            {

                                if (reader.Name == FileVersionInfos.XmlFileVersionInfo)
                                {
                                    xmlWrite.WriteStartElement(FileVersionInfos.XmlFileVersionInfo);
                                    check = false;
                                    // This break leaves the do-while, not the switch, so the
                                    // depth-1 container's attributes are not visited.
                                    break;
                                }
                            }
                            else if (reader.Depth == 2)
                            {
                                if (reader.Name == FileVersionInfo.XmlFileVersionItem)
                                {
                                    xmlWrite.WriteStartElement(FileVersionInfo.XmlFileVersionItem);
                                    // continue inside a do-while jumps to the loop condition, so
                                    // the remaining attributes are still stepped over.
                                    continue;
                                }
                                else if (reader.Name == FileVersionInfo.XmlFilePath)
                                {
                                    xmlWrite.WriteStartElement(FileVersionInfo.XmlFilePath);
                                }
                                else if (reader.Name == FileVersionInfo.XmlFile)
                                {
                                    xmlWrite.WriteStartElement(FileVersionInfo.XmlFile);
                                }
                                else if (reader.Name == FileVersionInfo.XmlVersion)
                                {
                                    xmlWrite.WriteStartElement(FileVersionInfo.XmlVersion);
                                }
                                else if (reader.Name == FileVersionInfo.XmlSize)
                                {
                                    xmlWrite.WriteStartElement(FileVersionInfo.XmlSize);
                                }
                                else if (reader.Name == FileVersionInfo.XmlMd5)
                                {
                                    xmlWrite.WriteStartElement(FileVersionInfo.XmlMd5);
                                }
                                else if (reader.Name == FileVersionInfo.XmlPacket)
                                {
                                    xmlWrite.WriteStartElement(FileVersionInfo.XmlPacket);
                                }
                                else if (reader.Name == FileVersionInfo.XmlPacketIdx)
                                {
                                    xmlWrite.WriteStartElement(FileVersionInfo.XmlPacketIdx);
                                }
                                else
                                {
                                    // Any other depth-2 name is written as XmlToUpdate, so every
                                    // unrecognised field collapses onto that one element name.
                                    xmlWrite.WriteStartElement(FileVersionInfo.XmlToUpdate);
                                }
                            }
                        }
                    }
                    while (reader.MoveToNextAttribute() && check);
                    break;
                case System.Xml.XmlNodeType.Text:
                    // Only text directly inside depth-2 elements is copied; text at any other
                    // depth is dropped.
                    if (reader.Depth == 3)
                    {
                        xmlWrite.WriteString(reader.Value);
                    }
                    break;
                case System.Xml.XmlNodeType.EndElement:
                    if (reader.Depth == 1)
                    {
                        // The depth-1 container closes with WriteEndElement; a depth-1 end tag
                        // with any other name falls through to WriteFullEndElement below.
                        if (reader.Name == FileVersionInfos.XmlFileVersionInfo)
                        {
                            xmlWrite.WriteEndElement();
                            break;
                        }
                    }
                    else if (reader.Depth == 0)
                    {
                        // Closing the writer also ends the still-open root element and releases
                        // the file; the field is reset so the next depth-0 element opens a new
                        // writer, and the return skips the Flush.
                        xmlWrite.Close();
                        xmlWrite = null;
                        return;
                    }
                    xmlWrite.WriteFullEndElement();
                    break;
            }
            // Flushing after every node keeps the file on disk current while the response is still
            // streaming.
            xmlWrite?.Flush();
        }

        /// <summary>
        /// The whole response is buffered in a MemoryStream before extraction, so memory use grows
        /// with the archive size.
        /// </summary>
        public void DownLoadZip(Stream readStream, long length, Action<long, long> onProgress, string outputPath)
        {
            long contentLen = length;
            byte[] buf = new byte[8196];
            long downloaded = 0;
            long read;
            MemoryStream stream = new MemoryStream();
            using (ZipInputStream inputStream = new ZipInputStream(readStream))
            {
                // CopyStream drains readStream in one call, so this test normally runs once. With
                // length 1000 and 1000 bytes received, contentLen reaches 0 and the loop ends with
                // no progress call. With only 600 received, contentLen is 400, the next call
                // returns 0 and EndOfStreamException is thrown.
                while ((contentLen -= (read = CopyStream(readStream, stream, buf))) > 0)
                {
                    if (read == 0)
                    {
                        throw new EndOfStreamException();//连接在内容读完前关闭
                    }
                    if (onProgress != null)
                    {
                        onProgress(downloaded += read, length);
                    }
                }
                // Rewinding lets the second ZipInputStream read the buffered archive from its
                // first byte.
                stream.Seek(0, SeekOrigin.Begin);
                using (ZipInputStream inStream = new ZipInputStream(stream))
                {
                    ZipEntry entry = null;
                    while ((entry = inStream.GetNextEntry()) != null)
                    {
                        if (entry.IsFile)
                        {
                            string path = System.IO.Path.Combine(outputPath, entry.Name);
                            // Entries resolving outside outputPath are skipped: outputPath C:\out
                            // with entry ..\x.dll resolves to C:\x.dll and is not extracted.
                            if (!IsInsideFolder(outputPath, path))
                            {
                                continue;
                            }
                            System.IO.FileInfo fi = new System.IO.FileInfo(path);
                            if (!System.IO.Directory.Exists(fi.DirectoryName))
                                System.IO.Directory.CreateDirectory(fi.DirectoryName);
                            using (FileStream fs = System.IO.File.Create(path))
                            {
                                // Copy drains the whole entry and closes fs. contentLen carries on
                                // from the download loop, normally 0 or less, so subtracting the
                                // entry size keeps this test false and the progress call is not
                                // reached then.
                                while ((contentLen -= Copy(inStream, fs, buf)) > 0)
                                {
                                    if (onProgress != null)
                                    {
                                        onProgress(downloaded += buf.Length, length);
                                    }
                                }
                                fs.Close();
                            }
                        }
                    }
                    inStream.Close();
                }
            }
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // A null or empty base means the current directory; GetFullPath resolves .. segments
            // so the comparison sees the real target.
            string basePath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator stops sibling folders matching by prefix, so base C:\out does
            // not accept C:\out2\a.txt.
            if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                basePath += System.IO.Path.DirectorySeparatorChar;
            }
            string fullPath = System.IO.Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loops until Read returns 0, so it returns the byte count of everything left in the
        /// input, not of one chunk; the output is flushed but left open.
        /// </summary>
        private long CopyStream(Stream inputStream, Stream outputStream, byte[] buffer)
        {
            long total = 0;
            int len = 0;
            while ((len = inputStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                outputStream.Write(buffer, 0, len);
                total += len;
            }
            outputStream.Flush();
            return total;
        }

        /// <summary>
        /// Same draining loop as CopyStream, but it closes the output stream before returning, and
        /// the running count is an int while callers subtract it from a long.
        /// </summary>
        private long Copy(Stream inputStream, Stream outputStream, byte[] buffer)
        {
            int size = 0;
            int len = 0;
            while ((len = inputStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                outputStream.Write(buffer, 0, len);
                size += len;
            }

            outputStream.Flush();
            outputStream.Close();

            return size;
        }
    }
}
