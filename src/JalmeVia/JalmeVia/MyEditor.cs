/*
 * Renders an information panel in a web part editor pane: fixed product and version text, plus a
 * license line. It edits no settings, so syncing does nothing and applying always succeeds.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace JalmeVia
{
    public class MyEditor : EditorPart
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("Northwind Navigator Web Part<br>&copy; 2024 <a href='http://www.northwind.example/sharepoint' title='Northwind Sharepoint Homepage'>NORTHWIND SOFTWARE</a>");
            writer.Write("<br><span style='color:gray'>Version 1.2.26</span>");
            writer.Write("&nbsp;<a href='http://www.northwind.example/apps/page.asp?Q=5833' target=_blank>(Details..)</a>");
            
            // The license line is written only when ElviTra.licenseInfo is not an empty string.
            if (ElviTra.licenseInfo != "")
            {
                writer.Write("<br/><font color=green>" + ElviTra.licenseInfo + "</font>");
            }
        }
        public override void SyncChanges()
        {
        }
        /// <summary>
        /// Reports success without changing anything.
        /// </summary>
        public override bool ApplyChanges()
        {
            return true;
        }
    }
}
