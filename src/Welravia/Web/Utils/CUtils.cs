using System;
using System.IO;
using System.Web;

namespace Welravia.Web.Utils
{
    public static class CUtils
    {
        public static string HtmlEncode(string text)
        {
            return HttpUtility.HtmlEncode(text);
        }

        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static void DeleteFile(string path)
        {
            File.Delete(path);
        }

        // Appends the time and the exception, with its stack trace or only its message, to the site's log.
        public static void Log(Exception exc, bool withStackTrace)
        {
            // AppendAllText creates error.log when absent, but its folder must already exist.
            File.AppendAllText(CAppManager.FilePathBase + "error.log", string.Format("{0:u} {1}{2}", DateTime.Now, withStackTrace ? exc.ToString() : exc.Message, Environment.NewLine));
        }

        // Ends the response after what was written to it, without Response.End's ThreadAbortException and without the page's markup.
        public static void CustomResponseEnd(HttpContext context)
        {
            context.Response.Flush();
            // After Flush, so what was written goes out and only later output is dropped.
            context.Response.SuppressContent = true;
            // The caller's code still runs on after this returns.
            context.ApplicationInstance.CompleteRequest();
        }
    }
}
