/*
 * Settings item that holds two strings, the incident view URL and the linked server name. It reads
 * them from the item's XML and writes them back after the base item's own data. The installer
 * loads this item to decide whether to rebuild views on upgrade, and blanks both values on
 * uninstall.
 */
using System;
using System.Collections;
using System.Xml;
using Brareza.NS.ItemManagement;
using System.Runtime.InteropServices;

namespace Brareza.ITAnalyticsServiceDesk.Resources
{
	/// <summary>
	/// ServiceDesk Settings Item specification
	/// </summary>
	[Guid("7dc000ba-65e0-4ddd-97d4-aacf7b1faff0")]
	public class Settings : Item, IItemPresentation
	{
		public Settings()
		{
		}

		/// <summary>
		/// Both fields start empty, so an item loaded from XML without these elements keeps empty
		/// values.
		/// </summary>
		private string m_IncidentViewURL = string.Empty;
		private string m_linkedServerName = string.Empty;



		///	<summary>
		///		URL of the incident view
		///	</summary>
		public string IncidentViewURL
		{
			get
			{
				return m_IncidentViewURL;
			}
			set
			{
				m_IncidentViewURL = value;
			}
		}


		///	<summary>
		///		Name of linked Server
		///	</summary>
		public string LinkedServerName
		{
			get
			{
				return m_linkedServerName;
			}
			set
			{
				m_linkedServerName = value;
			}
		}

		#region Xml data handling

		protected override void OnFromXml(XmlNode itemNode)
		{
			base.OnFromXml(itemNode);
			// A missing element leaves the current value as it is instead of clearing it.
			XmlElement XMLIncidentViewURL = itemNode.SelectSingleNode("IncidentViewURL") as XmlElement;
			if (XMLIncidentViewURL != null)
			{
				IncidentViewURL = XMLIncidentViewURL.InnerText;
			}

			XmlElement XMLLinkedServerName = itemNode.SelectSingleNode("LinkedServerName") as XmlElement;
			if (XMLLinkedServerName != null)
			{
				LinkedServerName = XMLLinkedServerName.InnerText;
			}

		}



		protected override void OnToXml(XmlTextWriter xmlBuilder)
		{
			base.OnToXml(xmlBuilder);
			// Both elements are always written, empty or not, so the next OnFromXml finds them.
			xmlBuilder.WriteElementString("IncidentViewURL", IncidentViewURL.ToString());
			xmlBuilder.WriteElementString("LinkedServerName", LinkedServerName.ToString());
		}

		#endregion

		protected override void OnGetCurrentContextMenu(Hashtable args, ContextMenu contextMenu)
		{
			// Call base first to keep any context menu items that the base item adds.
			base.OnGetCurrentContextMenu(args, contextMenu);
		}

		public override string GetTreeNodeImage(TreeNodeImage image)
		{
			return "/Brareza/ITAnalytics/Images/Icons/configData.png";
		}

		protected override string OnGetBaseUrl(Hashtable args)
		{
			return "/Brareza/ITAnalyticsServiceDesk/Settings.aspx";
		}

	}
}
