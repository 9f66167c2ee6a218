// Stands in for System.Web.UI.WebControls.WebParts.WebPart of ASP.NET (System.Web). Mono's WebPart throws
// NotImplementedException from Direction and SetPersonalizationDirty and has no CreateEditorParts.
// Personalization is kept in a file App_Data/<page>.<part ID>.personalization, one line Name=value for each
// [Personalizable] property (invariant culture, DateTime as "o"); stored values are applied at OnInit.
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace System.Web.UI.WebControls.WebParts
{
    public abstract class WebPart : Part
    {
        public virtual EditorPartCollection CreateEditorParts()
        {
            return EditorPartCollection.Empty;
        }

        /// <summary>
        /// Writes every [Personalizable] value to the file at once, whereas ASP.NET only marks the
        /// data as changed so that its personalization provider saves it later.
        /// </summary>
        protected void SetPersonalizationDirty()
        {
            string path = PersonalizationPath();
            if (path == null || WebPartManager.GetCurrentWebPartManager(Page) == null)
            {
                throw new InvalidOperationException("A WebPartManager and a part ID are required.");
            }
            List<string> lines = new List<string>();
            foreach (PropertyInfo property in PersonalizableProperties())
            {
                lines.Add(property.Name + "=" + Escape(ToText(property.GetValue(this, null))));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines.ToArray());
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            string path = PersonalizationPath();
            // A part without a Page or ID, or with no stored file, keeps its defaults; ASP.NET
            // loads personalization through the WebPartManager rather than from a file.
            if (path == null || !File.Exists(path))
            {
                return;
            }
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    values[line.Substring(0, eq)] = Unescape(line.Substring(eq + 1));
                }
            }
            foreach (PropertyInfo property in PersonalizableProperties())
            {
                string text;
                if (values.TryGetValue(property.Name, out text))
                {
                    property.SetValue(this, FromText(text, property.PropertyType), null);
                }
            }
        }

        private string PersonalizationPath()
        {
            if (Page == null || String.IsNullOrEmpty(ID))
            {
                return null;
            }
            string page = Path.GetFileNameWithoutExtension(Page.AppRelativeVirtualPath);
            return Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", page + "." + ID + ".personalization");
        }

        private List<PropertyInfo> PersonalizableProperties()
        {
            List<PropertyInfo> list = new List<PropertyInfo>();
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0
                    && Attribute.IsDefined(property, typeof(PersonalizableAttribute), true))
                {
                    list.Add(property);
                }
            }
            return list;
        }

        private static string ToText(object value)
        {
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }
            if (value == null)
            {
                return "";
            }
            return TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
        }

        private static object FromText(string text, Type type)
        {
            if (type == typeof(DateTime))
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }

        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        private static string Unescape(string text)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    i++;
                    sb.Append(text[i] == 'n' ? '\n' : text[i] == 'r' ? '\r' : text[i]);
                }
                else
                {
                    sb.Append(text[i]);
                }
            }
            return sb.ToString();
        }
    }
}
