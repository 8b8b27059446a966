/*
 * Hosts the Quartz scheduler. Start builds a standard scheduler, installs AiJobFactory so that
 * jobs are created through it, and schedules AiJob to repeat every 30 minutes without end; Stop
 * shuts the scheduler down. Stop needs Start to have run first, since _sched is assigned only
 * there.
 */
using Quartz;
using Quartz.Impl;

using System;

using ALVEDOR.ArchivIndexerService.Logging;

namespace ALVEDOR.ArchivIndexerService.ServiceInfrastructure
{
    public class AiService
    {
        private readonly ILogger _logger;
        private readonly AiJobFactory _jobFactory;
        private IScheduler _sched;

        public AiService(ILogger logger, AiJobFactory jobFactory)
        {
            this._logger = logger;
            this._jobFactory = jobFactory;
        }

        public void Start()
        {
            this._logger.LogInfo("Archiv Indexer Service started.");
            this._logger.LogDebug($"Run as Console: {Environment.UserInteractive}");
            ISchedulerFactory schedFact = new StdSchedulerFactory();

            // The async scheduler calls are blocked on, so Start returns only after the job is
            // scheduled and the scheduler is running.
            this._sched = schedFact.GetScheduler().GetAwaiter().GetResult();
            this._sched.JobFactory = this._jobFactory;

            var archiveIndexerJob = JobBuilder.Create<AiJob>().Build();

            var refreshDataTrigger = TriggerBuilder.Create()
               .WithSimpleSchedule(x => x.WithIntervalInMinutes(30).RepeatForever())
               .Build();

            this._sched.ScheduleJob(archiveIndexerJob, refreshDataTrigger).Wait();

            this._sched.Start().Wait();
        }
        public void Stop()
        {
            this._sched.Shutdown().Wait();

            this._logger.LogInfo("Archiv Indexer Service stopped.");


        }
    }

}
