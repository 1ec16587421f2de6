/*
 * Converts between XmlDocument and XElement by writing each to XML text and parsing it again;
 * ToXElement keeps only the root element.
 */
using System.Xml;
using System.Xml.Linq;

internal static class XmlConverter
{
    public static XElement ToXElement(XmlDocument document)
    {
        return XElement.Parse(document.DocumentElement.OuterXml);
    }

    public static XmlDocument ToXmlDocument(XElement element)
    {
        XmlDocument document = new XmlDocument();
        document.LoadXml(element.ToString());
        return document;
    }
}
