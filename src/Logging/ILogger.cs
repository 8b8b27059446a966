/*
 * Logging contract used throughout the service: info, debug and warning take a message with
 * parameters, and errors also carry an exception.
 */
using System;

namespace ALVEDOR.ArchivIndexerService.Logging
{
    public interface ILogger
    {
        void LogInfo(string message, params object[] parameters);
        void LogDebug(string message, params object[] parameters);
        void LogWarning(string message, params object[] parameters);
        void LogError(Exception ex, string message, params object[] parameters);
    }
}
