using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using Brareza.NS.Logging;
using Brareza.NS.Utilities;
using Brareza.WebControls;
using Brareza.NS.UI;
using Brareza.NS.Installation;
using Brareza.NS.ContextManagement;
using Brareza.ITAnalyticsServiceDesk.Constants;
using Brareza.NS.UI.DataProviders;
using System.Globalization;
using System.Xml;
using Brareza.ITAnalyticsServiceDesk.Resources;
using Brareza.ITAnalyticsServiceDesk.Tasks;
using Brareza.NS.Exceptions;
using Brareza.Common;
using Brareza.NS.ItemManagement;


namespace Brareza.ITAnalyticsServiceDesk.Web{
	[Guid("5883bea8-ef09-4f82-9251-480a86e56c3c")]
	public class Settings : BrarezaPage
	{
		protected Literal litTitle;
		protected HtmlForm LinkedServers;
		protected Brareza.WebControls.HelpControl helpCtrl;
		protected Brareza.WebControls.BreadCrumbControl BreadCrumbControl1;
		protected Brareza.WebControls.PageTitleControl PageTitleControl1;
		protected Brareza.WebControls.VirtualWindowManagerControl myManager;
		protected System.Web.UI.HtmlControls.HtmlGenericControl helpText;
		protected HtmlGenericControl settingsPanel;
		protected Brareza.WebControls.StatusPanelControl StatusPanelControl1;			
		protected System.Web.UI.WebControls.Literal   ltrDescription;
			
		protected System.Web.UI.WebControls.Panel pnlDependencyUpdateInProgress;
		protected System.Web.UI.WebControls.Button btnLaunchEventViewer;
		
		protected System.Web.UI.WebControls.Panel pnlServiceDeskConnectionSettings;
		protected System.Web.UI.WebControls.Label lblLinkDataSource;
        protected Label lblServerHostnameHelp;
		protected Brareza.WebControls.FilteredTextBoxControl txtLinkDataSource;
		protected System.Web.UI.WebControls.Label lblDisplayDataSource;
		protected System.Web.UI.WebControls.Label lblCatalog;
		protected System.Web.UI.WebControls.Label lblCatalogHelp;
		protected Brareza.WebControls.FilteredTextBoxControl txtCatalog;
		protected System.Web.UI.WebControls.Label lblDisplayCatalog;        
		protected System.Web.UI.WebControls.Label lblUsername;
		protected Brareza.WebControls.FilteredTextBoxControl txtUsername;
		protected System.Web.UI.WebControls.Label lblPassword;
		protected Brareza.WebControls.FilteredTextBoxControl txtPassword;
		protected System.Web.UI.WebControls.Label lblPasswordConfirm;
		protected Brareza.WebControls.FilteredTextBoxControl txtPasswordConfirm;
		
		protected Brareza.WebControls.ExpandableSectionControl expIncidentURL;
		protected System.Web.UI.WebControls.Label lblIncidentViewURL;
		protected System.Web.UI.WebControls.Label lblProcessViewer;
		protected Brareza.WebControls.FilteredTextBoxControl txtIncidentViewURL;
		protected System.Web.UI.WebControls.Label lblDisplayIncidentViewURL;
		
		protected System.Web.UI.WebControls.Button btnDeleteLinkedServer;
		protected System.Web.UI.WebControls.Button controlButtonsAdd;
		protected System.Web.UI.WebControls.Button controlButtonsEdit;
		protected System.Web.UI.WebControls.Button controlButtonsCancel;
		protected System.Web.UI.WebControls.Button btnRefresh;

		private bool m_incidentViewURLChanged;
		private bool m_linkedServerLoadFailed;

		private Brareza.ITAnalyticsServiceDesk.Resources.Settings myServiceDeskSettings = new Brareza.ITAnalyticsServiceDesk.Resources.Settings();
		public string sCulture = string.Empty;
		

		public string prefix
		{
			get
			{
				// Built from the local database catalog, so each local database gets its own
				// linked server names; e.g. catalog "main" gives "ITANALYTICS_SD_MAIN_".
				return "ITANALYTICS_SD_" + DbConfiguration.Catalog.ToUpper() + "_";
			}
			set
			{
				// Assigning the property to itself recurses until the stack overflows; no caller
				// may use this setter.
				prefix = value;
			}
		}
		public string servername
		{
			get
			{
                // The host and catalog are escaped as SQL identifiers and upper cased, then joined
                // with '_', e.g. "srv1" and "sd" give "SRV1_SD". The result is placed inside
                // brackets in the SQL text built below.
                return Escaping.Escape(txtLinkDataSource.Text.ToUpper(), EscapeFor.SqlIdentifier) + '_' + Escaping.Escape(txtCatalog.Text.ToUpper(), EscapeFor.SqlIdentifier);
			}
			set
			{
				// Assigning to itself recurses without end, like the prefix setter.
				servername = value;
			}
		}
        protected void Page_Init(object sender, EventArgs args)
        {
            BreadCrumbControl1.DataProvider = new NSBreadCrumbProvider(Page);
            PageTitleControl1.DataProvider = new NSPageTitleProvider(Page);
            StatusPanelControl1.RemoveAllMessages();
            // Runs on every request, postbacks included, so the saved settings are loaded before
            // any click handler reads LinkedServerName.
            LoadLinkedServer();
            if (!IsPostBack)
            {
                // On first load only, the controls switch between create mode and showing the
                // saved server; on postbacks the handlers reset them themselves.
                toggleLinkedServerControls();
            }
        }
		#region Base Web Form Members

