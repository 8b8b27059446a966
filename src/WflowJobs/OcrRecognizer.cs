/*
 * Decides whether and how to get OCR text for one extracted file. It checks the cached archive
 * setting, skips files without an extension and TIFF files, and otherwise calls the reflective OCR
 * method. Only a failure of that method yields success false; disabled OCR and skipped files count
 * as success with empty text.
 */
using System;
using System.IO;
using System.Threading;
using ALVEDOR.ArchivIndexerService.Logging;
using ALVEDOR.ArchivIndexerService.Wrapper.Archiv;

namespace ALVEDOR.ArchivIndexerService.WflowJobs;

public class OcrRecognizer
{
    private readonly ILogger _logger;
    private readonly ArchivLuceneAdapterWrapper _archivLuceneAdapter;
    private readonly ArchivSrvSettingsWrapper _archivSrvSettingsWrapper;

    public OcrRecognizer(ILogger logger, ArchivLuceneAdapterWrapper archivLuceneAdapter, ArchivSrvSettingsWrapper archivSrvSettingsWrapper)
    {
        _logger = logger;
        _archivLuceneAdapter = archivLuceneAdapter;
        _archivSrvSettingsWrapper = archivSrvSettingsWrapper;
    }

    public (bool success, string ocrText) Analyze(string ocrRecognizedFile)
    {
        _logger.LogDebug("Checking for Ocr-Recognition-State.");

        if (!_archivSrvSettingsWrapper.GetOcrRecognitionEnabled())
        {
            _logger.LogWarning("OCR-Recognition is disabled. Check Settings in Main-App.");
            return (true, string.Empty);
        }

        _logger.LogDebug("Checking File " + ocrRecognizedFile + " by ALVEDOR.");

        // Every call with OCR enabled blocks the calling thread for two seconds before the file is
        // examined.
        Thread.Sleep(2000);
        var ext = new FileInfo(ocrRecognizedFile).Extension;

        var ocrText = string.Empty;
        var exceptionText = string.Empty;

        if (string.IsNullOrEmpty(ext))
        {
            _logger.LogDebug("Extension is unknown.");
            return (true, ocrText);
        }

        // The comparison ignores case, so "SCAN.TIF" is skipped too.
        if (string.Equals(ext, ".tif", StringComparison.CurrentCultureIgnoreCase)
            || string.Equals(ext, ".tiff", StringComparison.CurrentCultureIgnoreCase))
        {
            _logger.LogWarning("Tif-File! So it's skipped.");
            return (true, ocrText);
        }

        if (_archivLuceneAdapter.GetOcrTextForFile(ocrRecognizedFile, ext, ref ocrText, ref exceptionText))
        {
            // Only whether any text was found is logged, not the text itself.
            _logger.LogDebug($"Result for Ocr-Recognition:\r\n{!string.IsNullOrEmpty(ocrText)}");
            return (true, ocrText);
        }

        _logger.LogWarning("Checking File " + ocrRecognizedFile + " by ALVEDOR failed:\r\n" + exceptionText);
        return (false, string.Empty);
    }
}
