// Stands in for ConnectionProviderAttribute and ConnectionConsumerAttribute of ASP.NET (System.Web),
// which Mono lacks: they mark a web part's connection points.
namespace System.Web.UI.WebControls.WebParts
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionProviderAttribute : Attribute
    {
        public ConnectionProviderAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public ConnectionProviderAttribute(string displayName, string id)
        {
            DisplayName = displayName;
            ID = id;
        }

        public string DisplayName { get; private set; }
        public string ID { get; private set; }
        /// <summary>
        /// Defaults to false in this stub, unlike ASP.NET, where a provider connection point allows
        /// multiple connections by default.
        /// </summary>
        public bool AllowsMultipleConnections { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionConsumerAttribute : Attribute
    {
        public ConnectionConsumerAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public ConnectionConsumerAttribute(string displayName, string id)
        {
            DisplayName = displayName;
            ID = id;
        }

        public string DisplayName { get; private set; }
        public string ID { get; private set; }
        public bool AllowsMultipleConnections { get; set; }
    }
}
