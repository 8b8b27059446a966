/*
 * Decides whether the Keil OCR step can be used in this run. The Windows service "BarcodeOCR" must
 * exist and be running, and the scan and result directories from the settings must be set and
 * exist. An exception during the check is logged as a warning and counts as not available.
 */
using ALVEDOR.ArchivIndexerService.Logging;
using ALVEDOR.ArchivIndexerService.Wrapper.Archiv;
using ALVEDOR.ArchivIndexerService.Wrapper.Basics;
using ALVEDOR.ArchivIndexerService.Settings;

using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace ALVEDOR.ArchivIndexerService.WflowJobs
{
    public class ServiceAdapter
    {
        private readonly ILogger _logger;
        private readonly ImportSettings _settings;

        public ServiceAdapter(ILogger logger, ImportSettings settings)
        {
            this._logger = logger;
            this._settings = settings;
        }
        public bool CheckInstalledService()
        {
            try
            {
                // The && short-circuits, so the directories are checked only when the service is
                // running.
                return this.GetSvcInstalled() && this.GetPreparedDirectories();
            }
            catch (Exception ex)
            {
                this._logger.LogWarning(ex.Message);
            }
            return false;
        }

        private bool GetPreparedDirectories()
        {
            var result = !string.IsNullOrEmpty(this._settings.OcrScanDirectory)
                && !string.IsNullOrEmpty(this._settings.OcrResultDirectory)
                && Directory.Exists(this._settings.OcrScanDirectory)
                && Directory.Exists(this._settings.OcrResultDirectory);
            this._logger.LogDebug($"Checked for prepaired directories: {result}");
            return result;
        }

        private bool GetSvcInstalled()
        {
            this._logger.LogDebug("Checking for installed service \"BarcodeOCR\" ");
            // Each ServiceController from GetServices is disposed after the lookup, the one found
            // included; its status has been read into result before that.
            var srvContr = ServiceController.GetServices();
            var barcodeOcr = srvContr.FirstOrDefault(service => service.ServiceName == "BarcodeOCR");
            var result = barcodeOcr is not null && barcodeOcr.Status == ServiceControllerStatus.Running;
            foreach (var service in srvContr)
                service.Dispose();

            this._logger.LogDebug($"Checked for installed service \"BarcodeOCR\": {result}");
            return result;
        }

    }
}
