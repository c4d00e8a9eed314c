<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="ePlanner.Menu_items.Lines" Title="Lines" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h2>Lines</h2>
    <asp:GridView ID="gvLines" runat="server" />
</asp:Content>
