/*
 * Installs, upgrades and uninstalls the ServiceDesk pack and exposes its solution item, with
 * helpers that read pack definitions embedded in this assembly. On upgrade the installer removes
 * the objects in the deprecated map through the ITAnalytics installer, which it loads by
 * reflection, and rebuilds database views when a linked server is set. On uninstall it removes the
 * objects in the dependency map, drops the views and their procedures, clears the settings and
 * drops the linked server. PackDefinition turns short names into embedded resource names, and
 * EmbeddedResourceTextReader reads those resources as text.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using Brareza.NS.ContextManagement;
using Brareza.NS.Exceptions;
using Brareza.NS.Installation;
using Brareza.NS.ItemManagement;
using Brareza.NS.Logging;
using Brareza.NS.StandardItems.Product;
using Brareza.NS.Utilities;
using Brareza.Common;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Brareza.ITAnalyticsServiceDesk.Constants;
using Brareza.ITAnalyticsServiceDesk.Resources;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Resources;

namespace Brareza.ITAnalyticsServiceDesk
{
	#region ITAnalyticsServiceDeskInstallation class
	/// <summary>
	/// Specification for ITAnalyticsServiceDeskInstallation installation handler
	/// </summary>
	[Guid("738e83d9-dad8-4b89-8e69-099cd819aa54")]
	public class ITAnalyticsServiceDeskInstallation : ProductInstallation
	{
		#region private members

		/// <summary>
		/// Cached after the first successful lookup and null until then.
		/// </summary>
		private static string _installPath;

		#endregion

		#region Installation path

		/// <summary>
		/// Returns the installation path.
		/// </summary>
		public static string InstallationPath
		{
			get
			{
				// If the lookup returns null, the MSI query simply runs again on the next call.
				if (_installPath == null)
				{
					_installPath = MsiHelper.GetProductInstallationDirectory(Guids.MsiProductCode);
				}

				return _installPath;
			}
		}

		#endregion

		#region Constructor

		static ITAnalyticsServiceDeskInstallation()
		{
		}

		/// <summary>
		/// Constructs a ITAnalyticsServiceDeskInstallation instance.
		/// </summary>
		public ITAnalyticsServiceDeskInstallation()
		{
		}

		#endregion

		#region Lifecycle Methods

		/// <summary>
		/// Performs the installation of the product.
		/// </summary>
		public override void InstallProduct()
		{
			base.InstallProduct();
		}

		#endregion

		#region Overriden methods

		protected override void OnInstallProduct(XmlNode installationNode)
		{
			base.OnInstallProduct(installationNode);
		}

		protected override void OnInstallDefaultProductConfiguration(System.Xml.XmlNode configurationNode)
		{
			base.OnInstallDefaultProductConfiguration(configurationNode);
		}

		/// <summary>
		/// Order matters: deprecated objects go first, then views are rebuilt, then the base
		/// upgrade runs. An exception from RegenerateViews stops the upgrade before the base call.
		/// </summary>
		protected override void OnUpgradeProduct(XmlNode installationNode)
		{
			PackDefinition pack = new PackDefinition();

			//uninstall solution objects
			UninstallExistingObjects(pack.GetDeprecatedMap());


			ITAnalyticsServiceDesk.Resources.Settings settings = new ITAnalyticsServiceDesk.Resources.Settings();
			settings.Load(ITAnalyticsServiceDesk.Constants.Guids.ServiceDeskSettings);
			// Views are rebuilt only when a linked server name was saved: an empty name skips this
			// step, and any non-empty name runs it.
			if ( !(settings.LinkedServerName == String.Empty) && ( settings.LinkedServerName.Length > 0))
			{
			// regenerate views
				RegenerateViews();
			}

			base.OnUpgradeProduct(installationNode);
		}

		/// <summary>
		/// Passes the XML map to the ITAnalytics installer's UninstallPackObjects method, found by
		/// reflection so this assembly needs no compile-time reference to it. Every failure,
		/// including a missing assembly or method, is swallowed, so the install steps after it
		/// still run.
		/// </summary>
		protected void UninstallExistingObjects(string uninstallMap)
		{
			try
			{
				// Fallback name used when the Class table query below returns nothing or fails.
				String itaAssembly = "Brareza.ITAnalytics, Version=7.0.0.0, Culture=neutral, PublicKeyToken=e6a16ca321c1982f";

				DataTable data = new DataTable();
				using (Brareza.NS.ContextManagement.DatabaseContext databaseContext = Brareza.NS.ContextManagement.DatabaseContext.GetContext())
				{
					try
					{
						string sql = "SELECT top 1 Assembly from Class where Type like 'Brareza.ITAnalytics.ITAnalyticsSolution'";

						SqlDataAdapter adapter = (SqlDataAdapter)databaseContext.CreateDataAdapter(sql);
						adapter.Fill(data);
						// With no matching row, Rows[0] throws and the empty catch keeps the
						// fallback name.
						itaAssembly = data.Rows[0]["Assembly"].ToString();
					}
					catch (Exception)
					{

					}
				}//using

				Assembly ITAEAssembly = Assembly.Load(itaAssembly);
				object ITAEInstall = ITAEAssembly.CreateInstance("Brareza.ITAnalytics.ITAnalyticsInstallation");
				// The map string is the only argument. Because of late binding, a renamed or
				// missing method throws only at run time, and the outer catch swallows it.
				ITAEInstall.GetType().InvokeMember("UninstallPackObjects", BindingFlags.InvokeMethod, null, ITAEInstall, new object[] { uninstallMap });
			}

			catch (System.Exception)
			{
			}
		}

		protected override void OnUninstallProduct(XmlNode installationNode)
		{
			/*
			 * First remove all the solution objects that were created during installation. We find that information from the 
			 * DependencyMap xml.
			 */
			PackDefinition pack = new PackDefinition();
			// Objects are removed before the views and linked server are dropped, and the base
			// uninstall runs last.
			UninstallExistingObjects(pack.GetMap());

			CleanupViews();
			CleanupLS();
			base.OnUninstallProduct(installationNode);

		}

		/// <summary>
		/// Runs the stored procedure that deletes the views, then drops that procedure and the one
		/// that creates them, so a reinstall starts without either. An error at any step ends the
		/// method silently.
		/// </summary>
		protected void CleanupViews()
		{
			// method to clean up the view if product is uninstalled.
			try
			{
				String connString;
				// The first branch logs in with the platform's application identity and the second
				// with the configured SQL login. Both target the configured server and catalog.
				if (DbConfiguration.UseApplicationIdentity)
				{
					connString = "Data Source=" + DbConfiguration.Server + ";Initial Catalog=" + DbConfiguration.Catalog + ";User Id="
						+ AppIdentity.GetAppIdentity() + ";Password=" + AppIdentity.Password + ";Integrated Security=True;";
				}
				else
				{
					connString = "Data Source=" + DbConfiguration.Server + ";Initial Catalog=" + DbConfiguration.Catalog + ";User Id=" + DbConfiguration.User + ";Password=" + DbConfiguration.Password + ";";
				}
				using (SqlConnection sqlConnection = new SqlConnection(connString))
				{
					SqlCommand sqlCommand;

					sqlConnection.Open();
					sqlCommand = sqlConnection.CreateCommand();
					sqlCommand.CommandType = CommandType.StoredProcedure;
					sqlCommand.CommandText = "spITAnalytics_SD_DeleteViews";
					// If any step throws, the later drops are skipped; the using block still closes
					// the connection before the empty catch.
					sqlCommand.ExecuteNonQuery();
					sqlCommand.CommandType = CommandType.Text;
					sqlCommand.CommandText = "drop proc spITAnalytics_SD_CreateViews";
					sqlCommand.ExecuteNonQuery();
					sqlCommand.CommandType = CommandType.Text;
					// The delete procedure is dropped only after it has been executed above.
					sqlCommand.CommandText = "drop proc spITAnalytics_SD_DeleteViews";
					sqlCommand.ExecuteNonQuery();
					sqlCommand.Dispose();
					sqlConnection.Close();
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Reads the saved linked server name, then blanks and saves both settings before dropping
		/// the server, so the settings are cleared even if sp_dropserver fails.
		/// </summary>
		public void CleanupLS()
		{
			//sp_dropserver
			//Retrieving linked server name from database
			ITAnalyticsServiceDesk.Resources.Settings settings = new ITAnalyticsServiceDesk.Resources.Settings();
			settings.Load(Guids.ServiceDeskSettings);
			string servername = settings.LinkedServerName;
			//after retriving the name.. blanking out the server names
			settings.LinkedServerName = string.Empty;
			settings.IncidentViewURL = string.Empty;
			settings.Save();
			try
			{

				String connString;
				if (DbConfiguration.UseApplicationIdentity)
				{
					connString = "Data Source=" + DbConfiguration.Server + ";Initial Catalog=" + DbConfiguration.Catalog + ";User Id="
						+ AppIdentity.GetAppIdentity() + ";Password=" + AppIdentity.Password + ";Integrated Security=True;";
				}
				else
				{
					connString = "Data Source=" + DbConfiguration.Server + ";Initial Catalog=" + DbConfiguration.Catalog + ";User Id=" + DbConfiguration.User + ";Password=" + DbConfiguration.Password + ";";
				}

				using (SqlConnection sqlConnection = new SqlConnection(connString))
				{
					sqlConnection.Open();
					SqlCommand sqlCommand = new SqlCommand("sp_dropserver", sqlConnection);
					sqlCommand.CommandType = CommandType.StoredProcedure;
					// A null name throws NullReferenceException here, which the empty catch swallows
					// once the using block has closed the connection, so no server is dropped.
					sqlCommand.Parameters.Add(new SqlParameter("@server", servername.ToUpper()));
					// The droplogins option tells sp_dropserver to remove the server's remote
					// login mappings as well.
					sqlCommand.Parameters.Add(new SqlParameter("@droplogins", "droplogins"));
					sqlCommand.ExecuteNonQuery();
					sqlCommand.Dispose();
					sqlConnection.Close();
				}
			}
			catch (Exception)
			{
			}

		}

		/// <summary>
		/// Rebuilds the views through the platform's database context. Unlike the cleanup methods,
		/// it rethrows failures, wrapped with the original as the inner exception.
		/// </summary>
		public void RegenerateViews()
		{
			try
			{
				using (DatabaseContext ctx = DatabaseContext.GetContext())
				{
					SqlCommand sqlCommand = (SqlCommand)ctx.CreateCommand();
					sqlCommand.CommandType = CommandType.StoredProcedure;
					sqlCommand.CommandText = "spITAnalytics_SD_CreateViews";
					sqlCommand.ExecuteNonQuery();
				}
			}
			catch (Exception ex)
			{
				throw new AeXException("Exception in Regenerate Views inside ServiceDesk Connections" + ex.Message, ex);
			}

		}

		#endregion
	}
	#endregion

	#region ITAnalyticsServiceDesk Solution class

	/// <summary>
	/// Describes the status of an Brareza Solution.
	/// </summary>
	[Serializable]
	[Guid("7de773b8-53a8-469e-86fe-bf5048cb6445")]
	public class ITAnalyticsServiceDeskSolution : Solution
	{
		#region Constructor

		/// <summary>
		/// Constructs a ITAnalyticsServiceDeskSolution instance.
		/// </summary>
		public ITAnalyticsServiceDeskSolution()
			: base() { }

		#endregion

		protected override string OnGetTreeNodeImage(TreeNodeImage treeNodeImage)
		{
			return "/Brareza/images/icn20Tasks.gif";
		}

		protected override string OnGetBaseUrl(Hashtable args)
		{
			return "/Brareza/ITAnalyticsServiceDesk/Default.aspx";
		}
		/// <summary>
		/// Retrieves the singleton instance of this solution class from the database.
		/// </summary>
		public static ITAnalyticsServiceDeskSolution Solution
		{
			// Loads the item stored under the product identifier and casts it to this class.
			get { return (ITAnalyticsServiceDeskSolution)Item.GetItem(Guids.Product); }
		}

	}
	#endregion

	#region non Brareza support classes

	public class EmbeddedResourceTextReader
	{
		public EmbeddedResourceTextReader()
		{
		}

		/// <summary>
		/// Reads a resource of this class's own assembly as text. A missing name gives a null
		/// stream, so the StreamReader constructor throws, and the catch rethrows with the tried
		/// name in the message.
		/// </summary>
		public string GetFromResources(string resourceName)
		{
			Assembly assembly = this.GetType().Assembly;
			// Resource names take the form of the default namespace plus folder plus file name,
			// for example Brareza.ITAnalyticsServiceDesk.Xml.DependencyMap.xml.
			using (Stream resourceStream = assembly.GetManifestResourceStream(resourceName))
			{
				try
				{
					using (StreamReader sr = new StreamReader(resourceStream))
					{
						return sr.ReadToEnd();
					}
				}
				catch (Exception ex)
				{
					throw new Exception("Error retrieving from Resources. Tried '" + resourceName + "'\r\n" + ex.ToString());
				}
			}
		}

	}

	/// <summary>
	/// Maps pack content to embedded resource names; each getter reads the whole resource as a
	/// string on every call.
	/// </summary>
	public class PackDefinition
	{
		public PackDefinition()
		{
		}

		public bool ValidatePack()
		{
			return true;
		}

		public string GetMap()
		{
			return new EmbeddedResourceTextReader().GetFromResources("Brareza.ITAnalyticsServiceDesk.Xml.DependencyMap.xml");
		}

		/// <summary>
		/// Lists the objects that OnUpgradeProduct removes before rebuilding views.
		/// </summary>
		public string GetDeprecatedMap()
		{
			return new EmbeddedResourceTextReader().GetFromResources("Brareza.ITAnalyticsServiceDesk.Xml.DeprecatedMap.xml");
		}

		/// <summary>
		/// For example, the name "Summary" reads
		/// Brareza.ITAnalyticsServiceDesk.Xml.Reports.SQL2005.Summary.rdl.
		/// </summary>
		public string GetReportSQL2005(String name)
		{
			return new EmbeddedResourceTextReader().GetFromResources("Brareza.ITAnalyticsServiceDesk.Xml.Reports.SQL2005." + name + ".rdl");
		}

		public string GetReportSQL2008(String name)
		{
			return new EmbeddedResourceTextReader().GetFromResources("Brareza.ITAnalyticsServiceDesk.Xml.Reports.SQL2008." + name + ".rdl");
		}

		public string GetDimension(String name)
		{
			return new EmbeddedResourceTextReader().GetFromResources("Brareza.ITAnalyticsServiceDesk.Xml.Dimensions." + name + ".xmla");
		}

		/// <summary>
		/// Same pattern with an .xmla suffix: "Tickets" reads
		/// Brareza.ITAnalyticsServiceDesk.Xml.Cubes.Tickets.xmla.
		/// </summary>
		public string GetCube(String name)
		{
			return new EmbeddedResourceTextReader().GetFromResources("Brareza.ITAnalyticsServiceDesk.Xml.Cubes." + name + ".xmla");
		}

		public string GetDSV(String name)
		{
			return new EmbeddedResourceTextReader().GetFromResources("Brareza.ITAnalyticsServiceDesk.Xml.DSVs." + name + ".xmla");
		}
	}
	#endregion
}
