<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="ePlanner.Menu_items.PlanPage" Title="Plan" %>
<asp:Content ContentPlaceHolderID="htmlHead" runat="server">
    <style>
        .chart > div { display: inline-block; vertical-align: top; margin-right: 8px; }
        .plannedProduct { cursor: pointer; background: #eef; }
    </style>
</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h2>Plan</h2>
    <asp:HiddenField ID="hidShiftID" runat="server" />
    <asp:HiddenField ID="hidComputedGraph" runat="server" />
    <asp:HiddenField ID="hidBasicGraph" runat="server" />
    <asp:Calendar ID="cal" runat="server" SelectionMode="None" ShowNextPrevMonth="false" />
    <p>
        <select id="partNumber"></select>
        <input id="qty" type="number" value="1" min="1" />
        <asp:Button ID="btnAddProduct" runat="server" Text="Add to queue" OnClientClick="addProduct(); return false;" />
        <asp:Button ID="btnOptimize" runat="server" Text="Optimize" OnClick="btnOptimize_Click" />
        <asp:Label ID="lblInfo" runat="server" />
    </p>
    <pre id="details"></pre>
    <div class="chart"><asp:PlaceHolder ID="plcLines" runat="server" /></div>
    <script>
        callPage('GetProducts').then(function (d) {
            JSON.parse(d).forEach(function (partNumber) {
                document.getElementById('partNumber').add(new Option(partNumber, partNumber));
            });
        }).catch(showError);
        function addProduct() {
            callPage('AddProductToQueue', { qtyPlanned: document.getElementById('qty').value, partNumber: document.getElementById('partNumber').value })
                .then(function () { document.getElementById('details').textContent = 'Queued.'; }).catch(showError);
        }
        document.querySelectorAll('tr.plannedProduct').forEach(function (row) {
            row.onclick = function () {
                callPage('GetProductInfo', { ID: row.getAttribute('planID') }).then(function (d) {
                    document.getElementById('details').textContent = JSON.stringify(JSON.parse(d), null, 2);
                }).catch(showError);
            };
        });
    </script>
</asp:Content>
