/*
 * Updates the game folder from a remote version file. GetVersionInfo reads the remote list over
 * HTTP and the local version.xml if it exists. For each remote entry whose path, name and version
 * have no local match, it downloads that entry's packet and unpacks it into the current directory.
 * The remote file is then saved as the local version.xml, so the next run compares against it.
 * Returns at once when SkipVersion is set.
 */
using GameLauncher.File;
using System;
using System.Collections.Generic;

namespace GameLauncher.Version
{
    /// <summary>
    /// 版本管理 对比远程与本地版本文件 下载更新包
    /// </summary>
    public sealed class VersionManager
    {
        public static VersionManager Instance { get; } = new VersionManager();
        private VersionManager() { }

        private const string LocalVersionFile = "version.xml";//本地版本文件 在当前目录

        /// <summary>
        /// 游戏已从安装目录运行 跳过更新
        /// </summary>
        public bool SkipVersion { get; set; }

        /// <summary>
        /// 下载本地缺少或版本不同的文件所在的更新包 解压到当前目录 再把远程版本文件存为本地版本文件
        /// </summary>
        /// <param name="url">远程版本文件地址</param>
        public void GetVersionInfo(string url)
        {
            if (SkipVersion)
            {
                return;
            }
            FileVersionInfos remote = new FileVersionInfos();
            HttpHelper.Instance.Request(url, remote.Read);
            FileVersionInfos local = new FileVersionInfos();
            if (System.IO.File.Exists(LocalVersionFile))
            {
                using (var stream = System.IO.File.OpenRead(LocalVersionFile))
                {
                    FileHelper.Instance.ReaderXML(stream, local.Read);
                }
            }

            List<string> packets = new List<string>();
            foreach (FileVersionInfo info in remote)
            {
                // A packet is fetched at most once per call; two changed files both in patch3.zip
                // cause one download.
                if (packets.Contains(info.Packet) || local.Exists(l => l.FilePath == info.FilePath && l.File == info.File && l.Version == info.Version))
                {
                    continue;
                }
                packets.Add(info.Packet);
                HttpHelper.Instance.RequestZip(new Uri(new Uri(url), info.Packet).AbsoluteUri, Environment.CurrentDirectory, info.Version, null, null);
            }
            HttpHelper.Instance.DownLoadFile(url, LocalVersionFile, null);
        }
    }
}
