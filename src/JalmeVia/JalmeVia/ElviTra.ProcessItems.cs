/*
 * Renders list items as HTML, appending it to this.lit in the shape that menuLayout selects.
 * ProcessItems skips items that fail the folder, audience, author, filter-column or
 * filter-connection checks, then works out each item's title, url, href and target before writing
 * its markup. HoldsValue and ColumnText compare column text for both kinds of filter.
 * GetFilterConnections fills the connection arrays on its first productive call. For Horizontal
 * and Grid, StartGroup keeps groupValue, groupCount and cellCount between items, so group headers
 * and row breaks carry over from one item to the next and from one ProcessItems call to the next.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Web;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

namespace JalmeVia
{
    public partial class ElviTra
    {
        /// <summary>
        /// Unless a column text equals this string, the first StartGroup call sees a change and
        /// opens a group, even when the column text is "".
        /// </summary>
        private string groupValue = "$$niente";
        /// <summary>
        /// Groups opened so far; at 0 the next header fills the [$groupheader] placeholder instead
        /// of closing a table.
        /// </summary>
        private int groupCount = 0;
        /// <summary>
        /// Cells written since the current group started, so a Grid row breaks after every
        /// nbrColumns cells of its own group.
        /// </summary>
        private int cellCount = 0;

        // renders the items into the layout container that OnPreRender has opened
        // allItems = false: only the items of the list's root folder (the folder items are already shown)
        private void ProcessItems(SPListItemCollection items, bool allItems)
        {
            // Each trace line is appended to dmp as an <li>.
            if (this.trace)
            {
                this.dmp += "<li><b>ProcessItems</b> items=" + items.Count + "|all=" + allItems;
            }

            // An item whose FileDirRef equals this url sits in the root folder; inRoot drives both
            // the allItems check and folder indenting.
            string rootFolder = this.myList.RootFolder.ServerRelativeUrl;
            // Called before the loop so every item is tested against the same connection arrays.
            this.GetFilterConnections();

            foreach (SPListItem item in items)
            {
                if (item.Folder != null && !this.useFolders)
                    continue;

                bool inRoot = ((string)item["FileDirRef"] == rootFolder);
                if (!allItems && !inRoot)
                    continue;

                // With security at -1, items outside the audience are dropped; otherwise they
                // stay, link to a message dialog and get disabledStyle.
                bool visible = this.IsInAudience(item);
                if (!visible && this.security == -1)
                    continue;

                // The author's lookup id must equal the current user's ID; a missing user or a
                // missing author skips the item.
                if (this._ShowMyLinksOnly && (this.user == null || item["Author"] == null || new SPFieldUserValue(this.myWeb, item["Author"].ToString()).LookupId != this.user.ID))
                    continue;

                if (!string.IsNullOrEmpty(this.filterColumn) && !string.IsNullOrEmpty(this.myFieldValue) && !this.HoldsValue(item, this.filterColumn, this.myFieldValue))
                    continue;

                // AND by default: with 2 connections and 1 match the item is skipped, while
                // orFilter keeps it because 1 is not 0.
                int matches = 0;
                for (int i = 0; i < this.nbrFilterConnections; i++)
                {
                    if (this.HoldsValue(item, this.filterConnectionColumn[i], this.filterConnectionValues[i]))
                        matches++;
                }

                if (this.nbrFilterConnections > 0 && (this.orFilter ? matches == 0 : matches < this.nbrFilterConnections))
                    continue;

                // title and url
                string title = item.Title;
                if (string.IsNullOrEmpty(title))
                    title = item.Name;

                string url = "";
                // A URL field value is "url, description", split at the first ", ": "/a.aspx,
                // Home" gives url "/a.aspx" and title "Home".
                if (this.myList.Fields.ContainsField(this._URLField) && item[this._URLField] != null)
                {
                    url = item[this._URLField].ToString();
                    int p1 = url.IndexOf(", ");
                    if (p1 >= 0)
                    {
                        title = url.Substring(p1 + 2);
                        url = url.Substring(0, p1);
                    }
                }

                // Later sources win: the title field overrides the URL description, and a locale
                // title overrides both.
                if (this.hasTitleField && item[this._TitleField] != null)
                    title = item[this._TitleField].ToString();

                if (this.userMUI && this.myList.Fields.ContainsField(this.localeTitleField) && item[this.localeTitleField] != null)
                    title = item[this.localeTitleField].ToString();

                // These three cases replace any url that was read from the URL field.
                if (this.usesDetailView)
                {
                    url = this.myWeb.Url + "/" + this.myList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + item.ID + this.referrer;
                }
                else if (this.usesTargetTemplate)
                {
                    url = this.targetTemplate;
                    int p1 = url.IndexOf("{");
                    // Each {column} becomes that column's text, or "" when the column is null.
                    // Example with ID 7: "a{ID}b" gives p1=1, column "ID", url "a7b", and the next
                    // search starts at 2, after the inserted value. The loop ends when no "}"
                    // follows the next "{".
                    while (p1 >= 0 && url.IndexOf("}", p1) > p1)
                    {
                        string column = url.Substring(p1 + 1, url.IndexOf("}", p1) - p1 - 1);
                        string value = item[column] == null ? "" : item[column].ToString();
                        url = url.Substring(0, p1) + value + url.Substring(p1 + column.Length + 2);
                        p1 = url.IndexOf("{", p1 + value.Length);
                    }
                }
                else if (this.isDocumentLibrary)
                {
                    url = this.myWeb.Url + "/" + item.Url;
                }

                // Without a url an item is rendered only when showUnlinkedItems is set; it then
                // gets a plain label instead of an anchor, plus disabledStyle.
                if (string.IsNullOrEmpty(url) && !this.showUnlinkedItems)
                    continue;

                // count is a field that keeps growing across calls, so the showMore limit covers
                // every call. The loop continues rather than breaks, and each later item still
                // passes through the filters.
                if (this.menuLayout == Layouts.List && this.count >= this.showMore)
                    continue;

                // Items that only become dropdown options are counted here as well.
                this.count++;

                if (this.trace)
                {
                    this.dmp += "<li>Item " + item.ID + ": " + HttpUtility.HtmlEncode(title) + " | " + url;
                }

                // target
                bool newWindow = this.openNewWindow;
                if (this.hasNewWindowField)
                {
                    // A per-item checkbox replaces the openNewWindow default; a null value means
                    // same window.
                    newWindow = (item["Open link in new window"] != null && (bool)item["Open link in new window"]);
                }

                string targetName = newWindow ? "_blank" : "";
                // A configured frame name overrides _blank.
                if (!string.IsNullOrEmpty(this.frameTarget))
                    targetName = this.frameTarget;

                // link
                string href = url;
                // The lowercased extension of the item's own Url feeds the Office check and the
                // document icon name.
                string extension = Path.GetExtension(item.Url).ToLower();
                // file: and UNC links go through launchShell. Backslashes are doubled for the
                // JavaScript string, so a UNC path starting with two backslashes is written with
                // four. isDesktopApp records that such a link was rendered.
                if (url.StartsWith("file:") || url.StartsWith("\\\\"))
                {
                    href = "javascript:launchShell('" + url.Replace("\\", "\\\\") + "')";
                    targetName = "";
                    this.isDesktopApp = true;
                }
                else if (this.office365Links && this.isDocumentLibrary && " .doc .docx .xls .xlsx .ppt .pptx ".Contains(" " + extension + " "))
                {
                    href = this.layouts + "/WopiFrame.aspx?sourcedoc=" + HttpUtility.UrlEncode(item.File.ServerRelativeUrl) + "&action=default";
                }

                // The dialog wraps whatever href the earlier steps built, and escapes quotes in
                // the raw title for the script literal.
                if (this.openLinkInDialog)
                {
                    href = "javascript:SP.UI.ModalDialog.showModalDialog({url:'" + href + "',title:'" + title.Replace("'", "\\'").Replace("\"", "&quot;") + "'";
                    if (!string.IsNullOrEmpty(this.popW))
                        href += ",width:" + this.popW;
                    if (!string.IsNullOrEmpty(this.popH))
                        href += ",height:" + this.popH;
                    if (this.refreshCallback)
                        href += ",dialogReturnValueCallback:NavigatorRefreshCallback";
                    href += "})";
                    targetName = "";
                }

                // When the web part sends filter values, a postback carrying "AELink_" plus the
                // raw title replaces the href. Only the no-access message below overrides it.
                if (this.isFilterProviderConnected)
                {
                    href = this.Page.ClientScript.GetPostBackClientHyperlink(this, "AELink_" + title).Replace("\"", "&quot;");
                    targetName = "";
                }

                // Last, so an item outside the audience always shows the message, whatever href
                // was built above.
                if (!visible)
                {
                    href = "javascript:openAEMessageDialog('" + this.noAccessMessage + "','" + this.messageTitle + "')";
                    targetName = "";
                }

                string target = string.IsNullOrEmpty(targetName) ? "" : " target='" + targetName + "'";
                // An item is active when selectedItem names its title or its ID, or when the
                // connected filter value equals its title.
                bool active = (this.selectedItem == title || this.selectedItem == item.ID.ToString() || (this.isFilterProviderConnected && this.myFilterValue == title));

                // Dropdown items become options of linkCombo rather than markup. With a filter
                // connection they are added only on the first request. The value is the title, or
                // the href with "_" appended when the link opens a new window; the continue skips
                // all markup below.
                if (this.menuLayout == Layouts.DropdownBox)
                {
                    if (!this.isFilterProviderConnected || !this.Page.IsPostBack)
                    {
                        ListItem option = new ListItem(title, this.isFilterProviderConnected ? title : href + (newWindow ? "_" : ""));
                        option.Selected = active;
                        this.linkCombo.Items.Add(option);
                    }
                    continue;
                }

                // the title as page text
                title = HttpUtility.HtmlEncode(title);

                // look
                string icon = this.GetIconUrl(item);
                string iconWidth = this.iconSize;
                // IconSize arrives as an attribute string such as " width=32".
                if (this.hasIconSizeField && item["IconSize"] != null)
                    iconWidth = " width=" + item["IconSize"].ToString();

                string iconHtml = "";
                // "fa-" names give a Font Awesome icon. With officeFabricIcons, a bare name with
                // no "/" or "." gives a Fabric icon. Anything else non-empty becomes an img src.
                if (icon.StartsWith("fa-"))
                    iconHtml = "<i class='fa " + icon + "' style='font-size:" + this.faIconSize + "px'></i>";
                else if (this.officeFabricIcons && icon != "" && !icon.Contains("/") && !icon.Contains("."))
                    iconHtml = "<i class='ms-Icon ms-Icon--" + icon + "' style='font-size:" + this.maIconSize + "px'></i>";
                else if (icon != "")
                    iconHtml = "<img class=AEIcon src='" + icon + "' border=0" + iconWidth + ">";

                string color = this.defaultBGcolor;
                if (this.hasColorField && item["Color"] != null)
                    color = item["Color"].ToString();

                string tooltip = "";
                if (this.hasTooltipField && item["Tooltip"] != null)
                    tooltip = HttpUtility.HtmlEncode(item["Tooltip"].ToString());

                string notes = "";
                if (this.myList.Fields.ContainsField(this.notesField) && item[this.notesField] != null)
                    notes = HttpUtility.HtmlEncode(item[this.notesField].ToString());

                string label = title;
                if (!string.IsNullOrEmpty(iconHtml))
                {
                    // Icon_only falls back to the title as tooltip, so the link keeps visible text
                    // on hover. Behind uses the icon url as a background image and does not use
                    // iconHtml.
                    switch (this.iconLayout)
                    {
                        case IconLayouts.Left:
                            label = iconHtml + "&nbsp;" + title;
                            break;
                        case IconLayouts.Right:
                            label = title + "&nbsp;" + iconHtml;
                            break;
                        case IconLayouts.Top:
                            label = iconHtml + "<br>" + title;
                            break;
                        case IconLayouts.Center:
                            label = "<div style='text-align:center'>" + iconHtml + "<br>" + title + "</div>";
                            break;
                        case IconLayouts.Icon_only:
                            label = iconHtml;
                            if (string.IsNullOrEmpty(tooltip))
                                tooltip = title;
                            break;
                        case IconLayouts.Above:
                            label = "<div class=AEIconAbove>" + iconHtml + "</div>" + title;
                            break;
                        case IconLayouts.Behind:
                            label = "<span style=\"display:inline-block;background:url('" + icon + "') no-repeat center;background-size:contain\">" + title + "</span>";
                            break;
                    }
                }

                // The document icon name comes from the extension: ".docx" gives imagePath +
                // "icdocx.png".
                if (this.showDocIcons == "1" && this.isDocumentLibrary)
                    label = "<img class=AEDocIcon src='" + this.imagePath + "ic" + extension.TrimStart('.') + ".png' border=0>&nbsp;" + label;

                string tip = "";
                if (!string.IsNullOrEmpty(tooltip))
                {
                    // The CSS tooltip rules are appended to styles once, on the first item that
                    // needs them, detected by the ".AETooltip" substring.
                    if (this.cssTooltip)
                    {
                        label += "<span class=AETooltip>" + tooltip + "</span>";
                        if (!this.styles.Contains(".AETooltip"))
                            this.styles += " .AELinkUrl {position:relative} .AETooltip {visibility:hidden;position:absolute;left:0;top:100%;z-index:99;background:#333;color:#fff;padding:4px 8px;border-radius:4px;white-space:nowrap} .AELinkUrl:hover .AETooltip {visibility:visible}";
                    }
                    else
                    {
                        tip = " title=\"" + tooltip + "\"";
                    }
                }

                string link = label;
                if (!string.IsNullOrEmpty(url))
                    link = "<a class=AELinkUrl href=\"" + href + "\"" + target + tip + this.linkColor + ">" + label + "</a>";

                if (this.showTip && !string.IsNullOrEmpty(tooltip))
                    link += "<div class=AELinkTip>" + tooltip + "</div>";

                if (!string.IsNullOrEmpty(this.extraColumn) && item[this.extraColumn] != null)
                {
                    string extra = item[this.extraColumn].ToString();
                    // Each "{0}" in extraFormat is replaced with the column text: format "({0})"
                    // and text "5" give "(5)".
                    if (!string.IsNullOrEmpty(this.extraFormat))
                        extra = this.extraFormat.Replace("{0}", extra);

                    if (this.extraPopup)
                        link += " <a class=AELinkExtra href=\"javascript:openAEMessageDialog('" + extra.Replace("'", "\\'").Replace("\"", "&quot;") + "','" + this.messageTitle + "')\">&#9432;</a>";
                    else
                        link += " <span class=AELinkExtra>" + extra + "</span>";
                }

                if (this.editLinks)
                    link += " <a class=AELinkeditbutton href='" + this.editItemURL + "?ID=" + item.ID + this.referrer + "'><span style='visibility:hidden'><i class='fa fa-pencil'></i></span></a>";

                // cell style and class
                string css = "";
                // Declarations are appended in order, so the active color comes after the item
                // color and wins over it.
                if (!string.IsNullOrEmpty(color))
                    css += "background:" + color + ";";
                if (active)
                    css += "background:" + this._ActiveColor + ";";
                if (!visible || string.IsNullOrEmpty(url))
                    css += this.disabledStyle + ";";
                if (this.indentFolders && !inRoot)
                    css += "padding-left:" + this.folderIndent + "px;";
                if (this.menuLayout == Layouts.Fluid)
                    css += "float:left;margin:0 10px 10px 0;";

                // A set cellStyle is used as given and only the closing quote is added, so it must
                // open the style attribute itself: " style='color:red" gives "
                // style='color:red;background:…;'".
                string cs = (string.IsNullOrEmpty(this.cellStyle) ? " style='" : this.cellStyle + ";") + css + "'";
                string curly = this.curlyCorners ? " jqCorner" : "";
                string hilite = this.hiliteClass + curly;

                switch (this.menuLayout)
                {
                    case Layouts.List:
                        this.lit += "<tr class='" + this.hiliteClass + "'><td class=AELinkBullet valign=top style='" + this.bulletStyle + "'>" + this.BulletHtml() + "</td><td class='AELinkItem" + curly + "'" + cs + ">" + link + "</td></tr>";
                        break;
                    case Layouts.Vertical:
                        this.lit += "<tr class='" + this.hiliteClass + "'><td class='AELinkItem" + curly + "'" + cs + ">" + link + "</td></tr>";
                        break;
                    case Layouts.Horizontal:
                    case Layouts.Grid:
                        this.StartGroup(item);
                        this.lit += "<td class='AELinkItem " + hilite + "'" + cs + ">" + link + "</td>";
                        this.cellCount++;
                        // With nbrColumns 3, the row closes after the group's 3rd, 6th and later
                        // cells. With groupVertical, it closes after every cell.
                        if (this.groupVertical || (this.menuLayout == Layouts.Grid && this.cellCount % this.nbrColumns == 0))
                            this.lit += "</tr><tr>";
                        break;
                    case Layouts.DropdownMenu:
                    case Layouts.FlyoutMenu:
                        this.lit += "<li class='" + hilite + "'" + cs + ">" + link + "</li>";
                        break;
                    case Layouts.Accordion:
                    case Layouts.Fluid:
                        this.lit += "<div class='AELink" + this.menuLayout + " " + hilite + "'" + cs + ">" + link + "</div>";
                        break;
                    case Layouts.Tiles:
                    case Layouts.SmallTiles:
                        // SmallTiles use half the size by integer division: tileSize 150 gives 75.
                        int size = (this.menuLayout == Layouts.Tiles) ? this.tileSize : this.tileSize / 2;
                        string image = iconHtml;
                        string imageStyle = "height:" + size + "px;text-align:center;background-color:" + (string.IsNullOrEmpty(color) ? "#0072c6" : color) + ";";
                        // An icon path with "/" becomes the tile's background image and no inline
                        // image is drawn; without a color the tile uses #0072c6.
                        if (icon.Contains("/"))
                        {
                            image = "";
                            imageStyle += "background-image:url('" + icon + "');background-size:" + this.backgroundSize + ";background-position:center;background-repeat:no-repeat;";
                        }
                        if (!string.IsNullOrEmpty(this.overlay))
                            image = "<div style='height:100%;background:" + this.overlay + "'>" + image + "</div>";

                        this.lit += "<div id='AENAtile' class='" + hilite + "' style='float:left;overflow:hidden;margin:0 10px 10px 0;width:" + size + "px;height:" + size + "px'>";
                        this.lit += "<a href=\"" + href + "\"" + target + tip + this.linkColor + ">";
                        this.lit += "<div" + (this.menuLayout == Layouts.Tiles ? " id='AENAtileinner'" : "") + ">";
                        this.lit += "<div class=AELinkImage style=\"" + imageStyle + "\">" + image + "<div class=AELinkTitle>" + title + "</div></div>";
                        this.lit += "<div class=AELinkRight style='height:" + size + "px'>" + title + "<div class=AELinkNotes>" + notes + "</div></div>";
                        this.lit += "</div></a></div>";
                        break;
                    case Layouts.Template:
                        // Placeholders are filled with already-encoded title, notes and tooltip;
                        // an empty target becomes _self.
                        this.lit += this.menuTemplate.Replace("{title}", title).Replace("{url}", href).Replace("{target}", string.IsNullOrEmpty(targetName) ? "_self" : targetName)
                            .Replace("{icon}", icon).Replace("{faicon}", iconHtml).Replace("{color}", color).Replace("{notes}", notes)
                            .Replace("{tooltip}", tooltip).Replace("{id}", item.ID.ToString());
                        break;
                }
            }
        }

        /// <summary>
        /// "none" gives nothing, "fa-" names give a Font Awesome icon, values with "/" give an
        /// image, and anything else is written as literal text.
        /// </summary>
        private string BulletHtml()
        {
            if (this.bullet == "none")
                return "";
            if (this.bullet.StartsWith("fa-"))
                return "<i class='fa " + this.bullet + "'></i>";
            if (this.bullet.Contains("/"))
                return "<img src='" + this.bullet + "' border=0>";
            return this.bullet;
        }

        // Horizontal and Grid: a header where the group by column changes
        private void StartGroup(SPListItem item)
        {
            // Consecutive items with the same text share a group; a value that comes back after
            // another one opens a new group.
            if (string.IsNullOrEmpty(this.groupBy))
                return;

            string value = this.ColumnText(item, this.groupBy);
            if (value == this.groupValue)
                return;

            string header = "";
            int groupsPerRow = this.groupVertical ? this.nbrGroupVerticalColumns : this.nbrGroupByColumns;
            // Every groupsPerRow groups a clearing div starts a new row: with 3, it goes before
            // the 4th and 7th groups (groupCount 3 and 6).
            if (groupsPerRow > 0 && this.groupCount > 0 && this.groupCount % groupsPerRow == 0)
                header = "<div style='clear:both'></div>";

            header += this.groupContainer + "<div class=AELinkGroupHeader style='" + this.menuHeaderCSS + "'>" + value + "</div>";
            // The first header takes the place of the [$groupheader] placeholder already in lit.
            // Each later header closes the current row, table and container, then opens a new
            // table.
            if (this.groupCount == 0)
                this.lit = this.lit.Replace("[$groupheader]", header);
            else
                this.lit += "</tr></table>" + this.groupContainerEndTag + header + "<table class=AELinkContainer" + this.tableStyle + "><tr>";

            this.groupValue = value;
            this.groupCount++;
            // Reset so Grid row breaks count from the start of the new group.
            this.cellCount = 0;
        }

        // the column's text, without the lookup id of "id;#value"
        private string ColumnText(SPListItem item, string column)
        {
            // A column missing from the list or a null value gives "".
            if (!this.myList.Fields.ContainsField(column) || item[column] == null)
                return "";

            string value = item[column].ToString();
            // Only text up to the first ";#" is dropped: "3;#Sales" gives "Sales", but
            // "1;#A;#2;#B" gives "A;#2;#B".
            int p1 = value.IndexOf(";#");
            if (p1 >= 0)
                value = value.Substring(p1 + 2);
            return value;
        }

        // values: one or more values joined by ";#"
        private bool HoldsValue(SPListItem item, string column, string values)
        {
            string value = this.ColumnText(item, column);
            // Both sides are wrapped in ";#" and lowercased, so only a whole value matches,
            // ignoring case. Example: values "Sales;#HR" and text "hr" give ";#sales;#hr;#", which
            // contains ";#hr;#". Empty text never matches.
            return (value != "" && (";#" + values + ";#").ToLower().Contains(";#" + value.ToLower() + ";#"));
        }

        // Filter Values connections: "Filter Value {n}" filters the column n of the "filters" option
        private void GetFilterConnections()
        {
            // Once a connection has been stored, later calls return at once; if none was stored,
            // the next call scans the providers again.
            if (!this.hasFilters || this.nbrFilterConnections > 0)
                return;

            foreach (IFilterValues provider in this.filterProviders)
            {
                if (provider == null || !provider.ParameterName.StartsWith(FilterNamePrefix))
                    continue;

                ReadOnlyCollection<string> values = provider.ParameterValues;
                string joined = (values == null) ? "" : String.Join(";#", values);
                // Braces around the number are trimmed, so a suffix of "{2}" or "2" gives 2, which
                // is 1-based into Filters.
                int n = Int32.Parse(provider.ParameterName.Substring(FilterNamePrefix.Length).Trim('{', '}'));

                if (this.trace)
                {
                    this.dmp += "<li>Filter connection " + provider.ParameterName + "=" + joined;
                }

                // Providers with no values, or with a number outside 1 to Filters.Count, add no
                // condition.
                if (joined == "" || n < 1 || n > this.Filters.Count)
                    continue;

                this.filterConnectionColumn[this.nbrFilterConnections] = (string)this.Filters[n - 1];
                this.filterConnectionValues[this.nbrFilterConnections] = joined;
                this.nbrFilterConnections++;
            }
        }
    }
}
