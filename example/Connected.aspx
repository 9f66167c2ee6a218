<%@ Page Language="C#" %>
<script runat="server">
    // Connects the parts as SharePoint's WebPartManager does, once the page has loaded: the provider's
    // filter values through a transformer, and with field=<value> a Field connection to the consumer.
    protected override void OnLoadComplete(EventArgs e)
    {
        base.OnLoadComplete(e);
        consumer.SetConsumerFilterConnection(new Example.FilterValuesAdapter(provider.SetConnectionInterface()));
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
        <jv:ElviTra ID="provider" runat="server" ListName="Links" />
    </form>
</body>
</html>
