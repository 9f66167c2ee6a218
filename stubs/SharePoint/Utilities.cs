// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll), written for this project:
// the members of a domain group, from the content's <DomainGroup> elements.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Utilities
{
    [Flags]
    public enum SPPrincipalType { None = 0, User = 1, DistributionList = 2, SecurityGroup = 4, SharePointGroup = 8, All = 15 }

    public class SPPrincipalInfo
    {
        public string DisplayName { get; internal set; }

        public string LoginName { get; internal set; }

        public SPPrincipalType PrincipalType { get; internal set; }
    }

    public static class SPUtility
    {
        // The direct members of a domain group; a nested domain group comes back as a SecurityGroup.
        public static SPPrincipalInfo[] GetPrincipalsInGroup(SPWeb web, string input, int maxCount, out bool reachedMaxCount)
        {
            Content content = web.Content;
            XElement group = content.Principal(input);
            SPPrincipalInfo[] members = group == null || group.Name != "DomainGroup" ? new SPPrincipalInfo[0]
                : group.Elements("Member").Select(m => Info(content, m.Attr("login"))).ToArray();
            reachedMaxCount = members.Length > maxCount;
            return members.Take(maxCount).ToArray();
        }

        private static SPPrincipalInfo Info(Content content, string login)
        {
            XElement p = content.Principal(login);
            return new SPPrincipalInfo
            {
                DisplayName = p.Attr("name", login),
                LoginName = login,
                PrincipalType = p != null && p.Name == "DomainGroup" ? SPPrincipalType.SecurityGroup : SPPrincipalType.User
            };
        }
    }
}