        protected void Page_Load(object sender, System.EventArgs e)
        {
			ResMgr = new BrarezaResourceManager(typeof(Brareza.ITAnalyticsServiceDesk.Web.Settings));

			litTitle.Text = ResMgr.GetString(litTitle.ID);
			lblLinkDataSource.Text = ResMgr.GetString(lblLinkDataSource.ID);
            lblServerHostnameHelp.Text = ResMgr.GetString(lblServerHostnameHelp.ID);
			lblCatalog.Text = ResMgr.GetString(lblCatalog.ID);
			lblCatalogHelp.Text = ResMgr.GetString(lblCatalogHelp.ID);
			lblUsername.Text = ResMgr.GetString(lblUsername.ID);
			lblPassword.Text = ResMgr.GetString(lblPassword.ID);
			lblPasswordConfirm.Text = ResMgr.GetString(lblPasswordConfirm.ID);
			expIncidentURL.HeaderText = ResMgr.GetString(expIncidentURL.ID);
			lblIncidentViewURL.Text = ResMgr.GetString(lblIncidentViewURL.ID);
			lblProcessViewer.Text = ResMgr.GetString(lblProcessViewer.ID);

			btnDeleteLinkedServer.Text = ResMgr.GetString(btnDeleteLinkedServer.ID);
			controlButtonsAdd.Text = ResMgr.GetString(controlButtonsAdd.ID);
			controlButtonsEdit.Text = ResMgr.GetString(controlButtonsEdit.ID);
			controlButtonsCancel.Text = ResMgr.GetString(controlButtonsCancel.ID);
			btnLaunchEventViewer.Text = ResMgr.GetString(btnLaunchEventViewer.ID);
			btnRefresh.Text = ResMgr.GetString(btnRefresh.ID);


			try
			{
				// The first browser language wins; a missing header makes UserLanguages null and
				// the catch falls back to "en-US".
				sCulture = Request.UserLanguages[0].ToString();
			}
			catch (Exception)
			{			
				sCulture="en-US";
			}
			try
            {
                BreadCrumbControl1.DataProvider = new NSBreadCrumbProvider(Page);
                PageTitleControl1.DataProvider = new NSPageTitleProvider(Page);
                // The refresh button stays in the page but hidden, because the client script
                // clicks it by ID when the event viewer closes.
                btnRefresh.Style.Add("visibility", "hidden");
                if (!IsPostBack)
				{					
                    ltrDescription.Text = ResMgr.GetString(ltrDescription.ID);
					


					// While the dependency task runs, the settings panel is hidden and the bad
					// state check is skipped.
					if (DependencyUpdateInProgress())
					{
						return;
					}
					if (PackInBadState())
					{
						return;
					}
				}
				// Clears messages added earlier in this request, such as a warning from
				// PackInBadState; only an early return, or the error of a failed load of the saved
				// settings in Page_Init, keeps them.
				if (!m_linkedServerLoadFailed)
				{
					StatusPanelControl1.RemoveAllMessages();
				}
			}
			catch (Exception error)
			{
                throw error;
            }
			
        }


		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{	

		}

		#endregion


		
		/// <summary>
		/// set these controls visibility while checking if the update task is still running
		/// </summary>
		public bool DependencyUpdateInProgress()
		{
			ServiceDeskUpdateDependenciesTask updateDependenciesTask= new ServiceDeskUpdateDependenciesTask();
			// The same fixed task ID is used in RegenerateViews and btnLaunchEventViewer_Click;
			// all three must match to see the same task.
			updateDependenciesTask.Load(new Guid("80af8fad-6bd4-439e-a5b0-be7868997300"));
			if (updateDependenciesTask.IsRunning)
			{
				pnlServiceDeskConnectionSettings.Visible= false;
				pnlDependencyUpdateInProgress.Visible= true;
				ltrDescription.Text = ResMgr.GetString("sDependencyUpdateInProgress");
				return true;
			}
			else
			{
				pnlDependencyUpdateInProgress.Visible= false;
				pnlServiceDeskConnectionSettings.Visible= true;
				ltrDescription.Text = ResMgr.GetString(ltrDescription.ID);
			}
			return false;
		}
		public bool PackInBadState()
		{
			DataTable data = new DataTable(); 
			// With no linked server saved there is nothing to check, so the pack is treated as
			// healthy.
			if (LinkedServerConfigured())
			{
				using(DatabaseContext context = DatabaseContext.GetContext())
				{
					
					try{
						// If a server is saved but this view cannot be read, the dependent views
						// are taken as broken, and the credential and edit controls are hidden.
						string sql = "SELECT top 1 * from vITAnalytics_SD_DateDim";
						SqlDataAdapter adapter = (SqlDataAdapter)context.CreateDataAdapter(sql);
						adapter.Fill(data);
					}
					catch (Exception)
					{
						AddWarning(ResMgr.GetString("sPackInBadStateWarning"));
						
						controlButtonsEdit.Visible = false;
						controlButtonsCancel.Visible = false;
						txtUsername.Visible = false;
						txtPassword.Visible = false;
						txtPasswordConfirm.Visible = false;
						lblUsername.Visible = false;
						lblPassword.Visible = false;
						lblPasswordConfirm.Visible = false;
						
						return true;
					}
				}
			}
			return false;
		}

		public void AddWarning(string msg)
		{
			StatusPanelControl1.AddMessage(msg, StatusType.Warning );			
		}



		protected void Settings_Init(object sender, EventArgs e)
		{

        }

        /// <summary>
        /// Method to set the textboxes of the linked server on load.
        /// As long as a preferences item exists then the linked server 
        /// will display the current settings, ordtherwise an option to 
        /// create a new server will appear.
        /// </summary>
        private void toggleLinkedServerControls()
        {
            bool bIsNew = true; //will represent a state - either creating a new server or not
            myServiceDeskSettings.Load(Brareza.ITAnalyticsServiceDesk.Constants.Guids.ServiceDeskSettings);
            if (LinkedServerConfigured())
            {
                bIsNew = false;
            }
            //toggle controls on or off
            toggleLinkedServerControls(bIsNew);
        }

