using System.Collections.Generic;
using System.IO;
using System.Text;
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
            }
        }
    }
}
