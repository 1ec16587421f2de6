// Stand-in for the workload programs (the renderer that BenchmarkConfigWriter's sets start under
// three names). It serves the project's child side of the workload channel, and its engine shades
// a frame buffer of the configured screen size for the configured runtime, frame by frame.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;

internal sealed class RenderEngine : IEventHost
{
    /// <summary>
    /// Names the step (singleinit, init, work or deinit) that fails, so the failure paths can be run.
    /// </summary>
    public const string FailStepKey = "fail_step";

    private IDataRecord settings;
    private EventHandler extraHandler;
    private int[] frame = new int[0];
    private int width;
    private long frames;
    private long elapsedMs;
    private volatile bool cancel;
    private volatile bool finish;

    private static void Main()
    {
        IAttachable child = new WorkloadChildHost();
        child.Serve(new RenderEngine());
    }

    public void Register(EventHandler extraHandler)
    {
        this.extraHandler = extraHandler;
    }

    public void LoadSettings(IDataRecord settings)
    {
        this.settings = settings;
    }

    public OperationOutcome SingleInit()
    {
        width = (int)settings.GetLong(SettingKeys.ScreenWidthKey, 1280);
        frame = new int[width * (int)settings.GetLong(SettingKeys.ScreenHeightKey, 720)];
        return Step("singleinit");
    }

    public OperationOutcome Init()
    {
        frames = 0;
        elapsedMs = 0;
        cancel = finish = false;
        return Step("init");
    }

    /// <summary>
    /// Shades and counts whole frames until the runtime is over, Cancel or Finish arrives. After the
    /// runtime it raises Extra and goes on shading, uncounted, until Finish or Cancel.
    /// </summary>
    public OperationOutcome Work()
    {
        long runtime = settings.GetLong(ConfigKeys.Runtime, 2000);
        Stopwatch clock = Stopwatch.StartNew();
        while (!cancel && !finish && clock.ElapsedMilliseconds < runtime)
        {
            Shade(frames++);
            if (Step("work") == OperationOutcome.Failed)
                return OperationOutcome.Failed;
        }
        elapsedMs = clock.ElapsedMilliseconds;
        if (!cancel && !finish)
        {
            extraHandler(this, EventArgs.Empty);
            while (!cancel && !finish)
                Shade(frames);
        }
        return cancel ? OperationOutcome.Cancelled : OperationOutcome.Success;
    }

    public bool Deinit()
    {
        return Step("deinit") == OperationOutcome.Success;
    }

    public void Cancel()
    {
        cancel = true;
    }

    public void Finish()
    {
        finish = true;
    }

    public void Exit()
    {
        frame = new int[0];
    }

    /// <summary>
    /// Frames per second over the last Work, the last frame's checksum and this process's id.
    /// </summary>
    public string GetResults()
    {
        ResultReport report = new ResultReport();
        report.LogPrimaryResult("fps", elapsedMs > 0 ? frames * 1000.0 / elapsedMs : 0.0);
        byte[] bytes = new byte[frame.Length * sizeof(int)];
        Buffer.BlockCopy(frame, 0, bytes, 0, bytes.Length);
        using (SHA1 sha = SHA1.Create())
        {
            report.LogChecksum(Convert.ToBase64String(sha.ComputeHash(bytes)));
        }
        report.LogQuantity("process_id", Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
        report.LogMessage(elapsedMs, frames + " frames of " + width + " pixels wide");
        return report.GetResultText();
    }

    private OperationOutcome Step(string step)
    {
        return settings.GetString(FailStepKey) == step ? OperationOutcome.Failed : OperationOutcome.Success;
    }

    /// <summary>
    /// A moving pattern of rings, one color per pixel.
    /// </summary>
    private void Shade(long frameIndex)
    {
        for (int i = 0; i < frame.Length; i++)
        {
            int x = i % width - width / 2;
            int y = i / width;
            int ring = (int)((x * x + y * y + frameIndex * 97) >> 6);
            frame[i] = (ring & 0xFF) << 16 | ((ring >> 2) & 0xFF) << 8 | (int)((frameIndex + i) & 0xFF);
        }
    }
}
