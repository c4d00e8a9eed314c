<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="Menu_items_nopermission" Title="No permission" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h2>No permission</h2>
    <p>You do not have permission to open this page.</p>
</asp:Content>
