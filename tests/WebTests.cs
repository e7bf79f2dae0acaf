/*
 * Exercises the settings and default web pages as a browser would: a GET, then postbacks that
 * carry the page's own field values. Every test resets the served state, and the shared Served
 * instance is handed in by xUnit. Helpers fill the create form, post it and wait for the
 * background task it starts, so that later checks see the linked server, the stored settings item
 * and the regenerated view. The tests cover the create, edit, delete, cancel and refresh paths,
 * the progress panel while a task runs, and the refusals on bad input.
 */
using System.Diagnostics;
using Brareza.ITAnalyticsServiceDesk.Constants;
using Xunit;

namespace Brareza.ITAnalyticsServiceDesk.Tests
{
	/// <summary>
	/// The web jobs, through the served pages: GET, then postbacks with the page's own fields.
	/// </summary>
	[Collection("Served")]
	public class WebTests
	{
		/// <summary>
		/// Shared instance given by the test collection; the Browser needs it to reach the pages.
		/// </summary>
		private readonly Served served;

		public WebTests(Served served)
		{
			this.served = served;
			Served.Reset();
		}

		private string Settings
		{
			// Reads the stored settings item again on every access, so each check sees the latest
			// save.
			get { return Served.Item(Guids.ServiceDeskSettings); }
		}

		/// <summary>
		/// The create form's fields for the service desk database on the stand-in.
		/// </summary>
		private static string[] Connection(string password, string confirmation, string catalog = "ServiceDesk", string host = "127.0.0.1,14330")
		{
			// Alternating form field names and values, in the order the Browser posts them.
			return new[] { "txtLinkDataSource", host, "txtCatalog", catalog, "txtUsername", "sd_reader", "txtPassword", password, "txtPasswordConfirm", confirmation };
		}

		private Browser Add(string password, string confirmation, string catalog = "ServiceDesk")
		{
			// Opens the page fresh, then posts the create button with the connection fields.
			Browser page = new Browser(served, "Settings.aspx").Post("controlButtonsAdd", Connection(password, confirmation, catalog));
			// Adding starts a background task; waiting on the task found in the response means the
			// server, settings and view are in place before any assertion.
			Served.WaitForTask(page.Html);
			return page;
		}

		private Browser Added()
		{
			// Matching valid credentials, so the connection test passes and the server is created.
			return Add("Desk#Pass1", "Desk#Pass1");
		}

		[Fact]
		public void ApplicationStartsAndDefaultPageShowsTitleLabelAndLicencePolicy()
		{
			string html = new Browser(served, "Default.aspx").Html;
			Assert.Contains("<h1>IT Analytics Service Desk Pack</h1>", html);
			Assert.Contains("<p>Reports, cubes and views over the service desk database.", html);
			Assert.Contains("<br>AllowedTrialDays: 30<br>", html);
			Assert.Contains("<br>Status: Unlicensed</span>", html);
			Assert.Contains("Web application started: ASP.global_asax", Served.Events());
		}

		[Fact]
		public void SettingsOpensOnTheCreateFormOrTheSavedServer()
		{
			Browser page = new Browser(served, "Settings.aspx");
			// Without a saved server the page offers the create form and no delete button.
			Assert.True(page.Shows("txtLinkDataSource") && page.Shows("controlButtonsAdd"));
			Assert.False(page.Shows("btnDeleteLinkedServer"));
			Assert.Contains("reads the service desk database through a linked server", page.Html);

			Added();
			page = new Browser(served, "Settings.aspx");
			Assert.Contains("<span id=\"lblDisplayDataSource\">127.0.0.1,14330</span>", page.Html);
			Assert.Contains("<span id=\"lblDisplayCatalog\">ServiceDesk</span>", page.Html);
			Assert.True(page.Shows("controlButtonsEdit") && page.Shows("btnDeleteLinkedServer"));
			Assert.False(page.Shows("controlButtonsAdd"));
		}

