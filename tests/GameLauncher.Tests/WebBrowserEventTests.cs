/*
 * Checks that WinFromWebbowserNavigated raises NewNavigate for OnNewNavigated and BeforeNewWindow
 * for OnBeforeNewWindow. It also checks that each call hands back through its out parameter the
 * IsCancel value a handler set.
 */
using System.Collections.Generic;
using Xunit;

namespace GameLauncher.Tests
{
    public class WebBrowserEventTests
    {
        [Fact]
        public void EachCallRaisesItsOwnEventAndHandsBackTheCancel()
        {
            var navigated = new WinFromWebbowserNavigated();
            var raised = new List<string>();
            navigated.NewNavigate += (url, evt) => raised.Add("navigate " + url.Url);
            navigated.BeforeNewWindow += (url, evt) =>
            {
                raised.Add("new window " + url.Url);
                evt.IsCancel = true;
            };

            // The navigate handler leaves IsCancel alone, so its cancel comes back false; the
            // new-window handler sets it, so that one comes back true.
            navigated.OnNewNavigated("http://127.0.0.1/page", out bool navigateCancel);
            navigated.OnBeforeNewWindow("http://127.0.0.1/popup", out bool newWindowCancel);

            Assert.Equal(new[] { "navigate http://127.0.0.1/page", "new window http://127.0.0.1/popup" }, raised);
            Assert.False(navigateCancel);
            Assert.True(newWindowCancel);
        }
    }
}
