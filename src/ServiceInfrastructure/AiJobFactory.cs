using Autofac;
using ALVEDOR.ArchivIndexerService.Logging;
using Quartz;
using Quartz.Spi;

namespace ALVEDOR.ArchivIndexerService.ServiceInfrastructure
{
    /// <summary>
    /// Keeps a flag that tells a new job whether an earlier one is still out, so overlapping fires
    /// skip the work.
    /// </summary>
    public class AiJobFactory : IJobFactory
    {
        private readonly ILogger _logger;
        private bool _anotherJobActive;
        private readonly object _lock = new object();
        public AiJobFactory(ILogger logger)
        {
            this._logger = logger;
        }
        /// <summary>
        /// Must be set before the first trigger fires, because NewJob resolves from it without a
        /// check.
        /// </summary>
        public IContainer? Container { get; set; }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            this._logger.LogInfo("New job requested.");

            var jobInstance = this.Container.Resolve<AiJob>();
            // The first job gets false. Every job created before the running job's return gets
            // true. NewJob and ReturnJob run on different scheduler threads.
            lock (this._lock)
            {
                jobInstance.AnotherJobActive = this._anotherJobActive;
                this._anotherJobActive = true;
            }

            return jobInstance;
        }

        public void ReturnJob(IJob job)
        {
            // A job that ran carries false and clears the flag; a skipped job carries true and
            // leaves it as it is.
            if (!((AiJob)job).AnotherJobActive)
                lock (this._lock)
                    this._anotherJobActive = false;
            this._logger.LogInfo("Job returned.");
        }
    }

}