		[Fact]
		public void SettingsClearsASavedServerThatIsGoneAndWarnsWhenTheViewCannotBeRead()
		{
			Browser page = Added();
			// Dropping the views makes the page warn and hide the editing fields even though the
			// server is still saved.
			Served.Procedure("spITAnalytics_SD_DeleteViews");
			string warned = new Browser(served, "Settings.aspx").Html;
			Assert.Contains("Warning: The Service Desk views cannot be read", warned);
			Assert.DoesNotContain("id=\"txtUsername\"", warned);

			Served.Procedure("sp_dropserver", "@server", Served.LinkedServer);
			// After the server is dropped, the next postback finds the saved name missing, clears
			// it and returns to the create form.
			page.Post("controlButtonsCancel");
			Assert.Contains("no longer exists on the database server and has been cleared", page.Html);
			Assert.True(page.Shows("controlButtonsAdd"));
			Assert.Contains("<LinkedServerName />", Settings);
		}

		[Fact]
		public void AddCreatesAndSavesTheServerThenRegeneratesTheViews()
		{
			Browser page = Added();
			Assert.Contains("Info: The service desk connection has been added.", page.Html);
			Assert.Contains("vButtonToClickOnReturn = 'btnRefresh'", page.Html);
			Assert.Equal(Served.LinkedServer, Served.Sql("select name from sys.servers"));
			Assert.Contains("<LinkedServerName>" + Served.LinkedServer + "</LinkedServerName>", Settings);
			Assert.Contains("<IncidentViewURL>http://localhost/ProcessManager</IncidentViewURL>", Settings);
			Assert.Equal("2026-01-05", Served.Sql(Served.View));
		}

		[Fact]
		public void AddRefusesAnEmptyFieldDifferentPasswordsAndAFailedConnectionTest()
		{
			// An empty catalog, a confirmation that differs and a wrong password that fails the
			// connection test are each refused.
			Assert.Contains("Error: Enter the server, database, user name, password and password confirmation.", Add("Desk#Pass1", "Desk#Pass1", "").Html);
			Assert.Contains("Error: The password and its confirmation differ.", Add("Desk#Pass1", "other").Html);
			Assert.Contains("Error: The service desk connection could not be added", Add("wrong", "wrong").Html);
			// No refused attempt leaves a server or a saved name behind.
			Assert.Equal("", Served.Sql("select name from sys.servers"));
			Assert.Contains("<LinkedServerName />", Settings);
		}

		[Fact]
		public void EditReplacesTheServerSavesAChangedUrlAndRefusesAnEmptyOne()
		{
			// Opened before the server exists, so its form is still the create form when posted
			// later.
			Browser stale = new Browser(served, "Settings.aspx");
			Browser page = Added();
			page.Post("controlButtonsEdit", "txtUsername", "sd_reader", "txtPassword", "Desk#Pass1", "txtPasswordConfirm", "Desk#Pass1", "txtIncidentViewURL", "");
			Assert.Contains("Error: Enter the server, database, user name, password, password confirmation and incident view URL.", page.Html);
			// The refused postback keeps the saved URL in the field instead of the empty value
			// that was posted.
			Assert.Contains("value=\"http://localhost/ProcessManager\"", page.Html);
			page.Post("controlButtonsEdit", "txtUsername", "sd_reader", "txtPassword", "wrong", "txtPasswordConfirm", "wrong");
			Assert.Contains("Error: The service desk connection could not be changed.", page.Html);

			page.Post("controlButtonsEdit", "txtUsername", "sd_reader", "txtPassword", "Desk#Pass1", "txtPasswordConfirm", "Desk#Pass1", "txtIncidentViewURL", "http://localhost/Incidents");
			Served.WaitForTask(page.Html);
			Assert.Contains("Info: The service desk connection has been changed.", page.Html);
			Assert.Contains("<IncidentViewURL>http://localhost/Incidents</IncidentViewURL>", Settings);
			Assert.Equal(Served.LinkedServer, Served.Sql("select name from sys.servers"));

			// A create form opened before the server was saved edits it, here to another host name.
			stale.Post("controlButtonsAdd", Connection("Desk#Pass1", "Desk#Pass1", host: "localhost,14330"));
			Served.WaitForTask(stale.Html);
			Assert.Contains("Info: The service desk connection has been changed.", stale.Html);
			// The new name is built from the new host and the catalog, and the old server is
			// removed.
			Assert.Contains("<LinkedServerName>ITANALYTICS_SD_BRAREZA_LOCALHOST,14330_SERVICEDESK</LinkedServerName>", Settings);
			Assert.Equal("", Served.Sql("select name from sys.servers where name = '" + Served.LinkedServer + "'"));
		}

