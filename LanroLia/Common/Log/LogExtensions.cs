using NLog;

namespace LanroLia.Common.Log.Extenssions
{
    public static class LogExtensions
    {
        /// <summary>Starts a message with bound context values: <c>logger.WithContext().Bind(k, v).Info(msg)</c>.</summary>
        public static LogContext WithContext(this ILogger logger)
        {
            return new LogContext(logger);
        }
    }
}
