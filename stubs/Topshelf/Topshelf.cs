// Stand-in for the Topshelf, Topshelf.Autofac and Topshelf.NLog packages, which no registry
// serves here. It holds only the members Program.cs calls and runs the service in the console:
// resolve it from the Autofac container, start it, wait for Ctrl+C (SIGINT) or SIGTERM, stop it.
// Installing a Windows service is not rebuilt.
using System;
using Autofac;
using Mono.Unix;
using Mono.Unix.Native;

namespace Topshelf
{
	public static class HostFactory
	{
		public static Host New(Action<HostConfigurator> configure)
		{
			var configurator = new HostConfigurator();
			configure(configurator);
			return new Host(configurator);
		}
	}

	public class HostConfigurator
	{
		internal IContainer Container;
		internal global::NLog.Logger Logger;
		internal Action Start;
		internal Action Stop;
		internal string ServiceName;

		public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
		{
			var service = new ServiceConfigurator<T>(this);
			configure(service);
			Start = () => service.Started(service.Instance = service.Factory());
			Stop = () => service.Stopped(service.Instance);
		}

		/// <summary>
		/// In this stub these four calls do nothing. In Topshelf they set the account, the shutdown
		/// handling, and the name and description of an installed Windows service.
		/// </summary>
		public void RunAsLocalSystem() { }

		public void EnableShutdown() { }

		public void SetDescription(string description) { }

		public void SetDisplayName(string displayName) { }

		public void SetServiceName(string serviceName) => ServiceName = serviceName;
	}

	public class ServiceConfigurator<T> where T : class
	{
		internal readonly HostConfigurator Host;
		internal Func<T> Factory;
		internal Action<T> Started;
		internal Action<T> Stopped;
		internal T Instance;

		internal ServiceConfigurator(HostConfigurator host) => Host = host;

		public void WhenStarted(Action<T> start) => Started = start;

		public void WhenStopped(Action<T> stop) => Stopped = stop;
	}

	public class Host
	{
		private readonly HostConfigurator _configurator;

		internal Host(HostConfigurator configurator) => _configurator = configurator;

		public void Run()
		{
			Log($"Starting {_configurator.ServiceName} in the console; Ctrl+C stops it.");
			_configurator.Start();
			Log($"{_configurator.ServiceName} started.");
			UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
			Log($"{_configurator.ServiceName} stopping.");
			_configurator.Stop();
		}

		private void Log(string message)
		{
			if (_configurator.Logger != null) _configurator.Logger.Info(message);
			else Console.WriteLine(message);
		}
	}
}

namespace Topshelf.Autofac
{
	public static class AutofacExtensions
	{
		public static void UseAutofacContainer(this HostConfigurator host, IContainer container) => host.Container = container;

		public static void ConstructUsingAutofacContainer<T>(this ServiceConfigurator<T> service) where T : class
			=> service.Factory = () => service.Host.Container.Resolve<T>();
	}
}

namespace Topshelf.NLog
{
	public static class NLogExtensions
	{
		public static void UseNLog(this HostConfigurator host) => host.Logger = global::NLog.LogManager.GetLogger("Topshelf");
	}
}
