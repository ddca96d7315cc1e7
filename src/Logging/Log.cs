using Microsoft.Extensions.Logging;

namespace Galvolia.Logging;

// The loggers the services write to; the app sets Factory at start, the default writes nowhere.
internal static class Log
{
    public static ILoggerFactory Factory { get; set; } = LoggerFactory.Create(_ => { });

    public static ILogger<T> CreateLogger<T>() => Factory.CreateLogger<T>();

    public static ILogger CreateLogger(Type type) => Factory.CreateLogger(type);
}
