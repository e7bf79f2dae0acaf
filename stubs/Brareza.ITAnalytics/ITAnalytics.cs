// Stand-in for the analytics product that the pack finds through the Class table and calls by
// reflection. Its analysis server state is the connections item in the platform's item store.
using System;
using System.Xml;
using Brareza.NS.ItemManagement;
using Brareza.NS.Logging;
using Brareza.NS.StandardItems.Product;

namespace Brareza.ITAnalytics
{
	public class ITAnalyticsSolution : Solution
	{
	}

	public class Event
	{
		/// <summary>
		/// Appends a configuration event to the event log under the task's id.
		/// </summary>
		public void LogConfigEvent(Guid taskId, string title, string source, string message)
		{
			EventLog.Write("Config", taskId + "\t" + title + "\t" + source + "\t" + message);
		}
	}

	public class ITAnalyticsInstallation
	{
		/// <summary>
		/// Removes each object that the map names from the analysis database, logging each.
		/// </summary>
		public void UninstallPackObjects(string map)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(map);
			Resources.ITAnalyticsConnections connections = new Resources.ITAnalyticsConnections();
			connections.Load(Resources.ITAnalyticsConnections.DefaultGuid);
			foreach (XmlElement node in doc.DocumentElement.SelectNodes("*[@ID]"))
			{
				connections.Objects.Remove(node.GetAttribute("ID"));
				EventLog.Write("Information", "Removed pack object " + node.Name + " " + node.GetAttribute("ID"));
			}
			connections.Save();
		}
	}

	public class ASDatabase
	{
		private readonly string server;
		private readonly string database;

		public ASDatabase(string server, string database)
		{
			this.server = server;
			this.database = database;
		}

		public bool DataSourceViewExists(string id)
		{
			Resources.ITAnalyticsConnections connections = new Resources.ITAnalyticsConnections();
			connections.Load(Resources.ITAnalyticsConnections.DefaultGuid);
			return connections.ASServer == server && connections.ASDatabase == database && connections.Objects.Contains(id);
		}
	}
}

namespace Brareza.ITAnalytics.Resources
{
	using System.Collections.Generic;

	/// <summary>
	/// The analysis server and database, and the objects on it; empty until the item is saved.
	/// </summary>
	public class ITAnalyticsConnections : Item
	{
		public static readonly Guid DefaultGuid = new Guid("ce7c50d0-7f50-413d-bb4a-44e28b60245a");

		public string ASServer { get; set; } = string.Empty;
		public string ASDatabase { get; set; } = string.Empty;
		public List<string> Objects { get; } = new List<string>();

		public override void Load(Guid guid)
		{
			Guid = guid;
			try
			{
				base.Load(guid);
			}
			catch (InvalidOperationException)
			{
			}
		}

		protected override void OnFromXml(XmlNode itemNode)
		{
			ASServer = itemNode.SelectSingleNode("ASServer").InnerText;
			ASDatabase = itemNode.SelectSingleNode("ASDatabase").InnerText;
			foreach (XmlNode node in itemNode.SelectNodes("Object"))
			{
				Objects.Add(node.InnerText);
			}
		}

		protected override void OnToXml(XmlTextWriter xmlBuilder)
		{
			xmlBuilder.WriteElementString("ASServer", ASServer);
			xmlBuilder.WriteElementString("ASDatabase", ASDatabase);
			foreach (string id in Objects)
			{
				xmlBuilder.WriteElementString("Object", id);
			}
		}
	}
}
