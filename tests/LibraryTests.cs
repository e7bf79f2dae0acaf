/*
 * Drives the library's install, upgrade, uninstall, settings, pack-definition and task jobs end to
 * end, mostly through the platform console and SQL run by the Served helper. Each test starts from
 * a state reset by the constructor. Tests that need the views first create a linked server by hand
 * and record its name in the settings item, because the upgrade and the task only regenerate views
 * when that name is set. Results are checked by querying the database, reading stored items and
 * scanning the event log.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Brareza.ITAnalyticsServiceDesk.Constants;
using Brareza.ITAnalyticsServiceDesk.Tasks;
using Xunit;
using SettingsItem = Brareza.ITAnalyticsServiceDesk.Resources.Settings;

namespace Brareza.ITAnalyticsServiceDesk.Tests
{
	/// <summary>
	/// The library's jobs, run as the platform runs them: through its console.
	/// </summary>
	[Collection("Served")]
	public class LibraryTests
	{
		/// <summary>
		/// Id of the update-dependencies task item that installing creates; the task is run and
		/// loaded by this id.
		/// </summary>
		private static readonly Guid Task = new Guid("80af8fad-6bd4-439e-a5b0-be7868997300");

		public LibraryTests()
		{
			// xUnit builds a new instance for every test, so each test begins from a reset state,
			// and the shared collection keeps these tests from running in parallel with the web
			// tests.
			Served.Reset();
		}

		/// <summary>
		/// Makes the linked server by hand and saves its name in the settings item.
		/// </summary>
		private static void ConfigureLinkedServer()
		{
			// The linked server must exist before sp_addlinkedsrvlogin can map a login to it, so
			// these two calls keep this order.
			Served.Procedure("sp_addlinkedserver", "@server", Served.LinkedServer, "@datasrc", "127.0.0.1,14330", "@catalog", "ServiceDesk");
			Served.Procedure("sp_addlinkedsrvlogin", "@rmtsrvname", Served.LinkedServer, "@rmtuser", "sd_reader", "@rmtpassword", "Desk#Pass1");
			SettingsItem settings = new SettingsItem();
			// Loading the stored item first keeps its other settings, so that saving changes only
			// the linked server name.
			settings.Load(Guids.ServiceDeskSettings);
			settings.LinkedServerName = Served.LinkedServer;
			settings.Save();
		}

		[Fact]
		public void InstallCreatesProceduresAndDefaultItems()
		{
			Assert.Equal("spITAnalytics_SD_CreateViews", Served.Sql("select name from sysobjects where name = 'spITAnalytics_SD_CreateViews'"));
			Assert.Equal("spITAnalytics_SD_DeleteViews", Served.Sql("select name from sysobjects where name = 'spITAnalytics_SD_DeleteViews'"));
			Assert.Contains("ServiceDeskUpdateDependenciesTask", Served.Console("item", Task.ToString()));
			Assert.Contains("Resources.Settings", Served.Console("item", Guids.ServiceDeskSettings.ToString()));
			Assert.Equal(Guids.Product, ITAnalyticsServiceDeskSolution.Solution.Guid);
		}

		[Fact]
		public void UpgradeRemovesDeprecatedObjectsAndRegeneratesViewsOnlyWithALinkedServer()
		{
			string install = Path.Combine(Served.Root, Served.Install);
			Served.Console("upgrade", install);
			// Without a saved linked server name, the first upgrade removes deprecated objects but
			// leaves the view missing, so querying it reports an invalid object.
			Assert.StartsWith("error: Invalid object name", Served.Sql(Served.View));
			Assert.Contains("Removed pack object Report ITAnalytics_SD_OpenIncidents", Served.Events());

			ConfigureLinkedServer();
			// The same upgrade run again, now with the name saved, regenerates the view and it
			// returns its expected row.
			Served.Console("upgrade", install);
			Assert.Equal("2026-01-05", Served.Sql(Served.View));
		}

		[Fact]
		public void UninstallRemovesPackObjectsViewsProceduresAndLinkedServer()
		{
			ConfigureLinkedServer();
			// Runs the task first so the views exist, letting the checks below show that uninstall
			// removes them.
			Served.Console("task", Task.ToString());
			// Registers an analysis server holding the pack's data source view next to another
			// one, so uninstall must remove only the pack's entry.
			Served.AnalysisServer("as1", "ITAnalytics_SD_DSV", "Other");
			Served.Console("uninstall", Path.Combine(Served.Root, Served.Install));

			Assert.Contains("Removed pack object Cube ITAnalytics_SD_Milestones", Served.Events());
			Assert.DoesNotContain("ITAnalytics_SD_DSV", Served.Item(new Guid("ce7c50d0-7f50-413d-bb4a-44e28b60245a")));
			Assert.StartsWith("error: Invalid object name", Served.Sql(Served.View));
			Assert.Equal("", Served.Sql("select name from sysobjects where name LIKE 'spITAnalytics%'"));
			// The linked server is dropped as well as cleared from the settings item.
			Assert.Equal("", Served.Sql("select name from sys.servers"));
			Assert.Contains("<LinkedServerName />", Served.Item(Guids.ServiceDeskSettings));
		}

		[Fact]
		public void ItemsShowTheirPagesAndImagesAndKeepTheirSettings()
		{
			string settings = Served.Console("item", Guids.ServiceDeskSettings.ToString());
			Assert.Contains("BaseUrl: /Brareza/ITAnalyticsServiceDesk/Settings.aspx", settings);
			Assert.Contains("TreeNodeImage: /Brareza/ITAnalytics/Images/Icons/configData.png", settings);
			string solution = Served.Console("item", Guids.Product.ToString());
			Assert.Contains("BaseUrl: /Brareza/ITAnalyticsServiceDesk/Default.aspx", solution);
			Assert.Contains("TreeNodeImage: /Brareza/images/icn20Tasks.gif", solution);

			SettingsItem saved = new SettingsItem();
			saved.Load(Guids.ServiceDeskSettings);
			// The URL holds '&' and '<', which must survive the save and load round trip
			// unchanged.
			saved.IncidentViewURL = "http://localhost/incident?id=1&x=<2>";
			saved.LinkedServerName = "ITANALYTICS_SD_X";
			saved.Save();
			SettingsItem loaded = new SettingsItem();
			loaded.Load(Guids.ServiceDeskSettings);
			Assert.Equal("http://localhost/incident?id=1&x=<2>", loaded.IncidentViewURL);
			Assert.Equal("ITANALYTICS_SD_X", loaded.LinkedServerName);
		}

		[Fact]
		public void PackDefinitionReadsEachObjectOfItsMapsAndNamesAMissingResource()
		{
			PackDefinition pack = new PackDefinition();
			XmlDocument map = new XmlDocument();
			// Each getter below is fed the ID attribute of the first element of its kind in the
			// map, so every object type is read from its own resource.
			map.LoadXml(pack.GetMap());
			Assert.Contains("ITAnalytics_SD_OpenIncidents", pack.GetDeprecatedMap());
			Assert.Contains("2005/01/reportdefinition", pack.GetReportSQL2005(map.SelectSingleNode("//Report/@ID").Value));
			Assert.Contains("2008/01/reportdefinition", pack.GetReportSQL2008(map.SelectSingleNode("//Report/@ID").Value));
			Assert.Contains("<Dimension>", pack.GetDimension(map.SelectSingleNode("//Dimension/@ID").Value));
			Assert.Contains("<Cube>", pack.GetCube(map.SelectSingleNode("//Cube/@ID").Value));
			Assert.Contains("<DataSourceView>", pack.GetDSV(map.SelectSingleNode("//DSV/@ID").Value));

			// An unknown id throws, and the message names the embedded resource path that was
			// tried.
			Exception error = Assert.Throws<Exception>(() => pack.GetCube("Missing"));
			Assert.Contains("Tried 'Brareza.ITAnalyticsServiceDesk.Xml.Cubes.Missing.xmla'", error.Message);
		}

		[Fact]
		public void TaskCreatesTheViewAndLogsItsProgressUnderItsId()
		{
			ConfigureLinkedServer();
			ServiceDeskUpdateDependenciesTask task = new ServiceDeskUpdateDependenciesTask();
			task.Load(Task);
			// A fresh process id tags this run's log lines so they can be picked out from the
			// other events.
			task.TaskPID = Guid.NewGuid();
			task.Save();
			Served.Console("task", Task.ToString());

			Assert.Equal("2026-01-05", Served.Sql(Served.View));
			// Splits the log into lines, keeps those carrying the process id, takes the sixth
			// tab-separated field (the message) and joins them with '|' so their order can be
			// compared.
			string events = string.Join("|", Array.FindAll(Served.Events().Split('\n'), l => l.Contains(task.TaskPID.ToString())).Select(l => l.Split('\t')[5]));
			Assert.Equal("Started updating the Service Desk dependencies.|Regenerating the Service Desk views.|Regenerated the Service Desk views.|Completed updating the Service Desk dependencies.", events);
		}
	}
}
