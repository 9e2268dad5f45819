/*
 * Sets up NLog-backed logging for slf4net when the application starts. It also catches any
 * exception that reaches the WPF dispatcher, logs it, shows its message chain in an error box and
 * keeps the application running. The constructor must install the resolver before any logger is
 * requested, because this handler and MainWindow both get their loggers from the static
 * LoggerFactory.
 */
using System;
using System.Windows;

using slf4net;
using slf4net.NLog;

namespace OBNELIN.LicenceManager
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Hands slf4net one factory built in advance, so every GetLogger call resolves through
        /// NLog.
        /// </summary>
        private class SimpleFactoryResolver : IFactoryResolver
        {
            private readonly ILoggerFactory _factory;

            public SimpleFactoryResolver(ILoggerFactory factory)
            {
                _factory = factory;
            }
            public ILoggerFactory GetFactory()
            {
                return _factory;
            }
        }

        private ILogger _logger;

        public App()
        {
            LoggerFactory.SetFactoryResolver(new SimpleFactoryResolver(new NLogLoggerFactory()));
        }       

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // The logger is fetched on the first unhandled exception and then reused.
            if (_logger == null)
            {
                _logger = LoggerFactory.GetLogger("LicenseLogger");
            }
            _logger.Error(e.Exception.ToString());

            //
            // Get all errors concatenated together
            // along with their inner exceptions.
            // 
            string error = "The following error has occurred:\n";
            // Walks the InnerException chain outward to inward, so an outer error wrapping an
            // inner one gives two lines, outer message first.
            for (var ex = e.Exception; ex != null; ex = ex.InnerException)
            {
                error += "\n" + ex.Message;
            }
            MessageBox.Show(error, "Error", MessageBoxButton.OK, MessageBoxImage.Error);

            // Mark the event as handled, 
            // so the program does not abort.
            e.Handled = true;            
        }
    }
}
