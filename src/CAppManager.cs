using System.Configuration;
using System.IO;
using System.Web;

// The site's folders, each ending with a separator.
public static class CAppManager
{
    // The site's physical root.
    public static string WebsitePathBase
    {
        get { return WithSeparator(HttpRuntime.AppDomainAppPath); }
    }

    // The folder for the site's files (user exports, licence, log): the FilePathBase setting, absolute or relative to the site's root.
    public static string FilePathBase
    {
        // A missing setting gives the root itself; an absolute one makes Path.Combine drop the
        // root.
        get { return WithSeparator(Path.Combine(WebsitePathBase, ConfigurationManager.AppSettings["FilePathBase"] ?? "")); }
    }

    /// <summary>
    /// Log appends a file name straight onto the result.
    /// </summary>
    static string WithSeparator(string path)
    {
        return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
    }
}
