<%@ Page Language="C#" %>
<script runat="server">
    // Connects the parts as SharePoint's WebPartManager does, once the page has loaded: the provider's
    // filter values through a transformer to the consumer's Filter Value {1} and {2}, and with
    // field=<value> a Field connection to the consumer.
    protected override void OnLoadComplete(EventArgs e)
    {
        base.OnLoadComplete(e);
        consumer.SetConsumerFilterConnection(new Example.FilterValuesAdapter(provider.SetConnectionInterface(), 1));
        consumer.SetConsumerFilterConnection(new Example.FilterValuesAdapter(provider.SetConnectionInterface(), 2));
        if (Request.QueryString["field"] != null)
        {
            consumer.SetConnectionInterface(new Example.FieldValue(Request.QueryString["field"]));
        }
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>JalmeVia connections</title>
</head>
<body>
    <form id="form1" runat="server">
        <wp:WebPartManager ID="manager" runat="server" />
        <jv:ElviTra ID="consumer" runat="server" ListName="Links" />
        <jv:ElviTra ID="provider" runat="server" ListName="Categories" />
    </form>
</body>
</html>
