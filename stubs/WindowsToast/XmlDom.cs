// Stand-in for Windows.Data.Xml.Dom (the WinRT XML DOM a toast's content is built with), written
// over System.Xml: the document, its elements and attributes, node lists and named node maps.
using System.Collections;
using System.Collections.Generic;

namespace Windows.Data.Xml.Dom
{
    /// <summary>
    /// Wraps System.Xml nodes in types shaped like the WinRT XML DOM: Wrap picks an element,
    /// attribute or plain node wrapper by the System.Xml type, and the node list and named node map
    /// wrap each item as it is read. The interface here has only four members, and the classes
    /// offer far fewer methods than WinRT's: there is nothing to create elements, walk parents and
    /// children, or append and remove nodes.
    /// </summary>
    public interface IXmlNode
    {
        string NodeName { get; }
        object NodeValue { get; set; }
        string InnerText { get; set; }
        XmlNamedNodeMap Attributes { get; }
    }

    /// <summary>A node of the DOM; wraps the System.Xml node it stands for.</summary>
    public class XmlNode : IXmlNode
    {
        internal readonly System.Xml.XmlNode Inner;

        internal XmlNode(System.Xml.XmlNode inner) { Inner = inner; }

        internal static IXmlNode Wrap(System.Xml.XmlNode node)
        {
            if (node == null) return null;
            if (node is System.Xml.XmlElement element) return new XmlElement(element);
            if (node is System.Xml.XmlAttribute attribute) return new XmlAttribute(attribute);
            return new XmlNode(node);
        }

        public string NodeName => Inner.Name;

        public object NodeValue
        {
            get => Inner.Value;
            set => Inner.Value = value?.ToString();
        }

        public string InnerText
        {
            get => Inner.InnerText;
            set => Inner.InnerText = value;
        }

        public XmlNamedNodeMap Attributes => Inner.Attributes == null ? null : new XmlNamedNodeMap(Inner.Attributes);

        public string GetXml() => Inner.OuterXml;
    }

    public class XmlElement : XmlNode
    {
        private System.Xml.XmlElement Element => (System.Xml.XmlElement)Inner;

        internal XmlElement(System.Xml.XmlElement element) : base(element) { }

        public string TagName => Element.Name;

        /// <summary>The attribute's value, or "" when the element has none (as WinRT answers).</summary>
        public string GetAttribute(string attributeName) => Element.GetAttribute(attributeName);

        public void SetAttribute(string attributeName, string attributeValue) => Element.SetAttribute(attributeName, attributeValue);

        public XmlNodeList GetElementsByTagName(string tagName) => new XmlNodeList(Element.GetElementsByTagName(tagName));
    }

    public class XmlAttribute : XmlNode
    {
        internal XmlAttribute(System.Xml.XmlAttribute attribute) : base(attribute) { }

        public string Name => Inner.Name;

        public string Value
        {
            get => Inner.Value;
            set => Inner.Value = value;
        }
    }

    public class XmlDocument : XmlNode
    {
        private System.Xml.XmlDocument Document => (System.Xml.XmlDocument)Inner;

        public XmlDocument() : base(new System.Xml.XmlDocument()) { }

        /// <summary>Parses the text as the document's content (throws on malformed XML).</summary>
        public void LoadXml(string xml) => Document.LoadXml(xml);

        public XmlElement DocumentElement => (XmlElement)Wrap(Document.DocumentElement);

        public XmlNodeList GetElementsByTagName(string tagName) => new XmlNodeList(Document.GetElementsByTagName(tagName));

        public new string GetXml() => Document.OuterXml;
    }

    /// <summary>A live list of nodes, in document order.</summary>
    public sealed class XmlNodeList : IReadOnlyList<IXmlNode>
    {
        private readonly System.Xml.XmlNodeList _nodes;

        internal XmlNodeList(System.Xml.XmlNodeList nodes) { _nodes = nodes; }

        public uint Length => (uint)_nodes.Count;

        public int Count => _nodes.Count;

        /// <summary>The node at the index, or null past the end (as WinRT answers).</summary>
        public IXmlNode Item(uint index) => index < (uint)_nodes.Count ? XmlNode.Wrap(_nodes[(int)index]) : null;

        IXmlNode IReadOnlyList<IXmlNode>.this[int index] => XmlNode.Wrap(_nodes[index]);

        public IEnumerator<IXmlNode> GetEnumerator()
        {
            for (int i = 0; i < _nodes.Count; i++) yield return XmlNode.Wrap(_nodes[i]);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class XmlNamedNodeMap : IReadOnlyList<IXmlNode>
    {
        private readonly System.Xml.XmlNamedNodeMap _map;

        internal XmlNamedNodeMap(System.Xml.XmlNamedNodeMap map) { _map = map; }

        public uint Length => (uint)_map.Count;

        public int Count => _map.Count;

        /// <summary>The node of that name, or null.</summary>
        public IXmlNode GetNamedItem(string name) => XmlNode.Wrap(_map.GetNamedItem(name));

        public IXmlNode Item(uint index) => index < (uint)_map.Count ? XmlNode.Wrap(_map.Item((int)index)) : null;

        IXmlNode IReadOnlyList<IXmlNode>.this[int index] => XmlNode.Wrap(_map.Item(index));

        public IEnumerator<IXmlNode> GetEnumerator()
        {
            for (int i = 0; i < _map.Count; i++) yield return XmlNode.Wrap(_map.Item(i));
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