        /// <summary>
        /// Method based on a new server being written or not.
        /// If it is not a new server them the settings will show 
        /// the current server details.
        /// </summary>
        /// <param name="bIsNew">state of creating or editing a linked server</param>
        private void toggleLinkedServerControls(bool bIsNew)
        {
            ResMgr = new BrarezaResourceManager(typeof(Brareza.ITAnalyticsServiceDesk.Web.Settings));
            if (!bIsNew)
            {
                try
                {
                    //Load webform
                    string sSqlFilter = "SRV_NAME = '" + myServiceDeskSettings.LinkedServerName + "'";

                    DataRow[] foundRows;
                    foundRows = Configurations.Select(sSqlFilter, null,DataViewRowState.CurrentRows);

                    // foundRows[0] throws when the saved name is not among the current linked
                    // servers; the catch then clears the saved settings and goes back to create
                    // mode.
                    txtLinkDataSource.Text = Escaping.Escape(foundRows[0]["SRV_DATASOURCE"].ToString(), EscapeFor.PlainTarget);

                    lblDisplayDataSource.Text = Escaping.Escape( foundRows[0]["SRV_DATASOURCE"].ToString(), EscapeFor.PlainTarget);

                    txtCatalog.Text =  foundRows[0]["SRV_CAT"].ToString();
                    lblDisplayCatalog.Text = Escaping.Escape( foundRows[0]["SRV_CAT"].ToString(), EscapeFor.PlainTarget);
                }
                catch (Exception )
                {
					DeleteLinkedServerItem(); // Self healing to remove any left over crap
                    ltrDescription.Text = ResMgr.GetString("ltrDescription_Error_1");

                    bIsNew = true;
                }
            }
            else
            {
                ltrDescription.Text = ResMgr.GetString("ltrDescription_Error_2");
            }

            // True = enable textboxes - False = disable textboxes and display current values
            ltrDescription.Visible = bIsNew;
            
            // bIsNew may have been turned on by the catch above, so a stale saved name shows the
            // create form rather than an empty display.
            btnDeleteLinkedServer.Visible = !bIsNew;
            
            // Make available controls visable
            txtLinkDataSource.Visible = bIsNew;
			txtLinkDataSource.Enabled = bIsNew;
            lblDisplayDataSource.Visible = !bIsNew;
            lblServerHostnameHelp.Visible = bIsNew;
            lblCatalogHelp.Visible = bIsNew;
            txtCatalog.Visible = bIsNew;
			txtCatalog.Enabled = bIsNew;
            lblDisplayCatalog.Visible = !bIsNew;
            
            // Buttons on the bottom of the form
            controlButtonsAdd.Visible = bIsNew;
            controlButtonsEdit.Visible = !bIsNew;
			
			// Incident URL
			expIncidentURL.Visible = !bIsNew;
			lblIncidentViewURL.Visible  = !bIsNew;
			lblDisplayIncidentViewURL.Visible = !bIsNew;
			txtIncidentViewURL.Visible = !bIsNew;
        }

		public bool DSVexists()
		{
            ResMgr = new BrarezaResourceManager(typeof(Brareza.ITAnalyticsServiceDesk.Web.Settings));
			try
			{		

				PackDefinition pack = new PackDefinition();
				XmlDocument map = new XmlDocument();
				map.LoadXml(pack.GetMap());

				ArrayList DSVs = new ArrayList();
				// Collects each distinct DependentDsvID named by a cube dependency in the pack
				// map; duplicates are checked only once.
				foreach (XmlNode dependancy in map.SelectNodes("//Cube/Dependency"))
				{
					string dsvID = dependancy.Attributes["DependentDsvID"].Value;
					if(!DSVs.Contains(dsvID))
					{
						DSVs.Add(dsvID);
					}
				}
				string itan = ("Brareza.ITAnalytics, Version=7.0.0.0, Culture=neutral, PublicKeyToken=e6a16ca321c1982f");
				// This next part should never fail
				DataTable result = new DataTable();
				using(DatabaseContext context = DatabaseContext.GetContext())
				{
					try
					{
						// The assembly name comes from the class registry; the hard coded name
						// above is replaced whenever a row is found.
						string sql = "SELECT top 1 Assembly from Class where Type like 'Brareza.ITAnalytics.ITAnalyticsSolution'";
						SqlDataAdapter adapter = (SqlDataAdapter)context.CreateDataAdapter(sql);
						adapter.Fill(result);
						itan = result.Rows[0]["Assembly"].ToString();
					}
					catch (Exception e)
					{
						AddError(ResMgr.GetString("sError_1"));
						EventLog.ReportException("Error removing ServiceDesk Connection", e);
						// Returning true here and in the checks below counts as "in use", so the
						// delete is refused whenever the check cannot finish.
						return true;
					}
				}
				
				// The analytics types are reached by reflection, so the member names used below
				// must match that assembly exactly.
				Assembly itanassembly = Assembly.Load(itan);
				                       
				string ASDatabase = String.Empty;
				string ASServer = String.Empty;
				object connections = itanassembly.CreateInstance("Brareza.ITAnalytics.Resources.ITAnalyticsConnections");

				connections.GetType().InvokeMember("Load", BindingFlags.InvokeMethod, null, connections, new object[] {new Guid("ce7c50d0-7f50-413d-bb4a-44e28b60245a")});

				ASDatabase = connections.GetType().InvokeMember("ASDatabase", BindingFlags.GetProperty, null, connections,null).ToString();
				ASServer = connections.GetType().InvokeMember("ASServer", BindingFlags.GetProperty, null, connections,null).ToString();
							
				if (ASDatabase == string.Empty || ASServer == string.Empty)
				{
					// Without an analysis server and database there are no data source views to
					// collide with, so the delete may go ahead.
					return false;
				}
				else
				{
					object asdb = itanassembly.CreateInstance("Brareza.ITAnalytics.ASDatabase", true, BindingFlags.InvokeMethod, null, new object[2] {ASServer, ASDatabase}, null, null);
					for (int i=0; i < DSVs.Count; i++)
					{
						string exists = asdb.GetType().InvokeMember
							("DataSourceViewExists", BindingFlags.InvokeMethod, null, asdb, new object[1]{DSVs[i].ToString()}).ToString();
						// The reflected result is compared as text, so only a value that prints as
						// "true" in any case counts as existing.
						if (exists.ToUpper() == "TRUE")
						{

							AddError(ResMgr.GetString("sError_2"));
							return true;
						}
					}
				}
			}
			catch (Exception e)
			{
					AddError(ResMgr.GetString("sError_3"));
					EventLog.ReportException("Error deleting ServiceDesk Connection", e);
					return true;
			}
			return false;
			
		}

