/*
 * Configures log4net when the WPF application starts, turns any exception left unhandled on the UI
 * dispatcher into a message box plus two error log entries, and stops the plugin background worker
 * before the application exits.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using log4net;
using log4net.Config;

namespace LoginQueryTicketPrinting
{
    public partial class App
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Loads the log4net settings from the application configuration file.
            XmlConfigurator.Configure();
            //全局 捕获UI线程异常     UI线程未捕获异常处理事件（UI主线程） 
            DispatcherUnhandledException += AppDispatcherUnhandledException;
        }
        //UI线程未捕获异常处理事件（UI主线程）
        private void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("未知异常:" + e.Exception.Message);
            log.Error("未知异常：" + e.Exception.Message);
            log.Error("异常追踪：" + e.Exception.StackTrace);
            // Marking it handled keeps WPF from shutting the application down.
            e.Handled = true;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            PluginBackGroundWork.GetInstance().BackgroundWorkClose();
            base.OnExit(e);
        }
    }
}
