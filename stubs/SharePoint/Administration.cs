// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll), written for this project:
// the farm's build version, from the content's <SharePoint build="..."> attribute.
using System;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        private SPFarm(Version buildVersion) => BuildVersion = buildVersion;

        public static SPFarm Local => new SPFarm(new Version(Content.Get().Root.Attr("build", "16.0.0.0")));

        public Version BuildVersion { get; private set; }
    }
}