		public DataTable Configurations
		{
			get
			{
				// Filled once per page instance from sp_linkedservers and cached; a new request
				// builds it again.
				if (configurations == null)
				{
					configurations = new DataTable();
					using (DatabaseContext context = DatabaseContext.GetContext())
					{
						SqlCommand command = (SqlCommand)context.CreateCommand("sp_linkedservers");
						command.CommandType = CommandType.StoredProcedure;
						context.CreateDataAdapter(command).Fill(configurations);
					}
				}
				return configurations;
			}
			set
			{
				configurations = value;
			}
		}
		public DataTable configurations;
		public DataTable Views
		{
			get
			{
				// Cached like Configurations and filled from sp_tables.
				if (views == null)
				{
					views = new DataTable();
					using (DatabaseContext context = DatabaseContext.GetContext())
					{
						SqlCommand command = (SqlCommand)context.CreateCommand("sp_tables");
						command.CommandType = CommandType.StoredProcedure;
						context.CreateDataAdapter(command).Fill(views);
					}
				}
				return views;
			}
			set
			{
				views = value;
			}
		}
		public DataTable views;

		public void RegenerateViews()
		{
			ServiceDeskUpdateDependenciesTask ServiceDeskTask= new ServiceDeskUpdateDependenciesTask();
			ServiceDeskTask.Load(new Guid("80af8fad-6bd4-439e-a5b0-be7868997300"));
			Guid taskGuid = Guid.NewGuid();
			// A task that is already running is attached to, not started again; the page just
			// follows its existing ID.
			if (ServiceDeskTask.IsRunning)
			{
				taskGuid = ServiceDeskTask.TaskPID;
			}
			else
			{
				// The new ID is saved before the start so a later load of the task reports this
				// run.
				ServiceDeskTask.TaskPID = taskGuid;
				ServiceDeskTask.Save();
				Hashtable paramTable = new Hashtable();
				paramTable.Add("CurrentCulture", CultureInfo.CurrentUICulture);
				ServiceDeskTask.StartTask(paramTable);
			}

			//Load webform
			string jsSetValues = "<script language=javascript>\n";
			jsSetValues += "vThreadID = '" + taskGuid.ToString() + "';\n";  
			jsSetValues += "vCloseEventMsg = encodeURI('" + Escaping.Escape(ResMgr.GetString("sCompletedUpdatingDependencies"), EscapeFor.HtmlAttribute) + "');\n";
			jsSetValues += "vlaunchEventManagerOnLoad = true;\n";	
			jsSetValues += "vButtonToClickOnReturn = '" + btnRefresh.ID + "';\n";
			jsSetValues += "</script>";
			// Uses the same key as btnLaunchEventViewer_Click, so only one of the two blocks is
			// written into a page.
			this.Page.RegisterClientScriptBlock("InstallationJS",jsSetValues);
		}
		public void DeleteViews()
		{
			try
			{
				using(DatabaseContext context = DatabaseContext.GetContext())
				{
					SqlCommand command = (SqlCommand)context.CreateCommand();
					command.CommandType = CommandType.StoredProcedure;
					command.CommandText = "spITAnalytics_SD_DeleteViews";
					command.ExecuteNonQuery();
				}
			}
			catch(Exception e)
			{
				throw new AeXException("Exception in Regenerate Views inside ServiceDesk Connections" + e.Message, e);
			}
		}

