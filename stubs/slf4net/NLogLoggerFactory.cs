// Stand-in for the slf4net.NLog package, which the registry does not serve: each logger hands its
// calls on to the NLog logger of the same name.
namespace slf4net.NLog
{
    public class NLogLoggerFactory : ILoggerFactory
    {
        public ILogger GetLogger(string name)
        {
            return new NLogLogger(global::NLog.LogManager.GetLogger(name));
        }

        private class NLogLogger : ILogger
        {
            private readonly global::NLog.Logger _logger;

            public NLogLogger(global::NLog.Logger logger)
            {
                _logger = logger;
            }
            public void Info(string message)
            {
                _logger.Info(message);
            }
            public void Error(string message)
            {
                _logger.Error(message);
            }
        }
    }
}
