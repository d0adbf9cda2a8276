/*
 * Builds the list of version entries from an XmlReader that passes nodes to Read one at a time. A
 * depth-1 FileVersionInfo element appends an empty entry. A depth-2 element records which field
 * comes next, and the depth-3 text under it is stored into the last entry. Nodes must arrive in
 * document order, because text is matched to the latest field name and entry.
 */
using System.Collections.Generic;
using System.Xml;

namespace GameLauncher.File
{
    /// <summary>
    /// 版本文件 所有文件条目
    /// </summary>
    public class FileVersionInfos : List<FileVersionInfo>
    {
        public const string XmlFileVersionInfo = "FileVersionInfo";

        private string _element;//当前读到的条目字段

        /// <summary>
        /// 读版本文件的一个节点 供FileHelper.ReaderXML回调
        /// </summary>
        /// <param name="reader"></param>
        public void Read(XmlReader reader)
        {
            if (reader.NodeType == XmlNodeType.Element && reader.Depth == 1 && reader.Name == XmlFileVersionInfo)
            {
                Add(new FileVersionInfo());
            }
            else if (reader.NodeType == XmlNodeType.Element && reader.Depth == 2)
            {
                _element = reader.Name;
            }
            else if (reader.NodeType == XmlNodeType.Text && reader.Depth == 3)
            {
                // Expects a FileVersionInfo element to have been read before any field text.
                FileVersionInfo info = this[Count - 1];
                // Fields with no case, such as Size or Md5, are read but dropped.
                switch (_element)
                {
                    case FileVersionInfo.XmlFilePath:
                        info.FilePath = reader.Value;
                        break;
                    case FileVersionInfo.XmlFile:
                        info.File = reader.Value;
                        break;
                    case FileVersionInfo.XmlVersion:
                        info.Version = reader.Value;
                        break;
                    case FileVersionInfo.XmlPacket:
                        info.Packet = reader.Value;
                        break;
                }
            }
        }
    }
}
