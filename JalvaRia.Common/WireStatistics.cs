using System.Collections.Concurrent;

namespace JalvaRia.Common
{
    /// <summary>
    /// Counts the REST calls sent over the wire, by name.
    /// </summary>
    public interface IWireStatistics
    {
        void LogEvent(string eventName);
    }

    /// <summary>
    /// The process-wide wire statistics.
    /// </summary>
    public class WireStatistics : IWireStatistics
    {
        #region Fields

        private static readonly WireStatistics _instance = new WireStatistics();

        private readonly ConcurrentDictionary<string, int> _counts = new ConcurrentDictionary<string, int>();

        #endregion

        public static WireStatistics Instance
        {
            get { return _instance; }
        }

        public void LogEvent(string eventName)
        {
            _counts.AddOrUpdate(eventName, 1, (name, count) => count + 1);
        }

        /// <summary>
        /// Writes the count of each call to the given sink.
        /// </summary>
        public void LogStatistics(ILogging logging)
        {
            if (logging == null) return;
            foreach (var entry in _counts)
            {
                logging.LogInformation("Wire statistics: " + entry.Key + " = " + entry.Value);
            }
        }
    }
}
