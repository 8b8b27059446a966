/*
 * Shares one BasicsWrapper per factory: the first request creates it and later requests reuse it.
 * ReturnWrapper disposes it and clears the cache, so the next request loads a fresh one.
 */
using ALVEDOR.ArchivIndexerService.Logging;
using ALVEDOR.ArchivIndexerService.Settings;

namespace ALVEDOR.ArchivIndexerService.Wrapper.Basics
{
	public class BasicsWrapperFactory
	{
		private readonly ILogger _logger;
		private readonly ImportSettings _settings;
		private BasicsWrapper _wrapper;

		public BasicsWrapperFactory(ILogger logger, ImportSettings settings)
		{
			_logger = logger;
			_settings = settings;
		}

		public BasicsWrapper RequestWrapper()
		{
			_logger.LogDebug("BasicsWrapper is requested.");
			return _wrapper ?? (_wrapper = new BasicsWrapper(_logger, _settings));
		}

		public void ReturnWrapper()
		{
			_wrapper.Dispose();
			_wrapper = null;
		}
	}
}
