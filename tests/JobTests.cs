using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ALVEDOR.ArchivIndexerService.Logging;
using ALVEDOR.ArchivIndexerService.WflowJobs;
using NLog;
using NLog.Config;
using ALVEDOR.ArchivIndexerService.ServiceInfrastructure;
using Quartz;
using Xunit;

namespace ALVEDOR.ArchivIndexerService.Tests
{
	public class JobTests
	{
		[Fact]
		public async Task OneRunIndexesEveryUnindexedEntryOnce()
		{
			using var standIns = new StandIns();
			standIns.EnableOcr(1);
			standIns.AddEntry(1, "Angebot Schmidt", "angebot.pdf", "Angebot 1001");
			standIns.AddEntry(2, "Rechnung Müller", "rechnung.pdf", "Rechnung 2002");
			// Entry 3 is marked deleted, so the run must leave it alone; its Indiziert is expected
			// to stay NULL below.
			standIns.AddEntry(3, "Geloescht", "alt.pdf", "Alt 3003", deleted: 1);
			// Removing the transfer folder before the run means the file count afterwards counts
			// only the packages from this run: two, for entries 1 and 2.
			if (Directory.Exists(StandIns.TransferFolder)) Directory.Delete(StandIns.TransferFolder, true);

			var job = (AiJob)StandIns.Container().Resolve<AiJobFactory>().NewJob(null, null);
			await job.Execute(null);

			// The run leaves a heartbeat in the Grunddaten database, in the GrdFelde row numbered
			// AIService, whose content must end in "@" and this machine's name.
			var heartbeat = (string)standIns.Sql("Grunddaten", "select GrdInhalt from GrdFelde where GrdNummer = 'AIService'").Single()[0];
			Assert.EndsWith("@" + Environment.MachineName, heartbeat);

			var packages = Directory.GetFiles(StandIns.TransferFolder).Select(File.ReadAllText).ToList();
			Assert.Equal(2, packages.Count);
			Assert.Contains(packages, p => p.Contains("<TextMetadaten> Angebot Schmidt") && p.Contains("<TextOcrDokument>Angebot 1001"));
			// The umlaut in "Müller" reaches the package as "ue", the same normalization that
			// NormalizingForTheIndex checks directly.
			Assert.Contains(packages, p => p.Contains("<TextMetadaten> Rechnung Mueller") && p.Contains("<TextOcrDokument>Rechnung 2002"));

			var indexed = standIns.Sql("Archiv", "select ID, Indiziert from ArchivHeader order by ID").Select(r => r[1]).ToArray();
			// The rows come back ordered by ID, so 1 and 1 are entries 1 and 2, marked as indexed,
			// and DBNull is the deleted entry 3.
			Assert.Equal(new object[] { 1, 1, DBNull.Value }, indexed);
			// Neither indexed entry may leave a bnArchiv_<id>_* folder behind in the temp
			// directory.
			Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), "bnArchiv_1_*").Concat(Directory.GetDirectories(Path.GetTempPath(), "bnArchiv_2_*")));

			// An entry whose package can't be written stays unindexed.
			standIns.AddEntry(4, "Angebot Weber", "weber.pdf", "Angebot 4004");
			Directory.Delete(StandIns.TransferFolder, true);
			// A plain file now sits where the transfer folder should be, so no package can be
			// created inside it during the next run.
			File.WriteAllText(StandIns.TransferFolder, "");
			try
			{
				await ((AiJob)StandIns.Container().Resolve<AiJobFactory>().NewJob(null, null)).Execute(null);
			}
			finally
			{
				// The blocking file is removed even if the run throws, so that the folder path is
				// free again for other tests.
				File.Delete(StandIns.TransferFolder);
			}
			// Only entry 4 is new for this run; its package could not be written, so Indiziert
			// must still be NULL.
			Assert.Equal(DBNull.Value, standIns.Sql("Archiv", "select Indiziert from ArchivHeader where ID = 4").Single()[0]);
		}

		[Fact]
		public void StartFiresTheFirstRunAtOnceAndStopEndsTheScheduler()
		{
			using var standIns = new StandIns();
			var service = StandIns.Container().Resolve<AiService>();
			Log.Clear();

			service.Start();
			var clock = Stopwatch.StartNew();
			while (!Log.Text.Contains("Job returned.") && clock.Elapsed < TimeSpan.FromSeconds(30)) Thread.Sleep(100);
			service.Stop();

			Assert.Contains("New job requested.", Log.Text);
			Assert.Contains("Import-Job done.", Log.Text);
			// The scheduler is only reachable through the private _sched field, which is read by
			// reflection to check that Stop shut it down.
			var scheduler = (IScheduler)typeof(AiService).GetField("_sched", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
			Assert.True(scheduler.IsShutdown);
			Assert.Contains("Archiv Indexer Service stopped.", Log.Text);
		}

		[Fact]
		public void WithoutTheOcrServiceItsStepIsLeftOut()
		{
			using var standIns = new StandIns();
			Assert.False(StandIns.Container().Resolve<ServiceAdapter>().CheckInstalledService());
		}

		[Fact]
		public void MessagesGoToTheConsoleAndDebugMessagesToTheFileToo()
		{
			// The log file is deleted first, so that the final assertion can only match lines
			// written by this test.
			var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "ArchivIndexerService.log");
			if (File.Exists(file)) File.Delete(file);
			var console = new StringWriter();
			var stdout = Console.Out;
			var previous = LogManager.Configuration;
			Console.SetOut(console);
			// The test loads the NLog.config from the output folder and captures the console in a
			// StringWriter. Both the previous configuration and the real stdout are restored in
			// finally, even when logging throws.
			LogManager.Configuration = new XmlLoggingConfiguration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NLog.config"));
			try
			{
				var logger = new NLogBasedLogger("Archiv Indexer Service");
				logger.LogInfo("info {0}", 1);
				logger.LogDebug("debug {0}", 2);
				// Flushing makes the file target write its lines before the file is read below.
				LogManager.Flush();
			}
			finally
			{
				LogManager.Configuration = previous;
				Console.SetOut(stdout);
			}

			// The expected split is that info reaches the console, while debug reaches only the
			// file, together with the logger name "Archiv Indexer Service".
			Assert.Contains("INFO info 1", console.ToString());
			Assert.DoesNotContain("debug 2", console.ToString());
			Assert.Contains("DEBUG Archiv Indexer Service debug 2", File.ReadAllText(file));
		}

		[Fact]
		public async Task AJobCreatedWhileAnotherIsOutSkipsItsRun()
		{
			using var standIns = new StandIns();
			var factory = StandIns.Container().Resolve<AiJobFactory>();

			var first = (AiJob)factory.NewJob(null, null);
			var second = (AiJob)factory.NewJob(null, null);
			// While the first job is out, every job created after it reports AnotherJobActive.
			Assert.False(first.AnotherJobActive);
			Assert.True(second.AnotherJobActive);

			Log.Clear();
			await second.Execute(null);
			// A job that sees another active job only logs that and returns, without starting an
			// execution.
			Assert.Contains("Another job is active", Log.Text);
			Assert.DoesNotContain("New execution.", Log.Text);

			// Returning the second job still leaves the first one out, so the third job sees
			// another active job. Only after the first and third are returned does a new job see
			// none.
			factory.ReturnJob(second);
			var third = (AiJob)factory.NewJob(null, null);
			Assert.True(third.AnotherJobActive);
			factory.ReturnJob(first);
			factory.ReturnJob(third);
			Assert.False(((AiJob)factory.NewJob(null, null)).AnotherJobActive);
		}
	}
}
