// Stand-in for the Windows notification area (Windows.UI.Notifications, Windows.Data.Xml.Dom,
// Windows.Foundation), which no registry serves and Mono does not have. It holds only the members
// that Program.cs calls: a toast is filled in as XML and its text lines are written to standard
// error, since standard output is the native-messaging pipe.
using System;
using System.Linq;
using Windows.Data.Xml.Dom;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        internal readonly System.Xml.XmlDocument Dom = new System.Xml.XmlDocument();

        public XmlNodeList GetElementsByTagName(string tagName) => new XmlNodeList(Dom.GetElementsByTagName(tagName));

        public XmlNode CreateTextNode(string data) => new XmlNode(Dom.CreateTextNode(data));
    }

    public sealed class XmlNodeList
    {
        private readonly System.Xml.XmlNodeList _nodes;

        internal XmlNodeList(System.Xml.XmlNodeList nodes) { _nodes = nodes; }

        public XmlNode this[int index] => new XmlNode(_nodes[index]);
    }

    public sealed class XmlNode
    {
        private readonly System.Xml.XmlNode _node;

        internal XmlNode(System.Xml.XmlNode node) { _node = node; }

        public XmlNode AppendChild(XmlNode child) => new XmlNode(_node.AppendChild(child._node));

        public XmlNamedNodeMap Attributes => new XmlNamedNodeMap(_node.Attributes);

        public string NodeValue
        {
            get => _node.Value;
            set => _node.Value = value;
        }
    }

    public sealed class XmlNamedNodeMap
    {
        private readonly System.Xml.XmlAttributeCollection _attributes;

        internal XmlNamedNodeMap(System.Xml.XmlAttributeCollection attributes) { _attributes = attributes; }

        /// <summary>
        /// A name that is not an attribute gives a wrapper around null here rather than null as in
        /// the Windows class, so a caller's null check never fires and the next use of the node
        /// throws.
        /// </summary>
        public XmlNode GetNamedItem(string name) => new XmlNode(_attributes.GetNamedItem(name));
    }
}

namespace Windows.UI.Notifications
{
    public enum ToastTemplateType
    {
        ToastImageAndText04
    }

    public static class ToastNotificationManager
    {
        // An image and three lines of text: a bold first line, then two plain ones.
        public static XmlDocument GetTemplateContent(ToastTemplateType type)
        {
            XmlDocument content = new XmlDocument();
            content.Dom.LoadXml("<toast><visual><binding template=\"" + type + "\"><image id=\"1\" src=\"\"/>" +
                "<text id=\"1\"></text><text id=\"2\"></text><text id=\"3\"></text></binding></visual></toast>");
            return content;
        }

        public static ToastNotifier CreateToastNotifier(string applicationId) => new ToastNotifier(applicationId);
    }

    public sealed class ToastNotifier
    {
        private readonly string _applicationId;

        internal ToastNotifier(string applicationId) { _applicationId = applicationId; }

        public void Show(ToastNotification notification)
        {
            var lines = notification.Content.Dom.GetElementsByTagName("text").Cast<System.Xml.XmlNode>()
                .Select(text => text.InnerText).Where(text => 0 < text.Length);
            Console.Error.WriteLine("[toast " + _applicationId + "] " + string.Join(" | ", lines));
        }
    }

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content) { Content = content; }

        public XmlDocument Content { get; }

#pragma warning disable CS0067 // raised by the Windows notification area when the user clicks a toast
        public event Windows.Foundation.TypedEventHandler<ToastNotification, object> Activated;
#pragma warning restore CS0067
    }
}
