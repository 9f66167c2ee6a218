<%@ Page Language="C#" %>
<script runat="server">
    // toolpane=1: the tool pane shows the part's editor parts after it. An EditorPart must sit in an
    // EditorZone (Mono has none), so the pane renders them without adding them to the page.
    protected void Page_Load(object sender, EventArgs e)
    {
        if (Request.QueryString["toolpane"] == "1")
        {
            toolPane.SetRenderMethodDelegate(RenderToolPane);
        }
    }

    private void RenderToolPane(HtmlTextWriter writer, Control container)
    {
        foreach (EditorPart part in nav.CreateEditorParts())
        {
            part.RenderControl(writer);
        }
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>JalmeVia</title>
</head>
<body>
    <form id="form1" runat="server">
        <wp:WebPartManager ID="manager" runat="server" />
        <jv:ElviTra ID="nav" runat="server" ListName="Links" />
        <asp:PlaceHolder ID="toolPane" runat="server" />
    </form>
</body>
</html>
