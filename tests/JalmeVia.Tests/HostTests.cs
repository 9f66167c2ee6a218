/*
 * Exercises the example host around the part. It covers the trial and licence state kept in the
 * stored personalization file, the tool pane, error and trace output, and the HTML encoding of
 * values taken from the URL. It also covers lookups of other webs, the current user's name and the
 * bar for adding links. Tests read or rewrite App_Data files under the Site copy, either directly
 * or through WithPersonalization and AsUser, which put them back afterwards, and then assert on
 * the part's markup or on the whole page.
 */
using System;
using System.IO;
using Xunit;

namespace JalmeVia.Tests
{
    // the example host, the SharePoint stand-in and the trial / licence check
    [Collection("Site")]
    public class HostTests
    {
        private readonly Site site;

        public HostTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void FreshInstallShowsTheListDuringTheTrialAndKeepsTheInstallDate()
        {
            // The part keeps its state in this file; deleting it, which earlier renders may have
            // created, makes this render behave as a first visit.
            string stored = Path.Combine(this.site.Dir, "App_Data/Default.nav.personalization");
            File.Delete(stored);

            string part = this.site.Part("Default.aspx?list=Links&menu=List");

            Assert.Contains("<a class=AELinkUrl href=\"https://travel.contoso.com/\">Travel Booking</a>", part);
            Assert.DoesNotContain("Evaluation", part);
            // Only the date prefix of the stored install date is checked, so the time of day of
            // the first render does not matter.
            Assert.Contains("InstallDate=" + DateTime.Now.ToString("yyyy-MM-dd"), File.ReadAllText(stored));
        }

        [Fact]
        public void TrialExpiresThirtyDaysAfterTheInstallDate()
        {
            // Thirty-one days back is one day past the thirty-day window, so the part shows the
            // expiry message instead of any link URL.
            this.site.WithPersonalization("InstallDate=" + DateTime.Now.AddDays(-31).ToString("o"), () =>
            {
                string part = this.site.Part("Default.aspx?list=Links&menu=List");

                Assert.Contains("30 day Evaluation period has expired!", part);
                Assert.DoesNotContain("contoso.com", part);
            });
        }

        [Fact]
        public void InvalidLicenseKeyShowsNoLinks()
        {
            // The install date is today, so the trial alone would show links; the rejected key is
            // what empties the part.
            this.site.WithPersonalization("InstallDate=" + DateTime.Now.ToString("o") + "\nLicenseKey=AENA-2-100-28200-1-5", () =>
            {
                string part = this.site.Part("Default.aspx?list=Links&menu=List");

                Assert.Contains("Invalid License Key", part);
                Assert.DoesNotContain("contoso.com", part);
            });
        }

        [Fact]
        public void ToolPaneShowsTheEditorWithVersionAndTrialDaysLeft()
        {
            // The tool pane is looked for anywhere on the page; 30 days left holds because the
            // stored install date is today or not yet written.
            string page = this.site.Get("Default.aspx?list=Links&menu=List&toolpane=1");

            Assert.Contains("Version 1.2.26", page);
            Assert.Contains("30 day Evaluation period: 30 days left", page);
        }

        [Fact]
        public void UnknownListAndTraceAreShown()
        {
            // AEtrace=1 adds a trace list that names stages such as CreateChildControls next to
            // the list-not-found message.
            string part = this.site.Part("Default.aspx?list=NoSuchList&AEtrace=1");

            Assert.Contains("Sharepoint List not found:NoSuchList", part);
            Assert.Contains("<li><b>CreateChildControls</b>", part);
        }

