/*
 * Writes a heartbeat for the service: the current local time, formatted in the current culture,
 * then "@" and the machine name, is stored in the grunddat field "AIService" through a wrapper
 * from the factory.
 */
using ALVEDOR.ArchivIndexerService.Logging;
using ALVEDOR.ArchivIndexerService.Wrapper.Basics;

using System;
using System.Globalization;

namespace ALVEDOR.ArchivIndexerService.WflowJobs
{
    public class GrunddatAdapter
    {
        private readonly ILogger _logger;
        private readonly BasicsWrapperFactory _grunddatWrapperFactory;

        public GrunddatAdapter(ILogger logger, BasicsWrapperFactory grunddatWrapperFactory)
        {
            this._logger = logger;
            this._grunddatWrapperFactory = grunddatWrapperFactory;
        }

        public void LogIsAlive()
        {
            this._logger.LogDebug("Logging is Alive");
            var grdWr = this._grunddatWrapperFactory.RequestWrapper();

            // Example: on a machine named SRV01 the stored value is the formatted time followed by
            // "@SRV01".
            var now = DateTime.Now.ToString(CultureInfo.CurrentCulture) + "@" + Environment.MachineName;

            this._logger.LogDebug("Last alive-state: " + now);

            grdWr.WriteGrdField("AIService", now);
        }
    }
}
