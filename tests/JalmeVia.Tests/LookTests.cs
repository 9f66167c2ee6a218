/*
 * Checks how single items look and behave under the Options string, the list's columns and the
 * URL. It covers icons, bullets, colours, tooltips, notes, tiles, dialogs, shell and document
 * links, corners, indents, edit buttons, template placeholders and grouping. Vertical is a
 * shortcut that renders the nav part in the vertical layout with an escaped Options value, and
 * most tests assert on exact fragments of that output. Tests that need other content or settings
 * run inside WithFile or WithPersonalization so the Site copy is restored for later tests.
 */
using System;
using Xunit;

namespace JalmeVia.Tests
{
    // ProcessItems: the item look and link options of the Options string, the list's columns and the URL
    [Collection("Site")]
    public class LookTests
    {
        private readonly Site site;

        public LookTests(Site site)
        {
            this.site = site;
        }

        /// <summary>
        /// Escaping keeps characters such as '|', '=', ':' and '#' inside the options value; an
        /// unescaped '#' would end the URL at a fragment.
        /// </summary>
        private string Vertical(string options)
        {
            return this.site.Part("Default.aspx?list=Links&menu=Vertical&options=" + Uri.EscapeDataString(options));
        }

        [Fact]
        public void IconsComeFromTheIconColumnTheAttachmentOrTheDefaultIcon()
        {
            // icon=Left puts the icon before the title. The three asserts show three sources: an
            // image from the icon column, an image from the item's attachment, and the fa-link
            // default icon for an item with neither.
            string part = this.site.Part("Default.aspx?list=Links&menu=Vertical&icon=Left&options=icon=fa-link");

            Assert.Contains("<img class=AEIcon src='/_layouts/15/images/JalmeVia/globe.png' border=0>&nbsp;Contoso Website</a>", part);
            Assert.Contains("<img class=AEIcon src='http://intranet/Lists/Links/Attachments/3/helpdesk.png' border=0>&nbsp;IT Helpdesk</a>", part);
            Assert.Contains("<i class='fa fa-link' style='font-size:13px'></i>&nbsp;Travel Booking</a>", part);

            // Icon_only drops the title text, which moves to the link's title attribute.
            // officefabricicons=1 turns the default icon into an ms-Icon class, and iconsize=40
            // gives images width=40.
            part = this.site.Part("Default.aspx?list=Links&menu=Vertical&icon=Icon_only&options=officefabricicons=1|icon=Airplane|iconsize=40");
            Assert.Contains("title=\"Travel Booking\"><i class='ms-Icon ms-Icon--Airplane' style='font-size:17px'></i></a>", part);
            Assert.Contains("<img class=AEIcon src='/_layouts/15/images/JalmeVia/globe.png' border=0 width=40></a>", part);

            // With no icon option no icon markup is written at all.
            Assert.DoesNotContain("AEIcon", this.Vertical(""));
        }

        [Fact]
        public void ListBulletTakesAFontAwesomeIconAndItsStyle()
        {
            // A Font Awesome bullet replaces the &bull; character, and bulletstyle goes into the
            // bullet cell's style.
            string part = this.site.Part("Default.aspx?list=Links&menu=List&options=" + Uri.EscapeDataString("bullet=fa-chevron-right|bulletstyle=color:red"));

            Assert.Contains("<td class=AELinkBullet valign=top style='color:red'><i class='fa fa-chevron-right'></i></td>", part);
            Assert.DoesNotContain("&bull;", part);
        }

        [Fact]
        public void ColorColumnCanBeTurnedOffForTheDefaultBackground()
        {
            Assert.Contains("style='background:#107c10;'><a class=AELinkUrl href=\"https://travel.contoso.com/\"", this.Vertical(""));

            // colorfield=0 ignores the colour column, so every item falls back to the bgcolor
            // value and #107c10 disappears.
            string part = this.Vertical("colorfield=0|bgcolor=#eee");
            Assert.Contains("style='background:#eee;'><a class=AELinkUrl href=\"https://travel.contoso.com/\"", part);
            Assert.DoesNotContain("#107c10", part);
        }

        [Fact]
        public void TooltipColumnShowsAsTitleCssTooltipOrTipLine()
        {
            // By default the tooltip column becomes the title attribute; tooltip=1 moves it into a
            // span that CSS hides until hover, and showtip=1 writes it as a line under the link.
            Assert.Contains("href=\"https://www.contoso.com/\" target='_blank' title=\"Our public website\">Contoso Website</a>", this.Vertical(""));

            string part = this.Vertical("tooltip=1");
            Assert.Contains(">Contoso Website<span class=AETooltip>Our public website</span></a>", part);
            Assert.Contains(".AETooltip {visibility:hidden", part);

            Assert.Contains("Contoso Website</a><div class=AELinkTip>Our public website</div>", this.Vertical("showtip=1"));
        }

