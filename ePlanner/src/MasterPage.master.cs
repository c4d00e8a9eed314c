/*
 * Chooses which site map feeds the page's local menu from the name of the folder the request is
 * served from. Pages under a folder named Data or Plan get the provider named SM_ plus that folder
 * name, and every other folder gets mainmenu.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

public partial class MasterPage : System.Web.UI.MasterPage
{
    protected void Page_Load(object sender, EventArgs e)
    {
        string folderName = Server.MapPath(".");
        // Keeps only the text after the last directory separator, so a mapped path whose last
        // segment is Plan yields Plan.
        folderName = folderName.Substring(folderName.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1, folderName.Length - folderName.LastIndexOf(System.IO.Path.DirectorySeparatorChar) - 1);
        
        string userID = this.Page.User.Identity.Name;
        try
        {
            // Keeps the last seven characters of the login name; a name shorter than seven
            // characters makes Substring throw, and the fixed fallback below is used instead.
            userID = userID.Substring(userID.Length - 7, 7);
        }
        catch
        {
            userID = "E999000";
        }

        switch (folderName)
        {
            case "Data":
            case "Plan":
                smds_local_menu.SiteMapProvider = "SM_" + folderName;
                break;
            default:
                smds_local_menu.SiteMapProvider = "mainmenu";
                break;
        }
        // Mono's SiteMapDataSource keeps the provider it looked up before this point; hand it the
        // one chosen above.
        smds_local_menu.Provider = SiteMap.Providers[smds_local_menu.SiteMapProvider];


    }

    protected void search_text(object sender, EventArgs e)
    {
        string txt = ((TextBox)sender).Text;


        

    }
}
