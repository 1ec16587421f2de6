// Stand-in for the result service that ResultPoster uploads to (its LocalHost address,
// http://127.0.0.1/receiver/...). It keeps each upload and answers the address of the result's page,
// or refuses an empty or malformed upload, in the exchange ResultReceiver describes. It runs while
// the test that starts it runs and stops by itself after its lifetime.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

internal sealed class ResultServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly Timer stopTimer;
    public readonly List<XElement> Uploads = new List<XElement>();

    public ResultServer(int lifetimeMs)
    {
        listener.Prefixes.Add("http://127.0.0.1:80/receiver/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
        stopTimer = new Timer(state => Dispose(), null, lifetimeMs, Timeout.Infinite);
    }

    public void Dispose()
    {
        stopTimer.Dispose();
        listener.Close();
    }

    private void Serve()
    {
        try
        {
            while (true)
            {
                Answer(listener.GetContext());
            }
        }
        catch (Exception)
        {
            // The listener was closed.
        }
    }

    private void Answer(HttpListenerContext context)
    {
        int status = 200;
        string text;
        try
        {
            XElement upload = XElement.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
            string result = (string)upload.Element(ResultReceiver.ResultElement) ?? string.Empty;
            if (result.Trim() == string.Empty)
                throw new FormatException("Empty upload");
            XElement.Parse(result);
            lock (Uploads)
            {
                Uploads.Add(upload);
                text = "http://127.0.0.1/receiver/result/" + Uploads.Count;
            }
        }
        catch (Exception e)
        {
            status = 400;
            text = e is FormatException ? e.Message : "Malformed upload: " + e.Message;
        }
        byte[] body = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/plain; charset=utf-8";
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }
}
