using System;
using System.Web;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;

namespace JalmeVia
{
    public partial class ElviTra
    {
        private void ProcessItems(SPListItemCollection items, bool allItems)
        {
        }
    }
}
