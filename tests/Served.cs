using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Xunit;

namespace Brareza.ITAnalyticsServiceDesk.Tests
{
	/// <summary>
	/// Runs start.sh once for all tests: the database server stand-in, the installed pack and
	/// the served pages.
	/// </summary>
	public class Served : IDisposable
	{
		public static readonly string Root = FindRoot();
		public const string Install = "Brareza.ITAnalyticsServiceDesk/src/Install/Installation.xml";
		public const string LinkedServer = "ITANALYTICS_SD_BRAREZA_127.0.0.1,14330_SERVICEDESK";
		public const string View = "SELECT top 1 * from vITAnalytics_SD_DateDim";
		public string Url;
		private readonly Process start;

		public Served()
		{
			start = Process.Start(new ProcessStartInfo("bash", "start.sh") { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, EnvironmentVariables = { { "NO_BUILD", "1" } } });
			while ((Url = start.StandardOutput.ReadLine()) != null && !Url.StartsWith("http://127.0.0.1:"))
			{
			}
		}

		public void Dispose()
		{
			Process.Start("kill", "-TERM " + start.Id).WaitForExit();
			start.WaitForExit(10000);
		}

		private static string FindRoot()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "start.sh"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			return dir;
		}

		/// <summary>
		/// Runs the platform's console and gives what it printed; a failure fails the test.
		/// </summary>
		public static string Console(params string[] args)
		{
			Process p = Process.Start(new ProcessStartInfo("mono", "Brareza.NS.Console.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
			{ WorkingDirectory = Path.Combine(Root, "stubs/Console/bin"), UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
			p.WaitForExit();
			Assert.True(p.ExitCode == 0, output);
			return output;
		}

		/// <summary>
		/// Uninstalls and installs the pack, so a test starts with no linked server.
		/// </summary>
		public static void Reset()
		{
			Console("uninstall", Path.Combine(Root, Install));
			Console("install", Path.Combine(Root, Install));
		}

		private static SqlConnection Connect()
		{
			SqlConnection connection = new SqlConnection("Data Source=127.0.0.1,14330;Initial Catalog=Brareza;User Id=brareza_app;Password=Platform#Pass1;");
			connection.Open();
			return connection;
		}

		/// <summary>
		/// Runs a statement on the platform database, as its administrator would; gives the first
		/// value, or the error's message.
		/// </summary>
		public static string Sql(string sql)
		{
			using (SqlConnection connection = Connect())
			{
				try
				{
					return Convert.ToString(new SqlCommand(sql, connection).ExecuteScalar());
				}
				catch (SqlException e)
				{
					return "error: " + e.Message;
				}
			}
		}

		/// <summary>
		/// Calls a procedure with its name and value pairs.
		/// </summary>
		public static void Procedure(string name, params string[] parameters)
		{
			using (SqlConnection connection = Connect())
			{
				SqlCommand command = new SqlCommand(name, connection) { CommandType = System.Data.CommandType.StoredProcedure };
				for (int i = 0; i < parameters.Length; i += 2) command.Parameters.AddWithValue(parameters[i], parameters[i + 1]);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Makes the database server answer about twice a second, as a busy server does, until the
		/// process that this gives is ended with kill -TERM.
		/// </summary>
		public static Process SlowDatabase()
		{
			return Process.Start("bash", "-c \"p=$(pgrep -f 'SqlServer[.]exe'); trap 'kill -CONT $p; exit' TERM; while :; do kill -STOP $p; sleep 0.5; kill -CONT $p; sleep 0.002; done\"");
		}

		public static string Events()
		{
			string file = Path.Combine(Root, ".run/events.log");
			return File.Exists(file) ? File.ReadAllText(file) : "";
		}

		public static string Item(Guid guid)
		{
			return File.ReadAllText(Path.Combine(Root, ".run/items", guid + ".xml"));
		}

		/// <summary>
		/// Saves the analysis server state that the analytics stand-in reads.
		/// </summary>
		public static void AnalysisServer(string server, params string[] objects)
		{
			File.WriteAllText(Path.Combine(Root, ".run/items/ce7c50d0-7f50-413d-bb4a-44e28b60245a.xml"),
				"<item class=\"Brareza.ITAnalytics.Resources.ITAnalyticsConnections, Brareza.ITAnalytics\"><ASServer>" + server + "</ASServer><ASDatabase>ITAnalytics</ASDatabase>"
				+ string.Concat(objects.Select(o => "<Object>" + o + "</Object>")) + "</item>");
		}

		/// <summary>
		/// The id of the update-dependencies task that a page started, from its client script.
		/// </summary>
		public static string TaskOf(string page)
		{
			return Regex.Match(page, "vThreadID = '([^']+)'").Groups[1].Value;
		}

		/// <summary>
		/// Waits for the update-dependencies task that a page started, by its completion event.
		/// </summary>
		public static void WaitForTask(string page)
		{
			string task = TaskOf(page);
			for (int i = 0; i < 100 && !Regex.IsMatch(Events(), task + "\t.*Completed updating"); i++) Thread.Sleep(100);
		}
	}

	[CollectionDefinition("Served")]
	public class ServedCollection : ICollectionFixture<Served>
	{
	}

	/// <summary>
	/// A page as a browser holds it: GET it, then post its form back with its own fields.
	/// </summary>
	public class Browser
	{
		private readonly string url;
		public string Html;

		public Browser(Served served, string page)
		{
			url = served.Url + page;
			Html = new WebClient().DownloadString(url);
		}

		public Browser Post(string button, params string[] fields)
		{
			NameValueCollection form = new NameValueCollection();
			foreach (Match input in Regex.Matches(Html, "<input [^>]*>"))
			{
				string type = Attribute(input.Value, "type"), name = Attribute(input.Value, "name");
				if (type != "submit") form[name] = Attribute(input.Value, "value") ?? "";
			}
			for (int i = 0; i < fields.Length; i += 2) form[fields[i]] = fields[i + 1];
			form[button] = "x";
			Html = Encoding.UTF8.GetString(new WebClient().UploadValues(url, form));
			return this;
		}

		private static string Attribute(string tag, string name)
		{
			Match m = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
			return m.Success ? HttpUtility.HtmlDecode(m.Groups[1].Value) : null;
		}

		public bool Shows(string id)
		{
			return Regex.IsMatch(Html, "id=\"" + id + "\"");
		}
	}
}