		#region Linked Server
        /// <summary>
        /// Sends account parameters to SQL stored procedure to create/test a new Linked Server Login.
        /// If successful the new linked server is kept.
        /// If not the temp server is deleted and process terminates.
        /// </summary>
        /// <returns>Either true if successful link or false if exception occured.</returns>
        private bool TestServer(string server)
        {
            bool bIsValid = false;
            try
            {
                using (DatabaseContext context = DatabaseContext.GetContext())
                {
                   
                    SqlCommand command = (SqlCommand)context.CreateCommand("sp_testlinkedserver");
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@servername", server.ToUpper()));
                    command.ExecuteNonQuery();

                    SqlCommand command2 = (SqlCommand)context.CreateCommand();
                    command2.CommandType = CommandType.Text;
                    // Reads the schema that owns PageDefinition on the remote catalog;
                    // ExecuteScalar returns null when no such table exists, so the ToString call
                    // throws and the catch drops the server being tested.
                    command2.CommandText = "SELECT TABLE_SCHEMA FROM [" + server.ToUpper() + "].[" + Escaping.Escape(txtCatalog.Text, EscapeFor.SqlIdentifier) + "].[INFORMATION_SCHEMA].[TABLES] Where TABLE_NAME = 'PageDefinition'";
                    string schemaITA = command2.ExecuteScalar().ToString();

                    // Same lookup for the table that holds the process manager URL; the two
                    // schemas can differ, so each is found separately and used below.
                    command2.CommandText = "SELECT TABLE_SCHEMA FROM [" + server.ToUpper() + "].[" + Escaping.Escape(txtCatalog.Text, EscapeFor.SqlIdentifier) + "].[INFORMATION_SCHEMA].[TABLES] Where TABLE_NAME = 'profile_service_desk_settings'";
                    string schemaPM = command2.ExecuteScalar().ToString();

                    // Lets finally test both components of the url - The one managed by ITA and the one managed by PM in order to create a fully qualified URL.
                    SqlCommand commandURL = (SqlCommand)context.CreateCommand();
                    commandURL.CommandType = CommandType.Text;
					// Builds the incident URL from both remote tables only to prove the query
					// runs; the result is discarded, and a failure here still lands in the catch
					// and drops the server.
					commandURL.CommandText = "select process_manager_url + (select URLToPage from [" + server.ToUpper() + "].[" + Escaping.Escape(txtCatalog.Text, EscapeFor.SqlIdentifier) +"].[" + schemaITA + "].PageDefinition where PageID = 'e21769a7-b6fb-4725-8963-7752d33feb88') + '?PageID=e21769a7-b6fb-4725-8963-7752d33feb88&ReportSessionID='" +
						"from ["+ server.ToUpper()+"].["+Escaping.Escape(txtCatalog.Text, EscapeFor.SqlIdentifier)+"].["+ schemaPM+"].profile_service_desk_settings";
                    commandURL.ExecuteScalar();

                    // Check that when test goes OK, we can continue.

                    SqlCommand command3 = (SqlCommand)context.CreateCommand();
                    command3.CommandType = CommandType.Text;
                    // OPENQUERY runs on the remote side and, like the queries above, goes through
                    // the linked server passed in, so this check targets exactly the server under test.
                    command3.CommandText = "select name from OPENQUERY([" + server + "], 'SELECT name FROM sysobjects where name = ''SLAMilestone''')";
                    object updateDBcheck = command3.ExecuteScalar();

                    // A null result means the remote database has no SLAMilestone object and is
                    // not accepted as a service desk database; the bare exception routes into the
                    // catch so the server is dropped.
                    if (updateDBcheck == null)
                    {
                        EventLog.ReportError(ResMgr.GetString("sNotValidServiceDeskDB"));
                        bIsValid = false;
                        throw (new Exception());
                    }

                    // if we get here then the link has been tested as workable
                    bIsValid = true;
                }

            }
            catch (Exception e)
            {
                // Every failure removes the server that was just created, so a failed test leaves
                // no linked server behind; the exception is then rethrown to the caller.
                DropServer(server);
                throw e;
            }
            // Returns only true in practice, because every failing path throws, so callers see
            // failure as an exception rather than false.
            return bIsValid;
        }
		/// <summary>
		/// Method to delete the server defined
		/// Will also delete any associated login accounts.
		/// </summary>
		/// <param name="dropserver">server name</param>
		public void DropServer(string dropserver)
		{
			try{
				using(DatabaseContext context = DatabaseContext.GetContext())
				{
					SqlCommand commandDropLogin = (SqlCommand)context.CreateCommand("sp_droplinkedsrvlogin");
					commandDropLogin.CommandType = CommandType.StoredProcedure;
					commandDropLogin.Parameters.Add(new SqlParameter("@rmtsrvname", dropserver));
					// A null local login removes the mapping used for all local logins, which is
					// how CreateLinkedServer added it.
					commandDropLogin.Parameters.Add(new SqlParameter("@locallogin", System.DBNull.Value));
					commandDropLogin.ExecuteNonQuery();
				
					SqlCommand commandDropServer = (SqlCommand)context.CreateCommand("sp_dropserver ");
					commandDropServer.CommandType = CommandType.StoredProcedure;
					commandDropServer.Parameters.Add(new SqlParameter("@server", dropserver));
					// Logins are dropped before the server itself.
					commandDropServer.ExecuteNonQuery();
				}
			}
			catch(Exception e)
			{
				throw new AeXException("Exception in ServiceDesk Connections: " + e.Message, e);
			}
		}

		/// <summary>
		/// Load the Linked Server
		/// </summary>
		private void LoadLinkedServer()
		{
            ResMgr = new BrarezaResourceManager(typeof(Brareza.ITAnalyticsServiceDesk.Web.Settings));
			try
			{
				myServiceDeskSettings.Load(Brareza.ITAnalyticsServiceDesk.Constants.Guids.ServiceDeskSettings);
				txtIncidentViewURL.Text = myServiceDeskSettings.IncidentViewURL;
			}
			catch (Exception e)
			{
				m_linkedServerLoadFailed = true;
                AddError(ResMgr.GetString("sError_4") + " " + myServiceDeskSettings.LinkedServerName + " " + ResMgr.GetString("sError_5"));
                EventLog.ReportException(ResMgr.GetString("sError_6") + " " + myServiceDeskSettings.LinkedServerName + ResMgr.GetString("sError_7"), e);
			}
		}
		
