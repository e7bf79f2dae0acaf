// Stand-in for the management platform's installation handler base, exceptions, event log,
// resource manager and escaping.
using System;
using System.IO;
using System.Resources;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using Brareza.NS.ContextManagement;
using Brareza.NS.ItemManagement;

namespace Brareza.NS.Installation
{
	/// <summary>
	/// Installs, upgrades and uninstalls a product from its installation XML, which the host
	/// hands in: the base install runs the SQL scripts it names and saves its default items.
	/// </summary>
	public abstract class ProductInstallation
	{
		public XmlDocument InstallationXml { get; set; }

		private XmlNode Node { get { return InstallationXml.DocumentElement; } }

		public virtual void InstallProduct()
		{
			OnInstallProduct(Node);
			OnInstallDefaultProductConfiguration(Node.SelectSingleNode("configuration"));
		}

		public void UpgradeProduct()
		{
			OnUpgradeProduct(Node);
		}

		public void UninstallProduct()
		{
			OnUninstallProduct(Node);
		}

		protected virtual void OnInstallProduct(XmlNode installationNode)
		{
			RunScripts(installationNode);
		}

		protected virtual void OnInstallDefaultProductConfiguration(XmlNode configurationNode)
		{
			foreach (XmlElement node in configurationNode.SelectNodes("item"))
			{
				Item item = (Item)Activator.CreateInstance(Type.GetType(node.GetAttribute("class"), true));
				item.Guid = new Guid(node.GetAttribute("guid"));
				item.Save();
			}
		}

		protected virtual void OnUpgradeProduct(XmlNode installationNode)
		{
			RunScripts(installationNode);
		}

		protected virtual void OnUninstallProduct(XmlNode installationNode)
		{
		}

		/// <summary>
		/// Runs each SQL script that the XML names, one batch per part between GO lines.
		/// </summary>
		private static void RunScripts(XmlNode installationNode)
		{
			foreach (XmlElement script in installationNode.SelectNodes("sqlScript"))
			{
				string file = new Uri(new Uri(installationNode.OwnerDocument.BaseURI), script.GetAttribute("file")).LocalPath;
				using (DatabaseContext context = DatabaseContext.GetContext())
				{
					foreach (string batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
					{
						if (batch.Trim().Length > 0)
						{
							context.CreateCommand(batch).ExecuteNonQuery();
						}
					}
				}
			}
		}
	}

	public static class MsiHelper
	{
		/// <summary>
		/// The folder that the settings give for the product code.
		/// </summary>
		public static string GetProductInstallationDirectory(Guid productCode)
		{
			return PlatformSettings.Path("ProductDirectory." + productCode);
		}
	}
}

namespace Brareza.NS.Exceptions
{
	public class AeXException : Exception
	{
		public AeXException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}

namespace Brareza.NS.Logging
{
	/// <summary>
	/// Appends to the event log file that the EventLogFile setting names.
	/// </summary>
	public static class EventLog
	{
		private static readonly object sync = new object();

		public static void Write(string type, string message)
		{
			lock (sync)
			{
				string file = PlatformSettings.Path("EventLogFile");
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.AppendAllText(file, DateTime.Now.ToString("s") + "\t" + type + "\t" + message.Replace('\n', ' ') + "\n");
			}
		}

		public static void ReportException(string message, Exception ex)
		{
			Write("Exception", message + ": " + ex);
		}

		public static void ReportError(string message)
		{
			Write("Error", message);
		}
	}
}

namespace Brareza.NS.Utilities
{
	/// <summary>
	/// Reads the string resources named after a type in the type's assembly.
	/// </summary>
	public class BrarezaResourceManager
	{
		private readonly ResourceManager resources;

		public BrarezaResourceManager(Type type)
		{
			resources = new ResourceManager(type.FullName, type.Assembly);
		}

		public string GetString(string name)
		{
			return resources.GetString(name);
		}
	}
}

namespace Brareza.Common
{
	public enum EscapeFor
	{
		SqlIdentifier,
		PlainTarget,
		HtmlAttribute
	}

	public static class Escaping
	{
		public static string Escape(string text, EscapeFor target)
		{
			return target == EscapeFor.SqlIdentifier ? text.Replace("]", "]]") : HttpUtility.HtmlEncode(text);
		}
	}
}
