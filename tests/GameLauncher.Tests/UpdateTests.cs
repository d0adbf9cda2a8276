/*
 * Tests VersionManager and FileHelper.DownLoadZip against LocalServer, using archives built in
 * memory. Zip makes an archive whose entries hold "content of" plus the entry name. VersionFile
 * writes one FileVersionInfo per "file version packet" string, and NewFolder gives a fresh
 * temporary folder. The update test changes the process's current directory, since VersionManager
 * reads and writes there, and restores it in finally.
 */
using GameLauncher.File;
using GameLauncher.Version;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace GameLauncher.Tests
{
    public class UpdateTests
    {
        private static byte[] Zip(params string[] names)
        {
            var memory = new MemoryStream();
            // Disposing the ZipOutputStream finishes the archive, so ToArray must come after the
            // using block.
            using (var zip = new ZipOutputStream(memory))
            {
                foreach (string name in names)
                {
                    zip.PutNextEntry(new ZipEntry(name));
                    byte[] data = Encoding.UTF8.GetBytes("content of " + name);
                    zip.Write(data, 0, data.Length);
                }
            }
            return memory.ToArray();
        }

        private static byte[] VersionFile(params string[] entries)
        {
            var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<FileVersionInfos>\n");
            foreach (string entry in entries)
            {
                string[] v = entry.Split(' ');//文件 版本 更新包
                // FilePath is always Data, matching the Data/ prefix of the zip entries the tests
                // build.
                xml.Append("  <FileVersionInfo>\n    <FilePath>Data</FilePath>\n    <File>" + v[0] + "</File>\n    <Version>" + v[1]
                    + "</Version>\n    <Size>16</Size>\n    <Md5>0cc175b9c0f1b6a831c399e269772661</Md5>\n    <Packet>" + v[2]
                    + "</Packet>\n    <PacketIdx>1</PacketIdx>\n    <ToUpdate>1</ToUpdate>\n  </FileVersionInfo>\n");
            }
            return Encoding.UTF8.GetBytes(xml.Append("</FileVersionInfos>\n").ToString());
        }

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void GetVersionInfoDownloadsChangedPacketsOnceAndSavesVersionFile()
        {
            string before = Environment.CurrentDirectory;
            Environment.CurrentDirectory = NewFolder();
            using (var server = new LocalServer())
            {
                try
                {
                    string url = server.Url + "update/version.xml";
                    // Both files are missing locally and share patch3.zip, so it is fetched once,
                    // between the two reads of version.xml; patch4.zip is served but never asked
                    // for.
                    server.Files["/update/version.xml"] = VersionFile("level1.dat 3 patch3.zip", "level2.dat 3 patch3.zip");
                    server.Files["/update/patch3.zip"] = Zip("Data/level1.dat", "Data/level2.dat");
                    server.Files["/update/patch4.zip"] = Zip("Data/level2.dat");

                    VersionManager.Instance.GetVersionInfo(url);
                    Assert.Equal(new[] { "/update/version.xml", "/update/patch3.zip", "/update/version.xml" }, server.Requests);
                    Assert.Equal("content of Data/level1.dat", System.IO.File.ReadAllText("Data/level1.dat"));
                    var saved = new FileVersionInfos();
                    using (var stream = System.IO.File.OpenRead("version.xml"))
                    {
                        FileHelper.Instance.ReaderXML(stream, saved.Read);
                    }
                    // The saved local file is the remote one, read back with the same parser.
                    Assert.Equal(new[] { "Data level1.dat 3 patch3.zip", "Data level2.dat 3 patch3.zip" }, saved.Select(i => i.FilePath + " " + i.File + " " + i.Version + " " + i.Packet));

                    server.Requests.Clear();
                    // Remote and local now match entry for entry, so no packet is requested.
                    VersionManager.Instance.GetVersionInfo(url);
                    Assert.DoesNotContain(server.Requests, r => r.EndsWith(".zip"));

                    server.Requests.Clear();
                    // Only level2.dat changes, to version 4, so only its packet patch4.zip is
                    // fetched.
                    server.Files["/update/version.xml"] = VersionFile("level1.dat 3 patch3.zip", "level2.dat 4 patch4.zip");
                    VersionManager.Instance.GetVersionInfo(url);
                    Assert.Equal(new[] { "/update/version.xml", "/update/patch4.zip", "/update/version.xml" }, server.Requests);

                    server.Requests.Clear();
                    byte[] local = System.IO.File.ReadAllBytes("version.xml");
                    // With SkipVersion set, even a changed remote list must cause no request and
                    // leave the local file byte for byte as it was.
                    server.Files["/update/version.xml"] = VersionFile("level1.dat 5 patch5.zip");
                    VersionManager.Instance.SkipVersion = true;
                    VersionManager.Instance.GetVersionInfo(url);
                    Assert.Empty(server.Requests);
                    Assert.Equal(local, System.IO.File.ReadAllBytes("version.xml"));
                }
                finally
                {
                    // VersionManager is a single shared instance, so the flag is reset here for
                    // any later test.
                    VersionManager.Instance.SkipVersion = false;
                    Environment.CurrentDirectory = before;
                }
            }
        }

        [Fact]
        public void DownLoadZipSkipsEntriesOutsideTheOutputFolder()
        {
            string parent = NewFolder();
            string output = Path.Combine(parent, "out");
            // The first entry points one level above the output folder; only the second may be
            // written.
            byte[] zip = Zip("../outside.txt", "inside.txt");

            FileHelper.Instance.DownLoadZip(new MemoryStream(zip), zip.Length, null, output);

            Assert.Equal("content of inside.txt", System.IO.File.ReadAllText(Path.Combine(output, "inside.txt")));
            Assert.False(System.IO.File.Exists(Path.Combine(parent, "outside.txt")));
        }

        [Fact]
        public void DownLoadZipThrowsWhenTheStreamEndsBeforeItsLength()
        {
            byte[] zip = Zip("inside.txt");

            // A length 100 bytes past the data makes the read run out early, and Task.Run wraps
            // the exception. Waiting at most 10 seconds keeps a hang from blocking the run, since
            // a timeout returns without throwing and so fails the assertion.
            var download = Task.Run(() => FileHelper.Instance.DownLoadZip(new MemoryStream(zip), zip.Length + 100, null, NewFolder()));

            var error = Assert.Throws<AggregateException>(() => download.Wait(10000));
            Assert.IsType<EndOfStreamException>(error.InnerException);
        }
    }
}
