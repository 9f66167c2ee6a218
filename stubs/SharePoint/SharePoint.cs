// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll), written for this project.
// Only the members JalmeVia calls, on the XML content that web.config names in appSettings
// "SharePointContent" (format: see example/App_Data/Content.xml), read again for each HTTP request.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0, ViewListItems = 0x1, AddListItems = 0x2, EditListItems = 0x4, DeleteListItems = 0x8,
        OpenItems = 0x20, ViewVersions = 0x40, ViewFormPages = 0x1000, Open = 0x10000, ViewPages = 0x20000
    }

    public enum SPFieldType
    {
        Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7,
        Boolean = 8, Number = 9, Currency = 10, URL = 11, Computed = 12, File = 18, Attachments = 19, User = 20
    }

    public enum SPViewScope { Default = 0, Recursive = 1, RecursiveAll = 2, FilesOnly = 3 }

    public enum PAGETYPE { PAGE_DISPLAYFORM = 4, PAGE_EDITFORM = 6, PAGE_NEWFORM = 8 }

    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101, Links = 103, UserInformation = 112 }

    internal sealed class Content
    {
        private const string Key = "Microsoft.SharePoint.StandIn.Content";
        internal readonly XElement Root;

        private Content(XElement root) => Root = root;

        internal static Content Get()
        {
            HttpContext http = HttpContext.Current;
            if (http != null && http.Items[Key] != null)
            {
                return (Content)http.Items[Key];
            }
            Content content = new Content(XDocument.Load(FilePath()).Root);
            if (http != null)
            {
                http.Items[Key] = content;
                // As Windows authentication does in front of SharePoint: the request runs as the current user.
                string login = content.Root.Element("Users").Attr("current");
                if (login != "" && (http.User == null || !http.User.Identity.IsAuthenticated))
                {
                    http.User = new GenericPrincipal(new GenericIdentity(login, "NTLM"), new string[0]);
                }
            }
            return content;
        }

        private static string FilePath()
        {
            string path = ConfigurationManager.AppSettings["SharePointContent"] ?? "~/App_Data/Content.xml";
            if (path.StartsWith("~") && HostingEnvironment.IsHosted)
            {
                return HostingEnvironment.MapPath(path);
            }
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.StartsWith("~") ? path.TrimStart('~', '/') : path);
        }

        internal string CurrentLogin
        {
            get
            {
                HttpContext http = HttpContext.Current;
                bool known = http != null && http.User != null && http.User.Identity.IsAuthenticated;
                return known ? http.User.Identity.Name : Root.Element("Users").Attr("current");
            }
        }

        // <User> and <DomainGroup> elements.
        internal IEnumerable<XElement> Principals => Root.Elements("Users").Elements().Where(e => e.Name != "Group");

        internal IEnumerable<XElement> Groups => Root.Elements("Groups").Elements("Group");

        internal XElement Principal(int id) => Principals.FirstOrDefault(p => p.Attr("id") == id.ToString());

        internal XElement Principal(string login) => Principals.FirstOrDefault(p => Same(p.Attr("login"), login));

        internal XElement Group(int id) => Groups.FirstOrDefault(g => g.Attr("id") == id.ToString());

        // Is login the principal (a login or a group's login or name), or in it through nested groups?
        internal bool IsIn(string login, string principal, int depth = 0)
        {
            if (login == "" || depth > 10)
            {
                return false;
            }
            XElement group = Principals.FirstOrDefault(p => p.Name == "DomainGroup" && Same(p.Attr("login"), principal))
                ?? Groups.FirstOrDefault(g => Same(g.Attr("name"), principal));
            return Same(login, principal) || (group != null && IsInGroup(login, group, depth + 1));
        }

        internal bool IsInGroup(string login, XElement group, int depth = 0)
            => group.Elements("Member").Any(m => IsIn(login, m.Attr("login"), depth));

        internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        internal static string Join(string serverRelative, string webRelative)
        {
            return webRelative == "" ? serverRelative : serverRelative.TrimEnd('/') + "/" + webRelative;
        }
    }

    internal static class XmlExtensions
    {
        internal static string Attr(this XElement e, string name, string fallback = "")
        {
            XAttribute a = e == null ? null : e.Attribute(name);
            return a == null ? fallback : a.Value;
        }
    }

    public sealed class SPContext
    {
        private const string Key = "Microsoft.SharePoint.StandIn.SPContext";

        // Web: the web at <SharePoint currentWeb="url">, else the first site's root web.
        private SPContext(Content content)
        {
            string url = content.Root.Attr("currentWeb", content.Root.Element("Site").Attr("url"));
            Site = new SPSite(url);
            Web = Site.OpenWeb();
        }

        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http != null && http.Items[Key] == null)
                {
                    http.Items[Key] = new SPContext(Content.Get());
                }
                return http == null ? null : (SPContext)http.Items[Key];
            }
        }

        public SPSite Site { get; }

        public SPWeb Web { get; }
    }

    public class SPSite : IDisposable
    {
        internal readonly Content content;
        private readonly XElement el;
        private readonly string requestUrl;

        // The site that holds requestUrl (the site's, a web's or a page's url).
        public SPSite(string requestUrl)
        {
            content = Content.Get();
            this.requestUrl = requestUrl.TrimEnd('/');
            el = content.Root.Elements("Site").Where(s => Below(this.requestUrl, s.Attr("url").TrimEnd('/')))
                .OrderByDescending(s => s.Attr("url").Length).FirstOrDefault()
                ?? throw new FileNotFoundException("The site " + requestUrl + " could not be found in the Web application.");
        }

        public string Url => el.Attr("url").TrimEnd('/');

        private SPWeb RootWeb => new SPWeb(this, el.Element("Web"), Url);

        // The deepest web whose url holds requestUrl.
        public SPWeb OpenWeb()
        {
            SPWeb web = null;
            for (SPWeb sub = RootWeb; sub != null; sub = web.Subwebs.FirstOrDefault(w => Below(requestUrl, w.Url)))
            {
                web = sub;
            }
            return web;
        }

        // A web by its site-relative url ("hr", "hr/team").
        public SPWeb OpenWeb(string strUrl)
        {
            SPWeb web = RootWeb;
            foreach (string name in strUrl.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A missing web throws here, whereas SharePoint's OpenWeb returns a web whose
                // Exists is false.
                web = web.Subwebs.FirstOrDefault(w => Content.Same(w.Name, name))
                    ?? throw new FileNotFoundException("There is no Web named \"" + strUrl + "\".");
            }
            return web;
        }

        private static bool Below(string url, string root)
            => Content.Same(url, root) || url.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Empty, unlike SharePoint, where Dispose releases the site's unmanaged resources; nothing
        /// is held here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPWeb : IDisposable
    {
        private readonly SPSite site;
        internal readonly XElement el;

        internal SPWeb(SPSite site, XElement el, string url)
        {
            this.site = site;
            this.el = el;
            Url = url;
        }

        internal Content Content => site.content;

        internal string Name => el.Attr("name");

        internal IEnumerable<SPWeb> Subwebs => el.Elements("Web").Select(w => new SPWeb(site, w, Url + "/" + w.Attr("name")));

        public string Url { get; }

        public string ServerRelativeUrl => Uri.UnescapeDataString(new Uri(Url).AbsolutePath);

        public string Title => el.Attr("title");

        public uint Language => uint.Parse(el.Attr("language", "1033"));

        /// <summary>
        /// Stored but not checked by any update in this stub. In SharePoint, while this is false,
        /// updates made during a GET request are refused.
        /// </summary>
        public bool AllowUnsafeUpdates { get; set; }

        public SPListCollection Lists => new SPListCollection(this);

        public SPUser CurrentUser => Content.Principal(Content.CurrentLogin) is XElement u && u.Name == "User" ? new SPUser(u) : null;

        public SPGroupCollection SiteGroups => new SPGroupCollection(Content);

        public bool IsCurrentUserMemberOfGroup(int groupId)
            => Content.Group(groupId) is XElement g && Content.IsInGroup(Content.CurrentLogin, g);

        // A folder by its web-relative url ("Lists/Links/Products"); it need not exist.
        public SPFolder GetFolder(string strUrl) => new SPFolder(this, strUrl.Trim('/'));

        // The users and domain groups as a list (Title, Name = login, FirstName, LastName, EMail).
        public SPList SiteUserInfoList
        {
            get
            {
                XElement list = new XElement("List", new XAttribute("title", "User Information List"),
                    new XAttribute("template", 112), new XAttribute("url", "_catalogs/users"));
                string[] names = { "Title", "Name", "FirstName", "LastName", "EMail" };
                string[] attributes = { "name", "login", "firstName", "lastName", "email" };
                list.Add(names.Select(n => new XElement("Field", new XAttribute("name", n))));
                list.Add(Content.Principals.Select(p => new XElement("Item", new XAttribute("id", p.Attr("id")),
                    names.Select((n, i) => new XElement("Value", new XAttribute("name", n), p.Attr(attributes[i]))))));
                return new SPList(this, list);
            }
        }

        /// <summary>
        /// Empty, unlike SharePoint, where Dispose releases the web's unmanaged resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPFolder
    {
        private readonly SPWeb web;

        internal SPFolder(SPWeb web, string url)
        {
            this.web = web;
            Url = url;
        }

        public string Name => Url.Substring(Url.LastIndexOf('/') + 1);

        public string Url { get; }

        public string ServerRelativeUrl => Content.Join(web.ServerRelativeUrl, Url);

        public SPFolder ParentFolder => Url == "" ? null : new SPFolder(web, Url.Substring(0, Math.Max(0, Url.LastIndexOf('/'))));

        // The web's root folder, a list's root folder or one above it, or a list's folder.
        public bool Exists => Url == "" || web.el.Elements("List").Select(l => new SPList(web, l)).Any(l =>
            (l.Url + "/").StartsWith(Url + "/", StringComparison.OrdinalIgnoreCase) || l.Folders.Any(f => Content.Same(f.Url, Url)));
    }

    public class SPPrincipal
    {
        internal readonly XElement el;

        internal SPPrincipal(XElement el) => this.el = el;

        public int ID => int.Parse(el.Attr("id"));

        public string Name => el.Attr("name");

        public string LoginName => el.Attr("login", Name);
    }

    public class SPUser : SPPrincipal
    {
        internal SPUser(XElement el) : base(el)
        {
        }

        public string Email => el.Attr("email");

        public bool IsDomainGroup => el.Name == "DomainGroup";
    }

    public class SPGroup : SPPrincipal
    {
        internal SPGroup(XElement el) : base(el)
        {
        }
    }

    public class SPGroupCollection
    {
        private readonly Content content;

        internal SPGroupCollection(Content content) => this.content = content;

        public SPGroup GetByID(int id)
        {
            return new SPGroup(content.Group(id) ?? throw new ArgumentException("Group cannot be found."));
        }
    }

    // One "id;#name" value of a person or group column.
    public class SPFieldUserValue
    {
        private readonly SPWeb web;

        public SPFieldUserValue(SPWeb web, string fieldValue)
        {
            this.web = web;
            int p = fieldValue.IndexOf(";#");
            LookupId = int.Parse(p < 0 ? fieldValue : fieldValue.Substring(0, p));
            LookupValue = p < 0 ? "" : fieldValue.Substring(p + 2);
        }

        public int LookupId { get; }

        public string LookupValue { get; }

        // The user or domain group; null for a SharePoint group.
        public SPUser User => web.Content.Principal(LookupId) is XElement p ? new SPUser(p) : null;

        public override string ToString() => LookupId + ";#" + LookupValue;
    }

    // An "id;#name;#id;#name" value of a person or group column.
    public class SPFieldUserValueCollection : List<SPFieldUserValue>
    {
        public SPFieldUserValueCollection(SPWeb web, string fieldValue)
        {
            string[] parts = (fieldValue ?? "").Split(new[] { ";#" }, StringSplitOptions.None);
            for (int i = 0; i + 1 < parts.Length; i += 2)
            {
                Add(new SPFieldUserValue(web, parts[i] + ";#" + parts[i + 1]));
            }
        }
    }
}
