<%@ Page Language="C#" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="Torvafen" %>
<script runat="server">
    // Bound on every request, so GridToPdf can rebind the grid with paging lifted.
    protected void Page_Load(object sender, EventArgs e)
    {
        DataTable orders = new DataTable();
        orders.Columns.Add("Id", typeof(int));
        orders.Columns.Add("Customer");
        orders.Columns.Add("City");
        orders.Columns.Add("Amount", typeof(decimal));
        string[] customers = { "Alice", "Bob", "Carol", "Dave", "Erin", "Frank", "Grace", "Heidi", "Ivan", "Judy", "Mallory", "Oscar" };
        string[] cities = { "Oslo", "Rome", "Lima", "Kyiv", "Bern", "Riga" };
        for (int i = 0; i < customers.Length; ++i) {
            orders.Rows.Add(i + 1, customers[i], cities[i % cities.Length], 100m + 12.5m * i);
        }
        grid.DataSource = orders;
        grid.DataBind();
    }

    protected void grid_PageIndexChanging(object sender, GridViewPageEventArgs e)
    {
        grid.PageIndex = e.NewPageIndex;
        grid.DataBind();
    }

    protected void download_Click(object sender, EventArgs e)
    {
        GridToPdf.Download(grid, "orders.pdf");
    }

    protected void open_Click(object sender, EventArgs e)
    {
        GridToPdf.Download(grid);
    }

    protected void save_Click(object sender, EventArgs e)
    {
        string path = Server.MapPath("~/App_Data/orders.pdf");
        GridToPdf.Convert(grid, path);
        saved.Text = path;
    }
</script>
<!DOCTYPE html>
<html>
<head><title>GridToPdf example</title></head>
<body>
<form runat="server">
    <asp:GridView ID="grid" runat="server" AutoGenerateColumns="false" Caption="Orders"
        AllowPaging="true" PageSize="5" ShowFooter="true" OnPageIndexChanging="grid_PageIndexChanging">
        <HeaderStyle BackColor="#D0D8E8" />
        <AlternatingRowStyle BackColor="#EEF2F8" />
        <Columns>
            <asp:BoundField DataField="Id" HeaderText="Id" FooterText="12 orders" />
            <asp:BoundField DataField="Customer" HeaderText="Customer" ItemStyle-Width="4cm" />
            <asp:BoundField DataField="City" HeaderText="City" />
            <asp:TemplateField HeaderText="Amount">
                <ItemTemplate><asp:Label runat="server" Text='<%# Eval("Amount") %>' /></ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
    <asp:Button runat="server" Text="Download PDF" OnClick="download_Click" />
    <asp:Button runat="server" Text="Open PDF" OnClick="open_Click" />
    <asp:Button runat="server" Text="Save PDF" OnClick="save_Click" />
    <asp:Label ID="saved" runat="server" />
</form>
</body>
</html>
