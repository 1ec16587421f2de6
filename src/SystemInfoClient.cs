/*
 * Wraps a COM system-information component behind a dedicated worker thread that runs a WPF
 * dispatcher, so the component is created, called and released on that one thread. Initialize
 * starts the worker, waits for its dispatcher, and has it create the component and cast it to
 * seven interfaces. Most public methods call Initialize on demand and then marshal a private
 * do-method to the worker with Dispatcher.Invoke; the string getters replace a null result with a
 * fallback. Collect alone is queued with BeginInvoke, so callers poll IsCollecting before reading
 * the XML. DeInitialize shuts the dispatcher down, which lets run release the component in its
 * finally.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;

internal sealed class SystemInfoClient : IValueBag
{
    /// <summary>
    /// The COM object as created; the seven interface fields below are casts of it. Every do-method
    /// and monitoring delegate locks on this object before touching an interface, so those calls
    /// into the component are serialized.
    /// </summary>
    object m_siv2instance;
    fmsi_interop.IFuturemarkSystemInfo2 m_siv2;
    fmsi_interop.IFuturemarkSystemInfoVersion m_sivVersion;
    fmsi_interop.IFuturemarkSystemInfoMultiGPU m_sivMultiGPU;
    fmsi_interop.IFuturemarkSystemInfoQuery m_sivQuery;
    fmsi_interop.IFuturemarkSystemInfoLegacyQuery m_sivLegacyQuery;
    fmsi_interop.IFuturemarkSystemInfoQueryStorage m_sivQueryStorage;
    fmsi_interop.IFuturemarkSystemInfoMonitoring m_sivMonitoring;
    Thread m_thread;
    /// <summary>
    /// Written on the worker and read on calling threads, hence volatile. It is null before the
    /// first Initialize and again after DeInitialize has run.
    /// </summary>
    volatile System.Windows.Threading.Dispatcher m_dispatcher;
    /// <summary>
    /// m_initialized follows the dispatcher loop, m_initSuccess the component's creation and casts,
    /// m_running a queued or active collection, and m_ready whether collected XML may be read. The
    /// finally in run clears all four.
    /// </summary>
    volatile bool m_initialized;
    volatile bool m_initSuccess;
    volatile bool m_running;
    volatile bool m_ready;

    internal SystemInfoClient()
    {
    }
    
    /// <summary>
    /// Dispatcher.Invoke and BeginInvoke take a Delegate, so each do-method is wrapped in one of
    /// these types, or in Func or Action, whose signature must match it exactly.
    /// </summary>
    public delegate void VoidCallback();
    public delegate string StringCallback();
    public delegate int IntCallback();
    public delegate ulong ULongCallback();
    public delegate void BoolAction(bool value);
    public delegate void IntAction(int value);
    public delegate void LongAction(long value);

    /// <summary>
    /// This is the worker thread's body. It publishes the thread's dispatcher and then pumps it.
    /// The finally runs once InvokeShutdown has ended the loop, or DeInitialize has aborted the
    /// thread, so the COM object is released on the same thread that created it.
    /// </summary>
    private void run()
    {
        m_dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        // This flag is set only after m_dispatcher is assigned. Initialize polls the flag and then
        // uses m_dispatcher, so these two assignments must keep this order.
        m_initialized = true;
        try
        {
            // Blocks here, executing the calls that Invoke and BeginInvoke queue, until the
            // dispatcher is shut down.
            System.Windows.Threading.Dispatcher.Run();
        }
        finally
        {
            m_initialized = false;

            // Clearing m_initSuccess makes the next getter call Initialize again, once DeInitialize
            // has cleared the thread and dispatcher fields.
            m_initSuccess = false;
            m_running = false;
            m_ready = false;

            if (m_siv2instance != null)
            {
                // FinalReleaseComObject drops every runtime reference to the object at once, which
                // leaves the interface fields pointing at a released component; they are cleared
                // right after.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(m_siv2instance);
            }
            m_siv2instance = null;

            m_siv2 = null;
            m_sivVersion = null;
            m_sivMultiGPU = null;
            m_sivQuery = null;
            m_sivLegacyQuery = null;
            m_sivQueryStorage = null;
            m_sivMonitoring = null;            
        }
    }

    /// <summary>
    /// Starts the worker thread once; it starts nothing while a thread or dispatcher already exists.
    /// It throws ReportException whenever the component could not be created or lacks one of the
    /// required interfaces.
    /// </summary>
    public void Initialize()
    {
        // A call made while the worker still exists skips this block. So after a failed
        // instantiate, every later call throws at once without retrying, until DeInitialize clears
        // both fields.
        if (m_thread == null && m_dispatcher == null)
        {
            // Cleared first, as an aborted thread may have left it set.
            m_initialized = false;
            m_thread = new Thread(new ThreadStart(run));
            m_thread.Name = "Futuremark SystemInfo v2";
            m_thread.Start();
            // Wait until initialized in MTA.
            while (m_initialized == false)
            {
                // Polls every 10 ms, with no upper limit, until run has published the dispatcher.
                Thread.Sleep(10);
            }

            // Invoke blocks until instantiate has finished on the worker, so m_initSuccess is
            // settled before the check below reads it.
            m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new VoidCallback(instantiate));
        }
        // Checked on every call, so a getter never reaches a component that failed to initialize.
        if (m_initSuccess == false)
        {
            throw new ReportException("SystemInfo initialization failed.");
        }
    }

    /// <summary>
    /// Ending the dispatcher makes Run return on the worker, which then releases the component. It
    /// waits up to 500 ms for the worker to exit. Clearing both fields lets the next Initialize
    /// start a fresh thread.
    /// </summary>
    public void DeInitialize()
    {
        if (m_dispatcher != null)
        {
            m_dispatcher.InvokeShutdown();
            // Cleared at once, so a later Initialize sees no dispatcher even while the worker is
            // still unwinding.
            m_dispatcher = null;
        }
        if (m_thread != null)
        {
            m_thread.Join(500);
            if (m_thread.IsAlive == true)
            {
                m_thread.Abort();
            }
            m_thread = null;
        }
    }

    private void instantiate()
    {
        // Runs on the worker. The finally in run sets m_siv2instance back to null, so each new
        // worker creates a fresh component.
        if (m_siv2instance == null)
        {
            m_siv2instance = new fmsi_interop.FuturemarkSystemInfo();
            if (m_siv2instance != null)
            {
                try
                {
                    // Each cast asks the COM object for one interface. The first unsupported one
                    // throws InvalidCastException, which leaves m_initSuccess false while the
                    // fields cast before it stay set.
                    m_siv2 = (fmsi_interop.IFuturemarkSystemInfo2)m_siv2instance;
                    m_sivVersion = (fmsi_interop.IFuturemarkSystemInfoVersion)m_siv2instance;
                    m_sivMultiGPU = (fmsi_interop.IFuturemarkSystemInfoMultiGPU)m_siv2instance;
                    m_sivQuery = (fmsi_interop.IFuturemarkSystemInfoQuery)m_siv2instance;
                    m_sivLegacyQuery = (fmsi_interop.IFuturemarkSystemInfoLegacyQuery)m_siv2instance;
                    m_sivQueryStorage = (fmsi_interop.IFuturemarkSystemInfoQueryStorage)m_siv2instance;
                    m_sivMonitoring = (fmsi_interop.IFuturemarkSystemInfoMonitoring)m_siv2instance;
                    m_initSuccess = true;
                }
                catch (Exception)
                {
                    m_initSuccess = false;
                }
            }
        }
    }


    /// <summary>
    /// Starts a collection and returns at once. Poll IsCollecting, then read the results with
    /// GetXml or GetXMLStyled. It throws if a collection is already running. m_ready is cleared
    /// first, so readers get the empty element until this run finishes.
    /// </summary>
    public void Collect()
    {
        // Initialize throws when it cannot succeed, so doCollect is never queued without a
        // component.
        if(m_initSuccess == false) Initialize();
        if (m_running == true)
        {
            throw new ReportException("SystemInfo is already collecting information.");
        }
        m_ready = false;
        // Set on the calling thread rather than in doCollect, so IsCollecting is already true when
        // Collect returns, and a second Collect throws even before the worker has started.
        m_running = true;

        // BeginInvoke returns without waiting. Calls queued afterwards with Invoke at the same
        // Normal priority run after doCollect on the worker.
        m_dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new VoidCallback(doCollect));
    }

    private void doCollect()
    {
        lock (m_siv2instance)
        {
            // A failed collection stays not ready and ends here, so it neither stops the worker
            // nor leaves IsCollecting true.
            try
            {
                m_siv2.collect(string.Empty);
                m_ready = true;
            }
            catch (Exception)
            {
            }
            m_running = false;
        }
    }
    
    /// <summary>
    /// Read without the lock; m_running is volatile, so pollers see the worker's clearing of it in
    /// doCollect.
    /// </summary>
    public bool IsCollecting
    {
        get
        {
            return m_running;
        }
    }

    /// <summary>
    /// GetXml and GetXMLStyled return the empty SystemInfo element again until the next Collect
    /// completes.
    /// </summary>
    public void ResetCollected()
    {
        m_ready = false;
    }

    public string GetXml()
    {
        // Both flags must hold; otherwise the empty element comes back without anything being
        // queued on the worker.
        if (m_initSuccess == true && m_ready == true)
        {
            // Invoke returns the delegate's string as object, and a null from the component
            // becomes the empty element below.
            object value = m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new StringCallback(doGetXML));
            
            if (value == null)
            {
                value = "<SystemInfo></SystemInfo>";
            }
            return (string)value;
        }
        else
        {
            return "<SystemInfo></SystemInfo>";
        }
    }

    private string doGetXML()
    {
        string val = "<SystemInfo></SystemInfo>";
        lock (m_siv2instance)
        {
            m_siv2.getXML(out val);
        }
        return val;
    }

    public delegate string StringTransform(string style);

    public string GetXMLStyled(string style)
    {
        if (m_initSuccess == true && m_ready == true)
        {
            // The style string is passed through Invoke as doGetXMLStyled's only argument.
            object value = m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new StringTransform(doGetXMLStyled), style);
            if (value == null) value = "<SystemInfo></SystemInfo>";
            return (string)value;
        }
        else
        {
            return "<SystemInfo></SystemInfo>";
        }
    }

    private string doGetXMLStyled(string style)
    {
        string val = "<SystemInfo></SystemInfo>";
        lock (m_siv2instance)
        {
            m_siv2.getXMLStyled(out val, style);
        }

        // Null is replaced here on the worker as well as in GetXMLStyled.
        if(val == null)
            val = "<SystemInfo></SystemInfo>";

        return val;
    }

    public byte[] GetUTF8XML()
    {
        // GetXml never returns null, so this yields at least the UTF-8 bytes of the empty element;
        // GetBytes adds no byte-order mark.
        string xml = GetXml();
        return Encoding.UTF8.GetBytes(xml);
    }

    public string GetGuid()
    {
        return string.Empty;
    }

    public int GetMultiGPUCount()
    {
        if(!m_initSuccess)
            Initialize();
        // Invoke boxes the int that doGetMultiGPUCount returns and the cast unboxes it, so the
        // do-method's return type must stay int.
        return (int)m_dispatcher.Invoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Func<int>(this.doGetMultiGPUCount)
        );
    }
    private int doGetMultiGPUCount()
    {
        UInt32 value = 0;
        lock (m_siv2instance)
        {
            m_sivMultiGPU.getMultiGPUCount(out value);
        }
        // The unsigned count is cast without a check. Under the default unchecked context, a value
        // above 2147483647 would come out negative.
        return (int)value;
    }

    public string GetCPU()
    {
        if(!m_initSuccess)
            Initialize();
        // doGetCPU ignores its string parameter; string.Empty is passed only to fit the
        // StringTransform signature. GetGPU, GetOS and the two version getters follow the same
        // pattern.
        string value = (string)m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new StringTransform(doGetCPU), string.Empty);
        if (value == null)
            value = string.Empty;
        return value;
    }
    
    private string doGetCPU(string dummy)
    {
        string val = string.Empty;
        lock (m_siv2instance)
        {
            m_sivQuery.getCPUName(out val);
        }
        return val;
    }

    public string GetCPUVendor()
    {
        if(!m_initSuccess)
            Initialize();
        // This one wraps the parameterless StringCallback, so Invoke gets no argument.
        string value = (string)m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new StringCallback(doGetCPUVendor));
        if (value == null)
            value = string.Empty;
        return value;
    }

    private string doGetCPUVendor()
    {
        string val = string.Empty;
        lock (m_siv2instance)
        {
            m_sivQuery.getCPUVendor(out val);
        }
        return val;
    }

    public string GetGPU()
    {
        if(!m_initSuccess)
            Initialize();
        string value = (string)m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new StringTransform(doGetGPU), string.Empty);
        if (value == null)
            value = string.Empty;
        return value;
    }

    private string doGetGPU(string dummy)
    {
        string val = string.Empty;
        lock (m_siv2instance)
        {
            m_sivQuery.getGPUName(out val);
        }            
        return val;
    }

    public string GetOS()
    {
        if(!m_initSuccess)
            Initialize();
        string value = (string)m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new StringTransform(doGetOS), string.Empty);
        if (value == null)
            value = string.Empty;
        return value;
    }

    private string doGetOS(string dummy)
    {
        string val = string.Empty;
        lock (m_siv2instance)
        {
            m_sivQuery.getOS(out val);
        }
        return val;
    }

    public ulong GetPhysicalMemory()
    {
        if(!m_initSuccess)
            Initialize();
        // The boxed UInt64 unboxes to ulong, which is the same type; the memory and clock getters
        // rely on that match.
        return (ulong)m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Func<ulong>(doGetMemory));
    }
    private ulong doGetMemory()
    {
        UInt64 val = 0;
        lock (m_siv2instance)
        {
            m_sivQuery.getMemory(out val);
        }
        return val;
    }


    public string GetStorage()
    {
        // Unlike most getters, this never calls Initialize. Before a successful Initialize it
        // returns the empty Storage_Info element and does not start the worker.
        if(!m_initSuccess)
            return "<Storage_Info></Storage_Info>";
        object value = m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new StringCallback(doGetStorage));
        if (value == null)
        {
            value = "<Storage_Info></Storage_Info>";
        }
        return (string)value;
    }

    private string doGetStorage()
    {
        string val = "<Storage_Info></Storage_Info>";
        lock (m_siv2instance)
        {
            // The storage interface fills val through its out parameter, and GetStorage
            // substitutes the empty element if it is null.
            m_sivQueryStorage.getStorageInfo(out val);
        }
        return val;
    }


    /// <summary>
    /// The four clock getters share one shape: they initialize on demand, Invoke the matching
    /// do-method on the worker, and return the UInt64 it received through its out parameter.
    /// </summary>
    public ulong GetCPUMaxClock()
    {
        if(!m_initSuccess)
            Initialize();
        return (ulong)m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Func<ulong>(doGetCPUMaxClock));
    }
    private ulong doGetCPUMaxClock()
    {
        UInt64 val = 0;
        lock (m_siv2instance)
        {
            m_sivLegacyQuery.getCPUMaxClock(0, 0, out val);
        }
        return val;
    }

    public ulong GetCPUIdleClock()
    {
        if(!m_initSuccess)
            Initialize();
        return (ulong)m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Func<ulong>(doGetCPUIdleClock));
    }
    private ulong doGetCPUIdleClock()
    {
        UInt64 val = 0;
        lock (m_siv2instance)
        {
            m_sivLegacyQuery.getCPUIdleClock(0, 0, out val);
        }
        return val;
    }

    public ulong GetGPUClock()
    {
        if(!m_initSuccess)
            Initialize();
        return (ulong)m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Func<ulong>(doGetGPUClock));
    }
    private ulong doGetGPUClock()
    {
        UInt64 val = 0;
        lock (m_siv2instance)
        {
            m_sivLegacyQuery.getGPUEngineClock(0, out val);
        }
        return val;
    }

    public ulong GetGPUMemoryClock()
    {
        if(!m_initSuccess)
            Initialize();
        return (ulong)m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Func<ulong>(doGetGPUMemoryClock));
    }
    private ulong doGetGPUMemoryClock()
    {
        UInt64 val = 0;
        lock (m_siv2instance)
        {
            m_sivLegacyQuery.getGPUMemoryClock(0, out val);
        }
        return val;
    }

    public void UpdateCPU()
    {
        if(!m_initSuccess)
            Initialize();
        // Invoke waits until updateCPU has returned on the worker; the other three Update methods
        // behave the same way.
        m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new VoidCallback(doUpdateCPU));
    }
    private void doUpdateCPU()
    {
        lock (m_siv2instance)
        {
            m_sivLegacyQuery.updateCPU();
        }
    }

    public void UpdateGpu()
    {
        if(!m_initSuccess)
            Initialize();
        m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new VoidCallback(doUpdateGPU));
    }
    private void doUpdateGPU()
    {
        lock (m_siv2instance)
        {
            m_sivLegacyQuery.updateGPU();
        }
    }

    public void UpdateApplications()
    {
        if(!m_initSuccess)
            Initialize();
        m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new VoidCallback(doUpdateApplications));
    }
    private void doUpdateApplications()
    {
        lock (m_siv2instance)
        {
            m_sivLegacyQuery.updateApplications();
        }
    }

    public void UpdateProcesses()
    {
        if (!m_initSuccess)
            Initialize();
        m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new VoidCallback(doUpdateProcesses));
    }
    private void doUpdateProcesses()
    {
        lock (m_siv2instance)
        {
            m_sivLegacyQuery.updateProcesses();
        }
    }

    /// <summary>
    /// Both version getters read through m_sivVersion and turn a null result into the empty string.
    /// </summary>
    public string GetResultsXMLVersion()
    {
        if(!m_initSuccess)
            Initialize();
        string value = (string)m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new StringTransform(doGetXMLVersion), string.Empty);
        if (value == null)
            value = string.Empty;
        return value;
    }

    private string doGetXMLVersion(string dummy)
    {
        string val = string.Empty;
        lock (m_siv2instance)
        {
            m_sivVersion.getXMLVersion(out val);
        }
        return val;
    }

    public string GetBinaryVersion()
    {
        if(!m_initSuccess)
            Initialize();
        string value = (string)m_dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new StringTransform(doGetBinaryVersion), string.Empty);
        if (value == null)
            value = string.Empty;
        return value;
    }
    private string doGetBinaryVersion(string dummy)
    {
        string val = string.Empty;
        lock (m_siv2instance)
        {
            m_sivVersion.getBinVersion(out val);
        }
        return val;
    }

    /// <summary>
    /// The monitoring calls are synchronous.
    /// </summary>
    public void BeginMonitoring(int ID)
    {
        if(!m_initSuccess)
            Initialize();
        // The anonymous delegate receives ID as the Invoke argument and, like the named
        // do-methods, locks the component before calling it.
        m_dispatcher.Invoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action<int>(delegate(int id) {
                lock (m_siv2instance) {
                    m_sivMonitoring.beginMonitoring(id);
                }
            }),
            ID
        );
    }

    public void PauseMonitoring(bool pause)
    {
        if(!m_initSuccess)
            Initialize();
        m_dispatcher.Invoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action<bool>(delegate(bool p) {
                lock (m_siv2instance) {
                    // The flag is sent as a byte: true becomes 1 and false becomes 0.
                    m_sivMonitoring.pauseMonitoring(p ? (byte)1 : (byte)0);
                }
            }),
            pause
        );        
    }

    public void MonitoringMark(long time)
    {
        if(!m_initSuccess)
            Initialize();
        m_dispatcher.Invoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action<long>(delegate(long p) {
                lock (m_siv2instance) {
                    // The time value is passed to the component unchanged.
                    m_sivMonitoring.monitoringMark(p);
                }
            }),
            time
        );  
    }

    public void EndMonitoring()
    {
        if(!m_initSuccess)
            Initialize();
        m_dispatcher.Invoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new VoidCallback(delegate() {
                lock (m_siv2instance) {
                    m_sivMonitoring.endMonitoring();
                }
            })
        );  

    }

    // IValueBag under this class's own names.
    void IValueBag.BeginCollect() { Collect(); }
    /// <summary>
    /// GetXML maps to GetXml, so callers through the interface also get the empty element until a
    /// collection has finished.
    /// </summary>
    string IValueBag.GetXML() { return GetXml(); }
    string IValueBag.GetCPUString() { return GetCPU(); }
    string IValueBag.GetGPUString() { return GetGPU(); }
    string IValueBag.GetOSString() { return GetOS(); }
    /// <summary>
    /// Storage info read through the interface keeps GetStorage's rule of never initializing the
    /// component.
    /// </summary>
    string IValueBag.GetStorageInfo() { return GetStorage(); }
    string IValueBag.GetResultsBinVersion() { return GetBinaryVersion(); }
}
