/*
 * Describes one entry of the version file: constants naming its XML elements, and four string
 * fields filled from them. Size, Md5, PacketIdx and ToUpdate have element names here but no field.
 */
namespace GameLauncher.File
{
    /// <summary>
    /// 版本文件中的一个文件条目
    /// </summary>
    public class FileVersionInfo
    {
        public const string XmlFileVersionItem = "FileVersionItem";
        public const string XmlFilePath = "FilePath";
        public const string XmlFile = "File";
        public const string XmlVersion = "Version";
        public const string XmlSize = "Size";
        public const string XmlMd5 = "Md5";
        public const string XmlPacket = "Packet";
        public const string XmlPacketIdx = "PacketIdx";
        public const string XmlToUpdate = "ToUpdate";

        public string FilePath;//文件目录
        public string File;//文件名
        public string Version;//版本号
        /// <summary>
        /// Relative name of the update packet; it is resolved against the version file's address
        /// when downloaded.
        /// </summary>
        public string Packet;//所在的更新包
    }
}
