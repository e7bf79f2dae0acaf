/*
 * Scheduled task that rebuilds the ServiceDesk views by running the create-views stored procedure.
 * It logs progress messages through the ITAnalytics configuration event logger, which it reaches
 * by reflection. OnExecuteTask sets the UI culture from the task arguments so the localized
 * messages match, then calls ProcessTasks, logs any exception and reports success. TaskPID, stored
 * in the item XML, tags each logged event.
 */
using System;
using System.Collections;
using System.Xml;
using Brareza.NS.Exceptions;
using Brareza.NS.Logging;
using Brareza.NS.ContextManagement;
using Brareza.NS.ItemManagement;
using Brareza.NS.StandardItems.Tasks;
using System.Runtime.InteropServices;
using System.Threading;
using Brareza.NS.Utilities;
using Brareza.ITAnalyticsServiceDesk.Constants;
using System.Data.SqlClient;
using System.Data;
using System.Reflection;
using System.Globalization;

namespace Brareza.ITAnalyticsServiceDesk.Tasks
{
	[Guid("49ee7242-3592-40f4-8db6-60ba447f8110")]
	public class ServiceDeskUpdateDependenciesTask : BaseItemTask
	{
		/// <summary>
		/// Supplies the localized message strings passed to LogConfigEvent.
		/// </summary>
		Brareza.NS.Utilities.BrarezaResourceManager mResMgr;
		public ServiceDeskUpdateDependenciesTask()
		{
			mResMgr = new Brareza.NS.Utilities.BrarezaResourceManager(typeof(ServiceDeskUpdateDependenciesTask));
		}

		private Guid m_taskPID = Guid.Empty;

		public Guid TaskPID
		{
			get { return m_taskPID; }
			set { m_taskPID = value; }
		}

		#region Xml data handling

		protected override void OnFromXml(XmlNode itemNode)
		{
			base.OnFromXml(itemNode);
			XmlElement taskPIDElement = itemNode.SelectSingleNode("TaskPID") as XmlElement;
			if (taskPIDElement != null)
			{
				// Text that is not a valid GUID throws FormatException out of OnFromXml.
				TaskPID = new Guid(taskPIDElement.InnerText);
			}
		}

		protected override void OnToXml(XmlTextWriter xmlBuilder)
		{
			base.OnToXml(xmlBuilder);
			xmlBuilder.WriteElementString("TaskPID", TaskPID.ToString());
		}

		#endregion

		#region Override methods

		protected override object OnExecuteTask(Hashtable taskArgs)
		{
			try
			{
				// A missing CurrentCulture key or an unknown culture name throws, and the catch
				// falls back to en-US.
				Thread.CurrentThread.CurrentUICulture = new CultureInfo(taskArgs["CurrentCulture"].ToString());
			}
			catch (Exception)
			{
				Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
			}
			try
			{
				ProcessTasks();
			}
			catch (Exception ex)
			{
				Brareza.NS.Logging.EventLog.ReportException("Exception", ex);
			}
			// Returns true whatever happened, so failures show only in the event log.
			return true;
		}

		#endregion


		#region actual work
		public bool ProcessTasks()
		{
			object myITAE_Event = null;
			// Fallback name kept if the Class table lookup below finds no row or fails.
			String itaAssembly = "Brareza.ITAnalytics, Version=7.0.0.0, Culture=neutral, PublicKeyToken=e6a16ca321c1982f";

			DataTable data = new DataTable();
			using (Brareza.NS.ContextManagement.DatabaseContext databaseContext = Brareza.NS.ContextManagement.DatabaseContext.GetContext())
			{
				try
				{
					string sql = "SELECT top 1 Assembly from Class where Type like 'Brareza.ITAnalytics.ITAnalyticsSolution'";

					SqlDataAdapter adapter = (SqlDataAdapter)databaseContext.CreateDataAdapter(sql);
					adapter.Fill(data);
					itaAssembly = data.Rows[0]["Assembly"].ToString();
				}
				catch (Exception)
				{

				}
			}//using

			// Loading runs outside the try below, so a failure here reaches OnExecuteTask's catch
			// with no config event logged.
			Assembly ITAEAssembly = Assembly.Load(itaAssembly);
			myITAE_Event = ITAEAssembly.CreateInstance("Brareza.ITAnalytics.Event");
			try
			{
				// Two start messages are logged before the procedure runs, and one more after it
				// succeeds.
				myITAE_Event.GetType().InvokeMember("LogConfigEvent", BindingFlags.InvokeMethod, null, myITAE_Event, new object[] { TaskPID, mResMgr.GetString("sUpdatingDependencies"), "ServiceDesk", mResMgr.GetString("sStartedUpdatingDependencies") });
				myITAE_Event.GetType().InvokeMember("LogConfigEvent", BindingFlags.InvokeMethod, null, myITAE_Event, new object[] { TaskPID, mResMgr.GetString("sUpdatingDependencies"), "ServiceDesk", mResMgr.GetString("sRegeneratingDependenciesStarted") });

				using (DatabaseContext ctx = DatabaseContext.GetContext())
				{
					SqlCommand sqlCommand = (SqlCommand)ctx.CreateCommand();
					sqlCommand.CommandType = CommandType.StoredProcedure;
					// The same procedure that RegenerateViews runs during upgrade.
					sqlCommand.CommandText = "spITAnalytics_SD_CreateViews";
					sqlCommand.ExecuteNonQuery();
				}
				myITAE_Event.GetType().InvokeMember("LogConfigEvent", BindingFlags.InvokeMethod, null, myITAE_Event, new object[] { TaskPID, mResMgr.GetString("sUpdatingDependencies"), "ServiceDesk", mResMgr.GetString("sRegeneratingDependenciesCompleted") });
			}
			catch (System.InvalidOperationException e)
			{
				// This case goes only to the event log, with no config event.
				EventLog.ReportException("KXP System.InvalidOperationException", e);
			}
			catch (Exception ex)
			{
				// Other failures are recorded as a config event with the exception text appended,
				// and also in the event log.
				myITAE_Event.GetType().InvokeMember("LogConfigEvent", BindingFlags.InvokeMethod, null, myITAE_Event, new object[] { TaskPID, mResMgr.GetString("sUpdatingDependencies"), "ServiceDesk", mResMgr.GetString("sException") + ex.Message });
				Brareza.NS.Logging.EventLog.ReportException("Exception updating ServiceDesk dependencies", ex);
			}

			finally
			{
				// Logged after success and after either catch, so the run still ends with a
				// completed message.
				myITAE_Event.GetType().InvokeMember("LogConfigEvent", BindingFlags.InvokeMethod, null, myITAE_Event, new object[] { TaskPID, mResMgr.GetString("sUpdatingDependencies"), "ServiceDesk", mResMgr.GetString("sCompletedUpdatingDependencies") });
			}
			return true;
		}
		#endregion
	}
}
