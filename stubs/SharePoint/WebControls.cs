// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll), written for this project:
// stylesheet registration in the head of the current page.
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace Microsoft.SharePoint.WebControls
{
    public class CssRegistration
    {
        // Adds <link rel="stylesheet" href=url> once per url to the current page's <head runat="server">.
        public static void Register(string url)
        {
            HttpContext http = HttpContext.Current;
            Page page = http == null ? null : http.Handler as Page;
            string key = "Microsoft.SharePoint.StandIn.Css:" + url;
            if (page == null || page.Header == null || http.Items[key] != null)
            {
                return;
            }
            HtmlLink link = new HtmlLink();
            link.Href = url;
            link.Attributes["rel"] = "stylesheet";
            link.Attributes["type"] = "text/css";
            try
            {
                page.Header.Controls.Add(link);
                http.Items[key] = url;
            }
            catch (HttpException)
            {
                // A head with <%= %> code blocks takes no controls: the page goes without the stylesheet.
            }
        }
    }
}
