<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="ePlanner.Menu_items.Data.Data" Title="Data" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h2>Shifts</h2>
    <asp:HiddenField ID="hidShiftID" runat="server" />
    <p>
        <input id="date" type="date" />
        <button type="button" onclick="loadShifts()">Shifts</button>
        <span id="shifts"></span>
    </p>
    <h3 id="shiftDate"></h3>
    <p><a id="planLink"></a></p>
    <h3>Planned products</h3>
    <ul id="planned"></ul>
    <h3>Available products</h3>
    <ul id="available"></ul>
    <script>
        var hidShiftID = document.getElementById('<%= hidShiftID.ClientID %>');
        function item(list, text, button, action, withQty) {
            var li = document.createElement('li');
            li.appendChild(document.createTextNode(text + ' '));
            var qty = document.createElement('input');
            qty.type = 'number';
            qty.value = '100';
            if (withQty) li.appendChild(qty);
            var b = document.createElement('button');
            b.type = 'button';
            b.textContent = button;
            b.onclick = function () { action(qty.value); };
            li.appendChild(b);
            document.getElementById(list).appendChild(li);
        }
        function loadShifts() {
            document.getElementById('error').textContent = '';
            callPage('GetShift', { date: document.getElementById('date').value }).then(function (d) {
                var shifts = document.getElementById('shifts');
                shifts.innerHTML = '';
                var data = JSON.parse(d);
                Object.keys(data).forEach(function (shiftNo) {
                    var b = document.createElement('button');
                    b.type = 'button';
                    b.textContent = 'Shift ' + shiftNo;
                    b.onclick = function () { hidShiftID.value = data[shiftNo]; loadData(); };
                    shifts.appendChild(b);
                });
            }).catch(showError);
        }
        function loadData() {
            var shiftId = hidShiftID.value;
            document.getElementById('error').textContent = '';
            callPage('GetShiftDate', { parShiftID: shiftId }).then(function (d) {
                var shift = JSON.parse(d);
                var start = new Date(parseInt(shift.ShiftDateTime.substr(6)));
                document.getElementById('shiftDate').textContent = 'Shift ' + shift.ShiftNo + ' from ' + start.toLocaleString();
                var link = document.getElementById('planLink');
                link.href = '../Plan.aspx?ShiftID=' + shiftId;
                link.textContent = 'Plan of this shift';
            }).catch(showError);
            callPage('getProductsForShift', { shiftId: shiftId }).then(function (d) {
                document.getElementById('planned').innerHTML = '';
                JSON.parse(d).forEach(function (job) {
                    item('planned', job.PartNumber + ' (' + job.NoSubProducts + ' lines)', 'Remove', function () {
                        callPage('RemoveProductFromShift', { partNumber: job.PartNumber, shiftID: shiftId }).then(loadData).catch(showError);
                    }, false);
                });
            }).catch(showError);
            callPage('getAvailableProducts', { shiftId: shiftId }).then(function (d) {
                document.getElementById('available').innerHTML = '';
                JSON.parse(d).forEach(function (job) {
                    item('available', job.PartNumber + ' (' + job.NoSubProducts + ' lines)', 'Add', function (qty) {
                        callPage('AddProductToShift', { qtyPlanned: qty, partNumber: job.PartNumber, shiftID: shiftId }).then(loadData).catch(showError);
                    }, true);
                });
            }).catch(showError);
        }
    </script>
</asp:Content>
