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
        private readonly int parameter;
        private string parameterName;

        // parameter: the consumer's parameter this connection fills, 1 for "Filter Value {1}"
        public FilterValuesAdapter(ITransformableFilterValues provider, int parameter)
        {
            this.provider = provider;
            this.parameter = parameter;
            this.parameterName = "Filter Value " + parameter;
        }

        public string ParameterName
        {
            get { return parameterName; }
        }

        public ReadOnlyCollection<string> ParameterValues
        {
            get { return provider.ParameterValues; }
        }

        // The consumer offers its parameters; the connection uses the one it was made for.
        public void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters)
        {
            if (parameters != null && parameters.Count >= parameter)
            {
                parameterName = parameters[parameter - 1].Name;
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