		/// <summary>
		/// Method to create a new Linked Server login based on the form values entered
		/// </summary>
		private void CreateLinkedServer()
		{
		   
			using (DatabaseContext context = DatabaseContext.GetContext())
			{
				SqlCommand command = (SqlCommand)context.CreateCommand("sp_addlinkedserver"); 
				command.CommandType = CommandType.StoredProcedure;
				// The server name is the prefix plus escaped data source and catalog, e.g.
				// "ITANALYTICS_SD_MAIN_SRV1_SD", while @datasrc and @catalog get the raw text.
				command.Parameters.Add(new SqlParameter("@server",prefix.ToUpper() + servername.ToUpper()));
				command.Parameters.Add(new SqlParameter("@srvproduct","SQLServer OLEDB Provider"));
				command.Parameters.Add(new SqlParameter("@provider","SQLOLEDB"));
				command.Parameters.Add(new SqlParameter("@datasrc",txtLinkDataSource.Text));
				command.Parameters.Add(new SqlParameter("@location",null));
				command.Parameters.Add(new SqlParameter("@provstr",null));
				command.Parameters.Add(new SqlParameter("@catalog",txtCatalog.Text));
				command.ExecuteNonQuery();

				SqlCommand command2 = (SqlCommand)context.CreateCommand("sp_addlinkedsrvlogin");
				command2.CommandType = CommandType.StoredProcedure;
				command2.Parameters.Add(new SqlParameter("@rmtsrvname",prefix.ToUpper() + servername.ToUpper()));
				// Remote calls use the given account for every local login rather than the
				// caller's own credentials.
				command2.Parameters.Add(new SqlParameter("@useself","false"));
				command2.Parameters.Add(new SqlParameter("@locallogin",System.DBNull.Value));
				command2.Parameters.Add(new SqlParameter("@rmtuser",txtUsername.Text));
				command2.Parameters.Add(new SqlParameter("@rmtpassword",txtPassword.Text));
				command2.ExecuteNonQuery();			

				// A failed test drops this server and throws out of this method, so
				// SaveLinkedServerItem after it does not run.
				TestServer(prefix.ToUpper() + servername.ToUpper());

			}
			
		}


		/// <summary>
		/// In the case of a new linked server being created, the methods provides new resource management item based  on the the associated server names configured.
		/// In the case of a linked server being edited, the existing resource management item is updated.
		/// </summary>
		/// <param name="strLinkedServerName"></param> New or Existing Linked Server
		private void SaveLinkedServerItem(string strLinkedServerName)
		{
			myServiceDeskSettings.LinkedServerName	= strLinkedServerName;			
			// An empty URL box is filled from the remote process manager URL; otherwise the typed
			// value is stored only if the text changed event fired on this postback.
			if (txtIncidentViewURL.Text == string.Empty || txtIncidentViewURL.Text == null || txtIncidentViewURL.Text.Length == 0){
					using (DatabaseContext context = DatabaseContext.GetContext())
					{
						SqlCommand command = (SqlCommand)context.CreateCommand();
						command.CommandType = CommandType.Text;
						command.CommandText = "SELECT TABLE_SCHEMA FROM [" + prefix.ToUpper() + servername.ToUpper() + "].[" + Escaping.Escape(txtCatalog.Text, EscapeFor.SqlIdentifier) + "].[INFORMATION_SCHEMA].[TABLES] Where TABLE_NAME = 'profile_service_desk_settings'" ;
						// Throws when the remote settings table is missing, and the settings are
						// then not saved.
						string schemaPM = command.ExecuteScalar().ToString();
						string sqlURLResult = "select process_manager_url from [" + myServiceDeskSettings.LinkedServerName+ "].[" + Escaping.Escape(txtCatalog.Text, EscapeFor.SqlIdentifier) +"].[" + schemaPM + "].profile_service_desk_settings";
						SqlCommand commandURLResult = (SqlCommand)context.CreateCommand();
						commandURLResult.CommandType = CommandType.Text;
						commandURLResult.CommandText = sqlURLResult;
						myServiceDeskSettings.IncidentViewURL = commandURLResult.ExecuteScalar().ToString();	
						txtIncidentViewURL.Text = myServiceDeskSettings.IncidentViewURL;
					}
			}
			else if (m_incidentViewURLChanged)
			{
				myServiceDeskSettings.IncidentViewURL = txtIncidentViewURL.Text;
			}
			// Saves the linked server name even when the URL is unchanged.
			myServiceDeskSettings.Save();
			
			
				
		}

		/// <summary>
		/// If there is no linked server name in the resource method, the method updates the profile setting for both drop down controls to reference null values.
		/// </summary>
		private void DeleteLinkedServerItem()
		{
			myServiceDeskSettings.LinkedServerName	= string.Empty;
			myServiceDeskSettings.IncidentViewURL = string.Empty;
			myServiceDeskSettings.Save();
		}


		/// <summary>
		/// Edit the final database datasource connection.
		/// Less exception handling as if server fails we can simply notify the user
		/// with a windows event box and repeat this process.
		/// </summary>
		public bool EditLinkedServer()
		{
            bool bResult =false;
			try
			{
				using (DatabaseContext context = DatabaseContext.GetContext())
				{			
			
					// Create the temp linked server (to test connection ability)
					SqlCommand commandLinkedServerTemp = (SqlCommand)context.CreateCommand("sp_addlinkedserver"); 
					commandLinkedServerTemp.CommandType = CommandType.StoredProcedure;
					// The connection is first tried on a fixed temporary name so the working
					// linked server stays in place until the new values pass the test.
					commandLinkedServerTemp.Parameters.Add(new SqlParameter("@server",prefix + "TRYME"));
					commandLinkedServerTemp.Parameters.Add(new SqlParameter("@srvproduct","SQLServer OLEDB Provider"));
					commandLinkedServerTemp.Parameters.Add(new SqlParameter("@provider","SQLOLEDB"));
					commandLinkedServerTemp.Parameters.Add(new SqlParameter("@datasrc",txtLinkDataSource.Text));
					commandLinkedServerTemp.Parameters.Add(new SqlParameter("@location",null));
					commandLinkedServerTemp.Parameters.Add(new SqlParameter("@provstr",null));
					commandLinkedServerTemp.Parameters.Add(new SqlParameter("@catalog",txtCatalog.Text));
					commandLinkedServerTemp.ExecuteNonQuery();

					SqlCommand command2 = (SqlCommand)context.CreateCommand("sp_addlinkedsrvlogin");
					command2.CommandType = CommandType.StoredProcedure;
					command2.Parameters.Add(new SqlParameter("@rmtsrvname",prefix + "TRYME"));
					command2.Parameters.Add(new SqlParameter("@useself","false"));
					command2.Parameters.Add(new SqlParameter("@locallogin",System.DBNull.Value));
					command2.Parameters.Add(new SqlParameter("@rmtuser",txtUsername.Text));
					command2.Parameters.Add(new SqlParameter("@rmtpassword",txtPassword.Text));
					command2.ExecuteNonQuery();			
				
					//New edit has passed so drop the previous Linked Server and create new one
					if (TestServer(prefix + "TRYME")) //Successful connection test
					{
						//Drop temp server
						DropServer(prefix + "TRYME");
						//Drop any existing server and clean up resource item 
						DropServer(myServiceDeskSettings.LinkedServerName);

						//Recreate a new server with new values
						CreateLinkedServer();
						//Save new item with linked server values
						SaveLinkedServerItem(prefix.ToUpper() + servername.ToUpper());
                        bResult = true;
					}
					else //failed connection test - drop temp and revert back to old by doing nothing.
					{
						DropServer(prefix + "TRYME");

                        bResult= false;
					}
				}

                return bResult;
			}
			catch (Exception e)
			{
				throw new AeXException("Exception in Edit ServiceDesk Connection: " + e.Message, e);
			}
			
		}
		#endregion
		

