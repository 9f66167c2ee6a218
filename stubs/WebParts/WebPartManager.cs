// Stands in for System.Web.UI.WebControls.WebParts.WebPartManager of ASP.NET (System.Web), which Mono
// lacks: a control that the page holds, found by GetCurrentWebPartManager.
namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartManager : Control
    {
        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }
            return page.Items[typeof(WebPartManager)] as WebPartManager;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (Page != null)
            {
                Page.Items[typeof(WebPartManager)] = this;
            }
        }
    }
}
