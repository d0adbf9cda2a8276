/*
 * Bridges the WinForms WebBrowser ActiveX control to .NET events. NewWebBrowserEvent is registered
 * as the COM event sink and forwards BeforeNavigate2 and NewWindow3 to whichever of two owners it
 * was built with. Each owner raises its own event with a shared WebBrowserEvent so handlers can
 * cancel. WebbrowserOnNewWindow also floats the browser in a borderless Form owned by a WPF
 * window, moving it when the window moves or the target element resizes.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace GameLauncher
{
    /// <summary>
    /// URL plus target frame; every caller here passes null for the frame.
    /// </summary>
    public class WebBrowserUrl2
    {
        public string Url { get; }
        public string Frame { get; }
        public WebBrowserUrl2(string url, string frame)
        {
            Url = url;
            Frame = frame;
        }
    }
    public class WebBrowserEvent
    {
        /// <summary>
        /// Starts false; a handler sets it to true to cancel the navigation or new window.
        /// </summary>
        public bool IsCancel;//是否取消
    }
    public class WinFromWebbowserNavigated
    {
        public delegate void OnNewWindow(WebBrowserUrl2 webBrowserUrl, WebBrowserEvent webBrowserEvent);
        public delegate void OnNewNavigate(WebBrowserUrl2 webBrowserUrl, WebBrowserEvent webBrowserEvent);

        public event OnNewWindow BeforeNewWindow;
        public event OnNewNavigate NewNavigate;

        /// <summary>
        /// All handlers share one arg object and run in subscription order, so the last one to
        /// write IsCancel decides; with no handlers cancel is false.
        /// </summary>
        public void OnNewNavigated(string url, out bool cancel)
        {
            var urlObject = new WebBrowserUrl2(url, null);
            WebBrowserEvent arg = new WebBrowserEvent();
            if (NewNavigate != null)
                NewNavigate(urlObject, arg);
            cancel = arg.IsCancel;
        }

        public void OnBeforeNewWindow(string url, out bool cancel)
        {
            var urlObject = new WebBrowserUrl2(url, null);
            WebBrowserEvent arg = new WebBrowserEvent();
            if (BeforeNewWindow != null)
                BeforeNewWindow(urlObject, arg);
            cancel = arg.IsCancel;
        }
    }

    public class WebbrowserOnNewWindow
    {
        public delegate void OnNewWindow(WebBrowserUrl2 webBrowserUrl, WebBrowserEvent webBrowserEvent);
        public delegate void OnNewNavigate(WebBrowserUrl2 webBrowserUrl, WebBrowserEvent webBrowserEvent);

        public event OnNewWindow BeforeNewWindow;
        public event OnNewNavigate NewNavigate;

        Forms.WebBrowser _web;
        Forms.Form _form;
        Window _owner;
        FrameworkElement _placementTarget;

        System.Windows.Threading.DispatcherOperation _repositionCallback;
        Forms.AxHost.ConnectionPointCookie _cookie;//保持事件连接 不被回收
        internal Forms.WebBrowser WB
        {
            get { return _web; }
        }
        public WebbrowserOnNewWindow(Forms.WebBrowser wb, FrameworkElement framework)
        {
            // Order matters: the overlay needs _web set, and Excetue hooks events on the same
            // control.
            _web = wb ?? throw new System.Exception("WebBrowser is Null");
            WebBrowserOverlayWF(framework);
            Excetue();
        }
        private void WebBrowserOverlayWF(FrameworkElement placementTarget)
        {
            _placementTarget = placementTarget;
            // framework must already sit inside a Window; otherwise _owner is null and the Opacity
            // read below throws.
            _owner = Window.GetWindow(_placementTarget);

            _form = new Forms.Form()
            {
                AllowDrop = false,
                AutoValidate = Forms.AutoValidate.Disable,
                CausesValidation = true,
                Opacity = _owner.Opacity,
                ShowInTaskbar = false,
                FormBorderStyle = Forms.FormBorderStyle.None,
            };

            _web.Dock = Forms.DockStyle.Fill;
            _web.ScrollBarsEnabled = false;
            _web.AllowWebBrowserDrop = false;
            _web.WebBrowserShortcutsEnabled = true;
            _web.Parent = _form;
            // These lambdas capture this object, so the owner window and target element keep it
            // reachable while they live.
            _owner.LocationChanged += (c, e) => { OnSizeLocationChaned(); };
            _placementTarget.SizeChanged += (c, e) => { OnSizeLocationChaned(); };
            System.ComponentModel.DependencyPropertyDescriptor.FromProperty(Window.OpacityProperty, typeof(Window)).AddValueChanged(
                  _owner,
                   (c, e) => { _form.Opacity = _owner.Opacity; });
            _form.FormClosing += (s, e) =>
            {
                // Every close request is cancelled, so the form only ever hides and shows through
                // HideWB and ShowWB.
                e.Cancel = true;
            };
        }
        internal void InitialShow()
        {
            // A temporary NativeWindow wraps the WPF window's handle so it can act as the form's
            // owner; ReleaseHandle detaches the wrapper without affecting the WPF window.
            Forms.NativeWindow parent = new Forms.NativeWindow();
            parent.AssignHandle(((HwndSource)PresentationSource.FromVisual(_owner)).Handle);
            _form.Show(parent);
            parent.ReleaseHandle();

            OnSizeLocationChaned();

            HideWB();
        }
        internal void ShowWB()
        {
            _form.Show();
        }
        internal void HideWB()
        {
            _form.Hide();
        }
        private void OnSizeLocationChaned()
        {
            // Folds bursts of move and resize events into one Reposition queued at Render
            // priority; calls while one is pending do nothing.
            if (_repositionCallback == null)
            {
                _repositionCallback = _owner.Dispatcher.BeginInvoke(
                     new System.Action(Reposition), System.Windows.Threading.DispatcherPriority.Render);
            }
        }

        private void Reposition()
        {
            // Cleared first, so changes arriving from now on queue a fresh reposition.
            _repositionCallback = null;
            var pos = _placementTarget.TranslatePoint(new Point(0, 0), _owner);
            var size = new Point(_placementTarget.ActualWidth, _placementTarget.ActualHeight);

            var source = (HwndSource)PresentationSource.FromVisual(_owner);
            HwndTarget target = source.CompositionTarget;
            // Converts WPF units to device pixels, e.g. at 150% scaling a 200x100 target becomes
            // 300x150; the size is passed as a Point to reuse the same transform.
            pos = target.TransformToDevice.Transform(pos);
            size = target.TransformToDevice.Transform(size);

            Win32.POINT realPos = new Win32.POINT(pos);
            // MoveWindow on the top-level form needs screen coordinates, so the client-relative
            // pixel point is converted first.
            Win32.ClientToScreen(source.Handle, ref realPos);
            Win32.POINT realSize = new Win32.POINT(size);
            Win32.MoveWindow(_form.Handle, realPos.X, realPos.Y, realSize.X, realSize.Y, true);
        }


        private void Excetue()
        {
            // The non-public AxIWebBrowser2 property yields the underlying ActiveX object, needed
            // both for Silent and as the event source.
            object activeX = _web.GetType().GetProperty("AxIWebBrowser2",
                       BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.CreateInstance).GetValue(_web, null);

            activeX.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, activeX, new object[] { true });

            //注册事件  
            NewWebBrowserEvent webevt = new NewWebBrowserEvent(this);
            _cookie = new Forms.AxHost.ConnectionPointCookie(activeX, webevt, typeof(INewDWWebBrowserEvent));
        }


        public void OnBeforeNewWindow(string url, out bool cancel)
        {
            var urlObject = new WebBrowserUrl2(url, null);
            WebBrowserEvent arg = new WebBrowserEvent();

            if (BeforeNewWindow != null)
                BeforeNewWindow(urlObject, arg);
            cancel = arg.IsCancel;
        }

        public void OnNewNavigated(string url, out bool cancel)
        {
            var urlObject = new WebBrowserUrl2(url, null);
            WebBrowserEvent arg = new WebBrowserEvent();

            if (NewNavigate != null)
                NewNavigate(urlObject, arg);
            cancel = arg.IsCancel;
        }
    }
    #region public class NewWebBrowserEvent : INewDWWebBrowserEvent
    /// <summary>
    /// 接口INewDWWebBrowserEvent方法的具体实现
    /// </summary> 
    public class NewWebBrowserEvent : StandardOleMarshalObject, INewDWWebBrowserEvent
    {
        private WebbrowserOnNewWindow _web;
        private WinFromWebbowserNavigated _wfWeb;
        /// <summary>
        /// Exactly one of _web and _wfWeb is set, depending on the constructor used; both callbacks
        /// check _web first.
        /// </summary>
        public NewWebBrowserEvent(WebbrowserOnNewWindow webbrowser)
        {
            _web = webbrowser;
        }
        public NewWebBrowserEvent(WinFromWebbowserNavigated wfw)
        {
            _wfWeb = wfw;
        }
        public void BeforeNavigate2(object pDisp, ref object urlObject, ref object flags, ref object targetFrameName, ref object postData, ref object headers, ref bool cancel)
        {
            if (_web != null)
            {
                // The URL object is cast to string, and cancel is written back through the ref
                // parameter, so a handler setting IsCancel stops the navigation.
                _web.OnNewNavigated((string)urlObject, out cancel);
                return;
            }
            if (_wfWeb != null)
            {
                _wfWeb.OnNewNavigated((string)urlObject, out cancel);
            }
        }
        /// <summary>
        /// Left empty, so this event never cancels anything.
        /// </summary>
        public void NewWindow2(ref object ppDisp, ref bool cancel)
        {
        }
        public void NewWindow3(object pDisp, ref bool cancel, ref object flags, ref object URLContext, ref object URL)
        {
            if (_web != null)
            {
                _web.OnBeforeNewWindow((string)URL, out cancel);
                return;
            }
            if (_wfWeb != null)
            {
                _wfWeb.OnBeforeNewWindow((string)URL, out cancel);
            }
        }
    }
    #endregion
}