		private void DisplayIncidentViewUrl(bool display)
		{
			lblDisplayIncidentViewURL.Visible = display;
			lblIncidentViewURL.Visible = display;
			txtIncidentViewURL.Visible = display;
		}
            /// <summary>
            /// To display textboxes on a new linked server.
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
		protected void btnNewLinkedServer_Click(object sender, EventArgs e)
		{   
			txtLinkDataSource.Text = "";
			txtCatalog.Text = "";
			txtUsername.Text = "";
			txtPassword.Text = "";
			txtPasswordConfirm.Text = "";
			// true = new link = show textboxes, no displayed values
			toggleLinkedServerControls(true);
		}

		/// <summary>
		/// method to check if a linked server is already configured.  This method is used to 
		/// check at any record loading point.
		/// </summary>
		/// <returns></returns>
		/// 
		public bool LinkedServerConfigured()
		{
			bool linkedServerIsConfigured = false;
			// A name counts as configured only when it is not empty.
			if (myServiceDeskSettings.LinkedServerName != string.Empty && myServiceDeskSettings.LinkedServerName.Length > 0)
			{
				linkedServerIsConfigured = true;
			}
			return linkedServerIsConfigured;
		}
        /// <summary>
        /// Delete the linked server, while checking if the DSV is in use. 
        /// If the server is not currently being used, it be dropped and the
        /// Resource Management Item will be cleared of any values associated with 
        /// a Linked Server.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
		protected void btnDeleteLinkedServer_Click(object sender, EventArgs e)
		{
            ResMgr = new BrarezaResourceManager(typeof(Brareza.ITAnalyticsServiceDesk.Web.Settings));
			if (LinkedServerConfigured())
			{
				// The server is dropped only when no dependent data source view still exists;
				// DSVexists reports its own error otherwise.
				if (!DSVexists())
				{
					DropServer(myServiceDeskSettings.LinkedServerName);
					try
					{
						DeleteLinkedServerItem();
					}
					catch {}
					// Runs only after the server drop succeeded; a failed drop throws before the
					// views are deleted.
					DeleteViews();
                    AddInfo(ResMgr.GetString("sInfo_1"));
				}
			}
			else
			{
				//in case an existing item has a server name but doesn't actually exist
				DropServer(myServiceDeskSettings.LinkedServerName);
				DeleteLinkedServerItem();
				// Regenerates the views against the cleared settings instead of just deleting
				// them.
				RegenerateViews();
                AddInfo(ResMgr.GetString("sInfo_2"));
			}
			//Clears all textboxes
			txtLinkDataSource.Text = null;
			txtCatalog.Text = null;
			txtUsername.Text = null;
			txtPasswordConfirm.Text = null;
			txtPassword.Text = null;
			txtIncidentViewURL.Text = null;
            //passing no parameters will default to linked Server not being configured...
            toggleLinkedServerControls();
		}

