/*
 * A WPF window hosts a WinForms WebBrowser through WindowsFormsHost and keeps itself laid over an
 * element of another window. The constructor writes a per-executable browser emulation value to
 * the current user's registry. WBInit builds the control, starts tracking the target element, and
 * hooks COM navigation events through a WinFromWebbowserNavigated adapter. The Bind methods attach
 * callers' handlers to that adapter, and once this window's handle exists every owner move or
 * element resize moves it to match.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace GameLauncher
{
    public partial class WebbrowserWindow : Window
    {
        private Forms.WebBrowser _browser;
        private FrameworkElement _placementTarget;
        private Window _owner;
        private IntPtr _thisHandle;

        private WinFromWebbowserNavigated _webbowserNavigated;
        private DispatcherOperation _repositionCallback;
        private Forms.AxHost.ConnectionPointCookie _cookie;//保持事件连接 不被回收

        [DllImport("shell32.dll")]
        private static extern IntPtr ShellExecute(int hwnd,

            string lpOperation, string lpFile, string lpParam,
            string lpDirectory, int nShowCmd);

        /// <summary>
        /// The members are only selectors; SetIE maps each one to the DWORD written to the
        /// registry.
        /// </summary>
        private enum IEVersion
        {
            FORCE_IE10 = 0,
            STANDARD_IE10 = 1,

            FORCE_IE9 = 2,
            STANDARD_IE9 = 3,

            FORCE_IE8 = 4,
            STANDARD_IE8 = 5,
            STANDARD_IE7 = 6,
        }

        // 设置程序使用指定的IE模式渲染页面
        private void SetIE(IEVersion ver)
        {
            string app = AppDomain.CurrentDomain.FriendlyName;
            object value;

            switch (ver)
            {
                case IEVersion.STANDARD_IE7:
                    value = 7000;
                    break;

                case IEVersion.STANDARD_IE8:
                    value = 8000;
                    break;

                case IEVersion.FORCE_IE8:
                    value = 8888;
                    break;

                case IEVersion.STANDARD_IE9:
                    value = 9000;
                    break;

                case IEVersion.FORCE_IE9:
                    value = 9999;
                    break;

                case IEVersion.STANDARD_IE10:
                    value = 10000;
                    break;

                case IEVersion.FORCE_IE10:
                    value = 10001;
                    break;

                // Unreachable for declared members; any other cast integer falls back to the same
                // value as STANDARD_IE8.
                default:
                    value = 8000;
                    break;
            }

            // CreateSubKey creates the emulation key path, including a subkey named after the app,
            // and is closed at once; the setting itself is the DWORD value named after the app,
            // written on the parent key below.
            Microsoft.Win32.RegistryKey localKey
                 = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION\\" + app);
            if (localKey != null)
                localKey.Close();

            Microsoft.Win32.RegistryKey emulationKey
                = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION", true);
            // If the key cannot be opened for writing, OpenSubKey returns null and no value is
            // written.
            if (emulationKey != null)
            {
                emulationKey.SetValue(app, value, Microsoft.Win32.RegistryValueKind.DWord);
                emulationKey.Close();
            }
        }

        private readonly string DEFAULTBROWSER = @"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";
        private readonly string DEFAULTBROWSER_HTTPS = @"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice";
        private readonly string IE = "IE.HTTP";
        private readonly string QIHU_360 = "360";

        public WebbrowserWindow()
        {
            InitializeComponent();
            SetIE(IEVersion.STANDARD_IE8);
        }
        /// <summary>
        /// Must run before BindNewWindowResponse or BindNewNavigateResponse, since ShieldJSError
        /// creates the adapter they subscribe to; followParent must already be inside a Window.
        /// </summary>
        internal void WBInit(Grid followParent)
        {
            var wbHost = new Forms.Integration.WindowsFormsHost();
            _browser = new Forms.WebBrowser();
            _browser.ScrollBarsEnabled = false;
            _browser.AllowWebBrowserDrop = false;

            wbHost.Child = _browser;
            IEcontainer.Children.Add(wbHost);

            WebBrowserOverlayWF(followParent);
            ShieldJSError();
        }

        private void Wb_NewWindow3(ref object ppDisp, ref bool Cancel, uint dwFlags, string bstrUrlContext, string bstrUrl)
        {
            // Decides by the default browser ProgId. An IE ProgId opens the URL through the shell
            // only when no iexplore process is running. A ProgId containing QIHU_360 opens
            // nothing, and any other opens it. Cancel is never changed.
            var defaultBrowser = GetDefaultBrowerName();
            if (defaultBrowser.Contains(IE))
            {
                if (Process.GetProcessesByName("iexplore").Length == 0)
                {
                    Process.Start(bstrUrl);
                }
            }
            else if (!defaultBrowser.Contains(QIHU_360))
            {
                Process.Start(bstrUrl);
            }
        }

        private void Wb_NewWindow2(ref object ppDisp, ref bool Cancel)
        {
        }

        private void Wb_NavigateComplete2(object pDisp, ref object URL)
        {
        }

        private void Wb_BeforeNavigate2(object pDisp, ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers, ref bool Cancel)
        {
        }

        private string GetDefaultBrowerName()
        {

            // The http association wins; https is consulted only when the http key is missing, so
            // an http key without a ProgId yields null.
            var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(DEFAULTBROWSER);
            if (rk != null)
            {
                return rk.GetValue("ProgId") as string;
            }
            rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(DEFAULTBROWSER_HTTPS);
            if (rk != null)
            {
                return rk.GetValue("ProgId") as string;
            }
            return null;
        }

        private bool CheckBrowser(string k, string vK)
        {

            var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(k);
            // True when the key is missing or its value is absent, empty or not a string; false
            // only when a non-empty string value exists.
            return !(rk != null && !String.IsNullOrEmpty(rk.GetValue(vK) as string));
        }

        private void ShieldJSError()
        {
            // The same reflection as in WebbrowserOnNewWindow reaches the ActiveX object, turns on
            // Silent to suppress its dialogs, and then connects the event sink.
            object activeX = _browser.GetType().GetProperty("AxIWebBrowser2",
                       BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.CreateInstance).GetValue(_browser, null);

            activeX.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, activeX, new object[] { true });

            //注册事件  
            NewWebBrowserEvent webevt = new NewWebBrowserEvent(_webbowserNavigated = new WinFromWebbowserNavigated());
            _cookie = new Forms.AxHost.ConnectionPointCookie(activeX, webevt, typeof(INewDWWebBrowserEvent));
        }
        private void WebBrowserOverlayWF(FrameworkElement placementTarget)
        {
            _placementTarget = placementTarget;
            _owner = Window.GetWindow(_placementTarget);
            _owner.LocationChanged += (c, e) => { OnSizeLocationChaned(); };
            _placementTarget.SizeChanged += (c, e) => { OnSizeLocationChaned(); };
        }

        private void OnSizeLocationChaned()
        {
            // At most one Reposition is pending; later triggers before it runs are folded into it.
            if (_repositionCallback == null)
            {
                _repositionCallback = _owner.Dispatcher.BeginInvoke(
                     new Action(Reposition), DispatcherPriority.Render);
            }
        }

        private void Reposition()
        {
            _repositionCallback = null;
            var pos = _placementTarget.TranslatePoint(new Point(0, 0), _owner);
            var size = new Point(_placementTarget.ActualWidth, _placementTarget.ActualHeight);

            var source = (HwndSource)PresentationSource.FromVisual(_owner);
            HwndTarget target = source.CompositionTarget;
            pos = target.TransformToDevice.Transform(pos);
            size = target.TransformToDevice.Transform(size);

            Win32.POINT realPos = new Win32.POINT(pos);
            Win32.ClientToScreen(source.Handle, ref realPos);
            Win32.POINT realSize = new Win32.POINT(size);
            // This moves this whole window by its own handle, captured in OnLoaded or OnRendered,
            // rather than a separate form.
            Win32.MoveWindow(_thisHandle, realPos.X, realPos.Y, realSize.X, realSize.Y, true);
        }


        internal void ShowWB(string url)
        {
            // new Uri rejects relative or malformed strings with UriFormatException before the
            // window is shown.
            _browser.Navigate(new Uri(url));
            this.Show();
        }
        internal void Navigate(string url, bool isNewWindow = true)
        {
            // With isNewWindow true, the default, WebBrowser.Navigate opens the URL in a separate
            // browser window instead of this control.
            _browser.Navigate(url, isNewWindow);
        }
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Whichever of OnLoaded or OnRendered runs first captures the handle and places the
            // window; the zero check stops the other repeating it.
            if (_thisHandle == IntPtr.Zero)
            {
                var source = (HwndSource)PresentationSource.FromVisual(this);
                _thisHandle = source.Handle;
                OnSizeLocationChaned();
            }
        }
        internal void BindNewWindowResponse(WinFromWebbowserNavigated.OnNewWindow onNewWindowResponse)
        {
            // Called before WBInit, _webbowserNavigated is still null and this line throws
            // NullReferenceException.
            _webbowserNavigated.BeforeNewWindow += onNewWindowResponse;
        }
        internal void BindNewNavigateResponse(WinFromWebbowserNavigated.OnNewNavigate onNavigateResponse)
        {
            _webbowserNavigated.NewNavigate += onNavigateResponse;
        }
        private void OnRendered(object sender, EventArgs e)
        {
            if (_thisHandle == IntPtr.Zero)
            {
                var source = (HwndSource)PresentationSource.FromVisual(this);
                _thisHandle = source.Handle;
                OnSizeLocationChaned();
            }
        }
    }
    #region internal static class Win32
    internal static class Win32
    {
        public struct POINT
        {
            public int X;
            public int Y;

            public POINT(int x, int y)
            {
                this.X = x;
                this.Y = y;
            }

            /// <summary>
            /// Convert.ToInt32 rounds to nearest with ties to even, so 150.5 becomes 150 and 151.5
            /// becomes 152.
            /// </summary>
            public POINT(Point pt)
                : this(Convert.ToInt32(pt.X), Convert.ToInt32(pt.Y))
            {
            }
        }

        /// <summary>
        /// Converts a point in hWnd's client area to screen coordinates in place.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

        /// <summary>
        /// Moves and resizes in one call; bRepaint true makes the window redraw afterwards.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern bool MoveWindow(IntPtr hWnd, int x, int y, int w, int h, bool bRepaint);

        /// <summary>
        /// 查找窗口句柄
        /// </summary>
        /// <param name="strClassName"></param>
        /// <param name="strWindowName"></param>
        /// <returns></returns>
        [DllImport("user32.dll", CharSet = CharSet.Auto, EntryPoint = "FindWindow")]
        internal extern static IntPtr FindWindow(string strClassName, string strWindowName);

        /// <summary>
        /// Finds a top-level window by a fixed class name and title; FindWindow returns IntPtr.Zero
        /// when none exists.
        /// </summary>
        public static IntPtr FindUnityPlayerWindow()
        {
            return FindWindow("UnityWndClass", "王者之师");
        }

        /// <summary>
        /// 控制窗口的显示
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="cCmdShow"></param>
        /// <returns></returns>
        [DllImport("user32.dll", CharSet = CharSet.Auto, EntryPoint = "ShowWindow")]
        internal extern static int ShowWindow(IntPtr hWnd, int cCmdShow);

        /// <summary>
        /// 把子窗口依附到父窗口
        /// </summary>
        /// <param name="hwndC"></param>
        /// <param name="hwndP"></param>
        /// <returns></returns>
        [DllImport("user32.dll", CharSet = CharSet.Auto, EntryPoint = "SetParent")]
        internal extern static int SetParent(IntPtr hwndC, IntPtr hwndP);
    }
    #endregion
}
