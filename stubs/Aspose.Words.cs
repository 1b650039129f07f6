// Stand-in for Aspose.Words, a paid document engine that no registry here serves: only the members that the export page calls.
// It keeps the HTML put into it and writes that out on Save; it lays out and renders nothing. Its licence check always refuses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Aspose.Words
{
    public enum Orientation
    {
        Portrait,
        Landscape
    }

    public static class ConvertUtil
    {
        public static double InchToPoint(double inches)
        {
            return inches * 72;
        }

        public static double PointToPixel(double points)
        {
            return points * 96 / 72;
        }
    }

    public class PageSetup
    {
        public Orientation Orientation { get; set; }
        public double TopMargin { get; set; }
        public double BottomMargin { get; set; }
        public double LeftMargin { get; set; }
        public double RightMargin { get; set; }

        // A Letter page, 8.5 by 11 inches, turned by its orientation.
        public double PageWidth
        {
            get { return ConvertUtil.InchToPoint(Orientation == Orientation.Landscape ? 11 : 8.5); }
        }
    }

    public class Section
    {
        public PageSetup PageSetup { get; } = new PageSetup();
    }

    // Enumerates its sections; the stand-in has one.
    public class Document : IEnumerable
    {
        readonly List<Section> sections = new List<Section> { new Section() };
        internal readonly StringBuilder Content = new StringBuilder();

        public Document()
        {
        }

        // The stand-in opens no template: the document starts as an empty one.
        public Document(string path)
        {
        }

        public IEnumerator GetEnumerator()
        {
            return sections.GetEnumerator();
        }

        public void Save(string path)
        {
            // Writes the kept HTML whatever the extension, where Aspose.Words picks the saved
            // format from it.
            File.WriteAllText(path, Content.ToString());
        }
    }

    public class DocumentBuilder
    {
        readonly Document document;

        public DocumentBuilder(Document document)
        {
            this.document = document;
        }

        public void InsertHtml(string html)
        {
            document.Content.Append(html);
        }
    }

    public class License
    {
        public void SetLicense(string path)
        {
            throw new InvalidOperationException("Aspose.Words licence refused: the stand-in accepts no licence (" + path + ")");
        }
    }
}