        [Fact]
        public void NotesAndExtraColumnShowInTilesAndPopups()
        {
            // body=Tooltip makes the tooltip column the notes block of each tile.
            string tiles = this.site.Part("Default.aspx?list=Links&menu=Tiles&options=body=Tooltip");
            Assert.Contains(">Contoso Website<div class=AELinkNotes>Our public website</div>", tiles);

            // extracolumn adds the Category value after the link, wrapped by extraformat at {0};
            // by default it opens a message dialog, and extrapopup=0 writes it as a plain span.
            Assert.Contains("Contoso Website</a> <a class=AELinkExtra href=\"javascript:openAEMessageDialog('[Company]','Links')\">", this.Vertical("extracolumn=Category|extraformat=[{0}]|messagetitle=Links"));
            Assert.Contains("Contoso Website</a> <span class=AELinkExtra>Company</span>", this.Vertical("extracolumn=Category|extrapopup=0"));
        }

        [Fact]
        public void ItemTextShowsAsTextAndTemplateValuesAreNotReadAgain()
        {
            // Rewrites item text to hold quotes, angle brackets (XML-encoded in the file, so the
            // values hold literal '<' and '>') and braces. The asserts expect each output to
            // encode them exactly once and the {24/7} inside the notes to stay as text, not be
            // read as a placeholder.
            this.site.WithFile("App_Data/Content.xml", text => text.Replace(", IT Helpdesk<", ", IT \"Help\" &lt;Desk&gt;<").Replace("Open a ticket", "&lt;b&gt;Ticket")
                .Replace("Monday to Friday", "&lt;ext. 2&gt; {24/7}").Replace(", Sales<", ", Sales \"EMEA\"<"), () =>
            {
                string tiles = this.site.Part("Default.aspx?list=Links&menu=Tiles");
                Assert.Contains("<div class=AELinkTitle>IT &quot;Help&quot; &lt;Desk&gt;</div>", tiles);
                Assert.Contains("<div class=AELinkNotes>Phone 4400, &lt;ext. 2&gt; {24/7} 7:30 to 18:00.</div>", tiles);

                Assert.Contains("<div class=AELinkTip>&lt;b&gt;Ticket or follow one up</div>", this.Vertical("showtip=1"));
                // Inside the dialog call the title's quotes become &quot; while its angle brackets
                // stay as they are; the title attribute and link text are fully encoded.
                Assert.Contains(",title:'IT &quot;Help&quot; <Desk>'})\" title=\"&lt;b&gt;Ticket or follow one up\">IT &quot;Help&quot; &lt;Desk&gt;</a>", this.Vertical("popup=1"));
                // targettemplate builds the href from the Notes column.
                Assert.Contains("href=\"tel:Phone 4400, <ext. 2> {24/7} 7:30 to 18:00.\"", this.Vertical("targettemplate=tel:{Notes}"));
                // The provider's postback argument and link text carry the quotes as &quot;.
                Assert.Contains("AELink_Sales &quot;EMEA&quot;')\">Sales &quot;EMEA&quot;</a>", this.site.Get("Connected.aspx?menu=Vertical&options=filters=Category"));
            });
        }

        [Fact]
        public void TileSizeBackgroundOverlayAndCorners()
        {
            // tilesize=200 sets the tile's width and height and the hover slide of -200px; bgsize,
            // overlay and corners become background-size, an overlay div and a border radius of
            // 8px.
            string part = this.site.Part("Default.aspx?list=Links&menu=Tiles&options=" + Uri.EscapeDataString("tilesize=200|bgsize=contain|overlay=rgba(0,0,0,0.3)|corners=8"));

            Assert.Contains("width:200px;height:200px'><a href=\"https://www.contoso.com/\"", part);
            Assert.Contains("background-image:url('/_layouts/15/images/JalmeVia/globe.png');background-size:contain;", part);
            Assert.Contains("<div style='height:100%;background:rgba(0,0,0,0.3)'></div><div class=AELinkTitle>Contoso Website</div>", part);
            Assert.Contains("#AENAtile a:hover #AENAtileinner {transform:translate(0,-200px)", part);
            Assert.Contains(".AELinkImage {border-top-left-radius:8px", part);
        }

