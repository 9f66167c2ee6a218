// Stands in for System.Web.UI.WebControls.WebParts.Part of ASP.NET (System.Web): Mono's Part has an
// internal constructor, so no WebPart of this assembly could derive from it.
namespace System.Web.UI.WebControls.WebParts
{
    public abstract class Part : Panel, INamingContainer
    {
        private string title = "";
        private PartChromeType chromeType = PartChromeType.Default;

        public virtual string Title
        {
            get { return title; }
            set { title = value ?? ""; }
        }

        public virtual PartChromeType ChromeType
        {
            get { return chromeType; }
            set { chromeType = value; }
        }
    }
}
