// Stand-in for the slf4net package, which the registry does not serve: the logging facade's
// members that the app calls. Loggers come from the factory that the resolver hands out.
namespace slf4net
{
    public interface ILogger
    {
        void Info(string message);
        void Error(string message);
    }

    public interface ILoggerFactory
    {
        ILogger GetLogger(string name);
    }

    public interface IFactoryResolver
    {
        ILoggerFactory GetFactory();
    }

    public static class LoggerFactory
    {
        private static IFactoryResolver _resolver;

        public static void SetFactoryResolver(IFactoryResolver resolver)
        {
            _resolver = resolver;
        }

        public static ILogger GetLogger(string name)
        {
            return _resolver.GetFactory().GetLogger(name);
        }
    }
}
