public partial class MasterPage
{
    protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

    protected global::System.Web.UI.WebControls.ContentPlaceHolder htmlHead;

    protected global::System.Web.UI.HtmlControls.HtmlForm form2;

    protected global::System.Web.UI.WebControls.Repeater Repeater1;

    protected global::System.Web.UI.WebControls.SiteMapDataSource mainmenu;

    protected global::System.Web.UI.WebControls.Repeater localmenu;

    protected global::System.Web.UI.WebControls.SiteMapDataSource smds_local_menu;

    protected global::System.Web.UI.WebControls.ContentPlaceHolder MainContent;
}
