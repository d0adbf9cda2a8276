/*
 * On load, puts a browser wrapper owned by this window inside WebContainer. It sends every
 * new-window request to the system browser and cancels it in the embedded one, then opens the
 * launcher page.
 */
using System.Diagnostics;
using System.Windows;

namespace GameLauncher
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑 显示启动器页面
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            WebbrowserWindow webbrowser = new WebbrowserWindow();
            webbrowser.Owner = this;
            webbrowser.WBInit(WebContainer);
            webbrowser.BindNewWindowResponse((url, evt) =>
            {
                Process.Start(url.Url);//新窗口用系统浏览器打开
                evt.IsCancel = true;
            });
            webbrowser.ShowWB(App.ConfigInfos[4]);//配置第4行 启动器页面地址
        }
    }
}
