/*
 * Turns XML result documents into an extended result through a builder from ChecksumFactory, using
 * the HTML option, and keeps the output as the current document. It also moves result files
 * between dialogs, disk and the shell. One document goes through ApplyTransform, several through
 * Merge or MergeWithLabels, and each call replaces the stored document. OpenThroughTempFile and
 * SaveResultAs read that stored document, so one of those three must run first or Document()
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;

public sealed class ResultFile
{
    /// <summary>
    /// Null until ApplyTransform, Merge or MergeWithLabels stores a builder result.
    /// </summary>
    private XmlDocument document = null;

    public XmlDocument Document()
    {
        return document;
    }

    private void Document(XmlDocument doc)
    {
        this.document = doc;
    }

    public void ApplyTransform(XmlDocument result)
    {
        // The builder works on LINQ to XML elements, so the input is converted to XElement and the
        // output back to XmlDocument.
        XElement resultsElement = XmlConverter.ToXElement(result);
        IResultBuilder transform = ChecksumFactory.CreateResultBuilder();
        XElement extendedResult = transform.BuildResult(resultsElement, TransformOptions.HTML);
        Document(XmlConverter.ToXmlDocument(extendedResult));
    }

    public void Merge(IEnumerable<XmlDocument> documents)
    {
        List<XElement> elements = new List<XElement>();

        // Count() and ElementAt(i) are evaluated on every pass, so the sequence must yield the
        // same items in the same order each time it is enumerated.
        for (int i = 0; i < documents.Count(); ++i)
        {
            elements.Add(XmlConverter.ToXElement(documents.ElementAt(i)));
        }

        IResultBuilder transform = ChecksumFactory.CreateResultBuilder();
        XElement extendedResult = transform.BuildResult(elements, null, TransformOptions.HTML);
        Document(XmlConverter.ToXmlDocument(extendedResult));
    }

    public void MergeWithLabels(IEnumerable<XmlDocument> documents, string[] names)
    {
        List<XElement> elements = new List<XElement>();
        Dictionary<XElement, string> namedresults = new Dictionary<XElement, string>();

        for (int i = 0; i < documents.Count(); ++i)
        {
            XElement e = XmlConverter.ToXElement(documents.ElementAt(i));
            elements.Add(e);
            // Labels pair with documents by position, so names needs at least as many entries as
            // documents; each converted element is a new object, so keys never collide.
            namedresults.Add(e, names[i]);
        }

        IResultBuilder transform = ChecksumFactory.CreateResultBuilder();
        XElement extendedResult = transform.BuildResult(elements, namedresults, TransformOptions.HTML);
        Document(XmlConverter.ToXmlDocument(extendedResult));
    }

    public void OpenThroughTempFile()
    {
        // A random name under the temp folder keeps repeated opens from overwriting each other;
        // the file is not deleted here.
        string tmpFile = Path.Combine(Path.GetTempPath(), "3Dmark11_" + Path.GetRandomFileName() + ".xml");
        Document().Save(tmpFile);
        OpenWithShell(tmpFile);
    }

    public void SaveResultAs()
    {
        SaveFileDialog fileDialog = new SaveFileDialog();
        fileDialog.Title = "Save XML result file";
        fileDialog.Filter = "XML files (*.xml)|*.xml";
        fileDialog.FileName = "3dmark11_result.xml";

        bool? success = fileDialog.ShowDialog();
        // ShowDialog returns false or null when the user cancels, so only a confirmed choice
        // proceeds.
        if (success == true && success.HasValue)
        {
            Document().Save(fileDialog.FileName);
        }
    }

    public void OpenResultFromDialog()
    {
        OpenFileDialog fileDialog = new OpenFileDialog();
        fileDialog.Title = "Open XML result file";
        fileDialog.Filter = "XML files (*.xml)|*.xml";

        bool? success = fileDialog.ShowDialog();
        if (success == true && success.HasValue)
        {
            // The chosen file goes straight to the shell; it is not loaded into the stored
            // document.
            OpenWithShell(fileDialog.FileName);
        }
    }

    public void OpenResultFiles()
    {
        OpenFileDialog fileDialog = new OpenFileDialog();
        fileDialog.Title = "Open XML result file";
        fileDialog.Filter = "XML files (*.xml)|*.xml";
        fileDialog.Multiselect = true;

        bool? success = fileDialog.ShowDialog();
        if (success == true && success.HasValue)
        {
            List<XmlDocument> docs = new List<XmlDocument>(fileDialog.FileNames.Length);
            foreach (string f in fileDialog.FileNames)
            {
                XmlDocument d = new XmlDocument();
                // A file that is not well-formed XML throws here, before any merge, and the
                // dialog's remaining files are not read.
                d.Load(f);
                docs.Add(d);
            }

            Merge(docs);
            SaveResultAs();
        }
    }

    private sealed class ColumnEntry
    {
        public XmlElement element = null;
        public string text = null;
        public ColumnEntry(XmlElement p, string inner)
        {
            element = p;
            text = inner;
        }
    }

    /// <summary>
    /// An element is deep-copied into the parent's document with its attributes stripped; an
    /// attribute becomes an element named after it with its value as content; otherwise name and
    /// innerXml are used. InnerXml parses its text as markup, so malformed content throws.
    /// </summary>
    private void AddElement(XmlElement parent, XmlNode other, string name, string innerXml)
    {
        XmlElement xml;

        if (other is XmlElement)
        {
            xml = parent.OwnerDocument.ImportNode(other, true) as XmlElement;
            xml.RemoveAllAttributes();
        }
        else if (other is XmlAttribute)
        {
            xml = parent.OwnerDocument.CreateElement((other as XmlAttribute).Name);
            xml.InnerXml = (other as XmlAttribute).Value;
        }
        else
        {
            xml = parent.OwnerDocument.CreateElement(name);
            xml.InnerXml = innerXml;
        }

        parent.AppendChild(xml);
    }

    private void AddColumn(XmlElement parent, string innerXml)
    {
        XmlElement col = parent.OwnerDocument.CreateElement("column");
        col.InnerXml = innerXml;
        parent.AppendChild(col);
    }

    private void OpenWithShell(string path)
    {
        Process process = new Process();
        // Shell execution lets the system pick the program registered for the file's extension.
        process.StartInfo.UseShellExecute = true;
        process.StartInfo.FileName = path;
        process.Start();
    }
}
