/*
 * Declares, as an IDispatch COM interface, the three browser events the launcher subscribes to.
 * The browser calls them by the dispatch ids given, so each id must stay paired with its method
 * and parameter list.
 */
using System.Runtime.InteropServices;

namespace GameLauncher
{
    /// <summary>
    /// WebBrowser控件的事件接口DWebBrowserEvents2 NewWebBrowserEvent经ConnectionPointCookie接收其中三个事件
    /// </summary>
    [ComImport, Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INewDWWebBrowserEvent
    {
        [DispId(250)]
        void BeforeNavigate2(object pDisp, ref object urlObject, ref object flags, ref object targetFrameName, ref object postData, ref object headers, ref bool cancel);

        [DispId(251)]
        void NewWindow2(ref object ppDisp, ref bool cancel);

        [DispId(273)]
        void NewWindow3(object pDisp, ref bool cancel, ref object flags, ref object URLContext, ref object URL);
    }
}
