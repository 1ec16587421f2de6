/*
 * Wraps an upload receiver from ChecksumFactory, which holds a result document and application
 * info, uploads them and reports a result page address. The class caches the headline scores,
 * per-test frame rates, preset, CPU and finish time read from the receiver's XML. The constructor
 * and Reset call Initialize to set the receiver's fixed metadata and endpoint addresses.
 * LoadResult and LoadResultFromFile fill the receiver, then AssignResults parses its XML into the
 * cached strings; Refresh repeats that parse. Each Submit method picks an endpoint and optional
 * token, then blocks in UploadResultFile. The static dialog helpers return chosen paths and move
 * the current directory.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using System.Xml;
using System.IO;
using System.Diagnostics;

// Handles uploading of results to the result service
public sealed class ResultPoster
{
    private IProfileStore receiver;

    private string version;
    private string appName;

    /// <summary>
    /// True after a result is loaded and false after Reset; IsPending returns it.
    /// </summary>
    private bool savedResultFile = false;

    /// <summary>
    /// Scores hold the text found in the XML, or empty when the node is missing; frame-rate fields
    /// hold two-decimal text or "-".
    /// </summary>
    private string score;
    private string gpuScore;
    private string cpuScore;
    private string combinedScore;
    private string graphicsTest1FPS;
    private string graphicsTest2FPS;
    private string graphicsTest3FPS;
    private string graphicsTest4FPS;
    private string physicsTestFPS;
    private string combinedTestFPS;
    private string presetName;
    private string cpu;
    private string date;

    public ResultPoster(string versionInfo, string applicationName)
    {
        version = versionInfo;
        appName = applicationName;
        // The receiver must exist before Initialize, which configures it.
        receiver = ChecksumFactory.CreateResultReceiver();
        Initialize();
    }

    public string ResultXml()
    {
        return receiver.GetResultFile();
    }

    public bool IsPending()
    {
        return savedResultFile;
    }

    public string OverallScore()
    {
        return score;
    }

    private void SetScore(string s)
    {
        score = s;
    }

    public string GraphicsScore()
    {
        return gpuScore;
    }

    private void SetGpuScore(string s)
    {
        gpuScore = s;
    }

    public string PhysicsScore()
    {
        return cpuScore;
    }

    private void SetCpuScore(string s)
    {
        cpuScore = s;
    }

    public string CombinedScore()
    {
        return combinedScore;
    }

    private void SetCombinedScore(string s)
    {
        combinedScore = s;
    }

    public string GraphicsTest1FPS()
    {
        return graphicsTest1FPS;
    }

    private void SetGraphicsTest1FPS(string s)
    {
        graphicsTest1FPS = s;
    }

    public string GraphicsTest2FPS()
    {
        return graphicsTest2FPS;
    }

    private void SetGraphicsTest2FPS(string s)
    {
        graphicsTest2FPS = s;
    }

    public string GraphicsTest3FPS()
    {
        return graphicsTest3FPS;
    }

    private void SetGraphicsTest3FPS(string s)
    {
        graphicsTest3FPS = s;
    }

    public string GraphicsTest4FPS()
    {
        return graphicsTest4FPS;
    }

    private void SetGraphicsTest4FPS(string s)
    {
        graphicsTest4FPS = s;
    }

    public string PhysicsTestFPS()
    {
        return physicsTestFPS;
    }

    private void SetPhysicsTestFPS(string s)
    {
        physicsTestFPS = s;
    }

    public string CombinedTestFPS()
    {
        return combinedTestFPS;
    }

    private void SetCombinedTestFPS(string s)
    {
        combinedTestFPS = s;
    }

    public string PresetName()
    {
        return presetName;
    }

    private void SetPresetName(string s)
    {
        presetName = s;
    }

    public string CpuName()
    {
        return cpu;
    }

    private void SetCPU(string s)
    {
        cpu = s;
    }

    public string FinishTime()
    {
        return date;
    }

    private void SetDate(string s)
    {
        date = s;
    }

    public void LoadResult(XmlDocument result_document, IValueBag app_info)
    {
        savedResultFile = true;
        // Both parts are stored in the receiver, and AssignResults then parses the receiver's
        // copy, not result_document, so cached values reflect what the receiver returns.
        receiver.Save(result_document.OuterXml);
        receiver.Save(app_info);

        AssignResults();
    }

    public void Reset()
    {
        // Cached scores keep their last values until the next load or Refresh; only the receiver
        // settings and the pending flag are reset.
        Initialize();
        savedResultFile = false;
    }

    public void LoadResultFromFile(string path)
    {
        receiver.LoadResultFile(path);
        AssignResults();
        // Set last, so the flag stays unchanged if loading or parsing throws.
        savedResultFile = true;
    }

    public void Refresh()
    {
        AssignResults();
    }

    /// <summary>
    /// Passes the address to the receiver's one-argument ResultPageUrl; UploadResultFile later
    /// reads it back through the overload that takes no argument.
    /// </summary>
    public void SetBrowserUrl(string url) { receiver.ResultPageUrl(url); }

    public void SubmitToMainServer()
    {
        UploadResultFile(MessageEndpoint.Primary, null);
    }

    public void SubmitToMainServerWithToken(string token)
    {
        UploadResultFile(MessageEndpoint.Primary, token);
    }

    public void SubmitToLocalServer()
    {
        UploadResultFile(MessageEndpoint.LocalHost, null);
    }

    public void SubmitToLocalServerWithToken(string token)
    {
        UploadResultFile(MessageEndpoint.LocalHost, token);
    }

    /// <summary>
    /// Blocks the calling thread, polling every 10 ms until the receiver stops uploading. A
    /// non-null token is passed to StartUploadWithToken instead of calling StartUpload. The result
    /// page opens only for an absolute http or https address. Anything else throws.
    /// </summary>
    private void UploadResultFile(MessageEndpoint server, string token)
    {
        // Target selects which of the addresses registered in Initialize the upload goes to.
        receiver.Target = server;

        // Foreground uploading
        if (token != null) { receiver.StartUploadWithToken(token); } else { receiver.StartUpload(); }
        // Sleeping between checks keeps the wait from spinning a core at full load.
        while (receiver.IsUploading()) { System.Threading.Thread.Sleep(10); }
        if (!receiver.IsResultUploadOK()) { throw new Exception("Posting result to results.example failed: " + receiver.UploadError()); }
        Uri resultPage;
        if (!IsWebPage(receiver.ResultPageUrl(), out resultPage)) { throw new Exception("Result page address is not a web address: " + receiver.ResultPageUrl()); }
        System.Diagnostics.Process start = new System.Diagnostics.Process(); start.StartInfo.UseShellExecute = true; start.StartInfo.FileName = resultPage.AbsoluteUri; start.Start();
    }

    private static bool IsWebPage(string url, out Uri page)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out page)
            && (page.Scheme == Uri.UriSchemeHttp || page.Scheme == Uri.UriSchemeHttps);
    }

    public static string PickResultFile()
    {
        OpenFileDialog fileDialog = new OpenFileDialog();
        fileDialog.Title = "Open 3DMark result file";
        fileDialog.Filter = "3DMark result files (*.3dmark-11-result)|*.3dmark-11-result";
        fileDialog.InitialDirectory = Directory.GetCurrentDirectory();

        bool? success = fileDialog.ShowDialog();
        if (success == true && success.HasValue)
        {
            // Moving the current directory to the chosen file's folder makes the next dialog of
            // these three open there, since each reads it for InitialDirectory.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(fileDialog.FileName));
            return fileDialog.FileName;
        }
        else
        {
            return string.Empty;
        }
    }

    public static string[] PickResultFiles()
    {
        OpenFileDialog fileDialog = new OpenFileDialog();
        fileDialog.Title = "Open 3DMark result file";
        fileDialog.Filter = "3DMark result files (*.3dmark-11-result)|*.3dmark-11-result";
        fileDialog.Multiselect = true;
        fileDialog.InitialDirectory = Directory.GetCurrentDirectory();

        bool? success = fileDialog.ShowDialog();
        if (success == true && success.HasValue)
        {
            Directory.SetCurrentDirectory(Path.GetDirectoryName(fileDialog.FileNames[0]));
        }

        // On cancel FileNames is an empty array and the current directory is left unchanged.
        return fileDialog.FileNames;
    }

    public static string SaveResultFile()
    {
        SaveFileDialog fileDialog = new SaveFileDialog();
        fileDialog.Title = "Save 3DMark result file";
        fileDialog.Filter = "3DMark result files (*.3dmark-11-result)|*.3dmark-11-result";
        fileDialog.FileName = "default.3dmark-11-result";
        fileDialog.InitialDirectory = Directory.GetCurrentDirectory();

        bool? success = fileDialog.ShowDialog();
        if (success == true && success.HasValue)
        {
            Directory.SetCurrentDirectory(Path.GetDirectoryName(fileDialog.FileName));
            return fileDialog.FileName;
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Sets fixed receiver metadata, then one upload address for each endpoint.
    /// </summary>
    private void Initialize()
    {
        receiver.Path("3DMark 11");
        receiver.Owner(version);
        receiver.Delete("2");
        receiver.Description("0");
        receiver.Name(appName);

        receiver.SetUploadUrl(MessageEndpoint.Primary, "http://results.example/receiver/3dm11");
        receiver.SetUploadUrl(MessageEndpoint.Beta, "http://beta.results.example/receiver/3dm11");
        receiver.SetUploadUrl(MessageEndpoint.LocalHost, "http://127.0.0.1/receiver/3dm11");
    }

    private static string GetString(XmlNode node, string xpath)
    {
        // Only the first match is used; InnerXml returns any markup inside it as text, and a
        // missing node yields empty.
        XmlNode child = node.SelectSingleNode(xpath);
        if (child == null) return string.Empty;
        return child.InnerXml;
    }

    private static string GetFPS(XmlNode node, string testname)
    {
        // The test name is placed inside double quotes in the XPath predicate to match the
        // workload's name element.
        string fps = GetString(node, "//workload[name=\"" + testname + "\"]/results/result/primary_result");
        try
        {
            float f = float.Parse(fps, System.Globalization.NumberFormatInfo.InvariantInfo);
            // Parsing uses the invariant culture, so "59.876" becomes "59.88"; the output uses the
            // current culture's separator. Empty or non-numeric text, or a value too large for a
            // float, ends as "-".
            return f.ToString("f2");
        }
        catch (FormatException) { }
        catch (OverflowException) { }

        return "-";
    }

    private void AssignResults()
    {
        XmlDocument document = new XmlDocument();
        // Malformed or empty result XML throws here and propagates to LoadResult,
        // LoadResultFromFile or Refresh.
        document.LoadXml(receiver.GetResultFile());

        SetScore(GetString(document, "//result[name=\"3DMarkScore\"]/value"));
        SetGpuScore(GetString(document, "//result[name=\"GraphicsScore\"]/value"));
        SetCpuScore(GetString(document, "//result[name=\"PhysicsScore\"]/value"));
        SetCombinedScore(GetString(document, "//result[name=\"CombinedScore\"]/value"));
        SetGraphicsTest1FPS(GetFPS(document, SettingKeys.GraphicsTest1Name));
        SetGraphicsTest2FPS(GetFPS(document, SettingKeys.GraphicsTest2Name));
        SetGraphicsTest3FPS(GetFPS(document, SettingKeys.GraphicsTest3Name));
        SetGraphicsTest4FPS(GetFPS(document, SettingKeys.GraphicsTest4Name));
        SetPhysicsTestFPS(GetFPS(document, SettingKeys.PhysicsTestName));
        SetCombinedTestFPS(GetFPS(document, SettingKeys.CombinedTestName));
        SetPresetName(GetString(document, "//info[name=\"preset\"]/value"));
        SetCPU(GetString(document, "//info[name=\"system_cpu\"]/value"));
        string benchmark_date = GetString(document, "//info[name=\"benchmark_finish_time\"]/value");
        if (benchmark_date.Length > 0)
        {
            // RoundtripKind keeps a trailing Z or offset, so ToLocalTime converts the value to
            // local time; text without a zone is treated as UTC by ToLocalTime. Unparsable text
            // throws, and the result is formatted in the current culture.
            DateTime d = DateTime.Parse(benchmark_date, System.Globalization.DateTimeFormatInfo.InvariantInfo, System.Globalization.DateTimeStyles.RoundtripKind);
            SetDate(d.ToLocalTime().ToString());
        }
        else SetDate(string.Empty);
    }
}
