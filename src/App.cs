/*
 * Startup loads a newline-separated config resource. If the configured game executable is already
 * running, it tells VersionManager to skip its version check. It then requests remote version
 * info, logs the launch, and exits if another launcher copy is running.
 */
using GameLauncher.SdkLog;
using GameLauncher.Version;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace GameLauncher
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Entry 0 is a process name, entry 1 a directory prefix joined to it, entry 2 the remote
        /// version address; blank lines are dropped, so a resource with fewer than three non-empty
        /// lines throws on indexing.
        /// </summary>
        internal static List<string> ConfigInfos = new List<string>();


        protected override void OnStartup(StartupEventArgs e)
        {
            string[] configs = GameLauncher.Properties.Resources.config.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            ConfigInfos.AddRange(configs);
            Process[] processes = Process.GetProcessesByName(ConfigInfos[0]);
            string gamePath = ConfigInfos[1] + ConfigInfos[0];
            foreach (var p in processes)
            {
                FileVersionInfo mainModule = null;
                try
                {
                    mainModule = p.MainModule.FileVersionInfo;
                }
                catch (System.ComponentModel.Win32Exception)//以管理员权限或不同位数运行的进程读不到模块
                {
                }
                // Matching on the module path, not only the name, separates the configured game
                // from unrelated processes that share its name.
                if (mainModule != null && mainModule.FileName.Contains(gamePath))
                {
                    VersionManager.Instance.SkipVersion = true;
                    break;
                }
            }

            VersionManager.Instance.GetVersionInfo(ConfigInfos[2]);//远程版本文件地址
            base.OnStartup(e);

            ClientLogHelper.SendLog(10, 15001, "0", "0", null);
            string progName = Process.GetCurrentProcess().MainModule.ModuleName;
            Process[] launcherProcesses = Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(progName));
            // The count includes this process, so more than one means another copy; by this point
            // the version request and launch log above have already run.
            if (launcherProcesses.Length > 1)//防止重复运行
            {
                MessageBox.Show("程序运行中...", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                Application.Current.Shutdown();
            }
        }
    }
}
