/*
 * Loads a scored report into ResultPoster and reads back its scores and system fields, reloads the
 * saved XML from a file, and uploads to a local ResultServer, checking what the server receives
 * and the error for an empty poster.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

public class ResultPosterTests
{
    /// <summary>
    /// The report holds graphics test 1 at 12.5 fps and physics at 20 fps and no other tests.
    /// </summary>
    private static ResultPoster Loaded()
    {
        ResultPoster poster = new ResultPoster("1.2.3", "app");
        poster.LoadResult(Runs.Report(Runs.Fragment(SettingKeys.GraphicsTest1Name, "12.5", SettingKeys.PhysicsTestName, "20")).GetDocument(), new FakeValueBag());
        return poster;
    }

    [Fact]
    public void LoadedResultGivesItsScores()
    {
        ResultPoster poster = Loaded();
        Assert.True(poster.IsPending());
        Assert.Equal("P0", poster.OverallScore());
        Assert.Equal("6300", poster.PhysicsScore());
        // The expected text uses the current culture's "f2" format; a test with no result reads
        // "-".
        Assert.Equal(12.5f.ToString("f2"), poster.GraphicsTest1FPS());
        Assert.Equal("-", poster.GraphicsTest2FPS());
        Assert.Equal("performance", poster.PresetName());
        Assert.Equal("Test CPU", poster.CpuName());
        Assert.NotEqual(string.Empty, poster.FinishTime());

        string file = Path.GetTempFileName();
        File.WriteAllText(file, poster.ResultXml());
        ResultPoster reloaded = new ResultPoster("1.2.3", "app");
        reloaded.LoadResultFromFile(file);
        Assert.Equal("6300", reloaded.PhysicsScore());
    }

    [Fact]
    public void UploadReachesTheResultServiceOrFailsWithItsReason()
    {
        // The using block disposes the server even when an assertion fails inside it.
        using (ResultServer server = new ResultServer(60000))
        {
            try
            {
                Loaded().SubmitToLocalServer();
            }
            catch (Win32Exception)
            {
                // Mono 6.8 on Linux cannot open a page with the shell: after the upload, opening
                // the result page fails there.
            }
            XElement upload = server.Uploads.Single();
            Assert.Equal("1.2.3", (string)upload.Element("owner"));
            Assert.Equal("app", (string)upload.Element("name"));
            // System information and the result arrive as XML text inside the upload's elements,
            // so each is parsed a second time.
            Assert.Equal("Test CPU", (string)XElement.Parse((string)upload.Element(ResultReceiver.SystemInfoElement)).Element("CPU"));
            Assert.Equal("6300", XElement.Parse((string)upload.Element(ResultReceiver.ResultElement)).Descendants("result").Single(r => (string)r.Element("name") == "PhysicsScore").Element("value").Value);

            // A poster with nothing loaded has no result to send, so the call throws a plain
            // Exception.
            Exception failure = Assert.Throws<Exception>(() => new ResultPoster("1.2.3", "app").SubmitToLocalServer());
            Assert.EndsWith("Empty upload", failure.Message);
        }
    }
}
