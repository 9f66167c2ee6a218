// What SharePoint's WebPartManager puts between connected web parts, for example/Connected.aspx: the
// transformer from a provider's ITransformableFilterValues to a consumer's IFilterValues, and a Field
// provider that hands over one value.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace Example
{
    public class FilterValuesAdapter : IFilterValues
    {
        private readonly ITransformableFilterValues provider;
        private string parameterName = "Filter Value 1";

        public FilterValuesAdapter(ITransformableFilterValues provider)
        {
            this.provider = provider;
        }

        public string ParameterName
        {
            get { return parameterName; }
        }

        public ReadOnlyCollection<string> ParameterValues
        {
            get { return provider.ParameterValues; }
        }

        // The consumer offers its parameters; the connection uses the first.
        public void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters)
        {
            if (parameters != null && parameters.Count > 0)
            {
                parameterName = parameters[0].Name;
            }
        }
    }

    public class FieldValue : IWebPartField
    {
        private readonly object value;

        public FieldValue(object value)
        {
            this.value = value;
        }

        public PropertyDescriptor Schema
        {
            get { return null; }
        }

        public void GetFieldValue(FieldCallback callback)
        {
            callback(value);
        }
    }
}
