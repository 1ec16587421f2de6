using System;
using System.Threading;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Text;
using fmsi_interop;

/// <summary>
/// Hosts the SystemInfo COM object on a dedicated thread running a WPF Dispatcher. Every SDK call
/// is marshalled there with dispatcher.Invoke, so the object is created, used and released on that
/// one thread. A long call such as collect delays every call queued behind it.
/// </summary>
internal sealed class SystemInfoHost : IValueBag
{
    private object si;
    private IFuturemarkSystemInfo2 si2;
    private IFuturemarkSystemInfo3 si3;
    private IFuturemarkSystemInfoVersion siVersion;
    private IFuturemarkSystemInfoMultiGPU siMulti;
    private IFuturemarkSystemInfoQuery siQuery;
    private IFuturemarkSystemInfoLegacyQuery siLegacyQuery;
    private IFuturemarkSystemInfoQueryStorage siStorageQuery;
    private IFuturemarkSystemInfoMonitoring siMonitoring;
    private Thread siThread;
    /// <summary>
    /// These flags are read from caller threads without locking. Because they are volatile, the
    /// write order in run is kept, so a caller that sees isInThread true also sees dispatcher.
    /// </summary>
    private volatile Dispatcher dispatcher;
    private volatile bool isInThread;
    private volatile bool systemInfoCreated;
    private volatile bool collectionInProgress;
    private volatile bool collectionCompleted;

    internal SystemInfoHost()
        : base()
    {
    }

    #region Private

    private void run()
    {
        // This must come before isInThread is set: Initialize polls isInThread and then uses
        // dispatcher straight away.
        dispatcher = Dispatcher.CurrentDispatcher;
        isInThread = true;
        try
        {
            Dispatcher.Run(); //Won't return until we trigger Dispatcher.InvokeShutdown();
        }
        finally
        {
            // This runs after shutdown, or when DeInitialize aborts the thread, on the thread that
            // created the COM object, so the release happens there too. The flags return to their
            // start values.
            isInThread = false;
            systemInfoCreated = false;
            collectionInProgress = false;
            collectionCompleted = false;

            if (si != null)
            {
                // FinalReleaseComObject drops every wrapper reference, so all the interface fields
                // below become unusable and are cleared.
                Marshal.FinalReleaseComObject(si);
            }

            si = null;
            si3 = null;
            si2 = null;
            siVersion = null;
            siMulti = null;
            siQuery = null;
            siLegacyQuery = null;
            siStorageQuery = null;
            siMonitoring = null;
        }
    }

    #endregion

    public void Initialize()
    {
        // Starts only once. DeInitialize clears both fields, after which a new thread can be
        // started.
        if (siThread == null && dispatcher == null)
        {
            //Start thread. The flag is cleared first, as an aborted thread may have left it set.
            isInThread = false;
            siThread = new Thread(run);
            siThread.Name = "Futuremark SystemInfo v3";
            siThread.Start();

            //Wait for thread to start, and message loop to start processing
            while (!isInThread)
                Thread.Sleep(10);

            //Call initSystemInfo from the thread
            dispatcher.Invoke(DispatcherPriority.Normal, new VoidCall(initSystemInfo));
            // initSystemInfo ran synchronously through Invoke, so this flag is final here; a null
            // instance leaves it false.
            if (!systemInfoCreated)
                throw new ReportException("SystemInfo initialization failed.");
        }
    }

    /// <summary>
    /// Shutdown is asynchronous, so the thread gets 500 ms to leave Dispatcher.Run and release the
    /// COM object before it is aborted.
    /// </summary>
    public void DeInitialize()
    {
        if (dispatcher != null)
        {
            //Shutdown thread
            dispatcher.InvokeShutdown();
            // Clearing dispatcher, together with siThread below, lets Initialize start again.
            dispatcher = null;
        }

        if (siThread != null)
        {
            siThread.Join(500); //wait for 500 ms

            if (siThread.IsAlive)
            {
                siThread.Abort();
            }

            siThread = null;
        }
    }

