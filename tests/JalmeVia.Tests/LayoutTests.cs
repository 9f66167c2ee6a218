/*
 * Checks the markup of each menu layout and how items are grouped, paged, emptied, marked active
 * and targeted. Most tests cut out the nav part with Part and find items by their URLs. IndexOf
 * positions prove order, and Site.Count proves a link appears exactly once. The layout theory
 * matches one regular expression per layout against the travel link's markup. It also checks that
 * two titles never render for the default login.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace JalmeVia.Tests
{
    // ProcessItems: each layout, the hierarchies and the rules of what is rendered
    [Collection("Site")]
    public class LayoutTests
    {
        /// <summary>
        /// Travel is a root-level item, Catalogue an item inside the Products folder; several tests
        /// count or order these two URLs.
        /// </summary>
        private const string Travel = "https://travel.contoso.com/";
        private const string Catalogue = "http://intranet/products/Pages/Catalogue.aspx";
        private readonly Site site;

        public LayoutTests(Site site)
        {
            this.site = site;
        }

        /// <summary>
        /// The menu value may carry more query text, as the Template row adds its template option;
        /// 'aehilite\w+' accepts any class name suffix.
        /// </summary>
        [Theory]
        [InlineData("List", "<tr class='aehilite\\w+'><td class=AELinkBullet valign=top style=''>&bull;</td><td class='AELinkItem' style='background:#107c10;'><a class=AELinkUrl href=\"https://travel.contoso.com/\">Travel Booking</a></td></tr>")]
        [InlineData("Vertical", "<tr class='aehilite\\w+'><td class='AELinkItem' style='background:#107c10;'><a class=AELinkUrl href=\"https://travel.contoso.com/\">Travel Booking</a></td></tr>")]
        [InlineData("Horizontal", "<td class='AELinkItem aehilite\\w+' style='background:#107c10;'><a class=AELinkUrl href=\"https://travel.contoso.com/\">Travel Booking</a></td><td")]
        [InlineData("Grid", "<td class='AELinkItem aehilite\\w+' style='background:#107c10;'><a class=AELinkUrl href=\"https://travel.contoso.com/\">Travel Booking</a></td></tr><tr><td")]
        [InlineData("DropdownBox", "<option value=\"https://travel.contoso.com/\">Travel Booking</option>")]
        [InlineData("DropdownMenu", "<ul id='AEDropdown'>.*<li class='aehilite\\w+' style='background:#107c10;'><a class=AELinkUrl href=\"https://travel.contoso.com/\">Travel Booking</a></li>")]
        [InlineData("FlyoutMenu", "<ul id='AEFlyout'>.*<li class='aehilite\\w+' style='background:#107c10;'><a class=AELinkUrl href=\"https://travel.contoso.com/\">Travel Booking</a></li>")]
        [InlineData("Fluid", "<div class='AELinkFluid aehilite\\w+' style='background:#107c10;float:left;margin:0 10px 10px 0;'><a class=AELinkUrl href=\"https://travel.contoso.com/\">Travel Booking</a></div>")]
        [InlineData("Accordion", "<div class='AELinkAccordion aehilite\\w+' style='background:#107c10;'><a class=AELinkUrl href=\"https://travel.contoso.com/\">Travel Booking</a></div>")]
        [InlineData("Tiles", "<div id='AENAtile' class='aehilite\\w+' style='float:left;overflow:hidden;margin:0 10px 10px 0;width:150px;height:150px'><a href=\"https://travel.contoso.com/\"><div id='AENAtileinner'><div class=AELinkImage style=\"height:150px;text-align:center;background-color:#107c10;\"><div class=AELinkTitle>Travel Booking</div></div><div class=AELinkRight style='height:150px'>Travel Booking")]
        [InlineData("SmallTiles", "<div id='AENAtile' class='aehilite\\w+' style='float:left;overflow:hidden;margin:0 10px 10px 0;width:75px;height:75px'><a href=\"https://travel.contoso.com/\"><div><div class=AELinkImage")]
        [InlineData("Template&options=template=<p>{title}:{url}</p>", "<p>Travel Booking:https://travel.contoso.com/</p>")]
        public void EachLayoutRendersEachVisibleLinkOnce(string menu, string travelMarkup)
        {
            string part = this.site.Part("Default.aspx?list=Links&columns=5&menu=" + menu);

            // Singleline lets '.*' span the line breaks between a dropdown's opening list tag and
            // the item.
            Assert.Matches(new Regex(travelMarkup, RegexOptions.Singleline), part);
            // One occurrence of each URL proves the folder item is not repeated at root level and
            // the root item is not rendered twice.
            Assert.Equal(1, Site.Count(part, Travel));
            Assert.Equal(1, Site.Count(part, Catalogue));
            Assert.DoesNotContain("Board Minutes", part);
            Assert.DoesNotContain("Canteen Menu", part);
        }

        [Fact]
        public void TemplateLayoutWithoutTemplateAsksForIt()
        {
            // The Template layout with no template option renders a prompt instead of items.
            Assert.Contains("Please define the menu template!", this.site.Part("Default.aspx?list=Links&menu=Template"));
        }

        [Fact]
        public void FoldersHierarchyShowsFolderItemsUnderTheirFolderAndRootItemsOnce()
        {
            string part = this.site.Part("Default.aspx?list=Links&menu=Vertical");

            // The Products folder row must come before the catalogue link, which comes before the
            // travel link, so folder items render under their folder ahead of the later root item.
            int folder = part.IndexOf("class=AELinkFolder>Products</td>");
            Assert.True(folder >= 0, part);
            Assert.True(folder < part.IndexOf(Catalogue) && part.IndexOf(Catalogue) < part.IndexOf(Travel), part);
            Assert.Equal(1, Site.Count(part, Catalogue));
            Assert.Equal(1, Site.Count(part, Travel));
            Assert.DoesNotContain("Management", part);
        }

        [Fact]
        public void ViewsHierarchyGroupsEachVisibleViewsItems()
        {
            // hierarchy=Views groups items under each list view; the Summary View gets no group.
            string part = this.site.Part("Default.aspx?list=Links&menu=DropdownMenu&hierarchy=Views");

            int all = part.IndexOf("<a href='#'>All Links</a><ul>");
            int favourites = part.IndexOf("<a href='#'>Favourites</a><ul>");
            Assert.True(all >= 0 && favourites > all, part);
            Assert.DoesNotContain("Summary View", part);
            // The slice runs from the Favourites heading to the first closing </ul>, so only that
            // view's submenu is searched.
            string favouriteLinks = part.Substring(favourites, part.IndexOf("</ul>", favourites) - favourites);
            Assert.Contains(Travel, favouriteLinks);
            Assert.DoesNotContain("https://www.contoso.com/", favouriteLinks);
        }

        [Fact]
        public void ColumnHierarchyGroupsTheItemsUnderEachValueOnce()
        {
            // With hierarchycolumn=Category each distinct value gets exactly one heading row, and
            // items render between their heading and the next.
            string part = this.site.Part("Default.aspx?list=Links&menu=List&hierarchy=Column&options=hierarchycolumn=Category");

            Assert.Equal(1, Site.Count(part, "colspan=2>Company</td>"));
            Assert.Equal(1, Site.Count(part, "colspan=2>Favourites</td>"));
            int company = part.IndexOf("colspan=2>Company</td>");
            int favourites = part.IndexOf("colspan=2>Favourites</td>");
            // InRange places the website link after the Company heading and before the Favourites
            // heading, that is, inside the Company group.
            Assert.InRange(part.IndexOf("https://www.contoso.com/"), company, favourites);
            Assert.True(part.IndexOf(Travel) > favourites, part);
        }

        [Fact]
        public void MoreShowsThatManyLinksAndItsPostbackShowsAll()
        {
            // more=2 shows only two links; the footer's {count} counts the links shown, so it
            // reads 2 links.
            string query = "Default.aspx?list=Links&menu=List&options=more=2&footer=" + Uri.EscapeDataString("{count} links");
            string page = this.site.Get(query);

            Assert.Equal(2, Site.Count(page, "<a class=AELinkUrl"));
            Assert.Contains("2 links", page);
            Assert.Contains(">more..</a>", page);

            // nav$AENAMoreButton is the unique name of the more button inside the part with the ID
            // nav; its postback shows all 9 links and drops the more link.
            string all = this.site.PostBack(query, page, "nav$AENAMoreButton", "");
            Assert.Equal(9, Site.Count(all, "<a class=AELinkUrl"));
            Assert.Contains("9 links", all);
            Assert.DoesNotContain(">more..</a>", all);
        }

        [Fact]
        public void EmptyResultShowsTheFooterEmptyTextAndHideTwoHidesThePart()
        {
            // A CAML condition on a Category value that no item has, escaped so it travels as one
            // query value.
            string caml = Uri.EscapeDataString("<Eq><FieldRef Name='Category'/><Value Type='Text'>None</Value></Eq>");

            // The footer text before the slash is the footer itself; the empty= setting after it
            // supplies the text shown when no items match.
            Assert.Contains("No links yet", this.site.Part("Default.aspx?list=Links&menu=Grid&footer=" + Uri.EscapeDataString("{count}/empty=No links yet") + "&options=caml=" + caml));
            // hide=2 drops the whole container when the result is empty; the next line shows that
            // the same option keeps it when items exist.
            Assert.DoesNotContain("AELinkContainer", this.site.Part("Default.aspx?list=Links&menu=Grid&options=hide=2|caml=" + caml));
            Assert.Contains("AELinkContainer", this.site.Part("Default.aspx?list=Links&menu=Grid&options=hide=2"));
        }

        [Fact]
        public void ActiveItemFromMenuIdGetsTheActiveColor()
        {
            // activeitem=menuid compares the menuid query value with item titles; the match gets
            // lime after its colour column background, and a count of one proves no other item
            // does.
            string part = this.site.Part("Default.aspx?list=Links&menu=Vertical&options=activeitem=menuid&menuid=" + Uri.EscapeDataString("Travel Booking"));

            Assert.Contains("style='background:#107c10;background:lime;'><a class=AELinkUrl href=\"" + Travel + "\"", part);
            Assert.Equal(1, Site.Count(part, "background:lime"));
        }

        [Fact]
        public void TargetsFollowTheNewWindowColumnAndTheFooterFrame()
        {
            string part = this.site.Part("Default.aspx?list=Links&menu=Vertical");
            // The website item opens in a new window from its list column, while the travel item
            // gets no target.
            Assert.Contains("href=\"https://www.contoso.com/\" target='_blank'", part);
            Assert.Contains("href=\"" + Travel + "\">", part);

            // A /target=main setting in the footer gives every link the target main.
            part = this.site.Part("Default.aspx?list=Links&menu=Vertical&footer=" + Uri.EscapeDataString("/target=main"));
            Assert.Contains("href=\"" + Travel + "\" target='main'", part);
        }

        [Fact]
        public void ViewNameShowsThatViewsItemsInItsOrder()
        {
            // The Favourites view yields 3 links in the view's own order, with the helpdesk link
            // before the mail link.
            string part = this.site.Part("Default.aspx?list=Links&menu=Grid&viewname=Favourites");

            Assert.Equal(3, Site.Count(part, "<a class=AELinkUrl"));
            Assert.True(part.IndexOf(">IT Helpdesk</a>") < part.IndexOf(">Outlook on the Web</a>"), part);
            Assert.DoesNotContain(">Contoso Website</a>", part);
        }
    }
}