         /// <summary>
         /// Method to add Linked server based on what mode is desired - New or Edit.
         /// </summary>
         /// <param name="sender"></param>
         /// <param name="e"></param>
		protected void controlButtonsAdd_Click(object sender, System.EventArgs e)
		{
            ResMgr = new BrarezaResourceManager(typeof(Brareza.ITAnalyticsServiceDesk.Web.Settings));
			try
			{ 
				myServiceDeskSettings.Load(Brareza.ITAnalyticsServiceDesk.Constants.Guids.ServiceDeskSettings);
				if (txtLinkDataSource.Text.Length == 0 || txtCatalog.Text.Length == 0 || txtUsername.Text.Length == 0 || txtPassword.Text.Length == 0 || txtPasswordConfirm.Text.Length == 0)
				{
					AddError(ResMgr.GetString("sError_8"));
				}
				else if (String.Compare(txtPassword.Text, txtPasswordConfirm.Text) != 0)
				{
					AddError(ResMgr.GetString("sError_9"));
				}
				else if (LinkedServerConfigured())
				{
					// A failed edit throws and is reported by the catch below; a false result
					// leaves the form as it was with no message.
					if (EditLinkedServer())
					{
						txtLinkDataSource.Text = null;
						txtCatalog.Text = null;
						txtUsername.Text = null;
						txtPassword.Text = null;
						txtPasswordConfirm.Text = null;
						toggleLinkedServerControls();
                        AddInfo(ResMgr.GetString("sInfo_3"));
						// Views are rebuilt only after the new settings are saved, and they start
						// a background task that the client script follows.
						RegenerateViews();
					}
				}
				else
				{
					CreateLinkedServer();
					// Saved only after CreateLinkedServer returns, so a server that failed its
					// test is never recorded.
					SaveLinkedServerItem(prefix.ToUpper() + servername.ToUpper());
					txtLinkDataSource.Text = null;
					txtCatalog.Text = null;
					txtUsername.Text = null;
					txtPassword.Text = null;
					txtPasswordConfirm.Text = null;
					toggleLinkedServerControls();
					AddInfo(ResMgr.GetString("sInfo_4"));
					RegenerateViews();
				}
			}
			catch (Exception ex)
			{
                AddError(ResMgr.GetString("sError_10"));
                EventLog.ReportException("Error occured attempting adding Linked Server", ex);
			}

		}
                /// <summary>
                /// Method to restore/edit existing Linked Server
                /// </summary>
                /// <param name="sender"></param>
                /// <param name="e"></param>
		protected void controlButtonsEdit_Click(object sender, System.EventArgs e)
		{
            ResMgr = new BrarezaResourceManager(typeof(Brareza.ITAnalyticsServiceDesk.Web.Settings));
			// Unlike adding, editing also needs a non-empty incident URL; on failure the box is
			// reset to the saved URL.
			if (txtLinkDataSource.Text.Length == 0 || txtCatalog.Text.Length == 0 || txtUsername.Text.Length == 0 || txtPassword.Text.Length == 0 || txtPasswordConfirm.Text.Length == 0 || txtIncidentViewURL.Text.Length == 0)
			{
                AddError(ResMgr.GetString("sError_11"));
				myServiceDeskSettings.Load(Brareza.ITAnalyticsServiceDesk.Constants.Guids.ServiceDeskSettings);
				txtIncidentViewURL.Text = myServiceDeskSettings.IncidentViewURL;
			}
			else if(String.Compare(txtPassword.Text, txtPasswordConfirm.Text) != 0)
			{
                AddError(ResMgr.GetString("sError_12"));	
			}
			else
			{
				myServiceDeskSettings.Load(Brareza.ITAnalyticsServiceDesk.Constants.Guids.ServiceDeskSettings);
				// A failed connection test throws; it is logged and reported like a false result.
				bool bEdited = false;
				try
				{
					bEdited = EditLinkedServer();
				}
				catch (Exception ex)
				{
					EventLog.ReportException("Error occured attempting editing Linked Server", ex);
				}
				if (bEdited) {
					txtLinkDataSource.Text = null;
					txtCatalog.Text = null;
					txtUsername.Text = null;
					txtPassword.Text = null;
					txtPasswordConfirm.Text = null;
					toggleLinkedServerControls();
					AddInfo(ResMgr.GetString("sInfo_5"));
					RegenerateViews();
				} else 
				{
                    AddError(ResMgr.GetString("sError_13"));	
				
				}
			}
		}
                /// <summary>
                /// Cancel the edit option and return to the state of having no connection.
                /// </summary>
                /// <param name="sender"></param>
                /// <param name="e"></param>
		protected void controlButtonsCancel_Click(object sender, System.EventArgs e)
		{
			// A running update keeps the settings panel hidden and leaves the form as it is.
			if (DependencyUpdateInProgress())
			{
				return;
			}
			txtLinkDataSource.Text = null;
			txtCatalog.Text = null;
			txtUsername.Text = null;
			txtPassword.Text = null;
			txtPasswordConfirm.Text = null;
			toggleLinkedServerControls();
		}

		public void AddError(string msg)
		{
			StatusPanelControl1.AddMessage(msg, StatusType.Error );			
		}

		public void AddInfo(string msg)
		{
			StatusPanelControl1.AddMessage(msg, StatusType.Info );			
		}
        /// <summary>
        /// Method to record that the incident url was changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
		protected void txtIncidentViewURL_textChanged(object sender, EventArgs e)
		{
			m_incidentViewURLChanged = true;
		}
        /// <summary>
        /// Empty method for textbox display.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
		protected void txtLinkDataSource_TextChanged(object sender, EventArgs e)
		{

		}
        /// <summary>
        /// Create custom java script to open Windows Event Viewer.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
		protected void btnLaunchEventViewer_Click(object sender, System.EventArgs e)
		{
			ServiceDeskUpdateDependenciesTask updateDependenciesTask= new ServiceDeskUpdateDependenciesTask();
			updateDependenciesTask.Load(new Guid("80af8fad-6bd4-439e-a5b0-be7868997300"));
			// Uses the ID saved by RegenerateViews, so the viewer follows the last task that was
			// started.
			Guid taskGuid = updateDependenciesTask.TaskPID;

			//Load webform
			string jsSetValues = "<script language=javascript>\n";
			jsSetValues += "vThreadID = '" + taskGuid.ToString() + "';\n";  
			jsSetValues += "vCloseEventMsg = encodeURI('" + Escaping.Escape(ResMgr.GetString("sCompletedUpdatingDependencies"), EscapeFor.HtmlAttribute) + "');\n";
			jsSetValues += "vlaunchEventManagerOnLoad = true;\n";	
			jsSetValues += "vButtonToClickOnReturn = '" + btnRefresh.ID + "';\n";
			jsSetValues += "</script>";
			this.Page.RegisterClientScriptBlock("InstallationJS",jsSetValues);
		}
        /// <summary>
        /// Restore webform if user returns from Windows Event Viewer dialog
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
		protected void btnRefresh_Click(object sender, System.EventArgs e)
		{
			// Returning from the viewer rebuilds the form the same way as cancel, which also shows
			// the settings again once the task is done.
			controlButtonsCancel_Click(this,new EventArgs());
		}
	}
}
