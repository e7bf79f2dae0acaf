// Stand-in for the management platform's web pages, licensing and web controls; the controls
// render plainly.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Brareza.NS.ContextManagement;
using Brareza.NS.UI.DataProviders;
using Brareza.NS.Utilities;

namespace Brareza.NS.UI
{
	public class BrarezaPage : Page
	{
		public BrarezaResourceManager ResMgr { get; set; }
	}

	/// <summary>
	/// The web application: Init records the start in the event log.
	/// </summary>
	public class BrarezaWebApplication : HttpApplication
	{
		public override void Init()
		{
			base.Init();
			Brareza.NS.Logging.EventLog.Write("Information", "Web application started: " + GetType().FullName);
		}
	}
}

namespace Brareza.NS.UI.DataProviders
{
	/// <summary>
	/// The trail of the page's path, one crumb per folder.
	/// </summary>
	public class NSBreadCrumbProvider
	{
		private readonly Page page;

		public NSBreadCrumbProvider(Page page)
		{
			this.page = page;
		}

		public string[] Crumbs
		{
			get { return page.Request.Path.Trim('/').Split('/'); }
		}
	}

	/// <summary>
	/// The title of the page's head.
	/// </summary>
	public class NSPageTitleProvider
	{
		private readonly Page page;

		public NSPageTitleProvider(Page page)
		{
			this.page = page;
		}

		public string Title
		{
			get { return page.Header == null ? string.Empty : page.Header.Title; }
		}
	}
}

namespace Brareza.NS.Licensing
{
	public enum LicenseStatus
	{
		Unlicensed,
		Licensed
	}

	public interface ILicense
	{
		int AllowedTrialDays { get; }
		int AllowedTrialLicenses { get; }
		bool AllowUpgrade { get; }
		DateTime AupDate { get; }
		int Count { get; }
		bool Expired { get; }
		string LicenseType { get; }
		DateTime NotAfter { get; }
		DateTime NotBefore { get; }
		string ProductName { get; }
		LicenseStatus Status { get; }
		DateTime TerminationDate { get; }
		bool Trial { get; }
	}

	public interface ILicensingPolicy
	{
		int AllowedTrialDays { get; }
		int AllowedTrialLicenses { get; }
		bool AllowUpgrade { get; }
		bool Expired { get; }
		ICollection InUseLicenses();
		int ProductInUseCount { get; }
		LicenseStatus Status { get; }
		ILicense License { get; }
	}

	/// <summary>
	/// The product's trial policy: no licence is attached and none is in use, so the product
	/// stays unlicensed.
	/// </summary>
	public class LicensingPolicy : ILicensingPolicy
	{
		public int AllowedTrialDays { get { return 30; } }
		public int AllowedTrialLicenses { get { return 0; } }
		public bool AllowUpgrade { get { return false; } }
		public bool Expired { get { return false; } }
		public int ProductInUseCount { get { return InUseLicenses().Count; } }
		public LicenseStatus Status { get { return License == null ? LicenseStatus.Unlicensed : LicenseStatus.Licensed; } }
		public ILicense License { get { return null; } }

		public ICollection InUseLicenses()
		{
			return new ILicense[0];
		}

		public static ILicensingPolicy[] GetInstancesByProduct(Guid productGuid)
		{
			return new ILicensingPolicy[] { new LicensingPolicy() };
		}
	}
}

namespace Brareza.WebControls
{
	public interface IHelpProvider
	{
		string GetUrl(string productId, string pageId, string context);
		string GetUrl(string metaTagContentAttribute);
	}

	public interface IScriptProvider
	{
		string HelpFunctionName { get; }
		string Script { get; }
	}

	public enum StatusType
	{
		Error,
		Info,
		Warning
	}

	/// <summary>
	/// A help link built by the help provider that the HelpProvider setting names.
	/// </summary>
	public class HelpControl : Control
	{
		public string ProductId { get; set; }
		public string PageId { get; set; }
		public string HelpContext { get; set; }

		protected override void Render(HtmlTextWriter writer)
		{
			object provider = Activator.CreateInstance(Type.GetType(PlatformSettings.Get("HelpProvider"), true));
			string url = ((IHelpProvider)provider).GetUrl(ProductId, PageId, HelpContext);
			IScriptProvider script = provider as IScriptProvider;
			string function = "window.open";
			if (script != null)
			{
				writer.Write(script.Script);
				function = script.HelpFunctionName;
			}
			writer.Write("<a class=\"help\" href=\"#\" onclick=\"" + HttpUtility.HtmlAttributeEncode(function + "(" + HttpUtility.JavaScriptStringEncode(url, true) + ");return false;") + "\">Help</a>");
		}
	}

	public class BreadCrumbControl : Control
	{
		public NSBreadCrumbProvider DataProvider { get; set; }

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<div class=\"breadcrumb\">" + HttpUtility.HtmlEncode(string.Join(" > ", DataProvider.Crumbs)) + "</div>");
		}
	}

	public class PageTitleControl : Control
	{
		public NSPageTitleProvider DataProvider { get; set; }

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<h1>" + HttpUtility.HtmlEncode(DataProvider.Title) + "</h1>");
		}
	}

	/// <summary>
	/// Hosts the platform's pop-up windows; renders nothing.
	/// </summary>
	public class VirtualWindowManagerControl : Control
	{
	}

	/// <summary>
	/// Lists each message with its type.
	/// </summary>
	public class StatusPanelControl : Control
	{
		private readonly List<KeyValuePair<StatusType, string>> messages = new List<KeyValuePair<StatusType, string>>();

		public void AddMessage(string message, StatusType type)
		{
			messages.Add(new KeyValuePair<StatusType, string>(type, message));
		}

		public void RemoveAllMessages()
		{
			messages.Clear();
		}

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<ul class=\"status\">");
			foreach (KeyValuePair<StatusType, string> message in messages)
			{
				writer.Write("<li class=\"" + message.Key + "\">" + message.Key + ": " + HttpUtility.HtmlEncode(message.Value) + "</li>");
			}
			writer.Write("</ul>");
		}
	}

	public class FilteredTextBoxControl : TextBox
	{
	}

	/// <summary>
	/// Shows its header over its content.
	/// </summary>
	[ParseChildren(false)]
	public class ExpandableSectionControl : Control
	{
		public string HeaderText { get; set; }

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<fieldset><legend>" + HttpUtility.HtmlEncode(HeaderText) + "</legend>");
			RenderChildren(writer);
			writer.Write("</fieldset>");
		}
	}
}
