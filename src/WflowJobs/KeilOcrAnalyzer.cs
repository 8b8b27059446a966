using System;
using System.IO;
using System.Threading;

using ALVEDOR.ArchivIndexerService.Logging;
using ALVEDOR.ArchivIndexerService.Settings;

namespace ALVEDOR.ArchivIndexerService.WflowJobs
{
    /// <summary>
    /// Hands a PDF to the external OCR service through directories. It moves the file into the scan
    /// directory and then blocks until a file appears in the result or error directory. It returns
    /// that file's path, or the input path when the step is skipped or times out.
    /// </summary>
    public class KeilOcrAnalyzer
    {
        private readonly ILogger _logger;
        private readonly ImportSettings _settings;
        public KeilOcrAnalyzer(ILogger logger, ImportSettings settings)
        {
            this._logger = logger;
            this._settings = settings;
        }
        public string AnalyzePdfDocument(string filename)
        {
            // An empty scan directory turns this step off and the input path is returned
            // unchanged. A timeout below sets it empty on these settings.
            if (string.IsNullOrEmpty(this._settings.OcrScanDirectory))
            {
                this._logger.LogDebug("Keil ist skipped.");
                return filename;
            }
            var fileInfo = new FileInfo(filename);
            if (string.IsNullOrEmpty(fileInfo.Extension))
            {
                this._logger.LogInfo($"Skipping {fileInfo.Name}: unknown format.");
                return filename;
            }
            else if (!string.Equals(fileInfo.Extension, ".pdf", StringComparison.CurrentCultureIgnoreCase))
            {
                this._logger.LogInfo($"Skipping {fileInfo.Name}: no pdf-format.");
                return filename;
            }
            else
            {
                // Both watchers are enabled before the file is moved, so a result written quickly
                // after the move is still seen. The settings' trailing backslash is cut off, since
                // Mono's watcher takes the path as it is. Both are disposed when this call ends,
                // also when the move throws.
                using var smartOcrOutErrorFsw = new FileSystemWatcher(this._settings.OcrErrorDirectory.TrimEnd('\\'));
                using var smartOcrOutResultFsw = new FileSystemWatcher(this._settings.OcrResultDirectory.TrimEnd('\\'));
                var done = false;
                string newFileName = string.Empty;
                smartOcrOutErrorFsw.EnableRaisingEvents = true;
                smartOcrOutResultFsw.EnableRaisingEvents = true;

                this._logger.LogDebug($"Filesystemwatcher for  {fileInfo.Name} initialized.");

                // set sfw defaults
                FileSystemEventHandler fileReturnedHandler = (object sender, FileSystemEventArgs args) =>
                {
                    var fsw = (FileSystemWatcher)sender;
                    // Either directory ends the wait, so the returned path may be an
                    // error-directory file.
                    done = true;
                    newFileName = args.FullPath;
                    this._logger.LogDebug($"File returns form Keil-Analyzer in {fsw.Path}.");
                };

                smartOcrOutErrorFsw.Created += fileReturnedHandler;
                smartOcrOutResultFsw.Created += fileReturnedHandler;

                this._logger.LogDebug($"Copying {fileInfo.Name} to In-Directory of Keil-OCR.");

                // Plain concatenation, so the scan directory setting must end with a path
                // separator.
                var targetFilename = this._settings.OcrScanDirectory + fileInfo.Name;
                // MoveTo fails when the target exists, so a leftover file of the same name is
                // removed first.
                if (File.Exists(targetFilename))
                    File.Delete(targetFilename);

                this._logger.LogDebug($"Starting periode for Waiting.");
                var start = DateTime.Now;
                // The file is moved, not copied, so it is no longer at the input path unless a
                // timeout moves it back.
                fileInfo.MoveTo(targetFilename);

                while (!done)
                {
                    Thread.Sleep(250);
                    // Polls every 250 ms for at most 60 minutes.
                    if ((DateTime.Now - start).TotalMinutes > 60)
                    {
                        newFileName = filename;
                        this._logger.LogWarning("Keil timed out! Skipping for future jobs.");
                        // Turns the OCR step off for every later call that uses these settings.
                        this._settings.OcrScanDirectory = string.Empty;
                        done = true;
                        if (File.Exists(targetFilename))
                            File.Move(targetFilename, filename);
                    }
                }

                // unset sfw defaults
                smartOcrOutErrorFsw.Created -= fileReturnedHandler;
                smartOcrOutResultFsw.Created -= fileReturnedHandler;
                return newFileName;
            }
        }
    }
}
