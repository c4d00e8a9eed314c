<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="ePlanner.Menu_items.Product.Products" Title="Products" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h2>Products</h2>
    <table id="products" border="1"><tr><th>Part number</th><th>SAP</th><th>Line</th><th>Cycle time</th><th>Setup</th></tr></table>
    <h2>Lines</h2>
    <table id="lines" border="1"><tr><th>ID</th><th>Name</th><th>Type</th><th>Active</th></tr></table>
    <script>
        function addRow(table, cells) {
            var row = document.getElementById(table).insertRow();
            cells.forEach(function (text) { row.insertCell().textContent = text; });
        }
        callPage('GetProducts').then(function (d) {
            JSON.parse(d).forEach(function (job) {
                job.RelatedProducts.forEach(function (p) {
                    addRow('products', [job.PartNumber, job.PartNumberSAP, p.LineID, p.CycleTime, p.Setup]);
                });
            });
        }).catch(showError);
        callPage('GetLines').then(function (d) {
            JSON.parse(d).forEach(function (line) { addRow('lines', [line.ID, line.Name, line.Type, line.Status]); });
        }).catch(showError);
    </script>
</asp:Content>
