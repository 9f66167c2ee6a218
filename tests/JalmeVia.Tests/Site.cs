/*
 * Builds a throwaway copy of the example site and drives it in-process for the tests. The
 * constructor finds the solution root, copies the example folder into a fresh temporary directory
 * and creates the host over it. Get, PostBack and Part then send requests through that host and
 * cut markup out of the answers. AsUser and WithPersonalization both go through WithFile, which
 * rewrites one file in the copy for the length of an action and restores it afterwards.
 * SiteCollection makes every class in the Site collection share one instance, so each test must
 * leave the files as it found them.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace JalmeVia.Tests
{
    // A copy of the example site (built by example/Example.csproj) served in-process by its host.
    public class Site : IDisposable
    {
        public readonly string Dir;
        private readonly Example.Host host;

        public Site()
        {
            // Walks up from the test assembly's folder until a folder holds JalmeVia.slnx; the
            // example site sits in its example subfolder.
            string root = Path.GetDirectoryName(typeof(Site).Assembly.Location);
            while (!File.Exists(Path.Combine(root, "JalmeVia.slnx")))
            {
                root = Path.GetDirectoryName(root);
            }
            string example = Path.Combine(root, "example");
            // A new GUID per instance gives each run its own copy, so runs never share files.
            this.Dir = Path.Combine(Path.GetTempPath(), "JalmeViaSite" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(example, "*", SearchOption.AllDirectories))
            {
                // Adding one to the length also strips the separator after the example folder.
                string relative = file.Substring(example.Length + 1);
                // Build output and stored personalization are not copied, so the copy starts with
                // no stored install date or settings.
                if (relative.StartsWith("obj") || relative.EndsWith(".personalization"))
                {
                    continue;
                }
                string target = Path.Combine(this.Dir, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            this.host = Example.Host.Create(this.Dir);
        }

        public string Get(string pageAndQuery)
        {
            // A null form tells the host to process the page with no posted fields.
            return this.host.Process(pageAndQuery, null);
        }

        // posts the hidden fields of a page back, with the event target and argument and more urlencoded fields
        public string PostBack(string pageAndQuery, string page, string eventTarget, string eventArgument, string fields = "")
        {
            // fields comes first without a leading '&'. For example, fields
            // provider%24ctl00=Favourites and target provider$ctl00 give
            // provider%24ctl00=Favourites&__EVENTTARGET=provider%24ctl00&__EVENTARGUMENT=.
            string form = fields + "&__EVENTTARGET=" + HttpUtility.UrlEncode(eventTarget) + "&__EVENTARGUMENT=" + HttpUtility.UrlEncode(eventArgument);
            // Takes every hidden __VIEWSTATE* field and __EVENTVALIDATION from the page, relying
            // on the name, id, value attribute order; each value is HTML-decoded from the markup
            // and then url-encoded for the form.
            foreach (Match m in Regex.Matches(page, "<input type=\"hidden\" name=\"(__VIEWSTATE[^\"]*|__EVENTVALIDATION)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
            {
                form += "&" + m.Groups[1].Value + "=" + HttpUtility.UrlEncode(HttpUtility.HtmlDecode(m.Groups[2].Value));
            }
            return this.host.Process(pageAndQuery, form);
        }

        // the markup of the web part with that ID, without the page and the other parts around it
        public string Part(string pageAndQuery, string id = "nav")
        {
            string page = this.Get(pageAndQuery);
            int start = page.IndexOf("<div id=\"" + id + "\"");
            // A missing part fails the test with the whole page as message.
            Assert.True(start >= 0, page);
            // Skips this part's own AENavigator class and finds the next one, which belongs to the
            // following part; the cut ends at the last '<div' before it, so that part's opening
            // div is left out. With no following part the rest of the page is returned.
            int next = page.IndexOf(" class=\"AENavigator", page.IndexOf(" class=\"AENavigator", start) + 1);
            return (next < 0) ? page.Substring(start) : page.Substring(start, page.LastIndexOf("<div", next) - start);
        }

        public static int Count(string text, string part)
        {
            // Escaping makes the text match literally; the count is of non-overlapping
            // occurrences.
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        // runs the action with the content's current user switched to login
        public void AsUser(string login, Action action)
        {
            // Relies on the content file naming the default login in exactly this attribute form;
            // otherwise the text stays unchanged and the action runs as the default login.
            this.WithFile("App_Data/Content.xml", text => text.Replace("current=\"CONTOSO\\alice\"", "current=\"" + login + "\""), action);
        }

        // runs the action with the part's stored personalization set to lines
        public void WithPersonalization(string lines, Action action)
        {
            // The new text replaces the file whole, ignoring what it held before.
            this.WithFile("App_Data/Default.nav.personalization", text => lines, action);
        }

        /// <summary>
        /// change receives null when the file does not exist. The finally block restores the old
        /// text, or deletes a file that was created, even when an assertion in the action throws.
        /// </summary>
        public void WithFile(string name, Func<string, string> change, Action action)
        {
            string path = Path.Combine(this.Dir, name);
            string old = File.Exists(path) ? File.ReadAllText(path) : null;
            File.WriteAllText(path, change(old));
            try
            {
                action();
            }
            finally
            {
                if (old == null)
                {
                    File.Delete(path);
                }
                else
                {
                    File.WriteAllText(path, old);
                }
            }
        }

        public void Dispose()
        {
            try
            {
                // Deletes the copy recursively; an IOException leaves the folder behind instead of
                // failing the run.
                Directory.Delete(this.Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// xUnit creates one Site for all classes marked with this collection name and runs their tests
    /// one after another, so the file changes made through WithFile never overlap.
    /// </summary>
    [CollectionDefinition("Site")]
    public class SiteCollection : ICollectionFixture<Site>
    {
    }
}
