/*
 * Deletes local working files. Cleanup removes an extracted file and then its directory once that
 * directory holds no more files, while CleanupOcrFile removes a single file. A failed file
 * deletion is logged as a warning and not thrown.
 */
using ALVEDOR.ArchivIndexerService.Logging;

using System;
using System.IO;

namespace ALVEDOR.ArchivIndexerService.ServiceInfrastructure
{
    public class CleanupManager
    {
        private readonly ILogger _logger;
        public CleanupManager(ILogger logger)
        {
            this._logger = logger;
        }
        public void Cleanup(string extractedfile)
        {
            var fileInfo = new FileInfo(extractedfile);
            var dirInfo = fileInfo.Directory;


            try
            {
                if (fileInfo.Exists)
                {
                    fileInfo.Delete();
                    this._logger.LogDebug($"File {fileInfo.Name} is deleted.");
                }
                else
                    this._logger.LogInfo($"File {fileInfo.Name} does not exist anymore.");
            }
            catch (Exception ex)
            {
                this._logger.LogWarning($"{fileInfo.Name} could not deleted:\r\n {ex.Message}");
                // Returning here also keeps the directory, since it still holds the file.
                return;
            }


            // With no parent directory the test is null != 0, which is true, so only the warning
            // is logged. GetFiles counts files but not subdirectories, and Delete(true) removes
            // any subdirectories as well.
            if (dirInfo?.GetFiles().Length != 0)
            {
                this._logger.LogWarning($"{dirInfo?.Name} is not deleted. Still containing files!");
                return;
            }
            else
            {
                dirInfo.Delete(true);
                this._logger.LogDebug($"Directory {dirInfo.Name} is deleted.");
            }


        }

        public void CleanupOcrFile(string ocrRecognizedFile)
        {
            this._logger.LogDebug($"File {ocrRecognizedFile} is requested to be deleted.");
            var fileInfo = new FileInfo(ocrRecognizedFile);
            // Unlike Cleanup, a missing file here is a silent no-op.
            if (!fileInfo.Exists)
            {
                return;
            }

            try
            {
                fileInfo.Delete();
                this._logger.LogDebug($"File {fileInfo.Name} is deleted.");
            }
            catch (Exception ex)
            {
                this._logger.LogWarning($"{fileInfo.Name} could not deleted:\r\n {ex.Message}");
            }
        }
    }
}
