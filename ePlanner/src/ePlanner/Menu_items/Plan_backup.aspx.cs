/*
 * Declares a page with only a placeholder control field and no event handlers.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace ePlanner.Menu_items
{
    public class Plan_backup : System.Web.UI.Page
    {
        protected PlaceHolder plcLines;
    }
}
