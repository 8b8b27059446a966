/*
 * Turns one archive item into a list of extracted files. The archive wrapper writes the item's
 * files to a temporary directory through reflection. Each (local path, original file name) pair it
 * returns becomes a DtoExtractedArchivFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALVEDOR.ArchivIndexerService.Logging;
using ALVEDOR.ArchivIndexerService.Wrapper.Archiv;

namespace ALVEDOR.ArchivIndexerService.WflowJobs;

public class ArchivExtractor
{
    private readonly ILogger _logger;

    public ArchivExtractor(ILogger logger) => _logger = logger;

    public IEnumerable<DtoExtractedArchivFile> ExtractArchivById(ArchivWrapper archivSrv, int itemId)
    {
        var extractFilesResults = archivSrv.ExtractFilesToTempDirectoryByArchivHeaderIdExtended(itemId);

        // ToList runs the wrapper's sequence only once, so the count logged below and the caller's
        // enumeration see the same items.
        var results =
            extractFilesResults.Select(tuple => new DtoExtractedArchivFile(tuple))
                .ToList();

        _logger.LogDebug($"Count extracted files for id {itemId}: {results.Count}");

        return results;
    }
}

public class DtoExtractedArchivFile
{
    public DtoExtractedArchivFile(
        Tuple<string, string> extractedArchivFileResult)
    {
        ExtractedLocalFilepath = extractedArchivFileResult.Item1;
        OriginFilename = extractedArchivFileResult.Item2;
    }

    public string ExtractedLocalFilepath { get; private set; }

    public string OriginFilename { get; private set; }
}