        [Fact]
        public void LinksOpenInDialogsShellsAndOfficeWebApps()
        {
            // popup=1 opens links in a SharePoint modal dialog with popupwidth as width, and
            // refresh=1 adds NavigatorRefreshCallback as the return callback.
            string part = this.Vertical("popup=1|popupwidth=600|refresh=1");
            Assert.Contains("href=\"javascript:SP.UI.ModalDialog.showModalDialog({url:'https://travel.contoso.com/',title:'Travel Booking',width:600,dialogReturnValueCallback:NavigatorRefreshCallback})\"", part);

            part = this.Vertical("");
            // A UNC path goes through launchShell: its two leading backslashes are doubled for the
            // JavaScript string, so the output holds four, written as eight in this C# literal.
            Assert.Contains("href=\"javascript:launchShell('\\\\\\\\fileserver\\\\team')\">Team Share</a>", part);
            Assert.Contains("function launchShell(link)", part);

            // URLField=Title points the part at the document library's title for link text.
            // officewebapps=1 sends the xlsx through WopiFrame.aspx with an encoded sourcedoc,
            // while the pdf keeps a direct link. showdocicons=1 adds a type icon chosen by
            // extension.
            this.site.WithPersonalization("URLField=Title\nInstallDate=" + DateTime.Now.ToString("o"), () =>
            {
                string library = this.site.Part("Default.aspx?list=Shared%20Documents&menu=Vertical&options=officewebapps=1|showdocicons=1");
                Assert.Contains("href=\"/_layouts/15/WopiFrame.aspx?sourcedoc=%2fShared+Documents%2fBudget+2025.xlsx&action=default\"><img class=AEDocIcon src='/_layouts/15/images/icxlsx.png' border=0>&nbsp;Budget 2025</a>", library);
                Assert.Contains("href=\"http://intranet/Shared Documents/Employee Handbook.pdf\"><img class=AEDocIcon src='/_layouts/15/images/icpdf.png' border=0>&nbsp;Employee Handbook</a>", library);
            });
        }

        [Fact]
        public void CurlyCornersIndentedFoldersAndEditButtons()
        {
            // curly=1 adds the jqCorner class and a jQuery corner call. indentfolders with
            // indent=20 pads items inside folders by 20px. editlinks=1 adds an edit button to
            // EditForm.aspx with the item ID and a Source back to the page.
            string part = this.site.Part("Default.aspx?list=Links&menu=Vertical&curly=1&options=indentfolders=1|indent=20|editlinks=1");

            Assert.Contains("<td class='AELinkItem jqCorner' style='padding-left:20px;'><a class=AELinkUrl href=\"http://intranet/products/Pages/Catalogue.aspx\">", part);
            // The root-level travel item gets no indent and keeps its colour background.
            Assert.Contains("<td class='AELinkItem jqCorner' style='background:#107c10;'><a class=AELinkUrl href=\"https://travel.contoso.com/\">", part);
            Assert.Contains("<a class=AELinkeditbutton href='http://intranet/Lists/Links/EditForm.aspx?ID=5&Source=/Default.aspx?list=Links", part);
            Assert.Contains("$('.jqCorner').corner('10px tr bl')", part);
        }

        [Fact]
        public void TemplatePlaceholdersTakeTheItemsValues()
        {
            // Each placeholder is filled per item; a missing value leaves nothing between the
            // colons, as for the second item's colour, tooltip and notes. {icon} gives the raw
            // icon value and {faicon} the rendered icon markup.
            string part = this.site.Part("Default.aspx?list=Links&menu=Template&options=template=" + Uri.EscapeDataString("[{id}:{title}:{url}:{target}:{icon}:{faicon}:{color}:{tooltip}:{notes}]"));

            Assert.Contains("[1:Contoso Website:https://www.contoso.com/:_blank:/_layouts/15/images/JalmeVia/globe.png:<img class=AEIcon src='/_layouts/15/images/JalmeVia/globe.png' border=0>:#0078d4:Our public website:]", part);
            Assert.Contains("[2:Outlook on the Web:https://mail.contoso.com/owa/:_blank:fa-envelope:<i class='fa fa-envelope' style='font-size:13px'></i>:::]", part);
            Assert.Contains("[3:IT Helpdesk:http://helpdesk.contoso.local/:_self:", part);
            Assert.Contains(":Phone 4400, Monday to Friday 7:30 to 18:00.]", part);
        }

        [Fact]
        public void GroupByStartsAGroupWhereTheColumnChanges()
        {
            // The CAML order keeps equal Category values adjacent so each group starts once. '~'
            // in groupcontainer marks where a group's header and table go, giving exactly two
            // headers and no leftover [$groupheader] placeholder.
            string part = this.site.Part("Default.aspx?list=Links&menu=Horizontal&options=" + Uri.EscapeDataString("groupby=Category|groupcontainer=<div class=grp>~</div>|caml=<OrderBy><FieldRef Name='Category'/></OrderBy>"));

            Assert.Contains("<div class=grp><div class=AELinkGroupHeader style=''>Company</div><table class=AELinkContainer><tr><td", part);
            Assert.Contains("Team Share</a></td></tr></table></div><div class=grp><div class=AELinkGroupHeader style=''>Favourites</div><table class=AELinkContainer><tr><td", part);
            Assert.Equal(2, Site.Count(part, "AELinkGroupHeader"));
            Assert.DoesNotContain("[$groupheader]", part);

            // With groupvertical=1 a grid group's items stack one per row, and each later group
            // starts after a clearing div inside its own left-floating div.
            part = this.site.Part("Default.aspx?list=Links&menu=Grid&options=" + Uri.EscapeDataString("groupby=Category|groupvertical=1|caml=<OrderBy><FieldRef Name='Category'/></OrderBy>"));
            Assert.Contains("Contoso Website</a></td></tr><tr><td", part);
            Assert.Contains("</table></div><div style='clear:both'></div><div style='float:left'><div class=AELinkGroupHeader style=''>Favourites</div>", part);
        }
    }
}
