/*
 * Creates a new ArchivWrapper on every request, sharing the logger and import settings. Each
 * wrapper loads the archive assembly and runs its Init, and nothing here keeps or disposes the
 * wrappers it returns.
 */
using ALVEDOR.ArchivIndexerService.Logging;
using ALVEDOR.ArchivIndexerService.Settings;

namespace ALVEDOR.ArchivIndexerService.Wrapper.Archiv;

public class ArchivSrvFactory
{
    private readonly ILogger _logger;
    private readonly ImportSettings _settings;

    public ArchivSrvFactory(ILogger logger, ImportSettings settings)
    {
        _logger = logger;
        _settings = settings;
    }

    public ArchivWrapper RequestArchivSrv()
    {
        _logger.LogDebug("New ArchivWrapper is requested.");
        var archivSrvWrapper = new ArchivWrapper(_logger, _settings);

        return archivSrvWrapper;
    }
}