    private void initSystemInfo()
    {
        // Repeated initialization keeps the existing object instead of creating another.
        if (si != null)
            return; //don't create twice

        si = (FuturemarkSystemInfo)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("F9C82199-B002-41B4-8B00-0F1ECA89425F")));

        if (si != null)
        {
            // Each cast queries the same object for another interface. If one interface is
            // unsupported, an InvalidCastException is thrown and systemInfoCreated stays false.
            si3 = (IFuturemarkSystemInfo3)si;
            si2 = (IFuturemarkSystemInfo2)si;
            siVersion = (IFuturemarkSystemInfoVersion)si;
            siMulti = (IFuturemarkSystemInfoMultiGPU)si;
            siQuery = (IFuturemarkSystemInfoQuery)si;
            siLegacyQuery = (IFuturemarkSystemInfoLegacyQuery)si;
            siStorageQuery = (IFuturemarkSystemInfoQueryStorage)si;
            siMonitoring = (IFuturemarkSystemInfoMonitoring)si;
            systemInfoCreated = true;
        }
    }

    /// <summary>
    /// Collection is queued with BeginInvoke, so this returns at once. Any later synchronous call
    /// queues behind collect and waits for it.
    /// </summary>
    public void BeginCollect()
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        if (collectionInProgress)
            throw new ReportException("SystemInfo is already collecting information.");

        //Start collection
        collectionCompleted = false;
        // This is set before queuing so that IsCollecting reports true immediately.
        collectionInProgress = true;
        dispatcher.BeginInvoke(DispatcherPriority.Normal, new VoidCall(collect));
    }

    private void collect()
    {
        lock (si)
        {
            // Blocks the SystemInfo thread for the whole collection; the flags change only after
            // collect returns. A failed collection stays not completed and ends here, so it
            // neither stops the thread nor leaves IsCollecting true.
            try
            {
                si3.collect();
                collectionCompleted = true;
            }
            catch (Exception)
            {
            }
            collectionInProgress = false;
        }
    }

    /// <summary>
    /// Ask SystemInfo if we are currently collecting.
    /// If collecting, SystemInfo thread is currently blocked by SystemInfo, so all SystemInfo calls will block.
    /// Calls like IsCollecting will always return immediately.
    /// </summary>
    public bool IsCollecting
    {
        get { return collectionInProgress; }
    }

    /// <summary>
    /// Makes SystemInfo "forget" the old collection results.
    /// </summary>
    public void ClearDataReady()
    {
        // Only clears the flag. GetXML, GetXMLStyled, GetUTF8XML and GetGuid then return their
        // placeholders until the next collection completes.
        collectionCompleted = false;
    }

    /// <summary>
    /// Before a completed collection, this returns the empty SystemInfo element without going to
    /// the SDK thread.
    /// </summary>
    public String GetXML()
    {
        if (systemInfoCreated && collectionCompleted)
        {
            String xml = (String)dispatcher.Invoke(DispatcherPriority.Normal, new StringCall(getXML));

            if (xml == null)
                xml = "<SystemInfo></SystemInfo>";
            return xml;
        }

        return "<SystemInfo></SystemInfo>";
    }

    private String getXML()
    {
        String xml = "<SystemInfo></SystemInfo>";

        //info SDK does not document thread-safety, so we lock the SDK
        lock (si)
        {
            // The out argument overwrites the default above, so a null from the SDK reaches
            // GetXML, which substitutes the empty element.
            si2.getXML(out xml);
        }

        return xml;
    }

    /// <summary>
    /// Passes xsltFile to the SDK's getXMLStyled; the same placeholder rules as GetXML apply.
    /// </summary>
    public String GetXMLStyled(String xsltFile)
    {
        if (systemInfoCreated && collectionCompleted)
        {
            String xml = (String)dispatcher.Invoke(DispatcherPriority.Normal, new StringArgCall(getXMLStyled), xsltFile);

            if (xml == null)
                xml = "<SystemInfo></SystemInfo>";
            return xml;
        }

        return "<SystemInfo></SystemInfo>";
    }

    private String getXMLStyled(String xsltFile)
    {
        String xml = "<SystemInfo></SystemInfo>";

        //info SDK does not document thread-safety, so we lock the SDK
        lock (si)
        {
            si2.getXMLStyled(out xml, xsltFile);
        }

        if (xml == null)
            xml = "<SystemInfo></SystemInfo>";
        return xml;
    }

    public byte[] GetUTF8XML()
    {
        if (systemInfoCreated && collectionCompleted)
        {
            byte[] xml = (byte[])dispatcher.Invoke(DispatcherPriority.Normal, new BytesCall(getUTF8XML));

            if (xml == null)
                xml = Encoding.UTF8.GetBytes("<SystemInfo></SystemInfo>");
            return xml;
        }
        else
            return Encoding.UTF8.GetBytes("<SystemInfo></SystemInfo>");
    }

    private byte[] getUTF8XML()
    {
        byte[] xml = Encoding.UTF8.GetBytes("<SystemInfo></SystemInfo>");

        //info SDK does not document thread-safety, so we lock the SDK
        lock (si)
        {
            si3.getUTF8XML(out xml);
        }

        return xml;
    }

    public String GetGuid()
    {
        if (systemInfoCreated && collectionCompleted)
        {
            String guid = (String)dispatcher.Invoke(DispatcherPriority.Normal, new StringCall(getGuid));

            if (guid == null)
                guid = String.Empty;
            return guid;
        }
        else
            return String.Empty;
    }

    private String getGuid()
    {
        //info SDK does not document thread-safety, so we lock the SDK
        String guid = String.Empty;
        lock (si)
        {
            si3.getGuid(out guid);
        }

        if (guid == null)
            guid = String.Empty;

        return guid;
    }

    /// <summary>
    /// Unlike the collection getters, the query methods throw when the object is missing and do not
    /// wait for a completed collection.
    /// </summary>
    public int GetMultiGPUCount()
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        return (int)dispatcher.Invoke(DispatcherPriority.Normal, new IntCall(getMultiGPUCount));
    }

    private int getMultiGPUCount()
    {
        uint gpus = 0;

        //info SDK does not document thread-safety, so we lock the SDK
        lock (si)
        {
            siMulti.getMultiGPUCount(out gpus);
        }

        return (int)gpus;
    }

    public String GetCPUString()
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        String name = (String)dispatcher.Invoke(DispatcherPriority.Normal, new StringCall(getCPUString));

        if (name == null)
            name = String.Empty;

        return name;
    }

    private String getCPUString()
    {
        //info SDK does not document thread-safety, so we lock the SDK
        String cpu = String.Empty;
        lock (si)
        {
            siQuery.getCPUName(out cpu);
        }

        return cpu;
    }

    public String GetCPUVendor()
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        String vendor = (String)dispatcher.Invoke(DispatcherPriority.Normal, new StringCall(getCPUVendor));

        if (vendor == null)
            vendor = String.Empty;

        return vendor;
    }

    private String getCPUVendor()
    {
        //info SDK does not document thread-safety, so we lock the SDK
        String vendor = String.Empty;
        lock (si)
        {
            siQuery.getCPUVendor(out vendor);
        }
        return vendor;
    }

    public String GetGPUString()
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        String gpu = (String)dispatcher.Invoke(DispatcherPriority.Normal, new StringCall(getGPUString));

        if (gpu == null)
            gpu = String.Empty;

        return gpu;
    }

    private String getGPUString()
    {
        //info SDK does not document thread-safety, so we lock the SDK
        String gpu = String.Empty;
        lock (si)
        {
            siQuery.getGPUName(out gpu);
        }

        return gpu;
    }

    public String GetOSString()
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        String os = (String)dispatcher.Invoke(DispatcherPriority.Normal, new StringCall(getOSString));

        if (os == null)
            os = String.Empty;

        return os;
    }

    private String getOSString()
    {
        //info SDK does not document thread-safety, so we lock the SDK
        String os = String.Empty;
        lock (si)
        {
            siQuery.getOS(out os);
        }

        return os;
    }

    public ulong GetPhysicalMemory()
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        return (ulong)dispatcher.Invoke(DispatcherPriority.Normal, new ULongCall(getPhysicalMemory));
    }

    private ulong getPhysicalMemory()
    {
        ulong memory = 0;

        //info SDK does not document thread-safety, so we lock the SDK
        lock (si)
        {
            siQuery.getMemory(out memory);
        }

        return memory;
    }

    /// <summary>
    /// Returns an empty Storage_Info element instead of throwing when the object is missing.
    /// </summary>
    public String GetStorageInfo()
    {
        if (!systemInfoCreated)
            return "<Storage_Info></Storage_Info>";

        String info = (String)dispatcher.Invoke(DispatcherPriority.Normal, new StringCall(getStorageInfo));

        if (info == null)
            info = "<Storage_Info></Storage_Info>";

        return info;
    }

    private String getStorageInfo()
    {
        String info = "<Storage_Info></Storage_Info>";

        //info sdk does not document thread-safety, so we lock the sdk
        lock (si)
        {
            siStorageQuery.getStorageInfo(out info);
        }

        return info;
    }

    public ulong GetMaxCPUClock()
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        return (ulong)dispatcher.Invoke(DispatcherPriority.Normal, new ULongCall(getMaxCPUClock));
    }

    private ulong getMaxCPUClock()
    {
        ulong clock = 0;

        //info SDK does not document thread-safety, so we lock the SDK
        lock (si)
        {
            siLegacyQuery.getCPUMaxClock(0, 0, out clock);
        }

        return clock;
    }

    public ulong GetCurrentCPUClock()
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        return (ulong)dispatcher.Invoke(DispatcherPriority.Normal, new ULongCall(getCurrentCPUClock));
    }

    private ulong getCurrentCPUClock()
    {
        ulong clock = 0;

        //info SDK does not document thread-safety, so we lock the SDK
        lock (si)
        {
            // GetCurrentCPUClock returns what the SDK reports from getCPUIdleClock.
            siLegacyQuery.getCPUIdleClock(0, 0, out clock);
        }

        return clock;
    }

    public ulong GetCurrentGPUClock()
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        return (ulong)dispatcher.Invoke(DispatcherPriority.Normal, new ULongCall(getCurrentGPUClock));
    }

    private ulong getCurrentGPUClock()
    {
        ulong clock = 0;

        //info SDK does not document thread-safety, so we lock the SDK
        lock (si)
        {
            siLegacyQuery.getGPUEngineClock(0, out clock);
        }

        return clock;
    }

    public ulong GetCurrentGPUMemoryClock()
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        return (ulong)dispatcher.Invoke(DispatcherPriority.Normal, new ULongCall(getCurrentGPUMemoryClock));
    }

    private ulong getCurrentGPUMemoryClock()
    {
        ulong clock = 0;

        //info SDK does not document thread-safety, so we lock the SDK
        lock (si)
        {
            siLegacyQuery.getGPUMemoryClock(0, out clock);
        }

        return clock;
    }

    public void UpdateCPU()
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        dispatcher.Invoke(DispatcherPriority.Normal, new VoidCall(updateCPU));
    }

    private void updateCPU()
    {
        //info SDK does not document thread-safety, so we lock the SDK
        lock (si)
        {
            siLegacyQuery.updateCPU();
        }
    }

    public void UpdateGpu()
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        dispatcher.Invoke(DispatcherPriority.Normal, new VoidCall(updateGPU));
    }

    private void updateGPU()
    {
        //info SDK does not document thread-safety, so we lock the SDK
        lock (si)
        {
            siLegacyQuery.updateGPU();
        }
    }

    public void UpdateApplications()
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        dispatcher.Invoke(DispatcherPriority.Normal, new VoidCall(updateApplications));
    }

    private void updateApplications()
    {
        //info SDK does not document thread-safety, so we lock the SDK
        lock (si)
        {
            siLegacyQuery.updateApplications();
        }
    }

    public void UpdateProcesses()
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        dispatcher.Invoke(DispatcherPriority.Normal, new VoidCall(updateProcesses));
    }

    private void updateProcesses()
    {
        //info SDK does not document thread-safety, so we lock the SDK
        lock (si)
        {
            siLegacyQuery.updateProcesses();
        }
    }

    /// <summary>
    /// A missing object yields "0" here, while a null version from the SDK yields an empty string.
    /// </summary>
    public String GetResultsXMLVersion()
    {
        if (!systemInfoCreated)
            return "0";

        String version = (String)dispatcher.Invoke(DispatcherPriority.Normal, new StringCall(getResultsXMLVersion));

        if (version == null)
            version = String.Empty;

        return version;
    }

    private String getResultsXMLVersion()
    {
        //info SDK does not document thread-safety, so we lock the SDK
        String ver = String.Empty;
        lock (si)
        {
            siVersion.getXMLVersion(out ver);
        }

        return ver;
    }

    public String GetResultsBinVersion()
    {
        if (!systemInfoCreated)
            return "0";

        String version = (String)dispatcher.Invoke(DispatcherPriority.Normal, new StringCall(getResultsBinVersion));

        if (version == null)
            version = String.Empty;

        return version;
    }

    private String getResultsBinVersion()
    {
        //info SDK does not document thread-safety, so we lock the SDK
        String ver = String.Empty;
        lock (si)
        {
            siVersion.getBinVersion(out ver);
        }

        return ver;
    }

    public void BeginMonitoring(int monitoringLevel)
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        dispatcher.Invoke(DispatcherPriority.Normal, new IntArgCall(beginMonitoring), monitoringLevel);
    }

    private void beginMonitoring(int monitoringLevel)
    {
        //info SDK does not document thread-safety, so we lock the SDK
        lock (si)
        {
            siMonitoring.beginMonitoring(monitoringLevel);
        }
    }

    public void PauseMonitoring(bool pause)
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        dispatcher.Invoke(DispatcherPriority.Normal, new BoolArgCall(pauseMonitoring), pause);
    }

    private void pauseMonitoring(bool pause)
    {
        //info SDK does not document thread-safety, so we lock the SDK
        lock (si)
        {
            // The SDK takes the pause flag as a byte: 1 to pause, 0 to resume.
            siMonitoring.pauseMonitoring(pause ? (byte)1 : (byte)0);
        }
    }

    public void MonitoringMark(long reportId)
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        dispatcher.Invoke(DispatcherPriority.Normal, new LongArgCall(monitoringMark), reportId);
    }

    private void monitoringMark(long reportId)
    {
        //info SDK does not document thread-safety, so we lock the SDK
        lock (si)
        {
            siMonitoring.monitoringMark(reportId);
        }
    }

    public void EndMonitoring()
    {
        if (!systemInfoCreated)
            throw new ReportException("SystemInfo is not initialized.");

        dispatcher.Invoke(DispatcherPriority.Normal, new VoidCall(endMonitoring));
    }

    private void endMonitoring()
    {
        //info SDK does not document thread-safety, so we lock the SDK
        lock (si)
        {
            siMonitoring.endMonitoring();
        }
    }

    /// <summary>
    /// These typed delegates give Dispatcher.Invoke a concrete Delegate to call. The Arg variants
    /// take the single argument passed after the delegate.
    /// </summary>
    public delegate void VoidCall();

    public delegate String StringCall();

    public delegate byte[] BytesCall();

    public delegate ulong ULongCall();

    public delegate int IntCall();

    public delegate String StringArgCall(string value);

    public delegate void BoolArgCall(bool value);

    public delegate void IntArgCall(int value);

    public delegate void LongArgCall(long value);
}
