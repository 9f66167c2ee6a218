/*
 * Checks that the navigation part shows or hides list items depending on who is viewing and on the
 * filter values a connected provider part sends it. Each test renders a page through the shared
 * Site and asserts on literal HTML fragments, often after cutting out one part's markup with Part.
 * Per-user tests first render as the default login, then switch the login with AsUser. Connection
 * tests use Connected.aspx, where a part with the ID provider feeds a consumer part. They replay
 * clicks and dropdown changes with PostBack, which carries the hidden state of the page that Get
 * returned.
 */
using System;
using Xunit;

namespace JalmeVia.Tests
{
    // ProcessItems: items trimmed per user, filtered by connected parts, and the Navigator as filter provider
    [Collection("Site")]
    public class AudienceTests
    {
        /// <summary>
        /// The single Site that xUnit injects into every class of the Site collection, so files
        /// changed here must be restored before the test ends.
        /// </summary>
        private readonly Site site;

        public AudienceTests(Site site)
        {
            this.site = site;
        }

        /// <summary>
        /// Each row pairs a login with an item that the default login must not see but that login
        /// must see.
        /// </summary>
        [Theory]
        [InlineData("CONTOSO\\bob", "Board Minutes")]
        [InlineData("CONTOSO\\carol", "Sales Dashboard")]
        [InlineData("CONTOSO\\dave", "Sales Dashboard")]
        [InlineData("CONTOSO\\carol", "Onboarding Checklist")]
        public void GroupColumnShowsAnItemToItsUserSharePointGroupOrDomainGroupOnly(string member, string title)
        {
            string query = "Default.aspx?list=Links&menu=Vertical";
            Assert.DoesNotContain(title, this.site.Part(query));

            // Matching the title between the end of a tag and </a> proves the item renders as link
            // text, not only somewhere else in the markup.
            this.site.AsUser(member, () => Assert.Contains(">" + title + "</a>", this.site.Part(query)));
        }

        [Fact]
        public void RestrictedFolderShowsToItsGroupOnly()
        {
            string query = "Default.aspx?list=Links&menu=DropdownMenu";
            Assert.DoesNotContain("Management", this.site.Part(query));

            // Besides appearing, the restricted folder must render with its own nested submenu
            // list.
            this.site.AsUser("CONTOSO\\bob", () => Assert.Contains(">Management</a><ul id='AEsubmenu2'>", this.site.Part(query)));
        }

        [Fact]
        public void SecurityShowsRestrictedItemsDisabledWithTheNoAccessMessage()
        {
            // The Options value is pipe-separated key=value pairs, escaped as one query value
            // because it holds '|', '=', ':' and spaces.
            string part = this.site.Part("Default.aspx?list=Links&menu=Vertical&options=" + Uri.EscapeDataString("security=1|noaccess=Ask the sales team|disabledstyle=color:gray|messagetitle=Sales"));

            // With security on, a restricted item stays in the list for the default login, but its
            // cell takes the disabled style and its link opens a message dialog titled by
            // messagetitle that shows the noaccess text.
            Assert.Contains("style='color:gray;'><a class=AELinkUrl href=\"javascript:openAEMessageDialog('Ask the sales team','Sales')\" title=\"Pipeline and forecast (Sales only)\">Sales Dashboard</a>", part);
        }

        [Fact]
        public void ShowMyLinksOnlyShowsTheCurrentUsersLinks()
        {
            // Stored personalization is newline-separated Name=Value lines; InstallDate is set to
            // now so the trial check does not hide the list.
            this.site.WithPersonalization("ShowMyLinksOnly=True\nInstallDate=" + DateTime.Now.ToString("o"), () =>
            {
                string part = this.site.Part("Default.aspx?list=Links&menu=Vertical");

                Assert.Contains(">IT Helpdesk</a>", part);
                Assert.Contains(">Product Roadmap</a>", part);
                Assert.DoesNotContain(">Travel Booking</a>", part);
                Assert.DoesNotContain(">Product Catalogue</a>", part);
            });
        }

        [Fact]
        public void FieldConnectionValueFiltersTheFilterColumn()
        {
            // The second argument cuts out the part with the ID consumer instead of nav;
            // field=Favourites sends a fixed value through the connection, and filter=Category
            // names the column it is matched against.
            string part = this.site.Part("Connected.aspx?menu=Vertical&field=Favourites&options=filter=Category", "consumer");

            Assert.Contains(">Travel Booking</a>", part);
            Assert.Contains(">Price List 2025</a>", part);
            Assert.DoesNotContain(">Contoso Website</a>", part);
        }

        [Fact]
        public void ClickOnAProviderLinkFiltersTheConsumerAndMarksTheLinkActive()
        {
            string query = "Connected.aspx?menu=Vertical&options=filters=Category";
            string page = this.site.Get(query);
            // The provider renders each value as a postback link whose argument is AELink_
            // followed by the value; before any click the consumer still lists items outside that
            // value.
            Assert.Contains("href=\"javascript:__doPostBack('provider','AELink_Favourites')\">Favourites</a>", page);
            Assert.Contains(">Contoso Website</a>", page);

            // Posting back with provider as event target and that argument replays the click on
            // the Favourites link.
            page = this.site.PostBack(query, page, "provider", "AELink_Favourites");

            Assert.Contains(">Travel Booking</a>", page);
            Assert.DoesNotContain(">Contoso Website</a>", page);
            // The clicked provider link is marked active with a lime background.
            Assert.Contains("style='background:lime;'><a class=AELinkUrl href=\"javascript:__doPostBack('provider','AELink_Favourites')\">Favourites</a>", page);
        }

        [Fact]
        public void DropdownBoxChoiceOfTheProviderFiltersTheConsumer()
        {
            string query = "Connected.aspx?menu=DropdownBox&options=filters=Category";
            string page = this.site.Get(query);
            Assert.Contains("<option value=\"Favourites\">Favourites</option>", page);

            // provider$ctl00 is the dropdown's unique name inside the provider part; its chosen
            // value goes in as an extra form field, with '$' url-encoded as %24.
            page = this.site.PostBack(query, page, "provider$ctl00", "", "provider%24ctl00=Favourites");

            // Only the markup before the provider's div is searched, because the provider's own
            // dropdown also lists option values.
            string consumer = page.Substring(0, page.IndexOf("<div id=\"provider\""));
            Assert.Contains(">Travel Booking</option>", consumer);
            Assert.DoesNotContain(">Contoso Website</option>", consumer);
        }

        [Fact]
        public void AllFilterConnectionsMustMatchOrAnyWithOrFilter()
        {
            // With the two filter connections Category;Title, the value Favourites must match both
            // columns, so an item in the Favourites category whose title differs drops out.
            string query = "Connected.aspx?menu=Vertical&options=" + Uri.EscapeDataString("filters=Category;Title");
            string page = this.site.PostBack(query, this.site.Get(query), "provider", "AELink_Favourites");
            Assert.DoesNotContain(">Travel Booking</a>", page);

            // Appending the escaped text extends the options value, which already ends the query;
            // with orfilter=1 a match in either column is enough.
            query += Uri.EscapeDataString("|orfilter=1");
            page = this.site.PostBack(query, this.site.Get(query), "provider", "AELink_Favourites");
            Assert.Contains(">Travel Booking</a>", page);
            Assert.DoesNotContain(">Contoso Website</a>", page);
        }
    }
}
