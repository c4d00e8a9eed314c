/*
 * On every load, postbacks included, binds the lines grid to Line rows whose Status is 1, then
 * reads all lines into Line models.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace ePlanner.Menu_items
{
    public class Lines : System.Web.UI.Page
    {
        protected GridView gvLines;

        protected void Page_Load(object sender, EventArgs e)
        {
            var column = "Status";

            Utility.AttachDataSource(gvLines, Constants.TableName.Line, column, "1");

            var dt = Utility.GetItems(Constants.TableName.Line);

            var model = Utility.DataTableToList<Line>(dt);
            foreach (var line in model)
            {
                var lineName = line.Name;

            }
        }
    }
}
