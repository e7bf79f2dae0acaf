/*
 * Renders a start page whose title and label text come from a language resource lookup keyed by
 * each control's ID, plus a label listing licensing details for the product. On load, child
 * controls are ensured and the resources are loaded. Then the first licensing policy for the
 * product GUID is read, and its fields and those of its license are appended as HTML lines to a
 * string that becomes the label text. Exceptions while reading licensing data are caught and
 * ignored, so the page still renders with whatever lines were built.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Brareza.NS.UI;
using Brareza.NS.Utilities;
using Brareza.NS.Logging;
using Brareza.NS.ItemManagement;
using System.Resources;
using Brareza.NS.Licensing;
using Brareza.Common;

using Brareza.ITAnalyticsServiceDesk.Constants;
using Brareza.ITAnalyticsServiceDesk;
using System.Data.SqlClient;

namespace Brareza.ITAnalyticsServiceDesk.Web
{
    /// <summary>
    /// Summary description for Default.
    /// </summary>
    [Guid("c7a32a75-bd9c-4ad7-b84f-eb4b8ed45d56")]
    public class Default : BrarezaPage
    {
        /// <summary>
        /// This is the resource manager variable for this page, for supporting language translation.
        /// The .aspx for resource manager must be the same as the .aspx.cs file name.
        /// </summary>
        protected BrarezaResourceManager mResMgr;
        protected IItem item;

        /// <summary>
        /// Controls declared in the markup; ASP.NET binds these protected fields to the markup
        /// controls with matching IDs.
        /// </summary>
        protected HtmlHead Head1;
        protected Literal litTitle;
        protected HtmlForm form2;
        protected Literal litLabel;
        protected Label lblLicenseStatus;

        /// <summary>
        /// OnInit
        /// </summary>
        /// <param name="e"></param>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }

        /// <summary>
        /// Page_Load
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Makes sure the child controls exist before their Text properties are set below.
            this.EnsureChildControls();

            // Built up by appending; if no policy is found it stays empty and the label shows
            // nothing.
            string licenseStatus = "";
            lblLicenseStatus.Text = licenseStatus;
            // Initialize the Language Resource;
            base.ResMgr = new BrarezaResourceManager(typeof(Default));
            // Initialize the label text in your .aspx with a language specific resource.
            this.litLabel.Text = base.ResMgr.GetString(this.litLabel.ID);

            // Initialize the title in your .aspx with a language specific resource.
            this.litTitle.Text = base.ResMgr.GetString(this.litTitle.ID);
            // If any read throws, for example on a null License, the catch keeps the lines
            // appended so far, so the label can show a partial list.
            try
            {
                // Only the first policy returned is reported; with three policies, only
                // policies[0] is shown.
                ILicensingPolicy[] policies = LicensingPolicy.GetInstancesByProduct(Constants.Guids.Product);
                if (policies.Length > 0)
                {
                    // Each entry begins with a break tag, so the label text is raw HTML with one
                    // field per line, including a break before the first.
                    licenseStatus += "<br>AllowedTrialDays: " + policies[0].AllowedTrialDays.ToString();
                    licenseStatus += "<br>AllowedTrialLicenses: " + policies[0].AllowedTrialLicenses.ToString();
                    licenseStatus += "<br>AllowUpgrade: " + policies[0].AllowUpgrade.ToString();
                    licenseStatus += "<br>Expired: " + policies[0].Expired.ToString();
                    licenseStatus += "<br>AllowedTrialDays: " + policies[0].AllowedTrialDays.ToString();
                    licenseStatus += "<br>InUseLicenses().Count: " + policies[0].InUseLicenses().Count.ToString();
                    licenseStatus += "<br>ProductInUseCount: " + policies[0].ProductInUseCount.ToString();
                    licenseStatus += "<br>Status: " + policies[0].Status.ToString();
                    licenseStatus += "<br>License.AllowedTrialDays: " + policies[0].License.AllowedTrialDays.ToString();
                    licenseStatus += "<br>License.AllowedTrialLicenses: " + policies[0].License.AllowedTrialLicenses.ToString();
                    licenseStatus += "<br>License.AllowUpgrade: " + policies[0].License.AllowUpgrade.ToString();
                    licenseStatus += "<br>License.AupDate: " + policies[0].License.AupDate.ToString();
                    licenseStatus += "<br>License.Count: " + policies[0].License.Count.ToString();
                    licenseStatus += "<br>License.Expired: " + policies[0].License.Expired.ToString();
                    licenseStatus += "<br>License.LicenseType: " + policies[0].License.LicenseType.ToString();
                    licenseStatus += "<br>License.NotAfter: " + policies[0].License.NotAfter.ToString();
                    licenseStatus += "<br>License.NotBefore: " + policies[0].License.NotBefore.ToString();
                    licenseStatus += "<br>License.ProductName: " + policies[0].License.ProductName.ToString();
                    licenseStatus += "<br>License.Status: " + policies[0].License.Status.ToString();
                    licenseStatus += "<br>License.TerminationDate: " + policies[0].License.TerminationDate.ToString();
                    licenseStatus += "<br>License.Trial: " + policies[0].License.Trial.ToString();
                }
            }
            catch (Exception)
            {
            }
            // Runs after the try block whether or not it succeeded, replacing the empty text set
            // earlier.
            lblLicenseStatus.Text = licenseStatus;
        }
    }
}
