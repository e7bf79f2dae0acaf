// Stand-in for the management platform's settings and database access: the appSettings keys of
// web.config or of the console's config, and one open SqlConnection a context.
using System;
using System.Configuration;
using System.Data.Common;
using System.Data.SqlClient;

namespace Brareza.NS.ContextManagement
{
	/// <summary>
	/// Reads the platform's settings; relative paths are taken from the application's folder.
	/// </summary>
	public static class PlatformSettings
	{
		public static string Get(string key)
		{
			return ConfigurationManager.AppSettings[key];
		}

		public static string Path(string key)
		{
			return System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Get(key)));
		}
	}

	/// <summary>
	/// The platform database's connection settings.
	/// </summary>
	public static class DbConfiguration
	{
		public static string Server { get { return PlatformSettings.Get("DbServer"); } }
		public static string Catalog { get { return PlatformSettings.Get("DbCatalog"); } }
		public static string User { get { return PlatformSettings.Get("DbUser"); } }
		public static string Password { get { return PlatformSettings.Get("DbPassword"); } }
		public static bool UseApplicationIdentity { get { return bool.Parse(PlatformSettings.Get("UseApplicationIdentity")); } }
	}

	/// <summary>
	/// The account that the platform runs as.
	/// </summary>
	public static class AppIdentity
	{
		public static string GetAppIdentity()
		{
			return DbConfiguration.User;
		}

		public static string Password { get { return DbConfiguration.Password; } }
	}

	/// <summary>
	/// One open connection to the platform database, handing out commands and adapters on it.
	/// </summary>
	public class DatabaseContext : IDisposable
	{
		private readonly SqlConnection connection;

		private DatabaseContext()
		{
			connection = new SqlConnection("Data Source=" + DbConfiguration.Server + ";Initial Catalog=" + DbConfiguration.Catalog
				+ (DbConfiguration.UseApplicationIdentity ? ";Integrated Security=True;" : ";User Id=" + DbConfiguration.User + ";Password=" + DbConfiguration.Password + ";"));
			connection.Open();
		}

		public static DatabaseContext GetContext()
		{
			return new DatabaseContext();
		}

		public DbCommand CreateCommand()
		{
			return connection.CreateCommand();
		}

		public DbCommand CreateCommand(string commandText)
		{
			return new SqlCommand(commandText, connection);
		}

		public DbDataAdapter CreateDataAdapter(string sql)
		{
			return new SqlDataAdapter(sql, connection);
		}

		public DbDataAdapter CreateDataAdapter(DbCommand command)
		{
			return new SqlDataAdapter((SqlCommand)command);
		}

		public void Dispose()
		{
			connection.Dispose();
		}
	}
}
