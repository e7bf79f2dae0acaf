/*
 * ASP.NET application class that keeps the base application's startup and then stores a
 * product-specific key string in application state.
 */
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using Brareza.NS.UI;
using Brareza.ITAnalyticsServiceDesk;

namespace Brareza.ITAnalyticsServiceDesk.Web
{
    public class Global : BrarezaWebApplication
    {
        public Global()
        {
            InitializeComponent();
        }

        public override void Init()
        {
            // The key assignment comes after this call, so it replaces any value the base setup
            // stores under the same name.
            base.Init();

            //  override web application AppKey with the product specific key.
            this.Application["ComponentArtWebUI_AppKey"] = "This edition of ComponentArt Web.UI is licensed for Brareza(R) products only.";
        }

        #region Component Designer generated code
		
        private void InitializeComponent()
        {    
        }
		
        #endregion
    }
}
