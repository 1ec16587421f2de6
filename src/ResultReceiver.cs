/*
 * Holds a result text, system info XML and descriptive fields set by callers, and posts them to
 * the result service. A start call turns them into one upload element and posts it on a
 * thread-pool thread. Callers poll IsUploading, then read IsResultUploadOK together with
 * ResultPageUrl or UploadError. Target and SetUploadUrl choose the address, which is looked up
 * only when the post runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

/// <summary>
/// Keeps a result and posts it to the result service. The exchange: an HTTP POST to the URL
/// registered for Target of one XML document, an UploadElement holding an element for each field
/// named below; the service answers 200 with the result page's address as plain text, or another
/// status with the reason as plain text.
/// </summary>
internal sealed class ResultReceiver : IProfileStore
{
    public const string UploadElement = "upload";
    public const string ResultElement = "result";
    public const string SystemInfoElement = "systeminfo";
    public const string TokenElement = "token";

    /// <summary>
    /// Fields start empty, so an upload made before Save sends empty elements rather than failing
    /// on null.
    /// </summary>
    private string result = string.Empty;
    private string systemInfo = string.Empty;
    private string name = string.Empty;
    private string path = string.Empty;
    private string title = string.Empty;
    private string owner = string.Empty;
    private string description = string.Empty;
    private string deleted = string.Empty;
    private string uploadError = string.Empty;
    private string resultPageUrl = string.Empty;
    private string resultFilePath = string.Empty;
    /// <summary>
    /// Volatile because the pool thread writes these flags while callers poll them from another
    /// thread.
    /// </summary>
    private volatile bool uploading;
    private volatile bool uploadOk;
    /// <summary>
    /// One URL per endpoint; calling SetUploadUrl again for the same key replaces the earlier URL.
    /// </summary>
    private Dictionary<MessageEndpoint, string> urls = new Dictionary<MessageEndpoint, string>();

    /// <summary>
    /// Read inside Post on the pool thread, so it is the value current when the post runs that
    /// picks the URL.
    /// </summary>
    public MessageEndpoint Target { get; set; }

    public void SetUploadUrl(MessageEndpoint p_key, string p_url)
    {
        urls[p_key] = p_url;
    }

    public void Save(string pText)
    {
        result = pText;
    }

    public void Save(byte[] pData)
    {
        // The bytes are decoded as UTF-8 text.
        result = Encoding.UTF8.GetString(pData);
    }

    public void Save(IValueBag pValues)
    {
        systemInfo = pValues.GetXML();
    }

    public string GetResultFile()
    {
        return result;
    }

    public void LoadResultFile(string pPath)
    {
        // If the read throws, neither the result nor the remembered path changes.
        result = File.ReadAllText(pPath);
        resultFilePath = pPath;
    }

    public string ResultFilePath()
    {
        return resultFilePath;
    }

    /// <summary>
    /// Only records the name, which is sent as the delete element.
    /// </summary>
    public void Delete(string pName) { deleted = pName; }
    public string Name() { return name; }
    public void Name(string pName) { name = pName; }
    public string Path() { return path; }
    public void Path(string pPath) { path = pPath; }
    public string Title() { return title; }
    public void Title(string pTitle) { title = pTitle; }
    public string Owner() { return owner; }
    public void Owner(string pOwner) { owner = pOwner; }
    public string Description() { return description; }
    public void Description(string pDescription) { description = pDescription; }

    /// <summary>
    /// The result page's address once an upload is through.
    /// </summary>
    public string ResultPageUrl() { return resultPageUrl; }
    public void ResultPageUrl(string pUrl) { resultPageUrl = pUrl; }

    /// <summary>
    /// The error text once an upload failed.
    /// </summary>
    public string UploadError() { return uploadError; }

    /// <summary>
    /// Uploads with the token.
    /// </summary>
    public void StartUploadWithToken(string pToken)
    {
        uploadError = pToken;
        Upload(pToken);
    }

    public void StartUpload()
    {
        // Sends an empty token element.
        Upload(null);
    }

    public bool IsUploading() { return uploading; }
    public bool IsResultUploadOK() { return uploadOk; }

    private void Upload(string token)
    {
        // Both flags are set before the work is queued, so a poll right after the start sees an
        // upload in progress rather than a stale success.
        uploadOk = false;
        uploading = true;
        // The element is built on the caller's thread, so setter calls made after the start don't
        // change what is sent.
        XElement upload = new XElement(UploadElement,
            new XElement("name", name), new XElement("path", path), new XElement("title", title),
            new XElement("owner", owner), new XElement("description", description), new XElement("delete", deleted),
            new XElement(TokenElement, token ?? string.Empty),
            new XElement(ResultElement, result), new XElement(SystemInfoElement, systemInfo));
        // Returns at once; Post runs later on a pool thread.
        ThreadPool.QueueUserWorkItem(state => Post(upload));
    }

    private void Post(XElement upload)
    {
        try
        {
            // The body is UTF-8, matching the charset given in the content type.
            byte[] body = Encoding.UTF8.GetBytes(upload.ToString());
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urls[Target]);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            // A success status yields the trimmed body as the page address; HttpWebRequest throws
            // WebException for error statuses, which lands below.
            resultPageUrl = ReadText(request.GetResponse());
            uploadOk = true;
        }
        catch (WebException e)
        {
            // With a response, the server's reason text is stored; without one, as when the
            // connection fails, the exception message is stored.
            uploadError = e.Response != null ? ReadText(e.Response) : e.Message;
        }
        catch (Exception e)
        {
            // Anything else, such as a Target with no registered URL making the dictionary lookup
            // throw, stores its message.
            uploadError = e.Message;
        }
        finally
        {
            // Cleared last, so a poller that sees false finds the outcome fields already written.
            uploading = false;
        }
    }

    private static string ReadText(WebResponse response)
    {
        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
        {
            // Reads the whole body and trims surrounding white space.
            return reader.ReadToEnd().Trim();
        }
    }
}
