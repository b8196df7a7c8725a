using NLog;

namespace LanroLia.Common.Log
{
    /// <summary>Values bound to the next message of a logger, written as its event properties.</summary>
    public sealed class LogContext
    {
        private readonly ILogger _logger;
        private readonly List<KeyValuePair<string, object>> _properties = new();

        public LogContext(ILogger logger)
        {
            _logger = logger;
        }

        public LogContext Bind(string key, object value)
        {
            _properties.Add(new KeyValuePair<string, object>(key, value));
            return this;
        }

        public void Info(string message)
        {
            _logger?.ForInfoEvent().Message(message).Properties(_properties).Log();
        }
    }
}
