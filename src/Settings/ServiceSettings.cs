/*
 * Reads the service name, description and display name from appSettings on first access and keeps
 * them in static fields.
 */
using System;
using System.Configuration;

namespace ALVEDOR.ArchivIndexerService.Settings
{
	public static class ServiceSettings
	{
		private static string _serviceName;
		private static string _serviceDescription;
		private static string _serviceDisplayName;

		public static string ServiceName
		{
			get
			{
				// Only a non-empty value is kept, so a missing key is looked up again on every
				// get.
				if (String.IsNullOrEmpty(_serviceName))
					_serviceName = ConfigurationManager.AppSettings["ServiceName"];
				return _serviceName;
			}
		}
		public static string ServiceDescription
		{
			get
			{
				if (String.IsNullOrEmpty(_serviceDescription))
					_serviceDescription = ConfigurationManager.AppSettings["ServiceDescription"];
				return _serviceDescription;
			}
		}
		public static string ServiceDisplayName
		{
			get
			{
				if (String.IsNullOrEmpty(_serviceDisplayName))
					_serviceDisplayName = ConfigurationManager.AppSettings["ServiceDisplayName"];
				return _serviceDisplayName;
			}
		}
	}
}
