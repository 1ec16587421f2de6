/*
 * Client for an HTTP GET API served at a base URL chosen by Target from a table filled through
 * SetUploadUrl. Each public call starts from the common fields in _Header, adds its own fields,
 * and sends them through _Request. _Request returns the parsed root element of the XML reply, or
 * null if anything throws. The Try methods then read named child elements and return false if the
 * request failed, an element is missing, or a bool fails to parse. A URL must be registered for
 * the current Target before any request is made; otherwise the lookup fails inside _Request and
 * the call yields null or false.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.Xml.Linq;

sealed class ServerApiClient : IResultTarget, IUploader
{
    private MessageEndpoint m_server;
    private Dictionary<MessageEndpoint, string> m_server_url_table = new Dictionary<MessageEndpoint, string>();

    public ServerApiClient()
    {
    }

    // Application update request
    public bool TryGetApplicationUpdate(string p_benchmark_version, string p_systeminfo_version, string p_locale, 
        out bool p_update_available, out string p_ui_message, out string p_url, 
        out string p_latest_benchmark_version, out string p_latest_systeminfo_version)
    {
        // Every out value is set before any work is done, so callers get defined values on each
        // failure path.
        p_update_available = false;
        p_ui_message = string.Empty;
        p_url = string.Empty;
        p_latest_benchmark_version = string.Empty;
        p_latest_systeminfo_version = string.Empty;

        Dictionary<string, string> l_dic = _Header();
        l_dic["benchmark_version"] = p_benchmark_version; 
        l_dic["systeminfo_version"] = p_systeminfo_version; 
        l_dic["locale"] = p_locale; 

        XElement l_doc = _Request("application_update", l_dic); 
        if (l_doc == null)
        {
            return false;
        }

        // Elements are read in order and the first failure stops the method, so outputs read
        // before that point keep the server's values even though false is returned.
        if (!_ElementBool(l_doc, "update_available", out p_update_available))
        {
            return false;
        }

        if (!_Element(l_doc, "ui_message", out p_ui_message))
        {
            return false;
        }

        if (!_Element(l_doc, "url", out p_url))
        {
            return false;
        }

        if (!_Element(l_doc, "latest_benchmark_version", out p_latest_benchmark_version))
        {
            return false;
        }

        if (!_Element(l_doc, "latest_systeminfo_version", out p_latest_systeminfo_version))
        {
            return false;
        }

        return true;
    }

    // Activate key request
    public bool TryUpload(string p_key, string p_benchmark_version, 
        string p_systeminfo_version, string p_locale, out bool p_key_valid, 
        out string p_ui_message, out string p_url)
    {
        p_key_valid = false;  
        p_ui_message = string.Empty;
        p_url = string.Empty;

        Dictionary<string, string> l_dic = _Header();
        // _Header has already put a computed hash under "key"; this assignment overwrites it, so
        // this request carries p_key instead.
        l_dic["key"] = p_key;
        l_dic["benchmark_version"] = p_benchmark_version;
        l_dic["systeminfo_version"] = p_systeminfo_version;
        l_dic["locale"] = p_locale;

        XElement l_doc = _Request("activate_key", l_dic);
        if (l_doc == null)
        {
            return false;
        }

        if (!_ElementBool(l_doc, "is_valid", out p_key_valid))
        {
            return false;
        }

        if (!_Element(l_doc, "ui_message", out p_ui_message))
        {
            return false;
        }

        if (!_Element(l_doc, "url", out p_url))
        {
            return false;
        }

        return true;
    }

    private bool _Element(XElement p_element, string p_name, out string p_value)
    {
        p_value = string.Empty;

        // Element matches only a direct child with this exact name.
        XElement l_value = p_element.Element(p_name);
        if (l_value == null)
        {
            return false;
        }

        p_value = l_value.Value;
        return true;
    }

    private bool _ElementBool(XElement p_element, string p_name, out bool p_value)
    {
        p_value = false;

        XElement l_value = p_element.Element(p_name);
        if (l_value == null)
        {
            return false;
        }

        // bool.TryParse accepts "true" or "false" in any letter case, but a reply of "1" fails and
        // leaves p_value false.
        if (!bool.TryParse(l_value.Value, out p_value))
        {
            return false;
        }

        return true;
    }

    // Begin benchmark
    public void BeginBenchmark(string p_id, string p_definition)
    {
        Dictionary<string, string> l_dic = _Header();
        l_dic["definition"] = p_definition; 
        l_dic["benchmark_run_id"] = p_id; 
       
        // The reply, or null on failure, is ignored, so a failed call goes unnoticed by the
        // caller.
        _Request("benchmark_begin", l_dic);
    }

    // Request next benchmark set
    public bool TryBeginSet(string p_id, string p_set, out string p_url)
    {
        p_url = string.Empty;

        Dictionary<string, string> l_dic = _Header();
        l_dic["set"] = p_set; 
        l_dic["benchmark_run_id"] = p_id; 

        XElement l_doc = _Request("set_begin", l_dic); 
        if (l_doc == null)
        {
            return false;
        }

        if (!_Element(l_doc, "url", out p_url))
        {
            return false;
        }

        return true;
    }

    // Benchmark completed
    public void CompleteBenchmark(string p_id)
    {
        Dictionary<string, string> l_dic = _Header();
        l_dic["benchmark_run_id"] = p_id;

        _Request("benchmark_complete", l_dic);
    }

    private Dictionary<string, string> _Header()
    {
        Dictionary<string, string> l_dic = new Dictionary<string, string>();
        // The round-trip "o" format writes local time with its UTC offset.
        l_dic["time"] = DateTime.Now.ToString("o"); // http://msdn.microsoft.com/en-us/library/az4se3k1.aspx
        l_dic["application_id"] = InstallStore.GetFilePrefix(); 
        l_dic["install_id"] = InstallStore.GetOrCreateInstallId(); 
        l_dic["key"] = InstallStore.ComputeKeyHash(); 
        return l_dic; 
    }

    /// <summary>
    /// p_request is the request name appended to the base URL, with a slash added if it is missing.
    /// Each entry becomes key=escaped-value followed by "&amp;".
    /// </summary>
    private XElement _Request(string p_request, Dictionary<string, string> p_entries)
    {
        try
        {
            // This is a process-wide ServicePointManager setting, so it also applies to other
            // requests made in the same process.
            System.Net.ServicePointManager.Expect100Continue = false;

            // If no URL has been registered for m_server, the lookup throws, and the catch below
            // turns that into null.
            string l_url = m_server_url_table[m_server]; 
            if (!l_url.EndsWith("/"))
            {
                l_url += "/"; 
            }

            // Each entry adds "key=value&", so a base of ".../api" with only a "set" entry
            // produces ".../api/set_begin?set=X&".
            l_url += p_request + "?"; 
            foreach (string l_key in p_entries.Keys)
            {
                // Uri.EscapeDataString throws on a null value, so a null argument such as p_locale
                // makes the whole request return null.
                l_url += l_key + "=" + Uri.EscapeDataString(p_entries[l_key]) + "&"; 
            }              

            HttpWebRequest l_http_web_request = (HttpWebRequest)System.Net.WebRequest.Create(l_url); 
            // The timeout is given in milliseconds, so 100000 is 100 seconds.
            l_http_web_request.Timeout = 100000; 
            l_http_web_request.Method = "GET";

            // GetResponse throws a WebException for error status codes, which reaches the catch
            // below.
            HttpWebResponse l_http_web_response = (HttpWebResponse) l_http_web_request.GetResponse();
   
            using (System.IO.Stream l_stream = l_http_web_response.GetResponseStream())
            using (XmlReader l_xml_reader = XmlReader.Create(l_stream))
            {
                // XElement.Load throws on malformed XML, and that also ends in the null result.
                XElement l_doc = XElement.Load(l_xml_reader);
                l_xml_reader.Close();
                l_http_web_response.Close();

                return l_doc;
            }
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Setting Target changes which registered URL the next request uses.
    /// </summary>
    public MessageEndpoint Target
    {
        get
        {
            return m_server;
        }

        set
        {
            m_server = value; 
        }
    }

    public void SetUploadUrl(MessageEndpoint p_key, string p_url)
    {
        // Registering the same key again replaces the earlier URL.
        m_server_url_table[p_key] = p_url; 
    }
}
