// Stand-in for the management platform's item store and task runner: items are kept one XML
// file each in the folder that the ItemStore setting names; tasks run on a background thread.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Brareza.NS.ContextManagement;

namespace Brareza.NS.ItemManagement
{
	/// <summary>
	/// An item of the platform.
	/// </summary>
	public interface IItem
	{
		Guid Guid { get; }
	}

	/// <summary>
	/// How the platform's console shows an item in its tree.
	/// </summary>
	public interface IItemPresentation
	{
		string GetTreeNodeImage(TreeNodeImage image);
	}

	/// <summary>
	/// The state of the tree node whose image is asked for.
	/// </summary>
	public enum TreeNodeImage
	{
		Normal
	}

	/// <summary>
	/// The context menu that an item adds its entries to.
	/// </summary>
	public class ContextMenu
	{
	}

	/// <summary>
	/// A stored item: Save writes its class and what OnToXml writes; Load hands the saved element
	/// to OnFromXml.
	/// </summary>
	public abstract class Item : IItem
	{
		public Guid Guid { get; set; }

		private static string FileOf(Guid guid)
		{
			return Path.Combine(PlatformSettings.Path("ItemStore"), guid.ToString() + ".xml");
		}

		private static XmlElement Read(Guid guid)
		{
			string file = FileOf(guid);
			if (!File.Exists(file))
			{
				throw new InvalidOperationException("Item " + guid + " does not exist.");
			}
			XmlDocument doc = new XmlDocument();
			doc.Load(file);
			return doc.DocumentElement;
		}

		/// <summary>
		/// Loads the saved item; throws for an item that was never saved.
		/// </summary>
		public virtual void Load(Guid guid)
		{
			XmlElement node = Read(guid);
			Guid = guid;
			OnFromXml(node);
		}

		public void Save()
		{
			Directory.CreateDirectory(PlatformSettings.Path("ItemStore"));
			using (XmlTextWriter writer = new XmlTextWriter(FileOf(Guid), System.Text.Encoding.UTF8))
			{
				writer.Formatting = Formatting.Indented;
				writer.WriteStartElement("item");
				writer.WriteAttributeString("guid", Guid.ToString());
				writer.WriteAttributeString("class", GetType().FullName + ", " + GetType().Assembly.GetName().Name);
				OnToXml(writer);
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Makes an instance of the saved item's class and loads it.
		/// </summary>
		public static Item GetItem(Guid guid)
		{
			Item item = (Item)Activator.CreateInstance(Type.GetType(Read(guid).GetAttribute("class"), true));
			item.Load(guid);
			return item;
		}

		public string GetBaseUrl(Hashtable args)
		{
			return OnGetBaseUrl(args);
		}

		public virtual string GetTreeNodeImage(TreeNodeImage image)
		{
			return null;
		}

		protected virtual void OnFromXml(XmlNode itemNode)
		{
		}

		protected virtual void OnToXml(XmlTextWriter xmlBuilder)
		{
		}

		protected virtual void OnGetCurrentContextMenu(Hashtable args, ContextMenu contextMenu)
		{
		}

		protected virtual string OnGetBaseUrl(Hashtable args)
		{
			return null;
		}
	}
}

namespace Brareza.NS.StandardItems.Product
{
	using Brareza.NS.ItemManagement;

	/// <summary>
	/// A solution item, shown with the image that OnGetTreeNodeImage gives.
	/// </summary>
	public abstract class Solution : Item, IItemPresentation
	{
		public override string GetTreeNodeImage(TreeNodeImage image)
		{
			return OnGetTreeNodeImage(image);
		}

		protected virtual string OnGetTreeNodeImage(TreeNodeImage treeNodeImage)
		{
			return null;
		}
	}
}

namespace Brareza.NS.StandardItems.Tasks
{
	using Brareza.NS.ItemManagement;

	/// <summary>
	/// A task item: StartTask runs OnExecuteTask on a background thread.
	/// </summary>
	public abstract class BaseItemTask : Item
	{
		private static readonly HashSet<Guid> running = new HashSet<Guid>();

		/// <summary>
		/// True while a task with this item's guid runs in this process.
		/// </summary>
		public bool IsRunning
		{
			get { lock (running) { return running.Contains(Guid); } }
		}

		public void StartTask(Hashtable taskArgs)
		{
			Guid guid = Guid;
			lock (running) { running.Add(guid); }
			Thread thread = new Thread(() =>
			{
				try
				{
					OnExecuteTask(taskArgs);
				}
				catch (Exception ex)
				{
					Brareza.NS.Logging.EventLog.ReportException("Task " + guid, ex);
				}
				finally
				{
					lock (running) { running.Remove(guid); }
				}
			});
			thread.IsBackground = true;
			thread.Start();
		}

		protected abstract object OnExecuteTask(Hashtable taskArgs);
	}
}
