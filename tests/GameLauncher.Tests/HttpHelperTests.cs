/*
 * Checks HttpHelper.PostRequest against LocalServer, which echoes the POST body. The reply must
 * reach the callback, the last progress report must have nothing left, and a reply cut short of
 * its declared length must fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace GameLauncher.Tests
{
    public class HttpHelperTests
    {
        [Fact]
        public void PostRequestHandsBackTheReplyAndReportsProgress()
        {
            using (var server = new LocalServer())
            {
                string reply = null;
                var progress = new List<long>();

                HttpHelper.Instance.PostRequest(server.Url + "post", "text/xml", "<user>player</user>",
                    stream => reply = Encoding.UTF8.GetString(stream.ToArray()), (done, total) => progress.Add(total - done));

                Assert.Contains("<user>player</user>", reply);
                Assert.Equal(0, progress[progress.Count - 1]);

                // The server now declares 100 more bytes than it sends and drops the connection,
                // so the read must end in EndOfStreamException.
                server.Missing = 100;
                var shortReply = Task.Run(() => HttpHelper.Instance.PostRequest(server.Url + "post", "text/xml", "<user>player</user>", null));
                var error = Assert.Throws<AggregateException>(() => shortReply.Wait(10000));
                Assert.IsType<EndOfStreamException>(error.InnerException);
            }
        }
    }
}
