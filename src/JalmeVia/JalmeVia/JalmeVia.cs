/*
 * Renders the items of a SharePoint list as a navigation menu inside a web part, in one of several
 * layouts (table list, horizontal or vertical table, grid, dropdown box, flyout or dropdown menu,
 * accordion, tiles, template), grouped by folders, views or a column. Settings come from
 * personalizable properties, a pipe-separated options string and query string values that override
 * both. CreateChildControls resolves the settings and builds the dropdown and "more" controls;
 * OnPreRender checks the license, opens the site and list, queries items and builds the HTML into
 * the shared lit buffer; RenderContents adds scripts and styles and writes everything out. The
 * part also provides the dropdown's selected value to filter consumers and accepts a field value
 * and filter providers from other web parts. A true isDisabled makes each of the three stages
 * return early, and trace output collects in dmp until render.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace JalmeVia
{
    public partial class ElviTra : System.Web.UI.WebControls.WebParts.WebPart, ITransformableFilterValues
    {
        /// <summary>
        /// Version string written into the trace output at the start of CreateChildControls when
        /// tracing is on.
        /// </summary>
        public const string version = "1.2.26";
        /// <summary>
        /// Prefix for the nine consumer parameter names registered in SetConsumerFilterConnection,
        /// which become "Filter Value {1}" through "Filter Value {9}".
        /// </summary>
        private const string FilterNamePrefix = "Filter Value ";
        /// <summary>
        /// Static, so one value is shared by every instance in the application domain; OnPreRender
        /// sets it to the evaluation days-left text or clears it while checking a key.
        /// </summary>
        public static string licenseInfo = "";
        /// <summary>
        /// Backing fields for the personalizable properties below. CreateChildControls and
        /// OnPreRender copy most of them into working fields that query string values may override,
        /// so the rendering code reads the working copies rather than these.
        /// </summary>
        protected string _SiteName = "";
        protected string _ListName = "";
        protected string _ViewName = "";
        protected string _TitleField = "";
        /// <summary>
        /// Defaults to "URL"; OnPreRender stops with a message when it is empty and a list is
        /// named, and the lowercase prefix "detailview" switches on usesDetailView.
        /// </summary>
        protected string _URLField = "URL";
        /// <summary>
        /// Default column count; CreateChildControls copies it into nbrColumns, which the "columns"
        /// query value can replace and which sets how many grid header cells are written.
        /// </summary>
        protected int _NbrColumns = 5;
        protected string _MenuCSS = "";
        protected string _MenuItemCSS = "";
        protected string _MenuFolderCSS = "";
        protected string _HoverColor = "silver";
        protected string _ActiveColor = "lime";
        protected string _HeaderText = "";
        protected string _FooterText = "";
        protected string _Options = "";
        protected string _LicenseKey = "";

        /// <summary>
        /// Set in CreateChildControls to "AeNav" plus the instance counter modulo 100, and reused
        /// to build the per-instance hover CSS class.
        /// </summary>
        private string navigatorID = "";
        /// <summary>
        /// License message; RenderContents writes it below the output whenever it is not empty, and
        /// OnPreRender appends the evaluation notice to it when no license applies.
        /// </summary>
        private string lic = "";
        /// <summary>
        /// Main HTML buffer. OnPreRender builds the menu markup into it, RenderContents appends
        /// scripts and writes it once, and error paths replace it with a single message.
        /// </summary>
        private string lit = "";
        /// <summary>
        /// Trace buffer of HTML list items, appended throughout every stage and written only at the
        /// end of RenderContents when tracing is on.
        /// </summary>
        private string dmp = "";
        /// <summary>
        /// Name of the audience column read by IsInAudience; the "groupcolumn" option can rename
        /// it.
        /// </summary>
        private string groupColumn = "Group";
        /// <summary>
        /// Stays true unless OnPreRender finds both a non-empty login name and a current SPUser on
        /// the web.
        /// </summary>
        private bool anonymous = true;
        private string userName = "";
        /// <summary>
        /// Error messages collected while building sections; OnPreRender appends them after the
        /// menu markup.
        /// </summary>
        private string error = "";
        /// <summary>
        /// Opening of an inline style attribute built from menuItemCSS after HTML attribute
        /// encoding.
        /// </summary>
        private string cellStyle = "";
        /// <summary>
        /// Holds only the "color:" declaration pulled out of menuItemCSS, wrapped as an inline
        /// style attribute.
        /// </summary>
        private string linkColor = "";
        /// <summary>
        /// Text of the blank first entry in the dropdown box, taken from the part of the header
        /// after '|'.
        /// </summary>
        private string dropdownBoxEmptyValue = "";
        private string styles = "";
        private string debug = "";
        private string listName = "";
        private string footerText = "";
        /// <summary>
        /// Filled from the footer text: everything after "/target=" lands here and is cut from the
        /// footer.
        /// </summary>
        private string frameTarget = "";
        private string columnHeaders = "";
        private string columnHeaderStyle = "";
        private string imagePath = "";
        private string showDocIcons = "";
        private string cssStyle = "";
        private string folderIconColumn = "FolderIcon";
        private string groupBy = "";
        private string tableStyle = "";
        private string hiliteClass = "";
        /// <summary>
        /// Opening and closing markup around groups; the "groupcontainer" option supplies both,
        /// split at '~', and "groupvertical" replaces them with a floating div.
        /// </summary>
        private string groupContainer = "";
        private string groupContainerEndTag = "";
        private string iconSize = "";
        private string selectedItem = "";
        private string defaultIcon = "";
        /// <summary>
        /// Bullet markup; a bare file name containing a dot is later prefixed with the layouts
        /// images path.
        /// </summary>
        private string bullet = "&bull;";
        private string targetTemplate = "";
        private string hierarchyColumn = "";
        private string sortColumn = "";
        private string extraColumn = "";
        private string extraFormat = "";
        private string menuTemplate = "";
        /// <summary>
        /// Complete OrderBy element cut from the selected view's CAML, reused to sort
        /// column-hierarchy sections.
        /// </summary>
        private string viewOrder = "";
        private string viewCaml = "";
        private string defaultBGcolor = "";
        private string customCaml = "";
        private string viewScope = "";
        private string selectedFolder = "";
        /// <summary>
        /// 9999 means no limit; a smaller value from the "more" option adds the "more" link button
        /// for the List layout, and More_Click sets it back to 9999.
        /// </summary>
        private int showMore = 9999;
        private string showMoreText = "more..";
        private LinkButton linkMore = new LinkButton();
        private string popW = "";
        private string popH = "";
        private string iconColumn = "Icon";
        /// <summary>
        /// Defaults to -1 and is replaced only by the "security" option.
        /// </summary>
        private int security = -1;
        /// <summary>
        /// Icon sizes as strings; CreateChildControls raises them to 34 and 30 for tile layouts
        /// before parsing options, so "faiconsize" still overrides the first.
        /// </summary>
        private string faIconSize = "13";
        private string maIconSize = "17";
        private string defaultView = "";
        private string filterColumn = "";
        /// <summary>
        /// Folder indent in pixels, replaced by the "indent" option.
        /// </summary>
        private int folderIndent = 12;
        private string userLocale = "";
        /// <summary>
        /// Title column name suffixed with the user's UI culture name, for example "Title_fr-FR"
        /// for a title field named "Title".
        /// </summary>
        private string localeTitleField = "";
        /// <summary>
        /// Entries of the "filters" option split on ';'; that option also sets hasFilters.
        /// </summary>
        private ArrayList Filters = new ArrayList();
        /// <summary>
        /// Nine slots each, the same count as the consumer parameters registered in
        /// SetConsumerFilterConnection.
        /// </summary>
        private string[] filterConnectionValues = new string[9];
        private string[] filterConnectionColumn = new string[9];
        private string backgroundSize = "cover";
        /// <summary>
        /// Layouts path prefix, switched to "/_layouts/15" on farms with major version 15 or later.
        /// </summary>
        private string layouts = "/_layouts";
        private string bulletStyle = "";
        private string disabledStyle = "background:silver;color:gray";
        private bool colorFieldEnabled = true;
        private string overlay = "";
        private string editItemURL = "";
        private string referrer = "";
        private string notesField = "Notes";
        private bool extraPopup = true;
        /// <summary>
        /// Single quotes in the "noaccess" option value are replaced with &amp;quot; when it is
        /// stored here.
        /// </summary>
        private string noAccessMessage = "You do not have access to this page!";
        private string messageTitle = "Information";

        /// <summary>
        /// Named values accepted by the layout, hierarchy and icon position properties and by the
        /// "menu", "hierarchy" and "icon" query values, which must spell a member exactly.
        /// </summary>
        public enum Layouts { List, Horizontal, Vertical, Grid, DropdownBox, DropdownMenu, FlyoutMenu, Fluid, Accordion, Tiles, SmallTiles, Template }
        public enum Hierarchies { Folders, Views, Column, None }
        public enum IconLayouts { none, Left, Right, Top, Center, Icon_only, Above, Behind }

        protected Layouts _Layout = Layouts.DropdownMenu;
        protected IconLayouts _IconLayout = IconLayouts.none;
        protected Hierarchies _Hierarchy = Hierarchies.Folders;
        protected bool _OpenNewWindow = false;
        protected bool _ShowMyLinksOnly = false;
        protected bool _AddNewItem = false;
        /// <summary>
        /// DateTime.MinValue means no install date is stored yet; OnPreRender stamps the current
        /// time and marks personalization dirty so the start of the evaluation period persists.
        /// </summary>
        protected DateTime _InstallDate = DateTime.MinValue;
        private bool trace = false;
        /// <summary>
        /// Becomes true only when a consumer reads ParameterValues; CreateChildControls and
        /// OnPreRender use it to turn the dropdown into a posting-back filter.
        /// </summary>
        private bool isFilterProviderConnected = false;
        /// <summary>
        /// Created only for the DropdownBox layout and null otherwise, so each use is guarded by
        /// the layout or by a null check.
        /// </summary>
        private DropDownList linkCombo;
        private SPList myList;
        private SPUser user;
        /// <summary>
        /// Opened from the configured site name or taken from the current context; the finally
        /// block in OnPreRender disposes it only when a site name was given.
        /// </summary>
        private SPWeb myWeb;
        /// <summary>
        /// Static counter shared by every instance, incremented each time CreateChildControls runs
        /// on an enabled part.
        /// </summary>
        private static int NavigatorInstanceCounter = 0;
        /// <summary>
        /// Read for the footer's {count} placeholder and for hiding the part when nothing was
        /// listed.
        /// </summary>
        private int count = 0;
        private bool curlyCorners = false;
        private bool usesDetailView = false;
        private bool isDesktopApp = false;
        private bool isDocumentLibrary = false;
        /// <summary>
        /// Major farm build version, for example 15 or 16; selects image paths, dialog scripts and
        /// license checks.
        /// </summary>
        private int SPVersion = 0;
        /// <summary>
        /// Set from the "groupbycolumns" option.
        /// </summary>
        private int nbrGroupByColumns = 0;
        /// <summary>
        /// The "groupvertical" option sets both fields when its column count is above zero, and
        /// OnPreRender then moves the header into a wrapping table.
        /// </summary>
        private bool groupVertical = false;
        private int nbrGroupVerticalColumns = 0;
        private bool openLinkInDialog = false;
        private bool refreshCallback = false;
        private bool usesTargetTemplate = false;
        private bool isDisabled = false;
        private bool hasExtraField = false;
        private bool fontAwesome = false;
        private bool hideWebpartIfEmpty = false;
        private bool useFolders = false;
        private bool indentFolders = false;
        private bool userMUI = false;
        private bool hasFilters = false;
        private bool orFilter = false;
        private int nbrFilterConnections = 0;
        private bool hasIconField = false;
        private bool hasColorField = false;
        private bool hasNewWindowField = false;
        private bool hasGroupField = false;
        private bool hasAttachField = false;
        private bool hasTitleField = false;
        private bool hasClickField = false;
        private bool hasIconSizeField = false;
        private bool hasTooltipField = false;
        private bool showUnlinkedItems = false;
        private bool showTip = false;
        private bool office365Links = false;
        private bool isListAuthor = false;
        private bool editLinks = false;
        private bool tilesLayout = false;
        private bool popupRefresh = false;
        /// <summary>
        /// Build part of the farm version, compared in the license check for major version 16.
        /// </summary>
        private int SPBuild = 0;
        private IconLayouts iconLayout = IconLayouts.none;
        private bool isSPFx = false;
        private bool isTile = false;
        private bool officeFabricIcons = false;
        /// <summary>
        /// Stays 0 until the license check succeeds and sets it to 4; OnPreRender stops building
        /// when it is 0 outside tile mode.
        /// </summary>
        private int Licensed = 0;
        private bool customTileSize = false;
        private bool openNewWindow = false;
        private bool cssTooltip = false;
        /// <summary>
        /// Working layout: the Layout property, replaced by the "menu" query value when present.
        /// </summary>
        private Layouts menuLayout = Layouts.DropdownMenu;
        private string menuCSS = "";
        private string menuItemCSS = "";
        private string menuFolderCSS = "";
        private string menuHeaderCSS = "";
        private string headerText = "";
        private string referrerUrl = "";
        /// <summary>
        /// Tile height in pixels for the hover slide; used only when customTileSize is set.
        /// </summary>
        private int tileSize = 150;
        private string siteName = "";
        private int nbrColumns = 5;
        private string hoverColor = "";
        private string borderRadius = "";
        private Hierarchies hierarchy = Hierarchies.Folders;
        /// <summary>
        /// ParameterName returns this field whenever it holds text.
        /// </summary>
        private string _valueField;
        private IWebPartField myProvider;
        /// <summary>
        /// Value handed to filter consumers: the dropdown's selected value, or the part of a
        /// postback argument after "AELink_".
        /// </summary>
        private string myFilterValue = "";
        /// <summary>
        /// Value received from a connected field provider; it can name the list or view through
        /// "[filter]", feed custom CAML and trigger the "hide" option.
        /// </summary>
        private string myFieldValue = "";
        /// <summary>
        /// Every filter provider passed to SetConsumerFilterConnection, kept in connection order.
        /// </summary>
        private List<IFilterValues> filterProviders = new List<IFilterValues>();

        /// <summary>
        /// Each property below is stored by web part personalization and offered in the tool pane,
        /// and each only reads and writes its protected backing field.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Site Name")]
        [WebDescription("Enter the name of the site")]
        public string SiteName { get { return _SiteName; } set { _SiteName = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("List Name")]
        [WebDescription("Enter the name of the list")]
        public string ListName { get { return _ListName; } set { _ListName = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("View Name")]
        [WebDescription("Enter the optional name of the View")]
        public string ViewName { get { return _ViewName; } set { _ViewName = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Link Title Field Name")]
        [WebDescription("Enter the name of the List column containing the menu title")]
        public string TitleField { get { return _TitleField; } set { _TitleField = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Link URL Field Name")]
        [WebDescription("Enter the name of the List column containing the menu URL")]
        public string URLField { get { return _URLField; } set { _URLField = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Menu Layout")]
        [WebDescription("select the layout type of the menu")]
        public Layouts Layout { get { return _Layout; } set { _Layout = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Number of Columns")]
        [WebDescription("specify the number of columns when using the 'Grid' layout")]
        public int NbrColumns { get { return _NbrColumns; } set { _NbrColumns = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Icon Layout")]
        [WebDescription("select the position of the icons")]
        public IconLayouts IconLayout { get { return _IconLayout; } set { _IconLayout = value; } }

        /// <summary>
        /// Chooses what forms the top menu level: list folders, list views, the distinct values of
        /// a column, or no grouping.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Top Level Hierarchy")]
        [WebDescription("either use the List folders or views to create the top hierarchy menu level")]
        public Hierarchies Hierarchy { get { return _Hierarchy; } set { _Hierarchy = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Open Links in new Window")]
        [WebDescription("opens the links in a new browser window")]
        public bool OpenNewWindow { get { return _OpenNewWindow; } set { _OpenNewWindow = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Show my Links only")]
        [WebDescription("Show only the links created by the current user")]
        public bool ShowMyLinksOnly { get { return _ShowMyLinksOnly; } set { _ShowMyLinksOnly = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Show 'Add New Link' Button")]
        [WebDescription("display or hide the 'Add new Link' button")]
        public bool AddNewItem { get { return _AddNewItem; } set { _AddNewItem = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Menu CSS Style")]
        [WebDescription("Enter the optional CSS style for the menu")]
        public string MenuCSS { get { return _MenuCSS; } set { _MenuCSS = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Menu Item CSS Style")]
        [WebDescription("Enter the optional CSS style for the menu items")]
        public string MenuItemCSS { get { return _MenuItemCSS; } set { _MenuItemCSS = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Menu Section CSS Style")]
        [WebDescription("Enter the optional CSS style for the menu sections")]
        public string MenuFolderCSS { get { return _MenuFolderCSS; } set { _MenuFolderCSS = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Highlight Color")]
        [WebDescription("highlight color when hovering over the menu item")]
        public string HoverColor { get { return _HoverColor; } set { _HoverColor = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Active Item Color")]
        [WebDescription("enter the color to be used for the active menu item when filtering")]
        public string ActiveColor { get { return _ActiveColor; } set { _ActiveColor = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Header")]
        [WebDescription("Enter the optional header text")]
        public string HeaderText { get { return _HeaderText; } set { _HeaderText = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Footer")]
        [WebDescription("Enter the optional footer text")]
        public string FooterText { get { return _FooterText; } set { _FooterText = value; } }

        /// <summary>
        /// Pipe-separated name=value pairs parsed in CreateChildControls, for example
        /// "more=5|moretext=Show all"; the "options" query value replaces the whole string.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Options")]
        [WebDescription("Enter additional web part options as needed")]
        public string Options { get { return _Options; } set { _Options = value; } }

        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("License Key")]
        [WebDescription("Enter your Product License Key")]
        public string LicenseKey { get { return _LicenseKey; } set { _LicenseKey = value; } }

        /// <summary>
        /// Hidden from the tool pane; stamped once by OnPreRender and then measured against to
        /// count evaluation days.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(false)]
        [WebDisplayName("Install Date")]
        public DateTime InstallDate { get { return _InstallDate; } set { _InstallDate = value; } }

        // ** Interface Implementation for IFilterValues interface ****************************************
        public bool AllowAllValue
        {
            // The filter never sends an "all" value.
            get { return (false); }
        }

        /// <summary>
        /// An empty value is allowed, which the blank first entry of the dropdown produces.
        /// </summary>
        public bool AllowEmptyValue
        {
            get { return (true); }
        }

        /// <summary>
        /// Only one value is ever sent, matching the single-element collection built in
        /// ParameterValues.
        /// </summary>
        public bool AllowMultipleValues
        {
            get { return (false); }
        }

        public string ParameterName
        {
            // Consumers see _valueField as the parameter name when it holds text, otherwise the
            // fixed name "Navigator Filter Value"; each read is logged to the trace buffer.
            get
            {
                if (_valueField != null && _valueField.Length > 0)
                {
                    dmp += "<li>Filter Get Value=" + _valueField;
                    return (_valueField);
                }
                else
                {
                    dmp += "<li>Filter Get Value";
                    return ("Navigator Filter Value");
                }
            }
        }

        public ReadOnlyCollection<string> ParameterValues
        {
            // Reading the values marks the part as a connected filter provider.
            // EnsureChildControls guarantees the dropdown exists before its selection is taken;
            // without a dropdown the value from the postback argument, or an empty string, is
            // sent.
            get
            {
                dmp += "<li>Filter parameter Values Entry";
                this.isFilterProviderConnected = true;
                if (this.linkCombo != null)
                {
                    dmp += "<li>A - Combovalue=" + this.linkCombo.SelectedValue;
                }
                // Builds the child controls first when a consumer asks before CreateChildControls
                // has run, so the dropdown and its posted selection are available.
                this.EnsureChildControls();
                if (this.linkCombo != null)
                {
                    myFilterValue = this.linkCombo.SelectedValue;
                    dmp += "<li>B - Combovalue=" + this.linkCombo.SelectedValue;
                }
                string[] myValues = { myFilterValue };

                dmp += "<li>Filter parameter Values=" + myFilterValue;
                return new ReadOnlyCollection<string>(myValues);
            }
        }

        [ConnectionProvider("Navigator Filter", "ITransformableFilterValues", AllowsMultipleConnections = true)]
        public ITransformableFilterValues SetConnectionInterface()
        {
            dmp += "<li>Filter set connection interface";

            return this;
        }

        /// <summary>
        /// Callback for the field provider; null and DBNull are ignored, and any other value is
        /// cast to string, so a provider must send text.
        /// </summary>
        private void ReceiveField(object objField)
        {
            dmp += "<li>ReceiveField";

            if ((objField != null) && !(objField is System.DBNull))
            {
                myFieldValue = (string)objField;
                dmp += ": Value=" + myFieldValue + "<br>";
            }
        }

        // Consumer Interface
        [ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            this.myProvider = provider;
            dmp += "<li>SetConsumerFieldConnection";
            provider.GetFieldValue(new FieldCallback(ReceiveField));
        }

        [ConnectionConsumer("Filter Values", "AEListSearchFilterValuesProvider", AllowsMultipleConnections = true)]
        public void SetConsumerFilterConnection(IFilterValues filterProvider)
        {
            dmp += "<li>Set Consumer Filter Connection, Set Consumer Parameters (IFilterValues)";

            this.filterProviders.Add(filterProvider);

            if (filterProvider != null)
            {
                var listConParams = new List<ConsumerParameter>();
                int i;
                for (i = 1; i <= 9; i++)
                {
                    // Builds names such as "Filter Value {3}" when i is 3; braces are part of the
                    // name.
                    listConParams.Add(new ConsumerParameter(FilterNamePrefix + "{" + i + "}",
                                  ConsumerParameterCapabilities.SupportsAllValue |
                                  ConsumerParameterCapabilities.SupportsEmptyValue |
                                  ConsumerParameterCapabilities.SupportsMultipleValues));
                }

                filterProvider.SetConsumerParameters(new ReadOnlyCollection<ConsumerParameter>(listConParams));
            }
        }

        /// <summary>
        /// Supplies one MyEditor part whose ID is this part's ID followed by "_editorPart".
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            ArrayList parts = new ArrayList();
            MyEditor ep = new MyEditor();
            ep.ID = this.ID + "_editorPart";
            parts.Add(ep);
            return new EditorPartCollection(parts);
        }

        /// <summary>
        /// Runs for the postback raised by the "more" button, after CreateChildControls and before
        /// OnPreRender, so the rest of the request renders without the item limit and
        /// RenderContents no longer writes the button.
        /// </summary>
        private void More_Click(object sender, EventArgs e)
        {
            if (trace)
                dmp += "<li>More Clicked";

            this.showMore = 9999;
        }

        protected override void OnLoad(EventArgs e)
        {
            // Only records the stage and the connection flag in the trace buffer.
            this.dmp += "<li><b>OnLoad</b>" + "<li>Filter connected=" + this.isFilterProviderConnected;
        }
        /// <summary>
        /// Resolves every display setting from properties, options and query string, registers
        /// style sheets and scripts, and creates the dropdown and "more" controls. Several steps
        /// return early, leaving later settings at their defaults.
        /// </summary>
        protected override void CreateChildControls()
        {
            // "AEdisabled=1" in the query string or a title ending in "/disabled" switches the
            // part off, and OnPreRender and RenderContents then return at once.
            this.isDisabled = (this.Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled"));
            if (this.isDisabled)
                return;

            // Incremented before the ID is built, so the first instance gets "AeNav1"; the
            // hundredth gets "AeNav0" because 100 % 100 is 0.
            ElviTra.NavigatorInstanceCounter++;

            this.navigatorID = "AeNav" + (ElviTra.NavigatorInstanceCounter % 100).ToString();
            // "wp" in the query string marks tile mode, a non-empty "ifr" marks rendering inside a
            // hosting frame, and "AEtrace=1" turns tracing on before the options are read.
            this.isTile = (HttpContext.Current.Request.QueryString["wp"] != null);
            this.isSPFx = !String.IsNullOrEmpty(this.Page.Request.QueryString["ifr"]);
            this.trace = (this.Page.Request.QueryString["AEtrace"] == "1");

            this.menuLayout = _Layout;
            if (HttpContext.Current.Request.QueryString["menu"] != null)
            {
                string sLay = HttpContext.Current.Request.QueryString["menu"];
                // Enum.Parse compares names case-sensitively here and throws for any string that
                // is not a member name, for example "grid" instead of "Grid".
                this.menuLayout = (ElviTra.Layouts)Enum.Parse(typeof(ElviTra.Layouts), sLay);
            }

            this.iconLayout = _IconLayout;
            if (HttpContext.Current.Request.QueryString["icon"] != null)
            {
                string sLay = HttpContext.Current.Request.QueryString["icon"];
                this.iconLayout = (ElviTra.IconLayouts)Enum.Parse(typeof(ElviTra.IconLayouts), sLay);
            }

            this.hierarchy = _Hierarchy;
            if (HttpContext.Current.Request.QueryString["hierarchy"] != null)
            {
                string sHie = HttpContext.Current.Request.QueryString["hierarchy"];
                this.hierarchy = (ElviTra.Hierarchies)Enum.Parse(typeof(ElviTra.Hierarchies), sHie);
            }

            // Query string style values are HTML attribute encoded before they are stored, so they
            // fit inside the quoted style attributes built later.
            this.menuCSS = _MenuCSS;
            if (HttpContext.Current.Request.QueryString["menucss"] != null)
                this.menuCSS = HttpUtility.HtmlAttributeEncode(HttpContext.Current.Request.QueryString["menucss"]);

            this.menuItemCSS = _MenuItemCSS;
            if (HttpContext.Current.Request.QueryString["itemcss"] != null)
                this.menuItemCSS = HttpContext.Current.Request.QueryString["itemcss"];

            this.menuFolderCSS = _MenuFolderCSS;
            if (HttpContext.Current.Request.QueryString["sectioncss"] != null)
                this.menuFolderCSS = HttpUtility.HtmlAttributeEncode(HttpContext.Current.Request.QueryString["sectioncss"]);

            this.menuHeaderCSS = _MenuFolderCSS;
            if (HttpContext.Current.Request.QueryString["headercss"] != null)
                this.menuHeaderCSS = HttpUtility.HtmlAttributeEncode(HttpContext.Current.Request.QueryString["headercss"]);

            // Header and footer from the query string are HTML encoded, while the property values
            // are used as entered.
            this.headerText = _HeaderText;
            if (HttpContext.Current.Request.QueryString["header"] != null)
                this.headerText = HttpUtility.HtmlEncode(HttpContext.Current.Request.QueryString["header"]);

            this.footerText = _FooterText;
            if (HttpContext.Current.Request.QueryString["footer"] != null)
                this.footerText = HttpUtility.HtmlEncode(HttpContext.Current.Request.QueryString["footer"]);

            string sOptions = _Options;
            if (HttpContext.Current.Request.QueryString["options"] != null)
                sOptions = HttpContext.Current.Request.QueryString["options"];


            string webpartClass = "";

            bool hoverboxLayout = false;
            // Tile layouts get larger icon sizes before the options are parsed, so explicit size
            // options can still replace them.
            this.tilesLayout = (this.menuLayout == Layouts.Tiles || this.menuLayout == Layouts.SmallTiles);
            if (this.tilesLayout)
            {
                this.faIconSize = "34";
                this.maIconSize = "30";
            }
            // Link editing follows "Show my Links only" unless the "editlinks" option sets it.
            this.editLinks = _ShowMyLinksOnly;

            // Each entry is split at its first '=': "groupby=Category" gives name "groupby" and
            // value "Category", "a=b=c" gives value "b=c", and an entry with no '=' keeps the
            // whole text as its name with an empty value.
            foreach (string opt in sOptions.Split('|'))
            {
                string opt1 = opt;
                string opt2 = "";
                int nb = opt1.IndexOf("=");
                if (nb > 0)
                {
                    opt2 = opt1.Substring(nb + 1);
                    opt1 = opt1.Substring(0, nb);
                }

                // Names are matched without regard to case while values are compared as given;
                // unknown names fall through and are only traced, and a later entry with the same
                // name replaces an earlier one.
                switch (opt1.ToLower())
                {
                    case "columnheaders":
                        this.columnHeaders = opt2;
                        break;
                    case "columnheaderstyle":
                        this.columnHeaderStyle = opt2;
                        break;
                    case "showdocicons":
                        this.showDocIcons = opt2;
                        break;
                    case "foldericons":
                        this.folderIconColumn = opt2;
                        break;
                    case "groupby":
                        this.groupBy = opt2;
                        break;
                    case "groupbycolumns":
                        // Int32.Parse throws on a non-numeric value here and in the other numeric
                        // options, which ends CreateChildControls with an exception.
                        this.nbrGroupByColumns = Int32.Parse(opt2);
                        break;
                    case "groupcontainer":
                        this.groupContainer = opt2;
                        // A value such as "<div class=g>~</div>" splits into the opening tag
                        // before '~' and the closing tag after it.
                        if (this.groupContainer.Contains("~"))
                        {
                            int p = this.groupContainer.IndexOf("~");
                            this.groupContainerEndTag = this.groupContainer.Substring(p + 1);
                            this.groupContainer = this.groupContainer.Substring(0, p);
                        }
                        break;
                    case "groupvertical":
                        this.nbrGroupVerticalColumns = Int32.Parse(opt2);
                        // A positive column count replaces any group container set earlier with a
                        // floating div.
                        if (this.nbrGroupVerticalColumns > 0)
                        {
                            this.groupVertical = true;
                            this.groupContainer = "<div style='float:left'>";
                            this.groupContainerEndTag = "</div>";
                        }
                        break;
                    case "popup":
                        // Only "1" opens links in a dialog, but popupRefresh is set for any value
                        // given.
                        this.openLinkInDialog = (opt2 == "1");
                        this.popupRefresh = true;
                        break;
                    case "popupwidth":
                        this.popW = opt2;
                        break;
                    case "popupheight":
                        this.popH = opt2;
                        break;
                    case "refresh":
                        this.refreshCallback = (opt2 == "1");
                        break;
                    case "activeitem":
                        this.selectedItem = opt2;
                        // The special value "menuid" takes the active item from the "menuid" query
                        // value instead.
                        if (this.selectedItem == "menuid")
                            this.selectedItem = HttpContext.Current.Request.QueryString["menuid"];
                        break;
                    case "icon":
                        this.defaultIcon = opt2;
                        break;
                    case "iconsize":
                        // Stored as an attribute fragment, so "iconsize=24" becomes " width=24"
                        // and is appended directly into img tags.
                        this.iconSize = " width=" + opt2;
                        break;
                    case "iconcolumn":
                        this.iconColumn = opt2;
                        break;
                    case "bullet":
                        this.bullet = opt2;
                        break;
                    case "targettemplate":
                        this.targetTemplate = opt2;
                        break;
                    case "hierarchycolumn":
                        this.hierarchyColumn = opt2;
                        break;
                    case "sortcolumn":
                        this.sortColumn = opt2;
                        break;
                    case "extracolumn":
                        this.extraColumn = opt2;
                        break;
                    case "extraformat":
                        this.extraFormat = opt2;
                        break;
                    case "extrapopup":
                        this.extraPopup = (opt2 == "1");
                        break;
                    case "template":
                        this.menuTemplate = opt2;
                        break;
                    case "groupcolumn":
                        this.groupColumn = opt2;
                        break;
                    case "bgcolor":
                        this.defaultBGcolor = opt2;
                        break;
                    case "caml":
                        this.customCaml = opt2;
                        break;
                    case "scope":
                        this.viewScope = opt2;
                        break;
                    case "folder":
                        this.selectedFolder = opt2;
                        break;
                    case "more":
                        // A limit below 9999 causes the "more" link button to be added later for
                        // the List layout.
                        this.showMore = Int32.Parse(opt2);
                        break;
                    case "moretext":
                        this.showMoreText = opt2;
                        break;
                    case "security":
                        this.security = Int32.Parse(opt2);
                        break;
                    case "fontawesome":
                        this.fontAwesome = (opt2 == "1");
                        break;
                    case "faiconsize":
                        this.faIconSize = opt2;
                        break;
                    case "defaultview":
                        this.defaultView = opt2;
                        break;
                    case "hide":
                        // "hide=3" disables the part on a first request and "hide=2" hides it when
                        // no items are listed. Any value from a connected field provider disables
                        // it regardless of the option's value; both early returns also skip the
                        // remaining options and all later setup.
                        if (opt2 == "3" && !this.Page.IsPostBack)
                        {
                            this.isDisabled = true;
                            return;
                        }

                        if (!string.IsNullOrEmpty(this.myFieldValue))
                        {
                            this.isDisabled = true;
                            return;
                        }

                        this.hideWebpartIfEmpty = (opt2 == "2");
                        break;
                    case "filter":
                        this.filterColumn = opt2;
                        break;
                    case "filters":
                        // The value splits on ';', so "filters=A;B" adds "A" and "B", and
                        // hasFilters is set even if the value is empty.
                        foreach (string f in opt2.Split(';'))
                        {
                            this.Filters.Add(f);
                        }
                        this.hasFilters = true;
                        break;
                    // recall that "folder" is taken !
                    case "folders":
                        this.useFolders = opt2 == "1";
                        break;
                    case "indentfolders":
                        this.indentFolders = opt2 == "1";
                        break;
                    case "indent":
                        this.folderIndent = Int32.Parse(opt2);
                        break;
                    case "orfilter":
                        this.orFilter = (opt2 == "1");
                        break;
                    case "bgsize":
                        this.backgroundSize = opt2;
                        break;
                    case "bulletstyle":
                        this.bulletStyle = opt2;
                        break;
                    case "wpclass":
                        webpartClass = opt2;
                        break;
                    case "disabledstyle":
                        this.disabledStyle = opt2;
                        break;
                    case "colorfield":
                        this.colorFieldEnabled = (opt2 == "1");
                        break;
                    case "showall":
                        this.showUnlinkedItems = (opt2 == "1");
                        break;
                    case "overlay":
                        this.overlay = opt2;
                        break;
                    case "showtip":
                        this.showTip = (opt2 == "1");
                        break;
                    case "officewebapps":
                        this.office365Links = (opt2 == "1");
                        break;
                    case "editlinks":
                        this.editLinks = (opt2 == "1");
                        break;
                    case "body":
                        this.notesField = opt2;
                        break;
                    case "noaccess":
                        this.noAccessMessage = opt2.Replace("'", "&quot;");
                        break;
                    case "messagetitle":
                        this.messageTitle = opt2;
                        break;
                    case "officefabricicons":
                        this.officeFabricIcons = (opt2 == "1");
                        break;
                    case "tilesize":
                        // Marks a custom tile size, so RenderContents slides tiles up by tileSize
                        // pixels on hover instead of the fixed 120.
                        this.tileSize = 75;
                        Int32.TryParse(opt2, out this.tileSize);
                        this.customTileSize = true;
                        break;
                    case "boxhover":
                        hoverboxLayout = (opt2 == "1");
                        break;
                    case "tooltip":
                        this.cssTooltip = (opt2 == "1");
                        break;
                    case "corners":
                        borderRadius = opt2;
                        break;
                    case "css":
                        cssStyle = opt2;
                        break;
                    case "trace":
                        trace = (opt2 == "1");
                        break;
                }

                // Every entry is traced, including unknown names and the empty entry produced by
                // an empty options string.
                this.dmp += "<li>Option " + opt1 + "=" + opt2;
            }

            // A footer such as "Links/target=main" becomes footer "Links" with frameTarget "main";
            // "/trace" is removed first, and 8 is the length of "/target=".
            if (this.footerText.Contains("/target="))
            {
                this.footerText = this.footerText.Replace("/trace", "");
                int nb3 = this.footerText.IndexOf("/target=");
                this.frameTarget = this.footerText.Substring(nb3 + 8);
                this.footerText = this.footerText.Substring(0, nb3);
            }


            if (this.trace)
            {
                this.dmp += "<li><b>CreateChildControls</b>";
                this.dmp += "<li>Version=" + version;
                this.dmp += "<li>Filter connected=" + this.isFilterProviderConnected;
                this.dmp += "<li>Navigator ID=" + this.navigatorID;
            }

            // The per-instance hover class, for example "aehiliteAeNav3", keeps the hover CSS
            // written in OnPreRender from reaching other instances on the page.
            this.hiliteClass = "aehilite" + navigatorID;
            this.debug = HttpContext.Current.Request.QueryString["debug"];
            // "debug=a" ends setup here, before the farm version, locale, paths, style sheets and
            // controls are set, so SPVersion stays 0 for the rest of the request.
            if (debug == "a")
                return;

            this.SPVersion = SPFarm.Local.BuildVersion.Major;
            this.SPBuild = SPFarm.Local.BuildVersion.Build;

            if (this.trace)
            {
                this.dmp += "<li>SP Version=" + SPVersion + "|Build=" + SPBuild;
            }

            // A user whose UI culture differs from the web's language is treated as multilingual,
            // which picks the second half of a folder name split by '¦' later on.
            int lcid = CultureInfo.CurrentUICulture.LCID;
            this.userLocale = CultureInfo.CurrentUICulture.Name;
            this.localeTitleField = this._TitleField + "_" + this.userLocale;

            uint siteLocale = SPContext.Current.Web.Language;
            this.userMUI = (lcid != siteLocale);

            if (this.trace)
            {
                this.dmp += "<li>User Locale=" + lcid + "|" + this.userLocale + "|MUI=" + this.userMUI;
                this.dmp += "<li>Site Locale=" + siteLocale;
            }

            // Farms with major version 15 or later use the versioned layouts folder; older farms
            // keep the plain paths.
            if (SPVersion >= 15)
            {
                this.imagePath = "/_layouts/15/images/";
                this.layouts = "/_layouts/15";
            }
            else
            {
                this.imagePath = "/_layouts/images/";
            }

            // A bare file name such as "arrow.gif" becomes "/_layouts/images/arrow.gif"; values
            // containing '/', the value "none" and text without a dot, such as an HTML entity, are
            // left as they are.
            if (!this.bullet.Contains("/") && this.bullet != "none" & this.bullet.Contains("."))
            {
                this.bullet = "/_layouts/images/" + this.bullet;
            }

            // For the dropdown box, a header such as "Choose a page|-- select --" shows "Choose a
            // page" in a div styled by menuCSS and uses "-- select --" as the blank entry text.
            if (this.menuLayout == Layouts.DropdownBox)
            {
                bool headerOpened = false;
                if (!String.IsNullOrEmpty(this.headerText))
                {
                    string[] hs = this.headerText.Split('|');
                    if (hs.Length > 1)
                        this.dropdownBoxEmptyValue = hs[1];

                    if (!String.IsNullOrEmpty(hs[0]))
                    {
                        this.Controls.Add(new LiteralControl("<div style='" + this.menuCSS + "'>" + hs[0]));
                        headerOpened = true;
                    }
                }

                // The dropdown starts without postback and view state; OnPreRender enables both
                // once the part is connected as a filter provider, and the onChange handler calls
                // AENAopenLink from the script RenderContents writes.
                this.linkCombo = new DropDownList();
                this.linkCombo.CssClass = "UserInput";
                this.linkCombo.AutoPostBack = false;
                this.linkCombo.EnableViewState = false;
                this.linkCombo.Attributes["onChange"] = "AENAopenLink(this.options[this.options.selectedIndex].value,this);";
                // With "boxhover=1" the list expands while the mouse is over it through
                // AENAopenDDL and shrinks again through AENAcloseDDL.
                if (hoverboxLayout)
                {
                    linkCombo.Attributes["onMouseOver"] = "AENAopenDDL(this);";
                    linkCombo.Attributes["onMouseOut"] = "AENAcloseDDL(this);";
                }
                linkCombo.Attributes.Add("style", this.menuItemCSS);

                // Add the ListControl to the page.
                this.Controls.Add(linkCombo);

                // Closes the div opened for the header only when one was opened.
                if (headerOpened)
                    this.Controls.Add(new LiteralControl("</div>"));
            }
            else if (this.menuLayout == Layouts.FlyoutMenu)
            {
                // Flyout menus use FlyoutMenu.css unless menuCSS names a .css file; a name without
                // '/' resolves under the images path, for example
                // "/_layouts/15/images/JalmeVia/FlyoutMenu.css".
                string cssUrl = "FlyoutMenu.css";
                if (menuCSS.EndsWith(".css"))
                    cssUrl = menuCSS;

                if (!cssUrl.Contains("/"))
                    cssUrl = this.imagePath + "JalmeVia/" + cssUrl;

                CssRegistration.Register(cssUrl);
            }
            else if (this.menuLayout == Layouts.DropdownMenu)
            {
                // Same resolution as the flyout menu with DropdownMenu.css as default, but a
                // registration failure is written into the output instead of being thrown.
                string cssUrl = "DropdownMenu.css";

                try
                {
                    if (menuCSS.EndsWith(".css"))
                        cssUrl = menuCSS;

                    if (!cssUrl.Contains("/"))
                        cssUrl = this.imagePath + "JalmeVia/" + cssUrl;

                    CssRegistration.Register(cssUrl);
                }
                catch (Exception eCSS)
                {
                    this.lit += "<br>CSS file not found:" + cssUrl + "<br>" + eCSS.Message;
                }
            }
            else
            {
                // Other layouts register a style sheet only when menuCSS names a .css file.
                if (menuCSS.EndsWith(".css"))
                {
                    string cssUrl = menuCSS;

                    try
                    {
                        if (!cssUrl.Contains("/"))
                            cssUrl = this.imagePath + "JalmeVia/" + cssUrl;
                        CssRegistration.Register(cssUrl);

                    }
                    catch (Exception eCSS)
                    {
                        this.lit += "<br>CSS file not found:" + cssUrl + "<br>" + eCSS.Message;
                    }
                }
            }


            // The "more" button is created only for the List layout with a limit set;
            // RenderContents writes it after the menu HTML under the same condition.
            if (this.showMore < 9999 && this.menuLayout == Layouts.List)
            {
                this.linkMore.ID = "AENAMoreButton";
                this.linkMore.Text = this.showMoreText;
                this.linkMore.Click += new EventHandler(More_Click);
                this.Controls.Add(linkMore);
            }

            // On a postback of a connected filter, an event argument such as "AELink_Sales" sets
            // the filter value to "Sales"; 7 is the length of "AELink_".
            if (this.Page.IsPostBack)
            {
                if (this.isFilterProviderConnected)
                {
                    if (this.trace)
                    {
                        dmp += "<li>postback..";
                    }

                    if (HttpContext.Current.Request["__EVENTARGUMENT"] != null && !String.IsNullOrEmpty(HttpContext.Current.Request["__EVENTARGUMENT"]))
                    {
                        string eventarg = HttpContext.Current.Request["__EVENTARGUMENT"];

                        if (this.trace)
                        {
                            dmp += "eventarg=" + eventarg;
                        }

                        if (eventarg.StartsWith("AELink_"))
                        {
                            this.myFilterValue = eventarg.Substring(7);
                            if (this.trace)
                            {
                                dmp += ".." + this.myFilterValue;
                            }
                        }
                    }
                }
            }

            // Table layouts receive menuCSS as an inline style on their container table.
            if (!string.IsNullOrEmpty(this.menuCSS))
                this.tableStyle = " style='" + this.menuCSS + "'";

            // The "wpclass" option replaces the default CSS classes of the part.
            if (!string.IsNullOrEmpty(webpartClass))
                this.CssClass = webpartClass;
            else
                this.CssClass = "AENavigator AEWebpart";


            string wpCurly = HttpContext.Current.Request.QueryString["curly"];
            this.curlyCorners = (wpCurly == "1");

            // "curly=1" registers the jQuery library and the corner plugin, each under its own URL
            // as key so a page with several instances loads each script once.
            if (this.curlyCorners)
            {
                string jqueryUrl = "https://ajax.googleapis.com/ajax/libs/jquery/1.8.2/jquery.min.js";
                if (!this.Page.ClientScript.IsClientScriptBlockRegistered(jqueryUrl))
                {
                    string jScript = string.Format("<script language='javascript' src='{0}'></script>", jqueryUrl);
                    this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), jqueryUrl, jScript);
                }

                string cornerUrl = this.imagePath + "JalmeVia/jquery.corner.js";
                if (!this.Page.ClientScript.IsClientScriptBlockRegistered(cornerUrl))
                {
                    string jScript = string.Format("<script language='javascript' src='{0}'></script>", cornerUrl);
                    this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), cornerUrl, jScript);
                }
            }

            // The icon font style sheet is registered when any feature that emits its icon classes
            // is active: the option, a {faicon} placeholder, a "fa-" bullet or link editing.
            if (this.fontAwesome || this.menuTemplate.Contains("{faicon}") || this.bullet.StartsWith("fa-") || this.editLinks)
            {
                CssRegistration.Register("//maxcdn.bootstrapcdn.com/font-awesome/4.7.0/css/font-awesome.min.css");
            }

            // The Fabric icon style sheet is registered only on farms newer than major version 14.
            if (this.officeFabricIcons && SPVersion > 14)
            {
                CssRegistration.Register("https://static2.sharepointonline.com/files/fabric/office-ui-fabric-core/9.6.1/css/fabric.min.css");
            }

            this.nbrColumns = this._NbrColumns;
            if (!String.IsNullOrEmpty(HttpContext.Current.Request.QueryString["columns"]))
            {
                // Int32.Parse throws when "columns" is not a number.
                this.nbrColumns = Int32.Parse(HttpContext.Current.Request.QueryString["columns"]);
            }

            this.hoverColor = this._HoverColor;
            if (!String.IsNullOrEmpty(HttpContext.Current.Request.QueryString["hovercolor"]))
            {
                this.hoverColor = HttpUtility.HtmlEncode(HttpContext.Current.Request.QueryString["hovercolor"]);
            }


            // "newwindow=1" can only switch opening in a new window on; it cannot override a true
            // property.
            this.openNewWindow = this._OpenNewWindow;
            if (this.Page.Request.QueryString["newwindow"] == "1")
            {
                this.openNewWindow = true;
            }

        }

        /// <summary>
        /// Checks the license, opens the site and list, runs the item query that fits the
        /// configuration and builds the menu HTML into lit; failures turn into messages in lit
        /// rather than exceptions.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (this.isDisabled)
                return;

            if (this.trace)
            {
                this.dmp += "<li><b>OnPreRender</b>";
                this.dmp += "<li>..Filter Connected=" + this.isFilterProviderConnected;
            }

            // A Template layout without a template shows only a prompt and builds nothing.
            if (this.menuLayout == Layouts.Template && string.IsNullOrEmpty(this.menuTemplate))
            {
                this.lit = "Please define the menu template!";
                return;
            }

            // A connected dropdown posts back on change and keeps its items in view state, so the
            // next request's ParameterValues sees the new selection.
            if (this.menuLayout == Layouts.DropdownBox)
            {
                if (this.isFilterProviderConnected)
                {
                    this.linkCombo.AutoPostBack = true;
                    this.linkCombo.EnableViewState = true;
                    if (this.trace)
                    {
                        dmp += "<li>Combovalue=" + linkCombo.SelectedValue;
                    }
                }
            }

            // get expiration date
            string wpLicKey = ConfigurationSettings.AppSettings["AENA"];
            // On first use with no "AENA" application setting, the current time is stored as
            // install date; personalization is marked dirty only when a WebPartManager exists, and
            // failures are written into the output.
            if (this.InstallDate == DateTime.MinValue && String.IsNullOrEmpty(wpLicKey))
            {
                try
                {
                    bool allow = false;
                    WebPartManager manager = WebPartManager.GetCurrentWebPartManager(this.Page);
                    allow = (manager != null);
                    this.InstallDate = DateTime.Now;
                    if (allow)
                    {
                        this.SetPersonalizationDirty();
                    }
                }
                catch (Exception ePM)
                {
                    lit += "Web Part Manager:" + ePM.Message;
                }
            }
            // Key sources, first non-empty wins: the LicenseKey property, the "AENA" and "AEWB"
            // application settings, the License.txt file, and in tile mode the "lk" query value.
            wpLicKey = this._LicenseKey;
            if (String.IsNullOrEmpty(wpLicKey))
            {
                wpLicKey = ConfigurationSettings.AppSettings["AENA"];
            }

            if (String.IsNullOrEmpty(wpLicKey))
            {
                wpLicKey = ConfigurationSettings.AppSettings["AEWB"];
            }

            if (String.IsNullOrEmpty(wpLicKey))
            {
                try
                {
                    // The mapped layouts path has its "\14" segment swapped for the farm's
                    // version, its last segment dropped and "\Features\JalmeVia\License.txt"
                    // appended, so "X\LAYOUTS" becomes "X\Features\JalmeVia\License.txt".
                    string dirPath = HttpContext.Current.Server.MapPath("~\\_layouts");
                    if (SPVersion == 15)
                        dirPath = dirPath.Replace("\\14", "\\15");
                    else if (SPVersion == 16)
                        dirPath = dirPath.Replace("\\14", "\\16");

                    if (this.trace)
                    {
                        this.dmp += "<li>Feature Folder=" + dirPath;
                    }
                    int ip = dirPath.LastIndexOf("\\");
                    string licFile = dirPath.Substring(0, ip) + "\\Features\\JalmeVia\\License.txt";

                    if (this.trace)
                    {
                        this.dmp += "<br>LicFile=" + licFile;
                    }

                    // The whole file is read as the key; a missing or unreadable file is only
                    // traced and leaves the key empty.
                    StreamReader sr = new StreamReader(licFile);
                    wpLicKey = sr.ReadToEnd();
                    if (this.trace)
                        this.dmp += "<br>LicKey=[" + (String.IsNullOrEmpty(wpLicKey) ? "" : "***") + "]";
                    sr.Close();
                }
                catch (Exception eLic)
                {
                    if (this.trace)
                        this.dmp += "<li>License File Read Error:" + eLic.Message;
                }
            }

            if (String.IsNullOrEmpty(wpLicKey) && this.isTile)
            {
                wpLicKey = HttpContext.Current.Request.QueryString["lk"];
            }

            // Without a key, a normal page counts days since the install date: after 30 days an
            // expiry message is set, otherwise the part counts as licensed, so 12 days in leaves
            // "18 days left". Tile mode without a key stays unlicensed but continues.
            if (string.IsNullOrEmpty(wpLicKey))
            {
                if (!this.isTile)
                {
                    TimeSpan diff = DateTime.Now - this._InstallDate;
                    if (diff.Days > 30)
                    {
                        this.lic = "30 day Evaluation period has expired!";
                    }
                    else
                    {
                        this.Licensed = 4;
                        licenseInfo = "30 day Evaluation period: " + (30 - diff.Days) + " days left";
                    }

                }
            }
            else
            {
                try
                {
                    licenseInfo = "";
                    this.lic = "Invalid License Key";
                    // The key is split on '-' and needs at least six parts; a shorter key or
                    // non-numeric parts throw into the catch, which sets "License Key Error".
                    string[] ps = wpLicKey.Split('-');
                    if ((ps[0] == "AENA" && (ps[1] == "2" || ps[1] == "3")) || (ps[0] == "AEWB"))
                    {
                        int mon = Int32.Parse(ps[2]);
                        int day = Int32.Parse(ps[3]);
                        int typ = Int32.Parse(ps[4]);
                        // On farm major version 16, a key whose fourth part is below a fixed
                        // threshold is rejected unless its type part is 11, with a higher
                        // threshold when the build number is above 10000.
                        if (this.SPVersion == 16 && this.SPBuild > 10000 && day < 28130 && typ != 11)
                            this.lic = "No valid SP 2019 License Key";
                        else if (this.SPVersion == 16 && day < 27254 && typ != 11)
                            this.lic = "No valid SP 2016 License Key";
                        else
                        {
                            // The checksum adds the three numeric parts and two values from the
                            // third and fourth characters of the prefix, modulo 999; the "AEWB"
                            // prefix uses only the second and third parts modulo 99. It must equal
                            // the sixth part.
                            int e1 = (ps[0][2] - 64) * 1000;
                            int e2 = ps[0][3] - 64;
                            int sum = (mon + day + typ + e1 + e2) % 999;
                            if (ps[0] == "AEWB")
                                sum = (mon + day) % 99;

                            if (sum == Int32.Parse(ps[5]))
                            {
                                // With a matching checksum, the fourth part is compared with the
                                // days elapsed since a fixed reference date; while it is not
                                // passed the part is licensed, and type 11 also reports the days
                                // remaining.
                                DateTime d01 = new DateTime(1951, 10, 17);
                                TimeSpan diff = DateTime.Now - d01;
                                int day01 = diff.Days;
                                if (day01 <= day)
                                {
                                    this.lic = "";
                                    this.Licensed = 4;
                                    if (typ == 11)
                                        this.lic = "Evaluation copy:" + (day - day01) + " days left";
                                }
                                else
                                {
                                    this.lic = "Trial License has expired!";
                                }
                            }
                        }
                    }
                }
                catch
                {
                    this.lic = "License Key Error";
                }
            }

            // An unlicensed normal page builds no menu; lic then carries the evaluation notice
            // that RenderContents writes.
            if (this.Licensed == 0 && !this.isTile)
            {
                this.lic += "<br><b><a href='http://www.northwind-software.example/apps/page.asp?Q=5833'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2024 <a href='http://www.northwind-software.example'>NORTHWIND SOFTWARE</a>)";
                return;
            }

            SPSite site = null;
            bool siteIsDifferent = false;
            try
            {
                // A site name starting with "http" opens a separate site collection and its root
                // web; any other name opens a web of the current site collection by relative URL;
                // no name uses the current web.
                this.siteName = this._SiteName;
                if (HttpContext.Current.Request.QueryString["site"] != null)
                    siteName = HttpContext.Current.Request.QueryString["site"];

                if (!String.IsNullOrEmpty(siteName))
                {
                    if (siteName.StartsWith("http"))
                    {
                        siteIsDifferent = true;
                        site = new SPSite(siteName);
                        myWeb = site.OpenWeb();
                    }
                    else
                    {
                        site = SPContext.Current.Site;
                        myWeb = site.OpenWeb(siteName);
                    }
                }
                else
                {
                    myWeb = SPContext.Current.Web;
                }

                // The "list" query value replaces the ListName property.
                this.listName = this._ListName;
                if (HttpContext.Current.Request.QueryString["list"] != null)
                    this.listName = HttpContext.Current.Request.QueryString["list"];

                if (!String.IsNullOrEmpty(listName))
                {
                    if (String.IsNullOrEmpty(this._URLField))
                    {
                        this.lit += "Please define the URL Field";
                        return;
                    }

                    try
                    {
                        // "[filter]" takes the list name from the connected field provider and
                        // quietly builds nothing without one; any other bracketed name reads the
                        // query value it names, so "[lst]" with "?lst=Links" gives "Links".
                        if (listName == "[filter]")
                        {
                            if (!String.IsNullOrEmpty(this.myFieldValue))
                            {
                                this.listName = this.myFieldValue;
                            }
                            else
                            {
                                if (this.trace)
                                    this.dmp += "Web Part not connected or no value transmitted.";

                                return;
                            }
                        }
                        else if (listName.StartsWith("[") && listName.EndsWith("]"))
                        {
                            this.listName = HttpContext.Current.Request.QueryString[listName.Substring(1, listName.Length - 2)];
                        }

                        if (trace)
                        {
                            this.dmp += "<li>ListName=" + HttpUtility.HtmlEncode(this.listName);
                        }

                        // "Links/Sales" selects list "Links" and restricts the menu to its folder
                        // "Sales".
                        if (this.listName.Contains("/"))
                        {
                            int f0 = this.listName.IndexOf("/");
                            this.selectedFolder = this.listName.Substring(f0 + 1);
                            if (this.trace)
                            {
                                this.dmp += "<li>Folder=" + this.selectedFolder;
                            }
                            this.listName = this.listName.Substring(0, f0);
                        }

                        // URL of the list under "/Lists/", used only to build the links to
                        // NewForm.aspx.
                        string listUrl = myWeb.Url + "/Lists/" + listName + "/";

                        // The indexer throws when no list has this title, which the outer catch
                        // reports as "Sharepoint List not found".
                        this.myList = myWeb.Lists[this.listName];
                        // Name of the list's root folder; the folder hierarchy keeps only folders
                        // whose parent has this name, meaning top-level folders.
                        string internalListName = this.myList.RootFolder.Name;
                        if (this.trace)
                        {
                            this.dmp += "<li>Internal List Name=" + internalListName;
                        }

                        int listType = (int)this.myList.BaseTemplate;
                        if (trace)
                        {
                            this.dmp += "<li>List Type=" + listType;
                        }

                        this.isDocumentLibrary = (this.myList.BaseTemplate == SPListTemplateType.DocumentLibrary);

                        // Each flag records whether an optional column exists, so later code reads
                        // those columns only when they are present.
                        this.hasGroupField = this.myList.Fields.ContainsField(this.groupColumn);
                        this.hasColorField = this.colorFieldEnabled && this.myList.Fields.ContainsField("Color");

                        this.hasNewWindowField = this.myList.Fields.ContainsField("Open link in new window");
                        this.hasIconField = this.myList.Fields.ContainsField(this.iconColumn);
                        this.hasAttachField = this.myList.Fields.ContainsField("Attachments");
                        this.hasClickField = this.myList.Fields.ContainsField("Clicks");
                        this.hasIconSizeField = this.myList.Fields.ContainsField("IconSize");
                        this.hasTitleField = this.myList.Fields.ContainsField(this._TitleField);
                        this.hasTooltipField = this.myList.Fields.ContainsField("Tooltip");

                        this.usesDetailView = this._URLField.ToLower().StartsWith("detailview");
                        this.usesTargetTemplate = !(string.IsNullOrEmpty(this.targetTemplate));
                        // Only users allowed to add items get the add-new and edit-list links at
                        // the bottom.
                        isListAuthor = this.myList.DoesUserHavePermissions(SPBasePermissions.AddListItems);


                        string itemUrl = this.myList.DefaultViewUrl;
                        // Edit form URL, and the current page address in two escaped forms for
                        // return links: quotes become %27, and the second form also turns '&' into
                        // %26 so it fits inside a Source parameter.
                        editItemURL = myWeb.Url + "/" + this.myList.Forms[PAGETYPE.PAGE_EDITFORM].Url;

                        referrer = "&Source=" + HttpContext.Current.Request.Url.PathAndQuery.Replace("'", "%27");
                        referrerUrl = HttpContext.Current.Request.Url.PathAndQuery.Replace("&", "%26").Replace("'", "%27");

                        // Without the URL column, a detail view URL field or a target template
                        // there is nothing to link to, so building stops with a message.
                        if (!this.myList.Fields.ContainsField(this._URLField) && !this.usesDetailView && !this.usesTargetTemplate)
                        {
                            this.lit += "<br>Link URL column not found!";
                            return;
                        }

                        bool useFolderIcons = this.myList.Fields.ContainsField(this.folderIconColumn);

                        if (this.trace)
                        {
                            this.dmp += "<li>Menu Layout=" + this.menuLayout;
                        }

                        // get data

                        SPListItemCollection items = null;
                        // "edit=yes" in the query string shows the add-new links even when the
                        // property is off.
                        bool addNew = this._AddNewItem;
                        if (this.Page.Request.QueryString["edit"] == "yes")
                            addNew = true;

                        // View name sources in rising priority: the ViewName property, the
                        // "viewname" query value, and in tile mode the "view" query value.
                        string viewName = this._ViewName;
                        if (HttpContext.Current.Request.QueryString["viewname"] != null)
                            viewName = HttpContext.Current.Request.QueryString["viewname"];
                        if (this.isTile && HttpContext.Current.Request.QueryString["view"] != null)
                            viewName = HttpContext.Current.Request.QueryString["view"];

                        string viewQuery = "";
                        if (!string.IsNullOrEmpty(viewName))
                        {
                            // "[filter]" uses the connected field provider's value and falls back
                            // to the "defaultview" option; other bracketed names read the query
                            // value they name.
                            if (viewName == "[filter]")
                            {
                                if (!string.IsNullOrEmpty(this.myFieldValue))
                                {
                                    viewName = this.myFieldValue;
                                }
                                else
                                {
                                    if (this.trace)
                                        this.dmp += "<br>Web Part not connected or no value transmitted.";

                                    viewName = this.defaultView;
                                }

                            }
                            else if (viewName.StartsWith("[") && viewName.EndsWith("]"))
                            {
                                viewName = HttpContext.Current.Request.QueryString[viewName.Substring(1, viewName.Length - 2)];
                            }

                            try
                            {
                                if (trace)
                                {
                                    this.dmp += "<li>ViewName=" + HttpUtility.HtmlEncode(viewName);
                                }

                                // Looking up a missing view throws, and the catch reports
                                // "Sharepoint View not found" and stops building.
                                SPView view = this.myList.Views[viewName];
                                // For add-new links the edit list link points at the chosen view's
                                // page, so ".../Lists/Links/AllItems.aspx" with view "Team"
                                // becomes ".../Lists/Links/Team.aspx".
                                if (addNew)
                                {
                                    int indx = this.myList.DefaultViewUrl.LastIndexOf("/");
                                    itemUrl = this.myList.DefaultViewUrl.Substring(0, indx) + "/" + viewName + ".aspx";
                                }

                                uint rowLimit = view.RowLimit;

                                // The "scope" option changes the scope of the view object used for
                                // this query: "flat", "recursive" or "recursiveall".
                                if (this.viewScope == "flat")
                                {
                                    view.Scope = SPViewScope.FilesOnly;
                                }
                                else if (this.viewScope == "recursive")
                                {
                                    view.Scope = SPViewScope.Recursive;
                                }
                                else if (this.viewScope == "recursiveall")
                                {
                                    view.Scope = SPViewScope.RecursiveAll;
                                }

                                if (this.trace)
                                {
                                    this.dmp += "<li>View Scope=" + view.Scope;
                                }

                                // The full view CAML is kept in viewCaml, while viewQuery is cut
                                // down below to the condition inside Where.
                                viewQuery = view.Query;
                                this.viewCaml = viewQuery;
                                if (this.trace)
                                {
                                    this.dmp += "<li>View CAML=" + viewQuery.Replace("<", "&lt;").Replace(">", "&gt;");
                                }

                                // store the View CAML orderby
                                int p1 = viewQuery.IndexOf("<OrderBy");
                                // For "<OrderBy><FieldRef
                                // Name='Title'/></OrderBy><Where>...</Where>", p1 is 0 and the
                                // length adds 10, the length of "</OrderBy>", so the whole OrderBy
                                // element is kept.
                                if (p1 >= 0)
                                {
                                    int p2 = viewQuery.IndexOf("</OrderBy>");
                                    this.viewOrder = viewQuery.Substring(p1, p2 - p1 + 10);
                                    if (this.trace)
                                    {
                                        this.dmp += "<br>View CAML OrderBy=" + this.viewOrder.Replace("<", "&lt;").Replace("<", "&lt;");
                                    }
                                }

                                // Keeps only the text between "<Where>" (7 characters) and
                                // "</Where>", so the condition can later be combined with a column
                                // condition inside <And>.
                                p1 = viewQuery.IndexOf("<Where>");
                                if (p1 >= 0)
                                {
                                    int p2 = viewQuery.IndexOf("</Where>");
                                    viewQuery = viewQuery.Substring(p1 + 7, p2 - p1 - 7);
                                    if (this.trace)
                                    {
                                        this.dmp += "<br>View CAML WHERE=" + viewQuery.Replace(">", "&gt;").Replace("<", "&lt;");
                                    }
                                }

                                // For these scopes items come from the view itself; on a Links
                                // list with the standard URL field, the URL column is added to the
                                // view's fields and the view is saved when missing, so each item
                                // carries its link.
                                if (view.Scope == SPViewScope.FilesOnly || view.Scope == SPViewScope.Recursive)
                                {
                                    if (this.myList.BaseTemplate == SPListTemplateType.Links && this.URLField == "URL")
                                    {
                                        bool hasUrlField = false;
                                        foreach (string viewField in view.ViewFields)
                                        {
                                            if (trace)
                                            {
                                                dmp += "<li>View field=" + viewField;
                                            }
                                            if (viewField == "URL")
                                            {
                                                hasUrlField = true;
                                            }
                                        }

                                        if (!hasUrlField)
                                        {
                                            view.ViewFields.Add("URL");
                                            myWeb.AllowUnsafeUpdates = true;
                                            view.Update();
                                        }
                                    }

                                    items = this.myList.GetItems(view);
                                }
                                else
                                {
                                    // Other scopes run the view's CAML through an SPQuery limited
                                    // to the view's row limit.
                                    SPQuery query = new SPQuery();
                                    query.Query = view.Query;
                                    query.RowLimit = rowLimit;
                                    items = this.myList.GetItems(query);
                                }

                                if (this.trace)
                                {
                                    this.dmp += "<br>View Item Limit=" + rowLimit;
                                }
                            }
                            catch (Exception unErr)
                            {
                                this.lit += "<br>Sharepoint View not found: " + HttpUtility.HtmlEncode(viewName);
                                this.dmp += "<li>" + unErr.Message;

                                return;
                            }
                        }
                        else if (!string.IsNullOrEmpty(this.customCaml))
                        {
                            // Placeholders such as "{dept}" are replaced by the XML-escaped query
                            // value of that name, so "?dept=R&D" inserts "R&amp;D"; "[filter]"
                            // takes the escaped field provider value.
                            if (this.customCaml.Contains("{"))
                            {
                                foreach (string qitem in HttpContext.Current.Request.QueryString)
                                {
                                    this.customCaml = this.customCaml.Replace("{" + qitem + "}", System.Security.SecurityElement.Escape(HttpContext.Current.Request.QueryString[qitem].ToString()));
                                }
                            }

                            if (this.customCaml.Contains("[filter]"))
                            {
                                this.customCaml = this.customCaml.Replace("[filter]", System.Security.SecurityElement.Escape(this.myFieldValue));
                            }

                            SPQuery query = new SPQuery();
                            // CAML that already contains an OrderBy is used as written and must
                            // carry its own Where element; otherwise it is wrapped in Where.
                            if (this.customCaml.Contains("<OrderBy>"))
                            {
                                query.Query = this.customCaml;
                            }
                            else
                            {
                                query.Query = "<Where>" + this.customCaml + "</Where>";
                            }
                            items = this.myList.GetItems(query);
                            if (this.trace)
                            {
                                this.dmp += "<li>Custom CAML=" + this.customCaml.Replace("<", "&lt;").Replace(">", "&gt;");
                            }
                        }
                        else if (this.useFolders)
                        {
                            items = this.myList.Folders;
                        }
                        else if (this.hierarchy == Hierarchies.Column)
                        {
                            SPQuery query = new SPQuery();
                            // Spaces in the column name become "_x0020_", so "Link Group" is
                            // queried as "Link_x0020_Group", and items come back sorted so equal
                            // values form consecutive runs.
                            query.Query = "<OrderBy><FieldRef Name='" + this.hierarchyColumn.Replace(" ", "_x0020_") + "' Ascending='TRUE' /></OrderBy>";
                            items = this.myList.GetItems(query);
                        }
                        else
                        {
                            items = this.myList.Items;
                        }

                        if (this.trace)
                        {
                            this.dmp += "<li>Nbr. Items=" + items.Count;
                        }

                        try
                        {
                            // Any failure while reading the user is traced and leaves the part
                            // treated as anonymous.
                            userName = HttpContext.Current.User.Identity.Name.ToString();
                            user = myWeb.CurrentUser;
                            if (!string.IsNullOrEmpty(userName))
                            {
                                if (this.trace)
                                {
                                    this.dmp += "<li>Login name=" + userName;
                                }

                                if (user != null)
                                {
                                    this.anonymous = false;

                                    if (this.trace)
                                    {
                                        this.dmp += "<li>CurrentUser=" + user.Name;
                                    }
                                }
                            }


                        }
                        catch (Exception u)
                        {
                            this.dmp += "<li>UserName error:" + u.Message;
                        }


                        // Process items

                        if (!string.IsNullOrEmpty(this.menuItemCSS))
                        {
                            // The appended ';' makes the last declaration end like the others, so
                            // "padding:4px;color:navy" yields linkColor " style='color:navy'".
                            this.cellStyle = " style='" + HttpUtility.HtmlAttributeEncode(this.menuItemCSS);

                            string iCSS1 = HttpUtility.HtmlAttributeEncode(this.menuItemCSS) + ";";
                            string[] iCssArr = iCSS1.Split(';');
                            int ica;
                            for (ica = 0; ica < iCssArr.Length; ica++)
                            {
                                if (iCssArr[ica].Trim().StartsWith("color:"))
                                {
                                    this.linkColor = " style='" + iCssArr[ica] + "'";
                                }
                            }
                        }

                        // webpart hover highlight color
                        if (!string.IsNullOrEmpty(this.hoverColor) && !this.tilesLayout && this.menuLayout != Layouts.Template && !this.hoverColor.Contains("{icon}"))
                        {
                            string t1 = this.hoverColor;
                            string t2 = "";
                            if (t1.Contains(";"))
                            {
                                int p101 = t1.IndexOf(";");
                                t2 = t1.Substring(p101 + 1);
                                t1 = t1.Substring(0, p101);
                            }

                            this.lit += "<style>";
                            this.lit += "tr." + this.hiliteClass + ":hover {background-color:" + t1 + " !important;cursor:hand;cursor:pointer} ";
                            this.lit += "td." + this.hiliteClass + ":hover {background-color:" + t1 + " !important;cursor:hand;cursor:pointer}";
                            if (!string.IsNullOrEmpty(t2))
                            {
                                this.lit += "td." + this.hiliteClass + ":hover a {color:" + t2 + " !important}";
                            }
                            this.lit += "</style>";
                        }
                        if (curlyCorners)
                        {
                            this.lit += "<style>.jquery-corner:hover {background-color:" + this.hoverColor + " !important;cursor:hand;cursor:pointer}</style>";
                        }

                        // {username} becomes the display name of the current user.
                        if (this.headerText.Contains("{username}"))
                        {
                            SPUser currentUser = SPContext.Current.Web.CurrentUser;
                            this.headerText = this.headerText.Replace("{username}", currentUser.Name);
                        }

                        // First and last names come from the site's user information list item
                        // with the current user's ID; a separate site and web are opened and
                        // disposed around the read, and an empty name field removes its
                        // placeholder.
                        if (this.headerText.Contains("{firstname}") || this.headerText.Contains("{lastname}"))
                        {
                            SPUser currentUser = SPContext.Current.Web.CurrentUser;

                            SPSite userSite = new SPSite(SPContext.Current.Web.Url);
                            SPWeb userWeb = userSite.OpenWeb();
                            SPList userList = userWeb.SiteUserInfoList;
                            if (this.trace)
                            {
                                this.dmp += "<li>accessing User Information List..";
                            }

                            SPListItem myItem = userList.Items.GetItemById(currentUser.ID);
                            userWeb.Dispose();
                            userSite.Dispose();

                            this.headerText = this.headerText.Replace("{firstname}", (string)myItem["FirstName"]);
                            this.headerText = this.headerText.Replace("{lastname}", (string)myItem["LastName"]);
                        }


                        // Each layout opens its container here; table layouts are closed after the
                        // items, and the header goes inside the container or just before it.
                        if (this.menuLayout == Layouts.List)
                        {
                            this.lit += "<table class=ms-summarycustombody style='margin-bottom:5px;" + this.menuCSS + "' cellpadding=0 cellspacing=0 border=0>";
                            if (!String.IsNullOrEmpty(this.headerText))
                            {
                                this.lit += "<tr><td colspan=2 style='padding-bottom:10px;" + this.menuHeaderCSS + "' class=AELinkHeader>" + this.headerText + "</td></tr>";
                            }
                        }
                        else if (this.menuLayout == Layouts.Horizontal || this.menuLayout == Layouts.Grid)
                        {
                            if (!string.IsNullOrEmpty(this.headerText) && !this.groupVertical)
                            {
                                this.lit += this.headerText;
                            }
                            // The "[$groupheader]" marker is removed from the finished HTML after
                            // the items are processed.
                            this.lit += "[$groupheader]";
                            this.lit += "<table class=AELinkContainer" + this.tableStyle + "><tr>";

                            if (this.menuLayout == Layouts.Grid && !string.IsNullOrEmpty(this.columnHeaders))
                            {
                                string[] heads = this.columnHeaders.Split(';');
                                string styleClass = "";
                                if (!string.IsNullOrEmpty(this.columnHeaderStyle))
                                    styleClass = " style='" + this.columnHeaderStyle + "'";

                                if (this.trace)
                                    this.dmp += "<li>Nbr headers=" + heads.Length;

                                // Writes exactly nbrColumns header cells, so "A;B" with four
                                // columns gives "A", "B" and two empty cells.
                                for (int i = 0; i < this.nbrColumns; i++)
                                {
                                    string th = "";
                                    if (heads.Length > i)
                                    {
                                        th = heads[i];
                                    }
                                    this.lit += "<th class=AELinkColumnHeader" + styleClass + ">" + th + "</th>";
                                }

                                this.lit += "</tr><tr>";
                            }
                        }
                        else if (this.menuLayout == Layouts.Vertical)
                        {
                            this.lit += "<table class=AELinkContainer" + this.tableStyle + ">";
                            if (!string.IsNullOrEmpty(this.headerText))
                            {
                                this.lit += "<tr><td style='" + this.menuFolderCSS + "' class=AELinkHeader>" + this.headerText + "</td></tr>";
                            }
                        }
                        else if (this.menuLayout == Layouts.FlyoutMenu)
                        {
                            if (!string.IsNullOrEmpty(this.headerText))
                            {
                                this.lit += "<div class=AEFlyoutHeader>" + this.headerText + "</div>";
                            }

                            this.lit += "<ul id='AEFlyout'>";

                        }
                        else if (this.menuLayout == Layouts.DropdownMenu)
                        {
                            if (!string.IsNullOrEmpty(this.headerText))
                            {
                                this.lit += "<div class=AELinkHeader>" + this.headerText + "</div>";
                            }

                            this.lit += "<ul id='AEDropdown'>";

                        }
                        else
                        {

                            if (this.menuLayout == Layouts.DropdownBox)
                            {
                                // The blank first entry is added except on postbacks of a
                                // connected dropdown, where view state is enabled.
                                if (!this.isFilterProviderConnected || !this.Page.IsPostBack)
                                {
                                    this.linkCombo.Items.Add(new ListItem(this.dropdownBoxEmptyValue, ""));
                                }
                            }
                            else if (this.menuLayout == Layouts.Template)
                            {
                                if (!string.IsNullOrEmpty(this.headerText))
                                {
                                    this.lit += this.headerText;
                                }
                            }
                        }

                        // Section-building layouts: both menus, Vertical, Accordion, and List
                        // unless the hierarchy is Views; all other layouts receive the items as
                        // one flat run.
                        if (this.menuLayout == Layouts.FlyoutMenu || this.menuLayout == Layouts.DropdownMenu ||
                           (this.menuLayout == Layouts.List && this.hierarchy != Hierarchies.Views) ||
                            this.menuLayout == Layouts.Vertical || this.menuLayout == Layouts.Accordion)
                        {

                            // Every visible view becomes a section heading whose items come from
                            // that view's CAML; an error is recorded and later views are skipped.
                            if (this.hierarchy == Hierarchies.Views)
                            {
                                try
                                {
                                    SPViewCollection views = this.myList.Views;
                                    foreach (SPView view in views)
                                    {
                                        if (this.trace)
                                            this.dmp += "<li><br><b>View=" + view.Title + ";" + view.Hidden + "</b>";

                                        if (!view.Hidden)
                                        {
                                            if (this.menuLayout == Layouts.List)
                                            {
                                                this.lit += "<tr><td style='" + this.menuFolderCSS + "' class=AELinkFolder colspan=2>" + view.Title + "</td></tr>";
                                            }
                                            else if (this.menuLayout == Layouts.Vertical)
                                            {
                                                this.lit += "<tr><td style='" + this.menuFolderCSS + "' class=AELinkFolder>" + view.Title + "</td></tr>";
                                            }
                                            else if (this.menuLayout == Layouts.FlyoutMenu || this.menuLayout == Layouts.DropdownMenu)
                                            {
                                                this.lit += "<li id='AELinkMainMenu' class='sub'>";
                                                this.lit += "<a href='#'>" + view.Title + "</a>";
                                                this.lit += "<ul>";
                                            }

                                            SPQuery viewItemsQuery = new SPQuery();
                                            viewItemsQuery.Query = view.Query;
                                            SPListItemCollection viewItems = this.myList.GetItems(viewItemsQuery);
                                            ProcessItems(viewItems, true);

                                            if (this.menuLayout == Layouts.FlyoutMenu || this.menuLayout == Layouts.DropdownMenu)
                                            {
                                                this.lit += "</ul></li>";
                                            }
                                        }
                                    }


                                }
                                catch (Exception eView)
                                {
                                    this.error += "<br>Folder error:" + eView.Message;
                                }
                            }
                            else if (this.hierarchy == Hierarchies.Column)
                            {
                                try
                                {
                                    // The sentinel differs from any real column value, so the
                                    // first item always opens a section.
                                    string oldcol = "$$niente";
                                    foreach (SPListItem item in items)
                                    {
                                        if (this.trace)
                                            this.dmp += "<li style='border-top:2px solid gray'><b>SECTION:" + item.ID + "</b>";
                                        bool isEmpty = false;
                                        string actCol = "";
                                        if (item[this.hierarchyColumn] != null)
                                        {
                                            actCol = item[this.hierarchyColumn].ToString();
                                        }
                                        else
                                            isEmpty = true;

                                        // Empty column values are skipped except in the Accordion
                                        // layout, where each such item opens its own section named
                                        // after its Title, since oldcol is never set to an empty
                                        // value.
                                        if (!String.IsNullOrEmpty(actCol) || (isEmpty && this.menuLayout == ElviTra.Layouts.Accordion))
                                        {
                                            if (oldcol != actCol)
                                            {
                                                if (this.trace)
                                                    this.dmp += "..resolving";

                                                string columnValue = "";
                                                if (!isEmpty)
                                                {
                                                    oldcol = actCol;
                                                    columnValue = oldcol;
                                                }
                                                else
                                                {
                                                    if (this.hasTitleField && item[this._TitleField] != null)
                                                    {
                                                        columnValue = item[this._TitleField].ToString();
                                                    }
                                                }

                                                // Lookup values such as "3;#Sales" are shown as
                                                // "Sales".
                                                if (columnValue.Contains(";#"))
                                                {
                                                    int p1 = columnValue.IndexOf(";#");
                                                    columnValue = columnValue.Substring(p1 + 2);
                                                }

                                                if (this.menuLayout == Layouts.List)
                                                {
                                                    this.lit += "<tr><td style='" + this.menuFolderCSS + "' class=AELinkFolder colspan=2>" + columnValue + "</td></tr>";
                                                }
                                                else if (this.menuLayout == Layouts.Vertical)
                                                {
                                                    this.lit += "<tr><td style='" + this.menuFolderCSS + "' class=AELinkFolder>" + columnValue + "</td></tr>";
                                                }
                                                else if (this.menuLayout == Layouts.Accordion)
                                                {
                                                    // The accordion heading shows the item's icon; its
                                                    // panel starts hidden and the script in
                                                    // RenderContents toggles it.
                                                    string iconUrl = "";
                                                    try
                                                    {
                                                        iconUrl = this.GetIconUrl(item);

                                                        iconUrl = "<img class=AEIcon src='" + iconUrl + "'>";
                                                    }
                                                    catch (Exception eIU)
                                                    {
                                                        this.dmp += "<li>Neither 'Icon' Column nor Attachment can be accessed:" + eIU.Message;
                                                    }

                                                    this.lit += "<div style='" + this.menuFolderCSS + "' class=AELinkFolder>" + iconUrl + "<span>" + columnValue + "</span></div><div class=AELinkPanel style='display:none'>";
                                                }
                                                else if (this.menuLayout == Layouts.FlyoutMenu || this.menuLayout == Layouts.DropdownMenu)
                                                {
                                                    string hIcon = "";
                                                    if (this.trace)
                                                        this.dmp += "|FolderIcon=" + useFolderIcons;
                                                    if (useFolderIcons && item[this.folderIconColumn] != null)
                                                    {
                                                        hIcon = item[this.folderIconColumn].ToString();
                                                        if (this.trace)
                                                            this.dmp += "=" + hIcon;
                                                        // URL column values look like "url, description", so
                                                        // only the text before the first comma is kept.
                                                        int p1 = hIcon.IndexOf(",");
                                                        if (p1 >= 0)
                                                        {
                                                            hIcon = hIcon.Substring(0, p1);
                                                        }
                                                    }

                                                    this.lit += "<li id='AELinkMainMenu' class='sub'>";
                                                    this.lit += "<a href='#'>";
                                                    if (!String.IsNullOrEmpty(hIcon))
                                                    {
                                                        this.lit += "<img src='" + hIcon + "' border=0" + this.iconSize + " />&nbsp;";
                                                    }
                                                    this.lit += columnValue + "</a>";
                                                    this.lit += "<ul>";
                                                }

                                                SPQuery columnQuery = new SPQuery();
                                                // Each section queries items whose column equals the
                                                // heading as escaped text, combined with the view's
                                                // condition under <And>, and sorts by the
                                                // "sortcolumn" option or else the view's order.
                                                string fqu = "<Eq><FieldRef Name='" + this.hierarchyColumn.Replace(" ", "_x0020_") + "' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(columnValue) + "</Value></Eq>";
                                                if (!string.IsNullOrEmpty(viewQuery) && !string.IsNullOrEmpty(this.viewOrder))
                                                    viewQuery = viewQuery.Replace(this.viewOrder, "");
                                                if (!string.IsNullOrEmpty(viewQuery))
                                                    fqu = "<And>" + viewQuery + fqu + "</And>";

                                                string viewOrder2 = "";
                                                if (!string.IsNullOrEmpty(this.sortColumn))
                                                {
                                                    viewOrder2 = "<OrderBy><FieldRef Name=\"" + this.sortColumn.Replace(" ", "_x0020_") + "\" Ascending='TRUE' /></OrderBy>";
                                                }
                                                else
                                                {
                                                    viewOrder2 = this.viewOrder;
                                                }

                                                if (this.trace)
                                                {
                                                    this.dmp += "<br>Column CAML=" + fqu.Replace("<", "&lt;").Replace(">", "&gt;");
                                                }

                                                columnQuery.Query = "<Where>" + fqu + "</Where>" + viewOrder2;

                                                SPListItemCollection hierItems = this.myList.GetItems(columnQuery);
                                                if (this.trace)
                                                    this.dmp += "|count=" + hierItems.Count;
                                                ProcessItems(hierItems, true);

                                                if (this.menuLayout == Layouts.FlyoutMenu || this.menuLayout == Layouts.DropdownMenu)
                                                {
                                                    this.lit += "</ul></li>";
                                                }
                                                else if (this.menuLayout == Layouts.Accordion)
                                                {
                                                    this.lit += "</div>";
                                                }
                                            }
                                        }


                                    }
                                }
                                catch (Exception eView)
                                {
                                    this.dmp += "<li><font color=red>Category error</font>:" + eView.Message + "<br>" + eView.StackTrace;
                                    this.error += "<br>Column error '" + this.hierarchyColumn + "':" + eView.Message;
                                }
                            }
                            else
                            {
                                // Top-level folders are read from a query built on the chosen or
                                // default view, and each visible folder becomes a section holding
                                // its own items.
                                try
                                {
                                    SPView view = null;
                                    if (!String.IsNullOrEmpty(viewName))
                                    {
                                        view = myList.Views[viewName];
                                    }
                                    else
                                    {
                                        view = myList.DefaultView;
                                    }
                                    SPQuery query = new SPQuery(view);
                                    SPFolder currentFolder = myWeb.GetFolder(listName);
                                    query.Folder = currentFolder.ParentFolder;

                                    SPListItemCollection folders = this.myList.GetItems(query);

                                    int folderId = 0;
                                    foreach (SPListItem folder in folders)
                                    {
                                        if (this.trace)
                                            this.dmp += "<li>Folder:<b>" + folder.ID + "</b> ";

                                        if (folder.Folder != null)
                                        {
                                            if (this.trace)
                                            {
                                                dmp += folder.Name + " |Level=" + folder.Folder.ParentFolder.Name;
                                            }
                                            // With a selected folder only that folder is
                                            // processed; folderId counts every matching folder,
                                            // visible or not, to number submenu IDs.
                                            if (this.selectedFolder == "" || this.selectedFolder == folder.Name)
                                            {
                                                bool visible = this.IsInAudience(folder);

                                                if (this.trace)
                                                    this.dmp += "...processing";
                                                folderId += 1;

                                                if (visible && folder.Folder.ParentFolder.Name == internalListName)
                                                {
                                                    if (this.trace)
                                                        this.dmp += " ..processing ";

                                                    // "¬" in a folder name becomes a line break, and "¦"
                                                    // separates two languages: "Sales¦Vente" shows
                                                    // "Sales" normally and "Vente" to a user whose
                                                    // culture differs from the site's.
                                                    string fld = folder.Name.Replace("¬", "<br>&nbsp;");
                                                    int p2 = fld.IndexOf("¦");
                                                    if (p2 > 0)
                                                    {
                                                        if (this.userMUI)
                                                            fld = fld.Substring(p2 + 1);
                                                        else
                                                            fld = fld.Substring(0, p2);
                                                    }


                                                    // Plain headings are written only when no folder is
                                                    // selected, so a single chosen folder shows its
                                                    // items without a title.
                                                    if (this.menuLayout == Layouts.List)
                                                    {
                                                        if (String.IsNullOrEmpty(this.selectedFolder))
                                                            this.lit += "<tr><td style='" + this.menuFolderCSS + "' class=AELinkFolder colspan=2>" + fld + "</td></tr>";
                                                    }
                                                    else if (this.menuLayout == Layouts.Vertical)
                                                    {
                                                        if (String.IsNullOrEmpty(this.selectedFolder))
                                                            this.lit += "<tr><td style='" + this.menuFolderCSS + "' class=AELinkFolder>" + fld + "</td></tr>";
                                                    }
                                                    else if (this.menuLayout == Layouts.FlyoutMenu || this.menuLayout == Layouts.DropdownMenu)
                                                    {
                                                        string ficon = "";
                                                        if (this.trace)
                                                            this.dmp += "|Icon:" + useFolderIcons;
                                                        if (useFolderIcons && folder[this.folderIconColumn] != null)
                                                        {
                                                            ficon = folder[this.folderIconColumn].ToString();
                                                            if (this.trace)
                                                                this.dmp += "=" + ficon;
                                                            int p1 = ficon.IndexOf(",");
                                                            if (p1 >= 0)
                                                            {
                                                                ficon = ficon.Substring(0, p1);
                                                            }
                                                        }

                                                        string furl = "#";
                                                        string ftarget = "";

                                                        try
                                                        {
                                                            // A folder's own URL becomes the menu link, cut at
                                                            // the comma for URL-type columns; when the list has
                                                            // the new-window column, that column alone decides
                                                            // and an empty value means the same window.
                                                            if (myList.Fields.ContainsField("URL") && folder["URL"] != null)
                                                            {
                                                                furl = folder["URL"].ToString();

                                                                if (folder.Fields["URL"].Type == SPFieldType.URL)
                                                                {
                                                                    int p1 = furl.IndexOf(",");
                                                                    if (p1 >= 0)
                                                                    {
                                                                        furl = furl.Substring(0, p1);
                                                                    }
                                                                }

                                                                bool newWindow = this.openNewWindow;

                                                                try
                                                                {
                                                                    if (this.hasNewWindowField)
                                                                    {
                                                                        if (trace)
                                                                        {
                                                                            this.dmp += "<br>New Window Column=";
                                                                        }

                                                                        newWindow = false;

                                                                        if (folder["Open link in new window"] != null)
                                                                        {
                                                                            if (trace)
                                                                            {
                                                                                this.dmp += ":" + folder["Open link in new window"].ToString();
                                                                            }
                                                                            newWindow = (bool)folder["Open link in new window"];
                                                                        }

                                                                        if (trace)
                                                                        {
                                                                            this.dmp += newWindow;
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception e3)
                                                                {
                                                                    this.dmp += "<li>'Open link in new window' column error:" + e3.Message + "<br>" + e3.StackTrace;
                                                                }

                                                                if (newWindow)
                                                                    ftarget = " target=_blank";
                                                            }
                                                        }
                                                        catch (Exception eurl)
                                                        {
                                                            this.dmp += "<li>Folder URL not found:" + eurl.Message;
                                                        }

                                                        string bgc = "";
                                                        try
                                                        {
                                                            if (this.hasColorField && folder["Color"] != null)
                                                            {
                                                                bgc = " style='background:" + folder["Color"].ToString() + "'";
                                                            }
                                                        }
                                                        catch (Exception eclr)
                                                        {
                                                            this.dmp += "<li>List Folder Color column error:" + eclr.Message;
                                                        }

                                                        this.lit += "<li id='AELinkMainMenu' class='sub'" + bgc + ">";
                                                        this.lit += "<a href='" + furl + "'" + ftarget + ">";
                                                        if (!String.IsNullOrEmpty(ficon))
                                                        {
                                                            this.lit += "<img src='" + ficon + "' border=0" + this.iconSize + " />&nbsp;";
                                                        }
                                                        this.lit += fld + "</a>";
                                                        this.lit += "<ul id='AEsubmenu" + folderId + "'>";
                                                    }

                                                    // Items are read from inside the folder, using the
                                                    // view's CAML only when a view was named.
                                                    SPFolder subfolder = folder.Folder;
                                                    SPQuery subquery = new SPQuery();
                                                    subquery.Folder = subfolder;
                                                    if (!string.IsNullOrEmpty(viewName))
                                                        subquery.Query = view.Query;
                                                    SPListItemCollection subitems = this.myList.GetItems(subquery);
                                                    if (this.trace)
                                                        this.dmp += subitems.Count;

                                                    ProcessItems(subitems, true);

                                                    if (this.menuLayout == Layouts.FlyoutMenu || this.menuLayout == Layouts.DropdownMenu)
                                                    {
                                                        this.lit += "</ul></li>";
                                                    }
                                                }
                                            }
                                        }
                                    }

                                }
                                catch (Exception eFolder)
                                {
                                    this.dmp += "<li><font color=red>Folder error</font>:" + eFolder.Message + "<br>" + eFolder.StackTrace;
                                    this.error += "<br>Folder error:" + eFolder.Message;
                                }

                                // Items outside any folder follow the folder sections, passed with
                                // false, unless a single folder was selected.
                                if (String.IsNullOrEmpty(this.selectedFolder))
                                {
                                    ProcessItems(items, false);
                                }
                            }

                        }
                        else
                        {
                            ProcessItems(items, true);
                        }


                        // With "hide=2" and no items counted, the part is disabled and
                        // RenderContents writes nothing.
                        if (hideWebpartIfEmpty && count == 0)
                        {
                            this.isDisabled = true;
                            return;
                        }

                        if (this.menuLayout == Layouts.Horizontal || this.menuLayout == Layouts.Grid)
                        {
                            this.lit += "</tr>";
                        }

                        if (this.menuLayout == Layouts.FlyoutMenu)
                        {
                            this.lit += "</ul>";
                        }
                        else if (this.menuLayout == Layouts.DropdownMenu)
                        {
                            this.lit += "</ul>";
                        }
                        else if (this.menuLayout != Layouts.DropdownBox && this.menuLayout != Layouts.Fluid && this.menuLayout != Layouts.Accordion
                            && !this.tilesLayout && this.menuLayout != Layouts.Template)
                        {
                            this.lit += "</table>" + this.groupContainerEndTag;
                        }
                        // Strips the group header marker written for Horizontal and Grid layouts.
                        this.lit = this.lit.Replace("[$groupheader]", "");

                        if (!string.IsNullOrEmpty(this.error))
                        {
                            this.lit += this.error;
                        }

                        if (!string.IsNullOrEmpty(this.styles))
                            this.lit += "<style>" + this.styles + "</style>";

                        // With vertical groups, the header goes in its own row of a table that
                        // wraps all the groups.
                        if (!String.IsNullOrEmpty(this.headerText) && this.groupVertical)
                        {
                            this.lit = "<table><tr><td>" + headerText + "</td></tr><tr><td>" + this.lit + "</td></tr></table>";
                        }

                        // A footer "{count} links/empty=No links" writes "0 links" and then "No
                        // links" when nothing was listed; "/empty=hide" removes the chrome and
                        // hides the part unless tracing.
                        if (!String.IsNullOrEmpty(this.footerText))
                        {
                            string ft = this.footerText;
                            string et = "";
                            if (ft.Contains("/empty="))
                            {
                                int ftx = ft.IndexOf("/empty=");
                                et = ft.Substring(ftx + 7);
                                ft = ft.Substring(0, ftx);
                            }
                            this.lit += ft.Replace("{count}", this.count.ToString());

                            if (this.count == 0 && !String.IsNullOrEmpty(et))
                            {
                                if (et == "hide")
                                {
                                    this.ChromeType = PartChromeType.None;
                                    if (!trace)
                                        this.Attributes.Add("style", "display:none");
                                }
                                else
                                    this.lit += et;
                            }
                        }

                        if (this.menuLayout == Layouts.Template && !string.IsNullOrEmpty(this.menuCSS))
                        {
                            this.lit = "<div style='" + this.menuCSS + "'>" + this.lit + "</div>";
                        }

                        // Add-new links: a modal dialog on farms from major version 14, a call to
                        // the frame script's addNewLink when hosted in a frame, and NewItem on
                        // older farms.
                        if (addNew && this.isListAuthor)
                        {
                            this.lit += "<table width=100% cellpadding=0 cellspacing=0 border=0>";
                            this.lit += "<tr><td colspan=2 class='ms-partline'><IMG SRC='/_layouts/images/blank.gif' width=1 height=1 alt=''></td></tr>";
                            this.lit += "<tr><td class='ms-addnew' style='padding-bottom:3px;padding-top:3px;width:90px'>";
                            this.lit += "<img src='/_layouts/images/rect.gif' alt=''>&nbsp;";
                            if (SPVersion >= 14)
                            {
                                string fclk = "javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + listUrl + "NewForm.aspx', title:'New Link', dialogReturnValueCallback: function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\"";
                                if (isSPFx)
                                {
                                    fclk = "addNewLink('" + listUrl + "NewForm.aspx?Source=" + referrerUrl + "');event.stopPropagation();\"";
                                    this.lit += "<a class='ms-addnew' ID='idHomePageNewLink' href='#' onclick=\"" + fclk + ">Add new link</a>";
                                }
                                else
                                {
                                    this.lit += "<a class='ms-addnew' ID='idHomePageNewLink' href='#' onclick=\"" + fclk + ">Add new link</a>";
                                }

                            }
                            else
                            {
                                this.lit += "<a class='ms-addnew' ID='idHomePageNewLink' href='" + listUrl + "NewForm.aspx' ONCLICK=\"javascript:NewItem('" + listUrl + "NewForm.aspx', true);javascript:return false;\" target='_self'>Add new link</a>";
                            }

                            this.lit += "</td>";
                            // The edit-list link opens the view URL chosen earlier in a dialog, or
                            // in a new tab when hosted in a frame; it is omitted when "Show my
                            // Links only" is on.
                            if (SPVersion >= 14 && !this._ShowMyLinksOnly)
                            {
                                this.lit += "<td class='ms-addnew' style='padding-bottom:3px;padding-top:3px'>";
                                this.lit += "<img src='/_layouts/images/rect.gif' alt=''>&nbsp;";
                                string fclk = "javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + itemUrl + "', title:'Edit Links', width:950, dialogReturnValueCallback: function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\"";
                                if (isSPFx)
                                {
                                    this.lit += "<a class='ms-addnew' ID='idHomePageEditList' href='" + itemUrl + "' target='_blank'>Edit list</a></td>";
                                }
                                else
                                {
                                    this.lit += "<a class='ms-addnew' ID='idHomePageEditList' href='#' onclick=\"" + fclk + ">Edit list</a></td>";
                                }
                            }
                            this.lit += "</tr><tr><td><IMG SRC='/_layouts/images/blank.gif' width=1 height=5 alt=''></td></tr></table>";

                        }


                    }
                    catch (Exception eList)
                    {
                        // Any error while processing the list replaces all HTML built so far with
                        // this message.
                        this.lit = "<br>Sharepoint List not found:" + HttpUtility.HtmlEncode(this.listName) + "<br>" + HttpUtility.HtmlEncode(eList.Message);
                        this.dmp += "<li>" + eList.StackTrace;
                    }

                }
                else
                {
                    this.lit = "No Sharepoint List defined!";
                }

            }
            catch (Exception eSite)
            {
                this.lit = "<br>Site not found:" + HttpUtility.HtmlEncode(this.siteName);
                this.dmp += "<li>Site not found:" + HttpUtility.HtmlEncode(eSite.Message);
            }
            finally
            {
                // The web and separately opened site are disposed only when a site name was given,
                // which leaves the context's web and site open.
                if (!String.IsNullOrEmpty(this.siteName))
                {
                    if (siteIsDifferent && site != null)
                        site.Dispose();
                    if (myWeb != null)
                        myWeb.Dispose();
                }
            }

        }

        /// <summary>
        /// Icon for an item: the icon column's URL up to the first comma, else the first
        /// attachment's full URL, else the "icon" option; "/img/a.png, Logo" gives "/img/a.png".
        /// </summary>
        private string GetIconUrl(SPListItem item)
        {
            string iconUrl = "";
            if (hasIconField && item[this.iconColumn] != null)
            {
                iconUrl = item[this.iconColumn].ToString();
                int p1 = iconUrl.IndexOf(",");
                if (p1 >= 0)
                {
                    iconUrl = iconUrl.Substring(0, p1);
                }
            }
            else if (this.hasAttachField)
            {
                foreach (String attachment in item.Attachments)
                {
                    iconUrl = item.Attachments.UrlPrefix + attachment;
                    break;
                }
            }

            if (String.IsNullOrEmpty(iconUrl))
            {
                iconUrl = this.defaultIcon;
            }

            return iconUrl;
        }

        /// <summary>
        /// Items with no audience value are visible. Otherwise the item is hidden unless the
        /// current login is in one of the listed SharePoint groups, in a listed domain group or in
        /// one of its security groups, or equals a listed user; an error leaves it hidden.
        /// </summary>
        private bool IsInAudience(SPListItem item)
        {
            bool visible = true;

            if (this.hasGroupField && item[this.groupColumn] != null)
            {
                string groupValue = item[this.groupColumn].ToString();
                if (this.trace)
                {
                    this.dmp += "<br>Folder Group=" + groupValue;
                }

                visible = false;
                try
                {
                    SPFieldUserValueCollection groupCollection = new SPFieldUserValueCollection(myWeb, groupValue);

                    for (int i = 0; i < groupCollection.Count; i++)
                    {
                        SPFieldUserValue thisGroupMember = groupCollection[i];

                        if (this.trace)
                        {
                            dmp += "<br>checking " + thisGroupMember.ToString();
                        }

                        // An entry without a user is resolved as a SharePoint group by its lookup
                        // ID, and membership of the current user decides.
                        if (thisGroupMember.User == null)  // maybe an SP Group
                        {
                            if (this.trace)
                            {
                                dmp += " ..is SP group with ID=" + thisGroupMember.LookupId;
                            }
                            SPGroup group = myWeb.SiteGroups.GetByID(thisGroupMember.LookupId);

                            visible = myWeb.IsCurrentUserMemberOfGroup(group.ID);
                            if (this.trace)
                            {
                                dmp += " .. " + visible;
                            }

                            if (visible)
                            {
                                break;
                            }
                        }
                        else if (thisGroupMember.User.IsDomainGroup)
                        {
                            if (this.trace)
                                this.dmp += "..is domain group:";

                            bool reachedMaxCount;
                            // Up to 999 principals of the domain group are listed, and nested
                            // security groups are expanded one level further.
                            foreach (SPPrincipalInfo principal in SPUtility.GetPrincipalsInGroup(myWeb, thisGroupMember.User.LoginName, 999, out reachedMaxCount))
                            {
                                if (principal.PrincipalType == SPPrincipalType.SecurityGroup)
                                {
                                    try
                                    {
                                        if (this.trace)
                                        {
                                            dmp += "<br>- " + principal.DisplayName + "; " + principal.LoginName + " ..resolving AD group";
                                        }

                                        foreach (SPPrincipalInfo principal2 in SPUtility.GetPrincipalsInGroup(myWeb, principal.LoginName, 999, out reachedMaxCount))
                                        {
                                            string l = principal2.LoginName;

                                            if (this.trace)
                                            {
                                                dmp += "<br>&nbsp;&nbsp;- " + principal2.DisplayName + "; " + l;
                                            }

                                            if (l.StartsWith("i:"))
                                                l = l.Substring(2);

                                            if (userName == l)
                                            {
                                                if (this.trace)
                                                    this.dmp += " ..<b>AD group passed</b>";
                                                visible = true;
                                                break;
                                            }
                                        }
                                        if (visible)
                                            break;
                                    }
                                    catch (Exception gEx)
                                    {
                                        this.lit += "<br>Resolve Error:" + gEx.Message;
                                    }
                                }
                                else
                                {
                                    string l = principal.LoginName;

                                    if (this.trace)
                                    {
                                        dmp += "<br>- " + principal.DisplayName + "; " + l;
                                    }

                                    if (l.StartsWith("i:"))
                                        l = l.Substring(2);

                                    if (userName.ToLower() == l.ToLower())
                                    {
                                        if (this.trace)
                                            this.dmp += " ..<b>AD group passed</b>";
                                        visible = true;
                                        break;
                                    }
                                }
                            }

                        }
                        else
                        {
                            string l = thisGroupMember.User.LoginName;
                            if (this.trace)
                                this.dmp += "..is user:" + l;
                            if (l.StartsWith("i:"))
                                l = l.Substring(2);

                            if (userName.ToLower() == l.ToLower())
                            {
                                if (this.trace)
                                    this.dmp += " ..<b>user passed</b>";
                                visible = true;
                                break;
                            }
                        }
                    }
                }
                catch (Exception eGrp)
                {
                    this.error += "<br>Folder Group column error:" + eGrp.Message;
                    this.dmp += "<li>" + eGrp.StackTrace;
                }

            }

            return visible;
        }

        /// <summary>
        /// Writes the HTML built in OnPreRender plus client scripts, styles, the license text and
        /// trace output; child controls are written only for the dropdown box and the "more"
        /// button.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (this.isDisabled)
                return;

            if (this.trace)
            {
                this.dmp += "<li><b>Render</b>";
            }

            if (this.menuLayout == Layouts.DropdownBox)
            {
                // The header div and dropdown are written ahead of lit, so the scripts appended
                // here follow them.
                this.EnsureChildControls();
                this.RenderChildren(writer);

                this.lit += "<script type=\"text/javascript\">\n";
                // A selected value ending in '_' opens in a new window without the underscore, so
                // "page.aspx_" opens "page.aspx"; the list is reset to its first entry before
                // navigating.
                this.lit += "function AENAopenLink(url,obj){\n";
                this.lit += " if (url !='') {";
                this.lit += " obj.selectedIndex=0; obj.blur();\n";
                this.lit += " var len = url.length - 1;\n";
                this.lit += " if (url.charAt(len) == '_') {\n";
                this.lit += "   url = url.substr(0,len);\n";
                this.lit += "   window.open(url)\n";
                this.lit += " }\n";
                this.lit += " else {";
                this.lit += "   window.location.href = url\n";
                this.lit += " }\n";
                this.lit += " }\n";
                this.lit += "}\n";
                this.lit += "function AENAopenDDL(obj){\n";
                // Shows every entry at once while hovering; AENAcloseDDL shrinks it back to one
                // line.
                this.lit += "  obj.size=obj.length + 1;";
                this.lit += "}\n";
                this.lit += "function AENAcloseDDL(obj){\n";
                this.lit += "  obj.size=1;";
                this.lit += "}\n";
                this.lit += "</script>\n";
            }

            if (curlyCorners)
            {
                // Rounds two corners of every element with the jqCorner class using the plugin
                // registered in CreateChildControls.
                this.lit += "<script>$('.jqCorner').corner('10px tr bl');</script>";
            }

            if (isDesktopApp)
            {
                // Script that starts a local program through the WScript.Shell ActiveX object,
                // using Exec for links containing ".exe" and run for anything else.
                this.lit += "<script type=\"text/javascript\">\n";
                this.lit += "function launchShell(link){\n";
                if (trace)
                    this.lit += "  alert(link);";
                this.lit += "  if (typeof (window.ActiveXObject) != 'undefined') {";
                this.lit += "    var winShell = new ActiveXObject('WScript.Shell');\n";
                this.lit += "    if (link.toLowerCase().indexOf('.exe') > -1) {\n";
                this.lit += "      winShell.Exec(link);\n";
                this.lit += "    }\n";
                this.lit += "    else {\n";
                this.lit += "      winShell.run(link);\n";
                this.lit += "    }\n";
                this.lit += "  }\n";
                this.lit += "}\n";
                this.lit += "</script>\n";
            }

            if (SPVersion >= 14)
            {
                this.lit += "<script type=\"text/javascript\">\n";
                // Dialog callback that refreshes the page only when the dialog returned a value.
                this.lit += "function NavigatorRefreshCallback(dialogResult, returnValue) {\n";
                this.lit += "  if (returnValue != null) SP.UI.ModalDialog.RefreshPage(dialogResult);\n";
                this.lit += "};\n";
                this.lit += "</script>\n";
            }

            if (this.menuLayout == Layouts.Accordion)
            {
                this.lit += "<script type=\"text/javascript\">\n";
                // Each accordion heading toggles "active" on itself and "show" on the panel right
                // after it, which the style added below makes visible.
                this.lit += "var acc=document.getElementsByClassName('AELinkFolder');\n";
                this.lit += "var i;\n";
                this.lit += "for (i=0; i<acc.length; i++) {\n";
                this.lit += "  acc[i].onclick = function(){\n";
                this.lit += "    this.classList.toggle('active');\n";
                this.lit += "    this.nextElementSibling.classList.toggle('show');\n";
                this.lit += "  }\n";
                this.lit += "}\n";
                this.lit += "</script>\n";
            }

            // Message Dialog
            this.lit += "<script type='text/javascript'>";
            // Shows text in a SharePoint modal dialog inside a padded div with class AEPopup.
            this.lit += "function openAEMessageDialog(s,title) {\r\n" +
                        "                            var htmlElement = document.createElement('p');\r\n" +
                        "                            var div = document.createElement('div');\r\n" +
                        "                            div.innerHTML = s;\r\n" +
                        "                            div.style.padding = '10px';\r\n" +
                        "                            div.className = 'AEPopup';\r\n" +
                        "                            htmlElement.appendChild(div);\r\n" +
                        "                            var options = SP.UI.$create_DialogOptions();\r\n" +
                        "                            options.title = title;\r\n" +
                        "                            options.html = htmlElement;\r\n" +
                        "                            SP.UI.ModalDialog.showModalDialog(options);\r\n" +
                        "                          }";
            this.lit += "</script>";

            // Menu HTML and scripts are written at this point, before the "more" button, the
            // license text and the styles.
            writer.Write(this.lit);

            if (this.showMore < 9999 && this.menuLayout == Layouts.List)
            {
                this.EnsureChildControls();
                this.RenderChildren(writer);
            }

            if (lic != "")
            {
                writer.Write("<br>" + lic);
            }

            if (SPVersion >= 15)
            {
                writer.Write("<script type=\"text/javascript\">\n");
                // On farms from major version 15 the dialog script is loaded on demand so the
                // dialog calls above can run.
                writer.Write("SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', null);\n");
                writer.Write("</script>\n");
            }

            if (this.menuLayout == Layouts.DropdownMenu || this.menuLayout == Layouts.FlyoutMenu)
            {
                // Lets dropdown submenus extend past the page layout zone instead of being
                // clipped.
                this.cssStyle = ".ms-rte-layoutszone-inner {overflow:visible !important} " + this.cssStyle;

                if (!string.IsNullOrEmpty(this.hoverColor))
                {
                    string t1 = this.hoverColor;
                    string t2 = "";
                    if (t1.Contains(";"))
                    {
                        int p101 = t1.IndexOf(";");
                        // "silver;white" becomes background silver and "color:white !important"
                        // for hovered menu items.
                        t2 = ";color:" + t1.Substring(p101 + 1) + " !important";
                        t1 = t1.Substring(0, p101);
                    }
                    this.cssStyle += "#AEDropdown li:hover {background-color:" + t1 + " !important" + t2 + "}";
                }

            }
            else if (this.menuLayout == Layouts.List)
            {
                if (!string.IsNullOrEmpty(this.hoverColor))
                {
                    this.cssStyle += ".AELinkUrl:hover {color:" + this.hoverColor + " !important}";
                }
            }
            else if (this.menuLayout == Layouts.Accordion)
            {
                this.cssStyle += " .AELinkPanel.show {display:block !important}";
            }
            else if (this.tilesLayout)
            {
                // Tile content slides up on hover by the custom tile size, or by 120 pixels
                // without one.
                this.cssStyle += " #AENAtileinner {transition: all 0.2s ease-in-out;-webkit-transition:all 0.3s ease-in-out; -moz-transition:all 0.3s ease-out; -o-transition:all 0.3s ease-out}";
                if (this.customTileSize)
                {
                    this.cssStyle += " #AENAtile a:hover #AENAtileinner {transform:translate(0,-" + this.tileSize + "px); -webkit-transform:translate(0,-" + this.tileSize + "px); -o-transform:translate(0,-" + this.tileSize + "px); -moz-transform:translate(0,-" + this.tileSize + "px)}";
                }
                else
                {
                    this.cssStyle += " #AENAtile a:hover #AENAtileinner {transform:translate(0,-120px); -webkit-transform:translate(0,-120px); -o-transform:translate(0,-120px); -moz-transform:translate(0,-120px)}";
                }
            }

            if (this.editLinks)
            {
                this.cssStyle += " .AELinkeditbutton:hover span {visibility:visible !important;cursor:pointer} .AETIbullet:before {content:'\\f111';font-family:'FontAwesome';float:left;margin-left:-2em;font-size:8px;line-height:18px} .AETIbullet {list-style:none;margin-left:-22px;margin-bottom:5px}";
            }

            if (!string.IsNullOrEmpty(this.borderRadius))
            {
                // The "corners" value is a pixel count applied to the top corners of images and
                // the bottom corners of the right part.
                this.cssStyle += " .AELinkImage {border-top-left-radius:" + this.borderRadius + "px;border-top-right-radius:" + this.borderRadius + "px}  .AELinkRight {border-bottom-left-radius:" + this.borderRadius + "px;border-bottom-right-radius:" + this.borderRadius + "px}";
            }

            if (!String.IsNullOrEmpty(this.cssStyle))
                writer.Write("<style>" + this.cssStyle + "</style>");

            // Inside a hosting frame, the parent's element "AEIF_" plus the "ifr" value is resized
            // to the "ih" value or the content height on load, to 650 for adding a link and to 750
            // for a modal whose close reloads this page's URL.
            if (this.isSPFx)
            {
                string aeid = HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.QueryString["ifr"]);
                string ih = "";
                if (HttpContext.Current.Request.QueryString["ih"] != null)
                {
                    ih = HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.QueryString["ih"]);
                }
                string ifrScript = "<script type=\"text/javascript\">\n";
                ifrScript += "var ifrHeight = document.getElementById('" + this.ClientID + "').scrollHeight;\n";
                if (!string.IsNullOrEmpty(ih))
                {
                    ifrScript += "window.onload=function() {window.parent.document.getElementById('AEIF_" + aeid + "').height='" + ih + "'};\n";
                }
                else
                {
                    ifrScript += "window.onload=function() {window.parent.document.getElementById('AEIF_" + aeid + "').height=document.getElementById('" + this.ClientID + "').scrollHeight};\n";
                }
                ifrScript += "function addNewLink(url) {\n";
                ifrScript += "  window.parent.document.getElementById('AEIF_" + aeid + "').height=650;\n";
                ifrScript += "  window.location.href = url;\n";
                ifrScript += "};\n";
                ifrScript += "function AENARefreshCallbackModal(dialogResult, returnValue) {\n";
                ifrScript += "  location.href = '" + HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.RawUrl) + "';\n";
                ifrScript += "};\n";
                ifrScript += "function openModal(url,tit) {\n";
                ifrScript += "  window.parent.document.getElementById('AEIF_" + aeid + "').height=750;\n";
                ifrScript += "  var options = SP.UI.$create_DialogOptions();\n";
                ifrScript += "  options.title = tit;\n";
                ifrScript += "  options.url = url;\n";
                ifrScript += "  options.dialogReturnValueCallback = AENARefreshCallbackModal;\n";
                ifrScript += "  SP.UI.ModalDialog.showModalDialog(options);\n";
                ifrScript += "};\n";

                ifrScript += "</script>\n";

                writer.Write(ifrScript);

            }


            // Tile mode without a license still renders the menu, followed by this evaluation
            // notice.
            if (this.isTile && this.Licensed == 0)
            {
                writer.Write("<div style='clear:both;font-size:12px;line-height:17px;box-sizing:border-box;width:100%;margin-top:6px;background:#eee;padding:8px'><a href='http://www.northwind-software.example/apps/page.asp?Q=5833'><font color=#c00>Evaluation Version</font></a><br>&copy; 2024 <a href='http://www.northwind-software.example'>NORTHWIND SOFTWARE</a></div>");
            }

            if (this.trace)
            {
                // The trace is written last as a yellow list so it shows every stage that ran.
                writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + this.dmp + "</ul>");
            }
        }

    }
}
