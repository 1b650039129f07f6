// The site's base page.
public class BasePage : System.Web.UI.Page
{
    // The signed-in user's id, 0 when nobody has signed in; sign-in itself is another part of the site, which puts the id into the session.
    public int AuthUserID
    {
        // A missing or non-numeric session value also gives 0.
        get { return Welravia.Library.Utils.CLibraryUtils.ForceInt(Session["AuthUserID"], 0); }
    }
}
