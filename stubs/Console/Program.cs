// Stand-in for the platform's console, the host's part for the library jobs:
//   install|upgrade|uninstall INSTALLATION.xml   runs the handler that the XML names
//   task GUID                                     starts the task item and waits for it
//   item GUID                                     shows the item's base URL, tree image and XML
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using Brareza.NS.ContextManagement;
using Brareza.NS.Installation;
using Brareza.NS.ItemManagement;
using Brareza.NS.StandardItems.Tasks;

namespace Brareza.NS.Console
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			if (args[0] == "task")
			{
				BaseItemTask task = (BaseItemTask)Item.GetItem(new Guid(args[1]));
				task.StartTask(new Hashtable());
				while (task.IsRunning) Thread.Sleep(50);
				System.Console.WriteLine("Task " + task.Guid + " completed.");
			}
			else if (args[0] == "item")
			{
				Item item = Item.GetItem(new Guid(args[1]));
				System.Console.WriteLine("BaseUrl: " + item.GetBaseUrl(new Hashtable()));
				System.Console.WriteLine("TreeNodeImage: " + item.GetTreeNodeImage(TreeNodeImage.Normal));
				System.Console.WriteLine(File.ReadAllText(Path.Combine(PlatformSettings.Path("ItemStore"), item.Guid + ".xml")));
			}
			else
			{
				XmlDocument xml = new XmlDocument();
				xml.Load(Path.GetFullPath(args[1]));
				Guid handler = new Guid(xml.DocumentElement.GetAttribute("handler"));
				Type type = Assembly.Load(xml.DocumentElement.GetAttribute("assembly")).GetTypes()
					.Single(t => t.GetCustomAttributes(typeof(GuidAttribute), false).Cast<GuidAttribute>().Any(g => new Guid(g.Value) == handler));
				ProductInstallation installation = (ProductInstallation)Activator.CreateInstance(type);
				installation.InstallationXml = xml;
				if (args[0] == "install") installation.InstallProduct();
				else if (args[0] == "upgrade") installation.UpgradeProduct();
				else installation.UninstallProduct();
				System.Console.WriteLine(args[0] + " done: " + type.FullName);
			}
		}
	}
}
