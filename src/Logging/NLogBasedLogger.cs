/*
 * Forwards each ILogger call to an NLog logger fetched by name at construction, mapping info,
 * debug, warning and error to the matching NLog levels.
 */
using NLog;
using System;

namespace ALVEDOR.ArchivIndexerService.Logging
{
    public class NLogBasedLogger : ILogger
    {
        private readonly Logger _logger;
        public NLogBasedLogger(string loggerName)
        {
            this._logger = LogManager.GetLogger(loggerName);
        }

        public void LogInfo(string message, params object[] parameters)
        {
            this._logger.Log(LogLevel.Info, message, parameters);
        }

        public void LogDebug(string message, params object[] parameters)
        {
            this._logger.Log(LogLevel.Debug, message, parameters);
        }

        public void LogWarning(string message, params object[] parameters)
        {
            this._logger.Log(LogLevel.Warn, message, parameters);
        }

        public void LogError(Exception ex, string message, params object[] parameters)
        {
            // The exception goes in its own argument ahead of the message, so NLog records it with
            // the entry and does not treat it as a format parameter.
            this._logger.Log(LogLevel.Error, ex, message, parameters);
        }
    }
}