        [Fact]
        public void QueryValuesShowAsText()
        {
            // Every value carries markup or quotes; the asserts expect '<' and '>' as &lt; and
            // &gt; and the apostrophe as &#39;. hovercolor tries to close the style block, but it
            // stays encoded inside the CSS rule, and no raw <i> is left anywhere.
            string part = this.site.Part("Default.aspx?list=Links&menu=List&header=" + Uri.EscapeDataString("<i>Links</i>") + "&footer=" + Uri.EscapeDataString("<i>{count}</i>")
                + "&menucss=" + Uri.EscapeDataString("font-family:'Segoe UI'") + "&itemcss=" + Uri.EscapeDataString("font-family:'Arial'") + "&hovercolor=" + Uri.EscapeDataString("red</style><i>"));
            Assert.Contains("class=AELinkHeader>&lt;i&gt;Links&lt;/i&gt;</td>", part);
            // The {count} placeholder in the footer becomes 9, the number of links the default
            // login sees.
            Assert.Contains("&lt;i&gt;9&lt;/i&gt;", part);
            Assert.Contains("style='margin-bottom:5px;font-family:&#39;Segoe UI&#39;'", part);
            Assert.Contains("style='font-family:&#39;Arial&#39;;'><a class=AELinkUrl", part);
            Assert.Contains(".AELinkUrl:hover {color:red&lt;/style&gt;&lt;i&gt; !important}", part);
            Assert.DoesNotContain("<i>", part);

            // Each error message echoes the requested view, list or site name in encoded form.
            Assert.Contains("Sharepoint View not found: &lt;i&gt;", this.site.Part("Default.aspx?list=Links&viewname=" + Uri.EscapeDataString("<i>")));
            Assert.Contains("Sharepoint List not found:&lt;i&gt;", this.site.Part("Default.aspx?list=" + Uri.EscapeDataString("<i>")));
            Assert.Contains("Site not found:&lt;i&gt;", this.site.Part("Default.aspx?list=Links&site=" + Uri.EscapeDataString("<i>")));
        }

        [Fact]
        public void QuoteInThePageUrlStaysInsideScriptsAndLinks()
        {
            this.site.AsUser("CONTOSO\\bob", () =>
            {
                string part = this.site.Part("Default.aspx?list=Links&menu=Vertical&ifr=7&edit=yes&options=editlinks=1&header=Alice's");

                Assert.Contains("location.href = '/Default.aspx?list=Links&menu=Vertical&ifr=7&edit=yes&options=editlinks=1&header=Alice\\u0027s';", part);
                Assert.Contains("getElementById('AEIF_7').height=650;", part);
                Assert.Contains("&header=Alice%27s'>", part);
                Assert.Contains("%26header=Alice%27s');event.stopPropagation();", part);
            });
        }

        [Fact]
        public void OtherWebsListIsFoundByNameAndByUrl()
        {
            // The web holding the list resolves the same whether given as a relative name or as a
            // full URL.
            Assert.Contains(">Payslips</a>", this.site.Part("Default.aspx?list=Links&menu=List&site=hr"));
            Assert.Contains(">Payslips</a>", this.site.Part("Default.aspx?list=Links&menu=List&site=http://intranet/hr"));
        }

        [Fact]
        public void HeaderNamesTheCurrentUserFromTheUserInformationList()
        {
            // {firstname} and {lastname} are filled from the user information list entry of the
            // current login.
            Assert.Contains(">Hello Alice Martin</td>", this.site.Part("Default.aspx?list=Links&menu=List&header=" + Uri.EscapeDataString("Hello {firstname} {lastname}")));
        }

        [Fact]
        public void AddNewLinkBarShowsToTheListsAuthorsOnly()
        {
            // The default login gets no bar; the other login gets a New Link dialog on the list's
            // NewForm.aspx and an Edit list link.
            string query = "Default.aspx?list=Links&menu=List&edit=yes";
            Assert.DoesNotContain("Add new link", this.site.Part(query));

            this.site.AsUser("CONTOSO\\bob", () =>
            {
                string part = this.site.Part(query);
                Assert.Contains("url:'http://intranet/Lists/Links/NewForm.aspx', title:'New Link'", part);
                Assert.Contains(">Edit list</a>", part);
            });
        }
    }
}
