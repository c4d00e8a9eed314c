/*
 * Page code-behind whose load handler is empty, adding no server-side behaviour.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

public class Menu_items_nopermission : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {

    }
}
