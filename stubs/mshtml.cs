// Stand-in for mshtml, Internet Explorer's HTML document (a Windows COM object): only what the export page calls, over HtmlAgilityPack.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using HtmlAgilityPack;

namespace mshtml
{
    public interface IHTMLDocument2
    {
        void write(string html);
        void close();
        IHTMLElement body { get; }
    }

    public interface IHTMLElement
    {
        object all { get; }
        IHTMLElement parentElement { get; }
        string outerHTML { get; set; }
        object getAttribute(string name, int flags);
        HTMLStyle style { get; }
    }

    public interface IHTMLElementCollection : IEnumerable
    {
        object tags(string name);
    }

    // The document is parsed when it is closed.
    public class HTMLDocumentClass : IHTMLDocument2
    {
        readonly StringBuilder written = new StringBuilder();
        readonly HtmlDocument document = new HtmlDocument();

        public void write(string html)
        {
            written.Append(html);
        }

        public void close()
        {
            document.LoadHtml(written.ToString());
        }

        public IHTMLElement body
        {
            // Where the written HTML has no body tag, this stub wraps a null node, whereas mshtml
            // always builds a body.
            get { return new HTMLElement(document.DocumentNode.SelectSingleNode("//body")); }
        }
    }

    class HTMLElement : IHTMLElement
    {
        readonly HtmlNode node;

        public HTMLElement(HtmlNode node)
        {
            this.node = node;
        }

        public object all
        {
            get { return new HTMLElementCollection(node.Descendants().Where(n => n.NodeType == HtmlNodeType.Element)); }
        }

        public IHTMLElement parentElement
        {
            // At the root, this stub wraps a null node where mshtml returns null.
            get { return new HTMLElement(node.ParentNode); }
        }

        public string outerHTML
        {
            get { return node.OuterHtml; }
            // As in mshtml, an element that its outerHTML has taken out of the document has no place left to set.
            set
            {
                if (node.ParentNode == null) throw new COMException("The element has no parent: its outerHTML can't be set.");
                HtmlDocument fragment = new HtmlDocument();
                fragment.LoadHtml(value);
                foreach (HtmlNode n in fragment.DocumentNode.ChildNodes.ToList()) node.ParentNode.InsertBefore(n, node);
                node.Remove();
            }
        }

        public object getAttribute(string name, int flags)
        {
            // The flags argument is ignored in this stub.
            return node.Attributes[name]?.Value;
        }

        public HTMLStyle style
        {
            get { return new HTMLStyle(node.GetAttributeValue("style", "")); }
        }
    }

    class HTMLElementCollection : IHTMLElementCollection
    {
        readonly List<HtmlNode> nodes;

        public HTMLElementCollection(IEnumerable<HtmlNode> nodes)
        {
            this.nodes = nodes.ToList();
        }

        public object tags(string name)
        {
            return new HTMLElementCollection(nodes.Where(n => n.Name == name.ToLowerInvariant()));
        }

        public IEnumerator GetEnumerator()
        {
            return nodes.Select(n => new HTMLElement(n)).GetEnumerator();
        }
    }

    // The element's inline style attribute.
    public class HTMLStyle
    {
        readonly string css;

        public HTMLStyle(string css)
        {
            this.css = css;
        }

        public string visibility
        {
            get { return Property("visibility"); }
        }

        public string display
        {
            get { return Property("display"); }
        }

        // The property's value, "" where the style does not set it.
        string Property(string name)
        {
            foreach (string declaration in css.Split(';'))
            {
                string[] parts = declaration.Split(new[] { ':' }, 2);
                if (parts.Length == 2 && parts[0].Trim().ToLowerInvariant() == name) return parts[1].Trim().ToLowerInvariant();
            }
            return "";
        }
    }
}
