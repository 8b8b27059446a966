/*
 * Starts the indexer as a Windows service hosted by Topshelf, with NLog for logging and Autofac
 * supplying AiService and its dependencies. Main builds the container first, lets Topshelf
 * construct the service from it, and maps service start and stop to AiService.Start and Stop. The
 * service's names come from ServiceSettings. BuildContainer registers a logger, a per-scope
 * ImportSettings, the job and job-step types and the service. It then gives the finished container
 * to the factory's root-scope instance.
 */
using Autofac;
using Topshelf;
using Topshelf.Autofac;
using Topshelf.NLog;
using ALVEDOR.ArchivIndexerService.Logging;
using ALVEDOR.ArchivIndexerService.ServiceInfrastructure;
using ALVEDOR.ArchivIndexerService.Settings;
using ALVEDOR.ArchivIndexerService.Wrapper.Archiv;
using ALVEDOR.ArchivIndexerService.Wrapper.Basics;
using ALVEDOR.ArchivIndexerService.Wrapper.Lucene;
using ALVEDOR.ArchivIndexerService.WflowJobs;

namespace ALVEDOR.ArchivIndexerService
{
	public class Program
	{
		public static void Main()
		{
			var host = HostFactory.New(x =>
			{
				// BuildContainer runs at this point, so a failure while building the container or
				// resolving the factory stops host setup before the service is configured.
				x.UseAutofacContainer(BuildContainer());
				x.Service<AiService>(s =>
				{
					x.UseNLog();
					s.ConstructUsingAutofacContainer();
					s.WhenStarted(tc => tc.Start());
					s.WhenStopped(tc => tc.Stop());
				});
				x.RunAsLocalSystem();
				x.SetDescription(ServiceSettings.ServiceDescription);
				x.SetDisplayName(ServiceSettings.ServiceDisplayName);
				x.SetServiceName(ServiceSettings.ServiceName);
				x.EnableShutdown();
			});
			host.Run();
		}

		private static IContainer BuildContainer()
		{
			var builder = new ContainerBuilder();

			// No lifetime is given, so each resolve creates a new logger.
			builder.Register(ctx => new NLogBasedLogger(ServiceSettings.ServiceDisplayName)).As<ILogger>();

			builder.Register(ctx =>
			{
				var logger = new NLogBasedLogger(ServiceSettings.ServiceDisplayName);
				var settings = new ImportSettings(logger);
				// Initialize runs inside the registration, so a missing BnWinDirectory or
				// BnWinBenutzer throws when ImportSettings is first resolved in a scope.
				settings.Initialize();
				return settings;
			}).As<ImportSettings>().InstancePerLifetimeScope();

			//jobs
			builder.RegisterType<AiJob>();
			// Only the one-per-scope instance is handed the container, so the factory must stay
			// InstancePerLifetimeScope; per-dependency registration would give instances without a
			// Container.
			builder.RegisterType<AiJobFactory>().InstancePerLifetimeScope();

			// services
			builder.RegisterType<AiService>();

			//jobsteps
			builder.RegisterType<GrunddatAdapter>().InstancePerLifetimeScope();
			// Components resolved in the same scope share one instance of each of these, for
			// example one BasicsWrapperFactory and therefore one cached BasicsWrapper.
			builder.RegisterType<BasicsWrapperFactory>().InstancePerLifetimeScope();
			builder.RegisterType<ConnectionstringBuilder>().InstancePerLifetimeScope();
			builder.RegisterType<ServiceAdapter>().InstancePerLifetimeScope();
			builder.RegisterType<DatabaseAnalyser>().InstancePerLifetimeScope();
			builder.RegisterType<ArchivExtractor>().InstancePerLifetimeScope();
			builder.RegisterType<ArchivSrvFactory>().InstancePerLifetimeScope();
			builder.RegisterType<KeilOcrAnalyzer>().InstancePerLifetimeScope();
			builder.RegisterType<OcrRecognizer>().InstancePerLifetimeScope();
			builder.RegisterType<ArchivLuceneAdapterWrapper>().InstancePerLifetimeScope();
			builder.RegisterType<ArchivSrvSettingsWrapper>().InstancePerLifetimeScope();
			builder.RegisterType<LuceneClientWrapper>().InstancePerLifetimeScope();
			builder.RegisterType<LuceneAdapter>().InstancePerLifetimeScope();
			builder.RegisterType<CleanupManager>().InstancePerLifetimeScope();

			var container = builder.Build();
			var jobFactory = container.Resolve<AiJobFactory>();
			jobFactory.Container = container;

			return container;
		}
	}
}
