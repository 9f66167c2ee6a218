// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll), written for this project:
// lists, fields, views, folders, items and the CAML queries run on them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPListCollection
    {
        private readonly SPWeb web;

        internal SPListCollection(SPWeb web) => this.web = web;

        public SPList this[string title]
        {
            get
            {
                XElement list = web.el.Elements("List").FirstOrDefault(l => Content.Same(l.Attr("title"), title));
                if (list == null && !Content.Same(title, "User Information List"))
                {
                    throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + web.Url + "'.");
                }
                return list == null ? web.SiteUserInfoList : new SPList(web, list);
            }
        }
    }

    public class SPList
    {
        private readonly SPWeb web;
        internal readonly XElement el;
        private List<SPListItem> entries;
        private SPFieldCollection fields;

        internal SPList(SPWeb web, XElement el)
        {
            this.web = web;
            this.el = el;
            if (el.Element("View") == null)
            {
                el.Add(new XElement("View", new XAttribute("title", "All Items"), new XAttribute("default", "TRUE")));
            }
        }

        internal SPWeb Web => web;

        public string Title => el.Attr("title");

        internal string Url => el.Attr("url", "Lists/" + Title).Trim('/');

        internal bool IsLibrary => BaseTemplate == SPListTemplateType.DocumentLibrary;

        public SPListTemplateType BaseTemplate => (SPListTemplateType)int.Parse(el.Attr("template", "100"));

        public SPFolder RootFolder => new SPFolder(web, Url);

        public SPFieldCollection Fields => fields ?? (fields = new SPFieldCollection(this));

        // Everyone may view; the "authors" (logins and groups, ";"-separated) may also add, edit and delete.
        public bool DoesUserHavePermissions(SPBasePermissions permissions)
        {
            string login = web.Content.CurrentLogin;
            bool author = el.Attr("authors").Split(';').Any(a => a.Trim() != "" && web.Content.IsIn(login, a.Trim()));
            SPBasePermissions edit = SPBasePermissions.AddListItems | SPBasePermissions.EditListItems | SPBasePermissions.DeleteListItems;
            // A request with no add, edit or delete bit, such as Open or ViewFormPages alone, is
            // granted to everyone here. SharePoint instead checks each requested bit against the
            // user's role assignments.
            return author || (permissions & edit) == 0;
        }

        public SPViewCollection Views
        {
            get
            {
                SPViewCollection views = new SPViewCollection();
                views.AddRange(el.Elements("View").Select(v => new SPView(this, v)));
                return views;
            }
        }

        public SPView DefaultView
            => new SPView(this, el.Elements("View").FirstOrDefault(v => Content.Same(v.Attr("default"), "TRUE")) ?? el.Element("View"));

        public string DefaultViewUrl => Content.Join(web.ServerRelativeUrl, DefaultView.Url);

        public SPFormCollection Forms => new SPFormCollection(this);

        internal string PageUrl(string page) => Url + (IsLibrary ? "/Forms/" : "/") + page;

        // Every item and folder in any folder, by ID.
        private List<SPListItem> Entries
        {
            get
            {
                if (entries == null)
                {
                    entries = new List<SPListItem>();
                    Collect(el, "");
                    entries = entries.OrderBy(e => e.ID).ToList();
                }
                return entries;
            }
        }

        private void Collect(XElement parent, string dir)
        {
            foreach (XElement e in parent.Elements().Where(e => e.Name == "Item" || e.Name == "File" || e.Name == "Folder"))
            {
                SPListItem item = new SPListItem(this, e, dir);
                entries.Add(item);
                if (item.IsFolder)
                {
                    Collect(e, item.Path);
                }
            }
        }

        public SPListItemCollection Items => new SPListItemCollection(Entries.Where(e => !e.IsFolder));

        public SPListItemCollection Folders => new SPListItemCollection(Entries.Where(e => e.IsFolder));

        public SPListItemCollection GetItems(SPView view) => GetItems(new SPQuery(view));

        public SPListItemCollection GetItems(SPQuery query)
        {
            // The query's folder as a path in the list: the root for none or a folder outside the list.
            string root = RootFolder.ServerRelativeUrl + "/";
            string url = query.Folder == null ? "" : query.Folder.ServerRelativeUrl;
            SPListItem folder = !url.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? null
                : Entries.FirstOrDefault(e => e.IsFolder && Content.Same(e.Path, url.Substring(root.Length)));
            string dir = folder == null ? "" : folder.Path;
            IEnumerable<SPListItem> found = Entries.Where(e => InScope(e, dir, query.Scope));
            return new SPListItemCollection(Caml.Run(found, query.Query, query.RowLimit));
        }

        private static bool InScope(SPListItem e, string dir, SPViewScope scope)
        {
            bool below = dir == "" || e.Dir == dir || e.Dir.StartsWith(dir + "/");
            switch (scope)
            {
                case SPViewScope.Recursive:
                    return below && !e.IsFolder;
                case SPViewScope.RecursiveAll:
                    return below;
                case SPViewScope.FilesOnly:
                    return e.Dir == dir && !e.IsFolder;
                default:
                    return e.Dir == dir;
            }
        }
    }

    public class SPField
    {
        public string Title { get; internal set; }

        public string InternalName { get; internal set; }

        public SPFieldType Type { get; internal set; }
    }

    // The list's <Field> elements, then the columns every list has.
    public class SPFieldCollection
    {
        private readonly List<SPField> fields = new List<SPField>();

        internal SPFieldCollection(SPList list)
        {
            foreach (XElement f in list.el.Elements("Field"))
            {
                string name = f.Attr("name");
                SPFieldType type = (SPFieldType)Enum.Parse(typeof(SPFieldType), f.Attr("type", "Text"), true);
                fields.Add(new SPField { Title = name, InternalName = f.Attr("internalName", XmlConvert.EncodeName(name)), Type = type });
            }
            Implicit("ID", "ID", SPFieldType.Counter);
            Implicit("Title", "Title", SPFieldType.Text);
            Implicit("Created By", "Author", SPFieldType.User);
            Implicit("URL Path", "FileRef", SPFieldType.Lookup);
            Implicit("Path", "FileDirRef", SPFieldType.Lookup);
            Implicit("Item Type", "FSObjType", SPFieldType.Lookup);
            Implicit("Name", "FileLeafRef", SPFieldType.Text);
            if (!list.IsLibrary)
            {
                Implicit("Attachments", "Attachments", SPFieldType.Attachments);
            }
        }

        private void Implicit(string title, string internalName, SPFieldType type)
        {
            if (Find(internalName) == null)
            {
                fields.Add(new SPField { Title = title, InternalName = internalName, Type = type });
            }
        }

        // By display or internal name ("Open link in new window" or "Open_x0020_link_x0020_...").
        internal SPField Find(string name)
        {
            string decoded = XmlConvert.DecodeName(name ?? "");
            return fields.FirstOrDefault(f => decoded != "" && (Content.Same(f.Title, decoded)
                || Content.Same(f.InternalName, name) || Content.Same(f.InternalName, decoded)));
        }

        public bool ContainsField(string fieldName) => Find(fieldName) != null;

        public SPField this[string name]
        {
            get
            {
                return Find(name) ?? throw new ArgumentException("Column '" + name + "' does not exist.");
            }
        }
    }

    public class SPForm
    {
        // Web-relative, e.g. "Lists/Links/EditForm.aspx".
        public string Url { get; internal set; }
    }

    public class SPFormCollection
    {
        private readonly SPList list;

        internal SPFormCollection(SPList list) => this.list = list;

        public SPForm this[PAGETYPE type]
        {
            get
            {
                string page = type == PAGETYPE.PAGE_DISPLAYFORM ? "Disp" : type == PAGETYPE.PAGE_EDITFORM ? "Edit" : "New";
                return new SPForm { Url = list.PageUrl(page + "Form.aspx") };
            }
        }
    }

    public class SPViewCollection : List<SPView>
    {
        public SPView this[string title]
        {
            get
            {
                return this.FirstOrDefault(v => Content.Same(v.Title, title))
                    ?? throw new ArgumentException("View '" + title + "' does not exist.");
            }
        }
    }

    // Changes stay on this object until Update() writes them to the request's content.
    public class SPView
    {
        private readonly SPList list;
        private readonly XElement el;

        internal SPView(SPList list, XElement el)
        {
            this.list = list;
            this.el = el;
            Title = el.Attr("title");
            Hidden = Content.Same(el.Attr("hidden"), "TRUE");
            RowLimit = uint.Parse(el.Attr("rowLimit", "0"));
            Scope = (SPViewScope)Enum.Parse(typeof(SPViewScope), el.Attr("scope", "Default"), true);
            XElement query = el.Element("Query");
            Query = query == null ? "" : !query.HasElements ? query.Value.Trim()
                : string.Concat(query.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)));
            ViewFields.AddRange(el.Elements("ViewFields").Elements("FieldRef").Select(f => f.Attr("Name")));
        }

        public string Title { get; set; }

        public bool Hidden { get; set; }

        public string Query { get; set; }

        public uint RowLimit { get; set; }

        public SPViewScope Scope { get; set; }

        public SPViewFieldCollection ViewFields { get; } = new SPViewFieldCollection();

        internal string Url
            => list.PageUrl(el.Attr("url", (Content.Same(el.Attr("default"), "TRUE") ? "AllItems" : Title.Replace(" ", "")) + ".aspx"));

        /// <summary>
        /// Update only changes the XML loaded for the current request, and that XML is loaded again
        /// from the file on the next request, so the change does not last. In SharePoint, Update
        /// saves the view.
        /// </summary>
        public void Update()
        {
            el.SetAttributeValue("title", Title);
            el.SetAttributeValue("hidden", Hidden ? "TRUE" : "FALSE");
            el.SetAttributeValue("rowLimit", RowLimit);
            el.SetAttributeValue("scope", Scope);
            el.Elements("Query").Remove();
            el.Elements("ViewFields").Remove();
            el.Add(XElement.Parse("<Query>" + Query + "</Query>"));
            el.Add(new XElement("ViewFields", ViewFields.Select(f => new XElement("FieldRef", new XAttribute("Name", f)))));
        }
    }

    public class SPViewFieldCollection : List<string>
    {
    }

    public class SPQuery
    {
        public SPQuery()
        {
        }

        public SPQuery(SPView view)
        {
            Query = view.Query;
            RowLimit = view.RowLimit;
            Scope = view.Scope;
        }

        public string Query { get; set; } = "";

        public SPFolder Folder { get; set; }

        public uint RowLimit { get; set; }

        /// <summary>
        /// Set here only from a view. SharePoint's SPQuery has no Scope property and takes the
        /// scope from its ViewAttributes text, which this stub lacks, so a query made with new
        /// SPQuery() keeps the Default scope here.
        /// </summary>
        internal SPViewScope Scope { get; set; }
    }

    public class SPListItemCollection : List<SPListItem>
    {
        internal SPListItemCollection(IEnumerable<SPListItem> items) : base(items)
        {
        }

        public SPListItem GetItemById(int id)
        {
            return this.FirstOrDefault(i => i.ID == id) ?? throw new ArgumentException("Item does not exist.");
        }
    }

    public class SPListItem
    {
        private readonly SPList list;
        private readonly XElement el;

        internal SPListItem(SPList list, XElement el, string dir)
        {
            this.list = list;
            this.el = el;
            Dir = dir;
            ID = int.Parse(el.Attr("id"));
        }

        public int ID { get; }

        // The folder's path in the list: "", "Products", "Products/Old".
        internal string Dir { get; }

        internal bool IsFolder => el.Name == "Folder";

        internal string Path => Dir == "" ? Name : Dir + "/" + Name;

        public SPList ParentList => list;

        public SPFieldCollection Fields => list.Fields;

        public string Name => el.Attr("name", ID + "_.000");

        public string Title => this["Title"] as string;

        // Web-relative: "Lists/Links/7_.000", "Shared Documents/Budget.xlsx", "Lists/Links/Products".
        public string Url => list.Url + "/" + Path;

        public SPFolder Folder => IsFolder ? new SPFolder(list.Web, Url) : null;

        public SPFile File
            => list.IsLibrary && !IsFolder ? new SPFile { Name = Name, Url = Url, ServerRelativeUrl = this["FileRef"] as string } : null;

        public SPAttachmentCollection Attachments
        {
            get
            {
                SPAttachmentCollection attachments = new SPAttachmentCollection();
                attachments.UrlPrefix = list.Web.Url + "/" + list.Url + "/Attachments/" + ID + "/";
                attachments.AddRange(el.Elements("Attachment").Select(a => a.Value.Trim()));
                return attachments;
            }
        }

        // The stored text; a bool for Boolean columns and Attachments, an int for ID; null for no value.
        public object this[string fieldName]
        {
            get
            {
                SPField field = list.Fields.Find(fieldName);
                if (field == null && Content.Same(fieldName, "Attachments"))
                {
                    return null;
                }
                string value = Raw(fieldName, field);
                if (value == null || field == null)
                {
                    return value;
                }
                if (field.InternalName == "ID")
                {
                    return ID;
                }
                bool isBool = field.Type == SPFieldType.Boolean || field.Type == SPFieldType.Attachments;
                return isBool ? (object)Caml.IsTrue(value) : value;
            }
        }

        internal string Raw(string name, SPField field)
        {
            string server = list.Web.ServerRelativeUrl;
            switch (field == null ? "" : field.InternalName)
            {
                case "ID":
                    return ID.ToString();
                case "FileRef":
                    return Content.Join(server, Url);
                case "FileDirRef":
                    return Content.Join(server, Dir == "" ? list.Url : list.Url + "/" + Dir);
                case "FSObjType":
                    return IsFolder ? "1" : "0";
                case "FileLeafRef":
                    return Name;
                case "Attachments":
                    return el.Element("Attachment") != null ? "1" : "0";
                case "Author":
                    string id = el.Attr("author");
                    return id == "" ? null : id + ";#" + list.Web.Content.Principal(int.Parse(id)).Attr("name");
            }
            string key = field == null ? name : field.Title;
            XElement stored = el.Elements("Value").FirstOrDefault(v => Content.Same(v.Attr("name"), key));
            if (stored == null && field == null)
            {
                throw new ArgumentException("Column '" + name + "' does not exist. It may have been deleted by another user.");
            }
            if (stored == null || stored.Value == "")
            {
                return field.InternalName == "Title" && IsFolder ? Name : null;
            }
            return stored.Value;
        }
    }

    public class SPFile
    {
        public string Name { get; internal set; }

        // Web-relative, e.g. "Shared Documents/Budget.xlsx".
        public string Url { get; internal set; }

        public string ServerRelativeUrl { get; internal set; }
    }

    public class SPAttachmentCollection : List<string>
    {
        // e.g. "http://intranet/Lists/Links/Attachments/7/".
        public string UrlPrefix { get; internal set; }
    }

    internal static class Caml
    {
        internal static List<SPListItem> Run(IEnumerable<SPListItem> items, string query, uint rowLimit)
        {
            XElement q = XElement.Parse("<Query>" + query + "</Query>");
            q = q.Element("Query") ?? q;
            XElement where = q.Element("Where");
            if (where != null)
            {
                items = items.Where(i => where.Elements().All(c => Match(c, i))).ToList();
            }
            IComparer<string> comparer = Comparer<string>.Create(Compare);
            IOrderedEnumerable<SPListItem> sorted = null;
            foreach (XElement fieldRef in q.Elements("OrderBy").Elements("FieldRef"))
            {
                bool ascending = !Content.Same(fieldRef.Attr("Ascending"), "FALSE");
                Func<SPListItem, string> key = i => Values(i, fieldRef).FirstOrDefault();
                sorted = sorted == null
                    ? (ascending ? items.OrderBy(key, comparer) : items.OrderByDescending(key, comparer))
                    : (ascending ? sorted.ThenBy(key, comparer) : sorted.ThenByDescending(key, comparer));
            }
            items = sorted ?? items;
            return (rowLimit > 0 ? items.Take((int)rowLimit) : items).ToList();
        }

        private static bool Match(XElement e, SPListItem item)
        {
            string op = e.Name.LocalName;
            if (op == "And" || op == "Or")
            {
                return op == "And" ? e.Elements().All(c => Match(c, item)) : e.Elements().Any(c => Match(c, item));
            }
            XElement fieldRef = e.Element("FieldRef");
            List<string> values = Values(item, fieldRef);
            XElement valueEl = e.Element("Value");
            string value = valueEl == null ? "" : valueEl.Value;
            SPField field = item.Fields.Find(XmlConvert.DecodeName(fieldRef.Attr("Name")));
            if (Content.Same(valueEl.Attr("Type"), "Boolean") || (field != null && field.Type == SPFieldType.Boolean))
            {
                value = IsTrue(value) ? "1" : "0";
            }
            switch (op)
            {
                case "IsNull":
                    return values.Count == 0;
                case "IsNotNull":
                    return values.Count > 0;
                case "Eq":
                    return values.Any(v => Compare(v, value) == 0);
                case "Neq":
                    return !values.Any(v => Compare(v, value) == 0);
                case "Contains":
                    return values.Any(v => v.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
                case "BeginsWith":
                    return values.Any(v => v.StartsWith(value, StringComparison.OrdinalIgnoreCase));
                default:
                    // Only these six comparisons are handled here. SharePoint also accepts others,
                    // such as Gt, Lt, Geq, Leq and In, which this stub rejects with an
                    // ArgumentException.
                    throw new ArgumentException("Unsupported CAML element <" + op + ">.");
            }
        }

        // What a condition compares: the name parts of "id;#name" values (the ids with LookupId='TRUE'),
        // "1" or "0" for Boolean columns; nothing when the item has no value.
        private static List<string> Values(SPListItem item, XElement fieldRef)
        {
            string name = XmlConvert.DecodeName(fieldRef.Attr("Name"));
            SPField field = item.Fields.Find(name);
            string raw = item.Raw(name, field) ?? "";
            if (field != null && (field.Type == SPFieldType.Boolean || field.Type == SPFieldType.Attachments) && raw != "")
            {
                raw = IsTrue(raw) ? "1" : "0";
            }
            if (!raw.Contains(";#"))
            {
                return raw == "" ? new List<string>() : new List<string> { raw };
            }
            string[] parts = raw.Split(new[] { ";#" }, StringSplitOptions.None);
            int first = Content.Same(fieldRef.Attr("LookupId"), "TRUE") ? 0 : 1;
            return parts.Where((p, i) => i % 2 == first && p != "").ToList();
        }

        // Numbers as numbers, text case-insensitively; no value first.
        private static int Compare(string a, string b)
        {
            double x, y;
            if (a == null || b == null)
            {
                return a == null ? (b == null ? 0 : -1) : 1;
            }
            if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out y))
            {
                return x.CompareTo(y);
            }
            return string.Compare(a, b, StringComparison.InvariantCultureIgnoreCase);
        }

        internal static bool IsTrue(string value) => value == "1" || Content.Same(value, "true") || Content.Same(value, "yes");
    }
}
