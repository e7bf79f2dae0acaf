using Brareza.WebControls;

namespace Brareza.ITAnalyticsServiceDesk.Web
{
    /// <summary>
    /// Summary description for SimpleHelpProvider
    /// </summary>
    public class SimpleHelpProvider : IHelpProvider, IScriptProvider
    {

        #region IHelpProvider Members

        /// <summary>
        /// Gets the URL.
        /// </summary>
        ///
        /// <param name="productId"></param>
        /// <param name="pageId"></param>
        /// <param name="context"></param>
        public string GetUrl(string productId, string pageId, string context)
        {
            // Joins the three parts with single spaces instead of building an address. For
            // example, "P", "Home" and "x" give "P Home x".
            return productId + " " + pageId + " " + context;
        }

        /// <summary>
        /// Gets the URL.
        /// </summary>
        ///
        /// <param name="metaTagContentAttribute"></param>
        public string GetUrl(string metaTagContentAttribute)
        {
            // Returns the meta tag content unchanged, as the help target.
            return metaTagContentAttribute;
        }

        #endregion

        #region IScriptProvider Members

        /// <summary>
        /// Gets the name of the help function.
        /// </summary>
        public string HelpFunctionName
        {
            get
            {
                // This must match the function name declared in Script, or the help call will find
                // no function.
                return "onHelp";
            }
        }

        /// <summary>
        /// Gets the script.
        /// </summary>
        public string Script
        {
            get
            {
                // Defines onHelp, which shows the value it receives in an alert box instead of
                // opening it. This means help displays the string built by GetUrl.
                return "<script type=\"text/javascript\">" +
                    "function onHelp(url){alert(url);}" +
                    "</script>";
            }
        }
        #endregion
    }
}