		[Fact]
		public void DeleteIsRefusedWhileADataSourceViewUsesTheServer()
		{
			Browser page = Added();
			// A data source view now depends on the server, so deleting must be refused and the
			// server kept.
			Served.AnalysisServer("as1", "ITAnalytics_SD_DSV");
			page.Post("btnDeleteLinkedServer");
			Assert.Contains("Error: A data source view on the analysis server still uses the connection", page.Html);
			Assert.Equal(Served.LinkedServer, Served.Sql("select name from sys.servers"));

			// With the analysis server entry changed, nothing depends on the server any more and
			// the delete goes through.
			Served.AnalysisServer("", "ITAnalytics_SD_DSV");
			page.Post("btnDeleteLinkedServer");
			Assert.Contains("Info: The service desk connection has been deleted.", page.Html);
			Assert.Equal("", Served.Sql("select name from sys.servers"));
			Assert.Contains("<LinkedServerName />", Settings);
			// Deleting also drops the views, so querying one reports an invalid object.
			Assert.StartsWith("error: Invalid object name", Served.Sql(Served.View));
		}

		[Fact]
		public void WhileTheTaskRunsTheProgressPanelShowsAndTheEventViewerFollowsTheTask()
		{
			Browser page = new Browser(served, "Settings.aspx");
			// A slow database keeps the started task running while the progress panel is checked.
			Process slow = Served.SlowDatabase();
			try
			{
				page.Post("controlButtonsAdd", Connection("Desk#Pass1", "Desk#Pass1"));
				// Captures the task id so the event viewer can be checked to follow this same
				// task.
				string task = "vThreadID = '" + Served.TaskOf(page.Html) + "'";
				page.Post("btnRefresh");
				Assert.True(page.Shows("btnLaunchEventViewer"));
				Assert.False(page.Shows("txtUsername"));
				page.Post("btnLaunchEventViewer");
				Assert.Contains(task, page.Html);
				Assert.Contains("vlaunchEventManagerOnLoad = true;", page.Html);
			}
			finally
			{
				// Runs in finally so the slow process always receives SIGTERM and exits, even when
				// an assertion fails; the task can then finish.
				Process.Start("kill", "-TERM " + slow.Id).WaitForExit();
				slow.WaitForExit();
			}
			Served.WaitForTask(page.Html);
			// Once the task is done, a refresh shows the edit form for the saved server.
			page.Post("btnRefresh");
			Assert.True(page.Shows("controlButtonsEdit"));
		}

		[Fact]
		public void CancelAndRefreshPutTheFormBackToTheSavedState()
		{
			Browser page = new Browser(served, "Settings.aspx");
			// Values typed into the form are thrown away by cancel and, below, by refresh, and the
			// saved state is shown again.
			page.Post("controlButtonsCancel", "txtLinkDataSource", "typed", "txtUsername", "typed");
			Assert.DoesNotContain("typed", page.Html);
			Assert.True(page.Shows("controlButtonsAdd"));
			page.Post("btnRefresh", "txtCatalog", "typed");
			Assert.DoesNotContain("typed", page.Html);
		}

		[Fact]
		public void HelpLinkComesFromTheRegisteredProvider()
		{
			string html = new Browser(served, "Settings.aspx").Html;
			Assert.Contains("<script type=\"text/javascript\">function onHelp(url){alert(url);}</script>", html);
			// The help id passed to the script is HTML-encoded inside the onclick attribute.
			Assert.Contains("onclick=\"onHelp(&quot;ITAnalyticsServiceDesk Settings LinkedServer&quot;);return false;\"", html);
		}
	}
}
