/*
 * Turns a posted form of chart and HTML fields into a downloadable document. Chart fields arrive
 * as SVG markup or base64 PNG and are written as PNG files into a per-user export folder. The
 * master HTML field is cleaned, its chart input placeholders are swapped for img tags pointing at
 * those PNGs, and it is inserted into an Aspose.Words document built from an optional template and
 * saved to the same folder. The saved file is streamed back, and the PNGs recorded during the
 * request are deleted in the finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welravia.Web.Utils;

/// <summary>
/// Implements IRequiresSessionState so the page runs with read/write session state.
/// </summary>
public class modules_UserControls_online_model_global_export : BasePage, System.Web.SessionState.IRequiresSessionState
{
    protected System.Web.UI.WebControls.Literal litText;
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    /// <summary>
    /// Casts the context's profile to the default profile type, so the cast throws if the runtime
    /// profile is of another type.
    /// </summary>
    protected new System.Web.Profile.DefaultProfile Profile
    {
        get
        {
            return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
        }
    }
    protected new ASP.global_asax ApplicationInstance
    {
        get
        {
            return ((ASP.global_asax)(this.Context.ApplicationInstance));
        }
    }

    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
    }

    protected void Page_Load(object sender, System.EventArgs e)
    {
        // Each chart PNG written in this request is added here so the finally block can delete it
        // even when a later step throws.
        List<string> lsChartFilePathDel = new List<string>();
        try
        {
            string format = Welravia.Web.Utils.CUtils.HtmlEncode(this.Request.Form["format"]);
            string strExportMIMEType = "";
            // The sanitized name has an extension appended below, and an empty name becomes
            // "Export", for example "Export.pdf".
            string strFileName = Welravia.Library.Utils.CLibraryUtils.SanitizeFileName(this.Request.Form["fileName"]);
            string selectorForElementsRemove = "";
            string filePathBase = string.Format("{0}app\\", CAppManager.WebsitePathBase);
            // Per-user folder Temp\User\<id>\Export\ under the file base; chart PNGs and the
            // finished document are both written here.
            string fileUploadPath = string.Format("{0}Temp\\User\\{1}\\Export\\", CAppManager.FilePathBase, this.AuthUserID);
            if (!Directory.Exists(fileUploadPath)) Welravia.Web.Utils.CUtils.CreateDirectory(fileUploadPath);
            // This is the value substituted for %%EXPORT_FILE_PATH_BASE%% in the HTML, falling
            // back to the website app folder when the media subfolder is absent.
            string exportFilePathBase = fileUploadPath + @"media\";
            if (!Directory.Exists(fileUploadPath)) Directory.CreateDirectory(fileUploadPath);
            if (!Directory.Exists(exportFilePathBase)) exportFilePathBase = filePathBase;
            format = "pdf";
            // When 1, the attachment filename omits the folder path and carries only the file
            // name.
            bool disablePathExportName = Welravia.Library.Utils.CLibraryUtils.ForceInt(this.Request.Form["disablePathExportName"], 0) == 1;
            if (strFileName == "") strFileName = "Export";
            if (format == "pdf") strFileName += ".pdf";
            else if (format == "word") strFileName += ".doc";
            string strText = "";
            string imageFilePath = "";
            // Keys are handled in posted order, and a chart's PNG must already be on disk when the
            // master HTML is built, so chart fields must precede the master field.
            foreach (string key in this.Request.Form.AllKeys)
            {
                if (key.StartsWith("HiddenChart"))
                {
                    // The markup is encoded, then its entity forms are turned back into
                    // characters, and double quotes become single quotes.
                    strText = Welravia.Web.Utils.CUtils.HtmlEncode(this.Request.Unvalidated[key]);
                    strText = strText.Replace("&lt;", "<");
                    strText = strText.Replace("&gt;", ">");
                    strText = strText.Replace("&amp;lt;", "<");
                    strText = strText.Replace("&amp;gt;", ">");
                    strText = strText.Replace("&quot;", "'");
                    strText = strText.Replace("Highcharts.com", "");
                    // After the quote swap, font-family="'lucida grande'" would become ''lucida
                    // grande'', which breaks the attribute, so the inner quotes are dropped.
                    strText = strText.Replace("'lucida grande'", "lucida grande");
                    strText = strText.Replace("'lucida sans unicode'", "lucida sans unicode");
                    byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(strText);
                    MemoryStream stream = new MemoryStream(byteArray);
                    // GetFileName keeps only the last segment of the key, so key HiddenChart1
                    // yields <folder>HiddenChart1.png, the same name the placeholder lookup
                    // builds.
                    string filePath = fileUploadPath + Path.GetFileName(key) + ".png";
                    Svg.SvgDocument svgDocument = Svg.SvgDocument.Open<Svg.SvgDocument>(stream);
                    if (File.Exists(filePath)) CUtils.DeleteFile(filePath);
                    svgDocument.Draw().Save(filePath);
                    lsChartFilePathDel.Add(filePath);
                }
                if (key.StartsWith("HiddenHTMLMaster"))
                {
                    Aspose.Words.Document asposeDoc = null;
                    string templateFile = Welravia.Library.Utils.CLibraryUtils.ForceString(this.Request.Form["templateFilePath"]).Trim();
                    string templateFilePath = filePathBase;
                    // The template path is relative to the app folder; a leading separator is
                    // stripped so concatenation does not double it, and the default is
                    // ExportTemplate.docx.
                    if (templateFile != "" && templateFile.StartsWith(System.IO.Path.DirectorySeparatorChar + ""))
                        templateFile = templateFile.Substring(1);
                    if (templateFile != "") templateFilePath += templateFile;
                    else templateFilePath += "ExportTemplate.docx";
                    // The template loads only if it exists and its resolved full path stays under
                    // the app folder, so "..\" segments cannot reach outside it; otherwise a blank
                    // document is used.
                    if (File.Exists(templateFilePath) && Path.GetFullPath(templateFilePath).StartsWith(Path.GetFullPath(filePathBase)))
                    {
                        asposeDoc = new Aspose.Words.Document(templateFilePath);
                    }
                    if (asposeDoc == null)
                        asposeDoc = new Aspose.Words.Document();
                    double documentWidth = 0;
                    // Every section becomes landscape with 0.2-inch margins; documentWidth ends as
                    // the last section's usable width in pixels, for example an 11-inch page gives
                    // 792 − 28.8 = 763.2 pt, about 1017.6 px at 96 dpi.
                    foreach (Aspose.Words.Section section in asposeDoc)
                    {
                        section.PageSetup.Orientation = Aspose.Words.Orientation.Landscape;
                        section.PageSetup.TopMargin = Aspose.Words.ConvertUtil.InchToPoint(0.2);
                        section.PageSetup.BottomMargin = Aspose.Words.ConvertUtil.InchToPoint(0.2);
                        section.PageSetup.LeftMargin = Aspose.Words.ConvertUtil.InchToPoint(0.2);
                        section.PageSetup.RightMargin = Aspose.Words.ConvertUtil.InchToPoint(0.2);
                        documentWidth = Aspose.Words.ConvertUtil.PointToPixel(section.PageSetup.PageWidth - section.PageSetup.LeftMargin - section.PageSetup.RightMargin);
                    }
                    // Defaults to 1: the content is encoded and then its entity forms, up to three
                    // levels of encoding deep, are restored; with 0 the raw posted HTML is used as
                    // is.
                    bool isDecodeHTML = Welravia.Library.Utils.CLibraryUtils.ForceInt(this.Request.Form["isDecodeHTML"], 1) == 1;
                    strText = "<html><head><style type=\"text/css\"></style></head><body>";
                    strText += isDecodeHTML ? Welravia.Web.Utils.CUtils.HtmlEncode(this.Request.Unvalidated[key]) : Request.Unvalidated[key];
                    strText += "</body></html>";
                    if (isDecodeHTML)
                    {
                        strText = strText.Replace("&lt;", "<");
                        strText = strText.Replace("&gt;", ">");
                        strText = strText.Replace("&amp;lt;", "<");
                        strText = strText.Replace("&amp;gt;", ">");
                        strText = strText.Replace("&amp;amp;lt;", "<");
                        strText = strText.Replace("&amp;amp;gt;", ">");
                        strText = strText.Replace("&quot;", "'");
                        strText = strText.Replace("&amp;quot;", "'");
                        strText = strText.Replace("&amp;amp;quot;", "'");
                    }
                    // Uppercase tags are lowercased so the exact-case replacements that follow
                    // also match them.
                    strText = strText.Replace("<IMG", "<img");
                    strText = strText.Replace("<INPUT", "<input");
                    strText = strText.Replace("VISIBILITY:", "visibility:");
                    strText = strText.Replace("<HR>", "<hr>");
                    // Each horizontal rule becomes an empty paragraph that forces a page break in
                    // the output.
                    strText = strText.Replace("<hr>", "<p style=\"page-break-before: always;\">&nbsp;</p>");
                    strText = strText.Replace("<hr />", "<p style=\"page-break-before: always;\">&nbsp;</p>");
                    // Removes opening tags whose name starts with a or A, and the next line
                    // removes closing </a>, so link text stays but the links go.
                    strText = System.Text.RegularExpressions.Regex.Replace(strText, "(<[a|A][^>]*>|)", "");
                    strText = System.Text.RegularExpressions.Regex.Replace(strText, "(</[a|A]>)", "");
                    strText = strText.Replace("<img src='" + exportFilePathBase + "buttons/welnetix_web_btn_info_up.png'>", "");
                    // Without a singleline option "." does not cross newlines, so only svg
                    // elements written on one line are removed here.
                    selectorForElementsRemove = "<svg.*?/svg>";
                    strText = System.Text.RegularExpressions.Regex.Replace(strText, selectorForElementsRemove, "");
                    strText = strText.Replace("%%EXPORT_FILE_PATH_BASE%%", exportFilePathBase);
                    // The HTML is parsed by an MSHTML COM document so inputs can be found and
                    // replaced through the DOM.
                    mshtml.IHTMLDocument2 doc = new mshtml.HTMLDocumentClass();
                    doc.write(strText);
                    doc.close();
                    mshtml.IHTMLElementCollection all = (mshtml.IHTMLElementCollection)doc.body.all;
                    mshtml.IHTMLElementCollection inputElements = (mshtml.IHTMLElementCollection)all.tags("input");
                    // ToList takes a snapshot because assigning outerHTML changes the live
                    // collection during the loop.
                    foreach (mshtml.IHTMLElement ele in inputElements.Cast<mshtml.IHTMLElement>().ToList())
                    {
                        string name = Welravia.Library.Utils.CLibraryUtils.ForceString(ele.getAttribute("name", 0));
                        if (name == null || name == "") name = "";
                        if (name.IndexOf("HiddenChart") == 0 || name.IndexOf("Base64_HiddenChart") == 0 || name.IndexOf("Base64_Image") == 0)
                        {
                            double? widthImg = null;
                            double? heightImg = null;
                            string imagePath = fileUploadPath + Path.GetFileName(name) + ".png";
                            // A missing or unparseable factor gives -1 and then 1; a factor of 0
                            // leaves the input in place unless it is hidden.
                            double resizeFactor = Welravia.Library.Utils.CLibraryUtils.ForceDouble(ele.getAttribute("data-resize-factor", 0), -1);
                            if (resizeFactor < 0) resizeFactor = 1;
                            if (resizeFactor > 0 && ele.style.visibility != "hidden")
                            {
                                if (File.Exists(imagePath))
                                {
                                    using (System.Drawing.Image image = System.Drawing.Image.FromFile(imagePath))
                                    {
                                        widthImg = image.Width;
                                        heightImg = image.Height;
                                    }
                                }
                                if (widthImg != null && heightImg != null)
                                {
                                    // Worked case: a 1600×800 image with documentWidth 1017.6 is
                                    // capped to 1017.6×508.8, and a factor of 0.5 then gives
                                    // 508.8×254.4.
                                    double ratioImg = (double)widthImg / (double)heightImg;
                                    if (widthImg > documentWidth)
                                    {
                                        widthImg = documentWidth;
                                        heightImg = widthImg / ratioImg;
                                    }
                                    widthImg = widthImg * resizeFactor;
                                    // Height is always recomputed from the ratio after scaling,
                                    // which keeps the aspect ratio.
                                    heightImg = widthImg / ratioImg;
                                }
                                else
                                {
                                    // A missing PNG still yields an img tag pointing at its path,
                                    // but without width or height attributes.
                                    widthImg = 0;
                                    heightImg = 0;
                                }
                                ele.outerHTML = string.Format("<img src=\"{0}\" alt=\"\" {1} />", imagePath, ((widthImg != null && widthImg > 0 && heightImg != null && heightImg > 0) ? string.Format("width='{0}' height='{1}'", widthImg, heightImg) : ""));
                            }
                            // Hidden inputs are removed entirely instead of being replaced by an
                            // image.
                            if (ele.style.visibility == "hidden")
                                ele.outerHTML = "";
                        }
                    }
                    // The whole html element is serialized and reparsed in a second document
                    // before the div pass.
                    strText = doc.body.parentElement.outerHTML;
                    mshtml.IHTMLDocument2 doc2 = new mshtml.HTMLDocumentClass();
                    doc2.write(strText);
                    doc2.close();
                    mshtml.IHTMLElementCollection all2 = (mshtml.IHTMLElementCollection)doc2.body.all;
                    mshtml.IHTMLElementCollection divElements = (mshtml.IHTMLElementCollection)all2.tags("div");
                    foreach (mshtml.IHTMLElement ele in divElements.Cast<mshtml.IHTMLElement>().ToList())
                    {
                        // Divs styled display:none are dropped so hidden content does not appear
                        // in the export.
                        if (ele.style.display == "none")
                            ele.outerHTML = "";
                    }
                    strText = doc2.body.parentElement.outerHTML;
                    // The cleaned HTML is inserted at the builder's cursor in the template-based
                    // document.
                    Aspose.Words.DocumentBuilder builder = new Aspose.Words.DocumentBuilder(asposeDoc);
                    builder.InsertHtml(strText);
                    Aspose.Words.License license = new Aspose.Words.License();
                    license.SetLicense(string.Format("{0}{1}", CAppManager.FilePathBase, "license\\v17.6\\Aspose.Words.lic"));
                    if (format == "pdf")
                    {
                        // Any earlier output of the same name is deleted first; Save picks the
                        // output format from the file extension.
                        if (File.Exists(fileUploadPath + strFileName)) File.Delete(fileUploadPath + strFileName);
                        asposeDoc.Save(fileUploadPath + strFileName);
                        strExportMIMEType = "application/pdf";
                    }
                    if (format == "word")
                    {
                        if (File.Exists(fileUploadPath + strFileName)) File.Delete(fileUploadPath + strFileName);
                        asposeDoc.Save(fileUploadPath + strFileName);
                        strExportMIMEType = "application/msword";
                    }
                }

                // The data-URL prefix is stripped, the base64 text is decoded, and the image is
                // saved as PNG under the same naming as SVG charts, then queued for deletion.
                if (key.StartsWith("Base64_HiddenChart") || key.StartsWith("Base64_Image"))
                {
                    imageFilePath = string.Format("{0}{1}.png", fileUploadPath, Path.GetFileName(key));
                    // Convert.FromBase64String throws on malformed text, which sends control to
                    // the catch block.
                    byte[] bytes = Convert.FromBase64String(this.Request.Form[key].Replace("data:image/png;base64,", "").Trim());
                    using (MemoryStream ms = new MemoryStream(bytes))
                    {
                        System.Drawing.Image.FromStream(ms).Save(imageFilePath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    lsChartFilePathDel.Add(imageFilePath);
                }
            }
            
            {
                // With inline set to 1 the disposition is plain "inline" and no filename is sent.
                bool inline = Welravia.Library.Utils.CLibraryUtils.ForceInt(this.Request.Form["inline"], 0) == 1;
                Response.Expires = 0;
                Response.Buffer = true;
                Response.ClearContent();
                Response.AddHeader("Content-Type", strExportMIMEType);
                // Example: with the path enabled the filename is "<folder>Export.pdf"; with
                // disablePathExportName it is "Export.pdf".
                Response.AddHeader("Content-Disposition", inline ? "inline" : string.Format("attachment; filename=\"{0}\";", (disablePathExportName ? "" : fileUploadPath) + strFileName));
                Response.Flush();
                // If no document was saved, for example when no master field was posted, only the
                // headers are sent, with an empty content type.
                if (File.Exists(fileUploadPath + strFileName)) Response.WriteFile(fileUploadPath + strFileName);
                Response.Flush();
                Welravia.Web.Utils.CUtils.CustomResponseEnd(Context);
            }
        }
        catch (Exception exc)
        {
            // The full exception text is shown in the page literal and also logged.
            litText.Text = "Error: " + exc.ToString();
            CUtils.Log(exc, true);
        }
        finally
        {
            try
            {
                // Only the chart PNGs are deleted; the exported document stays in the user folder,
                // and any deletion error is swallowed.
                foreach (string chartFilePath in lsChartFilePathDel)
                {
                    if (File.Exists(chartFilePath)) File.Delete(chartFilePath);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
