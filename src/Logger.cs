/*
 * Sends timestamped text lines to subscribed handlers and, during a session, to a log file in a
 * per-run directory under the results path. BeginSession creates that directory and records it in
 * a per-user isolated-storage history. It then deletes older run directories past a limit and
 * opens the writer. EndSession finishes and releases the writer. LogStatus formats an item with
 * the formatter BeginSession stored, then goes through LogMessage, which adds the timestamp, and
 * then Write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.IsolatedStorage;
using System.Xml.Linq;
using System.Xml;

/// <summary>
/// Writes timestamped lines to a per-run log file and raises them to subscribers. BeginSession must
/// run before LogStatus, because BeginSession sets the item formatter.
/// </summary>
internal sealed class Logger : IReportQueue
{
    /// <summary>
    /// Non-null only between BeginSession and EndSession; Write tests it, so lines sent outside a
    /// session reach subscribers only.
    /// </summary>
    private LogWriter textFile;
    private IItemFormatter itemFormatter;
    private ResultEventHandler logEvent;
    private string logDirectory = string.Empty;
    private string resultDirectory = string.Empty;

    public Logger()
    {
    }

    public void Subscribe(ResultEventHandler handler)
    {
        // Adding the same handler twice makes it run twice per line; removing a handler that was
        // never added leaves the list as it was.
        logEvent += handler;
    }

    public void Unsubscribe(ResultEventHandler handler)
    {
        logEvent -= handler;
    }

    public void LogStatus(LogSource source)
    {
        // itemFormatter is null until BeginSession has run.
        LogMessage(itemFormatter.FormatItem(source));
    }

    /// <summary>
    /// Null or empty messages are dropped. The file only receives lines between BeginSession and
    /// EndSession, but subscribers receive every line.
    /// </summary>
    public void Write(string message)
    {
        if (message != null && message != string.Empty)
        {
            if (textFile != null)
                textFile.WriteLine(message);

            if (logEvent != null)
            {
                // Handlers run synchronously on the calling thread after the file write, so an
                // exception from one reaches the caller of Write.
                logEvent(this, new TextEventArgs(message));
            }
        }
    }

    public void LogMessage(string message)
    {
        if (message != null && message != string.Empty)
        {
            Write(DateTime.Now.ToString("o") + " " + message);
        }
    }

    public void BeginSession(string resultsPath, string fileTimeStamp, string fileName, bool bufferLog, int maxResults, IItemFormatter formatter)
    {
        resultDirectory = resultsPath;
        this.itemFormatter = formatter;
        logDirectory = Path.Combine(resultDirectory, fileTimeStamp);
        if (!Directory.Exists(logDirectory))
            Directory.CreateDirectory(logDirectory);

        // The history is updated before the writer opens, so this run's directory already exists
        // and is recorded with the current time when pruning runs.
        SaveResultHistory(logDirectory, maxResults);

        textFile = new LogWriter(Path.Combine(logDirectory, fileName), bufferLog);
    }

    /// <summary>
    /// Calls after the first one do nothing until BeginSession opens a new file.
    /// </summary>
    public void EndSession()
    {
        if (textFile != null)
        {
            textFile.Finish();
            textFile = null;
        }
    }

    public string LogDirectory
    {
        get { return logDirectory; }
    }

    /// <summary>
    /// Appends result_directory with the current time to an XML history, drops entries whose
    /// directory is gone, and deletes directories beyond the newest maxResults. Every exception is
    /// swallowed, so a session still starts when the history cannot be read or pruned.
    /// </summary>
    private static void SaveResultHistory(string result_directory, int maxResults)
    {
        IsolatedStorageFile isoFile = null;
        IsolatedStorageFileStream isoStream = null;
        try
        {
            isoFile = IsolatedStorageFile.GetUserStoreForAssembly();
            isoStream = new IsolatedStorageFileStream(InstallStore.GetFilePrefix() + "_" + "log_history" + ".dat",
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, isoFile);

            XElement result_history = null;
            try
            {
                // A newly created, empty history file cannot be parsed, so the load throws and a
                // fresh log_history root is used instead.
                result_history = XElement.Load(isoStream);
            }
            catch (Exception)
            {
                result_history = new XElement("log_history");
            }

            XElement log = new XElement("log", result_directory);
            log.Add(new XAttribute("time", DateTime.Now.ToString("o")));
            result_history.Add(log);

            // Order by time, descending
            IEnumerable<XElement> result_logs = result_history.Elements("log").Where<XElement>(
                log_info => log_info.Attribute("time") != null).OrderByDescending<XElement, string>(log_info => log_info.Attribute("time").Value);
            // OrderByDescending buffers its source before yielding, so removing entries inside
            // this loop does not disturb the enumeration. Entries without a time attribute are
            // left out of the ordering and stay in the history.
            List<XElement> delete_result_logs = new List<XElement>();
            foreach (XElement r in result_logs)
            {
                if (Directory.Exists(r.Value))
                {
                    delete_result_logs.Add(r);
                }
                else
                {
                    r.Remove();
                }
            }

            // With maxResults 3 and five existing directories, indexes 3 and 4, the two oldest,
            // are deleted from disk with their contents and removed from the history.
            if (delete_result_logs.Count > maxResults)
            {
                for (int i = maxResults; i < delete_result_logs.Count; i++)
                {
                    Directory.Delete(delete_result_logs[i].Value, true);
                    delete_result_logs[i].Remove();
                }
            }

            isoStream.Position = 0;
            // Truncating before writing keeps old bytes from trailing a shorter new document.
            isoStream.SetLength(0);
            XmlWriter w = XmlWriter.Create(isoStream);
            result_history.WriteTo(w);
            w.Close();
        }
        catch (Exception) { }
        finally
        {
            // Closed on every path, so a failed prune does not keep the history file locked.
            if (isoStream != null)
                isoStream.Close();
            if (isoFile != null)
                isoFile.Close();
        }
    }
}
